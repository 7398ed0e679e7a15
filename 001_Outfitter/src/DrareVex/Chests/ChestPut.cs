using UnityEngine;

namespace DrareVex.Chests;

/// <summary>
/// Moving item stacks into chests' inventories: from the player into a chest,
/// or from one chest into another. Only chests this game owns are written to.
///
/// Only a full move is made: what doesn't fit stays where it was.
/// </summary>
internal static class ChestPut
{
    /// <summary>
    /// Moves up to <paramref name="amount"/> of <paramref name="stack"/> from
    /// <paramref name="from"/> into one of this game's own chests.
    /// </summary>
    /// <param name="topUpOnly">Only into stacks the chest already holds of the
    /// same item, never into empty slots.</param>
    /// <param name="useReserved">Reserved chests may be used too; otherwise
    /// they are skipped.</param>
    internal static int Put(Container chest, Inventory from, ItemDrop.ItemData stack, int amount,
        bool topUpOnly, bool useReserved) =>
        Mine(chest) && (useReserved || !ChestReserve.IsReserved(chest)) && Movable(from, stack)
            ? Transfer(chest.GetInventory(), from, stack, amount, topUpOnly)
            : 0;

    /// <summary>
    /// Moves up to <paramref name="amount"/> of <paramref name="stack"/>
    /// between two of this game's own chests.
    /// </summary>
    internal static int Move(Container source, Container target, ItemDrop.ItemData stack, int amount,
        bool topUpOnly, bool useReserved)
    {
        if (source == null || target == null || source == target || !Mine(source) || !Mine(target) ||
            !useReserved && (ChestReserve.IsReserved(source) || ChestReserve.IsReserved(target)))
        {
            return 0;
        }

        Inventory from = source.GetInventory();
        return Movable(from, stack) ? Transfer(target.GetInventory(), from, stack, amount, topUpOnly) : 0;
    }

    /// <summary>How much of <paramref name="like"/> could rest in
    /// <paramref name="into"/>: free space in its matching stacks and, unless
    /// <paramref name="topUpOnly"/>, a full stack per empty slot.</summary>
    internal static int Room(Inventory into, ItemDrop.ItemData like, bool topUpOnly) =>
        FreeStackSpace(into, like) + (topUpOnly ? 0 : into.GetEmptySlots() * Mathf.Max(1, like.m_shared.m_maxStackSize));

    /// <summary>Free space in the stacks of <paramref name="like"/> already in
    /// <paramref name="into"/>.</summary>
    internal static int FreeStackSpace(Inventory into, ItemDrop.ItemData like)
    {
        if (like.m_shared.m_maxStackSize <= 1)
        {
            return 0;
        }

        int space = 0;
        foreach (ItemDrop.ItemData have in into.GetAllItems())
        {
            if (have.m_shared.m_name == like.m_shared.m_name && have.m_quality == like.m_quality &&
                have.m_worldLevel == like.m_worldLevel && have.m_stack < have.m_shared.m_maxStackSize)
            {
                space += have.m_shared.m_maxStackSize - have.m_stack;
            }
        }

        return space;
    }

    private static int Transfer(Inventory into, Inventory from, ItemDrop.ItemData stack, int amount,
        bool topUpOnly)
    {
        int take = Mathf.Min(amount, stack.m_stack);
        take = Mathf.Min(take, Room(into, stack, topUpOnly));
        if (take <= 0)
        {
            return 0;
        }

        ItemDrop.ItemData piece = stack.Clone();
        piece.m_stack = take;
        // Never carried over as equipped.
        piece.m_equipped = false;
        // Count what the chest gained, and take back from it whatever could
        // not be removed from the source, so nothing is copied.
        int before = ChestStock.CountSame(into, stack);
        int added = 0;
        try
        {
            into.AddItem(piece);
        }
        finally
        {
            added = Mathf.Clamp(ChestStock.CountSame(into, stack) - before, 0, take);
            if (added > 0)
            {
                int removed = from.ContainsItem(stack) ? Mathf.Min(stack.m_stack, added) : 0;
                if (removed > 0 && !from.RemoveItem(stack, removed))
                {
                    removed = 0;
                }

                if (removed < added)
                {
                    ChestStock.TakeBack(into, piece, added - removed);
                    added = removed;
                }
            }
        }

        return added;
    }

    private static bool Mine(Container chest)
    {
        ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
        return view != null && view.IsValid() && view.IsOwner();
    }

    private static bool Movable(Inventory from, ItemDrop.ItemData stack) =>
        from != null && stack != null && stack.m_stack > 0 && from.ContainsItem(stack) &&
        !stack.m_equipped && !ChestHooks.InHisHand(stack) &&
        (Player.m_localPlayer == null || from != Player.m_localPlayer.GetInventory() ||
         !ChestHooks.Worn(Player.m_localPlayer, stack));
}
