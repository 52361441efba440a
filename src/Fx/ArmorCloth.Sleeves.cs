using System.Collections.Generic;
using System.Linq;
using MagicaCloth2;
using UnityEngine;

namespace TelneNia.Fx
{
	internal static partial class ArmorCloth
	{
		/// <summary>
		/// Splits a cut-off cloth part into [body, sleeves] by the heaviest bone of each vertex: the arm
		/// bones go to the sleeves, a triangle only when all three corners agree. Empty when either side
		/// has no triangles. Cached by part mesh.
		/// </summary>
		private static List<KeyValuePair<Mesh, VertexAttribute[]>> SplitSleeves(Split sp, Transform[] bones)
		{
			if (SleeveSplits.TryGetValue(sp.Part, out var cached))
				return cached;
			var m = sp.Part;
			var bw = m.boneWeights;
			int[] tris = m.triangles;
			int n = m.vertexCount;
			var arm = new bool[n];
			for (int i = 0; i < n; i++)
			{
				int bi = bw[i].boneIndex0;
				arm[i] = bi >= 0 && bi < bones.Length && bones[bi] != null && IsArmBone(bones[bi].name);
			}
			var tri = new[] { new List<int>(), new List<int>() };
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				int g = arm[tris[i]] && arm[tris[i + 1]] && arm[tris[i + 2]] ? 1 : 0;
				tri[g].Add(tris[i]);
				tri[g].Add(tris[i + 1]);
				tri[g].Add(tris[i + 2]);
			}
			var outp = new List<KeyValuePair<Mesh, VertexAttribute[]>>();
			if (tri[0].Count > 0 && tri[1].Count > 0)
			{
				var v0 = m.vertices;
				var n0 = m.normals;
				var t0 = m.tangents;
				var u0 = m.uv;
				for (int b = 0; b < 2; b++)
				{
					var remap = new Dictionary<int, int>();
					var keep = new List<int>();
					var triIdx = new List<int>();
					foreach (int id in tri[b])
					{
						if (!remap.TryGetValue(id, out int r))
						{
							r = keep.Count;
							remap[id] = r;
							keep.Add(id);
						}
						triIdx.Add(r);
					}
					var mesh = new Mesh { name = m.name + (b == 0 ? "" : "_sleeves") };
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
					outp.Add(new KeyValuePair<Mesh, VertexAttribute[]>(mesh, keep.Select(i => sp.Attrs[i]).ToArray()));
				}
			}
			SleeveSplits[sp.Part] = outp;
			return outp;
		}
	}
}
