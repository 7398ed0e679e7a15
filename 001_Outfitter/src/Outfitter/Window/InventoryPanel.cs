using System;
using System.Collections.Generic;
using System.Text;
using Outfitter.Equip;
using Outfitter.Loadouts;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    /// <summary>
    /// The player's own inventory, drawn as a grid of cells: up to eight columns and nine rows,
    /// with up to three slot rows set apart below them.
    /// </summary>
    internal sealed class GridView
    {
        internal const float CellSize = 48f;

        /// <summary>The gap between cells, as a share of the cell.</summary>
        internal const float GapShare = 1f / 12f;
        internal const int MaxColumns = 8;

        /// <summary>The most ordinary rows the grid draws.</summary>
        internal const int MaxRows = 9;

        /// <summary>The most slot rows drawn below the ordinary ones.</summary>
        internal const int SlotRows = 3;

        /// <summary>The space between the ordinary rows and the slot rows.</summary>
        private const float SlotGap = 10f;
        private readonly float left;
        private readonly float top;

        /// <summary>A cell was clicked.</summary>
        internal Action<Vector2i> Clicked;

        internal Action<Vector2i> RightClicked;

        /// <summary>The pointer moved onto a cell or off the grid.</summary>
        internal Action<Vector2i?> Hovered;

        /// <summary>A drag began on a cell. Returns what it carries, or null for an empty cell.</summary>
        internal Func<Vector2i, DragItem> DragFrom;

        /// <summary>The wheel turned over a cell.</summary>
        internal Action<Vector2i, int> Scrolled;

        /// <summary>Whether the cells accept drops.</summary>
        private readonly bool takesDrops;

        private readonly GridView.CellView[,] cells = new GridView.CellView[MaxColumns, MaxRows + SlotRows];

        internal GridView(Transform parent, float left, float top, bool takesDrops = true)
        {
            this.left = left;
            this.top = top;
            this.takesDrops = takesDrops;

            for (int x = 0; x < MaxColumns; x++)
            {
                for (int y = 0; y < MaxRows + SlotRows; y++)
                {
                    cells[x, y] = new CellView(parent, x, y, this);
                }
            }
        }

        /// <summary>
        /// Which rows the grid draws: the ordinary rows up to the cap, and as many of the slot rows
        /// as the shape has, when it has slots at all.
        /// </summary>
        private static void Rows(GridShape grid, out int rows, out int hidden)
        {
            rows = Mathf.Min(grid.Rows, MaxRows);
            hidden = grid.Slots.Count > 0 ? Mathf.Min(grid.Height - grid.Rows, SlotRows) : 0;
        }

        /// <summary>
        /// The cell step that fits a room: the full step while the rows fit, else shrunk to fit,
        /// never below twenty.
        /// </summary>
        internal static float StepFor(GridShape grid, float room)
        {
            Rows(grid, out int rows, out int hidden);
            float step = 52f;
            if ((rows + hidden) * step + (hidden > 0 ? SlotGap : 0f) > room && rows + hidden > 0)
            {
                step = Mathf.Max(20f, (room - (hidden > 0 ? SlotGap : 0f)) / (rows + hidden));
            }

            return step;
        }

        /// <summary>
        /// Lay the cells out for a shape: the ordinary rows from the top, the slot rows after a gap,
        /// every cell emptied.
        /// </summary>
        internal void Shape(GridShape grid, float room)
        {
            Rows(grid, out int rows, out int hidden);
            float step = StepFor(grid, room);
            float size = step / (1f + GapShare);
            for (int x = 0; x < MaxColumns; x++)
            {
                for (int y = 0; y < MaxRows + SlotRows; y++)
                {
                    CellView cell = cells[x, y];
                    bool shown = x < grid.Width && grid.Usable(x, y) && (y < rows || (y >= grid.Rows && y - grid.Rows < SlotRows));
                    if (shown)
                    {
                        float cellTop = y < grid.Rows
                            ? top + (y * step)
                            : top + (rows * step) + SlotGap + ((y - grid.Rows) * step);
                        cell.Move(left + (x * step), cellTop, size);
                    }

                    cell.Show(shown);
                    cell.Clear();
                }
            }
        }

        /// <summary>Draw one cell. count 1 and quality 1 are left unsaid, with an empty slot's label.</summary>
        internal void Set(int x, int y, Sprite icon, int count, int quality, bool worn, bool missing, bool picked, string slotLabel, bool food = false)
        {
            if (x < 0 || x >= MaxColumns || y < 0 || y >= MaxRows + SlotRows)
            {
                return;
            }

            cells[x, y].Set(icon, count, quality, worn, missing, picked, slotLabel, food);
        }

        /// <summary>Paint a cell's slot label, if the cell shows no icon.</summary>
        internal void Label(int x, int y, string slotLabel)
        {
            if (x >= 0 && x < MaxColumns && y >= 0 && y < MaxRows + SlotRows)
            {
                cells[x, y].SetLabel(slotLabel);
            }
        }

        /// <summary>Mark or unmark a cell as highlighted.</summary>
        internal void Pick(int x, int y, bool picked)
        {
            if (x >= 0 && x < MaxColumns && y >= 0 && y < MaxRows + SlotRows)
            {
                cells[x, y].SetPicked(picked);
            }
        }

        /// <summary>Frame the selected cell. One cell at most.</summary>
        internal void Select(Vector2i? cell)
        {
            for (int x = 0; x < MaxColumns; x++)
            {
                for (int y = 0; y < MaxRows + SlotRows; y++)
                {
                    cells[x, y].SetSelected(cell is Vector2i at && at.x == x && at.y == y);
                }
            }
        }

        /// <summary>One cell: a background, the icon and the stack and quality corners over it.</summary>
        private sealed class CellView
        {
            private readonly GameObject root;
            private readonly Image background;
            private readonly Image icon;
            private readonly Text count;
            private readonly Text quality;
            private readonly Text label;
            private readonly Outline frame;
            private bool worn;
            private bool missing;
            private bool picked;
            private bool food;

            internal CellView(Transform parent, int x, int y, GridView owner)
            {
                root = Ui.Box("Outfitter_Cell_" + x + "_" + y, parent, 0f, 0f, CellSize, CellSize, Ui.Cell);
                background = root.GetComponent<Image>();

                // The cell's background takes the pointer, so the world under it does not.
                background.raycastTarget = true;

                // The slot name in the middle of the cell, the icon over it.
                label = Ui.Label(root.transform, string.Empty, 0f, 0f, CellSize, CellSize, 10, TextAnchor.MiddleCenter, Ui.Quiet);
                Stretch(label.gameObject, 2f, 2f, 2f, 2f);

                icon = Ui.Icon(root.transform, 0f, 0f, CellSize);
                Stretch(icon.gameObject, 4f, 4f, 4f, 4f);
                count = Ui.Label(root.transform, string.Empty, 0f, 0f, CellSize, 16f, 12, TextAnchor.LowerRight);
                Stretch(count.gameObject, 2f, 1f, 3f, 0f);
                quality = Ui.Label(root.transform, string.Empty, 0f, 0f, 20f, 16f, 12, TextAnchor.UpperLeft, Ui.Orange);
                Stretch(quality.gameObject, 3f, 0f, 2f, 1f);

                Clicks clicks = root.AddComponent<Clicks>();
                clicks.Lights = false;
                Vector2i cell = new Vector2i(x, y);
                clicks.OnLeft = () => owner.Clicked?.Invoke(cell);
                clicks.OnRight = () => owner.RightClicked?.Invoke(cell);
                clicks.OnEnter = () => owner.Hovered?.Invoke(cell);
                clicks.OnExit = () => owner.Hovered?.Invoke(null);
                root.AddComponent<DragSource>().Make = () => owner.DragFrom?.Invoke(cell);
                if (owner.takesDrops)
                {
                    root.AddComponent<DropTarget>().Cell = cell;
                }

                root.AddComponent<WheelCatcher>().Turned = notches => owner.Scrolled?.Invoke(cell, notches);
                frame = root.AddComponent<Outline>();
                frame.effectColor = new Color(1f, 0.8f, 0.3f, 1f);
                frame.effectDistance = new Vector2(2f, -2f);
                frame.enabled = false;
                root.SetActive(false);
            }

            internal void SetSelected(bool selected)
            {
                if (frame.enabled != selected)
                {
                    frame.enabled = selected;
                }
            }

            private static void Stretch(GameObject thing, float l, float b, float r, float t)
            {
                RectTransform rect = (RectTransform)thing.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.offsetMin = new Vector2(l, b);
                rect.offsetMax = new Vector2(-r, -t);
            }

            /// <summary>Position and size, the way Ui.Place takes them.</summary>
            internal void Move(float x, float y, float size)
            {
                Ui.Place(root, x, y, size, size);
            }

            internal void Show(bool shown)
            {
                if (root.activeSelf != shown)
                {
                    root.SetActive(shown);
                }
            }

            /// <summary>An empty cell: no icon, no counts, no label.</summary>
            internal void Clear()
            {
                icon.enabled = false;
                icon.sprite = null;
                count.text = string.Empty;
                quality.text = string.Empty;
                label.text = string.Empty;
                worn = missing = picked = food = false;
                Paint();
            }

            /// <summary>
            /// An empty cell wears the slot's label; an item cell the icon and figures.
            /// </summary>
            internal void Set(Sprite sprite, int amount, int level, bool isWorn, bool isMissing, bool isPicked, string slotLabel, bool isFood = false)
            {
                icon.sprite = sprite;
                icon.enabled = sprite != null;
                icon.color = isMissing ? Ui.Missing : Color.white;
                count.text = amount > 1 ? amount.ToString() : string.Empty;
                quality.text = level > 1 ? level.ToString() : string.Empty;
                label.text = sprite == null ? slotLabel ?? string.Empty : string.Empty;
                worn = isWorn;
                missing = isMissing;
                picked = isPicked;
                food = isFood;
                Paint();
            }

            /// <summary>An empty cell's slot label.</summary>
            internal void SetLabel(string slotLabel)
            {
                if (!icon.enabled)
                {
                    label.text = slotLabel ?? string.Empty;
                }
            }

            internal void SetPicked(bool isPicked)
            {
                picked = isPicked;
                Paint();
            }

            private void Paint()
            {
                background.color = picked ? Ui.CellPicked
                    : missing ? new Color(0.35f, 0.08f, 0.06f, 0.9f)
                    : worn ? Ui.CellWorn
                    : food ? Ui.CellFood
                    : Ui.Cell;
            }
        }
    }

    /// <summary>
    /// The player's own inventory beside the window: a cell dragged into a loadout puts that very
    /// item in it, and highlighted cells can be copied into a loadout or saved as a new one.
    /// </summary>
    internal static class InventoryPanel
    {
        private const float Top = 70f;
        private const float GridRoom = 600f;
        private const float LookEvery = 0.2f;

        private static GameObject panel;
        private static GridView grid;
        private static Text hint;
        private static Text under;
        private static Button allButton;
        private static GridShape shape;
        private static string shown;
        private static float nextLook;
        private static Vector2i? hovered;

        /// <summary>A cell was left-clicked. The window supplies it.</summary>
        internal static Action<Vector2i> Clicked;

        internal static float Width => 640f;

        /// <summary>Whether the panel is built and open.</summary>
        internal static bool Shown => panel != null && panel.activeSelf;

        /// <summary>Whether clicks highlight cells. The window supplies it.</summary>
        internal static Func<bool> Highlighting = () => false;

        internal static void Build(Transform windowRoot, float x, float y, float height)
        {
            if (panel != null)
            {
                UnityEngine.Object.Destroy(panel);
            }

            shown = null;
            hovered = null;

            panel = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(
                windowRoot, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, Width, height, false);
            panel.name = "Outfitter_MyInventory";
            Ui.Place(panel, x, y, Width, height);
            Transform p = panel.transform;

            Ui.Label(p, "My inventory", 20f, 12f, 300f, 34f, 22, TextAnchor.MiddleLeft, Ui.Orange, true);

            allButton = Ui.Button(p, "Highlight all", Width - 160f, 16f, 140f, 30f, () => Module.Guard("highlighting every cell", HighlightAll));
            Ui.Help(allButton, "Highlights every cell of your inventory that holds an item: then Copy cells, or Save new.");

            hint = Ui.Label(p, string.Empty, 20f, 46f, Width - 40f, 22f, 13, TextAnchor.MiddleLeft, Ui.Quiet);

            grid = new GridView(p, 20f, Top, false);
            grid.Clicked = cell => Clicked?.Invoke(cell);
            grid.Hovered = cell => { hovered = cell; ShowUnder(); };
            grid.DragFrom = DragFrom;

            under = Ui.Label(p, string.Empty, 20f, height - 64f, Width - 40f, 44f, 14, TextAnchor.UpperLeft, Ui.Plain);

            panel.SetActive(false);
        }

        internal static void SetShown(bool open)
        {
            if (panel == null)
            {
                return;
            }

            open &= Settings.InventoryPanel.Value;
            if (panel.activeSelf != open)
            {
                panel.SetActive(open);
            }

            /* A reopened panel re-reads from scratch. */
            hovered = null;
            shown = null;
            nextLook = 0f;
        }

        /// <summary>Close the panel and forget what it showed.</summary>
        internal static void Forget()
        {
            if (panel != null)
            {
                panel.SetActive(false);
            }

            shown = null;
            hovered = null;
        }

        /// <summary>
        /// Read the inventory and redraw the grid, while the panel is open and the setting allows,
        /// at most every LookEvery seconds and only when something changed.
        /// </summary>
        internal static void Refresh(Player player, int picksVersion)
        {
            if (panel == null || !panel.activeSelf || player == null)
            {
                return;
            }

            if (!Settings.InventoryPanel.Value)
            {
                SetShown(false);
                return;
            }

            float now = Time.unscaledTime;
            if (now < nextLook)
            {
                return;
            }

            nextLook = now + LookEvery;

            Ui.Set(allButton, Settings.Picking.Value == PickingCells.HeldKeyAndClicks || player.GetInventory().GetAllItems().Count == 0 ? Ui.Look.Dim : Ui.Look.Normal);
            bool highlighting = Highlighting.Invoke();

            string state = State(player, picksVersion, highlighting);
            if (state == shown)
            {
                return;
            }

            shown = state;

            shape = GameHooks.Shape(player);
            grid.Shape(shape, GridRoom);

            foreach (KeyValuePair<string, SlotCell> slot in shape.Slots)
            {
                string label = slot.Key.StartsWith("Quick", StringComparison.Ordinal) ? slot.Key.Substring(5) : slot.Key;
                grid.Label(slot.Value.X, slot.Value.Y, label);
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                Vector2i at = item.m_gridPos;
                if (!shape.Usable(at.x, at.y))
                {
                    continue;
                }

                int quality = item.m_shared.m_maxQuality > 1 ? item.m_quality : 0;
                grid.Set(at.x, at.y, item.GetIcon(), item.m_stack, quality, player.IsItemEquiped(item), false, Picks.Has(at), null, false);
            }

            foreach (Vector2i picked in Picks.All())
            {
                grid.Pick(picked.x, picked.y, true);
            }

            hint.text = highlighting
                ? "Click cells to highlight them (again to take it off). Then Copy cells, or Save new."
                : "Drag a cell into the loadout: that very item goes in. Highlight cells to copy several.";
            ShowUnder();
        }

        /// <summary>What the grid shows, as a string: the redraw is skipped while it stays the same.</summary>
        private static string State(Player player, int picksVersion, bool highlighting)
        {
            StringBuilder state = new StringBuilder();
            state.Append(picksVersion).Append(highlighting ? 'h' : '-');
            GridShape current = GameHooks.Shape(player);
            state.Append(current.Rows).Append('/').Append(current.Height).Append('/').Append(current.Slots.Count).Append(';');
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                state.Append(item.m_shared.m_name)
                    .Append(item.m_gridPos.x).Append(',').Append(item.m_gridPos.y)
                    .Append(':').Append(item.m_stack)
                    .Append(player.IsItemEquiped(item) ? '*' : ' ')
                    .Append(';');
            }

            return state.ToString();
        }

        /// <summary>Which cell is under the pointer and what it holds, for the line beneath the grid.</summary>
        private static void ShowUnder()
        {
            Player player = Player.m_localPlayer;
            if (under == null || player == null)
            {
                return;
            }

            ItemDrop.ItemData item = hovered is Vector2i cell ? player.GetInventory().GetItemAt(cell.x, cell.y) : null;
            if (item == null)
            {
                under.text = Picks.Count > 0
                    ? string.Format("{0} cell{1} highlighted.", Picks.Count, Picks.Count == 1 ? string.Empty : "s")
                    : string.Empty;
                return;
            }

            under.text = Messages.Localize(item.m_shared.m_name)
                + (item.m_stack > 1 ? " x" + item.m_stack : string.Empty)
                + (player.IsItemEquiped(item) ? ", worn" : string.Empty)
                + (Picks.Has(hovered.Value) ? ", highlighted" : string.Empty);
        }

        /// <summary>A drag began on a cell: the exact item there, if the grid holds something.</summary>
        private static DragItem DragFrom(Vector2i cell)
        {
            Player player = Player.m_localPlayer;
            if (player == null || shape == null || !shape.Usable(cell.x, cell.y))
            {
                return null;
            }

            ItemDrop.ItemData item = player.GetInventory().GetItemAt(cell.x, cell.y);
            if (item == null)
            {
                return null;
            }

            Loadout loose = Capture.Cells(player, string.Empty, new[] { cell });
            if (loose.Items.Count == 0)
            {
                return null;
            }

            LoadoutItem exact = loose.Items[0];
            return new DragItem
            {
                Prefab = exact.Prefab,
                Quality = exact.Quality,
                Variant = exact.Variant,
                Count = exact.Count,
                Sample = item,
                Exact = exact,
                Icon = item.GetIcon()
            };
        }

        /// <summary>Highlight all: mark every usable cell the inventory holds an item in.</summary>
        private static void HighlightAll()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Settings.Picking.Value == PickingCells.HeldKeyAndClicks)
            {
                return;
            }

            GridShape current = GameHooks.Shape(player);
            List<Vector2i> marked = new List<Vector2i>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (current.Usable(item.m_gridPos.x, item.m_gridPos.y))
                {
                    marked.Add(item.m_gridPos);
                }
            }

            Picks.Set(marked);
            nextLook = 0f;
        }
    }
}
