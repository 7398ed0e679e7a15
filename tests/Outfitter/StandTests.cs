using System;
using System.IO;
using System.Linq;
using Example;
using Outfitter.Loadouts;
using Outfitter.Stands;
using UnityEngine;
using Xunit;

namespace Tests.Outfitter;

/// <summary>The armour stand jobs as a player runs them from the example: the stand keys, E, the window at a stand, the console.</summary>
public sealed class StandTests : IDisposable
{
    readonly World world;

    public StandTests()
    {
        world = World.Build(Directory.CreateTempSubdirectory().FullName);
        world.LoadPlugins();
        world.Wait(0.1);
    }

    public void Dispose() => world.Quit();

    string Run(string line) => Program.Run(world, line);

    // What the screen shows, the hover line of what I look at included.
    string Shown() => Run("show");

    // The hover line, once its lines kept for a moment are made again.
    string Hover()
    {
        Run("wait 0.3");
        return Shown().Split('\n').Single(x => x.StartsWith("Hover: "));
    }

    // What I carry, the worn pieces marked.
    string Carried() => string.Join(", ", world.Me.GetInventory().GetAllItemsInGridOrder()
        .Select(x => $"{x.m_dropPrefab.name}{(x.m_equipped ? " worn" : "")}"));

    string Worn() => string.Join(", ", world.Me.GetInventory().GetAllItemsInGridOrder().Where(x => x.m_equipped).Select(x => x.m_dropPrefab.name));

    // What stand n holds, place by place.
    string On(int n)
    {
        var stand = GameStand.Of(world.Stands[n - 1]);
        return string.Join(", ", Enumerable.Range(0, stand.Places).Where(stand.Has).Select(p => p + ":" + stand.Read(p).m_dropPrefab.name));
    }

    // Looks at stand n and saves to it under name, the name box answered.
    void Save(int n, string name)
    {
        Run($"look stand {n}");
        Run("key Alt+Shift+E");
        Run($"type Name = {name}");
        Run("click Save");
    }

    // Stand n marked with a loadout another player saved, made personal by them when personal.
    void Theirs(int n, bool personal = false)
    {
        var stand = GameStand.Of(world.Stands[n - 1]);
        var loadout = new Loadout { Id = Loadout.NewId(new System.Random(2)), Name = "Bobs" };
        loadout.Items.Add(new LoadoutItem { Prefab = "HelmetBronze", Worn = WornAs.Helmet });
        StandMark.Write(stand, StandMark.For(loadout, 99, "Bob"));
        if (personal) StandPersonal.Write(stand, 99, "Bob");
    }

    [Fact]
    public void SavingAtAStandAsksItsNameAndRecordsWhatIWear()
    {
        var before = Carried();
        Run("look stand 1");
        Run("key Alt+Shift+E");
        Assert.Contains("Name this stand's loadout", Shown());
        Run("type Name = Kit");
        Run("click Save");
        Assert.Contains("Saved Kit to this stand.", Shown());
        var kit = Store.All.Single(x => x.Name == "Kit");
        Assert.Equal(new[] { "SwordIron", "ShieldWood", "HelmetBronze", "ArmorBronzeChest" }, kit.Items.Select(x => x.Prefab));
        // Recorded only: my gear stays on me; the stand is mine and personal.
        Assert.Equal(before, Carried());
        Assert.Equal("", On(1));
        Assert.Contains("Loadout: Kit / Personal: yours / [Left Alt + E] Hang it back", Hover());
    }

    [Fact]
    public void SavingWithTheNameFilledInTakesWhatTheSettingSaysAndHangsMyGearAtOnce()
    {
        Run("set Naming = UseTheNameFilledIn");
        Run("set Saves = EverythingICarryAndWear");
        Run("set Saving = RecordsItAndHangsMyGearNow");
        Run("look stand 1");
        Run("key Alt+Shift+E");
        Assert.Contains("Saved Stand 1 to this stand; 4 pieces went onto", Shown());
        Assert.Equal(9, Store.All.Single().Items.Count);
        Assert.Equal("0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood", On(1));
        Assert.Equal("", Worn());

        // The cells I picked with Right Alt, else everything.
        Run("set Saves = TheCellsIPicked");
        Run("open chest 1");
        Run("hold RightAlt");
        Run("click inventory cell 4,0");
        Run("release RightAlt");
        Run("close");
        Run("look stand 2");
        Run("key Alt+Shift+E");
        Assert.Equal("Torch", Store.All.Single(x => x.Name == "Stand 2").Items.Single().Prefab);
    }

    [Fact]
    public void SavingOverMyStandKeepsItsFoodSlotsAndDecliningOffersToUnmarkIt()
    {
        Run("set Saves = EverythingICarryAndWear");
        Save(1, "Kit");
        Run("key F4");
        Run("click cell 6,0");
        Run("click Make a food slot");
        Run("key F4");
        Run("key Alt+Shift+E");
        Assert.Contains("Its 1 food slot stays.", Shown());
        Run("click Save over it");
        Assert.Contains("Saved over Kit (its 1 food slot kept", Shown());
        Assert.Single(Store.All.Single().Items, x => x.Food != null);

        Run("key Alt+Shift+E");
        Run("click No");
        Run("click Unmark it");
        Assert.Contains("An ordinary stand again (Kit stays in your list).", Shown());
        Assert.DoesNotContain("Loadout:", Hover());
        Assert.Single(Store.All);
    }

    [Fact]
    public void SavingOnAnotherPlayersStandAsksFirst()
    {
        Theirs(1);
        Run("look stand 1");
        Assert.Contains("Loadout: Bobs (Bob's)", Hover());
        Run("key Alt+Shift+E");
        Assert.Contains("This stand holds Bob's loadout Bobs. /  / Save yours over it? It becomes your stand.", Shown());
        Run("click Save over it");
        Run("type Name = Mine");
        Run("click Save");
        Assert.Contains("Loadout: Mine / Personal: yours", Hover());
    }

    [Fact]
    public void TheStandsKeyPutsItsLoadoutOnWhatIWoreGoingOntoTheStandAndHangsItBack()
    {
        Save(1, "Kit");
        Run("key Alt+E");
        Assert.Contains("Kit: back on its stand (4 pieces).", Shown());
        Assert.Equal("0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood", On(1));
        Run("give Club");
        Run("equip Club");
        Assert.Contains("[Left Alt + E] Put it on", Hover());

        Run("key Alt+E");
        Run("wait 4");
        Assert.Contains("What you wore went onto the stand (1 piece).", Shown());
        Assert.Equal("5:Club", On(1));
        Assert.Equal("SwordIron, ShieldWood, HelmetBronze, ArmorBronzeChest", Worn());
    }

    [Fact]
    public void WhatIWoreGoesHomeToItsStandAndWhatTheStandLacksComesFromTheChests()
    {
        // Stand 1: a club and legs with my armour, hung back; someone took its legs. Stand 2: my sword.
        foreach (var item in new[] { "Club", "ArmorBronzeLegs" })
        {
            Run("give " + item);
            Run("equip " + item);
        }
        Save(1, "Clubs");
        Run("key Alt+E");
        GameStand.Of(world.Stands[0]).Clear(2);
        Run("equip SwordIron");
        Save(2, "Swords");

        Run("set WhatIWoreGoes = Home");
        Run("set UseChests = true");
        Run("look stand 1");
        Run("key Alt+E");
        Run("wait 6");
        Assert.Contains("What you wore went back onto its stand (1 piece).", Shown());
        Assert.Equal("5:SwordIron", On(2));
        Assert.Equal("", On(1));
        Assert.Equal("ShieldWood, HelmetBronze, ArmorBronzeChest, Club, ArmorBronzeLegs", Worn());
        Assert.DoesNotContain(world.Chests[2].GetInventory().GetAllItems(), x => x.m_dropPrefab.name == "ArmorBronzeLegs");
    }

    [Fact]
    public void TheStandsKeyIsRefusedOnOthersStandsAnEmptyLoadoutAndInAFight()
    {
        Theirs(1);
        Run("look stand 1");
        Run("key Alt+E");
        Assert.Contains("Centre: This stand holds Bob's loadout Bobs: your settings leave others' stands alone.", Shown());

        Run("look stand 2");
        Run("key Alt+E");
        Assert.Contains("Centre: This stand holds no loadout", Shown());
        Save(2, "Kit");
        world.Me.m_inAttack = true;
        Run("key Alt+E");
        Assert.Contains("Centre: Not now: you're busy (fighting", Shown());
        world.Me.m_inAttack = false;

        Run("key F4");
        Run("click New empty");
        Run("type Name = Nothing");
        Run("click Save");
        Run("click Assign to stand");
        Run("click Put it on the stand");
        Run("key F4");
        Run("wait 0.5");
        Run("key Alt+E");
        Assert.Contains("Centre: Nothing is empty: put items into it in Outfitter's window (F4) first.", Shown());
    }

    [Fact]
    public void ThePersonalKeyMakesAStandMineAndOthersPersonalStandsAreRefused()
    {
        Run("look stand 1");
        Run("key Alt+H");
        Assert.Contains("This stand is your personal stand now", Shown());
        Assert.Contains("Personal: yours", Hover());
        Run("key Alt+H");
        Assert.Contains("This stand isn't personal any more.", Shown());

        Theirs(2, personal: true);
        Run("look stand 2");
        Assert.Contains("Personal: Bob's", Hover());
        foreach (var key in new[] { "Alt+H", "Alt+Shift+E" })
        {
            Run("key " + key);
            Assert.Contains("Centre: This is Bob's personal stand: only they can change it.", Shown());
        }
    }

    [Fact]
    public void ThePoseKeyTurnsAMarkedStandOnlyWhenAllowed()
    {
        Save(1, "Kit");
        var stand = GameStand.Of(world.Stands[0]);
        Run("key Alt+Backspace");
        Assert.Equal(0, stand.Pose);
        Run("set ChangePose = true");
        Run("key Alt+Backspace");
        Run("key Alt+Backspace");
        Assert.Equal(2, stand.Pose);
        // An unmarked stand keeps its pose.
        Run("look stand 2");
        Run("key Alt+Backspace");
        Assert.Equal(0, GameStand.Of(world.Stands[1]).Pose);
    }
}
