/*
 * Draws the small on-screen meter of the current fight's damage dealt: an optional caption, then
 * one line per visible combatant with total, DPS, share and a bar split by damage kind. Update
 * cycles the mode on the compact key, shows or hides the meter by mode, builds it on first need
 * (again after the canvas goes away) and refreshes it every frame from Plugin.History and the
 * settings. The twelve row objects are made once and reused. The meter takes no clicks.
 */
using CombatStats.Collect;
using CombatStats.Model;
using CombatStats.Stats;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CombatStats.Ui;

internal sealed class CompactMeter : MonoBehaviour
{
    // MaxRows is the CompactRows maximum; a row is its text line plus, with bars on, a bar below.
    const int MaxRows = 12;
    const float Pad = 8f, CaptionHeight = 18f, TextHeight = 19f, BarHeight = 4f;

    sealed class Row
    {
        public RectTransform Rect;
        public TMP_Text Name, Total, Dps, Share;
        public Image Track;
        public readonly Image[] Kinds = new Image[11];
    }

    readonly Row[] rows = new Row[MaxRows];
    RectTransform root;
    bool failed;
    Image background;
    TMP_Text caption, empty;

    void Update()
    {
        var settings = Plugin.Settings;
        if (Shortcut.IsPressed(settings.CompactKey.Value))
            settings.CompactMode.Value = settings.CompactMode.Value switch
            {
                MeterMode.Auto => MeterMode.Always,
                MeterMode.Always => MeterMode.Off,
                _ => MeterMode.Auto
            };
        var mode = settings.CompactMode.Value;
        var shown = mode == MeterMode.Always || (mode == MeterMode.Auto && Plugin.History.HasFight);
        // A destroyed root (the canvas went away on logout) reads as false and is built again.
        if (!root)
        {
            root = null;
            if (!shown) return;
            root = UiStyle.Build("CombatStatsMeter", ref failed, Create);
            if (!root) return;
        }
        Show(root.gameObject, shown);
        if (shown) Refresh();
    }

    void Create(RectTransform meter)
    {
        background = UiStyle.Box("Background", meter, UiStyle.MeterBackground);
        UiStyle.Stretch(background.rectTransform, 0f, 0f, 0f, 0f);
        caption = UiStyle.Text("Caption", meter, UiStyle.CaptionSize, TextAlignmentOptions.MidlineLeft, UiStyle.Dim);
        UiStyle.PlaceTopStretch(caption.rectTransform, Pad, Pad, Pad, CaptionHeight);
        empty = UiStyle.Text("Empty", meter, UiStyle.RowSize, TextAlignmentOptions.MidlineLeft, UiStyle.Dim);
        for (var i = 0; i < MaxRows; i++)
        {
            var row = rows[i] = new Row { Rect = new GameObject("Row", typeof(RectTransform)).transform as RectTransform };
            row.Rect.SetParent(meter, false);
            row.Track = UiStyle.Box("Track", row.Rect, UiStyle.BarTrack);
            UiStyle.PlaceTopStretch(row.Track.rectTransform, Pad, Pad, TextHeight, BarHeight);
            for (var k = 0; k < row.Kinds.Length; k++)
            {
                row.Kinds[k] = UiStyle.Box(((DamageKind)k).ToString(), row.Track.rectTransform, Color.white);
                row.Kinds[k].sprite = UiStyle.Fade();
            }
            row.Name = UiStyle.Text("Name", row.Rect, UiStyle.RowSize, TextAlignmentOptions.MidlineLeft, UiStyle.FontColor);
            UiStyle.PlaceTopStretch(row.Name.rectTransform, Pad, UiStyle.TotalFrom + 4f, 0f, TextHeight);
            row.Total = Column(row.Rect, "Total", UiStyle.TotalFrom, UiStyle.TotalTo);
            row.Dps = Column(row.Rect, "Dps", UiStyle.RateFrom, UiStyle.RateTo);
            row.Share = Column(row.Rect, "Share", UiStyle.ShareFrom, Pad);
        }
    }

    static TMP_Text Column(RectTransform row, string name, float from, float to)
    {
        var text = UiStyle.Text(name, row, UiStyle.RowSize, TextAlignmentOptions.MidlineRight, UiStyle.FontColor);
        UiStyle.PinRight(text.rectTransform, from, to, 0f, TextHeight);
        return text;
    }

    void Refresh()
    {
        var settings = Plugin.Settings;
        var local = DamageCollector.LocalId();
        var snapshot = Plugin.History.Snapshot(FightView.Current, CombatChannel.DamageDealt, local);
        var visible = snapshot.Visible(Mathf.Min(MaxRows, settings.CompactRows.Value), local);
        var bars = settings.CompactBars.Value;
        var share = settings.CompactShare.Value;
        var width = settings.CompactWidth.Value;
        var rowHeight = bars ? TextHeight + BarHeight + 2f : TextHeight + 1f;

        var top = Pad;
        Show(caption.gameObject, settings.CompactCaption.Value);
        if (settings.CompactCaption.Value)
        {
            caption.text = MeterFormat.Caption(snapshot, MeterFormat.Plain(Localization.instance.Localize(snapshot.Name)));
            top += CaptionHeight;
        }
        Show(empty.gameObject, visible.Count == 0);
        if (visible.Count == 0)
        {
            empty.text = MeterFormat.EmptyText(snapshot, CombatChannel.DamageDealt);
            UiStyle.PlaceTopStretch(empty.rectTransform, Pad, Pad, top, TextHeight);
        }

        // The top row fills the track; the others are drawn in proportion to it.
        var best = visible.Count > 0 ? visible[0].Total : 0f;
        var track = width - 2f * Pad;
        for (var i = 0; i < MaxRows; i++)
        {
            var row = rows[i];
            Show(row.Rect.gameObject, i < visible.Count);
            if (i >= visible.Count) continue;
            var data = visible[i];
            UiStyle.PlaceTopStretch(row.Rect, 0f, 0f, top + i * rowHeight, rowHeight);
            row.Name.text = Localization.instance.Localize(data.Name);
            row.Name.color = data.Id == local ? UiStyle.Mine : UiStyle.FontColor;
            row.Total.text = MeterFormat.Number(data.Total);
            row.Dps.text = MeterFormat.Number(data.Dps);
            Show(row.Share.gameObject, share);
            row.Share.text = MeterFormat.Percent(data.Share);
            Show(row.Track.gameObject, bars);
            if (!bars) continue;
            var kinds = DamageKinds.Total(data.ByKind);
            var length = best > 0f ? track * Mathf.Clamp01(data.Total / best) : 0f;
            var x = 0f;
            for (var k = 0; k < row.Kinds.Length; k++)
            {
                var amount = data.ByKind[k];
                var segment = row.Kinds[k];
                var drawn = amount > 0f && kinds > 0f;
                Show(segment.gameObject, drawn);
                if (!drawn) continue;
                var size = length * amount / kinds;
                segment.color = UiStyle.Colors[k];
                UiStyle.PlaceTopLeft(segment.rectTransform, x, 0f, size, BarHeight);
                x += size;
            }
        }

        var lines = Mathf.Max(1, visible.Count);
        var color = UiStyle.MeterBackground;
        color.a = settings.CompactOpacity.Value;
        background.color = color;
        // Anchor clamps with the scaled size, so it runs after size and scale are set.
        root.sizeDelta = new Vector2(width, top + lines * rowHeight + Pad);
        var scale = settings.CompactScale.Value;
        root.localScale = new Vector3(scale, scale, 1f);
        UiStyle.Anchor(root, settings.CompactAnchor.Value, settings.CompactOffset.Value);
    }

    static void Show(GameObject go, bool active)
    {
        if (go.activeSelf != active) go.SetActive(active);
    }
}
