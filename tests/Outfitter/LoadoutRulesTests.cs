/*
 * Tests for the rules an equip plan follows. Each test gets a world with its own chests destroyed
 * and the bag emptied. It then builds chests and carried items and asks Outfit.Preview for an
 * EquipPlan from an unsaved loadout. Other tests drive StackRouting.Tiers for put-away order, and
 * ShareCode, Codes and LoadoutText for what codes and text keep or refuse. The constructor sets
 * shared settings, such as a range of 20 and never leaving one in chests, which single tests
 * change for themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DrareVex.Chests;
using Example;
using Outfitter;
using Outfitter.Equip;
using Outfitter.Loadouts;
using UnityEngine;
using Xunit;

namespace Tests.Outfitter;

/// <summary>The rules an equip rests on: what the planner takes and puts away, which food a slot eats, where put-away
/// stacks go, and what codes and text carry. Plans come from Outfit.Preview, as the window asks for them.</summary>
public sealed class LoadoutRulesTests : IDisposable
{
    readonly World world = World.Build(Directory.CreateTempSubdirectory().FullName);

    public LoadoutRulesTests()
    {
        // Chests and a bag of the tests' own.
        foreach (var chest in world.Chests) UnityEngine.Object.Destroy(chest.gameObject);
        world.Me.GetInventory().GetAllItems().Clear();
        world.LoadPlugins();
        world.Wait(0.1);
        // With a range of 20, the chests at x 1 to 6 are in reach and the one at 300 is not.
        Settings.Range.Value = 20;
        Settings.LeaveOneInChests.Value = LeaveOne.Never;
        Settings.Fetch.Value = FetchFrom.AnyChest;
        Settings.Extra.Value = MoreThanCount.Keep;
        Settings.FoodStatAtLeast.Value = 1;
    }

    public void Dispose() => world.Quit();

    /// <summary>
    /// Only x sets the chest's place, so tests order chests by distance with it. Every chest gets
    /// creator 7.
    /// </summary>
    static Container Chest(float x, params (string Prefab, int Count)[] items)
    {
        var go = new GameObject("piece_chest");
        go.transform.position = new Vector3(x, 0, 0);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().SetCreator(7);
        var chest = go.AddComponent<Container>();
        foreach (var (prefab, count) in items) chest.GetInventory().AddItem(World.NewItem(prefab, count));
        return chest;
    }

    ItemDrop.ItemData Carry(string prefab, int count = 1, bool wear = false)
    {
        var item = World.NewItem(prefab, count);
        world.Me.GetInventory().AddItem(item);
        if (wear) world.Me.EquipItem(item);
        return item;
    }

    /// <summary>
    /// Piece builds a cell by prefab. Slot builds a food slot with no prefab, only a rule, and asks
    /// for 10 by default.
    /// </summary>
    static LoadoutItem Piece(string prefab, int count = 1, WornAs worn = WornAs.None) => new() { Prefab = prefab, Count = count, Worn = worn };
    static LoadoutItem Slot(FoodRule rule, int count = 10) => new() { Food = rule, Count = count };

    /// <summary>
    /// The fixed id and name are never stored. Preview only plans, so nothing is taken or moved.
    /// </summary>
    static EquipPlan Preview(EquipMode mode, params LoadoutItem[] items)
    {
        var loadout = new Loadout { Id = "abcdefgh", Name = "Test" };
        loadout.Items.AddRange(items);
        return Outfit.Preview(new EquipRequest { Loadout = loadout, Mode = mode });
    }

    /// <summary>
    /// Single throws unless the plan has exactly one want for the prefab. From sums every take of a
    /// want from one chest.
    /// </summary>
    static Want WantOf(EquipPlan plan, string prefab) => plan.Wants.Single(want => want.Prefab == prefab);
    static int From(Want want, Container chest) => want.Takes.Where(take => take.Chest.Chest == chest).Sum(take => take.Amount);

    [Fact]
    public void PlanUsesTheBagFirstThenNearerChestsLeavingOneAndNeverAReservedChest()
    {
        Settings.LeaveOneInChests.Value = LeaveOne.Always;
        Carry("Wood", 5);
        Carry("SwordIron", wear: true);
        var far = Chest(6, ("Wood", 30), ("SwordIron", 1));
        var near = Chest(2, ("Wood", 20));
        var reserved = Chest(1, ("Wood", 50), ("HelmetBronze", 1));
        // The reserve flag set on the chest's ZDO keeps the planner away from its 50 wood, even
        // though it is the nearest chest.
        ChestHooks.NetView(reserved).GetZDO().Set(ChestReserve.Key.GetStableHashCode(), true);
        Chest(300, ("HelmetBronze", 1));

        var plan = Preview(EquipMode.SwapGearAndAddTheRest, Piece("SwordIron", worn: WornAs.RightHand), Piece("Wood", 40),
            Piece("HelmetBronze", worn: WornAs.Helmet), Piece("NoSuchThing"));

        var sword = WantOf(plan, "SwordIron");
        Assert.Equal((1, 0), (sword.HaveCount, sword.TakeCount));
        var wood = WantOf(plan, "Wood");
        // Wood wants 40 and the bag has 5. The near chest gives 20 less the one left, so 19, and
        // the far one gives 40 - 5 - 19 = 16.
        Assert.Equal((5, 19, 16, 0), (wood.HaveCount, From(wood, near), From(wood, far), wood.Missing));
        Assert.DoesNotContain(plan.Takes, take => take.Chest.Chest == reserved);
        var helmet = WantOf(plan, "HelmetBronze");
        // The only other helmet is in the chest at 300, out of range, so the helmet counts as
        // "none nearby".
        Assert.Equal((1, "none nearby"), (helmet.Missing, helmet.Why));
        Assert.Equal("not in your game", WantOf(plan, "NoSuchThing").Why);

        // Left one in each chest, the bag's own stack counted: what's short is missing and says some were found.
        wood = WantOf(Preview(EquipMode.SwapGearAndAddTheRest, Piece("Wood", 60)), "Wood");
        // For 60: 5 + 19 + 29 = 53, so 7 are missing.
        Assert.Equal((19, 29, 7, "not enough nearby"), (From(wood, near), From(wood, far), wood.Missing, wood.Why));
    }

    [Fact]
    public void ModesDecideWhatComesOffWhatGoesAwayAndWhatIsAdded()
    {
        var sword = Carry("SwordIron", wear: true);
        var helmet = Carry("HelmetBronze", wear: true);
        var wood = Carry("Wood", 20);
        Carry("Honey", 10);
        var chest = Chest(2, ("AxeBronze", 1));
        var set = new[] { Piece("AxeBronze", worn: WornAs.RightHand), Piece("Honey", 5) };

        // Fully replace: all not in the set goes, what's worn comes off first.
        var plan = Preview(EquipMode.FullyReplace, set);
        Assert.Equal(1, From(WantOf(plan, "AxeBronze"), chest));
        Assert.Equal(new[] { sword, helmet }.ToHashSet(), plan.TakeOff.ToHashSet());
        Assert.Equal(new[] { sword, helmet, wood }.ToHashSet(), plan.Aways.Select(away => away.Item).ToHashSet());
        Assert.Equal(5, WantOf(plan, "Honey").HaveCount);

        // Swap gear only: gear changes, stacks neither asked for nor put away.
        plan = Preview(EquipMode.SwapGearOnly, set);
        Assert.DoesNotContain(plan.Wants, want => want.Prefab == "Honey");
        Assert.Contains(sword, plan.TakeOff);
        Assert.DoesNotContain(plan.Aways, away => away.Item == wood);

        // Swap gear and add the rest: stacks are asked for too, the bag's others stay.
        plan = Preview(EquipMode.SwapGearAndAddTheRest, set);
        Assert.Equal(5, WantOf(plan, "Honey").HaveCount);
        Assert.Contains(sword, plan.TakeOff);
        Assert.DoesNotContain(plan.Aways, away => away.Item == wood);
    }

    [Fact]
    public void KeepsWornWhenTheSetsPieceIsMissingOnlyWhenAsked()
    {
        var helmet = Carry("HelmetBronze", wear: true);
        var set = new[] { Piece("HelmetOfAnotherGame", worn: WornAs.Helmet), Piece("ArmorBronzeChest", worn: WornAs.Chest) };
        // The set's helmet piece names a prefab the game lacks, so whether the worn helmet comes
        // off rests on this setting alone.
        Settings.KeepWornWhenMissing.Value = true;
        Assert.DoesNotContain(helmet, Preview(EquipMode.FullyReplace, set).TakeOff);
        Settings.KeepWornWhenMissing.Value = false;
        Assert.Contains(helmet, Preview(EquipMode.FullyReplace, set).TakeOff);
    }

    /// <summary>
    /// A null end leaves that side of the range open.
    /// </summary>
    static FoodRule Health(int? from, int? to, FoodPrefer prefer = FoodPrefer.Most, FoodFirst first = FoodFirst.Stat) =>
        new() { Health = new FoodRange(from, to), Prefer = prefer, Of = FoodStat.Health, First = first };

    static string Eats(EquipPlan plan, LoadoutItem slot) => plan.Foods[slot].Prefab;

    [Fact]
    public void FoodSlotsEatWhatMeetsTheirRangeOrListOneKindEachBestFirst()
    {
        // Cooked meat gives 30 health, magecap 25, honey 8.
        Chest(2, ("CookedMeat", 20), ("MushroomMagecap", 20), ("Honey", 20));
        // Rule "10 or more, most" picks meat at 30. "1 or more, least" picks honey at 8. "Up to
        // 26" rules out meat, leaving magecap at 25. Meat's TakeCount is the slot's count of 10.
        LoadoutItem most = Slot(Health(10, null)), least = Slot(Health(1, null, FoodPrefer.Least)), below = Slot(Health(null, 26));
        var plan = Preview(EquipMode.SwapGearAndAddTheRest, most, least, below);
        Assert.Equal(("CookedMeat", "Honey", "MushroomMagecap"), (Eats(plan, most), Eats(plan, least), Eats(plan, below)));
        Assert.Equal(10, WantOf(plan, "CookedMeat").TakeCount);

        // A list eats only what it ticks; a food the set names itself is left to it; a slot with none says why.
        var listed = Slot(FoodRule.OnlyThis("Honey"));
        var none = Slot(Health(40, null));
        // The piece names meat and the list slot takes honey, so the open slot eats magecap.
        // Keying plan.Foods by slot lets the test find each slot's food.
        plan = Preview(EquipMode.SwapGearAndAddTheRest, Piece("CookedMeat", 5), listed, Slot(Health(1, null)), none);
        Assert.Equal("Honey", Eats(plan, listed));
        Assert.Equal("MushroomMagecap", plan.Foods.Values.Where(food => food.Template != null).Select(food => food.Prefab).Except(new[] { "Honey" }).Single());
        Assert.Equal("no food nearby meets it", plan.Foods[none].Why);
        Assert.Equal("every food nearby that meets it is already in this loadout",
            Preview(EquipMode.SwapGearAndAddTheRest, Piece("CookedMeat", 5), Slot(Health(30, null))).Foods.Values.Single().Why);

        // Swap gear only eats nothing.
        Assert.Empty(Preview(EquipMode.SwapGearOnly, Slot(Health(1, null))).Foods);
    }

    [Fact]
    public void StatFirstTakesTheBestFoodEvenShortAmountFirstTakesOneThereIsEnoughOf()
    {
        Chest(2, ("CookedMeat", 3), ("MushroomMagecap", 20));
        var stat = Slot(Health(1, null));
        // Meat has the best stat but only 3 are nearby. A stat-first slot still takes it, and the
        // plan counts nothing missing.
        var plan = Preview(EquipMode.SwapGearAndAddTheRest, stat);
        Assert.Equal("CookedMeat", Eats(plan, stat));
        Assert.Equal((3, 0), (WantOf(plan, "CookedMeat").TakeCount, plan.MissingCount));

        // The "at least" bar: below it, a stat-first slot's food counts as short.
        Settings.FoodStatAtLeast.Value = 5;
        Assert.Equal("MushroomMagecap", Eats(Preview(EquipMode.SwapGearAndAddTheRest, stat), stat));

        Settings.FoodStatAtLeast.Value = 1;
        // Amount first skips meat, with only 3 of the 10 wanted, for magecap, with 20.
        var amount = Slot(Health(1, null, first: FoodFirst.Amount));
        Assert.Equal("MushroomMagecap", Eats(Preview(EquipMode.SwapGearAndAddTheRest, amount), amount));
    }

    [Fact]
    public void PutAwayGoesWhereTheKindIsHeldTrophiesToTrophiesThenAnywhereOnlyWhenAllowed()
    {
        // The chests are 0 stone, 1 wood and 2 trophy, and the items are 0 wood, 1 trophy and 2
        // resin. Route lists, for each item, the chest indexes of all its tiers in order.
        Settings.PutSetUpFirst.Value = false;
        var chests = new List<Container> { Chest(2, ("Stone", 5)), Chest(3, ("Wood", 5)), Chest(4, ("TrophyBoar", 1)) };
        var items = new List<ItemDrop.ItemData> { World.NewItem("Wood", 10), World.NewItem("TrophyBoar"), World.NewItem("Resin", 3) };
        List<int>[] Route() => StackRouting.Tiers(items, chests, chests.ConvertAll(chest => chest.GetInventory()), Exchange.PutRules())
            .Select(tiers => tiers.SelectMany(tier => tier).ToList()).ToArray();

        // With PutAnyChest off, wood goes only to the wood chest and the trophy only to the trophy
        // chest. Resin has nowhere to go.
        Settings.PutAnyChest.Value = false;
        var only = Route();
        Assert.Equal(new[] { 1 }, only[0]);
        Assert.Equal(new[] { 2 }, only[1]);
        Assert.Empty(only[2]);

        // With it on, the other chests follow in index order after the chest holding the kind.
        // Resin can go to all three in order.
        Settings.PutAnyChest.Value = true;
        var any = Route();
        Assert.Equal(new[] { 1, 0, 2 }, any[0]);
        Assert.Equal(new[] { 2, 0, 1 }, any[1]);
        Assert.Equal(new[] { 0, 1, 2 }, any[2]);
    }

    static Loadout Sample()
    {
        // The tab in the name shows how a name is cleaned: it reads back as "Tab here".
        var loadout = new Loadout { Id = "abcdefgh", Name = "Tab\there", SavedBy = 7, SavedByName = "Ann", FavouritesGo = true };
        loadout.Items.Add(new LoadoutItem { Prefab = "SwordIron", Cell = CellKind.Slot, SlotId = "Helmet", Worn = WornAs.RightHand, Shown = false });
        loadout.Items.Add(new LoadoutItem { Prefab = "Wood", Count = 30, Cell = CellKind.Hotbar, Column = 2 });
        var rule = Health(20, 60, FoodPrefer.Least, FoodFirst.Amount);
        rule.Stamina = new FoodRange(null, 9);
        loadout.Items.Add(new LoadoutItem { Food = rule, Count = 7, Cell = CellKind.FromBottom, Column = 3, RowsUp = 1 });
        return loadout;
    }

    /// <summary>
    /// When places are false, the read item must have no cell kind and zeroed column and rows,
    /// since places are not written.
    /// </summary>
    static void SameItems(Loadout a, Loadout b, bool places = true)
    {
        Assert.Equal(a.Items.Count, b.Items.Count);
        for (int i = 0; i < a.Items.Count; i++)
        {
            LoadoutItem x = a.Items[i], y = b.Items[i];
            Assert.Equal((x.Prefab, x.Count, x.Worn, places ? x.Cell : CellKind.None, places ? x.Column : 0, places ? x.RowsUp : 0),
                (y.Prefab, y.Count, y.Worn, y.Cell, y.Column, y.RowsUp));
            Assert.True(x.Food == null ? y.Food == null : x.Food.SameAs(y.Food));
        }
    }

    /// <summary>
    /// Builds a code by hand from raw text: UTF-8, deflated, base64url and prefixed. This lets
    /// tests feed Codes.Read input that ShareCode.Write wouldn't make.
    /// </summary>
    static string Packed(string raw)
    {
        using var squeezed = new MemoryStream();
        using (var deflate = new DeflateStream(squeezed, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(Encoding.UTF8.GetBytes(raw));
        return ShareCode.Prefix + ShareCode.ToBase64Url(squeezed.ToArray());
    }

    [Fact]
    public void ShareCodesRoundTripAndABadCodeSaysWhy()
    {
        var sample = Sample();
        var back = Codes.Read(ShareCode.Write(sample, true), out var why);
        Assert.Null(why);
        // Reading a share code gives the loadout a new Id, unlike LoadoutText.
        Assert.NotEqual(sample.Id, back.Id);
        Assert.Equal("Tab here", back.Name);
        SameItems(sample, back);
        SameItems(sample, Codes.Read(ShareCode.Write(sample, false), out _), places: false);

        // Read against the game's template: a sword is one, and not worn on the head.
        var odd = new Loadout { Name = "Odd" };
        odd.Items.Add(new LoadoutItem { Prefab = "SwordIron", Count = 50, Worn = WornAs.Helmet });
        var clamped = Codes.Read(ShareCode.Write(odd, true), out _).Items[0];
        // A count of 50 is cut to 1 and the helmet slot dropped, since a sword is one and not worn
        // on the head.
        Assert.Equal((1, WornAs.None), (clamped.Count, clamped.Worn));

        // Asserts the read failed and returns the reason it gave.
        string Why(string code) { Assert.Null(Codes.Read(code, out var said)); return said; }
        Assert.Equal("there's no code on the clipboard", Why(null));
        Assert.StartsWith("that isn't an Outfitter code", Why("hello"));
        Assert.StartsWith("the code is damaged", Why(ShareCode.Prefix + "!!!!"));
        Assert.Equal("the code is too long", Why(ShareCode.Prefix + new string('A', ShareCode.MaxCode)));
        Assert.Equal("the code holds more than 128 items", Why(Packed("Many" + string.Concat(Enumerable.Repeat("\nWood\t1\t0\t1\tN\t0\t0\t\t0", 129)))));
        Assert.Equal("the code holds no items", Why(Packed("Empty")));
        Assert.Equal("item 1 of the code can't be read", Why(Packed("Bad\nWood\t1\t0\t0\tN\t0\t0\t\t0")));

        // Writing keeps to the caps, so what is written can be read.
        var big = new Loadout { Name = "Big" };
        // There are 140 items and the first 20 are food slots. What is read holds 16 food slots,
        // so writing keeps to both caps and Read reports nothing wrong.
        for (int i = 0; i < 140; i++) big.Items.Add(i < 20 ? Slot(Health(1, null), 1) : Piece("Wood"));
        var read = Codes.Read(ShareCode.Write(big, false), out why);
        Assert.Null(why);
        Assert.Equal((ShareCode.MaxItems - 4, 16), (read.Items.Count, read.FoodSlots));
    }

    [Fact]
    public void LoadoutTextRoundTripsRefusesANewerVersionAndKeepsToTheCaps()
    {
        var sample = Sample();
        var plain = new Loadout { Id = "bcdefghi", Name = "Plain" };
        plain.Items.Add(Piece("Wood", 5));
        var text = LoadoutText.Write(new[] { sample, plain });
        var read = LoadoutText.Read(text);
        Assert.True(read.Readable);
        Assert.Equal((0, 2), (read.Skipped, read.Loadouts.Count));
        // Loadout text keeps the Id, SavedBy, FavouritesGo and Shown values that a share code
        // doesn't carry.
        Loadout back = read.Loadouts[0];
        Assert.Equal((sample.Id, "Tab here", sample.SavedBy, sample.FavouritesGo), (back.Id, back.Name, back.SavedBy, back.FavouritesGo));
        Assert.False(back.Items[0].Shown);
        SameItems(sample, back);
        Assert.StartsWith(LoadoutText.Header + "\n", LoadoutText.Write(new[] { plain }));

        // A header with a higher version sets NewerVersion and reads nothing. Text with no header
        // is neither readable nor newer.
        var newer = LoadoutText.Read("outfitter 9\nL\tabcdefgh\t0\tX\tY");
        Assert.Equal((false, true, 0), (newer.Readable, newer.NewerVersion, newer.Loadouts.Count));
        Assert.Equal((false, false), (LoadoutText.Read("hello").Readable, LoadoutText.Read("hello").NewerVersion));

        // A repeated id, items past 128 and food slots past 16 are skipped and counted; names are cut to 40.
        var big = new Loadout { Id = "cdefghij", Name = new string('n', 60) };
        for (int i = 0; i < 20; i++) big.Items.Add(Slot(Health(1, null), 1));
        for (int i = 0; i < 120; i++) big.Items.Add(Piece("Wood"));
        // The second plain repeats an id and is dropped. Of big's 20 slots, 4 go. The remaining
        // 136 items are cut to 128, dropping 8 wood. The 60-character name is cut to 40.
        read = LoadoutText.Read(LoadoutText.Write(new[] { big, plain, plain }));
        Assert.Equal(2, read.Loadouts.Count);
        Assert.Equal((40, 16, 128), (read.Loadouts[0].Name.Length, read.Loadouts[0].FoodSlots, read.Loadouts[0].Items.Count));
        Assert.Equal(4 + 8 + 1 + 1, read.Skipped);
    }
}
