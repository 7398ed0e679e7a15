/*
 * Picks which inventory items a stacking pass may move into chests and returns them in reading
 * order. Choose walks the whole inventory, filters each item through MayGo against a row limit and
 * the StackRules, then sorts by row and column.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrareVex.Chests
{
    internal static class StackItems
    {
        internal const string RowsKey = "invrows";

        internal static int GameRows(Player player)
        {
            Inventory inventory = player.GetInventory();
            // Four rows unless the player's RowsKey value parses. A parsed value is clamped to
            // 1..9 and then to the real height, so "12" on a 5-row inventory gives 5.
            int rows = 4;
            string kept;
            int asked;
            if (player.TryGetUniqueKeyValue(RowsKey, out kept) && int.TryParse(kept, out asked))
            {
                rows = Mathf.Clamp(asked, 1, 9);
            }
            return Mathf.Min(rows, inventory.GetHeight());
        }

        internal static List<ItemDrop.ItemData> Choose(Player player, StackRules rules)
        {
            // AllRows lifts the row limit to the whole inventory.
            int gameRows = rules.AllRows ? player.GetInventory().GetHeight() : GameRows(player);
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item == null)
                {
                    continue;
                }
                if (MayGo(item, gameRows, ChestHooks.Worn(player, item), ChestHooks.InHisHand(item), rules))
                {
                    items.Add(item);
                }
            }
            // Top row first, and left to right within a row.
            items.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            return items;
        }

        internal static bool MayGo(ItemDrop.ItemData item, int gameRows, bool equipped, bool inHand, StackRules rules)
        {
            // Zero stacks and anything outside the allowed rows count as empty; with 4 rows, an
            // item at y = 4 is left alone.
            bool empty = item.m_stack <= 0 || item.m_gridPos.y < 0 || item.m_gridPos.y >= gameRows;
            if (empty || equipped || item.m_equipped || inHand)
            {
                return false;
            }
            if (item.m_shared.m_questItem)
            {
                return false;
            }
            if (rules.Pick != null && !rules.Pick(item))
            {
                return false;
            }
            // Row 0 is treated as the hotbar.
            bool hotbar = item.m_gridPos.y == 0;
            if (hotbar && rules.Hotbar == HotbarRule.Never)
            {
                return false;
            }
            if (rules.Keep != null && rules.Keep(item))
            {
                // Kept items stay, except on the hotbar under EverythingButWorn, where only the
                // worn and in-hand items excluded above are held back.
                if (!hotbar || rules.Hotbar != HotbarRule.EverythingButWorn)
                {
                    return false;
                }
            }
            // Trophies go unless the rule is Never.
            return !IsTrophy(item) || rules.Trophies != TrophyRule.Never;
        }

        internal static bool IsTrophy(ItemDrop.ItemData item)
        {
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }
    }
}
