/*
 * Tests the chest library against the example world, where this game hosts and game 99 stands for
 * another player: finding chests, taking and putting items, claiming chests and asking another
 * game for a share. The constructor clears the world's chests and the player's bag, resolves the
 * hooks and starts a Ticker, so each frame that FrameLoop.Run advances also advances ChestClaims.
 * Chests are built by Chest, and calls from game 99 are replayed by FromGame, which invokes the
 * handler a chest's view registered for a method name. ChestClaims is static, so leftover holds
 * are released up front, and ChestShare.Send is swapped for a loop-back and restored in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using DrareVex.Chests;
using Example;
using UnityEngine;
using Xunit;

namespace Tests.Outfitter;

/// <summary>The chest library in the example's world (this game hosts it); game 99 stands for another player's game.</summary>
public sealed class ChestTests : IDisposable
{
    /// <summary>
    /// Used both as the ZDO owner of chests that belong to the other player and as the sender id
    /// passed to RPC handlers.
    /// </summary>
    const long OtherGame = 99;
    readonly World world = World.Build(Directory.CreateTempSubdirectory().FullName);
    /// <summary>
    /// The runner calls the work at once and ignores the task, so work the library schedules runs
    /// inline within the test.
    /// </summary>
    readonly ChestUser user = new("Tests", () => new ManualLogSource("Tests"), (task, work) => work(), () => true);

    sealed class Ticker : MonoBehaviour
    {
        /// <summary>
        /// Without this component, claim timeouts such as AnswerWait and HoldFor would never pass
        /// during FrameLoop.Run.
        /// </summary>
        void Update() => ChestClaims.Tick();
    }

    public ChestTests()
    {
        // The tests place chests of their own and start with an empty bag.
        foreach (var chest in world.Chests) UnityEngine.Object.Destroy(chest.gameObject);
        world.Me.GetInventory().GetAllItems().Clear();
        var missing = new List<string>();
        // Resolve adds the name of each hook it cannot find to missing; an empty list is required
        // before any test runs.
        ChestHooks.Resolve(missing, user);
        Assert.Empty(missing);
        // Holds live in static state, so a hold left by an earlier test would otherwise block
        // chests here.
        ChestClaims.ReleaseHolds();
        new GameObject("ticker").AddComponent<Ticker>();
    }

    public void Dispose() => world.Quit();

    /// <summary>
    /// Every item gets m_maxQuality 3, so qualities 2 and 3 in the tests are valid.
    /// </summary>
    static ItemDrop.ItemData Item(string name, int stack, int maxStack = 50, int quality = 1) =>
        new() { m_shared = new() { m_name = name, m_maxStackSize = maxStack, m_maxQuality = 3 }, m_stack = stack, m_quality = quality };

    static Container Chest(float x, long creator = 7, long owner = 0, params ItemDrop.ItemData[] items)
    {
        var go = new GameObject("piece_chest");
        go.transform.position = new Vector3(x, 0, 0);
        var view = go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().SetCreator(creator);
        var chest = go.AddComponent<Container>();
        foreach (var item in items) chest.GetInventory().AddItem(item);
        // Owner is set only when non-zero; the other chests keep whatever owner the new view gives
        // their ZDO.
        if (owner != 0) view.GetZDO().SetOwner(owner);
        return chest;
    }

    static ZDO Zdo(Container chest) => ChestHooks.NetView(chest).GetZDO();

    // A call another game makes on the chest, as the network hands it to the chest's view.
    static void FromGame(long game, Container chest, string method, params object[] args) =>
        ((Dictionary<string, Action<long, object[]>>)typeof(ZNetView).GetField("m_functions", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(ChestHooks.NetView(chest)))[method](game, args);

    /// <summary>
    /// Sums m_stack over every stack with that name, so 20 and 10 wood in two stacks count as 30.
    /// </summary>
    static int Count(Inventory inventory, string name) => inventory.GetAllItems().Where(x => x.m_shared.m_name == name).Sum(x => x.m_stack);

    [Fact]
    public void FindKeepsReachablePlayerBuiltChestsNearestFirst()
    {
        var mine = Chest(5);
        var friends = Chest(3, creator: 8);
        Chest(30);
        Chest(4, creator: 0);
        Chest(6, creator: 8).m_privacy = Container.PrivacySetting.Private;
        Chest(7).gameObject.AddComponent<TombStone>();
        var rules = new ChestRules { Range = 20 };
        // With Range 20, the chest at 30, the one with creator 0, the private one built by 8 and
        // the tombstone are all left out; the friend's chest at 3 comes before mine at 5.
        Assert.Equal([friends, mine], ChestFinder.Find(Vector3.zero, rules));

        rules.OnlyBuiltByMe = true;
        // OnlyBuiltByMe drops the chest built by player 8.
        Assert.Equal([mine], ChestFinder.Find(Vector3.zero, rules));
    }

    [Fact]
    public void FindLeavesOutVehiclesBySkipAndShipsWithAnotherPlayerAboard()
    {
        var cart = Chest(2);
        cart.gameObject.AddComponent<Vagon>();
        var ship = new GameObject("ship").AddComponent<Ship>();
        ship.transform.position = new Vector3(10, 0, 0);
        var onShip = Chest(10);
        onShip.transform.SetParent(ship.transform, true);
        var rules = new ChestRules { Range = 20 };
        // With no Skip, both the cart and the chest parented to the ship are found.
        Assert.Equal([cart, onShip], ChestFinder.Find(Vector3.zero, rules));

        ZNetScene.instance.Spawn("Player", new Vector3(11, 0, 0)).GetComponent<Player>().SetPlayerID(8, "Bo");
        rules.Skip = ChestClaims.OnVehicle;
        Assert.Empty(ChestFinder.Find(Vector3.zero, rules));
        rules.Skip = null;
        // Even with Skip cleared, the ship chest is left out once player 8 stands at x 11 beside
        // the ship; the cart is still found.
        Assert.Equal([cart], ChestFinder.Find(Vector3.zero, rules));
    }

    [Fact]
    public void TakeByKeyLeavesOneAndSkipsReservedAndOthersChests()
    {
        var bag = world.Me.GetInventory();
        var chest = Chest(2, items: [Item("$wood", 20), Item("$wood", 10), Item("$sword", 1, 1, 2), Item("$sword", 1, 1, 3)]);
        // 20 + 10 wood is 30; leaving one gives 29, and the take then moves those 29.
        Assert.Equal(29, ChestStock.Count(chest, "$wood", true, false));
        Assert.Equal(29, ChestStock.Take(chest, bag, "$wood", 100, leaveOne: true));
        Assert.Equal((29, 1), (Count(bag, "$wood"), Count(chest.GetInventory(), "$wood")));

        // A lone piece of gear is kept only when gear counts too.
        Assert.Equal(0, ChestStock.Take(chest, bag, "$sword@3", 1, leaveOne: true, gearToo: true));
        Assert.Equal(1, ChestStock.Take(chest, bag, "$sword@3", 1, leaveOne: true));
        Assert.Equal(3, bag.GetAllItems().Single(x => x.m_shared.m_name == "$sword").m_quality);

        // The reserve flag is stored on the ZDO under the stable hash of ChestReserve.Key.
        Zdo(chest).Set(ChestReserve.Key.GetStableHashCode(), true);
        Assert.Equal(0, ChestStock.Take(chest, bag, "$wood", 1, false));
        Assert.Equal(1, ChestStock.Take(chest, bag, "$wood", 1, false, useReserved: true));

        var theirs = Chest(3, owner: OtherGame, items: [Item("$stone", 5)]);
        // The chest's ZDO belongs to game 99, so this game takes nothing from it.
        Assert.Equal(0, ChestStock.Take(theirs, bag, "$stone", 5, false));
    }

    [Fact]
    public void APutThatDoesNotFitLeavesTheItemWhereItWas()
    {
        var bag = world.Me.GetInventory();
        var stone = Item("$stone", 30);
        bag.AddItem(stone);
        // Puts are given the instance the bag holds, not the one built above.
        stone = bag.GetAllItems().Single();
        var full = Chest(2, items: Enumerable.Range(0, 10).Select(i => Item("$junk" + i, 1)).ToArray());
        var empty = Chest(3);
        // The chest holding ten single junk stacks is expected to have no room for stone.
        Assert.Equal(0, ChestPut.Put(full, bag, stone, 30, false, false));
        // topUpOnly needs an existing stone stack, and the empty chest has none.
        Assert.Equal(0, ChestPut.Put(empty, bag, stone, 30, topUpOnly: true, false));
        Assert.Equal(30, Count(bag, "$stone"));
        Assert.Equal(30, ChestPut.Put(empty, bag, stone, 30, false, false));
        Assert.Equal((0, 30), (Count(bag, "$stone"), Count(empty.GetInventory(), "$stone")));
    }

    [Fact]
    public void AClaimHoldsOwnChestsAndWhatAnotherGameHandsOver()
    {
        var mine = Chest(2);
        var nobodys = Chest(3);
        Zdo(nobodys).SetOwner(0);
        var handed = Chest(4, owner: OtherGame);
        var open = Chest(5, owner: OtherGame);
        Zdo(open).Set(ZDOVars.s_inUse, 1);
        var refused = Chest(6, owner: OtherGame);
        var silent = Chest(7, owner: OtherGame);
        ClaimResult result = null;
        var busyInDone = true;
        Assert.True(ChestClaims.Start(user, [mine, nobodys, handed, open, refused, silent], null, null,
            x => (result, busyInDone) = (x, ChestClaims.Busy), "testing"));
        // A second Start is refused while the first claim is running.
        Assert.False(ChestClaims.Start(user, [mine], null, null, x => { }, "testing"));

        FrameLoop.Run(1);
        // One second in, the claim is still waiting on game 99.
        Assert.Null(result);
        // Game 99 hands one chest over and refuses another; neither opens a window here.
        Zdo(handed).SetOwner(ZNet.GetUID());
        FromGame(OtherGame, handed, "RPC_OpenResponse", true);
        FromGame(OtherGame, refused, "RPC_OpenResponse", false);
        Assert.Null(ChestHooks.OpenChest(InventoryGui.instance));
        // Past AnswerWait, the silent chest counts as NoAnswer; the open chest and the refused one
        // make InUse 2.
        FrameLoop.Run(ChestClaims.AnswerWait + 0.5);
        Assert.Equal([mine, nobodys, handed], result.Held);
        Assert.Equal((2, 1, 0), (result.InUse, result.NoAnswer, result.Gone));
        Assert.False(busyInDone);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void AHeldChestDropsAnotherGamesOpenRequestUntilTheHoldEnds()
    {
        var chest = Chest(2);
        ChestClaims.Hold(chest);
        FromGame(OtherGame, chest, "RPC_RequestOpen", 8L);
        // While held, the open request from game 99 is dropped and this game keeps the chest.
        Assert.True(chest.IsOwner());

        FrameLoop.Run(ChestClaims.HoldFor + 0.5);
        FromGame(OtherGame, chest, "RPC_RequestOpen", 8L);
        // Once HoldFor has passed, the same request hands ownership to game 99.
        Assert.Equal(OtherGame, Zdo(chest).GetOwner());
    }

    [Fact]
    public void AShareIsAnsweredByTheChestsOwnerAndEachRefusalIsToldApart()
    {
        var bag = world.Me.GetInventory();
        Func<bool> reaches = null;
        var send = ChestShare.Send;
        // Requests and replies come round to this game, which stands for game 99, the chest's owner, once they do.
        var handlers = (Dictionary<string, Action<long, object[]>>)typeof(ZRoutedRpc).GetField("m_functions", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(ZRoutedRpc.instance);
        // Take requests arrive as if sent by this game, which is acting as game 99, and only when
        // reaches allows; replies arrive as if sent by game 99.
        ChestShare.Send = (target, name, package) =>
        {
            var asking = name == ChestShare.TakeName;
            if (!asking || reaches()) handlers[name](asking ? ZNet.GetUID() : OtherGame, [new ZPackage(package.GetArray())]);
        };
        // Five of a chest's wood asked of game 99; meanwhile befalls the chest before the request reaches its owner.
        ShareResult Ask(Action<Container> meanwhile, bool lost = false, long player = 7)
        {
            // Each call builds a fresh chest of 20 wood owned by game 99.
            var chest = Chest(2, owner: OtherGame, items: [World.NewItem("Wood", 20)]);
            var take = new ShareTake(chest);
            take.Add("$item_wood", 5);
            reaches = () => { meanwhile?.Invoke(chest); return !lost; };
            return ChestShare.Ask(take, new ChestRules(), new ChestShare.Room(bag), player);
        }
        // Makes this game the owner, as though game 99 now held the chest when the request
        // arrives.
        void Handed(Container chest) => Zdo(chest).SetOwner(ZNet.GetUID());
        try
        {
            FrameLoop.Run(0.1);
            // With no meanwhile, the chest is still owned by 99 when the request comes round,
            // which is reported as ChestMoved.
            Assert.Equal(ShareStatus.ChestMoved, Ask(null).Status);
            Assert.Equal(ShareStatus.Refused, Ask(Handed, player: 8).Status);
            Assert.Equal(ShareStatus.ChestGone, Ask(chest => UnityEngine.Object.Destroy(chest.gameObject)).Status);
            // The request is never delivered: Waiting now, NoAnswer after ReplyWait.
            var unanswered = Ask(Handed, lost: true);
            // The bag fills up before the wood comes: it lands at the player's feet.
            var given = Ask(chest =>
            {
                Handed(chest);
                // 32 junk stacks fill the bag, so the 5 wood given are dropped, and the chest
                // keeps 20 − 5 = 15.
                for (var i = 0; i < 32; i++) bag.AddItem(Item("$junk" + i, 1));
            });
            Assert.Equal((ShareStatus.Done, 5, 5, 15), (given.Status, given.GivenOf("$item_wood"), given.Dropped, Count(given.Chest.GetInventory(), "$item_wood")));
            Assert.Equal(0, Count(bag, "$item_wood"));
            Assert.Equal(ShareStatus.Waiting, unanswered.Status);
            FrameLoop.Run(ChestShare.ReplyWait + 0.5);
            Assert.Equal(ShareStatus.NoAnswer, unanswered.Status);
        }
        finally
        {
            // Restoring Send in finally keeps the loop-back out of later tests even when an
            // assertion fails.
            ChestShare.Send = send;
        }
    }
}
