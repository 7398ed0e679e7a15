/*
 * Returns the index of the first stand slot that accepts an item, or -1 when none does.
 */
using System.Collections.Generic;

namespace Outfitter.Stands;

/// <summary>
/// Finds the first stand position that supports an item's type.
/// </summary>
internal static class StandFit
{
    internal static int First(IList<IList<ItemDrop.ItemData.ItemType>> places,
        ItemDrop.ItemData.ItemType type,
        ItemDrop.ItemData.ItemType attachOverride, bool hasAttachPoint)
    {
        // Legs and Chest are always eligible; any other type needs a prefab with an attach point.
        if (type != ItemDrop.ItemData.ItemType.Legs
            && type != ItemDrop.ItemData.ItemType.Chest
            && !hasAttachPoint)
        {
            return -1;
        }
        // A non-None attach override replaces the item's own type when slots are matched.
        ItemDrop.ItemData.ItemType actual =
            attachOverride != ItemDrop.ItemData.ItemType.None
                ? attachOverride : type;
        for (int i = 0; i < places.Count; i++)
        {
            IList<ItemDrop.ItemData.ItemType> types = places[i];
            // A slot with a null or empty type list accepts any type.
            if (types == null || types.Count == 0 || types.Contains(actual))
                return i;
        }
        return -1;
    }
}
