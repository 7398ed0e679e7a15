namespace Outfitter.Loadouts;

/// <summary>One piece being put in a cell: what it is, how upgraded, and how many.</summary>
internal sealed class Putting
{
    internal string Prefab = string.Empty;
    internal int Quality = 1;
    internal int Variant;
    internal int Count = 1;

    internal ItemDrop.ItemData Template;
}
