/*
 * Decides which listings a rail pick and a search query let through, builds the rail's family tree
 * and flattens it into the rows shown, and offers and applies the grouping and sort choices. Tree
 * turns listings into one block of family rows with their sections as members. Shown then adds a
 * count to each row and leaves out the members of folded families. InPick and Matches filter the
 * listings. Sorter builds the comparison that Sorted and Sections apply within each group. No
 * state is kept between calls: everything comes in through the arguments and callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrareVex.Catalogue
{
    // Browsing a shelf: what a pick and a search select, the rail's tree of families and their members,
    // and the ways the results are grouped and sorted.
    internal static class Browse
    {
        internal const string TreeTitle = "Kinds";

        /// <summary>
        /// The list number travels in the pick, and InPick hands it to withHim along with each
        /// listing.
        /// </summary>
        internal static Selection ListPick(int list, string label)
        {
            return new Selection(Pick.List, label, null, list);
        }

        // Every word of the query is somewhere in the listing's words; a blank query matches all.
        internal static bool Matches(Listing listing, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            // A null separator array splits on any whitespace, and the words are lowered because
            // Search is stored lower-cased. For example, "Bronze  axe" gives "bronze" and "axe",
            // and both must occur as substrings, so "axe" also matches "pickaxe".
            foreach (string word in query.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (listing.Search.IndexOf(word, StringComparison.Ordinal) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Favourites and lists are decided by the callbacks, and a null callback lets no listing
        /// through. The default (member) case needs both the family and a case-insensitive section
        /// match.
        /// </summary>
        internal static bool InPick(Listing listing, Selection pick, Func<Listing, bool> starred, Func<Listing, int, bool> withHim)
        {
            switch (pick.Pick)
            {
                case Pick.All: return true;
                case Pick.Favorites: return starred != null && starred(listing);
                case Pick.List: return withHim != null && withHim(listing, pick.List);
                case Pick.Family: return listing.Family == pick.Value;
                default:
                    return listing.Family == pick.Value && string.Equals(listing.Section, pick.Member, StringComparison.OrdinalIgnoreCase);
            }
        }

        // One block: a row for each family listed, in the order's order, with a member row for each of its sections.
        internal static List<TreeBlock> Tree(Shelf shelf, List<Listing> listings, Orders order)
        {
            TreeBlock block = new TreeBlock { Title = TreeTitle };
            foreach (string family in order.Families)
            {
                List<Listing> of = listings.Where(listing => listing.Family == family).ToList();
                // A family with no listings gets no row, even though it is named in the order.
                if (of.Count == 0) continue;
                TreeRow row = new TreeRow { Label = family, Pick = new Selection(Pick.Family, family) };
                // Empty sections are dropped, and the rest are sorted by ordinal comparison, so
                // upper case comes before lower case.
                foreach (string section in of.Select(listing => listing.Section).Where(section => section.Length > 0)
                             .Distinct().OrderBy(section => section, StringComparer.Ordinal))
                    row.Members.Add(new TreeRow { Label = section, Pick = new Selection(Pick.Member, family, section) });
                block.Rows.Add(row);
            }
            // With no rows at all, an empty list is returned instead of an empty block, so Shown
            // then yields no title.
            return block.Rows.Count == 0 ? new List<TreeBlock>() : new List<TreeBlock> { block };
        }

        // The rows shown under each block's title: a family's members follow it while it is open (always
        // while searching, or when nothing folds).
        internal static IEnumerable<KeyValuePair<string, List<ShownRow>>> Shown(List<TreeBlock> tree, Func<Selection, int> count,
            bool searching, bool folds, ICollection<string> open)
        {
            foreach (TreeBlock block in tree)
            {
                List<ShownRow> rows = new List<ShownRow>();
                foreach (TreeRow row in block.Rows)
                {
                    // The count callback is called once for every row shown, members included.
                    ShownRow shown = new ShownRow { Row = row, Count = count(row.Pick) };
                    rows.Add(shown);
                    if (row.Members.Count == 0) continue;
                    // Only families that have members get an OpenId, made of "f:" plus the family
                    // name, and that string is what open must hold for the family to unfold.
                    shown.OpenId = "f:" + row.Pick.Value;
                    // Example: with folds true, not searching, and open holding "f:Armour",
                    // Armour's section rows follow it, while every other family shows only its own
                    // row.
                    shown.Open = searching || !folds || (open != null && open.Contains(shown.OpenId));
                    if (!shown.Open) continue;
                    foreach (TreeRow member in row.Members)
                        rows.Add(new ShownRow { Row = member, Count = count(member.Pick), Member = true });
                }
                yield return new KeyValuePair<string, List<ShownRow>>(block.Title, rows);
            }
        }

        // "auto" first: by family for the broad picks, by section within a family, not at all within a member.
        internal static List<GroupOption> GroupOptions(Shelf shelf, Selection pick, List<Listing> listings, Orders order)
        {
            Dimension auto = pick.Pick == Pick.Member ? Dimension.None
                : pick.Pick == Pick.Family ? Dimension.Section : Dimension.Family;
            return new List<GroupOption>
            {
                new GroupOption { Id = "auto", Label = "Automatic", Dimension = auto },
                new GroupOption { Id = "family", Label = "Family", Dimension = Dimension.Family },
                new GroupOption { Id = "section", Label = "Section", Dimension = Dimension.Section },
                new GroupOption { Id = "biome", Label = "Biome", Dimension = Dimension.Biome },
                new GroupOption { Id = "none", Label = "None", Dimension = Dimension.None },
            };
        }

        // "progression" and "name" always, a food stat when a listing has it, then the extra ones.
        internal static List<SortOption> SortOptions(List<Listing> listings, SortOption[] extra)
        {
            List<SortOption> options = new List<SortOption>
            {
                new SortOption { Id = "progression", Label = "Progression" },
                new SortOption { Id = "name", Label = "Name" },
            };
            // A food stat is offered only when some listing has it above zero. Extra options
            // follow, and Sorter handles their ids in its default branch.
            if (listings.Any(listing => listing.Health > 0)) options.Add(new SortOption { Id = "health", Label = "Health" });
            if (listings.Any(listing => listing.Stamina > 0)) options.Add(new SortOption { Id = "stamina", Label = "Stamina" });
            if (listings.Any(listing => listing.Eitr > 0)) options.Add(new SortOption { Id = "eitr", Label = "Eitr" });
            if (extra != null) options.AddRange(extra);
            return options;
        }

        // Ties go by name, then by key.
        internal static Comparison<Listing> Sorter(string sortId, Func<Listing, double> weight)
        {
            // Stat sorts are descending, because they compare b to a. "name" returns 0, so the
            // name tie-break alone decides. Any other id sorts by weight descending, or by name
            // when no weight is given.
            Comparison<Listing> first;
            switch (sortId)
            {
                case "progression": first = Progression; break;
                case "name": first = (a, b) => 0; break;
                case "health": first = (a, b) => b.Health.CompareTo(a.Health); break;
                case "stamina": first = (a, b) => b.Stamina.CompareTo(a.Stamina); break;
                case "eitr": first = (a, b) => b.Eitr.CompareTo(a.Eitr); break;
                default: first = weight == null ? (a, b) => 0 : (a, b) => weight(b).CompareTo(weight(a)); break;
            }
            return (a, b) =>
            {
                int c = first(a, b);
                if (c == 0) c = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
                // The key settles the last tie, so listings with equal names still get a fixed
                // order; List.Sort is not stable, so without this their order could change between
                // sorts.
                return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
            };
        }

        /// <summary>
        /// Compares by biome rank, then level, then the family's place in Orders.Default, then
        /// explicit order, then catalogue position. Example: with the same biome and level, Armour
        /// (rank 0) comes before Food (rank 4).
        /// </summary>
        private static int Progression(Listing a, Listing b)
        {
            int c = a.BiomeRank.CompareTo(b.BiomeRank);
            if (c == 0) c = a.Level.CompareTo(b.Level);
            if (c == 0) c = Orders.Default.Rank(a.Family).CompareTo(Orders.Default.Rank(b.Family));
            if (c == 0) c = a.ExplicitOrder.CompareTo(b.ExplicitOrder);
            return c != 0 ? c : a.GameOrder.CompareTo(b.GameOrder);
        }

        internal static IEnumerable<Listing> Sorted(List<Listing> listings, Comparison<Listing> order)
        {
            // Sorts a copy, so the caller's list keeps its order.
            List<Listing> sorted = new List<Listing>(listings);
            sorted.Sort(order);
            return sorted;
        }

        // One section per family, section or biome (biomes in their order, the rest as they come first),
        // or one under the whole result's heading.
        internal static IEnumerable<KeyValuePair<string, List<Listing>>> Sections(List<Listing> listings, Dimension by, string whole,
            Comparison<Listing> order)
        {
            // With no listings there are no sections, not even the whole-result heading.
            if (listings.Count == 0) return Enumerable.Empty<KeyValuePair<string, List<Listing>>>();
            if (by == Dimension.None)
                return new[] { new KeyValuePair<string, List<Listing>>(whole, Sorted(listings, order).ToList()) };
            Func<Listing, string> key = by == Dimension.Family ? listing => listing.Family
                : by == Dimension.Section ? listing => listing.Section : listing => listing.Biome;
            IEnumerable<IGrouping<string, Listing>> groups = listings.GroupBy(key);
            // GroupBy keeps groups in the order their first listing appears. Only biomes are
            // reordered, by Taxonomy rank; OrderBy is stable, so Other and any unlisted biomes
            // keep their first-seen order at the end.
            if (by == Dimension.Biome) groups = groups.OrderBy(group => Taxonomy.BiomeRank(group.Key));
            return groups.Select(group => new KeyValuePair<string, List<Listing>>(group.Key, Sorted(group.ToList(), order).ToList())).ToList();
        }

        internal static string Label(Selection pick, Func<string, string> itemName)
        {
            switch (pick.Pick)
            {
                case Pick.All: return "All";
                case Pick.Favorites: return "Favourites";
                // A member shows only its section, without its family.
                case Pick.Member: return pick.Member;
                default: return pick.Value;
            }
        }
    }
}
