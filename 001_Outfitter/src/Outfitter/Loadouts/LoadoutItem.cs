namespace Outfitter.Loadouts;

/// <summary>One cell of a layout: what goes there and where.
///
/// What one is and what it's worth come from the game when it's used, not from here.</summary>
internal sealed class LoadoutItem
{
    internal string Prefab = string.Empty;

    // 1..maxQuality on use
    internal int Quality = 1;
    // Icon index on the template item, clamped on use
    internal int Variant;
    internal int Count = 1;

    internal CellKind Cell;
    internal int Column;
    internal int RowsUp;
    internal string SlotId = string.Empty;
    internal WornAs Worn;

    // Null falls back to whether the piece is worn.
    internal bool? Shown;

    internal long CrafterId;
    internal string CrafterName = string.Empty;

    internal string Data;

    // A food slot never shows.
    internal bool Displayed => Food == null && (Shown ?? Worn != WornAs.None);

    // Set when this is a food slot.
    internal FoodRule Food;

    internal LoadoutItem Clone()
    {
        LoadoutItem copy = (LoadoutItem)MemberwiseClone();
        copy.Food = Food?.Clone();
        return copy;
    }

    internal string PlaceText()
    {
        string worn = Worn == WornAs.None ? string.Empty : $", worn ({Worn})";
        switch (Cell)
        {
            case CellKind.Hotbar: return $"hotbar {Column + 1}{worn}";
            case CellKind.FromBottom: return (RowsUp == 0 ? "the bottom row" : RowsUp + " row" + (RowsUp == 1 ? string.Empty : "s") + " up") + $", column {Column + 1}{worn}";
            case CellKind.Slot: return "slot " + SlotId + worn;
            default: return "any cell" + worn;
        }
    }
}
