// Stand-in for Unity's UI modules (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events), which
// cannot be had here: components that hold their values, real events and listeners, pointer handlers the
// host calls through ExecuteEvents, and a plain layout pass (layout groups, layout elements, size fitters).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (var call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only the Selectables on the old object hear of the change, through Deselected. Unity's
        /// event system also sends deselect and select events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            var old = currentSelectedGameObject;
            if (old == selected) return;
            currentSelectedGameObject = selected;
            if (old != null) foreach (var s in old.GetComponents<UI.Selectable>()) s.Deselected();
        }

        internal override void Live(bool on)
        {
            if (on && current == null) current = this;
            else if (!on && current == this) current = null;
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// This stub drops the event system passed in, where Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public int clickCount { get; set; }
        public bool dragging { get; set; }
    }

    /// <summary>Sends pointer events to the handlers of an object, as the event system does; the host's pointer uses it.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag((PointerEventData)d);
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag((PointerEventData)d);
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag((PointerEventData)d);
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, d) => h.OnDrop((PointerEventData)d);
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll((PointerEventData)d);

        static IEnumerable<T> Handlers<T>(GameObject target) =>
            target == null ? Enumerable.Empty<T>() : target.GetComponents<T>().Where(h => h is not Behaviour b || b.isActiveAndEnabled);

        /// <summary>Calls every live handler of T on the object; true when there was one.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target).ToArray();
            foreach (var h in handlers) functor(h, eventData);
            return handlers.Length > 0;
        }

        /// <summary>The object or its nearest parent with a live handler of T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        /// <summary>Sends to the nearest handler up the hierarchy and returns the object that took it.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            if (target != null) Execute(target, eventData, callbackFunction);
            return target;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        float fill = 1;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
    }

    /// <summary>How long a text is laid out: a plain measure of glyphs half the font size wide and lines 1.2 high.</summary>
    internal static class TextMeasure
    {
        static readonly Regex Tags = new("<[^<>]*>");

        /// <summary>
        /// For example, "Hello world" at size 20 with a wrap width of 60 gives a glyph of 10 and a
        /// line width of 110, which is over 60. "Hello" makes a run of 50, and "world" would bring
        /// it to 110, so a second line starts. The result is 60 wide (the wrap width) and 2 × 24 =
        /// 48 high.
        /// </summary>
        internal static Vector2 Size(string text, float fontSize, bool rich, float wrapWidth)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            if (rich) text = Tags.Replace(text, "");
            float glyph = fontSize * 0.5f, widest = 0;
            var lines = 0;
            foreach (var line in text.Split('\n'))
            {
                var width = line.Length * glyph;
                if (wrapWidth > 0 && width > wrapWidth)
                {
                    var run = 0f;
                    lines++;
                    foreach (var word in line.Split(' '))
                    {
                        var w = word.Length * glyph;
                        if (run > 0 && run + glyph + w > wrapWidth) { lines++; run = 0; }
                        run += (run > 0 ? glyph : 0) + w;
                        while (run > wrapWidth) { lines++; run -= wrapWidth; }
                        widest = Math.Max(widest, Math.Min(run, wrapWidth));
                    }
                    widest = wrapWidth;
                }
                else { lines++; widest = Math.Max(widest, width); }
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    /// <summary>The legacy UI text.</summary>
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1;
        public float preferredWidth => TextMeasure.Size(text, fontSize, supportRichText, 0).x;
        public float preferredHeight => TextMeasure.Size(text, fontSize, supportRichText,
            horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0).y * lineSpacing;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new(0.96f, 0.96f, 0.96f, 1), pressedColor = new(0.78f, 0.78f, 0.78f, 1),
            selectedColor = new(0.96f, 0.96f, 0.96f, 1), disabledColor = new(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1, fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        /// <summary>Interactable, and no CanvasGroup above it forbids it.</summary>
        public virtual bool IsInteractable() =>
            interactable && Groups().All(g => !g.enabled || g.interactable);

        /// <summary>
        /// This walks every CanvasGroup up to the root. Unity stops at a group that ignores parent
        /// groups.
        /// </summary>
        CanvasGroup[] Groups()
        {
            var groups = new List<CanvasGroup>();
            for (var t = transform; t != null; t = t.parent) groups.AddRange(t.GetComponents<CanvasGroup>());
            return groups.ToArray();
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// This selects even when the navigation mode is None, where Unity skips selection. No
        /// pressed state or colour tint is kept here.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) Select();
        }

        internal virtual void Deselected() { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();

        /// <summary>A left click runs the listeners while the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        public ToggleEvent onValueChanged { get; set; } = new();
        public Graphic graphic { get; set; }
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>
        /// The graphic is left as it is, and there is no toggle group. Unity's Toggle fades the
        /// graphic in or out.
        /// </summary>
        void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(on);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string value = "";
        Text shown;
        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Graphic placeholder { get; set; }
        public Text textComponent { get => shown; set { shown = value; Show(); } }
        public bool isFocused { get; private set; }

        public string text { get => value; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);

        /// <summary>Keeps what the field accepts: one line, the limit, digits for a number.</summary>
        void Set(string input, bool notify)
        {
            input ??= "";
            if (lineType == LineType.SingleLine) input = input.Replace("\n", "").Replace("\r", "");
            if (contentType == ContentType.IntegerNumber) input = new string(input.Where((c, i) => char.IsDigit(c) || (c == '-' && i == 0)).ToArray());
            if (contentType == ContentType.DecimalNumber) input = Regex.Match(input, @"^-?\d*\.?\d*").Value;
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (input == value) return;
            value = input;
            Show();
            if (notify) onValueChanged.Invoke(value);
        }

        void Show()
        {
            if (shown != null) shown.text = contentType == ContentType.Password ? new string('*', value.Length) : value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
        }

        /// <summary>
        /// This stub takes focus at once. Unity's InputField takes it in its next update.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            Select();
            isFocused = true;
        }

        /// <summary>Ends the edit: the field loses focus and onEndEdit hears the text.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(value);
        }

        internal override void Deselected() => DeactivateInputField();
        internal override void Live(bool on) { if (!on) DeactivateInputField(); }
    }

    public class Dropdown : Selectable, IPointerClickHandler
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) => this.text = text;
            public string text { get; set; }
            public Sprite image { get; set; }
        }
        public class DropdownEvent : UnityEvent<int> { }

        int chosen;
        GameObject list;
        public List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new();
        public Text captionText { get; set; }
        public Text itemText { get; set; }
        public RectTransform template { get; set; }
        public int value { get => chosen; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            input = Mathf.Clamp(input, 0, Math.Max(0, options.Count - 1));
            if (input == chosen) return;
            chosen = input;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(chosen);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = chosen < options.Count ? options[chosen].text ?? "" : "";
        }

        public void ClearOptions() { options.Clear(); chosen = 0; RefreshShownValue(); }
        public void AddOptions(List<string> texts) { options.AddRange(texts.Select(t => new OptionData(t))); RefreshShownValue(); }
        public void AddOptions(List<OptionData> add) { options.AddRange(add); RefreshShownValue(); }

        /// <summary>Opens the list: a "Dropdown List" child with one toggle per option; picking one sets the value and closes it.</summary>
        public void Show()
        {
            // This stub does not read template or itemText. Unity clones the template and puts a
            // blocker behind the list, while this builds bare items with a Text label.
            if (list != null || !IsActive() || !IsInteractable()) return;
            list = new GameObject("Dropdown List", typeof(RectTransform));
            list.transform.SetParent(transform, false);
            for (var i = 0; i < options.Count; i++)
            {
                var item = new GameObject($"Item {i}: {options[i].text}", typeof(RectTransform));
                item.transform.SetParent(list.transform, false);
                var toggle = item.AddComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == chosen);
                var label = new GameObject("Item Label", typeof(RectTransform)).AddComponent<Text>();
                label.transform.SetParent(item.transform, false);
                label.text = options[i].text ?? "";
                var index = i;
                toggle.onValueChanged.AddListener(_ => { Hide(); value = index; });
            }
        }

        public void Hide()
        {
            if (list != null) Destroy(list);
            list = null;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Show();
        }
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>The content's bounds in the view's space.</summary>
        Rect ContentBounds()
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 a = View.InverseTransformPoint(corners[0]), b = View.InverseTransformPoint(corners[2]);
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        /// <summary>1 at the top of the content, 0 at its bottom, as in Unity.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0;
                Rect view = View.rect, bounds = ContentBounds();
                if (bounds.height <= view.height) return view.yMin > bounds.yMin ? 1 : 0;
                return (view.yMin - bounds.yMin) / (bounds.height - view.height);
            }
            set
            {
                if (content == null) return;
                if (movementType == MovementType.Clamped) value = Mathf.Clamp01(value);
                Rect view = View.rect, bounds = ContentBounds();
                var min = view.yMin - value * (bounds.height - view.height);
                var scale = content.parent != null ? content.parent.lossyScale.y / View.lossyScale.y : 1;
                content.anchoredPosition += new Vector2(0, (min - bounds.yMin) / (scale == 0 ? 1 : scale));
            }
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var d = data.scrollDelta;
            d.y = -d.y;
            if (vertical && !horizontal) { if (Math.Abs(d.x) > Math.Abs(d.y)) d.y = d.x; d.x = 0; }
            if (horizontal && !vertical) { if (Math.Abs(d.y) > Math.Abs(d.x)) d.x = d.y; d.y = 0; }
            content.anchoredPosition += d * scrollSensitivity;
            // Only vertical movement is clamped here, and Elastic content is never pulled back,
            // whereas Unity clamps or springs both axes.
            if (movementType == MovementType.Clamped && vertical) verticalNormalizedPosition = verticalNormalizedPosition;
        }
    }

    public class RectMask2D : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }

    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1, -1);
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) => (this.left, this.right, this.top, this.bottom) = (left, right, top, bottom);
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    /// <summary>A layout component: a group that places its children or a fitter that sizes its own rect.</summary>
    public abstract class LayoutBase : UIBehaviour
    {
        static readonly HashSet<LayoutBase> active = new();
        /// <summary>
        /// This rebuilds every active layout root in full before each render. Unity rebuilds only
        /// layouts marked dirty.
        /// </summary>
        static LayoutBase() => Canvas.willRenderCanvases += () =>
        {
            active.RemoveWhere(l => l.destroyed);
            foreach (var root in active.Where(l => l.isActiveAndEnabled).Select(l => LayoutRoot(l.transform)).Distinct().ToArray())
                LayoutRebuilder.ForceRebuildLayoutImmediate(root);
        };

        internal override void Live(bool on) { if (on) active.Add(this); else active.Remove(this); }

        static RectTransform LayoutRoot(Transform t)
        {
            while (t.parent is RectTransform p && p.GetComponents<LayoutBase>().Any(l => l.isActiveAndEnabled)) t = p;
            return (RectTransform)t;
        }

        internal virtual void Fit(int axis) { }
        internal virtual void Arrange(int axis) { }
    }

    public abstract class LayoutGroup : LayoutBase
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
        internal abstract float Preferred(int axis);

        internal RectTransform[] Children => transform.Cast<Transform>().OfType<RectTransform>()
            .Where(c => c.gameObject.activeInHierarchy && c.GetComponents<LayoutElement>().All(e => !e.isActiveAndEnabled || !e.ignoreLayout)).ToArray();

        internal float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        internal float Inner(int axis) => ((RectTransform)transform).rect.size.Get(axis) - Pad(axis);
        internal float Align(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        /// <summary>Places a child at pos (from the left, or down from the top) with size along the axis, anchored top-left.</summary>
        internal static void Place(RectTransform child, int axis, float pos, float size)
        {
            var min = child.anchorMin; var max = child.anchorMax; var at = child.anchoredPosition; var sd = child.sizeDelta;
            if (axis == 0) { min.x = max.x = 0; at.x = pos + size * child.pivot.x; sd.x = size; }
            else { min.y = max.y = 1; at.y = -pos - size * (1 - child.pivot.y); sd.y = size; }
            (child.anchorMin, child.anchorMax, child.anchoredPosition, child.sizeDelta) = (min, max, at, sd);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract int Main { get; }

        bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        float Size(RectTransform c, int axis) => Control(axis) ? LayoutRebuilder.Preferred(c, axis) : c.rect.size.Get(axis);

        internal override float Preferred(int axis)
        {
            var sizes = Children.Select(c => Size(c, axis)).ToArray();
            return Pad(axis) + (axis == Main ? sizes.Sum() + spacing * Math.Max(0, sizes.Length - 1) : sizes.DefaultIfEmpty(0).Max());
        }

        internal override void Arrange(int axis)
        {
            var children = Children;
            var inner = Inner(axis);
            var start = axis == 0 ? padding.left : padding.top;
            if (axis == Main)
            {
                var sizes = children.Select(c => Size(c, axis)).ToArray();
                var room = inner - sizes.Sum() - spacing * Math.Max(0, sizes.Length - 1);
                // Spare room is shared evenly, and only when the group both controls and expands
                // the axis. LayoutElement flexible sizes are never read, while Unity shares room
                // by flexible weight. For example, an inner size of 300, children of 100 and 80,
                // and spacing of 10 leave a room of 110. Each child grows by 55, giving 155 at 0
                // and 135 at 165.
                var grow = Control(axis) && Expand(axis) && room > 0 && sizes.Length > 0 ? room / sizes.Length : 0;
                var pos = start + (grow > 0 ? 0 : Math.Max(0, room) * Align(axis));
                for (var i = 0; i < children.Length; i++)
                {
                    Place(children[i], axis, pos, sizes[i] + grow);
                    pos += sizes[i] + grow + spacing;
                }
            }
            else
                foreach (var c in children)
                {
                    var size = Control(axis) && Expand(axis) ? inner : Control(axis) ? Math.Min(inner, Size(c, axis)) : Size(c, axis);
                    Place(c, axis, start + (inner - size) * Align(axis), size);
                }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Main => 1; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Main => 0; }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        int Columns(int count)
        {
            if (constraint == Constraint.FixedColumnCount) return Math.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Math.Max(1, (count + constraintCount - 1) / Math.Max(1, constraintCount));
            return Math.Max(1, (int)((Inner(0) + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
        }

        /// <summary>
        /// With the Flexible constraint, the preferred size follows the columns that fit the
        /// current width. Unity takes the square root of the child count, rounded up, as the
        /// preferred column count.
        /// </summary>
        internal override float Preferred(int axis)
        {
            var count = Children.Length;
            var cols = Columns(count);
            var n = axis == 0 ? Math.Min(cols, count) : (count + cols - 1) / cols;
            return Pad(axis) + n * cellSize.Get(axis) + Math.Max(0, n - 1) * spacing.Get(axis);
        }

        /// <summary>
        /// Cells always start at the top left after padding. The start corner, start axis and
        /// childAlignment that Unity's grid uses are not applied.
        /// </summary>
        internal override void Arrange(int axis)
        {
            var children = Children;
            var cols = Columns(children.Length);
            for (var i = 0; i < children.Length; i++)
            {
                var cell = axis == 0 ? i % cols : i / cols;
                Place(children[i], axis, (axis == 0 ? padding.left : padding.top) + cell * (cellSize.Get(axis) + spacing.Get(axis)), cellSize.Get(axis));
            }
        }
    }

    public class ContentSizeFitter : LayoutBase
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        /// <summary>Sets the rect's size on the axis to its preferred (or minimum) size.</summary>
        internal override void Fit(int axis)
        {
            var mode = axis == 0 ? horizontalFit : verticalFit;
            if (mode == FitMode.Unconstrained) return;
            var rect = (RectTransform)transform;
            var size = mode == FitMode.PreferredSize ? LayoutRebuilder.Preferred(rect, axis) : LayoutRebuilder.Minimum(rect, axis);
            var parent = rect.parent is RectTransform p ? p.rect.size : Vector2.zero;
            var sd = rect.sizeDelta;
            if (axis == 0) sd.x = size - parent.x * (rect.anchorMax.x - rect.anchorMin.x);
            else sd.y = size - parent.y * (rect.anchorMax.y - rect.anchorMin.y);
            rect.sizeDelta = sd;
        }
    }

    static class AxisExtensions
    {
        internal static float Get(this Vector2 v, int axis) => axis == 0 ? v.x : v.y;
    }

    /// <summary>The layout pass: per axis, fitters size their rects and groups place their children, top down.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Pass(layoutRoot, 0);
            Pass(layoutRoot, 1);
        }

        static void Pass(RectTransform rect, int axis)
        {
            if (!rect.gameObject.activeInHierarchy) return;
            foreach (var l in rect.GetComponents<LayoutBase>()) if (l.isActiveAndEnabled) l.Fit(axis);
            foreach (var l in rect.GetComponents<LayoutBase>()) if (l.isActiveAndEnabled) l.Arrange(axis);
            foreach (Transform child in rect) if (child is RectTransform r) Pass(r, axis);
        }

        static LayoutElement Element(RectTransform rect) => rect.GetComponents<LayoutElement>().FirstOrDefault(e => e.isActiveAndEnabled);

        /// <summary>A LayoutElement's value when set, else the largest of its group's and its text's.</summary>
        internal static float Preferred(RectTransform rect, int axis)
        {
            // A LayoutElement that sets only a minimum returns that minimum here. Unity would
            // still take the larger of it and the group's or text's preferred size.
            var e = Element(rect);
            var set = e == null ? -1 : Math.Max(axis == 0 ? e.minWidth : e.minHeight, axis == 0 ? e.preferredWidth : e.preferredHeight);
            if (set >= 0) return set;
            var size = 0f;
            foreach (var g in rect.GetComponents<LayoutGroup>()) if (g.isActiveAndEnabled) size = Math.Max(size, g.Preferred(axis));
            foreach (var t in rect.GetComponents<Text>()) if (t.isActiveAndEnabled) size = Math.Max(size, axis == 0 ? t.preferredWidth : t.preferredHeight);
            foreach (var t in rect.GetComponents<TMPro.TMP_Text>()) if (t.isActiveAndEnabled) size = Math.Max(size, axis == 0 ? t.preferredWidth : t.preferredHeight);
            return size;
        }

        /// <summary>
        /// Only a LayoutElement's minimum counts here, where Unity also takes the minimum sizes
        /// that groups and texts report.
        /// </summary>
        internal static float Minimum(RectTransform rect, int axis)
        {
            var e = Element(rect);
            return Math.Max(0, e == null ? 0 : axis == 0 ? e.minWidth : e.minHeight);
        }
    }
}
