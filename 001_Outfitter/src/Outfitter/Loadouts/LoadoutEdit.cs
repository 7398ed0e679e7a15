using System;
using System.Collections.Generic;
using Outfitter.Equip;

namespace Outfitter.Loadouts
{
    // The edit window's model code: putting an item on a cell of the grid. Kept apart from windows and
    // Unity so it can be tested on its own; the window calls this and resets its page on the result.
    internal static class LoadoutEdit
    {
        // Finds the item a loadout carries at a cell.
        internal static LoadoutItem At(Loadout loadout, GridShape grid, int x, int y)
        {
            if (loadout == null)
            {
                return null;
            }
            foreach (LoadoutItem item in loadout.Items)
            {
                int ix;
                int iy;
                if (Places.CellFor(item, grid, out ix, out iy) && ix == x && iy == y)
                {
                    return item;
                }
            }
            return null;
        }

        // Whether a kind of item can ever sit on a cell: a gear slot takes its own piece; cells that
        // belong to no slot, and quick-slot cells, take anything.
        internal static bool Takes(GridShape grid, int x, int y, ItemDrop.ItemData.ItemType type)
        {
            if (!grid.Usable(x, y))
            {
                return false;
            }
            string slot = grid.SlotAt(x, y);
            if (slot == null || slot.StartsWith("Quick", StringComparison.Ordinal))
            {
                return true;
            }
            switch (slot)
            {
                case "Helmet":
                    return type == ItemDrop.ItemData.ItemType.Helmet;
                case "Chest":
                    return type == ItemDrop.ItemData.ItemType.Chest;
                case "Legs":
                    return type == ItemDrop.ItemData.ItemType.Legs;
                case "Shoulder":
                    return type == ItemDrop.ItemData.ItemType.Shoulder;
                case "Utility2":
                case "Utility3":
                case "Utility":
                    return type == ItemDrop.ItemData.ItemType.Utility;
                case "Trinket":
                    return type == ItemDrop.ItemData.ItemType.Trinket;
                default:
                    return false;
            }
        }

        // The body place a gear-slot cell makes its item wear; none for cells outside the gear slots.
        internal static WornAs SlotWears(GridShape grid, int x, int y)
        {
            switch (grid.SlotAt(x, y))
            {
                case "Helmet":
                    return WornAs.Helmet;
                case "Chest":
                    return WornAs.Chest;
                case "Legs":
                    return WornAs.Legs;
                case "Shoulder":
                    return WornAs.Cape;
                case "Utility2":
                case "Utility3":
                case "Utility":
                    return WornAs.Utility;
                case "Trinket":
                    return WornAs.Trinket;
                default:
                    return WornAs.None;
            }
        }

        // Puts an item on a cell, replacing whatever was there. An item on a gear slot always wears;
        // off it, it wears where a place is free when asked to. Measured against a fresh copy, so the
        // result swaps in whole on success. Returns null, saying why, when the item does not fit the
        // cell or the loadout is full.
        internal static Loadout Put(Loadout loadout, GridShape grid, int x, int y, Putting putting,
            bool wearIfFree, out string why)
        {
            why = null;
            if (loadout == null || putting == null || putting.Template == null || string.IsNullOrEmpty(putting.Prefab))
            {
                why = "That item isn't in this game.";
                return null;
            }
            ItemDrop.ItemData.ItemType type = putting.Template.m_shared.m_itemType;
            if (!Takes(grid, x, y, type))
            {
                why = grid.SlotAt(x, y) != null
                    ? "The " + grid.SlotAt(x, y) + " slot doesn't take that."
                    : "There's no cell there.";
                return null;
            }
            Loadout copy = loadout.Clone();
            LoadoutItem covered = At(copy, grid, x, y);
            if (covered != null)
            {
                copy.Items.Remove(covered);
            }
            if (copy.Items.Count >= Loadout.MaxItems)
            {
                why = "A loadout holds at most " + Loadout.MaxItems + " items.";
                return null;
            }
            LoadoutItem item = new LoadoutItem
            {
                Prefab = putting.Prefab,
                Quality = System.Math.Max(1, putting.Quality),
                Variant = System.Math.Max(0, putting.Variant),
                Count = Stackable(putting.Template) ? Clamp(putting.Count, putting.Template) : 1
            };
            Places.Of(x, y, grid, item);
            WornAs body = SlotWears(grid, x, y);
            if (body != WornAs.None)
            {
                Unwear(copy, grid, body, true);
                item.Worn = body;
            }
            else if (wearIfFree)
            {
                item.Worn = FreeWear(copy, type, out LoadoutItem moved);
                if (moved != null)
                {
                    moved.Worn = WornAs.LeftHand;
                }
            }
            copy.Items.Add(item);
            return copy;
        }

        // Moves a stored item to another cell. Whatever is on the target goes to the source cell, so two
        // items trade. An item landing on a gear slot wears there.
        // Returns null, saying why, when an item ends up in a cell that does not take it.
        internal static Loadout Move(Loadout loadout, GridShape grid, int fromX, int fromY, int toX, int toY,
            Func<string, ItemDrop.ItemData> template, out string why)
        {
            why = null;
            if (fromX == toX && fromY == toY)
            {
                return null;
            }
            Loadout copy = loadout?.Clone();
            LoadoutItem moving = At(copy, grid, fromX, fromY);
            if (moving == null)
            {
                return null;
            }
            LoadoutItem covered = At(copy, grid, toX, toY);
            // The same kind-fits-cell rule a new item is held to, for the moving item and for the one it
            // swaps with, which travels to the cell the moving one leaves. Checked before anything
            // changes, so a refused drop leaves the list untouched.
            ItemDrop.ItemData.ItemType movingType = TypeOf(moving, template);
            if (!Takes(grid, toX, toY, movingType))
            {
                why = grid.SlotAt(toX, toY) != null
                    ? "The " + grid.SlotAt(toX, toY) + " slot doesn't take that."
                    : "There's no cell there.";
                return null;
            }
            if (covered != null && !Takes(grid, fromX, fromY, TypeOf(covered, template)))
            {
                why = "The " + grid.SlotAt(fromX, fromY) + " slot doesn't take what's there.";
                return null;
            }
            Places.Of(toX, toY, grid, moving);
            if (covered != null)
            {
                Places.Of(fromX, fromY, grid, covered);
            }
            WornAs body = SlotWears(grid, toX, toY);
            if (body != WornAs.None)
            {
                Unwear(copy, grid, body, true, moving);
                moving.Worn = body;
            }
            WornAs swapped = covered != null ? SlotWears(grid, fromX, fromY) : WornAs.None;
            if (swapped != WornAs.None)
            {
                Unwear(copy, grid, swapped, true, covered);
                covered.Worn = swapped;
            }
            return copy;
        }

        // A copy of the loadout without the item on a cell; null where there is none.
        internal static Loadout Remove(Loadout loadout, GridShape grid, int x, int y)
        {
            Loadout copy = loadout?.Clone();
            LoadoutItem item = At(copy, grid, x, y);
            if (item == null)
            {
                return null;
            }
            copy.Items.Remove(item);
            return copy;
        }

        // A copy with how many the item on a cell holds; null where nothing stacks there or nothing changes.
        internal static Loadout SetCount(Loadout loadout, GridShape grid, int x, int y, int count, ItemDrop.ItemData template)
        {
            Loadout copy = loadout?.Clone();
            LoadoutItem item = At(copy, grid, x, y);
            // A food slot's amount is how many of the chosen food get carried.
            if (item?.Food != null)
            {
                int amount = System.Math.Max(1, System.Math.Min(count, FoodRule.MaxCount));
                if (amount == item.Count)
                {
                    return null;
                }
                item.Count = amount;
                return copy;
            }
            if (item == null || template == null || !Stackable(template))
            {
                return null;
            }
            int held = Clamp(count, template);
            if (held == item.Count)
            {
                return null;
            }
            item.Count = held;
            return copy;
        }

        // A copy of the loadout with one stored item made worn (off a gear slot) or not.
        // Worn status is a check-worn target, so this only changes the loadout.
        internal static Loadout SetWorn(Loadout loadout, GridShape grid, int x, int y, bool worn, ItemDrop.ItemData template,
            out string why)
        {
            why = null;
            Loadout copy = loadout?.Clone();
            LoadoutItem item = At(copy, grid, x, y);
            if (item == null || template == null)
            {
                return null;
            }
            // The item keeps how it was shown across the change of its worn status.
            bool visible = item.Displayed;
            if (SlotWears(grid, x, y) != WornAs.None)
            {
                why = "An item in a gear slot is always worn.";
                return null;
            }
            // An item that fits a body place wears there; one that fits none is held in a hand, where
            // its kind is something to hold.
            if (!worn)
            {
                if (item.Worn == WornAs.None)
                {
                    return null;
                }
                item.Worn = WornAs.None;
                KeepDisplayed(item, visible);
                return copy;
            }
            if (item.Worn != WornAs.None)
            {
                return null;
            }
            ItemDrop.ItemData.ItemType type = template.m_shared.m_itemType;
            WornAs body = Matching.BodyPlace(type);
            // A utility piece wears even while a gear slot holds another one.
            if (body == WornAs.Utility)
            {
                Unwear(copy, grid, body, true, item);
                item.Worn = body;
                KeepDisplayed(item, visible);
                return copy;
            }
            if (body == WornAs.None)
            {
                if (!Held(type))
                {
                    why = "That isn't something to wear or hold.";
                    return null;
                }
                WearInHands(copy, item, type);
                KeepDisplayed(item, visible);
                return copy;
            }
            if (InGearSlot(copy, grid, body, item))
            {
                why = "The piece in the gear slot is the one worn there: move this one into the slot to wear it.";
                return null;
            }
            Unwear(copy, grid, body, true, item);
            item.Worn = body;
            KeepDisplayed(item, visible);
            return copy;
        }

        // A copy with one stored item shown or hidden; null where nothing changes or the item is a food slot.
        internal static Loadout SetShown(Loadout loadout, GridShape grid, int x, int y, bool shown)
        {
            Loadout copy = loadout?.Clone();
            LoadoutItem item = At(copy, grid, x, y);
            if (item == null || item.Food != null || item.Displayed == shown)
            {
                return null;
            }
            KeepDisplayed(item, shown);
            return copy;
        }

        // Stores a shown setting only where it differs from the default, which is shown when worn and
        // hidden when not; otherwise the setting is left unset.
        internal static void KeepDisplayed(LoadoutItem item, bool displayed) =>
            item.Shown = displayed == (item.Worn != WornAs.None) ? null : displayed;

        // The settings of the loadout being replaced, copied onto the one saved in its place: the
        // favourites setting, and each item's own shown setting onto a matching item of the same prefab,
        // preferring one with the same worn status. Returns the new loadout unchanged when either is missing.
        internal static Loadout KeepOwnSettings(Loadout from, Loadout into)
        {
            if (from == null || into == null)
            {
                return into;
            }
            Loadout copy = into.Clone();
            copy.FavouritesGo = from.FavouritesGo;
            HashSet<LoadoutItem> used = new HashSet<LoadoutItem>();
            foreach (LoadoutItem was in from.Items)
            {
                if (was.Food != null || was.Shown == null)
                {
                    continue;
                }
                bool wasWorn = was.Worn != WornAs.None;
                LoadoutItem kept = copy.Items.Find(item => item.Food == null && item.Shown == null && !used.Contains(item) &&
                    item.Prefab == was.Prefab && (item.Worn != WornAs.None) == wasWorn)
                    ?? copy.Items.Find(item => item.Food == null && item.Shown == null && !used.Contains(item) &&
                    item.Prefab == was.Prefab);
                if (kept != null)
                {
                    used.Add(kept);
                    KeepDisplayed(kept, was.Displayed);
                }
            }
            return copy;
        }

        // Wearing a held item puts it in a hand the way the game's own Use/Ready does, taking off what
        // no longer pairs with it in the other hand.
        private static void WearInHands(Loadout loadout, LoadoutItem item, ItemDrop.ItemData.ItemType type)
        {
            void Off(LoadoutItem held)
            {
                if (held != null)
                {
                    held.Worn = WornAs.None;
                }
            }
            LoadoutItem right = null;
            LoadoutItem left = null;
            foreach (LoadoutItem other in loadout.Items)
            {
                if (other == item)
                {
                    continue;
                }
                if (other.Worn == WornAs.RightHand && right == null)
                {
                    right = other;
                }
                else if (other.Worn == WornAs.LeftHand && left == null)
                {
                    left = other;
                }
            }
            ItemDrop.ItemData.ItemType? rightType = right == null ? null : HandType(right);
            ItemDrop.ItemData.ItemType? leftType = left == null ? null : HandType(left);
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Torch:
                    // A torch goes beside a one-handed weapon when the left hand is free; otherwise it
                    // holds the right hand, keeping a shield on the left.
                    if (rightType == ItemDrop.ItemData.ItemType.OneHandedWeapon && left == null)
                    {
                        item.Worn = WornAs.LeftHand;
                    }
                    else
                    {
                        Off(right);
                        if (leftType != ItemDrop.ItemData.ItemType.Shield)
                        {
                            Off(left);
                        }
                        item.Worn = WornAs.RightHand;
                    }
                    return;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    // A torch alone in the right hand moves left to make room; otherwise a shield or a
                    // torch stays on the left.
                    if (rightType == ItemDrop.ItemData.ItemType.Torch && left == null)
                    {
                        right.Worn = WornAs.LeftHand;
                        item.Worn = WornAs.RightHand;
                    }
                    else
                    {
                        Off(right);
                        if (leftType != ItemDrop.ItemData.ItemType.Shield && leftType != ItemDrop.ItemData.ItemType.Torch)
                        {
                            Off(left);
                        }
                        item.Worn = WornAs.RightHand;
                    }
                    return;
                case ItemDrop.ItemData.ItemType.Shield:
                    Off(left);
                    if (rightType != ItemDrop.ItemData.ItemType.OneHandedWeapon && rightType != ItemDrop.ItemData.ItemType.Torch)
                    {
                        Off(right);
                    }
                    item.Worn = WornAs.LeftHand;
                    return;
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Two hands, held from the left.
                    Off(right);
                    Off(left);
                    item.Worn = WornAs.LeftHand;
                    return;
                default:
                    // Two hands, held from the right.
                    Off(right);
                    Off(left);
                    item.Worn = WornAs.RightHand;
                    return;
            }
        }

        // Whether another item in a gear slot cell already wears a body place.
        private static bool InGearSlot(Loadout loadout, GridShape grid, WornAs body, LoadoutItem except)
        {
            foreach (LoadoutItem other in loadout.Items)
            {
                if (other != except && other.Worn == body && InGearSlotHere(other, grid))
                {
                    return true;
                }
            }
            return false;
        }

        // Whether an item is carried in a gear-slot cell of the grid: quick slots and slots the grid no
        // longer has do not count.
        internal static bool InGearSlotHere(LoadoutItem item, GridShape grid) =>
            item.Cell == CellKind.Slot && !Places.IsQuickSlot(item) && item.SlotId != null &&
            grid.Slots.ContainsKey(item.SlotId);

        // Whether a loadout wears a body place with an item outside the gear slots.
        internal static bool WornOutsideSlots(Loadout loadout, GridShape grid, WornAs body)
        {
            if (loadout == null || body == WornAs.None)
            {
                return false;
            }
            foreach (LoadoutItem item in loadout.Items)
            {
                if (item.Worn == body && !InGearSlotHere(item, grid))
                {
                    return true;
                }
            }
            return false;
        }

        // Whether an item type is something you hold in a hand.
        private static bool Held(ItemDrop.ItemData.ItemType type) =>
            type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
            type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow ||
            type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool ||
            type == ItemDrop.ItemData.ItemType.Shield;

        // The first free cell for an item. toSlot sends it first to a free gear slot that takes its kind,
        // unless its body place is already worn outside the gear slots; quick-slot cells are skipped
        // there. Otherwise the grid is scanned from the top for the kinds that lead, from the bottom for
        // the rest. x and y are -1 when there is no free cell.
        internal static bool FirstFree(Loadout loadout, GridShape grid, ItemDrop.ItemData template, bool toSlot,
            out int x, out int y)
        {
            x = y = -1;
            if (template == null)
            {
                return false;
            }
            ItemDrop.ItemData.ItemType type = template.m_shared.m_itemType;
            if (toSlot && !WornOutsideSlots(loadout, grid, Matching.BodyPlace(type)))
            {
                foreach (KeyValuePair<string, SlotCell> pair in grid.Slots)
                {
                    if (!pair.Key.StartsWith("Quick", StringComparison.Ordinal) &&
                        Takes(grid, pair.Value.X, pair.Value.Y, type) && At(loadout, grid, pair.Value.X, pair.Value.Y) == null)
                    {
                        x = pair.Value.X;
                        y = pair.Value.Y;
                        return true;
                    }
                }
            }
            bool topFirst = TopFirst(type);
            for (int i = 0; i < grid.Rows; i++)
            {
                int row = topFirst ? i : grid.Rows - 1 - i;
                for (int col = 0; col < grid.Width; col++)
                {
                    if (At(loadout, grid, col, row) == null)
                    {
                        x = col;
                        y = row;
                        return true;
                    }
                }
            }
            return false;
        }

        // A new empty loadout with its id, name and who saved it.
        internal static Loadout Empty(string id, string name, long savedBy, string savedByName) =>
            new Loadout { Id = id, Name = name, SavedBy = savedBy, SavedByName = savedByName ?? string.Empty };

        // The food slots of the loadout being replaced, kept into the new one. Foods the new loadout
        // carries as plain items, which the old one did not hold as items, are offered to the slots;
        // those the slots take are left to them and not saved as items. A slot whose cell is taken by
        // another item is moved to a free cell. Returns the new loadout and what was said about it, or
        // null, saying why, when no cell is free or the loadout would hold too many items.
        internal static Loadout KeepFoodSlots(Loadout from, Loadout into, GridShape grid, out string why, out string said,
            int statAtLeast = 1)
        {
            why = null;
            said = null;
            if (from == null || into == null || from.FoodSlots == 0)
            {
                return into;
            }
            List<LoadoutItem> slots = new List<LoadoutItem>();
            HashSet<string> inHand = new HashSet<string>(StringComparer.Ordinal);
            foreach (LoadoutItem item in from.Items)
            {
                if (item.Food != null)
                {
                    slots.Add(item);
                    continue;
                }
                ItemDrop.ItemData template = TemplateOf(item.Prefab);
                if (template != null)
                {
                    inHand.Add(template.m_shared.m_name);
                }
            }
            Loadout copy = into.Clone();
            // The new loadout's foods by name, with how many of each it carries.
            List<FoodKind> kinds = new List<FoodKind>();
            Dictionary<string, FoodKind> sizes = new Dictionary<string, FoodKind>(StringComparer.Ordinal);
            foreach (LoadoutItem item in copy.Items)
            {
                ItemDrop.ItemData template = item.Food == null ? TemplateOf(item.Prefab) : null;
                if (FoodPick.IsFood(template) && !inHand.Contains(template.m_shared.m_name))
                {
                    string name = template.m_shared.m_name;
                    if (!sizes.TryGetValue(name, out FoodKind kind))
                    {
                        sizes[name] = kind = new FoodKind { Name = name, Prefab = item.Prefab, Template = template };
                        kinds.Add(kind);
                    }
                    else if (string.CompareOrdinal(item.Prefab, kind.Prefab) < 0)
                    {
                        kind.Prefab = item.Prefab;
                        kind.Template = template;
                    }
                    kind.Carried += System.Math.Max(1, item.Count);
                }
            }
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (FoodKind kind in FoodPick.Assign(slots, kinds, statAtLeast))
            {
                if (kind != null)
                {
                    taken.Add(kind.Name);
                }
            }
            // What the slots took goes out of the items.
            List<string> leftOut = new List<string>();
            copy.Items.RemoveAll(item =>
            {
                if (item.Food != null || taken.Count == 0)
                {
                    return false;
                }
                ItemDrop.ItemData template = TemplateOf(item.Prefab);
                if (template == null || !taken.Contains(template.m_shared.m_name))
                {
                    return false;
                }
                leftOut.Add(Messages.NameOf(item) + (item.Count > 1 ? " x" + item.Count : string.Empty));
                return true;
            });
            // The slots go in on their own cells; a slot whose cell another item holds is moved later.
            List<LoadoutItem> copies = new List<LoadoutItem>();
            List<(LoadoutItem slot, LoadoutItem displaced)> moves = new List<(LoadoutItem, LoadoutItem)>();
            foreach (LoadoutItem slot in slots)
            {
                LoadoutItem item = slot.Clone();
                LoadoutItem displaced = item.Cell == CellKind.None
                    ? null
                    : copy.Items.Find(other => SamePlace(other, item));
                if (displaced == null)
                {
                    copy.Items.Add(item);
                }
                else
                {
                    moves.Add((item, displaced));
                }
                copies.Add(item);
            }
            // A move reads every cell claimed so far, so the moves are made one at a time.
            List<string> moved = new List<string>();
            foreach ((LoadoutItem slot, LoadoutItem displaced) in moves)
            {
                if (grid == null || !FreeFromBottom(copy, grid, out Vector2i free))
                {
                    why = into.Name + "'s food slot's cell holds your " + Messages.NameOf(displaced) +
                        ", and no cell is free to move the slot to: free one first.";
                    return null;
                }
                Places.Of(free.x, free.y, grid, slot);
                copy.Items.Add(slot);
                moved.Add(Messages.NameOf(displaced));
            }
            copy.Items.RemoveAll(item => item.Food != null && copies.Contains(item));
            copy.Items.AddRange(copies);
            if (copy.Items.Count > Loadout.MaxItems)
            {
                why = "With its " + slots.Count + " food slot" + (slots.Count == 1 ? "" : "s") + " kept, " + into.Name +
                    " would hold more than " + Loadout.MaxItems + " items: pick fewer cells.";
                return null;
            }
            List<string> parts = new List<string> { "its " + slots.Count + " food slot" + (slots.Count == 1 ? "" : "s") + " kept" };
            if (leftOut.Count > 0)
            {
                parts.Add(string.Join(", ", leftOut) + " left to " + (slots.Count == 1 ? "it" : "them") + ", not saved as items");
            }
            if (moved.Count > 0)
            {
                parts.Add((moved.Count == 1 ? "a slot" : moved.Count + " slots") + " moved to a free cell, as your " +
                    string.Join(", ", moved) + " lay in " + (moved.Count == 1 ? "its" : "theirs"));
            }
            said = string.Join("; ", parts);
            return copy;
        }

        // A cell still free going from the bottom of the grid up, or false where every cell holds
        // something.
        internal static bool FreeFromBottom(Loadout loadout, GridShape grid, out Vector2i cell)
        {
            for (int row = grid.Rows - 1; row >= 0; row--)
            {
                for (int col = 0; col < grid.Width; col++)
                {
                    if (At(loadout, grid, col, row) == null)
                    {
                        cell = new Vector2i(col, row);
                        return true;
                    }
                }
            }
            cell = new Vector2i(-1, -1);
            return false;
        }

        // Whether two items are carried on the same cell of the same slot.
        private static bool SamePlace(LoadoutItem a, LoadoutItem b) =>
            a.Cell == b.Cell && a.Column == b.Column && a.RowsUp == b.RowsUp &&
            string.Equals(a.SlotId ?? string.Empty, b.SlotId ?? string.Empty, StringComparison.Ordinal);

        // The copy of a loadout with a cell turned into a food slot. A food on the cell becomes the
        // slot's only food, its amount coming along; an empty cell takes any food with the given amount.
        // Returns null, saying why, where the cell cannot take one or the loadout is full.
        internal static Loadout MakeFoodSlot(Loadout loadout, GridShape grid, int x, int y, int count,
            Func<string, ItemDrop.ItemData> template, out string why)
        {
            why = null;
            if (loadout == null)
            {
                return null;
            }
            if (!Takes(grid, x, y, ItemDrop.ItemData.ItemType.Consumable))
            {
                why = grid.SlotAt(x, y) != null
                    ? "The " + grid.SlotAt(x, y) + " slot doesn't take a food slot."
                    : "There's no cell there.";
                return null;
            }
            Loadout copy = loadout.Clone();
            LoadoutItem item = At(copy, grid, x, y);
            LoadoutItem slot = new LoadoutItem();
            if (item != null)
            {
                if (item.Food != null)
                {
                    why = "That cell is a food slot already.";
                    return null;
                }
                ItemDrop.ItemData food = template?.Invoke(item.Prefab);
                if (!Outfitter.Equip.FoodPick.IsFood(food))
                {
                    why = "Only an empty cell or a food can become a food slot.";
                    return null;
                }
                foreach (LoadoutItem other in copy.Items)
                {
                    ItemDrop.ItemData held = !ReferenceEquals(other, item) && other.Food == null ? template(other.Prefab) : null;
                    if (held != null && held.m_shared.m_name == food.m_shared.m_name)
                    {
                        why = "Another cell of this loadout holds this food too, which would keep the slot from ever taking it: take that one out first.";
                        return null;
                    }
                }
                slot.Food = FoodRule.OnlyThis(item.Prefab);
                slot.Count = item.Count;
            }
            else
            {
                if (loadout.Items.Count >= Loadout.MaxItems)
                {
                    why = "A loadout holds at most " + Loadout.MaxItems + " items.";
                    return null;
                }
                slot.Food = FoodRule.AnyFood();
                slot.Count = count;
            }
            if (copy.FoodSlots >= Loadout.MaxFoodSlots)
            {
                why = "A loadout holds at most " + Loadout.MaxFoodSlots + " food slots.";
                return null;
            }
            slot.Count = System.Math.Max(1, System.Math.Min(slot.Count, FoodRule.MaxCount));
            Places.Of(x, y, grid, slot);
            if (item != null)
            {
                copy.Items[copy.Items.IndexOf(item)] = slot;
            }
            else
            {
                copy.Items.Add(slot);
            }
            return copy;
        }

        // The copy of a loadout with a rule set on one of its food slots; or null, saying why, where the
        // cell is not a food slot or the rule is not valid. A rule on identical terms comes back null too.
        internal static Loadout SetFoodRule(Loadout loadout, GridShape grid, int x, int y, FoodRule rule, out string why)
        {
            why = null;
            Loadout copy = loadout?.Clone();
            LoadoutItem item = At(copy, grid, x, y);
            if (item?.Food == null)
            {
                why = "That cell isn't a food slot.";
                return null;
            }
            if (rule == null)
            {
                return null;
            }
            why = rule.WhyNotValid();
            if (why != null)
            {
                return null;
            }
            if (item.Food.SameAs(rule))
            {
                return null;
            }
            item.Food = rule.Clone();
            return copy;
        }

        // Every food among a set of item templates keyed by prefab name, each with its health, stamina
        // and eitr; the first of each prefab name is kept. Empty when none are given.
        internal static List<FoodInfo> FoodsAmong(IEnumerable<KeyValuePair<string, ItemDrop.ItemData>> templates)
        {
            List<FoodInfo> foods = new List<FoodInfo>();
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            if (templates == null)
            {
                return foods;
            }
            foreach (KeyValuePair<string, ItemDrop.ItemData> pair in templates)
            {
                if (string.IsNullOrEmpty(pair.Key) || !FoodPick.IsFood(pair.Value) || !taken.Add(pair.Key))
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = pair.Value.m_shared;
                foods.Add(new FoodInfo
                {
                    Prefab = pair.Key,
                    Template = pair.Value,
                    Health = shared.m_food,
                    Stamina = shared.m_foodStamina,
                    Eitr = shared.m_foodEitr
                });
            }
            return foods;
        }

        internal static bool Stackable(ItemDrop.ItemData template) =>
            template != null && template.m_shared.m_maxStackSize > 1;

        private static int Clamp(int count, ItemDrop.ItemData template) =>
            System.Math.Max(1, System.Math.Min(count, System.Math.Max(1, template.m_shared.m_maxStackSize)));

        // The types placed from the top of the grid down by the free-cell scan: held gear, utility
        // pieces, trinkets and miscellaneous items. Everything else is placed from the bottom up.
        private static bool TopFirst(ItemDrop.ItemData.ItemType type) =>
            type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow ||
            type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
            type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool ||
            type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Utility ||
            type == ItemDrop.ItemData.ItemType.Misc || type == ItemDrop.ItemData.ItemType.Trinket;

        // The item type of a stored item by its template; a food slot counts as a consumable, and an item
        // the catalogue no longer lists as miscellaneous.
        private static ItemDrop.ItemData.ItemType TypeOf(LoadoutItem item, Func<string, ItemDrop.ItemData> template)
        {
            if (item.Food != null)
            {
                return ItemDrop.ItemData.ItemType.Consumable;
            }
            ItemDrop.ItemData data = template?.Invoke(item.Prefab);
            return data == null ? ItemDrop.ItemData.ItemType.Misc : data.m_shared.m_itemType;
        }

        // Where an item wears when put on: the body place its type fits, where nothing else wears it,
        // else a hand that is free and pairs with what the other hand holds; None where there is no such
        // place. When a one-handed weapon joins a torch held alone in the right hand, the torch is
        // handed back to move to the left.
        internal static WornAs FreeWear(Loadout loadout, ItemDrop.ItemData.ItemType type, out LoadoutItem torchMovesLeft)
        {
            torchMovesLeft = null;
            WornAs body = Matching.BodyPlace(type);
            if (body != WornAs.None)
            {
                foreach (LoadoutItem item in loadout.Items)
                {
                    if (item.Worn == body)
                    {
                        return WornAs.None;
                    }
                }
                return body;
            }
            LoadoutItem rightItem = null;
            LoadoutItem leftItem = null;
            foreach (LoadoutItem item in loadout.Items)
            {
                if (item.Worn == WornAs.RightHand && rightItem == null)
                {
                    rightItem = item;
                }
                else if (item.Worn == WornAs.LeftHand && leftItem == null)
                {
                    leftItem = item;
                }
            }
            ItemDrop.ItemData.ItemType? right = rightItem == null ? null : HandType(rightItem);
            ItemDrop.ItemData.ItemType? left = leftItem == null ? null : HandType(leftItem);
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Torch:
                    return right == ItemDrop.ItemData.ItemType.OneHandedWeapon && left == null
                        ? WornAs.LeftHand
                        : right == null && (left == null || left == ItemDrop.ItemData.ItemType.Shield)
                        ? WornAs.RightHand
                        : WornAs.None;
                case ItemDrop.ItemData.ItemType.Shield:
                    return left == null && (right == null || right == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                        right == ItemDrop.ItemData.ItemType.Torch)
                        ? WornAs.LeftHand
                        : WornAs.None;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    if (right == ItemDrop.ItemData.ItemType.Torch && left == null)
                    {
                        torchMovesLeft = rightItem;
                        return WornAs.RightHand;
                    }
                    return right == null && (left == null || left == ItemDrop.ItemData.ItemType.Shield ||
                        left == ItemDrop.ItemData.ItemType.Torch)
                        ? WornAs.RightHand
                        : WornAs.None;
                // Two-handed items take both hands, or none where one hand is taken.
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Tool:
                    return right == null && left == null ? WornAs.RightHand : WornAs.None;
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return right == null && left == null ? WornAs.LeftHand : WornAs.None;
                default:
                    return WornAs.None;
            }
        }

        // The hand kind of a stored item by its template; an item the catalogue no longer lists counts
        // as a one-handed weapon.
        private static ItemDrop.ItemData.ItemType HandType(LoadoutItem item)
        {
            ItemDrop.ItemData data = TemplateOf(item.Prefab);
            return data == null ? ItemDrop.ItemData.ItemType.OneHandedWeapon : data.m_shared.m_itemType;
        }

        private static void Unwear(Loadout loadout, GridShape grid, WornAs body, bool keepSlot, LoadoutItem except = null)
        {
            foreach (LoadoutItem item in loadout.Items)
            {
                if (item != except && item.Worn == body && !(keepSlot && InGearSlotHere(item, grid)))
                {
                    item.Worn = WornAs.None;
                }
            }
        }

        // The template of a stored prefab from the catalogue; replaceable, so the part that decides
        // things can be tested without the catalogue.
        internal static Func<string, ItemDrop.ItemData> TemplateOf = prefab => Codes.Template(prefab);
    }
}
