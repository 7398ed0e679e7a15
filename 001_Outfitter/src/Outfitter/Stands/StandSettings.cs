/*
 * Declares the "Loadout Stands" configuration entries and registers them in a single Bind call.
 * Each entry is a static property with a private setter, so only Bind sets it. Bind registers
 * every entry through the SettingsBinder between BeginFold and EndFold, giving each a typed
 * default, a label, a long description and, for the numeric ones, an accepted range. Until Bind
 * has run, every property is null, which is why StandShow.ShowsOn checks Show for null before
 * reading its Value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Outfitter.Stands
{
    // Loadout stands: a game's armour stand as a loadout's stand (its gear as
    // the loadout's, put on and hung back by a key), naming and pose, and the
    // Outfitter window's per-stand kit.
    internal static class StandSettings
    {
        /// <summary>
        /// Passed as the first argument to BeginFold and to every Add, so all stand entries share
        /// this one name; changing the string moves all of them together.
        /// </summary>
        internal const string Part = "Loadout Stands";

        /// <summary>
        /// The master switch; Bind registers it first.
        /// </summary>
        internal static ConfigEntry<bool> On { get; private set; }
        /// <summary>
        /// The put-on key; it shares its base keys with SaveKey, and the two differ only by Left
        /// Shift.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> EquipKey { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> SaveKey { get; private set; }
        /// <summary>
        /// The Saves description pairs its WhatIWear choice with the Mode values below.
        /// </summary>
        internal static ConfigEntry<StandSaves> Saves { get; private set; }
        internal static ConfigEntry<StandNaming> Naming { get; private set; }
        internal static ConfigEntry<StandSaving> Saving { get; private set; }
        /// <summary>
        /// Registered under the key "WhatIWoreGoes", not under the property's own name.
        /// </summary>
        internal static ConfigEntry<WhatIWoreGoes> WhatIWore { get; private set; }
        /// <summary>
        /// Limits the Home choice of WhatIWore: only another stand within this distance gets its
        /// pieces back.
        /// </summary>
        internal static ConfigEntry<float> HomeRange { get; private set; }
        /// <summary>
        /// A stand-only equip mode; its AsOutfittersSetting value defers to the main equip setting.
        /// </summary>
        internal static ConfigEntry<StandMode> Mode { get; private set; }
        /// <summary>
        /// Works with NearRange, which sets how close a chest must be to the stand to be used
        /// first.
        /// </summary>
        internal static ConfigEntry<bool> NearFirst { get; private set; }
        // Off: a stand outfit uses only the stand and your inventory (the
        // window's own chest features stay).
        internal static ConfigEntry<bool> UseChests { get; private set; }
        /// <summary>
        /// The "near" distance for NearFirst; the window's listing distance is ListRange instead.
        /// </summary>
        internal static ConfigEntry<float> NearRange { get; private set; }
        /// <summary>
        /// Registered under the key "WhichStands".
        /// </summary>
        internal static ConfigEntry<WhichStands> Which { get; private set; }
        /// <summary>
        /// Registered under the key "OthersStands".
        /// </summary>
        internal static ConfigEntry<OthersStands> Others { get; private set; }
        /// <summary>
        /// An on/off switch despite its name: it holds no shortcut of its own.
        /// </summary>
        internal static ConfigEntry<bool> PanelKey { get; private set; }
        /// <summary>
        /// Bounds the stands the window lists and moves loadouts between; per WindowEquip's
        /// description, it also bounds the window's Equip at a stand.
        /// </summary>
        internal static ConfigEntry<float> ListRange { get; private set; }
        // Moving a loadout carries its gear (off: loadout only).
        internal static ConfigEntry<bool> MoveGear { get; private set; }
        /// <summary>
        /// Registered under the key "OntoAnother".
        /// </summary>
        internal static ConfigEntry<OntoAnother> Onto { get; private set; }
        /// <summary>
        /// Governs the name StandTitle keeps on the stand; StandTitle.Shown falls back to the
        /// game's text when the stand has no name.
        /// </summary>
        internal static ConfigEntry<bool> ShowName { get; private set; }
        // Hover info.
        internal static ConfigEntry<bool> HoverName { get; private set; }
        /// <summary>
        /// Hover lines for marked stands; HoverEveryStand widens hovering to unmarked stands.
        /// </summary>
        internal static ConfigEntry<bool> HoverKeys { get; private set; }
        internal static ConfigEntry<bool> HoverLacks { get; private set; }
        internal static ConfigEntry<bool> HoverEveryStand { get; private set; }
        /// <summary>
        /// Whole seconds, unlike the float distances in this section.
        /// </summary>
        internal static ConfigEntry<int> HoldSeconds { get; private set; }
        // The pose key (Backspace, LeftAlt).
        internal static ConfigEntry<bool> ChangePose { get; private set; }
        /// <summary>
        /// Read together with ChangePose, which its description names as the switch it needs.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> PoseKey { get; private set; }
        // Personal stand key (H, LeftAlt).
        internal static ConfigEntry<KeyboardShortcut> PersonalKey { get; private set; }
        // Personal stands unless someone else's.
        internal static ConfigEntry<bool> BecomePersonal { get; private set; }
        /// <summary>
        /// Lending between the player's own stands; LendRange bounds how far away a lending stand
        /// may be.
        /// </summary>
        internal static ConfigEntry<bool> Lend { get; private set; }
        internal static ConfigEntry<float> LendRange { get; private set; }
        // Window Equip puts a stand's loadout on at its stand.
        internal static ConfigEntry<bool> WindowEquip { get; private set; }
        // The missing look.
        internal static ConfigEntry<ShowLacks> Show { get; private set; }
        // A personal stand says whose it is when pointed at.
        internal static ConfigEntry<bool> HoverPersonal { get; private set; }

        /// <summary>
        /// Assigns every property of this class, in an order that differs from the declarations
        /// (PersonalKey, BecomePersonal, Lend and WindowEquip are placed among the others). Each
        /// Add gets Part, a key string, a typed default, a label and a description. The default's
        /// type matches the property's entry type, which is why the distances use 30f and 3f while
        /// HoldSeconds uses 3.
        /// </summary>
        internal static void Bind(SettingsBinder b)
        {
            // Opens the group for the entries below; EndFold closes it at the end, so a new entry
            // belongs before that call.
            b.BeginFold(Part);
            // Default on. This is the only entry whose label argument is Part itself rather than
            // its own phrase.
            On = b.Add(Part, "Stands", true, Part,
                "The game's own armour stand as a loadout's stand: marked with Save (below), it wears that loadout's gear while you don't, and its key puts the loadout on (the rest from the chests nearby) and hangs it back. Nothing changes on a stand nobody marked. Off: marked stands are ordinary stands again, their gear still on them; the keys do nothing and E works as in the game.");
            // KeyboardShortcut takes the main key first and then the modifiers: here E with Left
            // Alt.
            EquipKey = b.Add(Part, "EquipKey", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt),
                "Put on a stand's loadout (again: hang it back)",
                "Pointing at a marked stand: its gear comes to you and the loadout goes on, the rest from the chests nearby (as Outfitter's window does), and what you wore goes home (below). The same key again, once it's on you, hangs it back on the stand. While this key is held, E doesn't also take everything off the stand. Left Alt + E as Reserve Stock's key on chests; another armour-stand mod may use it on stands too (switch one off).");
            // E with Left Alt and Left Shift: EquipKey's keys plus one more modifier.
            SaveKey = b.Add(Part, "SaveKey", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt, KeyCode.LeftShift),
                "Save what I carry and wear to a stand",
                "Pointing at an armour stand: what you carry and wear becomes a loadout in Outfitter's list, and the stand its stand. On a stand that already holds your loadout it asks to save over it (or to make it an ordinary stand again); on a stand someone else saved it asks first.");
            // H with Left Alt.
            PersonalKey = b.Add(Part, "PersonalKey", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt),
                "Personal stand key",
                "Pointing at an armour stand you may use: makes it your personal "
                + "stand, or an ordinary stand again (the stand bar's Personal does "
                + "the same). Other players' Outfitter keys and buttons leave your "
                + "personal stand alone: their save, put on, hang back, pose, rename, "
                + "assign and moving a loadout onto it. The game's own E isn't "
                + "stopped (the ward decides who may touch a stand). Only you can "
                + "take it off. Left Alt + H as StoreStash's key that marks a chest "
                + "yours (it does nothing at a stand); the game doesn't use H.");
            // Default WhatIWear. With the default Mode of SwapGearOnly, this is one of the
            // pairings the description recommends.
            Saves = b.Add(Part, "Saves", StandSaves.WhatIWear,
                "Saving to a stand takes",
                "EverythingICarryAndWear (your words: \"save current inventory to "
                + "that stand\"). WhatIWear: only the pieces you wear (pair it with "
                + "an equip mode for stands of SwapGearOnly or SwapGearAndAddTheRest: "
                + "with FullyReplace everything else you carry goes into the chests "
                + "at each put-on). TheCellsIPicked: the cells you picked with Right "
                + "Alt (as Outfitter's Save does), else everything.");
            // Default Ask, which opens a name box with a name already filled in.
            Naming = b.Add(Part, "Naming", StandNaming.Ask,
                "Name a new stand's loadout",
                "Ask: a name box opens with a name filled in (Enter keeps it). "
                + "UseTheNameFilledIn: that name, without asking. Either way it's a "
                + "loadout like any other: rename it in Outfitter's window.");
            // Default RecordsIt: saving takes nothing off the player, and the gear reaches the
            // stand at the next hang-back.
            Saving = b.Add(Part, "Saving", StandSaving.RecordsIt,
                "Saving to a stand",
                "RecordsIt: the loadout is recorded there and nothing is taken off "
                + "you; its gear goes onto the stand the next time you hang it back "
                + "(the key above). RecordsItAndHangsMyGearNow: the pieces you wear "
                + "go onto the stand at once.");
            // Saving, assigning or moving a loadout onto a stand makes it your
            // personal stand, unless it's someone else's.
            BecomePersonal = b.Add(Part, "BecomePersonal", true,
                "Stands I save to become personal",
                "On: saving to a stand, assigning a loadout to it or moving one "
                + "onto it also makes it your personal stand (as the personal stand "
                + "key does), unless it's someone else's. Off: only the key and the "
                + "stand bar's Personal do.");
            // Default OntoThisStand, a plain swap; Home is the alternative that uses HomeRange.
            WhatIWore = b.Add(Part, "WhatIWoreGoes", WhatIWoreGoes.OntoThisStand,
                "What I wore goes",
                "When you put a stand's loadout on. Home: a piece of the loadout "
                + "of another of your own stands goes back onto that stand, when "
                + "it's near (below) and you may use it; everything else goes where "
                + "Outfitter sends gear (the chests nearby). OntoThisStand: what you "
                + "wore goes onto this stand, a plain swap (what the stand can't "
                + "hold goes where Outfitter sends gear).");
            // Default 30 m, kept between 5 and 60. Example: with 30, another of the player's
            // stands 25 m away takes its piece back, while one 40 m away does not, and that piece
            // goes where gear is otherwise sent.
            HomeRange = b.Add(Part, "HomeRange", 30f,
                "Its own stand counts within (metres)",
                "How near another loadout's stand must be for its pieces to go back "
                + "onto it. Farther, they go where Outfitter sends gear.",
                new AcceptableValueRange<float>(5f, 60f));
            // Take the missing pieces off your own other stands, so one Lox cape
            // can serve three loadouts/stands.
            Lend = b.Add(Part, "Lend", false,
                "Take missing pieces from my other stands",
                "On: putting a stand's loadout on, a piece of it that is neither on "
                + "the stand, nor with you, nor in the chests nearby comes off "
                + "another of your own stands nearby (below) that holds one, the "
                + "nearest first: one Lox cape can serve three stands. If you "
                + "cancel, it goes back onto the stand it came from; a piece you "
                + "don't end up wearing goes back there too. Hung back later, it "
                + "goes onto the stand you hang it on. Off: such a piece is missing, "
                + "at the stand and in the window's Equip through it.");
            // Default 30 m, with the same 5 to 60 bounds as HomeRange but set separately, so
            // lending and returning home can use different distances.
            LendRange = b.Add(Part, "LendRange", 30f,
                "Other stands lend within (metres)",
                "How near the stand you put on at another of your stands must be "
                + "to lend it a piece.",
                new AcceptableValueRange<float>(5f, 60f));
            // Default SwapGearOnly.
            Mode = b.Add(Part, "Mode", StandMode.SwapGearOnly,
                "Equip mode at a stand",
                "AsOutfittersSetting: Outfitter's own \"Equip mode\" (Equipping). "
                + "Or one for stands: FullyReplace, SwapGearOnly, SwapGearAndAddTheRest "
                + "(as Outfitter's setting describes them).");
            // Default off: without it, a stand outfit draws only on the stand and what the player
            // carries.
            UseChests = b.Add(Part, "UseChests", false,
                "Use nearby chests for stand outfits",
                "Off: a stand outfit uses only the stand and your carried "
                + "equipment. On: nearby chests can supply and receive equipment "
                + "too. The window's separate chest features remain available.");
            // Default on: chests next to the stand are used before the other chests.
            NearFirst = b.Add(Part, "NearFirst", true,
                "Chests near the stand first",
                "On: what the loadout needs beyond the stand's own gear comes from "
                + "the chests next to the stand first (below), then from Outfitter's "
                + "chests. Off: from Outfitter's chests alike.");
            // Default 3 m, range 0 to 10. The lower bound of 0 is within the accepted range.
            NearRange = b.Add(Part, "NearRange", 3f,
                "Near the stand (metres)",
                "How near a chest must be to the stand to come first.",
                new AcceptableValueRange<float>(0f, 10f));
            // Default AnyICanUse, which relies on the game's ward check; OnlyOnesIBuilt narrows it
            // to the player's own builds.
            Which = b.Add(Part, "WhichStands", WhichStands.AnyICanUse,
                "Which stands can be loadout stands",
                "AnyICanUse: any armour stand you may use (the game's ward check). "
                + "OnlyOnesIBuilt: only stands you built.");
            // Default LeaveThemAlone. The description counts another of the player's own
            // characters as "someone else".
            Others = b.Add(Part, "OthersStands", OthersStands.LeaveThemAlone,
                "Stands someone else saved",
                "LeaveThemAlone: your key does nothing at a stand another player "
                + "(or another of your characters) saved. IMayPutTheirLoadoutOn: "
                + "you may put it on (their stand's gear, and the rest from your "
                + "chests) and hang it back. The game's own E "
                + "takes a stand's gear either way, as for any stand.");
            // Default on.
            PanelKey = b.Add(Part, "PanelKey", true,
                "Outfitter's key at a stand opens it on the stand",
                "On: Outfitter's configured window key, pointing at an armour "
                + "stand you may use, opens the window with a bar for that stand: "
                + "its name (Rename), the loadout it holds (Unassign), whether it's "
                + "personal (Personal), and Assign to stand for the loadout picked "
                + "on the left. The loadout list shows each loadout's stand; Move to "
                + "stand... moves the loadout to another stand.");
            // The window equips a loadout at your stand without you walking
            // there: the stand's pieces, the rest from the chests near the stand,
            // your stuff home as usual. It only ever puts on: hanging back is
            // the stand's key, at the stand.
            WindowEquip = b.Add(Part, "WindowEquip", true,
                "Equip in the window puts a stand's loadout on at its stand",
                "On: Equip in Outfitter's window, for a loadout on one of your "
                + "stands within \"Stands listed within\" (below), does what the "
                + "put-on key does at that stand, without walking there: the "
                + "stand's pieces come to you (and what your other stands lend), "
                + "the rest comes from the chests around the stand (those next to "
                + "it first), and what you wore goes home. It only ever puts on, "
                + "never hangs back; the window's mode buttons choose the mode. "
                + "Off: the window's Equip takes from the chests around you only, "
                + "and a stand's pieces count as missing.");
            // Default 60 m, range 10 to 150: the widest distance in this section.
            ListRange = b.Add(Part, "ListRange", 60f,
                "Stands listed within (metres)",
                "The stands the window lists and moves loadouts between: those "
                + "within this distance of you (only stands near you can be changed).",
                new AcceptableValueRange<float>(10f, 150f));
            // Default on. A piece whose place on the new stand is already taken stays on the old
            // stand, and the player is told.
            MoveGear = b.Add(Part, "MoveGear", true,
                "Moving a loadout moves its gear",
                "On: moving a loadout to another stand moves its pieces on the old "
                + "stand straight onto the new one, each into its place (a piece "
                + "whose place there is taken stays, and you're told). Off: only the "
                + "loadout moves; its gear stays where it is.");
            // Default SwapThem, which routes the other loadout's gear through the inventory and
            // needs room for all of it, or nothing moves.
            Onto = b.Add(Part, "OntoAnother", OntoAnother.SwapThem,
                "Moving onto a stand that holds another loadout",
                "SwapThem: the two loadouts trade stands, their gear too (the "
                + "other's gear comes through your inventory, so it needs room for "
                + "it: all or nothing). AskThenReplace: asks first, then the other "
                + "loadout leaves the stand (its gear comes to you; the loadout "
                + "stays in your list).");
            // Default on.
            ShowName = b.Add(Part, "ShowName", true,
                "A stand's name replaces \"Armor stand\"",
                "On: pointing at a stand you renamed (the stand bar's Rename) shows "
                + "its name where the game shows \"Armor stand\". The name is kept "
                + "on the stand: friends with the pack see it too; a game without it "
                + "shows the game's.");
            // Shown, not on it: E takes only what is really there.
            Show = b.Add(Part, "ShowLacks", ShowLacks.OnMyStands,
                "Show what a stand's loadout lacks on it",
                "A marked stand draws, in your game only, each piece of its "
                + "loadout that isn't on it now (you wear it, another stand has "
                + "it, it's in a chest) in its place, so it looks like its loadout "
                + "from the moment it's saved, and three stands can all show one "
                + "Lox cape. Nothing is on the stand in truth: E takes only what's "
                + "really there, a friend sees the stand as it is, and pointing at "
                + "it says \"Shown, not on it\". OnMyStands: the stands you saved. "
                + "OnEveryMarkedStand: friends' too. Off: every stand shows only "
                + "what it holds.");
            // This and the next three hover toggles default to on.
            HoverName = b.Add(Part, "HoverName", true, "Hover: the loadout's name",
                "Pointing at a marked stand: a line with its loadout's name (and whose, when it isn't yours).");
            HoverKeys = b.Add(Part, "HoverKeys", true, "Hover: what the key does",
                "Pointing at a marked stand: the key, and whether it puts the loadout on or hangs it back.");
            HoverLacks = b.Add(Part, "HoverLacks", true, "Hover: what it lacks",
                "Pointing at a marked stand: the loadout's pieces neither on the stand nor on you (taken by hand, say).");
            HoverPersonal = b.Add(Part, "HoverPersonal", true,
                "Hover: whose personal stand",
                "Pointing at a personal stand: \"Personal: yours\", or whose it is (\"Personal: Astrid's\").");
            // Default off: only marked stands show hover lines.
            HoverEveryStand = b.Add(Part, "HoverEveryStand", false,
                "Show the save key on every stand",
                "On: pointing at any armour stand you may use shows the save key. Off: only marked stands show lines.");
            // Default 3 seconds, range 1 to 10 in whole seconds.
            HoldSeconds = b.Add(Part, "HoldSeconds", 3,
                "Hold the stand after a swap (seconds)",
                "After a swap the stand stays yours this long, so another player's "
                + "game has your change first: their E does nothing until then "
                + "(their next press works), and an item they hang on it by hand "
                + "goes on once their game gets the stand (the game rechecks the "
                + "item and the place then, so nothing is lost).",
                new AcceptableValueRange<int>(1, 10));
            // Default off; while it is off, PoseKey has no effect.
            ChangePose = b.Add(Part, "ChangePose", false,
                "Change a marked stand's pose",
                "On: the key below, pointing at a marked stand you may use, turns it "
                + "to its next pose (the game's armour stand has 15; the game itself "
                + "offers no way).");
            // Backspace with Left Alt; the description lists the key uses it avoids.
            PoseKey = b.Add(Part, "PoseKey", new KeyboardShortcut(KeyCode.Backspace, KeyCode.LeftAlt),
                "Pose key",
                "With \"Change a marked stand's pose\" on. Neither the game, nor "
                + "EquipmentAndQuickSlots (its quick slots are on Z, V, B, Y, U and "
                + "I), nor the pack's other mods use Backspace with Left Alt "
                + "(Terraformer's reset is Right Ctrl + Backspace, with the hoe out).");
            // Closes the group that BeginFold opened; every Add above it belongs to the Part
            // group.
            b.EndFold();
        }
    }
}
