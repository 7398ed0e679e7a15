// Stand-in for the configuration manager plug-in, which cannot be had here: a settings window (IMGUI)
// listing every loaded plug-in's settings by category and order, with the hints it finds by the tag's
// class name (ConfigurationManagerAttributes); bools toggle, enums cycle, numbers step within their range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin(GUID, "Configuration Manager", Version)]
    public sealed class ConfigurationManager : BaseUnityPlugin
    {
        public const string GUID = "_shudnal.ConfigurationManager", Version = "1.1.22";

        sealed record Setting(string Plugin, string Category, int Order, string Name, ConfigEntryBase Entry, object Hints);

        readonly List<Setting> settings = new();
        /// <summary>
        /// Only setting DisplayingWindow opens the window in this stub, while Configuration Manager
        /// also opens it with its own keyboard shortcut.
        /// </summary>
        bool displaying;

        /// <summary>Whether the window is open; opening lists the settings again.</summary>
        public bool DisplayingWindow
        {
            get => displaying;
            set { if (value && !displaying) BuildSettingList(); displaying = value; }
        }

        static object Hint(object hints, string field) => hints?.GetType().GetField(field)?.GetValue(hints);

        /// <summary>Lists every setting of every loaded plug-in that is browsable now.</summary>
        public void BuildSettingList()
        {
            settings.Clear();
            foreach (var info in Chainloader.PluginInfos.Values.Where(x => x?.Instance != null))
                foreach (var entry in info.Instance.Config.Entries)
                {
                    var hints = entry.Description.Tags.FirstOrDefault(x => x?.GetType().Name == "ConfigurationManagerAttributes");
                    // Settings marked IsAdvanced are listed too, while Configuration Manager hides
                    // them until its advanced filter is turned on.
                    if (Hint(hints, "Browsable") is false) continue;
                    settings.Add(new Setting(info.Metadata.Name, Hint(hints, "Category") as string ?? entry.Definition.Section,
                        Hint(hints, "Order") as int? ?? 0, Hint(hints, "DispName") as string ?? entry.Definition.Key, entry, hints));
                }
        }

        void OnGUI()
        {
            if (!displaying) return;
            GUILayout.BeginVertical();
            foreach (var plugin in settings.GroupBy(x => x.Plugin).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                GUILayout.Label(plugin.Key);
                foreach (var category in plugin.GroupBy(x => x.Category).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    GUILayout.Label("  " + category.Key);
                    foreach (var setting in category.OrderByDescending(x => x.Order).ThenBy(x => x.Name, StringComparer.Ordinal))
                        if (Hint(setting.Hints, "Browsable") is not false) Draw(setting);
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Every shown setting can be changed here because the ReadOnly hint is never read, while
        /// Configuration Manager locks a setting marked ReadOnly and gives ranged numbers a slider
        /// instead of step buttons.
        /// </summary>
        static void Draw(Setting setting)
        {
            var entry = setting.Entry;
            var name = Hint(setting.Hints, "HideSettingName") is true ? "" : setting.Name + ": ";
            if (Hint(setting.Hints, "CustomDrawer") is Action<ConfigEntryBase> drawer)
            {
                if (name.Length > 0) GUILayout.Label(setting.Name);
                drawer(entry);
            }
            else if (entry.BoxedValue is bool on)
            {
                if (GUILayout.Button(name + (on ? "On" : "Off"))) entry.BoxedValue = !on;
            }
            else if (entry.SettingType.IsEnum)
            {
                var values = Enum.GetValues(entry.SettingType);
                if (GUILayout.Button(name + entry.BoxedValue))
                    entry.BoxedValue = values.GetValue((Array.IndexOf(values, entry.BoxedValue) + 1) % values.Length);
            }
            else if (entry.BoxedValue is int or float or double)
            {
                GUILayout.Label(name + entry.GetSerializedValue());
                var value = Convert.ToDouble(entry.BoxedValue, CultureInfo.InvariantCulture);
                var step = Step(entry);
                if (GUILayout.Button(setting.Name + " −")) Set(entry, value - step);
                if (GUILayout.Button(setting.Name + " +")) Set(entry, value + step);
            }
            else GUILayout.Label(name + entry.GetSerializedValue());
            if (Hint(setting.Hints, "HideDefaultButton") is not true && !Equals(entry.BoxedValue, entry.DefaultValue)
                && GUILayout.Button("Reset " + setting.Name)) entry.BoxedValue = entry.DefaultValue;
        }

        // A tenth of the range, down to a power of ten (whole numbers step by 1 at least).
        static double Step(ConfigEntryBase entry)
        {
            if (entry.Description.AcceptableValues?.GetType().GetProperty("MinValue") is not { } min) return 1;
            var span = Convert.ToDouble(entry.Description.AcceptableValues.GetType().GetProperty("MaxValue").GetValue(entry.Description.AcceptableValues))
                - Convert.ToDouble(min.GetValue(entry.Description.AcceptableValues));
            var step = span > 0 ? Math.Pow(10, Math.Floor(Math.Log10(span / 10))) : 1;
            return entry.SettingType == typeof(int) ? Math.Max(1, step) : step;
        }

        static void Set(ConfigEntryBase entry, double value) =>
            entry.BoxedValue = Convert.ChangeType(Math.Round(value, 4), entry.SettingType, CultureInfo.InvariantCulture);
    }
}
