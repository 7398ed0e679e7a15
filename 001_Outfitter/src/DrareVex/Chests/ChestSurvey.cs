/*
 * Plain data for a chest survey: item counts by key in several dictionaries, one sample item per
 * key and totals of chests and reserved chests. LeftOutItem records one item that was left out,
 * with its amount, its distance and the reason.
 */
using System.Collections.Generic;

namespace DrareVex.Chests
{
    /// <summary>An item left out, with how many, how far away and why.</summary>
    internal sealed class LeftOutItem
    {
        internal string Name;
        internal int Amount;
        internal float Distance;
        internal string Why;
        internal string Detail;
    }

    /// <summary>What the surveyed chests hold, by item key.</summary>
    internal sealed class ChestSurvey
    {
        internal int Chests;
        internal int ReservedChests;

        internal readonly Dictionary<string, int> Stock = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Whole = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Reserved = new Dictionary<string, int>();
        internal readonly Dictionary<string, ItemDrop.ItemData> Samples = new Dictionary<string, ItemDrop.ItemData>();

        /// <summary>
        /// Returns 0 for a key that isn't present instead of throwing, so callers can ask about any
        /// item.
        /// </summary>
        internal int StockOf(string key) => Stock.TryGetValue(key, out int amount) ? amount : 0;

        internal int WholeOf(string key) => Whole.TryGetValue(key, out int amount) ? amount : 0;

        internal int ReservedOf(string key) => Reserved.TryGetValue(key, out int amount) ? amount : 0;
    }
}
