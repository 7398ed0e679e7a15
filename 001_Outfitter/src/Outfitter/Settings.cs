/*
 * Holds every Outfitter setting as a static BepInEx config entry and turns some of them into the
 * chest rules used when taking from and putting into chests. Bind must run once before anything
 * reads a property, because every property stays null until Bind assigns it. Bind takes the
 * Enabled switch from the module, binds the shared chest settings, and then adds this mod's
 * entries one part at a time through a SettingsBinder limited to orders 990 down to 300. It then
 * hands a second binder, limited to 299 down to 100, to the stands. ChestRules builds a fresh
 * rules object from the current values on each call, so a changed setting takes effect the next
 * time it is called. Changed and Version give readers a counter they can compare against to notice
 * a change.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex;
using DrareVex.Chests;
using DrareVex.Kit;
using UnityEngine;

namespace Outfitter
{
  /// <summary>
  /// Outfitter's configuration: the shared switches, then the window and keys, equipping, chests, copying, places, saving,
  /// and the stands.
  /// </summary>
  internal static class Settings
  {
    /// <summary>
    /// The part names serve twice: as the fold header passed to BeginFold and as the section passed
    /// to each Add inside that fold. Renaming one therefore moves every entry of that part into a
    /// new section.
    /// </summary>
    internal const string WindowPart = "Window and keys";
    internal const string EquipPart = "Equipping";
    internal const string ChestsPart = "Chests";
    internal const string CopyPart = "Which copy";
    internal const string PlacesPart = "Places";
    internal const string SavingPart = "Saving and codes";
    // Order ranges in the settings file: this mod's own settings, then the stands' settings below them.
    internal const int OwnTop = 990;
    /// <summary>
    /// OwnTop and OwnBottom bound the orders the first binder may hand out, so this mod's entries
    /// take orders from 990 down to 300.
    /// </summary>
    internal const int OwnBottom = 300;
    /// <summary>
    /// StandsTop sits exactly one below OwnBottom, so the two ranges meet without overlapping and
    /// the stands' entries (299 to 100) sort below this mod's own. Moving either bound must keep
    /// that gap closed and free of overlap.
    /// </summary>
    internal const int StandsTop = 299;
    internal const int StandsBottom = 100;

    // AzuCraftyBoxes, whose "Leave One Item" setting Outfitter follows.
    private const string AzuCraftyBoxes = "Azumatt.AzuCraftyBoxes";

    /// <summary>
    /// Enabled is not bound here. Bind takes the module's own entry, so this switch is shared with
    /// the module rather than being a second copy.
    /// </summary>
    internal static ConfigEntry<bool> Enabled { get; private set; }
    /// <summary>
    /// Every property below has a private setter and stays null until Bind assigns it. Reading one
    /// earlier fails with a null reference when .Value is used.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> WindowKey { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> PickKey { get; private set; }
    /// <summary>
    /// Enum entries such as this one store the chosen member by name. Their descriptions list the
    /// members under the same names the enums use.
    /// </summary>
    internal static ConfigEntry<PickingCells> Picking { get; private set; }
    internal static ConfigEntry<WindowSize> Size { get; private set; }
    internal static ConfigEntry<bool> Drawer { get; private set; }
    internal static ConfigEntry<DrawerOpens> DrawerOpening { get; private set; }
    internal static ConfigEntry<bool> DrawerCarried { get; private set; }
    internal static ConfigEntry<DraggedStack> StackDragged { get; private set; }
    internal static ConfigEntry<DraggedGear> GearDragged { get; private set; }
    internal static ConfigEntry<DrawerClick> DrawerClicks { get; private set; }
    internal static ConfigEntry<bool> InventoryPanel { get; private set; }
    internal static ConfigEntry<bool> HoverHelp { get; private set; }
    internal static ConfigEntry<EquipMode> Mode { get; private set; }
    internal static ConfigEntry<bool> AskMode { get; private set; }
    internal static ConfigEntry<MissingItems> Missing { get; private set; }
    internal static ConfigEntry<MissingListLook> MissingList { get; private set; }
    internal static ConfigEntry<bool> KeepWornWhenMissing { get; private set; }
    internal static ConfigEntry<WornNotInLoadout> NotWorn { get; private set; }
    internal static ConfigEntry<WornUtilityNotInLoadout> UtilityNotWorn { get; private set; }
    internal static ConfigEntry<FavouriteGear> GearFavourites { get; private set; }
    internal static ConfigEntry<bool> FavouritesGo { get; private set; }
    /// <summary>
    /// Read together with FoodSlotCount: both are limited to 1 through Loadouts.FoodRule.MaxCount.
    /// A food slot's count and this threshold therefore never exceed that shared upper bound.
    /// </summary>
    internal static ConfigEntry<int> FoodStatAtLeast { get; private set; }
    internal static ConfigEntry<EquipTime> Timing { get; private set; }
    internal static ConfigEntry<bool> Effects { get; private set; }
    internal static ConfigEntry<int> WaitSeconds { get; private set; }
    internal static ConfigEntry<bool> Confirm { get; private set; }
    internal static ConfigEntry<bool> WeightWarning { get; private set; }
    internal static ConfigEntry<ResultMessage> Result { get; private set; }
    /// <summary>
    /// Range is a float in metres. The value 0 is kept distinct from any real range, and ChestRules
    /// passes it through ChestSettings.RangeOf instead of using it directly.
    /// </summary>
    internal static ConfigEntry<float> Range { get; private set; }
    internal static ConfigEntry<WhichChests> Chests { get; private set; }
    internal static ConfigEntry<LeaveOne> LeaveOneInChests { get; private set; }
    internal static ConfigEntry<FetchFrom> Fetch { get; private set; }
    internal static ConfigEntry<bool> PutSetUpFirst { get; private set; }
    internal static ConfigEntry<bool> PutOverflow { get; private set; }
    internal static ConfigEntry<bool> PutOthers { get; private set; }
    internal static ConfigEntry<bool> PutAnyChest { get; private set; }
    internal static ConfigEntry<bool> KeepHeld { get; private set; }
    internal static ConfigEntry<bool> LeaveOthersMarked { get; private set; }
    internal static ConfigEntry<bool> CartsAndShips { get; private set; }
    internal static ConfigEntry<GearQuality> Quality { get; private set; }
    internal static ConfigEntry<bool> MatchStyle { get; private set; }
    internal static ConfigEntry<bool> ExactItem { get; private set; }
    internal static ConfigEntry<PreferCopy> Prefer { get; private set; }
    internal static ConfigEntry<bool> AmmoIsGear { get; private set; }
    internal static ConfigEntry<bool> ToolsAreGear { get; private set; }
    internal static ConfigEntry<bool> TorchesAreGear { get; private set; }
    internal static ConfigEntry<TopUp> TopUps { get; private set; }
    internal static ConfigEntry<MoreThanCount> Extra { get; private set; }
    internal static ConfigEntry<bool> LeaveFavourites { get; private set; }
    internal static ConfigEntry<PlacesKept> Places { get; private set; }
    internal static ConfigEntry<CellTaken> Taken { get; private set; }
    internal static ConfigEntry<QuickSlotItemsWithout> QuickSlotsWithout { get; private set; }
    internal static ConfigEntry<bool> QuickSlotsInFullyReplace { get; private set; }
    internal static ConfigEntry<bool> SaveOnlyPicked { get; private set; }
    internal static ConfigEntry<KeptWhere> Kept { get; private set; }
    internal static ConfigEntry<bool> HiddenAsWorn { get; private set; }
    internal static ConfigEntry<bool> ShareCodes { get; private set; }
    internal static ConfigEntry<bool> CodesCarryPlaces { get; private set; }
    /// <summary>
    /// FoodSlotCount is the starting count for a newly made food slot. A slot's own count is
    /// changed elsewhere, beside the grid.
    /// </summary>
    internal static ConfigEntry<int> FoodSlotCount { get; private set; }

    // The model changes with these, the window redraws with them.
    internal static int Version { get; private set; }
    /// <summary>
    /// Each call raises Version by one. A reader that stored an older Version sees a different
    /// number and knows to rebuild. Only equality matters, so the absolute value carries no
    /// meaning.
    /// </summary>
    internal static void Changed() { Version++; }

    /// <summary>Binds the settings (and adds the chest settings Outfitter reads, where its groups continue), at the module's order.</summary>
    internal static void Bind(ModuleSettings settings)
    {
      // Enabled is the only entry wired to Changed in this method. Toggling it bumps Version,
      // while the other entries here add no such handler. A second call to Bind would subscribe
      // again and bump Version twice per toggle.
      Enabled = settings.Enabled;
      Enabled.SettingChanged += (_, _) => Changed();

      // The shared chest settings Outfitter reads.
      ChestSettings.Bind(settings);

      // This mod's own settings, a section at a time with the part header alongside.
      SettingsBinder own = new(settings, OwnTop, OwnBottom);
      // ChestSettings.Bind has already run at this point. That matters because the Chests part
      // below uses ChestSettings.MostRange and ChestSettings.Reaches. Each part is bracketed by
      // BeginFold and EndFold with the same name passed to every Add inside it. The binder hands
      // out orders in the sequence of the Add calls, so reordering these lines reorders the
      // settings file.
      own.BeginFold(WindowPart);
      // The window key defaults to F4 with no modifiers. Add takes the part, the config key, the
      // default, the display name and the description, in that order.
      WindowKey = own.Add(WindowPart, "WindowKey", new KeyboardShortcut(KeyCode.F4),
        "Window key", "Opens and closes Outfitter's window: your loadouts, the one you pick in its places, and Equip. Escape closes it too. Only the configured modifier keys may be held.");
      // The config key "PickKey" is what the settings file stores. Renaming it would leave a
      // player's saved choice under the old key, and the default of Right Alt would apply again.
      PickKey = own.Add(WindowPart, "PickKey", new KeyboardShortcut(KeyCode.RightAlt),
        "Pick cells: hold this and click",
        "With your inventory open, hold this key and left-click a cell to pick it for saving (again to unpick it). Right Alt is free: Shift, Ctrl and Left Alt clicks are the game's, MyLittleUI's and StoreStash's. None: no key; pick in the window instead.");
      // Picking defaults to Both, so the held key and the window's highlighting are both available
      // until a player narrows it.
      Picking = own.Add(WindowPart, "Picking", PickingCells.Both, "Picking the cells to save",
        "Both: the key above, and the window's \"Highlight cells\" in its My inventory panel (while it's on, a left click on a cell of your inventory there highlights it). HeldKeyAndClicks: only the key. ChooseCellsInTheWindow: only the window. Highlighting a loadout's own cells (to copy them) works either way.");
      // The description names three sizes. The scaling itself is applied wherever Size.Value is
      // read.
      Size = own.Add(WindowPart, "WindowSize", WindowSize.Medium,
        "Window size", "How big the window is drawn, over the game's own GUI scale, as Add to Cart's sizes. Small: as 0.2.0 drew it. Medium (the default): a quarter bigger. Large: half as big again. Medium and Large are kept to what fits your screen (with the drawer below open, both together). The text stays sharp at every size. Changes at once.");
      Drawer = own.Add(WindowPart, "Drawer", true,
        "Nearby items drawer", "On: \"Show nearby items\" on the window opens a panel beside it, like Add to Cart's Take tab: every item in the chests nearby (and what you carry, below), to drag into a loadout's cells and build it from what your base holds. Off: no button, no panel.");
      DrawerOpening = own.Add(WindowPart, "DrawerOpens", DrawerOpens.AsILeftIt,
        "The panel beside the window opens with", "Which panel shows beside the window when it opens. AsILeftIt: the one that showed when you last closed it (or none). Always: the nearby items. AlwaysMyInventory: your inventory. Never: none.");
      DrawerCarried = own.Add(WindowPart, "DrawerCarried", true,
        "The drawer lists what I carry", "On: what you carry shows in the drawer too, under a heading of its own, beside what the chests nearby hold.");
      StackDragged = own.Add(WindowPart, "StackDragged", DraggedStack.OneFullStack,
        "A stackable dragged in comes as", "OneFullStack: as many as one stack of it holds (50 wood, 10 soups). One: one, for you to set (the scroll wheel over its cell, or the box beside the grid). WhatTheChestsHold: what the chests nearby and you hold of it, up to one stack.");
      GearDragged = own.Add(WindowPart, "GearDragged", DraggedGear.WhenNothingElseIsWornThere,
        "Gear dragged in goes on", "WhenNothingElseIsWornThere: armour, a cape, a belt or a weapon dragged into a loadout is worn, unless the loadout already wears something there (the game's own rules for hands). Never: it's carried; mark it worn beside the grid. Into one of EquipmentAndQuickSlots' gear slots it's always worn.");
      DrawerClicks = own.Add(WindowPart, "DrawerClick", DrawerClick.FirstFreeCell,
        "Left click on a drawer item", "FirstFreeCell: puts it in the loadout's first free cell (worn by the setting above). Nothing: only dragging puts it in.");
      InventoryPanel = own.Add(WindowPart, "InventoryPanel", true,
        "My inventory panel", "On: \"Show my inventory\" on the window shows your own inventory beside it, as the game has it (the hotbar, your rows, EquipmentAndQuickSlots' slots): drag a cell into the loadout (that very item goes in), or highlight cells to copy them into a loadout or save them as a new one. Off: no button, no panel.");
      HoverHelp = own.Add(WindowPart, "HoverHelp", true,
        "Hover help", "On: pointing at one of the window's buttons for a moment shows a few words on what it does. Off: none.");
      own.EndFold();
      // Equipping is closed as its own fold, after the Window and keys fold has been ended on the
      // line above. Folds are never nested here.
      own.BeginFold(EquipPart);
      // Mode is the default mode. When AskMode is on, the window only starts at this mode and the
      // player can still choose another.
      Mode = own.Add(EquipPart, "Mode", EquipMode.FullyReplace, "Equip mode",
        "FullyReplace: everything you carry that the loadout doesn't hold goes into the chests nearby, and the loadout comes in its places. SwapGearOnly: only gear changes (what you wore goes away, the loadout's gear comes); the rest of your inventory and the loadout's other items are left as they are. SwapGearAndAddTheRest: the gear changes, and the loadout's other items come too (topped up to its counts), while your own food and materials stay. With \"Ask the mode\" on, the window starts at this one.");
      AskMode = own.Add(EquipPart, "AskMode", true,
        "Ask the mode at every equip", "On: the window shows the three modes beside Equip, starting at the one above. Off: Equip uses the one above without asking.");
      // Missing defaults to Cancel, so out of the box a loadout with missing items moves nothing.
      Missing = own.Add(EquipPart, "Missing", MissingItems.Cancel, "Missing items",
        "When some of a loadout isn't in the chests nearby. Ask: a pop-up lists what's missing and offers \"Equip what's here\". EquipWhatsHere: without asking, and says what was missing. Cancel: nothing changes, and it says what's missing.");
      MissingList = own.Add(EquipPart, "MissingList", MissingListLook.IconNameOnHover,
        "Missing items in the pop-up", "How the pop-up lists what's missing. IconNameOnHover: each item's icon with how many and why; point at the icon for its name. IconAndName: the icon, the name, how many and why. An item with no icon shows its name.");
      KeepWornWhenMissing = own.Add(EquipPart, "KeepWornWhenMissing", true,
        "Keep wearing mine when a piece is missing", "On: when the loadout's helmet (or any piece of gear) can't be had, you keep wearing the one you have in that place, rather than being left without. Off: what you wore there goes away all the same.");
      NotWorn = own.Add(EquipPart, "WornNotInLoadout", WornNotInLoadout.ComesOff,
        "What I wear that the loadout doesn't", "ComesOff: when you put a loadout on, whatever you wear that it doesn't wear comes off, arrows and bolts too (the game keeps them equipped with no bow in hand), so only the loadout's gear is on; what no chest takes stays in your inventory. ComesOffOnlyIntoAChest: it comes off only when a chest takes it or the loadout puts something in its place, so away from chests you keep wearing it. Belts and trinkets follow the setting below. Either way \"Keep wearing mine when a piece is missing\" keeps yours on where the loadout's own piece can't be had, and what never goes away stays as it is (favourites while they're left alone, and in the swap modes what isn't gear by the switches in Which copy).");
      UtilityNotWorn = own.Add(EquipPart, "WornUtilityNotInLoadout", WornUtilityNotInLoadout.ComesOff,
        "A belt or trinket the loadout doesn't name", "KeepWearing: a belt or trinket you wear that the loadout doesn't name comes off only when a chest takes it or the loadout puts one in its place, so away from chests you keep its bonus (a Megingjord's carry weight). ComesOff: it comes off like the rest, whether or not a chest takes it (the window's weight line counts the carry weight you'd lose).");
      GearFavourites = own.Add(EquipPart, "FavouriteGear", FavouriteGear.Swaps,
        "My favourite gear in an equip", "Swaps: gear you marked as a favourite (StoreStash: Left Shift + right-click) comes off and goes away like any other gear when a loadout replaces it (armour, weapons, and by their switches in Which copy arrows, tools and torches), at the window and at a stand. StaysWithMe: favourite gear is one of your favourites like any other: with \"Leave my favourites alone\" (Which copy) on, it never goes away (0.3.0's way), so a loadout's own piece can go on only beside it. The rest of your favourites (food, materials) always follow that setting. Only for a loadout whose \"Favourites go too\" (beside the modes in the window) is off.");
      FavouritesGo = own.Add(EquipPart, "FavouritesGo", true,
        "Equip modes put away my favourites", "On: putting a loadout on puts your favourites (StoreStash: Left Shift + right-click) away like any other item, in all three modes: Fully replace stores every favourite the loadout doesn't hold, the swap modes your favourite gear. This is where each loadout's own \"Favourites go too\" switch (beside the modes in the window) starts; a loadout you've switched keeps its own. Off: favourites follow \"Leave my favourites alone\" (Which copy) and \"My favourite gear in an equip\" above, as in 0.4.");
      // Unlike the other integer entries, the bound for this one comes from
      // Loadouts.FoodRule.MaxCount. Raising MaxCount widens the allowed values here and for
      // FoodSlotCount together.
      FoodStatAtLeast = own.Add(EquipPart, "FoodStatAtLeast", 3, "Food slots by stat: at least",
        "A food slot set to \"Its stat\" first (its rule, beside the window) takes the food it prefers as long as at least this many are nearby (or its whole count, if that's fewer), even when another food would fill its count: 3 Honey glazed chickens before 10 Cooked deer meats for a slot of 10 wanting the most Health. With fewer than this, a food that fills the count comes first. A slot set to \"Amount\" first always fills its count first.", new AcceptableValueRange<int>(1, Loadouts.FoodRule.MaxCount));
      Timing = own.Add(EquipPart, "EquipTime", EquipTime.TheGamesOwn, "Equip time",
        "Instant: every piece is on at once (the game's own way takes about 12.5 s for a full set of armour). TheGamesOwn: each piece goes on through the game's own queue, with its animation, one after another (a jump, a dodge or a run clears the queue, as it does in the game); taking off stays instant.");
      Effects = own.Add(EquipPart, "Effects", true,
        "Equip sound and effect", "The game's sound and flash for putting gear on. Off quietens them, though some items still play their own sound, as they do in the game.");
      // Passing AcceptableValueRange makes BepInEx clamp the stored value to 0 through 30 seconds.
      // A value typed outside that range in the file is brought back into it.
      WaitSeconds = own.Add(EquipPart, "WaitSeconds", 10,
        "Wait while I fight, up to (seconds)", "The game won't put gear on while you attack, dodge, swim, eat, or it's still changing your gear. Equip waits until you can, up to this long, then gives up and says so.", new AcceptableValueRange<int>(0, 30));
      Confirm = own.Add(EquipPart, "Confirm", false,
        "Confirm before equipping", "On: Equip asks once more, saying what will go away and what will come, before anything moves.");
      WeightWarning = own.Add(EquipPart, "WeightWarning", true,
        "Weight warning", "The window shows what you'll carry after the equip, in red when it's over your carry weight.");
      Result = own.Add(EquipPart, "Result", ResultMessage.OneLine,
        "Result message", "OneLine: one line at the top left (what came, what went away, what's missing). Detailed: a line for each part, and the same in the log.");
      own.EndFold();
      // Every entry of the Chests part is added between this BeginFold and the EndFold further
      // down.
      own.BeginFold(ChestsPart);
      // The upper bound is ChestSettings.MostRange, so this mod's range can never exceed the
      // shared maximum. The default of 0 defers to the shared range, as the description says.
      Range = own.Add(ChestsPart, "Range", 0f,
        "Chest range (metres)", "How far from you a chest may be for Outfitter to take from it and put into it. 0 (out of the box): the range in \"Chests (every mod)\". Another number: this mod's own range, in metres (at least 5), unless \"Use this range in every mod\" is on there (card B13).", new AcceptableValueRange<float>(0f, ChestSettings.MostRange));
      // MovedDefault receives the entry just returned by Add, so it must follow that call. It is
      // given 150 and 1 alongside it.
      settings.MovedDefault(Range, 150f, 1);
      // The second argument repeats Range's display name from the Add above, and the first names
      // this mod and its Chests part. Renaming either the section or the display name means
      // updating this text too.
      ChestSettings.Reaches("Outfitter, Chests", "Chest range (metres)", Range);
      // The config key here is ChestsPart itself ("Chests"), not a separate literal. Changing the
      // part's name would also rename this entry's key in the settings file.
      Chests = own.Add(ChestsPart, ChestsPart, WhichChests.AnyChestICanOpen, "Which chests",
        "AnyChestICanOpen: every chest you could open by hand (a friend's public chest too, never a private one or one behind a ward that isn't yours). OnlyChestsIBuilt: only chests you built. Chests the world made, gravestones and Reserve Stock's reserved chests are never used.");
      // LeaveOneInChests is not read directly by callers. LeavesOne resolves it, and for
      // FollowAzuCraftyBoxes it looks up the other mod at the moment ChestRules is called.
      LeaveOneInChests = own.Add(ChestsPart, "LeaveOneInChests", LeaveOne.FollowAzuCraftyBoxes,
        "Leave one of each item in chests", "When taking a stackable item, leave one in each chest, so quick stack still knows where it belongs (never a lone piece of gear). FollowAzuCraftyBoxes: as AzuCraftyBoxes' own \"Leave One Item\" setting says when that mod is installed, and leave one when it isn't (as Add to Cart). Always. Never.");
      // Fetch and the Put switches below are only bound here. Nothing in this method combines
      // them.
      Fetch = own.Add(ChestsPart, "FetchFrom", FetchFrom.SetUpChestsFirst,
        "Take the loadout's items from", "SetUpChestsFirst: chests set up for an item (StoreStash's chest setups) before any other. SetUpChestsOnly: only those. AnyChest: every chest alike, nearest first.");
      PutSetUpFirst = own.Add(ChestsPart, "PutSetUpFirst", true,
        "What goes away goes to its set-up chest first", "What you take off and put away goes first to the chests set up for it (an armour chest, a weapons chest…), as StoreStash's quick stack sends it. Off: chest setups are ignored when putting away.");
      PutOverflow = own.Add(ChestsPart, "PutOverflow", true,
        "… what a set-up chest can't fit goes on to other chests", "On: when the chests set up for an item are full (or someone has them open), it goes to other chests. Off: it stays with you.");
      PutOthers = own.Add(ChestsPart, "PutOthers", true,
        "What no set-up chest takes goes to chests without a setup", "On: an item no chest is set up for goes to chests without a setup. Off: only set-up chests are used.");
      PutAnyChest = own.Add(ChestsPart, "PutAnyChest", true,
        "Put away into any chest with room", "On: when no chest is set up for an item and none already holds it, it goes into the nearest chest with room. Off: only into chests set up for it or already holding it; the rest stays with you. Never on the ground.");
      KeepHeld = own.Add(ChestsPart, "KeepHeld", false,
        "A set-up chest also takes what it already holds", "On: a set-up chest also takes items its setup doesn't name, if it already holds some. Off: a set-up chest takes only what its setup names (as StoreStash's quick stack does out of the box).");
      LeaveOthersMarked = own.Add(ChestsPart, "LeaveOthersMarked", false,
        "Leave chests others marked alone", "On: nothing is put into a chest another player marked as theirs with StoreStash (Left Alt + H). Taking from it isn't affected.");
      CartsAndShips = own.Add(ChestsPart, "CartsAndShips", false,
        "Use the chests on carts and ships", "On: a cart's or ship's chest counts like any other (claiming it takes the cart or ship over for a moment). Off: they're left alone. A ship someone else is aboard is always left alone.");
      own.EndFold();
      own.BeginFold(CopyPart);
      // The Which copy part starts here. Its switches decide which of several copies of an item
      // counts for a loadout.
      Quality = own.Add(CopyPart, "GearQuality", GearQuality.Exact,
        "Gear quality", "SavedOrBetter: a piece of gear of the saved quality or better counts, the best one coming first. Exact: only the saved quality. Any: any quality, the best first.");
      MatchStyle = own.Add(CopyPart, "MatchStyle", true,
        "Match the style", "On: shields and capes count only in the style that was saved.");
      ExactItem = own.Add(CopyPart, "ExactItem", true,
        "This exact item", "On: gear counts only when it's the one you saved: the same maker, quality and style, and other mods' data on it (a magic item's enchantments, a gem's sockets). A friend's code knows no maker or data, so those count only for your own loadouts. Off: any copy.");
      Prefer = own.Add(CopyPart, "PreferCopy", PreferCopy.LeastWorn,
        "Prefer the copy that's", "Among copies of the same quality: LeastWorn (the most durable) or MostWorn (use the worn ones up first).");
      AmmoIsGear = own.Add(CopyPart, "AmmoIsGear", true,
        "Arrows and bolts count as gear", "In the swap-gear modes, gear is armour and weapons, and these when on.");
      ToolsAreGear = own.Add(CopyPart, "ToolsAreGear", true,
        "Tools count as gear", "The hammer, hoe, cultivator and pickaxes, in the swap-gear modes.");
      TorchesAreGear = own.Add(CopyPart, "TorchesAreGear", true,
        "Torches count as gear", "Torches and lanterns held in a hand, in the swap-gear modes.");
      // TopUp chooses between counting an item over the whole inventory and filling each saved
      // stack in its own cell. The description's example: 10 carrot soups are topped up to 10 in
      // all.
      TopUps = own.Add(CopyPart, "TopUp", TopUp.PerItem,
        "Topping up counts", "PerItem: a loadout with 10 carrot soups tops up to 10 in all, wherever they are. PerSavedStack: each saved stack is filled in its own cell.");
      Extra = own.Add(CopyPart, "MoreThanCount", MoreThanCount.PutAwayInFullyReplace,
        "More than the loadout's count", "When you carry more of an item than the loadout holds. PutAwayInFullyReplace: the extra goes away in Fully replace and stays in the other modes. Keep. PutAway.");
      LeaveFavourites = own.Add(CopyPart, "LeaveFavourites", true,
        "Leave my favourites alone", "On: items you marked as favourites (StoreStash: Left Shift + right-click) never go away, in any mode; your favourite gear follows \"My favourite gear in an equip\" (Equipping), which swaps it out of the box. Off: every favourite goes away like any other item. Only for a loadout whose \"Favourites go too\" (beside the modes in the window; out of the box by \"Equip modes put away my favourites\", Equipping) is off.");
      own.EndFold();
      // The Places part holds the settings about which cell each item goes back to.
      own.BeginFold(PlacesPart);
      Places = own.Add(PlacesPart, "PlacesKept", PlacesKept.AsSaved,
        "Places kept", "AsSaved: each item goes back to the cell it was saved in (rows counted from the bottom, so a bigger inventory keeps them in place; the hotbar stays the hotbar). Anywhere: items stay wherever they land.");
      Taken = own.Add(PlacesPart, "CellTaken", CellTaken.MoveTheOtherItem,
        "A saved cell is taken", "MoveTheOtherItem: whatever is in an item's saved cell moves to a free cell. UseTheNextFreeCell: the item goes to the next free cell instead.");
      QuickSlotsWithout = own.Add(PlacesPart, "QuickSlotsWithout", QuickSlotItemsWithout.FirstFreeMainCell,
        "Quick-slot items without EquipmentAndQuickSlots", "Where an item saved in one of EquipmentAndQuickSlots' quick slots goes while that mod isn't running. FirstFreeMainCell. HotbarIfFree: a free hotbar cell first.");
      QuickSlotsInFullyReplace = own.Add(PlacesPart, "QuickSlotsInFullyReplace", false,
        "Fully replace puts away quick-slot items", "On: Fully replace also puts away what sits in EquipmentAndQuickSlots' quick slots when the loadout doesn't hold it. Off: what's in them stays (a loadout's own quick-slot item still takes its slot).");
      own.EndFold();
      // The Saving part is the last of this mod's own folds. The stands receive their own binder
      // after it closes.
      own.BeginFold(SavingPart);
      SaveOnlyPicked = own.Add(SavingPart, "SaveOnlyPicked", true,
        "Save only the picked cells", "On: a loadout holds the cells you picked. Off: Save takes everything you carry and wear.");
      Kept = own.Add(SavingPart, "KeptWhere", KeptWhere.WithTheCharacter,
        "Where loadouts are kept", "WithTheCharacter: in the character's own file, so they go with it to every world and server. OnThisPC: in a file on this PC (BepInEx\\config\\modprojects.outfitter.loadouts.txt), the same for all your characters.");
      HiddenAsWorn = own.Add(SavingPart, "HiddenAsWorn", true,
        "Weapons put away count as worn", "On: weapons you had put away (R) when saving are saved as held, so the loadout puts them in your hands.");
      ShareCodes = own.Add(SavingPart, "ShareCodes", true,
        "Share codes", "Copy a loadout as a code to paste to a friend (it goes to the clipboard), and paste a friend's code as a new loadout. A code is only a list: it never makes an item.");
      CodesCarryPlaces = own.Add(SavingPart, "CodesCarryPlaces", true,
        "Codes carry each item's place", "On: a code says where each item sits. Off: only what and how many.");
      // FoodSlotCount defaults to 10 and shares the 1 to MaxCount range with FoodStatAtLeast.
      FoodSlotCount = own.Add(SavingPart, "FoodSlotCount", 10,
        "Food slots: count at first", "How many of its food a new food slot brings (the window's \"Make a food slot\" on an empty cell; a food made into a slot keeps its own count). Change a slot's count beside the grid. At most one stack of the food comes, whatever the count.", new AcceptableValueRange<int>(1, Loadouts.FoodRule.MaxCount));
      own.EndFold();
      // The stands get a new binder over orders 299 to 100, created only after every own fold has
      // ended. Their entries therefore sort below all of Outfitter's own, and the stands never
      // share an order with them.
      Outfitter.Stands.Stands.Bind(new SettingsBinder(settings, StandsTop, StandsBottom));
    }

    /// <summary>
    /// Reads the settings afresh on every call and returns a new ChestRules. Callers should call it
    /// again after a change rather than keep an old result.
    /// </summary>
    internal static ChestRules ChestRules()
    {
      // Range is resolved through ChestSettings.RangeOf, so the value 0 becomes the shared range
      // there. OnlyBuiltByMe is true only for OnlyChestsIBuilt. Skip is left null when carts and
      // ships are allowed, and otherwise set to OnVehicle so each chest is tested against it.
      return new ChestRules()
      {
        Range = ChestSettings.RangeOf(Range),
        OnlyBuiltByMe = Chests.Value == WhichChests.OnlyChestsIBuilt,
        LeaveOne = LeavesOne(),
        Skip = CartsAndShips.Value ? null : OnVehicle
      };
    }

    /// <summary>
    /// Returns false for a null chest. Otherwise it looks for a Vagon or a Ship on the chest's own
    /// object or on any parent. A chest placed under a cart's object in the hierarchy therefore
    /// counts as on a vehicle, while a freestanding chest has neither and returns false.
    /// </summary>
    internal static bool OnVehicle(Container chest)
    {
      // GetComponentInParent also checks the chest's own GameObject before walking upward. The
      // Vagon test runs first, and the Ship test runs only when no Vagon is found.
      return chest != null && (chest.GetComponentInParent<Vagon>() != null || chest.GetComponentInParent<Ship>() != null);
    }

    // Leave one of each item in a chest when taking from it: Always, Never, or what AzuCraftyBoxes' own switch says.
    private static bool LeavesOne()
    {
      // Each call reads LeaveOneInChests afresh. It consults AzuCraftyBoxes only in the follow
      // case, which the default branch handles.
      switch (LeaveOneInChests.Value)
      {
        // Always and Never answer directly, with no look at other mods.
        case LeaveOne.Always:
          return true;
        case LeaveOne.Never:
          return false;
        // The default branch covers FollowAzuCraftyBoxes and any other value the entry might hold.
        default:
          // AzuCraftyBoxes, when installed: its "Leave One Item" switch.
          if (!Chainloader.PluginInfos.TryGetValue(AzuCraftyBoxes, out BepInEx.PluginInfo azu) || azu.Instance == null)
          {
            // When AzuCraftyBoxes is not listed by the chainloader, or is listed but has no
            // instance, one item is left in each chest. That matches the description's fallback.
            return true;
          }
          // Scans every key in that mod's config across all sections. It keeps the first whose key
          // name is exactly "Leave One Item" and reads that entry through the config's indexer. No
          // match gives null.
          ConfigEntryBase one = azu.Instance.Config.Keys
            .Where(key => key.Key == "Leave One Item").Select(key => azu.Instance.Config[key]).FirstOrDefault();
          // A missing entry leaves one item. Otherwise the value's text decides, and only the
          // exact string "Off" returns false. A bool entry, for example, prints "True" or "False",
          // neither of which equals "Off", so this line returns true for it either way.
          return one == null || one.BoxedValue?.ToString() != "Off";
      }
    }
  }
}
