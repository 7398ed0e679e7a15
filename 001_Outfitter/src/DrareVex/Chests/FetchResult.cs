/*
 * Collects what one pull from chests produced. Wanted and Moved hold counts by item key, and the
 * other fields count chests or outcomes.
 */
using System.Collections.Generic;

namespace DrareVex.Chests
{
    /// <summary>What pulling out of chests produced: how much of each item was wanted and moved,
    /// how much was dropped, counts of the chests that didn't give for each reason, and whether
    /// the inventory was full.</summary>
    internal sealed class FetchResult
    {
        internal readonly Dictionary<string, int> Wanted = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Moved = new Dictionary<string, int>();
        internal int Dropped;
        internal int ChestsInUse;
        internal int ChestsNoAnswer;
        internal int ChestsOutOfReach;
        internal int ChestsReserved;
        internal int ChestsUsed;
        internal int ChestsShared;
        internal bool InventoryFull;

        internal int MovedOf(string item) => Moved.TryGetValue(item, out int count) ? count : 0;
        /// <summary>
        /// A key missing from either dictionary counts as zero. Example: wanted 10 and moved 7
        /// gives 3. An item moved but never wanted gives a negative value.
        /// </summary>
        internal int ShortOf(string item) => (Wanted.TryGetValue(item, out int want) ? want : 0) - MovedOf(item);
    }
}
