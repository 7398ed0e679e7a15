using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace DrareVex.Kit
{
    // Runs one module inside a plug-in of its own: binds its settings, finds what it needs once, applies
    // the plug-in's patches, and runs it every frame under a guard. When the world ends it runs the
    // module's undo steps. A module that misses a part stays off for the session.
    internal sealed class ModuleHost
    {
        private const string UndoTask = "tidying up after the world ended";

        private readonly CyvaRoModule module;
        private ModuleSettings settings;
        private bool running;
        private bool inWorld;

        private ModuleHost(CyvaRoModule module, ManualLogSource log)
        {
            this.module = module;
            Log = log;
        }

        internal ManualLogSource Log { get; }

        // Running, and switched on.
        internal bool IsOn => running && settings.Enabled.Value;

        internal static ModuleHost RunAlone(BaseUnityPlugin plugin, CyvaRoModule module, ManualLogSource log)
        {
            var host = new ModuleHost(module, log);
            module.Host = host;
            var settings = host.settings = new ModuleSettings(plugin.Config);
            settings.Enabled = settings.Bind(settings.SectionOf("General"), "Enabled", true, "Enabled", 1000,
                module.EnabledDescription, null, null);
            var missing = new List<string>();
            var missingOptional = new List<string>();
            bool ok = host.Try("binding its settings", () => module.BindSettings(settings))
                && host.Try("finding the parts of the game it needs", () => module.Resolve(missing, missingOptional));
            if (missingOptional.Count > 0)
                log.LogWarning(module.DisplayName + " runs without these parts, which were not found: " + string.Join(", ", missingOptional) + ".");
            if (missing.Count > 0)
                log.LogWarning(module.DescribeMissing(missing));
            host.running = ok && missing.Count == 0
                && host.Try("applying its patches", () => new Harmony(module.SingleGuid).PatchAll(plugin.GetType().Assembly));
            if (host.running)
                log.LogInfo(module.DisplayName + " " + module.ModuleVersion + " running");
            return host;
        }

        // Every frame, switched on or off: the module's parts follow IsOn themselves.
        internal void Update()
        {
            if (!running) return;
            bool world = ZNet.instance != null;
            if (inWorld && !world)
                Guard(UndoTask, () => { foreach (Action step in module.UndoSteps) Guard(UndoTask, step); });
            inWorld = world;
            Guard(module.UpdateTask, module.Update);
        }

        internal void LateUpdate()
        {
            if (running) Guard(module.LateUpdateTask, module.LateUpdate);
        }

        // Runs the work; whatever it throws is logged and goes no further.
        internal void Guard(string task, Action work)
        {
            Try(task, work);
        }

        private bool Try(string task, Action work)
        {
            try
            {
                work();
                return true;
            }
            catch (Exception e)
            {
                Log.LogError(module.DisplayName + " failed while " + task + ": " + e);
                return false;
            }
        }
    }
}
