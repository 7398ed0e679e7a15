/*
 * Holds where one item is placed, fixed once built: the constructor replaces a null family or kind
 * with "Other" and every other null text with an empty string, so readers never meet null. Unknown
 * is the shared placement for an unlisted item, under "Odds and Ends" at order 999.
 */
using System.Collections.Generic;

namespace DrareVex.Catalogue
{
    // Where an item sits in the pack: its family, section, slot, kind and order.
    internal sealed class ItemHome
    {
        internal readonly string Family;
        internal readonly string Section;
        internal readonly string Sub;
        internal readonly string Slot;
        internal readonly string Preparation;
        internal readonly string Kind;
        internal readonly string KindSub;
        internal readonly int ExplicitOrder;
        // The groups the item stands under.
        internal readonly IReadOnlyList<string> Groups;
        /// <summary>
        /// One empty array shared by every home built without groups, so Groups is never null.
        /// </summary>
        private static readonly string[] NoGroups = new string[0];

        internal ItemHome(string family, string section, string sub, string slot, string preparation, string kind, string kindSub, int explicitOrder, IReadOnlyList<string> groups = null)
        {
            Family = family ?? "Other";
            Section = section ?? string.Empty;
            Sub = sub ?? string.Empty;
            Slot = slot ?? string.Empty;
            Preparation = preparation ?? string.Empty;
            Kind = kind ?? "Other";
            KindSub = kindSub ?? string.Empty;
            ExplicitOrder = explicitOrder;
            Groups = groups ?? NoGroups;
        }

        internal bool InGroup(string label)
        {
            // Exact, case-sensitive match; with no groups the answer is false.
            foreach (string group in Groups) if (group == label) return true;
            return false;
        }

        // The home of an item the pack does not know.
        internal static readonly ItemHome Unknown = new ItemHome("Other", "Odds and Ends", string.Empty, string.Empty, string.Empty, "Other", "Other", 999);
    }
}
