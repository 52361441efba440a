/*
 * Builds one crystal formation per biome from the Kinds table: a wild pickable registered as zone
 * vegetation, and a cultivator-placed copy that starts empty and grows its crystals in. Register
 * binds each kind's config, clones Pickable_Flint twice and hands each clone to Build. Build swaps
 * in the formation models, collects their glow materials and lights, and adds GroundSnap.
 * ApplyGlow rescales that collected emission and light from GlowStrength. GroundSnap then settles
 * each spawned instance onto the terrain once, on the owning client, and records that in the
 * instance's ZDO.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.World;

// Crystal formations, one per biome: a wild pickable spawned as vegetation, and a cultivator piece with the same model that starts picked. Picked crystals grow back after a configurable time.
internal static class CrystalFormations
{
    /// <summary>
    /// One biome's formation settings plus the config entries Bind fills in for it; Register also
    /// writes a default into Prefab, so the static table is changed during setup.
    /// </summary>
    private sealed class Kind
    {
        /// <summary>
        /// Key names the config section, Biome is the display text, Crystal is the dropped item's
        /// prefab, and Stem is the base name of the embedded model and icon files.
        /// </summary>
        public string Key, Biome, Crystal, Name, Stem;
        public string Prefab;                      // prefab name; defaults to Crystal + "Formation"
        public Heightmap.Biome HeightmapBiome;     // where it spawns and can be planted
        public Color Glow;
        public ConfigEntry<int> Yield, GrowCost;
        public ConfigEntry<float> PerZone, RegrowMinutes, GrowMinutes;
        /// <summary>
        /// Placement limits for the wild spawn; entries in the table override them, as Swamp allows
        /// altitude 0 and Mountain and Mistlands allow 20 degrees of tilt.
        /// </summary>
        public float MinAltitude = 0.5f;
        public float MaxTilt = 16f;
    }

    /// <summary>
    /// Only the Black Forest entry sets Prefab, since its crystal is Amber but its prefab is
    /// MagicBurialAmberFormation, which the Crystal + "Formation" default would not produce.
    /// </summary>
    private static readonly Kind[] Kinds =
    {
        new Kind { Key = "Meadows", Biome = "Meadows", Crystal = "MagicDawnquartz", Name = "Dawnquartz", Stem = "obj_dawnquartzformation",
                   HeightmapBiome = Heightmap.Biome.Meadows, Glow = new Color(1f, 0.72f, 0.6f) },
        new Kind { Key = "BlackForest", Biome = "Black Forest", Crystal = "Amber", Name = "Amber", Prefab = "MagicBurialAmberFormation", Stem = "obj_burialamberformation",
                   HeightmapBiome = Heightmap.Biome.BlackForest, Glow = new Color(1f, 0.55f, 0.14f) },
        new Kind { Key = "Swamp", Biome = "Swamp", Crystal = "MagicMireglass", Name = "Mireglass", Stem = "obj_mireglassformation",
                   HeightmapBiome = Heightmap.Biome.Swamp, Glow = new Color(0.6f, 0.95f, 0.35f), MinAltitude = 0f },
        new Kind { Key = "Mountain", Biome = "Mountain", Crystal = "MagicSkyfrostShard", Name = "Skyfrost", Stem = "obj_skyfrostformation",
                   HeightmapBiome = Heightmap.Biome.Mountain, Glow = new Color(0.55f, 0.82f, 1f), MaxTilt = 20f },
        new Kind { Key = "Plains", Biome = "Plains", Crystal = "MagicSunglass", Name = "Sunglass", Stem = "obj_sunglassformation",
                   HeightmapBiome = Heightmap.Biome.Plains, Glow = new Color(1f, 0.55f, 0.18f) },
        new Kind { Key = "Mistlands", Biome = "Mistlands", Crystal = "MagicMistheart", Name = "Mistheart", Stem = "obj_mistheartformation",
                   HeightmapBiome = Heightmap.Biome.Mistlands, Glow = new Color(0.7f, 0.45f, 1f), MaxTilt = 20f },
    };
    /// <summary>
    /// Emission for the base rock and for the crystals, and the light intensity, all at glow
    /// strength 1; ApplyGlow multiplies each by GlowStrength.
    /// </summary>
    private const float BaseEmission = 1.6f;
    private const float CrystalEmission = 2f;
    private const float LightIntensity = 1.1f;
    private static ConfigEntry<float> GlowStrength, SpawnFrequency;
    /// <summary>
    /// Every formation material paired with its base emission, filled by Build and walked by
    /// ApplyGlow. These are shared materials, so spawned instances pick up a change at once.
    /// </summary>
    private static readonly List<KeyValuePair<Material, float>> GlowMats
        = new List<KeyValuePair<Material, float>>();
    /// <summary>
    /// Lights added to the prefabs; changing them alters the prefab only, which is why formations
    /// already loaded keep the old light until they reload, as the config text says.
    /// </summary>
    private static readonly List<Light> GlowLights = new List<Light>();
    private static Shader _shader;
    private static bool _shaderLogged;

    public static void Register()
    {
        // Must be bound before any Build call, because Build ends with ApplyGlow, which reads it.
        GlowStrength = Cfg.F("Formations", "GlowStrength", 0.80f, "Brightness of the crystal formations' glow and their soft light, for all biomes. 1 = the 0.8.2 brightness, 0.8 = 20 % dimmer, 0 = no glow. The glow on the crystals changes at once; the light around formations already loaded changes when they reload.", 0f, 3f);
        // ApplyGlow is handed over before any material or light is collected; it walks whatever
        // Build has added by the time it runs.
        Cfg.Live(ApplyGlow);
        // Read in MakeWorld during this Register call only, so a later change affects only what is
        // registered afterwards.
        SpawnFrequency = Cfg.F("Formations", "SpawnFrequency", 0.5f, "How often wild crystal formations spawn, for all biomes. Multiplies each biome's PerZone: 1 = the 0.8.65 rate, 0.5 = half as many, 0 = no wild formations. Only affects zones generated after the change; formations already in explored areas stay.", 0f, 5f, true, true);
        var translations = new Dictionary<string, string>();
        foreach (Kind k in Kinds)
        {
            // For example MagicDawnquartz becomes MagicDawnquartzFormation; the ?? keeps the name
            // the Black Forest entry already set.
            k.Prefab = k.Prefab ?? k.Crystal + "Formation";
            // Config is bound even when the crystal item is missing, so the entries exist for
            // every kind.
            Bind(k);
            GameObject crystal = SafePrefab(k.Crystal);
            // With no crystal prefab there is nothing to drop, so the kind is skipped whole: no
            // translations and neither prefab.
            if (crystal == null)
            {
                Log.Warn("Crystal formations: " + k.Crystal + " is missing, no " + k.Biome + " formation");
                continue;
            }
            // These keys must match the labels used in Build and MakeGrown. For Meadows, id is
            // magicdawnquartzformation, giving item_magicdawnquartzformation,
            // piece_magicdawnquartzformationgrown and piece_magicdawnquartzformationgrown_desc.
            string id = k.Prefab.ToLowerInvariant();
            string n = k.Name;
            translations["item_" + id] = n + " Formation";
            translations["piece_" + id + "grown"] = n + " Formation";
            translations["piece_" + id + "grown_desc"] = "Seed a formation of " + n + " on bare ground. It starts as stone and small fragments and grows its crystals back over time. Only takes root in the " + k.Biome + ". No tilled soil needed.";
            // Each builder clones Pickable_Flint on its own, so the wild and grown prefabs are
            // separate objects that share only the crystal item and the model files.
            MakeWorld(k, crystal);
            MakeGrown(k, crystal);
        }
        Translations.Add(translations);
    }

    /// <summary>
    /// Binds five entries per kind under Formations.&lt;Key&gt;, such as Formations.BlackForest;
    /// MakeWorld, MakeGrown and Build read them afterwards.
    /// </summary>
    private static void Bind(Kind k)
    {
        string sec = "Formations." + k.Key;
        k.Yield = Cfg.I(sec, "Yield", 4, "Crystals picked from one " + k.Biome + " formation (wild or grown).", 1, 50);
        k.RegrowMinutes = Cfg.F(sec, "RegrowMinutes", 240f, "In-game minutes before a picked wild " + k.Biome + " formation grows its giant crystals back (a game day is 30 minutes). Areas already loaded keep the old value until they reload.", 1, 100000f);
        k.PerZone = Cfg.F(sec, "PerZone", 0.35f, "Wild " + k.Biome + " formations per 64 m zone, before Formations / SpawnFrequency is applied. Below 1 (after that multiplier) it is the chance that a zone gets one (new zones only).", 0f, 5f, true, true);
        k.GrowCost = Cfg.I(sec, "GrowCost", 10, "Crystals the cultivator uses to seed a " + k.Biome + " formation at your base.", 1, 200);
        k.GrowMinutes = Cfg.F(sec, "GrowMinutes", 180f, "In-game minutes a seeded " + k.Biome + " formation takes to grow its crystals, and to regrow them after each picking.", 1, 100000f);
    }

    /// <summary>
    /// The wild prefab is created and built before the spawn rate is checked, so with a rate of 0
    /// saved wild formations still have a prefab to load.
    /// </summary>
    private static void MakeWorld(Kind k, GameObject crystal)
    {
        GameObject formation = PrefabManager.Instance.CreateClonedPrefab(k.Prefab, "Pickable_Flint");
        if (formation == null)
        {
            Log.Error("Crystal formations: Pickable_Flint not found");
            return;
        }
        Pickable pick = Build(formation, k, crystal);
        if (pick == null)
            return;
        // Ties the prefab's respawn time to RegrowMinutes through Cfg.Live rather than a single
        // read here.
        Cfg.Live(delegate { pick.m_respawnTimeMinutes = k.RegrowMinutes.Value; });
        // With the defaults this is 0.35 × 0.5 = 0.175, passed as Max with Min 0; per the config
        // text a value below 1 is the chance that a zone gets one.
        float perZone = k.PerZone.Value * SpawnFrequency.Value;
        if (perZone <= 0f)
            return;
        // Group size 1, the block check and the tilt and terrain-delta limits keep formations on
        // fairly level open ground; the small negative GroundOffset sinks the base slightly, and
        // GroundSnap settles it further.
        ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(formation, false, new VegetationConfig
        {
            Biome = k.HeightmapBiome,
            Min = 0f, Max = perZone,
            GroupSizeMin = 1, GroupSizeMax = 1,
            BlockCheck = true,
            MinAltitude = k.MinAltitude,
            MaxTilt = k.MaxTilt,
            TerrainDeltaRadius = 1.1f,
            MaxTerrainDelta = 0.45f,
            GroundOffset = -0.08f,
            ScaleMin = 0.85f, ScaleMax = 1.15f,
        }));
    }

    /// <summary>
    /// Cultivator version named Prefab + "Grown", as MagicDawnquartzFormationGrown; its label is
    /// the piece_...grown key that Register writes.
    /// </summary>
    private static void MakeGrown(Kind k, GameObject crystal)
    {
        string name = k.Prefab + "Grown";
        string label = "$piece_" + k.Prefab.ToLowerInvariant() + "grown";
        // The crystal cost is read from GrowCost at this point; the Cfg.Live delegate at the end
        // of the method carries later changes to the Piece.
        var cfg = new PieceConfig
        {
            Name = label,
            Description = label + "_desc",
            PieceTable = PieceTables.Cultivator,
            Icon = EmbeddedAssets.LoadSprite(k.Stem + "_icon.png"),
            AllowedInDungeons = false,
            Requirements = new[] { new RequirementConfig { Item = k.Crystal, Amount = k.GrowCost.Value, Recover = true } },
        };
        GameObject grown = PrefabManager.Instance.CreateClonedPrefab(name, "Pickable_Flint");
        if (grown == null)
        {
            Log.Error("Crystal formations: could not make " + name);
            return;
        }
        Pickable pick = Build(grown, k, crystal);
        if (pick == null)
            return;
        // A newly placed formation starts picked, so the MagicCrystals child stays hidden until it
        // respawns; GrowMinutes is used both for the first growth and for each regrowth.
        pick.m_defaultPicked = true;            // the new piece is an empty group until it grows
        pick.m_respawnTimeInitMin = pick.m_respawnTimeInitMax = 0f;
        Cfg.Live(delegate { pick.m_respawnTimeMinutes = k.GrowMinutes.Value; });

        // Reuses a Piece if the flint clone already has one, else adds one; the fields below are
        // set on that same component.
        Piece piece = grown.GetComponent<Piece>() ?? grown.AddComponent<Piece>();
        var custom = new CustomPiece(grown, false, cfg);
        piece.m_groundOnly = true;
        piece.m_cultivatedGroundOnly = false;
        // Placement is limited to the kind's biome, on ground and out of water, which the piece
        // description states as "Only takes root in the" biome.
        piece.m_onlyInBiome = k.HeightmapBiome;
        piece.m_noInWater = true;
        piece.m_canBeRemoved = true;
        piece.m_allowedInDungeons = false;
        // Borrows the beech sapling's placement effect when that prefab is found.
        piece.m_placeEffect = PlaceEffect();
        PieceManager.Instance.AddPiece(custom);
        // Keep the Piece's own requirement in step with the config.
        Cfg.Live(delegate
        {
            // Only the first requirement is kept in step, which is the single crystal cost given
            // in the PieceConfig; the guard skips a Piece whose requirements are not set.
            if (piece.m_resources != null && piece.m_resources.Length > 0)
                piece.m_resources[0].m_amount = k.GrowCost.Value;
        });
    }

    /// <summary>
    /// Any exception from the lookup becomes null, so callers only test for null.
    /// </summary>
    private static GameObject SafePrefab(string name)
    {
        try { return PrefabManager.Instance.GetPrefab(name); }
        catch { return null; }
    }

    private static EffectList PlaceEffect()
    {
        GameObject wood = SafePrefab("sapling_beech");
        Piece p = wood != null ? wood.GetComponent<Piece>() : null;
        // Falls back to an empty list so m_placeEffect is not left null here.
        return p != null ? p.m_placeEffect : new EffectList();
    }

    // Build the formation on a cloned pickable: the base model at the pivot, the crystals under a MagicCrystals child that is hidden while picked.
    private static Pickable Build(GameObject p, Kind k, GameObject crystal)
    {
        // Both callers pass a Pickable_Flint clone; a null return makes them stop setting up that
        // prefab.
        Pickable pick = p.GetComponent<Pickable>();
        if (pick == null)
        {
            Log.Error(p.name + ": no Pickable");
            return null;
        }
        pick.m_itemPrefab = crystal;
        Cfg.Live(delegate { pick.m_amount = k.Yield.Value; });
        // Hover name from the item key written in Register, for example
        // $item_magicdawnquartzformation.
        pick.m_overrideName = "$item_" + k.Prefab.ToLowerInvariant();
        pick.m_spawnOffset = 1.3f;
        pick.m_extraDrops = new DropTable();  // the vanilla table would also drop flint
        pick.m_defaultPicked = false;
        pick.m_defaultEnabled = true;
        var nview = p.GetComponent<ZNetView>();
        // Persistent so instances are saved with the world, keeping their picked state and
        // GroundSnap's done flag.
        if (nview != null)
            nview.m_persistent = true;

        int solid = LayerMask.NameToLayer("static_solid");
        // Holds the crystal meshes and becomes m_hideWhenPicked, so picking hides the crystals and
        // leaves the base standing.
        var crystals = new GameObject("MagicCrystals");
        crystals.transform.SetParent(p.transform, false);
        ModelSwap.Matte.Add(k.Stem);
        Shader shader = OwnShader(crystal);
        // Two passes on the same stem. The first puts the base model at the root and hides the
        // flint's meshes. The second, run only if the first worked, loads the _crystals mesh under
        // MagicCrystals and keeps the base.
        bool ok = ModelSwap.ApplyRigid(p, k.Stem, new ModelSwap.Rigid
        {
            Parent = "", HideAll = true, ReplaceColliders = true,
            Emission = BaseEmission, Shader = shader,
        });
        bool crystalOk = ok && ModelSwap.ApplyRigid(p, k.Stem, new ModelSwap.Rigid
        {
            Parent = "MagicCrystals", HideAll = true, KeepOthers = true, ReplaceColliders = true,
            Emission = CrystalEmission, MeshFile = k.Stem + "_crystals.ymsh.gz", Name = "MagicCrystalModel", Shader = shader,
        });
        if (crystalOk)
            Glassy(crystals.transform);
        // Added in every case, placeholder included, so each formation is settled onto the ground.
        p.AddComponent<GroundSnap>();
        // If either pass failed, the whole object is tinted with the glow color, and the collider
        // swap below is skipped.
        if (!ok || !crystalOk)
        {
            Log.Warn(p.name + ": formation model '" + k.Stem + "' missing, using a tinted placeholder");
            Placeholder.Tint(p.transform, k.Glow, k.Glow, 1.5f);
        }
        else
        {
            // Replace the base model's box colliders with a MeshCollider on its own mesh.
            Transform clusterModel = p.transform.Find("MagicModel");
            if (clusterModel != null)
            {
                // The box colliders are removed before the MeshCollider is added, so only the mesh
                // shape collides.
                foreach (BoxCollider col in clusterModel.GetComponents<BoxCollider>())
                    Object.DestroyImmediate(col);
                var mc = clusterModel.gameObject.AddComponent<MeshCollider>();
                mc.sharedMesh = clusterModel.GetComponent<MeshFilter>().sharedMesh;     // no convex: the cluster is a hollow ring of crystals
            }
        }

        // Everything on the static_solid layer.
        foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = solid;
        // CrystalsGlow is read only here, at setup; with it off no light is made for this kind.
        if (MagicPlugin.CrystalsGlow.Value)
        {
            // Light on the crystals object: a light at the pivot sat at the ground and was mostly blocked by the rock.
            Light light = Placeholder.AddLight(crystals.transform, k.Glow, 6f, LightIntensity * GlowStrength.Value, new Vector3(0f, LightIntensity, 0f));
            // The light sits 1.1 units above the crystals' origin and moves with them, so it is
            // hidden while picked; at default strength its intensity is 1.1 × 0.8 = 0.88.
            if (light != null)
                GlowLights.Add(light);
        }
        // Material roles are found by renderer name: MagicModel is the base and MagicCrystalModel
        // the crystals, each stored with its own base emission.
        foreach (MeshRenderer mr in p.GetComponentsInChildren<MeshRenderer>(true))
            if (mr.name == "MagicModel")
                GlowMats.Add(new KeyValuePair<Material, float>(mr.sharedMaterial, BaseEmission));
            else if (mr.name == "MagicCrystalModel")
                GlowMats.Add(new KeyValuePair<Material, float>(mr.sharedMaterial, CrystalEmission));
        // Applies the current strength to everything collected so far, including this formation.
        ApplyGlow();
        pick.m_hideWhenPicked = crystals;                     // inactive root hides them, re-enabled on respawn
        return pick;
    }

    // Glow strength for the formations: every material's emission and every formation light, re-applied whenever the config changes.
    private static void ApplyGlow()
    {
        // 0.8 is used if ApplyGlow runs before GlowStrength is bound. Example at 0.8: base
        // emission 1.6 × 0.8 = 1.28, crystals 2 × 0.8 = 1.6.
        float s = GlowStrength != null ? GlowStrength.Value : 0.8f;
        // Only materials with emission enabled are changed; the others keep their look.
        foreach (KeyValuePair<Material, float> m in GlowMats)
            if (m.Key != null && m.Key.HasProperty("_EmissionColor") && m.Key.IsKeywordEnabled("_EMISSION"))
                m.Key.SetColor("_EmissionColor", Color.white * m.Value * s);
        foreach (Light l in GlowLights)
            if (l != null)
                l.intensity = LightIntensity * s;
    }

    // The shader for the formation's materials: Standard if it can be found, else the crystal's own shader unless it is a rock, vegetation or grass shader. The choice is logged once.
    private static Shader OwnShader(GameObject crystal)
    {
        // The search is repeated for each kind until a shader is found, since a null result is not
        // cached.
        if (_shader == null)
        {
            _shader = Shader.Find("Standard");
            if (_shader == null)
                foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                    if (s != null && s.name == "Standard") { _shader = s; break; }
            // Last resort: the first renderer on the crystal item whose shader name contains none
            // of Rock, Vegetation or Grass, ignoring case.
            if (_shader == null && crystal != null)
                foreach (Renderer r in crystal.GetComponentsInChildren<Renderer>(true))
                {
                    Shader s = r.sharedMaterial != null ? r.sharedMaterial.shader : null;
                    string n = s != null ? s.name : "";
                    if (s != null && n.IndexOf("Rock", System.StringComparison.OrdinalIgnoreCase) < 0
                        && n.IndexOf("Vegetation", System.StringComparison.OrdinalIgnoreCase) < 0
                        && n.IndexOf("Grass", System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        _shader = s;
                        break;
                    }
                }
        }
        // Logs the choice once per session next to the shader on Pickable_Flint; a null choice is
        // logged as "flint clone".
        if (!_shaderLogged)
        {
            _shaderLogged = true;
            GameObject flint = SafePrefab("Pickable_Flint");
            Renderer fr = flint != null ? flint.GetComponentInChildren<Renderer>(true) : null;
            string fs = fr != null && fr.sharedMaterial != null && fr.sharedMaterial.shader != null ? fr.sharedMaterial.shader.name : "?";
            Log.Verbose("Crystal formations: shader '" + (_shader != null ? _shader.name : "flint clone") + "' (the flint's is '" + fs + "')");
        }
        return _shader;
    }

    // Make the crystals glassy instead of metallic: no metallic map, mid gloss, highlights and reflections on.
    private static void Glassy(Transform crystals)
    {
        // Edits shared materials, so the change reaches every object using them.
        foreach (MeshRenderer mr in crystals.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material m = mr.sharedMaterial;
            if (m == null)
                continue;
            // Both the keyword and the map are cleared so the _Metallic of 0 and _Glossiness of
            // 0.62 below take effect instead of a texture.
            m.DisableKeyword("_METALLICGLOSSMAP");
            m.SetTexture("_MetallicGlossMap", null);
            if (m.HasProperty("_Metallic"))
                m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Glossiness"))
                m.SetFloat("_Glossiness", 0.62f);
            if (m.HasProperty("_SpecularHighlights"))
                m.SetFloat("_SpecularHighlights", 1f);
            if (m.HasProperty("_GlossyReflections"))
                m.SetFloat("_GlossyReflections", 1f);
            // Clearing the _OFF keywords turns highlights and reflections on, matching the floats
            // set above.
            m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.DisableKeyword("_GLOSSYREFLECTIONS_OFF");
        }
    }
}

// Settles a formation onto the ground under it: the ground is probed at the center and on a ring around it, and the pivot is set a little below the lowest hit. Runs once per instance on the owner, retrying while the ground is not loaded yet.
internal class GroundSnap : MonoBehaviour
{
    // Probe ring radius and how far the pivot sits below the ground, both scaled by the transform.
    public float Radius = 0.7f, Sink = 0.07f;
    /// <summary>
    /// ZDO flag marking an instance as settled; it is shared by all clients, so a settled instance
    /// is not moved again.
    /// </summary>
    private const string DoneKey = "magic_grounded";
    /// <summary>
    /// Layer mask built once for all instances: terrain, Default, static_solid and piece.
    /// </summary>
    private static int _mask;
    private ZNetView _nview;
    /// <summary>
    /// One counter for both the non-owner wait and the owner's probing, so a client that gains
    /// ownership late has fewer tries left.
    /// </summary>
    private int _tries;

    private void Start()
    {
        _nview = GetComponent<ZNetView>();
        // Instances already settled, or without a valid network view, disable themselves and do
        // nothing.
        if (_nview == null || !_nview.IsValid() || _nview.GetZDO().GetBool(DoneKey, false))
        {
            enabled = false;
            return;
        }
        if (_mask == 0)
            _mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
        // First attempt after 0.2 s, then every 0.5 s until a CancelInvoke.
        InvokeRepeating("Try", 0.2f, 0.5f);
    }

    private void Try()
    {
        if (_nview == null || !_nview.IsValid())
        {
            CancelInvoke();
            return;
        }
        ZDO zdo = _nview.GetZDO();
        if (zdo.GetBool(DoneKey, false))
        {
            CancelInvoke();
            return;
        }
        // Non-owners only wait; after 60 tries, about 30 s, they stop.
        if (!_nview.IsOwner())
        {
            if (++_tries > 60)
                CancelInvoke();      // the owner handles it
            return;
        }
        // Probe ring scaled with the transform; the first point is the center.
        float scale = transform.localScale.y;
        // Example at scale 1.15: ring 0.7 × 1.15 = 0.805 m, and the sink below is 0.07 × 1.15 =
        // 0.0805 m.
        float ring = Radius * scale;
        Vector3 c = transform.position;
        // The center plus four points along the world x and z axes; the formation's rotation is
        // not applied to them.
        Vector3[] pts =
        {
            Vector3.zero,
            new Vector3(ring, 0f, 0f), new Vector3(-ring, 0f, 0f),
            new Vector3(0f, 0f, ring), new Vector3(0f, 0f, -ring),
        };
        float lowest = float.MaxValue;
        int hits = 0;
        bool centerHit = false;
        for (int i = 0; i < pts.Length; i++)
        {
            if (Ground(c + pts[i], out float y))
            {
                hits++;
                if (i == 0)
                    centerHit = true;
                lowest = Mathf.Min(lowest, y);
            }
        }
        // Needs the center and at least two ring points; after 40 failed tries, about 20 s, it
        // gives up without setting the flag.
        if (!centerHit || hits < 3)
        {
            if (++_tries > 40)
                CancelInvoke();
            return;      // that ground is not in yet; retry for a while
        }
        // Uses the lowest hit, so on a slope the base sinks to the downhill side. Example: lowest
        // 10.00 at scale 1.15 gives 9.9195.
        float target = lowest - Sink * scale;
        // Moves of 0.02 or less are skipped; the ZDO position is updated too, so other clients and
        // the save get the new spot.
        if (Mathf.Abs(target - c.y) > 0.02f)
        {
            c.y = target;
            transform.position = c;
            zdo.SetPosition(c);
        }
        // Set even when no move was needed, so the check is not repeated.
        zdo.Set(DoneKey, true);         // once per instance, synced through the ZDO
        CancelInvoke();
    }

    // Highest surface under a point, ignoring triggers and the formation's own colliders.
    private bool Ground(Vector3 p, out float y)
    {
        y = 0f;
        // Starts 1.2 m above the point and reaches 40 m, so surfaces down to 38.8 m below it are
        // found; trigger colliders are ignored.
        RaycastHit[] hits = Physics.RaycastAll(p + Vector3.up * 1.2f, Vector3.down, 40f, _mask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        bool found = false;
        foreach (RaycastHit h in hits)
        {
            // IsChildOf is also true for the transform itself, so none of the formation's own
            // colliders count.
            if (h.collider == null || h.collider.transform.IsChildOf(transform))
                continue;
            // The shortest distance is the highest surface; if nothing else was hit, y stays 0 and
            // false is returned.
            if (h.distance < best)
            {
                best = h.distance;
                y = h.point.y;
                found = true;
            }
        }
        return found;
    }
}
