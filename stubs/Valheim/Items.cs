// Stand-in for the game Valheim: items. ItemDrop (a dropped item, its data saved in its ZDO), the item
// data and its shared definition, Inventory (holds, stacks and weighs items), Container and ObjectDB.
// Prefabs live under an inactive root, so their Awake does not run until they are instantiated.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Torch, Shoulder, Tool,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            // Lost per use (attack, block, placement, repair, armor hit) and per second while equipped.
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 30f;
            public Attack m_attack;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        // Set on items made by cheats.
        public bool m_cheated;
        public GameObject m_dropPrefab;

        // A copy sharing the definition.
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    public ZNetView m_nview;
    float m_spawnTime;

    // The drop keeps its own copy of the item data; a ZDO that already holds an item loads it.
    void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", ""));
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        s_instances.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack) > 0) Load();
        else if (m_nview.IsOwner()) Save();
    }

    void OnDestroy() => s_instances.Remove(this);

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_cheated, m_itemData.m_cheated);
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_cheated = zdo.GetBool(ZDOVars.s_cheated, m_itemData.m_cheated);
    }

    // Remote owners are not run here: this session takes the ownership.
    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    // A fresh drop waits half a second before it can be picked up automatically.
    public bool CanPickup(bool autoPickupDelay = true) =>
        m_nview != null && m_nview.IsValid() && !IsPiece() && (!autoPickupDelay || Time.time - m_spawnTime >= 0.5f);

    // Drops that are part of a build piece are not loose items.
    public bool IsPiece() => GetComponent<Piece>() != null;
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize);

    // How much of the item fits: room in matching stacks plus empty slots.
    public int FreeStackSpace(ItemDrop.ItemData item) =>
        Stacks(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item) => FreeStackSpace(item) >= item.m_stack;

    // Adds the whole stack, topping up matching stacks first; false (nothing added) when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var stack in Stacks(item).ToList())
        {
            int moved = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        // The rest goes into new slots, the item itself first.
        for (var part = item; left > 0; part = item.Clone())
        {
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        return true;
    }

    // Takes every item of the other inventory, whatever the room.
    public void MoveAll(Inventory fromInventory)
    {
        m_inventory.AddRange(fromInventory.m_inventory);
        fromInventory.m_inventory.Clear();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 4, m_height = 2;
    public ZNetView m_nview;
    Inventory m_inventory;

    void Awake()
    {
        m_inventory = new Inventory(m_name, m_width, m_height);
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
    }

    public Inventory GetInventory() => m_inventory;

    // Writes the items (prefab:stack:quality:durability:cheated;...) to the ZDO.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_items, string.Join(";", m_inventory.GetAllItems().Select(i => string.Join(":",
            i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name, i.m_stack, i.m_quality,
            i.m_durability.ToString(System.Globalization.CultureInfo.InvariantCulture), i.m_cheated))));
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<StatusEffect> m_StatusEffects = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(e => e != null && e.NameHash() == nameHash);
}
