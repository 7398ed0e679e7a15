/*
 * Named choices for the add-on's settings, one enum to an option. None gives its members numbers,
 * so each runs from zero in the order written, and reordering or inserting members changes the
 * number of every member after it.
 */
namespace Outfitter
{
    /// <summary>
    /// MoveTheOtherItem is 0, and so is default(CellTaken).
    /// </summary>
    internal enum CellTaken
    {
        MoveTheOtherItem,
        UseTheNextFreeCell,
    }

    internal enum DraggedGear
    {
        WhenNothingElseIsWornThere,
        Never,
    }

    internal enum DraggedStack
    {
        OneFullStack,
        One,
        WhatTheChestsHold,
    }

    internal enum DrawerClick
    {
        FirstFreeCell,
        Nothing,
    }

    internal enum DrawerOpens
    {
        AsILeftIt,
        Always,
        Never,
        AlwaysMyInventory,
    }

    /// <summary>
    /// FullyReplace is 0, the value of an EquipMode that was never set.
    /// </summary>
    internal enum EquipMode
    {
        FullyReplace,
        SwapGearOnly,
        SwapGearAndAddTheRest,
    }

    internal enum EquipTime
    {
        Instant,
        TheGamesOwn,
    }

    internal enum FavouriteGear
    {
        Swaps,
        StaysWithMe,
    }

    /// <summary>
    /// SetUpChestsFirst is the zero value.
    /// </summary>
    internal enum FetchFrom
    {
        SetUpChestsFirst,
        SetUpChestsOnly,
        AnyChest,
    }

    internal enum GearQuality
    {
        SavedOrBetter,
        Exact,
        Any,
    }

    internal enum KeptWhere
    {
        WithTheCharacter,
        OnThisPC,
    }

    internal enum LeaveOne
    {
        FollowAzuCraftyBoxes,
        Always,
        Never,
    }

    /// <summary>
    /// Ask is the zero value, and so what default(MissingItems) gives.
    /// </summary>
    internal enum MissingItems
    {
        Ask,
        EquipWhatsHere,
        Cancel,
    }

    internal enum MissingListLook
    {
        IconNameOnHover,
        IconAndName,
    }

    internal enum MoreThanCount
    {
        PutAwayInFullyReplace,
        Keep,
        PutAway,
    }

    internal enum OntoAnother
    {
        SwapThem,
        AskThenReplace,
    }

    internal enum OthersStands
    {
        LeaveThemAlone,
        IMayPutTheirLoadoutOn,
    }

    /// <summary>
    /// Both is the zero value.
    /// </summary>
    internal enum PickingCells
    {
        Both,
        HeldKeyAndClicks,
        ChooseCellsInTheWindow,
    }

    internal enum PlacesKept
    {
        AsSaved,
        Anywhere,
    }

    internal enum PreferCopy
    {
        LeastWorn,
        MostWorn,
    }

    internal enum QuickSlotItemsWithout
    {
        FirstFreeMainCell,
        HotbarIfFree,
    }

    internal enum ResultMessage
    {
        OneLine,
        Detailed,
    }

    internal enum ShowLacks
    {
        OnMyStands,
        OnEveryMarkedStand,
        Off,
    }

    internal enum StandMode
    {
        AsOutfittersSetting,
        FullyReplace,
        SwapGearOnly,
        SwapGearAndAddTheRest,
    }

    internal enum StandNaming
    {
        Ask,
        UseTheNameFilledIn,
    }

    internal enum StandSaves
    {
        EverythingICarryAndWear,
        WhatIWear,
        TheCellsIPicked,
    }

    internal enum StandSaving
    {
        RecordsIt,
        RecordsItAndHangsMyGearNow,
    }

    internal enum TopUp
    {
        PerItem,
        PerSavedStack,
    }

    internal enum WhatIWoreGoes
    {
        Home,
        OntoThisStand,
    }

    internal enum WhichChests
    {
        AnyChestICanOpen,
        OnlyChestsIBuilt,
    }

    internal enum WhichStands
    {
        AnyICanUse,
        OnlyOnesIBuilt,
    }

    /// <summary>
    /// The sizes run from Small at 0 to Large at 2.
    /// </summary>
    internal enum WindowSize
    {
        Small,
        Medium,
        Large,
    }

    internal enum WornNotInLoadout
    {
        ComesOff,
        ComesOffOnlyIntoAChest,
    }

    internal enum WornUtilityNotInLoadout
    {
        KeepWearing,
        ComesOff,
    }
}
