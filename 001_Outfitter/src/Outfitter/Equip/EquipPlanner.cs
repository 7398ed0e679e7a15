/*
 * Plans how to bring the player's inventory in line with a loadout. Each loadout entry becomes a
 * want, which is met first from carried items, then from nearby chests. The planner then decides
 * which carried or worn items come off or are put away. Plan runs these phases in a fixed order
 * over one shared `used` map, which records how many units of each carried item are already
 * counted, so a later phase only claims what earlier ones left. Fit then trims chest takes to the
 * room in the bag. Trimming can empty a place, so KeptOn, DecideWhatGoes and Fit repeat until no
 * new worn item needs keeping.
 */
using System;
using System.Collections.Generic;
using Outfitter.Loadouts;
using UnityEngine;
using LoadoutItem = Outfitter.Loadouts.LoadoutItem;

namespace Outfitter.Equip
{
    internal static class EquipPlanner
    {
        internal static EquipPlan Plan(PlanInput input)
        {
            EquipPlan plan = new EquipPlan();
            EquipRules rules = input.Rules;
            // A separate list of the carried items; its order decides which matching carried item
            // OwnCells claims first.
            List<ItemDrop.ItemData> carried = new List<ItemDrop.ItemData>(input.Inventory.GetAllItems());
            // Maps a carried item to how many of its units some want has claimed; for gear the
            // value is 1 and only its presence matters.
            Dictionary<ItemDrop.ItemData, int> used = new Dictionary<ItemDrop.ItemData, int>();

            // In SwapGearOnly mode no food is chosen, so MakeWants finds nothing in plan.Foods and
            // builds no food wants.
            if (rules.Mode != EquipMode.SwapGearOnly)
                foreach (KeyValuePair<LoadoutItem, FoodChoice> pair in FoodPick.Choose(input))
                    plan.Foods[pair.Key] = pair.Value;

            MakeWants(input, plan);

            // First pass, in OrderOf order (worn gear, other gear, stacks): worn gear gets the
            // first pick of carried copies before other gear of the same kind.
            foreach (Want want in Ordered(plan.Wants))
            {
                // FoodWant already set Missing and Why for a food slot with nothing chosen.
                if (want.Template == null && want.IsFoodSlot) continue;
                if (want.Template == null)
                {
                    want.Missing = want.Count;
                    want.Why = "not in your game";
                }
                else if (want.Gear)
                {
                    // Only one carried copy can meet a gear want; marking it in `used` keeps a
                    // later want of the same kind from picking it again.
                    ItemDrop.ItemData worn = BestCarried(input, want, carried, used);
                    if (worn != null)
                    {
                        used[worn] = 1;
                        want.Have.Add(new Use { Item = worn, Amount = 1 });
                        want.HaveCount = 1;
                    }
                }
                else
                    OwnCells(input, want, carried, used);
            }

            // Loose stacks are drawn on only after every want has claimed its saved-cell units, so
            // an earlier want can't use up units that sit in a later want's saved cell.
            foreach (Want want in Ordered(plan.Wants))
                if (want.Template != null && !want.Gear && want.HaveCount < want.Count)
                    UseStacks(input, want, carried, used);

            // alreadyChosen stops two gear wants from taking the same chest item; alreadyTaken
            // counts per chest and key, so stack wants that share a key share that chest's supply.
            HashSet<ItemDrop.ItemData> alreadyChosen = new HashSet<ItemDrop.ItemData>();
            Dictionary<ChestView, Dictionary<string, int>> alreadyTaken = new Dictionary<ChestView, Dictionary<string, int>>();

            foreach (Want want in Ordered(plan.Wants))
            {
                int needed = want.Count - want.HaveCount;
                if (want.Template == null || needed <= 0) continue;

                if (want.Gear)
                    PlanGear(input, want, alreadyChosen);
                else
                    PlanStackable(input, want, needed, alreadyTaken);

                // Why is left as it is when PlanGear already gave a more specific reason.
                want.Missing = MissingOf(input, want);
                if (want.Missing > 0 && want.Why == null)
                    want.Why = NotEnough(rules, want.TakeCount > 0);
            }

            // The first keep set holds worn items whose place has no piece coming from either the
            // bag or the chests.
            HashSet<ItemDrop.ItemData> keep = KeptOn(input, plan, carried, used);
            DecideWhatGoes(input, plan, carried, used, keep);

            // Fitting may leave places empty; what then stays on is kept
            // and the decision is made again.
            List<KeyValuePair<Take, int>> planned = new List<KeyValuePair<Take, int>>();
            foreach (Take take in TakeOrder(input, plan))
                planned.Add(new KeyValuePair<Take, int>(take, take.Amount));
            Fit(input, plan);

            // Each round adds to keep the worn items whose place the last Fit left empty. The loop
            // stops when a round finds nothing new, or after 8 rounds.
            for (int round = 0; round < 8; round++)
            {
                HashSet<ItemDrop.ItemData> onNow = KeptOn(input, plan, carried, used);
                if (onNow.IsSubsetOf(keep)) break;
                keep.UnionWith(onNow);
                DecideWhatGoes(input, plan, carried, used, keep);
                Fit(input, plan);
            }

            plan.CellsShort = CellsShort(input, plan, planned);

            // Takes are ordered again after the final DecideWhatGoes, because the places freed by
            // items going away decide the order.
            plan.Takes.AddRange(TakeOrder(input, plan));
            // Each chest is listed once, in the order its first take appears.
            foreach (Take take in plan.Takes)
                if (!plan.TakeChests.Contains(take.Chest)) plan.TakeChests.Add(take.Chest);

            plan.HandsChange = HandsChange(input, plan);
            // NoChests is true when the plan neither takes from nor puts away into any chest.
            plan.NoChests = plan.Takes.Count == 0 && plan.Aways.Count == 0;
            return plan;
        }

        /// <summary>
        /// Returns how many units are still short after carried and chest units are counted. A food
        /// slot whose first entry ranks by stat is treated as met once the count reaches
        /// FoodPick.Enough. For example, with Count 10, 6 counted and Enough returning 5, the
        /// result is 0, not 4.
        /// </summary>
        internal static int MissingOf(PlanInput input, Want want)
        {
            int counted = want.HaveCount + want.TakeCount;
            int missing = want.Count - counted;
            if (missing > 0 && want.IsFoodSlot && want.Template != null
                && want.First.Food.First == FoodFirst.Stat
                && counted >= FoodPick.Enough(want.First, want.Template, input.Rules.FoodStatAtLeast))
                    return 0;
            return missing;
        }

        /// <summary>
        /// `some` is true when part of the amount was found, which picks the "not enough" wording
        /// over the "none" wording.
        /// </summary>
        private static string NotEnough(EquipRules rules, bool some)
        {
            if (rules.FetchFrom == FetchFrom.SetUpChestsOnly)
                return some ? "not enough in the chests set up for it" : "none in the chests set up for it";
            return some ? "not enough nearby" : "none nearby";
        }

        /// <summary>
        /// True when the plan touches either hand. That happens when a hand want takes from a
        /// chest, when a carried piece picked for a hand isn't in that hand now, or when something
        /// taken off is held in a hand.
        /// </summary>
        private static bool HandsChange(PlanInput input, EquipPlan plan)
        {
            foreach (Want want in plan.Wants)
            {
                if (want.Worn != WornAs.RightHand && want.Worn != WornAs.LeftHand) continue;
                if (want.TakeCount > 0) return true;
                foreach (Use use in want.Have)
                    if (WornNow(input, use.Item) != want.Worn) return true;
            }
            foreach (ItemDrop.ItemData item in plan.TakeOff)
            {
                WornAs where = WornNow(input, item);
                if (where == WornAs.RightHand || where == WornAs.LeftHand) return true;
            }
            return false;
        }

        // When topping up exactly, stackables of one prefab and level share
        // a single want that asks for their total.
        private static void MakeWants(PlanInput input, EquipPlan plan)
        {
            EquipRules rules = input.Rules;
            Dictionary<string, Want> recipes = new Dictionary<string, Want>();

            foreach (LoadoutItem li in input.Loadout.Items)
            {
                // A food entry becomes a want only if FoodPick gave it an entry in plan.Foods.
                if (li.Food != null)
                {
                    FoodChoice food;
                    if (plan.Foods.TryGetValue(li, out food)) plan.Wants.Add(FoodWant(li, food));
                    continue;
                }
                ItemDrop.ItemData template = input.Template(li.Prefab);
                // SwapGearOnly drops known non-gear items, but keeps entries with no template so
                // they can still be reported as not in the game.
                if (template != null && rules.Mode == EquipMode.SwapGearOnly && !Matching.IsGear(template.m_shared.m_itemType, rules))
                    continue;
                // A single item counts as gear, so its Count is forced to 1 whatever the loadout
                // asks.
                bool gear = template != null && Matching.Single(template);

                if (!gear && template != null && rules.TopUp == TopUp.PerItem)
                {
                    bool leveled = template.m_shared.m_maxQuality > 1;
                    // The merge key is the prefab plus the quality for leveled items, or plus 0
                    // otherwise. For example, two entries of an unleveled prefab with counts 20
                    // and 0 merge into one want of Count 20 + 1 = 21.
                    string recipe = li.Prefab + "@" + (leveled ? li.Quality : 0);
                    Want existing;
                    if (recipes.TryGetValue(recipe, out existing))
                    {
                        existing.Items.Add(li);
                        existing.Count += Math.Max(1, li.Count);
                        // The merged want keeps the first worn place that fits, taken from any of
                        // its entries.
                        if (existing.Worn == WornAs.None) existing.Worn = WornIfFits(li, template);
                        continue;
                    }
                }

                Want want = new Want
                {
                    Template = template,
                    Prefab = li.Prefab,
                    Gear = gear,
                    Worn = WornIfFits(li, template),
                    Count = gear ? 1 : Math.Max(1, li.Count),
                };
                want.Items.Add(li);

                if (template != null)
                {
                    string name = template.m_shared.m_name;
                    // Key is the display name, plus the quality when the item has levels. It is
                    // the same form KeyOf builds, and per-chest claims are counted under it.
                    want.Key = template.m_shared.m_maxQuality > 1 ? name + "@" + li.Quality : name;
                    if (!gear && rules.TopUp == TopUp.PerItem)
                        recipes[li.Prefab + "@" + (template.m_shared.m_maxQuality > 1 ? li.Quality : 0)] = want;
                }
                plan.Wants.Add(want);
            }
        }

        private static Want FoodWant(LoadoutItem slot, FoodChoice food)
        {
            if (food?.Template == null)
            {
                // Without a chosen food the want has no template, so the whole count is missing.
                // FoodPick's reason is used when it gives one.
                Want want = new Want { Count = Math.Max(1, slot.Count), Why = food?.Why ?? "no food nearby meets it" };
                want.Missing = want.Count;
                want.Items.Add(slot);
                return want;
            }
            return SlotWant(slot, food.Prefab, food.Template);
        }

        // What one food slot asks for: this food, up to the amount asked.
        internal static Want SlotWant(LoadoutItem slot, string prefab, ItemDrop.ItemData template)
        {
            Want want = new Want
            {
                Template = template,
                Prefab = prefab,
                Gear = false,
                Worn = WornAs.None,
                Count = FoodPick.Target(slot, template),
                Key = template.m_shared.m_maxQuality > 1 ? template.m_shared.m_name + "@" + slot.Quality : template.m_shared.m_name,
            };
            want.Items.Add(slot);
            return want;
        }

        /// <summary>
        /// The loadout's worn place is kept only when the template's item type can be worn there;
        /// otherwise the want is treated as carried.
        /// </summary>
        private static WornAs WornIfFits(LoadoutItem item, ItemDrop.ItemData template)
        {
            if (template == null || !Matching.WornFits(item.Worn, template.m_shared.m_itemType)) return WornAs.None;
            return item.Worn;
        }

        /// <summary>
        /// For an unknown item this falls back to the loadout's own place, so KeptOn still sees
        /// that place as missing.
        /// </summary>
        internal static WornAs PlaceOf(Want want)
        {
            return want.Template != null ? want.Worn : want.First.Worn;
        }

        /// <summary>
        /// False when the want has no template. Otherwise both the display name and the prefab must
        /// match.
        /// </summary>
        internal static bool SameKind(PlanInput input, ItemDrop.ItemData item, Want want)
        {
            return want.Template != null
                && item.m_shared.m_name == want.Template.m_shared.m_name
                && input.PrefabOf(item) == want.Prefab;
        }

        // Worn gear first, then other gear, then stacks; otherwise in the
        // set's own order.
        private static List<Want> Ordered(List<Want> wants)
        {
            // The index tie-break keeps the set's order within each OrderOf group, since List.Sort
            // by itself is not stable.
            List<Want> ordered = new List<Want>(wants);
            Dictionary<Want, int> index = new Dictionary<Want, int>();
            for (int i = 0; i < wants.Count; i++) index[wants[i]] = i;
            ordered.Sort((a, b) => OrderOf(a) != OrderOf(b) ? OrderOf(a).CompareTo(OrderOf(b)) : index[a].CompareTo(index[b]));
            return ordered;
        }

        /// <summary>
        /// Picks the best unclaimed carried copy of the right kind and at least the required world
        /// level. A broken copy is skipped only for a want that is worn.
        /// </summary>
        private static ItemDrop.ItemData BestCarried(PlanInput input, Want want, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used)
        {
            LoadoutItem li = want.First;
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in carried)
            {
                if (used.ContainsKey(item) || item.m_stack <= 0 || !SameKind(input, item, want) || item.m_worldLevel < input.Rules.WorldLevel) continue;
                if (!Matching.Answers(item, li, input.Rules)) continue;
                if (want.Worn != WornAs.None && Matching.Broken(item)) continue;
                if (best == null || Better(input, want, item, best)) best = item;
            }
            return best;
        }

        /// <summary>
        /// Prefers a copy already worn in the want's place, then the one Matching.Compare ranks
        /// first, then one sitting in the loadout's saved cell.
        /// </summary>
        private static bool Better(PlanInput input, Want want, ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            bool wornA = WornNow(input, a) != WornAs.None && WornNow(input, a) == want.Worn;
            bool wornB = WornNow(input, b) != WornAs.None && WornNow(input, b) == want.Worn;
            if (wornA != wornB) return wornA;
            int order = Matching.Compare(a, b, input.Rules);
            if (order != 0) return order < 0;
            bool savedA = InSavedCell(input, want.First, a);
            bool savedB = InSavedCell(input, want.First, b);
            return savedA && !savedB;
        }

        private static bool InSavedCell(PlanInput input, LoadoutItem li, ItemDrop.ItemData item)
        {
            int x, y;
            // False when the loadout has no cell for this grid, so the item's position is then
            // never compared.
            return Places.CellFor(li, input.Grid, out x, out y) && item.m_gridPos.x == x && item.m_gridPos.y == y;
        }

        /// <summary>
        /// Items held in hidden hand slots count as worn in that hand.
        /// </summary>
        internal static WornAs WornNow(PlanInput input, ItemDrop.ItemData item)
        {
            WornAs where = input.WornAs(item);
            if (where != WornAs.None) return where;
            if (item != null && item == input.HiddenRight) return WornAs.RightHand;
            if (item != null && item == input.HiddenLeft) return WornAs.LeftHand;
            return WornAs.None;
        }

        /// <summary>
        /// Claims units only from stacks in one of the want's saved cells, up to what is still
        /// needed. Units claimed by other wants are subtracted first.
        /// </summary>
        private static void OwnCells(PlanInput input, Want want, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used)
        {
            foreach (ItemDrop.ItemData item in carried)
            {
                if (want.HaveCount >= want.Count) return;
                if (item.m_stack <= 0 || !SameKind(input, item, want)) continue;
                if (!Matching.Answers(item, want.First, input.Rules)) continue;
                bool inSavedCell = false;
                foreach (LoadoutItem li in want.Items) inSavedCell |= InSavedCell(input, li, item);
                int taken;
                used.TryGetValue(item, out taken);
                int amount = Math.Min(item.m_stack - taken, want.Count - want.HaveCount);
                if (!inSavedCell || amount <= 0) continue;
                used[item] = taken + amount;
                want.Have.Add(new Use { Item = item, Amount = amount });
                want.HaveCount += amount;
            }
        }

        // Carried stacks: those in the set's own cells first, then worn ones,
        // protected ones, loose ones and quick-slot ones; bigger stacks first.
        private static void UseStacks(PlanInput input, Want want, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used)
        {
            // Ranks a stack: 0 in a saved cell, 1 worn, 2 protected, 3 loose, 4 in a quick slot.
            int Kind(ItemDrop.ItemData item)
            {
                foreach (LoadoutItem li in want.Items)
                    if (InSavedCell(input, li, item)) return 0;
                if (WornNow(input, item) != WornAs.None) return 1;
                if (InQuickSlot(input, item)) return 4;
                return Protected(input, item) ? 2 : 3;
            }

            List<ItemDrop.ItemData> mine = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in carried)
            {
                if (!(item.m_stack > 0) || !SameKind(input, item, want) || !Matching.Answers(item, want.First, input.Rules)) continue;
                int taken;
                // Stacks already fully claimed are left out.
                if (used.TryGetValue(item, out taken) && taken >= item.m_stack) continue;
                mine.Add(item);
            }
            mine.Sort((a, b) =>
            {
                int ka = Kind(a), kb = Kind(b);
                // Within a rank, bigger stacks come first, so fewer stacks are touched.
                return ka != kb ? ka.CompareTo(kb) : b.m_stack.CompareTo(a.m_stack);
            });

            int needed = want.Count - want.HaveCount;
            foreach (ItemDrop.ItemData item in mine)
            {
                if (needed <= 0) break;
                int taken;
                used.TryGetValue(item, out taken);
                int amount = Math.Min(item.m_stack - taken, needed);
                if (amount <= 0) continue;
                // A stack already claimed in OwnCells grows its existing Use instead of being
                // listed twice.
                Use mark = want.Have.Find(use => use.Item == item);
                if (mark != null) mark.Amount += amount; else want.Have.Add(new Use { Item = item, Amount = amount });
                used[item] = taken + amount;
                want.HaveCount += amount;
                needed -= amount;
            }
        }

        /// <summary>
        /// Looks at every chest for the single best matching copy. Lent stock may be below the
        /// world level. A broken copy is passed over for a worn want but noted, so the reason can
        /// say only broken ones were found.
        /// </summary>
        private static void PlanGear(PlanInput input, Want want, HashSet<ItemDrop.ItemData> chosen)
        {
            LoadoutItem li = want.First;
            EquipRules rules = input.Rules;
            ChestView bestChest = null;
            ItemDrop.ItemData bestItem = null;
            bool someBroken = false;

            foreach (ChestView chest in input.Chests)
            {
                if (chest.Contents == null) continue;
                foreach (ItemDrop.ItemData item in chest.Contents.GetAllItems())
                {
                    if (chosen.Contains(item) || item.m_stack <= 0) continue;
                    if (item.m_worldLevel < rules.WorldLevel && !IsLent(chest)) continue;
                    if (!SameKind(input, item, want) || !Matching.Answers(item, li, rules) || !Allowed(rules, chest, item)) continue;
                    if (want.Worn != WornAs.None && Matching.Broken(item)) { someBroken = true; continue; }
                    if (bestItem == null || BetterCopy(rules, item, chest, bestItem, bestChest)) { bestItem = item; bestChest = chest; }
                }
            }

            if (bestItem == null)
            {
                if (someBroken) want.Why = "only broken ones nearby";
                else if (rules.FetchFrom == FetchFrom.SetUpChestsOnly) want.Why = "none in the chests set up for it";
                return;
            }
            chosen.Add(bestItem);
            // A take from a shared chest records only the key and no particular item.
            want.Takes.Add(new Take { Chest = bestChest, Copy = bestChest.Shared ? null : bestItem, Key = KeyOf(bestItem), Amount = 1, Want = want });
            want.TakeCount = 1;
        }

        /// <summary>
        /// Returns whether copy a beats copy b. The order of tests is: lent stock first, then
        /// unbroken, then higher quality (unless quality must be exact), then lower Tier, then
        /// Matching.Compare, then an unshared chest, then the nearer chest.
        /// </summary>
        private static bool BetterCopy(EquipRules rules, ItemDrop.ItemData a, ChestView chestA, ItemDrop.ItemData b, ChestView chestB)
        {
            if (IsLent(chestA) != IsLent(chestB)) return IsLent(chestA);
            bool brokenA = Matching.Broken(a), brokenB = Matching.Broken(b);
            if (brokenA != brokenB) return brokenB;
            if (rules.Quality != GearQuality.Exact && a.m_quality != b.m_quality) return a.m_quality > b.m_quality;
            int tierA = Tier(rules, chestA, a), tierB = Tier(rules, chestB, b);
            if (tierA != tierB) return tierA < tierB;
            int order = Matching.Compare(a, b, rules);
            if (order != 0) return order < 0;
            if (chestA.Shared != chestB.Shared) return !chestA.Shared;
            return chestA.Distance < chestB.Distance;
        }

        // Lent stock first, then near chests before far ones, and within
        // each, one set up for the thing before one that isn't.
        private static int Tier(EquipRules rules, ChestView chest, ItemDrop.ItemData item)
        {
            if (IsLent(chest)) return -1;
            int tier = chest.Near ? 0 : 2;
            if (rules.FetchFrom != FetchFrom.AnyChest && !chest.SetUpFor(item)) tier++;
            return tier;
        }

        // Only those set up for the thing — lent stock counts as set up.
        internal static bool Allowed(EquipRules rules, ChestView chest, ItemDrop.ItemData item)
        {
            return rules.FetchFrom != FetchFrom.SetUpChestsOnly || chest.SetUpFor(item) || IsLent(chest);
        }

        internal static bool IsLent(ChestView chest)
        {
            return chest != null && chest.Chest == Exchange.LentStock;
        }

        internal static string KeyOf(ItemDrop.ItemData item)
        {
            // Builds the same name or name@quality form as a want's Key, so a chest item can be
            // matched to per-key claims.
            return item.m_shared.m_maxQuality > 1 ? item.m_shared.m_name + "@" + item.m_quality : item.m_shared.m_name;
        }

        /// <summary>
        /// Walks the allowed chests by Tier and then by distance. Each chest gives its matching
        /// count, less one when LeaveOne holds and the chest isn't lent stock, less what earlier
        /// wants already claimed there under the same key. For example, with 10 in the chest,
        /// LeaveOne set, 4 already claimed and 7 needed, 5 are taken and 2 are still needed.
        /// </summary>
        private static void PlanStackable(PlanInput input, Want want, int needed, Dictionary<ChestView, Dictionary<string, int>> taken)
        {
            EquipRules rules = input.Rules;
            List<ChestView> order = new List<ChestView>();
            foreach (ChestView chest in input.Chests)
                if (chest.Contents != null && Allowed(rules, chest, want.Template)) order.Add(chest);
            order.Sort((a, b) =>
            {
                int ta = Tier(rules, a, want.Template), tb = Tier(rules, b, want.Template);
                return ta != tb ? ta.CompareTo(tb) : a.Distance.CompareTo(b.Distance);
            });

            foreach (ChestView chest in order)
            {
                if (needed <= 0) break;
                bool lent = IsLent(chest);
                int have = CountKey(chest.Contents, want, lent ? 0 : rules.WorldLevel);
                if (rules.LeaveOne && have > 0 && !lent) have--;
                if (!taken.TryGetValue(chest, out Dictionary<string, int> perChest)) taken[chest] = perChest = new Dictionary<string, int>();
                perChest.TryGetValue(want.Key, out int alreadyFromHere);
                int amount = Math.Min(have - alreadyFromHere, needed);
                if (amount <= 0) continue;
                perChest[want.Key] = alreadyFromHere + amount;
                want.Takes.Add(new Take { Chest = chest, Key = want.Key, Amount = amount, Want = want });
                want.TakeCount += amount;
                needed -= amount;
            }
        }

        /// <summary>
        /// Counts across all stacks in the inventory that match the want's key at or above the
        /// given world level.
        /// </summary>
        internal static int CountKey(Inventory contents, Want want, int worldLevel)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in contents.GetAllItems())
                if (OfKey(item, want, worldLevel)) count += item.m_stack;
            return count;
        }

        /// <summary>
        /// Matches by display name, not prefab. For a leveled template only the quality of the
        /// want's first entry matches.
        /// </summary>
        private static bool OfKey(ItemDrop.ItemData item, Want want, int worldLevel)
        {
            ItemDrop.ItemData template = want.Template;
            return item.m_stack > 0
                && item.m_shared.m_name == template.m_shared.m_name
                && item.m_worldLevel >= worldLevel
                && (template.m_shared.m_maxQuality <= 1 || item.m_quality == want.First.Quality);
        }

        // ---------------------------------------------------------- off to go

        private static void DecideWhatGoes(PlanInput input, EquipPlan plan, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used, HashSet<ItemDrop.ItemData> keep)
        {
            EquipRules rules = input.Rules;
            plan.TakeOff.Clear();
            plan.Aways.Clear();
            plan.KeptOn.Clear();

            foreach (ItemDrop.ItemData item in carried) if (keep.Contains(item)) plan.KeptOn.Add(item);

            // Maps each claimed carried item to the place its want wears it in; None means the
            // item is wanted but carried, not worn.
            Dictionary<ItemDrop.ItemData, WornAs> wantedThere = new Dictionary<ItemDrop.ItemData, WornAs>();
            foreach (Want want in plan.Wants)
                foreach (Use mark in want.Have) wantedThere[mark.Item] = want.Worn;

            foreach (ItemDrop.ItemData item in carried)
            {
                if (item.m_stack <= 0) continue;
                bool worn = WornNow(input, item) != WornAs.None;
                int taken;
                used.TryGetValue(item, out taken);

                if (taken > 0)
                {
                    // A claimed item that is worn now but wanted only as carried is taken off,
                    // unless it is being kept.
                    if (worn && wantedThere.TryGetValue(item, out WornAs intended) && intended == WornAs.None && !keep.Contains(item))
                        plan.TakeOff.Add(item);
                    int spare = item.m_stack - taken;
                    // The unclaimed rest of a partly used stack goes away only if extras go away,
                    // and only if it isn't worn or protected.
                    if (spare > 0 && rules.ExtraGoesAway && !worn && !Protected(input, item))
                        plan.Aways.Add(new Away { Item = item, Amount = spare });
                    continue;
                }

                if (keep.Contains(item)) continue;
                // Items kept on an earlier pass stay where they are, unless they are worn.
                if (!worn && input.KeptEarlier != null && input.KeptEarlier.Contains(item)) continue;

                // Worn things and those marked to go count as off; an extra
                // of a wanted kind goes away only when extras do.
                bool offList = worn || (input.OffToGo != null && input.OffToGo.Contains(item));
                bool aside;
                // An unmarked extra of a wanted kind goes only when extras go. In FullyReplace
                // mode everything unprotected goes. Otherwise only worn or marked gear goes.
                if (!offList && OfAWantedKind(input, plan, item))
                    aside = rules.ExtraGoesAway && !Protected(input, item);
                else if (rules.Mode == EquipMode.FullyReplace)
                    aside = !Protected(input, item);
                else
                    aside = offList && Matching.IsGear(item.m_shared.m_itemType, rules) && !Protected(input, item);
                if (!aside) continue;
                if (worn)
                {
                    plan.TakeOff.Add(item);
                    // What the bag keeps is only taken off, not put away.
                    if (input.Keeps(item)) continue;
                }
                plan.Aways.Add(new Away { Item = item, Amount = item.m_stack });
            }
        }

        /// <summary>
        /// Protects quest items and anything the Stays callback names. Favourites are protected
        /// when favourites are left and this loadout doesn't take them, except favourite gear when
        /// favourite gear swaps. In FullyReplace mode, quick-slot items are protected unless the
        /// rules allow them to go.
        /// </summary>
        private static bool Protected(PlanInput input, ItemDrop.ItemData item)
        {
            if (item.m_shared.m_questItem) return true;
            if (input.Stays != null && input.Stays(item)) return true;
            if (!input.Rules.FavouritesGoFor(input.Loadout) && input.Rules.LeaveFavourites && input.Favourite != null && input.Favourite(item)
                && (!input.Rules.FavouriteGearSwaps || !Matching.IsGear(item.m_shared.m_itemType, input.Rules)))
                return true;
            if (input.Rules.Mode == EquipMode.FullyReplace && !input.Rules.QuickSlotsInFullyReplace)
            {
                string slot = input.Grid.SlotAt(item.m_gridPos.x, item.m_gridPos.y);
                if (slot != null && input.Grid.Slots[slot].Quick) return true;
            }
            return false;
        }

        internal static bool InQuickSlot(PlanInput input, ItemDrop.ItemData item)
        {
            // False when there is no grid or the cell has no named slot.
            string slot = input.Grid?.SlotAt(item.m_gridPos.x, item.m_gridPos.y);
            return slot != null && input.Grid.Slots[slot].Quick;
        }

        // One of what the set is taking on, so an extra may go away for it.
        private static bool OfAWantedKind(PlanInput input, EquipPlan plan, ItemDrop.ItemData item)
        {
            foreach (Want want in plan.Wants)
                if (SameKind(input, item, want)) return true;
            return false;
        }

        // Worn things stay on where the set's piece for that place is
        // missing, or where a missing hand piece would have pushed them off.
        private static HashSet<ItemDrop.ItemData> KeptOn(PlanInput input, EquipPlan plan, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used)
        {
            HashSet<ItemDrop.ItemData> keep = new HashSet<ItemDrop.ItemData>();
            if (!input.Rules.KeepWornWhenMissing) return keep;
            HashSet<WornAs> missing = new HashSet<WornAs>();
            HashSet<WornAs> holds = new HashSet<WornAs>();
            List<KeyValuePair<WornAs, ItemDrop.ItemData.ItemType>> missingHands = new List<KeyValuePair<WornAs, ItemDrop.ItemData.ItemType>>();

            foreach (Want want in plan.Wants)
            {
                WornAs place = PlaceOf(want);
                if (place == WornAs.None) continue;
                if (want.HaveCount + want.TakeCount > 0) holds.Add(place);
                else
                {
                    missing.Add(place);
                    if (want.Template != null && (place == WornAs.RightHand || place == WornAs.LeftHand))
                        missingHands.Add(new KeyValuePair<WornAs, ItemDrop.ItemData.ItemType>(place, want.Template.m_shared.m_itemType));
                }
            }
            foreach (ItemDrop.ItemData item in carried)
            {
                WornAs where = WornNow(input, item);
                // Items already claimed by a want, and items worn at a held place, are never kept
                // by this rule.
                if (where == WornAs.None || holds.Contains(where) || used.ContainsKey(item)) continue;
                if (missing.Contains(where) || DisplacedByMissing(where, item.m_shared.m_itemType, missingHands)) keep.Add(item);
            }
            return keep;
        }

        /// <summary>
        /// For an item in one hand, checks each missing hand piece for the other hand. If
        /// Dress.Beside rejects the pair, with the left-hand type passed first, the missing piece
        /// would have pushed the item off, so it is kept.
        /// </summary>
        private static bool DisplacedByMissing(WornAs now, ItemDrop.ItemData.ItemType type, List<KeyValuePair<WornAs, ItemDrop.ItemData.ItemType>> missingHands)
        {
            if (now != WornAs.RightHand && now != WornAs.LeftHand) return false;
            foreach (KeyValuePair<WornAs, ItemDrop.ItemData.ItemType> pair in missingHands)
            {
                if (pair.Key == now) continue;
                bool ok = pair.Key == WornAs.LeftHand ? Dress.Beside(type, pair.Value) : Dress.Beside(pair.Value, type);
                if (!ok) return true;
            }
            return false;
        }

        // Worn pieces whose place gets freed first, then other worn pieces,
        // then carried gear, then stacks.
        private static List<Take> TakeOrder(PlanInput input, EquipPlan plan)
        {
            HashSet<WornAs> freed = new HashSet<WornAs>();
            foreach (KeyValuePair<ItemDrop.ItemData, int> leaving in Leaving(input, plan))
            {
                WornAs where = WornNow(input, leaving.Key);
                if (where != WornAs.None && leaving.Value >= leaving.Key.m_stack) freed.Add(where);
            }

            int Rank(Want want)
            {
                if (want.Worn == WornAs.None) return want.Gear ? 2 : 3;
                return freed.Contains(want.Worn) ? 0 : 1;
            }

            List<Take> ordered = new List<Take>();
            for (int rank = 0; rank < 4; rank++)
                foreach (Want want in plan.Wants)
                    if (Rank(want) == rank) ordered.AddRange(want.Takes);
            return ordered;
        }

        // Takes cut down to what the bag can hold.
        private static void Fit(PlanInput input, EquipPlan plan)
        {
            Room room = RoomOf(input, plan);
            Dictionary<ItemDrop.ItemData, int> claimed = new Dictionary<ItemDrop.ItemData, int>();
            foreach (Take take in TakeOrder(input, plan))
            {
                int arrives = Arrives(input, take, take.Amount, room, claimed);
                if (arrives >= take.Amount) continue;
                Want want = take.Want;
                want.TakeCount -= take.Amount - arrives;
                take.Amount = arrives;
                if (arrives <= 0) want.Takes.Remove(take);
                want.Missing = MissingOf(input, want);
                want.Why = "no room in your inventory";
            }
        }

        // Cells the takes as first planned would need beyond those free.
        private static int CellsShort(PlanInput input, EquipPlan plan, List<KeyValuePair<Take, int>> planned)
        {
            Room before = RoomOf(input, plan);
            int already = before.Free;
            before.Free = int.MaxValue;
            Dictionary<ItemDrop.ItemData, int> taken = new Dictionary<ItemDrop.ItemData, int>();
            foreach (KeyValuePair<Take, int> take in planned)
                Arrives(input, take.Key, take.Value, before, taken);
            long used = int.MaxValue - (long)before.Free;
            return (int)Math.Max(0L, used - already);
        }

        /// <summary>
        /// Free counts usable empty cells; stacks holds the spare room left in partly filled
        /// stacks, keyed by name, quality and world level.
        /// </summary>
        private class Room
        {
            public int Free;
            private readonly Dictionary<string, int> stacks = new Dictionary<string, int>();

            private static string Kind(ItemDrop.ItemData item)
            {
                return item.m_shared.m_name + "\n" + item.m_quality + "\n" + item.m_worldLevel;
            }
            public int Space(ItemDrop.ItemData item)
            {
                return stacks.TryGetValue(Kind(item), out int space) ? space : 0;
            }
            public void Add(ItemDrop.ItemData item, int space)
            {
                if (space > 0) stacks[Kind(item)] = Space(item) + space;
            }
            public void Use(ItemDrop.ItemData item, int amount)
            {
                if (amount > 0) stacks[Kind(item)] = Space(item) - amount;
            }
        }

        /// <summary>
        /// A cell is free when it is visible (within the first Rows rows, or a quick slot) and is
        /// empty or its item leaves in full. Each carried stackable then adds its spare room. For
        /// example, a stack of 30 with a max of 50 and 10 leaving leaves 20, which adds 30 of room.
        /// </summary>
        private static Room RoomOf(PlanInput input, EquipPlan plan)
        {
            GridShape grid = input.Grid;
            Dictionary<ItemDrop.ItemData, int> leaving = Leaving(input, plan);
            Room room = new Room();

            for (int y = 0; y < grid.Height; y++)
                for (int x = 0; x < grid.Width; x++)
                {
                    bool visible = y < grid.Rows || (grid.SlotAt(x, y) is string s && grid.Slots[s].Quick);
                    if (!visible) continue;
                    ItemDrop.ItemData item = input.Inventory.GetItemAt(x, y);
                    if (item == null || (leaving.TryGetValue(item, out int out_) && out_ >= item.m_stack))
                        room.Free++;
                }

            foreach (ItemDrop.ItemData item in input.Inventory.GetAllItems())
            {
                if (Matching.Single(item)) continue;
                leaving.TryGetValue(item, out int out_);
                int left = item.m_stack - out_;
                if (left > 0) room.Add(item, item.m_shared.m_maxStackSize - left);
            }
            return room;
        }

        // How much of each carried thing goes away.
        private static Dictionary<ItemDrop.ItemData, int> Leaving(PlanInput input, EquipPlan plan)
        {
            Dictionary<ItemDrop.ItemData, int> leaving = new Dictionary<ItemDrop.ItemData, int>();
            foreach (Away away in plan.Aways)
            {
                leaving.TryGetValue(away.Item, out int out_);
                leaving[away.Item] = out_ + away.Amount;
            }
            if (input.Leaves != null)
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(leaving.Keys))
                    leaving[item] = Math.Max(0, Math.Min(leaving[item], input.Leaves(item)));
            return leaving;
        }

        // How many of what's there go in, in the order pickup puts them in.
        private static int Arrives(PlanInput input, Take take, int amount, Room room, Dictionary<ItemDrop.ItemData, int> takenFrom)
        {
            if (amount <= 0) return 0;
            if (take.Want.Gear)
            {
                if (room.Free <= 0) return 0;
                room.Free--;
                return 1;
            }
            List<KeyValuePair<ItemDrop.ItemData, int>> ofIt = new List<KeyValuePair<ItemDrop.ItemData, int>>();
            if (take.Chest.Contents != null)
                foreach (ItemDrop.ItemData item in take.Chest.Contents.GetAllItems())
                {
                    if (!OfKey(item, take.Want, IsLent(take.Chest) ? 0 : input.Rules.WorldLevel)) continue;
                    takenFrom.TryGetValue(item, out int claimed);
                    if (item.m_stack - claimed > 0) ofIt.Add(new KeyValuePair<ItemDrop.ItemData, int>(item, item.m_stack - claimed));
                }
            ofIt.Sort((a, b) => DrareVex.Chests.ChestStock.TakeOrder(a.Key, b.Key, a.Value, b.Value));

            int arrived = 0;
            foreach (KeyValuePair<ItemDrop.ItemData, int> entry in ofIt)
            {
                if (arrived >= amount) break;
                ItemDrop.ItemData item = entry.Key;
                int want = Math.Min(entry.Value, amount - arrived);
                int space = Math.Min(want, room.Space(item));
                room.Use(item, space);
                int arriving = want;
                int overflow = want - space;
                if (overflow > 0)
                {
                    if (room.Free > 0)
                    {
                        room.Free--;
                        // For example, 30 wanted with 10 spare in an existing stack and a max of
                        // 50: the overflow of 20 uses a cell, and that cell adds 50 - 20 = 30 of
                        // new room.
                        room.Add(item, item.m_shared.m_maxStackSize - overflow);
                    }
                    else arriving = space;
                }
                takenFrom.TryGetValue(item, out int had);
                takenFrom[item] = had + arriving;
                arrived += arriving;
                if (arriving < want) break;
            }
            return arrived;
        }

        /// <summary>
        /// 0 for worn gear, 1 for other gear, 2 for stacks; Ordered sorts by this value.
        /// </summary>
        internal static int OrderOf(Want w)
        {
            return !w.Gear ? 2 : w.Worn == WornAs.None ? 1 : 0;
        }
    }
}
