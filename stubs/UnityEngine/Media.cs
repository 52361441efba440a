// Stand-in for the Unity engine (UnityEngine): audio, animation, curves and particle systems as recorded state; nothing is heard or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Nothing in this stub assigns _length, so length stays 0 for every clip, unlike Unity,
        /// where it is the clip's duration in seconds.
        /// </summary>
        private float _length;
        public float length => _length;
    }

    public sealed class AudioSource : Behaviour, IEngineAwake
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool loop, playOnAwake = true;
        private float _start = -1f, _until = -1f;
        void IEngineAwake.EngineAwake() { if (playOnAwake && clip != null && enabled) Play(); }
        /// <summary>
        /// Only a start time and a finish time (clip length divided by pitch, ignoring loop) are
        /// recorded and no sound is played, unlike Unity, which plays the clip.
        /// </summary>
        public void Play() { _start = Time.time; _until = _start + (clip != null ? clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)) : 0f); }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum WeightedMode { None, In, Out, Both }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public WeightedMode weightedMode;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 1f / 3f; weightedMode = WeightedMode.None; }
    }

    [Serializable]
    public class AnimationCurve
    {
        private List<Keyframe> _keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => _keys.ToArray(); set { _keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToList(); } }
        public int length => _keys.Count;
        public Keyframe this[int index] => _keys[index];
        public int AddKey(Keyframe key)
        {
            if (_keys.Any(k => k.time == key.time)) return -1;
            int i = _keys.FindIndex(k => k.time > key.time); if (i < 0) i = _keys.Count;
            _keys.Insert(i, key); return i;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
    }

    public enum GradientMode { Blend, Fixed }

    public struct AnimationEvent { public float time; public string functionName; }

    public sealed class AnimationClip : Motion
    {
        private float _length;
        private readonly List<AnimationEvent> _events = new List<AnimationEvent>();
        public float length => _length;
        public AnimationEvent[] events { get => _events.ToArray(); set { _events.Clear(); if (value != null) _events.AddRange(value); } }
        /// <summary>Records the curve; the clip lasts as long as its longest curve.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            // The curve, path, type and property name are not kept and only the last key's time
            // can raise the length, unlike Unity, which binds the curve to that property of the
            // clip.
            if (curve != null && curve.length > 0) _length = Mathf.Max(_length, curve[curve.length - 1].time);
        }
    }
    public class Motion : Object { }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] _clips = new AnimationClip[0];
        internal readonly List<AnimatorControllerParameter> _parameters = new List<AnimatorControllerParameter>();
        public virtual AnimationClip[] animationClips => (AnimationClip[])_clips.Clone();
        /// <summary>Stand-in API: the clips this controller plays.</summary>
        public void SetClips(params AnimationClip[] clips) => _clips = clips ?? new AnimationClip[0];
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private RuntimeAnimatorController _base;
        private readonly Dictionary<AnimationClip, AnimationClip> _over = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get => _base; set { _base = value; _over.Clear(); } }
        private AnimationClip[] Originals => _base?.animationClips ?? new AnimationClip[0];
        public override AnimationClip[] animationClips => Originals.Select(c => c != null && _over.TryGetValue(c, out AnimationClip o) && o != null ? o : c).ToArray();
        public AnimationClip this[string name]
        {
            get { AnimationClip c = Originals.FirstOrDefault(x => x != null && x.name == name); return c == null ? null : this[c]; }
            set { AnimationClip c = Originals.FirstOrDefault(x => x != null && x.name == name); if (c != null) this[c] = value; }
        }
        public AnimationClip this[AnimationClip clip]
        {
            get => clip != null && _over.TryGetValue(clip, out AnimationClip o) && o != null ? o : clip;
            set { if (clip != null) _over[clip] = value; }
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime, Fixed = 1 }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    /// <summary>Keeps parameters, the played state and its time; plays no motion.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        private readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private float _stateTime;
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool applyRootMotion, fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public AnimatorControllerParameter[] parameters => Ctrl?._parameters.ToArray() ?? new AnimatorControllerParameter[0];
        private RuntimeAnimatorController Ctrl => runtimeAnimatorController is AnimatorOverrideController o ? o.runtimeAnimatorController : runtimeAnimatorController;

        public static int StringToHash(string name)
        {
            // An FNV-1a hash of the UTF-16 characters; Unity computes its own hash, so ids taken
            // from the real engine need not match these.
            unchecked { uint h = 2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return (int)h; }
        }
        private int Id(string name) { int id = StringToHash(name); _names[id] = name; return id; }

        /// <summary>
        /// The trigger stays true here because no state machine consumes it, unlike Unity, where a
        /// transition that uses a trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => _params[Id(name)] = true;
        public void SetBool(string name, bool value) => _params[Id(name)] = value;
        public void SetFloat(int id, float value) => _params[id] = value;

        public void Update(float deltaTime) => _stateTime += deltaTime * speed;
        private void LateUpdate() => _stateTime += Time.deltaTime * speed;
    }

    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        /// <summary>
        /// Yields nothing, unlike Unity, which enumerates the AnimationState of each clip.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator() { yield break; }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, SkinnedMeshRenderer = 14, MeshRenderer = 13, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }

    /// <summary>Keeps its settings and a particle count from emission; simulates nothing else.</summary>
    public sealed class ParticleSystem : Component, IStandInCopy, IEngineAwake
    {
        [NonSerialized] internal Dictionary<string, object> _p = new Dictionary<string, object>();
        [NonSerialized] private float _started = -1f, _stopped = -1f;
        [NonSerialized] private int _extra;
        void IStandInCopy.CopiedFrom(object source) { _p = new Dictionary<string, object>(((ParticleSystem)source)._p); }
        internal T G<T>(string m, T def, string n) => _p.TryGetValue(m + n, out object v) && v is T t ? t : def;
        internal void S(string m, object v, string n) => _p[m + n] = v;

        [Serializable]
        public struct MinMaxCurve
        {
            public float constant, constantMin, constantMax, curveMultiplier;
            public MinMaxCurve(float constant) : this() { this.constant = constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
        }

        public struct MainModule
        {
            internal ParticleSystem s;
            private T G<T>(T d, [CallerMemberName] string n = null) => s.G("main.", d, n);
            private void S(object v, [CallerMemberName] string n = null) => s.S("main.", v, n);
            public float duration { get => G(5f); set => S(value); }
            public bool loop { get => G(true); set => S(value); }
            public bool playOnAwake { get => G(true); set => S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
        }
        public struct EmissionModule
        {
            internal ParticleSystem s;
            private T G<T>(T d, [CallerMemberName] string n = null) => s.G("emission.", d, n);
            private void S(object v, [CallerMemberName] string n = null) => s.S("emission.", v, n);
            public bool enabled { get => G(true); set => S(value); }
        }
        public struct ShapeModule
        {
            internal ParticleSystem s;
            private T G<T>(T d, [CallerMemberName] string n = null) => s.G("shape.", d, n);
            private void S(object v, [CallerMemberName] string n = null) => s.S("shape.", v, n);
            public bool enabled { get => G(true); set => S(value); }
            public float radius { get => G(1f); set => S(value); }
            public Vector3 scale { get => G(Vector3.one); set => S(value); }
        }
        public struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.G("noise.", false, "enabled"); set => s.S("noise.", value, "enabled"); }
            public MinMaxCurve strength { get => s.G("noise.", new MinMaxCurve(1f), "strength"); set => s.S("noise.", value, "strength"); }
        }
        public struct TrailModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.G("trails.", false, "enabled"); set => s.S("trails.", value, "enabled"); }
        }

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };
        public TrailModule trails => new TrailModule { s = this };

        void IEngineAwake.EngineAwake() { if (main.playOnAwake) Play(false); }
        private float Age => _started < 0f ? 0f : Time.time - _started;
        public bool isEmitting => _started >= 0f && _stopped < 0f && (main.loop || Age < main.duration);
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem p in Family(withChildren)) { if (!p.isEmitting) { p._started = Time.time; p._extra = 0; } p._stopped = -1f; } }
        private IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape;
        public float startRange, endRange = 1f, length;
        public ParticleSystem.MinMaxCurve directionX, directionY, directionZ, gravity, rotationSpeed, rotationAttraction, drag;
        public float gravityFocus;
        public bool multiplyDragByParticleSize = true, multiplyDragByParticleVelocity = true;
    }

    /// <summary>Components whose state Instantiate cannot copy field by field.</summary>
    internal interface IStandInCopy { void CopiedFrom(object source); }
    /// <summary>Engine components that act when first active (playOnAwake).</summary>
    internal interface IEngineAwake { void EngineAwake(); }
}
