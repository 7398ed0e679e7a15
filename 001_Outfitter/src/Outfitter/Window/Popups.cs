using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Outfitter.Equip;

namespace Outfitter.Window
{
    /// <summary>
    ///  The mod's own pop-up: a dimmed screen with a wooden panel, a title, a message or a scrolling
    ///  list, an optional name field and two buttons - built once under the canvas and shown on top.
    ///  Esc and the second button answer no.
    /// </summary>
    internal static class Popup
    {
        internal static Vector2 Size { get { return new Vector2(Width, Height); } }
        private static float ListRowWidth { get { return 452f; } }
        internal static bool Showing { get { return shade != null && shade.activeSelf; } }
        internal static int Ask(string question, string yes, string no, Action<bool> then)
        {
            Build();
            Settle(false);
            title.text = "Outfitter";
            body.text = question;
            field.gameObject.SetActive(false);
            Ui.SetButtonText(yesButton, yes);
            Ui.SetButtonText(noButton, no);
            answer = then;
            named = null;
            Show();
            return ++asked;
        }

        /// <summary>
        ///  Asks a yes/no question about a list of items: the pop-up shows a heading, the items, a line
        ///  about the rest, the closing lines and the question, in a list the wheel or the right stick scrolls.
        /// </summary>
        internal static int AskList(ListQuestion question, string yes, string no, Action<bool> then)
        {
            Build();
            Settle(false);
            title.text = "Outfitter";
            body.text = string.Empty;
            field.gameObject.SetActive(false);
            Ui.SetButtonText(yesButton, yes);
            Ui.SetButtonText(noButton, no);
            answer = then;
            named = null;
            Show();
            var number = ++asked;
            FillList(question);
            return number;
        }

        /// <summary>
        ///  Fills the list from the question. Names are written beside the icons unless the setting asks
        ///  for icons alone (with a gamepad they always are).
        /// </summary>
        private static void FillList(ListQuestion question)
        {
            listView.gameObject.SetActive(true);
            DrawerUi.Clear(list);
            var naming = Settings.MissingList == null || Settings.MissingList.Value == MissingListLook.IconAndName || ZInput.IsGamepadActive();
            ListText(question.Heading, TextAnchor.UpperCenter);
            DrawerUi.Row(list, BlankLine);
            foreach (var item in question.Items) ListItem(item, naming);
            if (question.MoreLine != null) ListText(question.MoreLine, TextAnchor.UpperLeft);
            DrawerUi.Row(list, BlankLine);
            foreach (var line in question.After) ListText(line, TextAnchor.UpperCenter);
            ListText(question.Prompt, TextAnchor.UpperCenter);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            listScroll.verticalNormalizedPosition = 1f;
        }

        private static void ListText(string text, TextAnchor align)
        {
            if (string.IsNullOrEmpty(text)) return;
            var line = Ui.Label(list, text, 0f, 0f, ListRowWidth, 20f, FontSize, align);
            line.verticalOverflow = VerticalWrapMode.Overflow;
        }

        /// <summary>
        ///  One item of the list: a bullet, its icon (its name shows over it) and its line, which
        ///  wraps and makes the row as tall as it needs.
        /// </summary>
        private static void ListItem(ListedItem item, bool namesBeside)
        {
            Sprite icon = null;
            try { icon = item.Template != null ? item.Template.GetIcon() : null; }
            catch (Exception) { icon = null; }

            var beside = namesBeside || icon == null;
            const float indent = 52f;
            var textWidth = ListRowWidth - indent - 4f;
            var row = new GameObject("Outfitter_MissingRow", typeof(RectTransform));
            row.transform.SetParent(list, false);
            var line = Ui.Label(row.transform, item.Line(beside), indent, 0f, textWidth, 20f, FontSize, TextAnchor.MiddleLeft);
            var height = Mathf.Max(30f, Mathf.Ceil(line.preferredHeight) + 6f);
            Ui.Place(line.gameObject, indent, 0f, textWidth, height);
            var rowSize = row.AddComponent<LayoutElement>();
            rowSize.preferredHeight = height;

            Ui.Label(row.transform, "•", 4f, 0f, 14f, height, FontSize, TextAnchor.MiddleLeft);

            if (icon != null)
            {
                var frame = Ui.Box("Outfitter_MissingIcon", row.transform, 20f, (height - IconSize) / 2f, IconSize, IconSize);
                var picture = frame.AddComponent<Image>();
                picture.sprite = icon;
                picture.preserveAspect = true;
                picture.raycastTarget = true;
                var name = item.Name;
                Ui.Help(picture, () => name);
                frame.GetComponent<Tip>().Always = true;
            }
        }

        internal static int Name(string heading, string initial, Action<string> then)
        {
            return Name(heading, initial, then, null);
        }

        /// <summary>
        ///  A pop-up that asks for a name: a field under the message, up to 40 characters on one line,
        ///  submitted with Enter or Save and cancelled with Esc or Cancel. "then" is told the name only
        ///  when it's saved, and not when it's empty.
        /// </summary>
        /// <param name="emptyShows">When given, an empty field is allowed: the message says what is
        ///  shown for it, and "then" is told an empty answer.</param>
        internal static int Name(string heading, string initial, Action<string> then, string emptyShows)
        {
            Build();
            Settle(false);
            title.text = heading;
            body.text = emptyShows == null ? "Letters, numbers and spaces; up to 40." : "Letters, numbers and spaces; up to 40.\nLeave it empty for the game's name, " + emptyShows + ".";
            field.gameObject.SetActive(true);
            field.text = initial ?? string.Empty;
            if (field.placeholder is UnityEngine.UI.Text placeholder) placeholder.text = emptyShows ?? "Name";
            Ui.SetButtonText(yesButton, "Save");
            Ui.SetButtonText(noButton, "Cancel");
            answer = null;
            named = then;
            allowEmpty = emptyShows != null;
            Show();
            var number = ++asked;
            field.Select();
            field.ActivateInputField();
            return number;
        }

        /// <summary>
        ///  Esc and Enter while it's up, and the list's scrolling; true when Esc closed it this frame.
        /// </summary>
        internal static bool Update()
        {
            if (releaseNextFrame)
            {
                //  An Esc that closed the pop-up releases the game's input a frame later.
                releaseNextFrame = false;
                GUIManager.BlockInput(false);
            }
            //  A scene change destroys the pop-up: whatever was still asked is answered no.
            if (shade == null && (blocking || answer != null || named != null))
            {
                Settle(false);
                return false;
            }
            if (!Showing) return false;
            Ui.FitCanvas();
            if (ZInput.GetKeyDown(KeyCode.Escape)) { Settle(false, byEscape: true); return true; }
            if (named != null && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)))
                Settle(true);
            if (listView != null && listView.gameObject.activeSelf)
            {
                //  The wheel scrolls the list; with a gamepad, so does the right stick.
                var wheel = ZInput.GetMouseScrollWheel();
                if (wheel != 0f)
                {
                    DrawerUi.Wheel(wheel, 90f, listScroll);
                }
                else if (ZInput.IsGamepadActive())
                {
                    var stick = -ZInput.GetJoyRightStickY();
                    var extra = list.rect.height - listView.rect.height;
                    if (Mathf.Abs(stick) > 0.2f && extra > 0f) listScroll.verticalNormalizedPosition = Mathf.Clamp01(listScroll.verticalNormalizedPosition + stick * 400f * Time.unscaledDeltaTime / extra);
                }
            }
            return false;
        }

        internal static void Close()
        {
            Settle(false);
            if (releaseNextFrame) { releaseNextFrame = false; GUIManager.BlockInput(false); }
        }
        internal static void CloseIf(int number) { if (number == asked && (answer != null || named != null)) Settle(false); }

        private static void Show()
        {
            listView.gameObject.SetActive(false);
            shade.SetActive(true);
            shade.transform.SetAsLastSibling();
            if (!blocking) { blocking = true; GUIManager.BlockInput(true); }
        }

        /// <summary>
        ///  Closes the pop-up and gives the answer. A typed name is passed on only with "yes", and an
        ///  empty one only where an empty answer is allowed.
        /// </summary>
        /// <param name="byEscape">Closed with Esc: with the loadout window shut, the game's input is
        ///  released on the next frame rather than at once.</param>
        private static void Settle(bool yes, bool byEscape = false)
        {
            var ask = answer;
            var name = named;
            var blank = allowEmpty && field != null && string.IsNullOrWhiteSpace(field.text);
            var typed = field != null ? Text.Plain(field.text, 40) : string.Empty;
            answer = null;
            named = null;
            allowEmpty = false;
            if (shade != null) shade.SetActive(false);
            if (blocking)
            {
                blocking = false;
                if (byEscape && !LoadoutWindow.Open && shade != null)
                    releaseNextFrame = true;
                else
                    GUIManager.BlockInput(false);
            }
            if (ask != null) ask(yes);
            if (name != null && yes && (typed.Length > 0 || blank)) name(typed);
        }

        private static void Build()
        {
            if (shade != null) return;
            var canvasRoot = Ui.CanvasRoot();
            //  A full-screen dimming catcher of clicks under the canvas.
            shade = Ui.Box("Outfitter_Popup", canvasRoot, 0f, 0f, 10f, 10f, new Color(0f, 0f, 0f, 0.5f));
            var catcher = (RectTransform)shade.transform;
            catcher.anchorMin = Vector2.zero;
            catcher.anchorMax = Vector2.one;
            catcher.offsetMin = catcher.offsetMax = Vector2.zero;
            shade.GetComponent<Image>().raycastTarget = true;

            panel = GUIManager.Instance.CreateWoodpanel(shade.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
            panel.name = "Outfitter_PopupPanel";

            title = Ui.Label(panel.transform, "Outfitter", 20f, 16f, Width - 40f, 34f, 22, TextAnchor.MiddleCenter, Ui.Orange, bold: true);
            body = Ui.Label(panel.transform, string.Empty, 30f, ListTop, Width - 60f, 170f, FontSize, TextAnchor.UpperCenter);

            //  The list of a pop-up with more rows than the panel has room for: scrolled inside the panel,
            //  clear of the sides and of the buttons at the bottom.
            list = DrawerUi.Scroll("Outfitter_PopupList", panel.transform, ListSide, ListTop, Width - 2f * ListSide, Height - ListTop - ListBottom, out listScroll);
            DrawerUi.List(list, 2f);
            listView = (RectTransform)listScroll.transform;
            listView.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            listScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            listView.gameObject.SetActive(false);

            var input = GUIManager.Instance.CreateInputField(panel.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, "Name", 18, 420f, 40f);
            Ui.Place(input, 50f, 150f, 420f, 40f);
            field = input.GetComponent<InputField>();
            field.characterLimit = 40;
            field.lineType = InputField.LineType.SingleLine;

            yesButton = Ui.Button(panel.transform, "Yes", 90f, 266f, 160f, 40f, () => Module.Guard("answering Outfitter's pop-up", () => Settle(true)));
            noButton = Ui.Button(panel.transform, "No", 270f, 266f, 160f, 40f, () => Module.Guard("answering Outfitter's pop-up", () => Settle(false)));

            shade.SetActive(false);
        }

        private const float Width = 520f;
        private const float Height = 330f;
        private const float ListTop = 56f;
        private const float ListSide = 24f;
        private const float ListBottom = 76f;
        private const float BarWidth = 12f;
        private const float BlankLine = 10f;
        private const float IconSize = 26f;
        private const int FontSize = 16;
        private static GameObject shade;
        private static GameObject panel;
        private static UnityEngine.UI.Text title;
        private static UnityEngine.UI.Text body;
        private static InputField field;
        private static Button yesButton;
        private static Button noButton;
        private static Action<bool> answer;
        private static Action<string> named;
        private static RectTransform listView;
        private static RectTransform list;
        private static ScrollRect listScroll;
        private static bool allowEmpty;
        private static bool blocking;
        private static bool releaseNextFrame;
        private static int asked;
    }

    /// <summary>
    ///  A dropdown menu on the window's canvas: a heading and a list of lines, with a full-screen
    ///  catcher of clicks behind it - a click anywhere else just shuts it.
    /// </summary>
    internal static class StandMenu
    {
        /// <summary>
        ///  Shows the menu: "choices" - (text, enabled, clicked) in the order they're shown, clicked
        ///  told only when the line was clicked while enabled. Up to MostRows lines are shown at once;
        ///  the wheel scrolls the rest.
        /// </summary>
        internal static void Show(Transform window, float x, float y, string heading, List<(string line, bool enabled, Action run)> choices)
        {
            Build(window);
            StandMenu.heading = heading ?? string.Empty;
            shown = choices ?? new List<(string, bool, Action)>();
            first = 0;
            Render();
            Ui.Place(panel, x, y, Width, HeightFor(shown.Count));
            catcher.SetActive(true);
            catcher.transform.SetAsLastSibling();
            panel.SetActive(true);
            panel.transform.SetAsLastSibling();
        }

        /// <summary>
        ///  The height of the panel for this many lines (no more than MostRows are shown).
        /// </summary>
        internal static float HeightFor(int choices)
        {
            return 34f + Mathf.Min(choices, MostRows) * 30f + 8f;
        }

        internal static bool Showing { get { return panel != null && panel.activeSelf; } }

        internal static void Close()
        {
            if (panel != null) panel.SetActive(false);
            if (catcher != null) catcher.SetActive(false);
        }

        /// <summary>
        ///  The rows' texts and the click targets, from the shown slice of the choices; the heading
        ///  names how much of the list there is when there's more of it than rows.
        /// </summary>
        private static void Render()
        {
            var visibleRows = Mathf.Min(shown.Count, MostRows);
            first = Mathf.Clamp(first, 0, Mathf.Max(0, shown.Count - MostRows));
            title.text = shown.Count <= MostRows ? heading
                : string.Format("{0}  ({1} to {2} of {3}: scroll)", heading, first + 1, first + visibleRows, shown.Count);
            picks.Clear();
            for (var i = 0; i < rows.Count; i++)
            {
                var (clicks, text) = rows[i];
                var visible = i < visibleRows;
                clicks.gameObject.SetActive(visible);
                if (!visible) continue;
                var (line, enabled, run) = shown[first + i];
                text.text = line;
                text.color = enabled ? Ui.Plain : Ui.Quiet;
                var row = i;
                picks.Add(enabled ? run : null);
                clicks.OnLeft = () => { var pick = row < picks.Count ? picks[row] : null; Close(); if (pick != null) pick(); };
            }
        }

        /// <summary>
        ///  The wheel scrolls the list when the menu has more lines than it shows.
        /// </summary>
        private static void Scrolled(int notches)
        {
            if (!Showing || shown.Count <= MostRows) return;
            first -= notches;
            Render();
        }

        private static void Build(Transform window)
        {
            if (panel != null && panel.transform.parent == window) return;
            rows.Clear();
            catcher = Ui.Box("Outfitter_StandMenuCatcher", window, 0f, 0f, 10f, 10f, new Color(0f, 0f, 0f, 0.15f));
            var catcherRect = (RectTransform)catcher.transform;
            catcherRect.anchorMin = Vector2.zero;
            catcherRect.anchorMax = Vector2.one;
            catcherRect.offsetMin = catcherRect.offsetMax = Vector2.zero;
            catcher.GetComponent<Image>().raycastTarget = true;
            var outside = catcher.AddComponent<Clicks>();
            outside.Lights = false;
            outside.OnLeft = Close;
            outside.OnRight = Close;

            panel = Ui.Box("Outfitter_StandMenu", window, 0f, 0f, Width, 100f, new Color(0.1f, 0.08f, 0.06f, 0.97f));
            panel.GetComponent<Image>().raycastTarget = true;
            //  The wheel scrolls the list while the mouse is on the panel; the clicks are its rows'.
            panel.AddComponent<WheelCatcher>().Turned = Scrolled;

            title = Ui.Label(panel.transform, string.Empty, 10f, 4f, 310f, 26f, 15, TextAnchor.MiddleLeft, Ui.Orange, bold: true);
            //  Shrinks to fit when the heading is long.
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 11;
            title.resizeTextMaxSize = 15;

            for (var i = 0; i < MostRows; i++)
            {
                var row = Ui.Box("Row", panel.transform, 6f, 34f + i * 30f, 318f, RowHeight, Ui.RowPlain);
                var image = row.GetComponent<Image>();
                image.raycastTarget = true;
                var clicks = row.AddComponent<Clicks>();
                clicks.Background = image;
                var text = Ui.Label(row.transform, string.Empty, 8f, 0f, 302f, RowHeight, 14, TextAnchor.MiddleLeft);
                rows.Add((clicks, text));
            }
            catcher.SetActive(false);
            panel.SetActive(false);
        }

        private const float Width = 330f;
        private const float RowHeight = 28f;
        private const int MostRows = 14;
        private static GameObject catcher;
        private static GameObject panel;
        private static UnityEngine.UI.Text title;
        private static int first;
        private static readonly List<(Clicks clicks, UnityEngine.UI.Text text)> rows = new List<(Clicks, UnityEngine.UI.Text)>();
        private static readonly List<Action> picks = new List<Action>();
        private static List<(string line, bool enabled, Action run)> shown = new List<(string, bool, Action)>();
        private static string heading = string.Empty;
    }
}
