using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Equip
{
    /// <summary>
    /// Puts a plan's pieces on, and arranges the inventory to the loadout's grid.
    /// </summary>
    internal static class Dress
    {
        internal static bool Run(EquipPlan plan, PlanInput input, IWearer wearer,
            EquipRules rules, EquipResult result, ICollection<ItemDrop.ItemData> stayOn = null,
            IDictionary<ItemDrop.ItemData, WornAs> offHands = null)
        {
		if (rules.Instant && !wearer.CanEquipNow) return false;

            foreach (ItemDrop.ItemData item in plan.TakeOff)
            {
                if (stayOn != null && stayOn.Contains(item)) continue;
                wearer.ClearQueued(item);
                if (wearer.WornAs(item) != WornAs.None || item == wearer.HiddenRight || item == wearer.HiddenLeft)
                    wearer.Unequip(item, rules.Effects);
            }

            // What each hand holds now, and what it should hold back: a kept-on
            // piece taken off for the swap returns to its hand.
            ItemDrop.ItemData right = wearer.RightItem ?? wearer.HiddenRight;
            ItemDrop.ItemData left = wearer.LeftItem ?? wearer.HiddenLeft;
            ItemDrop.ItemData back = Back(offHands, stayOn, wearer, WornAs.RightHand) ?? right;
            ItemDrop.ItemData backLeft = Back(offHands, stayOn, wearer, WornAs.LeftHand) ?? left;

            ItemDrop.ItemData pickRight = HandItem(plan, input, WornAs.RightHand, out bool loadoutRight);
            ItemDrop.ItemData pickLeft = HandItem(plan, input, WornAs.LeftHand, out bool loadoutLeft);
		// Two hand picks that can't be worn together: the loadout's pick wins.
            if (!Beside(pickRight, pickLeft))
                if (!loadoutLeft) pickLeft = null;
                else if (!loadoutRight) pickRight = null;
            // An empty pick keeps what the hand held, if it stays on and fits
            // beside the other hand.
            if (pickRight == null && back != null && back != pickLeft
                && Keeps(plan, back, stayOn) && Beside(back, pickLeft)) pickRight = back;
            if (pickLeft == null && backLeft != null && backLeft != pickRight
                && Keeps(plan, backLeft, stayOn) && Beside(pickRight, backLeft)) pickLeft = backLeft;
            // A torch the right hand held moves to the free left hand beside
            // a one-hander.
            if (pickLeft == null && back != null && back != pickRight
                && Keeps(plan, back, stayOn) && back.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch
                && Beside(pickRight, back)) pickLeft = back;

            bool offHand = back != right || backLeft != left;
            if (plan.HandsChange || offHand)
            {
                // The game can move an axe between the hands while it adds the
                // shield; taking the weapon off first is what keeps the one
                // offhand slot free for it.
                if (pickRight != right || pickLeft != left)
                {
                    foreach (ItemDrop.ItemData held in new[] { wearer.RightItem, wearer.LeftItem, wearer.HiddenRight, wearer.HiddenLeft })
                        if (held != null)
                        {
                            wearer.ClearQueued(held);
                            wearer.Unequip(held, rules.Effects);
                        }
                    PutOn(pickRight, wearer, rules, result, loadoutRight);
                    PutOn(pickLeft, wearer, rules, result, loadoutLeft);
                }
            }

            foreach (Want want in plan.Wants)
                if (want.Have.Count > 0 && want.Worn != WornAs.None && want.Worn != WornAs.RightHand && want.Worn != WornAs.LeftHand)
                {
                    ItemDrop.ItemData piece = WornStack(want, input);
                    if (piece != null && wearer.WornAs(piece) == WornAs.None)
                        PutOn(piece, wearer, rules, result);
                }

            // Kept-on pieces may need a body place freed by the swap.
            if (stayOn != null)
            {
                foreach (ItemDrop.ItemData kept in stayOn)
                {
                    WornAs place = Matching.BodyPlace(kept.m_shared.m_itemType);
                    if (place == WornAs.None || wearer.WornAs(kept) != WornAs.None || wearer.Queued(kept)
                        || !wearer.Inventory.ContainsItem(kept) || Filled(wearer, place)) continue;
                    PutOn(kept, wearer, rules, result, false);
                }
                // A kept-on piece that ended up not worn is no longer reported
                // as kept on.
                foreach (ItemDrop.ItemData kept in new List<ItemDrop.ItemData>(stayOn))
                    if (wearer.WornAs(kept) == WornAs.None && !wearer.Queued(kept)
                        && kept != wearer.HiddenRight && kept != wearer.HiddenLeft)
                        stayOn.Remove(kept);
            }

            Arrange(plan, input, wearer.Inventory, rules);
            return true;
        }

        /// The stayOn piece that held the `hand` before the swap, for the pass
        /// above.
        private static ItemDrop.ItemData Back(IDictionary<ItemDrop.ItemData, WornAs> offHands,
            ICollection<ItemDrop.ItemData> stayOn, IWearer wearer, WornAs hand)
        {
            if (offHands == null || stayOn == null) return null;
            foreach (KeyValuePair<ItemDrop.ItemData, WornAs> owed in offHands)
                if (owed.Value == hand && stayOn.Contains(owed.Key) && wearer.Inventory.ContainsItem(owed.Key)
                    && wearer.WornAs(owed.Key) == WornAs.None) return owed.Key;
            return null;
        }

        /// A body place a piece here or already following lands in.
        private static bool Filled(IWearer wearer, WornAs place)
        {
            foreach (ItemDrop.ItemData held in wearer.Inventory.GetAllItems())
                if (wearer.WornAs(held) == place || (wearer.Queued(held) && Matching.BodyPlace(held.m_shared.m_itemType) == place))
                    return true;
            return false;
        }

        /// True when the two could ever be worn together: either hand is empty,
        /// or the left item fits beside the right one.
        internal static bool Beside(ItemDrop.ItemData right, ItemDrop.ItemData left)
        {
            return right == null || left == null || Beside(right.m_shared.m_itemType, left.m_shared.m_itemType);
        }

        internal static bool Beside(ItemDrop.ItemData.ItemType right, ItemDrop.ItemData.ItemType left)
        {
            switch (left)
            {
                case ItemDrop.ItemData.ItemType.Shield: return right == ItemDrop.ItemData.ItemType.OneHandedWeapon || right == ItemDrop.ItemData.ItemType.Torch;
                case ItemDrop.ItemData.ItemType.Torch: return right == ItemDrop.ItemData.ItemType.OneHandedWeapon;
                default: return false;
            }
        }

        /// True when the piece stays worn: not taken off, or kept on.
        private static bool Keeps(EquipPlan plan, ItemDrop.ItemData held, ICollection<ItemDrop.ItemData> stayOn)
        {
            return !plan.TakeOff.Contains(held) || (stayOn != null && stayOn.Contains(held));
        }

        private static ItemDrop.ItemData HandItem(EquipPlan plan, PlanInput input, WornAs hand, out bool loadouts)
        {
            loadouts = false;
            foreach (Want want in plan.Wants)
                if (want.Worn == hand && want.Have.Count > 0)
                {
                    loadouts = true;
                    return want.Have[0].Item;
                }
            foreach (ItemDrop.ItemData kept in plan.KeptOn)
                if (EquipPlanner.WornNow(input, kept) == hand) return kept;
            return null;
        }

        /// <summary>
        /// The stack to put on a piece: one already worn, else one at the cell
        /// the loadout saved it in, else the one with the most in it, any copy
        /// doing as well as another.
        /// </summary>
        private static ItemDrop.ItemData WornStack(Want want, PlanInput input)
        {
            ItemDrop.ItemData best = null;
            foreach (Use owned in want.Have)
                if (EquipPlanner.WornNow(input, owned.Item) == want.Worn) return owned.Item;
            foreach (Use owned in want.Have)
            {
                ItemDrop.ItemData stack = owned.Item;
                foreach (LoadoutItem li in want.Items)
                    if (li.Worn != WornAs.None && Places.CellFor(li, input.Grid, out int x, out int y)
                        && stack.m_gridPos.x == x && stack.m_gridPos.y == y) return stack;
                if (best == null || stack.m_stack > best.m_stack) best = stack;
            }
            return best;
        }

        private static void PutOn(ItemDrop.ItemData item, IWearer wearer, EquipRules rules,
            EquipResult result, bool count = true)
        {
            if (item == null || wearer.WornAs(item) != WornAs.None) return;
            wearer.ClearQueued(item);
            if (rules.Instant ? wearer.Equip(item, rules.Effects) : wearer.QueueEquip(item))
            {
                if (count && result.PiecesPutOn.Add(item)) result.Equipped++;
            }
            else
            {
                string name = Messages.Localize(item.m_shared.m_name);
                string why = Matching.Broken(item) ? "broken"
                    : item.m_shared.m_dlc != null && item.m_shared.m_dlc.Length > 0 ? "needs its DLC"
                    : item.m_worldLevel < rules.WorldLevel ? "made below this world's level"
                    : "the game wouldn't put it on";
                string line = name + ": " + why;
                if (!result.NotPutOn.Contains(line)) result.NotPutOn.Add(line);
            }
        }

        internal static void Arrange(EquipPlan plan, PlanInput input, Inventory inventory, EquipRules rules)
        {
            GridShape grid = input.Grid;
            bool changed = false;
            HashSet<ItemDrop.ItemData> placed = new HashSet<ItemDrop.ItemData>();
            Dictionary<ItemDrop.ItemData, int> keeps = new Dictionary<ItemDrop.ItemData, int>();
            HashSet<Vector2i> saved = new HashSet<Vector2i>();
            foreach (Want want in plan.Wants)
                if (want.Have.Count > 0)
                    foreach (LoadoutItem li in want.Items)
                        if (Places.CellFor(li, grid, out int x, out int y)) saved.Add(new Vector2i(x, y));

            // The saves each cell holds, by want.
            Dictionary<Vector2i, List<(Want, LoadoutItem)>> kinds = SavedKinds(plan, grid);

            if (rules.Places == PlacesKept.AsSaved)
                foreach (bool gear in new[] { true, false })
                    foreach (Want want in plan.Wants)
                        if (want.Gear == gear && want.Have.Count > 0)
                            foreach (LoadoutItem li in want.Items)
                            {
                                ItemDrop.ItemData item = ItemFor(want, li, input, placed, kinds, saved);
                                if (item == null) continue;
                                if (!Target(li, item, grid, inventory, input, rules, out int x, out int y))
                                {
                                    changed |= Loose(li, item, grid, inventory, input, placed, saved);
                                    continue;
                                }
                                changed |= Place(item, x, y, inventory, grid, input, rules, placed, saved);
                                if (!gear && placed.Contains(item))
                                {
                                    // A placed consumable stack is topped up from other
                                    // stacks of its kind, up to the saved count.
                                    changed |= Gather(item, li.Count, want, inventory, input, placed, keeps);
                                    keeps[item] = System.Math.Min(li.Count, item.m_shared.m_maxStackSize);
                                }
                            }

            changed |= EmptyEquipmentCells(inventory, grid, input);
            if (changed) inventory.m_onChanged?.Invoke();
        }

        /// <summary>
        /// The stack a cell of a plan is saved for. Gear: the first piece owned.
        /// Consumables: the stack already on the cell, else the largest unplaced
        /// stack the save answers, passing over stacks that sit on another save
        /// of the same kind and quality.
        /// </summary>
        private static ItemDrop.ItemData ItemFor(Want want, LoadoutItem li, PlanInput input,
            HashSet<ItemDrop.ItemData> placed, Dictionary<Vector2i, List<(Want, LoadoutItem)>> kinds, HashSet<Vector2i> saved)
        {
            if (want.Gear) return want.Have[0].Item; // One piece has one kind.

            bool saves = Places.CellFor(li, input.Grid, out int x, out int y);
            ItemDrop.ItemData best = null;
            foreach (Use owned in want.Have)
            {
                ItemDrop.ItemData item = owned.Item;
                if (placed.Contains(item) || item.m_stack <= 0 || !input.Inventory.ContainsItem(item)
                    || !Matching.Answers(item, li, input.Rules)) continue;
                if (saves && item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
                // A stack in a quick slot only partly used here stays there.
                if (EquipPlanner.InQuickSlot(input, item) && !(saves && QuickCell(input.Grid, x, y))
                    && owned.Amount < item.m_stack && !saved.Contains(item.m_gridPos)) continue;
                // A stack on another save of the same kind belongs to that one.
                if (saves && SavedFor(want, li, input.Grid, item.m_gridPos, kinds)) continue;
                if (best == null || item.m_stack > best.m_stack) best = item;
            }
            return best;
        }

        private static bool QuickCell(GridShape grid, int x, int y)
        {
            string name = grid?.SlotAt(x, y);
            return name != null && grid.Slots[name].Quick;
        }

        /// True when the cell holds another save of this want's kind and
        /// quality.
        private static bool SavedFor(Want want, LoadoutItem li, GridShape grid, Vector2i cell,
            Dictionary<Vector2i, List<(Want, LoadoutItem)>> kinds)
        {
            if (!kinds.TryGetValue(cell, out List<(Want, LoadoutItem)> here)) return false;
            foreach ((Want other, LoadoutItem save) in here)
                if (save != li && other.Prefab == want.Prefab && save.Quality == li.Quality)
                    return true;
            return false;
        }

        private static Dictionary<Vector2i, List<(Want, LoadoutItem)>> SavedKinds(EquipPlan plan, GridShape grid)
        {
            Dictionary<Vector2i, List<(Want, LoadoutItem)>> byCell = new Dictionary<Vector2i, List<(Want, LoadoutItem)>>();
            foreach (Want want in plan.Wants)
                foreach (LoadoutItem li in want.Items)
                    if (Places.CellFor(li, grid, out int x, out int y))
                    {
                        Vector2i cell = new Vector2i(x, y);
                        if (!byCell.TryGetValue(cell, out List<(Want, LoadoutItem)> here))
                            byCell[cell] = here = new List<(Want, LoadoutItem)>();
                        here.Add((want, li));
                    }
            return byCell;
        }

        /// <summary>
        /// The cell an item goes to: a worn piece to the first equipment slot
        /// of the grid that takes it, else the cell the loadout saved.
        /// </summary>
        private static bool Target(LoadoutItem li, ItemDrop.ItemData item, GridShape grid,
            Inventory inventory, PlanInput input, EquipRules rules, out int x, out int y)
        {
            if (input.WornAs(item) != WornAs.None)
                foreach (KeyValuePair<string, SlotCell> slot in grid.Slots)
                    if (slot.Value.Equipment && SlotTakes(slot.Key, item.m_shared.m_itemType))
                    { x = slot.Value.X; y = slot.Value.Y; return true; }
            return Places.CellFor(li, grid, out x, out y);
        }

        /// A quick-slot item on a grid without slots goes loose: to a free
        /// action-bar cell when the rules allow it, else to a free body cell.
        /// An item already on such a row is left where it is.
        private static bool Loose(LoadoutItem li, ItemDrop.ItemData item, GridShape grid,
            Inventory inventory, PlanInput input, HashSet<ItemDrop.ItemData> placed, HashSet<Vector2i> saved)
        {
            if (!Places.IsQuickSlot(li) || grid.Slots.Count > 0) return false;
            if (input.Rules.QuickSlotsWithout == QuickSlotItemsWithout.HotbarIfFree)
            {
                if (item.m_gridPos.y == 0 && !saved.Contains(item.m_gridPos)) { placed.Add(item); return false; }
                for (int x = 0; x < grid.Width; x++)
                    if (inventory.GetItemAt(x, 0) == null && !saved.Contains(new Vector2i(x, 0)))
                    {
                        item.m_gridPos = new Vector2i(x, 0);
                        placed.Add(item);
                        return true;
                    }
            }
            if (item.m_gridPos.y >= 1 && item.m_gridPos.y < grid.Rows && !saved.Contains(item.m_gridPos)) { placed.Add(item); return false; }
            for (int y = 1; y < grid.Rows; y++)
                for (int x = 0; x < grid.Width; x++)
                    if (inventory.GetItemAt(x, y) == null && !saved.Contains(new Vector2i(x, y)))
                    {
                        item.m_gridPos = new Vector2i(x, y);
                        placed.Add(item);
                        return true;
                    }
            return false;
        }

        private static bool Place(ItemDrop.ItemData item, int x, int y, Inventory inventory,
            GridShape grid, PlanInput input, EquipRules rules, HashSet<ItemDrop.ItemData> placed,
            HashSet<Vector2i> saved)
        {
            if (!grid.Usable(x, y)) return false;
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) { placed.Add(item); return false; }
            if (!MaySit(item, x, y, grid, input.WornAs))
                return false;
            ItemDrop.ItemData occupant = inventory.GetItemAt(x, y);
            if (occupant == null) { item.m_gridPos = new Vector2i(x, y); placed.Add(item); return true; }
            if (placed.Contains(occupant)) return false; // the two want the same cell

            // The cell is taken: move on to the next free cell, or swap the
            // occupant out, per a loadout's rule.
            bool equipment = input.WornAs(item) != WornAs.None && grid.SlotAt(x, y) is string slotName
                && grid.Slots[slotName].Equipment;
            if (rules.Taken == CellTaken.UseTheNextFreeCell && !equipment)
            {
                if (NextFree(inventory, grid, x, y, item, saved, out int nx, out int ny)
                    && MaySit(item, nx, ny, grid, input.WornAs))
                {
                    bool moved = item.m_gridPos.x != nx || item.m_gridPos.y != ny;
                    item.m_gridPos = new Vector2i(nx, ny);
                    placed.Add(item);
                    return moved;
                }
                return false; // nowhere near: the saved spot is lost
            }

            Vector2i swap = item.m_gridPos;
            if (grid.Usable(swap.x, swap.y) && MaySit(occupant, swap.x, swap.y, grid, input.WornAs))
            {
                occupant.m_gridPos = swap;
                item.m_gridPos = new Vector2i(x, y);
                placed.Add(item);
                return true;
            }
            if (FreeCell(inventory, grid, input, occupant, out int fx, out int fy))
            {
                occupant.m_gridPos = new Vector2i(fx, fy);
                item.m_gridPos = new Vector2i(x, y);
                placed.Add(item);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first empty or own, unsaved cell after (x, y), wrapping around
        /// the body grid. The action bar row is passed over unless the wanted
        /// cell is on it.
        /// </summary>
        private static bool NextFree(Inventory inventory, GridShape grid, int x, int y, ItemDrop.ItemData item, HashSet<Vector2i> saved, out int nx, out int ny)
        {
            int cells = grid.Width * grid.Rows;
            int start = y < grid.Rows ? y * grid.Width + x : 0;
            for (int step = 1; step <= cells; step++)
            {
                int i = (start + step) % cells;
                int cx = i % grid.Width, cy = i / grid.Width;
                if (cy == 0 && y != 0) continue; // the action bar
                ItemDrop.ItemData held = inventory.GetItemAt(cx, cy);
                if (held != null && held != item) continue;
                if (saved.Contains(new Vector2i(cx, cy))) continue;
                nx = cx; ny = cy;
                return true;
            }
            nx = ny = -1;
            return false;
        }

        private static bool MaySit(ItemDrop.ItemData item, int x, int y, GridShape grid, System.Func<ItemDrop.ItemData, WornAs> wornAs)
        {
            if (y < grid.Rows) return x >= 0 && x < grid.Width && y >= 0; // the body
            string slot = grid.SlotAt(x, y);
            if (slot == null) return false;
            SlotCell cell = grid.Slots[slot];
            if (cell.Quick) return true;
            if (!cell.Equipment || wornAs(item) == WornAs.None) return false;
            return SlotTakes(slot, item.m_shared.m_itemType);
        }

        private static bool SlotTakes(string slot, ItemDrop.ItemData.ItemType type)
        {
            switch (slot)
            {
                case "Helmet": return type == ItemDrop.ItemData.ItemType.Helmet;
                case "Chest": return type == ItemDrop.ItemData.ItemType.Chest;
                case "Legs": return type == ItemDrop.ItemData.ItemType.Legs;
                case "Shoulder": return type == ItemDrop.ItemData.ItemType.Shoulder;
                case "Utility":
                case "Utility2":
                case "Utility3": return type == ItemDrop.ItemData.ItemType.Utility;
                case "Trinket": return type == ItemDrop.ItemData.ItemType.Trinket;
                default: return false;
            }
        }

        /// <summary>
        /// The first empty cell of the body grid, scanning from its last row up.
        /// </summary>
        private static bool FreeCell(Inventory inventory, GridShape grid, PlanInput input, ItemDrop.ItemData item, out int x, out int y)
        {
            for (int cy = grid.Rows - 1; cy >= 0; cy--)
                for (int cx = 0; cx < grid.Width; cx++)
                {
                    ItemDrop.ItemData held = inventory.GetItemAt(cx, cy);
                    if (held == null) { x = cx; y = cy; return true; }
                }
            x = y = -1;
            return false;
        }

        /// <summary>
        /// Tops a stack up to the saved count, drawing on other unworn stacks
        /// of the same item, quality and world level; a placed stack gives only
        /// what it holds beyond its own count.
        /// </summary>
        private static bool Gather(ItemDrop.ItemData target, int count, Want want, Inventory inventory, PlanInput input, HashSet<ItemDrop.ItemData> placed, Dictionary<ItemDrop.ItemData, int> keeps)
        {
            bool moved = false;
            int stackLimit = target.m_shared.m_maxStackSize, need = System.Math.Min(count, stackLimit);
            if (EquipPlanner.WornNow(input, target) != WornAs.None) return false;
            foreach (Use owned in new List<Use>(want.Have))
            {
                ItemDrop.ItemData other = owned.Item;
                if (target.m_stack >= need) break;
                int movable = placed.Contains(other) ? (keeps.TryGetValue(other, out int own) ? other.m_stack - own : 0) : other.m_stack;
                if (other == target || movable <= 0 || other.m_stack <= 0 || owned.Amount <= 0 || !inventory.ContainsItem(other) || other.m_shared.m_name != target.m_shared.m_name || other.m_quality != target.m_quality || other.m_worldLevel != target.m_worldLevel || EquipPlanner.WornNow(input, other) != WornAs.None) continue;
                int give = System.Math.Min(System.Math.Min(need - target.m_stack, movable), owned.Amount);
                target.m_stack += give;
                other.m_stack -= give;
                owned.Amount -= give;
                if (other.m_stack <= 0) inventory.RemoveItem(other);
                moved = true;
            }
            return moved;
        }

        /// <summary>
        /// Moves an item that isn't worn off an equipment cell onto a free body
        /// cell.
        /// </summary>
        private static bool EmptyEquipmentCells(Inventory inventory, GridShape grid, PlanInput input)
        {
            bool moved = false;
            foreach (KeyValuePair<string, SlotCell> slot in grid.Slots)
            {
                if (!slot.Value.Equipment) continue;
                ItemDrop.ItemData item = inventory.GetItemAt(slot.Value.X, slot.Value.Y);
                if (item == null || input.WornAs(item) != WornAs.None) continue;
                if (!FreeCell(inventory, grid, input, item, out int fx, out int fy)) continue;
                item.m_gridPos = new Vector2i(fx, fy);
                moved = true;
            }
            return moved;
        }
    }
}
