using System;
using System.Collections.Generic;
using System.Text;

namespace Outfitter.Loadouts;

/// <summary>One loadout as data, held by value: Clone on read.</summary>
/// <remarks>
/// Which kind of item one is and what it's worth are resolved from ObjectDB when it's used, not held here.
/// </remarks>
internal sealed class Loadout
{
    internal const int MaxItems = 128;
    internal const int MaxName = 40;

    internal const int MaxFoodSlots = 16;

    // Lower-case letters and digits, without l, o, 0 and 1, which read alike.
    private const string IdLetters = "abcdefghijkmnpqrstuvwxyz23456789";

    internal string Id = string.Empty;
    internal string Name = string.Empty;
    internal readonly List<LoadoutItem> Items = new List<LoadoutItem>();

    // Who saved it, so the list can say so.
    internal string SavedByName = string.Empty;
    internal long SavedBy;

    internal bool? FavouritesGo;

    internal int FoodSlots
    {
        get
        {
            int n = 0;
            foreach (LoadoutItem item in Items) { if (item.Food != null) { n++; } }
            return n;
        }
    }

    internal Loadout Clone()
    {
        Loadout copy = new Loadout { Id = Id, Name = Name, SavedBy = SavedBy, SavedByName = SavedByName, FavouritesGo = FavouritesGo };
        foreach (LoadoutItem item in Items) { copy.Items.Add(item.Clone()); }
        return copy;
    }

    internal static string NewId(System.Random random)
    {
        StringBuilder letters = new StringBuilder(8);
        for (int i = 0; i < 8; i++) { letters.Append(IdLetters[random.Next(IdLetters.Length)]); }
        return letters.ToString();
    }

    // Eight characters, all from IdLetters.
    internal static bool IsId(string text)
    {
        if (text == null || text.Length != 8) { return false; }
        foreach (char letter in text)
        {
            if (IdLetters.IndexOf(letter) < 0) { return false; }
        }
        return true;
    }
}
