using System.Collections.Generic;

namespace Outfitter.Loadouts;

/// <summary>What the Copy cells button takes from a loadout, so it can be pasted into another loadout or into
/// another grid.
///
/// It holds copies only: Paste puts whatever is in it into a loadout; Copy cells takes cells out of one.</summary>
internal static class CellClipboard
{
    private static readonly List<LoadoutItem> Copied = new List<LoadoutItem>();

    internal static int Version { get; private set; }
    internal static int Count => Copied.Count;

    // Copies, so a paste can change them without disturbing what was copied.
    internal static List<LoadoutItem> Items()
    {
        List<LoadoutItem> items = new List<LoadoutItem>(Copied.Count);
        foreach (LoadoutItem item in Copied) { items.Add(item.Clone()); }
        return items;
    }

    internal static void Set(IEnumerable<LoadoutItem> items, string from)
    {
        Copied.Clear();
        foreach (LoadoutItem item in items ?? new LoadoutItem[0])
        {
            if (item != null && Copied.Count < Loadout.MaxItems) { Copied.Add(item.Clone()); }
        }
        From = from ?? string.Empty;
        Version++;
    }

    internal static void Clear()
    {
        if (Copied.Count == 0 && From.Length == 0) { return; }
        Copied.Clear();
        From = string.Empty;
        Version++;
    }

    internal static string From { get; private set; } = string.Empty;

    // What sits in the given cells.
    internal static List<LoadoutItem> FromLoadout(Loadout loadout, GridShape grid, ICollection<Vector2i> cells)
    {
        List<LoadoutItem> taken = new List<LoadoutItem>();
        if (loadout == null || grid == null || cells == null) { return taken; }
        foreach (LoadoutItem item in loadout.Items)
        {
            if (!Places.CellFor(item, grid, out int x, out int y)) { continue; }
            if (cells.Contains(new Vector2i(x, y))) { taken.Add(item.Clone()); }
        }
        return taken;
    }

    // All of it or none. A piece whose own cell can't take it goes to the first free cell instead; one still
    // unplaced after that stops the whole paste.
    internal static Loadout Paste(Loadout loadout, GridShape grid, IReadOnlyList<LoadoutItem> items, System.Func<string, ItemDrop.ItemData> template, out string why)
    {
        why = null;
        if (loadout == null || grid == null) { why = "Pick a loadout on the left first."; return null; }
        if (items == null || items.Count == 0) { why = "Nothing is copied: highlight cells and press Copy cells first."; return null; }
        if (loadout.Items.Count + items.Count > Loadout.MaxItems)
        {
            why = $"{loadout.Name} would hold {loadout.Items.Count + items.Count} items: a loadout holds at most {Loadout.MaxItems}.";
            return null;
        }

        int food = loadout.FoodSlots;
        foreach (LoadoutItem item in items) { if (item?.Food != null) { food++; } }
        if (food > Loadout.MaxFoodSlots)
        {
            why = $"{loadout.Name} would hold {food} food slots: a loadout holds at most {Loadout.MaxFoodSlots}.";
            return null;
        }

        Loadout changed = loadout.Clone();
        LoadoutItem[] placed = new LoadoutItem[items.Count];

        for (int i = 0; i < items.Count; i++)
        {
            LoadoutItem copy = items[i]?.Clone();
            if (copy == null) { continue; }
            if (!Places.CellFor(copy, grid, out int x, out int y) || !grid.Usable(x, y)) { continue; }
            if (LoadoutEdit.At(changed, grid, x, y) != null) { continue; }

            ItemDrop.ItemData.ItemType type = TypeOf(copy, template);
            if (!LoadoutEdit.Takes(grid, x, y, type)) { continue; }

            if (LoadoutEdit.WornOutsideSlots(changed, grid, LoadoutEdit.SlotWears(grid, x, y))) { continue; }

            Add(changed, grid, copy, x, y, template, wanted: copy.Worn != WornAs.None);
            placed[i] = copy;
        }

        int missing = 0;
        for (int i = 0; i < items.Count; i++)
        {
            if (placed[i] != null || items[i] == null) { continue; }
            LoadoutItem copy = items[i].Clone();
            ItemDrop.ItemData found = template != null ? template(copy.Prefab) : null;
            bool wanted = copy.Worn != WornAs.None && found != null;

            if (!FirstFree(changed, grid, found, toSlot: wanted, out int x, out int y)) { missing++; continue; }
            Add(changed, grid, copy, x, y, template, wanted: copy.Worn != WornAs.None);
            placed[i] = copy;
        }

        if (missing > 0)
        {
            why = $"No room in {loadout.Name}: pasting needs {missing} more free cell{(missing == 1 ? "" : "s")}. Nothing changed.";
            return null;
        }
        return changed;
    }

    // One cell, exactly: the piece lands there whatever was on it.
    internal static Loadout PutExact(Loadout loadout, GridShape grid, int x, int y, LoadoutItem item,
                                     System.Func<string, ItemDrop.ItemData> template, bool wear, out string why)
    {
        why = null;
        if (loadout == null || grid == null || item == null) { return null; }

        ItemDrop.ItemData.ItemType type = TypeOf(item, template);
        if (!LoadoutEdit.Takes(grid, x, y, type))
        {
            why = grid.SlotAt(x, y) != null ? $"The {grid.SlotAt(x, y)} slot doesn't take that." : "There's no cell there.";
            return null;
        }

        Loadout changed = loadout.Clone();
        LoadoutItem occupant = LoadoutEdit.At(changed, grid, x, y);
        if (occupant != null) { changed.Items.Remove(occupant); }
        if (changed.Items.Count >= Loadout.MaxItems) { why = $"A loadout holds at most {Loadout.MaxItems} items."; return null; }

        Add(changed, grid, item.Clone(), x, y, template, wear);
        return changed;
    }

    // Lands a copy at a cell. A gear slot wears what it holds; elsewhere a piece that wants wearing takes a free
    // wear if one is left.
    private static void Add(Loadout changed, GridShape grid, LoadoutItem copy, int x, int y,
                            System.Func<string, ItemDrop.ItemData> template, bool wanted)
    {
        Places.Of(x, y, grid, copy);
        copy.Worn = WornAs.None;

        WornAs slot = LoadoutEdit.SlotWears(grid, x, y);
        ItemDrop.ItemData found = template != null ? template(copy.Prefab) : null;

        if (slot != WornAs.None)
        {
            // The slot holds one piece: the copy takes it over from whatever was worn there before.
            foreach (LoadoutItem other in changed.Items)
            {
                if (other.Worn == slot && !LoadoutEdit.InGearSlotHere(other, grid)) { other.Worn = WornAs.None; }
            }
            copy.Worn = slot;
        }
        else if (wanted && found != null)
        {
            copy.Worn = LoadoutEdit.FreeWear(changed, found.m_shared.m_itemType, out LoadoutItem dropped);
            if (copy.Worn != WornAs.None && dropped != null) { dropped.Worn = WornAs.LeftHand; }
        }

        changed.Items.Add(copy);
    }

    // The first cell that can take a piece of this kind, bottom row first.
    private static bool FirstFree(Loadout changed, GridShape grid, ItemDrop.ItemData found, bool toSlot, out int x, out int y)
    {
        if (found != null) { return LoadoutEdit.FirstFree(changed, grid, found, toSlot, out x, out y); }

        x = y = -1;
        for (int row = grid.Rows - 1; row >= 0; row--)
        {
            for (int col = 0; col < grid.Width; col++)
            {
                if (LoadoutEdit.At(changed, grid, col, row) != null) { continue; }
                x = col; y = row;
                return true;
            }
        }
        return false;
    }

    // A piece the game doesn't know reads as Misc.
    private static ItemDrop.ItemData.ItemType TypeOf(LoadoutItem item, System.Func<string, ItemDrop.ItemData> template)
    {
        ItemDrop.ItemData found = template != null ? template(item.Prefab) : null;
        return found == null ? ItemDrop.ItemData.ItemType.Misc : found.m_shared.m_itemType;
    }
}
