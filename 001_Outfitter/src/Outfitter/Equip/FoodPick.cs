using System;
using System.Collections.Generic;
using ItemData = ItemDrop.ItemData;
using Outfitter.Loadouts;

namespace Outfitter.Equip
{
    internal sealed class FoodKind
    {
        internal string Name = string.Empty;
        internal string Prefab = string.Empty;
        internal ItemData Template;
        internal int Carried;
        internal int InChests;
        internal bool Named;
        internal int Total => Carried + InChests;
    }

    // A food slot names a dish by its criteria, not a particular item. Which dish a slot
    // resolves to is decided per fill, from the food carried and in the chests nearby.
    internal static class FoodPick
    {
        // What Best returns when the slots cannot all be placed.
        internal const long Infeasible = long.MinValue / 4;

        // An item counts as food when it is a consumable that fills health.
        internal static bool IsFood(ItemData template)
        {
            var shared = template?.m_shared;
            return shared != null && shared.m_itemType == ItemData.ItemType.Consumable && shared.m_food > 0f;
        }

        internal static float Stat(ItemData template, FoodStat stat)
        {
            var shared = template.m_shared;
            switch (stat)
            {
                case FoodStat.Health:  return shared.m_food;
                case FoodStat.Stamina: return shared.m_foodStamina;
                case FoodStat.Eitr:    return shared.m_foodEitr;
                default:               return shared.m_food + shared.m_foodStamina + shared.m_foodEitr;
            }
        }

        // Whether a food meets its slot — its ticked list, or its stat ranges.
        internal static bool Meets(FoodRule rule, string prefab, ItemData template)
        {
            if (rule == null || !IsFood(template)) return false;

            if (rule.Mode == FoodMode.FromList) return prefab != null && rule.Foods.Contains(prefab);

            var shared = template.m_shared;
            return rule.Health.Holds(shared.m_food)
                && rule.Stamina.Holds(shared.m_foodStamina)
                && rule.Eitr.Holds(shared.m_foodEitr);
        }

        // How much a dish is worth by the rule's stat — higher is better whatever the
        // direction, so preferring the least negates it.
        internal static double Worth(FoodRule rule, ItemData template)
        {
            var value = Stat(template, rule.Of);
            return rule.Prefer == FoodPrefer.Least ? -value : value;
        }

        // What a food slot wants carried: its count, capped by the food's own stack, and at
        // least one.
        internal static int Target(LoadoutItem slot, ItemData template)
            => Math.Max(1, Math.Min(slot.Count, Math.Max(1, template.m_shared.m_maxStackSize)));

        // How much of this food is enough: the target, or for the first kind of rule the
        // stated bar when that is lower.
        internal static int Enough(LoadoutItem slot, ItemData template, int statAtLeast)
        {
            var limit = Target(slot, template);
            return slot.Food != null && slot.Food.First == FoodFirst.Stat ? Math.Min(limit, Math.Max(1, statAtLeast)) : limit;
        }

        // Why no food nearby could be put on a slot: a list whose foods this game doesn't
        // have is a different fact from having them but none close.
        internal static string WhyNone(FoodRule rule, IEnumerable<FoodKind> kinds, Func<string, ItemData> templateOf)
        {
            if (rule.Mode == FoodMode.FromList)
            {
                if (rule.Foods.Count == 0) return "no food is ticked for it";

                var known = false;
                foreach (var prefab in rule.Foods) known |= IsFood(templateOf?.Invoke(prefab));
                if (!known) return "none of its foods is in your game";
            }

            foreach (var kind in kinds)
                if (kind.Total > 0 && Meets(rule, kind.Prefab, kind.Template))
                    return "every food nearby that meets it is already in this loadout";

            return "no food nearby meets it";
        }

        // What is eaten in each food slot, decided before equipping. Foods already chosen
        // for the request are used as they are; otherwise the first sixteen food slots share
        // the foods nearby that the loadout doesn't name, one kind per slot.
        internal static Dictionary<LoadoutItem, FoodChoice> Choose(PlanInput input)
        {
            const int MaxFoodSlots = 16;
            var result = new Dictionary<LoadoutItem, FoodChoice>();
            var slots = new List<LoadoutItem>();
            foreach (var item in input.Loadout.Items) if (item.Food != null) slots.Add(item);
            if (slots.Count == 0) return result;

            if (input.FoodsChosen != null)
            {
                foreach (var slot in slots)
                    result[slot] = input.FoodsChosen.TryGetValue(slot, out var chosen) && chosen != null
                        ? chosen
                        : new FoodChoice { Why = "no food nearby meets it" };
                return result;
            }

            var kinds = Kinds(input);
            var unnamed = kinds.FindAll(kind => !kind.Named);

            // A loadout fills at most sixteen food slots; the rest get none.
            var among = slots.Count > MaxFoodSlots
                ? slots.GetRange(0, MaxFoodSlots)
                : slots;
            var assigned = Assign(among, unnamed, input.Rules?.FoodStatAtLeast ?? 1);

            for (var index = 0; index < slots.Count; index++)
            {
                var kind = index < assigned.Length ? assigned[index] : null;
                result[slots[index]] = kind != null
                    ? new FoodChoice { Prefab = kind.Prefab, Template = kind.Template }
                    : new FoodChoice
                    {
                        Why = index < MaxFoodSlots
                            ? WhyNone(slots[index].Food, kinds, input.Template)
                            : $"a loadout fills at most {MaxFoodSlots} food slots",
                    };
            }
            return result;
        }

        // The food a loadout could draw on nearby, one kind per dish however many copies it
        // has or wherever it is, with how much is carried and how much is in the chests.
        internal static List<FoodKind> Kinds(PlanInput input)
        {
            // Foods the loadout names as ordinary items are marked, so food slots leave them be.
            var named = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in input.Loadout.Items)
            {
                var template = item.Food == null ? input.Template(item.Prefab) : null;
                if (template != null) named.Add(template.m_shared.m_name);
            }
            var prefabs = new Dictionary<ItemData.SharedData, string>();
            var byName = new Dictionary<string, FoodKind>(StringComparer.Ordinal);
            void See(ItemData item)
            {
                if (item == null || item.m_stack <= 0 || !IsFood(item)) return;
                if (!prefabs.TryGetValue(item.m_shared, out var key))
                    prefabs[item.m_shared] = key = input.PrefabOf(item);
                // The game's own template of the dish is what counts; an edible the game
                // doesn't know can't be eaten.
                var food = key != null ? input.Template(key) : null;
                if (!IsFood(food) || food.m_shared.m_name != item.m_shared.m_name) return;

                var name = food.m_shared.m_name;
                if (!byName.TryGetValue(name, out var seen) || string.CompareOrdinal(key, seen.Prefab) < 0)
                    byName[name] = new FoodKind { Name = name, Prefab = key, Template = food, Named = named.Contains(name) };
            }
            foreach (var item in input.Inventory.GetAllItems()) See(item);
            foreach (var view in input.Chests) if (view?.Contents != null) foreach (var item in view.Contents.GetAllItems()) See(item);

            var kinds = new List<FoodKind>(byName.Values);
            kinds.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

            var empty = new LoadoutItem();
            foreach (var kind in kinds)
            {
                var want = EquipPlanner.SlotWant(empty, kind.Prefab, kind.Template);
                foreach (var item in input.Inventory.GetAllItems())
                {
                    if (item.m_stack <= 0 || !EquipPlanner.SameKind(input, item, want) || !Matching.Answers(item, empty, input.Rules)) continue;
                    kind.Carried += item.m_stack;
                }
                foreach (var view in input.Chests)
                {
                    var content = view?.Contents;
                    if (content == null || !EquipPlanner.Allowed(input.Rules, view, kind.Template)) continue;

                    var chested = EquipPlanner.CountKey(content, want, input.Rules.WorldLevel);
                    // With leave-one on, one of each food stays in every chest.
                    if (input.Rules.LeaveOne && chested > 0) chested--;
                    kind.InChests += chested;
                }
            }
            return kinds;
        }

        // Gives each food slot the kind it will eat, as one assignment of distinct kinds.
        // Each slot takes the best worth level that still lets the whole assignment reach the
        // best total; within it, kinds are tried by name, preferring ones already carried.
        internal static FoodKind[] Assign(IList<LoadoutItem> slots, IList<FoodKind> kinds, int statAtLeast = 1)
        {
            var slotCount = slots.Count;
            var kindCount = kinds.Count;
            var result = new FoodKind[slotCount];
            if (slotCount == 0 || kindCount == 0) return result;

            var meets = slotCount + 1L;
            var weight = new long[slotCount, kindCount];
            var tiebreak = new long[slotCount, kindCount];
            for (var slot = 0; slot < slotCount; slot++)
            for (var kind = 0; kind < kindCount; kind++)
            {
                var food = kinds[kind];
                if (!Meets(slots[slot].Food, food.Prefab, food.Template) || food.Total <= 0)
                {
                    weight[slot, kind] = tiebreak[slot, kind] = -1;
                    continue;
                }
                // Whether the kind totals enough for what the slot wants.
                var enough = food.Total >= Enough(slots[slot], food.Template, statAtLeast) ? 1L : 0L;
                weight[slot, kind] = meets + enough;
                tiebreak[slot, kind] = meets * meets + meets * enough + (food.Carried > 0 ? 1L : 0L);
            }

            // Each slot in turn keeps its best worth level that still reaches the best total.
            var groups = new List<int>[slotCount];
            var used = new bool[kindCount];
            var bestTier = Best(weight, groups, 0, slotCount, used);
            for (var slot = 0; slot < slotCount; slot++)
            {
                groups[slot] = new List<int>();
                foreach (var level in Levels(slots[slot].Food, kinds, weight, slot))
                {
                    groups[slot] = level;
                    if (Best(weight, groups, 0, slotCount, used) == bestTier) break;
                    groups[slot] = new List<int>();
                }
            }
            for (var slot = 0; slot < slotCount; slot++)
                if (groups[slot].Count > 0)
                {
                    var best = Best(tiebreak, groups, slot, slotCount, used);
                    var ties = new List<int>(groups[slot]);
                    ties.Sort((a, b) => string.CompareOrdinal(kinds[a].Name, kinds[b].Name));
                    foreach (var kind in ties)
                    {
                        if (used[kind]) continue;
                        used[kind] = true;
                        if (tiebreak[slot, kind] + Best(tiebreak, groups, slot + 1, slotCount, used) == best)
                        {
                            result[slot] = kinds[kind];
                            break;
                        }
                        used[kind] = false;
                    }
                }
            return result;
        }

        // Which foods a slot can eat, one level per distinct worth, best first.
        static List<List<int>> Levels(FoodRule rule, IList<FoodKind> kinds, long[,] weight, int slot)
        {
            var levels = new List<List<int>>();
            var worths = new List<double>();
            for (var kind = 0; kind < kinds.Count; kind++)
            {
                if (weight[slot, kind] < 0) continue;
                var worth = Worth(rule, kinds[kind].Template);
                var at = worths.IndexOf(worth);
                if (at < 0) { worths.Add(worth); levels.Add(new List<int>()); at = levels.Count - 1; }
                levels[at].Add(kind);
            }

            var order = new List<int>();
            for (var level = 0; level < levels.Count; level++) order.Add(level);
            order.Sort((a, b) => worths[b].CompareTo(worths[a]));
            return order.ConvertAll(level => levels[level]);
        }

        // The best total weight of an assignment of the slots from 'from' on to kinds none of
        // which is 'taken'. 'group' limits what each slot may eat; a slot without a group
        // (null or empty) may also be left unfilled at no cost. Infeasible when a slot can't
        // be placed at all.
        internal static long Best(long[,] weight, List<int>[] group, int from, int n, bool[] taken)
        {
            // The cost of a pairing that may not be made: beyond any real weight, far from overflowing.
            const long Barred = 1L << 40;

            var freeSlots = n - from;
            if (freeSlots <= 0) return 0;

            var free = new List<int>();
            for (var kind = 0; kind < taken.Length; kind++)
                if (!taken[kind]) free.Add(kind);

            var columns = free.Count + freeSlots;
            var cost = new long[freeSlots + 1, columns + 1];
            for (var row = 1; row <= freeSlots; row++)
            {
                var list = group?[from + row - 1];
                for (var col = 1; col <= columns; col++)
                {
                    if (col > free.Count)
                    {
                        // A slot left unfilled: a dummy column of its own per slot, open only
                        // to a slot without a group.
                        cost[row, col] = col - free.Count == row && (list == null || list.Count == 0) ? 0 : Barred;
                    }
                    else
                    {
                        var kind = free[col - 1];
                        var w = weight[from + row - 1, kind];
                        cost[row, col] = w < 0 || list != null && !list.Contains(kind) ? Barred : -w;
                    }
                }
            }

            var match = Hungarian(cost, freeSlots, columns);
            var best = 0L;
            for (var row = 1; row <= freeSlots; row++)
            {
                var col = match[row];
                if (col < 1 || cost[row, col] >= Barred) return Infeasible;
                if (col <= free.Count) best -= cost[row, col];
            }
            return best;
        }

        // An assignment of rows to distinct columns minimising total cost — the classic
        // shortest-augmenting-path form, O(n²·m). Returns, per row, the column it took.
        static int[] Hungarian(long[,] cost, int rows, int cols)
        {
            const long Inf = long.MaxValue / 4;
            var u = new long[rows + 1]; var v = new long[cols + 1];
            var p = new int[cols + 1]; // p[column] = row assigned to it
            var way = new int[cols + 1];
            for (var i = 1; i <= rows; i++)
            {
                p[0] = i;
                var j0 = 0;
                var minv = new long[cols + 1];
                var used = new bool[cols + 1];
                for (var j = 0; j <= cols; j++) minv[j] = Inf;
                do
                {
                    used[j0] = true;
                    var i0 = p[j0];
                    var delta = Inf; var j1 = 0;
                    for (var j = 1; j <= cols; j++)
                    {
                        if (used[j]) continue;
                        var cur = cost[i0, j] - u[i0] - v[j];
                        if (cur < minv[j]) { minv[j] = cur; way[j] = j0; }
                        if (minv[j] < delta) { delta = minv[j]; j1 = j; }
                    }
                    for (var j = 0; j <= cols; j++)
                    {
                        if (used[j]) { u[p[j]] += delta; v[j] -= delta; }
                        else minv[j] -= delta;
                    }
                    j0 = j1;
                } while (p[j0] != 0);
                do { var j1 = way[j0]; p[j0] = p[j1]; j0 = j1; } while (j0 != 0);
            }
            var match = new int[rows + 1];
            for (var j = 1; j <= cols; j++) if (p[j] != 0) match[p[j]] = j;
            return match;
        }
    }
}
