using System;

namespace DrareVex.Chests;

/// <summary>
/// Which chest rules apply to a take.
/// </summary>
internal sealed class ChestRules
{
    internal float Range = 20f;
    internal bool OnlyBuiltByMe;
    internal bool LeaveOne;                // your last one of it, by item
    internal bool LeaveOneOfGear;          // your last one of any of your gear
    internal Func<Container, bool> Skip;   // chests to leave out
    internal bool UseReserved;             // reserved chests may be used
}
