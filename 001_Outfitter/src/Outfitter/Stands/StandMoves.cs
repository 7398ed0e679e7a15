using System;
using System.Collections.Generic;
using Outfitter.Equip;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    internal sealed class Moved
    {
        internal int Place;
        internal ItemDrop.ItemData Item;
        internal int Amount;

        /// <summary>
        /// How much of the amount arrived in the inventory, and in which of its stacks.
        /// </summary>
        internal int Arrived;
        internal readonly Dictionary<ItemDrop.ItemData, int> Grew = new Dictionary<ItemDrop.ItemData, int>();
        internal Dictionary<ItemDrop.ItemData, int> Before;
    }

    /// <summary>
    /// Taking what's hanging on a stand off it into a carried inventory, and putting things
    /// back when a change fails. Every copy here is measured rather than assumed.
    /// </summary>
    internal static class StandMoves
    {
        /// <summary>
        /// Moves every single item hanging on the stand into the inventory. Returns each one
        /// with where it came from, or null having taken all of them back out of the inventory
        /// when any of them didn't fit in whole.
        /// </summary>
        internal static List<Moved> TakeAll(IStand stand, Inventory inventory, out int needed, out int unreadable)
        {
            return TakeAll(stand, inventory, null, out needed, out unreadable);
        }

        internal static List<Moved> TakeAll(IStand stand, Inventory inventory, ICollection<int> only,
            out int needed, out int unreadable)
        {
            needed = 0;
            unreadable = 0;
            List<KeyValuePair<int, ItemDrop.ItemData>> singles = new List<KeyValuePair<int, ItemDrop.ItemData>>();
            for (int i = 0; i < stand.Places; i++)
            {
                if (!stand.Has(i))
                {
                    continue;
                }
                if (only != null && !only.Contains(i))
                {
                    continue;
                }
                ItemDrop.ItemData item = stand.Read(i);
                if (!OneOf(item))
                {
                    unreadable++;
                    continue;
                }
                singles.Add(new KeyValuePair<int, ItemDrop.ItemData>(i, item));
            }
            needed = singles.Count;

            List<Moved> moved = new List<Moved>();
            bool done = false;
            try
            {
                foreach (KeyValuePair<int, ItemDrop.ItemData> single in singles)
                {
                    Moved taken = new Moved { Place = single.Key, Item = single.Value, Amount = single.Value.m_stack };
                    moved.Add(taken);
                    if (!Add(inventory, taken))
                    {
                        for (int i = moved.Count - 1; i >= 0; i--)
                        {
                            TakeBack(inventory, moved[i]);
                        }
                        done = true;
                        return null;
                    }
                }
                foreach (Moved taken in moved)
                {
                    stand.Clear(taken.Place);
                    stand.Show(taken.Place);
                }
                done = true;
                return moved;
            }
            finally
            {
                if (!done)
                {
                    foreach (Moved taken in moved)
                    {
                        Settle(stand, inventory, taken);
                    }
                }
            }
        }

        internal static bool OneOf(ItemDrop.ItemData item)
        {
            return item != null && item.m_stack == 1;
        }

        /// <summary>
        /// Puts the piece in the inventory, measuring what came of it. Anything measured is
        /// taken back and false returned when less than the whole amount arrived.
        /// </summary>
        internal static bool Add(Inventory inventory, Moved moved)
        {
            ItemDrop.ItemData item = moved.Item;
            moved.Before = Kind(inventory, item);
            try
            {
                inventory.AddItem(item);
            }
            finally
            {
                Measure(inventory, moved);
            }
            if (moved.Arrived >= moved.Amount)
            {
                return true;
            }
            TakeBack(inventory, moved);
            item.m_stack = moved.Amount;
            return false;
        }

        /// <summary>
        /// <see cref="Add(Inventory, Moved)"/> for an item taken off the given place; null
        /// unless all of it arrived.
        /// </summary>
        internal static Moved Add(Inventory inventory, ItemDrop.ItemData item, int place)
        {
            Moved moved = new Moved { Place = place, Item = item, Amount = item.m_stack };
            if (!Add(inventory, moved))
            {
                return null;
            }
            return moved;
        }

        private static void Measure(Inventory inventory, Moved moved)
        {
            moved.Grew.Clear();
            moved.Arrived = 0;
            ItemDrop.ItemData item = moved.Item;
            if (Matching.Single(item))
            {
                // A single counts as arrived only when the inventory holds that very object.
                if (inventory.ContainsItem(item))
                {
                    moved.Grew[item] = 1;
                    moved.Arrived = 1;
                }
                return;
            }
            foreach (KeyValuePair<ItemDrop.ItemData, int> now in Kind(inventory, item))
            {
                moved.Before.TryGetValue(now.Key, out int before);
                int grew = now.Value - before;
                if (grew <= 0)
                {
                    continue;
                }
                int counted = Math.Min(grew, moved.Amount - moved.Arrived);
                if (counted > 0)
                {
                    moved.Grew[now.Key] = counted;
                    moved.Arrived += counted;
                }
            }
        }

        internal static void TakeBack(Inventory inventory, Moved moved)
        {
            foreach (KeyValuePair<ItemDrop.ItemData, int> grew in new List<KeyValuePair<ItemDrop.ItemData, int>>(moved.Grew))
            {
                int count = Math.Min(grew.Value, grew.Key.m_stack);
                if (inventory.ContainsItem(grew.Key) && count > 0)
                {
                    inventory.RemoveItem(grew.Key, count);
                }
                moved.Grew.Remove(grew.Key);
                moved.Arrived -= grew.Value;
            }
            moved.Arrived = 0;
        }

        /// <summary>
        /// Reconciles a taking that was interrupted by an exception: measures what reached the
        /// inventory, and clears the place when anything did. Never throws.
        /// </summary>
        private static void Settle(IStand stand, Inventory inventory, Moved moved)
        {
            try
            {
                if (moved.Before != null)
                {
                    Measure(inventory, moved);
                }
                if (moved.Arrived <= 0)
                {
                    return;
                }
                stand.Clear(moved.Place);
                stand.Show(moved.Place);
            }
            catch (Exception)
            {
            }
        }

        internal static Dictionary<ItemDrop.ItemData, int> Kind(Inventory inventory, ItemDrop.ItemData item)
        {
            Dictionary<ItemDrop.ItemData, int> counted = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                if (stack == item || (stack.m_shared.m_name == item.m_shared.m_name
                    && stack.m_quality == item.m_quality && stack.m_worldLevel == item.m_worldLevel))
                {
                    counted[stack] = stack.m_stack;
                }
            }
            return counted;
        }

        private static int Carried(Inventory inventory, ItemDrop.ItemData item, bool byObject)
        {
            if (item == null)
            {
                return 0;
            }
            if (byObject)
            {
                return inventory.ContainsItem(item) ? 1 : 0;
            }
            int total = 0;
            foreach (int count in Kind(inventory, item).Values)
            {
                total += count;
            }
            return total;
        }

        /// <summary>
        /// Hangs a carried item on the place, unequipping it first. Whatever already hung there
        /// is taken into the inventory first and returned as stray; blocked says that it
        /// couldn't be, in which case nothing was hung.
        /// </summary>
        internal static bool Hang(IStand stand, int place, ItemDrop.ItemData item, IWearer wearer, bool effects,
            out Moved stray)
        {
            return Hang(stand, place, item, wearer, effects, out stray, out _);
        }

        internal static bool Hang(IStand stand, int place, ItemDrop.ItemData item, IWearer wearer, bool effects,
            out Moved stray, out bool blocked)
        {
            stray = null;
            blocked = false;
            Inventory inventory = wearer.Inventory;
            if (item == null || !inventory.ContainsItem(item) || place < 0 || place >= stand.Places)
            {
                return false;
            }
            if (stand.Has(place))
            {
                stray = TakeOne(stand, place, inventory);
                if (stray == null)
                {
                    blocked = true;
                    return false;
                }
            }
            return WriteThenRemove(stand, place, item, item, wearer, true, effects);
        }

        /// <summary>
        /// Takes the single item off the place into the inventory and clears the place. Null
        /// unless it all arrived.
        /// </summary>
        internal static Moved TakeOne(IStand stand, int place, Inventory inventory)
        {
            if (!stand.Has(place))
            {
                return null;
            }
            ItemDrop.ItemData held = stand.Read(place);
            if (!OneOf(held))
            {
                return null;
            }
            Moved moved = new Moved { Place = place, Item = held, Amount = held.m_stack };
            bool done = false;
            try
            {
                if (!Add(inventory, moved))
                {
                    return null;
                }
                stand.Clear(place);
                stand.Show(place);
                done = true;
                return moved;
            }
            finally
            {
                if (!done && moved.Before != null)
                {
                    Settle(stand, inventory, moved);
                }
            }
        }

        /// <summary>
        /// Puts a taken item back on its place, or on another place that fits it when its own
        /// is taken meanwhile, out of a free carried stack of it. False when there's no place
        /// or no such stack.
        /// </summary>
        internal static bool PutBack(IStand stand, Moved moved, IWearer wearer)
        {
            int place = stand.Has(moved.Place) ? stand.FitFor(moved.Item) : moved.Place;
            if (place < 0 || stand.Has(place))
            {
                return false;
            }
            ItemDrop.ItemData from = Source(moved, wearer);
            if (from == null)
            {
                return false;
            }
            return WriteThenRemove(stand, place, moved.Item, from, wearer, false, false);
        }

        /// <summary>
        /// Writes the item on the place, then removes one of the source stack from the
        /// inventory, unequipping it first when asked. The place is cleared again unless the
        /// inventory is then measured one fewer. True only when all of this turned out.
        /// </summary>
        private static bool WriteThenRemove(IStand stand, int place, ItemDrop.ItemData written, ItemDrop.ItemData from,
            IWearer wearer, bool unequip, bool effects)
        {
            Inventory inventory = wearer.Inventory;
            bool byObject = Matching.Single(from) || from.m_stack == 1;
            int before = Carried(inventory, from, byObject);

            bool letGo = false;
            bool removed = false;
            bool ok = false;
            bool succeeded = false;
            try
            {
                stand.Write(place, written);
                if (!stand.Has(place))
                {
                    return false;
                }
                wearer.ClearQueued(from);
                if (unequip)
                {
                    if (wearer.WornAs(from) != WornAs.None
                        || from == wearer.HiddenRight || from == wearer.HiddenLeft)
                    {
                        wearer.Unequip(from, effects);
                    }
                }
                letGo = true;
                removed = inventory.RemoveOneItem(from);
                ok = true;
            }
            finally
            {
                succeeded = (ok ? removed : letGo) && Carried(inventory, from, byObject) <= before - 1;
                if (!succeeded)
                {
                    try
                    {
                        stand.Clear(place);
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    stand.Show(place);
                }
                catch (Exception)
                {
                }
            }
            return succeeded;
        }

        /// <summary>
        /// Moves a single item from a place of one stand to an empty place of another. The
        /// target place is cleared again unless the source place no longer holds anything.
        /// </summary>
        internal static bool Transfer(IStand from, int fromPlace, IStand to, int toPlace)
        {
            if (from == null || to == null || from.Key == to.Key
                || fromPlace < 0 || fromPlace >= from.Places || toPlace < 0 || toPlace >= to.Places
                || !from.Has(fromPlace) || to.Has(toPlace))
            {
                return false;
            }
            ItemDrop.ItemData item = from.Read(fromPlace);
            if (!OneOf(item))
            {
                return false;
            }
            bool letGo = false;
            bool succeeded = false;
            try
            {
                to.Write(toPlace, item);
                letGo = to.Has(toPlace);
                if (!letGo)
                {
                    return false;
                }
                from.Clear(fromPlace);
            }
            finally
            {
                succeeded = letGo && !Holds(from, fromPlace);
                if (!succeeded)
                {
                    try
                    {
                        to.Clear(toPlace);
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    from.Show(fromPlace);
                    to.Show(toPlace);
                }
                catch (Exception)
                {
                }
            }
            return succeeded;
        }

        /// <summary>
        /// Whether the stand still says it holds anything on the place. A stand that can no
        /// longer be read is taken as holding.
        /// </summary>
        private static bool Holds(IStand stand, int place)
        {
            try
            {
                return stand.Valid && stand.Has(place);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The carried stack a piece goes back from: the moved item itself while it's free,
        /// else, unless it's a single, a stack it grew or any stack of its kind that's free.
        /// Free means carried, not worn, not hidden and not queued. Null when there's none.
        /// </summary>
        private static ItemDrop.ItemData Source(Moved moved, IWearer wearer)
        {
            Inventory inventory = wearer.Inventory;
            bool Free(ItemDrop.ItemData stack)
            {
                return stack != null && inventory.ContainsItem(stack) && stack.m_stack >= 1
                    && wearer.WornAs(stack) == WornAs.None
                    && stack != wearer.HiddenRight && stack != wearer.HiddenLeft
                    && !wearer.Queued(stack);
            }
            if (Free(moved.Item))
            {
                return moved.Item;
            }
            if (Matching.Single(moved.Item))
            {
                return null;
            }
            foreach (ItemDrop.ItemData stack in moved.Grew.Keys)
            {
                if (Free(stack))
                {
                    return stack;
                }
            }
            foreach (ItemDrop.ItemData stack in Kind(inventory, moved.Item).Keys)
            {
                if (Free(stack))
                {
                    return stack;
                }
            }
            return null;
        }
    }
}
