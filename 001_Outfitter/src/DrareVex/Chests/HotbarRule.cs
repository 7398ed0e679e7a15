namespace DrareVex.Chests;

/// <summary>Which hotbar items a quick stack may put away.</summary>
internal enum HotbarRule
{
    Never,
    UnfavoritedOnly,
    EverythingButWorn
}
