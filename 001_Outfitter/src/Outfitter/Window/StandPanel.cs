/*
 * Builds and refreshes a panel that lists an armour stand's places, one row per place up to a
 * fixed cap. Each row shows the item stored on the stand being inspected, else the item the
 * selected loadout references for that place, else "Empty". Build must run first: it replaces any
 * earlier panel and creates every row hidden. Refresh then fills the rows only while the panel is
 * active, and skips the work when a key built from loadout, store version, place count, stand key
 * and stand revision matches the last one drawn. SetShown clears that key so the next Refresh
 * redraws.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Stands;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    /// <summary>Stand slot listing.</summary>
    internal static class StandPanel
    {
        private const float Left = 20f;
        private const float RowsTop = 104f;
        /// <summary>
        /// Row tops step down from RowsTop by RowHeight; for example row 3 starts at 104 + 3 * 54 =
        /// 266.
        /// </summary>
        private const float RowHeight = 54f;
        /// <summary>
        /// Caps the rows; a stand with more places than this gets a note at the bottom instead of
        /// extra rows.
        /// </summary>
        private const int MostRows = 8;

        /// <summary>
        /// Filled once by Build and reused by every Refresh; entry i shows the place at position i
        /// of StandPrototype.Listed.
        /// </summary>
        private static readonly List<(Image Icon, Text Name, Text State)> rows
            = new List<(Image Icon, Text Name, Text State)>();

        private static GameObject panel;
        private static Text subtitle, notes;
        /// <summary>
        /// Key of the last content drawn; null forces the next Refresh to redraw.
        /// </summary>
        private static string shown;

        internal static bool Shown => panel != null && panel.activeSelf;
        /// <summary>
        /// Raised by the Hide button inside Module.Guard; if it is null, the click does nothing
        /// further.
        /// </summary>
        internal static System.Action Hidden;

        internal static void Build(Transform windowRoot,
            float x, float y, float height)
        {
            // A second Build replaces the panel, so the old rows and the cached key are dropped
            // along with it.
            if (panel != null) Object.Destroy(panel);
            rows.Clear();
            shown = null;

            var gui = GUIManager.Instance;
            const float width = 640f;
            panel = gui.CreateWoodpanel(windowRoot,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                width, height);
            panel.name = "Outfitter_StandSlots";
            Ui.Place(panel, x, y, width, height);

            var root = panel.transform;
            Ui.Label(root, "Stand slots", Left, 12f, 300f, 34f,
                size: 22, color: Ui.Orange);
            Ui.Help(Ui.Button(root, "Hide", width - 120f, 16f, 100f, 30f,
                delegate { Module.Guard("hiding the stand slots",
                    () => Hidden?.Invoke()); }), "Hides the stand's slots.");

            subtitle = Ui.Label(root, "", Left, 50f, width - 40f, 50f,
                14, TextAnchor.UpperLeft, color: Ui.Plain, wrap: false);

            // All MostRows rows are created up front and blanked on each Refresh; unused rows stay
            // empty rather than being destroyed.
            for (int row = 0; row < MostRows; row++)
            {
                float rowTop = RowsTop + row * RowHeight;
                var icon = Ui.Icon(root, Left, rowTop + 2f, 46f);
                var name = Ui.Label(root, "", Left + 56f, rowTop, 260f, 22f,
                    size: 15, color: Ui.Orange);
                var state = Ui.Label(root, "", Left + 56f, rowTop + 22f,
                    width - 40f - 56f, 26f,
                    size: 14, color: Ui.Plain, wrap: false);
                rows.Add((icon, name, state));
            }

            // The notes fill the space under the last row: with height 700 that is 700 - (104 + 8
            // * 54) - 26 = 138.
            notes = Ui.Label(root, "", Left,
                RowsTop + MostRows * RowHeight + 6f, width - 40f,
                height - (RowsTop + MostRows * RowHeight) - 26f,
                14, TextAnchor.UpperLeft, color: Ui.Quiet, wrap: false);
            // Starts hidden; SetShown(true) opens it and Refresh does nothing until then.
            panel.SetActive(false);
        }

        internal static void SetShown(bool open)
        {
            if (panel != null && panel.activeSelf != open)
                panel.SetActive(open);
            // Cleared even when visibility is unchanged, so reopening redraws although the inputs
            // match the old key.
            shown = null;
        }

        internal static void Forget() => SetShown(false);

        internal static void Refresh(Loadout loadout, IStand stand)
        {
            if (panel == null || !panel.activeSelf) return;

            // A stand that is no longer valid is treated as no stand at all, both in the key and
            // in the rows.
            if (stand != null && !stand.Valid) stand = null;

            // Null parts become empty text, so a loadout with no stand gives a key such as
            // "id|5|8||".
            var key = $"{loadout?.Id ?? ""}|{Store.Version}|"
                + $"{StandPrototype.Places}|{stand?.Key?.GetHashCode()}|"
                + $"{(stand as GameStand)?.Revision}";
            if (key == shown) return;
            shown = key;

            int places = StandPrototype.Places;
            // Every row is blanked first so rows past the listed places, and data from an earlier
            // loadout, never linger.
            foreach (var row in rows)
            {
                row.Icon.enabled = false;
                Ui.Help(row.Icon, "");
                Ui.Help(row.State, "");
                row.State.raycastTarget = false;
                row.Name.text = "";
                row.State.text = "";
            }
            notes.text = "";

            if (loadout == null && stand == null)
            {
                subtitle.text = "Pick a loadout on the left.";
                return;
            }
            if (places == 0)
            {
                subtitle.text = "The game's armour stand isn't in this game (another mod may have"
                    + " taken it out).";
                return;
            }
            // When stand is null, loadout cannot be null here, because the case with both null
            // returned above.
            subtitle.text = stand != null
                ? "Stored items are on this stand. References belong to the selected loadout."
                    + " Ordinary Use retrieves the stand's equipment."
                : $"{loadout.Name}: loadout references. Open this window while pointing at a stand"
                    + " to inspect its stored equipment.";

            // Maps a prefab name to the stand place it fits; the same function is passed to
            // StandPlan so rows and notes agree.
            System.Func<string, int> fit = StandPrototype.FitForPrefab;
            var pieces = StandPlan.PiecesBy(loadout, fit);
            var listed = StandPrototype.Listed;
            for (int index = 0; index < listed.Count && index < rows.Count; index++)
            {
                int place = listed[index];
                var row = rows[index];
                row.Name.text = StandPrototype.NameOf(place);

                var piece = pieces.FirstOrDefault(each => each.Place == place);
                // A stored item takes the row even when the loadout also references something for
                // that place.
                if (stand != null && stand.Has(place))
                {
                    try
                    {
                        // A null read is turned into an exception so the catch below shows the row
                        // as unavailable instead of failing the whole refresh.
                        var stored = stand.Read(place)
                            ?? throw new System.IO.InvalidDataException(
                                "Missing item prefab; its stored record is preserved.");
                        // Trinkets, and utility items whose drop prefab has no attach point, are
                        // stored but drawn without a model.
                        bool placeholder = stored.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                            || (stored.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                                && !GameStand.HasAttachPoint(stored.m_dropPrefab));
                        row.Name.text += placeholder ? " (stored, no model)" : " (stored)";
                        row.Icon.sprite = stored.GetIcon();
                        row.Icon.enabled = row.Icon.sprite != null;
                        row.Icon.raycastTarget = true;
                        row.State.text = Localization.instance.Localize(stored.m_shared.m_name);
                        row.State.color = Ui.Plain;
                        string reference = piece == null
                            ? "No item is referenced here by the selected loadout."
                            : "Loadout reference: " + Messages.NameOf(piece.Item);
                        // The tooltip is built on hover; the first Regex turns each <pos=...> tag
                        // into a line break and the second strips every other tag, so "<b>Axe</b>"
                        // becomes "Axe".
                        Ui.Help(row.Icon, () =>
                        {
                            string rich = Localization.instance.Localize(
                                stored.GetTooltip(-1));
                            string plainText = System.Text.RegularExpressions.Regex.Replace(
                                System.Text.RegularExpressions.Regex.Replace(rich, "<pos=[^>]+>", "\n"),
                                "<[^>]+>", "");
                            return plainText + "\n\nStored on this stand. " + reference;
                        });
                    }
                    catch (System.IO.InvalidDataException failure)
                    {
                        // The state label becomes a raycast target so hovering it shows the
                        // failure message as help.
                        row.State.text = "Stored item unavailable";
                        row.State.color = Ui.Quiet;
                        row.State.raycastTarget = true;
                        Ui.Help(row.State, failure.Message);
                    }
                }
                else if (piece == null)
                {
                    row.State.text = "Empty";
                    row.State.color = Ui.Quiet;
                }
                else
                {
                    var loadoutItem = piece.Item;
                    var template = Codes.Template(loadoutItem.Prefab);
                    var templateSprites = template?.m_shared?.m_icons;
                    // The variant index is clamped into the icon array: Variant 5 with 3 icons
                    // uses icon 2, and a negative variant uses icon 0.
                    row.Icon.sprite = templateSprites is { Length: > 0 }
                        ? templateSprites[Mathf.Clamp(loadoutItem.Variant, 0, templateSprites.Length - 1)]
                        : null;
                    row.Icon.enabled = row.Icon.sprite != null;
                    row.Icon.raycastTarget = true;
                    row.Name.text += " (reference)";
                    row.State.text = Messages.NameOf(loadoutItem);
                    row.State.color = Ui.Quiet;
                    // A non-default Worn value means the item is equipped on use; otherwise it is
                    // only carried.
                    Ui.Help(row.Icon, row.State.text + ": a loadout reference, not an item stored on"
                        + " this stand. "
                        + (loadoutItem.Worn != default
                            ? "Equipped when you use the loadout." : "Carried when you use the loadout."));
                }
            }

            // Returns displayed items that lost their place to another item, and through
            // unplaceable, those no place fits.
            var hidden = StandPlan.NotShown(loadout, pieces, fit, out var unplaceable);
            var messages = new List<string>();
            if (hidden.Count > 0)
                messages.Add("Displayed, but another item has its place (the first marked"
                    + " Displayed by hand wins, else the first in the loadout): "
                    + string.Join(", ", hidden.Select(each =>
                        Messages.NameOf(each) + " (" + StandPrototype.NameOf(fit(each.Prefab)) + ")")) + ".");
            if (unplaceable.Count > 0)
                messages.Add("Displayed, but no place of a stand takes it: "
                    + string.Join(", ", unplaceable.Select(each => Messages.NameOf(each))) + ".");
            // Warns when rows were cut off, e.g. "The stand has 10 places; the first 8 are
            // listed."
            if (listed.Count > rows.Count)
                messages.Add($"The stand has {listed.Count} places; the first {rows.Count} are listed.");
            notes.text = string.Join("\n", messages);
        }
    }
}
