/*
 * The settings panel, opened from the detail window and drawn above it. Each line names one
 * compact-meter setting, shows its value and offers buttons: "-" and "+" for numbers, or the
 * value itself, which cycles, for modes and switches. A click only sets the entry's Value; the
 * config clamps it and saves it, and the meter picks it up on its next frame. The panel is built
 * on first open (again after the canvas goes away) and rereads every value each frame while open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CombatStats.Model;
using CombatStats.Stats;
using TMPro;
using UnityEngine;

namespace CombatStats.Ui;

internal sealed class SettingsPanel : MonoBehaviour
{
    // Above DetailWindow's sorting order: this is the innermost window, closed first by Esc.
    const int Order = 41;
    const float Top = 48f, LineHeight = 28f, Width = 420f;
    const int LineCount = 11;

    public static bool IsOpen { get; private set; }
    public static SettingsPanel Instance { get; private set; }

    RectTransform root;
    bool failed;
    // Each value label with the text it shows, refreshed while open.
    readonly List<(TMP_Text Text, Func<string> Read)> values = [];

    static ModConfig Settings => Plugin.Settings;

    void Awake() => Instance = this;

    void Update()
    {
        if (!IsOpen) return;
        if (!root) Close();
        else Refresh();
    }

    public void Open()
    {
        if (!root) root = UiStyle.Build("CombatStatsSettings", ref failed, Create);
        if (!root) return;
        root.gameObject.SetActive(true);
        IsOpen = true;
        Refresh();
    }

    public void Close()
    {
        IsOpen = false;
        if (root) root.gameObject.SetActive(false);
    }

    void Refresh()
    {
        foreach (var (text, read) in values) text.text = read();
    }

    void Create(RectTransform panel)
    {
        UiStyle.Panel(panel, new Vector2(Width, Top + LineCount * LineHeight + 12f), Order, "Settings");
        UiStyle.CornerButton(panel, "Close", 12f, 64f, Close);
        values.Clear();
        var line = 0;
        Cycle(panel, line++, "Meter", () => Settings.CompactMode.Value.ToString(),
            () => Settings.CompactMode.Value = Next(Settings.CompactMode.Value));
        Step(panel, line++, "Rows", () => Settings.CompactRows.Value.ToString(CultureInfo.InvariantCulture),
            step => Settings.CompactRows.Value += step);
        Cycle(panel, line++, "Position", () => Settings.CompactAnchor.Value.ToString(),
            () => Settings.CompactAnchor.Value = Next(Settings.CompactAnchor.Value));
        Step(panel, line++, "Offset x", () => Pixels(Settings.CompactOffset.Value.x),
            step => Settings.CompactOffset.Value = Nudge(Settings.CompactOffset.Value, 10f * step, 0f));
        Step(panel, line++, "Offset y", () => Pixels(Settings.CompactOffset.Value.y),
            step => Settings.CompactOffset.Value = Nudge(Settings.CompactOffset.Value, 0f, 10f * step));
        Step(panel, line++, "Width", () => Pixels(Settings.CompactWidth.Value),
            step => Settings.CompactWidth.Value += 20f * step);
        Step(panel, line++, "Scale", () => Settings.CompactScale.Value.ToString("0.00", CultureInfo.InvariantCulture),
            step => Settings.CompactScale.Value = Hundredths(Settings.CompactScale.Value + 0.05f * step));
        Step(panel, line++, "Opacity", () => MeterFormat.Percent(Settings.CompactOpacity.Value),
            step => Settings.CompactOpacity.Value = Hundredths(Settings.CompactOpacity.Value + 0.05f * step));
        Cycle(panel, line++, "Caption", () => OnOff(Settings.CompactCaption.Value),
            () => Settings.CompactCaption.Value = !Settings.CompactCaption.Value);
        Cycle(panel, line++, "Share", () => OnOff(Settings.CompactShare.Value),
            () => Settings.CompactShare.Value = !Settings.CompactShare.Value);
        Cycle(panel, line, "Bars", () => OnOff(Settings.CompactBars.Value),
            () => Settings.CompactBars.Value = !Settings.CompactBars.Value);
    }

    // A line whose value is a button that moves to the next choice.
    void Cycle(RectTransform panel, int line, string label, Func<string> read, Action next)
    {
        Label(panel, line, label);
        var button = UiStyle.TextButton(label, panel, read(), UiStyle.BodySize, UiStyle.Mine, () => { next(); Refresh(); });
        UiStyle.PlaceTopLeft((RectTransform)button.transform, 170f, Top + line * LineHeight, 140f, 24f);
        values.Add((UiStyle.LabelOf(button), read));
    }

    // A line with the value between "-" and "+" buttons.
    void Step(RectTransform panel, int line, string label, Func<string> read, Action<int> step)
    {
        Label(panel, line, label);
        var y = Top + line * LineHeight;
        var minus = UiStyle.TextButton("Less", panel, "-", UiStyle.BodySize, UiStyle.Mine, () => { step(-1); Refresh(); });
        UiStyle.PlaceTopLeft((RectTransform)minus.transform, 170f, y, 32f, 24f);
        var value = UiStyle.Text(label, panel, UiStyle.BodySize, TextAlignmentOptions.Center, UiStyle.FontColor);
        UiStyle.PlaceTopLeft(value.rectTransform, 202f, y, 76f, 24f);
        var plus = UiStyle.TextButton("More", panel, "+", UiStyle.BodySize, UiStyle.Mine, () => { step(1); Refresh(); });
        UiStyle.PlaceTopLeft((RectTransform)plus.transform, 278f, y, 32f, 24f);
        values.Add((value, read));
    }

    static void Label(RectTransform panel, int line, string label)
    {
        var text = UiStyle.Text(label, panel, UiStyle.BodySize, TextAlignmentOptions.MidlineLeft, UiStyle.FontColor);
        UiStyle.PlaceTopLeft(text.rectTransform, 16f, Top + line * LineHeight, 150f, 24f);
        text.text = label;
    }

    static T Next<T>(T value) where T : struct, Enum
    {
        var all = (T[])Enum.GetValues(typeof(T));
        return all[(Array.IndexOf(all, value) + 1) % all.Length];
    }

    // The offset range has no bounds in the config, so the panel keeps it at 0 or more.
    static Vector2 Nudge(Vector2 offset, float x, float y) => new(Mathf.Max(0f, offset.x + x), Mathf.Max(0f, offset.y + y));

    static float Hundredths(float value) => (float)Math.Round(value, 2);

    static string Pixels(float value) => value.ToString("0", CultureInfo.InvariantCulture);

    static string OnOff(bool on) => on ? "On" : "Off";
}
