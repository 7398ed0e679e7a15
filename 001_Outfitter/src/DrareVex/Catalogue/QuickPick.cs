using System;

namespace DrareVex.Catalogue
{
    // A ready-made pick one row of the family table offers, with the rule that decides which items it holds.
    internal sealed class QuickPick
    {
        internal readonly string Family;
        internal readonly string Member;             // the member it applies to, or "" for the whole family
        internal readonly string Label;
        internal readonly string About;              // shown beside the label
        internal readonly Func<ItemFacts, string, bool> Rule;

        internal QuickPick(string family, string member, string label, string about, Func<ItemFacts, string, bool> rule)
        {
            Family = family; Member = member ?? string.Empty; Label = label; About = about ?? string.Empty; Rule = rule;
        }
    }
}
