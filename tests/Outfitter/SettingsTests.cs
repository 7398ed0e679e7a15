/*
 * Each test builds a world in a temporary folder kept in a field, so a test can quit and rebuild
 * on the same folder and check what was written to disk survives a restart. The constructor opens
 * the settings window. Tests then click, set or type through Program.Run and check the drawn GUI
 * lines, the settings' values, the shown texts or files under the folder. SaveMySet saves a
 * loadout through the same four window commands.
 */
using System;
using System.IO;
using System.Linq;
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
    /// <summary>
    /// The folder outlives each world built on it, which lets the restart tests see the files the
    /// previous world wrote.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Not readonly because some tests quit this world and replace it with a new one on the same
    /// folder.
    /// </summary>
    World world;

    public SettingsTests()
    {
        world = World.Build(folder);
        world.LoadPlugins();
        world.Wait(0.1);
        // If the settings command does not report opening the window, construction fails and so
        // does every test.
        Assert.StartsWith("Opened the settings window", Run("settings"));
    }

    public void Dispose() => world.Quit();

    string Run(string line) => Program.Run(world, line);

    static string Texts() => string.Join("\n", Shown.Texts());

    /// <summary>
    /// Gives the first stack with that prefab name, or null when none is carried.
    /// </summary>
    ItemDrop.ItemData Carried(string prefab) => world.Me.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab.name == prefab);

    /// <summary>
    /// Opens the window with F4, starts a new loadout named My set and saves it, so the commands
    /// that follow act on that loadout.
    /// </summary>
    void SaveMySet()
    {
        Run("key F4");
        Run("click Save new");
        Run("type Name = My set");
        Run("click Save");
    }

    [Fact]
    public void AFoldOpensShowsItsSettingsAndMarksAChange()
    {
        Assert.DoesNotContain("[Which chests: AnyChestICanOpen]", GUI.Drawn);
        Run("click [+] Chests");
        Assert.Contains("[Which chests: AnyChestICanOpen]", GUI.Drawn);
        // Clicking the setting's button moves it from AnyChestICanOpen to OnlyChestsIBuilt, and
        // the fold's header then gains the changed mark.
        Run("click Which chests: AnyChestICanOpen");
        Assert.Equal(WhichChests.OnlyChestsIBuilt, Settings.Chests.Value);
        Assert.Contains("[[-] Chests   (changed)]", GUI.Drawn);
        Run("click [-] Chests   (changed)");
        Assert.Contains("[[+] Chests   (changed)]", GUI.Drawn);
        // Folded again, the fold no longer draws its settings, though its header keeps the changed
        // mark.
        Assert.DoesNotContain("[Which chests: OnlyChestsIBuilt]", GUI.Drawn);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void TheRangeDrawersSwitchAndTwoClickButtonReachTheRanges()
    {
        Run("set Chests.Range = 40");
        Assert.Equal(40f, ChestSettings.RangeOf(Settings.Range));
        // With the switch on, every mod follows the shared range, so the effective range reads 150
        // while the plug-in's own value stays 40, as the drawn line reports.
        Run("click Off");
        Assert.True(ChestSettings.ForEveryModOn);
        Assert.Equal(150f, ChestSettings.RangeOf(Settings.Range));
        Assert.Contains("  Outfitter, Chests: Chest range (metres) = 40; 150 m now (the switch above)", GUI.Drawn);
        // The first click keeps the value at 40 and relabels the button to ask for a second click,
        // which then sets the value to 0.
        Run("click Make every mod follow \"Chest range\" for good");
        Assert.Equal(40f, Settings.Range.Value);
        Run("click Click again to set 1 setting below to 0");
        Assert.Equal(0f, Settings.Range.Value);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void TheChestRangesOldDefaultMovesToFollowTheSharedRange()
    {
        // Quits the running world, writes a configuration file holding only the old range 150, and
        // rebuilds on the same folder, so the plug-in reads that value at load and the test
        // expects 0 in its place.
        world.Quit();
        File.WriteAllText(Path.Combine(folder, "config", "sylerel.outfitter.cfg"), "[Chests]\nRange = 150\n");
        world = World.Build(folder);
        world.LoadPlugins();
        Assert.Equal(0f, Settings.Range.Value);
    }

    [Fact]
    public void ACombatStatsSettingChangedInTheManagerIsSavedAndAppliedOnTheNextStart()
    {
        // One click on the minus button sets CompactRows to 4 and writes it to the plug-in's
        // settings file, which the next world built on the folder reads back.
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
        // The override pairs a name with a hex colour; the test expects index 5 of the style's
        // colours to hold it, with green 0x77/255 and blue 0x33/255.
        Run("set Colors = Fire=#ff7733");
        Assert.Equal(new Color(1f, 0x77 / 255f, 0x33 / 255f, 1f), UiStyle.Colors[5]);
    }

    [Fact]
    public void AnotherWindowKeyOpensTheWindow()
    {
        Run("set WindowKey = F6");
        Run("key F4");
        Assert.DoesNotContain("Outfitter", Texts());
        Run("key F6");
        Assert.Contains("Outfitter", Texts());
    }

    [Fact]
    public void ConfirmBeforeEquippingAsksFirst()
    {
        Run("click [+] Equipping");
        // The button shows the current Off state; clicking it turns confirming on, so Equip asks a
        // question instead of equipping.
        Run("click Confirm before equipping: Off");
        SaveMySet();
        Run("click Equip");
        // Nothing left the inventory after saving, so both counts in the question are 0.
        Assert.Contains("Put My set on? 0 items come from chests, 0 items of yours go away.", Texts());
    }

    [Fact]
    public void LeavingNothingInChestsTakesTheWholeStack()
    {
        // With Never, no unit has to stay behind in a chest, and the test expects all 10 resin
        // back after equipping.
        Run("set LeaveOneInChests = Never");
        Run("give Resin 10");
        SaveMySet();
        world.Me.GetInventory().RemoveItem(Carried("Resin"));
        Run("click Equip");
        world.Wait(3);
        Assert.Equal(10, Carried("Resin").m_stack);
    }

    [Fact]
    public void ToolsThatAreNoGearStayInASwap()
    {
        Run("click [+] Which copy");
        // Clicking flips the setting from On, so the pickaxe no longer counts as gear and a
        // gear-only swap leaves it carried.
        Run("click Tools count as gear: On");
        SaveMySet();
        Run("give PickaxeAntler");
        Run("equip PickaxeAntler");
        Run("click Swap gear only");
        Run("click Equip");
        world.Wait(3);
        Assert.NotNull(Carried("PickaxeAntler"));
    }

    [Fact]
    public void PlacesKeptAnywhereLeavesAMovedItemWhereItIs()
    {
        Run("click [+] Places");
        // Clicking moves the setting away from AsSaved, so equipping leaves the moved wood in cell
        // 7,3.
        Run("click Places kept: AsSaved");
        SaveMySet();
        Carried("Wood").m_gridPos = new Vector2i(7, 3);
        Run("click Equip");
        world.Wait(3);
        Assert.Equal(new Vector2i(7, 3), Carried("Wood").m_gridPos);
    }

    [Fact]
    public void LoadoutsKeptOnThisPcGoToTheirFile()
    {
        Run("click [+] Saving and codes");
        // Clicking moves the setting away from WithTheCharacter, after which the saved set is
        // found in the loadouts file in the config folder.
        Run("click Where loadouts are kept: WithTheCharacter");
        SaveMySet();
        Assert.Contains("My set", File.ReadAllText(Path.Combine(folder, "config", "modprojects.outfitter.loadouts.txt")));
    }

    [Fact]
    public void SavingToAStandCanHangMyGearAtOnce()
    {
        Run("click [+] Loadout Stands");
        // Clicking moves the setting from RecordsIt; looking at the first stand and pressing
        // Alt+Shift+E then saves to it and hangs the worn pieces there, leaving nothing equipped.
        Run("click Saving to a stand: RecordsIt");
        Run("look stand 1");
        Run("key Alt+Shift+E");
        Run("click Save");
        Assert.Contains("Saved Stand 1 to this stand; 4 pieces went onto", Run("show"));
        Assert.DoesNotContain(world.Me.GetInventory().GetAllItems(), x => x.m_equipped);
    }

    [Fact]
    public void TheSharedRangeMakesTheFarChestCount()
    {
        // With the shared range at 250, the test expects the club removed after saving to come
        // back from a chest that range reaches.
        Run("set Chests (every mod).Range = 250");
        Run("give Club");
        SaveMySet();
        world.Me.GetInventory().RemoveItem(Carried("Club"));
        Run("click Equip");
        world.Wait(3);
        Assert.NotNull(Carried("Club"));
    }
}
