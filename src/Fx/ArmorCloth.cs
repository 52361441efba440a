/*
 * Gives worn armor pieces cloth physics: Harmony postfixes on VisEquipment's AttachArmor and
 * AttachItem look each attached mesh up by name among the registered Specs, read per-vertex flags
 * (0 skin, 1 pinned, 2 free) for it from an embedded gzip file, and for robes refine those flags
 * on the mesh's world-space shape. Cut then splits the mesh into a main mesh the body keeps and a
 * part holding the cloth triangles, which may be split again into body, sleeve and mantle groups
 * or into one rigid piece per bone. Build puts a MagicaCloth component on each part, seeded from a
 * game cape's serialized settings, overridden from the Spec and the Tuning keys, and given
 * capsule, sphere and plane colliders on the skeleton. Results sit in static dictionaries keyed by
 * mesh or mesh name, and Safe records failed keys so a piece is not retried until ClearCaches
 * runs; Build lists MeshFilter pieces in Watch for LocalPieces to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using MagicaCloth2;
using TelneNia.Util;
using Unity.Mathematics;
using UnityEngine;

namespace TelneNia.Fx
{
	/// <summary>
	/// Cloth on worn armor and capes: the vertices a piece's cloth file marks as free
	/// hang and sway with the wearer, while everything else stays skinned to the bones.
	/// Sleeves and mantles of skinned robes can hang as parts of their own.
	///
	/// The free part is cut off the mesh and simulated by MagicaCloth with the
	/// parameters of one of the game's own capes; the rest of the mesh stays as it is.
	/// </summary>
	internal static partial class ArmorCloth
	{
		/// <summary>
		/// The cape whose MagicaCloth settings every built cloth copies; Vanilla fills it on first
		/// success, and ClearCaches does not reset it.
		/// </summary>
		private static MagicaCloth2.MagicaCloth _vanilla;

		/// <summary>
		/// Name of the child object holding a renderer's cut-off cloth part; SetupSkinned and
		/// SetupRigid look for it to skip a renderer that already has one, so a repeated attach
		/// does not stack parts.
		/// </summary>
		private const string PartName = "MagicClothPart";

		/// <summary>The specs of robe pieces.</summary>
		internal static IEnumerable<Spec> RobeSpecs => Specs.Values.Where(s => s.Robe);

		/// <summary>
		/// With the default "skinbase" of 1 this holds for every bone-rigid robe that is not a
		/// hood; such robes take the skinned cut in SetupSkinned instead of the per-bone rigid
		/// parts, and RefinedSkinned limits their cloth to hip and leg bones plus, where on, arm
		/// and mantle bones.
		/// </summary>
		internal static bool SkinBase(Spec s) => s.Robe && s.BoneRigid && !s.Hood && Tuning.Get("skinbase") > 0.5f;



		/// <summary>
		/// A menu value in Tuning.On applies to every spec at once; while it is null each spec
		/// falls back to its own DefaultOn.
		/// </summary>
		internal static bool Enabled(Spec s) => Tuning.On ?? s.DefaultOn;



		/// <summary>
		/// Sleeves need all three: the spec's SleeveCloth flag, a skinned base, and "sleevecloth"
		/// above 0.5 (default 1).
		/// </summary>
		internal static bool SleeveOn(Spec s) => s.SleeveCloth && SkinBase(s) && Tuning.Get("sleevecloth") > 0.5f;



		/// <summary>
		/// Upper and lower arms only; shoulders and hands are not counted, so cloth weighted to
		/// them stays in the body group.
		/// </summary>
		internal static bool IsArmBone(string nm) => nm == "LeftArm" || nm == "LeftForeArm" || nm == "RightArm" || nm == "RightForeArm";

		/// <summary>
		/// Same three-way test as SleeveOn, with the spec's MantleCloth flag and the "mantlecloth"
		/// key.
		/// </summary>
		internal static bool MantleOn(Spec s) => s.MantleCloth && SkinBase(s) && Tuning.Get("mantlecloth") > 0.5f;



		/// <summary>
		/// The upper two spine bones, the neck and both shoulders; SplitMantle puts triangles whose
		/// vertices all sit on these into the mantle group.
		/// </summary>
		internal static bool IsMantleBone(string nm) => nm == "Spine1" || nm == "Spine2" || nm == "Neck" || nm == "LeftShoulder" || nm == "RightShoulder";



		/// <summary>
		/// Registers only when the spec's embedded cloth file exists and CleanArmor.Cloth is true;
		/// the spec object itself is stored and gets MeshName written into it, and a later
		/// registration under the same mesh name replaces the earlier one.
		/// </summary>
		public static void Register(string meshName, Spec spec)
		{
			if (!EmbeddedAssets.Exists(spec.ClothFile))
				return;
			if (!CleanArmor.Cloth)
				return;
			spec.MeshName = meshName;
			Specs[meshName] = spec;
		}

		/// <summary>
		/// Ignores CleanArmor.Cloth. A robe is stored whatever on says, with on kept as its
		/// DefaultOn so the menu can turn it on later; any other piece is stored only when on is
		/// true. Both kinds are marked Forced.
		/// </summary>
		public static void Register(string meshName, Spec spec, bool on)
		{
			if (!EmbeddedAssets.Exists(spec.ClothFile))
				return;
			spec.MeshName = meshName;
			if (spec.Robe)
			{
				spec.DefaultOn = on;
				spec.Forced = true;
				Specs[meshName] = spec;
				return;
			}
			if (!on)
				return;
			spec.Forced = true;
			Specs[meshName] = spec;
		}



		/// <summary>
		/// Reads a mesh's flags once per mesh name: the decompressed file must start with the four
		/// characters YCLT, then an int32 count, then that many flag bytes. A null result is cached
		/// too, so a bad or mismatched file is not read again; ClearCaches does not empty this
		/// cache.
		/// </summary>
		private static byte[] AttrsFor(string meshName, Spec spec, int vertexCount)
		{
			if (Attrs.TryGetValue(meshName, out var a))
				return a;
			a = null;
			using (var gz = new GZipStream(EmbeddedAssets.Open(spec.ClothFile), CompressionMode.Decompress))
			using (var br = new BinaryReader(gz))
			{
				if (new string(br.ReadChars(4)) == "YCLT")
				{
					int n = br.ReadInt32();
					a = br.ReadBytes(n);
					// The count must equal the mesh's vertex count because flags are indexed by
					// vertex; for example a file with 1200 entries for a 2400-vertex mesh gives a
					// warning and no cloth.
					if (n != vertexCount)
					{
						Log.Warn($"Armor cloth: {spec.ClothFile} has {n} vertices, the mesh {vertexCount}; no cloth");
						a = null;
					}
				}
			}
			Attrs[meshName] = a;
			return a;
		}



		/// <summary>
		/// Walks a fixed list of cape prefabs in order and takes the first MagicaCloth of
		/// mesh-cloth type found among each prefab's children, inactive ones included. Returns null
		/// while ObjectDB is not up yet; nothing is cached then, so a later call tries again.
		/// </summary>
		private static MagicaCloth2.MagicaCloth Vanilla()
		{
			if (_vanilla != null)
				return _vanilla;
			if (ObjectDB.instance == null)
				return null;
			foreach (var nm in new[] { "CapeLinen", "CapeDeerHide", "CapeTrollHide", "CapeWolf", "CapeLox", "CapeFeather" })
			{
				var it = ObjectDB.instance.GetItemPrefab(nm);
				if (it == null)
					continue;
				foreach (var mc in it.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
					if (mc != null && mc.SerializeData != null && mc.SerializeData.clothType == MagicaCloth2.ClothProcess.ClothType.MeshCloth)
						return _vanilla = mc;
			}
			return null;
		}



		/// <summary>Forgets the cached splits, refinements, failures and stats, so the next attach builds afresh.</summary>
		internal static void ClearCaches()
		{
			// Attrs, Variants and the two variant sets are left alone, so flag files and loaded
			// variant meshes survive a rebuild; Failed is emptied, so pieces that threw before are
			// tried again.
			Splits.Clear();
			SleeveSplits.Clear();
			MantleSplits.Clear();
			Refined.Clear();
			BoneParts.Clear();
			BonePartAttrs.Clear();
			Failed.Clear();
			Stats.Clear();
		}

		/// <summary>Keeps one piece from taking the mod's other parts down with it when something unforeseen turns up on it.</summary>
		private static void Safe(Action a, string what)
		{
			// The key is whatever the caller passes, such as a mesh name, the name plus
			// "_variant", or a part name, so one failed sleeve does not block the body cloth under
			// another key; once a key failed, later calls with it return silently.
			if (Failed.Contains(what))
				return;
			try
			{
				a();
			}
			catch (Exception e)
			{
				Failed.Add(what);
				Log.Warn($"Armor cloth: no cloth on {what} ({e.GetType().Name}: {e.Message}); it stays plain skinning.\n{e.StackTrace}");
			}
		}



		/// <summary>
		/// Swaps the worn mesh for the variant that fits the state the setting wants:
		/// the cloth model when on, the worn model when off. Each variant is loaded once
		/// and cached by the worn mesh's name and the state.
		/// </summary>
		private static void UseVariant(SkinnedMeshRenderer smr, Spec spec, bool on)
		{
			// Without the worn model file for this stem there is nothing to swap to, and the mesh
			// is left as it is.
			if (!EmbeddedAssets.Exists(spec.Stem + "_w_skin.ymsh.gz"))
				return;
			var worn = smr.sharedMesh;
			// The current state counts as cloth when the mesh is a loaded cloth variant, or when
			// it is neither variant and the spec is on by default, which treats the originally
			// worn mesh as the cloth model. Example: DefaultOn true, on false, the original mesh
			// worn: state true differs from false, so the worn variant is loaded; equal states
			// return here.
			if ((ClothVariant.Contains(worn) || (!OffVariant.Contains(worn) && spec.DefaultOn)) == on)
				return;
			string key = worn.name + (on ? "|cloth" : "|w");
			if (!Variants.TryGetValue(key, out var v) || v == null)
			{
				// on loads the stem itself, off loads the stem with "_w"; the cache key carries
				// the state, so each worn-mesh name holds at most one variant per state.
				v = ModelSwap.LoadSkinnedFor(smr, on ? spec.Stem : spec.Stem + "_w", worn.name);
				// A loaded model with half the worn mesh's vertices, for example 1500 against
				// 3000, is made double-sided before the count check so it can still match.
				if (v.vertexCount * 2 == worn.vertexCount)
					v = CleanArmor.DoubleSided(v);
				// The swap must keep the vertex count; the exception goes to the caller's Safe
				// under the "_variant" key.
				if (v.vertexCount != worn.vertexCount)
					throw new Exception($"variant has {v.vertexCount} vertices, the worn mesh {worn.vertexCount}");
				(on ? ClothVariant : OffVariant).Add(v);
				Variants[key] = v;
			}
			smr.sharedMesh = v;
		}

		/// <summary>
		/// Refines the shipped pins on the cloth's own shape: vertices off the allowed
		/// bones go back to the skin, small or flat islands stay pinned, and the top of
		/// every island stays pinned within the pintop distance.
		/// </summary>
		private static byte[] Refine(byte[] a0, int[] tris, Vector3[] world, Func<int, bool> onBone, float freeBelowY, out RefineStats st)
		{
			// Flags are copied first, so the cached shipped flags in a0 are never changed; 0 is
			// skin, 1 pinned, 2 free.
			st = new RefineStats();
			int n = a0.Length;
			var a = (byte[])a0.Clone();
			// pinning on the wrong body's bone: leave the vertex to the skin
			for (int i = 0; i < n; i++)
				if (a[i] > 0 && onBone != null && !onBone(i))
				{
					a[i] = 0;
					st.OffBone++;
				}
			// above the free line a free vertex is pinned
			for (int i = 0; i < n; i++)
				if (a[i] == 2 && world[i].y > freeBelowY)
				{
					a[i] = 1;
					st.HoodPinned++;
				}
			// An island is a set of vertices joined by triangles whose three corners are all
			// cloth; onTris marks those vertices, and vertices on no such triangle are skipped by
			// every later step and kept out of the stats.
			var uf = new UnionFind(n);
			var onTris = new bool[n];
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				int x = tris[i], y = tris[i + 1], z = tris[i + 2];
				if (a[x] == 0 || a[y] == 0 || a[z] == 0)
					continue;
				uf.Union(x, y);
				uf.Union(y, z);
				onTris[x] = onTris[y] = onTris[z] = true;
			}
			// vertices split along a seam share a position: weld them into one island
			var weld = new Dictionary<Vector3Int, int>();
			for (int i = 0; i < n; i++)
			{
				if (!onTris[i])
					continue;
				// Positions are snapped to a grid of 0.002 world units, so vertices within that
				// grid cell merge; for example y values 1.0003 and 1.0006 both round to cell 500.
				// Two close vertices on either side of a cell boundary round to different cells
				// and stay apart.
				Vector3 p = world[i] / 0.002f;
				var key = new Vector3Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y), Mathf.RoundToInt(p.z));
				if (weld.TryGetValue(key, out int j))
					uf.Union(i, j);
				else
					weld[key] = i;
			}
			// Per-island height range, vertex count and pinned count, keyed by the island's root;
			// Find must run after every Union above so each vertex reports its final root.
			var maxY = new Dictionary<int, float>();
			var minY = new Dictionary<int, float>();
			var count = new Dictionary<int, int>();
			var pinned = new Dictionary<int, int>();
			for (int i = 0; i < n; i++)
			{
				if (!onTris[i])
					continue;
				int r = uf.Find(i);
				float y = world[i].y;
				if (!maxY.ContainsKey(r))
				{
					maxY[r] = minY[r] = y;
					count[r] = 0;
					pinned[r] = 0;
				}
				if (y > maxY[r])
					maxY[r] = y;
				if (y < minY[r])
					minY[r] = y;
				count[r]++;
				if (a[i] == 1)
					pinned[r]++;
			}
			float pintop = Tuning.Get("pintop");
			var deco = new HashSet<int>();
			foreach (var r in count.Keys)
			{
				st.Islands++;
				if (pinned[r] == 0)
					st.Unpinned++;
				// An island with fewer than 24 vertices or under 0.06 of height is treated as
				// decoration and will be pinned whole, so small trims do not flap.
				if (count[r] < 24 || maxY[r] - minY[r] < 0.06f)
				{
					deco.Add(r);
					st.Decorations++;
				}
			}
			for (int i = 0; i < n; i++)
				if (onTris[i] && a[i] == 2)
				{
					int r = uf.Find(i);
					// Example: an island whose top is at y 1.40 with pintop 0.03 pins every free
					// vertex at y 1.37 or above, keeping a band along the top attached; every free
					// vertex of a decoration island is pinned.
					if (deco.Contains(r) || world[i].y >= maxY[r] - pintop)
						a[i] = 1;
				}
			// Final tally of pinned and free vertices among those on cloth triangles, reported
			// through st.ToString.
			for (int i = 0; i < n; i++)
				if (onTris[i])
				{
					if (a[i] == 1)
						st.Fixed++;
					else if (a[i] == 2)
						st.Free++;
				}
			return a;
		}



		/// <summary>
		/// Pins refined on the posed skinned mesh in world space, cached by mesh. The
		/// stats go under <paramref name="spec"/>.MeshName, or the mesh's own name.
		/// </summary>
		private static byte[] RefinedSkinned(SkinnedMeshRenderer smr, Spec spec, byte[] a)
		{
			// Cached by the mesh object, so a second renderer sharing the mesh reuses the first
			// one's result even if it is posed differently; ClearCaches empties this.
			if (Refined.TryGetValue(smr.sharedMesh, out var done))
				return done;
			// Positions come out in the renderer's local space under the current pose and are
			// moved to world space so the island heights and the weld grid use world units.
			var posed = SkinnedPositions(smr.sharedMesh, smr.bones, smr.transform);
			if (posed == null)
				throw new Exception("could not place the vertices for the pin refinement");
			var tr = smr.transform.localToWorldMatrix;
			var world = new Vector3[posed.Length];
			for (int i = 0; i < posed.Length; i++)
				world[i] = tr.MultiplyPoint3x4(new Vector3(posed[i].x, posed[i].y, posed[i].z));
			Func<int, bool> onBone = null;
			// skinned base: only vertices on the hips and legs, and the arms and mantle bones where on, may stay cloth
			if (SkinBase(spec))
			{
				var mesh = smr.sharedMesh;
				var bw = mesh.boneWeights;
				var bones = smr.bones;
				bool sl = SleeveOn(spec), mt = MantleOn(spec);
				// Each vertex is judged by the first bone slot of its weight alone; an index
				// outside the renderer's bones or a missing bone counts as off-bone, and the
				// vertex goes back to the skin.
				onBone = i =>
				{
					int b = bw[i].boneIndex0;
					if (b < 0 || b >= bones.Length || bones[b] == null)
						return false;
					string nm = bones[b].name;
					return nm == "Hips" || nm == "LeftUpLeg" || nm == "RightUpLeg" || (sl && IsArmBone(nm)) || (mt && IsMantleBone(nm));
				};
			}
			else if (!string.IsNullOrEmpty(spec.OnlyBone))
			{
				var mesh = smr.sharedMesh;
				var bw = mesh.boneWeights;
				var bones = smr.bones;
				// Pieces with OnlyBone keep cloth only on vertices whose first bone's name is in
				// that comma list.
				onBone = i =>
				{
					int b = bw[i].boneIndex0;
					return b >= 0 && b < bones.Length && bones[b] != null && spec.OnBone(bones[b].name);
				};
			}
			// Positive infinity as the free line means no vertex of a skinned piece is pinned for
			// height.
			done = Refine(a, smr.sharedMesh.triangles, world, onBone, float.PositiveInfinity, out var st);
			Stats[spec.MeshName ?? smr.sharedMesh.name] = st;
			Log.Verbose($"[cloth] {smr.sharedMesh.name}: pins refined: {st}");
			Refined[smr.sharedMesh] = done;
			return done;
		}



		/// <summary>
		/// Rigid pieces are not skinned, so world positions come straight from the mesh's local
		/// vertices through the filter's transform.
		/// </summary>
		private static byte[] RefinedRigid(MeshFilter mf, VisEquipment vis, Spec spec, byte[] a)
		{
			var src = mf.sharedMesh;
			if (Refined.TryGetValue(src, out var done))
				return done;
			var local = src.vertices;
			var tr = mf.transform.localToWorldMatrix;
			var world = new Vector3[local.Length];
			for (int i = 0; i < local.Length; i++)
				world[i] = tr.MultiplyPoint3x4(local[i]);
			float freeAbove = float.PositiveInfinity;
			// For hoods, vertices above the neck height plus HoodFreeAbove become pinned; without
			// a Neck bone under the equipment the line stays at infinity and nothing is pinned for
			// height.
			if (spec.Hood)
			{
				var neck = FindBone(vis.GetComponentsInChildren<Transform>(true), "Neck");
				if (neck != null)
					freeAbove = neck.position.y + spec.HoodFreeAbove;
			}
			done = Refine(a, src.triangles, world, null, freeAbove, out var st);
			Stats[spec.MeshName ?? src.name] = st;
			Log.Verbose($"[cloth] {src.name}: pins refined: {st}");
			Refined[src] = done;
			return done;
		}



		/// <summary>
		/// Linear search returning the first transform with the exact name, or null.
		/// </summary>
		private static Transform FindBone(Transform[] bones, string nm)
		{
			foreach (var b in bones)
				if (b != null && b.name == nm)
					return b;
			return null;
		}



		/// <summary>
		/// Any byte other than 1 or 2, including 0, is Invalid, meaning the vertex takes no part in
		/// the simulation.
		/// </summary>
		private static VertexAttribute ToAttr(byte b) =>
			b == 2 ? VertexAttribute.Move : b == 1 ? VertexAttribute.Fixed : VertexAttribute.Invalid;



		private class Split
		{
			/// <summary>The mesh the body keeps: the free vertices and everything they touch cut away.</summary>
			public Mesh Main;
			/// <summary>The free vertices with the triangles between them; the only part Magica simulates.</summary>
			public Mesh Part;
			/// <summary>
			/// One MagicaCloth attribute per vertex of Part, in Part's vertex order.
			/// </summary>
			public VertexAttribute[] Attrs;
			/// <summary>
			/// True when no submesh of Main kept a triangle; SetupRigid then hides the original
			/// renderer instead of showing an empty mesh.
			/// </summary>
			public bool MainEmpty;
		}

		/// <param name="overlap">
		/// Fully pinned triangles of the part stay in the main mesh as well.
		/// </param>
		private static Split Cut(Mesh src, byte[] a, bool overlap = false)
		{
			// The first call for a mesh fixes its split, and later calls return it whatever flags
			// or overlap they pass, until ClearCaches; a null entry means the mesh had no cloth
			// triangles.
			if (Splits.TryGetValue(src, out var sp))
				return sp;
			int n = src.vertexCount;
			int[] tris = src.triangles;
			var remap = new int[n];
			for (int i = 0; i < n; i++)
				remap[i] = -1;
			var keep = new List<int>();
			var keepTris = new List<int>();
			// mesh.triangles lists the submeshes one after another; the main mesh keeps each
			// triangle in its own submesh, so it keeps that submesh's material.
			var mainTris = new List<int>[src.subMeshCount];
			for (int s = 0; s < mainTris.Length; s++)
				mainTris[s] = new List<int>();
			// sub and subEnd track which submesh the current index belongs to. Example: submesh 0
			// with 300 indices and submesh 1 with 150: at i 0 subEnd becomes 300 in sub 0, at i
			// 300 it becomes 450 in sub 1.
			int sub = -1, subEnd = 0;
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				while (i >= subEnd)
					subEnd += src.GetSubMesh(++sub).indexCount;
				int x = tris[i], y = tris[i + 1], z = tris[i + 2];
				// A triangle touching any skin vertex stays wholly in the main mesh and adds
				// nothing to the part, so the part holds only triangles whose three corners are
				// pinned or free.
				if (a[x] == 0 || a[y] == 0 || a[z] == 0)
				{
					mainTris[sub].Add(x);
					mainTris[sub].Add(y);
					mainTris[sub].Add(z);
					continue;
				}
				// With overlap, a triangle with all three corners pinned is drawn both in the main
				// mesh and in the part.
				if (overlap && a[x] == 1 && a[y] == 1 && a[z] == 1)
				{
					mainTris[sub].Add(x);
					mainTris[sub].Add(y);
					mainTris[sub].Add(z);
				}
				// Part vertices are numbered in the order the triangles first reach them; remap
				// holds the new index and keep the original one.
				foreach (int v in new[] { x, y, z })
				{
					if (remap[v] < 0)
					{
						remap[v] = keep.Count;
						keep.Add(v);
					}
					keepTris.Add(remap[v]);
				}
			}
			if (keep.Count == 0)
			{
				Splits[src] = null;
				return null;
			}
			int m = keep.Count;
			var part = new Mesh { name = src.name + "_cloth" };
			// Above 65000 vertices the part switches to 32-bit indices, since 16-bit indices
			// cannot address them all.
			if (m > 65000)
				part.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			var v0 = src.vertices;
			var n0 = src.normals;
			var t0 = src.tangents;
			var u0 = src.uv;
			var bw = src.boneWeights;
			var mv = new Vector3[m];
			var attrs = new VertexAttribute[m];
			for (int i = 0; i < m; i++)
			{
				mv[i] = v0[keep[i]];
				attrs[i] = ToAttr(a[keep[i]]);
			}
			part.vertices = mv;
			// Each vertex stream is copied only when the source has one entry per vertex;
			// otherwise the part goes without it.
			if (n0 != null && n0.Length == n)
				part.normals = keep.Select(i => n0[i]).ToArray();
			if (t0 != null && t0.Length == n)
				part.tangents = keep.Select(i => t0[i]).ToArray();
			if (u0 != null && u0.Length == n)
				part.uv = keep.Select(i => u0[i]).ToArray();
			if (bw != null && bw.Length == n)
			{
				part.boneWeights = keep.Select(i => bw[i]).ToArray();
				// The bind poses are copied with the weights so the part can be skinned by the
				// same bone array as the source.
				part.bindposes = src.bindposes;
			}
			part.SetTriangles(keepTris, 0);
			part.RecalculateBounds();
			// Main is a full copy of the source with every vertex kept, so the original indices in
			// mainTris stay valid; only the triangle lists are replaced, submesh by submesh.
			var main = UnityEngine.Object.Instantiate(src);
			main.name = src.name + "_nocloth";
			for (int s = 0; s < mainTris.Length; s++)
				main.SetTriangles(mainTris[s], s);
			sp = new Split { Main = main, Part = part, Attrs = attrs, MainEmpty = mainTris.All(t => t.Count == 0) };
			Splits[src] = sp;
			return sp;
		}



		/// <summary>
		/// Cuts the free part off a skinned piece and builds its cloth; with sleeves or
		/// a mantle on, the part is split by bone and each piece gets its own cloth.
		/// </summary>
		private static void SetupSkinned(SkinnedMeshRenderer smr, VisEquipment vis, Spec spec)
		{
			// A renderer that already carries a part child was set up before, for example by an
			// earlier attach, and is left alone.
			if (smr.transform.Find(PartName) != null)
				return;
			// Bone-rigid pieces without a skinned base take the per-bone rigid parts instead of a
			// skinned cloth part.
			if (spec.BoneRigid && !SkinBase(spec))
			{
				SetupBoneRigid(smr, vis, spec);
				return;
			}
			var src = smr.sharedMesh;
			byte[] attrs = AttrsFor(src.name, spec, src.vertexCount);
			if (attrs == null)
				return;
			if (spec.Robe)
				attrs = RefinedSkinned(smr, spec, attrs);
			Split sp = Cut(src, attrs, spec.Overlap);
			if (sp == null)
				return;
			// The body now draws only the main mesh; the free triangles are drawn by the part
			// renderers created below.
			smr.sharedMesh = sp.Main;
			// the part split into body, sleeves and mantle where those are on
			var parts = new List<KeyValuePair<Mesh, VertexAttribute[]>>();
			Spec sleeveSpec = null;
			// With the mantle on, SplitMantle also separates the sleeves when they are on, so it
			// takes precedence over SplitSleeves.
			if (MantleOn(spec))
				parts = SplitMantle(sp, smr.bones, SleeveOn(spec));
			else if (SleeveOn(spec))
				parts = SplitSleeves(sp, smr.bones);
			// A split into fewer than two groups is dropped, and the whole part becomes one cloth
			// with the original spec.
			if (parts.Count >= 2)
				sleeveSpec = spec.ForSleeve();
			else
				parts = new List<KeyValuePair<Mesh, VertexAttribute[]>> { new KeyValuePair<Mesh, VertexAttribute[]>(sp.Part, sp.Attrs) };
			for (int pi = 0; pi < parts.Count; pi++)
			{
				// SplitMantle leaves empty groups as null placeholders so the list positions stay
				// body, sleeves, mantle; those are skipped.
				if (parts[pi].Key == null)
					continue;
				// Index 0 takes PartName, which the early return above looks for; 1 is named for
				// sleeves and 2 for mantle.
				var pgo = new GameObject(pi == 0 ? PartName : pi == 1 ? "MagicClothPart_sleeves" : "MagicClothPart_mantle") { layer = smr.gameObject.layer };
				pgo.transform.SetParent(smr.transform, false);
				var part = pgo.AddComponent<SkinnedMeshRenderer>();
				part.sharedMesh = parts[pi].Key;
				part.sharedMaterials = smr.sharedMaterials;
				part.bones = smr.bones;
				part.rootBone = smr.rootBone;
				// The part uses the same bones and bounds as the body and updates off screen,
				// since the simulation moves its vertices outside what the bounds were built from.
				part.localBounds = smr.localBounds;
				part.updateWhenOffscreen = true;
				part.shadowCastingMode = smr.shadowCastingMode;
				part.receiveShadows = smr.receiveShadows;
				// The part's object sits at identity under the renderer, so these posed positions
				// are in the same local space as the body.
				var pos = SkinnedPositions(parts[pi].Key, part.bones, part.transform);
				if (pos == null)
					throw new Exception("could not place the vertices");
				// Body uses the piece's own spec, index 1 the sleeve spec, index 2 a mantle spec
				// built now.
				var ps = pi == 0 ? spec : pi == 1 ? sleeveSpec : spec.ForMantle();
				var at = parts[pi].Value;
				var pn = src.name + (pi == 1 ? "_sleeves" : "_mantle");
				// The body part runs outside Safe, so its failure reaches the caller's Safe under
				// the mesh name; sleeve and mantle parts have Safe keys of their own, so their
				// failure leaves the body cloth running.
				if (pi == 0)
					Build(part, pos, at, vis, ps, part.bones, src.name);
				else
					Safe(() => Build(part, pos, at, vis, ps, part.bones, pn), pn);
			}
		}



		/// <summary>
		/// Split results keyed by the cut part mesh, so each part is divided once until
		/// ClearCaches.
		/// </summary>
		private static readonly Dictionary<Mesh, List<KeyValuePair<Mesh, VertexAttribute[]>>> SleeveSplits =
			new Dictionary<Mesh, List<KeyValuePair<Mesh, VertexAttribute[]>>>();



		/// <summary>
		/// Same keying as SleeveSplits, for the body, sleeves and mantle division.
		/// </summary>
		private static readonly Dictionary<Mesh, List<KeyValuePair<Mesh, VertexAttribute[]>>> MantleSplits =
			new Dictionary<Mesh, List<KeyValuePair<Mesh, VertexAttribute[]>>>();

		/// <summary>
		/// Each vertex is bucketed by its first bone: 1 for an arm bone when sleeves are on, 2 for
		/// a mantle bone, 0 otherwise.
		/// </summary>
		private static List<KeyValuePair<Mesh, VertexAttribute[]>> SplitMantle(Split sp, Transform[] bones, bool sleeves)
		{
			if (MantleSplits.TryGetValue(sp.Part, out var cached))
				return cached;
			var m = sp.Part;
			var bw = m.boneWeights;
			int[] tris = m.triangles;
			int n = m.vertexCount;
			var bucket = new int[n];
			for (int i = 0; i < n; i++)
			{
				int bi = bw[i].boneIndex0;
				string nm = bi >= 0 && bi < bones.Length && bones[bi] != null ? bones[bi].name : "";
				bucket[i] = sleeves && IsArmBone(nm) ? 1 : IsMantleBone(nm) ? 2 : 0;
			}
			var tri = new List<int>[] { new List<int>(), new List<int>(), new List<int>() };
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				int b = bucket[tris[i]];
				// A triangle goes to a group only when all three corners share its bucket; any
				// mixed triangle, for example two mantle corners and one arm corner, stays with
				// the body.
				int g = b == bucket[tris[i + 1]] && b == bucket[tris[i + 2]] ? b : 0;
				tri[g].Add(tris[i]);
				tri[g].Add(tris[i + 1]);
				tri[g].Add(tris[i + 2]);
			}
			// no mantle triangles: the sleeves alone, or nothing
			if (tri[2].Count == 0)
			{
				var s = sleeves ? SplitSleeves(sp, bones) : new List<KeyValuePair<Mesh, VertexAttribute[]>>();
				MantleSplits[sp.Part] = s;
				return s;
			}
			var outp = new List<KeyValuePair<Mesh, VertexAttribute[]>>();
			for (int b = 0; b < 3; b++)
			{
				// An empty group keeps its slot with a default entry whose mesh is null, so
				// indices 0, 1 and 2 keep their meaning for SetupSkinned.
				if (tri[b].Count == 0)
				{
					outp.Add(default);
					continue;
				}
				outp.Add(PartMesh(sp, tri[b], m.name + (b == 0 ? "" : b == 1 ? "_sleeves" : "_mantle")));
			}
			// With no body triangles left the list is empty, and SetupSkinned falls back to a
			// single cloth over the whole part.
			if (outp[0].Key == null)
			{
				var s = new List<KeyValuePair<Mesh, VertexAttribute[]>>();
				MantleSplits[sp.Part] = s;
				return s;
			}
			MantleSplits[sp.Part] = outp;
			return outp;
		}

		/// <summary>One group of a split part: its triangles' vertices with their data and cloth flags.</summary>
		private static KeyValuePair<Mesh, VertexAttribute[]> PartMesh(Split sp, List<int> tri, string name)
		{
			var m = sp.Part;
			int n = m.vertexCount;
			var bw = m.boneWeights;
			var v0 = m.vertices;
			var n0 = m.normals;
			var t0 = m.tangents;
			var u0 = m.uv;
			var remap = new Dictionary<int, int>();
			var keep = new List<int>();
			var triIdx = new List<int>();
			foreach (int id in tri)
			{
				if (!remap.TryGetValue(id, out int r))
				{
					r = keep.Count;
					remap[id] = r;
					keep.Add(id);
				}
				triIdx.Add(r);
			}
			var mesh = new Mesh { name = name };
			if (keep.Count > 65000)
				mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.vertices = keep.Select(i => v0[i]).ToArray();
			if (n0 != null && n0.Length == n)
				mesh.normals = keep.Select(i => n0[i]).ToArray();
			if (t0 != null && t0.Length == n)
				mesh.tangents = keep.Select(i => t0[i]).ToArray();
			if (u0 != null && u0.Length == n)
				mesh.uv = keep.Select(i => u0[i]).ToArray();
			mesh.boneWeights = keep.Select(i => bw[i]).ToArray();
			mesh.bindposes = m.bindposes;
			mesh.SetTriangles(triIdx, 0);
			mesh.RecalculateBounds();
			return new KeyValuePair<Mesh, VertexAttribute[]>(mesh, keep.Select(i => sp.Attrs[i]).ToArray());
		}






		/// <summary>One part per weighted bone, renderers under those bones in the skeleton.</summary>
		private static readonly Dictionary<Mesh, List<KeyValuePair<int, Mesh>>> BoneParts =
			new Dictionary<Mesh, List<KeyValuePair<int, Mesh>>>();

		/// <summary>
		/// Attribute arrays parallel to the BoneParts list for the same mesh, in the same order.
		/// </summary>
		private static readonly Dictionary<Mesh, VertexAttribute[][]> BonePartAttrs =
			new Dictionary<Mesh, VertexAttribute[][]>();



		private static void SetupBoneRigid(SkinnedMeshRenderer smr, VisEquipment vis, Spec spec)
		{
			var src = smr.sharedMesh;
			// Cut names the body mesh with "_nocloth", so a renderer already wearing its cut mesh
			// is not cut again.
			if (src.name.EndsWith("_nocloth"))
				return;
			byte[] sa = AttrsFor(src.name, spec, src.vertexCount);
			if (sa == null)
				return;
			if (spec.Robe)
				sa = RefinedSkinned(smr, spec, sa);
			var sp = Cut(src, sa, spec.Overlap);
			if (sp == null)
				return;
			if (!BoneParts.TryGetValue(src, out var parts))
			{
				parts = new List<KeyValuePair<int, Mesh>>();
				var partAttrs = new List<VertexAttribute[]>();
				var m = sp.Part;
				var bw = m.boneWeights;
				var bp = m.bindposes;
				var v0 = m.vertices;
				var n0 = m.normals;
				var t0 = m.tangents;
				var u0 = m.uv;
				var tris = m.triangles;
				var byBone = new Dictionary<int, List<int>>();
				// Triangles are grouped by the first bone slot of their first corner, so a
				// triangle spanning two bones follows that corner's bone.
				for (int i = 0; i + 2 < tris.Length; i += 3)
				{
					int bone = bw[tris[i]].boneIndex0;
					if (!byBone.TryGetValue(bone, out var ts))
						byBone[bone] = ts = new List<int>();
					ts.Add(tris[i]);
					ts.Add(tris[i + 1]);
					ts.Add(tris[i + 2]);
				}
				foreach (var kv in byBone)
				{
					// Groups whose bone has no bind pose are dropped; parts and their attributes
					// are added in the same step, so the two lists stay aligned.
					if (kv.Key < 0 || kv.Key >= bp.Length)
						continue;
					var bind = bp[kv.Key];
					var remap = new Dictionary<int, int>();
					var keep = new List<int>();
					var triIdx = new List<int>();
					foreach (int vx in kv.Value)
					{
						if (!remap.TryGetValue(vx, out int r))
						{
							r = keep.Count;
							remap[vx] = r;
							keep.Add(vx);
						}
						triIdx.Add(r);
					}
					var mesh = new Mesh { name = src.name + "_cloth_b" + kv.Key };
					if (keep.Count > 65000)
						mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
					// The bind pose carries mesh-space points into that bone's local space, so the
					// part, parented to the bone with an identity local transform, follows the
					// bone rigidly; normals and tangents go through the same matrix, keeping the
					// tangent's w sign.
					mesh.vertices = keep.Select(i => bind.MultiplyPoint3x4(v0[i])).ToArray();
					if (n0 != null && n0.Length == v0.Length)
						mesh.normals = keep.Select(i => bind.MultiplyVector(n0[i]).normalized).ToArray();
					if (t0 != null && t0.Length == v0.Length)
						mesh.tangents = keep.Select(i => { var t = bind.MultiplyVector(new Vector3(t0[i].x, t0[i].y, t0[i].z)).normalized; return new Vector4(t.x, t.y, t.z, t0[i].w); }).ToArray();
					if (u0 != null && u0.Length == v0.Length)
						mesh.uv = keep.Select(i => u0[i]).ToArray();
					mesh.SetTriangles(triIdx, 0);
					mesh.RecalculateBounds();
					parts.Add(new KeyValuePair<int, Mesh>(kv.Key, mesh));
					partAttrs.Add(keep.Select(i => sp.Attrs[i]).ToArray());
				}
				BoneParts[src] = parts;
				BonePartAttrs[src] = partAttrs.ToArray();
			}
			var pa = BonePartAttrs[src];
			smr.sharedMesh = sp.Main;
			var all = vis.GetComponentsInChildren<Transform>(true);
			for (int pi = 0; pi < parts.Count; pi++)
			{
				int b = parts[pi].Key;
				var bone = b < smr.bones.Length ? smr.bones[b] : null;
				if (bone == null)
				{
					Log.Warn($"Armor cloth: {src.name} bone {b} missing");
					continue;
				}
				// The part name depends only on the source mesh, so each bone holds one part per
				// mesh, and a part left from an earlier setup is destroyed before the new one.
				string pnm = "MagicClothPart_" + src.name;
				var old = bone.Find(pnm);
				if (old != null)
					UnityEngine.Object.Destroy(old.gameObject);
				var pgo = new GameObject(pnm) { layer = smr.gameObject.layer };
				pgo.transform.SetParent(bone, false);
				pgo.AddComponent<MeshFilter>().sharedMesh = parts[pi].Value;
				var r = pgo.AddComponent<MeshRenderer>();
				r.sharedMaterials = smr.sharedMaterials;
				r.shadowCastingMode = smr.shadowCastingMode;
				r.receiveShadows = smr.receiveShadows;
				// Each part gets its own link on the body renderer's object, so hiding or
				// destroying the armor hides or destroys the parts that live under the bones.
				smr.gameObject.AddComponent<ClothPartLink>().Part = pgo;
				// Part vertices are already in the part's local space, which is what the cloth's
				// selection positions expect.
				var pos = parts[pi].Value.vertices.Select(p => new float3(p.x, p.y, p.z)).ToArray();
				var at = pa[pi];
				// Robe parts on a forearm bone (left or right) get their hem reach from
				// "sleevemaxdist", 0.05 by default.
				var ps = spec.Robe && bone.name.Contains("ForeArm") ? spec.WithHem(Tuning.Get("sleevemaxdist")) : spec;
				// Each bone part has its own Safe key, the mesh name plus "_b" and the bone index,
				// so one failing part leaves the others.
				Safe(() => Build(r, pos, at, vis, ps, all, src.name), src.name + "_b" + b);
			}
		}



		/// <summary>
		/// Rigid items take a single part under the mesh filter; Build runs outside Safe here, so a
		/// failure reaches the caller's Safe under the mesh name.
		/// </summary>
		private static void SetupRigid(MeshFilter mf, MeshRenderer mr, VisEquipment vis, Spec spec)
		{
			if (mf.transform.Find(PartName) != null)
				return;
			var src = mf.sharedMesh;
			byte[] a = AttrsFor(src.name, spec, src.vertexCount);
			if (a == null)
				return;
			if (spec.Robe)
				a = RefinedRigid(mf, vis, spec, a);
			var sp = Cut(src, a, spec.Overlap);
			if (sp == null)
				return;
			var go = new GameObject(PartName) { layer = mf.gameObject.layer };
			go.transform.SetParent(mf.transform, false);
			go.AddComponent<MeshFilter>().sharedMesh = sp.Part;
			var r = go.AddComponent<MeshRenderer>();
			r.sharedMaterials = mr.sharedMaterials;
			r.shadowCastingMode = mr.shadowCastingMode;
			r.receiveShadows = mr.receiveShadows;
			// With nothing left in the main mesh, the original renderer is turned off rather than
			// given an empty mesh.
			if (sp.MainEmpty)
				mr.enabled = false;
			else
				mf.sharedMesh = sp.Main;
			var pos = sp.Part.vertices.Select(v => new float3(v.x, v.y, v.z)).ToArray();
			var bones = vis.GetComponentsInChildren<Transform>(true);
			Build(r, pos, sp.Attrs, vis, spec, bones, src.name);
		}



		/// <summary>
		/// Where every vertex stands in the given space under the current pose, blended
		/// from its bone weights; null when a vertex has no usable weight.
		/// </summary>
		private static float3[] SkinnedPositions(Mesh mesh, Transform[] bones, Transform space)
		{
			Matrix4x4[] bind = mesh.bindposes;
			Vector3[] v = mesh.vertices;
			BoneWeight[] a = mesh.boneWeights;
			if (a.Length != v.Length || bind.Length == 0)
				return null;
			Matrix4x4 toSpace = space.worldToLocalMatrix;
			var m = new Matrix4x4[bind.Length];
			for (int i = 0; i < bind.Length; i++)
			{
				Transform b = i < bones.Length ? bones[i] : null;
				m[i] = b != null ? toSpace * b.localToWorldMatrix * bind[i] : Matrix4x4.zero;
			}
			var p = new float3[v.Length];
			for (int i = 0; i < v.Length; i++)
			{
				BoneWeight w = a[i];
				Vector3 sum = Vector3.zero;
				float tot = 0f;
				// Adds one weighted influence; zero weights and bone indices past the bind poses
				// are skipped and do not count toward the total.
				void Add(int bi, float wt)
				{
					if (wt > 0f && bi < m.Length)
					{
						sum += m[bi].MultiplyPoint3x4(v[i]) * wt;
						tot += wt;
					}
				}
				Add(w.boneIndex0, w.weight0);
				Add(w.boneIndex1, w.weight1);
				Add(w.boneIndex2, w.weight2);
				Add(w.boneIndex3, w.weight3);
				// The sum is divided by the total weight actually used, so weights 0.6 and 0.2
				// summing to 0.8 are averaged as 0.75 and 0.25.
				if (tot <= 1e-5f)
					return null;
				sum /= tot;
				p[i] = new float3(sum.x, sum.y, sum.z);
			}
			return p;
		}



		private static void Build(Renderer renderer, float3[] pos, VertexAttribute[] attrs, VisEquipment vis, Spec spec, Transform[] bones, string srcName)
		{
			// Every cloth is built from the cape's settings, so without one nothing can be built
			// and the caller's Safe records the failure.
			var src = Vanilla();
			if (src == null)
				throw new Exception("no vanilla cape with MagicaCloth");
			var go = renderer.gameObject;
			// Adding the component to an inactive object holds off its Unity enable callbacks
			// until the data below is in place; the earlier active state comes back before
			// Initialize.
			bool was = go.activeSelf;
			go.SetActive(false);
			var mc = go.AddComponent<MagicaCloth2.MagicaCloth>();
			var mf = go.GetComponent<MeshFilter>();
			// Only MeshFilter parts have their rest vertices read back, so skinned parts never
			// become Watch pieces.
			var readback = mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertices : null;
			var readbackTris = readback != null ? mf.sharedMesh.triangles : null;
			var cols = new List<Col>();
			try
			{
				var sd = mc.SerializeData;
				// A direct import is tried first, then a copy through the settings' JSON export;
				// if both fail the build is abandoned.
				try { sd.Import(src.SerializeData, true); }
				catch (Exception)
				{
					if (!sd.ImportJson(src.SerializeData.ExportJson()))
						throw new Exception("could not copy the vanilla cape's parameters");
				}
				// Each cloth is a mesh cloth on this one renderer, with its attributes coming from
				// the selection data set below rather than from painted maps, so the cape's maps
				// and root bones are dropped.
				sd.clothType = ClothProcess.ClothType.MeshCloth;
				sd.sourceRenderers = new List<Renderer> { renderer };
				sd.paintMode = ClothSerializeData.PaintMode.Manual;
				sd.paintMaps = new List<Texture2D>();
				sd.rootBones = new List<Transform>();
				if (sd.reductionSetting == null)
					sd.reductionSetting = new ReductionSettings();
				sd.reductionSetting.simpleDistance = spec.SimpleDistance;
				sd.reductionSetting.shapeDistance = spec.ShapeDistance;
				// stiffness 1:1, or the mesh's edge lengths no longer hold and the cloth pulls itself apart
				if (sd.distanceConstraint != null && sd.distanceConstraint.stiffness != null)
				{
					sd.distanceConstraint.stiffness.value = 1f;
					sd.distanceConstraint.stiffness.useCurve = false;
				}
				if (sd.triangleBendingConstraint != null)
					sd.triangleBendingConstraint.stiffness = spec.Bending;
				if (sd.angleRestorationConstraint != null)
				{
					sd.angleRestorationConstraint.useAngleRestoration = true;
					if (sd.angleRestorationConstraint.stiffness != null)
					{
						sd.angleRestorationConstraint.stiffness.value = spec.Restore;
						sd.angleRestorationConstraint.stiffness.useCurve = false;
					}
					sd.angleRestorationConstraint.velocityAttenuation = 0.7f;
				}
				if (sd.tetherConstraint != null)
					sd.tetherConstraint.distanceCompression = 0.3f;
				// A spec MaxDistance of zero or less keeps the cape's own motion limit.
				if (sd.motionConstraint != null && spec.MaxDistance > 0f)
				{
					sd.motionConstraint.useMaxDistance = true;
					sd.motionConstraint.maxDistance.value = spec.MaxDistance;
					sd.motionConstraint.maxDistance.useCurve = false;
					sd.motionConstraint.stiffness = 1f;
				}
				// The Gravity default of −1 keeps the cape's gravity.
				if (spec.Gravity >= 0f)
					sd.gravity = spec.Gravity;
				// Robes then get ApplyRobe, which overwrites several of the values just set from
				// the tuning keys.
				if (spec.Robe)
					ApplyRobe(sd, spec);
				// a thin particle radius, set by name where the field exists
				try
				{
					var radiusFi = Traverse.Create(sd).Field("radius");
					if (radiusFi.FieldExists())
					{
						radiusFi.Field("value").SetValue(0.008f);
						if (radiusFi.Field("useCurve").FieldExists())
							radiusFi.Field("useCurve").SetValue(false);
					}
				}
				catch (Exception) { }
				if (sd.normalAlignmentSetting != null)
					sd.normalAlignmentSetting.adjustmentTransform = null;
				if (sd.cullingSettings != null)
				{
					sd.cullingSettings.cameraCullingRenderers = new List<Renderer> { renderer };
					sd.cullingSettings.distanceCullingReferenceObject = null;
				}
				// the imported colliders belong to the vanilla cape: start from none
				if (sd.colliderCollisionConstraint == null)
					throw new Exception("no collider settings after import");
				sd.colliderCollisionConstraint.colliderList = new List<ColliderComponent>();
				sd.colliderCollisionConstraint.collisionBones = new List<Transform>();
				sd.colliderCollisionConstraint.friction = 0.05f;
				// collmode rounds to 0 or less for no collision, 1 for point and anything above
				// for edge; the limit distance from "collimit" is held at 0.01 or more.
				if (spec.Robe)
				{
						int cmode = Mathf.RoundToInt(Tuning.Get("collmode"));
						sd.colliderCollisionConstraint.mode = cmode <= 0 ? ColliderCollisionConstraint.Mode.None
							: cmode == 1 ? ColliderCollisionConstraint.Mode.Point
							: ColliderCollisionConstraint.Mode.Edge;
						var lim = sd.colliderCollisionConstraint.limitDistance;
						float margin = Mathf.Max(0.01f, Tuning.Get("collimit"));
						if (lim == null)
							sd.colliderCollisionConstraint.limitDistance = new CurveSerializeData(margin);
						else
						{
							lim.value = margin;
							lim.useCurve = false;
						}
				}
				// The selection positions are in the object's local space, so the 0.012 connection
				// distance is divided by its scale; for example a scale of 0.01 allows 1.2 local
				// units.
				float ls = Mathf.Max(1e-6f, Mathf.Abs(go.transform.lossyScale.x));
				var sdata = mc.GetSerializeData2();
				sdata.selectionData = new SelectionData
				{
					positions = pos,
					attributes = attrs,
					maxConnectionDistance = 0.012f / ls,
					userEdit = true,
				};
				if (sdata.preBuildData == null)
					sdata.preBuildData = new PreBuildSerializeData();
				if (sdata.initData == null)
					sdata.initData = new ClothInitSerializeData();
				if (go.GetComponent<PlayerClothWindShelter>() == null)
					go.AddComponent<PlayerClothWindShelter>();
				// m_boneMap is a private field of VisEquipment read through Traverse, mapping bone
				// names to the wearer's transforms.
				var vt = Traverse.Create(vis);
				// skinning bones keyed by the cape's transform names; the imported ones still reference the vanilla cape's
				var boneMap = vt.Field("m_boneMap").GetValue<Dictionary<string, Transform>>();
				var skin = sd.customSkinningSetting;
				if (skin != null && skin.skinningBones != null)
				{
					var mapped = new List<Transform>();
					foreach (var sb in skin.skinningBones)
					{
						if (sb != null && boneMap != null && boneMap.TryGetValue(sb.name, out var t) && t != null)
							mapped.Add(t);
					}
					// Unmatched bones are dropped; with none left the custom skinning is turned
					// off.
					skin.skinningBones = mapped;
					if (mapped.Count == 0)
						skin.enable = false;
				}
				// Robes never use custom skinning, whatever the mapping found.
				if (spec.Robe && skin != null)
				{
					skin.enable = false;
					skin.skinningBones = new List<Transform>();
				}
				go.SetActive(was);
				// Auto build is off so the colliders, which need the bone transforms, are in the
				// list before BuildAndRun; a refused build throws and is cleaned up below.
				mc.Initialize();
				mc.DisableAutoBuild();
				sd.colliderCollisionConstraint.colliderList = Colliders(bones, spec, cols);
				if (!mc.BuildAndRun())
					throw new Exception("BuildAndRun refused");
				var wind = go.GetComponent<PlayerClothWindShelter>();
				// The player comes from a private field and may be null; then the wind shelter
				// gets no player and the piece's owner is the equipment's transform.
				var player = vt.Field("m_playerComponent").GetValue<Player>();
				if (wind != null && player != null)
					wind.SetPlayer(player);
				int moving = attrs.Count(x => x.IsMove());
				Log.Verbose($"Armor cloth: {renderer.name} under {renderer.transform.parent?.name}: {moving} of {attrs.Length} vertices hang free.");
				// A piece is recorded for Watch only when its read-back vertex count matches the
				// attributes one for one.
				if (readback != null && readback.Length == attrs.Length)
					Watch.Add(new Piece(srcName, spec, mc, renderer, mf, readback, readbackTris, attrs, cols,
						player != null ? player.transform : vis.transform));
			}
			catch
			{
				// A failed build removes the cloth and wind components it added, restores the
				// active state and rethrows so the caller's Safe can record the key.
				if (mc != null)
					UnityEngine.Object.DestroyImmediate(mc);
				var orphan = go.GetComponent<PlayerClothWindShelter>();
				if (orphan != null)
					UnityEngine.Object.DestroyImmediate(orphan);
				if (go.activeSelf != was)
					go.SetActive(was);
				throw;
			}
		}



		/// <summary>Robe settings, taken from the tuning keys.</summary>
		private static void ApplyRobe(ClothSerializeData sd, Spec spec)
		{
			if (sd.reductionSetting == null)
				sd.reductionSetting = new ReductionSettings();
			// Robes reduce by the "reduce" key (0.006 by default) and turn shape reduction off.
			sd.reductionSetting.simpleDistance = spec.T("reduce");
			sd.reductionSetting.shapeDistance = 0f;
			if (sd.distanceConstraint != null && sd.distanceConstraint.stiffness != null)
			{
				sd.distanceConstraint.stiffness.value = 1f;
				sd.distanceConstraint.stiffness.useCurve = false;
			}
			if (sd.triangleBendingConstraint != null)
				sd.triangleBendingConstraint.stiffness = spec.T("bending");
			if (sd.angleRestorationConstraint != null)
			{
				sd.angleRestorationConstraint.useAngleRestoration = true;
				// sleeve, mantle and hood pieces get one value; a robe's hem gets slacker toward its end
				var rs = sd.angleRestorationConstraint.stiffness;
				if (rs != null)
				{
					if (spec.Sleeve)
					{
						rs.value = spec.T("sleeverestore");
						rs.useCurve = false;
					}
					else if (spec.Mantle)
					{
						rs.value = spec.T("mantlerestore");
						rs.useCurve = false;
					}
					else if (spec.Hood)
					{
						rs.value = spec.HoodRestore >= 0f ? spec.HoodRestore : spec.T("restore");
						rs.useCurve = false;
					}
					else
					{
						// The restoration curve falls from 1 at its start to 1 − f at its end;
						// with the default hemfree of 0.6 the keys are 1, 0.7 at 0.35 and 0.4 at
						// 1. With f at 0 the flat value is used.
						float f = Mathf.Clamp01(spec.T("hemfree"));
						rs.value = spec.T("restore");
						var curve = new AnimationCurve();
						curve.AddKey(new Keyframe(0f, 1f, 0f, 0f));
						curve.AddKey(new Keyframe(0.35f, 1f - f * 0.5f));
						curve.AddKey(new Keyframe(1f, 1f - f, 0f, 0f));
						rs.curve = curve;
						rs.useCurve = f > 0f;
					}
				}
				sd.angleRestorationConstraint.velocityAttenuation = 0.7f;
			}
			if (sd.tetherConstraint != null)
				sd.tetherConstraint.distanceCompression = spec.T("tether");
			if (sd.motionConstraint != null)
			{
				// The reach comes from HemOverride when set, else for hoods from HoodMaxDist or
				// "hoodmaxdist", else "maxdist" times HemScale; with defaults a robe body gets
				// 0.36 and a ForSleeve copy 0.15.
				float mx = spec.HemOverride >= 0f ? spec.HemOverride
					: spec.Hood ? (spec.HoodMaxDist >= 0f ? spec.HoodMaxDist : spec.T("hoodmaxdist")) : spec.T("maxdist") * spec.HemScale;
				sd.motionConstraint.useMaxDistance = true;
				if (sd.motionConstraint.maxDistance == null)
					sd.motionConstraint.maxDistance = new CurveSerializeData(mx);
				sd.motionConstraint.maxDistance.value = mx;
				// For sleeves the curve starts at the ridge share of the reach, so even vertices
				// next to the pins can move; with defaults 0.02 / 0.15 gives about 0.133. Mantles
				// and hoods take the third curve, other robes the second when "maxcurve" is above
				// 0.5.
				float ridgeT = mx > 1e-4f ? Mathf.Clamp01(spec.T("sleeveridge") / mx) : 0f;
				sd.motionConstraint.maxDistance.curve = spec.Sleeve
					? new AnimationCurve(new Keyframe(0f, ridgeT, 0f, 1.2f), new Keyframe(1f, 1f, 0.8f, 0f))
					: spec.T("maxcurve") > 0.5f && !spec.Hood && !spec.Mantle ? new AnimationCurve(new Keyframe(0f, 0f, 0f, 1.6f), new Keyframe(1f, 1f, 0.6f, 0f))
					: new AnimationCurve(new Keyframe(0f, 0f, 0f, 0.6f), new Keyframe(1f, 1f, 1.4f, 0f));
				sd.motionConstraint.maxDistance.useCurve = true;
				sd.motionConstraint.stiffness = 1f;
				sd.motionConstraint.useBackstop = false;
			}
			if (sd.inertiaConstraint != null)
			{
				sd.inertiaConstraint.worldInertia = spec.T("inertia");
				// caps the step out of a move the solver cannot follow
				if (sd.inertiaConstraint.movementSpeedLimit != null)
				{
					sd.inertiaConstraint.movementSpeedLimit.use = true;
					sd.inertiaConstraint.movementSpeedLimit.value = 5f;
				}
				if (sd.inertiaConstraint.particleSpeedLimit != null)
				{
					sd.inertiaConstraint.particleSpeedLimit.use = true;
					sd.inertiaConstraint.particleSpeedLimit.value = 4f;
				}
			}
			// The default −1 for "gravity" keeps whatever gravity was set before.
			float g = spec.T("gravity");
			if (g >= 0f)
				sd.gravity = g;
			// With "damping" at its default of −1 the cape's damping is scaled by "dampscale",
			// clamped to 0.1 to 2 (0.8 by default), except for hoods.
			float d = spec.T("damping");
			if (d >= 0f && sd.damping != null)
			{
				sd.damping.value = d;
				sd.damping.useCurve = false;
			}
			else if (sd.damping != null && !spec.Hood)
				sd.damping.value *= Mathf.Clamp(spec.T("dampscale"), 0.1f, 2f);
		}



		/// <summary>
		/// Builds the collider list for one cloth from the spec's body flags and records each
		/// capsule and sphere in cols for Col.Inside checks; missing bones just skip their
		/// collider.
		/// </summary>
		private static List<ColliderComponent> Colliders(Transform[] bones, Spec spec, List<Col> cols)
		{
			Transform F(string nm) => FindBone(bones, nm);
			var o = new List<ColliderComponent>();
			// each kind of piece gets collider objects of its own
			string sfx = spec.Sleeve ? "_sleeve" : spec.Mantle ? "_mantle" : spec.Robe ? "_robe" : "";
			if (spec.Legs)
			{
				// leg radii, scaled; robes widen them by a margin and may set their own
				float kf = spec.Robe ? Tuning.Get("legscale") : spec.LegScale;
				float mg = spec.Robe ? Mathf.Max(0f, spec.T("legmargin")) : 0f;
				// With robe defaults (legscale 1.1, legmargin 0.015) thighs get 0.105 × 1.1 +
				// 0.015 = 0.1305, shins 0.1085 and the bridge between the upper legs 0.114; a
				// robe's own ThighR or CalfR above zero replaces the scaled value.
				float thigh = (spec.Robe && spec.ThighR > 0f ? spec.ThighR : 0.105f * kf) + mg;
				float shin = (spec.Robe && spec.CalfR > 0f ? spec.CalfR : 0.085f * kf) + mg;
				float bridge = (spec.Robe && spec.ThighR > 0f ? spec.ThighR * 0.85f : 0.090f * kf) + mg;
				Cap(o, cols, F("LeftUpLeg"), F("LeftLeg"), thigh, sfx, true);
				Cap(o, cols, F("RightUpLeg"), F("RightLeg"), thigh, sfx, true);
				Cap(o, cols, F("LeftLeg"), F("LeftFoot"), shin, sfx, true);
				Cap(o, cols, F("RightLeg"), F("RightFoot"), shin, sfx, true);
				Cap(o, cols, F("LeftUpLeg"), F("RightUpLeg"), bridge, sfx, true);
				if (spec.Robe && spec.FootR > 0f)
				{
					Cap(o, cols, F("LeftFoot"), F("LeftToeBase"), spec.FootR + mg, sfx, true);
					Cap(o, cols, F("RightFoot"), F("RightToeBase"), spec.FootR + mg, sfx, true);
				}
				if (spec.Robe && spec.Ground >= 0f)
					Plane(o, F("Hips"), spec.Ground, sfx);
			}
			if (spec.Arms)
			{
				foreach (string sd in new[] { "Left", "Right" })
				{
					// Sleeve cloth uses the "sleevearm" radius for upper arms (0.055 by default)
					// and 0.82 of it for forearms, about 0.045.
					float upper = spec.Sleeve ? Tuning.Get("sleevearm") : 0.075f;
					float lower = spec.Sleeve ? Tuning.Get("sleevearm") * 0.82f : 0.060f;
					Cap(o, cols, F(sd + "Arm"), F(sd + "ForeArm"), upper, sfx, false);
					Cap(o, cols, F(sd + "ForeArm"), F(sd + "Hand"), lower, sfx, false);
				}
			}
			if (spec.Torso)
			{
				var hips = F("Hips");
				var s1 = F("Spine1");
				var s2 = F("Spine2");
				Cap(o, cols, hips, s1, 0.15f, sfx, false);
				Cap(o, cols, s1, s2, 0.15f, sfx, false);
			}
			if (spec.Shoulders)
			{
				foreach (string sd in new[] { "Left", "Right" })
					Cap(o, cols, F(sd + "Shoulder"), F(sd + "Arm"), 0.070f, sfx, false);
				// Besides the shoulder capsules, the neck capsule and one from Spine2's parent to
				// Spine2 cover the upper back.
				var s2 = F("Spine2");
				var neck = F("Neck");
				Cap(o, cols, s2, neck, 0.10f, sfx, false);
				if (s2 != null && s2.parent != null)
					Cap(o, cols, s2.parent, s2, 0.12f, sfx, false);
			}
			if (spec.Hood || spec.Mantle)
			{
				// pinned around the neck, and a sphere over the head that keeps the hem off the face
				var head = F("Head");
				var neck = F("Neck");
				// The neck capsule and head sphere carry fixed names, so hoods and mantles on the
				// same skeleton share and reposition the same objects.
				Cap(o, cols, neck, head, 0.065f, "_hood", true);
				if (head != null && neck != null)
					Sphere(o, cols, head, head.position + ((head.position - neck.position).normalized * 0.08f), 0.095f, "MagicClothHeadSphere");
			}
			return o;
		}



		/// <summary>A capsule between two bones, on a transform under the first one that is reused by name.</summary>
		private static void Cap(List<ColliderComponent> o, List<Col> cols, Transform a, Transform b, float r, string sfx, bool body)
		{
			// Missing bones, or two bones closer than 1e-4, give no capsule.
			if (a == null || b == null)
				return;
			Vector3 d = b.position - a.position;
			float len = d.magnitude;
			if (len < 1e-4f)
				return;
			// The collider object lives under the first bone and is found again by name, so each
			// build repositions and resizes one collider instead of adding another.
			string nm = "MagicClothCap_" + b.name + sfx;
			var t = a.Find(nm);
			if (t == null)
			{
				t = new GameObject(nm).transform;
				t.SetParent(a, false);
			}
			t.position = a.position + d * 0.5f;
			// The capsule's Y axis is turned from up onto the bone direction and its center put at
			// the midpoint.
			t.rotation = Quaternion.FromToRotation(Vector3.up, d / len);
			var c = t.GetComponent<MagicaCapsuleCollider>();
			if (c == null)
				c = t.gameObject.AddComponent<MagicaCapsuleCollider>();
			// sizes in the transform's own units
			float s = Mathf.Max(1e-6f, Mathf.Abs(t.lossyScale.x));
			c.direction = MagicaCapsuleCollider.Direction.Y;
			c.radiusSeparation = false;
			c.alignedOnCenter = true;
			c.center = Vector3.zero;
			// Radius and length are divided by the object's X scale because the collider measures
			// in its own units.
			c.SetSize(r / s, r / s, (len + r) / s);
			c.UpdateParameters();
			o.Add(c);
			// Half is half the bone distance, which Col.Inside uses for its segment.
			cols?.Add(new Col { Name = a.name + "-" + b.name, T = t, Half = len * 0.5f, R = r, Body = body });
		}



		/// <summary>A plane under the wearer's root at the given height, carried along with it.</summary>
		private static void Plane(List<ColliderComponent> o, Transform anyBone, float height, string sfx)
		{
			if (anyBone == null)
				return;
			// The plane hangs under the skeleton's root at a local height divided by the root's Y
			// scale, so it moves with the wearer; it is not recorded in cols.
			var root = anyBone.root;
			string nm = "MagicClothGround" + sfx;
			var t = root.Find(nm);
			if (t == null)
			{
				t = new GameObject(nm).transform;
				t.SetParent(root, false);
			}
			t.localPosition = new Vector3(0f, height / Mathf.Max(1e-6f, Mathf.Abs(root.lossyScale.y)), 0f);
			t.localRotation = Quaternion.identity;
			var c = t.GetComponent<MagicaPlaneCollider>();
			if (c == null)
				c = t.gameObject.AddComponent<MagicaPlaneCollider>();
			c.center = Vector3.zero;
			c.UpdateParameters();
			o.Add(c);
		}



		/// <summary>A sphere at a world point, on a transform under the given parent.</summary>
		private static void Sphere(List<ColliderComponent> o, List<Col> cols, Transform parent, Vector3 world, float r, string name)
		{
			var t = parent.Find(name);
			if (t == null)
			{
				t = new GameObject(name).transform;
				t.SetParent(parent, false);
			}
			t.position = world;
			var s = t.GetComponent<MagicaSphereCollider>();
			if (s == null)
				s = t.gameObject.AddComponent<MagicaSphereCollider>();
			// size in the transform's own units
			float ls = Mathf.Max(1e-6f, Mathf.Abs(t.lossyScale.x));
			s.center = Vector3.zero;
			s.SetSize(r / ls);
			s.UpdateParameters();
			o.Add(s);
			// Half of zero makes Col.Inside a plain sphere test.
			cols?.Add(new Col { Name = "head sphere", T = t, Half = 0f, R = r, Body = true });
		}






		/// <summary>The local player's cloth pieces that are still alive.</summary>
		internal static List<Piece> LocalPieces()
		{
			// Pieces whose renderer or cloth was destroyed are removed from Watch before
			// filtering.
			Watch.RemoveAll(p => !p.Alive);
			var pl = Player.m_localPlayer;
			if (pl == null)
				return new List<Piece>();
			return Watch.Where(p => p.R.transform.IsChildOf(pl.transform)).ToList();
		}



		/// <summary>
		/// Clears the caches and resets the local player's armor hashes, so the next
		/// equipment update attaches the armor again. False with no local player.
		/// </summary>
		internal static bool Rebuild()
		{
			// The caches are cleared even when there is no local player.
			ClearCaches();
			var pl = Player.m_localPlayer;
			if (pl == null)
				return false;
			var vis = pl.GetComponent<VisEquipment>();
			if (vis == null)
				return false;
			// an equip with unchanged hashes is recognized and left alone
			var vt = Traverse.Create(vis);
			foreach (string f in new[] { "m_currentChestItemHash", "m_currentLegItemHash", "m_currentHelmetItemHash" })
				if (vt.Field(f).FieldExists())
					vt.Field(f).SetValue(-1);
			return true;
		}



		internal class Spec
		{
			/// <summary>
			/// The float fields set to −1 mean unset: Gravity and Ground, HoodRestore, HoodMaxDist
			/// and HemOverride each fall back to another value or are skipped while negative.
			/// </summary>
			public float MaxDistance = 0.04f;
			public float Restore = 0.45f;
			public float Gravity = -1f;
			public float LegScale = 1f;
			public float Ground = -1f;
			public float SimpleDistance = 0.025f;
			public float ShapeDistance = 0.04f;
			public float Bending = 0.6f;
			public float HoodRestore = -1f;
			public float HoodMaxDist = -1f;
			public float HemScale = 1f;
			public float HemOverride = -1f;
			/// <summary>The embedded file with one cloth flag per vertex.</summary>
			public string ClothFile;
			public bool Legs;
			public bool Arms;
			public bool Shoulders;
			/// <summary>
			/// Robe-only leg and foot radii; zero keeps the tuned defaults, and FootR above zero
			/// adds foot capsules.
			/// </summary>
			public float ThighR;
			public float CalfR;
			public float FootR;
			public bool BoneRigid;
			/// <summary>Fully pinned triangles of the part stay in the main mesh as well.</summary>
			public bool Overlap;
			internal bool Forced;
			public bool Torso;
			/// <summary>Robe-style whole-mesh cloth: bone rigidity, pin refinement, clearing variant.</summary>
			public bool Robe;
			public bool Hood;
			/// <summary>
			/// Per-spec values for tuning keys, read by T below any menu override.
			/// </summary>
			public Dictionary<string, float> Tune;
			/// <summary>
			/// Height above the neck beyond which a hood's free vertices are pinned in
			/// RefinedRigid.
			/// </summary>
			public float HoodFreeAbove;
			/// <summary>
			/// Comma-separated bone names; when set on a non-skin-base piece, cloth stays only on
			/// vertices weighted first to these bones.
			/// </summary>
			public string OnlyBone;
			public bool SleeveCloth;
			public bool MantleCloth;
			internal bool Mantle;

			/// <summary>A tuning value: a menu override wins, then the spec's own Tune, then the default.</summary>
			internal float T(string k) =>
				Tune != null && !Tuning.Over.ContainsKey(k) && Tune.TryGetValue(k, out float f) ? f : Tuning.Get(k);

			/// <summary>
			/// MemberwiseClone copies the fields shallowly, so the copy shares the Tune dictionary
			/// with the original.
			/// </summary>
			internal Spec WithHem(float hem)
			{
				var s = (Spec)MemberwiseClone();
				s.HemOverride = hem;
				return s;
			}

			/// <summary>
			/// Names are trimmed and matched exactly, so "Hips, Spine" matches "Spine" but not
			/// "Spine1".
			/// </summary>
			internal bool OnBone(string bone)
			{
				if (string.IsNullOrEmpty(OnlyBone) || bone == null)
					return false;
				foreach (string n in OnlyBone.Split(','))
					if (n.Trim() == bone)
						return true;
				return false;
			}



			/// <summary>
			/// Mantle copies collide with the arms and shoulders only and take their reach from
			/// "mantlemaxdist" (0.07 by default), read through the original spec when the copy is
			/// made.
			/// </summary>
			internal Spec ForMantle()
			{
				var s = (Spec)MemberwiseClone();
				s.Mantle = true;
				s.Legs = false;
				s.Arms = true;
				s.Torso = false;
				s.Shoulders = true;
				s.HemOverride = T("mantlemaxdist");
				return s;
			}
			/// <summary>
			/// Sleeve copies collide with the arms and torso and take their reach from "sleevefree"
			/// (0.15 by default).
			/// </summary>
			internal Spec ForSleeve()
			{
				var s = (Spec)MemberwiseClone();
				s.Sleeve = true;
				s.Legs = false;
				s.Arms = true;
				s.Torso = true;
				s.HemOverride = T("sleevefree");
				return s;
			}
			internal bool Sleeve;
			/// <summary>Whether the cloth is on while no setting says otherwise.</summary>
			internal bool DefaultOn;
			/// <summary>
			/// Written by Register; it keys Stats and the Robe specs.
			/// </summary>
			internal string MeshName;
			/// <summary>Base name of the model files: the cloth model and the worn one.</summary>
			public string Stem
			{
				get
				{
					// "X_cloth.gz" gives "X", which UseVariant extends to "X_w_skin.ymsh.gz";
					// other file names are used whole.
					return ClothFile.EndsWith("_cloth.gz") ? ClothFile.Substring(0, ClothFile.Length - "_cloth.gz".Length) : ClothFile;
				}
			}
		}

		/// <summary>Pieces the cloth applies to, by mesh name; embedded cloth files must exist.</summary>
		private static readonly Dictionary<string, Spec> Specs =
			new Dictionary<string, Spec>();

		/// <summary>One cloth flag per vertex, cached by mesh name.</summary>
		private static readonly Dictionary<string, byte[]> Attrs =
			new Dictionary<string, byte[]>();

		/// <summary>
		/// Keys recorded by Safe after a throw; emptied by ClearCaches.
		/// </summary>
		private static readonly HashSet<string> Failed = new HashSet<string>();

		/// <summary>
		/// Splits keyed by source mesh object; a null value marks a mesh with no cloth triangles.
		/// </summary>
		private static readonly Dictionary<Mesh, Split> Splits =
			new Dictionary<Mesh, Split>();

		/// <summary>
		/// Loaded variants keyed by worn mesh name plus "|cloth" or "|w"; ClearCaches leaves them.
		/// </summary>
		private static readonly Dictionary<string, Mesh> Variants = new Dictionary<string, Mesh>();

		/// <summary>
		/// UseVariant's state test reads these two sets to tell a loaded cloth or worn variant from
		/// the original mesh.
		/// </summary>
		private static readonly HashSet<Mesh> ClothVariant = new HashSet<Mesh>();

		private static readonly HashSet<Mesh> OffVariant = new HashSet<Mesh>();

		/// <summary>What a pin refinement did.</summary>
		internal class RefineStats
		{
			public int Islands;
			public int Unpinned;
			public int Decorations;
			public int Fixed;
			public int Free;
			public int OffBone;
			public int HoodPinned;
			public override string ToString() =>
				$"islands {Islands} (had no pin {Unpinned}, small fully pinned {Decorations}), fixed {Fixed}, free {Free}"
				+ (OffBone > 0 ? $", {OffBone} off-bone vertices left to the skin" : "")
				+ (HoodPinned > 0 ? $", {HoodPinned} above the neck pinned" : "");
		}

		/// <summary>
		/// Refinement results keyed by spec MeshName, or the mesh's name when that is null.
		/// </summary>
		internal static readonly Dictionary<string, RefineStats> Stats =
			new Dictionary<string, RefineStats>();

		/// <summary>
		/// Refined flags keyed by source mesh object, shared by skinned and rigid pieces.
		/// </summary>
		private static readonly Dictionary<Mesh, byte[]> Refined =
			new Dictionary<Mesh, byte[]>();

		private class UnionFind
		{
			private readonly int[] p;
			public UnionFind(int n)
			{
				p = new int[n];
				for (int i = 0; i < n; i++)
					p[i] = i;
			}
			public int Find(int x)
			{
				// Path halving: each step points x at its grandparent, shortening later searches.
				while (p[x] != x)
					x = p[x] = p[p[x]];
				return x;
			}
			public void Union(int a, int b)
			{
				a = Find(a);
				b = Find(b);
				// Links root a under root b with no rank, so which root survives depends on
				// argument order.
				if (a != b)
					p[a] = b;
			}
		}



		internal class Piece
		{
			public readonly string Source;
			public readonly Spec Spec;
			public readonly MagicaCloth2.MagicaCloth Cloth;
			public readonly Renderer R;
			public readonly MeshFilter MF;
			public readonly Vector3[] Rest;
			public readonly int[] Edges;
			public readonly float[] RestLen;
			public readonly bool[] Free;
			public readonly List<Col> Cols;
			public readonly Transform Owner;
			public readonly int FixedCount;
			public readonly int FreeCount;
			public Piece(string source, Spec spec, MagicaCloth2.MagicaCloth cloth, Renderer r, MeshFilter mf,
				Vector3[] rest, int[] tris, VertexAttribute[] attrs, List<Col> cols, Transform owner)
			{
				// The rest vertices are cloned, so later changes to the read-back array do not
				// reach the piece.
				Source = source; Spec = spec; Cloth = cloth; R = r; MF = mf; Rest = (Vector3[])rest.Clone();
				Cols = cols; Owner = owner;
				Free = attrs.Select(x => x.IsMove()).ToArray();
				FreeCount = Free.Count(x => x);
				FixedCount = attrs.Count(x => x.IsFixed());
				var seen = new HashSet<long>();
				var edges = new List<int>();
				// Collects each undirected edge once when at least one end is free; the key packs
				// the smaller index into the upper 32 bits, so edge 7–3 and 3–7 share one key.
				for (int i = 0; i + 2 < tris.Length; i += 3)
					for (int k = 0; k < 3; k++)
					{
						int a = tris[i + k], b = tris[i + (k + 1) % 3];
						if (!Free[a] && !Free[b])
							continue;
						long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
						if (seen.Add(key))
						{
							edges.Add(a);
							edges.Add(b);
						}
					}
				Edges = edges.ToArray();
				RestLen = new float[Edges.Length / 2];
				for (int i = 0; i < RestLen.Length; i++)
					RestLen[i] = (Rest[Edges[2 * i]] - Rest[Edges[2 * i + 1]]).magnitude;
			}
			/// <summary>
			/// Unity's comparison treats destroyed objects as null, so a piece dies with its
			/// renderer or cloth.
			/// </summary>
			public bool Alive => R != null && Cloth != null;
			public string Name => Source + " on " + (R != null && R.transform.parent != null ? R.transform.parent.name : "?");
		}
		/// <summary>
		/// Keeps a bone-parented cloth part's life and visibility with the renderer it
		/// was split from.
		/// </summary>
		internal class ClothPartLink : MonoBehaviour
		{
			public GameObject Part;
			/// <summary>
			/// Destroying the body renderer's object also destroys its bone part.
			/// </summary>
			void OnDestroy()
			{
				if (Part != null)
					UnityEngine.Object.Destroy(Part);
			}
			/// <summary>
			/// Enable and disable follow the body renderer's object, so the part hides and shows
			/// with the armor.
			/// </summary>
			void OnDisable()
			{
				if (Part != null)
					Part.SetActive(false);
			}
			void OnEnable()
			{
				if (Part != null)
					Part.SetActive(true);
			}
		}

		internal class Col
		{
			public string Name;
			public Transform T;
			public float Half;
			public float R;
			public bool Body;

			public bool Inside(Vector3 p)
			{
				// the capsule runs along the transform's Y axis; its ends share the radius
				if (T == null)
					return false;
				Vector3 w = T.position;
				Vector3 h = T.up * Half;
				Vector3 a = w - h;
				Vector3 seg = 2f * h;
				float d2 = seg.sqrMagnitude;
				// The point is projected onto the segment and clamped to its ends; example: Half
				// 0.1 and a point 0.15 above the center gives k = 1, so it is inside only within R
				// of the top end.
				float k = d2 < 1e-8f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, seg) / d2);
				return (p - (a + seg * k)).sqrMagnitude < R * R;
			}
		}

		/// <summary>Tuning keys and defaults; the menu sets override entries, which everything reads via Tuning.Get.</summary>
		internal static class Tuning
		{
			/// <summary>
			/// Null leaves each spec on its own DefaultOn.
			/// </summary>
			public static bool? On;

			/// <summary>
			/// An override in Over wins; a key found in neither dictionary throws
			/// KeyNotFoundException from the Defaults indexer.
			/// </summary>
			public static float Get(string k) =>
				Over.TryGetValue(k, out float f) ? f : Defaults[k];

			public static readonly Dictionary<string, float> Defaults =
				new Dictionary<string, float>()
				{
					{ "maxdist", 0.36f },
					{ "hoodmaxdist", 0.04f },
					{ "sleevemaxdist", 0.05f },
					{ "restore", 0.14f },
					{ "bending", 0.18f },
					{ "tether", 0.05f },
					{ "inertia", 0.4f },
					{ "legscale", 1.1f },
					{ "gravity",  -1f },
					{ "damping", -1f },
					{ "reduce", 0.006f },
					// free vertices within pintop of their island's top stay pinned
					{ "pintop", 0.03f }, { "legmargin", 0.015f }, { "collmode", 1f }, { "collimit", 0.6f },
					{ "skinbase", 1f }, { "maxcurve", 1f }, { "hemfree", 0.6f }, { "dampscale", 0.8f },
					{ "sleevecloth", 1f }, { "sleevefree", 0.15f }, { "sleeveridge", 0.02f },
					{ "sleeverestore", 0.08f }, { "sleevearm", 0.055f },
					{ "mantlecloth", 1f }, { "mantlemaxdist", 0.07f }, { "mantlerestore", 0.35f }
				};

			/// <summary>
			/// Menu-set values; an entry here also beats a spec's own Tune value in Spec.T.
			/// </summary>
			public static readonly Dictionary<string, float> Over = new Dictionary<string, float>();
		}

		/// <summary>
		/// Pieces added by Build; dead ones are pruned by LocalPieces.
		/// </summary>
		internal static readonly List<Piece> Watch = new List<Piece>();

		[HarmonyPatch]
		private static class AttachArmorPatch
		{
			/// <summary>
			/// Patches every AttachArmor overload on VisEquipment, public or not, that returns a
			/// list of game objects.
			/// </summary>
			private static IEnumerable<MethodBase> TargetMethods() =>
				typeof(VisEquipment).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
					.Where(m => m.Name == "AttachArmor" && m.ReturnType == typeof(List<GameObject>));
			private static void Postfix(VisEquipment __instance, List<GameObject> __result)
			{
				// With no registered specs the attached armor is left untouched.
				if (__result == null || Specs.Count == 0)
					return;
				foreach (var root in __result)
				{
					if (root == null)
						continue;
					var smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
					for (int i = 0; i < smrs.Length; i++)
					{
						var smr = smrs[i];
						if (smr.sharedMesh == null || !Specs.TryGetValue(smr.sharedMesh.name, out var spec))
							continue;
						string what = smr.sharedMesh.name;
						// Robes first swap to the variant matching their setting under a separate
						// Safe key; a robe that is off gets no cloth.
						if (spec.Robe)
						{
							bool on = Enabled(spec);
							Safe(() => UseVariant(smr, spec, on), what + "_variant");
							if (!on)
								continue;
						}
						Safe(() => SetupSkinned(smr, __instance, spec), what);
					}
				}
			}
		}
		[HarmonyPatch]
		private static class AttachItemPatch
		{
			/// <summary>
			/// Patches every AttachItem overload that returns a single game object; these are
			/// mesh-filter items, set up through SetupRigid.
			/// </summary>
			private static IEnumerable<MethodBase> TargetMethods() =>
				typeof(VisEquipment).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
					.Where(m => m.Name == "AttachItem" && m.ReturnType == typeof(GameObject));
			private static void Postfix(VisEquipment __instance, GameObject __result)
			{
				if (__result == null || Specs.Count == 0)
					return;
				var mfs = __result.GetComponentsInChildren<MeshFilter>(true);
				for (int i = 0; i < mfs.Length; i++)
				{
					var mf = mfs[i];
					if (mf.sharedMesh == null || !Specs.TryGetValue(mf.sharedMesh.name, out var spec))
						continue;
					// A robe that is off is simply skipped here, with no variant swap as armor
					// gets.
					if (spec.Robe && !Enabled(spec))
						continue;
					var mr = mf.GetComponent<MeshRenderer>();
					// A mesh filter without a renderer on the same object has nothing to copy
					// materials from and is skipped.
					if (mr == null)
						continue;
					Safe(() => SetupRigid(mf, mr, __instance, spec), mf.sharedMesh.name);
				}
			}
		}
	}
}
