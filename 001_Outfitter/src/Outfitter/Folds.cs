using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrareVex.Kit;

namespace Outfitter
{
    // <summary>
    // Each group of settings shows under a heading of its own and unfolds when
    // asked. With a ConfigurationManager from 1.1.22 on, a folded group's
    // settings are hidden; with older releases every group stays open.
    // Unfolding one asks the settings list to be rebuilt on the next tick.
    // </summary>
    internal static class Folds
    {
        // <summary>Folds are live with this ConfigurationManager at least as new as LiveFrom.</summary>
        private const string LiveManagerGuid = "_shudnal.ConfigurationManager";

        private static readonly System.Version LiveFrom = new System.Version(1, 1, 22);

        private static readonly List<Fold> folds = new List<Fold>();
        private static bool decided;
        private static bool rebuildWanted;

        // <summary>The settings list's rebuild; null when it can't be reached.</summary>
        internal static Action RebuildList;

        internal static bool Live { get; private set; }

        // <summary>Expects the unfolded setting to be defined first, the way the windows define it.</summary>
        internal static void Add(ConfigEntry<bool> unfolded, IEnumerable<ConfigEntryBase> settings, string heading)
        {
            Fold fold = new Fold(unfolded);

            ConfigurationManagerAttributes shown = unfolded.HintsOf();
            if (shown != null)
            {
                shown.Category = heading;
                shown.HideSettingName = true;
                shown.HideDefaultButton = true;
            }

            foreach (var entry in settings)
            {
                ConfigurationManagerAttributes hint = entry.HintsOf();
                if (hint == null) continue;
                hint.Category = heading;
                fold.SettingHints.Add(hint);
            }

            folds.Add(fold);
            Apply(fold);
            unfolded.SettingChanged += (sender, args) =>
            {
                Apply(fold);
                rebuildWanted |= Live && fold.Unfolded.Value;
            };
        }

        // <summary>
        // Once per frame, from Module.Update. Decides once whether folds are
        // live, then rebuilds the settings list when an unfolding asked for it.
        // </summary>
        internal static void Tick()
        {
            if (!decided) Decide(ManagerFoldsLive());

            if (!rebuildWanted) return;
            rebuildWanted = false;
            try
            {
                RebuildList?.Invoke();
            }
            catch (Exception)
            {
                // One bad rebuild shouldn't come back every frame.
                RebuildList = null;
            }
        }

        private static void Decide(bool live)
        {
            decided = true;
            Live = live;
            foreach (Fold fold in folds) Apply(fold);
        }

        private static void Apply(Fold fold)
        {
            bool open = !Live || fold.Unfolded.Value;
            foreach (ConfigurationManagerAttributes hint in fold.SettingHints)
            {
                hint.Browsable = open;
            }
        }

        private static bool ManagerFoldsLive()
        {
            if (!Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out BepInEx.PluginInfo plugin) || plugin == null) return false;
            System.Version version = plugin.Metadata?.Version;
            return version != null && version >= LiveFrom;
        }

        private sealed class Fold
        {
            internal readonly ConfigEntry<bool> Unfolded;
            internal readonly List<ConfigurationManagerAttributes> SettingHints = new List<ConfigurationManagerAttributes>();

            internal Fold(ConfigEntry<bool> unfolded)
            {
                Unfolded = unfolded;
            }
        }
    }
}
