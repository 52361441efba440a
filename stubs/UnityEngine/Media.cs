// Stand-in for the Unity engine (UnityEngine): audio, animation, curves and particle systems as recorded state; nothing is heard or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _f = new Dictionary<string, float>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Object.FindObjectsOfType<AudioMixerGroup>(true).Where(g => g.audioMixer == this && g.name.Contains(subPath ?? "")).ToArray();
        public bool SetFloat(string name, float value) { _f[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _f.TryGetValue(name, out value);
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer; }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        private float _length;
        public float length => _length;
        public int samples { get; private set; }
        public int frequency { get; private set; } = 44100;
        public int channels { get; private set; } = 1;
        public bool LoadAudioData() => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public sealed class AudioSource : Behaviour, IEngineAwake
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread, panStereo, reverbZoneMix = 1f;
        public bool loop, playOnAwake = true, mute, bypassEffects, spatialize, ignoreListenerPause;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        private float _start = -1f, _until = -1f;
        public bool isPlaying => _start >= 0f && (loop || Time.time < _until);
        public float time { get => isPlaying ? (Time.time - _start) * Mathf.Abs(pitch) : 0f; set => _start = Time.time - value; }
        void IEngineAwake.EngineAwake() { if (playOnAwake && clip != null && enabled) Play(); }
        public void Play() { _start = Time.time; _until = _start + (clip != null ? clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)) : 0f); }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); _start += delay; _until += delay; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            if (_start < 0f || !isPlaying) _start = Time.time;
            _until = Mathf.Max(_until, Time.time + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        }
        public void Stop() { _start = -1f; _until = -1f; }
        public void Pause() => Stop();
        public void UnPause() => Play();
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource a = go.AddComponent<AudioSource>();
            a.clip = clip; a.volume = volume; a.spatialBlend = 1f; a.Play();
            Object.Destroy(go, clip != null ? clip.length : 0f);
        }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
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
        public WrapMode preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever;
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
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int MoveKey(int index, Keyframe key) { _keys.RemoveAt(index); return AddKey(key); }
        public void RemoveKey(int index) => _keys.RemoveAt(index);
        public void ClearKeys() => _keys.Clear();
        /// <summary>Hermite interpolation between keys with their tangents; clamps outside.</summary>
        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            if (time >= _keys[_keys.Count - 1].time) return _keys[_keys.Count - 1].value;
            int i = 0; while (_keys[i + 1].time < time) i++;
            Keyframe a = _keys[i], b = _keys[i + 1];
            float dt = b.time - a.time; if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.value;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * m1;
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Pick(colorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            c.a = Pick(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time).x;
            return c;
        }
        private Vector4 Pick((float t, Vector4 v)[] k, float time)
        {
            if (k.Length == 0) return Vector4.one;
            k = k.OrderBy(x => x.t).ToArray();
            if (time <= k[0].t) return k[0].v;
            for (int i = 0; i + 1 < k.Length; i++)
                if (time <= k[i + 1].t) return mode == GradientMode.Fixed ? k[i + 1].v : Vector4.Lerp(k[i].v, k[i + 1].v, (time - k[i].t) / Mathf.Max(1e-6f, k[i + 1].t - k[i].t));
            return k[k.Length - 1].v;
        }
    }

    public struct AnimationEvent { public float time; public string functionName, stringParameter; public float floatParameter; public int intParameter; public Object objectReferenceParameter; }

    public sealed class AnimationClip : Motion
    {
        private float _length;
        private readonly List<AnimationEvent> _events = new List<AnimationEvent>();
        public float length => _length;
        public float frameRate = 60f;
        public WrapMode wrapMode;
        public bool legacy, isLooping;
        public Bounds localBounds;
        public AnimationEvent[] events { get => _events.ToArray(); set { _events.Clear(); if (value != null) _events.AddRange(value); } }
        public void AddEvent(AnimationEvent evt) => _events.Add(evt);
        /// <summary>Records the curve; the clip lasts as long as its longest curve.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (curve != null && curve.length > 0) _length = Mathf.Max(_length, curve[curve.length - 1].time);
        }
        public void ClearCurves() => _length = 0f;
        public void SampleAnimation(GameObject go, float time) { }
    }
    public class Motion : Object { }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] _clips = new AnimationClip[0];
        internal readonly List<AnimatorControllerParameter> _parameters = new List<AnimatorControllerParameter>();
        /// <summary>Stand-in API: declares a parameter the controller has.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type) => _parameters.Add(new AnimatorControllerParameter { name = name, type = type });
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
        public int overridesCount => Originals.Length;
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
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip c in Originals) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, c != null && _over.TryGetValue(c, out AnimationClip o) ? o : null));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides) { foreach (var kv in overrides) if (kv.Key != null) _over[kv.Key] = kv.Value; }
    }

    public struct AnimatorStateInfo
    {
        internal string _name, _tag; internal float _time, _length, _speed; internal bool _loop;
        public bool IsName(string name) => name == _name || (_name != null && name != null && name.EndsWith("." + _name)) || Animator.StringToHash(name) == fullPathHash || Animator.StringToHash(name) == shortNameHash;
        public bool IsTag(string tag) => tag == _tag;
        public int fullPathHash => Animator.StringToHash("Base Layer." + _name);
        public int shortNameHash => Animator.StringToHash(_name ?? "");
        public int nameHash => fullPathHash;
        public int tagHash => Animator.StringToHash(_tag ?? "");
        public float normalizedTime => _length > 0f ? _time / _length : 0f;
        public float length => _length;
        public float speed => _speed;
        public float speedMultiplier => 1f;
        public bool loop => _loop;
    }
    public struct AnimatorClipInfo { public AnimationClip clip { get; internal set; } public float weight { get; internal set; } }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime, Fixed = 1 }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    /// <summary>Keeps parameters, the played state and its time; plays no motion.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        private readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private readonly Dictionary<int, float> _layerW = new Dictionary<int, float>();
        private string _state = "Idle";
        private float _stateTime;
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f, playbackTime;
        public bool applyRootMotion, fireEvents = true, keepAnimatorStateOnDisable, logWarnings = true, writeDefaultValuesOnDisable;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;
        public bool isInitialized => runtimeAnimatorController != null;
        public bool hasBoundPlayables => runtimeAnimatorController != null;
        public int layerCount => 1;
        public AnimatorControllerParameter[] parameters => Ctrl?._parameters.ToArray() ?? new AnimatorControllerParameter[0];
        public int parameterCount => parameters.Length;
        public AnimatorControllerParameter GetParameter(int index) => parameters[index];
        private RuntimeAnimatorController Ctrl => runtimeAnimatorController is AnimatorOverrideController o ? o.runtimeAnimatorController : runtimeAnimatorController;
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 velocity => Vector3.zero;
        public Vector3 rootPosition { get => transform.position; set => transform.position = value; }
        public Quaternion rootRotation { get => transform.rotation; set => transform.rotation = value; }

        public static int StringToHash(string name)
        {
            unchecked { uint h = 2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return (int)h; }
        }
        private int Id(string name) { int id = StringToHash(name); _names[id] = name; return id; }
        private T Get<T>(int id, T def) => _params.TryGetValue(id, out object v) && v is T t ? t : def;

        public void SetTrigger(string name) => _params[Id(name)] = true;
        public void SetTrigger(int id) => _params[id] = true;
        public void ResetTrigger(string name) => _params[Id(name)] = false;
        public void ResetTrigger(int id) => _params[id] = false;
        public void SetBool(string name, bool value) => _params[Id(name)] = value;
        public void SetBool(int id, bool value) => _params[id] = value;
        public bool GetBool(string name) => Get(StringToHash(name), false);
        public bool GetBool(int id) => Get(id, false);
        public void SetFloat(string name, float value) => _params[Id(name)] = value;
        public void SetFloat(int id, float value) => _params[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => Get(StringToHash(name), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public void SetInteger(string name, int value) => _params[Id(name)] = value;
        public void SetInteger(int id, int value) => _params[id] = value;
        public int GetInteger(string name) => Get(StringToHash(name), 0);
        public int GetInteger(int id) => Get(id, 0);
        /// <summary>Stand-in API: every parameter set so far, by name where known.</summary>
        public IDictionary<string, object> Parameters => _params.ToDictionary(kv => _names.TryGetValue(kv.Key, out string n) ? n : "#" + kv.Key, kv => kv.Value);

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { _state = stateName; _stateTime = normalizedTime * Length(); }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => Play(_names.TryGetValue(stateNameHash, out string n) ? n : stateNameHash.ToString(), layer, normalizedTime);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) { Play(stateName, layer); _stateTime = fixedTimeOffset; }
        private AnimationClip Clip => runtimeAnimatorController?.animationClips.FirstOrDefault(c => c != null && c.name == _state);
        private float Length() { AnimationClip c = Clip; return c != null && c.length > 0f ? c.length : 1f; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { _name = _state, _time = _stateTime, _length = Length(), _speed = speed, _loop = Clip?.isLooping ?? false };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) { AnimationClip c = Clip; return c == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = c, weight = 1f } }; }
        public bool IsInTransition(int layerIndex) => false;
        public float GetLayerWeight(int layerIndex) => _layerW.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => _layerW[layerIndex] = weight;
        public int GetLayerIndex(string layerName) => layerName == "Base Layer" ? 0 : -1;
        public void Rebind() { _params.Clear(); _state = "Idle"; _stateTime = 0f; }
        public void Update(float deltaTime) => _stateTime += deltaTime * speed;
        public void WriteDefaultValues() { }
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        private void LateUpdate() => _stateTime += Time.deltaTime * speed;
    }

    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        public AnimationClip clip;
        public bool playAutomatically = true, isPlaying;
        public WrapMode wrapMode;
        public bool Play() { isPlaying = clip != null; return isPlaying; }
        public bool Play(string animation) { isPlaying = true; return true; }
        public void Stop() => isPlaying = false;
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
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { this.constant = constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public float Evaluate(float time) => mode switch { ParticleSystemCurveMode.Constant => constant, ParticleSystemCurveMode.TwoConstants => (constantMin + constantMax) * 0.5f, _ => (curve?.Evaluate(time) ?? 0f) * curveMultiplier };
            public float Evaluate(float time, float lerpFactor) => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, lerpFactor) : Evaluate(time);
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { this.color = color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; color = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; color = gradient.Evaluate(0f); }
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient && gradient != null ? gradient.Evaluate(time) : color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct Burst { public float time; public MinMaxCurve count; public int cycleCount; public float repeatInterval, probability; public Burst(float time, short count) : this() { this.time = time; this.count = count; cycleCount = 1; probability = 1f; } }

        public struct MainModule
        {
            internal ParticleSystem s;
            private T G<T>(T d, [CallerMemberName] string n = null) => s.G("main.", d, n);
            private void S(object v, [CallerMemberName] string n = null) => s.S("main.", v, n);
            public float duration { get => G(5f); set => S(value); }
            public bool loop { get => G(true); set => S(value); }
            public bool prewarm { get => G(false); set => S(value); }
            public bool playOnAwake { get => G(true); set => S(value); }
            public MinMaxCurve startDelay { get => G(new MinMaxCurve(0f)); set => S(value); }
            public MinMaxCurve startLifetime { get => G(new MinMaxCurve(5f)); set => S(value); }
            public float startLifetimeMultiplier { get => G(1f); set => S(value); }
            public MinMaxCurve startSpeed { get => G(new MinMaxCurve(5f)); set => S(value); }
            public float startSpeedMultiplier { get => G(1f); set => S(value); }
            public MinMaxCurve startSize { get => G(new MinMaxCurve(1f)); set => S(value); }
            public float startSizeMultiplier { get => G(1f); set => S(value); }
            public bool startSize3D { get => G(false); set => S(value); }
            public MinMaxCurve startRotation { get => G(new MinMaxCurve(0f)); set => S(value); }
            public MinMaxGradient startColor { get => G(new MinMaxGradient(Color.white)); set => S(value); }
            public MinMaxCurve gravityModifier { get => G(new MinMaxCurve(0f)); set => S(value); }
            public float gravityModifierMultiplier { get => G(1f); set => S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
            public Transform customSimulationSpace { get => G<Transform>(null); set => S(value); }
            public float simulationSpeed { get => G(1f); set => S(value); }
            public ParticleSystemScalingMode scalingMode { get => G(ParticleSystemScalingMode.Local); set => S(value); }
            public int maxParticles { get => G(1000); set => S(value); }
            public ParticleSystemStopAction stopAction { get => G(ParticleSystemStopAction.None); set => S(value); }
        }
        public struct EmissionModule
        {
            internal ParticleSystem s;
            private T G<T>(T d, [CallerMemberName] string n = null) => s.G("emission.", d, n);
            private void S(object v, [CallerMemberName] string n = null) => s.S("emission.", v, n);
            public bool enabled { get => G(true); set => S(value); }
            public MinMaxCurve rateOverTime { get => G(new MinMaxCurve(10f)); set => S(value); }
            public float rateOverTimeMultiplier { get => G(1f); set => S(value); }
            public MinMaxCurve rateOverDistance { get => G(new MinMaxCurve(0f)); set => S(value); }
            public float rateOverDistanceMultiplier { get => G(1f); set => S(value); }
            public int burstCount => G(new Burst[0], "bursts").Length;
            public void SetBursts(Burst[] bursts) => S((Burst[])bursts.Clone(), "bursts");
            public int GetBursts(Burst[] bursts) { Burst[] b = G(new Burst[0], "bursts"); Array.Copy(b, bursts, Math.Min(b.Length, bursts.Length)); return b.Length; }
            public void SetBurst(int index, Burst burst) { Burst[] b = G(new Burst[0], "bursts"); if (index < b.Length) b[index] = burst; }
            public Burst GetBurst(int index) => G(new Burst[0], "bursts")[index];
        }
        public struct ShapeModule
        {
            internal ParticleSystem s;
            private T G<T>(T d, [CallerMemberName] string n = null) => s.G("shape.", d, n);
            private void S(object v, [CallerMemberName] string n = null) => s.S("shape.", v, n);
            public bool enabled { get => G(true); set => S(value); }
            public ParticleSystemShapeType shapeType { get => G(ParticleSystemShapeType.Cone); set => S(value); }
            public float radius { get => G(1f); set => S(value); }
            public float angle { get => G(25f); set => S(value); }
            public float arc { get => G(360f); set => S(value); }
            public Vector3 position { get => G(Vector3.zero); set => S(value); }
            public Vector3 rotation { get => G(Vector3.zero); set => S(value); }
            public Vector3 scale { get => G(Vector3.one); set => S(value); }
            public Mesh mesh { get => G<Mesh>(null); set => S(value); }
            public MeshRenderer meshRenderer { get => G<MeshRenderer>(null); set => S(value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => G<SkinnedMeshRenderer>(null); set => S(value); }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.G("col.", false, "enabled"); set => s.S("col.", value, "enabled"); }
            public MinMaxGradient color { get => s.G("col.", new MinMaxGradient(Color.white), "color"); set => s.S("col.", value, "color"); }
        }
        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.G("sol.", false, "enabled"); set => s.S("sol.", value, "enabled"); }
            public MinMaxCurve size { get => s.G("sol.", new MinMaxCurve(1f), "size"); set => s.S("sol.", value, "size"); }
            public float sizeMultiplier { get => s.G("sol.", 1f, "sizeMultiplier"); set => s.S("sol.", value, "sizeMultiplier"); }
        }
        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.G("vol.", false, "enabled"); set => s.S("vol.", value, "enabled"); }
            public MinMaxCurve x { get => s.G("vol.", new MinMaxCurve(0f), "x"); set => s.S("vol.", value, "x"); }
            public MinMaxCurve y { get => s.G("vol.", new MinMaxCurve(0f), "y"); set => s.S("vol.", value, "y"); }
            public MinMaxCurve z { get => s.G("vol.", new MinMaxCurve(0f), "z"); set => s.S("vol.", value, "z"); }
            public ParticleSystemSimulationSpace space { get => s.G("vol.", ParticleSystemSimulationSpace.Local, "space"); set => s.S("vol.", value, "space"); }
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
        public struct ExternalForcesModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.G("ext.", false, "enabled"); set => s.S("ext.", value, "enabled"); }
            public float multiplier { get => s.G("ext.", 1f, "multiplier"); set => s.S("ext.", value, "multiplier"); }
        }

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };
        public TrailModule trails => new TrailModule { s = this };
        public ExternalForcesModule externalForces => new ExternalForcesModule { s = this };
        public bool useAutoRandomSeed = true;
        public uint randomSeed;

        void IEngineAwake.EngineAwake() { if (main.playOnAwake) Play(false); }
        private float Age => _started < 0f ? 0f : Time.time - _started;
        public bool isEmitting => _started >= 0f && _stopped < 0f && (main.loop || Age < main.duration);
        public bool isPlaying => isEmitting || particleCount > 0;
        public bool isStopped => !isPlaying;
        public bool isPaused => false;
        public float time { get => _started < 0f ? 0f : main.loop ? Age % Mathf.Max(0.0001f, main.duration) : Mathf.Min(Age, main.duration); set => _started = Time.time - value; }
        /// <summary>Particles alive: rate over the emission time still inside one lifetime, plus bursts and Emit calls.</summary>
        public int particleCount
        {
            get
            {
                if (_started < 0f) return 0;
                float life = main.startLifetime.Evaluate(0f) * main.startLifetimeMultiplier, end = _stopped >= 0f ? _stopped - _started : main.loop ? Age : Mathf.Min(Age, main.duration);
                float from = Mathf.Max(0f, Age - life);
                float emitted = emission.enabled ? Mathf.Max(0f, end - from) * emission.rateOverTime.Evaluate(0f) : 0f;
                if (emission.enabled) foreach (Burst b in s_bursts(this)) if (b.time >= from && b.time <= end) emitted += b.count.Evaluate(0f);
                return Mathf.Min(main.maxParticles, (int)emitted + (Age < life ? _extra : 0));
            }
        }
        private static Burst[] s_bursts(ParticleSystem p) => p.G("emission.", new Burst[0], "bursts");
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem p in Family(withChildren)) { if (!p.isEmitting) { p._started = Time.time; p._extra = 0; } p._stopped = -1f; } }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p._started = -1f; p._stopped = -1f; p._extra = 0; }
                else if (p._started >= 0f && p._stopped < 0f) p._stopped = Time.time;
            }
        }
        public void Pause(bool withChildren = true) { }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem p in Family(withChildren)) { if (p._started >= 0f) p._started = Time.time; p._extra = 0; } }
        public void Emit(int count) { if (_started < 0f) { _started = Time.time; _stopped = Time.time; } _extra += count; }
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { _started = Time.time - t; }
        public bool IsAlive(bool withChildren = true) => Family(withChildren).Any(p => p.isPlaying);
        private IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Mesh mesh;
        public Material trailMaterial;
        public float lengthScale = 2f, velocityScale, cameraVelocityScale, minParticleSize, maxParticleSize = 0.5f, sortingFudge, normalDirection = 1f;
        public Vector3 pivot;
        public int meshCount => mesh != null ? 1 : 0;
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape;
        public float startRange, endRange = 1f, length;
        public ParticleSystem.MinMaxCurve directionX, directionY, directionZ, gravity, rotationSpeed, rotationAttraction, drag, vectorFieldSpeed, vectorFieldAttraction;
        public float gravityFocus;
        public Vector2 rotationRandomness;
        public bool multiplyDragByParticleSize = true, multiplyDragByParticleVelocity = true;
    }

    /// <summary>Components whose state Instantiate cannot copy field by field.</summary>
    internal interface IStandInCopy { void CopiedFrom(object source); }
    /// <summary>Engine components that act when first active (playOnAwake).</summary>
    internal interface IEngineAwake { void EngineAwake(); }
}
