/*
 * Totals of one stack press: what was moved and from where, how chests were skipped, and per chest
 * what went into it.
 */
using System.Collections.Generic;

using UnityEngine;

namespace DrareVex.Chests
{
    // What one stack press did.
    internal sealed class StackResult
    {
        internal int Moved;
        internal int FromHotbar;
        internal int ChestsInUse;
        internal int ChestsNoAnswer;
        internal int ChestsOutOfReach;
        internal int ChestsReserved;
        internal bool NoItems;
        /// <summary>
        /// True only when nothing moved even though there were items to move.
        /// </summary>
        internal bool NoChests { get { return Moved == 0 && !NoItems; } }

        internal readonly Dictionary<string, int> MovedByName = new Dictionary<string, int>();

        // Which chests something was moved into, and how much.
        internal readonly List<Container> ChestsUsed = new List<Container>();

        internal readonly Dictionary<Container, Dictionary<string, int>> MovedInto =
            new Dictionary<Container, Dictionary<string, int>>();
    }
}
