/*
 * Tests for editing a loadout's grid in the example world. Each test sends text commands through
 * Program.Run, such as hover, click, drag, type, wheel, set and key, the way a player uses the
 * window. It then checks the window's shown texts or the saved loadout in Store. Cell and At read
 * the same cell from those two sides: the line the window shows for it, and the stored
 * LoadoutItem.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Outfitter;
using Outfitter.Loadouts;
using UnityEngine;
using Xunit;

namespace Tests.Outfitter;

/// <summary>A loadout's cells edited in the window as a player does: drops from the drawer and My inventory, moves,
/// counts, worn and displayed, food slots and their rules, highlighted cells copied into another loadout.</summary>
public sealed class GridEditTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each Fact, so every test gets its own world, and Dispose
    /// quits it.
    /// </summary>
    readonly World world;

    public GridEditTests()
    {
        // A fresh temporary folder keeps one test's saved files out of the next test's world.
        world = World.Build(Directory.CreateTempSubdirectory().FullName);
        world.LoadPlugins();
        world.Wait(0.1);
        // The drawer is kept shut when the window opens, so each test opens "Show nearby items" or
        // "Show my inventory" itself when it needs one.
        Run("set DrawerOpens = Never");
        // F4 opens the window before any test clicks in it.
        Run("key F4");
    }

    public void Dispose() => world.Quit();

    /// <summary>
    /// Most tests ignore the returned text and read the screen instead.
    /// </summary>
    string Run(string line) => Program.Run(world, line);

    /// <summary>
    /// Joining every shown text with newlines lets Assert.Contains find a phrase inside any one of
    /// them.
    /// </summary>
    string Screen() => string.Join("\n", Example.Shown.Texts());

    // The window's line for a cell: what it holds, how many and where.
    string Cell(string cell)
    {
        Run("hover " + cell);
        Run("show");
        return Example.Shown.Texts().FirstOrDefault(x => x.Contains(": hotbar") || x.Contains(" up, column") || x.Contains("the bottom row")) ?? "";
    }

    /// <summary>
    /// Keeps only texts that are exactly one of the three food names, in the order shown, so a test
    /// can check how the food list is sorted.
    /// </summary>
    string[] Foods() => Example.Shown.Texts().Where(x => x is "Cooked meat" or "Honey" or "Magecap").ToArray();

    /// <summary>
    /// "Save new" saves what the player carries: A's cells mirror the inventory, with the helmet at
    /// 2,0 and honey at 7,0. "New empty" starts with no cells.
    /// </summary>
    void Loadout(string name, bool empty = false)
    {
        Run(empty ? "click New empty" : "click Save new");
        Run("type Name = " + name);
        Run("click Save");
    }

    /// <summary>
    /// Single throws unless exactly one loadout has the name. The local player's shape maps x,y
    /// onto the loadout's cells.
    /// </summary>
    static LoadoutItem At(string name, int x, int y) =>
        LoadoutEdit.At(Store.All.Single(l => l.Name == name), GameHooks.Shape(Player.m_localPlayer), x, y);

    [Fact]
    public void ADrawerItemDroppedOnACellComesAsAFullStack()
    {
        Loadout("B", empty: true);
        Run("click Show nearby items");
        Run("drag item Stone > cell 5,2");
        // The x of "cell x,y" counts columns from 0, and y counts rows: 0 is the hotbar and 3 the
        // bottom row. So 5,2 reads "1 row up, column 6", and 0,1 reads "2 rows up, column 1".
        Assert.Equal("Stone x50: 1 row up, column 6.", Cell("cell 5,2"));
    }

    [Fact]
    public void ADraggedStackAndGearComeAsTheSettingsSay()
    {
        Loadout("B", empty: true);
        Run("click Show nearby items");
        // With StackDragged at One, the wood comes as a single piece and its line shows no count.
        Run("set StackDragged = One");
        Run("drag item Wood > cell 1,1");
        // WhatTheChestsHold takes the count from the chests, so stone arrives as 39 here rather
        // than a full 50.
        Run("set StackDragged = WhatTheChestsHold");
        Run("drag item Stone > cell 2,1");
        Run("drag item Bronze axe > cell 3,1");
        // The axe dragged before this change arrived worn. The leggings dragged after it do not.
        Run("set GearDragged = Never");
        Run("drag item Bronze plate leggings > cell 4,1");
        Assert.Equal("Wood: 2 rows up, column 2.", Cell("cell 1,1"));
        Assert.Equal("Stone x39: 2 rows up, column 3.", Cell("cell 2,1"));
        Assert.Equal("Bronze axe: 2 rows up, column 4, worn (RightHand).", Cell("cell 3,1"));
        Assert.Equal("Bronze plate leggings: 2 rows up, column 5.", Cell("cell 4,1"));
    }

    [Fact]
    public void AnInventoryCellDroppedPutsThatVeryItemIn()
    {
        Loadout("B", empty: true);
        Run("click Show my inventory");
        // A cell from My inventory brings that item, worn as the player has it. Only one cell of B
        // is written.
        Run("drag my cell 2,0 > cell 4,2");
        Assert.Equal("Bronze helmet: 1 row up, column 5, worn (Helmet).", Cell("cell 4,2"));
        Assert.Single(Store.All.Single(l => l.Name == "B").Items);
    }

    [Fact]
    public void CellsMoveSwapAndADragOutTakesOneOut()
    {
        Loadout("A");
        // Dragging onto an empty cell moves the stack there.
        Run("drag cell 0,1 > cell 5,2");
        Assert.Equal("Wood x20: 1 row up, column 6.", Cell("cell 5,2"));
        // Dragging onto a taken cell swaps the two, so the sword lands on 5,2.
        Run("drag cell 5,2 > cell 0,0");
        Assert.Equal("Wood x20: hotbar 1.", Cell("cell 0,0"));
        Assert.Equal("Iron sword: 1 row up, column 6, worn (RightHand).", Cell("cell 5,2"));
        // Dropping a cell onto the window outside the grid removes it: nine cells become eight.
        Run("drag cell 5,2 > Outfitter");
        Assert.Equal("", Cell("cell 5,2"));
        Assert.Null(At("A", 5, 2));
        Assert.Equal(8, Store.All.Single().Items.Count);
    }

    [Fact]
    public void ADrawerClickFillsTheFirstFreeCellOnlyWhileSetSo()
    {
        Loadout("B", empty: true);
        Run("click Show nearby items");
        // A drawer click puts the axe in hotbar 1. The stone goes to the bottom row's first
        // column, not to the free hotbar cell 1,0.
        Run("click item Bronze axe");
        Run("click item Stone");
        Assert.Equal("Bronze axe: hotbar 1, worn (RightHand).", Cell("cell 0,0"));
        Assert.Equal("Stone x50: the bottom row, column 1.", Cell("cell 0,3"));
        // With DrawerClick at Nothing, clicking Wood adds no cell, so B still holds two.
        Run("set DrawerClick = Nothing");
        Run("click item Wood");
        Assert.Equal(2, Store.All.Single().Items.Count);
    }

    [Fact]
    public void CountsChangeByTheWheelAndTheBoxUpToAStack()
    {
        Loadout("A");
        // Wheel 1 adds one to the count: 20 becomes 21.
        Run("wheel 1 cell 0,1");
        Assert.Equal("Wood x21: 2 rows up, column 1.", Cell("cell 0,1"));
        Run("type Count = 3");
        Assert.Equal("Wood x3: 2 rows up, column 1.", Cell("cell 0,1"));
        // The Count box is capped at one stack, so 999 becomes 50.
        Run("type Count = 999");
        Assert.Equal("Wood x50: 2 rows up, column 1.", Cell("cell 0,1"));
        // One sword stays one.
        Run("wheel 1 cell 0,0");
        Assert.Equal(1, At("A", 0, 0).Count);
    }

    [Fact]
    public void WornAndDisplayedSwitchOnTheCellPicked()
    {
        Loadout("A");
        Run("click cell 2,0");
        // The helmet was saved as worn, so the first click takes Worn off and the second puts it
        // back. Displayed is a separate switch and stays true.
        Run("click Worn");
        Assert.Equal("Bronze helmet: hotbar 3.", Cell("cell 2,0"));
        Run("click Worn");
        Assert.Equal("Bronze helmet: hotbar 3, worn (Helmet).", Cell("cell 2,0"));
        Assert.True(At("A", 2, 0).Displayed);
        Run("click Displayed");
        Assert.False(At("A", 2, 0).Displayed);
        // Wood is nothing to wear.
        Run("click cell 0,1");
        Run("click Worn");
        Assert.Contains("That isn't something to wear or hold.", Screen());
    }

    [Fact]
    public void AFoodSlotIsMadeAndItsRuleEditedInTheFoodPanel()
    {
        Loadout("B", empty: true);
        Run("click Show nearby items");
        // The food slot is made on the empty cell 3,3. Its first rule reads as the line asserted
        // next.
        Run("click cell 3,3");
        Run("click Make a food slot");
        Assert.Contains("B: Any food, most in all, its stat first.", Screen());
        // The three boxes and two clicks give Health 20 to 40, Eitr 5 or more, and a rule that
        // prefers the least Stamina.
        Run("type Health = 20");
        Run("type any #2 = 40");
        Run("type Eitr = 5");
        Run("click Least");
        Run("click Stamina #1");
        Assert.Contains("B: Health 20 to 40, Eitr 5 or more, least Stamina, its stat first.", Screen());
        Assert.Contains("Now: Magecap would fill it.", Screen());
        // The list sorted by a stat: Eitr, the most first, then the least.
        Run("click Eitr #2");
        Assert.Equal(new[] { "Magecap", "Cooked meat", "Honey" }, Foods());
        Run("click Eitr #2");
        Assert.Equal(new[] { "Cooked meat", "Honey", "Magecap" }, Foods());
        // The rule switches to a list of ticked foods. Amount makes a whole count come first, and
        // the "Now" line changes from Magecap to Honey.
        Run("click From a list");
        Run("click Honey");
        Run("click Magecap");
        Run("click Amount");
        Assert.Contains("B: Honey or Magecap, least in all, a whole count first.", Screen());
        Assert.Contains("Now: Honey would fill it.", Screen());
        // Done closes the food panel and the drawer shows nearby items again.
        Run("click Done");
        Assert.DoesNotContain("Food slot", Example.Shown.Texts());
        Assert.Contains("Nearby items", Example.Shown.Texts());
        // The window shows display names, but the rule stores prefab names, so Magecap is kept as
        // MushroomMagecap.
        Assert.Equal(new[] { "Honey", "MushroomMagecap" }, At("B", 3, 3).Food.Foods);
    }

    [Fact]
    public void OnlyAnEmptyCellOrAFoodNoOtherCellHoldsBecomesAFoodSlot()
    {
        Loadout("A");
        Run("click cell 0,1");
        Run("click Make a food slot");
        Assert.Contains("Only an empty cell or a food can become a food slot.", Screen());
        Run("click Show my inventory");
        // The cooked meat from My inventory goes to 4,1. Cell 6,0 already holds cooked meat, so
        // that food is now in two cells.
        Run("drag my cell 6,0 > cell 4,1");
        Run("click cell 6,0");
        Run("click Make a food slot");
        Assert.Contains("Another cell of this loadout holds this food too", Screen());
        // Once the other cell holding cooked meat is removed, 6,0 can become a slot. It keeps its
        // count of 5.
        Run("drag cell 4,1 > Outfitter");
        Run("click cell 6,0");
        Run("click Make a food slot");
        Assert.Contains("A: Cooked meat, most in all, its stat first.", Screen());
        Assert.Equal(5, At("A", 6, 0).Count);
    }

    [Fact]
    public void HighlightedCellsAreCopiedAndPastedIntoAnotherLoadout()
    {
        Loadout("A");
        // While highlight mode is on, clicks on cells highlight them instead of picking them.
        Run("click Highlight cells");
        Run("click cell 0,0");
        Run("click cell 0,1");
        Run("click Copy cells");
        Assert.Contains("2 cells are copied from A: Paste puts them into a loadout.", Screen());
        Run("click Highlight cells");
        Loadout("C", empty: true);
        // Paste puts each copied cell at the same place it had in A.
        Run("click Paste");
        Assert.Equal("Iron sword: hotbar 1, worn (RightHand).", Cell("cell 0,0"));
        Assert.Equal("Wood x20: 2 rows up, column 1.", Cell("cell 0,1"));
        // Pasted again, the taken cells send them to free ones; with no room nothing changes.
        Run("click Paste");
        Assert.Equal(4, Store.All.Single(l => l.Name == "C").Items.Count);
        for (var i = 0; i < 15; i++) Run("click Paste");
        Assert.Contains("No room in C: pasting needs 2 more free cells. Nothing changed.", Screen());
        Assert.Equal(32, Store.All.Single(l => l.Name == "C").Items.Count);
    }

    [Fact]
    public void WithNoLoadoutCellsHighlightedCopyTakesTheInventoryCellsHighlighted()
    {
        // Cells highlighted in My inventory are copied when no loadout cell is highlighted. They
        // paste at the inventory's own places, so the helmet goes to 2,0 and the honey to 7,0.
        Loadout("A");
        Run("click Show my inventory");
        Run("click Highlight cells");
        Run("click my cell 2,0");
        Run("click my cell 7,0");
        Run("click Highlight cells");
        Run("click Copy cells");
        Assert.Contains("2 cells are copied from your inventory", Screen());
        Loadout("C", empty: true);
        Run("click Paste");
        Assert.Equal("Bronze helmet: hotbar 3, worn (Helmet).", Cell("cell 2,0"));
        Assert.Equal("Honey x10: hotbar 8.", Cell("cell 7,0"));
    }
}
