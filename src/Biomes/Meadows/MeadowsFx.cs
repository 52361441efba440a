/*
 * Registers the Meadows ring's named effects with SpellFx and builds the particles for the
 * Hivecall swarm. Define must run before anything looks up these keys, and the strings must match
 * exactly, such as the brambledart_stuck and brambledart_projectile keys that MeadowsSpells hands
 * to FxVisual. Each Def mixes a custom Clip, vanilla effect and sound names, a lifetime, camera
 * shake and, where set, a Procedural builder that takes a parent Transform and returns a
 * GameObject. BeeParticles is one such builder, used by hivecall_swarm.
 */
using System.Linq;
using UnityEngine;
using TelneNia.Fx;
using TelneNia.Util;

namespace TelneNia.Biomes.Meadows;

/// <summary>Effect definitions for the Meadows ring.</summary>
internal static class MeadowsFx
{
    public static void Define()
    {
        // Defines only a key. MeadowsSpells attaches this key to the dart prefab through FxVisual.
        SpellFx.Define(new SpellFx.Def { Key = "brambledart_projectile" });
        SpellFx.Define(new SpellFx.Def { Key = "brambledart_cast", VanillaSfx = new[] { "sfx_staff_elder_root_swing" }, Life = 1.5f });
        SpellFx.Define(new SpellFx.Def { Key = "brambledart_stuck", Clip = "sfx_brambledart_hit", VanillaFx = new[] { "vfx_poisonarrow_hit" },
            Procedural = t => Placeholder.AddLight(t, new Color(0.5f, 0.9f, 0.3f), 1.5f, 1.5f).gameObject });
        SpellFx.Define(new SpellFx.Def { Key = "brambledart_burst", VanillaFx = new[] { "fx_natureweapon_hit", "vfx_bush_leaf_puff" },
            VanillaSfx = new[] { "sfx_weapons_nature_root" }, Life = 2.5f, Shake = 0.3f, ShakeRange = 8f });

        SpellFx.Define(new SpellFx.Def { Key = "hartsbound_cast", VanillaFx = new[] { "vfx_creature_soothed" },
            VanillaSfx = new[] { "sfx_deer_alerted", "sfx_jump" }, Life = 2f });
        SpellFx.Define(new SpellFx.Def { Key = "hartsbound_trail", Life = 1.6f, Procedural = t => Placeholder.AddLight(t, Meadows.DawnGlow, 4f, 1.6f, new Vector3(0, 1f, 0)).gameObject });
        SpellFx.Define(new SpellFx.Def { Key = "hartsbound_ring", Clip = "sfx_hartsbound_land", VanillaFx = new[] { "vfx_troll_groundslam", "fx_hit_camshake" },
            VanillaSfx = new[] { "sfx_trollfire_attack_slam_impact" }, Life = 3f, Shake = 1f, ShakeRange = 14f });

        SpellFx.Define(new SpellFx.Def { Key = "hivecall_cast", VanillaFx = new[] { "vfx_beehive_hit" }, VanillaSfx = new[] { "sfx_beehive_hit" }, Life = 2f });
        // Uses BeeParticles as its builder, so if the vanilla beehive is missing, this effect is
        // left with only the warm light.
        SpellFx.Define(new SpellFx.Def { Key = "hivecall_swarm", Clip = "sfx_hivecall_loop", LoopSound = true, Procedural = BeeParticles });
        SpellFx.Define(new SpellFx.Def { Key = "honeyedtea_drink", Clip = "sfx_tea_drink", VanillaSfx = new[] { "sfx_drink" }, Life = 2f });
        SpellFx.Define(new SpellFx.Def { Key = "hivecall_sting", VanillaFx = new[] { "vfx_poisonarrow_hit" }, VanillaSfx = new[] { "sfx_deathsquito_attack" }, Life = 1.2f });
        SpellFx.Define(new SpellFx.Def { Key = "hivecall_hive", Clip = "sfx_hivecall_loop", LoopSound = true,
            Procedural = t => Placeholder.AddLight(t, new Color(1f, 0.8f, 0.3f), 2.5f, 1.2f).gameObject });
        SpellFx.Define(new SpellFx.Def { Key = "hivecall_land", VanillaFx = new[] { "vfx_beehive_hit", "vfx_bush_leaf_puff" },
            VanillaSfx = new[] { "sfx_beehive_hit" }, Life = 2.5f, Shake = 0.2f, ShakeRange = 6f });
        SpellFx.Define(new SpellFx.Def { Key = "hivecall_prick", VanillaFx = new[] { "vfx_poisonarrow_hit" }, Life = 1.5f });

        SpellFx.Define(new SpellFx.Def { Key = "dawnquartz_glow", Clip = "sfx_dawnquartz_hum", LoopSound = true });
        SpellFx.Define(new SpellFx.Def { Key = "herdward_setbonus" });
    }

    /// <summary>A warm light plus a looping copy of the vanilla beehive's bee particles (stripped of its scripts, sounds and colliders).</summary>
    internal static GameObject BeeParticles(Transform parent)
    {
        Placeholder.AddLight(parent, new Color(1f, 0.85f, 0.3f), 2f, 0.8f);
        var hive = SpellFx.Vanilla("Beehive");
        // Returns null after the light is already on the parent, so the caller still gets the
        // glow.
        if (hive == null) return null;
        var systems = hive.GetComponentsInChildren<ParticleSystem>(true);
        // Searches inactive children too and prefers a system whose name contains "bee" in any
        // letter case, falling back to the first one found.
        var bees = systems.FirstOrDefault(p => p.name.ToLowerInvariant().Contains("bee")) ?? systems.FirstOrDefault();
        if (bees == null) return null;

        // Cloned under an inactive holder so nothing on the copy wakes before it is stripped.
        var holder = new GameObject("MagicBeeCopy");
        // The copy instantiated under this inactive holder is inactive in the hierarchy, so its
        // Awake and OnEnable don't run yet.
        holder.SetActive(false);
        var copy = Object.Instantiate(bees.gameObject, holder.transform, false);
        // Uses DestroyImmediate rather than Destroy, because Destroy waits until the end of the
        // frame and the copy is activated a few lines below.
        foreach (var script in copy.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(script);
        foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);
        foreach (var col in copy.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
        // Reparented before the holder is destroyed, because destroying the holder would also
        // destroy its children.
        copy.transform.SetParent(parent, false);
        Object.Destroy(holder);
        copy.transform.localPosition = Vector3.zero;
        copy.SetActive(true);
        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            // Local simulation keeps the bees with the parent as it moves, and looping keeps them
            // emitting after the first cycle.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.loop = true;
            ps.Play();
        }
        return copy;
    }
}
