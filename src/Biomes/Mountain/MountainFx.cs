/*
 * Registers the named effect definitions that the mountain spells play through SpellFx. Each Def
 * pairs a string key with a lifetime, camera shake, sounds and, in some cases, a procedural
 * builder that adds a point light to the effect's transform. Sounds come from WolfKit arrays, the
 * game's own sound or effect names, or a named clip. Spells refer to these definitions by key, as
 * SpiritHowlSpell does with "spirithowl_cast", so renaming a key means changing every caller too.
 */
using TelneNia.Fx;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    internal static class MountainFx
    {
        public static void Define()
        {
            // sky comes from Mountain.SkyGlow and lights the crystal and empowered effects. pale
            // is a near-white blue used for the wolf, gust and howl lights.
            Color sky = Mountain.SkyGlow, pale = new Color(0.85f, 0.92f, 1f);
            SpellFx.Define(new SpellFx.Def { Key = "spirithowl_cast", Life = 1.5f, Sounds = WolfKit.AlertSounds, Procedural = t => Light(t, pale, 3f, 1.2f) });
            // Sets LoopSound and no Life, unlike the one-shot cast burst, because this sound runs
            // for as long as the wolf runs.
            SpellFx.Define(new SpellFx.Def { Key = "spirithowl_wolf", LoopSound = true, Sounds = WolfKit.RunSounds, Procedural = t => Light(t, pale, 3f, 1.4f, 0.7f) });
            SpellFx.Define(new SpellFx.Def
                { Key = "spirithowl_bite", Life = 1.2f, Shake = 0.25f, ShakeRange = 8f, Sounds = WolfKit.BiteSounds, VanillaFx = new[] { "vfx_HitSparks" } });
            // Volume 0.7 turns the fade howl down relative to the other wolf sounds.
            SpellFx.Define(new SpellFx.Def { Key = "spirithowl_fade", Life = 3f, Volume = 0.7f, Sounds = WolfKit.HowlSounds, Procedural = t => Light(t, pale, 3f, 0.8f, 0.6f) });
            SpellFx.Define(new SpellFx.Def { Key = "crystalbastion_cast", Life = 1.5f, Procedural = t => Light(t, sky, 3f, 1f, 0.3f) });
            // No Life is set here, so how long the wall effect lasts is left to SpellFx's default
            // and to the wall object.
            SpellFx.Define(new SpellFx.Def
                { Key = "crystalbastion_wall", Shake = 0.5f, ShakeRange = 10f, VanillaSfx = new[] { "sfx_build_hammer_crystal" } });
            SpellFx.Define(new SpellFx.Def { Key = "crystalbastion_block", Life = 1.2f, VanillaFx = new[] { "vfx_HitSparks" } });
            SpellFx.Define(new SpellFx.Def
                { Key = "crystalbastion_shatter", Life = 3f, Shake = 0.8f, ShakeRange = 12f, VanillaSfx = new[] { "sfx_crystal_destroyed", "sfx_rock_destroyed" } });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "galestep_cast", Life = 1.8f, Shake = 0.35f, ShakeRange = 6f, VanillaSfx = new[] { "sfx_dodge" },
                Procedural = t => Light(t, pale, 3f, 0.8f, 0.5f)
            });
            SpellFx.Define(new SpellFx.Def { Key = "galestep_trail", Life = 0.8f });
            SpellFx.Define(new SpellFx.Def { Key = "galestep_hit", Life = 1.2f, VanillaFx = new[] { "vfx_HitSparks" } });
            SpellFx.Define(new SpellFx.Def { Key = "packbound_burst", Life = 2.5f });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "packbound_howl", Life = 2.5f, VanillaSfx = new[] { "sfx_wolf_haldor_howl", "sfx_wolf_alerted" },
                Procedural = t => Light(t, pale, 6f, 1.2f, 1f)
            });
            SpellFx.Define(new SpellFx.Def { Key = "packbound_empowered", Life = 1f, Procedural = t => Light(t, sky, 2f, 1f) });
            // Uses a single named Clip with looping instead of the Sounds or VanillaSfx arrays.
            SpellFx.Define(new SpellFx.Def { Key = "skyfrost_glow", Clip = "sfx_skyfrost_hum", LoopSound = true });
            SpellFx.Define(new SpellFx.Def { Key = "skyfrostchowder_drink", VanillaSfx = new[] { "sfx_eat" }, Life = 2.5f });
        }

        /// <summary>
        /// Wraps Placeholder.AddLight with an offset of (0, height, 0) and returns the light's
        /// GameObject, which is what the Procedural delegates return. Example: Light(t, pale, 3f,
        /// 1.4f, 0.7f) adds a pale light with range 3 and intensity 1.4, offset 0.7 upward.
        /// </summary>
        private static GameObject Light(Transform t, Color c, float range, float intensity, float height = 0f) =>
            Placeholder.AddLight(t, c, range, intensity, new Vector3(0f, height, 0f)).gameObject;
    }
}
