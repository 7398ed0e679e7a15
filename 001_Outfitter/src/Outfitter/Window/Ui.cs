using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Outfitter.Window {
    using Text = UnityEngine.UI.Text;

    /// <summary>
    /// The pieces every window is made of — frames, lines of writing, buttons
    /// — built out of the game's own, so they look like the game's own, not a
    /// guess at it.
    /// </summary>
    internal static class Ui {
        /// <summary>
        /// The one canvas the whole mod draws into, built once and kept.
        /// </summary>
        static Canvas ownCanvas;

        /// <summary>
        /// How see-through a dead button is, and how see-through a faded one is
        /// while the cursor isn't over it.
        /// </summary>
        const float OffAlpha = 0.25f;
        const float FadedAlpha = 0.45f;
        const string LitFrame = "Outfitter_Lit";
        internal static readonly Color Cell = new Color(0.12f, 0.10f, 0.08f, 0.85f);
        internal static readonly Color CellWorn = new Color(0.16f, 0.27f, 0.42f, 0.9f);
        internal static readonly Color CellPicked = new Color(0.55f, 0.36f, 0.08f, 0.95f);
        /// <summary>
        /// A food that's on a bench: a picture of what it is, not an order drawn over it.
        /// </summary>
        internal static readonly Color CellFood = new Color(0.14f, 0.30f, 0.14f, 0.9f);
        internal static readonly Color Missing = new Color(1f, 0.35f, 0.30f, 0.9f);
        internal static readonly Color Bad = new Color(1f, 0.45f, 0.35f, 1f);
        internal static readonly Color Good = new Color(0.6f, 0.9f, 0.5f, 1f);
        internal static readonly Color Plain = new Color(0.95f, 0.92f, 0.85f, 1f);
        internal static readonly Color Quiet = new Color(0.75f, 0.72f, 0.65f, 1f);
        internal static readonly Color RowPlain = new Color(0f, 0f, 0f, 0f);
        internal static readonly Color RowHover = new Color(1f, 1f, 1f, 0.09f);
        internal static readonly Color RowPicked = new Color(0.36f, 0.49f, 0.65f, 0.95f);

        internal static Transform CanvasRoot() {
            if (ownCanvas == null) {
                // One canvas the whole mod draws into, kept in the scene and on
                // the layer of the game's own GUI, with the game's own factors.
                Canvas front = GUIManager.CustomGUIFront.GetComponent<Canvas>();
                Canvas gameRoot = front != null ? front.rootCanvas : null;
                GameObject mine = new GameObject("Outfitter_Canvas",
                    typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                mine.layer = GUIManager.CustomGUIFront.layer;
                if (mine.scene != GUIManager.CustomGUIFront.scene) {
                    SceneManager.MoveGameObjectToScene(mine, GUIManager.CustomGUIFront.scene);
                }
                ownCanvas = mine.GetComponent<Canvas>();
                // An overlay canvas of its own depth, in front of everything at
                // once: a pack, a settlements window and a stand can no more
                // open under one another, because nothing else in the game
                // sits at this number.
                ownCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                ownCanvas.sortingOrder = 2002;
                if (front != null) {
                    ownCanvas.additionalShaderChannels = front.additionalShaderChannels;
                }
                if (gameRoot != null) {
                    // It adopts the game's own board's factors.
                    ownCanvas.pixelPerfect = gameRoot.pixelPerfect;
                    ownCanvas.scaleFactor = gameRoot.scaleFactor;
                    ownCanvas.referencePixelsPerUnit = gameRoot.referencePixelsPerUnit;
                }
            }
            return ownCanvas.transform;
        }

        /// <summary>
        /// The gold, exactly as the rest of the game draws it. GUIManager is a
        /// singleton, so it is always there by the time a mod has a screen.
        /// </summary>
        internal static Color Orange => GUIManager.Instance.ValheimOrange;

        internal enum Look { Off, On, Lit, Dim = Off, Normal = On, Plain = On, Picked = Lit }

        /// <summary>
        /// The size a window is drawn at: the game's own canvas scale, times
        /// the size setting, never more than the screen has room for.
        /// 
        /// The factor never touches Content, which is the design size: only
        /// the canvas scale changes with the size.
        /// </summary>
        internal static void FitCanvas() {
            if (ownCanvas == null || GUIManager.CustomGUIFront == null) {
                return;
            }
            Canvas front = GUIManager.CustomGUIFront.GetComponent<Canvas>();
            Canvas gameRoot = front != null ? front.rootCanvas : null;
            if (gameRoot == null) {
                return;
            }
            WindowSize size = Settings.Size != null ? Settings.Size.Value : WindowSize.Small;
            float factor = gameRoot.scaleFactor * SizeFactor(
                size, gameRoot.scaleFactor, Screen.width, Screen.height, Content.x, Content.y);
            if (!Mathf.Approximately(ownCanvas.scaleFactor, factor)) {
                ownCanvas.scaleFactor = factor;
            }
        }

        internal static Vector2 Content = new Vector2(900f, 760f);

        internal static float SizeFactor(
                WindowSize size, float gameScale, float screenWidth,
                float screenHeight, float width, float height) {
            float factor = size == WindowSize.Large ? 1.5f
                : size == WindowSize.Medium ? 1.25f : 1f;
            // The room there is on the screen, at the game's own scale: the
            // factor never grows a window past it.
            float room = Mathf.Min(screenWidth * 0.98f / Mathf.Max(1f, width),
                                   screenHeight * 0.96f / Mathf.Max(1f, height))
                / Mathf.Max(0.01f, gameScale);
            return Mathf.Max(0.01f, Mathf.Min(factor, room));
        }

        /// <summary>
        /// Moves a frame: anchored at its own top corner, y measured down from there.
        /// </summary>
        internal static RectTransform Place(GameObject thing,
                float x, float y, float width, float height) {
            RectTransform rect = (RectTransform)thing.transform;
            Vector2 topLeft = new Vector2(0f, 1f);
            rect.pivot = topLeft;
            rect.anchorMin = rect.anchorMax = topLeft;
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// A frame to build a window out of, under our canvas.
        /// </summary>
        internal static GameObject Box(string name, Transform parent,
                float x, float y, float width, float height, Color? color = null) {
            GameObject thing = new GameObject(name, typeof(RectTransform));
            thing.transform.SetParent(parent, false);
            Place(thing, x, y, width, height);
            if (color != null) {
                Image image = thing.AddComponent<Image>();
                image.color = color.Value;
                image.raycastTarget = false;
            }
            return thing;
        }

        /// <summary>
        /// A line of writing, in the game's own look: the game's own font and
        /// a black outline.
        /// </summary>
        internal static Text Label(Transform parent, string text,
                float x, float y, float width, float height,
                int size = 16, TextAnchor align = TextAnchor.MiddleLeft,
                Color? color = null, bool bold = false, bool wrap = true) {
            GameObject thing = GUIManager.Instance.CreateText(
                text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                size, color ?? Plain, true, Color.black, width, height, false);
            Place(thing, x, y, width, height);
            Text note = thing.GetComponent<Text>();
            note.alignment = align;
            note.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            note.verticalOverflow = VerticalWrapMode.Truncate;
            note.raycastTarget = false;
            note.supportRichText = false;
            return note;
        }

        /// <summary>
        /// A button in the game's own look. Its navigation is turned off:
        /// a mouse game's buttons must never start reacting to the arrow keys a
        /// person is holding to sail.
        /// </summary>
        internal static Button Button(Transform parent, string text,
                float x, float y, float width, float height, UnityAction onClick) {
            GameObject thing = GUIManager.Instance.CreateButton(
                text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, width, height);
            Place(thing, x, y, width, height);
            Button button = thing.GetComponent<Button>();
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// The words on a button. Asked for every frame, like every other
        /// writer on a screen that moves, and so silent while nothing changes.
        /// </summary>
        internal static void SetButtonText(Button button, string text) {
            Text writing = button != null ? button.GetComponentInChildren<Text>(true) : null;
            if (writing != null && writing.text != text) {
                writing.text = text;
            }
        }

        /// <summary>
        /// Lights a button or puts it out. Off is the interface's own way of
        /// saying a button is dead — it stops being clicked and is drawn faint.
        /// Lit wears a gold frame. Asked for every frame, like every other
        /// writer on a screen that moves, and so silent while nothing changes.
        /// 
        /// Faded is not off: a faded button is still clickable, only dimmed
        /// while the cursor isn't over it.
        /// 
        /// A button's words go through SetButtonText.
        /// </summary>
        internal static void Set(Button button, Look look) {
            if (button == null) {
                return;
            }
            bool enabled = look != Look.Off;
            if (button.interactable != enabled) {
                button.interactable = enabled;
            }
            Tip tip = button.GetComponent<Tip>();
            float alpha = !enabled ? OffAlpha
                : tip != null && tip.Faded && !tip.Over ? FadedAlpha : 1f;
            CanvasGroup group = button.GetComponent<CanvasGroup>();
            if (group == null) {
                group = button.gameObject.AddComponent<CanvasGroup>();
            }
            if (!Mathf.Approximately(group.alpha, alpha)) {
                group.alpha = alpha;
            }
            bool held = look == Look.Lit;
            Transform frame = button.transform.Find(LitFrame);
            if (frame == null && held) {
                frame = MakeFrame(button.transform);
            }
            if (frame != null && frame.gameObject.activeSelf != held) {
                frame.gameObject.SetActive(held);
            }
        }

        /// <summary>
        /// The frame a lit button wears: four gold edges, three wide, laid
        /// just outside it.
        /// 
        /// Built the first time a button is lit and kept — a button that's
        /// never lit never carries one.
        /// </summary>
        static Transform MakeFrame(Transform button) {
            GameObject holder = new GameObject(LitFrame, typeof(RectTransform));
            holder.transform.SetParent(button, false);
            RectTransform rect = (RectTransform)holder.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(-3f, -3f);
            rect.offsetMax = new Vector2(3f, 3f);
            Edge(holder.transform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0.5f, 0f), new Vector2(0f, 3f));
            Edge(holder.transform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0f, 3f));
            Edge(holder.transform, new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(0f, 0.5f), new Vector2(3f, 0f));
            Edge(holder.transform, new Vector2(1f, 0f), new Vector2(1f, 1f),
                new Vector2(1f, 0.5f), new Vector2(3f, 0f));
            return holder.transform;
        }

        /// <summary>
        /// One gold edge of a lit frame, stretched along the anchors it's given.
        /// </summary>
        static void Edge(Transform frame, Vector2 min, Vector2 max,
                Vector2 pivot, Vector2 size) {
            GameObject edge = new GameObject("Edge", typeof(RectTransform));
            edge.transform.SetParent(frame, false);
            RectTransform rect = (RectTransform)edge.transform;
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;
            Image image = edge.AddComponent<Image>();
            image.color = new Color(1f, 0.62f, 0.15f, 1f);
            image.raycastTarget = false;
        }

        /// <summary>
        /// Marks a button as one that dims while the cursor isn't over it.
        /// Silent while nothing changes. A window without faded buttons simply
        /// never asks.
        /// </summary>
        internal static void SetFaded(Button button, bool faded) {
            Tip tip = button != null ? button.GetComponent<Tip>() : null;
            if (tip == null || tip.Faded == faded) {
                return;
            }
            tip.Faded = faded;
            PaintFade(tip);
        }

        /// <summary>
        /// A button's dimness as the cursor left it: faded when it's faded and
        /// the cursor is away, whole otherwise. A dead button is left as it is.
        /// </summary>
        internal static void PaintFade(Tip tip) {
            Button button = tip != null ? tip.GetComponent<Button>() : null;
            if (button == null || !button.interactable) {
                return;
            }
            CanvasGroup group = button.GetComponent<CanvasGroup>();
            if (group == null) {
                group = button.gameObject.AddComponent<CanvasGroup>();
            }
            group.alpha = tip.Faded && !tip.Over ? FadedAlpha : 1f;
        }

        /// <summary>
        /// Tells the cursor to speak of a thing.
        /// </summary>
        internal static void Help(Component thing, Func<string> words) {
            if (thing == null) {
                return;
            }
            Tip tip = thing.GetComponent<Tip>();
            if (tip == null) {
                tip = thing.gameObject.AddComponent<Tip>();
            }
            tip.Words = words;
        }

        internal static void Help(Component thing, string words) {
            Help(thing, () => words);
        }

        /// <summary>
        /// An icon on its own: blank until one is put on it, and never blocking
        /// a click meant for the button beneath it.
        /// </summary>
        internal static Image Icon(Transform parent, float x, float y, float size) {
            Image icon = Box("Icon", parent, x, y, size, size).AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.enabled = false;
            return icon;
        }

        /// <summary>
        /// A part that scrolls, with a frame behind it and no scroll bar. The
        /// part it returns is the one to draw into: a vertical layout that
        /// grows with what's put in it.
        /// </summary>
        internal static RectTransform Scroll(string name, Transform parent,
                float x, float y, float width, float height) {
            GameObject frame = Box(name, parent, x, y, width, height, new Color(0, 0, 0, 0.35f));
            ScrollRect scrolls = frame.AddComponent<ScrollRect>();
            scrolls.horizontal = false;
            scrolls.movementType = ScrollRect.MovementType.Clamped;
            scrolls.scrollSensitivity = 30f;
            GameObject viewport = Box("Viewport", frame.transform, 0f, 0f, width, height);
            viewport.AddComponent<RectMask2D>();
            viewport.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            GameObject content = Box("Content", viewport.transform, 0f, 0f, width, 0f);
            RectTransform rect = (RectTransform)content.transform;
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = 2f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            content.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;
            scrolls.viewport = (RectTransform)viewport.transform;
            scrolls.content = rect;
            return rect;
        }

        /// <summary>
        /// A line of a list: a frame that can be clicked, reports what's under
        /// the cursor and lights when it's hovered. The interface's own buttons
        /// all carry the game's border and orange, which is exactly what a
        /// flat, deliberately plain panel is asked not to.
        /// 
        /// Its caption sits on the left edge, stretched to the row's width.
        /// </summary>
        internal static Clicks Row(Transform content, float height,
                out Image background, out Text label) {
            GameObject made = new GameObject("Row", typeof(RectTransform));
            made.transform.SetParent(content, false);
            LayoutElement layout = made.AddComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = height;
            background = made.AddComponent<Image>();
            background.color = RowPlain;
            Clicks clicks = made.AddComponent<Clicks>();
            clicks.Background = background;
            label = Label(made.transform, string.Empty, 8f, 0f, 220f, height);
            RectTransform rect = (RectTransform)label.transform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.offsetMin = new Vector2(8f, 0f);
            rect.offsetMax = new Vector2(-4f, 0f);
            return clicks;
        }

        /// <summary>
        /// Whether the player is typing into a box — a filter — so a key
        /// pressed there is not taken as a command.
        /// </summary>
        internal static bool Typing() {
            GameObject focused = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject : null;
            if (focused != null) {
                InputField field = focused.GetComponent<InputField>();
                if (field != null) {
                    return field.isFocused;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A row that reports what happened to it, right or left, and what's under
    /// the cursor. The interface's own buttons would arrive with the game's
    /// border and orange, which is exactly what this panel is asked not to be.
    /// </summary>
    internal sealed class Clicks : MonoBehaviour,
            IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
        internal System.Action OnLeft;
        internal System.Action OnRight;
        internal System.Action OnEnter;
        internal System.Action OnExit;
        internal Image Background;
        internal Color Normal = Ui.RowPlain;
        internal bool Lights = true;

        public void OnPointerClick(PointerEventData data) {
            System.Action action = data.button == PointerEventData.InputButton.Right ? OnRight
                : data.button == PointerEventData.InputButton.Left ? OnLeft : null;
            if (action != null) {
                Module.Guard("answering a click in Outfitter's window", action);
            }
        }

        public void OnPointerEnter(PointerEventData data) {
            if (Lights && Background != null) {
                Background.color = Ui.RowHover;
            }
            if (OnEnter != null) {
                Module.Guard("showing what's under the pointer", OnEnter);
            }
        }

        public void OnPointerExit(PointerEventData data) {
            if (Lights && Background != null) {
                Background.color = Normal;
            }
            if (OnExit != null) {
                Module.Guard("showing what's under the pointer", OnExit);
            }
        }
    }

}
