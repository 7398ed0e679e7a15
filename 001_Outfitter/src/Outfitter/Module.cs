using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using DrareVex.Kit;

namespace Outfitter
{
    // <summary>
    // The Outfitter module of the bundle: keeps named loadouts of gear and
    // wires its window, the chests it takes from and its stands into the
    // bundle's frame.
    // </summary>
    internal sealed class Module : CyvaRoModule
    {
        internal const string Guid = "sylerel.outfitter";
        internal const string Name = "Outfitter";
        internal const string Version = "0.7.0";

        internal const string AzuExtendedPlayerInventory = "Azumatt.AzuExtendedPlayerInventory";
        internal const string ExtraSlots = "shudnal.ExtraSlots";
        internal const string ExtendedPlayerInventory = "aedenthorn.ExtendedPlayerInventory";
        internal const string ComfyQuickSlots = "com.bruce.valheim.comfyquickslots";

        // <summary>The module the bundle created; null before that.</summary>
        private static Module current;

        internal Module()
        {
            current = this;
        }

        internal override string Id { get { return Name; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }
        internal override bool OneSectionInBundle { get { return false; } }
        internal override string EnabledDescription { get { return "Turns the mod on or off. Off closes its window at once, its keys and picks do nothing, and no chest is touched; your saved loadouts stay saved. On brings it all back."; } }
        internal override string SwitchedOffNote { get { return "Its window doesn't open, and no chest is touched. Saved loadouts stay saved."; } }
        internal override string UpdateTask { get { return "running its window and the equip under way"; } }
        internal override string LateUpdateTask { get { return "drawing its marks after each frame"; } }

        // <summary>The bundle's logger.</summary>
        internal static ManualLogSource Log { get { return current.Host.Log; } }

        // <summary>
        // Writes a warning to the bundle's log; does nothing before the module
        // has a host.
        // </summary>
        internal static void Warn(string text)
        {
            current?.Host?.Log?.LogWarning(text);
        }

        private const string RivalMark = "rival:";

        // <summary>
        // The bundle's switch; off until the module exists and has a host.
        // </summary>
        internal new static bool IsOn
        {
            get { return current != null && current.Host != null && current.Host.IsOn; }
        }

        // <summary>
        // Runs work under the bundle's guard, which deals with what goes wrong
        // in it.
        // </summary>
        internal new static void Guard(string task, Action work)
        {
            current.Host.Guard(task, work);
        }

        internal override void BindSettings(ModuleSettings settings)
        {
            Settings.Bind(settings);
        }

        // <summary>
        // Names the rival mods ('rival:'-prefixed) that keep this module off,
        // apart from the game parts that weren't found.
        // </summary>
        internal override string DescribeMissing(IList<string> missing)
        {
            List<string> mods = new List<string>();
            List<string> parts = new List<string>();

            foreach (var name in missing)
            {
                if (name.StartsWith(RivalMark, StringComparison.Ordinal))
                {
                    mods.Add(name.Substring(RivalMark.Length));
                }
                else
                {
                    parts.Add(name);
                }
            }

            if (mods.Count == 0) return base.DescribeMissing(missing);

            string list = string.Join(" and ", mods);
            bool one = mods.Count == 1;

            string text = list + " give" + (one ? "s" : "") + " your inventory rows or slots of "
                + (one ? "its" : "their") + " own, which Outfitter doesn't know: "
                + "it would take armour off those slots and put it away at every equip, so it stays off while " + list
                + (one ? " is" : " are") + " installed.";

            if (parts.Count > 0)
            {
                text += " The game has also changed, and these parts were not found: " + string.Join(", ", parts) + ".";
            }

            return text + " " + SwitchedOffNote;
        }

        // A rival mod adds inventory rows or equipment slots of its own that
        // this mod doesn't know about, and it would take armour off those
        // slots and put it away at every equip.
        private static readonly (string Guid, string Name)[] Rivals =
        {
            (AzuExtendedPlayerInventory, "AzuExtendedPlayerInventory"),
            (ExtraSlots, "ExtraSlots"),
            (ExtendedPlayerInventory, "Extended Player Inventory"),
            (ComfyQuickSlots, "ComfyQuickSlots"),
        };

        internal static readonly ChestUser Chests = new ChestUser(
            Name,
            () => Log,
            (task, work) => Guard(task, work),
            () => IsOn,
            // Read per chest: nothing is cached, so the slider and any
            // rewritten cfg take effect on the next search.
            null,
            () => Settings.Range == null ? 0f : ChestSettings.RangeOf(Settings.Range));

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            foreach (var (guid, label) in Rivals)
            {
                if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo plugin)
                    && plugin?.Instance != null)
                {
                    missing.Add(RivalMark + label);
                }
            }

            ChestHooks.Resolve(missing, Chests);

            ItemMarks.Resolve(missingOptional, null);

            GameHooks.Resolve(missing, missingOptional);

            // EAQS's calls, found once its plugin is loaded. Not missing:
            // without them loadouts fit as before.
            Eaqs.Find(Log);

            // The settings list's rebuild; null when Jotunn can't give it.
            Folds.RebuildList = ManagerLink.Rebuild();

            // The equip asks its questions through the window's popup, and
            // closes them there.
            Equip.Outfit.Ask = Window.Popup.Ask;
            Equip.Outfit.AskList = Window.Popup.AskList;
            Equip.Outfit.Dismiss = Window.Popup.CloseIf;

            Stands.Stands.Resolve(missing, missingOptional);
        }

        // <summary>
        // Every frame: the chests' claims, the folds, the loadout store, the
        // window, the equip under way and the stands, in that order.
        // </summary>
        internal override void Update()
        {
            ChestClaims.Tick();
            Folds.Tick();
            Loadouts.Store.Tick();

            Window.LoadoutWindow.Update();
            Equip.Outfit.Tick();
            Stands.Stands.Update();
        }

        // <summary>
        // What to undo when the world ends: the window and its parts close, the
        // equip under way is abandoned, held chests are let go, and the stands
        // undo their own.
        // </summary>
        internal override IEnumerable<Action> UndoSteps
        {
            get
            {
                return new Action[]
                {
                    Window.LoadoutWindow.Close,
                    Window.Popup.Close,
                    Window.Drawer.Forget,
                    Window.InventoryPanel.Forget,
                    Window.Tips.Forget,
                    Window.FoodPanel.Forget,
                    Window.StandPanel.Forget,
                    Window.Drag.Cancel,
                    Window.StandMenu.Close,
                    Window.Picks.HideFrames,
                    Equip.Outfit.Abandon,
                    ChestClaims.ReleaseHolds,
                }.Concat(Stands.Stands.UndoSteps);
            }
        }
    }
}
