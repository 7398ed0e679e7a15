/*
 * Runs two separate example processes joined over a free local port, one hosting the world and its
 * chests and one joining it, and checks loadout equips, chest claims, chest marks and stand saves
 * between them. Play starts both processes, hands them to the test's steps, and afterwards
 * requires both to quit with exit code 0 and neither output to contain "Exception". The helpers
 * set up a loadout whose item sits in a chest and run the window's Equip. Because the other
 * process answers asynchronously, the steps wait for expected text with Show and Until instead of
 * reading the screen straight away.
 */
using System;
using Xunit;
using static Tests.TwoGames;

namespace Tests.Outfitter;

/// <summary>001_Outfitter between two example processes: Ann hosts the world and its chests, Bob joins it.</summary>
public sealed class OutfitterTwoGamesTests
{
    // Each test plays in a pair of its own (the jobs move items between the games' inventories and chests); both then leave.
    static void Play(Action<GameProcess, GameProcess> steps, params string[] hosting)
    {
        // Each pair of processes gets its own free port.
        var port = FreePort();
        // Extra hosting arguments go to the host only, such as "--far-fetched", "100"; each
        // process is started with the text it waits for before the steps run.
        using var host = new GameProcess("--host", port, "Hosting the world", hosting);
        using var client = new GameProcess("--join", port, "Ann (player 7) is here");
        steps(host, client);
        // The client quits first, and both processes must exit with code 0.
        Assert.Equal(0, client.Quit());
        Assert.Equal(0, host.Quit());
        // An exception printed by either process fails the test, even when every step passed.
        Assert.DoesNotContain("Exception", host.Output + client.Output);
    }

    // Bob saves what he carries, one more item included, as a loadout, and leaves that item in a chest.
    static void SaveWithItemLeftIn(GameProcess client, string item, string loadout, string chest, string chestCell)
    {
        // The item is given before saving, so the new loadout includes it.
        client.Run($"give {item}");
        client.Run("key F4");
        client.Run("click Save new");
        client.Run($"type Name = {loadout}");
        client.Run("click Save");
        client.Run("key F4");
        client.Run($"open {chest}");
        // Moves the given item from inventory cell 1,1 into the chosen chest cell, so the loadout
        // must fetch it from the chest later.
        client.Run("click inventory cell 1,1");
        client.Run($"click chest cell {chestCell}");
        client.Run("close");
    }

    static string Equip(GameProcess client, string loadout, string said)
    {
        client.Run("key F4");
        client.Run($"click {loadout}");
        client.Run("click Equip");
        // Show waits until the given text appears and returns what was shown; the window is then
        // closed, handing the keys back to the game.
        var shown = client.Show(said);
        client.Run("key F4");
        return shown;
    }

    [Fact]
    public void ABeltOnlyInAChestAnnHasOpenIsTakenByHerGameWhileItSharesAndArrivesInBobsInventory()
    {
        Play((host, client) =>
        {
            SaveWithItemLeftIn(client, "BeltStrength", "Belt", "chest 3", "1,1");
            // While Ann's game does not share, what she has open is none of Bob's to have.
            host.Run("set General.Enabled = false");
            host.Run("open chest 3");
            // Until searches the output from the given offset; 0 means from the start.
            client.Until("doesn't share its open chests now", 0);
            Assert.Contains("Belt: not put on, missing Megingjord: none nearby.", Equip(client, "Belt", "Belt: not put on"));
            // Remembers the output length so the next Until only matches text printed after
            // sharing is turned back on.
            var heard = client.Output.Length;
            host.Run("set General.Enabled = true");
            client.Until("shares its open chests", heard);
            Assert.Contains("Belt on: 1 from chests.", Equip(client, "Belt", "Belt on"));
            Assert.Contains("You equip Megingjord", client.Run("equip BeltStrength"));
            host.Run("close");
            Assert.Contains("Opened chest 3: 1 Bronze plate leggings, 1 Deer hide cape, 1 Bronze trinket, 10 Magecap, 10 Cooked meat, 1 Megingjord.",
                host.Run("open chest 3"));
        });
    }

    [Fact]
    public void BobsEquipAndPutAwayClaimAnnsChestWhichRefusesHerWhileHeld()
    {
        Play((host, client) =>
        {
            SaveWithItemLeftIn(client, "Bow", "Bow", "chest 1", "3,0");
            host.Run("open chest 1");
            host.Run("close");
            client.Run("give Stone 5");
            client.Run("key F4");
            client.Run("click Bow");
            // Fully replace also puts away what the loadout doesn't hold, here the five stones.
            client.Run("click Fully replace");
            client.Run("key F4");
            Assert.Contains("Bow on: 1 from chests, 5 put away.", Equip(client, "Bow", "Bow on"));
            // The client's game holds the chest for a while after claiming it, so the host cannot
            // open it yet.
            Assert.Contains("chest 1 did not open.", host.Run("open chest 1"));
            host.Run("wait 3");
            // After the hold the chest opens and shows the stones that were put away.
            Assert.Contains("Opened chest 1: 30 Wood, 45 Stone, 10 Resin.", host.Run("open chest 1"));
        });
    }

    [Fact]
    public void AChestBeyondTheHostsHandOutIsClaimedFarOnlyWhileTheSettingAllows()
    {
        Play((host, client) =>
        {
            // Ann takes Bob's club out of chest 2: the one left lies 200 m away, in chest 4.
            SaveWithItemLeftIn(client, "Club", "Club", "chest 2", "4,0");
            host.Run("open chest 2");
            // The host moves the club from chest 2 into its own inventory, leaving only the copy
            // in chest 4.
            host.Run("click chest cell 4,0");
            host.Run("click inventory cell 1,1");
            host.Run("close");
            // A 250 m range reaches the chest 200 m away; ClaimFarChests alone then decides
            // whether it may be claimed.
            client.Run("set Chests (every mod).Range = 250");
            client.Run("set ClaimFarChests = false");
            Assert.Contains("Club on: 1 missing (Club: none nearby).", Equip(client, "Club", "Club on"));
            client.Run("set ClaimFarChests = true");
            Assert.Contains("Club on: 1 from chests.", Equip(client, "Club", "Club on: 1 from"));
        });
    }

    [Fact]
    public void AnnsMarkKeepsBobsHandsOutAndLetsHisModsInOnlyWhenSheAllows()
    {
        Play((host, client) =>
        {
            SaveWithItemLeftIn(client, "AxeBronze", "Axe", "chest 2", "4,0");
            host.Run("open chest 2");
            // Keep out bars the client's hands and its mods alike, so the equip finds no axe.
            Assert.Contains("Marked chest 2 yours: others keep out.", host.Run("mark chest 2 keep out"));
            host.Run("close");
            Assert.Contains("Axe: not put on, missing Bronze axe: none nearby.", Equip(client, "Axe", "Axe: not put on"));
            Assert.Contains("chest 2 did not open.", client.Run("open chest 2"));
            Assert.Contains("Ann's personal chest:\nonly they can open it.", client.Run("show"));

            host.Run("open chest 2");
            // Look only with mods allowed: the client may open the chest but not take from it,
            // while its mod may take.
            host.Run("mark chest 2 look only mods may");
            host.Run("close");
            Assert.Contains("Opened chest 2", client.Run("open chest 2"));
            client.Run("click chest cell 0,0");
            Assert.Contains("Ann's personal chest:\nlook, don't touch.", client.Run("show"));
            // Take all, Place stacks and dragging outside the windows are each tried, and the next
            // check shows none changed the chest.
            client.Run("click Take all");
            client.Run("click Place stacks");
            client.Run("click Outside the windows");
            client.Run("close");
            Assert.Contains("Opened chest 2: 1 Bronze axe, 1 Crude bow, 50 Wood arrow, 1 Antler pickaxe, 1 Bronze axe.", client.Run("open chest 2"));
            client.Run("close");
            // The mod is let in, so the axe comes from chest 2.
            Assert.Contains("Axe on: 1 from chests.", Equip(client, "Axe", "Axe on: 1 from"));
        });
    }

    [Fact]
    public void BobsSaveClaimsAnnsStandWhichHisGameHoldsAWhileBeforeHersClaimsItBack()
    {
        Play((host, client) =>
        {
            // BecomePersonal is off, so the host is refused only by the hold and not as on a
            // personal stand.
            client.Run("set BecomePersonal = false");
            client.Run("look stand 1");
            client.Run("key Alt+Shift+E");
            client.Run("type Name = Bobs");
            client.Run("click Save");
            Assert.Contains("Saved Bobs to this stand.", client.Show("Saved Bobs"));
            host.Run("look stand 1");
            // The answer may come straight back from the key press or arrive later, so both are
            // searched.
            Assert.Contains("This stand holds Bob's loadout Bobs.", host.Run("key Alt+Shift+E") + host.Show("Bob's loadout"));
            // Bob's game holds the stand a while after its change: Ann's claim goes unanswered, a later one is granted.
            host.Run("click Save over it");
            // The first save over it falls within the client's hold and gets no answer.
            host.Run("click Save");
            Assert.Contains("The stand didn't answer: someone else is using it.", host.Show("The stand didn't answer"));
            host.Run("key Alt+Shift+E");
            host.Run("click Save over it");
            host.Run("click Save");
            Assert.Contains("Saved Stand 1 to this stand.", host.Show("Saved Stand 1"));
        });
    }

    [Fact]
    public void AStandBobsGameHoldsRefusesAnnsTakeUntilTheHoldEnds()
    {
        Play((host, client) =>
        {
            client.Run("set BecomePersonal = false");
            client.Run("set Saving = RecordsItAndHangsMyGearNow");
            client.Run("look stand 1");
            client.Run("key Alt+Shift+E");
            client.Run("type Name = Bobs");
            client.Run("click Save");
            client.Show("4 pieces went onto it");
            // The host sees the four pieces the client hung.
            Assert.Contains("It holds 4 pieces.", host.Run("look stand 1"));
            host.Run("key E");
            // E during the hold takes nothing, so the stand still holds four pieces.
            host.Run("wait 1");
            Assert.Contains("It holds 4 pieces.", host.Run("look stand 1"));
            host.Run("wait 2.5");
            host.Run("key E");
            var held = "";
            // Polls up to 20 times, 0.2 s apart, about 4 s in all, until the stand shows one piece
            // fewer.
            for (var i = 0; i < 20 && !held.Contains("It holds 3 pieces."); i++) held = host.Run("wait 0.2") + host.Run("look stand 1");
            Assert.Contains("It holds 3 pieces.", held);
        });
    }

    [Fact]
    public void BobsHellosAreAnsweredByTheServersPackAndFarFetchedAndWithoutThemNothingIsGranted()
    {
        Play((host, client) =>
        {
            // With far-fetched at 100, the client hears the server's pack and its 100 m limit.
            client.Until("The server runs Server pack 1.0: FarFetched 1.0.", 0);
            client.Until("it hands you the chests your game has loaded up to 100 m away (its own limit is 100 m)", 0);
        }, "--far-fetched", "100");
        Play((host, client) =>
        {
            // With far-fetched at 0 the client hears nothing of the server's pack, even after
            // three seconds.
            client.Run("wait 3");
            Assert.DoesNotContain("The server runs", client.Output);
        }, "--far-fetched", "0");
    }
}
