/*
 * Draws one fold's heading row on each GUI pass: For returns a closure over the heading text and
 * the fold's settings, and each draw rechecks those settings against their defaults, borrows
 * ConfigurationManager's value colours through reflection (looked up once), then draws a toggle
 * button or a plain title. The content colour is put back after every draw, and the two styles are
 * cached and rebuilt whenever the skin's base style changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Outfitter
{
    // <summary>
    // Draws a fold's heading in ConfigurationManager: a button that opens and
    // closes the fold while folds are live, else a bold title. Either is marked
    // when any of the fold's settings differs from its default.
    // </summary>
    internal static class FoldDrawer
    {
        private static GUIStyle row;
        private static GUIStyle rowFrom;
        private static GUIStyle title;
        private static GUIStyle titleFrom;

        /// <summary>
        /// The closure keeps this same list, so Changed rereads every setting's current value at
        /// each draw.
        /// </summary>
        internal static Action<ConfigEntryBase> For(string part, List<ConfigEntryBase> settings)
        {
            return entry => Draw(entry, part, settings);
        }

        private static void Draw(ConfigEntryBase entry, string part, List<ConfigEntryBase> settings)
        {
            bool changed = Changed(settings);
            string note = changed ? "   (changed)" : string.Empty;

            Color save = GUI.contentColor;
            Color? colour = ValueColour(changed);
            if (colour.HasValue) GUI.contentColor = colour.Value;
            try
            {
                if (!Folds.Live)
                {
                    GUILayout.Label(part + note, TitleStyle(), GUILayout.ExpandWidth(true));
                    return;
                }

                // A value that isn't a bool reads as closed, so the first click opens it.
                bool open = entry.BoxedValue is bool unfolded && unfolded;
                if (GUILayout.Button((open ? "[-] " : "[+] ") + part + note, RowStyle(), GUILayout.ExpandWidth(true)))
                {
                    // Flipping the value fires the entry's SettingChanged; for a fold's unfolded
                    // setting, Folds hides or shows its settings and may ask for a rebuild.
                    entry.BoxedValue = !open;
                }
            }
            finally
            {
                // Restored in finally so the early return for titles, or a throw, leaves later
                // rows in their own colour.
                GUI.contentColor = save;
            }
        }

        private static bool Changed(List<ConfigEntryBase> settings)
        {
            foreach (ConfigEntryBase setting in settings)
            {
                // Equals(object, object) compares boxed values by content, so a boxed 5 matches a
                // boxed 5.
                if (!Equals(setting.BoxedValue, setting.DefaultValue)) return true;
            }
            return false;
        }

        // <summary>
        // The colour ConfigurationManager would paint any value: the same two
        // settings of its own, looked up once on its plugin.
        // </summary>
        private static bool lookedForColours;
        private static FieldInfo changedColour;
        private static FieldInfo defaultColour;

        private static Color? ValueColour(bool changed)
        {
            if (!lookedForColours)
            {
                // Set before the lookup so a plugin or fields that aren't found aren't searched
                // for again; a null field makes ValueColour return null and leaves the colour as
                // it was.
                lookedForColours = true;
                Type manager = ManagerLink.Plugin()?.GetType();
                changedColour = manager?.GetField("_fontColorValueChanged", BindingFlags.Public | BindingFlags.Static);
                defaultColour = manager?.GetField("_fontColorValueDefault", BindingFlags.Public | BindingFlags.Static);
            }

            FieldInfo shown = changed ? changedColour : defaultColour;
            return (shown?.GetValue(null) as ConfigEntry<Color>)?.Value;
        }

        private static GUIStyle RowStyle()
        {
            // The skin is compared by reference, and fontSize is recopied on each call so a size
            // change in the same style is followed.
            if (row == null || rowFrom != GUI.skin.button)
            {
                rowFrom = GUI.skin.button;
                row = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
            }
            row.fontSize = rowFrom.fontSize;
            return row;
        }

        private static GUIStyle TitleStyle()
        {
            if (title == null || titleFrom != GUI.skin.label)
            {
                titleFrom = GUI.skin.label;
                title = new GUIStyle(titleFrom) { fontStyle = FontStyle.Bold };
            }
            title.fontSize = titleFrom.fontSize;
            return title;
        }
    }
}
