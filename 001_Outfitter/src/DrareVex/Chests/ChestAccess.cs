/*
 * Enforces, for chests marked by another player, the owner's choice of open, look only or kept
 * out, plus a flag letting mods bypass that choice, all packed into one int on the chest's ZDO.
 * Patch resolves two private InventoryGui drag fields and installs Harmony prefixes and postfixes
 * on InventoryGui and Container. Each hook asks LookOnlyOpen or HisHands, which go through ByHand
 * to the marker and stored word, and refuses by returning false and showing a notice. Shared
 * static state (told, greyed, saidIn and saidText, Faults) deduplicates notices, button greying
 * and log lines. Any exception is logged once and the game's own method runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using DrareVex.Kit;
using UnityEngine;
using UnityEngine.UI;

namespace DrareVex.Chests
{
    // Other players' personal chests: the owner's choice of who else may touch
    // one rides the chest's own ZDO, and this keeps the game's window from
    // opening, taking, putting in or removing where that choice says no.
    internal static class ChestAccess
    {
        // The key of the chest's ZDO entry holding its owner's choice.
        internal const string Key = "modprojects.drarevex.mineaccess";

        // Set, mods may reach the chest whatever the choice says.
        internal const int ModsMayReachBit = 1 << 2;

        // The low two bits are the choice itself.
        private const int ChoiceBits = 3;

        // The bits this setting owns in the chest's word; Mixed keeps the rest.
        internal const int OwnBits = 7;

        /// <summary>
        /// Non-public is included because the drag fields and the patched InventoryGui methods are
        /// reached by name whatever their access.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Null when the field is missing or has an unexpected type; Dragging then reports no drag
        /// from no inventory.
        /// </summary>
        private static FieldInfo dragGo;
        private static FieldInfo dragInventory;
        /// <summary>
        /// The chest whose look-only notice was last given; ShowPrefix clears it so the notice is
        /// given again each time a window opens.
        /// </summary>
        private static Container told;

        // What the window's buttons are set to.
        private static bool greyed;

        /// <summary>
        /// With saidIn, the last notice and its frame, used by Tell to drop repeats.
        /// </summary>
        private static string saidText;

        // Set by Patch: whether every hook a look-only chest needs could be placed.
        internal static bool LookOnlyHolds { get; set; }

        /// <summary>
        /// None of the hooks refuses anything while this is false.
        /// </summary>
        internal static bool Active { get { return ChestShare.Sharing; } }

        /// <summary>
        /// The mods bit is stored inverted: it is set when mods do NOT follow the choice, so a
        /// missing entry (0) means mods follow. For example, a choice whose value is 2 with
        /// modsFollow false gives 2 | 4 = 6.
        /// </summary>
        internal static int Encode(OthersMay choice, bool modsFollow)
        {
            return ((int) choice & ChoiceBits) | (modsFollow ? 0 : ModsMayReachBit);
        }

        internal static OthersMay ChoiceOf(int stored)
        {
            // Only the low two bits count; any value other than Open's or LookOnly's decodes as
            // KeepOut.
            switch (stored & ChoiceBits)
            {
                case (int) OthersMay.Open: return OthersMay.Open;
                case (int) OthersMay.LookOnly: return OthersMay.LookOnly;
                default: return OthersMay.KeepOut;
            }
        }

        /// <summary>
        /// A clear bit means mods obey the owner's choice.
        /// </summary>
        internal static bool ModsFollow(int stored)
        {
            return (stored & ModsMayReachBit) == 0;
        }

        /// <summary>
        /// An unmarked chest (marker 0) or one carrying this player's own marker is Open whatever
        /// the stored word says.
        /// </summary>
        internal static OthersMay ByHand(long marker, int stored, long me)
        {
            return marker == 0L || marker == me ? OthersMay.Open : ChoiceOf(stored);
        }

        /// <summary>
        /// Mods get through when a person would, or when the owner set ModsMayReachBit. For
        /// example, with that bit set, a KeepOut chest still returns true.
        /// </summary>
        internal static bool ModsMay(long marker, int stored, long me)
        {
            return ByHand(marker, stored, me) == OthersMay.Open || !ModsFollow(stored);
        }

        // The chest's stored choice, or 0 where its ZDO isn't here.
        internal static int Stored(Container chest)
        {
            // A missing or invalid net view yields 0, which decodes the same as a chest with no
            // entry.
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            return view != null && view.IsValid() ? view.GetZDO().GetInt(Key, 0) : 0;
        }

        // Whose chest it is and what that person has set for anyone else; an
        // obliterator is always open.
        internal static OthersMay ByHand(Container chest, long me)
        {
            // No chest means nothing to guard, so it is treated as open.
            if (chest == null)
            {
                return OthersMay.Open;
            }
            long marker = ChestMine.MarkOf(chest);
            // Checked here before Stored so own and unmarked chests never read the ZDO.
            if (marker == 0L || marker == me)
            {
                return OthersMay.Open;
            }
            OthersMay may = ByHand(marker, Stored(chest), me);
            // The obliterator lookup runs only when the answer would otherwise refuse.
            return may != OthersMay.Open && !IsObliterator(chest) ? may : OthersMay.Open;
        }

        // What a mod is allowed to do with a marked chest.
        internal static bool ModsMayUse(Container chest, long me)
        {
            // Unlike the hand check, there is no obliterator exemption here.
            return chest == null || ModsMay(ChestMine.MarkOf(chest), Stored(chest), me);
        }

        internal static bool MayTouch(Container chest)
        {
            // Look only counts as not touchable.
            return HisHands(chest) == OthersMay.Open;
        }

        // What this player may do with a chest by hand. Look only is kept
        // closed instead where its hooks couldn't all be placed or the chest is
        // in use by several players.
        internal static OthersMay HisHands(Container chest)
        {
            OthersMay may = ByHand(chest, Me());
            // LookOnly survives only when LookOnlyHolds is true and MultiUserChest() is false;
            // otherwise it becomes KeepOut, which makes ShowPrefix and RefusesOpen keep the window
            // shut.
            return may == OthersMay.LookOnly && !(LookOnlyHolds && !MultiUserChest()) ? OthersMay.KeepOut : may;
        }

        // A word with this setting's bits set to wanted and the other bits kept.
        internal static int Mixed(int stored, int wanted)
        {
            // Example: stored 41 (binary 101001) and wanted 2 give (41 & ~7) | 2 = 40 | 2 = 42.
            return (stored & ~OwnBits) | (wanted & OwnBits);
        }

        // Why a mod's doing something in a chest isn't allowed; null where it is.
        internal static string WhyNot(Container chest, long me)
        {
            // The reason names the owner's stored choice even though it is the mods flag that
            // decides.
            long marker = ChestMine.MarkOf(chest);
            if (marker == 0L || marker == me)
            {
                return null;
            }
            int stored = Stored(chest);
            return ModsMay(marker, stored, me) ? null : Words(chest, ChoiceOf(stored));
        }

        // The same, for what this player does by hand.
        internal static string WhyNotByHand(Container chest, long me)
        {
            // Uses ByHand rather than HisHands, so a look-only chest is reported as look only even
            // where HisHands would treat it as kept out.
            OthersMay may = ByHand(chest, me);
            return may != OthersMay.Open ? Words(chest, may) : null;
        }

        // The hover text's words for a keeping-out choice.
        internal static string HoverWords(OthersMay may)
        {
            // Open, and any other value, has no words.
            switch (may)
            {
                case OthersMay.KeepOut:
                    return "closed to you";
                case OthersMay.LookOnly:
                    return "look only";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only the ZDO's owner can write. Returns true without sending when the value is already
        /// stored. Otherwise it sets the value and asks ZDOMan, if present, to send the ZDO now.
        /// </summary>
        internal static bool Write(Container chest, int stored)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetInt(Key, 0) == stored)
            {
                return true;
            }
            zdo.Set(Key, stored);
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
            return true;
        }

        // The interact refusal: whether the window may open at all, said with
        // whose chest it is.
        internal static bool RefusesOpen(Container chest)
        {
            // Only KeepOut refuses; a look-only chest still opens so it can be looked at. A
            // failure lets the interaction go ahead.
            try
            {
                if (!Active || chest == null || HisHands(chest) != OthersMay.KeepOut)
                {
                    return false;
                }
                Tell(ChestMine.Whose(chest, true) + " personal chest:\nonly they can open it.");
                return true;
            }
            catch (Exception problem)
            {
                Fault("pressing E on a chest", problem);
                return false;
            }
        }

        /// <summary>
        /// Resolves the drag fields first because look-only support needs them. It places each hook
        /// separately, collects anything that failed in lost, then sets LookOnlyHolds and logs one
        /// warning.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            Type inventoryGui = typeof(InventoryGui);
            dragGo = inventoryGui.GetField("m_dragGo", AnyInstance);
            dragInventory = inventoryGui.GetField("m_dragInventory", AnyInstance);

            List<string> lost = new List<string>();
            // The type check rejects a same-named field of another type as well as a missing one.
            if (dragGo == null || dragGo.FieldType != typeof(GameObject))
            {
                dragGo = null;
                lost.Add("InventoryGui.m_dragGo");
            }
            if (dragInventory == null || dragInventory.FieldType != typeof(Inventory))
            {
                dragInventory = null;
                lost.Add("InventoryGui.m_dragInventory");
            }

            // Only the drag fields and the hooks below that feed whole decide whether look only
            // can be honoured.
            bool whole = dragGo != null && dragInventory != null;
            // The parameter list picks the exact overload; a null result is recorded as lost.
            // Priority 800 is Harmony's Priority.First.
            whole &= Hook(harmony, inventoryGui.GetMethod("OnSelectedItem", AnyInstance, null, new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) }, null),
                "SelectedItemPrefix", 800, lost, "InventoryGui.OnSelectedItem");
            // Priority 600 is Harmony's Priority.High.
            whole &= Hook(harmony, inventoryGui.GetMethod("OnRightClickItem", AnyInstance, null, new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) }, null),
                "RightClickPrefix", 600, lost, "InventoryGui.OnRightClickItem");

            whole &= Hook(harmony, inventoryGui.GetMethod("OnTakeAll", AnyInstance, null, Type.EmptyTypes, null),
                "WindowButtonPrefix", 800, lost, "InventoryGui.OnTakeAll");
            whole &= Hook(harmony, inventoryGui.GetMethod("OnStackAll", AnyInstance, null, Type.EmptyTypes, null),
                "WindowButtonPrefix", 800, lost, "InventoryGui.OnStackAll");
            whole &= Hook(harmony, inventoryGui.GetMethod("OnDropOutside", AnyInstance, null, Type.EmptyTypes, null),
                "DropOutsidePrefix", 800, lost, "InventoryGui.OnDropOutside");
            whole &= Hook(harmony, typeof(Container).GetMethod("StackAll", AnyInstance, null, Type.EmptyTypes, null),
                "ContainerStackAllPrefix", 800, lost, "Container.StackAll");

            // UpdateContainer greys the window's buttons while a look-only chest
            // is open.
            whole &= Hook(harmony, inventoryGui.GetMethod("UpdateContainer", AnyInstance, null, new[] { typeof(Player) }, null),
                "UpdateContainerPostfix", -1, lost, "InventoryGui.UpdateContainer", true);

            // Not folded into whole: losing Show or CanBeRemoved leaves look only as it is.
            Hook(harmony, inventoryGui.GetMethod("Show", AnyInstance, null, new[] { typeof(Container), typeof(int) }, null),
                "ShowPrefix", 800, lost, "InventoryGui.Show");

            // A chest with things in it that isn't yours to touch can't be removed.
            Hook(harmony, typeof(Container).GetMethod("CanBeRemoved", AnyInstance, null, Type.EmptyTypes, null),
                "CanBeRemovedPostfix", -1, lost, "Container.CanBeRemoved", true);

            // HisHands reads this on every check.
            LookOnlyHolds = whole;
            if (lost.Count > 0)
            {
                // The warning's ending depends on whole, which decides whether look-only chests
                // stay viewable or are kept closed.
                ZLog.LogWarning("[CyvaRo Mods chest service] Other players' personal chests: the game has changed, and " + string.Join(", ", lost) +
                    (whole ? " couldn't be used: another mod could still open a chest its marker keeps closed." : " couldn't be used: a chest its marker lets you only look at stays closed instead."));
            }
        }

        // Each hook stands or falls on its own and says what was lost.
        private static bool Hook(Harmony harmony, MethodInfo target, string body, int priority, List<string> lost, string name, bool postfix = false)
        {
            // A missing target is recorded as lost rather than thrown.
            if (target == null || harmony == null)
            {
                lost.Add(name);
                return false;
            }
            try
            {
                // The patch body is looked up by name among ChestAccess's methods.
                HarmonyMethod patch = new HarmonyMethod(AccessTools.Method(typeof(ChestAccess), body));
                // A negative priority leaves Harmony's default.
                if (priority >= 0)
                {
                    patch.priority = priority;
                }
                if (postfix)
                {
                    harmony.Patch(target, postfix: patch);
                }
                else
                {
                    harmony.Patch(target, prefix: patch);
                }
                return true;
            }
            catch (Exception problem)
            {
                // The exception's message is kept with the name for the warning.
                lost.Add(name + " (" + problem.Message + ")");
                return false;
            }
        }

        // Whether a click touches the look-only chest's inventory: anything
        // clicked in its grid, a stack dragged out of it, or an item quick-moved
        // into it from elsewhere.
        internal static bool Touches(Inventory lookOnly, Inventory clickedGrid, ItemDrop.ItemData item, InventoryGrid.Modifier modifier, bool dragging, Inventory draggedFrom)
        {
            // Traced cases: an empty chest slot clicked with nothing held gives false, since there
            // is nothing to move; a stack dragged from the player's bag onto the chest grid gives
            // true; an item moved with Modifier.Move from the player's grid gives true; a drag
            // within the player's bag gives false.
            if (lookOnly == null)
            {
                return false;
            }
            if (clickedGrid == lookOnly)
            {
                return dragging || item != null;
            }
            if (dragging)
            {
                return draggedFrom == lookOnly;
            }
            return item != null && modifier == InventoryGrid.Modifier.Move;
        }

        // The chest this window is open on, only where this setting is acting
        // and the chest isn't open to this player.
        private static Container LookOnlyOpen(InventoryGui gui)
        {
            if (!Active || gui == null)
            {
                return null;
            }
            // Returns KeepOut chests too, not only look-only ones.
            Container chest = ChestHooks.OpenChest(gui);
            return chest != null && HisHands(chest) != OthersMay.Open ? chest : null;
        }

        // Whether InventoryGui is carrying a stack around the cursor, and from
        // which inventory it came.
        private static bool Dragging(InventoryGui gui, out Inventory from)
        {
            // With the fields unresolved, from is null and no drag is reported.
            from = dragInventory != null ? dragInventory.GetValue(gui) as Inventory : null;
            return (dragGo != null ? dragGo.GetValue(gui) as GameObject : null) != null;
        }

        private static void Refused(Container chest)
        {
            Tell(ChestMine.Whose(chest, true) + " personal chest:\nlook, don't touch.");
        }

        // Says a notice, but the same one only once a frame.
        private static void Tell(string text)
        {
            // Only an identical text in the same frame is dropped, so one click reaching several
            // hooks shows the notice once.
            int frame = ChestClaims.Frame();
            if (frame == saidIn && text == saidText)
            {
                return;
            }
            saidIn = frame;
            saidText = text;
            Say(text);
        }

        private static void Fault(string what, Exception error)
        {
            // HashSet.Add returns false for a description already seen, so each kind of fault is
            // logged once.
            if (!Faults.Add(what))
            {
                return;
            }
            ZLog.LogWarning(string.Format("[CyvaRo Mods chest service] Other players' personal chests: {0} couldn't be checked, so it went ahead: {1}", what, error));
        }

        /// <summary>
        /// __0, __1 and __3 bind the clicked grid, item and modifier by position. When an earlier
        /// prefix has already cancelled the original, this one stands aside. Returning false
        /// cancels OnSelectedItem.
        /// </summary>
        internal static bool SelectedItemPrefix(InventoryGui __instance, InventoryGrid __0, ItemDrop.ItemData __1, InventoryGrid.Modifier __3, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return true;
            }
            try
            {
                Container chest = LookOnlyOpen(__instance);
                if (chest == null)
                {
                    return true;
                }
                bool dragging = Dragging(__instance, out Inventory from);
                if (!Touches(chest.GetInventory(), __0 != null ? __0.GetInventory() : null, __1, __3, dragging, from))
                {
                    return true;
                }
                Refused(chest);
                return false;
            }
            catch (Exception problem)
            {
                Fault("a click in a chest's window", problem);
                return true;
            }
        }

        internal static bool RightClickPrefix(InventoryGui __instance, InventoryGrid __0, ItemDrop.ItemData __1, bool __runOriginal)
        {
            // A right-click with no item or no grid is left alone.
            if (!__runOriginal || __1 == null || __0 == null)
            {
                return true;
            }
            try
            {
                Container chest = LookOnlyOpen(__instance);
                // Right-clicks in the player's own grid stay allowed.
                if (chest == null || __0.GetInventory() != chest.GetInventory())
                {
                    return true;
                }
                Refused(chest);
                return false;
            }
            catch (Exception problem)
            {
                Fault("a right-click in a chest's window", problem);
                return true;
            }
        }

        /// <summary>
        /// Shared by Take all and Place stacks: any window open on a chest that isn't open to this
        /// player is refused.
        /// </summary>
        internal static bool WindowButtonPrefix(InventoryGui __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return true;
            }
            try
            {
                Container chest = LookOnlyOpen(__instance);
                if (chest == null)
                {
                    return true;
                }
                Refused(chest);
                return false;
            }
            catch (Exception problem)
            {
                Fault("Take all or Place stacks", problem);
                return true;
            }
        }

        internal static bool DropOutsidePrefix(InventoryGui __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return true;
            }
            try
            {
                Container chest = LookOnlyOpen(__instance);
                // Only a drag whose source is the chest's inventory is stopped.
                if (chest == null || !Dragging(__instance, out Inventory from) || from != chest.GetInventory())
                {
                    return true;
                }
                Refused(chest);
                return false;
            }
            catch (Exception problem)
            {
                Fault("dropping a stack from a chest", problem);
                return true;
            }
        }

        /// <summary>
        /// Refused for KeepOut as well as LookOnly, but with the look-only wording.
        /// </summary>
        internal static bool ContainerStackAllPrefix(Container __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return true;
            }
            try
            {
                if (!Active || __instance == null || HisHands(__instance) == OthersMay.Open)
                {
                    return true;
                }
                Refused(__instance);
                return false;
            }
            catch (Exception problem)
            {
                Fault("holding E at a chest", problem);
                return true;
            }
        }

        internal static bool ShowPrefix(InventoryGui __instance, Container __0, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return true;
            }
            try
            {
                // The told and greyed state is reset before the check, so each window starts with
                // fresh notices and live buttons.
                told = null;
                if (__instance != null)
                {
                    Grey(__instance, false);
                }
                if (__0 == null || !Active || HisHands(__0) != OthersMay.KeepOut)
                {
                    return true;
                }
                Tell(ChestMine.Whose(__0, true) + " personal chest:\nonly they can open it.");
                return false;
            }
            catch (Exception problem)
            {
                Fault("opening a chest's window", problem);
                return true;
            }
        }

        /// <summary>
        /// Only ever tightens: a false result is never made true, and an empty chest stays
        /// removable.
        /// </summary>
        internal static void CanBeRemovedPostfix(Container __instance, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            try
            {
                if (Active && __instance != null && HisHands(__instance) != OthersMay.Open
                    && __instance.GetInventory() != null && __instance.GetInventory().NrOfItems() > 0)
                {
                    __result = false;
                }
            }
            catch (Exception problem)
            {
                Fault("removing a chest", problem);
            }
        }

        internal static void UpdateContainerPostfix(InventoryGui __instance)
        {
            try
            {
                Container chest = LookOnlyOpen(__instance);
                // Buttons are greyed only where chest.IsOwner() is true.
                bool lookOnly = chest != null && chest.IsOwner();
                Grey(__instance, lookOnly);
                // told makes the notice appear once per chest per window, though this postfix runs
                // repeatedly.
                if (lookOnly && told != chest)
                {
                    told = chest;
                    Tell(ChestMine.Whose(chest, true) + " personal chest:\nyou can look, but not take or put anything in.");
                }
            }
            catch (Exception problem)
            {
                Fault("greying a chest window's buttons", problem);
            }
        }

        private static void Grey(InventoryGui gui, bool on)
        {
            // When asked to ungrey buttons it never greyed, it returns without writing them.
            if (!on && !greyed)
            {
                return;
            }
            greyed = on;
            if (gui.m_takeAllButton != null)
            {
                gui.m_takeAllButton.interactable = !on;
            }
            if (gui.m_stackAllButton != null)
            {
                gui.m_stackAllButton.interactable = !on;
            }
        }

        private static long Me()
        {
            try
            {
                // If this throws, 0 is used, so every marked chest counts as someone else's, since
                // marker == me only when marker is 0.
                return ChestClaims.PlayerId();
            }
            catch (Exception)
            {
                return 0L;
            }
        }

        private static string Words(Container chest, OthersMay may)
        {
            // Used by WhyNot and WhyNotByHand; anything but LookOnly is worded as kept to
            // themselves.
            return ChestMine.Whose(chest, false) + " personal chest (" + (may == OthersMay.LookOnly ? "look, don't touch" : "kept to themselves") + ")";
        }

        // Said into the middle of the screen; replaceable, so a test can ask
        // about the words.
        internal static Action<string> Say = text => DrareVex.Kit.Say.Center(text);
        /// <summary>
        /// saidText starts null and every notice is a non-null concatenation, so the first notice
        /// is always said.
        /// </summary>
        private static int saidIn = -1;

        // Each fault is logged once: checking per frame would flood the log.
        private static readonly HashSet<string> Faults = new HashSet<string>();

        /// <summary>
        /// Replaceable like Say, so a check can be driven without the game's chest finder or share
        /// state.
        /// </summary>
        internal static Func<Container, bool> IsObliterator = ChestFinder.IsObliterator;
        internal static Func<bool> MultiUserChest = () => ChestShare.MultiUserChest;
    }
}
