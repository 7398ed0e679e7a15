using System;

namespace DrareVex.Catalogue
{
    // The game's biomes in the order a player reaches them, and the quick picks each family offers.
    internal static class Taxonomy
    {
        internal static readonly string[] Biomes =
            { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North", "Ocean" };

        // A biome's place in that order; "Other", none and any unlisted biome come after them all.
        internal static int BiomeRank(string label)
        {
            int rank = label == null ? -1 : Array.IndexOf(Biomes, label);
            return rank < 0 ? Biomes.Length : rank;
        }

        // The plain table offers no quick picks.
        internal static QuickPick QuickPickOf(string family, string group)
        {
            return null;
        }
    }
}
