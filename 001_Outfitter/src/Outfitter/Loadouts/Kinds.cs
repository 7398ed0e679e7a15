/*
 * Declares the kinds of cell and two ways to put food first.
 */
namespace Outfitter.Loadouts
{
    internal enum CellKind
    {
        None,
        Hotbar,
        FromBottom,
        Slot,
    }

    internal enum FoodFirst
    {
        Stat,
        Amount,
    }
}
