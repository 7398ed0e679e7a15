namespace DrareVex.Chests;

/// <summary>How a take from a chest another player has open went.</summary>
internal enum ShareStatus
{
    NotSent,
    Waiting,
    Done,
    NoAnswer,
    Gone,
    NotOwner,
    ChestMoved,
    ChestGone,
    NotSharing,
    Refused
}
