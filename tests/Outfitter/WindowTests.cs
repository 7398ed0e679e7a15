/*
 * Drives the loadout window through the example program's commands and checks its screen text,
 * button states and colours, the stacks held by the player and the chests, and the stored
 * loadouts. xUnit makes a new instance for each test; the constructor builds a new world, makes
 * equips instant, sets the chest and drawer options to Never, and ends by pressing F4, so every
 * test starts with the window open. The helpers read stacks back as prefab x count, find buttons
 * by their labels, and save loadouts through the name box, so each test reads as the clicks a
 * player makes.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using Jotunn.Managers;
using Outfitter;
using Outfitter.Loadouts;
using Outfitter.Window;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Outfitter;

/// <summary>The loadout window's jobs as a player does them through the example's commands: the window, the list,
/// saving, equipping from the chests, sharing and where the loadouts are kept.</summary>
public sealed class WindowTests : IDisposable
{
    readonly World world;

    public WindowTests()
    {
        world = World.Build(Directory.CreateTempSubdirectory().FullName);
        world.LoadPlugins();
        world.Wait(0.1);
        // F4 comes last, after the settings, so every test begins inside the window.
        Run("set EquipTime = Instant", "set LeaveOneInChests = Never", "set DrawerOpens = Never", "key F4");
    }

    public void Dispose() => world.Quit();

    string Run(string line) => Program.Run(world, line);

    /// <summary>
    /// Runs the lines in order and discards what each printed.
    /// </summary>
    void Run(params string[] lines) { foreach (var line in lines) Run(line); }

    /// <summary>
    /// Every text currently shown, joined with newlines.
    /// </summary>
    static string Screen => string.Join("\n", Example.Shown.Texts());

    void Save(string button, string name) => Run("click " + button, "type Name = " + name, "click Save");

    // The player's stacks as prefab x count, in grid order; a worn one marked.
    string Carried() => string.Join(", ", world.Me.GetInventory().GetAllItemsInGridOrder()
        .Select(x => $"{x.m_dropPrefab.name}x{x.m_stack}{(x.m_equipped ? "*" : "")}"));

    string Held(int chest) => string.Join(", ", world.Chests[chest - 1].GetInventory().GetAllItemsInGridOrder().Select(x => $"{x.m_dropPrefab.name}x{x.m_stack}"));

    static Button Button(string label) => Example.Shown.Find(label).GetComponentInParent<Button>();

    static string Help(string label) => Button(label).GetComponent<Tip>().Words();

    /// <summary>
    /// A button counts as lit only if it has an active child named "Outfitter_Lit".
    /// </summary>
    static bool Lit(string label) => Button(label).transform.Find("Outfitter_Lit") is { } frame && frame.gameObject.activeSelf;

    static Color CellColour(int x, int y) => Example.Shown.Find($"cell {x},{y}").GetComponent<Image>().color;

    // The window as a player starts from: Now (what Ann carries and wears) and Bare (nothing).
    void NowAndBare()
    {
        // Now records everything carried and worn, and Bare records nothing.
        Save("Save new", "Now");
        Save("New empty", "Bare");
    }

    [Fact]
    public void TheKeyOpensAndClosesEscShutsAPopUpFirstAndTheGameGetsNoInputMeanwhile()
    {
        Assert.Contains("Save new", Screen);
        // While the window is open, the game gets no input.
        Assert.True(GUIManager.IsInputBlocked);
        Run("click Save new");
        // The first Escape closes only the pop-up and leaves the window open.
        Run("key Escape");
        Assert.DoesNotContain("Save a new loadout", Screen);
        Assert.Contains("Save new", Screen);
        Run("key Escape");
        Assert.DoesNotContain("Save new", Screen);
        Assert.False(GUIManager.IsInputBlocked);
        // Ctrl+F4 is not the window key, so the window stays closed.
        Run("key Ctrl+F4");
        Assert.DoesNotContain("Save new", Screen);
        Run("key F4");
        Assert.Contains("Save new", Screen);
        Run("key F4");
        Assert.False(GUIManager.IsInputBlocked);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void TheListPicksALoadoutWhoseGridShowsCountsAndWornMarks()
    {
        Assert.Contains("No loadouts yet", Screen);
        NowAndBare();
        Assert.Contains("[Now / worn]", Screen);
        // Stack counts such as [20] show only once a loadout has been picked.
        Assert.DoesNotContain("[20]", Screen);
        Run("click Now");
        Assert.Contains("[20]", Screen);
        Assert.Equal(Ui.CellWorn, CellColour(0, 0));   // the sword, in the right hand
        Assert.Equal(Ui.Cell, CellColour(4, 0));       // the torch, carried
        Run("click Bare");
        Assert.Equal(Ui.Cell, CellColour(0, 0));
    }

    [Fact]
    public void SaveNewTakesEverythingOrOnlyTheCellsPickedByKeyOrInTheWindow()
    {
        Save("Save new", "All");
        Assert.Contains("All is saved: 9 items.", Screen);
        // With a chest open, holding Right Alt picks cells 0,0 and 7,0; the window then picks cell
        // 2,0, making three.
        Run("key F4", "open chest 1", "hold RightAlt", "click inventory cell 0,0", "click inventory cell 7,0", "release RightAlt", "close", "key F4");
        Run("click Show my inventory", "click Highlight cells", "click my cell 2,0");
        Save("Save new", "Picked");
        Assert.Contains("Picked is saved: 3 items.", Screen);
        Assert.Equal(new[] { "SwordIron", "HelmetBronze", "Honey" }, Store.Find(Store.All[1].Id).Items.Select(x => x.Prefab));
        // With SaveOnlyPicked off the picks are ignored, and all nine items are saved again.
        Run("set SaveOnlyPicked = false");
        Save("Save new", "All again");
        Assert.Contains("All again is saved: 9 items.", Screen);
    }

    [Fact]
    public void NewEmptyRenameDeleteAfterAskingAndReorder()
    {
        NowAndBare();
        Assert.Contains("Bare is made", Screen);
        Assert.Empty(Store.All[1].Items);
        Run("click Rename", "type Name = Naked", "click Save");
        // Up moves the picked loadout, Naked, above Now.
        Run("click Up");
        Assert.Equal(new[] { "Naked", "Now" }, Store.All.Select(x => x.Name));
        Run("click Delete");
        Assert.Contains("Delete Naked? Its items stay where they are.", Screen);
        Run("click Cancel");
        Assert.Equal(2, Store.All.Count);
        Run("click Delete", "click Delete it");
        Assert.Contains("Naked is deleted.", Screen);
        Assert.Equal(new[] { "Now" }, Store.All.Select(x => x.Name));
    }

    [Fact]
    public void EachModeTakesFromTheNearChestsAndPutsAwayByTheRules()
    {
        NowAndBare();
        // With PutAnyChest off, stacks only go to chests that already hold their kind.
        Run("set PutAnyChest = false");
        // Fully replace is the mode lit by default.
        Assert.True(Lit("Fully replace"));
        Run("click Equip");
        // Each stack goes where its kind is held; what no chest holds stays with Ann, taken off.
        Assert.Contains("Bare on: 25 put away, 7 stayed with you (no chest took them).", Screen);
        // The seven stacks left over are carried but no longer worn.
        Assert.Equal("SwordIronx1, ShieldWoodx1, HelmetBronzex1, ArmorBronzeChestx1, Torchx1, Hammerx1, Honeyx10", Carried());
        Assert.Equal("Woodx50, Stonex40, Resinx10", Held(1));
        // Once any chest may take stacks, everything is put away.
        Run("set PutAnyChest = true", "click Equip");
        Assert.Equal("", Carried());

        Run("click Now", "click Swap gear only", "click Equip");
        Assert.Equal("SwordIronx1*, ShieldWoodx1*, HelmetBronzex1*, ArmorBronzeChestx1*, Torchx1, Hammerx1", Carried());
        Run("click Swap gear, add the rest", "click Equip");
        Assert.Contains("CookedMeatx5, Honeyx10, Woodx20", Carried());
        // Chest 4 is beyond the range and is neither taken from nor filled.
        Assert.Equal("Clubx1, TrophyBoarx3", Held(4));   // the far chest is left alone

        // Without asking, the settings' mode.
        Run("set AskMode = false", "set Mode = SwapGearOnly", "click Bare");
        Assert.DoesNotContain("Swap gear only", Screen);
        Run("click Equip");
        Assert.Equal("Torchx1, Hammerx1, CookedMeatx5, Honeyx10, Woodx20", Carried());
    }

    [Fact]
    public void MissingItemsAskOrCancelAndConfirmAsksFirst()
    {
        Run("give Club");
        Save("Save new", "Club");
        var club = world.Me.GetInventory().GetAllItems().Single(x => x.m_dropPrefab.name == "Club");
        // The club is taken out of the inventory, and no chest holds one.
        world.Me.GetInventory().RemoveItem(club);
        var before = Carried();
        Run("click Equip");
        Assert.Contains("Club: not put on, missing Club: none nearby.", Screen);
        // Missing = Ask turns the refusal into a question.
        Run("set Missing = Ask", "click Equip");
        Assert.Contains("Some of Club isn't in the chests nearby:", Screen);
        Run("click Cancel");
        Assert.Equal(before, Carried());
        // Confirm asks again before anything moves, so the inventory is still unchanged.
        Run("set Confirm = true", "click Equip", "click Equip what's here");
        Assert.Contains("Put Club on? 0 items come from chests, 0 items of yours go away.", Screen);
        Assert.Equal(before, Carried());
        Run("click Equip");   // the confirm question's
        Assert.Contains("Club on: 1 missing (Club: none nearby).", Screen);
    }

    [Fact]
    public void TheGamesOwnEquipTimeTakesAWhileAndADetailedResultSaysEachPart()
    {
        NowAndBare();
        // TheGamesOwn equip time makes the equip take game time, and a Detailed result is written
        // to the log.
        Run("click Equip", "click Now", "set EquipTime = TheGamesOwn", "set Result = Detailed", "click Equip");
        Assert.DoesNotContain(world.Me.GetInventory().GetAllItems(), x => x.m_equipped);
        // Nothing was equipped straight away; after 12 s all four pieces are worn.
        world.Wait(12);
        Assert.Equal(4, world.Me.GetInventory().GetAllItems().Count(x => x.m_equipped));
        lock (ManualLogSource.Written) Assert.Contains(ManualLogSource.Written, x => x.Contains("] Now on: "));
    }

    [Fact]
    public void FoodSlotsAreFilledAtTheEquip()
    {
        Save("New empty", "Meal");
        // Cell 0,0 becomes a food slot, and the equip fills it with ten magecaps.
        Run("click cell 0,0", "click Make a food slot", "click Equip");
        Assert.Equal("MushroomMagecapx10", Carried());
    }

    [Fact]
    public void FavouritesGoTooIsTheLoadoutsOwnSwitch()
    {
        // Honey is marked as a favourite before the loadouts are saved.
        global::DrareVex.ItemMarks.Favorites.List.Toggle("$item_honey");
        NowAndBare();
        // Favourites go too starts lit, and clicking it turns it off for that loadout only.
        Assert.True(Lit("Favourites go too"));
        Run("click Favourites go too");
        Assert.False(Lit("Favourites go too"));
        Assert.False(Store.Find(Store.All[1].Id).FavouritesGo);
        Run("click Equip");
        // With the switch off, the favourite honey stays with the player through Bare's equip.
        Assert.Equal("Honeyx10", Carried());
        Run("click Favourites go too", "click Equip");
        Assert.Equal("", Carried());
    }

    [Fact]
    public void TheWeightLineSaysWhatYoudCarryRedWhenOver()
    {
        NowAndBare();
        // The weight line updates after a short delay; 1.1 s covers it.
        Run("click Bare", "wait 1.1");
        Assert.Contains("After the equip: 0 of 300 carried.", Screen);
        Run("give Stone 1000", "click Now", "click Swap gear only", "wait 1.1");
        // The weight line is drawn in Ui.Bad when the total, here 530, exceeds the 300 limit.
        Assert.Contains("After the equip: 530 of 300 carried, over your carry weight.", Screen);
        Assert.Equal(Ui.Bad, Example.Shown.Find("After the equip").GetComponent<UnityEngine.UI.Text>().color);
    }

    [Fact]
    public void ShareCodesAndTextGoToTheClipboardAndPasteAsNewLoadouts()
    {
        Save("Save new", "Now");
        Run("click Copy code");
        Assert.StartsWith(ShareCode.Prefix, GUIUtility.systemCopyBuffer);
        Run("click Paste code");
        Assert.Contains("Now is pasted as a new loadout.", Screen);
        // The clipboard command sets the clipboard text; text without the code prefix is refused.
        Run("clipboard = hello", "click Paste code");
        Assert.Contains("that isn't an Outfitter code", Screen);

        Run("click Copy as text");
        Assert.StartsWith(LoadoutText.Header + "\n", GUIUtility.systemCopyBuffer);
        Run("click Paste text");
        Assert.Contains("1 loadout is pasted.", Screen);
        // Every paste makes new ids, so the three loadouts stay distinct.
        Assert.Equal(3, Store.All.Select(x => x.Id).Distinct().Count());
        Assert.Equal(9, Store.All[2].Items.Count);
        // In the command, \n and \t become a newline and a tab; the version 9 header is refused
        // and nothing is added.
        Run("clipboard = outfitter 9\\nL\\tabcdefgh\\t7\\tX\\tAnn", "click Paste text");
        Assert.Contains("Those loadouts are from a newer Outfitter", Screen);
        Assert.Equal(3, Store.All.Count);
    }

    [Fact]
    public void LoadoutsAreKeptWithTheCharacterOrInAFileReadAgainWhenItChanges()
    {
        Save("Save new", "Mine");
        // By default loadouts are kept in the character's custom data under Store.Key, as
        // tab-separated text.
        Assert.Contains("\tMine\t", world.Me.m_customData[Store.Key]);
        var file = Path.Combine(BepInEx.Paths.ConfigPath, Store.FileName);
        Run("set KeptWhere = OnThisPC");
        Assert.DoesNotContain("[Mine]", Screen);
        Save("New empty", "Here");
        Assert.Contains("\tHere\t", File.ReadAllText(file));

        File.WriteAllText(file, LoadoutText.Header + "\nL\tabcdefgh\t7\tWritten\tAnn\n");
        // Moving the file's write time ahead marks it as changed; within two seconds it is read
        // again.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(5));
        Run("wait 2");
        Assert.Contains("[Written]", Screen);

        // An unreadable file shows nothing and is never written over; Save new says why.
        File.WriteAllText(file, "outfitter 9\nL\tabcdefgh\t7\tNewer\tAnn\n");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(10));
        Run("wait 2");
        Assert.DoesNotContain("[Newer]", Screen);
        // An unreadable file disables Save new, and its tip says why.
        Assert.False(Button("Save new").interactable);
        Assert.Contains("saved by a newer Outfitter", Help("Save new"));
        // The unreadable file keeps its contents.
        Assert.Contains("Newer", File.ReadAllText(file));
    }

    [Fact]
    public void LoadoutsKeptWithTheCharacterAreThereInTheNextRun()
    {
        Save("Save new", "Kit");
        world.Quit();
        // The next world is built on the same root, so the character data saved there is read
        // again.
        var next = World.Build(BepInEx.Paths.BepInExRootPath);
        next.LoadPlugins();
        Program.Run(next, "key F4");
        Assert.Contains("[Kit / worn]", Screen);
        next.Quit();
    }

    [Fact]
    public void TheStoreRefusesPastItsLimitWithTheReason()
    {
        // Fills the store to one below the limit.
        var many = Enumerable.Range(0, Store.MaxLoadouts - 1).Select(i => new Loadout { Id = Store.NewId(), Name = "L" + i });
        world.Me.m_customData[Store.Key] = LoadoutText.Write(many);
        // Switching away and back makes the store read the character data again.
        Run("set KeptWhere = OnThisPC", "set KeptWhere = WithTheCharacter");   // read again
        Run("clipboard = " + LoadoutText.Write(new[] { new Loadout { Id = "abcdefgh", Name = "A" }, new Loadout { Id = "bcdefghi", Name = "B" } })
            .Replace("\n", "\\n").Replace("\t", "\\t"));
        Run("click Paste text");
        // Pasting two would go one past the limit, so the paste is refused, Save new is disabled,
        // and the reason is given.
        Assert.Contains(Store.FullWords, Screen);
        Assert.False(Button("Save new").interactable);
        Assert.Equal(Store.FullWords, Help("Save new"));
    }
}
