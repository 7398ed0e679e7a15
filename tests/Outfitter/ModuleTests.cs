/*
 * Each test builds a fresh world in its own temporary folder, loads the plug-ins and lets it run a
 * tenth of a second before driving it through Program.Run command lines. The startup test reads
 * only the log lines written since its own construction. The loadout test compares the
 * carried-items text before and after saving a loadout, changing gear and equipping the loadout
 * back.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

namespace Tests.Outfitter;

/// <summary>The plug-in loaded into the example's world, its window driven by the example's commands.</summary>
public sealed class ModuleTests : IDisposable
{
    readonly World world;
    /// <summary>
    /// Number of lines already in the static shared log when this world was built; only lines after
    /// this index belong to this test.
    /// </summary>
    readonly int logFrom;

    public ModuleTests()
    {
        // Locking on the shared list keeps the count from racing a writer appending at the same
        // moment.
        lock (ManualLogSource.Written) logFrom = ManualLogSource.Written.Count;
        world = World.Build(Directory.CreateTempSubdirectory().FullName);
        world.LoadPlugins();
        world.Wait(0.1);
    }

    public void Dispose() => world.Quit();

    string Run(string line) => Program.Run(world, line);

    // What the player carries: each stack's item, cell and whether it is worn.
    string Carried() => string.Join(", ", world.Me.GetInventory().GetAllItemsInGridOrder()
        .Select(x => $"{x.m_dropPrefab.name}@{x.m_gridPos}{(x.m_equipped ? " worn" : "")}"));

    [Fact]
    public void TheModuleStartsOnTheWorldWithEveryPartFound()
    {
        string[] log;
        lock (ManualLogSource.Written) log = ManualLogSource.Written.Skip(logFrom).ToArray();
        Assert.Contains(log, x => x.Contains("Outfitter 0.7.0 running"));
        Assert.DoesNotContain(log, x => x.Contains("Outfitter") && (x.StartsWith("[Warning") || x.StartsWith("[Error")));
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void ASavedLoadoutIsEquippedBackAfterTheGearChanged()
    {
        var saved = Carried();
        Run("key F4");
        Run("click Save new");
        Run("type Name = My set");
        Run("click Save");
        Assert.Contains("My set is saved", string.Join("\n", Example.Shown.Texts()));

        var me = world.Me;
        var helmet = me.GetInventory().GetAllItems().Single(x => x.m_dropPrefab.name == "HelmetBronze");
        me.UnequipItem(helmet);
        // Unequipping the helmet, moving it to cell 7,3 and wearing a club all change the Carried
        // text, so equality at the end shows both cells and worn marks came back.
        helmet.m_gridPos = new Vector2i(7, 3);
        Run("give Club");
        Run("equip Club");
        Assert.NotEqual(saved, Carried());

        Run("click My set");
        Run("click Equip");
        // Equipping runs over frames; three seconds of world time lets it finish before the
        // comparison.
        world.Wait(3);
        Assert.Equal(saved, Carried());
        Assert.Empty(FrameLoop.Errors);
    }
}
