namespace DrareVex.Chests;

/// <summary>Where a quick stack may put trophies; the default keeps them out.</summary>
internal enum TrophyRule
{
    Never,
    AnyTrophyChest,
    SameBiomeTrophyChest,
    SameBiomeTrophyChestOnly
}
