using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    /// <summary>
    /// One piece a stand hangs: the loadout item and the place it hangs on.
    /// </summary>
    internal sealed class StandPiece
    {
        internal LoadoutItem Item;
        internal int Place;
    }
}
