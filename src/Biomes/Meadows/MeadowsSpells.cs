using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Meadows;

/// <summary>The spells of the Meadows ring: the Dawnfeather Wand (Bramble Dart) and the Stagcrown Staff (Hart's Bound, Hivecall).</summary>
internal static class MeadowsSpells
{
    public static GameObject DartProjectile;
    /// <summary>The thorn seed: spawned by the dart, lands, fuses, bursts.</summary>
    public static GameObject Seed;
    public static GameObject Hive;
    public static HartsBoundSpell HartsBound;
    public static HivecallSpell Hivecall;
    internal static int LeapHash;

    /// <summary>
    /// The seed has to exist before the dart is built, since the dart's m_spawnOnHit points at it.
    /// </summary>
    public static void Register()
    {
        // --- the thorn seed (Bramble Dart's payload) ---
        Seed = SpellFx.EmptyPrefab("MagicBrambleSeed", true);
        // Non-persistent, so seeds are never saved with the world.
        Seed.GetComponent<ZNetView>().m_persistent = false;
        Seed.AddComponent<BrambleSeed>();
        Seed.AddComponent<FxVisual>().Key = "brambledart_stuck";
        PrefabManager.Instance.AddPrefab(Seed);

        // --- the dart: Jotunn's metal arrow (bow_projectile), nature-dyed, smaller, falling, bursting into seeds ---
        DartProjectile = PrefabManager.Instance.CreateClonedPrefab("MagicBrambleDartProjectile", "bow_projectile");
        // The clone is null when bow_projectile is missing. Only an error is logged then, and
        // DartProjectile stays null.
        if (DartProjectile != null)
        {
            var z = DartProjectile.GetComponent<ZNetView>();
            if (z != null) z.m_persistent = false;
            PrefabManager.Instance.AddPrefab(DartProjectile);
            var p = DartProjectile.GetComponent<Projectile>();
            // The Wand fires a Dawnfeather thorn, not a metal arrow: a clean shape, a flatter line, a brief range,
            // the seed mounting where it strikes, a short fall before the seed drops it. Damage comes from the seed
            // burst (BrambleSeed.Burst), where the spell's power and the cast Eitr live.
            p.m_gravity = 2.5f;
            p.m_ttl = 3f;
            p.m_aoe = 0f;
            p.m_spawnOnHit = Seed;
            // Chance 1 means every hit spawns a seed.
            p.m_spawnOnHitChance = 1f;
            // The dart never lingers after a hit of either kind. The spawned seed takes its place.
            p.m_stayAfterHitStatic = false;
            p.m_stayAfterHitDynamic = false;
            p.m_canHitWater = true;
            p.m_spawnItem = null; // no arrow item back (Elridor arrows return)
            p.m_randomSpawnOnHit?.Clear();
            // The point-cloud shaft (0.9.8): the invisible vanilla carrier stays (flight, hit, the seed it spawns) but
            // its meshes are hidden and the little glowing-reed bundle (vfx_brambledart_projectile) rides on
            // top. Without the asset, the old forest-green capsule placeholder fires exactly as before.
            bool vfxAsset = TelneNia.Fx.Bundles.Get<GameObject>("vfx_brambledart_projectile") != null;
            if (vfxAsset)
            {
                // Only mesh and skinned renderers are hidden. Trail and particle renderers on the
                // carrier stay visible.
                foreach (var r in DartProjectile.GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;
            }
            else
                Placeholder.Tint(DartProjectile.transform, new Color(0.45f, 0.85f, 0.3f), new Color(0.4f, 1f, 0.3f), 0.8f);
            // The light is added in both branches, whether or not the asset exists.
            Placeholder.AddLight(DartProjectile.transform, new Color(0.55f, 1f, 0.35f), 2f, 1.1f);
            DartProjectile.AddComponent<FxVisual>().Key = "brambledart_projectile";
        }
        else Log.Error("Meadows: bow_projectile not found, the wand has no projectile");

        // --- Hart's Bound's leap: a hidden buff carrying the Leather skill's own Jump (+100, GetJumpStaminaUsage
        // -10 in vanilla). Granted on cast, cancelled on take-off, ticks off (TTL-gated). ---
        var leap = ScriptableObject.CreateInstance<SE_HartsLeap>();
        leap.name = "SE_MagicHartsLeap";
        // Named by its own localisation entry (the row's owner, magic_spell_hartsbound), not the spell's sub-entry:
        // some clients showed the leap's internal name as the buff alert (a KeyOrString/keyword slip for $vfx_ hits),
        // so its $se_ name is the localisation's own stable entry.
        leap.m_name = "$magic_spell_hartsbound";
        leap.m_ttl = 10f; // safety cancel if the cast never jumps (eitr-dodged, rooted)
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(leap, fixReference: false));
        // The hash is taken after the name is set. Renaming the effect changes LeapHash.
        LeapHash = leap.NameHash();

        // The Cfg.Live callbacks copy config values into the spells, which needs
        // MeadowsConfig.Bind to have run already.
        HartsBound = new HartsBoundSpell();
        SpellBook.Add(HartsBound);
        Cfg.Live(() => { HartsBound.Eitr = MeadowsConfig.HartsEitr.Value; HartsBound.GrimoireCooldown = MeadowsConfig.HartsCooldown.Value; });

        // --- Hivecall's thrown hive (a full bee nest, HiveBomb -> FlungHive when it lands) ---
        Hive = SpellFx.EmptyPrefab("MagicHivecallHive", true);
        Hive.GetComponent<ZNetView>().m_persistent = false;
        // Position and rotation are synced so that other clients see the flung hive's flight and
        // tumble.
        var zsync = Hive.AddComponent<ZSyncTransform>();
        zsync.m_syncPosition = true;
        zsync.m_syncRotation = true;
        Hive.AddComponent<HiveBomb>();
        Hive.AddComponent<HiveStreams>();
        PrefabManager.Instance.AddPrefab(Hive);
        HiveKit.Prewarm(); // the copied bee emitter glows on first cast (wild trap: a warm-up cast cured it)

        Hivecall = new HivecallSpell();
        SpellBook.Add(Hivecall);
        Cfg.Live(() => { Hivecall.Eitr = MeadowsConfig.HiveEitr.Value; Hivecall.GrimoireCooldown = MeadowsConfig.HiveCooldown.Value; });
    }

}
