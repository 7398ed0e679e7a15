// Stand-in for the game's chests and what stands around them (global namespace): Container with its
// inventory kept in its ZDO and the owner's answers to other games' open, take-all and stack
// requests, the server's ownership round for chests (a Far Fetched grant counts only within the near
// zones, where it puts the granted game first), Piece's creator, wards (PrivateArea), biomes
// (Heightmap.Biome), TombStone, Vagon, Ship with who is aboard, Incinerator, zones (ZoneSystem),
// dropping a stack (ItemDrop.DropItem), the chest window's part of InventoryGui and InventoryGrid,
// and the ZNet, ZNetView, ZDO, ZDOMan and Player members the chest library reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static partial class ZDOVars
{
    public static int s_creator = "creator".GetStableHashCode();
    public static int s_inUse = "inUse".GetStableHashCode();
    public static int s_items = "items".GetStableHashCode();
}

public partial class ZDO
{
    public void Set(int hash, int value) => m_values[hash] = value;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is int x ? x : defaultValue;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
}

public partial class ZDOMan
{
    public static long GetSessionID() => ZNet.GetUID();
}

public partial class ZNetView
{
    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

public struct SimulationDistance
{
    public int NearSimulationDistance; // in zones around the player's
    public bool IsClassic;             // a square of zones; otherwise a circle
}

public partial class ZNet
{
    public SimulationDistance m_simulationDistance = new() { NearSimulationDistance = 1, IsClassic = true };
    public float m_serverPing; // seconds to the server and back, as the host measures it

    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
    public float GetServerPing() => m_serverPing;
}

public struct Vector2s
{
    public short x, y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

// The world in square zones of 64 m, the one around the origin centred on it.
public partial class ZoneSystem
{
    public const float ZoneSize = 64f;
    public static readonly ZoneSystem instance = new();

    public static Vector2s GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2) / ZoneSize));

    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool exclusive)
    {
        int dx = a.x - b.x, dy = a.y - b.y;
        return exclusive ? dx * dx + dy * dy < radius * radius : dx * dx + dy * dy <= radius * radius;
    }

    // Whether b lies within the near zones of a.
    public static bool Near(Vector3 a, Vector3 b)
    {
        SimulationDistance kept = ZNet.instance ? ZNet.instance.GetSyncedSimulationDistance() : new() { NearSimulationDistance = 1, IsClassic = true };
        Vector2s za = GetZone(a), zb = GetZone(b);
        return kept.IsClassic ? Math.Abs(za.x - zb.x) <= kept.NearSimulationDistance && Math.Abs(za.y - zb.y) <= kept.NearSimulationDistance
            : instance.ZonesWithinRadius(za, zb, kept.NearSimulationDistance, false);
    }
}

public partial class Player
{
    private readonly Dictionary<string, string> m_uniqueKeyValues = new();

    public static List<Player> GetAllPlayers() => Character.GetAllCharacters().OfType<Player>().ToList();
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && GetInventory().ContainsItem(item);
    public void AddUniqueKeyValue(string key, string value) => m_uniqueKeyValues[key] = value;
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);
}

// A built piece; its creator's player id is kept in its ZDO (0: the world made it).
public partial class Piece : MonoBehaviour
{
    private ZNetView View => GetComponentInParent<ZNetView>();

    public void SetCreator(long uid)
    {
        if (View && View.IsOwner()) View.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => View && View.IsValid() ? View.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

// A ward: within its radius only its creator and the players it permits have access.
public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new();
    public float m_radius = 32f;
    public List<long> m_permitted = new();

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    // Whether the local player has access at point (within radius of it).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !s_allAreas.Any(area => area.isActiveAndEnabled && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius
            && area.GetComponent<Piece>()?.GetCreator() != me && !area.m_permitted.Contains(me));
    }
}

public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0 }
}

public partial class TombStone : MonoBehaviour { }

public partial class Vagon : MonoBehaviour { }

public partial class Incinerator : MonoBehaviour { }

// Who is aboard: the players standing on its deck.
public partial class Ship : MonoBehaviour
{
    public float m_deckRadius = 4f;

    public List<Player> GetPlayers() =>
        Player.GetAllPlayers().FindAll(player => Vector3.Distance(player.transform.position, transform.position) <= m_deckRadius);
}

// A chest. Its inventory lives in its ZDO: the owning game writes it on every change, and every game
// reads it again when it changed. Another game asks the owner to open, take all or stack; the owner
// hands the chest over when it isn't in use and the asker may open it, and answers. Every two seconds
// the server gives a chest nobody has to the game of a player whose near zones hold it, one whose Far
// Fetched grant (ServerModules.cs) reaches it first, then the nearest, and takes one back from a client
// whose player went far from it. A destroyed chest drops what it held.
public partial class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public const float OwnershipRound = 2f;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private string m_loaded = "";
    private int m_round;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += Save;
        if (TryGetComponent(out WearNTear wear)) wear.m_onDestroyed += OnDestroyed;
        if (!m_nview) return;
        m_nview.Register("RPC_RequestOpen", (uid, args) => RPC_RequestOpen(uid, (long)args[0]));
        m_nview.Register("RPC_RequestTakeAll", (uid, args) => RPC_RequestTakeAll(uid, (long)args[0]));
        m_nview.Register("RPC_RequestStack", (uid, args) => RPC_RequestStack(uid, (long)args[0]));
        m_nview.Register("RPC_OpenResponse", (uid, args) => RPC_OpenResponse(uid, (bool)args[0]));
        m_nview.Register("RPC_TakeAllResponse", (uid, args) => RPC_TakeAllResponse(uid, (bool)args[0]));
        m_nview.Register("RPC_StackResponse", (uid, args) => RPC_StackResponse(uid, (bool)args[0]));
        Load();
    }

    // A destroyed chest leaves what it held on the ground.
    private void OnDestroyed()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList()) ItemDrop.DropItem(item, item.m_stack, transform.position, Quaternion.identity);
    }

    // Picks up what another game wrote; on the server, also the ownership round.
    private void Update()
    {
        Load();
        int round = (int)(Time.time / OwnershipRound);
        if (round == m_round || !ZNet.instance || !ZNet.instance.IsServer() || !m_nview || !m_nview.IsValid()) return;
        m_round = round;
        ZDO zdo = m_nview.GetZDO();
        List<Player> near = Player.GetAllPlayers().Where(player => GameOf(player) != 0L && ZoneSystem.Near(player.transform.position, transform.position))
            .OrderBy(player => Vector3.Distance(player.transform.position, transform.position) > ServerModules.GrantedTo(GameOf(player)))
            .ThenBy(player => Vector3.Distance(player.transform.position, transform.position)).ToList();
        if (zdo.GetOwner() == 0L && near.Count > 0) zdo.SetOwner(GameOf(near[0]));
        else if (zdo.GetOwner() != ZNet.GetUID() && Player.GetAllPlayers().Exists(player => GameOf(player) == zdo.GetOwner())
            && !near.Exists(player => GameOf(player) == zdo.GetOwner())) zdo.SetOwner(0L);
    }

    private static long GameOf(Player player) =>
        player.GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view.GetZDO().GetOwner() : 0L;

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    public void SetInUse(bool inUse)
    {
        if (IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // Public chests are open to all; a private one only to the player who built it.
    public bool CheckAccess(long playerID) =>
        m_privacy != PrivacySetting.Private || GetComponentInParent<Piece>() is Piece piece && piece.GetCreator() == playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => !IsInUse();

    // Moves the local player's stacks of what the chest already holds into it; asks the owner first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_nview.IsValid()) return;
        if (!IsOwner())
        {
            m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_RequestStack", player.GetPlayerID());
            return;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
            if (!item.m_equipped && m_inventory.ContainsItemByName(item.m_shared.m_name)) Move(player.GetInventory(), m_inventory, item);
    }

    // Moves everything into the local player's inventory as far as it fits; asks the owner first.
    public void TakeAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_nview.IsValid()) return;
        if (!IsOwner())
        {
            m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_RequestTakeAll", player.GetPlayerID());
            return;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList()) Move(m_inventory, player.GetInventory(), item);
    }

    // Moves as much of the stack as fits.
    internal static void Move(Inventory from, Inventory to, ItemDrop.ItemData item)
    {
        int Count() => to.GetAllItems().Where(have => have.m_shared.m_name == item.m_shared.m_name && have.m_quality == item.m_quality
            && have.m_worldLevel == item.m_worldLevel).Sum(have => have.m_stack);
        ItemDrop.ItemData copy = item.Clone();
        copy.m_equipped = false;
        int before = Count();
        to.AddItem(copy);
        int moved = Count() - before;
        if (moved > 0) from.RemoveItem(item, moved);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (data == m_loaded) return;
        m_loaded = data;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
    }

    private void Save()
    {
        if (!IsOwner()) return;
        ZPackage package = new();
        m_inventory.Save(package);
        m_loaded = Convert.ToBase64String(package.GetArray());
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loaded);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID) => Answer(uid, playerID, "RPC_OpenResponse");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID) => Answer(uid, playerID, "RPC_TakeAllResponse");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID) => Answer(uid, playerID, "RPC_StackResponse");

    // The owner hands the chest to the asker when it isn't in use and the asker may open it.
    private void Answer(long uid, long playerID, string response)
    {
        if (!IsOwner()) return;
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted && uid != ZNet.GetUID())
        {
            m_nview.GetZDO().SetOwner(uid);
            ZDOMan.instance.ForceSendZDO(m_nview.GetZDO().m_uid);
        }
        m_nview.InvokeRPC(uid, response, granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted && InventoryGui.instance) InventoryGui.instance.Show(this, 1);
    }

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && IsOwner()) TakeAll();
    }

    private void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && IsOwner()) StackAll();
    }
}

public partial class ItemDrop
{
    // A stack on the ground: a copy of its prefab (or a bare object) holding amount of the item.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = item.m_dropPrefab ? UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>() : null;
        if (!drop)
        {
            drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
            drop.transform.position = position;
        }
        drop.m_itemData = item.Clone();
        (drop.m_itemData.m_stack, drop.m_itemData.m_equipped) = (amount, false);
        return drop;
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
}

// The chest window: the chest stays in use while it is open, and it closes once this game no longer
// has the chest or the player walked away. A click picks a stack up or puts the carried one down, a
// move-click or right-click moves a stack across an open chest's window; its Take all and Place
// stacks buttons show while it is open, and a click outside the windows drops the carried stack.
public partial class InventoryGui
{
    public const float CloseDistance = 10f;
    public Button m_stackAllButton;
    public Button m_outside;
    private GameObject m_dragGo;
    private Inventory m_dragInventory;
    private ItemDrop.ItemData m_dragItem;
    private Container m_currentContainer;

    private void Start()
    {
        if (m_takeAllButton) m_takeAllButton.onClick.AddListener(OnTakeAll);
        if (m_stackAllButton) m_stackAllButton.onClick.AddListener(OnStackAll);
        if (m_outside) m_outside.onClick.AddListener(OnDropOutside);
    }

    private void Update() => UpdateContainer(Player.m_localPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        Hide();
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        ShowButtons(container);
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        SetDrag(null, null);
        ShowButtons(false);
    }

    private void ShowButtons(bool shown)
    {
        foreach (Button button in new[] { m_takeAllButton, m_stackAllButton, m_outside })
            if (button) button.gameObject.SetActive(shown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (!ReferenceEquals(m_currentContainer, null) && (!m_currentContainer || !player || !m_currentContainer.IsOwner()
            || Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > CloseDistance)) Hide();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            if (m_dragInventory != grid.GetInventory() && m_dragInventory.ContainsItem(m_dragItem))
                Container.Move(m_dragInventory, grid.GetInventory(), m_dragItem);
            SetDrag(null, null);
        }
        else if (item != null && mod == InventoryGrid.Modifier.Move) MoveAcross(grid.GetInventory(), item);
        else if (item != null) SetDrag(item, grid.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null) MoveAcross(grid.GetInventory(), item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTakeAll()
    {
        if (m_currentContainer) m_currentContainer.TakeAll();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStackAll()
    {
        if (m_currentContainer) m_currentContainer.StackAll();
    }

    // The carried stack goes onto the ground in front of the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null && player && m_dragInventory.RemoveItem(m_dragItem))
            ItemDrop.DropItem(m_dragItem, m_dragItem.m_stack, player.transform.position + player.transform.forward, player.transform.rotation);
        SetDrag(null, null);
    }

    private void MoveAcross(Inventory from, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (m_currentContainer && player)
            Container.Move(from, from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory(), item);
    }

    private void SetDrag(ItemDrop.ItemData item, Inventory from)
    {
        if (m_dragGo) UnityEngine.Object.Destroy(m_dragGo);
        (m_dragItem, m_dragInventory, m_dragGo) = (item, from, item != null ? new GameObject("drag") : null);
    }
}
