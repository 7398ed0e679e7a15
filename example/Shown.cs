// What the host's screen shows: the texts of the shown UI in order, and the controls a player may
// click, drag onto or scroll, found by their label.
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

    /// <summary>Every shown text of the UI, in order; a button's label in brackets.</summary>
    public static List<string> Texts()
    {
        var lines = new List<string>();
        foreach (var canvas in Roots())
            foreach (var text in canvas.GetComponentsInChildren<Component>(false).Where(IsText))
            {
                var value = Plain(TextOf(text));
                if (value.Length == 0) continue;
                lines.Add(Clickable(text.gameObject) != null ? "[" + value + "]" : value);
            }
        return lines;
    }

    public static string Screen()
    {
        var text = new StringBuilder();
        foreach (var line in Texts()) text.Append("  ").Append(line).Append('\n');
        return text.Length == 0 ? "  (nothing shown)\n" : text.ToString();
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

    /// <summary>The shown element whose text is label (markup and case aside), or null.</summary>
    public static GameObject Find(string label)
    {
        var texts = Roots().SelectMany(x => x.GetComponentsInChildren<Component>(false)).Where(IsText).ToList();
        var match = texts.FirstOrDefault(x => string.Equals(Plain(TextOf(x)), label, StringComparison.OrdinalIgnoreCase))
            ?? texts.FirstOrDefault(x => Plain(TextOf(x)).StartsWith(label, StringComparison.OrdinalIgnoreCase));
        return match?.gameObject;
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
        var go = Find(label) ?? throw new ArgumentException($"Nothing shown is labelled \"{label}\".");
        var handler = Handler<IPointerClickHandler>(go) ?? throw new ArgumentException($"\"{label}\" takes no click.");
        handler.OnPointerClick(Pointer(right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, go));
        return $"{(right ? "Right-clicked" : "Clicked")} \"{label}\".";
    }

    public static string Scroll(string label, float delta)
    {
        var go = Find(label) ?? throw new ArgumentException($"Nothing shown is labelled \"{label}\".");
        var handler = Handler<IScrollHandler>(go) ?? throw new ArgumentException($"\"{label}\" does not scroll.");
        var data = Pointer(PointerEventData.InputButton.Left, go);
        data.scrollDelta = new Vector2(0, delta);
        handler.OnScroll(data);
        return $"Scrolled \"{label}\" by {delta}.";
    }
}
