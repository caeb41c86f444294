// Stand-in for the game's networking layer on one machine that is server and client at once:
// ZDO (an object's shared values by key), ZDOMan, ZPackage (a real byte buffer), ZRoutedRpc and
// ZNetView RPCs delivered on this machine, ZNet, ZNetScene (prefabs by name, one instance per
// ZDO near the player), ZInput, the stable string hash and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit FNV-1a hash of the string's characters.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // These are not the numbers the game's own stable hash gives, so a key or prefab hash
            // computed here does not match one computed or saved by the game.
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab name of an instance: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

public class Version
{
    /// <summary>
    /// This stub always returns a fixed string, unlike the game, which reports the running build's
    /// version.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) => "1.0.0";
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeNear;
    public SimulationDistance(int area, int distantArea, bool includeNear) { m_area = area; m_distantArea = distantArea; m_includeNear = includeNear; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Hashes of the value keys the game's objects share.</summary>
public class ZDOVars
{
    public static int s_creator = "creator".GetStableHashCode();
    public static int s_health = "health".GetStableHashCode();
    public static int s_maxHealth = "max_health".GetStableHashCode();
    public static int s_items = "items".GetStableHashCode();
    public static int s_owner = "owner".GetStableHashCode();
    public static int s_ownerName = "ownerName".GetStableHashCode();
    public static int s_playerID = "playerID".GetStableHashCode();
    public static int s_playerName = "playerName".GetStableHashCode();
    public static int s_stack = "stack".GetStableHashCode();
    public static int s_quality = "quality".GetStableHashCode();
    public static int s_durability = "durability".GetStableHashCode();
}

/// <summary>One networked object's shared state: position, owner, prefab and values by key.</summary>
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public ObjectType Type { get; set; }
    internal bool m_valid = true;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);

    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => m_values[name.GetStableHashCode()] = value;
}

/// <summary>Holds every ZDO of the world by id; the zone of a ZDO is its sector.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i z = ZoneSystem.GetZone(zdo.GetPosition());
            int d = Math.Max(Math.Abs(z.x - sector.x), Math.Abs(z.y - sector.y));
            if (d <= area.m_area) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && d <= area.m_distantArea) distantSectorObjects.Add(zdo);
        }
    }

    /// <summary>Collects the ZDOs of a prefab; the whole world is one pass here, so it is done at once.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index == 0) zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = 1;
        return true;
    }
}

/// <summary>A package of values written to and read back from a byte buffer.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

/// <summary>RPC handlers by name, with the argument unpacking both RPC kinds share.</summary>
internal class RpcTable
{
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public void Add(string name, Action<long, object[]> f) => m_functions[name.GetStableHashCode()] = f;

    public static T Arg<T>(object[] args, int i) => args[i] is T t ? t : (T)Convert.ChangeType(args[i], typeof(T));

    /// <summary>Calls the handler with the sender; a package arrives as a fresh copy, as sent over the wire.</summary>
    public void Invoke(long sender, string name, object[] args)
    {
        if (!m_functions.TryGetValue(name.GetStableHashCode(), out var f)) return;
        f(sender, args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray());
    }
}

/// <summary>Routed RPCs; this machine is the server and its only peer, so handlers run here.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly RpcTable m_rpc = new RpcTable();
    private readonly long m_id;

    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    public long GetServerPeerID() => m_id;

    public void Register(string name, Action<long> f) => m_rpc.Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_rpc.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0)));
    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_rpc.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0), RpcTable.Arg<U>(a, 1)));
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) =>
        m_rpc.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0), RpcTable.Arg<U>(a, 1), RpcTable.Arg<V>(a, 2), RpcTable.Arg<B>(a, 3), RpcTable.Arg<K>(a, 4)));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Any target other than Everybody or this machine's own id is dropped silently, unlike the
        // game, which routes the call to that peer over the network.
        if (targetPeerID == Everybody || targetPeerID == m_id) m_rpc.Invoke(m_id, methodName, parameters);
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_ready;
    public bool IsReady() => m_ready;
}

/// <summary>The network on this machine: a server with no remote peers and a running network clock.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime = 2040.0;

    protected virtual void Awake() => instance = this;
    protected virtual void Update() => m_netTime += Time.deltaTime;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => m_netTime;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    /// <summary>
    /// Always false in this stub, unlike the game, where a dedicated server reports true.
    /// </summary>
    public bool IsDedicated() => false;
    public bool IsServer() => m_isServer;
}

/// <summary>An object's link to its ZDO, and the RPCs registered on it.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    /// <summary>Set while ZNetScene instantiates an object for an existing ZDO.</summary>
    internal static ZDO s_initZDO;
    internal Vector3 m_syncedPos;
    private ZDO m_zdo;
    private RpcTable m_rpc;

    protected virtual void Awake()
    {
        m_rpc = new RpcTable();
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    protected virtual void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_rpc.Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_rpc.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_rpc.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0), RpcTable.Arg<U>(a, 1), RpcTable.Arg<V>(a, 2)));

    /// <summary>To the object's owner, which is always on this machine.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(IsValid() ? m_zdo.GetOwner() : 0L, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long me = ZDOMan.GetSessionID();
        // A target other than Everybody or this machine is dropped silently, unlike the game,
        // which sends the call to that peer.
        if (targetID == Everybody || targetID == me) m_rpc.Invoke(me, method, parameters);
    }
}

/// <summary>The prefabs by name, and one live instance per ZDO within reach of the player.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    /// <summary>Zones around the reference point whose objects get an instance.</summary>
    public int m_activeArea = 2;
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<string, GameObject> m_byName = new Dictionary<string, GameObject>();
    private readonly Dictionary<int, GameObject> m_byHash = new Dictionary<int, GameObject>();
    private int m_indexed = -1;

    protected virtual void Awake() => instance = this;

    private void Index()
    {
        if (m_indexed == m_prefabs.Count + m_nonNetViewPrefabs.Count) return;
        m_byName.Clear();
        m_byHash.Clear();
        foreach (GameObject go in m_prefabs.Concat(m_nonNetViewPrefabs))
        {
            if (go == null || m_byName.ContainsKey(go.name)) continue;
            m_byName[go.name] = go;
            m_byHash[go.name.GetStableHashCode()] = go;
        }
        m_indexed = m_prefabs.Count + m_nonNetViewPrefabs.Count;
    }

    public GameObject GetPrefab(string name) { Index(); return m_byName.TryGetValue(name, out GameObject go) ? go : null; }
    public GameObject GetPrefab(int hash) { Index(); return m_byHash.TryGetValue(hash, out GameObject go) ? go : null; }
    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView nv) ? nv : null;

    /// <summary>True once every object of the zones around the point has its instance.</summary>
    internal bool IsAreaReady(Vector3 point)
    {
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), near);
        return near.All(z => !IsPrefabZDOValid(z) || FindInstance(z) != null);
    }

    internal void AddInstance(ZDO zdo, ZNetView nv) { m_instances[zdo] = nv; nv.m_syncedPos = zdo.GetPosition(); }
    internal void RemoveInstance(ZDO zdo, ZNetView nv) { if (FindInstance(zdo) == nv) m_instances.Remove(zdo); }

    internal void OnZDODestroyed(ZDO zdo)
    {
        ZNetView nv = FindInstance(zdo);
        if (nv == null) return;
        m_instances.Remove(zdo);
        nv.ResetZDO();
        Object.Destroy(nv.gameObject);
    }

    /// <summary>Removes the object and, when this machine owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        ZDO zdo = nv != null ? nv.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            nv.ResetZDO();
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>Instantiates the objects of ZDOs near the player that have no instance yet.</summary>
    protected virtual void Update()
    {
        // This stub only ever adds instances and never removes one whose ZDO leaves the active
        // area, unlike the game, which destroys instances that go out of range.
        if (ZDOMan.instance == null) return;
        Player p = Player.m_localPlayer;
        Vector2i here = ZoneSystem.GetZone(p == null ? Vector3.zero : p.m_teleporting ? p.m_teleportTargetPos : p.transform.position);
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            Vector2i z = ZoneSystem.GetZone(zdo.GetPosition());
            if (m_instances.ContainsKey(zdo) || Math.Max(Math.Abs(z.x - here.x), Math.Abs(z.y - here.y)) > m_activeArea) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            ZNetView.s_initZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
        }
    }

    /// <summary>A ZDO moved elsewhere moves its instance; an instance that moved writes its ZDO.</summary>
    protected virtual void LateUpdate()
    {
        foreach (var kv in m_instances.ToList())
        {
            ZNetView nv = kv.Value;
            if (nv == null) continue;
            Transform t = nv.transform;
            if (kv.Key.GetPosition() != nv.m_syncedPos) t.position = kv.Key.GetPosition();
            else if (t.position != nv.m_syncedPos) { kv.Key.SetPosition(t.position); kv.Key.SetRotation(t.rotation); }
            nv.m_syncedPos = t.position;
        }
    }
}

/// <summary>Named input buttons; the host sets them, the game reads them.</summary>
public class ZInput
{
    private static readonly HashSet<string> s_down = new HashSet<string>();

    public static bool GetButton(string name) => s_down.Contains(name);
    /// <summary>
    /// Always false in this stub, unlike the game, which reports whether a gamepad is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;

    /// <summary>Host-only: holds a button down or releases it.</summary>
    public static void SetButton(string name, bool down)
    {
        if (down) s_down.Add(name); else s_down.Remove(name);
    }
}
