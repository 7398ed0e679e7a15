namespace Outfitter.Loadouts;

/// <summary>A slot's cell in the player's grid, below the plain rows: a quick slot takes anything,
/// an equipment slot only a worn piece of its kind.</summary>
internal sealed class SlotCell
{
    internal int X;
    internal int Y;
    internal bool Quick;
    internal bool Equipment;
}
