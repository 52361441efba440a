/*
 * Registers the named effect definitions for the Black Forest spells, armour set and broth with
 * SpellFx. Each definition joins a key with vanilla sounds or effects, an optional audio clip, a
 * lifetime, and optionally a procedural builder that attaches extra objects to a transform. Most
 * builders attach a point light in the wisp or amber colour. The keys must match the strings used
 * elsewhere, such as the FxVisual keys set in BlackForestSpells.Mover and the "wispseeker_cast"
 * burst in WispSeekerSpell.
 */
using TelneNia.Fx;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest
{
    internal static class BlackForestFx
    {
        /// <summary>
        /// Defines every key in one pass. Definitions with no procedural builder rely only on their
        /// vanilla effects, sounds or clips.
        /// </summary>
        public static void Define()
        {
            // The two colours are cached once, and each lambda below captures them.
            var wisp = BlackForest.WispGlow;
            var amber = BlackForest.AmberGlow;

            // ---- Wisp Seeker ----
            SpellFx.Define(new SpellFx.Def
            {
                Key = "wispseeker_cast",
                VanillaSfx = new[] { AssetNames.SfxGhostAlerted },
                Life = 1.2f,
                Procedural = t => Light(t, wisp, 3f, 1.2f),
            });

            // The seeker projectile loops its clip and sets no Life. Its light is brighter than
            // the cast flash.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "wispseeker_projectile",
                Clip = "sfx_wispseeker_loop", LoopSound = true,
                Procedural = t => Light(t, wisp, 4f, 1.1f),
            });

            // Shares the seeker's loop clip at half volume, with a smaller and dimmer light.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "wispseeker_wisp",
                Clip = "sfx_wispseeker_loop", LoopSound = true, Volume = 0.5f,
                Procedural = t => Light(t, wisp, 2.5f, 0.7f),
            });

            // The split flash reuses the soothed-creature effect and adds a stronger wisp light.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "wispseeker_split",
                VanillaFx = new[] { AssetNames.VfxCreatureSoothed },
                Life = 1.2f,
                Procedural = t => Light(t, wisp, 4f, 1.5f),
            });

            // The hit effect has no light, only the vanilla effect for one second.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "wispseeker_hit",
                VanillaFx = new[] { AssetNames.VfxCreatureSoothed },
                Life = 1f,
            });

            // ---- Amber Entomb ----
            SpellFx.Define(new SpellFx.Def
            {
                Key = "amberentomb_cast",
                VanillaSfx = new[] { AssetNames.SfxElderRootSwing },
                Life = 1.5f,
                Procedural = t => Light(t, amber, 3f, 1.2f),
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "amberentomb_glob",
                Procedural = t => Light(t, amber, 3f, 1f),
            });

            // The shell's light is raised 0.6 m so it sits around the body rather than at the
            // feet.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "amberentomb_shell",
                Clip = AssetNames.SfxAmberClip, Life = 6f,
                Procedural = t => Light(t, amber, 3.5f, 0.9f, y: 0.6f),
            });

            // Screen shake of 0.4 within 9 m, with the strongest amber light in this file.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "amberentomb_shatter",
                VanillaFx = new[] { AssetNames.VfxHitSparks }, Life = 2f,
                Shake = 0.4f, ShakeRange = 9f,
                Procedural = t => Light(t, amber, 5f, 2f, y: 0.6f),
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "amberentomb_slow",
                Clip = AssetNames.SfxAmberClip, Life = 7f,
                Procedural = t => Light(t, amber, 2.5f, 0.6f, y: 0.5f),
            });

            // Reuses the shatter bundle prefab at 30% scale as a splat, through Copy.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "amberentomb_splat",
                Clip = AssetNames.SfxAmberClip, Volume = 0.6f, Life = 2f,
                Procedural = t => Copy(t, "vfx_amberentomb_shatter", 0.3f),
            });

            // ---- Barrow Lantern ----
            SpellFx.Define(new SpellFx.Def
            {
                Key = "barrowlantern_plant",
                Life = 2f,
                Procedural = t => Light(t, amber, 4f, 1.5f, y: 1.5f),
            });

            // Attaches both lights to the same transform. Only the amber light's object is
            // returned, but the wisp light stays attached.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "barrowlantern",
                Clip = AssetNames.SfxLanternClip, LoopSound = true,
                Procedural = t =>
                {
                    Light(t, wisp, 5f, 0.8f, y: 1.5f);
                    return Light(t, amber, 8f, 1.1f, y: 1.5f);
                },
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "barrowlantern_drain",
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "barrowlantern_expire",
                Life = 2.5f,
                VanillaFx = new[] { AssetNames.VfxCreatureSoothed },
            });

            // ---- Gravewarden set ----
            SpellFx.Define(new SpellFx.Def { Key = "gravewarden_aura" });
            // A looping hum clip with no light.
            SpellFx.Define(new SpellFx.Def { Key = "burialamber_glow", Clip = AssetNames.SfxBurialAmberHum, LoopSound = true });

            // ---- Wisp Eye Broth ----
            SpellFx.Define(new SpellFx.Def
            {
                Key = "wispeyebroth_drink",
                Clip = AssetNames.SfxBrothDrink,
                VanillaSfx = new[] { AssetNames.SfxEat }, Life = 2.5f,
            });
        }

        /// <summary>
        /// Adds a point light offset y metres above t and returns its GameObject, which is what the
        /// procedural builders return.
        /// </summary>
        private static GameObject Light(Transform t, Color c, float range, float intensity, float y = 0f)
            => Placeholder.AddLight(t, c, range, intensity, new Vector3(0f, y, 0f)).gameObject;

        /// <summary>
        /// Copies a bundle prefab under parent at a uniform scale.
        /// </summary>
        private static GameObject Copy(Transform parent, string bundlePrefab, float scale)
        {
            var src = Bundles.Get<GameObject>(bundlePrefab);
            // If the bundle lacks the prefab, a small amber light (range 2, intensity 1) takes its
            // place, so the builder still returns an object.
            if (src == null) return Light(parent, BlackForest.AmberGlow, 2f, 1f);
            // The flag keeps any ZNetView on the copy from registering as a networked object. The
            // finally block clears it even if Instantiate throws, so later spawns are unaffected.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = Object.Instantiate(src, parent, false); }
            finally { ZNetView.m_forceDisableInit = false; }
            // Scale is set after instantiation on the copy's own transform. A scale of 0.3 gives
            // 30% of the prefab's size.
            go.transform.localScale = Vector3.one * scale;
            Bundles.FixShaders(go, null);
            return go;
        }
    }
}
