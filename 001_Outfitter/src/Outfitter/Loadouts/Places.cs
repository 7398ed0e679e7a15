using System;
using System.Collections.Generic;

namespace Outfitter.Loadouts
{
    /// <summary>The grid as it stands: its width, the hotbar and inventory rows, its full height, and the slot cells above those rows,
    /// each found by its id.</summary>
    internal sealed class GridShape
    {
        internal int Width = 8;
        internal int Rows = 4;
        internal int Height = 4;
        internal readonly Dictionary<string, SlotCell> Slots = new Dictionary<string, SlotCell>();

        /// <summary>The id of the slot at (x, y), or null.</summary>
        internal string SlotAt(int x, int y)
        {
            foreach (var kvp in Slots)
                if (kvp.Value.X == x && kvp.Value.Y == y) return kvp.Key;
            return null;
        }

        /// <summary>Whether an item can be there at all: inside the grid, and not a gap the player never put a slot on.</summary>
        internal bool Usable(int x, int y) => x >= 0 && x < Width && y >= 0 && (y < Rows || (y < Height && SlotAt(x, y) != null));
    }

    /// <summary>Where a place of the grid comes from and goes: as the grid it is now, never as it was.</summary>
    internal static class Places
    {
        /// <summary>Writes the place at (x, y) into `into`: a hotbar column at row 0, a column and rows up from the bottom row,
        /// or a slot's id.</summary>
        internal static void Of(int x, int y, GridShape grid, LoadoutItem into)
        {
            into.Cell = CellKind.None;
            into.Column = 0;
            into.RowsUp = 0;
            into.SlotId = "";
            if (x < 0 || x >= grid.Width || y < 0) return;
            if (y == 0) { into.Cell = CellKind.Hotbar; into.Column = x; return; }
            if (y < grid.Rows) { into.Cell = CellKind.FromBottom; into.Column = x; into.RowsUp = grid.Rows - 1 - y; return; }
            string slot = grid.SlotAt(x, y);
            if (slot != null) { into.Cell = CellKind.Slot; into.SlotId = slot; }
        }

        /// <summary>The cell an item's place is in the grid as it stands, or false where there isn't one.</summary>
        internal static bool CellFor(LoadoutItem item, GridShape grid, out int x, out int y)
        {
            x = y = -1;
            switch (item.Cell)
            {
                case CellKind.Hotbar:
                    if (item.Column >= 0 && item.Column < grid.Width) { x = item.Column; y = 0; return true; }
                    return false;
                case CellKind.FromBottom:
                    int row = grid.Rows - 1 - item.RowsUp;
                    if (row >= 1 && item.Column >= 0 && item.Column < grid.Width) { x = item.Column; y = row; return true; }
                    return false;
                case CellKind.Slot:
                    if (grid.Slots.TryGetValue(item.SlotId, out var cell)) { x = cell.X; y = cell.Y; return true; }
                    return false;
            }
            return false;
        }

        internal static bool IsQuickSlot(LoadoutItem item) => item.Cell == CellKind.Slot && item.SlotId.StartsWith("Quick", StringComparison.Ordinal);
    }
}
