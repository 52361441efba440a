// Stand-in for the game's network layer (ZNet, ZDO, ZNetScene, ZNetView, ZRoutedRpc, ZPackage): one local peer that is server and client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float x = v1.x - v0.x, z = v1.z - v0.z; return Mathf.Sqrt(x * x + z * z); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private bool m_valid = true;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, string> m_strings = new();
    private readonly Dictionary<int, Vector3> m_vecs = new();
    private readonly Dictionary<int, Quaternion> m_quats = new();
    private readonly Dictionary<int, byte[]> m_bytes = new();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, float value) => m_floats[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => m_ints[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => Set(name, value ? 1 : 0);
    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => m_strings[name.GetStableHashCode()] = value;
    public void Set(string name, Vector3 value) => m_vecs[name.GetStableHashCode()] = value;
    public void Set(string name, ZDOID id) { Set(name + "_u", id.UserID); Set(name + "_i", (long)id.ID); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => new ZDOID(GetLong(name + "_u"), (uint)GetLong(name + "_i"));

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write((int)Type); pkg.Write(Distant);
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vecs.Count); foreach (var kv in m_vecs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count); foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_bytes.Count); foreach (var kv in m_bytes) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public static ZDO Load(ZPackage pkg)
    {
        var z = new ZDO(pkg.ReadZDOID(), Vector3.zero) { Persistent = true };
        z.m_prefab = pkg.ReadInt(); z.m_position = pkg.ReadVector3(); z.m_rotation = pkg.ReadQuaternion();
        z.Type = (ObjectType)pkg.ReadInt(); z.Distant = pkg.ReadBool();
        for (int n = pkg.ReadInt(); n > 0; n--) z.m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) z.m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) z.m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) z.m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) z.m_vecs[pkg.ReadInt()] = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--) z.m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) z.m_bytes[pkg.ReadInt()] = pkg.ReadByteArray();
        return z;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = 1L;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan() { instance = this; s_sessionID = 1000L + new System.Random().Next(1, 1000000); }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }

    public IEnumerable<ZDO> All() => m_objectsByID.Values;

    public void Save(ZPackage pkg)
    {
        var keep = new List<ZDO>();
        foreach (var z in m_objectsByID.Values) if (z.Persistent) keep.Add(z);
        pkg.Write(keep.Count);
        foreach (var z in keep) z.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var z = ZDO.Load(pkg);
            z.SetOwner(s_sessionID);
            m_objectsByID[z.m_uid] = z;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime;

    private void Awake() { instance = this; }
    private void Update() { m_netTime += Time.deltaTime; }

    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double t) => m_netTime = t;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit) { Destroy(this); return; }
        m_functions = new Dictionary<int, Delegate>();
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_syncInitialScale) transform.localScale = m_zdo.GetVec3("scale", transform.localScale);
        }
        else
        {
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null || ZNetScene.instance == null) return;
        ZNetScene.instance.RemoveInstance(m_zdo);
        if (!m_zdo.Persistent && m_zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; if (IsValid()) m_zdo.Set("scale", scale); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZRoutedRpc.Everybody, method, parameters);
    /// <summary>
    /// Unlike the game, which hands the call to ZRoutedRpc for delivery to the target peer, this
    /// stub ignores targetID and at once runs the handler registered on this same view, with the
    /// local session ID as sender; a method with no handler does nothing.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) Call(f, parameters);
    }

    internal static void Call(Delegate f, object[] parameters)
    {
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = ZDOMan.GetSessionID();
        if (parameters != null) Array.Copy(parameters, 0, args, 1, parameters.Length);
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private HashSet<ZDO> m_failed = new HashSet<ZDO>();
    private readonly List<ZDO> m_tmp = new List<ZDO>();

    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void Update() => CreateObjects();

    /// <summary>
    /// Every valid ZDO that has no instance and has not failed before is instantiated, with no
    /// distance or area check, whereas the game's ZNetScene creates only objects in the active area
    /// around the player.
    /// </summary>
    private void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        m_tmp.Clear();
        foreach (var z in ZDOMan.instance.All()) if (!m_instances.ContainsKey(z) && !m_failed.Contains(z)) m_tmp.Add(z);
        foreach (var z in m_tmp)
        {
            if (!z.IsValid() || m_instances.ContainsKey(z)) continue;
            if (CreateObject(z) == null && z.IsValid() && !m_instances.ContainsKey(z)) m_failed.Add(z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) { Debug.LogWarning("ZNetScene: no prefab for hash " + zdo.GetPrefab()); return null; }
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try { go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
        return go;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview) { if (zdo != null) { m_instances[zdo] = nview; m_failed.Remove(zdo); } }
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var go) && go != null) return go;
        foreach (var list in new[] { m_prefabs, m_nonNetViewPrefabs })
            foreach (var p in list)
                if (p != null && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        return null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var nv) ? nv : null;
    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        var nv = FindInstance(zdo);
        return nv != null ? nv.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            ZDO zdo = nv.GetZDO();
            nv.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Writes each loaded object's place back into its ZDO (before a save).</summary>
    public void SyncPositions()
    {
        foreach (var kv in m_instances)
            if (kv.Value != null && kv.Key.IsValid()) { kv.Key.SetPosition(kv.Value.transform.position); kv.Key.SetRotation(kv.Value.transform.rotation); }
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Only the owner writes its transform into the ZDO here, and a non-owner never reads position,
    /// rotation or scale back from it, whereas the game's ZSyncTransform moves objects it does not
    /// own toward their ZDO values.
    /// </summary>
    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO z = m_nview.GetZDO();
        if (m_syncPosition) z.SetPosition(transform.position);
        if (m_syncRotation) z.SetRotation(transform.rotation);
        if (m_syncScale) z.Set("scale", transform.localScale);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();
    /// <summary>
    /// The trigger is set only on the local Animator in this stub, whereas the game's
    /// ZSyncAnimation also sends it to other peers so they play it.
    /// </summary>
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
}
