// Stand-in for the game's networking layer in a single local session: ZDOID, ZDO, ZDOVars, ZDOMan, ZNet,
// ZNetView (gives each live object its ZDO) and ZNetScene (prefabs by name/hash, instances by ZDOID).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// A networked object's id: the creating session's user id and a running number, written "user:id".
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0U;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;

    public override string ToString() => UserID + ":" + ID;
}

/// <summary>
/// A networked object's saved state: prefab, pose, owner and extra values.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

    public ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    /// <summary>
    /// Grows with every change, so the network knows what to send.
    /// </summary>
    public uint DataRevision { get; private set; }

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        m_owner = uid;
        IncreaseDataRevision();
    }

    public void Set(int hash, Vector3 value)
    {
        m_vec3[hash] = value;
        IncreaseDataRevision();
    }

    public void IncreaseDataRevision()
    {
        DataRevision++;
    }
}

/// <summary>
/// Hashes of the ZDO value names.
/// </summary>
public static class ZDOVars
{
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
}

/// <summary>
/// Creates and keeps the session's ZDOs; ids count up from 1, so the ones made since a moment are those at
/// or above m_nextUid as read then.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash, Quaternion rotation)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), prefabHash, position, s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>
    /// Marks a ZDO a client changed so it is sent on.
    /// </summary>
    public void ClientChanged(ZDOID id)
    {
        GetZDO(id)?.IncreaseDataRevision();
    }
}

/// <summary>
/// The network session. This world is a local game, which is its own server, with user id 1.
/// </summary>
public class ZNet : MonoBehaviour
{
    private const long LocalSessionID = 1L;
    public static ZNet instance;
    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
        new ZDOMan(LocalSessionID);
    }

    public bool IsServer()
    {
        return m_isServer;
    }
}

/// <summary>
/// Ties a live object to its ZDO. Ghosts (made under m_forceDisableInit) and prefabs get none.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_syncInitialScale;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }

        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode(), transform.rotation);
        if (m_syncInitialScale)
        {
            m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (ZNetScene.instance)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public void ResetZDO()
    {
        m_zdo = null;
    }

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    /// <summary>
    /// Removes the object and its ZDO for everyone.
    /// </summary>
    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>
/// The registry of networked prefabs (by name and by name hash) and of live instances by ZDOID.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    private int m_indexedCount = -1;

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());
    }

    /// <summary>
    /// Prefabs added to m_prefabs at any time are found; the index is rebuilt when the list grows or shrinks.
    /// </summary>
    public GameObject GetPrefab(int hash)
    {
        if (m_indexedCount != m_prefabs.Count)
        {
            m_namedPrefabs.Clear();
            foreach (GameObject prefab in m_prefabs)
            {
                if (prefab)
                {
                    m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
                }
            }
            m_indexedCount = m_prefabs.Count;
        }
        return m_namedPrefabs.TryGetValue(hash, out GameObject found) && found ? found : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        return m_instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;
    }

    /// <summary>
    /// A live copy of the prefab; its ZNetView gives it a new ZDO.
    /// </summary>
    public GameObject SpawnObject(Vector3 pos, Quaternion rot, GameObject prefab)
    {
        return Object.Instantiate(prefab, pos, rot);
    }

    /// <summary>
    /// Drops the object's ZDO and instance entry now; the object itself goes at the end of the frame.
    /// </summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo.m_uid);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo.m_uid] = view;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo.m_uid, out ZNetView known) && ReferenceEquals(known, view))
        {
            m_instances.Remove(zdo.m_uid);
        }
    }
}
