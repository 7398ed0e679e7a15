namespace Outfitter.Equip
{
    /// <summary>
    ///   A food chosen by the first plan of a run, kept for the rounds after
    ///   it.
    /// </summary>
    internal sealed class FoodChoice
    {
        internal ItemDrop.ItemData Template;

        internal string Prefab = string.Empty;

        internal string Why;
    }
}
