using System.Collections.Generic;
using Outfitter.Equip;
using Outfitter.Window;
using UnityEngine;

namespace Outfitter.Stands;

/// <summary>The game's own stand layout, read once: the item types each place takes, and the fit rule applied to it.</summary>
internal static partial class StandPrototype
{
    private static readonly List<IList<ItemDrop.ItemData.ItemType>> Types = new();
    private static readonly List<int> Distinct = new();
    private static object readFor;
    private static bool read;

    /// <summary>The distinct classes of the stand's places, empty until the stand has been read.</summary>
    internal static IReadOnlyList<int> Listed { get { Read(); return Distinct; } }

    /// <summary>The number of places the stand holds, the trinket place included, zero until the stand has been read.</summary>
    internal static int Places { get { Read(); return Types.Count == 0 ? 0 : Types.Count + 1; } }

    /// <summary>The place this prefab fits by <see cref="StandStorage.Fit" />, -1 when it fits nowhere or the stand has not been read.</summary>
    internal static int FitForPrefab(string prefab)
    {
        Read();
        if (Types.Count == 0) return -1;
        var asset = string.IsNullOrEmpty(prefab) || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
        var drop = asset != null ? asset.GetComponent<ItemDrop>() : null;
        return drop == null ? -1 : StandStorage.Fit(Types, drop.m_itemData, asset);
    }

    /// <summary>A label for a place, the one past the typed places being the trinket place.</summary>
    internal static string NameOf(int place)
    {
        Read();
        if (place == Types.Count && Types.Count > 0) return "Trinket";
        return place < 0 || place >= Types.Count ? "?" : NameOf(Types[place]);
    }

    /// <summary>A label for a place that takes <paramref name="takes" />.</summary>
    internal static string NameOf(IList<ItemDrop.ItemData.ItemType> takes)
    {
        if (takes == null || takes.Count == 0) return "Anything";
        if (takes.Count > 1) return "Weapon or tool (on its back)";
        return takes[0] switch
        {
            ItemDrop.ItemData.ItemType.Helmet => "Helmet",
            ItemDrop.ItemData.ItemType.Chest => "Chest",
            ItemDrop.ItemData.ItemType.Legs => "Legs",
            ItemDrop.ItemData.ItemType.Shoulder => "Cape",
            ItemDrop.ItemData.ItemType.Utility => "Utility",
            ItemDrop.ItemData.ItemType.Shield => "Shield (on its back)",
            _ => takes[0].ToString()
        };
    }
}
