using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace Outfitter
{
    /// <summary>
    /// Binds the settings this module has into its <see cref="ModuleSettings"/>. Orders are handed out counting down,
    /// so each group's settings are a contiguous run of orders, in the order they are defined here. Each group is
    /// registered as a fold whose toggle sits under "General".
    /// </summary>
    internal sealed class SettingsBinder
    {
        private readonly ModuleSettings bound;

        private readonly int bottom;

        /// <summary>The next order to hand out; counts down.</summary>
        private int order;

        /// <summary>The unfolded toggle of the group in progress; null when none is.</summary>
        private ConfigEntry<bool> foldUnfolded;

        /// <summary>The settings of the group in progress; null when none is.</summary>
        private List<ConfigEntryBase> foldSettings;

        internal SettingsBinder(ModuleSettings settings, int top, int bottom)
        {
            bound = settings;
            order = top;
            this.bottom = bottom;
        }

        /// <summary>
        /// Starts a group: every setting <see cref="Add"/> takes until <see cref="EndFold"/> belongs to it. The group's
        /// toggle that opens and closes it is bound here.
        /// </summary>
        /// <param name="part">The collection the settings are bindings of.</param>
        internal void BeginFold(string part)
        {
            if (foldSettings != null)
            {
                throw new InvalidOperationException("The section \"" + part + "\" was opened before the one before it was closed.");
            }

            List<ConfigEntryBase> settings = new List<ConfigEntryBase>();

            // Through this binder, so the toggle takes an order too.
            foldUnfolded = bound.Bind<bool>(part, "Unfolded", false, part, NextOrder(),
                "Opens and closes this part of the settings in the window. It changes nothing else.",
                null, FoldDrawer.For(part, settings));

            foldSettings = settings;
        }

        /// <summary>Ends the group <see cref="BeginFold"/> started.</summary>
        internal void EndFold()
        {
            if (foldSettings == null)
            {
                throw new InvalidOperationException("A section was closed that was never opened.");
            }

            // Under "General", whatever the group itself is.
            Folds.Add(foldUnfolded, foldSettings, bound.SectionOf("General"));
            foldUnfolded = null;
            foldSettings = null;
        }

        /// <summary>
        /// Binds one setting, taking the next order down: so within a group its orders read in the order it is defined
        /// here.
        /// </summary>
        /// <typeparam name="T">The setting's type.</typeparam>
        /// <param name="part">The collection the setting is a binding of.</param>
        /// <param name="key">The setting's key within the part.</param>
        /// <param name="value">The setting's default.</param>
        /// <param name="name">The player-readable name.</param>
        /// <param name="description">One sentence; not a paragraph, because it is read as a tooltip.</param>
        /// <param name="range">The legal values, if there are any.</param>
        /// <param name="drawer">A hand drawer, replacing ConfigurationManager's own for this setting.</param>
        /// <returns>The entry, to be kept by whatever reads the setting.</returns>
        internal ConfigEntry<T> Add<T>(string part, string key, T value, string name, string description,
            AcceptableValueBase range = null, Action<ConfigEntryBase> drawer = null)
        {
            ConfigEntry<T> entry = bound.Bind(part, key, value, name, NextOrder(), description, range, drawer);
            entry.SettingChanged += (sender, args) => Settings.Changed();
            foldSettings?.Add(entry);
            return entry;
        }

        /// <summary>The next order to hand out, taking it off <see cref="order"/>; this is what keeps groups contiguous.</summary>
        private int NextOrder()
        {
            if (order < bottom)
            {
                throw new InvalidOperationException($"Out of setting orders: this range ends at {bottom}.");
            }

            return order--;
        }
    }
}
