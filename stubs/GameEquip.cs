// Stand-in for the game's equipment rules (global namespace): Humanoid's hands and body places, the
// items hidden from the hands, equipping at once or through the timed equip queue, the player's
// state that holds an equip back, carry weight, the player's custom data, an item's durability,
// style, maker and custom data, the inventory in grid order, and DLCMan's installed DLC.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public int m_variant;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();

        public partial class SharedData
        {
            public int m_variants;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public string m_dlc = "";
            public float m_equipDuration = 1f; // seconds a queued equip takes
        }

        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Tool or ItemType.Torch
            or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility
            or ItemType.Trinket or ItemType.Ammo;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }
}

public partial class ObjectDB
{
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) =>
        m_items.Find(go => go && go.GetComponent<ItemDrop>() is ItemDrop drop && drop && drop.m_itemData.m_shared == shared);
}

public partial class Inventory
{
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() =>
        GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();

    public float GetTotalWeight() => GetAllItems().Sum(item => item.m_shared.m_weight * item.m_stack);
}

// Which DLC this game has; an item naming one it lacks can't be equipped.
public partial class DLCMan
{
    public static DLCMan instance = new();
    public readonly HashSet<string> m_installed = new();

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}

// A character with hands and body places. A piece goes on only when made at this world's level, not
// broken and with its DLC; one piece per body place; the hands take what may be held together.
public partial class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem,
        m_utilityItem, m_trinketItem, m_ammoItem;
    private ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem; // put away from the hands
    private readonly List<(ItemDrop.ItemData item, bool equip, float left, Inventory from)> m_equipQueue = new();
    public bool m_inAttack, m_inDodge, m_swimming, m_onGround = true, m_minorAction, m_inCutscene;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public bool InMinorAction() => m_minorAction;
    public bool InCutscene() => m_inCutscene;

    /// <summary>
    /// The triggerEquipEffects argument is ignored in this stub, which plays no effects, unlike the
    /// game's Humanoid, which plays the item's equip effects when it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_equipped) return item != null;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        ItemType type = shared.m_itemType;
        if (item.m_worldLevel < Game.m_worldLevel || shared.m_useDurability && item.m_durability <= 0f
            || !DLCMan.instance.IsDLCInstalled(shared.m_dlc)) return false;
        if (type is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Tool or ItemType.Torch
            or ItemType.Shield or ItemType.Bow or ItemType.TwoHandedWeaponLeft)
        {
            ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
            if (type == ItemType.OneHandedWeapon)
            {
                if (left == null && right?.m_shared.m_itemType == ItemType.Torch) left = right;
                right = item;
            }
            else if (type == ItemType.Torch && right?.m_shared.m_itemType != ItemType.OneHandedWeapon) right = item;
            else if (type is ItemType.Torch or ItemType.Shield or ItemType.Bow or ItemType.TwoHandedWeaponLeft) left = item;
            else right = item;
            if (!Beside(right, left))
            {
                if (right == item) left = null;
                else right = null;
            }
            foreach (ItemDrop.ItemData old in new[] { m_rightItem, m_leftItem })
                if (old != null && old != right && old != left) old.m_equipped = false;
            (m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem) = (right, left, null, null);
        }
        else
        {
            if (!HasPlace(type)) return false;
            ref ItemDrop.ItemData place = ref Place(type);
            if (place != null) place.m_equipped = false;
            place = item;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>
    /// The triggerEquipEffects argument is ignored here as well, so no unequip effects play, unlike
    /// the game's Humanoid, which plays them when it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        foreach (ItemType type in new[] { ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Shoulder, ItemType.Utility, ItemType.Trinket, ItemType.Ammo })
            Off(ref Place(type), item);
        Off(ref m_rightItem, item);
        Off(ref m_leftItem, item);
        Off(ref m_hiddenRightItem, item);
        Off(ref m_hiddenLeftItem, item);
        item.m_equipped = false;
    }

    // Using an equipable item queues putting it on, or taking it off when it is on; the queue takes each
    // item's equip time in turn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null || item == null || !inventory.ContainsItem(item) || !item.IsEquipable()) return;
        m_equipQueue.Add((item, !item.m_equipped, item.m_shared.m_equipDuration, inventory));
        UpdateEquipQueue(0f);
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_equipQueue.Exists(action => action.item == item);

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        int at = m_equipQueue.FindIndex(action => action.item == item);
        if (at >= 0) m_equipQueue.RemoveAt(at);
    }

    // R: what the hands hold is put away, and comes back when they are empty.
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        (ItemDrop.ItemData right, ItemDrop.ItemData left) = (m_rightItem, m_leftItem);
        UnequipItem(right);
        UnequipItem(left);
        (m_hiddenRightItem, m_hiddenLeftItem) = (right, left);
    }

    public void ShowHandItems()
    {
        (ItemDrop.ItemData right, ItemDrop.ItemData left) = (m_hiddenRightItem, m_hiddenLeftItem);
        EquipItem(right);
        EquipItem(left);
    }

    protected override void Update()
    {
        base.Update();
        UpdateEquipQueue(Time.deltaTime);
    }

    private void UpdateEquipQueue(float dt)
    {
        while (m_equipQueue.Count > 0)
        {
            var head = m_equipQueue[0];
            head.left -= dt;
            dt = 0f;
            m_equipQueue[0] = head;
            if (head.left > 0f) return;
            m_equipQueue.RemoveAt(0);
            if (!head.from.ContainsItem(head.item)) continue;
            if (head.equip) EquipItem(head.item);
            else UnequipItem(head.item);
        }
    }

    private static bool Beside(ItemDrop.ItemData right, ItemDrop.ItemData left) => right == null || left == null
        || left.m_shared.m_itemType == ItemType.Shield && right.m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Torch
        || left.m_shared.m_itemType == ItemType.Torch && right.m_shared.m_itemType == ItemType.OneHandedWeapon;

    private static bool HasPlace(ItemType type) => type is ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder
        or ItemType.Utility or ItemType.Trinket or ItemType.Ammo or ItemType.AmmoNonEquipable;

    private ref ItemDrop.ItemData Place(ItemType type)
    {
        switch (type)
        {
            case ItemType.Helmet: return ref m_helmetItem;
            case ItemType.Chest: return ref m_chestItem;
            case ItemType.Legs: return ref m_legItem;
            case ItemType.Shoulder: return ref m_shoulderItem;
            case ItemType.Utility: return ref m_utilityItem;
            case ItemType.Trinket: return ref m_trinketItem;
            default: return ref m_ammoItem;
        }
    }

    private static void Off(ref ItemDrop.ItemData place, ItemDrop.ItemData item)
    {
        if (place == item) place = null;
    }
}

public partial class Player
{
    public float m_maxCarryWeight = 300f;
    public Dictionary<string, string> m_customData = new(); // kept with the character

    /// <summary>
    /// In this stub the carry limit is the field alone, unlike the game's Player, which lets active
    /// status effects raise it.
    /// </summary>
    public float GetMaxCarryWeight() => m_maxCarryWeight;
}
