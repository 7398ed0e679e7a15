using System.Collections.Generic;
using UnityEngine;

namespace DrareVex.Catalogue
{
    // What the game's item catalogue says of an item, found by its shared name: where it sits by its
    // item type, its place in the catalogue and its shared data.
    internal static class GameFacts
    {
        private static ObjectDB readFrom;
        private static int readCount = -1;
        private static readonly Dictionary<string, KeyValuePair<int, ItemDrop.ItemData.SharedData>> Known =
            new Dictionary<string, KeyValuePair<int, ItemDrop.ItemData.SharedData>>();

        // The item's home, Unknown for an item type no family takes, or null when the game doesn't know the item.
        internal static ItemHome HomeOf(string sharedName)
        {
            ItemDrop.ItemData.SharedData shared = SharedOf(sharedName, out _);
            if (shared == null) return null;
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            string family = FamilyOf(type);
            if (family == null) return ItemHome.Unknown;
            string section = type.ToString();
            return new ItemHome(family, section, "", family == "Armour" ? section : "", "", section, "", 999);
        }

        // The item's shared data and its place in the catalogue; null and int.MaxValue when unknown.
        internal static ItemDrop.ItemData.SharedData SharedOf(string sharedName, out int order)
        {
            Read();
            if (sharedName != null && Known.TryGetValue(sharedName, out var known))
            {
                order = known.Key;
                return known.Value;
            }
            order = int.MaxValue;
            return null;
        }

        // The shared data of every item in the catalogue, in its order (null where a prefab has none).
        internal static IEnumerable<ItemDrop.ItemData.SharedData> Items()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) yield break;
            foreach (GameObject prefab in db.m_items) yield return SharedOf(prefab);
        }

        private static ItemDrop.ItemData.SharedData SharedOf(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData?.m_shared : null;
        }

        internal static string FamilyOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket: return "Armour";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield: return "Weapons";
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch: return "Tools";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "Ammo";
                case ItemDrop.ItemData.ItemType.Consumable: return "Food";
                case ItemDrop.ItemData.ItemType.Material: return "Materials";
                case ItemDrop.ItemData.ItemType.Trophy: return "Trophies";
                default: return null;
            }
        }

        // Read again when the catalogue is another one or has grown.
        private static void Read()
        {
            ObjectDB db = ObjectDB.instance;
            int count = db != null ? db.m_items.Count : -1;
            if (ReferenceEquals(db, readFrom) && count == readCount) return;
            readFrom = db;
            readCount = count;
            Known.Clear();
            for (int index = 0; index < count; index++)
            {
                ItemDrop.ItemData.SharedData shared = SharedOf(db.m_items[index]);
                if (shared != null && !Known.ContainsKey(shared.m_name))
                    Known[shared.m_name] = new KeyValuePair<int, ItemDrop.ItemData.SharedData>(index, shared);
            }
        }
    }
}
