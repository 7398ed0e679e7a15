using System.Collections.Generic;
using UnityEngine;

namespace Outfitter.Equip
{
    // What Equip is asked to do.
    internal sealed class EquipRequest
    {
        internal Outfitter.Loadouts.Loadout Loadout;
        // Leave it null and the groups decide the mode each for themselves.
        internal EquipMode? Mode;
        internal MissingItems? Missing;
        internal Vector3? Centre;
        internal Vector3? NearFirst;
        internal float NearRange;
        // Where what comes off with no place in the load-out goes.
        internal TakenOffGoes TakenOff;
        // Which items are kept where they are whatever the group for taken-off gear says.
        internal System.Func<ItemDrop.ItemData, bool> KeepsTakenOff;
        internal bool Keeps(ItemDrop.ItemData item) { return Keeping(TakenOff, KeepsTakenOff, item); }

        // Whether an item that comes off stays with him rather than going to a chest.
        internal static bool Keeping(TakenOffGoes takenOff, System.Func<ItemDrop.ItemData, bool> keepsTakenOff, ItemDrop.ItemData item)
        {
            return takenOff == TakenOffGoes.StaysWithHim || (keepsTakenOff != null && keepsTakenOff(item));
        }
        internal System.Func<ItemDrop.ItemData, bool> Stays;
        internal bool UseChests = true;
        internal string Source = "Outfitter";

        internal List<ItemDrop.ItemData> Lent;
    }

    // One thing he was asked for and does not have, and how many more he would need.
    internal sealed class MissingItem
    {
        internal Outfitter.Loadouts.LoadoutItem Item;
        internal int Count;

        // Why it is missing, when there is a reason beyond there being none of it -- else null.
        internal string Why;
    }

    internal sealed class EquipResult
    {
        internal bool Cancelled;
        internal string WhyCancelled;
        internal int Equipped, Fetched, PutAway;

        internal int ChestsInUse, ChestsNoAnswer;

        internal int ChestsReserved;

        internal int Dropped;
        internal string Line;
        internal readonly HashSet<ItemDrop.ItemData> PiecesPutOn = new HashSet<ItemDrop.ItemData>();
        internal readonly List<ItemDrop.ItemData> TakenOff = new List<ItemDrop.ItemData>();
        internal readonly List<MissingItem> Missing = new List<MissingItem>();

        // What stayed with him untouched.
        internal readonly List<ItemDrop.ItemData> StayedWithHim = new List<ItemDrop.ItemData>();

        // Why a chosen item would not go on.
        internal readonly List<string> NotPutOn = new List<string>();
    }

    // Every rule the settings hold, flattened once per job.
    internal sealed class EquipRules
    {
        internal EquipMode Mode;
        internal GearQuality Quality;
        internal bool MatchStyle;

        internal bool ExactItem;

        internal PreferCopy Prefer;

        internal bool AmmoIsGear, ToolsAreGear, TorchesAreGear;

        internal TopUp TopUp;
        internal MoreThanCount Extra;
        internal bool LeaveFavourites;
        internal bool FavouriteGearSwaps;
        internal bool FavouritesGo;

        // Keep what he is wearing when his load-out has none to put on in its place.
        internal bool KeepWornWhenMissing;

        internal bool OffWithoutChest;
        internal bool UtilityOffWithoutChest;
        internal bool QuickSlotsInFullyReplace;
        internal PlacesKept Places;
        internal CellTaken Taken;
        internal QuickSlotItemsWithout QuickSlotsWithout;
        internal FetchFrom FetchFrom;
        internal bool LeaveOne;
        internal bool Instant;
        internal bool Effects;

        internal int WorldLevel;
        internal int FoodStatAtLeast = 1;

        // Whether an item with nowhere to go comes off: utility items read their own setting.
        internal bool OffWithoutChestFor(ItemDrop.ItemData item)
        {
            return item != null && IsUtility(item.m_shared.m_itemType)
                ? UtilityOffWithoutChest
                : OffWithoutChest;
        }

        internal static bool IsUtility(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Trinket;
        }

        internal static EquipRules FromSettings(EquipMode mode)
        {
            return new EquipRules
            {
                Mode = mode,
                Quality = Settings.Quality.Value,
                MatchStyle = Settings.MatchStyle.Value,
                ExactItem = Settings.ExactItem.Value,
                Prefer = Settings.Prefer.Value,
                AmmoIsGear = Settings.AmmoIsGear.Value,
                ToolsAreGear = Settings.ToolsAreGear.Value,
                TorchesAreGear = Settings.TorchesAreGear.Value,
                TopUp = Settings.TopUps.Value,
                Extra = Settings.Extra.Value,
                LeaveFavourites = Settings.LeaveFavourites.Value,
                FavouriteGearSwaps = Settings.GearFavourites.Value == FavouriteGear.Swaps,
                FavouritesGo = Settings.FavouritesGo.Value,
                FoodStatAtLeast = Settings.FoodStatAtLeast.Value,
                KeepWornWhenMissing = Settings.KeepWornWhenMissing.Value,
                OffWithoutChest = Settings.NotWorn.Value == WornNotInLoadout.ComesOff,
                UtilityOffWithoutChest = Settings.UtilityNotWorn.Value == WornUtilityNotInLoadout.ComesOff,
                QuickSlotsInFullyReplace = Settings.QuickSlotsInFullyReplace.Value,
                Places = Settings.Places.Value,
                Taken = Settings.Taken.Value,
                QuickSlotsWithout = Settings.QuickSlotsWithout.Value,
                FetchFrom = Settings.Fetch.Value,
                LeaveOne = Settings.ChestRules().LeaveOne,
                Instant = Settings.Timing.Value == EquipTime.Instant,
                Effects = Settings.Effects.Value,
                WorldLevel = Game.m_worldLevel
            };
        }

        internal bool FavouritesGoFor(Outfitter.Loadouts.Loadout loadout)
        {
            return (loadout == null ? null : loadout.FavouritesGo) ?? FavouritesGo;
        }

        // Put away beyond his loadout when the setting says so, or, with no setting, under Fully replace.
        internal bool ExtraGoesAway { get { return Extra == MoreThanCount.PutAway || (Extra == MoreThanCount.PutAwayInFullyReplace && Mode == EquipMode.FullyReplace); } }
    }
}
