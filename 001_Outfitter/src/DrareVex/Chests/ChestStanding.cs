namespace DrareVex.Chests;

/// <summary>How the game stands with a chest; compared as numbers, a larger value is worse.</summary>
internal enum ChestStanding
{
    Coming,
    ComingFar,
    Busy,
    Unreachable
}
