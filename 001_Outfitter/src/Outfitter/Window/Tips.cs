/*
 * Hover tips for UI elements: each Tip component reports pointer enter, exit, click and disable to
 * the static Tips class, which tracks a single resting tip and when the pointer arrived on it.
 * Tips.Update is meant to run every frame; it shows one shared box once the pointer has rested
 * Delay seconds, asks the tip's Words again at most every Reask seconds while shown, and hides the
 * box whenever the conditions fail. The box is made lazily on the current canvas and placed under
 * the element, or above it when it would run past the bottom edge.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    /// <summary>One hover tip.</summary>
    internal sealed class Tip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerClickHandler
    {
        /// <summary>
        /// Called on every re-ask, so the text may change while the box is open; null or empty text
        /// hides the box.
        /// </summary>
        internal Func<string> Words;

        /// <summary>Shown whatever the help setting holds; for buttons that are their	own help.</summary>
        internal bool Always;

        /// <summary>Faded paint, reapplied whichever way the pointer goes.</summary>
        internal bool Faded;

        /// <summary>
        /// Set outside Module.Guard, so it stays accurate even if the guarded handler fails.
        /// </summary>
        internal bool Over { get; private set; }

        public void OnPointerEnter(PointerEventData data)
        {
            Over = true;
            Module.Guard("showing a button's help", () =>
            {
                Tips.Rest(this);
                Ui.PaintFade(this);
            });
        }

        public void OnPointerExit(PointerEventData data)
        {
            Over = false;
            Module.Guard("hiding a button's help", () =>
            {
                Tips.Leave(this);
                Ui.PaintFade(this);
            });
        }

        public void OnPointerClick(PointerEventData data)
        {
            Module.Guard("showing a button's help", () => Tips.Clicked(this));
        }

        /// <summary>
        /// A disabled element gets no pointer exit, so the tip is dropped here or the box could
        /// stay up for a vanished button.
        /// </summary>
        private void OnDisable()
        {
            Over = false;
            Module.Guard("hiding a button's help", () => Tips.Leave(this));
        }
    }

    /// <summary>Hover tips: a short box that appears near the button under the	pointer.</summary>
    internal static class Tips
    {
        private const float Delay = 0.45f;
        private const float BoxWidth = 320f;

        private static GameObject box;
        private static Text words;
        private static readonly Vector3[] corners = new Vector3[4];
        private static Tip resting;
        private static float since;
        private static float nextAsk;
        private const float Reask = 0.5f;

        /// <summary>Every frame. Shows the tip its button names once it has	rested a beat.</summary>
        internal static void Update(bool windowShows)
        {
            Update(windowShows, false);
        }

        internal static void Update(bool windowShows, bool popupShows)
        {
            // Always tips show while the window or a popup shows; other tips need the window, no
            // popup and HoverHelp switched on. Entered at 10.00 s, a tip shows from 10.45 s.
            bool showIt = resting != null
                && (resting.Always
                    ? windowShows || popupShows
                    : windowShows && !popupShows && Settings.HoverHelp != null
                        && Settings.HoverHelp.Value)
                && resting.isActiveAndEnabled
                && Time.unscaledTime - since >= Delay;
            if (!showIt)
            {
                Hide();
                return;
            }
            // While the box is up, text and position are refreshed only when nextAsk has passed.
            if (box != null && box.activeSelf && Time.unscaledTime < nextAsk)
                return;
            nextAsk = Time.unscaledTime + Reask;

            string text = resting.Words?.Invoke();
            if (string.IsNullOrEmpty(text))
            {
                Hide();
                return;
            }
            Show(text, (RectTransform)resting.transform);
        }

        /// <summary>
        /// Re-entering the same tip keeps its timer; a new tip restarts the delay and hides the
        /// previous box.
        /// </summary>
        internal static void Rest(Tip tip)
        {
            if (resting == tip) return;
            resting = tip;
            since = Time.unscaledTime;
            Hide();
        }

        /// <summary>Asked again at once: after Forget() the next button holds the	pointer already and sends no Enter of its own.</summary>
        internal static void Clicked(Tip tip)
        {
            // Setting nextAsk to zero makes the next Update ask Words again instead of waiting out
            // Reask.
            if (resting == null && tip.Over) Rest(tip);
            if (resting == tip) nextAsk = 0f;
        }

        internal static void Leave(Tip tip)
        {
            // Ignores exits from a tip that is no longer resting, so a late exit cannot clear a
            // newer tip.
            if (resting != tip) return;
            resting = null;
            Hide();
        }

        internal static void Forget()
        {
            resting = null;
            Hide();
        }

        private static void Hide()
        {
            if (box != null && box.activeSelf) box.SetActive(false);
        }

        private static void Show(string text, RectTransform over)
        {
            var canvas = Ui.CanvasRoot();
            // The box is rebuilt when the canvas root changes, so it always draws on the current
            // canvas.
            if (box == null || box.transform.parent != canvas) Make(canvas);
            if (words.text != text) words.text = text;

            var canvasRect = (RectTransform)canvas;
            var rect = (RectTransform)box.transform;
            // The width is set before preferredHeight is read so wrapping is measured at 320; a
            // preferred height of 41.2 gives 42 + 14 = 56.
            rect.sizeDelta = new Vector2(BoxWidth, rect.sizeDelta.y);
            float height = Mathf.Ceil(words.preferredHeight) + 14f;
            rect.sizeDelta = new Vector2(BoxWidth, height);

            over.GetWorldCorners(corners);
            var lowerLeft = (Vector2)canvasRect.InverseTransformPoint(corners[0]);
            var upperLeft = (Vector2)canvasRect.InverseTransformPoint(corners[1]);
            var area = canvasRect.rect;

            // Keeps the box at least 4 units inside the canvas sides while lining up with the
            // element's left edge.
            float left = Mathf.Clamp(
                lowerLeft.x, area.xMin + 4f, area.xMax - BoxWidth - 4f);
            float top = lowerLeft.y - 6f;
            // With a top-left pivot, flipping above puts the box's top at the element's upper edge
            // plus 6 plus the box height.
            if (top - height < area.yMin + 4f) top = upperLeft.y + 6f + height;

            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(left, top);
            if (!box.activeSelf) box.SetActive(true);
            // Moved last among its siblings so it draws over the other children of the canvas.
            box.transform.SetAsLastSibling();
        }

        private static void Make(Transform canvas)
        {
            if (box != null) UnityEngine.Object.Destroy(box);

            box = new GameObject("Outfitter_Tip",
                typeof(RectTransform));
            box.transform.SetParent(canvas, false);
            ((RectTransform)box.transform).sizeDelta = new Vector2(BoxWidth, 40f);

            var frame = box.AddComponent<Image>();
            frame.color = new Color(0.08f, 0.07f, 0.06f, 0.94f);
            frame.raycastTarget = false;
            var edge = box.AddComponent<Outline>();
            edge.effectColor = new Color(1f, 0.75f, 0.35f, 0.60f);
            edge.effectDistance = new Vector2(1f, -1f);

            // The box and its text take no raycasts, so a box under the pointer cannot steal hover
            // events from the element beneath.
            var rest = box.AddComponent<CanvasGroup>();
            rest.blocksRaycasts = false;
            rest.interactable = false;

            var gui = Jotunn.Managers.GUIManager.Instance;
            var textGo = gui.CreateText(
                text: "", parent: box.transform,
                anchorMin: new Vector2(0f, 1f), anchorMax: new Vector2(0f, 1f),
                position: Vector2.zero,
                font: gui.AveriaSerif,
                fontSize: 14,
                color: Ui.Plain,
                outline: true, outlineColor: Color.black,
                width: BoxWidth - 16f, height: 40f,
                addContentSizeFitter: false);

            // The text stretches over the box with 8-unit side and 6-unit top and bottom insets.
            var inside = (RectTransform)textGo.transform;
            inside.anchorMin = Vector2.zero;
            inside.anchorMax = Vector2.one;
            inside.pivot = new Vector2(0.5f, 0.5f);
            inside.offsetMin = new Vector2(8f, 6f);
            inside.offsetMax = new Vector2(-8f, -6f);

            words = textGo.GetComponent<Text>();
            words.alignment = TextAnchor.UpperLeft;
            words.horizontalOverflow = HorizontalWrapMode.Wrap;
            words.verticalOverflow = VerticalWrapMode.Overflow;
            words.raycastTarget = false;
            // Rich text is off, so any tags left in the tip text show as literal characters.
            words.supportRichText = false;
            box.SetActive(false);
        }
    }
}
