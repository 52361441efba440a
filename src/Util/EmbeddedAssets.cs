using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TelneNia.Util
{
    /// <summary>
    /// The mod's own files, embedded in the assembly as "TelneNia.Assets.&lt;file&gt;" and read by bare file name.
    /// </summary>
    internal static class EmbeddedAssets
    {
        private const string Prefix = "TelneNia.Assets.";
        private static readonly Assembly Asm = typeof(EmbeddedAssets).Assembly;
        private static HashSet<string> _names;
        /// <summary>Textures by file and colour space; the same file loads once.</summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        private static HashSet<string> Names => _names ??= new HashSet<string>(Asm.GetManifestResourceNames());

        public static bool Exists(string file) => !string.IsNullOrEmpty(file) && Names.Contains(Prefix + file);

        /// <summary>The stored bytes as they are (gzip files stay compressed).</summary>
        public static Stream Open(string file)
        {
            if (!Exists(file)) throw new FileNotFoundException("no embedded asset " + file);
            return Asm.GetManifestResourceStream(Prefix + file);
        }

        private static byte[] Bytes(string file)
        {
            using (var s = Open(file))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <param name="linear">True for data maps (normal, metal), false for colour maps.</param>
        public static Texture2D LoadTexture(string file, bool linear)
        {
            string key = file + (linear ? "|lin" : "|srgb");
            if (Textures.TryGetValue(key, out var t) && t != null) return t;
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = file };
            if (!ImageConversion.LoadImage(t, Bytes(file))) throw new InvalidDataException("could not decode " + file);
            Textures[key] = t;
            return t;
        }

        /// <summary>The whole image as a centred sprite, or null when the file is absent.</summary>
        public static Sprite LoadSprite(string file)
        {
            if (!Exists(file)) return null;
            var t = LoadTexture(file, false);
            var s = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            s.name = file;
            return s;
        }

        /// <summary>Three numbers (invariant culture, '.' decimal mark) separated by whitespace or commas;
        /// null when the file is absent or holds fewer than three numbers.</summary>
        public static Vector3? ReadVector(string file)
        {
            if (!Exists(file)) return null;
            string text;
            using (var r = new StreamReader(Open(file))) text = r.ReadToEnd();
            var parts = text.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var f = new float[3];
            if (parts.Length < 3 || !parts.Take(3).Select((p, i) => float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])).All(ok => ok))
            {
                Log.Warn(file + ": expected three numbers, found '" + text.Trim() + "'");
                return null;
            }
            return new Vector3(f[0], f[1], f[2]);
        }

        // ------------------------------------------------------------------ meshes
        //
        // <name>.ymsh.gz: gzip over little-endian binary:
        //   char[4] "YMSH"; int32 vertexCount n; int32 indexCount m; int32 flags
        //     (bit 0 normals, bit 1 tangents, bit 2 uv, bit 3 bone weights);
        //   float[3n] positions; [3n] normals; [4n] tangents; [2n] uv   (each only when its flag is set);
        //   int32[m] triangle indices (one submesh);
        //   bone weights: per vertex 4 x (byte slot, float weight), slot i = ModelSwap.BoneNames[i].
        private const int FNormals = 1, FTangents = 2, FUv = 4, FWeights = 8;

        public static Mesh LoadMesh(string file, string meshName) => Read(file, meshName, null);

        /// <summary>A skinned mesh: slot i of the file goes to renderer bone order[i]. A weight on a slot the
        /// renderer lacks (-1) joins the heaviest influence that maps; with none, the vertex goes to bone 0.</summary>
        public static Mesh LoadSkinned(string file, string meshName, int[] order) =>
            Read(file, meshName, order ?? throw new ArgumentNullException(nameof(order)));

        private static Mesh Read(string file, string meshName, int[] order)
        {
            using (var gz = new GZipStream(Open(file), CompressionMode.Decompress))
            using (var br = new BinaryReader(gz))
            {
                if (new string(br.ReadChars(4)) != "YMSH") throw new InvalidDataException(file + " is not a YMSH mesh");
                int n = br.ReadInt32(), m = br.ReadInt32(), flags = br.ReadInt32();
                if (n <= 0 || m < 0 || m % 3 != 0) throw new InvalidDataException($"{file}: {n} vertices, {m} indices");
                var mesh = new Mesh { name = meshName };
                if (n > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                var p = Floats(br, 3 * n);
                mesh.vertices = V3(p, n);
                if ((flags & FNormals) != 0) mesh.normals = V3(Floats(br, 3 * n), n);
                if ((flags & FTangents) != 0)
                {
                    var t = Floats(br, 4 * n);
                    mesh.tangents = Enumerable.Range(0, n).Select(i => new Vector4(t[4 * i], t[4 * i + 1], t[4 * i + 2], t[4 * i + 3])).ToArray();
                }
                if ((flags & FUv) != 0)
                {
                    var u = Floats(br, 2 * n);
                    mesh.uv = Enumerable.Range(0, n).Select(i => new Vector2(u[2 * i], u[2 * i + 1])).ToArray();
                }
                var tris = new int[m];
                Buffer.BlockCopy(Need(br, 4 * m), 0, tris, 0, 4 * m);
                foreach (int i in tris)
                    if (i < 0 || i >= n) throw new InvalidDataException($"{file}: index {i} out of {n} vertices");
                mesh.triangles = tris;
                if (order != null)
                {
                    if ((flags & FWeights) == 0) throw new InvalidDataException(file + " has no bone weights");
                    var bw = new BoneWeight[n];
                    for (int i = 0; i < n; i++) bw[i] = Weight(br, order);
                    mesh.boneWeights = bw;
                }
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        private static BoneWeight Weight(BinaryReader br, int[] order)
        {
            var w = new Dictionary<int, float>();
            float lost = 0f;
            for (int k = 0; k < 4; k++)
            {
                int slot = br.ReadByte();
                float f = br.ReadSingle();
                if (f <= 0f) continue;
                int bone = slot < order.Length ? order[slot] : -1;
                if (bone < 0) { lost += f; continue; }
                w[bone] = (w.TryGetValue(bone, out var had) ? had : 0f) + f;
            }
            if (w.Count == 0) return new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            var top = w.OrderByDescending(kv => kv.Value).ToList();
            top[0] = new KeyValuePair<int, float>(top[0].Key, top[0].Value + lost);
            float sum = top.Sum(kv => kv.Value);
            float W(int i) => i < top.Count ? top[i].Value / sum : 0f;
            int B(int i) => i < top.Count ? top[i].Key : 0;
            return new BoneWeight
            {
                boneIndex0 = B(0), weight0 = W(0), boneIndex1 = B(1), weight1 = W(1),
                boneIndex2 = B(2), weight2 = W(2), boneIndex3 = B(3), weight3 = W(3),
            };
        }

        private static byte[] Need(BinaryReader br, int count)
        {
            var b = br.ReadBytes(count);
            if (b.Length != count) throw new EndOfStreamException("mesh file ends early");
            return b;
        }

        private static float[] Floats(BinaryReader br, int count)
        {
            var f = new float[count];
            Buffer.BlockCopy(Need(br, 4 * count), 0, f, 0, 4 * count);
            return f;
        }

        private static Vector3[] V3(float[] f, int n) =>
            Enumerable.Range(0, n).Select(i => new Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2])).ToArray();
    }
}
