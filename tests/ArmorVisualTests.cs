/*
 * Checks armour looks, body hiding, robe cloth, effect shader repair, delayed shockwave hits, set
 * auras and wand animation swaps by running the game in the test host. Every fact starts from
 * Game.Fresh, drives play through Game.Equip and console commands sent with Game.Run (config,
 * equip, unequip, tap), lets it run with Game.S.Frames or Game.Wait, and then inspects item
 * prefabs, the player's renderers and the printed log. Several facts reach private static tables
 * through Field and edit them in place. Their finally blocks undo those edits so that later facts
 * see the state the game booted with.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TelneNia.Fx;
using TelneNia.Util;
using UnityEngine;
using Xunit;

namespace Tests;

public class ArmorVisualTests
{
    /// <summary>
    /// Reads a static field by name, public or not, and returns the live object, so adding to or
    /// removing from the result edits the type's own table. A misspelt name makes GetField return
    /// null, and the GetValue call then throws NullReferenceException.
    /// </summary>
    private static T Field<T>(System.Type t, string name) =>
        (T)t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(null);

    private static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);
    private static ItemDrop.ItemData.SharedData Shared(string name) => Item(name).GetComponent<ItemDrop>().m_itemData.m_shared;
    /// <summary>
    /// Changes a config entry the way a player would, through the console. For example
    /// Set("Effects", "HitsFollowEffects", "false") runs "config Effects HitsFollowEffects false".
    /// </summary>
    private static void Set(string section, string key, string value) => Game.Run($"config {section} {key} {value}");

    /// <summary>The renderers worn on the player (not the body).</summary>
    private static List<Renderer> Worn(Player p) =>
        p.GetComponentsInChildren<Renderer>(true).Where(r => r != p.GetComponent<VisEquipment>().m_bodyModel).ToList();

    private static string WornMesh(string item, bool helmet) => WornMesh(Item(item), helmet);
    /// <summary>
    /// Helmets are read from the MeshFilter on the prefab's "attach" child and every other piece
    /// from the SkinnedMeshRenderer on "attach_skin". Either way the result is the shared mesh's
    /// name. A missing child or component throws instead of returning null.
    /// </summary>
    private static string WornMesh(GameObject item, bool helmet)
    {
        var part = item.transform.Find(helmet ? "attach" : "attach_skin");
        return helmet ? part.GetComponent<MeshFilter>().sharedMesh.name : part.GetComponent<SkinnedMeshRenderer>().sharedMesh.name;
    }

    /// <summary>
    /// For each set, the worn mesh must be the lent look plus "_mesh" for helmets or "_skin"
    /// otherwise. For example MagicPeakhowlHood must wear "HelmetFenring_mesh". Every material on
    /// the prefab and the first icon must end in "_" plus the palette. The armour material of
    /// non-helmets must be named look + "_armor_mat_" + palette, for example
    /// "ArmorTrollLeatherLegs_armor_mat_mirebound_v".
    /// </summary>
    [Fact]
    public void ArmourLook_VanillaSetsWearTheLentRecolouredLook_OthersTheirPlaceholders()
    {
        Game.Fresh();
        foreach (var (item, look, palette, helmet) in new[]
                 {
                     ("MagicMireboundLeggings", "ArmorTrollLeatherLegs", "mirebound_v", false),
                     ("MagicPeakhowlHood", "HelmetFenring", "peakhowl_v", true),
                     ("MagicSunscorchedLeggings", "ArmorMageLegs_Ashlands", "sunscorched_v", false),
                     ("MagicMistseerRobe", "ArmorMageChest_Ashlands", "mistseer_v", false),
                 })
        {
            var s = Shared(item);
            Assert.Equal(look + (helmet ? "_mesh" : "_skin"), WornMesh(item, helmet));
            Assert.All(Item(item).GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => Assert.EndsWith("_" + palette, m.name));
            Assert.EndsWith("_" + palette, s.m_icons[0].texture.name);
            if (!helmet) Assert.Equal(look + "_armor_mat_" + palette, s.m_armorMaterial.name);
        }
        // Herdward: no own mesh ships, so the base piece is tinted; Barrowgrove: the recoloured mage piece.
        Assert.Equal("ArmorLeatherChest_skin", WornMesh("MagicHerdwardTunic", false));
        Assert.All(Item("MagicHerdwardTunic").GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => Assert.EndsWith("_magic", m.name));
        Assert.EndsWith("_herdward", Shared("MagicHerdwardTunic").m_armorMaterial.name);
        Assert.Equal("ArmorMageChest_skin", WornMesh("MagicBarrowgroveTunic", false));
        Assert.All(Item("MagicBarrowgroveTunic").GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => Assert.EndsWith("_barrowgrove", m.name));
        Assert.EndsWith("_barrowgrove", Shared("MagicBarrowgroveTunic").m_icons[0].texture.name);
    }

    [Fact]
    public void ArmorVisuals_Apply_FirstExistingLookWins_NoneKeepsThePieceWithAWarning()
    {
        Game.Fresh();
        var palette = TelneNia.Biomes.Mountain.Mountain.VanillaPalette;
        // The probe item is built from ArmorLeatherChest, so "keeping the piece" can be checked
        // against that piece's own mesh and material names.
        var item = new Jotunn.Entities.CustomItem("TEProbeChest", "ArmorLeatherChest", null);
        try
        {
            // The mark limits Game.Printed to the output written after this point, so older log
            // lines cannot satisfy the Contains check.
            int m = Game.Mark();
            Assert.False(ArmorVisuals.Apply(item, "Nope|AlsoNope", palette, false, "keeping its look"));
            Assert.Contains("TEProbeChest: no vanilla look among 'Nope|AlsoNope', keeping its look", Game.Printed(m));
            Assert.Equal("ArmorLeatherChest_skin", WornMesh(item.ItemPrefab, false));
            Assert.Equal("ArmorLeatherChest_armor_mat", item.ItemDrop.m_itemData.m_shared.m_armorMaterial.name);
            // The look list is split on '|'. The blank entry and "Nope" are passed over, and
            // ArmorFenringChest wins because it is the first name that exists, even though
            // ArmorMageChest also exists. The last assert shows that swapping the look leaves
            // exactly one attach_skin child on the prefab.
            Assert.True(ArmorVisuals.Apply(item, " | Nope | ArmorFenringChest|ArmorMageChest", palette, false, ""));
            Assert.Equal("ArmorFenringChest_skin", WornMesh(item.ItemPrefab, false));
            Assert.Single(item.ItemPrefab.transform.Cast<Transform>(), t => t.name == "attach_skin");
        }
        finally { Object.DestroyImmediate(item.ItemPrefab); }
    }

    [Fact]
    public void BodyHide_RegisteredChestCutsCoveredTriangles_UnequipRestores()
    {
        var p = Game.Fresh();
        var vis = p.GetComponent<VisEquipment>();
        Mesh game = vis.m_models[0].m_mesh;
        Assert.Same(game, vis.m_bodyModel.sharedMesh);
        var bh = typeof(BodyHide);
        var chests = Field<HashSet<int>>(bh, "ChestItems");
        var names = Field<List<string>>(bh, "ChestNames");
        var profiles = Field<Dictionary<int, int>>(bh, "ChestProfile");
        const string tunic = "MagicHerdwardTunic";
        // The stable hash of the item name is the key shared by ChestItems and ChestProfile, and
        // the finally block removes that same key.
        int hash = tunic.GetStableHashCode();
        Assert.DoesNotContain(hash, chests);
        // Bones: 0 Hips, 1 Spine, 2 Neck, 3 Head. Vertices: 0 Spine; 1 Head 0.7 + Neck 0.3; 2 Head 0.5 + Neck 0.5; 3 Neck.
        BoneWeight W(int a, float wa, int b = 2) => new BoneWeight { boneIndex0 = a, weight0 = wa, boneIndex1 = b, weight1 = 1f - wa };
        game.vertices = new Vector3[4];
        game.boneWeights = new[] { W(1, 1f), W(3, 0.7f), W(3, 0.5f), W(2, 1f) };
        // Covered: all Spine; Head (the profile's extra bone) at 0.7 reaches its 0.6 threshold; an edge triangle stays.
        game.triangles = new[] { 0, 0, 0, 1, 1, 1, 2, 2, 2, 0, 1, 3 };
        // Registers the tunic with Head as an extra covered bone at a weight threshold of 0.6, the
        // threshold that the vertex weights above are set around.
        BodyHide.RegisterChest(tunic, new[] { "Head" }, 0.6f);
        try
        {
            Game.Equip(tunic);
            Game.S.Frames(2);
            Mesh cut = vis.m_bodyModel.sharedMesh;
            Assert.NotSame(game, cut);
            // Trace: triangle 0,0,0 uses only the Spine vertex and goes. Triangle 1,1,1 has Head
            // at 0.7, which reaches 0.6, and goes. Triangle 2,2,2 has Head at 0.5, below the
            // threshold, and stays. Triangle 0,1,3 stays because vertex 3 is Neck only. The
            // expected list therefore implies that a triangle is cut only when all three of its
            // vertices are covered.
            Assert.Equal(new[] { 2, 2, 2, 0, 1, 3 }, cut.triangles);
            // The game's own mesh keeps all 12 indices, so the cut is made on a separate mesh, and
            // unequipping can put the original object back.
            Assert.Equal(12, game.triangles.Length);
            Game.Run("unequip " + tunic);
            Game.S.Frames(2);
            Assert.Same(game, vis.m_bodyModel.sharedMesh);
        }
        finally
        {
            // These removals and the emptied arrays below undo the registration and the mesh
            // edits, so other facts see the body mesh and tables as booted.
            chests.Remove(hash);
            names.Remove(tunic);
            profiles.Remove(hash);
            game.triangles = new int[0];
            game.boneWeights = new BoneWeight[0];
            game.vertices = new Vector3[0];
        }
    }

    [Fact]
    public void RobeCloth_PerSetSwitchReadLive_AFailedClothKeepsPlainSkinningWithOneWarning()
    {
        var p = Game.Fresh();
        const string section = "Mountain.PeakhowlRegalia";
        var known = TelneNia.Cfg.All.ToList();
        try
        {
            // The robe cloth answer is read live each time. It is true only while both the set's
            // own RobeClothPhysics switch and the global Visuals ArmorClothPhysics switch are
            // true, and turning either one off makes it false.
            Assert.True(CleanArmor.RobeCloth(section, "Peakhowl"));
            Set(section, "RobeClothPhysics", "false");
            Assert.False(CleanArmor.RobeCloth(section, "Peakhowl"));
            Set(section, "RobeClothPhysics", "true");
            Set("Visuals", "ArmorClothPhysics", "false");
            Assert.False(CleanArmor.RobeCloth(section, "Peakhowl"));
        }
        finally
        {
            Set(section, "RobeClothPhysics", "true");
            Set("Visuals", "ArmorClothPhysics", "true");
            Assert.True(CleanArmor.RobeCloth(section, "Peakhowl"));
            // These switches are bound on first read (no own robe ships), so the boot counts are restored.
            foreach (var e in TelneNia.Cfg.All.Except(known).ToList())
            {
                TelneNia.Cfg.All.Remove(e);
                e.ConfigFile.Remove(e.Definition);
            }
            // Clearing _cloth and the section's RobeEntries entry drops what RobeCloth cached, so
            // the next fact reads the switches afresh.
            typeof(CleanArmor).GetField("_cloth", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Field<System.Collections.IDictionary>(typeof(CleanArmor), "RobeEntries").Remove(section);
        }
        var specs = Field<Dictionary<string, ArmorCloth.Spec>>(typeof(ArmorCloth), "Specs");
        // Registering "te_skin" first with the extra true argument and then again without it must
        // leave no entry of that name in Specs.
        ArmorCloth.Register("te_skin", new ArmorCloth.Spec { ClothFile = "arm_te_cloth.gz", Robe = true }, true);
        ArmorCloth.Register("te_skin", new ArmorCloth.Spec { ClothFile = "arm_te_cloth.gz" });
        Assert.False(specs.ContainsKey("te_skin"));

        // A cloth piece whose setup fails: the worn mesh stays plain skinning, and the warning comes once.
        const string mesh = "ArmorMageChest_Ashlands_skin";
        Assert.False(specs.ContainsKey(mesh));
        // The planted spec points at a cloth file that is not there. Equipping, unequipping and
        // equipping again then shows that the failure is warned about once across both equips. The
        // worn renderer stays enabled, and no MagicaCloth component is added to the player.
        specs[mesh] = new ArmorCloth.Spec { ClothFile = "arm_missing_cloth.gz", MeshName = mesh };
        try
        {
            int m = Game.Mark();
            Game.Equip("MagicMistseerRobe");
            Game.S.Frames(2);
            Game.Run("unequip MagicMistseerRobe");
            Game.S.Frames(2);
            Game.Run("equip MagicMistseerRobe");
            Game.S.Frames(2);
            string o = Game.Printed(m);
            // The count of regex matches pins the warning to a single occurrence, which Contains
            // alone would not.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(o, "Armor cloth: no cloth on " + mesh));
            var worn = Worn(p).OfType<SkinnedMeshRenderer>().Single(r => r.sharedMesh != null && r.sharedMesh.name == mesh);
            Assert.True(worn.enabled);
            Assert.Empty(p.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true));
        }
        finally
        {
            specs.Remove(mesh);
            ArmorCloth.ClearCaches();
        }

        // A piece of two submeshes: each keeps its own triangles, less those that became cloth.
        Game.Run("unequip MagicMistseerRobe");
        Game.S.Frames(2);
        var shared = Item("MagicMistseerRobe").transform.Find("attach_skin").GetComponent<SkinnedMeshRenderer>().sharedMesh;
        // The shared prefab mesh is changed in place, so its vertices, weights and every submesh's
        // triangles are saved first and written back in the finally block.
        var (verts, weights) = (shared.vertices, shared.boneWeights);
        var subs = Enumerable.Range(0, shared.subMeshCount).Select(shared.GetTriangles).ToArray();
        specs[mesh] = new ArmorCloth.Spec { ClothFile = "arm_te_cloth.gz", MeshName = mesh };
        // Planted per-vertex attributes for the six vertices that follow. Only what the asserts
        // expect is used from them: submesh 0 keeps 0,1,2, and submesh 1 loses 3,4,5 but keeps
        // 0,1,3.
        Field<Dictionary<string, byte[]>>(typeof(ArmorCloth), "Attrs")[mesh] = new byte[] { 0, 0, 0, 2, 2, 2 };
        shared.vertices = new Vector3[6];
        shared.boneWeights = new BoneWeight[6];
        shared.subMeshCount = 2;
        shared.SetTriangles(new[] { 0, 1, 2 }, 0);
        shared.SetTriangles(new[] { 3, 4, 5, 0, 1, 3 }, 1);
        try
        {
            Game.Equip("MagicMistseerRobe");
            Game.S.Frames(2);
            var main = Worn(p).OfType<SkinnedMeshRenderer>().Single(r => r.sharedMesh != null && r.sharedMesh.name == mesh + "_nocloth").sharedMesh;
            Assert.Equal(new[] { 0, 1, 2 }, main.GetTriangles(0));
            Assert.Equal(new[] { 0, 1, 3 }, main.GetTriangles(1));
        }
        finally
        {
            Game.Run("unequip MagicMistseerRobe");
            // Math.Max keeps at least one submesh even if the saved mesh had none, before each
            // saved triangle list is set back at its index.
            shared.subMeshCount = System.Math.Max(1, subs.Length);
            for (int s = 0; s < subs.Length; s++) shared.SetTriangles(subs[s], s);
            (shared.vertices, shared.boneWeights) = (verts, weights);
            specs.Remove(mesh);
            ArmorCloth.ClearCaches();
        }
    }

    [Fact]
    public void MireboundGuard_OwnMeshSwitchesTheOtherWornRenderersOff()
    {
        var p = Game.Fresh();
        const string tunic = "MagicMireboundTunic";
        Game.Equip(tunic);
        Game.S.Frames(2);
        // Without its own mesh the Mirebound tunic must leave every worn renderer on.
        Assert.All(Worn(p), r => Assert.True(r.enabled, r.name));
        Game.Run("unequip " + tunic);
        Game.S.Frames(2);
        var ours = new GameObject("mirebound_own");
        // Placing a SkinnedMeshRenderer whose mesh is named "MagicMireboundTunic_skin" under the
        // prefab's attach_skin stands for the set's own mesh. When that mesh is worn, only it
        // stays on, and the borrowed ArmorMageChest_Ashlands_skin renderer is switched off.
        ours.transform.SetParent(Item(tunic).transform.Find("attach_skin"), false);
        ours.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "MagicMireboundTunic_skin" };
        try
        {
            Game.Run("equip " + tunic);
            Game.S.Frames(2);
            var worn = Worn(p).OfType<SkinnedMeshRenderer>().ToList();
            Assert.True(worn.Single(r => r.sharedMesh.name == "MagicMireboundTunic_skin").enabled);
            var other = worn.Single(r => r.sharedMesh.name == "ArmorMageChest_Ashlands_skin");
            Assert.False(other.enabled);
        }
        finally
        {
            Game.Run("unequip " + tunic);
            Object.DestroyImmediate(ours);
        }
    }

    [Fact]
    public void Bundles_MissesAreNull_BrokenShadersMoveToGameShadersOnEveryEnable()
    {
        Game.Fresh();
        var cache = Field<Dictionary<string, Object>>(typeof(Bundles), "Cache");
        Assert.Null(Bundles.Get<GameObject>("vfx_te_nothing"));
        // A miss is cached too, under the key "GameObject:vfx_te_nothing" (type name, colon, asset
        // name), so a repeated miss is answered from the cache.
        Assert.True(cache.ContainsKey("GameObject:vfx_te_nothing"));
        Assert.Null(Bundles.Get<GameObject>(""));

        var go = new GameObject("te_fx");
        // The object starts inactive, so any shader repair can only come from the SetActive(true)
        // calls below.
        go.SetActive(false);
        var mesh = go.AddComponent<MeshRenderer>();
        mesh.sharedMaterial = new Material(Shader.Find("Standard")) { name = "te_solid" };
        var child = new GameObject("sparks");
        child.transform.SetParent(go.transform, false);
        var ps = child.AddComponent<ParticleSystemRenderer>();
        ps.sharedMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "te_spark_add" };
        ps.sharedMaterial.SetColor("_TintColor", new Color(0.25f, 0.5f, 3f, 0.5f));
        var kept = new GameObject("kept").AddComponent<MeshRenderer>();
        kept.transform.SetParent(go.transform, false);
        kept.sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "te_piece" };
        go.AddComponent<ShaderGuard>();
        try
        {
            go.SetActive(true);
            Assert.Equal("Legacy Shaders/Diffuse", mesh.sharedMaterial.shader.name);
            Assert.StartsWith("Particles/Standard Unlit", ps.sharedMaterial.shader.name);
            Assert.Equal(1f, ps.sharedMaterial.GetFloat("_DstBlend"));
            // From the tint (0.25, 0.5, 3, 0.5) the expected colour is (0.5, 1, 4, 1): red, green
            // and alpha come out doubled, but blue does not.
            Assert.Equal(new Color(0.5f, 1f, 4f, 1f), ps.sharedMaterial.GetColor("_Color"));
            // A material on a "Custom/Piece" shader is left untouched.
            Assert.Equal("Custom/Piece", kept.sharedMaterial.shader.name);
            // Broken again while hidden: the next enable repairs it again.
            go.SetActive(false);
            // Breaking the shaders again while the object is inactive checks that the repair runs
            // on every enable and not only on the first.
            ps.sharedMaterial.shader = Shader.Find("Hidden/InternalErrorShader");
            mesh.sharedMaterial.shader = Shader.Find("Hidden/InternalErrorShader");
            go.SetActive(true);
            Assert.StartsWith("Particles/Standard Unlit", ps.sharedMaterial.shader.name);
            Assert.Equal("Legacy Shaders/Diffuse", mesh.sharedMaterial.shader.name);
        }
        finally { Object.Destroy(go); }
    }

    [Fact]
    public void HitsFollowEffects_OnTheRingHitsWhenItArrives_OffAllOnTheCastFrame()
    {
        var p = Game.Fresh();
        var foe = Game.Spawn("Troll", 4f);
        float h0 = foe.GetHealth();
        TelneNia.Biomes.Meadows.HartsBoundSpell.Shockwave(p, p.transform.position, 1f, 1f, 1f);
        // With HitsFollowEffects on, the shockwave does no damage on the cast frame. The troll's
        // health only drops after 0.6 s, once the ring has arrived.
        Assert.Equal(h0, foe.GetHealth());
        Game.Wait(0.6f);
        float h1 = foe.GetHealth();
        Assert.True(h1 < h0, "no hit after the ring reached it");
        try
        {
            // With the switch off, the same cast damages the troll straight away, measured against
            // the health already lowered by the first hit.
            Set("Effects", "HitsFollowEffects", "false");
            TelneNia.Biomes.Meadows.HartsBoundSpell.Shockwave(p, p.transform.position, 1f, 1f, 1f);
            Assert.True(foe.GetHealth() < h1, "no hit on the cast frame");
        }
        finally { Set("Effects", "HitsFollowEffects", "true"); }
    }

    [Fact]
    public void SetAuras_GravewardenBurstAndLightStartWithTheFullSet()
    {
        var p = Game.Fresh();
        var se = ObjectDB.instance.GetStatusEffect("SE_MagicBarrowgrove".GetStableHashCode());
        // The set's start effects must list the aura and then the light, in that order. Index 1 is
        // the light prefab, whose Light must have range 4 and intensity 0.6.
        Assert.Equal(new[] { "MagicFx_GravewardenAura", "MagicFx_GravewardenLight" }, se.m_startEffects.m_effectPrefabs.Select(e => e.m_prefab.name));
        var light = se.m_startEffects.m_effectPrefabs[1].m_prefab.GetComponentInChildren<Light>(true);
        Assert.Equal(4f, light.range);
        Assert.Equal(0.6f, light.intensity);
        foreach (var piece in new[] { "MagicBarrowgroveHood", "MagicBarrowgroveTunic", "MagicBarrowgroveLeggings" }) Game.Equip(piece);
        Game.S.Frames(2);
        Assert.True(p.GetSEMan().HaveStatusEffect("SE_MagicBarrowgrove".GetStableHashCode()));
        // Instances under the player are matched by prefix because spawned copies may carry a
        // suffix on the prefab name.
        var names = p.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
        Assert.Contains(names, n => n.StartsWith("MagicFx_GravewardenAura"));
        Assert.Contains(names, n => n.StartsWith("MagicFx_GravewardenLight"));
    }

    [Fact]
    public void WandAnimation_SwappedClipOnlyWhenOnAndAvailable_StaffsKeepTheGames()
    {
        var p = Game.Fresh();
        var anim = p.GetComponentInChildren<Animator>();
        var before = anim.runtimeAnimatorController;
        var cache = Field<Dictionary<string, Object>>(typeof(Bundles), "Cache");
        const string key = "AnimationClip:anim_wand_brambledart";
        var staffClip = new AnimationClip { name = "Fireball Staff Attacks (1)" };
        // Each controller is built fresh around the staff clip, so Assert.Same can tell whether
        // the game left it alone or wrapped it.
        RuntimeAnimatorController Ctrl() { var c = new RuntimeAnimatorController { name = "te_player" }; c.SetClips(staffClip); return c; }
        var ctrl = Ctrl();
        anim.runtimeAnimatorController = ctrl;
        // One attack taps the left mouse button, waits 1.5 s for the swing, and then adds 200 eitr
        // so the next cast can afford its cost.
        void Attack() { Game.Run("tap Mouse0"); Game.Wait(1.5f); p.AddEitr(200f); }
        try
        {
            Game.Equip("MagicDawnfeatherWand");
            Attack();
            Assert.Same(ctrl, anim.runtimeAnimatorController);
            Set("Animations", "CustomWandAnimations", "true");
            // Removing the cache entry drops any cached result for the clip, so with the switch on
            // and no clip available the controller must stay as it is.
            cache.Remove(key);
            Attack();
            Assert.Same(ctrl, anim.runtimeAnimatorController);

            var ours = new AnimationClip { name = "anim_wand_brambledart" };
            ours.SetCurve("", typeof(Transform), "localPosition.x", AnimationCurve.Linear(0f, 0f, 1f, 1f));
            cache[key] = ours;
            ctrl = Ctrl();
            anim.runtimeAnimatorController = ctrl;
            Attack();
            // With the clip planted, the controller is wrapped in an AnimatorOverrideController
            // that keeps ctrl as its base and maps the staff clip to ours. The clip also gains an
            // OnAttackTrigger event at 0.42.
            var aoc = Assert.IsType<AnimatorOverrideController>(anim.runtimeAnimatorController);
            Assert.Same(ctrl, aoc.runtimeAnimatorController);
            Assert.Same(ours, aoc["Fireball Staff Attacks (1)"]);
            Assert.Contains(ours.events, e => e.functionName == "OnAttackTrigger" && Mathf.Abs(e.time - 0.42f) < 1e-4f);

            // A staff puts the plain controller back, another wand wraps it again, and turning the
            // switch off restores ctrl.
            Game.Equip("MagicStagcrownStaff");
            Attack();
            Assert.Same(ctrl, anim.runtimeAnimatorController);
            Game.Equip("MagicDawnfeatherWand");
            Attack();
            Assert.IsType<AnimatorOverrideController>(anim.runtimeAnimatorController);
            Set("Animations", "CustomWandAnimations", "false");
            Attack();
            Assert.Same(ctrl, anim.runtimeAnimatorController);
        }
        finally
        {
            // Restores the switch, drops the planted clip and puts the player's own controller
            // back, so other facts see the booted animator.
            Set("Animations", "CustomWandAnimations", "false");
            cache.Remove(key);
            anim.runtimeAnimatorController = before;
        }
    }
}
