// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and their lifecycle; no drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        [NonSerialized] internal int _id;
        [NonSerialized] internal bool _dead;
        [NonSerialized] internal bool _dying;
        private string _name = "";
        public HideFlags hideFlags;

        public Object()
        {
            _id = -(++_nextId) * 2;
            if (this is not Component && this is not GameObject) StandIn.Register(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        internal virtual Object CloneAsset() => StandIn.CopyAsset(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is Object o && this == o);
        public override int GetHashCode() => _id;

        internal static bool Gone(Object o) => o is null || o._dead;
        public static bool operator ==(Object x, Object y) => Gone(x) || Gone(y) ? Gone(x) && Gone(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Gone(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            StandIn.DestroyLater(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed too, unlike Unity, which
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!Gone(obj)) StandIn.DestroyNow(obj); }
        /// <summary>
        /// Does nothing, unlike Unity, which keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)StandIn.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StandIn.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)StandIn.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StandIn.Clone(original, null, false, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored, unlike Unity, which sorts the results by instance id when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var res = new List<Object>();
            foreach (GameObject go in StandIn.GameObjects.ToArray())
            {
                if (go._dead || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) res.Add(go);
                foreach (Component c in go._components)
                    if (type.IsInstanceOfType(c) && (includeInactive || c is not Behaviour b || b.enabled)) res.Add(c);
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
                res.AddRange(StandIn.Assets(type));
            return res.ToArray();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) { if (type.IsAssignableFrom(typeof(Shader))) Shader.Find(""); return Object.FindObjectsOfType(type, true); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float _seconds; public WaitForSeconds(float seconds) { _seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float _seconds; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal MonoBehaviour _owner;
        internal float _waitUntil = float.MinValue;
        internal Coroutine _waitFor;
        internal bool _done, _endOfFrame;
        internal int _stepFrame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal bool _activeSelf = true;
        private int _layer;
        /// <summary>
        /// Any string is accepted, unlike Unity, which throws when a tag that is not defined is
        /// assigned.
        /// </summary>
        public string tag = "Untagged";
        public bool isStatic;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _components.Add(new Transform { _go = this });
            StandIn.GameObjects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(bool bare) { StandIn.GameObjects.Add(this); }

        public Transform transform => (Transform)_components[0];
        /// <summary>
        /// Any int is accepted, unlike Unity, which only allows layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get => _layer; set => _layer = value; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_dead && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            StandIn.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            _components.Add(c);
            StandIn.Added(c);
            if (c is Behaviour) StandIn.Refresh(c);
            if (c is IEngineAwake w && activeInHierarchy) { c._woke = true; w.EngineAwake(); }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (Component c in _components) if (!c._dead && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => _components.Where(c => !c._dead && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Walk(includeInactive).SelectMany(g => g._components).FirstOrDefault(c => !c._dead && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g._components).Where(c => !c._dead && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var res = new List<Component>();
            for (Transform t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    res.AddRange(t.gameObject._components.Where(c => !c._dead && type.IsInstanceOfType(c)));
            return res.ToArray();
        }

        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform c in transform._children.ToArray())
                foreach (GameObject g in c.gameObject.Walk(includeInactive)) yield return g;
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string[] path = name.TrimStart('/').Split('/');
            foreach (GameObject go in StandIn.GameObjects.ToArray())
            {
                if (go._dead || !go.activeInHierarchy || go.name != path[path.Length - 1]) continue;
                Transform t = go.transform; bool ok = true;
                for (int i = path.Length - 2; i >= 0 && ok; i--) { t = t._parent; ok = t != null && t.name == path[i]; }
                if (ok && (!name.StartsWith("/") || t._parent == null)) return go;
            }
            return null;
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;
        [NonSerialized] internal bool _woke;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go?.name ?? ""; set { if (_go != null) _go.name = value; } }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool _enabled = true;
        [NonSerialized] internal bool _awoken, _live, _started;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (_go != null) StandIn.Refresh(this); }
        }
        public bool isActiveAndEnabled => _live;
    }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StandIn.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => StandIn.Invokes.RemoveAll(i => i.Owner == this);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var co = new Coroutine(this, routine);
            StandIn.Coroutines.Add(co);
            StandIn.Step(co);
            return co;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.Send(so, "Awake", null, true);
            StandIn.Send(so, "OnEnable", null, true);
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
