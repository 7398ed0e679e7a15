using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    /// <summary>
    /// The plain parts the drawer, the food slot and the pop-up are built of: scrolling lists and their
    /// rows, chips, dropdowns, checkboxes and icons.
    /// </summary>
    internal static class DrawerUi
    {
        /// <summary>A rail row with nothing in it: dimmer than Ui.Quiet.</summary>
        internal static readonly Color Faint = new Color(0.55f, 0.52f, 0.47f, 1f);

        /// <summary>The star drawn when the game gives no star sprite.</summary>
        internal static readonly Color Gold = new Color(1f, 0.8f, 0.25f, 1f);

        private static Sprite star;
        private static bool starSought;

        /// <summary>
        /// A framed part that scrolls up and down; the wheel goes through <see cref="Wheel"/>. Returns
        /// the content to draw into, anchored at the top; scroll.transform is the frame.
        /// </summary>
        internal static RectTransform Scroll(string name, Transform parent, float x, float y, float w, float h, out ScrollRect scroll)
        {
            GameObject frame = Ui.Box(name, parent, x, y, w, h, new Color(0f, 0f, 0f, 0.35f));
            frame.GetComponent<Image>().raycastTarget = true;
            scroll = frame.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 0f;
            GameObject viewport = Ui.Box("Viewport", frame.transform, 0f, 0f, w, h, new Color(0f, 0f, 0f, 0f));
            viewport.AddComponent<RectMask2D>();
            RectTransform content = (RectTransform)Ui.Box("Content", viewport.transform, 0f, 0f, w, 0f).transform;
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = content;
            return content;
        }

        /// <summary>Lays the content's rows out top down, as wide as it is, and fits its height to them.</summary>
        internal static void List(RectTransform content, float spacing)
        {
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = spacing;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>Destroys every row, detached first so a layout rebuilt this frame skips them.</summary>
        internal static void Clear(RectTransform content)
        {
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Transform child = content.GetChild(i);
                child.SetParent(null, false);
                Object.Destroy(child.gameObject);
            }
        }

        internal static GameObject Row(RectTransform content, float height)
        {
            GameObject row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(content, false);
            LayoutElement layout = row.AddComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = height;
            return row;
        }

        /// <summary>A row that can be clicked and lights while hovered, without a caption.</summary>
        internal static Clicks ListRow(RectTransform content, float height, out Image background)
        {
            GameObject row = Row(content, height);
            background = row.AddComponent<Image>();
            background.color = Ui.RowPlain;
            background.raycastTarget = true;
            Clicks clicks = row.AddComponent<Clicks>();
            clicks.Background = background;
            return clicks;
        }

        /// <summary>The wheel scrolls the first shown list the pointer is over, by step a notch.</summary>
        internal static void Wheel(float wheel, float step, params ScrollRect[] scrolls)
        {
            foreach (ScrollRect scroll in scrolls)
            {
                if (scroll == null || !scroll.gameObject.activeInHierarchy
                    || !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)scroll.transform, Input.mousePosition))
                {
                    continue;
                }
                float extra = scroll.content.rect.height - scroll.viewport.rect.height;
                if (extra > 0f)
                {
                    scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + (wheel > 0f ? step : -step) / extra);
                }
                return;
            }
        }

        internal static Button Chip(Transform p, float x, float y, float w, float h, UnityAction onClick)
        {
            Button chip = Ui.Button(p, string.Empty, x, y, w, h, onClick);
            Text words = chip.GetComponentInChildren<Text>(true);
            if (words != null)
            {
                words.fontSize = 13;
            }
            return chip;
        }

        internal static void SetChip(Button chip, string text)
        {
            Ui.SetButtonText(chip, text);
        }

        internal static Dropdown Dropdown(Transform p, float x, float y, float w, float h, float listHeight)
        {
            GameObject made = GUIManager.Instance.CreateDropDown(p, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 14, w, h);
            Ui.Place(made, x, y, w, h);
            UnityEngine.UI.Dropdown dropdown = made.GetComponent<UnityEngine.UI.Dropdown>();
            dropdown.navigation = new Navigation { mode = Navigation.Mode.None };
            dropdown.template.sizeDelta = new Vector2(dropdown.template.sizeDelta.x, listHeight);
            dropdown.ClearOptions();
            return dropdown;
        }

        /// <summary>Whether the dropdown's list is open.</summary>
        internal static bool Expanded(Dropdown dropdown)
        {
            return dropdown != null && dropdown.transform.Find("Dropdown List") != null;
        }

        /// <summary>Shows these labels (only rebuilt when they changed) and picks index, never telling the listeners.</summary>
        internal static void SetChoices(Dropdown d, List<string> shown, List<string> labels, int index)
        {
            if (!labels.SequenceEqual(shown))
            {
                shown.Clear();
                shown.AddRange(labels);
                d.ClearOptions();
                d.AddOptions(labels);
            }
            d.SetValueWithoutNotify(index);
            d.RefreshShownValue();
        }

        internal static Toggle Checkbox(Transform p, float x, float y, float size)
        {
            GameObject made = GUIManager.Instance.CreateToggle(p, size, size);
            Ui.Place(made, x, y, size, size);
            Toggle box = made.GetComponent<Toggle>();
            box.SetIsOnWithoutNotify(false);
            box.navigation = new Navigation { mode = Navigation.Mode.None };
            return box;
        }

        /// <summary>The game's star, looked up once; null when it has none.</summary>
        internal static Sprite Star()
        {
            if (!starSought)
            {
                starSought = true;
                star = GUIManager.Instance.GetSprite("star");
            }
            return star;
        }

        internal static Image Icon(Transform p, Sprite s, float x, float y, float size)
        {
            Image icon = Ui.Box("Icon", p, x, y, size, size).AddComponent<Image>();
            icon.sprite = s;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.enabled = s != null;
            return icon;
        }
    }
}
