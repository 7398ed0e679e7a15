using System.Collections.Generic;

namespace Outfitter.Stands;

/// <summary>Explicit result of trying to collect owner-only native stands.</summary>
internal sealed class StandClaimResult
{
    internal int NoAnswer;
    internal int Gone;
    internal readonly List<IStand> Held = new List<IStand>();
}
