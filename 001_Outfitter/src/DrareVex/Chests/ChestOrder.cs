namespace DrareVex.Chests;

/// <summary>The kinds of chest a quick stack tries, in a chosen order.</summary>
internal enum ChestOrder
{
    SetUp,
    Specific,
    Most,
    Personal
}
