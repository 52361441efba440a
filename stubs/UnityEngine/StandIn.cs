// Stand-in for the Unity engine (UnityEngine): the player loop (frame step, lifecycle messages, coroutines, destruction, Instantiate's copy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Engine-side entry points the host drives: one call of Frame runs one frame.</summary>
    public static class StandIn
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Inv> Invokes = new List<Inv>();
        private static readonly List<WeakReference<Object>> _assets = new List<WeakReference<Object>>();
        private static readonly List<(Object obj, float at)> _doomed = new List<(Object, float)>();
        private static readonly Dictionary<Type, Msgs> _msgs = new Dictionary<Type, Msgs>();
        private static readonly List<Behaviour> _pendingAwake = new List<Behaviour>();

        internal sealed class Inv { public MonoBehaviour Owner; public string Method; public float At, Rate; }
        private sealed class Msgs
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
        }

        public static void Frame(float dt)
        {
            Time.Advance(dt);
            RunStarts();
            Time._inFixed = true;
            // FixedUpdate and physics run exactly once per frame here, stepped with the frame's
            // dt. Unity runs them zero or more times per frame at the fixed timestep.
            foreach (Behaviour b in Live()) Call(b, M(b).FixedUpdate);
            Physics.Simulate(dt);
            Time._inFixed = false;
            RunStarts();
            foreach (Behaviour b in Live()) Call(b, M(b).Update);
            RunInvokes();
            RunCoroutines(false);
            foreach (Behaviour b in Live()) Call(b, M(b).LateUpdate);
            GUI.BeginFrame();
            // OnGUI is only called for a Layout and a Repaint event each frame. In Unity it is
            // also called for input events such as mouse and key events.
            foreach (EventType et in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = et, mousePosition = Input.mousePosition };
                foreach (Behaviour b in Live()) { GUI.ResetState(); Call(b, M(b).OnGUI); }
            }
            Event.current = null;
            RunCoroutines(true);
            Input.EndFrame();
            EndOfFrame();
        }

        /// <summary>Destroys every object and clears engine state (for tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObjects.ToArray()) if (!go._dead && go.transform._parent == null) DestroyNow(go);
            GameObjects.Clear(); Behaviours.Clear(); Colliders.Clear(); Bodies.Clear(); Coroutines.Clear(); Invokes.Clear();
            _doomed.Clear(); _pendingAwake.Clear();
            lock (_assets) _assets.Clear();
            Time.Reset(); Input.Clear();
        }

        private static IEnumerable<Behaviour> Live() => Behaviours.Where(b => b._live && b._started && !b._dead).ToArray();

        private static void RunStarts()
        {
            foreach (Behaviour b in Behaviours.Where(b => b._live && !b._started).ToArray())
            {
                if (!b._live || b._started) continue;
                b._started = true;
                Call(b, M(b).Start);
            }
        }

        private static Msgs M(object o)
        {
            Type t = o.GetType();
            if (_msgs.TryGetValue(t, out Msgs m)) return m;
            m = new Msgs();
            foreach (FieldInfo f in typeof(Msgs).GetFields()) f.SetValue(m, Method(t, f.Name));
            return _msgs[t] = m;
        }

        internal static MethodInfo Method(Type t, string name, Type arg = null)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps.Length == 0 && arg == null) return mi;
                    if (ps.Length == 1 && arg != null && (ps[0].ParameterType.IsAssignableFrom(arg) || arg == typeof(object))) return mi;
                }
            }
            return null;
        }

        internal static object Call(object target, MethodInfo mi, params object[] args)
        {
            if (mi == null) return null;
            try { return mi.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static void Send(object target, string method, object value, bool noArg)
        {
            if (target is GameObject go)
            {
                foreach (Component c in go._components.ToArray()) if (c is MonoBehaviour) Send(c, method, value, false);
                return;
            }
            MethodInfo mi = value != null ? Method(target.GetType(), method, value.GetType()) : null;
            if (mi != null) { Call(target, mi, value); return; }
            mi = Method(target.GetType(), method);
            if (mi != null) Call(target, mi);
            else if (!noArg && value == null) { mi = Method(target.GetType(), method, typeof(object)); if (mi != null) Call(target, mi, new object[] { null }); }
        }

        internal static void Register(Object o) { lock (_assets) { _assets.Add(new WeakReference<Object>(o)); if (_assets.Count % 4096 == 0) _assets.RemoveAll(w => !w.TryGetTarget(out Object x) || x._dead); } }
        internal static IEnumerable<Object> Assets(Type type)
        {
            var res = new List<Object>();
            lock (_assets) foreach (var w in _assets) if (w.TryGetTarget(out Object o) && !o._dead && type.IsInstanceOfType(o)) res.Add(o);
            return res;
        }

        internal static void Added(Component c)
        {
            if (c is Behaviour b) Behaviours.Add(b);
            if (c is Collider col) Colliders.Add(col);
            if (c is Rigidbody rb) Bodies.Add(rb);
        }

        /// <summary>Brings every behaviour under the object in line with its active-and-enabled state (Awake, OnEnable, OnDisable).</summary>
        internal static void Refresh(Object o)
        {
            var todo = new List<Behaviour>();
            var wake = new List<IEngineAwake>();
            if (o is Behaviour one) todo.Add(one);
            else if (o is GameObject go)
                foreach (GameObject g in go.Walk(true))
                    foreach (Component c in g._components) { if (c is Behaviour b) todo.Add(b); if (c is IEngineAwake w && !c._woke && g.activeInHierarchy) { c._woke = true; wake.Add(w); } }
            foreach (IEngineAwake w in wake) try { w.EngineAwake(); } catch (Exception e) { Debug.LogException(e); }
            foreach (Behaviour b in todo)
            {
                if (b._dead || b._go == null) continue;
                bool active = b._go.activeInHierarchy;
                if (active && !b._awoken && b is MonoBehaviour)
                {
                    b._awoken = true;
                    Call(b, M(b).Awake);
                    if (b._dead) continue;
                }
                if (!(b is MonoBehaviour)) b._awoken = true;
                bool live = active && b._enabled && !b._go._dead;
                if (live == b._live) continue;
                b._live = live;
                if (live) Call(b, M(b).OnEnable);
                else
                {
                    Call(b, M(b).OnDisable);
                    if (!active) foreach (Coroutine co in Coroutines.Where(x => x._owner == b).ToArray()) { co._done = true; Coroutines.Remove(co); }
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate) =>
            Invokes.Add(new Inv { Owner = mb, Method = method, At = Time.time + Math.Max(0f, time), Rate = rate });

        private static void RunInvokes()
        {
            foreach (Inv i in Invokes.ToArray())
            {
                if (Object.Gone(i.Owner)) { Invokes.Remove(i); continue; }
                if (i.At > Time.time + 1e-5f || !Invokes.Contains(i)) continue;
                if (i.Rate > 0f) i.At += i.Rate; else Invokes.Remove(i);
                MethodInfo mi = Method(i.Owner.GetType(), i.Method);
                if (mi == null) Debug.LogError("Trying to Invoke method: " + i.Owner.GetType().Name + "." + i.Method + " couldn't be called.");
                else Call(i.Owner, mi);
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co._done) continue;
                if (Object.Gone(co._owner) || !co._owner.gameObject.activeInHierarchy) { co._done = true; Coroutines.Remove(co); continue; }
                if (co._endOfFrame != endOfFrame || co._stepFrame == Time.frameCount) continue;
                if (co._waitFor != null && !co._waitFor._done) continue;
                if (co._waitUntil > Time.time + 1e-5f) continue;
                Step(co);
            }
        }

        internal static void Step(Coroutine co)
        {
            co._waitFor = null; co._waitUntil = float.MinValue; co._endOfFrame = false; co._stepFrame = Time.frameCount;
            while (co._stack.Count > 0)
            {
                IEnumerator top = co._stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; co._stack.Clear(); }
                if (!more) { if (co._stack.Count > 0) co._stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: co._waitUntil = Time.time + w._seconds; return;
                    // Realtime waits use the same Time.time clock as WaitForSeconds here. Unity's
                    // WaitForSecondsRealtime uses unscaled real time, so it ignores timeScale.
                    case WaitForSecondsRealtime w: co._waitUntil = Time.time + w._seconds; return;
                    case WaitForEndOfFrame: co._endOfFrame = true; return;
                    case Coroutine c: co._waitFor = c; return;
                    case IEnumerator inner: co._stack.Push(inner); continue;
                    default: return;
                }
            }
            co._done = true;
            Coroutines.Remove(co);
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (obj._dying) return;
            _doomed.Add((obj, Time.time + t));
        }

        private static void EndOfFrame()
        {
            for (int i = 0; i < _doomed.Count; i++)
            {
                var (o, at) = _doomed[i];
                if (at > Time.time + 1e-5f) continue;
                _doomed.RemoveAt(i--);
                if (!o._dead) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o._dead || o._dying) return;
            o._dying = true;
            if (o is GameObject go)
            {
                foreach (Transform c in go.transform._children.ToArray()) DestroyNow(c.gameObject);
                foreach (Component c in go._components.ToArray().Reverse()) if (c is not Transform) DestroyNow(c);
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
                go.transform._dead = true;
                GameObjects.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b._live) { b._live = false; Call(b, M(b).OnDisable); }
                    if (b._awoken && b is MonoBehaviour) Call(b, M(b).OnDestroy);
                    Behaviours.Remove(b);
                    Coroutines.RemoveAll(x => x._owner == b);
                    Invokes.RemoveAll(x => x.Owner == b);
                }
                else if (c is Collider col) Colliders.Remove(col);
                else if (c is Rigidbody rb) Bodies.Remove(rb);
                c._go?._components.Remove(c);
            }
            else if (o is ScriptableObject) { Send(o, "OnDisable", null, true); Send(o, "OnDestroy", null, true); }
            o._dead = true;
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            if (Object.Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject src = original is GameObject g ? g : ((Component)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject copy = CopyTree(src, map);
                copy.name = src.name + "(Clone)";
                Transform t = copy.transform;
                if (pos.HasValue) { t._lp = pos.Value; t._lr = rot.Value; }
                else if (parent == null) { t._lp = src.transform.position; t._lr = src.transform.rotation; }
                if (parent != null)
                {
                    if (pos.HasValue || stays) { Vector3 p = t._lp; Quaternion r = t._lr; t._parent = parent; parent._children.Add(t); t.position = p; t.rotation = r; }
                    else { t._parent = parent; parent._children.Add(t); }
                }
                var pairs = map.ToArray();
                foreach (var kv in pairs) if (kv.Key is Component sc) { CopyFields(sc, kv.Value, map); if (kv.Value is IStandInCopy fix) fix.CopiedFrom(sc); }
                foreach (var kv in pairs) if (kv.Value is Component nc) Added(nc);
                Refresh(copy);
                return (Object)map[original];
            }
            Object o = original.CloneAsset();
            o.name = original.name + "(Clone)";
            return o;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(true) { name = src.name, layer = src.layer, tag = src.tag, isStatic = src.isStatic, hideFlags = src.hideFlags };
            go._activeSelf = src._activeSelf;
            map[src] = go;
            foreach (Component c in src._components)
            {
                if (c._dead) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n._go = go;
                if (n is Behaviour nb) nb._enabled = ((Behaviour)c)._enabled;
                go._components.Add(n);
                map[c] = n;
            }
            var t = go.transform;
            t._lp = src.transform._lp; t._lr = src.transform._lr; t._ls = src.transform._ls;
            foreach (Transform ch in src.transform._children)
            {
                if (ch._dead) continue;
                GameObject cc = CopyTree(ch.gameObject, map);
                cc.transform._parent = t; t._children.Add(cc.transform);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        private static FieldInfo[] Fields(Type t)
        {
            if (_fields.TryGetValue(t, out FieldInfo[] fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                foreach (FieldInfo f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !(x == typeof(Transform) || x == typeof(Object))) list.Add(f);
            return _fields[t] = list.ToArray();
        }

        /// <summary>Copies the fields of src into dst, remapping references found in map.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                object v = f.GetValue(src);
                object fresh = f.GetValue(dst);
                f.SetValue(dst, CopyValue(v, fresh, map));
            }
        }

        private static bool Plain(Type t) => t.IsClass && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
            && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly;

        private static object CopyValue(object v, object fresh, Dictionary<object, object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (v is Object uo) return map.TryGetValue(uo, out object m) ? m : uo;
            if (map.TryGetValue(v, out object done)) return done;
            if (t.IsValueType)
            {
                if (t.Assembly == typeof(object).Assembly || t.Namespace == "UnityEngine" || !HasRefs(t)) return v;
                object box = v;
                foreach (FieldInfo f in Fields(t)) f.SetValue(box, CopyValue(f.GetValue(v), null, map));
                return box;
            }
            if (t.IsArray)
            {
                var a = (Array)v;
                Type et = t.GetElementType();
                if (!Copyable(et)) return v;
                var na = Array.CreateInstance(et, a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), null, map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!Copyable(t.GetGenericArguments()[0])) return fresh ?? v;
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = nl;
                foreach (object e in src) nl.Add(CopyValue(e, null, map));
                return nl;
            }
            if (Plain(t))
            {
                object n = RuntimeHelpers.GetUninitializedObject(t);
                try { n = Activator.CreateInstance(t, true); } catch { }
                map[v] = n;
                CopyFields(v, n, map);
                return n;
            }
            return fresh ?? v;
        }

        private static bool Copyable(Type et) => et.IsValueType || et == typeof(string) || typeof(Object).IsAssignableFrom(et) || Plain(et) || et.IsArray
            || (et.IsGenericType && et.GetGenericTypeDefinition() == typeof(List<>));
        private static bool HasRefs(Type t) => Fields(t).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string)
            && (!f.FieldType.IsValueType || (f.FieldType != t && f.FieldType.Namespace != "UnityEngine" && HasRefs(f.FieldType))));

        internal static T CopyAsset<T>(T src) where T : Object
        {
            var n = (T)Activator.CreateInstance(src.GetType(), true);
            CopyFields(src, n, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            n.hideFlags = src.hideFlags;
            return n;
        }
    }
}
