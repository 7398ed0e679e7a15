/*
 * The fight detail window, toggled with the detail key. It shows one view (current, last, overall
 * or a picked history fight) of one channel: a caption, every combatant with total, DPS and share,
 * and the figures behind the selected row in three columns. The window is built on first open
 * (again after the canvas goes away) with a fixed pool of row and detail-line objects sized to the
 * panel, and while open it refills them every frame from Plugin.History. The mouse wheel scrolls
 * the rows. Close also closes the settings panel and is safe before any build.
 */
using System.Collections.Generic;
using System.Linq;
using CombatStats.Collect;
using CombatStats.Model;
using CombatStats.Stats;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CombatStats.Ui;

internal sealed class DetailWindow : MonoBehaviour
{
    // Below SettingsPanel's sorting order, so the settings draw on top.
    const int Order = 40;
    const float Pad = 16f, RowHeight = 22f, LineHeight = 18f, ListTop = 134f, Gap = 12f;
    const int LinesPerColumn = 9;
    static readonly string[] ViewNames = ["Current", "Last", "Overall", "History"];
    static readonly string[] ChannelNames = ["Damage dealt", "Damage taken", "Healing"];

    public static bool IsOpen { get; private set; }
    public static DetailWindow Instance { get; private set; }

    sealed class Row
    {
        public Button Button;
        public TMP_Text Total, Dps, Share;
        public long Id;
    }

    sealed class Line
    {
        public RectTransform Rect;
        public TMP_Text Label, Value;
    }

    RectTransform root;
    bool failed, refused;
    FightView view;
    CombatChannel channel;
    // history is the picked fight (0 = newest); first is the first row shown.
    int history, first, count;
    long selected;
    Button[] views, channels;
    RectTransform picker;
    TMP_Text page, caption, empty, note;
    Row[] rows;
    // Three columns of LinesPerColumn lines, column by column; a long list runs on into the next column.
    Line[] lines;

    void Awake()
    {
        Instance = this;
        gameObject.AddComponent<SettingsPanel>();
    }

    void Update()
    {
        if (Shortcut.IsPressed(Plugin.Settings.DetailKey.Value))
        {
            if (IsOpen) Close();
            else Open();
        }
        if (!IsOpen) return;
        // IsOpen must not outlive the window: a destroyed root closes it.
        if (!root) Close();
        else Refresh();
    }

    void Open()
    {
        if (!root) root = UiStyle.Build("CombatStatsDetail", ref failed, Create);
        if (!root) return;
        root.gameObject.SetActive(true);
        IsOpen = true;
        Refresh();
    }

    public void Close()
    {
        IsOpen = false;
        refused = false;
        if (root) root.gameObject.SetActive(false);
        if (SettingsPanel.IsOpen) SettingsPanel.Instance?.Close();
    }

    /// <summary>Positive delta (wheel up) moves towards the first row.</summary>
    public static void FeedScrollWheel(float delta)
    {
        var window = Instance;
        if (window && window.rows != null)
            window.first = Mathf.Clamp(window.first + (delta > 0f ? -1 : 1), 0, Mathf.Max(0, window.count - window.rows.Length));
    }

    void Create(RectTransform panel)
    {
        var size = Plugin.Settings.DetailSize.Value;
        UiStyle.Panel(panel, size, Order, "Fight details");
        UiStyle.CornerButton(panel, "Close", 12f, 64f, Close);
        UiStyle.CornerButton(panel, "Settings", 80f, 84f, () => SettingsPanel.Instance?.Open());
        UiStyle.CornerButton(panel, "Reset", 168f, 64f, () => refused = !Plugin.History.Reset());
        note = UiStyle.Text("Note", panel, UiStyle.SmallSize, TextAlignmentOptions.MidlineRight, UiStyle.Dim);
        UiStyle.PinRight(note.rectTransform, 480f, 240f, 12f, 22f);
        note.text = "Reset waits until the fight ends.";

        views = new Button[ViewNames.Length];
        for (var i = 0; i < views.Length; i++)
        {
            var picked = (FightView)i;
            views[i] = UiStyle.TextButton(ViewNames[i], panel, ViewNames[i], UiStyle.BodySize, UiStyle.Dim, () => { view = picked; first = 0; });
            UiStyle.PlaceTopLeft((RectTransform)views[i].transform, Pad + i * 88f, 44f, 84f, 26f);
        }
        picker = Group("Picker", panel);
        UiStyle.PlaceTopLeft(picker, Pad + 4 * 88f + 8f, 44f, 120f, 26f);
        // 0 is the newest fight, so ‹ steps to newer ones and › to older ones.
        var newer = UiStyle.TextButton("Newer", picker, "‹", UiStyle.BodySize, UiStyle.Mine, () => Pick(-1));
        UiStyle.PlaceTopLeft((RectTransform)newer.transform, 0f, 0f, 28f, 26f);
        page = UiStyle.Text("Page", picker, UiStyle.BodySize, TextAlignmentOptions.Center, UiStyle.FontColor);
        UiStyle.PlaceTopLeft(page.rectTransform, 28f, 0f, 64f, 26f);
        var older = UiStyle.TextButton("Older", picker, "›", UiStyle.BodySize, UiStyle.Mine, () => Pick(1));
        UiStyle.PlaceTopLeft((RectTransform)older.transform, 92f, 0f, 28f, 26f);

        channels = new Button[ChannelNames.Length];
        for (var i = 0; i < channels.Length; i++)
        {
            var picked = (CombatChannel)i;
            channels[i] = UiStyle.TextButton(ChannelNames[i], panel, ChannelNames[i], UiStyle.BodySize, UiStyle.Dim, () => { channel = picked; first = 0; });
            UiStyle.PlaceTopLeft((RectTransform)channels[i].transform, Pad + i * 124f, 74f, 120f, 26f);
        }

        caption = UiStyle.Text("Caption", panel, UiStyle.BodySize, TextAlignmentOptions.MidlineLeft, UiStyle.FontColor);
        UiStyle.PlaceTopStretch(caption.rectTransform, Pad, Pad + UiStyle.TotalFrom, 106f, 22f);
        Heading(panel, "Total", UiStyle.TotalFrom, UiStyle.TotalTo);
        Heading(panel, "DPS", UiStyle.RateFrom, UiStyle.RateTo);
        Heading(panel, "Share", UiStyle.ShareFrom, 4f);
        UiStyle.PlaceTopStretch(UiStyle.Line("Rule", panel).rectTransform, Pad, Pad, 130f, 1f);
        empty = UiStyle.Text("Empty", panel, UiStyle.RowSize, TextAlignmentOptions.MidlineLeft, UiStyle.Dim);
        UiStyle.PlaceTopStretch(empty.rectTransform, Pad + 4f, Pad, ListTop, RowHeight);

        // The rows take the space the detail columns leave at the bottom.
        var detailTop = size.y - Pad - LinesPerColumn * LineHeight;
        rows = new Row[Mathf.Max(1, Mathf.FloorToInt((detailTop - Gap - ListTop) / RowHeight))];
        for (var i = 0; i < rows.Length; i++)
        {
            var index = i;
            var row = rows[i] = new Row { Button = UiStyle.TextButton("Row", panel, "", UiStyle.RowSize, UiStyle.Dim, () => selected = rows[index].Id) };
            var rect = (RectTransform)row.Button.transform;
            UiStyle.PlaceTopStretch(rect, Pad, Pad, ListTop + i * RowHeight, RowHeight);
            var name = UiStyle.LabelOf(row.Button);
            name.alignment = TextAlignmentOptions.MidlineLeft;
            name.rectTransform.offsetMax = new Vector2(-(UiStyle.TotalFrom + 4f), 0f);
            row.Total = Column(rect, "Total", UiStyle.TotalFrom, UiStyle.TotalTo);
            row.Dps = Column(rect, "Dps", UiStyle.RateFrom, UiStyle.RateTo);
            row.Share = Column(rect, "Share", UiStyle.ShareFrom, 4f);
        }

        UiStyle.PlaceTopStretch(UiStyle.Line("Rule", panel).rectTransform, Pad, Pad, detailTop - Gap / 2f, 1f);
        var width = (size.x - 2f * Pad - 2f * Gap) / 3f;
        lines = new Line[3 * LinesPerColumn];
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i] = new Line { Rect = Group("Line", panel) };
            UiStyle.PlaceTopLeft(line.Rect, Pad + i / LinesPerColumn * (width + Gap), detailTop + i % LinesPerColumn * LineHeight, width, LineHeight);
            line.Label = UiStyle.Text("Label", line.Rect, UiStyle.SmallSize, TextAlignmentOptions.MidlineLeft, UiStyle.FontColor);
            UiStyle.Stretch(line.Label.rectTransform, 0f, 76f, 0f, 0f);
            line.Value = UiStyle.Text("Value", line.Rect, UiStyle.SmallSize, TextAlignmentOptions.MidlineRight, UiStyle.FontColor);
            UiStyle.Stretch(line.Value.rectTransform, width - 72f, 0f, 0f, 0f);
        }
    }

    static RectTransform Group(string name, RectTransform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        return rect;
    }

    static TMP_Text Column(RectTransform row, string name, float from, float to)
    {
        var text = UiStyle.Text(name, row, UiStyle.RowSize, TextAlignmentOptions.MidlineRight, UiStyle.FontColor);
        UiStyle.PinRight(text.rectTransform, from, to, 0f, RowHeight);
        return text;
    }

    // Column headings line up with the rows, which sit Pad in from the panel's right edge.
    static void Heading(RectTransform panel, string label, float from, float to)
    {
        var text = UiStyle.Text(label, panel, UiStyle.SmallSize, TextAlignmentOptions.MidlineRight, UiStyle.Dim);
        UiStyle.PinRight(text.rectTransform, from + Pad, to + Pad, 106f, 22f);
        text.text = label;
    }

    void Pick(int step)
    {
        history = Mathf.Clamp(history + step, 0, Mathf.Max(0, Plugin.History.HistoryCount - 1));
        first = 0;
    }

    void Refresh()
    {
        var log = Plugin.History;
        var local = DamageCollector.LocalId();
        history = Mathf.Clamp(history, 0, Mathf.Max(0, log.HistoryCount - 1));
        var snapshot = log.Snapshot(view, channel, local, history);
        for (var i = 0; i < views.Length; i++) UiStyle.MarkSelected(views[i], i == (int)view);
        for (var i = 0; i < channels.Length; i++) UiStyle.MarkSelected(channels[i], i == (int)channel);
        Show(picker.gameObject, view == FightView.History);
        page.text = (log.HistoryCount == 0 ? 0 : history + 1) + " / " + log.HistoryCount;
        // The note stays up only while the fight that refused the reset is still running.
        refused &= log.Active.Count > 0;
        Show(note.gameObject, refused);
        caption.text = MeterFormat.Caption(snapshot, MeterFormat.Plain(Localization.instance.Localize(snapshot.Name)));
        empty.text = MeterFormat.EmptyText(snapshot, channel);
        Show(empty.gameObject, snapshot.Rows.Count == 0);

        var chosen = snapshot.Rows.Find(row => row.Id == selected) ?? snapshot.Rows.Find(row => row.Id == local) ?? snapshot.Rows.FirstOrDefault();
        count = snapshot.Rows.Count;
        first = Mathf.Clamp(first, 0, Mathf.Max(0, count - rows.Length));
        for (var i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            var data = first + i < count ? snapshot.Rows[first + i] : null;
            Show(row.Button.gameObject, data != null);
            if (data == null) continue;
            row.Id = data.Id;
            UiStyle.LabelOf(row.Button).text = Localization.instance.Localize(data.Name);
            UiStyle.MarkSelected(row.Button, data == chosen);
            row.Total.text = MeterFormat.Number(data.Total);
            row.Dps.text = MeterFormat.Number(data.Dps);
            row.Share.text = MeterFormat.Percent(data.Share);
        }
        FillDetails(chosen);
    }

    void FillDetails(CombatantRow row)
    {
        var columns = new[] { new List<(string, string, Color)>(), new List<(string, string, Color)>(), new List<(string, string, Color)>() };
        if (row != null)
        {
            var text = UiStyle.FontColor;
            columns[0].Add(("Hits", MeterFormat.Number(row.Hits), text));
            columns[0].Add(("Ticks", MeterFormat.Number(row.Ticks), text));
            columns[0].Add(("Average", MeterFormat.Number(row.Average), text));
            columns[0].Add(("Max", MeterFormat.Number(row.Max), text));
            columns[0].Add(("Overkill", MeterFormat.Number(row.Overkill), text));
            // Healing fills only the Generic slot, so its kinds say nothing.
            if (channel != CombatChannel.Healing)
                for (var k = 0; k < row.ByKind.Length; k++)
                    if (row.ByKind[k] > 0f) columns[0].Add((((DamageKind)k).ToString(), MeterFormat.Number(row.ByKind[k]), UiStyle.Colors[k]));
            // For damage taken the targets are the sources of the damage.
            Section(columns[1], channel == CombatChannel.DamageTaken ? "Sources" : "Targets", row.Targets, Localization.instance.Localize);
            Section(columns[2], "Skills", row.Skills, MeterFormat.Skill);
            Section(columns[2], "Pets", row.Pets, Localization.instance.Localize);
        }
        // Each list starts its own column while the rest still fits from there; a longer one runs on into the next.
        var shown = new (string, string, Color)?[lines.Length];
        for (int c = 0, at = 0; c < columns.Length; c++)
        {
            var start = Mathf.Max(c, (at + LinesPerColumn - 1) / LinesPerColumn) * LinesPerColumn;
            if (start + columns.Skip(c).Sum(x => x.Count) <= lines.Length) at = start;
            foreach (var entry in columns[c])
                if (at < lines.Length) shown[at++] = entry;
        }
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            Show(line.Rect.gameObject, shown[i] != null);
            if (shown[i] is { } entry) (line.Label.text, line.Value.text, line.Label.color) = entry;
        }
    }

    static void Section(List<(string, string, Color)> column, string title, Dictionary<string, float> amounts, System.Func<string, string> label)
    {
        if (amounts == null || amounts.Count == 0) return;
        column.Add((title, "", UiStyle.Dim));
        foreach (var pair in amounts.OrderByDescending(pair => pair.Value))
            column.Add((label(pair.Key), MeterFormat.Number(pair.Value), UiStyle.FontColor));
    }

    static void Show(GameObject go, bool active)
    {
        if (go.activeSelf != active) go.SetActive(active);
    }
}
