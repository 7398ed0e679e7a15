/*
 * Represents one catalogue filter term at one of five levels, always built through the Of
 * factories so every name field is non-null. Token writes the term as a prefixed text token, and
 * TryParse reads it back. Covers tests an item's shared name and home against the term, while
 * Strength and Compare rank and order terms. Equality is exact and case-sensitive on every field,
 * but Covers matches names ignoring case.
 */
using System;

namespace DrareVex.Catalogue
{
    /// A user filter term: the Type level (a whole family), the SubType level (a Member within a
    /// family), the Kind level (a machine kind within a member), a named Group within a family, or
    /// the one Item level (a single resolved item). It is written as an
    /// `f:` / `m:` / `k:` / `g:` / `i:` token in the combined search box.
    /// `Strength` is how coarsely it covers: family 2 < member 3 < kind 4 < item 5.
    internal readonly struct ItemPick : IEquatable<ItemPick>
    {
        /// <summary>
        /// Covers relies on this declaration order, where Member and Kind come after Family so its
        /// &gt;= checks apply. Compare also sorts by this order, which places Group after Item.
        /// </summary>
        public enum PickLevel { Family, Member, Kind, Item, Group }

        internal readonly PickLevel Level;
        internal readonly string Family;
        internal readonly string Member;   // the SubType level
        internal readonly string Kind;     // the machine kind
        internal readonly string Item;     // shared canonical item name — Level == Item only
        internal readonly string Group;    // named group within the family — Level == Group only

        /// <summary>
        /// Null names become empty strings, so Equals, Token and GetHashCode can read the fields
        /// directly. Fields that a level does not use stay empty.
        /// </summary>
        private ItemPick(PickLevel level, string family, string member, string kind, string item, string group = null)
        {
            Level = level; Family = family ?? string.Empty; Member = member ?? string.Empty;
            Kind = kind ?? string.Empty; Item = item ?? string.Empty; Group = group ?? string.Empty;
        }

        internal static ItemPick OfFamily(string family) => new ItemPick(PickLevel.Family, family, null, null, null);
        internal static ItemPick OfMember(string family, string member) => new ItemPick(PickLevel.Member, family, member, null, null);
        internal static ItemPick OfKind(string family, string member, string kind) => new ItemPick(PickLevel.Kind, family, member, kind, null);
        internal static ItemPick OfItem(string sharedName) => new ItemPick(PickLevel.Item, null, null, null, sharedName);
        internal static ItemPick OfGroup(string family, string label) => new ItemPick(PickLevel.Group, family, null, null, null, label);

        /// How coarsely the pick covers, for native-combination precedence. A group whose Quick Pick
        /// names a member ranks with a machine kind; any other group ranks with a member.
        internal int Strength
        {
            get
            {
                switch (Level)
                {
                    case PickLevel.Family: return 2;
                    case PickLevel.Member: return 3;
                    case PickLevel.Kind:   return 4;
                    case PickLevel.Item:   return ItemPicks.ItemStrength;
                    default:
                        // Only the Group level reaches here. A group whose quick pick has a
                        // non-empty Member ranks 4, and a missing quick pick or an empty Member
                        // ranks 3.
                        var qp = Taxonomy.QuickPickOf(Family, Group);
                        return qp != null && qp.Member.Length > 0 ? 4 : 3;
                }
            }
        }

        /// Does this pick's scope contain the item with the given shared name and (optionally) its home?
        internal bool Covers(string sharedName, ItemHome home)
        {
            // Item picks ignore home entirely, so they still match when home is null.
            if (Level == PickLevel.Item) return string.Equals(Item, sharedName, StringComparison.OrdinalIgnoreCase);
            // Every other level needs a known home in the same family, compared ignoring case.
            if (home == null || !string.Equals(home.Family, Family, StringComparison.OrdinalIgnoreCase)) return false;
            if (Level == PickLevel.Group) return home.InGroup(Group);
            // Because of the enum order, the section check runs for Member and Kind, and the sub
            // check below runs only for Kind. For example, a Kind pick Tools/Axe/Heavy covers an
            // item only if its home's family, section and sub all match.
            if (Level >= PickLevel.Member && !string.Equals(home.Section, Member, StringComparison.OrdinalIgnoreCase)) return false;
            if (Level >= PickLevel.Kind && !string.Equals(home.Sub, Kind, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Names are joined with '/', so TryParse reads the token back only when the required names
        /// are non-empty and contain no '/'. An Item token keeps its name whole.
        /// </summary>
        internal string Token() =>
            Level == PickLevel.Family ? "f:" + Family :
            Level == PickLevel.Member ? "m:" + Family + "/" + Member :
            Level == PickLevel.Kind ? "k:" + Family + "/" + Member + "/" + Kind :
            Level == PickLevel.Group ? "g:" + Family + "/" + Group :
                                              "i:" + Item;

        internal static bool TryParse(string token, out ItemPick pick)
        {
            pick = default(ItemPick);
            // The token needs a one-letter prefix, a colon and a non-empty payload. For example,
            // "f:" fails but "f:x" passes.
            if (token == null || token.Length < 3 || token[1] != ':') return false;
            string payload = token.Substring(2);
            if (payload.Length == 0) return false;
            switch (token[0])
            {
                case 'f':
                    if (payload.IndexOf('/') >= 0) return false;
                    pick = OfFamily(payload); return true;
                case 'm':
                {
                    // Split keeps empty segments, so "m:Tools/" fails the length check and
                    // "m:a/b/c" fails the count check.
                    string[] parts = payload.Split('/'); if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
                    pick = OfMember(parts[0], parts[1]); return true;
                }
                case 'k':
                {
                    string[] parts = payload.Split('/'); if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0) return false;
                    pick = OfKind(parts[0], parts[1], parts[2]); return true;
                }
                case 'g':
                {
                    string[] parts = payload.Split('/'); if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
                    pick = OfGroup(parts[0], parts[1]); return true;
                }
                // The item name is taken whole, slashes included.
                case 'i':       pick = OfItem(payload);              return true;
                default: return false;
            }
        }

        /// User-facing label for this pick. `itemName` resolves a shared name to its player display name.
        internal string Label(Func<string, string> itemName)
        {
            switch (Level)
            {
                case PickLevel.Family: return Family;
                case PickLevel.Member:  return Member;
                case PickLevel.Kind:    return Kind;
                case PickLevel.Group:   return Group;
                // Falls back to the shared name when no resolver is given or when it returns null
                // or empty.
                default: { string s = itemName != null ? itemName(Item) : null; return string.IsNullOrEmpty(s) ? Item : s; }
            }
        }

        /// <summary>
        /// Uses ordinal, case-sensitive comparison, unlike the case-insensitive matching in Covers.
        /// </summary>
        public bool Equals(ItemPick other) => Level == other.Level && Family == other.Family && Member == other.Member &&
            Kind == other.Kind && Item == other.Item && Group == other.Group;
        public override bool Equals(object obj) => obj is ItemPick && Equals((ItemPick)obj);
        public override int GetHashCode() =>
            (((((((int)Level * 397) ^ Family.GetHashCode()) * 397 ^ Member.GetHashCode()) * 397 ^ Kind.GetHashCode()) * 397) ^
                Item.GetHashCode()) * 397 ^ Group.GetHashCode();
        /// <summary>
        /// Orders by level first, then by token text ordinally, so the order does not depend on the
        /// current culture.
        /// </summary>
        internal static int Compare(ItemPick a, ItemPick b) { int c = a.Level.CompareTo(b.Level); return c != 0 ? c : string.CompareOrdinal(a.Token(), b.Token()); }
    }
}
