using System;
using Outfitter.Loadouts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Outfitter.Window
{
    /// <summary>
    /// What a drag is carrying: an item the player is putting on, or one that's already on.
    /// </summary>
    internal sealed class DragItem
    {
        /// <summary>The item's prefab name — the portable half of its identity, and what a saved loadout is made of.</summary>
        internal string Prefab;

        /// <summary>The item's variant.</summary>
        internal int Variant;

        /// <summary>A representative item — the catalogued sample, or the actual worn one — for its name and description.</summary>
        internal ItemDrop.ItemData Sample;

        /// <summary>The grid position this came from, or null for a catalogue entry.</summary>
        internal Vector2i? FromCell;

        /// <summary>The exact item this came from, if any.</summary>
        internal LoadoutItem Exact;

        /// <summary>The item's icon, or null.</summary>
        internal Sprite Icon;

        /// <summary>The item's quality.</summary>
        internal int Quality = 1;

        /// <summary>Its stack size.</summary>
        internal int Count = 1;
    }

    /// <summary>One drag at a time — the game has one pointer — and where it has come to rest, decided when the drag ends.</summary>
    internal static class Drag
    {
        /// <summary>The ghost that follows the pointer; made once and kept, its icon swapped as drags begin.</summary>
        private static GameObject ghost;
        private static Image ghostImage;

        /// <summary>Whether the current drag found a cell; reset when one begins.</summary>
        private static bool dropped;

        /// <summary>The item being dragged, or null when there isn't one.</summary>
        internal static DragItem Current { get; private set; }

        /// <summary>What a drop on a cell does, and what a drop anywhere else does.</summary>
        internal static Action<DragItem, Vector2i> DroppedOnCell;
        internal static Action<DragItem> DroppedElsewhere;

        /// <summary>A click, not a drag.</summary>
        internal static Action<DragItem, bool> Clicked;

        /// <summary>A drag the player began: this item follows the pointer until they let go.</summary>
        internal static void Begin(DragItem item, PointerEventData data)
        {
            // Whatever drag was in progress is dropped first.
            Cancel();

            if (item == null)
            {
                return;
            }

            Current = item;
            dropped = false;

            if (ghost == null)
            {
                ghost = Ui.Box("Outfitter_Drag", Ui.CanvasRoot(), 0f, 0f, 48f, 48f);
                ghostImage = ghost.AddComponent<Image>();
                ghostImage.preserveAspect = true;
                ghostImage.raycastTarget = false;

                // The ghost sits under the pointer, and it must not be the thing that's hit.
                CanvasGroup blocks = ghost.AddComponent<CanvasGroup>();
                blocks.blocksRaycasts = false;
                blocks.interactable = false;
            }

            ghostImage.sprite = item.Icon;
            ghostImage.enabled = item.Icon != null;
            ghost.SetActive(true);

            // Last in its layer, so nothing else in the window is drawn over it.
            ghost.transform.SetAsLastSibling();

            Move(data);
        }

        /// <summary>The ghost, following the pointer.</summary>
        internal static void Move(PointerEventData data)
        {
            if (ghost == null || Current == null || data == null)
            {
                return;
            }

            // The pointer, in the root's own space.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)Ui.CanvasRoot(), data.position, null, out Vector2 point))
            {
                RectTransform ghostRect = (RectTransform)ghost.transform;
                Vector2 middle = new Vector2(0.5f, 0.5f);
                ghostRect.anchorMin = middle;
                ghostRect.anchorMax = middle;
                ghostRect.pivot = new Vector2(0.5f, 0.5f);
                ghostRect.anchoredPosition = point;
            }
        }

        /// <summary>A drop on a loadout cell — the window decides what to do with it.</summary>
        internal static void DropOn(Vector2i cell)
        {
            if (Current == null)
            {
                return;
            }

            // Before the callback, so End knows the drag was handled.
            dropped = true;
            DragItem item = Current;
            Module.Guard("dropping an item on a loadout's cell", () => DroppedOnCell?.Invoke(item, cell));
        }

        /// <summary>The drag is over: a drop on a cell is already handled; anything else goes to <see cref="DroppedElsewhere"/>.</summary>
        internal static void End()
        {
            DragItem item = Current;
            bool handled = dropped;
            Cancel();

            if (item != null && !handled)
            {
                Module.Guard("dropping an item outside the loadout",
                    () => DroppedElsewhere?.Invoke(item));
            }
        }

        /// <summary>Drops the drag without saying anything about it.</summary>
        internal static void Cancel()
        {
            Current = null;
            dropped = false;

            if (ghost != null)
            {
                ghost.SetActive(false);
            }
        }
    }

    /// <summary>
    /// An inventory cell's drag source: begins, moves and ends a drag, with the item <see cref="Make"/> builds.
    /// </summary>
    internal sealed class DragSource : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>Builds the item being dragged; null when there's nothing to pick up here (an empty cell).</summary>
        internal Func<DragItem> Make;

        public void OnBeginDrag(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left || Make == null)
            {
                return;
            }

            Module.Guard("starting a drag", () =>
            {
                DragItem item = Make();
                if (item != null)
                {
                    Drag.Begin(item, data);
                }
            });
        }

        public void OnDrag(PointerEventData data)
        {
            if (Drag.Current != null)
            {
                Module.Guard("dragging", () => Drag.Move(data));
            }
        }

        public void OnEndDrag(PointerEventData data)
        {
            if (Drag.Current != null)
            {
                Module.Guard("ending a drag", Drag.End);
            }
        }

        private void OnDisable()
        {
            // A source disabled mid-drag cancels the drag rather than ending it.
            if (Drag.Current != null)
            {
                Module.Guard("ending a drag", Drag.Cancel);
            }
        }
    }

    /// <summary>A loadout pane's cell: a drop on it hands the item over to the loadout being shown there.</summary>
    internal sealed class DropTarget : MonoBehaviour, IDropHandler
    {
        /// <summary>Where in the grid this cell sits.</summary>
        internal Vector2i Cell;

        public void OnDrop(PointerEventData data)
        {
            // OnDrop runs on the drop target, and a drag that reaches nothing is ended by OnEndDrag elsewhere.
            if (Drag.Current != null)
            {
                Drag.DropOn(Cell);
            }
        }
    }

    /// <summary>
    /// The mouse wheel over a loadout's cell, handed to the window as one notch a turn.
    /// </summary>
    internal sealed class WheelCatcher : MonoBehaviour, IScrollHandler
    {
        /// <summary>Called with 1 for a turn up and -1 for a turn down.</summary>
        internal Action<int> Turned;

        public void OnScroll(PointerEventData data)
        {
            // Which way, or nothing: a smooth wheel can report exactly nought.
            int notches = data.scrollDelta.y > 0f ? 1 : data.scrollDelta.y < 0f ? -1 : 0;

            if (notches != 0 && Turned != null)
            {
                Module.Guard("turning the wheel over a loadout's cell", () => Turned(notches));
            }
        }
    }
}
