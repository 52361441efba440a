using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelneNia.Fx
{
    /// <summary>
    /// Opt-in body hiding under equipped gear.
    ///
    /// Register the equipment prefab names. While a registered chest or
    /// leg item is equipped, the body renderer gets a copy of the game's
    /// body mesh without the triangles whose vertices are weighted to the
    /// covered bones. Cuts are cached per source mesh and item set, and
    /// the gear model meshes built from the game's meshes get the same cut.
    /// Meshes built by another body-hiding mod (a type named BodyCut with
    /// a static Original(Mesh)) are traced back to the game's mesh.
    /// Nothing is done while nothing is registered.
    /// </summary>
    internal static class BodyHide
    {
        /// <summary>
        /// Bit flags for the requested set. Bits 2 to 9 carry the chest profile id and bits 10 to
        /// 17 the legs profile id (see Want).
        /// </summary>
        private const int Chest = 1, Legs = 2;
        private static bool broken;

        // Each item's cut profile. Register(prefab) = the vanilla
        // bones; Register(prefab, extra, threshold) adds a mod author's
        // own bones and says at which weight on the set's bones a vertex
        // counts as covered. A cut is made per source mesh and requested
        // item set (chest, legs, their profiles) and applied when the
        // equipment visuals are updated.
        private static readonly string[] ChestBones = { "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder", "LeftArm", "RightArm" };
        private static readonly string[] LegBones = { "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase", "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" };

        internal class Profile
        {
            // Id 0 is the default profile (the vanilla bones with a 0.999 threshold); AddProfile appends new profiles
            public int Id;
            public string[] Extra = new string[0];
            public float Threshold = 0.999f;
        }
        /// <summary>
        /// The list index equals the profile id, so ProfileOf can index it directly. Entry 0 must
        /// stay first as the fallback.
        /// </summary>
        private static readonly List<Profile> Profiles = new List<Profile> { new Profile { Id = 0 } };
        private static readonly Dictionary<int, int> ChestProfile = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> LegProfile = new Dictionary<int, int>();
        private static readonly HashSet<int> ChestItems = new HashSet<int>();
        private static readonly HashSet<int> LegItems = new HashSet<int>();

        // meshes known to be the game's; the rendered body's mesh is the
        // game body or another body hider's copy of it
        private static readonly HashSet<Mesh> GameMeshes = new HashSet<Mesh>();
        private static readonly Dictionary<Mesh, Mesh> OriginalOf = new Dictionary<Mesh, Mesh>();
        private static readonly Dictionary<Mesh, int> MaskOf = new Dictionary<Mesh, int>();
        private static readonly Dictionary<KeyValuePair<Mesh, int>, Mesh> CutOf = new Dictionary<KeyValuePair<Mesh, int>, Mesh>();
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static readonly List<string> ChestNames = new List<string>();
        private static readonly List<string> LegNames = new List<string>();

        public static void RegisterChest(string prefab)
        {
            ChestItems.Add(prefab.GetStableHashCode());
            ChestNames.Add(prefab);
        }

        public static void RegisterLegs(string prefab)
        {
            LegItems.Add(prefab.GetStableHashCode());
            LegNames.Add(prefab);
        }

        public static void RegisterChest(string prefab, string[] extra, float threshold)
        {
            RegisterChest(prefab);
            // A later registration of the same prefab replaces its profile id. The earlier profile
            // stays in the list.
            ChestProfile[prefab.GetStableHashCode()] = AddProfile(extra, threshold);
        }

        public static void RegisterLegs(string prefab, string[] extra, float threshold)
        {
            RegisterLegs(prefab);
            LegProfile[prefab.GetStableHashCode()] = AddProfile(extra, threshold);
        }

        /// <summary>
        /// Thresholds are clamped to 0.01..0.999, so 1.5 becomes 0.999 and 0 becomes 0.01. A null
        /// extra list becomes empty.
        /// </summary>
        private static int AddProfile(string[] extra, float threshold)
        {
            var p = new Profile
            {
                Extra = extra ?? new string[0],
                Threshold = Mathf.Clamp(threshold, 0.01f, 0.999f),
                Id = Profiles.Count
            };
            Profiles.Add(p);
            return p.Id;
        }

        private static AccessTools.FieldRef<VisEquipment, int> chestHash;
        private static AccessTools.FieldRef<VisEquipment, int> legHash;
        private static AccessTools.FieldRef<VisEquipment, SkinnedMeshRenderer> bodyModel;
        private static FieldInfo models; // VisEquipment.m_models
        private static bool foreignLooked;
        private static MethodInfo foreignOriginal;

        private static void Init()
        {
            // bodyModel doubles as the "already initialised" flag, since it is assigned last among
            // the FieldRefs.
            if (bodyModel != null) return;
            chestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
            legHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
            bodyModel = AccessTools.FieldRefAccess<VisEquipment, SkinnedMeshRenderer>("m_bodyModel");
            models = typeof(VisEquipment).GetField("m_models", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        }

        private static void LogOnce(string key, string text)
        {
            if (Logged.Add(key)) Log.Verbose("Body hiding: " + text);
        }

        /// <summary>
        /// If another mod hides the body under meshes it builds
        /// ("BodyCut.Original(mesh) -> mesh"), this returns the mesh that
        /// mod built from; without such a mod, or on failure, the mesh
        /// itself. The other mod is looked up once.
        /// </summary>
        private static Mesh ForeignOriginal(Mesh m)
        {
            if (m == null) return null;
            // The assembly scan runs only on the first call. A body-hiding mod loaded after that
            // call is never found.
            if (!foreignLooked)
            {
                foreignLooked = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Skipping our own assembly keeps any type here from being taken for the other
                    // mod.
                    if (asm == typeof(BodyHide).Assembly) continue;
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    catch (Exception) { continue; }
                    foreach (var t in types)
                    {
                        if (t == null || t.Name != "BodyCut") continue;
                        var method = t.GetMethod("Original", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Mesh) }, null);
                        if (method != null && method.ReturnType == typeof(Mesh)) { foreignOriginal = method; break; }
                    }
                    if (foreignOriginal != null) break;
                }
                Log.Verbose("Body hiding: " + (foreignOriginal != null ? ("working together with " + foreignOriginal.DeclaringType.Assembly.GetName().Name + "'s body hiding (" + foreignOriginal.DeclaringType.FullName + ")") : "no other body-hiding mod found"));
            }
            if (foreignOriginal == null) return m;
            // A null result or a throwing call falls back to the mesh itself, so callers treat the
            // mesh as not traceable any further.
            try { return foreignOriginal.Invoke(null, new object[] { m }) as Mesh ?? m; }
            catch (Exception) { return m; }
        }

        private static Mesh GameMesh(Mesh m)
        {
            // The chain of "built from" links is followed at most 6 steps, so a cycle between
            // mods' lookups cannot loop forever. Null means the mesh never reached a known game
            // mesh.
            for (var i = 0; i < 6 && m != null; ++i)
            {
                // Our own cuts map straight to their game mesh without asking the other mod.
                if (OriginalOf.TryGetValue(m, out var o)) return o;
                if (GameMeshes.Contains(m)) return m;
                var orig = ForeignOriginal(m);
                if (orig == null || orig == m) break;
                m = orig;
            }
            return null;
        }

        private static IEnumerable<Mesh> ModelMeshes(VisEquipment vis)
        {
            if (models == null) yield break;
            if (!(models.GetValue(vis) is Array arr)) yield break;
            foreach (var m in arr)
            {
                var fi = m?.GetType().GetField("m_mesh");
                if (fi != null) yield return fi.GetValue(m) as Mesh;
            }
        }

        private static int Want(VisEquipment vis)
        {
            var c = chestHash(vis);
            var l = legHash(vis);
            // Worked example: chest item with profile 3 and default legs gives 1 | 2 | (3 << 2) =
            // 15. Any profile id is masked to 8 bits.
            var want = (ChestItems.Contains(c) ? Chest : 0) | (LegItems.Contains(l) ? Legs : 0);
            if ((want & Chest) != 0 && ChestProfile.TryGetValue(c, out var cp)) want |= (cp & 0xFF) << 2;
            if ((want & Legs) != 0 && LegProfile.TryGetValue(l, out var lp)) want |= (lp & 0xFF) << 10;
            return want;
        }

        private static Profile ProfileOf(int id)
        {
            // An out-of-range id falls back to the default profile rather than throwing.
            return id >= 0 && id < Profiles.Count ? Profiles[id] : Profiles[0];
        }

        private static Mesh Target(Mesh game, SkinnedMeshRenderer body, int want)
        {
            if (want == 0 || game == null) return game;
            var key = new KeyValuePair<Mesh, int>(game, want);
            // A failed cut (null) is cached too, so MakeCut is not retried on every visuals
            // update. The game mesh is then used.
            if (!CutOf.TryGetValue(key, out var cut))
            {
                cut = MakeCut(game, body, want);
                CutOf[key] = cut;
                if (cut != null) { OriginalOf[cut] = game; MaskOf[cut] = want; }
            }
            return cut ?? game;
        }

        private static void Sync(VisEquipment vis)
        {
            Init();
            var body = bodyModel(vis);
            if (body == null || body.sharedMesh == null) return;
            var src = body.sharedMesh;
            var want = Want(vis);
            var ours = OriginalOf.ContainsKey(src);
            var gameM = GameMeshes.Contains(src);
            // When want is 0 and a cut of ours is in place, the code goes on: Target returns the
            // game mesh and the body is restored.
            if (want == 0 && !ours) return; // nothing registered is equipped and no cut of ours is in place - leave other mods' meshes alone
            var game = GameMesh(src);
            if (game == null)
            {
                if (want != 0) LogOnce("unknown:" + src.name, "the body mesh '" + src.name + "' was not made by the game or by us; it is left as it is (another mod's?)");
                return;
            }
            var t = Target(game, body, want);
            if (ours || gameM)
            {
                // Skipping the assignment when nothing changes also skips SyncModels.
                if (src == t) return;
            }
            else
            {
                // someone else's build: replace it with ours unless it
                // was built from our target
                if (ForeignOriginal(src) == t) return;
                // The key includes want, so each new item set logs once more.
                LogOnce("handover:" + src.name + want, "another mod's body '" + src.name + "' was built from a different mesh; handing it ours (" + t.name + ") once");
            }
            body.sharedMesh = t;
            SyncModels(vis, want, body);
        }

        // gear model meshes traced back to the game's meshes get the same
        // cut; meshes that can't be traced back stay as they are
        private static void SyncModels(VisEquipment vis, int want, SkinnedMeshRenderer body)
        {
            if (models == null || !(models.GetValue(vis) is Array arr)) return;
            foreach (var m in arr)
            {
                if (m == null) continue;
                var fi = m.GetType().GetField("m_mesh");
                if (fi == null) return;
                // The second test uses Unity's overloaded ==, so a destroyed mesh is skipped as
                // well as a real null.
                if (!(fi.GetValue(m) is Mesh mm) || mm == null) continue;
                var game = GameMesh(mm);
                if (game == null) continue;
                var t = Target(game, body, want);
                if (t == mm) continue;
                fi.SetValue(m, t);
            }
        }

        /// <summary>
        /// The source for a cut, readable or not.
        ///
        /// Fallbacks in order:
        ///  1. Another mesh with the same name, vertex count and submesh
        ///     count is readable; it is cut instead.
        ///  2. The graphics buffers read back to CPU memory (GpuCopy);
        ///     the copy is only used if its bone weights match its
        ///     vertex count.
        ///  3. No cut: the body stays drawn under the armor, and the
        ///     verbose log says why.
        /// </summary>
        private static Mesh Readable(Mesh src)
        {
            // Unreadable meshes can't give boneWeights or GetTriangles on the CPU, so a readable
            // source is needed first.
            if (src.isReadable) return src;
            var alt = Resources.FindObjectsOfTypeAll<Mesh>()
                .FirstOrDefault(m => m != null && m != src && m.isReadable && m.name == src.name && m.vertexCount == src.vertexCount && m.subMeshCount == src.subMeshCount);
            if (alt != null)
            {
                Log.Verbose($"Body hiding: '{src.name}' (id {src.GetInstanceID()}) can't be read; cutting its readable copy (id {alt.GetInstanceID()}) instead");
                return alt;
            }
            Mesh copy = null;
            try { copy = GpuCopy(src); }
            catch (Exception e) { Log.Warn("Body hiding: reading '" + src.name + "' back from the graphics card failed: " + e.Message); }
            // MakeCut indexes bone weights per vertex, so a copy whose counts differ is useless.
            if (copy != null && copy.boneWeights.Length != copy.vertexCount) copy = null;
            Log.Verbose(copy != null
                ? $"Body hiding: '{src.name}' (id {src.GetInstanceID()}, {src.vertexCount} vertices) can't be read; using a copy read back from the graphics card"
                : $"Body hiding: '{src.name}' (id {src.GetInstanceID()}, {src.vertexCount} vertices) can't be read, no readable copy was found and the graphics card copy failed; the body stays drawn under the armor");
            return copy;
        }

        // A readable copy of a mesh whose vertex data isn't in CPU
        // memory: vertex buffers back, index buffer back, submeshes,
        // bind poses and bounds copied.
        private static Mesh GpuCopy(Mesh src)
        {
            // The index format is copied so that 32-bit indices survive on meshes with more than
            // 65535 vertices.
            var m = new Mesh { name = src.name, indexFormat = src.indexFormat };
            // The same attribute layout makes each stream's byte copy land as it was. Bone weights
            // live in these streams, which is why boneWeights can be read back afterwards.
            m.SetVertexBufferParams(src.vertexCount, src.GetVertexAttributes());
            for (var s = 0; s < src.vertexBufferCount; ++s)
            {
                // The GraphicsBuffer is disposed after each read.
                using (var vb = src.GetVertexBuffer(s))
                {
                    if (vb == null) continue;
                    var data = new byte[vb.stride * vb.count];
                    vb.GetData(data);
                    m.SetVertexBufferData(data, 0, 0, data.Length, s, MeshUpdateFlags.Default);
                }
            }
            using (var ib = src.GetIndexBuffer())
            {
                var data = new byte[ib.stride * ib.count];
                ib.GetData(data);
                m.SetIndexBufferParams(ib.count, src.indexFormat);
                m.SetIndexBufferData(data, 0, 0, data.Length, MeshUpdateFlags.Default);
            }
            // Submesh descriptors are set after the index buffer is filled, since they refer to
            // ranges inside it.
            m.subMeshCount = src.subMeshCount;
            for (var s = 0; s < src.subMeshCount; ++s) m.SetSubMesh(s, src.GetSubMesh(s), MeshUpdateFlags.Default);
            m.bindposes = src.bindposes;
            // Bounds are copied because the raw buffer writes don't recalculate them.
            m.bounds = src.bounds;
            return m;
        }

        // drops every triangle whose three vertices are all covered: a
        // vertex is covered when its weight on the hidden bones reaches
        // 0.999 together, or its weight on one set's bones reaches that
        // set's profile threshold
        private static Mesh MakeCut(Mesh game, SkinnedMeshRenderer body, int what)
        {
            var src = Readable(game);
            if (src == null) return null;
            var bones = body != null ? body.bones : null;
            if (bones == null || bones.Length == 0) return null;
            var cp = ProfileOf((what >> 2) & 0xFF);
            var lp = ProfileOf((what >> 10) & 0xFF);
            var hidC = new bool[bones.Length];
            var hidL = new bool[bones.Length];
            for (var i = 0; i < bones.Length; ++i)
            {
                if (bones[i] == null) continue;
                var name = bones[i].name;
                // A bone is hidden for a set only if that set is requested; the extras come from
                // the set's own profile.
                if ((what & Chest) != 0 && (Array.IndexOf(ChestBones, name) >= 0 || Array.IndexOf(cp.Extra, name) >= 0)) hidC[i] = true;
                if ((what & Legs) != 0 && (Array.IndexOf(LegBones, name) >= 0 || Array.IndexOf(lp.Extra, name) >= 0)) hidL[i] = true;
            }
            var bw = src.boneWeights;
            if (bw.Length != src.vertexCount) return null;
            var hide = new bool[bw.Length];
            for (var v = 0; v < bw.Length; ++v)
            {
                float c = 0, l = 0, total = 0;
                void Add(int b, float wt)
                {
                    // Zero weights and bone indices outside the renderer's bone array are ignored.
                    if (wt <= 0 || b < 0 || b >= hidC.Length) return;
                    if (hidC[b]) c += wt;
                    if (hidL[b]) l += wt;
                    // total counts weight on bones of either set. For example, 0.5 on Spine plus
                    // 0.5 on LeftUpLeg gives c = 0.5 and l = 0.5, but total = 1.0, so a vertex at
                    // the chest-leg seam is hidden when both sets are worn.
                    if (hidC[b] || hidL[b]) total += wt;
                }
                Add(bw[v].boneIndex0, bw[v].weight0);
                Add(bw[v].boneIndex1, bw[v].weight1);
                Add(bw[v].boneIndex2, bw[v].weight2);
                Add(bw[v].boneIndex3, bw[v].weight3);
                hide[v] = total >= 0.999f || ((what & Chest) != 0 && c >= cp.Threshold) || ((what & Legs) != 0 && l >= lp.Threshold);
            }
            // Instantiate gives a separate mesh. The source, which may be the game's or a shared
            // readable copy, is never edited.
            var cut = UnityEngine.Object.Instantiate(src);
            // The want value in the name tells apart cuts of different item sets in logs and in
            // magic_bodycheck.
            cut.name = game.name + "_elridor_cut" + what;
            var removed = 0;
            var kept = 0;
            for (var s = 0; s < cut.subMeshCount; ++s)
            {
                var tris = src.GetTriangles(s);
                var keep = new List<int>(tris.Length);
                // The loop stops at the last whole triangle, so a trailing partial index group is
                // dropped.
                for (var t = 0; t + 2 < tris.Length; t += 3)
                {
                    // Only triangles with all three vertices covered are dropped. Triangles along
                    // the edge of the armour keep the body closed at the seam.
                    if (hide[tris[t]] && hide[tris[t + 1]] && hide[tris[t + 2]]) { ++removed; continue; }
                    keep.Add(tris[t]); keep.Add(tris[t + 1]); keep.Add(tris[t + 2]);
                    ++kept;
                }
                // Bounds are not recalculated here. They are set from the full source right after,
                // so culling still matches the whole body.
                cut.SetTriangles(keep, s, false);
            }
            cut.bounds = src.bounds;
            var sets = ((what & Chest) != 0 ? "chest " : "") + ((what & Legs) != 0 ? "legs" : "");
            Log.Verbose($"Body hiding: {game.name} without {removed} covered triangles, {kept} kept ({sets.Trim()})");
            return cut;
        }

        [HarmonyPatch(typeof(VisEquipment), "Awake")]
        private static class AwakeHook
        {
            /// <summary>
            /// Running first records the body mesh before other postfixes on Awake can replace it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(VisEquipment __instance)
            {
                try
                {
                    Init();
                    foreach (var m in ModelMeshes(__instance))
                        if (m != null && !OriginalOf.ContainsKey(m)) GameMeshes.Add(m);
                    var body = bodyModel(__instance);
                    // The mesh is recorded as the game's only if it is not our cut and the other
                    // mod doesn't report it as built from another mesh.
                    if (body != null && body.sharedMesh != null && !OriginalOf.ContainsKey(body.sharedMesh) && ForeignOriginal(body.sharedMesh) == body.sharedMesh)
                        GameMeshes.Add(body.sharedMesh); // game body - ours is cut from this
                }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class Hook
        {
            private static void Postfix(VisEquipment __instance)
            {
                // Once an error has happened, or while nothing is registered, the patch does
                // nothing on every visuals update.
                if (broken || (ChestItems.Count == 0 && LegItems.Count == 0)) return;
                try { Sync(__instance); }
                catch (Exception e)
                {
                    // The first exception turns body hiding off for the session, so a failing Sync
                    // is not repeated and logged on every update.
                    broken = true;
                    Log.Warn($"Body hiding under armor switched off after an error: {e}");
                }
            }
        }

        // magic_bodycheck prints what the adapter holds: the equipped
        // item hashes, the registered sets, every gear mesh with whether
        // it is ours, the game's mesh, or someone else's (and what its
        // original is), the body materials and the player's renderers.
        internal class CheckCommand : Jotunn.Entities.ConsoleCommand
        {
            public override string Name => "magic_bodycheck";
            public override string Help => "Eitrbound: print the player's body mesh, body paint and armor renderers (for armor bug reports)";
            public static void Register()
            {
                Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CheckCommand());
            }
            public override void Run(string[] args)
            {
                var sb = new System.Text.StringBuilder("magic_bodycheck\n");
                try { Report(sb); } catch (Exception e) { sb.Append("  error: " + e + "\n"); }
                var s = sb.ToString();
                // The console may not exist; the report still goes to the log.
                Console.instance?.Print(s);
                Log.Info(s);
            }
            private static string Describe(Mesh m)
            {
                // "?" means the other mod reports no original, or no other mod is present.
                return m == null ? "none" : $"'{m.name}' id {m.GetInstanceID()} v{m.vertexCount} readable {m.isReadable} " + (OriginalOf.ContainsKey(m) ? "[our cut]" : (GameMeshes.Contains(m) ? "[game]" : "[other mod: built from " + ((ForeignOriginal(m) == m) ? "?" : ForeignOriginal(m).name) + "]"));
            }
            private static void Report(System.Text.StringBuilder sb)
            {
                Init();
                var p = Player.m_localPlayer;
                if (p == null) { sb.Append("  no local player\n"); return; }
                var vis = p.GetComponent<VisEquipment>();
                var body = bodyModel(vis);
                sb.Append($"  chest item hash {chestHash(vis)} ours {ChestItems.Contains(chestHash(vis))}, legs hash {legHash(vis)} ours {LegItems.Contains(legHash(vis))}, want {Want(vis)}\n");
                sb.Append("  registered chests: " + string.Join(", ", ChestNames) + "; legs: " + string.Join(", ", LegNames) + "\n");
                sb.Append("  body renderer mesh: " + Describe(body != null ? body.sharedMesh : null) + "\n");
                var n = 0;
                foreach (var m in ModelMeshes(vis)) sb.Append($"  m_models[{n++}]: {Describe(m)}\n");
                sb.Append($"  game meshes known: {GameMeshes.Count}, our cuts: {OriginalOf.Count}, other mod hiding: {(foreignOriginal != null ? foreignOriginal.DeclaringType.Assembly.GetName().Name : "none")}\n");
                if (body != null)
                    foreach (var mat in body.sharedMaterials)
                    {
                        if (mat == null) continue;
                        sb.Append($"  body material '{mat.name}' shader {mat.shader?.name}\n");
                        foreach (var pn in mat.GetTexturePropertyNames())
                        {
                            var t = mat.GetTexture(pn);
                            sb.Append($"    {pn}: {(t == null ? "-" : t.name + " " + t.width + "x" + t.height)}\n");
                        }
                    }
                foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                {
                    // The body renderer is already reported above, and particle renderers carry no
                    // gear mesh.
                    if (r == body || r is ParticleSystemRenderer) continue;
                    var rm = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                    var mat = r.sharedMaterial;
                    sb.Append($"  {(r.enabled && r.gameObject.activeInHierarchy ? "on " : "off")} {r.GetType().Name} {r.name} mesh {(rm != null ? rm.name : "-")} mat {(mat != null ? mat.name : "-")} tex {(mat != null && mat.mainTexture != null ? mat.mainTexture.name : "-")}\n");
                }
            }
        }
    }
}
