using System;
using System.IO;
using System.Linq;
using CombatStats;
using CombatStats.Model;
using CombatStats.Net;
using CombatStats.Stats;
using CombatStats.Ui;
using Example;
using UnityEngine;
using Xunit;

namespace Tests.CombatStats;

/// <summary>The plug-in loaded into the example's world, driven by the example's commands.</summary>
public sealed class PluginTests : IDisposable
{
    readonly World world;
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public PluginTests()
    {
        world = World.Build(folder);
        world.LoadPlugins();
        world.Wait(0.1);
    }

    public void Dispose() => world.Quit();

    string Run(string line) => Program.Run(world, line);

    static CombatantRow Mine(FightView view = FightView.Current) =>
        Plugin.History.Snapshot(view, CombatChannel.DamageDealt, 7).Rows.Single(x => x.Id == 7);

    [Fact]
    public void APlayersHitOnACreatureShowsAsAFightInTheHistory()
    {
        Run("hit Boar 30");
        world.Wait(0.6);
        Assert.Equal(("Ann", 30f, 1), (Mine().Name, Mine().Total, Mine().Hits));
        Assert.Equal("$enemy_boar", Plugin.History.Current(7).Name);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void ABurningTickIsCreditedToThePlayerWhoSetTheFire()
    {
        Run("burn Boar 20");
        world.Wait(2.6);
        Assert.True(Mine().Ticks >= 2);
        Assert.True(Mine().ByKind[DamageKinds.Fire] >= 7);
        Assert.Equal(Mine().Total, Mine().Skills["Damage over time"]);
    }

    [Fact]
    public void ADeathClosesTheFightAsKilledAfterTheGraceTime()
    {
        Assert.Contains("dead", Run("hit Boar 100"));
        world.Wait(1);
        Assert.True(Plugin.History.Current(7).Active);
        Assert.Equal(40, Mine().Overkill);
        world.Wait(10);
        Assert.Equal("Killed", Plugin.History.Snapshot(FightView.Last, CombatChannel.DamageDealt, 7).Result);
        Assert.Contains("\"Result\":\"Killed\"", File.ReadAllText(Path.Combine(folder, "combat-stats-state", $"world-{World.WorldId}-player-7.dat")));
    }

    [Fact]
    public void F10CyclesTheMetersModeAndTheSettingIsSaved()
    {
        Assert.DoesNotContain("No fights recorded.", Shown.Texts());
        Run("key F10");
        Assert.Equal(MeterMode.Always, Plugin.Settings.CompactMode.Value);
        Assert.Contains("No fights recorded.", Shown.Texts());
        Assert.Contains("CompactMode = Always", File.ReadAllText(Path.Combine(folder, "combat-stats-state", "settings.dat")));
        Run("key F10");
        Assert.Empty(Shown.Texts());
        Run("key F10");
        Assert.Equal(MeterMode.Auto, Plugin.Settings.CompactMode.Value);
    }

    [Fact]
    public void F11OpensTheWindowAndEscClosesTheSettingsPanelFirstThenTheWindow()
    {
        Run("key F11");
        Assert.True(DetailWindow.IsOpen);
        Assert.False(world.Me.TakeInput());
        Run("click Settings");
        world.Wait(0.1);
        Assert.True(SettingsPanel.IsOpen);
        Run("key Escape");
        Assert.False(SettingsPanel.IsOpen);
        Assert.True(DetailWindow.IsOpen);
        Assert.False(Menu.IsVisible());
        Run("key Escape");
        Assert.False(DetailWindow.IsOpen);
        Assert.False(Menu.IsVisible());
        Assert.True(world.Me.TakeInput());
    }

    [Fact]
    public void TheDetailWindowShowsEveryKindTargetAndSkillOfTheSelectedRow()
    {
        foreach (var kind in new[] { "slash", "pierce", "blunt", "chop", "frost", "lightning" }) Run($"hit Wolf 2 {kind}");
        world.Wait(0.6);
        Run("key F11");
        var shown = Shown.Texts();
        Assert.Contains("Lightning", shown);
        Assert.Contains("Wolf", shown.SkipWhile(x => x != "Targets"));
        Assert.Contains("Swords", shown.SkipWhile(x => x != "Skills"));
    }

    [Fact]
    public void TheHostRefusesAClientsReportForATargetTheClientDidNotOwn()
    {
        const long client = 99;
        var bob = ZNetScene.instance.Spawn("Player", new Vector3(2, 0, 0), client).GetComponent<Player>();
        bob.SetPlayerID(8, "Bob");
        var wolf = ZNetScene.instance.Spawn("Wolf", new Vector3(3, 0, 3), client).GetComponent<Character>();
        var (here, there) = ZRpc.Pair();
        string session = null;
        there.Register<string>("Sylerel.CombatStats.Clock.1", (_, json) => session = Newtonsoft.Json.JsonConvert.DeserializeObject<ClockReply>(json).Session);
        world.Net.AddPeer(new ZNetPeer(here, client, false) { m_characterID = bob.GetZDOID() });
        there.Invoke("Sylerel.CombatStats.Hello.1", FightSync.Encode(new PlayerIdentity { Id = 8, Name = "Bob", Character = bob.GetZDOID().ToString(), X = 2 }));
        Assert.NotNull(session);

        Observation Report(Character target, long sequence)
        {
            var report = new Observation { Kind = ObservationKind.Damage, Sequence = sequence, Time = FightSync.Now, Actor = 8, ActorName = "Bob",
                Target = target.GetZDOID().ToString(), TargetName = target.m_name, Skill = "Swords", X = 3 };
            report.Amounts[1] = 25;
            return report;
        }
        there.Invoke("Sylerel.CombatStats.Events.1", FightSync.Encode(new CombatBatch { Session = session, Events = [Report(wolf, 1), Report(world.Creatures["Boar"], 2)] }));
        world.Wait(0.6);

        var fight = Assert.Single(Plugin.History.Active);
        Assert.Equal("$enemy_wolf", fight.Name);
        Assert.Equal(25, fight.Damage[8].Total);
    }
}
