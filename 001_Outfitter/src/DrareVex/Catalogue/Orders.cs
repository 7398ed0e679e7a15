using System;
using System.Collections.Generic;

namespace DrareVex.Catalogue
{
    // The order the families are listed and sorted in, "Other" last.
    internal sealed class Orders
    {
        internal static readonly Orders Default =
            new Orders("Armour", "Weapons", "Tools", "Ammo", "Food", "Materials", "Trophies", "Other");

        private readonly string[] families;

        private Orders(params string[] families)
        {
            this.families = families;
        }

        internal IReadOnlyList<string> Families => families;

        // A family's place; one not listed comes after them all.
        internal int Rank(string family)
        {
            int rank = Array.IndexOf(families, family);
            return rank < 0 ? families.Length : rank;
        }
    }
}
