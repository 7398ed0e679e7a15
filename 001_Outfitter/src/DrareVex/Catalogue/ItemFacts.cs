using System.Collections.Generic;

namespace DrareVex.Catalogue
{
    // What is known about one prefab: its numbers, its skill, its biome, and where it is made.
    internal sealed class ItemFacts
    {
        internal string Prefab; internal string Type;
        internal float Health, Stamina, Eitr, Duration;
        internal int Value;
        internal string Skill = string.Empty;
        // The item's biome with a note on how it was found, and the places it is made at.
        internal string Biome = "Other"; internal string BiomeHow = string.Empty;
        internal readonly HashSet<string> MadeAt = new HashSet<string>();
    }
}
