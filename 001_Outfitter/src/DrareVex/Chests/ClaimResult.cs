/*
 * Tallies the outcome of a claim: counts of chests in use, unanswered or gone, plus the held
 * chests and share results.
 */
using System.Collections.Generic;

namespace DrareVex.Chests
{
    internal sealed class ClaimResult
    {
        internal int InUse;
        internal int NoAnswer;
        internal int Gone;
        internal readonly List<Container> Held = new List<Container>();
        internal readonly List<ShareResult> Shared = new List<ShareResult>();
    }
}
