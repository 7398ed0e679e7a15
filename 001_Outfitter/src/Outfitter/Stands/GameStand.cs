/*
 * Wraps a vanilla armor stand so callers can address its native slots plus one extra trinket place
 * through a single place index from 0 to Places minus one. Native slots live in the stand's ZDO
 * under keys such as "3_item", "3_variant" and "3_itemData". The trinket place, and a utility item
 * whose prefab has no attach child, are written to StandStorage byte records instead. StorageKey
 * decides which path a place takes, and Has, Read, Write and Clear all follow that choice.
 * Ownership, pose and visual updates are passed through to the stand's ZNetView.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Outfitter.Equip;

namespace Outfitter.Stands;

/// <summary>
/// Reads and writes a vanilla armor stand's networked records; the trinket
/// and stored utility places are kept as durable metadata.
/// </summary>
internal sealed class GameStand : IStand
{
    /// <summary>
    /// Of accepts only stands whose prefab name equals this value, so any other stand prefab yields
    /// null.
    /// </summary>
    internal const string Prefab = "ArmorStand";

    internal readonly ArmorStand Stand;
    private readonly ZNetView view;

    private GameStand(ArmorStand stand, ZNetView view)
    {
        Stand = stand;
        this.view = view;
    }

    internal static GameStand Of(ArmorStand stand)
    {
        if (stand == null || stand.m_slots == null || stand.m_slots.Count == 0)
            return null;
        // The stand's net view override, when set, is used in place of the view component on the
        // same object.
        ZNetView view = stand.m_netViewOverride != null
            ? stand.m_netViewOverride
            : stand.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()
            || Utils.GetPrefabName(stand.gameObject) != Prefab)
        {
            return null;
        }
        return new GameStand(stand, view);
    }

    public object Key => Stand;
    public bool Valid => Stand != null && view != null && view.IsValid();
    public bool IsOwner => Valid && view.IsOwner();
    public bool HasOwner => Valid && view.HasOwner();
    /// <summary>
    /// Owner is 0 while the stand is invalid, the same value ZDO.GetOwner uses for no owner.
    /// </summary>
    public long Owner => Valid ? view.GetZDO().GetOwner() : 0L;
    public void RequestOwn()
    {
        if (Valid)
            view.InvokeRPC("RPC_RequestOwn", Array.Empty<object>());
    }
    public void TakeOwnership()
    {
        if (Valid)
            view.ClaimOwnership();
    }

    public UnityEngine.Vector3 Position => Stand.transform.position;

    /// <summary>
    /// Revision is the ZDO's data revision, or 0 when the stand is invalid.
    /// </summary>
    internal long Revision => Valid ? view.GetZDO().DataRevision : 0L;

    /// <summary>
    /// Places is one more than the native slot count. For example, with 7 native slots, places 0 to
    /// 6 are native and place 7 is the trinket.
    /// </summary>
    public int Places => Stand.m_slots.Count + 1;
    internal int TrinketPlace => Stand.m_slots.Count;
    /// <summary>
    /// UtilityPlace is the index of the first native slot whose supported types include Utility, or
    /// -1 when no slot does.
    /// </summary>
    internal int UtilityPlace => StandStorage.UtilityPlace(Types());
    /// <summary>
    /// The trinket place maps to TrinketKey and the utility place maps to UtilityKey. Every other
    /// place gets null and uses only the native slot keys.
    /// </summary>
    private string StorageKey(int place)
        => place == TrinketPlace ? StandStorage.TrinketKey
            : place == UtilityPlace ? StandStorage.UtilityKey : null;
    /// <summary>
    /// Slot builds the native key names; for example, place 2 with "_item" gives "2_item".
    /// </summary>
    private static string Slot(int place, string what)
        => place + what;
    internal ZDO Record => view.GetZDO();

    /// <summary>
    /// The switch name is passed to RPC_DropItemByName. StandStorageLifecycle intercepts its own
    /// storage switch name there and lets real slot names through.
    /// </summary>
    internal void RequestTake(string switchName)
    {
        view.InvokeRPC("RPC_DropItemByName", switchName);
    }

    public bool Has(int place)
    {
        if (!Valid || place < 0 || place >= Places)
            return false;
        // A native slot counts as occupied when its stored prefab hash is nonzero. The utility
        // place can also be occupied through its storage record.
        if (place < Stand.m_slots.Count && Record.GetInt(Slot(place, "_item")) != 0)
            return true;
        string key = StorageKey(place);
        return key != null && StandStorage.Has(Record, key);
    }

    public ItemDrop.ItemData Read(int place)
    {
        if (!Has(place) || ObjectDB.instance == null)
            return null;
        ZDO r = Record;
        string key = StorageKey(place);
        if (key != null && StandStorage.Has(r, key))
        {
            // If the utility place holds both a native item and a stored one, Read throws instead
            // of picking one, so neither record is lost.
            if (place < Stand.m_slots.Count
                && r.GetInt(Slot(place, "_item")) != 0)
            {
                throw new InvalidDataException(
                    "The armor stand has conflicting utility records. Retrieve the additional stored equipment before swapping; both items are preserved.");
            }
            return StandStorage.Read(r, key);
        }
        UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab(
            r.GetInt(Slot(place, "_item")));
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
            return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // Full item state is loaded only when the slot's item data array holds more than two
        // bytes. Otherwise the clone keeps its prefab defaults and takes only the stored variant.
        byte[] native = r.GetByteArray(Slot(place, "_itemData"));
        if (native != null && native.Length > 2)
            ItemDrop.LoadFromZDO(item, r, place);
        else
            item.m_variant = r.GetInt(Slot(place, "_variant"));
        item.m_equipped = false;
        // The item returned is always unequipped and has a stack of at least 1.
        if (item.m_stack < 1) item.m_stack = 1;
        return item;
    }

    public void Write(int place, ItemDrop.ItemData item)
    {
        string key = StorageKey(place);
        // The trinket place always writes to storage. The utility place writes to storage only
        // when the item's prefab has no attach child; utility items with an attach point go to the
        // native slot.
        if (key != null && (place == TrinketPlace
            || !HasAttachPoint(item.m_dropPrefab)))
        {
            StandStorage.Write(Record, key, item);
            return;
        }
        // Stack size and equipped state are changed on a clone, so the caller's item keeps its own
        // values.
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = 1;
        copy.m_equipped = false;
        ZDO z = Record;
        z.Set(Slot(place, "_item"),
            item.m_dropPrefab.name.GetStableHashCode());
        z.Set(Slot(place, "_variant"), copy.m_variant);
        ItemDrop.SaveToZDO(copy, z, place);
    }

    public void Clear(int place)
    {
        // The native _item key is zeroed only for native places, because the trinket index equals
        // the slot count. A non-empty storage record is also emptied, so clearing the utility
        // place clears both paths.
        if (place < Stand.m_slots.Count)
            Record.Set(Slot(place, "_item"), 0);
        string key = StorageKey(place);
        if (key != null && StandStorage.Has(Record, key))
            StandStorage.Clear(Record, key);
    }

    public void Show(int place)
    {
        // The trinket place has no native model, so there is nothing to show for it.
        if (place == TrinketPlace)
            return;
        int item = Record.GetInt(Slot(place, "_item"));
        // The visual update is broadcast to every peer, and the variant is sent as 0 when the slot
        // is empty.
        view.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", place,
            item, item == 0 ? 0 : Record.GetInt(Slot(place, "_variant")));
    }

    public int FitFor(ItemDrop.ItemData item)
    {
        // FitFor returns -1 when there is no item or no drop prefab to test for an attach point.
        if (item == null || item.m_dropPrefab == null)
            return -1;
        return StandStorage.Fit(Types(), item, item.m_dropPrefab);
    }

    public int FitForPrefab(string prefab)
    {
        UnityEngine.GameObject asset = string.IsNullOrEmpty(prefab) || ObjectDB.instance == null
            ? null : ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = asset != null ? asset.GetComponent<ItemDrop>() : null;
        return drop == null ? -1
            : StandStorage.Fit(Types(), drop.m_itemData, asset);
    }

    private List<IList<ItemDrop.ItemData.ItemType>> Types()
    {
        // The list holds each slot's supported types in slot order, so list index equals place
        // index for the fit helpers.
        var types = new List<IList<ItemDrop.ItemData.ItemType>>(Stand.m_slots.Count);
        foreach (ArmorStand.ArmorStandSlot slot in Stand.m_slots)
            types.Add(slot.m_supportedTypes);
        return types;
    }

    internal static bool HasAttachPoint(UnityEngine.GameObject prefab)
    {
        // Only direct children of the prefab named "attach" or "attach_skin" count as an attach
        // point.
        UnityEngine.Transform t = prefab.transform;
        for (int i = 0; i < t.childCount; i++)
        {
            string name = t.GetChild(i).gameObject.name;
            if (name == "attach" || name == "attach_skin")
                return true;
        }
        return false;
    }

    // Native record metadata.
    public string GetString(string key)
        => Valid ? Record.GetString(key, "") : string.Empty;
    /// <summary>
    /// GetLong returns 0 when the stand is invalid. The setters below do not check validity and
    /// write to the record directly.
    /// </summary>
    public long GetLong(string key)
        => Valid ? Record.GetLong(key, 0L) : 0L;
    public void SetString(string key, string value)
        => Record.Set(key, value ?? string.Empty);
    public void SetLong(string key, long value) => Record.Set(key, value);

    public void Send()
    {
        // Nothing is sent unless the stand is valid and ZDOMan exists.
        if (Valid && ZDOMan.instance != null)
            ZDOMan.instance.ForceSendZDO(Record.m_uid);
    }

    public bool MayUse(bool onlyBuiltByMe, bool flash)
    {
        // The ward access check at the stand's position comes first. When onlyBuiltByMe is set,
        // the stand must also have a Piece whose creator is the local player.
        if (!Valid || !PrivateArea.CheckAccess(Position, 0f, flash, false))
            return false;
        if (!onlyBuiltByMe)
            return true;
        Piece piece = Stand.GetComponent<Piece>();
        return piece != null && piece.IsCreator();
    }

    /// <summary>
    /// Pose reads 0 while the stand is invalid, and SetPose broadcasts the new pose to every peer.
    /// </summary>
    public int Pose => Valid ? Record.GetInt(ZDOVars.s_pose) : 0;
    public int PoseCount => Stand.m_poseCount;
    public void SetPose(int pose)
    {
        if (Valid)
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetPose", pose);
    }
}
