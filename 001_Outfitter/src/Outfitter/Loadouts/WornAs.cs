namespace Outfitter.Loadouts;

/// <summary>Where a piece is worn. None (the default) is not worn; the numbers are kept in share codes.</summary>
internal enum WornAs
{
    None,
    RightHand,
    LeftHand,
    Helmet,
    Chest,
    Legs,
    Cape,
    Utility,
    Trinket,
    Ammo,
}
