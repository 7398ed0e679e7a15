/*
 * Stores the stand's additional utility and trinket items as versioned byte arrays in the ZDO, one
 * key per place. The helpers that map items to places also live here. Read checks every field it
 * decodes and wraps any failure in an InvalidDataException without touching the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Outfitter.Equip;

namespace Outfitter.Stands;

/// <summary>Durable metadata for the stand's additional equipment places.</summary>
internal static class StandStorage
{
    internal const string UtilityKey = "sylerel.outfitter.utility";
    internal const string TrinketKey = "sylerel.outfitter.trinket";

    /// <summary>
    /// Stored items must carry exactly this item version, or Read rejects them.
    /// </summary>
    private const Version.Item StoredItemVersion = (Version.Item)110;

    internal static int UtilityPlace(IList<IList<ItemDrop.ItemData.ItemType>> places)
    {
        for (int i = 0; i < places.Count; i++)
            if (places[i] != null && places[i].Contains(
                ItemDrop.ItemData.ItemType.Utility))
                return i;
        return -1;
    }

    internal static int Fit(IList<IList<ItemDrop.ItemData.ItemType>> places,
        ItemDrop.ItemData item, UnityEngine.GameObject prefab)
    {
        if (item == null || !prefab)
            return -1;
        // A trinket maps to places.Count, the extra place after the native slots, which matches
        // GameStand.TrinketPlace.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
            return places.Count;
        // A utility item goes to the first slot that supports Utility, whether or not its prefab
        // has an attach point. It gets -1 when no slot supports Utility.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
            return UtilityPlace(places);
        return StandFit.First(places, item.m_shared.m_itemType,
            item.m_shared.m_attachOverride, GameStand.HasAttachPoint(prefab));
    }

    internal static bool Has(ZDO record, string key)
    {
        byte[] data = record.GetByteArray(key, null);
        // A missing record and an empty array both mean the place is free.
        return data != null && data.Length != 0;
    }

    internal static ItemDrop.ItemData Read(ZDO record, string key)
    {
        byte[] data = record.GetByteArray(key, null);
        if (data == null || data.Length == 0)
            return null;
        try
        {
            var package = new ZPackage(data);
            // The first byte is a format marker that must be 1, the value Write puts first.
            if (package.ReadByte() != 1)
                throw new InvalidDataException("unknown storage format");
            string name = package.ReadString();
            UnityEngine.GameObject prefab = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
                throw new InvalidDataException("missing item prefab " + name);
            var version = (Version.Item)package.ReadByte();
            if (version != StoredItemVersion)
            {
                throw new InvalidDataException(
                    "unsupported native item version " + (int)version);
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            int hash = ItemDrop.ItemData.Load(package, item, version);
            // The decoded item must meet four checks: its hash matches the stored prefab name, its
            // stack is 1, every byte is consumed, and its type matches the key (Trinket for
            // TrinketKey, Utility otherwise).
            if (hash != name.GetStableHashCode() || item.m_stack != 1
                || package.GetPos() != package.Size()
                || item.m_shared.m_itemType != (key == TrinketKey
                    ? ItemDrop.ItemData.ItemType.Trinket
                    : ItemDrop.ItemData.ItemType.Utility))
            {
                throw new InvalidDataException(
                    "the stored item does not match its equipment position");
            }
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            return item;
        }
        catch (Exception e)
        {
            // Every failure, including the checks above, is rethrown as InvalidDataException. Read
            // never writes, so the record stays intact.
            throw new InvalidDataException(
                "Armor stand equipment could not be read; its saved data is preserved: "
                    + e.Message, e);
        }
    }

    internal static void Write(ZDO record, string key, ItemDrop.ItemData item)
    {
        // The record layout is a format byte of 1, then the prefab name, then a version byte, then
        // the item's own save data. The saved item always has a stack of 1 and is unequipped.
        ItemDrop.ItemData stored = item.Clone();
        stored.m_stack = 1;
        stored.m_equipped = false;
        var package = new ZPackage();
        package.Write((byte)1);
        package.Write(item.m_dropPrefab.name);
        package.Write((byte)StoredItemVersion);
        stored.Save(package);
        record.Set(key, package.GetArray());
    }

    internal static void Clear(ZDO record, string key)
    {
        // Clearing writes an empty array, which Has treats the same as no record.
        record.Set(key, Array.Empty<byte>());
    }
}
