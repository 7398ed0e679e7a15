using System;
using BepInEx.Configuration;

namespace DrareVex.Kit
{
    // A setting's hints to the settings manager, kept in its description's tags. The manager finds
    // this class by its name and reads these fields by theirs.
    internal sealed class ConfigurationManagerAttributes
    {
        public string Category;
        public string DispName;
        public int? Order;
        public bool? HideSettingName;
        public bool? HideDefaultButton;
        public bool? Browsable;
        public Action<ConfigEntryBase> CustomDrawer;
    }

    internal static class SettingHints
    {
        // The setting's hints, or null when it has none.
        internal static ConfigurationManagerAttributes HintsOf(this ConfigEntryBase entry)
        {
            object[] tags = entry?.Description?.Tags;
            if (tags == null) return null;
            foreach (object tag in tags)
            {
                if (tag is ConfigurationManagerAttributes hints) return hints;
            }
            return null;
        }
    }
}
