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
				outp.Add(PartMesh(sp, tri[0], m.name));
				outp.Add(PartMesh(sp, tri[1], m.name + "_sleeves"));
			}
			SleeveSplits[sp.Part] = outp;
			return outp;
		}
	}
}
