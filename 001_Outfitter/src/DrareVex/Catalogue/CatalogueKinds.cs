namespace DrareVex.Catalogue
{
    // What a rail row picks: everything, the favourites, a list (such as what you carry), a family, or
    // one member (section) of a family.
    internal enum Pick { All, Favorites, List, Family, Member }

    // Which shelf a listing is on: things to craft, or things to take.
    internal enum Shelf { Craft, Take }

    // What the results are grouped by.
    internal enum Dimension { None, Family, Section, Biome }

    // Where a building piece sits; the item shelves list none.
    internal sealed class PieceHome { }
}
