/*
 * Each test builds a world and sets DrawerOpens to Never, so the window opens with no side panel,
 * then drives it with key, click, hover, type and wait commands. Screen re-shows the window and
 * joins every shown text. Results cuts those texts down to the nearby items' headings and their
 * cells' numbers joined by bars, so one string checks a whole filtered, grouped and sorted list.
 * Some steps wait in world time because the filter and the hover help take effect only after a
 * delay.
 */
using System;
using System.IO;
using System.Linq;
using DrareVex.ItemMarks;
using Example;
using Xunit;

namespace Tests.Outfitter;

/// <summary>The panels beside the window: the nearby items (what the chests in range and you hold, filtered, picked,
/// grouped and sorted), my inventory, which one opens first, and the help shown on resting over a button.</summary>
public sealed class SidePanelTests : IDisposable
{
    readonly World world;

    public SidePanelTests()
    {
        world = World.Build(Directory.CreateTempSubdirectory().FullName);
        world.LoadPlugins();
        world.Wait(0.1);
        // Each test then starts with no panel open and opens the one it checks.
        Run("set DrawerOpens = Never");
    }

    public void Dispose() => world.Quit();

    string Run(string line) => Program.Run(world, line);

    string Screen()
    {
        // Runs show before reading, so the texts follow the latest command.
        Run("show");
        return string.Join("\n", Example.Shown.Texts());
    }

    // The nearby items' headings and counts, between the results' title and the hover line.
    string Results()
    {
        var texts = Example.Shown.Texts();
        // The start is the first text shaped as a title, two spaces, a count and item or items,
        // such as All  20 items; FindIndex gives -1 when none matches, and Skip(-1) then keeps
        // every text.
        var from = texts.FindIndex(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"^\w.*  \d+ items?$"));
        // Stops at the drag hint or a hover line, drops bracketed texts unless the second
        // character is a digit, drops the Group and Sort labels and strips brackets, giving e.g.
        // All  5 items|Weapons  1|1|Armour  4|1|1|1|1.
        return string.Join("|", texts.Skip(from).TakeWhile(x => !x.StartsWith("Drag an item") && !x.Contains(" in the chests nearby"))
            .Where(x => !x.StartsWith('[') || char.IsDigit(x[1])).Where(x => x is not ("Group" or "Sort")).Select(x => x.Trim('[', ']')));
    }

    [Fact]
    public void NearbyItemsListWhatTheChestsInRangeAndYouHold()
    {
        Run("key F4");
        Run("click Show nearby items");
        var screen = Screen();
        // Three chests within 150 m are counted, and no Club appears in the list.
        Assert.Contains("From 3 chests within 150 m (one of each stays in each), and what you carry.", screen);
        Assert.Contains("All  20 items", screen);
        Assert.DoesNotContain("item Club", screen);
        Run("hover item Wood");
        screen = Screen();
        // Wood in the chests splits into 29 offered and 1 kept back, since one stays in each
        // chest, beside the 20 carried.
        Assert.Contains("Wood: 29 in the chests nearby (and 1 kept: one stays in each chest), 20 with you", screen);
        Assert.Contains("Materials › Material · Other", screen);
        Run("hover");
        Assert.Contains("Drag an item onto a cell of the loadout.", Screen());
    }

    [Fact]
    public void TheFilterTheRailsPicksGroupsAndSortsNarrowAndOrderTheItems()
    {
        Run("key F4");
        Run("click Show nearby items");
        Run("type Filter = bronze");
        // Waits so the typed filter has taken effect before the results are read.
        Run("wait 0.3");
        // Bronze leaves 5 items: a Weapons heading with one cell and an Armour heading with four,
        // each cell showing 1.
        Assert.Equal("All  5 items|Weapons  1|1|Armour  4|1|1|1|1", Results());
        Run("click \"bronze\" ×");
        Run("click Food");
        Assert.Equal("Food  3 items|Consumable  3|14|10|9", Results());
        Run("click Show All ×");
        Run("click With you");
        // With you lists only carried stacks: Materials holds one cell of 49, and each heading is
        // followed by its cells' counts.
        Assert.Equal("With you  9 items|Materials  1|49|Food  2|14|10|Weapons  2|1|1|Armour  2|1|1|Tools  2|1|1", Results());
        Run("click All");
        Run("click Automatic");
        Run("click Biome");
        // Grouping by Biome puts all 20 items under a single Other heading.
        Assert.StartsWith("All  20 items|Other  20|", Results());
        Run("click Food");
        Run("click Biome");
        Run("click Automatic");
        Run("click Progression");
        Run("click Health");
        Run("show");
        // Sorted by health, each corner shows it: cooked meat 30, magecap 25, honey 8.
        Assert.Equal("Food  3 items|Consumable  3|30|14|25|9|8|10", Results());
    }

    [Fact]
    public void FavouritesComeFirstUnlessThatIsUnticked()
    {
        // The favourites list is shared beyond this world, so the finally block toggles stone
        // again to leave the list as it began.
        Favorites.List.Toggle("$item_stone");
        try
        {
            Run("key F4");
            Run("click Show nearby items");
            Run("wait 1.1");
            // Stone, with 39, is listed alone under Favourites ahead of the Materials heading.
            Assert.StartsWith("All  20 items|Favourites  1|39|Materials  2", Results());
            Run("click * First");
            // Unticking * First folds the favourite back into Materials, which grows to 3.
            Assert.StartsWith("All  20 items|Materials  3", Results());
            Run("click Favourites");
            Assert.Equal("Favourites  1 item|Materials  1|39", Results());
        }
        finally { Favorites.List.Toggle("$item_stone"); }
    }

    [Fact]
    public void MyInventoryHighlightsAllAndSaysWhatACellHolds()
    {
        Run("key F4");
        Run("click Show my inventory");
        // Highlight all marks every carried cell, 9 here, and the loadout saved next reports 9
        // items.
        Run("click Highlight all");
        Run("hover my cell 2,0");
        Assert.Contains("Bronze helmet, worn, highlighted", Screen());
        Run("hover");
        Assert.Contains("9 cells highlighted.", Screen());
        Run("click Save new");
        Run("type Name = Picked");
        Run("click Save");
        Assert.Contains("Picked is saved: 9 items.", Screen());
    }

    [Fact]
    public void TheSettingChoosesThePanelTheWindowOpensWith()
    {
        // Sets the opening rule, opens the window, reads which panel title shows, and closes it so
        // the next call starts closed.
        string Opens(string setting)
        {
            Run("set DrawerOpens = " + setting);
            Run("key F4");
            var texts = Example.Shown.Texts();
            Run("key F4");
            return texts.Contains("Nearby items") ? "drawer" : texts.Contains("My inventory") ? "inventory" : "none";
        }
        Assert.Equal("drawer", Opens("Always"));
        Assert.Equal("inventory", Opens("AlwaysMyInventory"));
        Assert.Equal("none", Opens("Never"));
        // For AsILeftIt, my inventory was the panel open when the window last closed, so it opens
        // again.
        Run("key F4");
        Run("click Show my inventory");
        Run("key F4");
        Assert.Equal("inventory", Opens("AsILeftIt"));
        // Turning the drawer off removes its button, and then even Always opens no panel.
        Run("set Drawer = false");
        Assert.DoesNotContain("[Show nearby items]", Screen());
        Assert.Equal("none", Opens("Always"));
    }

    [Fact]
    public void AButtonsHelpShowsAfterThePointerRestsOnIt()
    {
        const string help = "Puts the loadout picked on, from the chests nearby.";
        Run("key F4");
        // Help shows only after the pointer rests half a second, goes when the pointer leaves, and
        // never shows with HoverHelp off.
        Run("hover Equip");
        Assert.DoesNotContain(help, Screen());
        Run("wait 0.5");
        Assert.Contains(help, Screen());
        Run("hover");
        Assert.DoesNotContain(help, Screen());
        Run("set HoverHelp = false");
        Run("hover Equip");
        Run("wait 0.5");
        Assert.DoesNotContain(help, Screen());
    }
}
