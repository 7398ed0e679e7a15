using System;
using System.Collections.Generic;
using System.Globalization;

namespace Outfitter.Loadouts
{
    // Building a Loadout from what the player carries right now (Save).
    // Pure over (player, selection, options).
    internal static class Capture
    {
        // Save: everything in the grid is in the loadout.
        internal static Loadout Everything(Player player, string name)
        {
            return Cells(player, name, null);
        }

        // Save selection: only the selected cells become the loadout; everything else
        // in the grid is left out entirely.
        internal static Loadout Cells(Player player, string name, ICollection<Vector2i> cells)
        {
            GridShape shape = GameHooks.Shape(player);
            ItemDrop.ItemData right = GameHooks.HiddenRight(player);
            ItemDrop.ItemData left = GameHooks.HiddenLeft(player);
            Loadout loadout = new Loadout
            {
                Id = Store.NewId(),
                Name = Text.Plain(name, Loadout.MaxName),
                SavedBy = player.GetPlayerID(),
                SavedByName = Text.Plain(player.GetPlayerName(), 40),
            };
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(
                player.GetInventory().GetAllItemsInGridOrder()))
            {
                Vector2i pos = item.m_gridPos;
                if (cells != null && !cells.Contains(pos))
                    continue;
                if (!shape.Usable(pos.x, pos.y) || item.m_stack <= 0)
                    continue;
                // Only items with a prefab name, up to the record cap; others
                // are left out, not refused.
                string prefab = PrefabOf(item);
                if (prefab == null || loadout.Items.Count >= Loadout.MaxItems)
                    continue;
                LoadoutItem li = new LoadoutItem
                {
                    Prefab = prefab,
                    Quality = item.m_quality,
                    Variant = item.m_variant,
                    Count = item.m_stack,
                    Worn = WornOf(player, item),
                    CrafterId = item.m_crafterID,
                    CrafterName = item.m_crafterName ?? string.Empty,
                    Data = DataOf(item),
                };
                Places.Of(pos.x, pos.y, shape, li);
                // An item hidden in a hand counts as worn in that hand, when the
                // setting says so.
                if (li.Worn == WornAs.None && Settings.HiddenAsWorn.Value)
                {
                    if (ReferenceEquals(item, right)) li.Worn = WornAs.RightHand;
                    else if (ReferenceEquals(item, left)) li.Worn = WornAs.LeftHand;
                }
                loadout.Items.Add(li);
            }
            return loadout;
        }

        internal static WornAs WornOf(Player player, ItemDrop.ItemData item)
        {
            if (item == null || !player.IsItemEquiped(item))
                return WornAs.None;
            if (ReferenceEquals(item, player.RightItem)) return WornAs.RightHand;
            if (ReferenceEquals(item, player.LeftItem)) return WornAs.LeftHand;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return WornAs.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return WornAs.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return WornAs.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return WornAs.Cape;
                case ItemDrop.ItemData.ItemType.Utility: return WornAs.Utility;
                case ItemDrop.ItemData.ItemType.Trinket: return WornAs.Trinket;
                // Ammunition, equippable or not.
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                case ItemDrop.ItemData.ItemType.Ammo:
                    return WornAs.Ammo;
            }
            return WornAs.None;
        }

        internal static string DataOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null || item.m_customData.Count == 0)
                return string.Empty;
            // The custom data keys in name order, those starting with "eaqs"
            // left out, so the same data hashes the same everywhere.
            List<string> names = new List<string>();
            foreach (string name in item.m_customData.Keys)
                if (name != null && !name.StartsWith("eaqs", StringComparison.Ordinal))
                    names.Add(name);
            if (names.Count == 0)
                return string.Empty;
            names.Sort(StringComparer.Ordinal);
            ulong hash = 14695981039346656037ul;                 // FNV-1a, 64 bit
            Action<string> mix = delegate(string text)
            {
                string s = text ?? string.Empty;
                for (int i = 0; i < s.Length; i++)
                {
                    hash = (hash ^ s[i]) * 1099511628211ul;
                }
                hash = (hash ^ 65535ul) * 1099511628211ul;
            };
            foreach (string name in names)
            {
                mix(name);
                mix(item.m_customData[name]);
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        // The prefab name an item is saved under; PrefabName is a seam, so
        // tests can supply their own.
        internal static string PrefabOf(ItemDrop.ItemData item)
        {
            return item == null ? null : PrefabName(item);
        }

        private static string GamePrefabName(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab != null)
                return item.m_dropPrefab.name;          // "Crystal" not "$item_crystal"
            if (ObjectDB.instance == null)
                return null;
            // Else the prefab the object database holds for it, if any.
            return ObjectDB.instance.GetItemPrefab(item.m_shared)?.name;
        }

        internal static Func<ItemDrop.ItemData, string> PrefabName = GamePrefabName;
    }
}
