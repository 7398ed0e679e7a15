/*
 * Binds the mod's display, key and debug settings in the shared BepInEx config and mirrors them
 * into a per-player settings file. The constructor binds every entry and, in graphical sessions,
 * creates the shared file when it is missing. It then loads the personal file, applying each known
 * key and recording it in an in-memory map. Only after loading does it subscribe to
 * SettingChanged, so each later change is recorded in that map and the whole map is rewritten to
 * disk. ParseColors builds the per-damage-kind colour table from built-in defaults plus the Colors
 * override string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using CombatStats.Model;
using UnityEngine;

namespace CombatStats
{
    /// <summary>
    /// Display settings belong to this player, on this computer. They are bound
    /// in the shared config file, but every change is also written through this
    /// ModConfig to BepInEx/combat-stats-state/settings.dat, which is applied on load.
    /// </summary>
    sealed class ModConfig
    {
        public readonly ConfigEntry<KeyboardShortcut> CompactKey, DetailKey;
        public readonly ConfigEntry<MeterMode> CompactMode;
        public readonly ConfigEntry<int> CompactRows;
        public readonly ConfigEntry<ScreenAnchor> CompactAnchor;
        public readonly ConfigEntry<Vector2> CompactOffset;
        public readonly ConfigEntry<Vector2> DetailSize;
        public readonly ConfigEntry<float> CompactWidth, CompactScale, CompactOpacity;
        public readonly ConfigEntry<bool> CompactCaption, CompactShare, CompactBars;
        public readonly ConfigEntry<bool> IsDebug;
        public readonly ConfigEntry<string> Colors;
        readonly ConfigFile config;
        readonly string path;
        /// <summary>
        /// Section, then key, then serialized value for every setting loaded from or changed into
        /// the personal file; only these are written, and the sorted maps keep the file order
        /// stable.
        /// </summary>
        readonly SortedDictionary<string, SortedDictionary<string, string>> personal = new SortedDictionary<string, SortedDictionary<string, string>>();
        /// <summary>
        /// Cleared when the personal file could not be read, so Save never replaces it with a file
        /// holding only this session's values.
        /// </summary>
        bool writable = true;

        public ModConfig(ConfigFile config, bool headless)
        {
            this.config = config;
            // Setting a value no longer rewrites the shared config file; only the explicit Save
            // below for a missing file writes it, while changes persist through the personal file.
            config.SaveOnConfigSet = false;
            CompactKey = config.Bind("Compact", "CompactKey", new KeyboardShortcut(KeyCode.F10), "Cycle compact meter visibility.");
            DetailKey = config.Bind("Detail", "DetailKey", new KeyboardShortcut(KeyCode.F11), "Open fight details.");
            CompactMode = config.Bind("Compact", "CompactMode", MeterMode.Auto,
                "Auto shows the running or latest fight; Always also shows an empty meter; Off hides it.");
            CompactRows = config.Bind("Compact", "CompactRows", 5, new ConfigDescription("Visible rows, including your own.", new AcceptableValueRange<int>(1, 12)));
            CompactAnchor = config.Bind("Compact", "CompactAnchor", ScreenAnchor.TopRight, "Screen corner or edge.");
            CompactOffset = config.Bind("Compact", "CompactOffset", new Vector2(28f, 164f), "Distance in pixels from the chosen corner towards the middle of the screen; middle edges centre the meter vertically.");
            CompactWidth = config.Bind("Compact", "CompactWidth", 360f, new ConfigDescription("Width in pixels.", new AcceptableValueRange<float>(260f, 700f)));
            CompactScale = config.Bind("Compact", "CompactScale", 1f, new ConfigDescription("", new AcceptableValueRange<float>(.75f, 2f)));
            CompactOpacity = config.Bind("Compact", "CompactOpacity", .90f, new ConfigDescription("", new AcceptableValueRange<float>(.50f, 1f)));
            CompactCaption = config.Bind("Compact", "CompactCaption", true, "Show the fight's name, duration and result.");
            CompactShare = config.Bind("Compact", "CompactShare", true, "Show contribution percentages.");
            CompactBars = config.Bind("Compact", "CompactBars", true, "Show damage-type bars.");
            DetailSize = config.Bind("Detail", "DetailSize", new Vector2(700f, 480f), "Width and height in pixels.");
            Colors = config.Bind("Colours", "Colors", "", "Damage-type overrides, such as Fire=#ff7733.");
            IsDebug = config.Bind("General", "IsDebug", false, "Enable diagnostic logging.");
            // In graphical sessions, create this mod's config file when missing.
            if (!headless && !File.Exists(config.ConfigFilePath))
            {
                try { config.Save(); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Plugin.Log.LogWarning($"Could not write {config.ConfigFilePath}: {e.Message}"); }
            }
            path = Path.Combine(Paths.BepInExRootPath, "combat-stats-state", "settings.dat");
            LoadPersonal();
            // Subscribed after LoadPersonal so that applying loaded values and migrations triggers
            // no saves; every later change records its serialized value and rewrites the personal
            // file at once.
            config.SettingChanged += (_, change) => { Remember(change.ChangedSetting.Definition, change.ChangedSetting.GetSerializedValue()); Save(); };
        }

        void LoadPersonal()
        {
            // Read waits for any queued writes first; a missing file gives null text with no
            // problem, so nothing is applied and saving stays enabled.
            var text = Storage.Read(path, out var problem);
            if (problem != null)
            {
                writable = false;
                Plugin.Log.LogError(problem + ". Display changes are not saved this session.");
            }

            if (text == null) return;
            string section = null;
            var oldGlobalEnableWasOff = false;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A line like [Compact] sets the section for the key = value lines after it; key
                // lines before the first header are ignored.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                // Splits on the first '=' only, so a value may itself contain '=', as in Colors =
                // Fire=#ff7733.
                var parts = line.Split(new[] { '=' }, 2);
                if (section == null || parts.Length != 2) continue;
                var definition = new ConfigDefinition(section, parts[0].Trim());
                // Checked before the ContainsKey test because Enabled is not bound; a stored False
                // still drives the migration below.
                if (section == "General" && definition.Key == "Enabled" && bool.TryParse(parts[1].Trim(), out var enabled)) oldGlobalEnableWasOff = !enabled;
                if (!config.ContainsKey(definition)) continue; // stale keys from older builds stay harmless
                config[definition].SetSerializedValue(parts[1].Trim());
                // Records the value as the entry serializes it after applying, not the raw text
                // from the file.
                Remember(definition, config[definition].GetSerializedValue());
            }
            // Migrate an older global Enabled = false to a personal Off.
            if (oldGlobalEnableWasOff)
            {
                // The SettingChanged handler is not attached yet, so the change is recorded by
                // hand and reaches disk with the next saved change.
                CompactMode.Value = MeterMode.Off;
                Remember(CompactMode.Definition, CompactMode.GetSerializedValue());
            }
            // Earlier display code allowed signed offsets. Preserve the old
            // intent after the absolute-distance range is applied.
            var offset = CompactOffset.Value;
            if (offset.x < 0 || offset.y < 0)
            {
                // Example: a stored offset of (-28, 164) becomes (28, 164).
                CompactOffset.Value = new Vector2(Mathf.Abs(offset.x), Mathf.Abs(offset.y));
                Remember(CompactOffset.Definition, CompactOffset.GetSerializedValue());
            }
        }

        void Remember(ConfigDefinition definition, string value)
        {
            if (!personal.TryGetValue(definition.Section, out var section)) personal[definition.Section] = section = new SortedDictionary<string, string>();
            section[definition.Key] = value;
        }

        void Save()
        {
            if (!writable) return;
            // The header starts with '#', so LoadPersonal skips it as a comment when reading the
            // file back.
            var text = new StringBuilder("## Personal combat meter display settings. Gale does not replace this file.\n");
            foreach (var section in personal)
            {
                text.Append("\n[").Append(section.Key).Append("]\n");
                foreach (var option in section.Value) text.Append(option.Key).Append(" = ").Append(option.Value).Append('\n');
            }
            // Written synchronously on the calling thread; a failure is only logged and the next
            // change tries again.
            var failure = Storage.Write(path, text.ToString());
            if (failure != null) Plugin.Log.LogWarning(failure);
        }

        public Color[] ParseColors()
        {
            // Indexed by (int)DamageKind; all 11 slots are first filled with each kind's default
            // hex colour.
            var colours = new Color[11];
            for (var i = 0; i < colours.Length; i++) ColorUtility.TryParseHtmlString(DamageKinds.ColorHex((DamageKind)i), out colours[i]);
            foreach (var entry in Colors.Value.Split(','))
            {
                var parts = entry.Split('=');
                // Enum.TryParse ignores case and also accepts numeric text, so the range check
                // rejects entries like 42=#fff. Example: "fire=#ff7733,junk" sets the Fire slot
                // and skips "junk", which has no '='; an empty string leaves all defaults.
                if (parts.Length == 2 && Enum.TryParse<DamageKind>(parts[0].Trim(), true, out var kind) && (int)kind >= 0 && (int)kind < colours.Length
                    && ColorUtility.TryParseHtmlString(parts[1].Trim(), out var colour)) colours[(int)kind] = colour;
            }
            return colours;
        }
    }
}
