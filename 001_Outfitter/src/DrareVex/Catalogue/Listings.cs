/*
 * Builds one Listing for an item from the caller's values plus what GameFacts knows of it: home,
 * biome label, catalogue position and food stats. It also builds a lower-cased search text, which
 * Browse.Matches reads.
 */
namespace DrareVex.Catalogue
{
    // Listings of the game's items, with what the item catalogue says of each.
    internal static class Listings
    {
        internal static Listing Item(Shelf shelf, string key, string name, string sharedName, ItemHome home, string station, int level)
        {
            // An item the catalogue doesn't know gets int.MaxValue as its order, so Progression
            // puts it after known items that tie on everything else.
            ItemDrop.ItemData.SharedData shared = GameFacts.SharedOf(sharedName, out int order);
            Listing listing = new Listing
            {
                Shelf = shelf,
                Key = key,
                Name = name ?? string.Empty,
                FavoriteKey = sharedName,
                Item = home ?? GameFacts.HomeOf(sharedName) ?? ItemHome.Unknown,
                Biome = Biomes.LabelOf(sharedName),
                Station = station ?? string.Empty,
                Level = level,
                GameOrder = order,
            };
            // For an item the game doesn't know, the food stats stay at their defaults, so the
            // stat sort options ignore it.
            if (shared != null)
            {
                listing.Health = shared.m_food;
                listing.Stamina = shared.m_foodStamina;
                listing.Eitr = shared.m_foodEitr;
            }
            listing.Search = (listing.Name + " " + listing.Family + " " + listing.Section + " " + listing.Biome).ToLowerInvariant();
            return listing;
        }
    }
}
