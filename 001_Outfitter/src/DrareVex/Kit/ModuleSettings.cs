using System;
using BepInEx.Configuration;

namespace DrareVex.Kit
{
    // A module's settings in its plug-in's own file, each with the hints the settings manager reads.
    internal sealed class ModuleSettings
    {
        private readonly ConfigFile config;

        internal ModuleSettings(ConfigFile config)
        {
            this.config = config;
        }

        // The module's switch, bound by its host.
        internal ConfigEntry<bool> Enabled { get; set; }

        internal ConfigEntry<T> Bind<T>(string section, string key, T value, string name, int order, string description,
            AcceptableValueBase range, Action<ConfigEntryBase> drawer)
        {
            var hints = new ConfigurationManagerAttributes { DispName = name, Order = order, CustomDrawer = drawer };
            return config.Bind(section, key, value, new ConfigDescription(description, range, hints));
        }

        // A setting the pack's mods share. Standalone there is no pack, so it sits in this file.
        internal ConfigEntry<T> BindShared<T>(string section, string key, T value, string name, int order, string description,
            AcceptableValueBase acceptableValues = null, Action<ConfigEntryBase> drawer = null)
        {
            return Bind(section, key, value, name, order, description, acceptableValues, drawer);
        }

        // The section a part's fold switches sit in. Standalone, the part's own.
        internal string SectionOf(string part)
        {
            return part;
        }

        // A setting whose default changed: once per revision, a saved old default becomes the new one.
        // The revision done is kept in a hidden setting beside it.
        internal void MovedDefault<T>(ConfigEntry<T> entry, T oldDefault, int revision)
        {
            ConfigDefinition at = entry.Definition;
            ConfigEntry<int> done = config.Bind(at.Section, at.Key + "DefaultMoved", 0, new ConfigDescription(
                "How far this setting's default has been moved; leave it as it is.", null,
                new ConfigurationManagerAttributes { Browsable = false }));
            if (done.Value >= revision) return;
            if (Equals(entry.Value, oldDefault)) entry.Value = (T)entry.DefaultValue;
            done.Value = revision;
        }

        internal static ConfigurationManagerAttributes HintsOf(ConfigEntryBase entry) => entry.HintsOf();
    }
}
