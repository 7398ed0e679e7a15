/*
 * Draws the chest-range switch's entry in the IMGUI settings window on each GUI pass: a toggle, a
 * two-click button and the list of distances registered in ChestSettings. The first click arms the
 * button for ConfirmFor seconds, kept in confirmUntil across frames, and a second click inside
 * that window calls ChestSettings.FollowEverywhere. The toggle's new value is written to the entry
 * only after the layout is closed. The content colour and enabled state are saved at the start and
 * restored after each dimmed or disabled part.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DrareVex.Chests;

// Drawer for the "Use this range in every mod" setting in the settings
// window (Unity IMGUI): the switch, a button that sets every own range to 0
// after a second click, and the list of every chest distance in the pack.
internal static class ChestRangeDrawer
{
    internal const string Title = "Use this range in every mod";
    internal const float ConfirmFor = 5f; // seconds

    /// <summary>
    /// -1 means disarmed; a first click at 12.0 s real time arms it until 17.0 s.
    /// </summary>
    private static float confirmUntil = -1f;                   // the button's arming window's close

    private static GUIStyle wrapped;
    private static GUIStyle note;

    internal static void Draw(ConfigEntryBase entry)
    {
        // A null entry or a non-bool value reads as off.
        bool on = entry?.BoxedValue is true;
        float now = Time.realtimeSinceStartup;
        // Read once per pass so the button's label and the click handling below agree.
        bool armed = now < confirmUntil;
        int notFollowing = ChestSettings.NotFollowing();
        Color colour = GUI.contentColor;
        bool enabled = GUI.enabled;

        GUILayout.BeginVertical();
        GUILayout.Label(new GUIContent(Title, entry?.Description?.Description), Wrapped(), GUILayout.ExpandWidth(true));
        bool toggled = GUILayout.Toggle(on, on ? " On" : " Off", GUILayout.ExpandWidth(false));
        GUI.contentColor = Dim(colour);
        GUILayout.Label(on
            ? "Every mod looks as far as \"Chest range\" above; their own ranges below are kept for when it's off."
            : "A mod uses \"Chest range\" above only where its own range below is 0.", Note());
        GUI.contentColor = colour;

        GUI.enabled = enabled && notFollowing > 0;
        bool clicked = GUILayout.Button(armed
            ? "Click again to set " + notFollowing + " setting" + (notFollowing == 1 ? string.Empty : "s") + " below to 0"
            : "Make every mod follow \"Chest range\" for good",
            GUILayout.ExpandWidth(false));
        GUI.enabled = enabled;
        GUI.contentColor = Dim(colour);
        GUILayout.Label(notFollowing > 0
            ? "The button sets each mod's own range below to 0, which notFollowing \"Chest range\" above."
            : "Every mod's own range below is 0: each follows \"Chest range\" above.", Note());
        GUI.contentColor = colour;

        GUILayout.Label("Every chest distance in the pack, where it is in this window, and what it reaches now:", Wrapped());
        bool anyToZero = false, anyElsewhere = false;
        foreach (ChestSettings.Distance each in ChestSettings.Distances)
        {
            // Own and Through entries go first; anyToZero records whether any was listed, for the
            // "(none)" line.
            if (each.How != ChestSettings.Follows.Elsewhere)
            {
                GUILayout.Label("  " + ChestSettings.Line(each), Note());
                anyToZero = true;
            }
        }

        if (!anyToZero)
        {
            GUILayout.Label("  (none)", Note());
        }

        // Distances measured from somewhere else: not turned by the switch.
        foreach (ChestSettings.Distance each in ChestSettings.Distances)
        {
            if (each.How == ChestSettings.Follows.Elsewhere)
            {
                // The heading appears once, before the first Elsewhere entry, and not at all when
                // there is none.
                if (!anyElsewhere)
                {
                    GUILayout.Label("Measured from somewhere else, so the switch and the button leave them alone " +
                                    "(0 there takes \"Chest range\" above, measured from that place):", Wrapped());
                    anyElsewhere = true;
                }

                GUILayout.Label("  " + ChestSettings.Line(each), Note());
            }
        }

        GUILayout.EndVertical();

        // Written only on a change, not on every pass.
        if (toggled != on && entry != null)
        {
            entry.BoxedValue = toggled;
        }

        if (clicked)
        {
            if (armed)
            {
                // Disarming means a further click has to arm again before anything else is zeroed.
                confirmUntil = -1f;
                ChestSettings.FollowEverywhere();
            }
            else
            {
                confirmUntil = now + ConfirmFor;
            }
        }
    }

    /// <summary>
    /// Built on first use and kept for later passes.
    /// </summary>
    private static GUIStyle Wrapped() =>
        wrapped ??= new GUIStyle(GUI.skin.label) { wordWrap = true };
    private static GUIStyle Note() =>
        note ??= new GUIStyle(GUI.skin.label) { wordWrap = true, fontStyle = FontStyle.Italic };

    /// <summary>
    /// Only alpha changes: 1.0 becomes 0.7.
    /// </summary>
    private static Color Dim(Color colour) => new(colour.r, colour.g, colour.b, colour.a * 0.7f);
}
