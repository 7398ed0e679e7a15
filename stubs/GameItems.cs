// Stand-in for the game's items (global namespace): ItemDrop with its ItemData and SharedData, the
// ObjectDB item catalogue, Inventory with stacking and grid cells and its saved form, the player's
// inventory, MessageHud's top-left and centre messages, ZLog, Game's world level, and the inventory
// window's grids and cells (InventoryGui, InventoryGrid, InventoryElement).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public partial class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_questItem;
            public float m_food, m_foodStamina, m_foodEitr;
            public float m_weight = 1f;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        // A copy sharing the item kind's data, as the game's items do, with custom data of its own.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        // The item's saved form: its prefab's name, then its own values.
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name : m_shared.m_name);
            pkg.Write(m_stack);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_worldLevel);
            pkg.Write(m_durability);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (var pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }

        // Reads the values Save wrote into the item; returns the stable hash of the saved prefab name.
        public static int Load(ZPackage pkg, ItemData item, int version)
        {
            int hash = pkg.ReadString().GetStableHashCode();
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_customData = new Dictionary<string, string>();
            for (int i = pkg.ReadInt(); i > 0; i--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            return hash;
        }
    }
}

// The game's catalogue of item prefabs, each a GameObject with an ItemDrop.
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item && item.name == name);

}

// A grid of item stacks. AddItem tops up stacks of the same kind, quality and world level, then fills
// empty cells in reading order; the last stack it places is the item itself.
public partial class Inventory
{
    private const int SaveVersion = 106;
    private readonly int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    // The name and background only label the game's window.
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    // An empty scratch inventory, eight wide.
    public Inventory(bool scratch) : this("", null, 8, 4) { }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Any(item => item.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    // Adds as much of the stack as fits; false when some or all of it did not.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left == 0) break;
            if (have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality
                || have.m_worldLevel != item.m_worldLevel) continue;
            int put = Math.Min(left, have.m_shared.m_maxStackSize - have.m_stack);
            if (put <= 0) continue;
            have.m_stack += put;
            left -= put;
        }
        while (left > 0 && FindEmptySlot(out Vector2i cell))
        {
            int size = Math.Max(1, item.m_shared.m_maxStackSize);
            ItemDrop.ItemData stack = left <= size ? item : item.Clone();
            stack.m_stack = Math.Min(left, size);
            stack.m_gridPos = cell;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        if (left != item.m_stack) Changed();
        return left == 0;
    }

    // Takes amount from that very stack; the stack goes when it empties.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0 || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes the stack away whole, whatever it holds (an emptied stack too).
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    private bool FindEmptySlot(out Vector2i cell)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                {
                    cell = new Vector2i(x, y);
                    return true;
                }
        cell = default;
        return false;
    }

    private void Changed() => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    // Replaces the contents with the saved stacks whose item the ObjectDB knows, by prefab or shared name.
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            int start = pkg.GetPos();
            string name = pkg.ReadString();
            pkg.SetPos(start);
            GameObject prefab = !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(name)
                ?? ObjectDB.instance.m_items.Find(each => each && each.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == name);
            ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, item, version);
            item.m_dropPrefab = prefab;
            if (prefab) m_inventory.Add(item);
        }
        Changed();
    }
}

// Each player gets its own inventory as it wakes (a copy of the prefab would share the prefab's).
public partial class Player
{
    private Inventory m_inventory = new("Inventory", null, 8, 4);

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public static partial class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

public partial class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

// The game's messages: the newest top-left lines and the one centre message, each shown in its text.
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public const int TopLeftLines = 4;
    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public readonly List<string> m_topLeft = new();
    public string m_center = "";

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool first = false, bool log = false)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        if (log) ZLog.Log(text);
        if (type == MessageType.Center)
        {
            m_center = text;
            if (m_messageCenterText) m_messageCenterText.text = text;
            return;
        }
        m_topLeft.Insert(first ? 0 : m_topLeft.Count, text);
        if (m_topLeft.Count > TopLeftLines) m_topLeft.RemoveAt(0);
        if (m_messageText) m_messageText.text = string.Join("\n", m_topLeft);
    }
}

// One cell of a grid, at its grid position.
public partial class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

// A grid draws a cell per place of its inventory, in reading order.
public partial class InventoryGrid
{
    private readonly List<InventoryElement> m_elements = new();

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory != null) UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), cells = width * m_inventory.GetHeight();
        for (; m_elements.Count > cells; m_elements.RemoveAt(cells)) Destroy(m_elements[cells].gameObject);
        while (m_elements.Count < cells)
        {
            var cell = new GameObject("Element" + m_elements.Count, typeof(RectTransform));
            cell.transform.SetParent(transform, false);
            m_elements.Add(cell.AddComponent<InventoryElement>());
            cell.AddComponent<UIInputHandler>().m_onLeftDown = OnLeftDown;
        }
        for (int i = 0; i < cells; i++) m_elements[i].Position = new Vector2i(i % width, i / width);
    }
}

// After each frame's work the grids draw the player's inventory and the open chest's.
public partial class InventoryGui
{
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;

    public InventoryGrid ContainerGrid => m_containerGrid;

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
            if (grid && grid.m_onSelected == null) grid.m_onSelected = OnSelectedItem;
        if (m_playerGrid) m_playerGrid.UpdateInventory(player ? player.GetInventory() : null, player, m_dragItem);
        if (m_containerGrid) m_containerGrid.UpdateInventory(m_currentContainer ? m_currentContainer.GetInventory() : null, player, m_dragItem);
    }
}
