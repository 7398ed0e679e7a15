/*
 * Decides which chests should take each of a set of item stacks, and in what order. Rank filters
 * one chest and item pair and scores it: lower is better and -1 refuses. Set-up chests answer
 * through the SetupRules delegate, and ordinary chests answer through what they already hold and
 * the trophy rules. Tiers fetches each chest's set-up delegate once and ranks every pair,
 * splitting the accepting chests into set-up homes and the rest; OrderTiers then sorts them by the
 * effective ChestOrder keys into groups. Aligned maps every item's groups onto one shared list of
 * levels, and Candidates flattens that into one list per item.
 */
using System.Collections.Generic;

namespace DrareVex.Chests
{
    internal static class StackRouting
    {
        /// <summary>
        /// A group of chests whose ChestOrder keys tie: Keys holds one value per rule of the
        /// effective order, and Chests holds indices into the chest list in sorted order.
        /// </summary>
        internal sealed class Tier
        {
            internal readonly int[] Keys;
            internal readonly List<int> Chests = new List<int>();

            internal Tier(int[] keys)
            {
                Keys = keys;
            }
        }

        /// <summary>
        /// Rank values for an accepting chest, where lower is better; OrderTiers sorts by them
        /// ascending once the order keys tie, and -1 means the chest refuses the item.
        /// </summary>
        internal const int MeantFor = 0;
        internal const int TrophyChest = 1;
        internal const int OtherTrophyChest = 2;
        internal const int AnyChest = 3;

        /// <summary>
        /// Used when no order is given.
        /// </summary>
        internal static readonly ChestOrder[] DefaultOrder = new[]
        {
            ChestOrder.SetUp,
            ChestOrder.Specific,
            ChestOrder.Most
        };

        /// <summary>
        /// One accepting chest for one item. Chest is its index in the chest list, and Fit is what
        /// its set-up delegate returned (0 for the rest). Held is the item's stack total there,
        /// filled only for homes, and SetUp marks any chest that has a set-up at all.
        /// </summary>
        internal readonly struct Place
        {
            internal readonly int Chest;
            internal readonly int Rank;
            internal readonly int Fit;
            internal readonly int Held;
            internal readonly bool SetUp;
            internal readonly bool Personal;

            internal Place(int chest, int rank, int fit, int held, bool setUp, bool personal = false)
            {
                Chest = chest;
                Rank = rank;
                Fit = fit;
                Held = held;
                SetUp = setUp;
                Personal = personal;
            }
        }

        internal static bool Accepts(
            Container chest,
            Inventory contents,
            ItemDrop.ItemData item,
            StackRules rules)
        {
            // Any rank from 0 up counts as acceptance.
            return Rank(chest, contents, item, rules) >= 0;
        }

        /// <summary>
        /// Looks up the chest's set-up delegate itself; Tiers calls the private overload instead,
        /// so the delegate is fetched once per chest rather than once per item.
        /// </summary>
        internal static int Rank(Container chest, Inventory contents, ItemDrop.ItemData item, StackRules rules)
        {
            return Rank(chest, contents, item, rules, SetupOf(chest, rules));
        }

        private static int Rank(
            Container chest,
            Inventory contents,
            ItemDrop.ItemData item,
            StackRules rules,
            System.Func<ItemDrop.ItemData, int> setup)
        {
            // The filter and other players' marks refuse the item before the contents are looked
            // at.
            if (rules.Filter != null && !rules.Filter(chest, item))
            {
                return -1;
            }

            // What the other Player has marked into a chest is only his - we don't putter it around.
            if (rules.LeaveOthersMarked && ChestMine.MarkedByOther(chest, ChestClaims.PlayerId()))
            {
                return -1;
            }

            bool holdsIt = contents.ContainsItemByName(item.m_shared.m_name);

            // A set-up chest answers for its own items.
            if (setup != null)
            {
                // A chest with a set-up never reaches the trophy or OnlyWhereHeld rules; it yields
                // only MeantFor or -1.
                return Rank(setup(item) > 0, holdsIt, rules.Setups);
            }

            bool isTrophy = StackItems.IsTrophy(item);
            bool any = false;
            bool biome = false;

            // The trophy scan is skipped when the chest already holds the item, because holdsIt
            // wins with MeantFor anyway.
            if (!holdsIt
                && isTrophy
                && UsesTrophyChests(rules.Trophies))
            {
                // AnyTrophyChest needs no biome, so it passes None and null rules, which makes
                // TrophiesHeld stop at the first trophy.
                var workingBiome = rules.Trophies == TrophyRule.AnyTrophyChest
                    ? Heightmap.Biome.None
                    : BiomeOf(item.m_shared.m_name, rules.TrophyBiome);

                TrophiesHeld(
                    contents,
                    workingBiome,
                    rules.Trophies == TrophyRule.AnyTrophyChest ? null : rules,
                    out any,
                    out biome);
            }

            return Rank(holdsIt, isTrophy, any, biome, rules);
        }

        /// <summary>
        /// A set-up chest only takes what it is set up for, or, with
        /// KeepHeld, what it already holds.
        /// </summary>
        internal static int Rank(bool setupTakesIt, bool holdsIt, SetupRules setups)
        {
            // Example: the set-up delegate returns 0 and the chest holds the item. With KeepHeld
            // true this gives MeantFor; with KeepHeld false or null setups it gives -1.
            if (!setupTakesIt && (!holdsIt || setups == null || !setups.KeepHeld))
            {
                return -1;
            }

            return MeantFor;
        }

        /// <summary>
        /// Where a stack belongs, from already-found flags.
        /// </summary>
        internal static int Rank(bool holdsIt, bool isTrophy, bool holdsATrophy, StackRules rules)
        {
            // Passes holdsATrophy as the biome flag too. So under SameBiomeTrophyChest any held
            // trophy gives TrophyChest, and OtherTrophyChest never results.
            return Rank(holdsIt, isTrophy, holdsATrophy, holdsATrophy, rules);
        }

        internal static int Rank(
            bool holdsIt,
            bool isTrophy,
            bool holdsATrophy,
            bool holdsItsBiome,
            StackRules rules)
        {
            if (holdsIt)
            {
                return MeantFor;
            }

            // A case that doesn't return falls through to the OnlyWhereHeld check below.
            if (isTrophy)
            {
                switch (rules.Trophies)
                {
                    case TrophyRule.AnyTrophyChest:
                        if (holdsATrophy)
                        {
                            return TrophyChest;
                        }
                        break;
                    case TrophyRule.SameBiomeTrophyChest:
                        if (holdsItsBiome)
                        {
                            return TrophyChest;
                        }
                        if (holdsATrophy)
                        {
                            // Another biome's trophies are better off there
                            // than strewn through whatever has room.
                            return OtherTrophyChest;
                        }
                        break;
                    // Only this rule refuses regardless of OnlyWhereHeld, so a trophy with no
                    // same-biome trophy held never gets AnyChest.
                    case TrophyRule.SameBiomeTrophyChestOnly:
                        if (!holdsItsBiome)
                        {
                            return -1;
                        }
                        return TrophyChest;
                }
            }

            // Items that are not held and were not placed by a trophy rule end here.
            if (rules.OnlyWhereHeld)
            {
                return -1;
            }

            return AnyChest;
        }

        internal static bool UsesTrophyChests(TrophyRule rule)
        {
            return rule == TrophyRule.AnyTrophyChest
                || rule == TrophyRule.SameBiomeTrophyChest
                || rule == TrophyRule.SameBiomeTrophyChestOnly;
        }

        /// <summary>
        /// Scans once. <paramref name="rules"/> null when any trophy answers -
        /// the biome only matters for where a trophy belongs.
        /// </summary>
        internal static void TrophiesHeld(
            Inventory contents,
            Heightmap.Biome biome,
            StackRules rules,
            out bool any,
            out bool ofBiome)
        {
            // Both flags stay false when the chest holds no trophy; null entries and items without
            // shared data are skipped.
            any = false;
            ofBiome = false;
            foreach (ItemDrop.ItemData held in contents.GetAllItems())
            {
                if (held == null || held.m_shared == null || !StackItems.IsTrophy(held))
                {
                    continue;
                }
                any = true;
                // With null rules the first trophy is enough, so ofBiome stays false.
                if (rules == null)
                {
                    return;
                }
                // When TrophyBiome is null every name maps to None, so with a None target any held
                // trophy matches.
                if (BiomeOf(held.m_shared.m_name, rules.TrophyBiome) == biome)
                {
                    ofBiome = true;
                    return;
                }
            }
        }

        private static Heightmap.Biome BiomeOf(
            string sharedName,
            System.Func<string, Heightmap.Biome> reading)
        {
            return reading != null && sharedName != null
                ? reading(sharedName)
                : Heightmap.Biome.None;
        }

        /// <summary>
        /// Gives the same chests as Tiers, concatenated level by level; empty levels add nothing.
        /// </summary>
        internal static List<List<int>> Candidates(
            IList<ItemDrop.ItemData> items,
            IList<Container> chests,
            IList<Inventory> contents,
            StackRules rules)
        {
            var perItem = new List<List<int>>();
            foreach (List<List<int>> tiersOfOne in Tiers(items, chests, contents, rules))
            {
                var merged = new List<int>();
                foreach (List<int> tier in tiersOfOne)
                {
                    merged.AddRange(tier);
                }
                perItem.Add(merged);
            }
            return perItem;
        }

        /// <summary>
        /// Decides once per (chest, stack) pair, then ranks per item, and
        /// groups each item's chests into tiers lined up across items.
        ///
        /// <paramref name="away"/> are chests that can't be filled at the
        /// moment. A set-up one among them that would take an item still
        /// counts as that item's home.
        /// </summary>
        internal static List<List<List<int>>> Tiers(
            IList<ItemDrop.ItemData> items,
            IList<Container> chests,
            IList<Inventory> contents,
            StackRules rules,
            ICollection<Container> away = null)
        {
            // One delegate per chest, reused for every item, and null for chests without a set-up.
            var setups = new System.Func<ItemDrop.ItemData, int>[chests.Count];
            for (int c = 0; c < chests.Count; c++)
            {
                setups[c] = SetupOf(chests[c], rules);
            }

            List<ChestOrder> order = Effective(rules.Order, rules.Setups != null);

            bool[] personal = null;
            // Personal flags are computed only when the effective order sorts by them; otherwise
            // personal stays null and every Place gets Personal false.
            if (rules.Personal != null && order.Contains(ChestOrder.Personal))
            {
                personal = new bool[chests.Count];
                for (int c = 0; c < chests.Count; c++)
                {
                    personal[c] = chests[c] != null && rules.Personal(chests[c]);
                }
            }

            var awayChests = new List<Container>();
            var awaySetups = new List<System.Func<ItemDrop.ItemData, int>>();
            // Away chests matter only through set-ups. Chests that are also in chests are left out
            // so they aren't counted twice.
            if (away != null && rules.Setups != null)
            {
                foreach (Container chest in away)
                {
                    var setup = chest != null ? SetupOf(chest, rules) : null;
                    if (setup != null && !chests.Contains(chest))
                    {
                        awayChests.Add(chest);
                        awaySetups.Add(setup);
                    }
                }
            }

            var perItem = new List<List<Tier>>(items.Count);
            var homes = new List<Place>();
            var rest = new List<Place>();
            foreach (ItemDrop.ItemData item in items)
            {
                // homes and rest are reused for every item; OrderTiers copies their entries into a
                // new list before the next Clear.
                homes.Clear();
                rest.Clear();
                for (int c = 0; c < chests.Count; c++)
                {
                    int rank = Rank(chests[c], contents[c], item, rules, setups[c]);
                    if (rank < 0)
                    {
                        continue;
                    }

                    // How much the chest's set-up wants this item; 0 for an
                    // ordinary chest.
                    int fit = setups[c] != null ? setups[c](item) : 0;
                    bool own = personal != null && personal[c];
                    // A positive fit makes the chest a home. A set-up chest with fit 0 can only
                    // pass Rank through KeepHeld, and it goes to rest with SetUp true.
                    if (fit > 0)
                    {
                        homes.Add(new Place(c, rank, fit, Held(contents[c], item.m_shared.m_name), true, own));
                    }
                    else
                    {
                        rest.Add(new Place(c, rank, 0, 0, setups[c] != null, own));
                    }
                }

                bool setupTakesIt = false;
                // Stops at the first away set-up chest that wants the item and passes Rank against
                // its own inventory.
                for (int c = 0; c < awayChests.Count && !setupTakesIt; c++)
                {
                    setupTakesIt = awaySetups[c](item) > 0
                        && Rank(awayChests[c], awayChests[c].GetInventory(), item, rules, awaySetups[c]) >= 0;
                }

                perItem.Add(OrderTiers(homes, rest, rules.Setups, order, setupTakesIt));
            }
            return Aligned(perItem, Band(order));
        }

        /// <summary>
        /// Lines every item's tiers up on one shared scale, so the same level
        /// stands for the same keys for every item.
        /// </summary>
        internal static List<List<List<int>>> Aligned(List<List<Tier>> perItem, int band)
        {
            var keys = new Dictionary<string, int[]>(System.StringComparer.Ordinal);
            var order = new List<List<string>>(perItem.Count);
            foreach (List<Tier> tiers in perItem)
            {
                var labels = new List<string>(tiers.Count);
                for (int t = 0; t < tiers.Count; t++)
                {
                    int[] own = tiers[t].Keys;
                    // band is clamped to 0..Length and -t is inserted there, so a later tier of
                    // one item sorts below that item's earlier tier when their keys are otherwise
                    // equal.
                    int at = System.Math.Min(System.Math.Max(band, 0), own.Length);
                    var full = new int[own.Length + 1];
                    System.Array.Copy(own, 0, full, 0, at);
                    full[at] = -t;
                    System.Array.Copy(own, at, full, at + 1, own.Length - at);
                    // Identical keys from different items produce one label, and so share one
                    // level.
                    var label = string.Join(",", full);
                    keys[label] = full;
                    labels.Add(label);
                }
                order.Add(labels);
            }

            var distinct = new List<int[]>(keys.Values);
            // Example with order SetUp, Specific, Most (band 1): item A's tiers [1,5,3] and
            // [1,2,0] become [1,0,5,3] and [1,-1,2,0], and item B's [1,2,0] becomes [1,0,2,0].
            // Sorted descending, these take levels 0, 2 and 1, so B's first tier comes before A's
            // second.
            distinct.Sort((a, b) => CompareKeys(b, a));
            var rank = new Dictionary<string, int>(distinct.Count, System.StringComparer.Ordinal);
            for (int r = 0; r < distinct.Count; r++)
            {
                rank[string.Join(",", distinct[r])] = r;
            }

            // Levels an item has no chests for stay empty.
            int levels = System.Math.Max(1, distinct.Count);
            var aligned = new List<List<List<int>>>(perItem.Count);
            for (int i = 0; i < perItem.Count; i++)
            {
                var padded = new List<List<int>>(levels);
                for (int l = 0; l < levels; l++)
                {
                    // Every empty level is the same static NoChests list, so callers must not add
                    // to it.
                    padded.Add(NoChests);
                }
                for (int t = 0; t < perItem[i].Count; t++)
                {
                    padded[rank[order[i][t]]] = perItem[i][t].Chests;
                }
                aligned.Add(padded);
            }
            return aligned;
        }

        /// <summary>
        /// Where the tier index goes in an aligned key: right after the Set up
        /// key, or at the end when there is none - see <see cref="Aligned"/>.
        /// </summary>
        internal static int Band(List<ChestOrder> order)
        {
            // Example: order SetUp, Specific, Most gives 1, and an order of Personal alone also
            // gives 1, which is its end.
            int at = order.IndexOf(ChestOrder.SetUp);
            return at < 0 ? order.Count : at + 1;
        }

        private static readonly List<int> NoChests = new List<int>();

        /// <summary>
        /// Compares element by element; when the shared part ties, the shorter array comes first.
        /// </summary>
        private static int CompareKeys(int[] a, int[] b)
        {
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// The order rules that apply: no repeats, the set-up ones only with
        /// set-ups, and Specific and Most only after Set up. Null takes
        /// <see cref="DefaultOrder"/>.
        /// </summary>
        internal static List<ChestOrder> Effective(IList<ChestOrder> order, bool setups)
        {
            var result = new List<ChestOrder>(4);
            // Specific and Most only refine Set up, so they count only after it.
            bool asked = false;
            // Example with set-ups: Most, SetUp, Specific, SetUp gives SetUp, Specific. Most is
            // dropped because it comes before SetUp, and the repeated SetUp is skipped. Without
            // set-ups only Personal survives.
            foreach (ChestOrder rule in order ?? DefaultOrder)
            {
                if (result.Contains(rule))
                {
                    continue;
                }
                switch (rule)
                {
                    case ChestOrder.SetUp:
                        if (!setups)
                        {
                            continue;
                        }
                        asked = true;
                        break;
                    case ChestOrder.Specific:
                    case ChestOrder.Most:
                        if (!setups || !asked)
                        {
                            continue;
                        }
                        break;
                    case ChestOrder.Personal:
                        break;
                    // Values not handled above are dropped.
                    default:
                        continue;
                }
                result.Add(rule);
            }
            return result;
        }

        /// <summary>
        /// Larger keys sort first in OrderTiers. Non-home chests score 0 on every set-up rule, so
        /// they tie there and only Personal can split them.
        /// </summary>
        internal static int Key(ChestOrder rule, Place place, bool home)
        {
            switch (rule)
            {
                // Set-up homes first.
                case ChestOrder.SetUp:
                    return home ? 1 : 0;
                case ChestOrder.Specific:
                    // Homes whose set-up wants more of the item first.
                    return home ? place.Fit : 0;
                case ChestOrder.Most:
                    // Homes already holding the most of the item first.
                    return home ? place.Held : 0;
                case ChestOrder.Personal:
                    // The player's own chests first.
                    return place.Personal ? 1 : 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The chests for one item, tier by tier; never empty.
        /// <paramref name="homeAway"/> treats the item as having a set-up home
        /// even when none of the given chests is one.
        /// </summary>
        internal static List<List<int>> Order(
            List<Place> homes,
            List<Place> rest,
            SetupRules setups,
            IList<ChestOrder> order,
            bool homeAway = false)
        {
            var tiers = OrderTiers(homes, rest, setups, Effective(order, setups != null), homeAway)
                .ConvertAll(tier => tier.Chests);

            // Happens only when no place survives, for example when no chest accepts the item.
            if (tiers.Count == 0)
            {
                tiers.Add(new List<int>());
            }
            return tiers;
        }

        /// <summary>
        /// The chests <see cref="Order"/> lists, kept in groups whose order
        /// keys tie.
        /// </summary>
        internal static List<Tier> OrderTiers(
            List<Place> homes,
            List<Place> rest,
            SetupRules setups,
            List<ChestOrder> order,
            bool homeAway)
        {
            // homeAway counts an away set-up chest as a home, so Overflow rather than Others
            // decides about the rest.
            bool hasHome = homes.Count > 0 || homeAway;
            var places = new List<Place>(homes.Count + rest.Count);
            places.AddRange(homes);
            foreach (Place place in rest)
            {
                // Without SetupRules every remaining chest is kept. With a home, rest chests need
                // Overflow; without one, they need Others unless they are set-up chests keeping
                // held items.
                if (setups == null
                    || (hasHome
                        ? setups.Overflow
                        : setups.Others || place.SetUp))
                {
                    places.Add(place);
                }
            }

            // Homes are added to places first, so i < homes.Count marks them for Key.
            var keys = new int[places.Count, order.Count];
            for (int i = 0; i < places.Count; i++)
            {
                for (int r = 0; r < order.Count; r++)
                {
                    keys[i, r] = Key(order[r], places[i], i < homes.Count);
                }
            }

            var chosen = new List<int>(places.Count);
            for (int i = 0; i < places.Count; i++)
            {
                chosen.Add(i);
            }
            // Sorts descending by each order key in turn, then ascending by Rank, then ascending
            // by chest index, so ties always resolve the same way.
            chosen.Sort((a, b) =>
            {
                for (int r = 0; r < order.Count; r++)
                {
                    if (keys[a, r] != keys[b, r])
                    {
                        return keys[b, r].CompareTo(keys[a, r]);
                    }
                }
                Place x = places[a];
                Place y = places[b];
                return x.Rank != y.Rank ? x.Rank.CompareTo(y.Rank) : x.Chest.CompareTo(y.Chest);
            });

            // Example: order SetUp, chest 2 as a home, and chests 0 (rank 0) and 5 (rank 3) in the
            // rest with Overflow. Their keys 1, 0 and 0 give the tiers [2] and [0, 5].
            var tiers = new List<Tier>();
            for (int i = 0; i < chosen.Count; i++)
            {
                // Consecutive places with identical keys form one tier. A different Rank alone
                // starts no new tier but only orders chests inside it, and with an empty order
                // every place lands in one tier.
                if (i == 0 || !SameKeys(keys, chosen[i - 1], chosen[i], order.Count))
                {
                    var all = new int[order.Count];
                    for (int r = 0; r < order.Count; r++)
                    {
                        all[r] = keys[chosen[i], r];
                    }
                    tiers.Add(new Tier(all));
                }
                tiers[tiers.Count - 1].Chests.Add(places[chosen[i]].Chest);
            }
            return tiers;
        }

        private static bool SameKeys(int[,] keys, int a, int b, int rules)
        {
            for (int r = 0; r < rules; r++)
            {
                if (keys[a, r] != keys[b, r])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Null when there are no SetupRules or no Of, or for a null chest; such chests are treated
        /// as ordinary.
        /// </summary>
        private static System.Func<ItemDrop.ItemData, int> SetupOf(Container chest, StackRules rules)
        {
            return rules.Setups != null && rules.Setups.Of != null && chest != null
                ? rules.Setups.Of(chest)
                : null;
        }

        /// <summary>
        /// Sums the stack sizes of every stack with exactly this shared name; for example, stacks
        /// of 20 and 7 give 27.
        /// </summary>
        internal static int Held(Inventory contents, string name)
        {
            int count = 0;
            foreach (ItemDrop.ItemData held in contents.GetAllItems())
            {
                if (held.m_shared.m_name == name)
                {
                    count += held.m_stack;
                }
            }
            return count;
        }

        internal static bool HoldsAnyTrophy(Inventory contents)
        {
            foreach (ItemDrop.ItemData held in contents.GetAllItems())
            {
                if (StackItems.IsTrophy(held))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
