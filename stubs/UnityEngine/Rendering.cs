// Stand-in for the Unity engine (UnityEngine): rendering data (renderers, meshes, materials, shaders, textures) with storage and no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int vertexCount { get; set; }
        public MeshTopology topology { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) : this()
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RFloat = 14, R8 = 16, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3 && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, weight0, weight1);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> _p = new Dictionary<string, object>();
        public void Clear() => _p.Clear();
        public void SetColor(string name, Color value) => _p[name] = value;
    }

    public class Renderer : Component
    {
        [NonSerialized] internal bool _enabled = true;
        internal Material[] _mats = new Material[0];
        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        private MaterialPropertyBlock _block;
        [NonSerialized] private bool _owned;

        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) _mats = new Material[1]; else _mats = (Material[])_mats.Clone(); _mats[0] = value; _owned = false; } }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set { _mats = value != null ? (Material[])value.Clone() : new Material[0]; _owned = false; } }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { _block = new MaterialPropertyBlock(); if (properties != null) foreach (var kv in properties._p) _block._p[kv.Key] = kv.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (_block != null) foreach (var kv in _block._p) dest._p[kv.Key] = kv.Value; }
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>The space the local bounds are given in: the renderer's own, or a skinned mesh's root bone.</summary>
        internal virtual Matrix4x4 BoundsSpace => transform.localToWorldMatrix;
        public virtual Bounds bounds
        {
            get
            {
                Bounds l = LocalBounds; Matrix4x4 m = BoundsSpace;
                var b = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
                Vector3 e = l.extents;
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(l.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
            // Assigned bounds are dropped here, while Unity keeps assigned world bounds for the
            // renderer until ResetBounds is called.
            set { }
        }
        public Bounds localBounds { get => LocalBounds; set => _localBounds = value; }
        internal Bounds? _localBounds;
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds => _localBounds ?? (GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero));
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
        internal override Bounds LocalBounds => _localBounds ?? sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
        internal override Matrix4x4 BoundsSpace => rootBone != null ? rootBone.localToWorldMatrix : base.BoundsSpace;

        /// <summary>Skins the mesh with the current bone poses into mesh, in this renderer's local space.</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            Mesh src = sharedMesh;
            if (src == null) return;
            Vector3[] v = src._v; Vector3[] n = src._n; BoneWeight[] bw = src._bw; Matrix4x4[] bp = src._bp;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            bool skin = bw != null && bw.Length == v.Length && bones != null && bones.Length > 0;
            Matrix4x4[] mats = skin ? bones.Select((b, i) => b != null && i < bp.Length ? toLocal * b.localToWorldMatrix * bp[i] : Matrix4x4.identity).ToArray() : null;
            var ov = new Vector3[v.Length]; var on = new Vector3[n.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (!skin) { ov[i] = v[i]; if (i < n.Length) on[i] = n[i]; continue; }
                BoneWeight w = bw[i]; Vector3 p = Vector3.zero, q = Vector3.zero;
                void Add(int bi, float wt) { if (wt <= 0f || bi < 0 || bi >= mats.Length) return; p += mats[bi].MultiplyPoint3x4(v[i]) * wt; if (i < n.Length) q += mats[bi].MultiplyVector(n[i]) * wt; }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                ov[i] = p; if (i < n.Length) on[i] = q.normalized;
            }
            mesh.vertices = ov; mesh.normals = on; mesh.uv = src._uv[0];
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s);
            mesh.RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class GraphicsBuffer : IDisposable
    {
        private readonly byte[] _data;
        public int stride { get; }
        public int count { get; }
        internal GraphicsBuffer(byte[] data, int stride) { _data = data; this.stride = stride; count = stride > 0 ? data.Length / stride : 0; }
        public void GetData(Array data) => Buffer.BlockCopy(_data, 0, data, 0, Math.Min(Buffer.ByteLength(data), _data.Length));
        /// <summary>
        /// Does nothing here; Unity's Dispose releases the native buffer. This buffer holds a byte
        /// copy taken when GetVertexBuffer or GetIndexBuffer ran, so later mesh edits do not show
        /// in it, unlike Unity, whose buffer is the mesh's own GPU buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        internal Vector4[] _t = new Vector4[0];
        internal Vector2[][] _uv = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        internal Color[] _c = new Color[0];
        internal BoneWeight[] _bw = new BoneWeight[0];
        internal Matrix4x4[] _bp = new Matrix4x4[0];
        internal int[] _ib = new int[0];
        internal List<SubMeshDescriptor> _subs = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        /// <summary>
        /// No shown code sets this to false, so every mesh here stays readable, unlike Unity, where
        /// meshes imported without read/write access or uploaded as no longer readable refuse CPU
        /// reads.
        /// </summary>
        private bool _readable = true;
        private VertexAttributeDescriptor[] _layout;
        public Bounds bounds;
        public IndexFormat indexFormat = IndexFormat.UInt16;

        public Mesh() { }
        internal override Object CloneAsset()
        {
            var m = new Mesh
            {
                _v = (Vector3[])_v.Clone(), _n = (Vector3[])_n.Clone(), _t = (Vector4[])_t.Clone(), _uv = _uv.Select(u => (Vector2[])u.Clone()).ToArray(),
                _c = (Color[])_c.Clone(), _bw = (BoneWeight[])_bw.Clone(), _bp = (Matrix4x4[])_bp.Clone(), _ib = (int[])_ib.Clone(),
                _subs = new List<SubMeshDescriptor>(_subs), bounds = bounds, indexFormat = indexFormat, _readable = true, hideFlags = hideFlags,
            };
            return m;
        }

        public bool isReadable => _readable;
        public int vertexCount => _v.Length;
        private T[] Get<T>(T[] a) { if (_readable) return (T[])a.Clone(); Debug.LogError("Not allowed to access vertices on mesh '" + name + "' (isReadable is false)"); return new T[0]; }
        public Vector3[] vertices { get => Get(_v); set => _v = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector3[] normals { get => Get(_n); set => _n = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector4[] tangents { get => Get(_t); set => _t = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        public Vector2[] uv { get => Get(_uv[0]); set => _uv[0] = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => Get(_c); set => _c = value != null ? (Color[])value.Clone() : new Color[0]; }
        public BoneWeight[] boneWeights { get => Get(_bw); set => _bw = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bp.Clone(); set => _bp = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        /// <summary>
        /// Fixed at 1 here, while Unity reports one buffer for each stream the vertex layout uses.
        /// </summary>
        public int vertexBufferCount => 1;

        public int subMeshCount
        {
            get => _subs.Count;
            set
            {
                value = Math.Max(0, value);
                while (_subs.Count > value) _subs.RemoveAt(_subs.Count - 1);
                while (_subs.Count < value) _subs.Add(new SubMeshDescriptor(_ib.Length, 0));
            }
        }
        public int[] triangles
        {
            get => _readable ? _subs.SelectMany((s, i) => GetTriangles(i)).ToArray() : Get(new int[0]);
            set { _subs.Clear(); _subs.Add(new SubMeshDescriptor(0, 0)); SetTriangles(value, 0); }
        }
        public int[] GetTriangles(int submesh) => GetIndices(submesh);
        public int[] GetIndices(int submesh)
        {
            if (submesh < 0 || submesh >= _subs.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            SubMeshDescriptor d = _subs[submesh];
            var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++) r[i] = _ib[d.indexStart + i] + d.baseVertex;
            return r;
        }
        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh >= _subs.Count) subMeshCount = submesh + 1;
            var lists = _subs.Select((s, i) => i == submesh ? indices ?? new int[0] : GetIndices(i)).ToList();
            var tops = _subs.Select((s, i) => i == submesh ? topology : s.topology).ToList();
            _ib = lists.SelectMany(x => x).ToArray();
            _subs.Clear();
            int start = 0;
            for (int i = 0; i < lists.Count; i++) { _subs.Add(new SubMeshDescriptor(start, lists[i].Length, tops[i])); start += lists[i].Length; }
            if (calculateBounds && _v.Length > 0) RecalculateBounds();
        }
        public SubMeshDescriptor GetSubMesh(int index) => _subs[index];
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index >= _subs.Count) subMeshCount = index + 1;
            // Flags are ignored and the descriptor is stored without checks. By default Unity
            // validates the index range and recomputes bounds when a submesh is set.
            _subs[index] = desc;
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _v = new Vector3[0]; _n = new Vector3[0]; _t = new Vector4[0]; _c = new Color[0]; _bw = new BoneWeight[0];
            for (int i = 0; i < _uv.Length; i++) _uv[i] = new Vector2[0];
            _ib = new int[0]; _subs = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            bounds = default;
        }
        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (Vector3 p in _v) b.Encapsulate(p);
            bounds = b;
        }

        // Raw buffer access: one interleaved stream, 32-bit floats, indices as 32-bit in the blend-index slot.
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var l = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            if (_n.Length == _v.Length && _v.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (_t.Length == _v.Length && _v.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (_c.Length == _v.Length && _v.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int i = 0; i < 8; i++) if (_uv[i].Length == _v.Length && _v.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32, 2));
            if (_bw.Length == _v.Length && _v.Length > 0)
            {
                l.Add(new VertexAttributeDescriptor(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4));
                l.Add(new VertexAttributeDescriptor(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4));
            }
            return l.ToArray();
        }
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            _layout = attributes;
            _v = new Vector3[vertexCount];
            _n = Has(VertexAttribute.Normal) ? new Vector3[vertexCount] : new Vector3[0];
            _t = Has(VertexAttribute.Tangent) ? new Vector4[vertexCount] : new Vector4[0];
            _c = Has(VertexAttribute.Color) ? new Color[vertexCount] : new Color[0];
            for (int i = 0; i < 8; i++) _uv[i] = Has(VertexAttribute.TexCoord0 + i) ? new Vector2[vertexCount] : new Vector2[0];
            _bw = Has(VertexAttribute.BlendWeight) ? new BoneWeight[vertexCount] : new BoneWeight[0];
        }
        private bool Has(VertexAttribute a) => _layout.Any(x => x.attribute == a);
        /// <summary>
        /// Each attribute's size comes from the attribute kind alone, ignoring the descriptor's
        /// format and dimension, so all data is 32-bit with fixed component counts. Unity sizes
        /// each attribute by its declared format and dimension.
        /// </summary>
        private static int Dim(VertexAttributeDescriptor a) => a.attribute switch { VertexAttribute.Position or VertexAttribute.Normal => 3, VertexAttribute.Tangent or VertexAttribute.Color or VertexAttribute.BlendWeight or VertexAttribute.BlendIndices => 4, _ => 2 };
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) return null;
            VertexAttributeDescriptor[] layout = GetVertexAttributes();
            int stride = layout.Sum(a => Dim(a) * 4);
            var data = new byte[stride * _v.Length];
            for (int i = 0, o = 0; i < _v.Length; i++)
                foreach (VertexAttributeDescriptor a in layout)
                    foreach (float f in Read(a.attribute, i)) { BitConverter.TryWriteBytes(new Span<byte>(data, o, 4), f); o += 4; }
            return new GraphicsBuffer(data, stride);
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            bool wide = indexFormat == IndexFormat.UInt32; int st = wide ? 4 : 2;
            var data = new byte[_ib.Length * st];
            for (int i = 0; i < _ib.Length; i++) { if (wide) BitConverter.TryWriteBytes(new Span<byte>(data, i * 4, 4), _ib[i]); else BitConverter.TryWriteBytes(new Span<byte>(data, i * 2, 2), (ushort)_ib[i]); }
            return new GraphicsBuffer(data, st);
        }
        private float[] Read(VertexAttribute a, int i)
        {
            switch (a)
            {
                case VertexAttribute.Position: return new[] { _v[i].x, _v[i].y, _v[i].z };
                case VertexAttribute.Normal: return new[] { _n[i].x, _n[i].y, _n[i].z };
                case VertexAttribute.Tangent: return new[] { _t[i].x, _t[i].y, _t[i].z, _t[i].w };
                case VertexAttribute.Color: return new[] { _c[i].r, _c[i].g, _c[i].b, _c[i].a };
                case VertexAttribute.BlendWeight: return new[] { _bw[i].weight0, _bw[i].weight1, _bw[i].weight2, _bw[i].weight3 };
                case VertexAttribute.BlendIndices: return new[] { BitConverter.Int32BitsToSingle(_bw[i].boneIndex0), BitConverter.Int32BitsToSingle(_bw[i].boneIndex1), BitConverter.Int32BitsToSingle(_bw[i].boneIndex2), BitConverter.Int32BitsToSingle(_bw[i].boneIndex3) };
                default: Vector2 u = _uv[a - VertexAttribute.TexCoord0][i]; return new[] { u.x, u.y };
            }
        }
        public void SetVertexBufferData(byte[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // Data for any stream but 0 is dropped here, as is any call made before
            // SetVertexBufferParams, and flags are ignored; Unity writes to the named stream.
            if (stream != 0 || _layout == null) return;
            int stride = _layout.Sum(a => Dim(a) * 4);
            float F(int o) => BitConverter.ToSingle(data, o);
            for (int off = 0; off + stride <= count; off += stride)
            {
                int i = (meshBufferStart + off) / stride, o = dataStart + off;
                if (i >= _v.Length) break;
                foreach (VertexAttributeDescriptor a in _layout)
                {
                    switch (a.attribute)
                    {
                        case VertexAttribute.Position: _v[i] = new Vector3(F(o), F(o + 4), F(o + 8)); break;
                        case VertexAttribute.Normal: _n[i] = new Vector3(F(o), F(o + 4), F(o + 8)); break;
                        case VertexAttribute.Tangent: _t[i] = new Vector4(F(o), F(o + 4), F(o + 8), F(o + 12)); break;
                        case VertexAttribute.Color: _c[i] = new Color(F(o), F(o + 4), F(o + 8), F(o + 12)); break;
                        case VertexAttribute.BlendWeight: { BoneWeight w = _bw[i]; w.weight0 = F(o); w.weight1 = F(o + 4); w.weight2 = F(o + 8); w.weight3 = F(o + 12); _bw[i] = w; break; }
                        case VertexAttribute.BlendIndices: { BoneWeight w = _bw[i]; w.boneIndex0 = BitConverter.ToInt32(data, o); w.boneIndex1 = BitConverter.ToInt32(data, o + 4); w.boneIndex2 = BitConverter.ToInt32(data, o + 8); w.boneIndex3 = BitConverter.ToInt32(data, o + 12); _bw[i] = w; break; }
                        default: _uv[a.attribute - VertexAttribute.TexCoord0][i] = new Vector2(F(o), F(o + 4)); break;
                    }
                    o += Dim(a) * 4;
                }
            }
        }
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { indexFormat = format; _ib = new int[indexCount]; }
        public void SetIndexBufferData(byte[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            int st = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            for (int k = 0; k < count; k++)
            {
                int b = dataStart + k * st;
                if (b + st > data.Length || meshBufferStart + k >= _ib.Length) break;
                _ib[meshBufferStart + k] = st == 4 ? BitConverter.ToInt32(data, b) : BitConverter.ToUInt16(data, b);
            }
        }

    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        internal readonly HashSet<string> _props;
        /// <summary>
        /// A writable field here; Unity's Shader.renderQueue is read-only and comes from the shader
        /// source.
        /// </summary>
        public int renderQueue = 2000;

        private static readonly string[] Lit = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" };
        private static readonly string[] Particle = { "_MainTex", "_Color", "_TintColor", "_Cutoff", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_DistortionStrength", "_DistortionBlend", "_SoftParticlesNearFadeDistance", "_SoftParticlesFarFadeDistance", "_CameraNearFadeDistance", "_CameraFarFadeDistance", "_Mode", "_ColorMode", "_FlipbookMode", "_LightingEnabled", "_DistortionEnabled", "_EmissionEnabled", "_BlendOp", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_SoftParticlesEnabled", "_CameraFadingEnabled", "_SoftParticleFadeParams", "_CameraFadeParams", "_ColorAddSubDiff", "_InvFade" };
        private static readonly string[] CustomLitProps = { "_Color", "_MainTex", "_Cutoff", "_BumpMap", "_BumpScale", "_MetallicGlossMap", "_Metallic", "_MetalColor", "_MetalGloss", "_Glossiness", "_EmissionColor", "_EmissionMap", "_AddRain", "_AddSnow", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite", "_Mode" };
        private static readonly string[] PlayerProps = { "_Color", "_MainTex", "_Cutoff", "_BumpMap", "_SkinBumpMap", "_SkinColor", "_MetallicGlossMap", "_Metallic", "_Glossiness", "_ChestTex", "_ChestBumpMap", "_ChestMetal", "_LegsTex", "_LegsBumpMap", "_LegsMetal", "_EmissionColor", "_Cull" };

        private static readonly (string name, string[] props)[] Known =
        {
            ("Standard", Lit), ("Standard (Specular setup)", Lit.Concat(new[] { "_SpecColor", "_SpecGlossMap" }).ToArray()),
            ("Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" }), ("Legacy Shaders/Transparent/Diffuse", new[] { "_Color", "_MainTex" }),
            ("Legacy Shaders/Particles/Alpha Blended", new[] { "_TintColor", "_MainTex", "_InvFade" }), ("Legacy Shaders/Particles/Additive", new[] { "_TintColor", "_MainTex", "_InvFade" }),
            ("Legacy Shaders/Particles/Alpha Blended Premultiply", new[] { "_MainTex", "_InvFade" }),
            ("Particles/Standard Unlit", Particle), ("Particles/Standard Surface", Particle.Concat(new[] { "_Glossiness", "_Metallic", "_MetallicGlossMap" }).ToArray()),
            ("Unlit/Color", new[] { "_Color" }), ("Unlit/Texture", new[] { "_MainTex" }), ("Unlit/Transparent", new[] { "_MainTex" }),
            ("Sprites/Default", new[] { "_MainTex", "_Color" }), ("UI/Default", new[] { "_MainTex", "_Color" }), ("Hidden/InternalErrorShader", new string[0]),
            ("Custom/Player", PlayerProps), ("Custom/Creature", CustomLitProps), ("Custom/Piece", CustomLitProps), ("Custom/StaticRock", CustomLitProps), ("Custom/Vegetation", CustomLitProps),
            ("Custom/Lit", CustomLitProps), ("Custom/LitParticles", Particle), ("Custom/Blob", new[] { "_Color", "_MainTex" }), ("Custom/Distortion", new[] { "_MainTex" }),
            ("Lux Lit Particles/ Bumped", Particle), ("Lux Lit Particles/ Tess Bumped", Particle), ("Custom/Water", new[] { "_Color", "_MainTex" }),
        };

        private Shader(string name, IEnumerable<string> props) { this.name = name; _props = new HashSet<string>(props); hideFlags = HideFlags.DontUnloadUnusedAsset; }
        /// <summary>
        /// The table is filled once from Known. Any name outside it is never found, unlike Unity's
        /// Shader.Find, which finds any shader loaded or included in the build.
        /// </summary>
        private static void Init() { if (_byName.Count == 0) foreach (var (n, p) in Known) _byName[n] = new Shader(n, p); }

        /// <summary>A shader from the engine's known set, or null.</summary>
        public static Shader Find(string name) { Init(); return name != null && _byName.TryGetValue(name, out Shader s) ? s : null; }
        /// <summary>
        /// Always true here, while Unity reports whether the current graphics device can run the
        /// shader.
        /// </summary>
        public bool isSupported => true;
        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int propertyIndex) => _props.ElementAt(propertyIndex);
        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            string n = GetPropertyName(propertyIndex);
            // Types are guessed from the name's ending here, while Unity reports the type each
            // property declares. For example, a name ending in "Params" gives Vector and an
            // unmatched name gives Float.
            return n.EndsWith("Color") ? ShaderPropertyType.Color : n.EndsWith("Tex") || n.EndsWith("Map") || n.EndsWith("Albedo") ? ShaderPropertyType.Texture
                : n.EndsWith("Params") ? ShaderPropertyType.Vector : ShaderPropertyType.Float;
        }
    }

    public class Material : Object
    {
        private Shader _shader;
        private readonly Dictionary<string, object> _p = new Dictionary<string, object>();
        private readonly HashSet<string> _kw = new HashSet<string>();
        private int _queue = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader) { _shader = shader; name = ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); _shader = source._shader; name = source.name; _queue = source._queue; hideFlags = source.hideFlags; }
        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get => _queue >= 0 ? _queue : _shader?.renderQueue ?? 2000; set => _queue = value; }
        public string[] shaderKeywords { get => _kw.ToArray(); set { _kw.Clear(); if (value != null) foreach (string k in value) _kw.Add(k); } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// A property that was only set on the material counts here too, while Unity's HasProperty
        /// asks the shader alone.
        /// </summary>
        public bool HasProperty(string name) => name != null && (_p.ContainsKey(name) || (_shader != null && _shader._props.Contains(name)));
        private T Get<T>(string name, T def) => name != null && _p.TryGetValue(name, out object v) && v is T t ? t : def;
        private static Color DefColor(string name) => name == "_EmissionColor" ? Color.black : name == "_TintColor" ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : Color.white;
        private void Set(string name, object v) { if (name != null) _p[name] = v; }

        public Color GetColor(string name) => _p.TryGetValue(name ?? "", out object v) ? v is Color c ? c : v is Vector4 q ? (Color)q : DefColor(name) : DefColor(name);
        public void SetColor(string name, Color value) => Set(name, value);
        /// <summary>
        /// Unset properties fall back to fixed defaults picked by name, as GetColor does through
        /// DefColor. Unity returns the default the shader declares.
        /// </summary>
        public float GetFloat(string name) => Get<float>(name, name == "_Glossiness" ? 0.5f : name == "_DstBlend" ? 0f : name == "_SrcBlend" ? 1f : name == "_ZWrite" ? 1f : 0f);
        public void SetFloat(string name, float value) => Set(name, value);
        public Vector4 GetVector(string name) => _p.TryGetValue(name ?? "", out object v) ? v is Vector4 q ? q : v is Color c ? (Vector4)c : default : default;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public string[] GetTexturePropertyNames() => (_shader?._props ?? new HashSet<string>()).Where(p => p.EndsWith("Tex") || p.EndsWith("Map")).Union(_p.Where(kv => kv.Value is Texture).Select(kv => kv.Key)).ToArray();

        public void EnableKeyword(string keyword) => _kw.Add(keyword);
        public void DisableKeyword(string keyword) => _kw.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _kw.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat._p) _p[kv.Key] = kv.Value;
            foreach (string k in mat._kw) _kw.Add(k);
        }
    }

    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public class Texture : Object
    {
        internal int _w, _h;
        internal Color[] _px = new Color[0];
        public virtual int width { get => _w; set { _w = value; } }
        public virtual int height { get => _h; set { _h = value; } }
        public TextureWrapMode wrapMode;
        public virtual bool isReadable => true;
        internal Color Sample(int x, int y)
        {
            if (_px.Length == 0 || _w <= 0 || _h <= 0) return Color.white;
            x = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(x, 0, _w - 1) : ((x % _w) + _w) % _w;
            y = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(y, 0, _h - 1) : ((y % _h) + _h) % _h;
            return _px[y * _w + x];
        }
        internal override Object CloneAsset() { var t = (Texture)StandIn.CopyAsset(this); t._px = (Color[])_px.Clone(); return t; }
    }

    public sealed class Texture2D : Texture
    {
        private bool _readable = true;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat; Resize(width, height);
        }
        internal void Resize(int w, int h) { _w = Math.Max(0, w); _h = Math.Max(0, h); _px = Enumerable.Repeat(new Color(1f, 1f, 1f, 1f), _w * _h).ToArray(); }
        public override bool isReadable => _readable;
        private void Check() { if (!_readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Check();
            if (x < 0 || y < 0 || x + blockWidth > _w || y + blockHeight > _h) throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(_px, (y + j) * _w + x, r, j * blockWidth, blockWidth);
            return r;
        }
        public Color32[] GetPixels32() { Check(); return _px.Select(c => (Color32)c).ToArray(); }
        public void SetPixel(int x, int y, Color color) { Check(); if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = color; }
        public void SetPixels(Color[] colors) { Check(); if (colors.Length < _px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, _px, _px.Length); }
        public void SetPixels32(Color32[] colors) { Check(); if (colors.Length < _px.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < _px.Length; i++) _px[i] = colors[i]; }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only the readability flag changes here. Nothing is uploaded and no mipmaps are built,
        /// both of which Unity does on Apply.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _readable = false; }

        /// <summary>Copies from RenderTexture.active's rectangle into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Texture src = RenderTexture.active;
            // With no active render texture, this stub logs an error and copies nothing, while
            // Unity reads from the screen.
            if (src == null) { Debug.LogError("ReadPixels called with no active render texture"); return; }
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, src.Sample((int)source.x + i, (int)source.y + j));
        }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public sealed class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> _pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format;
        public int depth;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { _w = width; _h = height; this.depth = depth; this.format = format; _px = new Color[width * height]; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Matching looks only at size, format and whether the texture is alive, and ignores
            // depth and read/write mode, which Unity also compares. Released textures stay in the
            // pool for good, while Unity frees temporaries left unused for a few frames.
            RenderTexture rt = _pool.FirstOrDefault(r => r._w == width && r._h == height && r.format == format && !r._dead);
            if (rt != null) { _pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !_pool.Contains(temp)) _pool.Add(temp); }
    }

    public static class Graphics
    {
        /// <summary>Copies source's pixels into dest, scaled to dest's size (nearest sample).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity draws source into dest on the GPU, through a shader and with the source's
            // filtering. Here pixels are copied on the CPU with no shader or filter applied.
            if (dest == null || source == null) return;
            int w = dest._w, h = dest._h;
            if (dest._px.Length != w * h) dest._px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dest._px[y * w + x] = source._w > 0 && source._h > 0 ? source.Sample(x * source._w / Math.Max(1, w), y * source._h / Math.Max(1, h)) : Color.white;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from PNG or JPEG bytes; the pixels become a flat mid grey.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity decodes the image's real pixels into the texture, whereas this stub keeps only
            // the size from the header.
            if (tex == null || data == null || !Size(data, out int w, out int h)) return false;
            tex.Resize(w, h);
            for (int i = 0; i < tex._px.Length; i++) tex._px[i] = new Color(0.5f, 0.5f, 0.5f, 1f);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
        private static bool Size(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G')
            {
                w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte m = d[i + 1];
                    if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                    int len = d[i + 2] << 8 | d[i + 3];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        h = d[i + 5] << 8 | d[i + 6]; w = d[i + 7] << 8 | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _pts = new Vector3[2];
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;
        public LineTextureMode textureMode;
        public int positionCount { get => _pts.Length; set { Array.Resize(ref _pts, Math.Max(0, value)); } }
        public void SetPosition(int index, Vector3 position) => _pts[index] = position;
        internal override Bounds LocalBounds
        {
            get { if (_pts.Length == 0) return default; var b = new Bounds(_pts[0], Vector3.zero); foreach (Vector3 p in _pts) b.Encapsulate(p); return b; }
        }
        public override Bounds bounds { get => useWorldSpace ? LocalBounds : base.bounds; set { } }
    }

    public class TrailRenderer : Renderer
    {
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public sealed class Camera : Behaviour
    {
        public static Camera main => StandIn.GameObjects.Where(g => !g._dead && g.activeInHierarchy && g.tag == "MainCamera").Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
    }
}
