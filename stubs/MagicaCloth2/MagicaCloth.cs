// Stand-in for MagicaCloth2: keeps a cloth's settings and selection and "builds" by checking them; no simulation runs here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    /// <summary>
    /// Settings are plain fields copied by reflection. SettingsData.DeepCopy clones nested settings
    /// and generic lists. ClothSerializeData.Import copies every public field, and its JSON round
    /// trip leaves out the JsonIgnore fields that point at scene objects. MagicaCloth makes its
    /// ClothProcess on Initialize or BuildAndRun, and Start builds once unless DisableAutoBuild ran
    /// or a process already exists. Build then only checks the cloth type's inputs and sets Result,
    /// IsRunning and a proxy vertex count.
    /// </summary>
    public struct VertexAttribute : IEquatable<VertexAttribute>
    {
        private const byte FixedFlag = 1, MoveFlag = 2;
        public byte Value;
        public VertexAttribute(byte value) { Value = value; }
        public static readonly VertexAttribute Invalid = new VertexAttribute(0);
        public static readonly VertexAttribute Fixed = new VertexAttribute(FixedFlag);
        public static readonly VertexAttribute Move = new VertexAttribute(MoveFlag);
        public bool IsFixed() => (Value & FixedFlag) != 0;
        public bool IsMove() => (Value & MoveFlag) != 0;
        public bool IsInvalid() => (Value & (FixedFlag | MoveFlag)) == 0;
        public bool Equals(VertexAttribute o) => Value == o.Value;
        public override bool Equals(object obj) => obj is VertexAttribute v && Equals(v);
        public override int GetHashCode() => Value;
    }

    /// <summary>Plain settings data; <see cref="DeepCopy"/> copies nested settings and lists.</summary>
    [Serializable]
    public abstract class SettingsData
    {
        internal SettingsData DeepCopy()
        {
            var copy = (SettingsData)MemberwiseClone();
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object v = f.GetValue(this);
                if (v is SettingsData s) f.SetValue(copy, s.DeepCopy());
                else if (v is IList list && f.FieldType.IsGenericType) f.SetValue(copy, Activator.CreateInstance(f.FieldType, list));
            }
            return copy;
        }
    }

    [Serializable]
    public class CurveSerializeData : SettingsData
    {
        public float value;
        public bool useCurve;
        [JsonIgnore] public AnimationCurve curve;
        public CurveSerializeData() { }
        public CurveSerializeData(float value) { this.value = value; }
    }

    [Serializable]
    public class CheckSliderSerializeData : SettingsData
    {
        public bool use;
        public float value;
        public CheckSliderSerializeData() { }
        public CheckSliderSerializeData(bool use, float value) { this.use = use; this.value = value; }
    }

    [Serializable] public class ReductionSettings : SettingsData { public float simpleDistance = 0.05f, shapeDistance = 0.03f; }
    [Serializable] public class NormalAlignmentSettings : SettingsData { [JsonIgnore] public Transform adjustmentTransform; }
    [Serializable] public class CustomSkinningSettings : SettingsData { public bool enable; [JsonIgnore] public List<Transform> skinningBones = new(); }

    [Serializable]
    public class CullingSettings : SettingsData
    {
        [JsonIgnore] public List<Renderer> cameraCullingRenderers = new();
        [JsonIgnore] public GameObject distanceCullingReferenceObject;
    }

    public static class DistanceConstraint { [Serializable] public class SerializeData : SettingsData { public CurveSerializeData stiffness = new(1f); } }
    public static class TriangleBendingConstraint { [Serializable] public class SerializeData : SettingsData { public float stiffness = 1f; } }
    public static class TetherConstraint { [Serializable] public class SerializeData : SettingsData { public float distanceCompression = 0.4f; } }

    public static class AngleConstraint
    {
        [Serializable]
        public class RestorationSerializeData : SettingsData
        {
            public bool useAngleRestoration = true;
            public CurveSerializeData stiffness = new(0.2f);
            public float velocityAttenuation = 0.8f;
        }
    }

    public static class MotionConstraint
    {
        [Serializable]
        public class SerializeData : SettingsData
        {
            public bool useMaxDistance;
            public CurveSerializeData maxDistance = new(0.3f);
            public bool useBackstop;
            public float stiffness = 1f;
        }
    }

    public static class InertiaConstraint
    {
        [Serializable]
        public class SerializeData : SettingsData
        {
            public float worldInertia = 1f;
            public float localInertia = 1f;
            public CheckSliderSerializeData movementSpeedLimit = new(true, 5f);
            public CheckSliderSerializeData particleSpeedLimit = new(true, 4f);
        }
    }

    public static class ColliderCollisionConstraint
    {
        public enum Mode { None = 0, Point = 1, Edge = 2 }

        [Serializable]
        public class SerializeData : SettingsData
        {
            public Mode mode = Mode.Point;
            public float friction = 0.05f;
            public CurveSerializeData limitDistance = new(0.05f);
            [JsonIgnore] public List<ColliderComponent> colliderList = new();
            [JsonIgnore] public List<Transform> collisionBones = new();
        }
    }

    /// <summary>Everything a cloth component is configured with.</summary>
    [Serializable]
    public class ClothSerializeData : SettingsData
    {
        public enum PaintMode { Manual = 0, Texture_Fixed_Move = 1, Texture_Fixed_Move_Limit = 2 }

        public ClothProcess.ClothType clothType = ClothProcess.ClothType.BoneCloth;
        [JsonIgnore] public List<Renderer> sourceRenderers = new();
        public PaintMode paintMode = PaintMode.Manual;
        [JsonIgnore] public List<Texture2D> paintMaps = new();
        [JsonIgnore] public List<Transform> rootBones = new();
        public ReductionSettings reductionSetting = new();
        public CustomSkinningSettings customSkinningSetting = new();
        public NormalAlignmentSettings normalAlignmentSetting = new();
        public CullingSettings cullingSettings = new();
        public CurveSerializeData radius = new(0.02f);
        public float gravity = 5f;
        public CurveSerializeData damping = new(0.05f);
        public DistanceConstraint.SerializeData distanceConstraint = new();
        public TriangleBendingConstraint.SerializeData triangleBendingConstraint = new();
        public TetherConstraint.SerializeData tetherConstraint = new();
        public AngleConstraint.RestorationSerializeData angleRestorationConstraint = new();
        public MotionConstraint.SerializeData motionConstraint = new();
        public InertiaConstraint.SerializeData inertiaConstraint = new();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new();

        private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

        /// <summary>Takes over every setting of <paramref name="src"/>; object references too unless only the parameters are wanted.</summary>
        public void Import(ClothSerializeData src, bool deepCopy = false)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            foreach (FieldInfo f in typeof(ClothSerializeData).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                object v = f.GetValue(src);
                if (deepCopy && v is SettingsData s) v = s.DeepCopy();
                else if (deepCopy && v is IList list) v = Activator.CreateInstance(f.FieldType, list);
                f.SetValue(this, v);
            }
        }

        /// <summary>The parameters (no object references) as JSON.</summary>
        public string ExportJson() => JsonSerializer.Serialize(this, Json);

        public bool ImportJson(string json)
        {
            try
            {
                ClothSerializeData d = JsonSerializer.Deserialize<ClothSerializeData>(json, Json);
                if (d == null) return false;
                foreach (FieldInfo f in typeof(ClothSerializeData).GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (f.GetCustomAttribute<JsonIgnoreAttribute>() == null) f.SetValue(this, f.GetValue(d));
                return true;
            }
            catch (JsonException) { return false; }
        }
    }

    [Serializable]
    public class SelectionData
    {
        public float3[] positions;
        public VertexAttribute[] attributes;
        public float maxConnectionDistance;
        public bool userEdit;
        public bool IsValid() => positions != null && attributes != null && positions.Length > 0 && positions.Length == attributes.Length;
    }

    [Serializable] public class PreBuildSerializeData { public bool enabled; }
    [Serializable] public class ClothInitSerializeData { }

    /// <summary>Data kept beside the settings: the painted selection and build caches.</summary>
    [Serializable]
    public class ClothSerializeData2
    {
        public SelectionData selectionData = new();
        public PreBuildSerializeData preBuildData = new();
        public ClothInitSerializeData initData = new();
    }

    public class VirtualMesh
    {
        public int VertexCount { get; internal set; }
    }

    public class VirtualMeshContainer
    {
        public VirtualMesh shareVirtualMesh;
    }

    /// <summary>The build of one cloth: it checks the settings and records the proxy mesh's size.</summary>
    public class ClothProcess
    {
        public enum ClothType { MeshCloth = 0, BoneCloth = 1, BoneSpring = 10 }

        public MagicaCloth cloth { get; }
        public VirtualMeshContainer ProxyMeshContainer { get; private set; }
        public bool IsRunning { get; private set; }
        public string Result { get; private set; } = "None";

        internal ClothProcess(MagicaCloth cloth) { this.cloth = cloth; }

        internal bool Build()
        {
            ClothSerializeData sd = cloth.SerializeData;
            SelectionData sel = cloth.GetSerializeData2().selectionData;
            string error =
                sd.clothType == ClothType.MeshCloth && (sd.sourceRenderers == null || sd.sourceRenderers.Count(r => r != null) == 0) ? "no source renderer"
                : sd.clothType != ClothType.MeshCloth && (sd.rootBones == null || sd.rootBones.Count(t => t != null) == 0) ? "no root bone"
                : sd.clothType == ClothType.MeshCloth && sd.paintMode == ClothSerializeData.PaintMode.Manual && !(sel != null && sel.IsValid()) ? "no vertex selection"
                : null;
            Result = error ?? "Success";
            IsRunning = error == null;
            // Unlike MagicaCloth2, whose proxy mesh comes from the renderers or bones, here the
            // vertex count is the number of selection attributes marked fixed or move. For
            // example, {Fixed, Move, Invalid} gives 2. A selection with 3 positions but 2
            // attributes is invalid and gives 0, and a bone cloth still builds with that 0.
            int count = sel != null && sel.IsValid() ? sel.attributes.Count(a => !a.IsInvalid()) : 0;
            ProxyMeshContainer = IsRunning ? new VirtualMeshContainer { shareVirtualMesh = new VirtualMesh { VertexCount = count } } : null;
            return IsRunning;
        }
    }

    public class MagicaCloth : MonoBehaviour
    {
        [SerializeField] private ClothSerializeData serializeData = new();
        [SerializeField] private ClothSerializeData2 serializeData2 = new();
        private bool _autoBuild = true;

        public ClothSerializeData SerializeData => serializeData;
        public ClothSerializeData2 GetSerializeData2() => serializeData2;
        public ClothProcess Process { get; private set; }

        public void Initialize() => Process ??= new ClothProcess(this);
        public void DisableAutoBuild() => _autoBuild = false;

        /// <summary>Builds from the current settings; false when they cannot make a cloth.</summary>
        public bool BuildAndRun()
        {
            Initialize();
            return Process.Build();
        }

        private void Start()
        {
            if (_autoBuild && Process == null) BuildAndRun();
        }
    }

    public abstract class ColliderComponent : MonoBehaviour
    {
        public Vector3 center;
        protected Vector3 size;
        /// <summary>Marks the shape changed; here it only keeps the size non-negative.</summary>
        public void UpdateParameters() => size = new Vector3(Mathf.Max(0f, size.x), Mathf.Max(0f, size.y), Mathf.Max(0f, size.z));
    }

    public class MagicaSphereCollider : ColliderComponent
    {
        public void SetSize(float radius) => size = new Vector3(radius, 0f, 0f);
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction { X = 0, Y = 1, Z = 2 }
        public Direction direction = Direction.X;
        public bool radiusSeparation;
        public bool alignedOnCenter = true;
        /// <summary>Start radius, end radius and length.</summary>
        public void SetSize(float startRadius, float endRadius, float length) => size = new Vector3(startRadius, endRadius, length);
    }

    public class MagicaPlaneCollider : ColliderComponent { }
}
