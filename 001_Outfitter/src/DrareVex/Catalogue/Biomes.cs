/*
 * Keeps a map from an item's shared name to its biome label. Build fills the map from
 * GameFacts.Items, and OfItem, Label and LabelOf read it. Order ranks a label by Taxonomy's biome
 * order, which puts Other after every named biome.
 */
using System;
using System.Collections.Generic;

namespace DrareVex.Catalogue
{
    // Each item's biome, read from the game's item catalogue once. The game's item data names no
    // biome, so every item it lists is under "Other".
    internal static class Biomes
    {
        private const string Other = "Other";
        private static readonly Dictionary<string, string> OfName = new Dictionary<string, string>();

        internal static bool Built { get; private set; }

        internal static void Build(Action<string> log)
        {
            // With no catalogue loaded, the map and Built are left as they were, so Build can
            // simply be called again later.
            if (ObjectDB.instance == null)
            {
                log?.Invoke("Item biomes: the game's item catalogue isn't there yet.");
                return;
            }
            OfName.Clear();
            foreach (ItemDrop.ItemData.SharedData shared in GameFacts.Items())
            {
                if (shared != null) OfName[shared.m_name] = Other;
            }
            Built = true;
            log?.Invoke("Item biomes: " + OfName.Count + " items read, all under " + Other + " (the game's items name no biome).");
        }

        internal static string OfItem(string sharedName)
        {
            // A null or unlisted name also gets Other, so lookups made before Build give the same
            // label as after it.
            return sharedName != null && OfName.TryGetValue(sharedName, out string biome) ? biome : Other;
        }

        internal static int Order(string biome) => Taxonomy.BiomeRank(biome);

        internal static string Label(string biome) => string.IsNullOrEmpty(biome) ? Other : biome;

        internal static string LabelOf(string sharedName) => Label(OfItem(sharedName));
    }
}
