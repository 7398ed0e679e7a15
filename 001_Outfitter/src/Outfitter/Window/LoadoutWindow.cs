/*
 * A static window that lets the local player browse, edit, share and equip saved loadouts, with
 * one optional side panel. Update runs every frame: it drives the pop-up and tips, handles the
 * window key and Esc, and while open calls Refresh. Refresh rebuilds the equip preview on a
 * one-second tick or when the loadout or mode changes, refreshes the side panels, and redraws the
 * list and grid only when their text keys change. Looks then sets every button's state. Edits go
 * through Apply and Save, and a refused edit's reason lands on the status line. Build must run
 * before Show uses root, and Show calls it whenever root is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Stands;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    /// <summary>
    /// Outfitter's window: the loadouts on the left, the one picked in its places, what can be done with
    /// it, and one panel beside it (the nearby items, my inventory, a food slot or the stand's slots).
    /// Opened by the window key, at a stand with a bar for that stand; Esc or the key again closes it.
    /// </summary>
    internal static class LoadoutWindow
    {
        /// <summary>
        /// Which single panel sits beside the window. None shows no panel. Food is kept apart
        /// because the food panel is opened for one cell, and closing it returns to the panel shown
        /// before it.
        /// </summary>
        private enum Side { None, Drawer, Inventory, Food, Stand }

        /// <summary>
        /// Layout sizes in pixels. SlowEvery is in seconds: the preview, the list's notes and the
        /// stand bar are rebuilt at most this often, unless nextSlow is reset to 0 to force it
        /// sooner.
        /// </summary>
        private const float Width = 900f;
        private const float Height = 760f;
        private const float ListX = 20f;
        private const float ListY = 96f;
        private const float GridX = 290f;
        private const float GridRoom = 440f;
        private const float BesideX = 716f;
        private const float SlowEvery = 1f;

        /// <summary>
        /// Modifier keys checked by KeyDown. Any of them held that is not part of the shortcut
        /// blocks it, so a shortcut of F7 alone does not fire while Shift is held.
        /// </summary>
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.AltGr
        };

        /// <summary>
        /// Indexed by the equip mode cast to int in Build, so entry 0 labels mode 0, and so on. The
        /// order must follow EquipMode's values.
        /// </summary>
        private static readonly string[] ModeNames = { "Fully replace", "Swap gear only", "Swap gear, add the rest" };

        /// <summary>
        /// Null until Build. It is tested with Unity's object truth test, so a destroyed window
        /// object also counts as missing.
        /// </summary>
        private static GameObject root;
        private static RectTransform list;
        private static GridView grid;
        private static GameObject standBar;
        private static Text standName, standLoadout, hoverLine, weightLine, statusLine;
        private static InputField countBox;
        private static Button saveNew, newEmpty, rename, delete, up, down, moveToStand, worn, displayed, makeFood, highlightCells, copyCells, paste,
            equip, favourites, copyCode, pasteCode, copyText, pasteText, nearby, inventory, standSlots, renameStand, unassign, personal, assign;
        /// <summary>
        /// One button per ModeNames entry, filled in Build and lit in Looks for the current mode.
        /// </summary>
        private static readonly Button[] modes = new Button[3];

        /// <summary>
        /// Set when Esc closes the window. The game's input is then released at the start of the
        /// next Update rather than in the same frame.
        /// </summary>
        private static bool releaseNextFrame;
        /// <summary>
        /// Remembers a shortcut whose reading threw, so it is not retried and warned about every
        /// frame. A different key value in the setting clears this.
        /// </summary>
        private static bool keyFailed;
        private static KeyboardShortcut failedKey;
        /// <summary>
        /// The pick is kept as an id, not a Loadout. Selected looks it up in the store each time,
        /// so a saved copy replaces the old object without stale references.
        /// </summary>
        private static string selectedId;
        /// <summary>
        /// Grid coordinates of the picked and hovered cells. Null means none.
        /// </summary>
        private static Vector2i? selectedCell;
        private static Vector2i? hoveredCell;
        /// <summary>
        /// Highlighted cells of the picked loadout. markedVersion is bumped on every change, so
        /// DrawGrid's key notices changes that the set itself would not show as text.
        /// </summary>
        private static readonly HashSet<Vector2i> marked = new HashSet<Vector2i>();
        private static int markedVersion;
        private static bool highlight;
        /// <summary>
        /// The stand the window was opened at, shown in the stand bar. It is dropped in Refresh
        /// once the stand is no longer valid.
        /// </summary>
        private static IStand barStand;
        /// <summary>
        /// lastSide is the panel shown at the last close, for the AsILeftIt opening. beforeFood is
        /// the panel to return to when the food panel is done.
        /// </summary>
        private static Side lastSide, beforeFood;
        /// <summary>
        /// The equip mode picked with the mode buttons. Show resets it from Settings.Mode each
        /// time, and it only counts while AskMode is on.
        /// </summary>
        private static EquipMode mode;
        private static string status = string.Empty;
        /// <summary>
        /// The player's grid shape, taken again on every Refresh.
        /// </summary>
        private static GridShape shape;
        /// <summary>
        /// Cached equip preview. planFor and planMode record what it was built for. planVersion
        /// goes up on every rebuild and is part of the grid's redraw key.
        /// </summary>
        private static EquipPlan plan;
        private static Loadout planFor;
        private static EquipMode planMode;
        private static int planVersion;
        /// <summary>
        /// Unscaled time of the next slow tick. Setting it to 0 makes the next Refresh a slow one.
        /// </summary>
        private static float nextSlow;
        /// <summary>
        /// Text keys of what the grid and list last drew. Null forces a redraw.
        /// </summary>
        private static string gridShown, listShown;
        /// <summary>
        /// Text of each list row, built for Store.Version rowsFor. The value -1 forces the rows to
        /// be rebuilt.
        /// </summary>
        private static List<string> rowTexts = new List<string>();
        private static int rowsFor = -1;

        internal static bool Open { get; private set; }

        private static Func<string, ItemDrop.ItemData> TemplateOf => LoadoutEdit.TemplateOf;

        /// <summary>
        /// Null when nothing is picked, or when the picked id is no longer in the store.
        /// </summary>
        private static Loadout Selected => selectedId == null ? null : Store.Find(selectedId);

        /// <summary>Every frame, open or shut: the pop-up, the tips, the window key and Esc, and while open the window's parts.</summary>
        internal static void Update()
        {
            // Its result is used as "Esc already taken", so the same press does not also close the
            // window or count as the window key below.
            bool escUsed = Popup.Update();
            Tips.Update(Open, Popup.Showing);
            // Releases the input that an Esc close left blocked in the frame before.
            if (releaseNextFrame)
            {
                releaseNextFrame = false;
                GUIManager.BlockInput(false);
            }

            Player player = Player.m_localPlayer;
            // The window closes when the module is switched off, when there is no local player, or
            // when the window object was destroyed while it was open.
            if (!Module.IsOn || player == null || (Open && !root))
            {
                if (Open)
                {
                    Close();
                }
                return;
            }

            // The window key toggles the window only when no pop-up is up, no text field is being
            // typed into, and Esc was not taken. Opening passes the stand being pointed at, or
            // null.
            if (!escUsed && !Popup.Showing && !Ui.Typing() && KeyDown())
            {
                if (Open)
                {
                    Close();
                }
                else
                {
                    Show(StandAt());
                }
            }
            else if (Open && !escUsed && ZInput.GetKeyDown(KeyCode.Escape))
            {
                // With the stand menu up, the first Esc closes only that menu, and a second Esc
                // closes the window.
                if (StandMenu.Showing)
                {
                    StandMenu.Close();
                }
                else
                {
                    Shut(true);
                }
            }

            // Open is checked again because the key or Esc may have just closed the window in this
            // frame.
            if (Open)
            {
                Refresh(player);
            }
        }

        /// <summary>
        /// For callers outside the window. The input is released at once, not a frame later.
        /// </summary>
        internal static void Close()
        {
            Shut(false);
        }

        /// <summary>Closes it; after Esc the game's input is released a frame later, as the pop-up does.</summary>
        private static void Shut(bool byEscape)
        {
            // The panels are hidden and root is made inactive whether or not the window was open,
            // so a call while already closed leaves nothing shown.
            StandMenu.Close();
            Drag.Cancel();
            if (Open)
            {
                // When the food panel is up, the panel before it is remembered instead. ShowSide
                // cannot open the food panel, because that panel needs a cell.
                lastSide = Shown() == Side.Food ? beforeFood : Shown();
            }
            Drawer.SetShown(false);
            InventoryPanel.SetShown(false);
            FoodPanel.Hide();
            StandPanel.SetShown(false);
            if (root)
            {
                root.SetActive(false);
            }
            // The window's area returns to its base size, without the side panel's width.
            Ui.Content = new Vector2(Width, Height);
            if (Open)
            {
                Open = false;
                // After Esc, input stays blocked until the next Update. The early return keeps the
                // release below from running now.
                if (byEscape)
                {
                    releaseNextFrame = true;
                    return;
                }
                GUIManager.BlockInput(false);
            }
            // A close that is not by Esc, while an Esc release is still pending, releases the
            // input now and clears the flag, so it is not released twice.
            if (releaseNextFrame)
            {
                releaseNextFrame = false;
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>The window key with only its own modifiers held; a key that can't be read stays off until it's changed.</summary>
        private static bool KeyDown()
        {
            // With no setting, the key is Empty. Its MainKey is then None, so nothing fires.
            KeyboardShortcut key = Settings.WindowKey != null ? Settings.WindowKey.Value : KeyboardShortcut.Empty;
            // The same key that failed before is skipped. Any change to the setting gives a key
            // that is not Equal to failedKey, so it gets read again.
            if (key.MainKey == KeyCode.None || (keyFailed && key.Equals(failedKey)))
            {
                return false;
            }
            keyFailed = false;
            try
            {
                // The main key must go down this frame and every modifier of the shortcut must be
                // held.
                if (!ZInput.GetKeyDown(key.MainKey, false) || key.Modifiers.Any(modifier => !ZInput.GetKey(modifier, false)))
                {
                    return false;
                }
                // A held modifier outside the shortcut rejects it. For example, Ctrl+F7 passes
                // with Ctrl held but fails with Shift held too. A main key that is itself a
                // modifier is not counted against itself.
                return !ModifierKeys.Any(other => other != key.MainKey && !key.Modifiers.Contains(other) && ZInput.GetKey(other, false));
            }
            catch (Exception problem)
            {
                // Whatever the read throws, the key is remembered and one warning is logged. Until
                // the setting changes, the key does nothing.
                keyFailed = true;
                failedKey = key;
                Module.Warn($"The window key {key} can't be read ({problem.Message}); it does nothing until it's changed.");
                return false;
            }
        }

        /// <summary>The stand the window opens at: the one pointed at, when the stand key setting allows and it may be used.</summary>
        private static IStand StandAt()
        {
            // A stand is only used when the stand key setting is on and stands are active.
            // Otherwise the window opens without a stand bar.
            if (StandSettings.PanelKey == null || !StandSettings.PanelKey.Value || !Stands.Stands.Active)
            {
                return null;
            }
            IStand stand = Stands.Stands.Hovered();
            // The hovered stand must be valid and pass StillMayUse. Otherwise null is returned and
            // the window opens without a stand.
            return stand != null && stand.Valid && StandJob.StillMayUse(stand) ? stand : null;
        }

        private static void Show(IStand stand)
        {
            // Built on the first Show, and again whenever root was destroyed.
            if (!root)
            {
                Build();
            }
            root.SetActive(true);
            Open = true;
            // The game's input stays blocked while the window is open, and Shut releases it.
            GUIManager.BlockInput(true);
            mode = Settings.Mode.Value;
            barStand = stand;
            // A pick whose loadout is gone from the store is dropped.
            if (Selected == null)
            {
                selectedId = null;
            }
            // Opened at a stand: if the stand holds a loadout that is in the local store, that
            // loadout is picked.
            if (stand != null)
            {
                StandMark mark = StandMark.Read(stand);
                Loadout held = mark.Marked ? StandLoadouts.Of(mark, Stands.Stands.Me(), out bool mine) : null;
                if (held != null && Store.Find(held.Id) != null)
                {
                    Select(held.Id);
                }
            }
            // The panel to open with. It is the stand panel at a stand; otherwise it follows
            // DrawerOpening. AsILeftIt uses lastSide, which Shut never sets to Food. Any other
            // value opens no panel.
            DrawerOpens opens = Settings.DrawerOpening.Value;
            ShowSide(stand != null ? Side.Stand
                : opens == DrawerOpens.Always ? Side.Drawer
                : opens == DrawerOpens.AlwaysMyInventory ? Side.Inventory
                : opens == DrawerOpens.AsILeftIt ? lastSide : Side.None);
            // Nulled keys, rowsFor -1 and nextSlow 0 make the first Refresh redraw everything and
            // rebuild the preview.
            gridShown = listShown = null;
            rowsFor = -1;
            nextSlow = 0f;
        }

        private static Side Shown()
        {
            // Checked in this order, and the first panel found shown wins. ShowSide keeps at most
            // one of the drawer, inventory and stand panels shown.
            return Drawer.Shown ? Side.Drawer : InventoryPanel.Shown ? Side.Inventory : FoodPanel.Shown ? Side.Food
                : StandPanel.Shown ? Side.Stand : Side.None;
        }

        private static void ShowSide(Side side)
        {
            // Asking for Food hides the other three and leaves the food panel as it is. Asking for
            // anything else hides the food panel. Only a panel whose state differs is switched.
            if (side != Side.Food)
            {
                FoodPanel.Hide();
            }
            if (Drawer.Shown != (side == Side.Drawer))
            {
                Drawer.SetShown(side == Side.Drawer);
            }
            if (InventoryPanel.Shown != (side == Side.Inventory))
            {
                InventoryPanel.SetShown(side == Side.Inventory);
            }
            if (StandPanel.Shown != (side == Side.Stand))
            {
                StandPanel.SetShown(side == Side.Stand);
            }
        }

        private static void Toggle(Side side)
        {
            // Pressing the button of the panel already shown hides it, so each panel button works
            // as a toggle.
            ShowSide(Shown() == side ? Side.None : side);
        }

        private static void Select(string id)
        {
            // Changing loadout clears the picked cell and the highlights, since cells of one
            // loadout do not carry over to another.
            if (selectedId != id)
            {
                selectedCell = null;
                marked.Clear();
                markedVersion++;
            }
            selectedId = id;
        }

        /// <summary>
        /// Order matters: the preview is made first, so the panels, the grid and the weight line
        /// all use the same plan. Then the size is set, then the list and grid are drawn, and Looks
        /// runs last on the state they leave.
        /// </summary>
        private static void Refresh(Player player)
        {
            Loadout loadout = Selected;
            shape = GameHooks.Shape(player);
            float now = Time.unscaledTime;
            // A slow tick comes once per SlowEvery. For example, at now = 10.3 with nextSlow = 10,
            // this frame is slow and the next slow tick is at 11.3.
            bool slow = now >= nextSlow;
            if (slow)
            {
                nextSlow = now + SlowEvery;
            }
            // The window's mode applies only while AskMode is on. Otherwise the setting's mode is
            // used.
            EquipMode modeNow = Settings.AskMode.Value ? mode : Settings.Mode.Value;
            if (loadout == null)
            {
                plan = null;
                planFor = null;
            }
            else if (slow || loadout != planFor || modeNow != planMode)
            {
                EquipRequest request = new EquipRequest { Loadout = loadout, Mode = modeNow };
                StandJob.PreviewRequest(request);
                plan = Outfit.Preview(request);
                planFor = loadout;
                planMode = modeNow;
                // The new version makes DrawGrid redraw, so the cells marked as missing follow the
                // new plan.
                planVersion++;
            }

            Drawer.Refresh(player);
            InventoryPanel.Refresh(player, Picks.Version);
            FoodPanel.Refresh(loadout, shape, plan, NowOf);
            // A stand that has become invalid is dropped. DrawBar then hides the bar on the next
            // slow tick.
            if (barStand != null && !barStand.Valid)
            {
                barStand = null;
            }
            StandPanel.Refresh(loadout, barStand);

            Side side = Shown();
            // The window widens by Drawer.Width whenever any side panel is shown, the food panel
            // included.
            Ui.Content = new Vector2(side == Side.None ? Width : Width + Drawer.Width, Height);
            ((RectTransform)root.transform).sizeDelta = Ui.Content;
            Ui.FitCanvas();

            // Called every frame, but DrawList returns early unless its rows or selection changed.
            // The stand bar is only redrawn on slow ticks.
            DrawList(player, slow);
            DrawGrid(loadout);
            if (slow)
            {
                DrawBar();
            }
            Looks(loadout, side);
        }

        /// <summary>The food a slot would take now, by the latest preview.</summary>
        private static string NowOf(LoadoutItem slot)
        {
            // Handed to FoodPanel as its line for a food slot. It is null before any preview
            // exists.
            if (plan == null)
            {
                return null;
            }
            ItemDrop.ItemData food = plan.FoodFor(slot);
            return food == null ? "Now: no food nearby fits it." : "Now: " + Messages.Localize(food.m_shared.m_name) + " would fill it.";
        }

        private static void Build()
        {
            // Built once a world: what was highlighted or said in the last one is gone.
            highlight = false;
            marked.Clear();
            status = string.Empty;
            // The window is centred on the canvas by its anchors and pivot.
            root = Ui.Box("Outfitter_Window", Ui.CanvasRoot(), 0f, 0f, Width, Height);
            RectTransform area = (RectTransform)root.transform;
            area.anchorMin = area.anchorMax = area.pivot = new Vector2(0.5f, 0.5f);
            area.anchoredPosition = Vector2.zero;
            GameObject panel = GUIManager.Instance.CreateWoodpanel(root.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, Width, Height, false);
            panel.name = "Outfitter_Loadouts";
            Ui.Place(panel, 0f, 0f, Width, Height);
            Transform p = panel.transform;

            Ui.Label(p, "Outfitter", 20f, 12f, 300f, 34f, 22, TextAnchor.MiddleLeft, Ui.Orange, bold: true);

            // The stand bar: the stand the window was opened at.
            standBar = Ui.Box("Outfitter_StandBar", p, 0f, 50f, Width, 36f);
            // The bar is hidden until DrawBar finds a stand to show.
            Transform bar = standBar.transform;
            standName = Ui.Label(bar, string.Empty, 20f, 0f, 200f, 32f, 15, TextAnchor.MiddleLeft, Ui.Orange, bold: true);
            // The stand buttons read barStand when clicked, not when built, so they act on
            // whichever stand the window was last opened at.
            renameStand = Make(bar, "Rename stand", 224f, 0f, 130f, "renaming a stand", () => StandEdits.AskRename(barStand), "Names this armour stand.");
            standLoadout = Ui.Label(bar, string.Empty, 360f, 0f, 180f, 32f, 14, TextAnchor.MiddleLeft, Ui.Plain);
            unassign = Make(bar, "Unassign", 544f, 0f, 100f, "unassigning a stand", () => StandEdits.Unassign(barStand),
                "Makes it an ordinary stand again: the loadout stays in your list, its gear on the stand.");
            personal = Make(bar, "Personal", 648f, 0f, 100f, "making a stand personal", () => StandEdits.TogglePersonal(barStand), null);
            // The help is worked out on each hover: the reason the stand can't be toggled, or the
            // plain text when there is none.
            Ui.Help(personal, () => barStand != null ? StandPersonal.WhyNotToggle(barStand) ?? "Makes the stand yours alone, or everyone's again." : string.Empty);
            assign = Make(bar, "Assign to stand", 752f, 0f, 128f, "assigning a loadout to a stand", () => StandEdits.Assign(barStand, Selected),
                "Puts the loadout picked on the left on this stand.");
            standBar.SetActive(false);

            // The loadouts, and what is done with them.
            list = Ui.Scroll("Outfitter_LoadoutList", p, ListX, ListY, 250f, 456f);
            saveNew = Make(p, "Save new", 20f, 560f, 122f, "saving a new loadout", SaveNew, null);
            // The help text is chosen in this order: store full, store not writable, then picked
            // cells only or everything.
            Ui.Help(saveNew, () => Store.Full ? Store.FullWords : !Store.Writable ? Store.WhyNotWritable
                : Settings.SaveOnlyPicked.Value && Picks.Count > 0 ? "Saves the picked cells of your inventory as a new loadout." : "Saves everything you carry and wear as a new loadout.");
            newEmpty = Make(p, "New empty", 148f, 560f, 122f, "making an empty loadout", NewEmpty, "A new loadout with nothing in it, to fill here.");
            rename = Make(p, "Rename", 20f, 596f, 122f, "renaming a loadout", Rename, "Renames the loadout picked.");
            delete = Make(p, "Delete", 148f, 596f, 122f, "deleting a loadout", Delete, "Deletes the loadout picked, after asking.");
            up = Make(p, "Up", 20f, 632f, 122f, "moving a loadout up", () => Move(-1), "Moves it up the list.");
            down = Make(p, "Down", 148f, 632f, 122f, "moving a loadout down", () => Move(1), "Moves it down the list.");
            moveToStand = Make(p, "Move to stand…", 20f, 668f, 250f, "moving a loadout to a stand", MoveMenu,
                "Puts the loadout on another stand near you, or takes it off its stand.");

            // The loadout in its places.
            grid = new GridView(p, GridX, ListY);
            // The grid reports clicks, hovers, drag starts and wheel turns on cells back into this
            // window.
            grid.Clicked = Clicked;
            grid.Hovered = cell => hoveredCell = cell;
            grid.DragFrom = DragFrom;
            // The wheel over a cell picks that cell and changes its count by the notches. For
            // example, a count of 5 scrolled up two notches asks SetCount for 7, and SetCount sets
            // the limits.
            grid.Scrolled = (cell, notches) =>
            {
                LoadoutItem item = At(cell);
                selectedCell = cell;
                if (item != null)
                {
                    Apply(LoadoutEdit.SetCount(Selected, shape, cell.x, cell.y, item.Count + notches, TemplateOf(item.Prefab)), null);
                }
            };
            hoverLine = Ui.Label(p, string.Empty, GridX, 542f, 590f, 24f, 14, TextAnchor.MiddleLeft, Ui.Plain);

            // Beside the grid: the cell picked.
            Ui.Label(p, "Count", BesideX, 96f, 60f, 30f, 15, TextAnchor.MiddleLeft, Ui.Plain);
            GameObject box = GUIManager.Instance.CreateInputField(p, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.IntegerNumber, "-", 15, 100f, 30f);
            Ui.Place(box, BesideX + 64f, 96f, 100f, 30f);
            countBox = box.GetComponent<InputField>();
            // At most four characters, so the box holds at most 9999 or -999.
            countBox.characterLimit = 4;
            // Applied when editing ends, through Module.Guard, so a throw is logged instead of
            // escaping the UI event.
            countBox.onEndEdit.AddListener(text => Module.Guard("setting a count", () => CountTyped(text)));
            worn = Make(p, "Worn", BesideX, 132f, 164f, "wearing an item", Worn,
                "Whether the loadout wears the item in the cell picked, or only carries it.");
            displayed = Make(p, "Displayed", BesideX, 168f, 164f, "showing an item on a stand", () =>
            {
                LoadoutItem item = Picked();
                // Food cells and an empty pick pass null to Apply. With no reason given, that
                // changes nothing and says nothing.
                Apply(item != null && item.Food == null ? LoadoutEdit.SetShown(Selected, shape, selectedCell.Value.x, selectedCell.Value.y, !item.Displayed) : null, null);
            }, "Whether the item in the cell picked shows on the loadout's armour stand.");
            makeFood = Make(p, "Make a food slot", BesideX, 204f, 164f, "making a food slot", MakeFoodSlot,
                "Makes the cell picked a food slot: it takes the food its rule finds nearby at each equip.");
            highlightCells = Make(p, "Highlight cells", BesideX, 250f, 164f, "highlighting cells", () =>
            {
                // Switching either way clears the marks, so highlighting always starts from none.
                highlight = !highlight;
                marked.Clear();
                markedVersion++;
            }, "While it's on, a click on a cell highlights it (again to take it off), here and in My inventory: then Copy cells.");
            copyCells = Make(p, "Copy cells", BesideX, 286f, 164f, "copying cells", CopyCells,
                "Copies the highlighted cells of the loadout (or, with none, of your inventory), to paste into a loadout.");
            paste = Make(p, "Paste", BesideX, 322f, 164f, "pasting cells", () =>
            {
                // Pastes the copied items into the picked loadout. A refusal's reason comes back
                // through why.
                Apply(CellClipboard.Paste(Selected, shape, CellClipboard.Items(), TemplateOf, out string why), why);
            }, null);
            Ui.Help(paste, () => CellClipboard.Count == 0 ? "Nothing is copied yet."
                : "Pastes " + CellClipboard.Count + " copied cell" + (CellClipboard.Count == 1 ? string.Empty : "s")
                    + (CellClipboard.From.Length > 0 ? " (from " + CellClipboard.From + ")" : string.Empty) + " into the loadout picked.");

            // Equip, the modes, and what the equip would do.
            equip = Make(p, "Equip", GridX, 572f, 100f, "equipping a loadout", Equip, "Puts the loadout picked on, from the chests nearby.");
            // Positions and widths of the three mode buttons. each is a fresh copy per pass, so
            // every button's action sets its own mode.
            float[] at = { 396f, 550f, 704f };
            float[] wide = { 150f, 150f, 176f };
            for (int index = 0; index < 3; index++)
            {
                EquipMode each = (EquipMode)index;
                modes[index] = Make(p, ModeNames[index], at[index], 572f, wide[index], "choosing the equip mode", () => mode = each, null);
            }
            Ui.Help(modes[0], "Everything you carry that the loadout doesn't hold goes into the chests nearby.");
            Ui.Help(modes[1], "Only gear changes; the rest of your inventory stays as it is.");
            Ui.Help(modes[2], "The gear changes, and the loadout's other items come too.");
            favourites = Make(p, "Favourites go too", GridX, 608f, 180f, "switching favourites", () =>
            {
                Loadout loadout = Selected;
                Loadout copy = loadout.Clone();
                // An unset FavouritesGo follows the setting. The toggle stores the opposite of the
                // value in effect; for example, unset with the setting true becomes false.
                copy.FavouritesGo = !(loadout.FavouritesGo ?? Settings.FavouritesGo.Value);
                Save(copy);
            }, "Lit: putting this loadout on puts your favourites away like any other item.");
            weightLine = Ui.Label(p, string.Empty, 480f, 608f, 400f, 30f, 14, TextAnchor.MiddleLeft, Ui.Quiet);

            // Sharing.
            copyCode = Make(p, "Copy code", GridX, 644f, 140f, "copying a share code", () =>
            {
                Loadout loadout = Selected;
                GUIUtility.systemCopyBuffer = Codes.Write(loadout);
                status = "The code of " + loadout.Name + " is on the clipboard.";
            }, "Copies the loadout as a code to paste to a friend.");
            pasteCode = Make(p, "Paste code", 434f, 644f, 140f, "pasting a share code", () =>
            {
                Loadout read = Codes.Read(GUIUtility.systemCopyBuffer, out string why);
                // A read that fails gives null. The message then tells apart a code that was found
                // but rejected from a clipboard with no code at all.
                Loadout saved = Apply(read, why != null ? "That code can't be pasted: " + why + "." : "The clipboard holds no share code.");
                if (saved != null)
                {
                    Select(saved.Id);
                    status = saved.Name + " is pasted as a new loadout.";
                }
            }, "Pastes a friend's code from the clipboard as a new loadout.");
            copyText = Make(p, "Copy as text", 578f, 644f, 146f, "copying a loadout as text", () =>
            {
                Loadout loadout = Selected;
                GUIUtility.systemCopyBuffer = LoadoutText.Write(new[] { loadout });
                status = loadout.Name + " is on the clipboard as text.";
            }, "Copies the loadout as text, every item on a line.");
            pasteText = Make(p, "Paste text", 728f, 644f, 152f, "pasting loadouts as text", PasteText, "Pastes loadouts copied as text as new loadouts.");

            // The panel beside the window.
            nearby = Make(p, "Show nearby items", GridX, 680f, 190f, "showing the nearby items", () => Toggle(Side.Drawer),
                "What the chests nearby hold, to drag into the loadout's cells.");
            inventory = Make(p, "Show my inventory", 484f, 680f, 190f, "showing my inventory", () => Toggle(Side.Inventory),
                "Your own inventory, to drag a cell into the loadout or highlight cells.");
            standSlots = Make(p, "Stand slots", 678f, 680f, 202f, "showing a stand's slots", () => Toggle(Side.Stand),
                "Which place of an armour stand each piece of the loadout takes.");
            statusLine = Ui.Label(p, string.Empty, 20f, 714f, 860f, 38f, 14, TextAnchor.UpperLeft, Ui.Plain);

            // The side panels are built at x = Width, to the right of the window's own area.
            Drawer.Build(root.transform, Width, 0f);
            InventoryPanel.Build(root.transform, Width, 0f, Height);
            FoodPanel.Build(root.transform, Width, 0f, Height);
            StandPanel.Build(root.transform, Width, 0f, Height);

            Drag.DroppedOnCell = Dropped;
            // A loadout cell dragged out of the grid is removed from the loadout. Drawer and
            // inventory items dropped elsewhere do nothing.
            Drag.DroppedElsewhere = item =>
            {
                if (item.FromCell is Vector2i from)
                {
                    Apply(LoadoutEdit.Remove(Selected, shape, from.x, from.y), null);
                }
            };
            Drag.Clicked = DrawerClicked;
            // Clicking to highlight inventory cells is off when cells are picked by a held key and
            // clicks.
            InventoryPanel.Highlighting = () => highlight && Settings.Picking.Value != PickingCells.HeldKeyAndClicks;
            InventoryPanel.Clicked = cell =>
            {
                if (InventoryPanel.Highlighting())
                {
                    Picks.Toggle(cell);
                }
            };
            FoodPanel.Changed = (cell, rule) => Apply(LoadoutEdit.SetFoodRule(Selected, shape, cell.x, cell.y, rule, out string why), why);
            // Returns to the panel that was shown before the food panel opened.
            FoodPanel.Done = () =>
            {
                FoodPanel.Hide();
                ShowSide(beforeFood);
            };
            StandPanel.Hidden = () => StandPanel.SetShown(false);
            // Root is built inactive; Show activates it.
            root.SetActive(false);
        }

        private static Button Make(Transform parent, string label, float x, float y, float w, string task, Action act, string help)
        {
            // Every button is 30 high, and its action runs under Module.Guard with the task words
            // in the error log.
            Button button = Ui.Button(parent, label, x, y, w, 30f, () => Module.Guard(task, act));
            if (help != null)
            {
                Ui.Help(button, help);
            }
            return button;
        }

        private static LoadoutItem At(Vector2i cell)
        {
            Loadout loadout = Selected;
            // Null without a pick or a shape. Otherwise it is the loadout's item at that cell, as
            // LoadoutEdit finds it.
            return loadout != null && shape != null ? LoadoutEdit.At(loadout, shape, cell.x, cell.y) : null;
        }

        /// <summary>Saves a changed loadout; the status says why when that fails. Returns the one saved.</summary>
        private static Loadout Save(Loadout loadout)
        {
            // Returns the store's copy, found again by id, rather than the object passed in.
            if (Store.Save(loadout))
            {
                return Store.Find(loadout.Id);
            }
            status = Store.WhyNotSaved;
            return null;
        }

        /// <summary>An edit's result saved, or its why on the status line.</summary>
        private static Loadout Apply(Loadout changed, string why)
        {
            // A null change means the edit was refused. A null why means it was refused without a
            // message, and the status line is left alone.
            if (changed == null)
            {
                if (why != null)
                {
                    status = why;
                }
                return null;
            }
            return Save(changed);
        }

        /// <summary>The item in the cell picked; null with none.</summary>
        private static LoadoutItem Picked()
        {
            return selectedCell is Vector2i cell ? At(cell) : null;
        }

        private static void Worn()
        {
            LoadoutItem item = Picked();
            if (item != null)
            {
                Vector2i cell = selectedCell.Value;
                // Toggles wearing: an item worn as None is asked to be worn, and any other is
                // asked to be only carried.
                Apply(LoadoutEdit.SetWorn(Selected, shape, cell.x, cell.y, item.Worn == WornAs.None, TemplateOf(item.Prefab), out string why), why);
            }
        }

        private static void CountTyped(string text)
        {
            LoadoutItem item = Picked();
            // Parsed with the invariant culture. Text that is not a number is ignored, and Looks
            // puts the real count back once the box loses focus.
            if (item != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
            {
                Apply(LoadoutEdit.SetCount(Selected, shape, selectedCell.Value.x, selectedCell.Value.y, count, TemplateOf(item.Prefab)), null);
            }
        }

        private static void Clicked(Vector2i cell)
        {
            // A click always picks the cell. In highlight mode it toggles the cell's mark;
            // otherwise a food slot opens its food panel.
            selectedCell = cell;
            if (highlight)
            {
                if (!marked.Remove(cell))
                {
                    marked.Add(cell);
                }
                markedVersion++;
                return;
            }
            LoadoutItem item = At(cell);
            if (item?.Food != null)
            {
                OpenFood(cell);
            }
        }

        private static void OpenFood(Vector2i cell)
        {
            // beforeFood is kept only when coming from another panel, so moving from one food slot
            // to another keeps the first panel to return to.
            if (Shown() != Side.Food)
            {
                beforeFood = Shown();
            }
            ShowSide(Side.None);
            FoodPanel.Open(selectedId, cell);
        }

        private static DragItem DragFrom(Vector2i cell)
        {
            LoadoutItem item = At(cell);
            if (item == null)
            {
                return null;
            }
            ItemDrop.ItemData template = TemplateOf(item.Prefab);
            // FromCell marks this as a drag from the loadout itself, so a drop moves the cell
            // instead of adding a new item.
            return new DragItem
            {
                Prefab = item.Prefab,
                Quality = item.Quality,
                Variant = item.Variant,
                Count = item.Count,
                Sample = template,
                FromCell = cell,
                Icon = IconOf(item, template)
            };
        }

        /// <summary>A drop on a cell: a cell of the loadout moves, a cell of my inventory goes in as that very item, a drawer item as one like it.</summary>
        private static void Dropped(DragItem item, Vector2i cell)
        {
            Loadout loadout = Selected;
            if (loadout == null)
            {
                status = "Pick a loadout on the left first.";
                return;
            }
            string why;
            selectedCell = cell;
            // Whether dropped gear is worn follows the setting for dragged gear.
            bool wear = Settings.GearDragged.Value == DraggedGear.WhenNothingElseIsWornThere;
            if (item.FromCell is Vector2i from)
            {
                // A cell moved within the loadout. The food panel is told of the move only after
                // it has been saved.
                Loadout saved = Apply(LoadoutEdit.Move(loadout, shape, from.x, from.y, cell.x, cell.y, TemplateOf, out why), why);
                if (saved != null)
                {
                    FoodPanel.Moved(saved, shape, from, cell);
                }
            }
            else if (item.Exact != null)
            {
                // An item from the inventory goes in as that very item. Other drags go in as one
                // like the dragged item.
                Apply(CellClipboard.PutExact(loadout, shape, cell.x, cell.y, item.Exact, TemplateOf, wear, out why), why);
            }
            else
            {
                Apply(LoadoutEdit.Put(loadout, shape, cell.x, cell.y, PuttingOf(item), wear, out why), why);
            }
        }

        private static Putting PuttingOf(DragItem item)
        {
            ItemDrop.ItemData template = item.Sample ?? TemplateOf(item.Prefab);
            // The stack is at least 1. The count follows the setting: One gives 1, OneFullStack
            // the full stack, and otherwise the dragged count clamped to 1..stack. For example, 80
            // dragged with a stack of 50 gives 50.
            int stack = template != null ? Math.Max(1, template.m_shared.m_maxStackSize) : 1;
            DraggedStack dragged = Settings.StackDragged.Value;
            return new Putting
            {
                Prefab = item.Prefab,
                Quality = item.Quality,
                Variant = item.Variant,
                Count = dragged == DraggedStack.One ? 1 : dragged == DraggedStack.OneFullStack ? stack : Mathf.Clamp(item.Count, 1, stack),
                Template = template
            };
        }

        /// <summary>A left click on a drawer item puts it in the loadout's first free cell, when the setting says so.</summary>
        private static void DrawerClicked(DragItem item, bool right)
        {
            Loadout loadout = Selected;
            // Only left clicks, only with the FirstFreeCell setting, and only once a shape is
            // known.
            if (right || Settings.DrawerClicks.Value != DrawerClick.FirstFreeCell || shape == null)
            {
                return;
            }
            if (loadout == null)
            {
                status = "Pick a loadout on the left first.";
                return;
            }
            bool wear = Settings.GearDragged.Value == DraggedGear.WhenNothingElseIsWornThere;
            Putting putting = PuttingOf(item);
            if (!LoadoutEdit.FirstFree(loadout, shape, putting.Template, wear, out int x, out int y))
            {
                status = loadout.Name + " has no free cell for it.";
                return;
            }
            selectedCell = new Vector2i(x, y);
            Apply(LoadoutEdit.Put(loadout, shape, x, y, putting, wear, out string why), why);
        }

        private static void SaveNew()
        {
            Player player = Player.m_localPlayer;
            // The player is captured now. The loadout is captured when the name is given, later.
            Popup.Name("Save a new loadout", string.Empty, name =>
            {
                // Only the picked inventory cells are saved when the setting is on and some are
                // picked; otherwise everything carried and worn is saved.
                Loadout made = Settings.SaveOnlyPicked.Value && Picks.Count > 0
                    ? Capture.Cells(player, name, Picks.All())
                    : Capture.Everything(player, name);
                Loadout saved = Save(made);
                if (saved != null)
                {
                    Select(saved.Id);
                    status = saved.Name + " is saved: " + saved.Items.Count + " item" + (saved.Items.Count == 1 ? "." : "s.");
                }
            });
        }

        private static void NewEmpty()
        {
            Player player = Player.m_localPlayer;
            Popup.Name("A new empty loadout", string.Empty, name =>
            {
                Loadout saved = Save(LoadoutEdit.Empty(Store.NewId(), name, player.GetPlayerID(), player.GetPlayerName()));
                if (saved != null)
                {
                    Select(saved.Id);
                    status = saved.Name + " is made: drag items into its cells.";
                }
            });
        }

        private static void Rename()
        {
            // The id is captured, so the rename applies to the loadout picked when it was asked
            // for. If that loadout is deleted in between, the rename is skipped.
            string id = selectedId;
            Popup.Name("Rename the loadout", Selected.Name, name =>
            {
                Loadout loadout = Store.Find(id);
                if (loadout != null)
                {
                    Loadout copy = loadout.Clone();
                    copy.Name = name;
                    Save(copy);
                }
            });
        }

        private static void Delete()
        {
            Loadout loadout = Selected;
            // Captured before asking: the store deletes by id, and the status names the loadout as
            // it was.
            string id = loadout.Id;
            Popup.Ask("Delete " + loadout.Name + "? Its items stay where they are.", "Delete it", "Cancel", yes =>
            {
                if (yes)
                {
                    status = Store.Delete(id) ? loadout.Name + " is deleted." : Store.WhyNotWritable;
                }
            });
        }

        private static void Move(int by)
        {
            // Moves the pick one place by by. Nothing happens when the pick is not in the list. A
            // refusal shows the store's reason.
            int index = Index();
            if (index >= 0 && !Store.Move(selectedId, index + by))
            {
                status = Store.WhyNotWritable;
            }
        }

        private static int Index()
        {
            IReadOnlyList<Loadout> all = Store.All;
            for (int index = 0; index < all.Count; index++)
            {
                if (all[index].Id == selectedId)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>The stands near you to move the loadout onto, and one more line that takes it off its stand.</summary>
        private static void MoveMenu()
        {
            string id = selectedId;
            // Stands sorted by distance, shown as the name, the rounded metres and any loadout
            // held. A line is enabled only for a stand that is usable and not blocked, and each
            // line captures its own stand.
            List<(string line, bool enabled, Action run)> choices = StandEdits.Near(Player.m_localPlayer.transform.position)
                .OrderBy(each => each.Distance)
                .Select(each => (each.Name + " (" + Mathf.RoundToInt(each.Distance) + " m)" + (each.Loadout != null ? ": " + each.Loadout.Name : string.Empty),
                    each.Usable && !each.Blocked, (Action)(() => StandEdits.MoveTo(Store.Find(id), each.Stand))))
                .ToList();
            // The last line is always enabled and takes the loadout off whatever stand holds it.
            choices.Add(("Off its stand", true, () => StandEdits.MoveTo(Store.Find(id), null)));
            // The menu's top sits at y 400, or higher if it would run past the window's bottom.
            // For example, a menu 500 high starts at 760 - 500 = 260.
            StandMenu.Show(root.transform, 20f, Mathf.Min(400f, Height - StandMenu.HeightFor(choices.Count)), "Move " + Selected.Name + " to", choices);
        }

        private static void MakeFoodSlot()
        {
            // Looks shows this button Off when no cell is picked.
            Vector2i cell = selectedCell.Value;
            // Once the food slot is saved, its food panel opens at once so its rule can be set.
            Loadout saved = Apply(LoadoutEdit.MakeFoodSlot(Selected, shape, cell.x, cell.y, Settings.FoodSlotCount.Value, TemplateOf, out string why), why);
            if (saved != null)
            {
                OpenFood(cell);
            }
        }

        private static void CopyCells()
        {
            Loadout loadout = Selected;
            // Copies the highlighted cells of the picked loadout, or, with none, the picked cells
            // of the inventory.
            if (loadout != null && marked.Count > 0)
            {
                CellClipboard.Set(CellClipboard.FromLoadout(loadout, shape, marked), loadout.Name);
            }
            else
            {
                CellClipboard.Set(Capture.Cells(Player.m_localPlayer, string.Empty, Picks.All()).Items, "your inventory");
            }
            status = CellClipboard.Count + " cell" + (CellClipboard.Count == 1 ? " is" : "s are") + " copied from " + CellClipboard.From + ": Paste puts them into a loadout.";
        }

        private static void Equip()
        {
            Loadout loadout = Selected;
            EquipMode modeNow = Settings.AskMode.Value ? mode : Settings.Mode.Value;
            // Once the equip is done, the preview and its weight line are made again at once.
            if (!StandJob.EquipFromWindow(loadout, modeNow, line => { status = line; nextSlow = 0f; })
                && !Outfit.Begin(new EquipRequest { Loadout = loadout, Mode = modeNow }, result => { status = result.Line; nextSlow = 0f; }))
            {
                // Neither the stand job nor Outfit took the request.
                status = "Outfitter is busy: try again in a moment.";
            }
        }

        private static void PasteText()
        {
            ReadLoadouts read = LoadoutText.Read(GUIUtility.systemCopyBuffer);
            if (!read.Readable)
            {
                status = read.NewerVersion ? "Those loadouts are from a newer Outfitter: update it to paste them." : "The clipboard holds no loadouts as text.";
                return;
            }
            int pasted = 0;
            // Each pasted loadout gets a new id, so it never overwrites one already stored. The
            // first failed save stops the paste, leaving Save's reason on the status line; those
            // saved before it stay.
            foreach (Loadout each in read.Loadouts)
            {
                each.Id = Store.NewId();
                Loadout saved = Save(each);
                if (saved == null)
                {
                    return;
                }
                // The last loadout pasted ends up picked.
                Select(saved.Id);
                pasted++;
            }
            // For example, two saved and one line skipped reads "2 loadouts are pasted; 1 line was
            // left out."
            status = pasted + " loadout" + (pasted == 1 ? " is" : "s are") + " pasted"
                + (read.Skipped > 0 ? "; " + read.Skipped + " line" + (read.Skipped == 1 ? " was" : "s were") + " left out." : ".");
        }

        /// <summary>The list of loadouts: each with its stand, who saved it and whether it's worn; redrawn only when that changes.</summary>
        private static void DrawList(Player player, bool slow)
        {
            IReadOnlyList<Loadout> all = Store.All;
            // Rows are rebuilt on a slow tick as well as on a store change, because their notes
            // depend on the player's position and what they wear.
            if (slow || rowsFor != Store.Version)
            {
                rowsFor = Store.Version;
                bool stands = Stands.Stands.Active && StandSettings.PanelKey.Value;
                rowTexts = all.Select(each =>
                {
                    List<string> notes = new List<string>();
                    IStand stand = stands ? StandEdits.StandOf(each, player.transform.position) : null;
                    if (stand != null)
                    {
                        notes.Add("on " + StandTitle.Shown(stand, Stands.Stands.GameName(stand)));
                    }
                    // Loadouts saved by another player note who saved them, when a name was kept.
                    if (each.SavedBy != player.GetPlayerID() && each.SavedByName.Length > 0)
                    {
                        notes.Add("saved by " + each.SavedByName);
                    }
                    if (Outfit.Wears(player, each))
                    {
                        notes.Add("worn");
                    }
                    return each.Name + (notes.Count > 0 ? "\n" + string.Join(", ", notes) : string.Empty);
                }).ToList();
            }
            // The key joins the pick, the order of ids and the row texts, so any change to these
            // redraws the whole list.
            string key = selectedId + "|" + string.Join("|", all.Select(each => each.Id)) + "|" + string.Join("|", rowTexts);
            if (key == listShown)
            {
                return;
            }
            listShown = key;
            DrawerUi.Clear(list);
            for (int index = 0; index < all.Count && index < rowTexts.Count; index++)
            {
                string id = all[index].Id;
                Clicks row = Ui.Row(list, 42f, out Image background, out Text label);
                label.text = rowTexts[index];
                label.fontSize = 14;
                if (id == selectedId)
                {
                    row.Normal = Ui.RowPicked;
                    row.Lights = false;
                    background.color = Ui.RowPicked;
                }
                // id is a fresh copy per row, so each row picks its own loadout.
                row.OnLeft = () => Select(id);
            }
            // With no loadouts, a single hint row takes the list's place.
            if (all.Count == 0)
            {
                Ui.Label(DrawerUi.Row(list, 60f).transform, "No loadouts yet: Save new keeps what you carry.", 8f, 0f, 234f, 60f, 14, TextAnchor.UpperLeft, Ui.Quiet);
            }
        }

        /// <summary>The loadout in its places, redrawn when it, the settings, the highlights, the cell picked or the preview change.</summary>
        private static void DrawGrid(Loadout loadout)
        {
            // Everything the grid's look depends on. A change to any part of it redraws the whole
            // grid.
            string key = $"{Store.Version}|{Settings.Version}|{Picks.Version}|{CellClipboard.Version}|{selectedId}|{selectedCell}|{markedVersion}|{highlight}"
                + $"|{shape.Width}/{shape.Rows}/{shape.Height}/{string.Join(",", shape.Slots.Keys)}|{planVersion}";
            if (key == gridShown)
            {
                return;
            }
            gridShown = key;
            grid.Shape(shape, GridRoom);
            foreach (KeyValuePair<string, SlotCell> slot in shape.Slots)
            {
                // Labels of quick slots drop their first five characters, "Quick"; for example,
                // "Quick3" is labelled "3".
                grid.Label(slot.Value.X, slot.Value.Y, slot.Key.StartsWith("Quick", StringComparison.Ordinal) ? slot.Key.Substring(5) : slot.Key);
            }
            // Items of every preview want with something missing are marked as missing on the
            // grid.
            HashSet<LoadoutItem> missing = new HashSet<LoadoutItem>(plan == null ? new LoadoutItem[0]
                : plan.Wants.Where(want => want.Missing > 0).SelectMany(want => want.Items));
            foreach (LoadoutItem item in loadout != null ? loadout.Items : new List<LoadoutItem>())
            {
                if (!Places.CellFor(item, shape, out int x, out int y))
                {
                    continue;
                }
                // A food slot with no template of its own shows the food the preview would put in
                // it.
                ItemDrop.ItemData template = TemplateOf(item.Prefab) ?? (item.Food != null ? plan?.FoodFor(item) : null);
                // Quality is shown only for items that can have more than one quality.
                int quality = template != null && template.m_shared.m_maxQuality > 1 ? item.Quality : 0;
                grid.Set(x, y, IconOf(item, template), item.Count, quality, item.Worn != WornAs.None, missing.Contains(item),
                    marked.Contains(new Vector2i(x, y)), item.Food != null ? "Food" : shape.SlotAt(x, y), item.Food != null);
            }
            grid.Select(selectedCell);
        }

        private static Sprite IconOf(LoadoutItem item, ItemDrop.ItemData template)
        {
            Sprite[] icons = template?.m_shared?.m_icons;
            // The icon index is clamped to the icons there are. A food slot uses the template's
            // variant. For example, variant 5 with 3 icons gives index 2.
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(item.Food != null ? template.m_variant : item.Variant, 0, icons.Length - 1)];
        }

        /// <summary>The stand bar: the stand's name, the loadout it holds.</summary>
        private static void DrawBar()
        {
            // The bar is shown only while there is a stand.
            if (standBar.activeSelf != (barStand != null))
            {
                standBar.SetActive(barStand != null);
            }
            if (barStand == null)
            {
                return;
            }
            standName.text = StandTitle.Shown(barStand, Stands.Stands.GameName(barStand));
            StandMark mark = StandMark.Read(barStand);
            Loadout held = mark.Marked ? StandLoadouts.Of(mark, Stands.Stands.Me(), out bool mine) : null;
            // "No loadout", or the held loadout's name, or the name kept on the stand, or "a
            // loadout" when neither is known.
            standLoadout.text = !mark.Marked ? "No loadout" : "Holds " + (held != null ? held.Name : mark.Name.Length > 0 ? mark.Name : "a loadout");
        }

        /// <summary>Every frame: which buttons work, which are lit, which show, and the lines.</summary>
        private static void Looks(Loadout loadout, Side side)
        {
            // Reads the state Refresh has just drawn and switches each button between On, Off and
            // Lit.
            bool some = loadout != null;
            bool room = !Store.Full && Store.Writable;
            LoadoutItem item = Picked();
            int index = some ? Index() : -1;
            bool stands = Stands.Stands.Active && StandSettings.PanelKey.Value;

            Ui.Set(saveNew, room ? Ui.Look.On : Ui.Look.Off);
            Ui.Set(newEmpty, room ? Ui.Look.On : Ui.Look.Off);
            Ui.Set(rename, some ? Ui.Look.On : Ui.Look.Off);
            Ui.Set(delete, some ? Ui.Look.On : Ui.Look.Off);
            Ui.Set(up, index > 0 ? Ui.Look.On : Ui.Look.Off);
            // Down works for any pick above the last place; Up, for any below the first.
            Ui.Set(down, some && index < Store.All.Count - 1 ? Ui.Look.On : Ui.Look.Off);
            Shows(moveToStand, stands);
            Ui.Set(moveToStand, some ? Ui.Look.On : Ui.Look.Off);

            // Off for an empty pick or a food slot. Lit when the item is worn.
            Ui.Set(worn, item == null || item.Food != null ? Ui.Look.Off : item.Worn != WornAs.None ? Ui.Look.Lit : Ui.Look.On);
            Ui.Set(displayed, item == null || item.Food != null ? Ui.Look.Off : item.Displayed ? Ui.Look.Lit : Ui.Look.On);
            Ui.Set(makeFood, !some || selectedCell == null || item?.Food != null ? Ui.Look.Off : Ui.Look.On);
            Ui.Set(highlightCells, highlight ? Ui.Look.Lit : Ui.Look.On);
            Ui.Set(copyCells, (some && marked.Count > 0) || Picks.Count > 0 ? Ui.Look.On : Ui.Look.Off);
            Ui.Set(paste, some && CellClipboard.Count > 0 ? Ui.Look.On : Ui.Look.Off);
            countBox.interactable = item != null;
            // The box is not overwritten while focused, so a count being typed is not replaced by
            // the stored one.
            if (!countBox.isFocused)
            {
                string count = item != null ? item.Count.ToString(CultureInfo.InvariantCulture) : string.Empty;
                if (countBox.text != count)
                {
                    countBox.SetTextWithoutNotify(count);
                }
            }

            Ui.Set(equip, some && !Outfit.Busy ? Ui.Look.On : Ui.Look.Off);
            for (int each = 0; each < modes.Length; each++)
            {
                Shows(modes[each], Settings.AskMode.Value);
                Ui.Set(modes[each], (int)mode == each ? Ui.Look.Lit : Ui.Look.On);
            }
            // Lit when favourites go, judged the same way as the favourites toggle: the loadout's
            // own choice, or the setting when it has none.
            Ui.Set(favourites, !some ? Ui.Look.Off : loadout.FavouritesGo ?? Settings.FavouritesGo.Value ? Ui.Look.Lit : Ui.Look.On);
            // The weight line is shown only for a pick with the weight warning on; otherwise it is
            // cleared.
            Weight(some && Settings.WeightWarning.Value ? plan : null);

            Shows(copyCode, Settings.ShareCodes.Value);
            Shows(pasteCode, Settings.ShareCodes.Value);
            Ui.Set(copyCode, some ? Ui.Look.On : Ui.Look.Off);
            Ui.Set(pasteCode, room ? Ui.Look.On : Ui.Look.Off);
            Ui.Set(copyText, some ? Ui.Look.On : Ui.Look.Off);
            Ui.Set(pasteText, room ? Ui.Look.On : Ui.Look.Off);

            Shows(nearby, Settings.Drawer.Value);
            Shows(inventory, Settings.InventoryPanel.Value);
            Shows(standSlots, Stands.Stands.Active);
            Ui.Set(nearby, side == Side.Drawer ? Ui.Look.Lit : Ui.Look.On);
            Ui.Set(inventory, side == Side.Inventory ? Ui.Look.Lit : Ui.Look.On);
            Ui.Set(standSlots, side == Side.Stand ? Ui.Look.Lit : Ui.Look.On);

            // The stand buttons only change while there is a stand, since the bar is hidden
            // otherwise.
            if (barStand != null)
            {
                Ui.Set(unassign, StandMark.Read(barStand).Marked ? Ui.Look.On : Ui.Look.Off);
                Ui.Set(personal, !StandPersonal.MayToggle(barStand) ? Ui.Look.Off : StandPersonal.Mine(barStand) ? Ui.Look.Lit : Ui.Look.On);
                Ui.Set(assign, some ? Ui.Look.On : Ui.Look.Off);
            }

            LoadoutItem hovered = hoveredCell is Vector2i over ? At(over) : null;
            // Without a pick, the line asks for one. Over a filled cell it names the item, its
            // count when more than one, and where it goes.
            string line = !some ? "Pick a loadout on the left, or save a new one."
                : hovered != null ? Messages.NameOf(hovered) + (hovered.Count > 1 ? " x" + hovered.Count : string.Empty) + ": " + hovered.PlaceText() + "."
                : string.Empty;
            if (hoverLine.text != line)
            {
                hoverLine.text = line;
            }
            if (statusLine.text != status)
            {
                statusLine.text = status;
            }
        }

        /// <summary>What you'd carry after the equip, red when it's over your carry weight.</summary>
        private static void Weight(EquipPlan shown)
        {
            // Weight after = weight carried now + taken items × their weight − items put away ×
            // their weight. For example, 120 + 2 × 10 − 5 × 2 = 130; with a maximum of 300 it is
            // not over.
            IWearer wearer = shown != null ? Outfit.WearerOf() : null;
            string text = string.Empty;
            if (wearer != null)
            {
                float after = wearer.CarryWeight
                    + shown.Takes.Sum(take => take.Amount * (take.Copy ?? take.Want.Template).m_shared.m_weight)
                    - shown.Aways.Sum(away => away.Amount * away.Item.m_shared.m_weight);
                bool over = after > wearer.MaxCarryWeight;
                text = $"After the equip: {after:0} of {wearer.MaxCarryWeight:0} carried" + (over ? ", over your carry weight." : ".");
                weightLine.color = over ? Ui.Bad : Ui.Quiet;
            }
            if (weightLine.text != text)
            {
                weightLine.text = text;
            }
        }

        /// <summary>
        /// Only changes the object's active state when it differs from what is wanted.
        /// </summary>
        private static void Shows(Component thing, bool shown)
        {
            if (thing.gameObject.activeSelf != shown)
            {
                thing.gameObject.SetActive(shown);
            }
        }
    }
}
