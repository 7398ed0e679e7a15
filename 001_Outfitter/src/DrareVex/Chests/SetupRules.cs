namespace DrareVex.Chests
{
    /// <summary>
    /// How set-up chests take items.
    /// </summary>
    internal sealed class SetupRules
    {
        internal System.Func<Container, System.Func<ItemDrop.ItemData, int>> Of;
        /// <summary>
        /// A set-up chest also takes items it already holds.
        /// </summary>
        internal bool KeepHeld;
        /// <summary>
        /// When an item has a set-up home, other chests still take it too.
        /// </summary>
        internal bool Overflow = true;
        /// <summary>
        /// When an item has no set-up home, ordinary chests take it too.
        /// </summary>
        internal bool Others = true;
    }
}
