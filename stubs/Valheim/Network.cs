// Stand-in for the game Valheim: networking and world objects. This process is the host; ZDOs hold the
// values set on them, ZNetView gives each networked object a ZDO owned by this session, ZNetScene
// keeps prefabs and the view of each ZDO. Peers are only the ones the host adds.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same text always gives the same hash.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public readonly struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => System.HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public readonly struct Vector2s : System.IEquatable<Vector2s>
{
    public readonly int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => System.HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class ZDOVars
{
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    readonly Dictionary<int, object> values = new();
    long owner;
    int prefab;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    internal bool valid = true;

    public bool IsValid() => valid;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner != 0 && ZDOMan.instance != null && owner == ZDOMan.instance.GetSessionID();
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion value) => rotation = value;

    public void Set(string name, int value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => values.TryGetValue(hash, out var v) && v is int i ? i : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) =>
        values.TryGetValue(hash, out var v) ? v is long l ? l : v is int i ? i : defaultValue : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => values.TryGetValue(hash, out var v) && v is float f ? f : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) =>
        values.TryGetValue(hash, out var v) ? v is bool b ? b : v is int i ? i != 0 : defaultValue : defaultValue;
    public string GetString(int hash, string defaultValue = "") => values.TryGetValue(hash, out var v) && v is string s ? s : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => values.TryGetValue(hash, out var v) && v is Vector3 p ? p : defaultValue;
}

public class ZDOMan : MonoBehaviour
{
    public static ZDOMan instance;
    // The uid of this session: ZDOs it creates are owned by it. The host may set it.
    public long m_sessionID = new System.Random().NextInt64(1, long.MaxValue);
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    uint nextId;

    public long GetSessionID() => m_sessionID;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++nextId) };
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    // Lists the ZDOs whose position lies in the zone. Distant sectors are not modelled: every ZDO is near.
    public void FindObjects(Vector2s zone, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> distant)
    {
        foreach (var zdo in m_objectsByID.Values)
            if (ZoneSystem.GetZone(zdo.GetPosition()) == zone) objects.Add(zdo);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view : null;
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = null;
        if (ZDOMan.instance == null) return;
        var prefab = gameObject.name.Replace("(Clone)", "");
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    // The owner keeps the ZDO's position and rotation in step with the transform.
    void LateUpdate()
    {
        if (!IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(m_zdo) == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && ZDOMan.instance != null) m_zdo.SetOwner(ZDOMan.instance.GetSessionID()); }

    // Removes the ZDO and destroys the object.
    public void Destroy()
    {
        if (m_zdo != null)
        {
            ZNetScene.instance?.m_instances.Remove(m_zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
            else m_zdo.valid = false;
            m_zdo = null;
        }
        Object.Destroy(gameObject);
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncScale;
    ZNetView m_nview;
    bool m_synced;

    void Awake() => m_nview = GetComponent<ZNetView>();
    void OnEnable() => m_synced = false;
    void OnDisable() { if (m_synced) SyncNow(); }
    /// <summary>
    /// Only scale goes through the ZDO here. The game's ZSyncTransform also carries position and
    /// rotation.
    /// </summary>
    void LateUpdate() => SyncNow();

    // The owner writes its scale into the ZDO while scale syncing is on; others read it from there.
    void SyncNow()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner()) { if (m_syncScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale); }
        else if (m_syncScale) transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
        m_synced = true;
    }
}

public interface ISocket
{
    bool IsConnected();
    string GetHostName();
}

public class ZRpc
{
    readonly ISocket m_socket;
    public ZRpc(ISocket socket) => m_socket = socket;
    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public ISocket m_socket;
    public ZRpc m_rpc;

    public ZNetPeer(ISocket socket) { m_socket = socket; m_rpc = new ZRpc(socket); }
    // Ready once the peer has told its uid.
    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // The world this session runs; the host sets it.
    public static World World { get; set; }
    public bool m_isServer = true;
    public bool m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new();
    // Host names (platform ids) of the admins.
    public readonly List<string> m_adminList = new();
    double m_netTime;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    // A client's one peer is its server; the server has none.
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public long GetWorldUID() => World?.m_uid ?? 0;
    public double GetTimeSeconds() => m_netTime;
}
