using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>Performance packs the players use, helped where helping them is safe. Skarif's Valheim Performance Overhaul sorts the updates the game sends
    /// nearest first; while that pack is there, its sorting switch can be turned off so updates go out in the game's own order.</summary>
    internal static class PerformanceMods
    {
        internal const string Section = "Performance mods (every mod)";

        private const string SkarifGuidStart = "com.Skarif.ValheimPerformanceOverhaul";
        private const string SkarifSorterType = "ValheimEngineOptimizer.Modules.NetworkOptimizer";
        private const string SkarifSorterField = "PriorityZDOSorting";

        // The pack's switch isn't announced when it changes, so whether it is on is looked at again every couple of seconds.
        private const float LookAgainEvery = 2f;

        private static FieldInfo skarifSorting;
        private static bool lookedForSkarif;
        private static bool switchedOffHere;
        private static bool wantedBefore;
        private static bool failed;
        private static float lookedAt = float.NegativeInfinity;

        /// <summary>Sends updates in the game's own order while Skarif's mod is there.</summary>
        internal static ConfigEntry<bool> SkarifSendOrder { get; private set; }

        internal static void Bind(ModuleSettings settings)
        {
            SkarifSendOrder = settings.BindShared(Section, "SkarifSendOrder", true, "Skarif's mod: send in the game's own order", 10,
                "Only matters while Skarif's Valheim Performance Overhaul is installed. That mod makes your game send its updates to the server nearest first, every time (it has no setting for this). In a busy base something nearer always has an update waiting, so the news that your game handed a chest to the server, or took from it, can wait for minutes: your game and the server each think the other has the chest, nobody can use it, and building, crafting and fetching from chests a few dozen metres away fail on a server. On: the pack switches off just that part of Skarif's mod while the game runs, so your game sends in the game's own order again (and, when you host, what your game sends your friends); the rest of Skarif's mod is untouched. Off: Skarif's mod as it comes.",
                null, null);
        }

        /// <summary>Looks for the pack once, then keeps its switch as the setting asks. Nothing is flipped while that pack is not there.</summary>
        internal static void Tick()
        {
            if (failed) return;
            try
            {
                if (!lookedForSkarif)
                {
                    lookedForSkarif = true;
                    skarifSorting = FindSkarifSwitch();
                }
                if (skarifSorting == null) return;

                bool wanted = SkarifSendOrder != null && SkarifSendOrder.Value;
                float now = Time.realtimeSinceStartup;
                // Looked at when the setting changes, and otherwise only every LookAgainEvery seconds.
                if (wanted == wantedBefore && now - lookedAt < LookAgainEvery) return;
                lookedAt = now;
                wantedBefore = wanted;
                bool sorting = (bool)skarifSorting.GetValue(null);

                if (wanted && sorting)
                {
                    skarifSorting.SetValue(null, false);
                    if (!switchedOffHere)
                    {
                        switchedOffHere = true;
                        ZLog.Log("[CyvaRo Mods chest service] Skarif's Valheim Performance Overhaul is loaded: its \"nearest first\" order for what your game sends the server is switched off, so chests handed over and taken from reach the server in their turn (\"Skarif's mod: send in the game's own order\", under \"" + Section + "\"). The rest of it is untouched.");
                    }
                }
                else if (!wanted && switchedOffHere)
                {
                    switchedOffHere = false;
                    // Put back the way this mod found the pack.
                    if (!sorting) skarifSorting.SetValue(null, true);
                    ZLog.Log("[CyvaRo Mods chest service] \"Skarif's mod: send in the game's own order\" is off: this mod no longer switches Skarif's \"nearest first\" order off.");
                }
            }
            catch (Exception e)
            {
                failed = true;
                ZLog.LogWarning("[CyvaRo Mods chest service] Skarif's mod's sending order couldn't be changed, and is left as it is: " + e.Message);
            }
        }

        /// <summary>The switch, if the pack is loaded and still has it where version 8.2.4 has it: a static bool field
        /// <c>PriorityZDOSorting</c> on <c>ValheimEngineOptimizer.Modules.NetworkOptimizer</c>. The pack is found by its plugin's guid.</summary>
        private static FieldInfo FindSkarifSwitch()
        {
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                if (plugin?.Metadata == null || plugin.Instance == null) continue;
                if (!plugin.Metadata.GUID.StartsWith(SkarifGuidStart, StringComparison.Ordinal)) continue;

                FieldInfo switchField = plugin.Instance.GetType().Assembly.GetType(SkarifSorterType)
                    ?.GetField(SkarifSorterField, BindingFlags.Public | BindingFlags.Static);
                if (switchField != null && switchField.FieldType == typeof(bool) && !switchField.IsInitOnly && !switchField.IsLiteral) return switchField;

                ZLog.LogWarning("[CyvaRo Mods chest service] Skarif's Valheim Performance Overhaul is loaded, but its switch for the \"nearest first\" sending order isn't where version 8.2.4 had it, so it's left on. On a server, chests a few dozen metres away may then fail to come for minutes at a time; switching Skarif's mod off cures it.");
                return null;
            }
            return null;
        }
    }
}
