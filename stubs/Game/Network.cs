// Stand-in for the game: the network layer (views, ZDOs, RPCs, packages) run locally.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The network face of an object: its ZDO and its RPCs. There is one peer (this game), so every
// RPC sent to everybody or to this peer reaches the handler at once.
public partial class ZNetView : UnityEngine.MonoBehaviour
{
    public const long Everybody = 0L;

    public ZDO m_zdo;
    public Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    // The ZDO the next view to wake binds to instead of making its own (ZNetScene.Load).
    internal static ZDO s_loading;

    private void Awake()
    {
        // Its own RPC table: a copy made by Instantiate must not answer its original's calls.
        m_functions = new Dictionary<int, Action<long, object[]>>();
        if (ZDOMan.instance == null) return;
        m_zdo = s_loading ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_loading = null;
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null
            && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, ZRoutedRpc.Arg<T>(args, 0));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, ZRoutedRpc.Arg<T>(args, 0), ZRoutedRpc.Arg<U>(args, 1));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] =
            (sender, args) => f(sender, ZRoutedRpc.Arg<T>(args, 0), ZRoutedRpc.Arg<U>(args, 1), ZRoutedRpc.Arg<V>(args, 2));

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    // Reaches this game's handler when sent to everybody or to this peer; any other peer isn't here.
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long me = ZDOMan.GetSessionID();
        if (target != Everybody && target != me) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> f)) f(me, parameters ?? new object[0]);
    }
}

// A networked object's data: a key-value store keyed by hashed names, plus place, prefab and owner.
public partial class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public int m_prefab;
    public long m_owner;
    public bool m_valid = true;

    // Bools are kept as ints (1 / 0), so an int read sees them.
    public Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    // Goes up on every change of the stored data (not of the place).
    public uint DataRevision { get; set; }

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => m_valid;

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    private void Store<T>(Dictionary<int, T> map, int hash, T value, Func<T, T, bool> same)
    {
        if (map.TryGetValue(hash, out T old) && same(old, value)) return;
        map[hash] = value;
        DataRevision++;
    }

    public void Set(int hash, int value) => Store(m_ints, hash, value, (a, b) => a == b);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) => Store(m_longs, hash, value, (a, b) => a == b);
    public void Set(int hash, float value) => Store(m_floats, hash, value, (a, b) => a.Equals(b));
    public void Set(int hash, string value) => Store(m_strings, hash, value ?? "", (a, b) => a == b);
    public void Set(int hash, Vector3 value) => Store(m_vec3, hash, value, (a, b) => a.x == b.x && a.y == b.y && a.z == b.z);
    public void Set(int hash, Quaternion value) => Store(m_quats, hash, value, (a, b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w);
    public void Set(int hash, byte[] value) =>
        Store(m_byteArrays, hash, value, (a, b) => a == b || (a != null && b != null && System.Linq.Enumerable.SequenceEqual(a, b)));

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetInt(string name, out int value) => m_ints.TryGetValue(name.GetStableHashCode(), out value);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() * 397 ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// A byte buffer written and read in order.
public partial class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }
    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        return new ZDOID(user, m_reader.ReadUInt32());
    }

    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}

// The session: this game is its own server, and network time runs with the frames.
public partial class ZNet : UnityEngine.MonoBehaviour
{
    public static ZNet instance;

    // Seconds of world time; starts an hour in.
    public double m_netTime = 3600.0;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => m_netTime += Time.deltaTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}

// The scene's prefabs by name, and the live networked objects by ZDO.
public partial class ZNetScene : UnityEngine.MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        if (name == null) return null;
        if (m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) && prefab != null) return prefab;
        // A prefab put on the list without being named is still found by its name.
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name == name) return p;
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    // Makes the object a ZDO stands for, bound to it, as loading its area (or a save) does: it wakes with the
    // ZDO's values.
    public GameObject Load(ZDO zdo)
    {
        if (zdo == null || !m_namedPrefabs.TryGetValue(zdo.m_prefab, out GameObject prefab) || prefab == null) return null;
        ZNetView.s_loading = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.m_position, zdo.m_rotation); }
        finally { ZNetView.s_loading = null; }
    }

    // Removes the object and its ZDO from the world.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            // The ZDO is destroyed whoever owns it here, unlike the game, which destroys it only
            // when this peer is its owner.
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

// RPCs addressed to a peer rather than an object; with one peer they are handled at once.
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1), Arg<V>(args, 2));

    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(Everybody, method, parameters);

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (target != Everybody && target != me) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> f)) f(me, parameters ?? new object[0]);
    }

    // An argument as the handler reads it: a package arrives as a fresh copy read from its start,
    // anything else must already be of the handler's type.
    public static T Arg<T>(object[] args, int index)
    {
        if (index >= args.Length) throw new ArgumentException("RPC argument " + index + " missing");
        object arg = args[index];
        if (arg is ZPackage pkg) arg = new ZPackage(pkg.GetArray());
        return (T)arg;
    }
}

// All ZDOs of the world by id; new ones belong to this session.
public partial class ZDOMan
{
    public static ZDOMan instance;

    public long m_sessionID;
    public uint m_nextUid = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

// The ZDO keys the game's own data is kept under.
public static partial class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_maxInstances = "MaxInstances".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
}

// Keeps a body's place in step with its ZDO: the owner writes it, everyone else follows it.
public partial class ZSyncTransform : UnityEngine.MonoBehaviour
{
    public ZNetView m_nview;
    public Rigidbody m_body;
    public bool m_isKinematicBody;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_isKinematicBody = m_body != null && m_body.isKinematic;
    }

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync();
        else ClientSync(Time.deltaTime);
    }

    public void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ClientSync(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        // Snaps straight to the ZDO's place and rotation every frame, unlike the game's client
        // sync, which moves the body smoothly toward them over several frames and also follows its
        // synced velocity.
        transform.position = zdo.GetPosition();
        transform.rotation = zdo.GetRotation();
    }
}

public static partial class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same number for the same text on every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own string hash is a different function, so a number made here won't
            // equal the game's hash of the same name.
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (c & 0xFFu)) * 16777619u;
                hash = (hash ^ (uint)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}
