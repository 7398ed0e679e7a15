/*
 * Plans how many units of each item go to which chest, working on copies so no real chest changes.
 * Each Chest becomes a Room holding cloned stacks and a count of empty cells. Plan runs PlanTier
 * once per candidate tier, so every item's first-choice chests are tried before anyone's
 * second-choice ones. Within a tier, TopUp fills matching partial stacks and IntoEmptyCell opens a
 * new stack, and each records Put entries in the order they are decided.
 */
using System;
using System.Collections.Generic;

namespace DrareVex.Chests
{
    internal static class StackPlanner
    {
        /// <summary>
        /// Amount is the units to place, or the units present for a chest's stack; a MaxStack of 1
        /// or less means the item never shares a stack.
        /// </summary>
        internal sealed class Item
        {
            internal string Name;
            internal int Quality;
            internal int WorldLevel;
            internal int Amount;
            internal int MaxStack = 1;
        }

        internal sealed class Chest
        {
            /// <summary>
            /// Total slots; the filled ones are the entries in Stacks.
            /// </summary>
            internal int Cells;
            internal readonly List<Item> Stacks = new List<Item>();
        }

        internal sealed class Put
        {
            /// <summary>
            /// Indices into the items and chests lists passed to Plan; TopUpOnly is true when the
            /// units only topped up existing stacks.
            /// </summary>
            internal int Item;
            internal int Chest;
            internal int Amount;
            internal bool TopUpOnly;
        }

        internal static List<Put> Plan(IList<Item> items, IList<Chest> chests, Func<int, IList<int>> candidates, bool topUpFirst)
        {
            // Single-tier form, in which each item has one candidate list.
            return Plan(items, chests, delegate(int item) { return new IList<int>[] { candidates(item) }; }, topUpFirst);
        }

        internal static List<Put> Plan(IList<Item> items, IList<Chest> chests, Func<int, IList<IList<int>>> tiers, bool topUpFirst)
        {
            List<Room> model = new List<Room>();
            foreach (Chest chest in chests)
            {
                model.Add(new Room(chest));
            }
            int[] left = new int[items.Count];
            int deepest = 0;
            for (int item = 0; item < items.Count; item++)
            {
                // Negative amounts plan nothing.
                left[item] = Math.Max(0, items[item].Amount);
                // The number of tiers is the longest list any item has.
                deepest = Math.Max(deepest, tiers(item).Count);
            }
            List<Put> plan = new List<Put>();
            for (int tier = 0; tier < deepest; tier++)
            {
                // Copied so the delegate reads this pass's tier; items without that tier get no
                // candidates.
                int depth = tier;
                PlanTier(plan, model, items, left, delegate (int item) { return depth < tiers(item).Count ? tiers(item)[depth] : Array.Empty<int>(); }, topUpFirst);
            }
            return plan;
        }

        private sealed class Room
        {
            private readonly List<Item> stacks = new List<Item>();

            internal Room(Chest chest)
            {
                foreach (Item stack in chest.Stacks)
                {
                    stacks.Add(new Item { Name = stack.Name, Quality = stack.Quality, WorldLevel = stack.WorldLevel, Amount = stack.Amount, MaxStack = stack.MaxStack });
                }
                // Slots not already used by a stack, never below zero.
                EmptyCells = Math.Max(0, chest.Cells - chest.Stacks.Count);
            }

            internal int EmptyCells { get; private set; }

            internal int FreeSpace(Item like)
            {
                // Unstackable items cannot top up anything.
                if (like.MaxStack <= 1)
                {
                    return 0;
                }
                int space = 0;
                foreach (Item stack in stacks)
                {
                    // Matching means the same name, quality and world level, and full stacks add
                    // nothing; stacks of 30 and 45 with a max of 50 leave 25.
                    if (Same(stack, like) && stack.Amount < stack.MaxStack)
                    {
                        space += stack.MaxStack - stack.Amount;
                    }
                }
                return space;
            }

            internal void Fill(Item like, int amount)
            {
                // Fills matching stacks in order until the amount is used up; callers pass no more
                // than FreeSpace.
                foreach (Item stack in stacks)
                {
                    if (amount <= 0)
                    {
                        break;
                    }
                    if (!Same(stack, like) || stack.Amount >= stack.MaxStack)
                    {
                        continue;
                    }
                    int give = Math.Min(amount, stack.MaxStack - stack.Amount);
                    stack.Amount += give;
                    amount -= give;
                }
            }

            internal void NewStack(Item like, int amount)
            {
                stacks.Add(new Item { Name = like.Name, Quality = like.Quality, WorldLevel = like.WorldLevel, Amount = amount, MaxStack = like.MaxStack });
                // Uses up one empty cell; callers check EmptyCells first.
                EmptyCells--;
            }

            private static bool Same(Item a, Item b)
            {
                return a.Name == b.Name && a.Quality == b.Quality && a.WorldLevel == b.WorldLevel;
            }
        }

        private static void PlanTier(List<Put> plan, List<Room> model, IList<Item> items, int[] left, Func<int, IList<int>> candidates, bool topUpFirst)
        {
            // Top-up-first runs a whole pass that only tops up existing stacks for every item
            // before any item may open a new cell.
            if (topUpFirst)
            {
                for (int item = 0; item < items.Count; item++)
                {
                    foreach (int position in candidates(item))
                    {
                        if (left[item] <= 0)
                        {
                            break;
                        }
                        TopUp(plan, model[position], items[item], item, position, left);
                    }
                }
                for (int item = 0; item < items.Count; item++)
                {
                    foreach (int position in candidates(item))
                    {
                        if (left[item] <= 0)
                        {
                            break;
                        }
                        TopUp(plan, model[position], items[item], item, position, left);
                        // Each chest visit opens at most one new stack.
                        IntoEmptyCell(plan, model[position], items[item], item, position, left);
                    }
                }
                return;
            }
            for (int item = 0; item < items.Count; item++)
            {
                foreach (int position in candidates(item))
                {
                    if (left[item] <= 0)
                    {
                        break;
                    }
                    // Without top-up-first, each chest visit tops up and then opens one stack, and
                    // Merge folds the resulting puts into one.
                    int before = left[item];
                    TopUp(plan, model[position], items[item], item, position, left);
                    IntoEmptyCell(plan, model[position], items[item], item, position, left);
                    Merge(plan, item, position, before - left[item]);
                }
            }
        }

        private static void TopUp(List<Put> plan, Room room, Item item, int i, int c, int[] left)
        {
            int space = room.FreeSpace(item);
            int amount = Math.Min(left[i], space);
            if (amount <= 0)
            {
                return;
            }
            room.Fill(item, amount);
            left[i] -= amount;
            plan.Add(new Put { Item = i, Chest = c, Amount = amount, TopUpOnly = true });
        }

        private static void IntoEmptyCell(List<Put> plan, Room room, Item item, int i, int c, int[] left)
        {
            if (left[i] <= 0 || room.EmptyCells <= 0)
            {
                return;
            }
            // A full stack or the remainder, at least 1; with 120 left and MaxStack 50, this visit
            // places 50 and leaves 70 for the next candidate.
            int portion = Math.Min(left[i], Math.Max(1, item.MaxStack));
            room.NewStack(item, portion);
            left[i] -= portion;
            plan.Add(new Put { Item = i, Chest = c, Amount = portion, TopUpOnly = false });
        }

        private static void Merge(List<Put> plan, int i, int c, int moved)
        {
            // Counts the trailing run of puts for this item and chest.
            int last = 0;
            while (last < plan.Count)
            {
                Put put = plan[plan.Count - 1 - last];
                if (put.Item != i || put.Chest != c)
                {
                    break;
                }
                last++;
            }
            // A single put needs no merge, and when nothing moved there is nothing to fold.
            if (last <= 1 || moved <= 0)
            {
                return;
            }
            // The run becomes one put carrying the units moved in this visit, marked as not top-up
            // only.
            plan.RemoveRange(plan.Count - last, last);
            plan.Add(new Put { Item = i, Chest = c, Amount = moved, TopUpOnly = false });
        }
    }
}
