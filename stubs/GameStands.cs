// Stand-in for the game's armour stands (global namespace): ArmorStand with its slots, switches,
// records, supports, pose and figure (VisEquipment, VisSlot), the owner's answers to other games'
// requests, WearNTear's destruction, the console's commands (Terminal), the item save format's
// Version, Utils.GetPrefabName, the windows and modes that keep the player's keys (StoreGui,
// TextViewer, Minimap, GameCamera's free fly, Hud's piece selection, InventoryGui), and the ZDO,
// ZNetView, ZNetScene, ItemDrop, ObjectDB, Inventory, Piece, Player and Character members the
// stands read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// A stand: each slot's item is kept in the stand's ZDO ("{i}_item" the prefab name's hash, 0 when
// empty, "{i}_variant", "{i}_itemData"), the pose under ZDOVars.s_pose. Only the owner changes the
// records; a change is pushed to every game's figure through RPC_SetVisualItem.
public partial class ArmorStand : MonoBehaviour
{
    public class ArmorStandSlot
    {
        public Switch m_switch;
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new(); // empty: anything
    }

    // Raised while the figure holds one of m_items.
    public class ArmorStandSupport
    {
        public List<ItemDrop> m_items = new();
        public List<GameObject> m_supports = new();
    }

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new();
    public List<ArmorStandSupport> m_supports = new();
    public ZNetView m_netViewOverride;
    public VisEquipment m_visEquipment;
    public Transform m_dropSpawnPoint;
    public int m_poseCount = 3;
    private ItemDrop.ItemData m_queuedItem;
    private int m_queuedSlot;
    private ZNetView m_nview;

    private void Awake()
    {
        // Unity copies the slots with the stand; here the copy is made now, each switch and
        // support found by name among this stand's own children.
        m_slots = m_slots.Select(slot => new ArmorStandSlot { m_switch = Own(slot.m_switch), m_slot = slot.m_slot, m_supportedTypes = new(slot.m_supportedTypes) }).ToList();
        m_supports = m_supports.Select(support => new ArmorStandSupport { m_items = new(support.m_items), m_supports = support.m_supports.Select(Own).ToList() }).ToList();
        m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();
        if (TryGetComponent(out WearNTear wear)) wear.m_onDestroyed += OnDestroyed;
        if (!m_nview) return;
        m_nview.Register("RPC_RequestOwn", (sender, args) => RPC_RequestOwn(sender));
        m_nview.Register("RPC_DropItemByName", (sender, args) => RPC_DropItemByName(sender, (string)args[0]));
        m_nview.Register("RPC_DropItem", (sender, args) => RPC_DropItem(sender, (int)args[0]));
        m_nview.Register("RPC_DestroyAttachment", (sender, args) => RPC_DestroyAttachment(sender, (int)args[0]));
        m_nview.Register("RPC_SetVisualItem", (sender, args) => RPC_SetVisualItem(sender, (int)args[0], (int)args[1], (int)args[2]));
        m_nview.Register("RPC_SetPose", (sender, args) => RPC_SetPose(sender, (int)args[0]));
    }

    private T Own<T>(T original) where T : Component => original ? GetComponentsInChildren<T>(true).FirstOrDefault(c => c.name == original.name) : null;
    private GameObject Own(GameObject original) => Own(original ? original.transform : null)?.gameObject;

    // The figure shows what the records hold as the stand comes into this game.
    private void Start()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        for (int i = 0; i < m_slots.Count; i++) SetVisual(i, Record.GetInt(i + "_item"), Record.GetInt(i + "_variant"));
    }

    private ZDO Record => m_nview.GetZDO();

    // E at a slot's switch (no item) takes its item; using an item on it hangs that item there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        int index = m_slots.FindIndex(slot => slot.m_switch == caller);
        if (index < 0 || !m_nview.IsValid() || !PrivateArea.CheckAccess(transform.position)) return false;
        bool held = Record.GetInt(index + "_item") != 0;
        if (item == null)
        {
            if (held) m_nview.InvokeRPC("RPC_DropItemByName", caller.name);
            return held;
        }
        List<ItemDrop.ItemData.ItemType> types = m_slots[index].m_supportedTypes;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? item.m_shared.m_attachOverride : item.m_shared.m_itemType;
        if (held || types.Count > 0 && !types.Contains(type)) return false;
        if (!m_nview.IsOwner()) m_nview.InvokeRPC("RPC_RequestOwn");
        (m_queuedItem, m_queuedSlot) = (item, index);
        Invoke("UpdateAttach", 0.3f);
        return true;
    }

    // The queued item leaves the local player for its slot, once this game owns the stand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttach()
    {
        CancelInvoke("UpdateAttach");
        ItemDrop.ItemData item = m_queuedItem;
        m_queuedItem = null;
        Player player = Player.m_localPlayer;
        if (item == null || !m_nview.IsOwner() || !player || !player.GetInventory().ContainsItem(item)) return;
        if (player.IsItemEquiped(item)) player.UnequipItem(item, false);
        ItemDrop.ItemData one = item.Clone();
        (one.m_stack, one.m_equipped) = (1, false);
        player.GetInventory().RemoveOneItem(item);
        Attach(m_queuedSlot, one);
    }

    private void Attach(int index, ItemDrop.ItemData item)
    {
        int hash = item == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();
        Record.Set(index + "_item", hash);
        if (item != null)
        {
            Record.Set(index + "_variant", item.m_variant);
            ItemDrop.SaveToZDO(item, Record, index);
        }
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, hash, item == null ? 0 : item.m_variant);
    }

    public bool HaveAttachment(int index) => Record.GetInt(index + "_item") != 0;

    // The item a slot's records hold, or null.
    private ItemDrop.ItemData Attached(int index)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Record.GetInt(index + "_item")) : null;
        if (!prefab || !prefab.TryGetComponent(out ItemDrop drop)) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.LoadFromZDO(item, Record, index);
        return item;
    }

    // The owner drops the slot's item at the drop point and empties the slot.
    private void Drop(int index)
    {
        ItemDrop.ItemData item = index >= 0 && index < m_slots.Count && m_nview.IsOwner() ? Attached(index) : null;
        if (item == null) return;
        ItemDrop.DropItem(item, item.m_stack, m_dropSpawnPoint.position, m_dropSpawnPoint.rotation);
        Attach(index, null);
    }

    private void OnDestroyed()
    {
        for (int i = 0; i < m_slots.Count; i++) Drop(i);
    }

    // The owner hands the stand to whoever asks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOwn(long sender)
    {
        if (!m_nview.IsOwner() || sender == ZDOMan.GetSessionID()) return;
        Record.SetOwner(sender);
        ZDOMan.instance.ForceSendZDO(Record.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DropItemByName(long sender, string name) => Drop(m_slots.FindIndex(slot => slot.m_switch.name == name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DropItem(long sender, int index) => Drop(index);

    // The owner empties the slot; its item is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DestroyAttachment(long sender, int index)
    {
        if (m_nview.IsOwner() && index >= 0 && index < m_slots.Count) Attach(index, null);
    }

    private void RPC_SetVisualItem(long sender, int index, int itemHash, int variant)
    {
        if (index >= 0 && index < m_slots.Count) SetVisual(index, itemHash, variant);
    }

    private void SetVisual(int index, int itemHash, int variant)
    {
        if (!m_visEquipment) return;
        m_visEquipment.SetItem(m_slots[index].m_slot, itemHash, variant, itemHash == 0 ? 0 : Attached(index)?.m_quality ?? 1);
        UpdateSupports();
    }

    private void RPC_SetPose(long sender, int pose)
    {
        if (m_nview.IsOwner()) Record.Set(ZDOVars.s_pose, pose);
    }

    // A support stands while the figure's own equipment holds one of its items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupports()
    {
        foreach (ArmorStandSupport support in m_supports)
        {
            bool raised = m_visEquipment && support.m_items.Exists(item => item && m_visEquipment.Holds(Utils.GetPrefabName(item.gameObject).GetStableHashCode()));
            foreach (GameObject gate in support.m_supports) if (gate) gate.SetActive(raised);
        }
    }
}

// A stand's place on the figure; the item hashes and looks are kept per VisSlot.
public enum VisSlot { Chest, Legs, Helmet, Utility, Shoulder, BackLeft, BackRight }

// E at a slot of a stand.
public partial class Switch : MonoBehaviour
{
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_hoverText);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        ArmorStand stand = GetComponentInParent<ArmorStand>();
        return !hold && stand && stand.UseItem(this, character, null);
    }
}

// A figure: each frame it draws the items it holds, each slot through its own setter, and keeps
// what each setter received (m_drawn...).
public partial class VisEquipment : MonoBehaviour
{
    private static readonly int Slots = Enum.GetValues<VisSlot>().Length;
    public bool m_isArmorStand;
    private readonly int[] m_hash = new int[Slots], m_variant = new int[Slots], m_quality = new int[Slots];
    public readonly int[] m_drawnHash = new int[Slots], m_drawnVariant = new int[Slots], m_drawnQuality = new int[Slots];

    internal void SetItem(VisSlot slot, int hash, int variant, int quality) =>
        (m_hash[(int)slot], m_variant[(int)slot], m_quality[(int)slot]) = (hash, variant, quality);

    internal bool Holds(int hash) => hash != 0 && m_hash.Contains(hash);

    private void LateUpdate() => UpdateEquipmentVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        SetChestEquipped(m_hash[(int)VisSlot.Chest]);
        SetLegEquipped(m_hash[(int)VisSlot.Legs]);
        SetHelmetEquipped(m_hash[(int)VisSlot.Helmet]);
        SetUtilityEquipped(m_hash[(int)VisSlot.Utility]);
        SetShoulderEquipped(m_hash[(int)VisSlot.Shoulder], m_variant[(int)VisSlot.Shoulder], m_quality[(int)VisSlot.Shoulder]);
        int left = (int)VisSlot.BackLeft, right = (int)VisSlot.BackRight;
        SetBackEquipped(m_hash[left], m_hash[right], m_variant[left], m_quality[left], m_quality[right]);
    }

    private void Drawn(VisSlot slot, int hash, int variant = 0, int quality = 0) =>
        (m_drawnHash[(int)slot], m_drawnVariant[(int)slot], m_drawnQuality[(int)slot]) = (hash, variant, quality);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetChestEquipped(int hash) => Drawn(VisSlot.Chest, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetLegEquipped(int hash) => Drawn(VisSlot.Legs, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetHelmetEquipped(int hash) => Drawn(VisSlot.Helmet, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetUtilityEquipped(int hash) => Drawn(VisSlot.Utility, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetShoulderEquipped(int hash, int variant, int quality) => Drawn(VisSlot.Shoulder, hash, variant, quality);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetBackEquipped(int leftHash, int rightHash, int leftVariant, int leftQuality, int rightQuality)
    {
        Drawn(VisSlot.BackLeft, leftHash, leftVariant, leftQuality);
        Drawn(VisSlot.BackRight, rightHash, 0, rightQuality);
    }
}

// A built piece's wear: destroying it tells the piece's parts, then removes it from the world.
public partial class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view || !view.IsOwner()) return;
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

// The console: commands register themselves by name; a typed line runs its command, and what it
// says (AddString, or a string it returns as its failure) goes to the console's lines.
public partial class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    public readonly List<string> m_chatBuffer = new();

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command)) AddString("Unknown command " + words[0]);
        else if (command.m_action(new ConsoleEventArgs { Args = words, FullLine = text, Context = this }) is string failed) AddString(failed);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        internal readonly ConsoleEventFailable m_action;

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat, bool isNetwork, bool onlyServer,
            bool isSecret, bool allowInDevBuild, bool remoteCommand, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions,
            bool onlyAdmin, bool noRemote)
        {
            (Command, Description, m_action) = (command, description, action);
            commands[command.ToLowerInvariant()] = this;
        }
    }
}

// The version numbers of the item save format.
public class Version
{
    public enum Item : byte { }
}

public static partial class Utils
{
    // The prefab's name: an instance's name without "(Clone)".
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}

public static partial class ZDOVars
{
    public static int s_pose = "pose".GetStableHashCode();
}

public partial class ZDO
{
    private uint m_dataRevision;
    private byte[] m_revisionOf;

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => m_values[name.GetStableHashCode()] = value;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) =>
        m_values.TryGetValue(name.GetStableHashCode(), out object v) && v is byte[] x ? x : defaultValue;

    // Raised when the values changed since it was last read, here or through another game's copy.
    public uint DataRevision
    {
        get
        {
            ZPackage values = new();
            foreach (KeyValuePair<int, object> pair in m_values.OrderBy(pair => pair.Key))
            {
                values.Write(pair.Key);
                ZRpc.WriteValue(values, pair.Value);
            }
            byte[] now = values.GetArray();
            if (m_revisionOf == null || !now.AsSpan().SequenceEqual(m_revisionOf)) (m_revisionOf, m_dataRevision) = (now, m_dataRevision + 1);
            return m_dataRevision;
        }
    }
}

public partial class ZNetView
{
    public const long Everybody = ZRoutedRpc.Everybody;

    public bool HasOwner() => IsValid() && m_zdo.GetOwner() != 0L;

    // A call for the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (HasOwner()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }
}

public partial class ZNetScene
{
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    // The owner removes the object from every game; another game's copy only goes here.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsOwner()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        else UnityEngine.Object.Destroy(go);
    }
}

public partial class ItemDrop
{
    public Action<ItemDrop> m_onDrop;

    public void SetQuality(int quality) => m_itemData.m_quality = quality;

    // The item's own values, kept in a ZDO under "{index}_itemData" (index -1: the item's own ZDO).
    public static void SaveToZDO(ItemData item, ZDO zdo, int index)
    {
        ZPackage data = new();
        data.Write(item.m_stack);
        data.Write(item.m_quality);
        data.Write(item.m_variant);
        data.Write(item.m_durability);
        data.Write(item.m_crafterID);
        data.Write(item.m_crafterName);
        data.Write(item.m_worldLevel);
        zdo.Set(index + "_itemData", data.GetArray());
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index)
    {
        byte[] bytes = zdo.GetByteArray(index + "_itemData");
        if (bytes == null) return;
        ZPackage data = new(bytes);
        item.m_stack = data.ReadInt();
        item.m_quality = data.ReadInt();
        item.m_variant = data.ReadInt();
        item.m_durability = data.ReadSingle();
        item.m_crafterID = data.ReadLong();
        item.m_crafterName = data.ReadString();
        item.m_worldLevel = data.ReadInt();
    }

    public partial class ItemData
    {
        public partial class SharedData
        {
            public ItemType m_attachOverride; // None: the item hangs as its own type
        }

        public static int Load(ZPackage pkg, ItemData item, Version.Item version) => Load(pkg, item, (int)version);
    }
}

public partial class ObjectDB
{
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item && item.name.GetStableHashCode() == hash);
}

public partial class Inventory
{
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
}

public partial class Piece
{
    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();
}

// What the player points at and whether a building piece is in hand are set by the host.
public partial class Player
{
    public GameObject m_hovering;
    public bool m_placeMode;

    public GameObject GetHoverObject() => m_hovering;
    public bool InPlaceMode() => m_placeMode;

    // E uses what the local player points at: a stand's first slot's switch.
    protected override void Update()
    {
        base.Update();
        Switch use = this == m_localPlayer && m_hovering && TakeInput() && !InventoryGui.IsVisible() && ZInput.GetKeyDown(KeyCode.E)
            ? m_hovering.GetComponentInChildren<Switch>() : null;
        if (use) use.Interact(this, false, false);
    }
}

public partial class Character
{
    // The local player's messages go to the HUD.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public partial class InventoryGui
{
    public bool m_visible;

    public static bool IsVisible() => instance && (instance.m_visible || instance.m_currentContainer);
}

public partial class Hud
{
    public bool m_pieceSelectionVisible;

    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionVisible;
}

public partial class GameCamera
{
    public static GameCamera instance;
    public bool m_freeFly;

    private void Awake() => instance = this;

    public static bool InFreeFly() => instance && instance.m_freeFly;
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;

    public static bool IsVisible() => instance && instance.m_visible;

    private void Awake() => instance = this;
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;

    public bool IsVisible() => m_visible;

    private void Awake() => instance = this;
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_largeShown;

    public static bool IsOpen() => instance && instance.m_largeShown;

    private void Awake() => instance = this;
}
