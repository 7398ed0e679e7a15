using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Outfitter.Window
{
    /// <summary>
    ///  Which cells of the player's inventory grid are picked, with a frame drawn around each picked cell.
    /// </summary>
    internal static class Picks
    {
        private const string FrameName = "Outfitter_Pick";
        private static readonly HashSet<Vector2i> Cells = new HashSet<Vector2i>();
        private static Player pickedFor;
        private static bool keyFailed;
        private static KeyboardShortcut failedKey = KeyboardShortcut.Empty;
        private static System.Reflection.FieldInfo elements;

        internal static int Version { get; private set; }
        internal static int Count { get { Forget(); return Cells.Count; } }
        internal static bool Has(Vector2i cell) { Forget(); return Cells.Contains(cell); }
        internal static List<Vector2i> All() { Forget(); return new List<Vector2i>(Cells); }

        internal static void Toggle(Vector2i cell)
        {
            Forget();
            if (!Cells.Remove(cell)) Cells.Add(cell);
            Version++;
        }

        internal static void Set(IEnumerable<Vector2i> cells)
        {
            Forget();
            Cells.Clear();
            foreach (var cell in cells) Cells.Add(cell);
            Version++;
        }

        internal static void Clear()
        {
            if (Cells.Count == 0) return;
            Cells.Clear();
            Version++;
        }

        /// <summary>
        ///  The picks belong to a character: when the local player changes (logging out, another
        ///  character), they are cleared.
        /// </summary>
        private static void Forget()
        {
            if (Player.m_localPlayer != pickedFor)
            {
                pickedFor = Player.m_localPlayer;
                Clear();
            }
        }

        /// <summary>
        ///  Whether the pick key (with its modifiers) is held - false if there is no key, or if cells
        ///  are chosen in the window.
        /// </summary>
        internal static bool KeyHeld()
        {
            var shortcut = Settings.PickKey.Value;
            if (shortcut.MainKey == KeyCode.None || Settings.Picking.Value == PickingCells.ChooseCellsInTheWindow)
                return false;

            //  A key that couldn't be read stays off until it's changed.
            if (keyFailed && shortcut.Equals(failedKey)) return false;
            keyFailed = false;
            try
            {
                if (!ZInput.GetKey(shortcut.MainKey)) return false;
                foreach (var modifier in shortcut.Modifiers)
                    if (!ZInput.GetKey(modifier)) return false;
                return true;
            }
            catch (System.Exception problem)
            {
                keyFailed = true;
                failedKey = shortcut;
                Module.Warn($"The key {shortcut} of \"Pick cells\" can't be read ({problem.Message}); pick in the window until it's changed.");
                return false;
            }
        }

        /// <summary>
        ///  The elements of a grid, read through its "m_elements" field; null if it can't be read.
        /// </summary>
        internal static List<InventoryElement> ElementsOf(InventoryGrid grid)
        {
            if (elements == null)
                elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
            return elements?.GetValue(grid) as List<InventoryElement>;
        }

        /// <summary>
        ///  Lines around the picked cells - a child of each element, made of plain rectangles, shown
        ///  only while the cell is picked.
        /// </summary>
        internal static void DressFrames(InventoryGrid grid)
        {
            var all = ElementsOf(grid);
            if (all == null) return;

            var on = Module.IsOn && Cells.Count > 0 && Player.m_localPlayer == pickedFor;
            foreach (var element in all)
            {
                if (element == null) continue;
                var picked = on && Cells.Contains(element.Position);
                var frame = element.transform.Find(FrameName);
                if (frame == null)
                {
                    if (!picked) continue;
                    frame = MakeFrame(element.transform);
                }
                if (frame.gameObject.activeSelf != picked) frame.gameObject.SetActive(picked);
            }
        }

        internal static void HideFrames()
        {
            var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            var all = grid != null ? ElementsOf(grid) : null;
            if (all == null) return;
            foreach (var element in all)
            {
                var frame = element != null ? element.transform.Find(FrameName) : null;
                if (frame != null) frame.gameObject.SetActive(false);
            }
        }

        private static Transform MakeFrame(Transform cell)
        {
            var frame = new GameObject(FrameName, typeof(RectTransform));
            frame.transform.SetParent(cell, false);
            var rect = (RectTransform)frame.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(2f, 2f);
            rect.offsetMax = new Vector2(-2f, -2f);

            var colour = new Color(1f, 0.6f, 0.1f, 0.95f);
            Bar(frame.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -3f), Vector2.zero, colour);
            Bar(frame.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 3f), colour);
            Bar(frame.transform, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(3f, 0f), colour);
            Bar(frame.transform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-3f, 0f), Vector2.zero, colour);
            frame.transform.SetAsLastSibling();
            return frame.transform;
        }

        private static void Bar(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color colour)
        {
            var bar = new GameObject("Bar", typeof(RectTransform));
            bar.transform.SetParent(parent, false);
            var rect = (RectTransform)bar.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            var image = bar.AddComponent<UnityEngine.UI.Image>();
            image.color = colour;
            image.raycastTarget = false;
        }
    }

    /// <summary>
    ///  A click on the player's grid with the pick key held toggles that cell instead of the game's
    ///  own click.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    internal static class PickClick
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            if (!Module.IsOn) return true;
            var skip = false;
            Module.Guard("picking a cell", () =>
            {
                var gui = InventoryGui.instance;
                if (gui == null || __instance != gui.m_playerGrid || clickHandler == null || !Picks.KeyHeld()) return;
                var element = clickHandler.gameObject.GetComponent<InventoryElement>();
                if (element == null) return;
                Picks.Toggle(element.Position);
                skip = true;
            });
            return !skip;
        }
    }

    /// <summary>
    ///  Runs after the game's own UpdateGui laid out the player's grid: each cell's frame follows its pick.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class PickFrames
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGrid __instance)
        {
            var gui = InventoryGui.instance;
            if (gui == null || __instance != gui.m_playerGrid) return;
            if (!Module.IsOn) return;
            Module.Guard("framing the picked cells", () => Picks.DressFrames(__instance));
        }
    }
}
