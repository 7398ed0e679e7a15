namespace Outfitter.Equip
{
    /// <summary>
    /// The decisions about what comes off when a loadout is changed to, kept pure.
    /// </summary>
    internal static class ComesOff
    {
        /// <summary>
        /// Whether an item coming off is part of the exchange: one that is not going away, one that
        /// is routed or replaced, or one that was off without its chest.
        /// </summary>
        internal static bool InExchange(bool goesAway, bool routed, bool replaced, bool offWithoutChest)
        {
            return !goesAway || routed || replaced || offWithoutChest;
        }

        /// <summary>
        /// Whether an item unequipped for the exchange should be put back on if it is still here:
        /// one that goes away and was either replaced or not off without its chest.
        /// </summary>
        internal static bool BackOnIfStillHere(bool goesAway, bool replaced, bool offWithoutChest)
        {
            return goesAway && (replaced || !offWithoutChest);
        }
    }
}
