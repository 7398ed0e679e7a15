namespace DrareVex.Chests;

/// <summary>What a chest's owner lets anyone else do with it by hand; stored in two bits, and an unstored word reads Open.</summary>
internal enum OthersMay
{
    Open = 0,
    LookOnly = 1,
    KeepOut = 2
}
