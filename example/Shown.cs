// What the host's screen shows: the texts of the shown UI in order, the HUD's messages and an open
// IMGUI window, and the controls a player may click, type into, drag onto or scroll, found by their label.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example;

public static class Shown
{
    static readonly Regex Markup = new("<[^<>]*>");

    public static string Plain(string text) => Markup.Replace(text ?? "", "").Trim();

    /// <summary>Every shown text of the UI that no mask hides, in order; a button's label in brackets.</summary>
    public static List<string> Texts()
    {
        var lines = new List<string>();
        foreach (var canvas in Roots())
            foreach (var text in canvas.GetComponentsInChildren<Component>(false).Where(IsText))
            {
                if (MessageHud.instance && (text == MessageHud.instance.m_messageText || text == MessageHud.instance.m_messageCenterText) || Masked(text.gameObject)) continue;
                var value = Plain(TextOf(text));
                if (value.Length == 0) continue;
                value = value.Replace("\n", " / ");
                lines.Add(Clickable(text.gameObject) != null ? "[" + value + "]" : value);
            }
        return lines;
    }

    public static string Screen()
    {
        var text = new StringBuilder();
        foreach (var line in Texts()) text.Append("  ").Append(line).Append('\n');
        if (text.Length == 0) text.Append("  (nothing shown)\n");
        if (MessageHud.instance is { } hud)
        {
            if (Plain(hud.m_messageCenterText.text).Length > 0) text.Append("Centre: ").Append(Plain(hud.m_messageCenterText.text)).Append('\n');
            foreach (var line in Plain(hud.m_messageText.text).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                text.Append("Top left: ").Append(line).Append('\n');
        }
        // The hover text of what the player looks at, as the game's HUD shows it: a stand's from its first slot's switch.
        var looked = Player.m_localPlayer ? Player.m_localPlayer.GetHoverObject() : null;
        var hover = looked ? looked.GetComponentInChildren<Switch>() : null;
        if (hover) text.Append("Hover: ").Append(Plain(hover.GetHoverText()).Replace("\n", " / ")).Append('\n');
        if (GUI.Drawn.Count > 0) text.Append("Window:\n").Append(string.Concat(GUI.Drawn.Select(x => "  " + x + "\n")));
        return text.ToString();
    }

    /// <summary>The middle of a shown element on the screen.</summary>
    static Vector3 Middle(GameObject go)
    {
        var corners = new Vector3[4];
        (go.transform as RectTransform)?.GetWorldCorners(corners);
        return (corners[0] + corners[2]) * 0.5f;
    }

    /// <summary>Whether a mask above the element (a list's viewport) hides it, its middle lying outside the mask.</summary>
    static bool Masked(GameObject go)
    {
        for (var t = go.transform.parent; t != null; t = t.parent)
            if (t.GetComponent<RectMask2D>() && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, Middle(go))) return true;
        return false;
    }

    static IEnumerable<Canvas> Roots() =>
        Object.FindObjectsOfType<Canvas>().Where(x => x.isRootCanvas);

    static bool IsText(Component c) => c is TMP_Text || c is Text;

    static string TextOf(Component c) => c is TMP_Text tmp ? tmp.text : ((Text)c).text;

    /// <summary>The nearest object at or above go that takes a click.</summary>
    static GameObject Clickable(GameObject go)
    {
        for (var t = go.transform; t != null; t = t.parent)
            if (t.GetComponents<Component>().Any(x => x is IPointerClickHandler && x is not Behaviour { enabled: false })) return t.gameObject;
        return null;
    }

    /// <summary>The last shown element whose text is label (markup and case aside), or null: a pop-up drawn on top comes later.</summary>
    public static GameObject Find(string label, Func<GameObject, bool> takes = null)
    {
        if (Cell.Match(label) is { Success: true } cell) return CellAt(cell.Groups[1].Value.Trim().ToLowerInvariant(), int.Parse(cell.Groups[2].Value), int.Parse(cell.Groups[3].Value));
        if (label.StartsWith("item ", StringComparison.OrdinalIgnoreCase)) return Icon(label[5..].Trim(), takes);
        var nth = Nth(ref label);
        var texts = Roots().SelectMany(x => x.GetComponentsInChildren<Component>(false)).Where(IsText).Where(x => takes == null || takes(x.gameObject)).ToList();
        var named = texts.Where(x => string.Equals(Plain(TextOf(x)), label, StringComparison.OrdinalIgnoreCase)).ToList();
        var match = (nth > 0 ? named.ElementAtOrDefault(nth - 1) : named.LastOrDefault())
            ?? texts.LastOrDefault(x => Plain(TextOf(x)).StartsWith(label, StringComparison.OrdinalIgnoreCase));
        return match?.gameObject;
    }

    static readonly Regex Numbered = new(@" #(\d+)$");

    /// <summary>"LABEL #N": the N-th of the shown things so labelled, in screen order (the label loses its #N); 0 without one.</summary>
    static int Nth(ref string label)
    {
        var n = Numbered.Match(label);
        if (!n.Success) return 0;
        label = label[..n.Index];
        return int.Parse(n.Groups[1].Value);
    }

    static readonly Regex Cell = new(@"^(my |inventory |chest )?cell (\d+) *, *(\d+)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// A grid cell, which has no text: "cell X,Y" the window's loadout grid, "my cell X,Y" its My inventory panel,
    /// "inventory cell X,Y" and "chest cell X,Y" the game's own grids.
    /// </summary>
    static GameObject CellAt(string grid, int x, int y)
    {
        if (grid is "inventory" or "chest")
        {
            var game = grid == "chest" ? InventoryGui.instance.m_containerGrid : InventoryGui.instance.m_playerGrid;
            return game.GetComponentsInChildren<InventoryElement>(false).FirstOrDefault(e => e.Position.x == x && e.Position.y == y)?.gameObject
                ?? throw new ArgumentException($"The {grid} grid shows no cell {x},{y}.");
        }
        var cells = Roots().SelectMany(r => r.GetComponentsInChildren<Transform>(false)).Where(t => t.name == $"Outfitter_Cell_{x}_{y}").ToList();
        return (grid == "my" ? cells.Skip(1).LastOrDefault() : cells.FirstOrDefault())?.gameObject
            ?? throw new ArgumentException($"No {grid}cell {x},{y} is shown.");
    }

    /// <summary>"item NAME": the last shown icon of that item (a nearby item, a loadout's cell), or null.</summary>
    static GameObject Icon(string name, Func<GameObject, bool> takes) =>
        Roots().SelectMany(x => x.GetComponentsInChildren<Image>(false))
            .LastOrDefault(x => x.enabled && x.sprite && string.Equals(x.sprite.name, name, StringComparison.OrdinalIgnoreCase) && (takes == null || takes(x.gameObject)))?.gameObject;

    /// <summary>The shown input field whose placeholder or text is label (the last, or the N-th for "LABEL #N"), or the first after a shown label under its nearest holder of fields, or the last there.</summary>
    static InputField Field(string label)
    {
        var nth = Nth(ref label);
        bool Named(Component text) => text && string.Equals(Plain(TextOf(text)), label, StringComparison.OrdinalIgnoreCase);
        var fields = Roots().SelectMany(x => x.GetComponentsInChildren<InputField>(false)).Where(x => Named(x.placeholder) || Named(x.textComponent)).ToList();
        var field = nth > 0 ? fields.ElementAtOrDefault(nth - 1) : fields.LastOrDefault();
        // Else a label (plain texts before buttons' texts) with a field after it under its nearest holder of fields.
        InputField After(Component text)
        {
            for (var t = text.transform; t != null; t = t.parent)
                if (t.GetComponentsInChildren<Component>(false).ToList() is var under && under.OfType<InputField>().Any())
                    return under.Skip(under.IndexOf(text) + 1).OfType<InputField>().FirstOrDefault();
            return null;
        }
        if (!field) field = Roots().SelectMany(x => x.GetComponentsInChildren<Component>(false)).Where(x => IsText(x) && Named(x)).Reverse()
            .OrderBy(x => Clickable(x.gameObject) != null).Select(After).FirstOrDefault(x => x);
        for (var t = field ? null : Find(label)?.transform; t != null && !field; t = t.parent) field = t.GetComponentsInChildren<InputField>(false).LastOrDefault();
        return field ?? throw new ArgumentException($"No shown field is labelled \"{label}\".");
    }

    /// <summary>Types into a field as a player does: it takes focus, gets the text, and the edit ends.</summary>
    public static string Type(string line)
    {
        var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2) throw new ArgumentException("Write type LABEL = TEXT.");
        var field = Field(parts[0]);
        if (!field.IsInteractable()) throw new ArgumentException($"\"{parts[0]}\" takes no typing.");
        field.ActivateInputField();
        field.text = parts[1];
        field.DeactivateInputField();
        return $"Typed \"{field.text}\" into \"{parts[0]}\".";
    }

    /// <summary>Drags one shown element onto another: begin and drag on the first, drop on the second, end on the first.</summary>
    public static string Drag(string line)
    {
        var parts = line.Split('>', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2) throw new ArgumentException("Write drag A > B.");
        var from = Find(parts[0], x => Handler<IBeginDragHandler>(x) != null || Handler<IDragHandler>(x) != null) ?? Find(parts[0]) ?? throw new ArgumentException($"Nothing shown is labelled \"{parts[0]}\".");
        var to = Find(parts[1], x => Handler<IDropHandler>(x) != null) ?? Find(parts[1]) ?? throw new ArgumentException($"Nothing shown is labelled \"{parts[1]}\".");
        var begin = Handler<IBeginDragHandler>(from);
        var drag = Handler<IDragHandler>(from);
        if (begin == null && drag == null) throw new ArgumentException($"\"{parts[0]}\" can't be dragged.");
        var drop = Handler<IDropHandler>(to); // none: let go over it, the drag only ends
        var data = Pointer(PointerEventData.InputButton.Left, from);
        data.pointerDrag = ((Component)((object)begin ?? drag)).gameObject;
        data.pointerPress = from;
        data.dragging = true;
        begin?.OnBeginDrag(data);
        drag?.OnDrag(data);
        data.pointerEnter = to;
        drop?.OnDrop(data);
        data.dragging = false;
        Handler<IEndDragHandler>(from)?.OnEndDrag(data);
        return $"Dragged \"{parts[0]}\" onto \"{parts[1]}\"" + (drop == null ? " (it takes no drop)." : ".");
    }

    static T Handler<T>(GameObject go) where T : class
    {
        for (var t = go.transform; t != null; t = t.parent)
            if (t.GetComponents<Component>().OfType<T>().FirstOrDefault() is { } handler) return handler;
        return null;
    }

    static PointerEventData Pointer(PointerEventData.InputButton button, GameObject over) =>
        new(EventSystem.current) { button = button, pointerEnter = over, clickCount = 1 };

    public static string Click(string label, bool right)
    {
        var go = Find(label, x => Handler<IPointerClickHandler>(x) != null) ?? Find(label) ?? throw new ArgumentException($"Nothing shown is labelled \"{label}\".");
        if (Handler<IPointerClickHandler>(go) == null && !right && Handler<IPointerDownHandler>(go) is { } press)
        {
            press.OnPointerDown(Pointer(PointerEventData.InputButton.Left, go));
            return $"Clicked \"{label}\".";
        }
        var handler = Handler<IPointerClickHandler>(go) ?? Beside(go) ?? throw new ArgumentException($"\"{label}\" takes no click.");
        handler.OnPointerClick(Pointer(right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, go));
        return $"{(right ? "Right-clicked" : "Clicked")} \"{label}\".";
    }

    /// <summary>The one control that takes a click beside a label that doesn't (a list row's checkbox), under the label's nearest holder of any; or null.</summary>
    static IPointerClickHandler Beside(GameObject label)
    {
        for (var t = label.transform.parent; t != null; t = t.parent)
        {
            var clicks = t.GetComponentsInChildren<Component>(false).Where(x => x is IPointerClickHandler && x is not Behaviour { enabled: false }).ToList();
            if (clicks.Count > 0) return clicks.Count == 1 ? (IPointerClickHandler)clicks[0] : null;
        }
        return null;
    }

    static GameObject over;

    /// <summary>The pointer moves onto a shown element (or, with no label, off the last one): its holders are told it left or came.</summary>
    public static string Hover(string label)
    {
        var to = label.Length == 0 ? null : Find(label, x => Handler<IPointerEnterHandler>(x) != null) ?? Find(label) ?? throw new ArgumentException($"Nothing shown is labelled \"{label}\".");
        List<GameObject> Chain(GameObject go) { var all = new List<GameObject>(); for (var t = go ? go.transform : null; t != null; t = t.parent) all.Add(t.gameObject); return all; }
        List<GameObject> left = Chain(over), came = Chain(to);
        foreach (var go in left.Except(came)) foreach (var x in go.GetComponents<Component>().OfType<IPointerExitHandler>().ToList()) x.OnPointerExit(Pointer(PointerEventData.InputButton.Left, to));
        foreach (var go in came.Except(left)) foreach (var x in go.GetComponents<Component>().OfType<IPointerEnterHandler>().ToList()) x.OnPointerEnter(Pointer(PointerEventData.InputButton.Left, to));
        over = to;
        Input.mousePosition = to ? Middle(to) : new Vector3(-1, -1);
        return label.Length == 0 ? "The pointer rests on nothing." : $"The pointer rests on \"{label}\".";
    }

    /// <summary>The pointer moves onto a shown element and the wheel turns there: the element's scroll handler is told.</summary>
    public static string Scroll(string label, float delta)
    {
        Hover(label);
        var data = Pointer(PointerEventData.InputButton.Left, over);
        data.scrollDelta = new Vector2(0, delta);
        Handler<IScrollHandler>(over)?.OnScroll(data);
        return $"Scrolled \"{label}\" by {delta}.";
    }
}
