// Stand-in for the game's items: ItemDrop with ItemData / SharedData, Inventory, ObjectDB (item prefabs and
// status effects), StatusEffect and EffectList.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An item lying in the world; each live drop owns its own item data.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
    }

    /// <summary>
    /// One stack of an item: per-stack values here, per-kind values in m_shared.
    /// </summary>
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>
        /// A copy that shares the kind's data but not the custom data.
        /// </summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? null : new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// What all items of a kind share; build tools carry their piece table here.
        /// </summary>
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>
/// The items a character carries.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }
}

/// <summary>
/// The game's item and status effect catalogue.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item && Utils.GetPrefabName(item) == name);
    }
}

/// <summary>
/// A buff or state with an icon, found by name.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public Sprite m_icon;
}

/// <summary>
/// Visual or sound effects spawned together at a spot.
/// </summary>
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (!prefab)
            {
                continue;
            }

            GameObject effect = Object.Instantiate(prefab, basePos, baseRot);
            effect.transform.localScale = effect.transform.localScale * scale;
            if (baseParent)
            {
                effect.transform.SetParent(baseParent, true);
            }
            made.Add(effect);
        }
        return made.ToArray();
    }
}
