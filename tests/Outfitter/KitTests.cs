/*
 * Tests for the kit's ModuleHost running a module defined here, through RunAlone on a fresh plugin
 * component in the example world. The module's fields make it report missing parts, fail while
 * binding settings, count its frames, or count undo steps. The tests then check whether the host
 * turns it on and what it logs. Logged reads the shared ManualLogSource.Written list only from the
 * index noted when the test began, so lines from earlier tests can't satisfy an assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrareVex.Kit;
using Example;
using UnityEngine;
using Xunit;

namespace Tests.Outfitter;

/// <summary>The kit's host running a module of the tests' own in the example's world.</summary>
public sealed class KitTests : IDisposable
{
    /// <summary>
    /// Kept as a field so the MovedDefault test can write its settings file into the same folder as
    /// the world.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly World world;

    readonly int logFrom;

    public KitTests()
    {
        world = World.Build(folder);
        // Notes how many log lines exist already. The list is read under the same lock that Logged
        // takes.
        lock (ManualLogSource.Written) logFrom = ManualLogSource.Written.Count;
    }

    public void Dispose() => world.Quit();

    sealed class HostPlugin : BaseUnityPlugin { }

    /// <summary>
    /// Missing and Optional feed Resolve, and BindThrows makes BindSettings throw. Worked counts
    /// frames while IsOn, and Undone counts runs of the second undo step.
    /// </summary>
    sealed class TestModule : CyvaRoModule
    {
        internal readonly List<string> Missing = new(), Optional = new();
        internal bool BindThrows;
        internal int Worked, Undone;

        internal override string Id => "Tester";
        internal override string DisplayName => "Tester";
        internal override string ModuleVersion => "1.2.3";
        internal override string SingleGuid => "tests.kit.tester";
        internal override string EnabledDescription => "Turns it on or off.";
        internal override string SwitchedOffNote => "It stays off.";
        internal override string UpdateTask => "testing";
        internal override string LateUpdateTask => "testing late";
        internal override bool OneSectionInBundle => false;

        internal override void BindSettings(ModuleSettings settings)
        {
            if (BindThrows) throw new InvalidOperationException("no settings");
        }

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            missing.AddRange(Missing);
            missingOptional.AddRange(Optional);
        }

        // The module's own work follows IsOn, as the plug-in's parts do.
        internal override void Update()
        {
            if (IsOn) Worked++;
        }

        /// <summary>
        /// The first step throws and the second counts. The tests show the throw is logged and the
        /// second step still runs.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps =>
            new Action[] { () => throw new InvalidOperationException("undo broke"), () => Undone++ };
    }

    (ModuleHost, TestModule, BaseUnityPlugin) Run(Action<TestModule> setUp = null)
    {
        var module = new TestModule();
        setUp?.Invoke(module);
        var plugin = new GameObject("plugin").AddComponent<HostPlugin>();
        return (ModuleHost.RunAlone(plugin, module, new ManualLogSource("Tester")), module, plugin);
    }

    bool Logged(string text)
    {
        lock (ManualLogSource.Written) return ManualLogSource.Written.Skip(logFrom).Any(line => line.Contains(text));
    }

    [Fact]
    public void TheModuleWorksEveryFrameOnlyWhileEnabled()
    {
        var (host, module, plugin) = Run();
        host.Update();
        Assert.True(Logged("Tester 1.2.3 running"));
        Assert.Equal(1, module.Worked);
        // The host adds a "General"/"Enabled" switch with order hint 1000. Turning it off sets
        // IsOn false, and Worked stays at 1.
        var enabled = (ConfigEntry<bool>)plugin.Config[new ConfigDefinition("General", "Enabled")];
        Assert.Equal(1000, enabled.HintsOf().Order);
        enabled.Value = false;
        host.Update();
        Assert.False(module.IsOn);
        Assert.Equal(1, module.Worked);
    }

    [Fact]
    public void AMissingPartOrAFailedBindingKeepsTheModuleOffAndSaysWhy()
    {
        // A missing part keeps the module off and logs the part's name with the SwitchedOffNote.
        // The "running" line never appears.
        var (host, module, _) = Run(m => m.Missing.Add("InventoryGui.Gone"));
        host.Update();
        Assert.False(host.IsOn);
        Assert.True(Logged("The game has changed, and these parts were not found: InventoryGui.Gone. It stays off."));
        Assert.False(Logged("Tester 1.2.3 running"));

        // A throw in BindSettings leaves the host off with no Update called.
        var (broken, _, _) = Run(m => m.BindThrows = true);
        Assert.False(broken.IsOn);
        Assert.True(Logged("Tester failed while binding its settings: System.InvalidOperationException: no settings"));

        // A missing optional part is logged, but the module still runs and works.
        var (optional, withOptional, _) = Run(m => m.Optional.Add("Nice.Extra"));
        optional.Update();
        Assert.True(Logged("Nice.Extra"));
        Assert.Equal(1, withOptional.Worked);
    }

    [Fact]
    public void GuardLogsAThrowAndGoesOn()
    {
        var (host, _, _) = Run();
        var ran = 0;
        // Guard logs a throw as "failed while" plus the task and returns. The next Guard call
        // still runs.
        host.Guard("doing a thing", () => throw new ArgumentException("bad thing"));
        host.Guard("doing another", () => ran++);
        Assert.True(Logged("Tester failed while doing a thing: System.ArgumentException: bad thing"));
        Assert.Equal(1, ran);
    }

    [Fact]
    public void UndoStepsRunOnceWhenTheWorldEnds()
    {
        var (host, module, _) = Run();
        host.Update();
        Assert.Equal(0, module.Undone);
        // Destroying the world's net object ends the world. The undo steps run once over the two
        // Updates that follow, and all three Updates still count as work.
        UnityEngine.Object.Destroy(world.Net.gameObject);
        host.Update();
        host.Update();
        Assert.Equal(1, module.Undone);
        Assert.True(Logged("Tester failed while tidying up after the world ended: System.InvalidOperationException: undo broke"));
        Assert.Equal(3, module.Worked);
    }

    [Fact]
    public void AMovedDefaultReplacesTheOldDefaultOnce()
    {
        var path = Path.Combine(folder, "moved.cfg");
        File.WriteAllText(path, "[Chests]\nRange = 150\n");
        var settings = new ModuleSettings(new ConfigFile(path, false));
        // The file holds Range = 150, but the first MovedDefault still leaves the value at 0. Once
        // the value is set to 150, MovedDefault keeps it. A second ModuleSettings over the same
        // file then reads 150.
        var range = settings.Bind("Chests", "Range", 0f, "Range", 1, "How far.", null, null);
        settings.MovedDefault(range, 150f, 1);
        Assert.Equal(0f, range.Value);
        range.Value = 150f;
        settings.MovedDefault(range, 150f, 1);
        Assert.Equal(150f, range.Value);
        var again = new ModuleSettings(new ConfigFile(path, false));
        var read = again.Bind("Chests", "Range", 0f, "Range", 1, "How far.", null, null);
        again.MovedDefault(read, 150f, 1);
        Assert.Equal(150f, read.Value);
    }
}
