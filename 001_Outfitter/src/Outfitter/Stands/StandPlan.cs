using System.Collections.Generic;
using Outfitter.Equip;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Stands;

/// <summary>Works out what a stand should show from a loadout, the stand's places and who is standing there. Nothing here changes a stand or an inventory.</summary>
internal static class StandPlan
{
    /// <summary>Whether the game has this DLC installed, taken as installed when there is no DLC manager to ask.</summary>
    internal static System.Func<string, bool> HasDlc = (string dlc) => DLCMan.instance == null || DLCMan.instance.IsDLCInstalled(dlc);

    /// <summary>Each displayed piece of a loadout matched against a stand's places, a place offered only to the first piece that fits it.</summary>
    internal static List<StandPiece> Pieces(Loadout loadout, IStand stand) => PiecesBy(loadout, stand != null ? new System.Func<string, int>(stand.FitForPrefab) : null);

    /// <summary>The same matching against any fit rule, in the loadout's own order.</summary>
    internal static List<StandPiece> PiecesBy(Loadout loadout, System.Func<string, int> fitFor)
    {
        var pieces = new List<StandPiece>();
        if (loadout == null || fitFor == null) return pieces;
        var placed = new HashSet<int>();
        // Pick order: pieces that are shown claim their places first, then the rest.
        foreach (var shown in new[] { true, false })
            foreach (var item in loadout.Items)
            {
                if (!item.Displayed || item.Shown == true != shown) continue;
                var place = fitFor(item.Prefab);
                if (place >= 0 && placed.Add(place)) pieces.Add(new StandPiece { Item = item, Place = place });
            }
        // Saved order, so the result reads like the loadout does.
        pieces.Sort((a, b) => loadout.Items.IndexOf(a.Item).CompareTo(loadout.Items.IndexOf(b.Item)));
        return pieces;
    }

    /// <summary>Displayed pieces of the loadout that got no place: those no place fits go to <paramref name="noPlace" />, the others are returned.</summary>
    internal static List<LoadoutItem> NotShown(Loadout loadout, List<StandPiece> pieces, System.Func<string, int> fitFor, out List<LoadoutItem> noPlace)
    {
        var stowed = new List<LoadoutItem>();
        noPlace = new List<LoadoutItem>();
        if (loadout == null || fitFor == null) return stowed;
        foreach (var item in loadout.Items)
            if (item.Displayed && !pieces.Exists(piece => piece.Item == item))
                (fitFor(item.Prefab) < 0 ? noPlace : stowed).Add(item);
        return stowed;
    }

    /// <summary>Whether an item is the prefab a piece names and matches it under the rules.</summary>
    internal static bool Answers(ItemDrop.ItemData item, LoadoutItem piece, EquipRules rules) =>
        item != null && piece != null && Capture.PrefabOf(item) == piece.Prefab && Matching.Answers(item, piece, rules);

    /// <summary>Which piece each of the stand's places holds, each piece taken at most once.</summary>
    internal static Dictionary<int, StandPiece> OnStand(IStand stand, List<StandPiece> pieces, EquipRules rules)
    {
        var found = new Dictionary<int, StandPiece>();
        var taken = new HashSet<StandPiece>();
        for (var place = 0; place < stand.Places; place++)
        {
            if (!stand.Has(place)) continue;
            var item = stand.Read(place);
            if (!StandMoves.OneOf(item)) continue;
            foreach (var piece in pieces)
            {
                if (taken.Contains(piece) || !Answers(item, piece.Item, rules)) continue;
                taken.Add(piece);
                found[place] = piece;
                break;
            }
        }
        return found;
    }

    /// <summary>Which piece each item of the wearer's inventory answers, in grid order, each piece taken at most once. Items that are not worn count only when <paramref name="carried" /> is set, and then only for pieces with no worn style.</summary>
    internal static Dictionary<ItemDrop.ItemData, StandPiece> OnHim(IWearer wearer, List<StandPiece> pieces, EquipRules rules, ICollection<StandPiece> skip = null, bool carried = true)
    {
        var found = new Dictionary<ItemDrop.ItemData, StandPiece>();
        var taken = new HashSet<StandPiece>();
        var worn = new HashSet<ItemDrop.ItemData>(Worn(wearer));
        foreach (var item in wearer.Inventory.GetAllItemsInGridOrder())
        {
            if (item == null || item.m_stack <= 0) continue;
            var onHim = worn.Contains(item);
            if (!onHim && !carried) continue;
            foreach (var piece in pieces)
            {
                if (taken.Contains(piece)) continue;
                if (skip != null && skip.Contains(piece)) continue;
                // A piece with a worn style only counts when it is worn.
                if (!onHim && piece.Item.Worn != WornAs.None) continue;
                if (!Answers(item, piece.Item, rules)) continue;
                taken.Add(piece);
                found[item] = piece;
                break;
            }
        }
        return found;
    }

    /// <summary>Which piece each unbroken item the wearer carries answers, worn or not, each piece taken at most once.</summary>
    internal static Dictionary<ItemDrop.ItemData, StandPiece> WithHim(IWearer wearer, List<StandPiece> pieces, EquipRules rules, ICollection<StandPiece> skip = null)
    {
        var found = new Dictionary<ItemDrop.ItemData, StandPiece>();
        var taken = new HashSet<StandPiece>();
        foreach (var item in wearer.Inventory.GetAllItemsInGridOrder())
        {
            if (item == null || item.m_stack <= 0 || Matching.Broken(item)) continue;
            foreach (var piece in pieces)
            {
                if (taken.Contains(piece)) continue;
                if (skip != null && skip.Contains(piece)) continue;
                if (!Answers(item, piece.Item, rules)) continue;
                taken.Add(piece);
                found[item] = piece;
                break;
            }
        }
        return found;
    }

    /// <summary>What the wearer is wearing: items with a worn style, and the items hidden in either hand.</summary>
    internal static List<ItemDrop.ItemData> Worn(IWearer wearer)
    {
        var worn = new List<ItemDrop.ItemData>();
        foreach (var item in wearer.Inventory.GetAllItemsInGridOrder())
        {
            if (wearer.WornAs(item) != WornAs.None || item == wearer.HiddenRight || item == wearer.HiddenLeft) worn.Add(item);
        }
        return worn;
    }

    /// <summary>What standing there now calls for: put on a wearable piece the stand holds that the wearer does not carry, otherwise hang back a carried piece the stand lacks, otherwise put on.</summary>
    internal static StandAction Decide(IStand stand, IWearer wearer, List<StandPiece> pieces, EquipRules rules)
    {
        var carried = new HashSet<StandPiece>(OnHim(wearer, pieces, rules, null, true).Values);
        var onStand = new HashSet<StandPiece>();
        foreach (var entry in OnStand(stand, pieces, rules))
        {
            onStand.Add(entry.Value);
            if (!carried.Contains(entry.Value) && Wearable(stand.Read(entry.Key), rules)) return StandAction.PutOn;
        }
        var worn = new HashSet<StandPiece>(OnHim(wearer, pieces, rules, null, false).Values);
        var anyWorn = pieces.Exists(piece => piece.Item.Worn != WornAs.None);
        foreach (var piece in carried)
        {
            if (onStand.Contains(piece)) continue;
            if (worn.Contains(piece) || !anyWorn) return StandAction.HangBack;
        }
        return StandAction.PutOn;
    }

    /// <summary>Whether an item may be put on: not broken, its DLC installed, a utility or trinket not below the world's level, and gear when only gear is swapped.</summary>
    internal static bool Wearable(ItemDrop.ItemData item, EquipRules rules)
    {
        if (item == null || Matching.Broken(item)) return false;
        if (!string.IsNullOrEmpty(item.m_shared.m_dlc) && !HasDlc(item.m_shared.m_dlc)) return false;
        var type = item.m_shared.m_itemType;
        if (Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel)
        {
            if (type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Trinket) return false;
        }
        return rules.Mode != EquipMode.SwapGearOnly || Matching.IsGear(type, rules);
    }

    /// <summary>Whether a place is free to take an item: empty, or not kept and holding something a stand move can take.</summary>
    internal static bool Open(IStand stand, int place, ICollection<int> keep)
    {
        if (!stand.Has(place)) return true;
        return (keep == null || !keep.Contains(place)) && StandMoves.OneOf(stand.Read(place));
    }

    /// <summary>The place each item goes to: the first item fitting a place gets it, when the place is being emptied or is open.</summary>
    internal static Dictionary<ItemDrop.ItemData, int> Assign(IStand stand, IEnumerable<ItemDrop.ItemData> items, ICollection<int> keep, ICollection<int> emptied = null)
    {
        var assigned = new Dictionary<ItemDrop.ItemData, int>();
        var placed = new HashSet<int>();
        foreach (var item in items)
        {
            var place = stand.FitFor(item);
            if (place < 0 || placed.Contains(place)) continue;
            if ((emptied != null && emptied.Contains(place)) || Open(stand, place, keep))
            {
                placed.Add(place);
                assigned[item] = place;
            }
        }
        return assigned;
    }

    /// <summary>The pieces neither on the stand nor with the wearer.</summary>
    internal static List<StandPiece> Lacks(IStand stand, IWearer wearer, List<StandPiece> pieces, EquipRules rules)
    {
        var onStand = new HashSet<StandPiece>(OnStand(stand, pieces, rules).Values);
        var onHim = new HashSet<StandPiece>(OnHim(wearer, pieces, rules, onStand, true).Values);
        var lacks = new List<StandPiece>();
        foreach (var piece in pieces)
            if (!onStand.Contains(piece) && !onHim.Contains(piece)) lacks.Add(piece);
        return lacks;
    }
}

/// <summary>What the stand key does at a stand: put its loadout on, or hang the carried pieces back onto it.</summary>
internal enum StandAction { PutOn, HangBack }
