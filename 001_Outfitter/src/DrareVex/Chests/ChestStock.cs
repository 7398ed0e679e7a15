/*
 * Counts and moves a chest's items by key. Matching parses the key and collects the stacks whose
 * name matches, whose quality matches when one is given, and whose world level is not below the
 * game's; Count and Take both build on it. Take works only on a chest whose network view this game
 * owns. It moves clones stack by stack, measures what really arrived in the target, removes that
 * many from the chest, and takes back from the target whatever the chest could not give up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DrareVex.Chests;

/// <summary>
/// Counting and taking a chest's items by key: "name", any quality, or
/// "name@quality".
/// </summary>
internal static class ChestStock
{
    internal static void Parse(string key, out string name, out int quality)
    {
        // The last @ splits, so "a@b@3" gives name "a@b" and quality 3. A tail that is not a
        // number, as in "wood@x", leaves the whole key as the name with quality -1, and Matching
        // reads any negative quality, "@-2" included, as any quality.
        int at = key.LastIndexOf('@');
        if (at >= 0 && int.TryParse(key.Substring(at + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out quality))
        {
            name = key.Substring(0, at);
            return;
        }

        name = key;
        quality = -1;
    }

    /// <summary>Whether leave-one keeps one of this item back.</summary>
    internal static bool KeepsOne(ItemDrop.ItemData item, bool gearToo) => item.m_shared.m_maxStackSize > 1 || gearToo;

    /// <summary>The order matching stacks are drawn in: fewer left first, then
    /// by row and column.</summary>
    internal static int TakeOrder(ItemDrop.ItemData a, ItemDrop.ItemData b, int aLeft, int bLeft) =>
        aLeft != bLeft ? aLeft.CompareTo(bLeft)
        : a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
        : a.m_gridPos.x.CompareTo(b.m_gridPos.x);

    /// <summary>How many of the same name, quality and world level as
    /// <paramref name="like"/> the inventory holds.</summary>
    internal static int CountSame(Inventory inv, ItemDrop.ItemData like)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (Same(item, like))
            {
                count += item.m_stack;
            }
        }

        return count;
    }

    /// <summary>Removes <paramref name="amount"/> of items like
    /// <paramref name="piece"/>, <paramref name="piece"/> itself first.</summary>
    internal static void TakeBack(Inventory inv, ItemDrop.ItemData piece, int amount)
    {
        // Piece is left out of the search and then put first, so it is drained before the other
        // matching stacks and is never visited twice.
        List<ItemDrop.ItemData> like = inv.GetAllItems().FindAll(item => item != piece && Same(item, piece));
        like.Insert(0, piece);
        foreach (ItemDrop.ItemData item in like)
        {
            if (amount <= 0)
            {
                break;
            }

            int off = Math.Min(amount, item.m_stack);
            // A stack that is no longer in the inventory, or whose removal fails, is passed over
            // without lowering amount.
            if (off > 0 && inv.ContainsItem(item) && inv.RemoveItem(item, off))
            {
                amount -= off;
            }
        }
    }

    /// <summary>How many of the key a take could have from the chest.</summary>
    internal static int Count(Container chest, string key, bool leaveOne, bool leaveOneOfGear)
    {
        int total = Matching(chest.GetInventory(), key, null, leaveOneOfGear, out bool keepsOne).Sum;
        // One comes off only when leave-one is asked and some match keeps one; a total of 0 stays
        // at 0.
        return Math.Max(0, total - (leaveOne && keepsOne ? 1 : 0));
    }

    /// <summary>
    /// Moves up to <paramref name="amount"/> of the key out of a chest this
    /// game owns into <paramref name="into"/>; returns how many moved.
    /// </summary>
    internal static int Take(Container chest, Inventory into, string key, int amount, bool leaveOne,
        bool useReserved = false, Func<ItemDrop.ItemData, bool> skip = null, bool gearToo = false)
    {
        ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
        if (view == null || !view.IsValid() || !view.IsOwner() || into == null || !useReserved && ChestReserve.IsReserved(chest))
        {
            return 0;
        }

        Inventory from = chest.GetInventory();
        (List<ItemDrop.ItemData> stacks, int total) = Matching(from, key, skip, gearToo, out bool keepsOne);
        if (leaveOne && keepsOne)
        {
            // With 5 in the chest and 10 asked, amount becomes 4; with 0 in the chest it becomes
            // -1, and the loop below moves nothing.
            amount = Math.Min(amount, total - 1);
        }

        // Smallest stacks come first, so part stacks empty out before full ones.
        stacks.Sort((a, b) => TakeOrder(a, b, a.m_stack, b.m_stack));
        int moved = 0;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int want = Math.Min(stack.m_stack, amount - moved);
            if (want <= 0)
            {
                break;
            }

            // A clone is added, so the chest's own stack stays put until the count below shows
            // what arrived.
            ItemDrop.ItemData piece = stack.Clone();
            piece.m_stack = want;
            piece.m_equipped = false;
            // Counting before and after measures what really arrived, whether the target took all
            // of the clone, part of it or none.
            int before = CountSame(into, stack);
            int added = 0;
            try
            {
                into.AddItem(piece);
            }
            finally
            {
                // In finally, so even when AddItem throws, whatever arrived is still removed from
                // the chest before the exception goes on; the clamp keeps the figure between 0 and
                // want.
                added = Mathf.Clamp(CountSame(into, stack) - before, 0, want);
                if (added > 0)
                {
                    int removed = from.ContainsItem(stack) ? Mathf.Min(stack.m_stack, added) : 0;
                    if (removed > 0 && !from.RemoveItem(stack, removed))
                    {
                        removed = 0;
                    }

                    // When the chest gave up fewer than arrived, the excess is taken back out of
                    // the target so that no items are created.
                    if (removed < added)
                    {
                        TakeBack(into, piece, added - removed);
                        added = removed;
                    }
                }
            }

            moved += added;
            // A short add ends the loop instead of trying the later stacks.
            if (added < want)
            {
                break;
            }
        }

        return moved;
    }

    private static (List<ItemDrop.ItemData> Stacks, int Sum) Matching(Inventory inv, string key,
        Func<ItemDrop.ItemData, bool> skip, bool gearToo, out bool keepsOne)
    {
        Parse(key, out string name, out int quality);
        List<ItemDrop.ItemData> stacks = new();
        int sum = 0;
        keepsOne = false;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item.m_stack > 0 && item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
                && item.m_worldLevel >= Game.m_worldLevel && (skip == null || !skip(item)))
            {
                stacks.Add(item);
                sum += item.m_stack;
                keepsOne |= KeepsOne(item, gearToo);
            }
        }

        return (stacks, sum);
    }

    /// <summary>
    /// Unlike Matching, this also needs an equal world level, so CountSame and TakeBack see only
    /// items exactly like the one taken.
    /// </summary>
    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
}
