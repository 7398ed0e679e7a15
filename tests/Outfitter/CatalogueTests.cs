using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DrareVex.Catalogue;
using DrareVex.ItemMarks;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests.Outfitter;

/// <summary>The item catalogue, pick setups and item marks over an item catalogue in the example's world.</summary>
public sealed class CatalogueTests : IDisposable
{
    readonly World world = World.Build(Directory.CreateTempSubdirectory().FullName);
    readonly ObjectDB db;

    public CatalogueTests()
    {
        db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Item("SwordIron", "$item_sword_iron", ItemType.OneHandedWeapon);
        Item("Club", "$item_club", ItemType.OneHandedWeapon);
        Item("HelmetBronze", "$item_helmet_bronze", ItemType.Helmet);
        Item("ArmorBronzeChest", "$item_chest_bronze", ItemType.Chest);
        Item("Wood", "$item_wood", ItemType.Material, stack: 50);
        Item("CookedMeat", "$item_cookedmeat", ItemType.Consumable, health: 30, stamina: 10);
        Item("Honey", "$item_honey", ItemType.Consumable, health: 8, stamina: 35);
        Item("Oddity", "$item_odd", ItemType.Misc);
    }

    public void Dispose() => world.Quit();

    void Item(string prefab, string name, ItemType type, int stack = 1, float health = 0, float stamina = 0)
    {
        var go = new GameObject(prefab);
        FrameLoop.Asset(go);
        go.AddComponent<ItemDrop>().m_itemData.m_shared = new()
            { m_name = name, m_itemType = type, m_maxStackSize = stack, m_food = health, m_foodStamina = stamina };
        db.m_items.Add(go);
    }

    static Listing Listed(string name, string shared) => Listings.Item(Shelf.Take, shared + "@1", name, shared, null, "", 1);

    List<Listing> All() => new()
    {
        Listed("Cooked meat", "$item_cookedmeat"), Listed("Iron sword", "$item_sword_iron"), Listed("Bronze helmet", "$item_helmet_bronze"),
        Listed("Bronze plate", "$item_chest_bronze"), Listed("Wood", "$item_wood"), Listed("Honey", "$item_honey"), Listed("Oddity", "$item_odd"),
    };

    [Fact]
    public void APickSetupIsReadWrittenAndFitsItemsByTheirFamilies()
    {
        const string text = "picks1|+f:Weapons|+m:Armour/Helmet|-i:$item_club";
        var picks = ItemPicks.Parse(text);
        Assert.Equal(text, picks.Text());
        Assert.Equal((2, 0, 3, 0, 0), (picks.Fit("$item_sword_iron"), picks.Fit("$item_club"), picks.Fit("$item_helmet_bronze"),
            picks.Fit("$item_chest_bronze"), picks.Fit("$item_wood")));

        // The game names no biomes: a biome filter leaves only the single items taken.
        Assert.True(picks.Add(ItemPick.OfItem("$item_wood")) && picks.AddBiome("Meadows"));
        Assert.Equal((0, 5), (picks.Fit("$item_sword_iron"), picks.Fit("$item_wood")));
        Assert.Equal("picks1|+f:Weapons|+m:Armour/Helmet|+i:$item_wood|-i:$item_club|b:Meadows", picks.Text());

        var note = ItemPicks.Parse("keep the swords here");
        Assert.Equal((false, 0, "keep the swords here"), (note.Readable, note.Fit("$item_sword_iron"), note.Text()));
        Assert.False(ItemPicks.LooksLikeSetup("keep the swords here"));
        Assert.Equal("picks1|+f:Tools|z:later", ItemPicks.Parse("picks1|+f:Tools|z:later").Text());
    }

    [Fact]
    public void ListingsCarryTheCatalogueFactsAndTheRailTreeFollowsTheFamilyOrder()
    {
        var all = All();
        Assert.Equal(("Weapons", "OneHandedWeapon", "Other", 0), (all[1].Family, all[1].Section, all[1].Biome, all[1].GameOrder));
        Assert.Equal((30f, 10f, 5), (all[0].Health, all[0].Stamina, all[0].GameOrder));
        Assert.Equal(("Other", "Odds and Ends"), (all[6].Family, all[6].Section));
        Assert.True(Browse.Matches(all[1], " IRON weap ") && Browse.Matches(all[1], ""));
        Assert.False(Browse.Matches(all[1], "iron food"));
        Assert.True(Browse.InPick(all[2], new Selection(Pick.Member, "Armour", "helmet"), null, null));
        Assert.False(Browse.InPick(all[3], new Selection(Pick.Member, "Armour", "helmet"), null, null));

        var tree = Browse.Tree(Shelf.Take, all, Orders.Default);
        Assert.Equal(new[] { "Armour", "Weapons", "Food", "Materials", "Other" }, tree.Single().Rows.Select(row => row.Label));
        string Rows(bool searching, params string[] open) => string.Join(",", Browse.Shown(tree,
            pick => all.Count(listing => Browse.InPick(listing, pick, null, null)), searching, true, open)
            .Single().Value.Select(row => (row.Member ? "-" : "") + row.Row.Label + row.Count));
        Assert.Equal("Armour2,-Chest1,-Helmet1,Weapons1,Food2,Materials1,Other1", Rows(false, "f:Armour"));
        Assert.Equal("Armour2,Weapons1,-OneHandedWeapon1,Food2,-Consumable2,Materials1,-Material1,Other1,-Odds and Ends1",
            Rows(false, "f:Weapons", "f:Food", "f:Materials", "f:Other"));
        Assert.Contains("-Helmet1", Rows(true));
    }

    [Fact]
    public void ResultsAreGroupedAndSortedAsChosen()
    {
        var all = All();
        string Names(IEnumerable<Listing> listings) => string.Join(",", listings.Select(listing => listing.Name));
        Assert.Equal("Honey,Cooked meat,Bronze helmet,Bronze plate,Iron sword,Oddity,Wood",
            Names(Browse.Sorted(all, Browse.Sorter("stamina", null))));
        Assert.Equal("Bronze helmet,Bronze plate,Iron sword,Cooked meat,Honey,Wood,Oddity",
            Names(Browse.Sorted(all, Browse.Sorter("progression", null))));
        Assert.Equal("Cooked meat,Honey,Bronze helmet,Iron sword,Wood,Bronze plate,Oddity",
            Names(Browse.Sorted(all, Browse.Sorter("count", listing => listing.Name.Length % 3))));

        var byFamily = Browse.Sections(all, Dimension.Family, "All", Browse.Sorter("name", null)).ToList();
        Assert.Equal("Food:Cooked meat,Honey|Weapons:Iron sword|Armour:Bronze helmet,Bronze plate|Materials:Wood|Other:Oddity",
            string.Join("|", byFamily.Select(section => section.Key + ":" + Names(section.Value))));
        Assert.Equal("All", Browse.Sections(all, Dimension.None, "All", Browse.Sorter("name", null)).Single().Key);
        Assert.Empty(Browse.Sections(new List<Listing>(), Dimension.Biome, "All", Browse.Sorter("name", null)));

        Assert.Equal(Dimension.Section, Browse.GroupOptions(Shelf.Take, new Selection(Pick.Family, "Food"), all, Orders.Default)[0].Dimension);
        Assert.Equal("progression,name,health,stamina,count", string.Join(",",
            Browse.SortOptions(all, new[] { new SortOption { Id = "count" } }).Select(option => option.Id)));
    }

    [Fact]
    public void TheMarksFileIsReadReadAgainWhenChangedAndNeverWrittenOverWhenUnreadable()
    {
        var path = Path.Combine(Paths.ConfigPath, "modprojects.marks.tests.txt");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(path, new[] { "# a note", "$item_wood" });
        var list = new MarkList("tests", "the tests' marks");
        Assert.True(list.Has("$item_wood") && list.Count == 1);

        File.WriteAllLines(path, new[] { "$item_honey" });
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Assert.True(list.Has("$item_wood"));
        FrameLoop.Run(1.1);
        Assert.Equal(new[] { "$item_honey" }, list.Names);

        try
        {
            MarkList.ReadLines = _ => throw new IOException("locked");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(2));
            Assert.False(list.Toggle("$item_club", out bool saved) || saved);
            Assert.False(list.Readable);
        }
        finally
        {
            MarkList.ReadLines = File.ReadAllLines;
        }
        Assert.Equal(new[] { "$item_honey" }, File.ReadAllLines(path));
        Assert.True(list.Toggle("$item_club", out bool now) && now);
        Assert.Contains("$item_club", File.ReadAllLines(path));
    }

    [Fact]
    public void AModifierRightClickMarksTheItemAndItsCellGetsABox()
    {
        var list = new MarkList("boxes", "the tests' boxes");
        ItemDrop.ItemData toggled = null;
        var user = new MarkUser("Tests", list, 0, () => true, (task, work) => work(), () => KeyCode.RightAlt,
            () => true, () => Color.red, () => false, (item, on, saved) => toggled = item);
        var missing = new List<string>();
        ItemMarks.Resolve(missing, user);
        Assert.Empty(missing);

        var gui = InventoryGui.instance;
        var grid = new GameObject("PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        grid.transform.SetParent(gui.transform, false);
        gui.m_playerGrid = grid;
        var wood = db.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
        world.Me.GetInventory().GetAllItems().Clear();
        world.Me.GetInventory().AddItem(wood);
        wood = world.Me.GetInventory().GetAllItems().Single();

        var rightClick = typeof(InventoryGui).GetMethod("OnRightClickItem", BindingFlags.Instance | BindingFlags.NonPublic);
        rightClick.Invoke(gui, new object[] { grid, wood, wood.m_gridPos });
        Assert.False(list.Has(wood));
        Input.Press(KeyCode.RightAlt);
        rightClick.Invoke(gui, new object[] { grid, wood, wood.m_gridPos });
        Input.Release(KeyCode.RightAlt);
        Assert.True(list.Has(wood) && toggled == wood);

        FrameLoop.Frame();
        var cells = grid.GetComponentsInChildren<InventoryElement>();
        Assert.Equal(32, cells.Length);
        Image Box(int at) => cells[at].transform.Find("Outfitter_Mark_boxes")?.GetComponent<Image>();
        Assert.Equal(Color.red, Box(0).color);
        Assert.Null(Box(1));
    }
}
