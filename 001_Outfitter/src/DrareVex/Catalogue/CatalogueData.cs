/*
 * Defines the catalogue's plain data shapes: a value-compared Selection key, a Listing entry whose
 * descriptive fields are read through its Item, and tree rows grouped into titled blocks. ShownRow
 * wraps a TreeRow with a count and open state, and each TreeRow carries a Selection.
 */
using System;
using System.Collections.Generic;

namespace DrareVex.Catalogue
{
    /// <summary>
    /// Equality compares all four fields by value, and the hash mixes the same four, so equal
    /// selections hash alike and can serve as dictionary or set keys.
    /// </summary>
    internal readonly struct Selection : IEquatable<Selection>
    {
        internal readonly Pick Pick;
        internal readonly string Value;
        internal readonly string Member;
        internal readonly int List;
        /// <summary>
        /// List defaults to -1 when no list index is given.
        /// </summary>
        internal Selection(Pick pick, string value = null, string member = null, int list = -1)
        {
            Pick = pick; Value = value; Member = member; List = list;
        }
        /// <summary>
        /// Built fresh on each read; equals any Selection made from Pick.All with every other field
        /// left at its default.
        /// </summary>
        internal static Selection All { get { return new Selection(Pick.All); } }
        public bool Equals(Selection other)
        {
            return Pick == other.Pick && Value == other.Value && Member == other.Member && List == other.List;
        }
        public override bool Equals(object obj)
        {
            return obj is Selection && Equals((Selection)obj);
        }
        public override int GetHashCode()
        {
            // unchecked lets the multiply by 397 wrap instead of throwing in a checked build.
            unchecked { return ((int)Pick * 397) ^ (Value == null ? 0 : Value.GetHashCode()) ^ (Member == null ? 0 : Member.GetHashCode()) ^ List; }
        }
    }

    internal sealed class Listing
    {
        internal Shelf Shelf;
        internal string Name = "";
        internal string Biome = "Other";
        /// <summary>
        /// Recomputed from Biome on every read, so changing Biome changes the rank.
        /// </summary>
        internal int BiomeRank { get { return Taxonomy.BiomeRank(Biome); } }
        internal int Level = 1;
        internal string Station = "";
        internal string Key, FavoriteKey;
        internal int GameOrder;
        internal string Kind { get { return Item?.Kind ?? ""; } }
        /// <summary>
        /// Craft listings read KindSub and all other shelves read Sub; with no Item the result is
        /// an empty string.
        /// </summary>
        internal string Sub { get { return Item == null ? "" : (Shelf == Shelf.Craft ? Item.KindSub : Item.Sub); } }
        internal string Family { get { return Item?.Family ?? ""; } }
        internal string Section { get { return Item?.Section ?? ""; } }
        internal string Slot { get { return Item?.Slot ?? ""; } }
        internal string Preparation { get { return Item?.Preparation ?? ""; } }
        /// <summary>
        /// With no Item, 999 is returned.
        /// </summary>
        internal int ExplicitOrder { get { return Item == null ? 999 : Item.ExplicitOrder; } }
        internal PieceHome Piece;
        internal ItemHome Item;
        internal float Health, Stamina, Eitr, Duration;
        internal string Search = "";
    }

    internal sealed class GroupOption
    {
        internal string Id, Label;
        internal Dimension Dimension;
    }

    internal sealed class SortOption
    {
        internal string Id, Label;
    }

    internal sealed class TreeRow
    {
        internal string Label;
        internal Selection Pick;
        internal readonly List<TreeRow> Members = new List<TreeRow>();
    }

    internal sealed class TreeBlock
    {
        internal string Title;
        internal readonly List<TreeRow> Rows = new List<TreeRow>();
    }

    internal sealed class ShownRow
    {
        internal TreeRow Row;
        internal int Count;
        internal bool Member;
        internal string OpenId;
        internal bool Open;
    }
}
