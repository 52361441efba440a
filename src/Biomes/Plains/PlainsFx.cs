/*
 * Registers the Plains spell effects with SpellFx, one Def per string key, which other code uses
 * to play them. For instance, the bolt prefab in PlainsSpells carries an FxVisual keyed
 * needlevolley_bolt. Each Def combines vanilla effect and sound prefab names, an optional clip, a
 * lifetime, and camera shake with its range. It can also carry a Procedural builder that adds a
 * point light through the Light helper.
 */
using Jotunn.Managers;
using TelneNia.Fx;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Plains
{
    internal static class PlainsFx
    {
        public static void Define()
        {
            // Read once and captured by most light lambdas. The ignite, flare and blind defs pass
            // their own colours instead.
            Color sun = Plains.SunGlow;

            // ---- needle volley ------------------------------------------------
            SpellFx.Define(new SpellFx.Def
            {
                Key = "needlevolley_cast", VanillaSfx = new[] { "sfx_bow_fire" }, Life = 1f,
                Procedural = t => Light(t, sun, 2f, 0.8f)
            });

            // This is the key that PlainsSpells.Register gives the bolt prefab's FxVisual.
            SpellFx.Define(new SpellFx.Def { Key = "needlevolley_bolt", LoopSound = true, Procedural = t => Light(t, sun, 1.5f, 0.9f) });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "needlevolley_hit", VanillaFx = new[] { "vfx_HitSparks" }, VanillaSfx = new[] { "sfx_arrow_hit" }, Life = 1f
            });

            // The mark and pool defs set only LoopSound: no vanilla effect, light or lifetime.
            SpellFx.Define(new SpellFx.Def { Key = "needlevolley_mark", LoopSound = true });

            // Shakes the camera 0.3 within 8 m. The eruption (0.6 within 12 m) and the flare (0.9
            // within 16 m) shake harder and farther.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "needlevolley_burst", VanillaFx = new[] { "vfx_HitSparks", "vfx_BloodHit" }, VanillaSfx = new[] { "sfx_arrow_hit" },
                Life = 1.5f, Shake = 0.3f, ShakeRange = 8f,
                Procedural = t => Light(t, sun, 4f, 2f)
            });

            // ---- pitch geyser -------------------------------------------------
            SpellFx.Define(new SpellFx.Def
            {
                Key = "pitchgeyser_cast", Life = 1.5f,
                Procedural = t => Light(t, sun, 3f, 1f)
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "pitchgeyser_erupt", VanillaFx = new[] { "vfx_tar_hit", "vfx_RockDestroyed" },
                VanillaSfx = new[] { "sfx_tar_hit", "sfx_rock_destroyed" }, Life = 2f, Shake = 0.6f, ShakeRange = 12f
            });

            SpellFx.Define(new SpellFx.Def { Key = "pitchgeyser_pool", LoopSound = true });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "pitchgeyser_ignite", VanillaFx = new[] { "vfx_FireballHit" }, VanillaSfx = new[] { "sfx_fireball_hit" },
                Life = 2f, Shake = 0.4f, ShakeRange = 10f,
                Procedural = t => Light(t, new Color(1f, 0.5f, 0.15f), 8f, 2.5f, 0.5f)
            });
            SpellFx.Define(new SpellFx.Def { Key = "pitchgeyser_burning", VanillaSfx = new[] { "sfx_fire_loop" }, LoopSound = true });

            // ---- kingbrand ----------------------------------------------------
            SpellFx.Define(new SpellFx.Def
            {
                Key = "kingbrand_cast", Life = 1.5f, Procedural = t => Light(t, sun, 3f, 1.2f)
            });

            // The mark's light sits 1.6 m above the transform's origin, higher than the other
            // lights.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "kingbrand_mark", LoopSound = true, Procedural = t => Light(t, sun, 2.5f, 1.4f, 1.6f)
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "kingbrand_flare", VanillaFx = new[] { "vfx_FireballHit" }, VanillaSfx = new[] { "sfx_fireball_hit" },
                Life = 3f, Shake = 0.9f, ShakeRange = 16f,
                Procedural = t => Light(t, new Color(1f, 0.85f, 0.5f), 12f, 4f, 0.5f)
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "kingbrand_blind", Life = 1.5f, Procedural = t => Light(t, new Color(1f, 0.95f, 0.75f), 2f, 1.5f)
            });

            // ---- sunglass and tart --------------------------------------------
            SpellFx.Define(new SpellFx.Def { Key = "sunglass_glow", LoopSound = true, Clip = "sfx_sunglass_hum" });
            // Sound only, kept for 2.5 s.
            SpellFx.Define(new SpellFx.Def { Key = "suntart_eat", VanillaSfx = new[] { "sfx_eat" }, Life = 2.5f });
        }

        /// <summary>
        /// Adds a point light offset straight up by height and returns its GameObject, which is
        /// what the Procedural delegates must give back for a Transform.
        /// </summary>
        private static GameObject Light(Transform t, Color c, float range, float intensity, float height = 0f)
        {
            return Placeholder.AddLight(t, c, range, intensity, new Vector3(0, height, 0)).gameObject;
        }
    }
}
