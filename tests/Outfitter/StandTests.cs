/*
 * Drives the armour-stand features through the example program's text commands against an
 * in-process world, then reads back the screen text, the hover line, the player's inventory and
 * each stand's places. xUnit makes a new instance for every test, so each test gets its own world,
 * built with plugins loaded in the constructor and quit in Dispose. The helpers either read state
 * back (Carried, Worn, On, Hover) or set it up (Save, Theirs, SaveWithTrinket). Tests chain looks,
 * key presses, clicks and waits in a player's order, because the stand keys and the window act on
 * the stand currently looked at.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using Outfitter.Loadouts;
using Outfitter.Stands;
using UnityEngine;
using Xunit;

namespace Tests.Outfitter;

/// <summary>The armour stand jobs as a player runs them from the example: the stand keys, E, the window at a stand, the console.</summary>
public sealed class StandTests : IDisposable
{
    /// <summary>
    /// The world for this test only, since every test runs on a new instance.
    /// </summary>
    readonly World world;

    public StandTests()
    {
        // A new temporary directory for each test keeps the files one test writes out of the next.
        world = World.Build(Directory.CreateTempSubdirectory().FullName);
        world.LoadPlugins();
        // Lets the world run for a tenth of a second after the plugins load, before any command is
        // given.
        world.Wait(0.1);
    }

    public void Dispose() => world.Quit();

    /// <summary>
    /// Every player action goes through the example program's command line and returns what that
    /// command printed.
    /// </summary>
    string Run(string line) => Program.Run(world, line);

    // What the screen shows, the hover line of what I look at included.
    string Shown() => Run("show");

    // The hover line, once its lines kept for a moment are made again.
    string Hover()
    {
        // Hover lines are kept for a moment, so waiting 0.4 s makes the line reflect the latest
        // change; Single throws if the screen has no Hover line or more than one.
        Run("wait 0.4");
        return Shown().Split('\n').Single(x => x.StartsWith("Hover: "));
    }

    // What I carry, the worn pieces marked.
    string Carried() => string.Join(", ", world.Me.GetInventory().GetAllItemsInGridOrder()
        .Select(x => $"{x.m_dropPrefab.name}{(x.m_equipped ? " worn" : "")}"));

    /// <summary>
    /// Only equipped items, in grid order, by prefab name; gives an empty string when nothing is
    /// worn.
    /// </summary>
    string Worn() => string.Join(", ", world.Me.GetInventory().GetAllItemsInGridOrder().Where(x => x.m_equipped).Select(x => x.m_dropPrefab.name));

    // What stand n holds, place by place.
    string On(int n)
    {
        // Tests number stands from 1, so stand n is at index n - 1.
        var stand = GameStand.Of(world.Stands[n - 1]);
        // Lists only occupied places, as in "0:HelmetBronze, 5:SwordIron"; an empty stand gives
        // "".
        return string.Join(", ", Enumerable.Range(0, stand.Places).Where(stand.Has).Select(p => p + ":" + stand.Read(p).m_dropPrefab.name));
    }

    // Looks at stand n and saves to it under name, the name box answered.
    void Save(int n, string name)
    {
        // The save key acts on the stand being looked at, so the look comes first; the name box
        // then takes the typed name before Save is clicked.
        Run($"look stand {n}");
        Run("key Alt+Shift+E");
        Run($"type Name = {name}");
        Run("click Save");
    }

    // Stand n marked with a loadout another player saved, made personal by them when personal.
    void Theirs(int n, bool personal = false)
    {
        var stand = GameStand.Of(world.Stands[n - 1]);
        // The fixed seed gives the same id on every run; the loadout holds one bronze helmet, worn
        // as a helmet.
        var loadout = new Loadout { Id = Loadout.NewId(new System.Random(2)), Name = "Bobs" };
        loadout.Items.Add(new LoadoutItem { Prefab = "HelmetBronze", Worn = WornAs.Helmet });
        // Writes the mark straight onto the stand, owned by player 99 under the shown name,
        // bypassing any player command.
        StandMark.Write(stand, StandMark.For(loadout, 99, "Bob"));
        // Personal is a separate record, so a stand can carry another player's mark without being
        // personal.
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
        // Under the default Saves setting only the four worn pieces are recorded, in this order,
        // and none of the carried items.
        Assert.Equal(new[] { "SwordIron", "ShieldWood", "HelmetBronze", "ArmorBronzeChest" }, kit.Items.Select(x => x.Prefab));
        // Recorded only: my gear stays on me; the stand is mine and personal.
        Assert.Equal(before, Carried());
        // The default Saving setting only records, so the stand stays empty.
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
        // With UseTheNameFilledIn no name box appears and the name defaults to "Stand 1".
        Assert.Contains("Saved Stand 1 to this stand; 4 pieces went onto", Shown());
        // Nine items, meaning everything carried and worn, while only the four worn pieces go onto
        // the stand.
        Assert.Equal(9, Store.All.Single().Items.Count);
        // The pieces land in places 0, 1, 5 and 6, and the player wears nothing afterwards.
        Assert.Equal("0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood", On(1));
        Assert.Equal("", Worn());

        // The cells I picked with Right Alt, else everything.
        Run("set Saves = TheCellsIPicked");
        Run("open chest 1");
        // Holding Right Alt while clicking an inventory cell with a chest open marks that cell as
        // picked; here it is the cell holding the torch.
        Run("hold RightAlt");
        Run("click inventory cell 4,0");
        Run("release RightAlt");
        Run("close");
        Run("look stand 2");
        Run("key Alt+Shift+E");
        // Only the picked torch is saved for stand 2.
        Assert.Equal("Torch", Store.All.Single(x => x.Name == "Stand 2").Items.Single().Prefab);
    }

    [Fact]
    public void SavingOverMyStandKeepsItsFoodSlotsAndDecliningOffersToUnmarkIt()
    {
        Run("set Saves = EverythingICarryAndWear");
        Save(1, "Kit");
        // F4 opens the window at the stand; there cell 6,0 of Kit becomes a food slot before the
        // window closes.
        Run("key F4");
        Run("click cell 6,0");
        Run("click Make a food slot");
        Run("key F4");
        // Saving again over a stand already marked with the player's own loadout asks first and
        // says the food slot will be kept.
        Run("key Alt+Shift+E");
        Assert.Contains("Its 1 food slot stays.", Shown());
        Run("click Save over it");
        Assert.Contains("Saved over Kit (its 1 food slot kept", Shown());
        // After saving over it, exactly one item still carries food data.
        Assert.Single(Store.All.Single().Items, x => x.Food != null);

        Run("key Alt+Shift+E");
        // Declining the overwrite leads to the offer to unmark; unmarking removes only the mark,
        // so Store.All still holds one loadout.
        Run("click No");
        Run("click Unmark it");
        Assert.Contains("An ordinary stand again (Kit stays in your list).", Shown());
        Assert.DoesNotContain("Loadout:", Hover());
        Assert.Single(Store.All);
    }

    [Fact]
    public void SavingOnAnotherPlayersStandAsksFirst()
    {
        // Stand 1 now carries player 99's loadout, not made personal.
        Theirs(1);
        Run("look stand 1");
        Assert.Contains("Loadout: Bobs (Bob's)", Hover());
        Run("key Alt+Shift+E");
        // The question's lines are joined with " / ", and one of them is empty.
        Assert.Contains("This stand holds Bob's loadout Bobs. /  / Save yours over it? It becomes your stand.", Shown());
        Run("click Save over it");
        Run("type Name = Mine");
        Run("click Save");
        // Saving over another player's mark makes the stand the saver's own and personal.
        Assert.Contains("Loadout: Mine / Personal: yours", Hover());
    }

    [Fact]
    public void TheStandsKeyPutsItsLoadoutOnWhatIWoreGoingOntoTheStandAndHangsItBack()
    {
        Save(1, "Kit");
        // Save left stand 1 looked at, so Alt+E there hangs the worn Kit back onto it.
        Run("key Alt+E");
        Assert.Contains("Kit: back on its stand (4 pieces).", Shown());
        Assert.Equal("0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood", On(1));
        // Equipping the club changes what is worn, so the hover now offers to put the loadout on.
        Run("give Club");
        Run("equip Club");
        Assert.Contains("[Left Alt + E] Put it on", Hover());

        Run("key Alt+E");
        // Putting the loadout on takes game time; four seconds let it finish.
        Run("wait 4");
        Assert.Contains("What you wore went onto the stand (1 piece).", Shown());
        // The club went onto place 5 in exchange for the stand's pieces.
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
        // Clubs records the club, the legs and the rest of the worn armour, and is then hung back
        // onto stand 1.
        Save(1, "Clubs");
        Run("key Alt+E");
        // Empties place 2 of stand 1 directly, as if someone had taken the legs.
        GameStand.Of(world.Stands[0]).Clear(2);
        Run("equip SwordIron");
        Save(2, "Swords");

        // Home sends each worn piece to the stand whose loadout holds it, rather than to the stand
        // in use.
        Run("set WhatIWoreGoes = Home");
        Run("set UseChests = true");
        Run("look stand 1");
        Run("key Alt+E");
        Run("wait 6");
        Assert.Contains("What you wore went back onto its stand (1 piece).", Shown());
        // The sword went home to stand 2, and stand 1 gave everything it had.
        Assert.Equal("5:SwordIron", On(2));
        Assert.Equal("", On(1));
        Assert.Equal("ShieldWood, HelmetBronze, ArmorBronzeChest, Club, ArmorBronzeLegs", Worn());
        // The legs stand 1 lacked were taken out of chest 3.
        Assert.DoesNotContain(world.Chests[2].GetInventory().GetAllItems(), x => x.m_dropPrefab.name == "ArmorBronzeLegs");
    }

    [Fact]
    public void MyOtherStandNearbyLendsWhatTheStandLacks()
    {
        Run("give CapeDeerHide");
        Run("equip CapeDeerHide");
        Save(1, "Kit");
        Run("key Alt+E");
        Run("set Saves = EverythingICarryAndWear");
        Save(2, "Spare");
        // The cape went onto my other stand meanwhile.
        var (one, two) = (GameStand.Of(world.Stands[0]), GameStand.Of(world.Stands[1]));
        // Moves the cape from place 3 of stand 1 to place 3 of stand 2, emptying it on stand 1.
        two.Write(3, one.Read(3));
        one.Clear(3);

        // Lend lets another of the player's stands nearby supply what this stand lacks.
        Run("set Lend = true");
        Run("look stand 1");
        Run("key Alt+E");
        Run("wait 6");
        Assert.Contains("Deer hide cape came off Spare's stand.", Shown());
        // Stand 2 held only the cape, because saving there only recorded, so both stands end
        // empty.
        Assert.Equal(("", ""), (On(1), On(2)));
        Assert.Equal("SwordIron, ShieldWood, HelmetBronze, ArmorBronzeChest, CapeDeerHide", Worn());
    }

    [Fact]
    public void TheStandsKeyIsRefusedOnOthersStandsAnEmptyLoadoutAndInAFight()
    {
        Theirs(1);
        Run("look stand 1");
        Run("key Alt+E");
        // Under the default settings the stand key leaves other players' stands alone.
        Assert.Contains("Centre: This stand holds Bob's loadout Bobs: your settings leave others' stands alone.", Shown());

        Run("look stand 2");
        Run("key Alt+E");
        Assert.Contains("Centre: This stand holds no loadout", Shown());
        Save(2, "Kit");
        // Sets the attack flag directly to stand in for a fight, and clears it afterwards so the
        // later steps are not refused.
        world.Me.m_inAttack = true;
        Run("key Alt+E");
        Assert.Contains("Centre: Not now: you're busy (fighting", Shown());
        world.Me.m_inAttack = false;

        Run("key F4");
        // Makes an empty loadout named Nothing and puts it on stand 2 in place of Kit, answering
        // the replace question.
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
        // Alt+H toggles personal: the first press makes the stand the player's, the second clears
        // it.
        Run("key Alt+H");
        Assert.Contains("This stand is your personal stand now", Shown());
        Assert.Contains("Personal: yours", Hover());
        Run("key Alt+H");
        Assert.Contains("This stand isn't personal any more.", Shown());

        Theirs(2, personal: true);
        Run("look stand 2");
        Assert.Contains("Personal: Bob's", Hover());
        // On another player's personal stand, the personal key and the save key are refused in the
        // same words.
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
        // ChangePose is off by default, so the pose stays 0.
        Run("key Alt+Backspace");
        Assert.Equal(0, stand.Pose);
        Run("set ChangePose = true");
        Run("key Alt+Backspace");
        Run("key Alt+Backspace");
        // Each press turns the pose one step, so two presses give 2.
        Assert.Equal(2, stand.Pose);
        // An unmarked stand keeps its pose.
        Run("look stand 2");
        Run("key Alt+Backspace");
        // Stand 2 carries no mark, so the pose key leaves it at 0 even with ChangePose on.
        Assert.Equal(0, GameStand.Of(world.Stands[1]).Pose);
    }

    [Fact]
    public void TheWindowAtAStandRenamesItMovesItsLoadoutWithTheGearAndUnassignsIt()
    {
        Save(1, "Kit");
        Run("key Alt+E");
        Run("key F4");
        Assert.Contains("Holds Kit", Shown());
        // The window lists the hung helmet as stored, with its name under it.
        Assert.Contains("Helmet (stored)\n  [Bronze helmet]", Shown());
        Run("click Rename stand");
        Run("type Name = Rack");
        Run("click Save");
        Assert.Contains("This stand is Rack now.", Shown());
        // The stand's new name now leads the hover line.
        Assert.StartsWith("Hover: Rack / Loadout: Kit", Hover());

        Run("click Kit");
        Run("click Move to stand…");
        // The move lists nearby stands by distance, and stand 2 is 3 m away.
        Run("click Armour stand (3 m)");
        Assert.Contains("Kit moved to the new stand, 4 pieces along.", Shown());
        // The four pieces moved from stand 1 to stand 2 along with the loadout.
        Assert.Equal(("", "0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood"), (On(1), On(2)));

        // The window is closed, stand 2 looked at, and the window opened again, so that it acts on
        // stand 2.
        Run("key F4");
        Run("look stand 2");
        Run("key F4");
        Run("click Unassign");
        Assert.Contains("An ordinary stand again (Kit stays in your list).", Shown());
    }

    [Fact]
    public void AssignToStandMarksItSwapsTwoStandsOrReplacesAfterTheQuestion()
    {
        Save(1, "Kit");
        Run("key Alt+E");
        Run("key F4");
        // Saves a second loadout, Other, with no stand, while the window is open at stand 1.
        Run("click Save new");
        Run("type Name = Other");
        Run("click Save");
        Run("key F4");
        Run("look stand 2");
        Run("key F4");
        Run("click Other");
        Run("click Assign to stand");
        // Stand 2 had no mark, so assigning simply puts Other on it.
        Assert.Contains("Other is on this stand now", Shown());
        Run("click Kit");
        Run("click Assign to stand");
        // Kit already sits on stand 1, so assigning it to stand 2 swaps the two marks, and Kit's
        // gear moves with it.
        Assert.Contains("Swapped: Kit on the stand you picked, Other on", Shown());
        Assert.Equal(("", "0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood"), (On(1), On(2)));

        Run("key F4");
        // With AskThenReplace, assigning onto a marked stand asks first instead of swapping.
        Run("set OntoAnother = AskThenReplace");
        Run("look stand 1");
        Run("key F4");
        Run("click Kit");
        Run("click Assign to stand");
        Assert.Contains("holds Other. Put Kit on it instead?", Shown());
        Run("click Put it on the stand");
        Assert.Contains("Kit is on this stand now.", Shown());
        Assert.Equal(("0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood", ""), (On(1), On(2)));
        // Stand 2 loses its mark rather than receiving Other.
        Assert.False(StandMark.Read(GameStand.Of(world.Stands[1])).Marked);
    }

    [Fact]
    public void EquipInTheWindowPutsAStandsLoadoutOnAtItsStand()
    {
        Save(1, "Kit");
        Run("key Alt+E");
        Run("look");
        Run("key F4");
        Run("click Kit");
        Run("click Equip");
        Assert.Contains("Kit on: 5 stayed with you", Shown());
        // The stand's pieces reach the player over the equip time; five seconds let them arrive.
        Run("wait 5");
        Assert.Equal(("", "SwordIron, ShieldWood, HelmetBronze, ArmorBronzeChest"), (On(1), Worn()));
    }

    [Fact]
    public void AMarkedStandsFigureShowsWhatItsLoadoutLacks()
    {
        Save(1, "Kit");
        var figure = world.Stands[0].m_visEquipment;
        Run("wait 0.1");
        // The figure draws the loadout's pieces by their stable name hash even though the stand
        // holds none of them.
        Assert.Equal("HelmetBronze".GetStableHashCode(), figure.m_drawnHash[(int)VisSlot.Helmet]);
        Assert.Equal("SwordIron".GetStableHashCode(), figure.m_drawnHash[(int)VisSlot.BackRight]);
        // The hover names three missing pieces, then counts the rest.
        Assert.Contains("Shown, not on it: Bronze helmet, Bronze plate cuirass, Iron sword, and 1 more", Hover());
        // A child of the stand's first support, active only while what the loadout lacks is shown.
        var rack = world.Stands[0].m_supports[0].m_supports[0];
        Assert.True(rack.activeSelf);
        Run("set ShowLacks = Off");
        // With ShowLacks off the helmet slot's drawn hash goes back to 0 and the rack is hidden.
        Assert.Equal(0, figure.m_drawnHash[(int)VisSlot.Helmet]);
        Assert.False(rack.activeSelf);
    }

    // Saves to stand 1 what I wear, a trinket too, and hangs it there.
    void SaveWithTrinket()
    {
        Run("give TrinketBronze");
        Run("equip TrinketBronze");
        Run("set Saving = RecordsItAndHangsMyGearNow");
        Save(1, "Kit");
        // The trinket is stored at place 7, beside the figure's slots.
        Assert.Contains("7:TrinketBronze", On(1));
        Assert.Contains("Stored trinket: Bronze trinket (no model)", Hover());
    }

    [Fact]
    public void AUtilityPieceWithNoModelIsShownAsLackingThenStoredOnTheStand()
    {
        Run("give BeltStrength");
        Run("equip BeltStrength");
        Save(1, "Kit");
        Assert.Contains("Shown, not on it:", Hover());
        Run("key Alt+E");
        Assert.Contains("Stored utility: Megingjord (no model)", Hover());
        // FrameLoop.Errors gathers errors raised during frames; empty means the piece without a
        // model raised none.
        Assert.Empty(FrameLoop.Errors);
    }

    /// <summary>
    /// Names of every item drop in the world, sorted, so comparisons don't depend on spawn order.
    /// </summary>
    static string Ground() => string.Join(", ", UnityEngine.Object.FindObjectsOfType<ItemDrop>().Select(x => x.m_itemData.m_dropPrefab.name).OrderBy(x => x));

    [Fact]
    public void ATrinketIsStoredBesideTheSlotsAndEGivesItBack()
    {
        SaveWithTrinket();
        // E drops the helmet from place 0 together with the stored trinket onto the ground.
        Run("key E");
        Assert.Equal("HelmetBronze, TrinketBronze", Ground());
        Assert.DoesNotContain("Stored trinket", Hover());
        Assert.Equal("1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood", On(1));
    }

    [Fact]
    public void TheDrainCommandTakesOnlyTheStoredItems()
    {
        Run("look stand 1");
        // Before anything is stored, the drain command says there is nothing to take.
        Assert.Contains("This stand has no additional equipment stored.", Run("console outfitter-drain"));
        SaveWithTrinket();
        Assert.Contains("Requested the stored trinket and utility item.", Run("console outfitter-drain"));
        // Only the trinket drops; the four pieces stay in their places.
        Assert.Equal("TrinketBronze", Ground());
        Assert.Equal("0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood", On(1));
    }

    [Fact]
    public void ADestroyedStandDropsItsStoredItemsToo()
    {
        SaveWithTrinket();
        // Destroying the stand drops the stored trinket along with the pieces in its places.
        Assert.Contains("it dropped: 1 Bronze trinket, 1 Bronze helmet, 1 Bronze plate cuirass, 1 Iron sword, 1 Wood shield.", Run("destroy stand 1"));
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void AStandIsHeldAgainstOtherGamesRequestsForAWhileAfterAChange()
    {
        Save(1, "Kit");
        Run("key Alt+E");
        var stand = world.Stands[0];
        var zdo = stand.GetComponent<ZNetView>().GetZDO();
        // Invokes the stand's non-public RPC handlers by reflection, as if a message from player
        // 99 had arrived.
        void From(string rpc, params object[] args) =>
            typeof(ArmorStand).GetMethod(rpc, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(stand, args);
        // Another game's E and its request for the stand go nowhere while it is held.
        From("RPC_DropItemByName", 99L, "helmet");
        From("RPC_RequestOwn", 99L);
        Assert.Equal("0:HelmetBronze, 1:ArmorBronzeChest, 5:SwordIron, 6:ShieldWood", On(1));
        // While the stand is held after the change, the ownership request is not granted.
        Assert.NotEqual(99L, zdo.GetOwner());
        // After 3.5 s the hold is over, and the same request now makes 99 the owner.
        Run("wait 3.5");
        From("RPC_RequestOwn", 99L);
        Assert.Equal(99L, zdo.GetOwner());
    }
}
