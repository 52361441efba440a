/*
 * Holds the client effect settings read from the config file; until Bind runs, the properties
 * return full sound volume, full camera shake and timed hits on.
 */
using BepInEx.Configuration;

namespace TelneNia.Fx
{
    // Client effect settings.
    internal static class FxConfig
    {
        private static ConfigEntry<float> _volume;
        private static ConfigEntry<float> _shake;
        private static ConfigEntry<bool> _timedHits;

        public static float SoundVolume { get { return _volume != null ? _volume.Value : 1f; } }
        public static float CameraShake { get { return _shake != null ? _shake.Value : 1f; } }
        public static bool TimedHits { get { return _timedHits == null || _timedHits.Value; } }

        /// <summary>
        /// Binds the three entries under the Effects section, and only values read after this call
        /// come from the user's file.
        /// </summary>
        public static void Bind()
        {
            _volume = Cfg.F("Effects", "SpellSoundVolume", 1f,
                "Volume of every spell, item and crystal sound from this mod (1 = the balanced levels, 0 = silent). Equip sounds pick it up after a restart.", 0f, 2f, false, false);
            _shake = Cfg.F("Effects", "CameraShake", 1f,
                "Strength of the camera shake from heavy spell impacts near you (0 = off).", 0f, 3f, false, false);
            _timedHits = Cfg.B("Effects", "HitsFollowEffects", true,
                "Area spells hit each foe when the visible shockwave, ring or shards reach it, instead of all at once on the cast frame.", true, false);
        }
    }
}
