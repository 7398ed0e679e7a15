using System.IO;

namespace DrareVex.ItemMarks
{
    ////
    //// The favourites list: the items quick stack leaves with you, and sorting and trash leave
    //// where they are.
    ////
    internal static class Favorites
    {
        ////
        //// Hex Quick Stack's favourites file, for importing.
        ////
        internal const string HexFile = "HexQuickStackStorage.favorites.txt";

        ////
        //// Whether an item is starred.
        ////
        internal static bool IsFavorite(ItemDrop.ItemData item)
        {
            return List.Has(item);
        }

        ////
        //// Brings over what Hex Quick Stack's file has.
        ////
        internal static int ImportFromHex()
        {
            return List.Import(Path.Combine(MarkList.Folder(), HexFile), HexFile);
        }

        ////
        //// The one list the marks action stars into.
        ////
        internal static readonly MarkList List = new MarkList(
            "favorites", "favorites, the items quick stack leaves with you (and sorting and trash leave where they are).");
    }
}
