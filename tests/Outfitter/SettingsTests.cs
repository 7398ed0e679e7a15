using System;
using System.IO;
using CombatStats;
using CombatStats.Ui;
using DrareVex.Chests;
using Example;
using UnityEngine;
using Xunit;
using Settings = Outfitter.Settings;
using WhichChests = Outfitter.WhichChests;

namespace Tests.Outfitter;

/// <summary>The plug-ins' settings through the configuration manager's stand-in, driven by the example's commands.</summary>
public sealed class SettingsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    World world;

    public SettingsTests()
    {
        world = World.Build(folder);
        world.LoadPlugins();
        world.Wait(0.1);
        Assert.StartsWith("Opened the settings window", Run("settings"));
    }

    public void Dispose() => world.Quit();

    string Run(string line) => Program.Run(world, line);

    [Fact]
    public void AFoldOpensShowsItsSettingsAndMarksAChange()
    {
        Assert.DoesNotContain("[Which chests: AnyChestICanOpen]", GUI.Drawn);
        Run("click [+] Chests");
        Assert.Contains("[Which chests: AnyChestICanOpen]", GUI.Drawn);
        Run("click Which chests: AnyChestICanOpen");
        Assert.Equal(WhichChests.OnlyChestsIBuilt, Settings.Chests.Value);
        Assert.Contains("[[-] Chests   (changed)]", GUI.Drawn);
        Run("click [-] Chests   (changed)");
        Assert.Contains("[[+] Chests   (changed)]", GUI.Drawn);
        Assert.DoesNotContain("[Which chests: OnlyChestsIBuilt]", GUI.Drawn);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void TheRangeDrawersSwitchAndTwoClickButtonReachTheRanges()
    {
        Run("set Chests.Range = 40");
        Assert.Equal(40f, ChestSettings.RangeOf(Settings.Range));
        Run("click Off");
        Assert.True(ChestSettings.ForEveryModOn);
        Assert.Equal(150f, ChestSettings.RangeOf(Settings.Range));
        Assert.Contains("  Outfitter, Chests: Chest range (metres) = 40; 150 m now (the switch above)", GUI.Drawn);
        Run("click Make every mod follow \"Chest range\" for good");
        Assert.Equal(40f, Settings.Range.Value);
        Run("click Click again to set 1 setting below to 0");
        Assert.Equal(0f, Settings.Range.Value);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void TheChestRangesOldDefaultMovesToFollowTheSharedRange()
    {
        world.Quit();
        File.WriteAllText(Path.Combine(folder, "config", "sylerel.outfitter.cfg"), "[Chests]\nRange = 150\n");
        world = World.Build(folder);
        world.LoadPlugins();
        Assert.Equal(0f, Settings.Range.Value);
    }

    [Fact]
    public void ACombatStatsSettingChangedInTheManagerIsSavedAndAppliedOnTheNextStart()
    {
        Run("click CompactRows −");
        Assert.Contains("CompactRows = 4", File.ReadAllText(Path.Combine(folder, "combat-stats-state", "settings.dat")));
        world.Quit();
        world = World.Build(folder);
        world.LoadPlugins();
        Assert.Equal(4, Plugin.Settings.CompactRows.Value);
    }

    [Fact]
    public void TheColourOverridesReachTheStyle()
    {
        Run("set Colors = Fire=#ff7733");
        Assert.Equal(new Color(1f, 0x77 / 255f, 0x33 / 255f, 1f), UiStyle.Colors[5]);
    }
}
