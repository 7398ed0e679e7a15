/*
 * Entry point that wires the mod together when the game loads it. Awake sets the shared log, then
 * the settings, then the damage collector, applies every Harmony patch in the assembly and adds
 * the fight-sync component. The meter and detail window are added only when a graphics device
 * exists. The static fields give the other classes shared access to these objects.
 */
using BepInEx;
using BepInEx.Logging;
using CombatStats.Collect;
using CombatStats.Net;
using CombatStats.Ui;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CombatStats
{
    /// <summary>Combat meter and fight detail window, with shared fights.</summary>
    [BepInPlugin(Id, "Combat stats", Version)]
    [BepInDependency("com.jotunn.jotunn")]
    [BepInIncompatibility("obsatia.CombatStats")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "sylerel.CombatStats";
        public const string Version = "1.0.12";

        internal static ManualLogSource Log;
        internal static ModConfig Settings;
        internal static DamageCollector Collector;
        internal static FightSync Sync;
        internal static CombatStats.Stats.CombatHistory History = new();
        Harmony harmony;

        void Awake()
        {
            Log = Logger;
            // A Null graphics device means nothing is rendered, so no window components are
            // created and the shared config file is not created.
            var headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            Settings = new ModConfig(Config, headless);

            Collector = new DamageCollector();
            harmony = new Harmony(Id);
            // If any patch fails, patches already applied are removed and the error is rethrown,
            // so the plugin does not run half-patched.
            try { harmony.PatchAll(typeof(Plugin).Assembly); }
            catch { harmony.UnpatchSelf(); throw; }

            Sync = gameObject.AddComponent<FightSync>();
            if (!headless)
            {
                gameObject.AddComponent<CompactMeter>();
                gameObject.AddComponent<DetailWindow>();
            }
            Log.LogInfo("Combat stats " + Version + " loaded: shared fights, whole-fight DPS and effect attribution.");
        }

        void OnDestroy() => harmony?.UnpatchSelf();

        internal static void Debug(string text)
        {
            // Relies on Settings, so it only works once Awake has built it.
            if (Settings.IsDebug.Value) Log.LogInfo(text);
        }
    }
}
