/*
 * Registers the effects for the Mistlands spells, food and drop under string keys through
 * SpellFx.Define. Each definition gets a lifetime or a looping sound, vanilla effects or sounds by
 * prefab name, and in some cases a procedural light built by Light.
 */
using TelneNia.Fx;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Mistlands
{
    internal static class MistlandsFx
    {
        public static void Define()
        {
            Color eitr = Mistlands.EitrGlow;
            // A pale blue-white used for Echo Pulse, alongside the shared eitr glow used by the
            // well.
            Color pale = new Color(0.75f, 0.8f, 1f);

            SpellFx.Define(new SpellFx.Def { Key = "echopulse_cast", Life = 1.2f, VanillaSfx = new[] { "sfx_gui_craftitem_magetable" },
                Procedural = t => Light(t, pale, 2f, 0.7f) });
            SpellFx.Define(new SpellFx.Def { Key = "echopulse_wave", Life = 1.4f });
            // Some keys set only a lifetime or a looping sound, while others like this one reuse
            // vanilla hit sparks and sounds.
            SpellFx.Define(new SpellFx.Def { Key = "echopulse_hit", Life = 1f,
                VanillaFx = new[] { "vfx_HitSparks" }, VanillaSfx = new[] { "sfx_arrow_hit" } });
            SpellFx.Define(new SpellFx.Def { Key = "echopulse_mark", LoopSound = true,
                Procedural = t => Light(t, pale, 2.5f, 0.6f, 1f) });

            SpellFx.Define(new SpellFx.Def { Key = "gravitywell_cast", Life = 1.5f,
                Procedural = t => Light(t, eitr, 3f, 1f) });
            SpellFx.Define(new SpellFx.Def { Key = "gravitywell_well", LoopSound = true });
            // The largest light here, with range 7 and intensity 2, raised 0.6, plus a shake of
            // 0.7 out to 14 m.
            SpellFx.Define(new SpellFx.Def { Key = "gravitywell_collapse", Life = 2.2f, Shake = 0.7f, ShakeRange = 14f,
                VanillaFx = new[] { "vfx_RockDestroyed" }, VanillaSfx = new[] { "sfx_rock_destroyed" },
                Procedural = t => Light(t, eitr, 7f, 2f, 0.6f) });

            SpellFx.Define(new SpellFx.Def { Key = "mistwalk_cast", Life = 1.5f,
                VanillaFx = new[] { "vfx_Potion_eitr_minor" } });
            SpellFx.Define(new SpellFx.Def { Key = "mistwalk_body", Life = 1f, LoopSound = true });
            SpellFx.Define(new SpellFx.Def { Key = "mistwalk_trail", LoopSound = true });
            SpellFx.Define(new SpellFx.Def { Key = "mistwalk_end", Life = 1.5f });

            SpellFx.Define(new SpellFx.Def { Key = "mistheart_glow", Clip = "sfx_mistheart_hum", LoopSound = true });

            SpellFx.Define(new SpellFx.Def { Key = "mistcustard_eat", VanillaSfx = new[] { "sfx_eat" }, Life = 2.5f });
        }

        /// <summary>
        /// Adapts Placeholder.AddLight to the shape the Procedural delegate needs. It places the
        /// light at the given height above the transform and returns the light's GameObject.
        /// </summary>
        private static GameObject Light(Transform t, Color c, float range, float intensity, float height = 0f)
        {
            return Placeholder.AddLight(t, c, range, intensity, new Vector3(0f, height, 0f)).gameObject;
        }
    }
}
