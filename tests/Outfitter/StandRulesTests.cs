using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Outfitter;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Stands;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests.Outfitter;

/// <summary>The rules the stand jobs rest on, on the example world's armour stand: what fits where, what is stored beside the game's slots, what goes where.</summary>
public sealed class StandRulesTests : IDisposable
{
    readonly World world = World.Build(Directory.CreateTempSubdirectory().FullName);
    readonly GameStand stand;
    readonly IWearer me;
    readonly EquipRules rules;

    public StandRulesTests()
    {
        world.LoadPlugins();
        // Pieces without a model: a chest and a helmet, a belt, and a sword the stand hangs as a shield.
        Item("ChestBare", ItemType.Chest, false);
        Item("HelmetBare", ItemType.Helmet, false);
        Item("BeltBare", ItemType.Utility, false);
        Item("BeltHung", ItemType.Utility, true);   // and a belt with one
        Item("SwordOnBack", ItemType.OneHandedWeapon, true).m_itemData.m_shared.m_attachOverride = ItemType.Shield;
        stand = GameStand.Of(world.Stands[0]);
        me = new PlayerWearer(world.Me);
        rules = EquipRules.FromSettings(EquipMode.SwapGearOnly);
    }

    public void Dispose()
    {
        StandSettings.WhatIWore.Value = WhatIWoreGoes.OntoThisStand;
        StandSettings.Lend.Value = false;
        world.Quit();
    }

    static ItemDrop Item(string prefab, ItemType type, bool model)
    {
        var go = new GameObject(prefab);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new() { m_name = "$item_" + prefab.ToLowerInvariant(), m_itemType = type, m_maxStackSize = 1 };
        if (model) new GameObject("attach").transform.SetParent(go.transform, false);
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    static LoadoutItem Piece(string prefab, WornAs worn = WornAs.None, bool? shown = null) => new() { Prefab = prefab, Worn = worn, Shown = shown };

    static Loadout Of(params LoadoutItem[] items)
    {
        var loadout = new Loadout { Name = "Test" };
        loadout.Items.AddRange(items);
        return loadout;
    }

    ItemDrop.ItemData Hung(int place, string prefab)
    {
        var item = World.NewItem(prefab);
        stand.Write(place, item);
        return item;
    }

    // The example's second stand, marked with a loadout of these pieces saved by by.
    GameStand Marked(long by, params LoadoutItem[] items)
    {
        var other = GameStand.Of(world.Stands[1]);
        var there = Of(items);
        there.Id = Loadout.NewId(new System.Random(1));
        StandMark.Write(other, StandMark.For(there, by, "Ann"));
        return other;
    }

    // Places: 0 helmet, 1 chest, 2 legs, 3 cape, 4 utility, 5 weapon or tool, 6 shield, 7 the trinket place.
    [Fact]
    public void ItemsFitTheFirstPlaceTheirTypeOrAttachOverrideNames()
    {
        Assert.Equal(8, stand.Places);
        foreach (var (prefab, place) in new[]
                 {
                     ("HelmetBronze", 0), ("ArmorBronzeChest", 1), ("ArmorBronzeLegs", 2), ("CapeDeerHide", 3), ("BeltStrength", 4),
                     ("SwordIron", 5), ("Bow", 5), ("Hammer", 5), ("ShieldWood", 6), ("TrinketBronze", 7),
                     // No weapon place takes a torch; nothing without a model hangs but chest and legs, and a utility or trinket kept beside.
                     ("Torch", -1), ("Wood", -1), ("HelmetBare", -1), ("ChestBare", 1), ("BeltBare", 4), ("SwordOnBack", 6),
                 })
        {
            Assert.True(place == stand.FitForPrefab(prefab), prefab);
            Assert.True(place == stand.FitFor(World.NewItem(prefab)), prefab);
        }
        Assert.Equal(-1, stand.FitFor(null));
    }

    [Fact]
    public void ThePrototypeReadsTheGamesStandAndListsEachTypeSetOnce()
    {
        // A stand whose two weapon places take the same types in another order, registered in place of the example's.
        var prefab = new GameObject("ArmorStand");
        FrameLoop.Asset(prefab);
        var game = prefab.AddComponent<ArmorStand>();
        foreach (var types in new[] { new[] { ItemType.Helmet }, new[] { ItemType.OneHandedWeapon, ItemType.Bow }, new[] { ItemType.Bow, ItemType.OneHandedWeapon }, new[] { ItemType.Utility } })
            game.m_slots.Add(new ArmorStand.ArmorStandSlot { m_supportedTypes = types.ToList() });
        ZNetScene.instance.AddPrefab(prefab);

        Assert.Equal(5, StandPrototype.Places);
        Assert.Equal(new[] { 0, 1, 3, 4 }, StandPrototype.Listed);
        Assert.Equal("Trinket", StandPrototype.NameOf(4));
        foreach (var (item, place) in new[] { ("Bow", 1), ("BeltBare", 3), ("TrinketBronze", 4), ("ShieldWood", -1), ("SwordOnBack", -1) })
            Assert.True(place == StandPrototype.FitForPrefab(item), item);
    }

    [Fact]
    public void TrinketsAndUtilitiesWithoutAModelAreStoredBesideTheSlotsAndReadBack()
    {
        var trinket = World.NewItem("TrinketBronze");
        (trinket.m_quality, trinket.m_variant, trinket.m_equipped) = (3, 2, true);
        stand.Write(7, trinket);
        var belt = Hung(4, "BeltBare");
        Assert.Equal(0, stand.Record.GetInt("4_item"));
        foreach (var (place, was) in new[] { (7, trinket), (4, belt) })
        {
            Assert.True(stand.Has(place));
            var back = stand.Read(place);
            Assert.Equal((was.m_shared.m_name, was.m_quality, was.m_variant, 1, false), (back.m_shared.m_name, back.m_quality, back.m_variant, back.m_stack, back.m_equipped));
            Assert.Same(was.m_dropPrefab, back.m_dropPrefab);
        }
        // A utility with a model hangs in the game's own slot.
        stand.Clear(4);
        Assert.False(stand.Has(4));
        Hung(4, "BeltHung");
        Assert.NotEqual(0, stand.Record.GetInt("4_item"));
        Assert.False(StandStorage.Has(stand.Record, StandStorage.UtilityKey));
        Assert.Equal("$item_belthung", stand.Read(4).m_shared.m_name);

        // Stored data that is not what its key holds, or has bytes to spare, is refused and kept.
        var record = stand.Record;
        var stored = record.GetByteArray(StandStorage.TrinketKey);
        record.Set(StandStorage.UtilityKey, stored);
        Assert.Throws<InvalidDataException>(() => StandStorage.Read(record, StandStorage.UtilityKey));
        record.Set(StandStorage.TrinketKey, stored.Append((byte)0).ToArray());
        Assert.Throws<InvalidDataException>(() => stand.Read(7));
        Assert.True(stand.Has(7));
    }

    [Fact]
    public void ALoadoutsShownPiecesClaimPlacesFirstAndTheRestAreToldApart()
    {
        var helmet = Piece("HelmetBronze", WornAs.Helmet);
        var sword = Piece("SwordIron", WornAs.RightHand);
        var bow = Piece("Bow", shown: true);
        var wood = Piece("Wood", shown: true);
        var cape = Piece("CapeDeerHide", WornAs.Cape, shown: false);
        var loadout = Of(helmet, sword, bow, wood, cape);

        var pieces = StandPlan.Pieces(loadout, stand);
        Assert.Equal(new[] { (helmet, 0), (bow, 5) }, pieces.Select(p => (p.Item, p.Place)));
        Assert.Equal(new[] { sword }, StandPlan.NotShown(loadout, pieces, stand.FitForPrefab, out var noPlace));
        Assert.Equal(new[] { wood }, noPlace);
    }

    [Fact]
    public void ItemsAreAssignedOnlyToPlacesThatAreOpenOrBeingEmptied()
    {
        Hung(0, "HelmetBronze");
        var helmet = World.NewItem("HelmetBronze");
        var chest = World.NewItem("ArmorBronzeChest");
        var items = new[] { helmet, chest, World.NewItem("ArmorBronzeChest"), World.NewItem("Torch") };

        Assert.Equal(new[] { (chest, 1) }, StandPlan.Assign(stand, items, new[] { 0 }).Select(a => (a.Key, a.Value)));
        Assert.Equal(0, StandPlan.Assign(stand, items, new[] { 0 }, new[] { 0 })[helmet]);
        Assert.Equal(0, StandPlan.Assign(stand, items, null)[helmet]);
        // A place holding more than one, as no stand move takes, stays shut.
        var stack = World.NewItem("HelmetBronze");
        stack.m_stack = 2;
        ItemDrop.SaveToZDO(stack, stand.Record, 0);
        Assert.False(StandPlan.Open(stand, 0, null));
    }

    [Fact]
    public void StandingThereHangsBackWhatIsWornUnlessTheStandHoldsSomethingToPutOn()
    {
        // I wear the sword, shield, helmet and chest.
        var loadout = Of(Piece("HelmetBronze", WornAs.Helmet), Piece("ArmorBronzeLegs", WornAs.Legs));
        var pieces = StandPlan.Pieces(loadout, stand);
        Assert.Equal(StandAction.HangBack, StandPlan.Decide(stand, me, pieces, rules));
        Assert.Equal(new[] { "ArmorBronzeLegs" }, StandPlan.Lacks(stand, me, pieces, rules).Select(p => p.Item.Prefab));

        Hung(2, "ArmorBronzeLegs");
        Assert.Equal(StandAction.PutOn, StandPlan.Decide(stand, me, pieces, rules));
        Assert.Empty(StandPlan.Lacks(stand, me, pieces, rules));

        // Legs I can't put on don't call for it; a helmet I carry but don't wear doesn't call for hanging back.
        var broken = World.NewItem("ArmorBronzeLegs");
        (broken.m_shared.m_useDurability, broken.m_durability) = (true, 0);
        stand.Write(2, broken);
        Assert.False(StandPlan.Wearable(stand.Read(2), rules));
        Assert.Equal(StandAction.HangBack, StandPlan.Decide(stand, me, pieces, rules));
        world.Me.UnequipItem(world.Me.GetInventory().GetAllItems().First(i => i.m_shared.m_itemType == ItemType.Helmet));
        Assert.Equal(StandAction.PutOn, StandPlan.Decide(stand, me, pieces, rules));
    }

    [Fact]
    public void WhatIWoreGoesOntoThisStandSaveWhatTheLoadoutPutsOn()
    {
        StandSettings.WhatIWore.Value = WhatIWoreGoes.OntoThisStand;
        // A place holding a single piece is open: what hangs there is swapped.
        Hung(6, "ShieldWood");
        var homes = StandJob.Homes(stand, me, Of(Piece("HelmetBronze", WornAs.Helmet)), rules);
        Assert.Equal(new[] { ("$item_chest_bronze", 1), ("$item_sword_iron", 5), ("$item_shield_wood", 6) },
            homes.Select(h => (h.Key.m_shared.m_name, h.Value.Place)).OrderBy(h => h.Place));
        Assert.All(homes.Values, h => Assert.Same(stand, h.Stand));
    }

    [Fact]
    public void WhatIWoreGoesHomeToAnotherOfMyStandsWhoseLoadoutWantsItInAnOpenPlace()
    {
        StandSettings.WhatIWore.Value = WhatIWoreGoes.Home;
        LoadoutItem[] there = [Piece("ShieldWood", WornAs.LeftHand), Piece("ArmorBronzeChest", WornAs.Chest)];
        var other = Marked(world.Me.GetPlayerID(), there);
        // The other stand already has its chest, so only my shield goes home there; sword and chest stay with me.
        other.Write(1, World.NewItem("ArmorBronzeChest"));
        var homes = StandJob.Homes(stand, me, Of(Piece("HelmetBronze", WornAs.Helmet)), rules);
        Assert.Equal(new[] { ("$item_shield_wood", 6) }, homes.Select(h => (h.Key.m_shared.m_name, h.Value.Place)));
        Assert.Same(other.Key, homes.Values.Single().Stand.Key);

        // Nor is it wanted on a stand someone else marked.
        Marked(99, there);
        Assert.Empty(StandJob.Homes(stand, me, Of(Piece("HelmetBronze", WornAs.Helmet)), rules));
    }

    [Fact]
    public void MyOtherStandsInRangeLendOnlyWhatTheEquipStillLacks()
    {
        Assert.True(Stands.Active);
        StandSettings.Lend.Value = true;
        var other = Marked(world.Me.GetPlayerID(), Piece("CapeDeerHide", WornAs.Cape));
        other.Write(2, World.NewItem("ArmorBronzeLegs"));
        other.Write(0, World.NewItem("HelmetBronze"));
        // The helmet I wear and the cape no stand has are not lent; the legs are.
        var request = new EquipRequest { Loadout = Of(Piece("HelmetBronze", WornAs.Helmet), Piece("ArmorBronzeLegs", WornAs.Legs), Piece("CapeDeerHide", WornAs.Cape)), Mode = EquipMode.SwapGearOnly, UseChests = false };
        var loan = Assert.Single(StandJob.Loans(stand, me, request));
        Assert.Equal((2, "ArmorBronzeLegs"), (loan.Place, loan.Piece.Item.Prefab));
        Assert.Same(other.Key, loan.From.Key);

        // Not from a stand out of range, nor one someone else marked.
        world.Stands[1].transform.position = new Vector3(40, 0, -2);
        Assert.Empty(StandJob.Loans(stand, me, request));
        world.Stands[1].transform.position = new Vector3(2, 0, -2);
        Assert.Single(StandJob.Loans(stand, me, request));
        Marked(99, Piece("CapeDeerHide", WornAs.Cape));
        Assert.Empty(StandJob.Loans(stand, me, request));
    }

    [Fact]
    public void TheHoverSaysWhatTheKeyWouldDoAndWhatTheStandLacks()
    {
        var other = Marked(world.Me.GetPlayerID(), Piece("HelmetBronze", WornAs.Helmet), Piece("ArmorBronzeLegs", WornAs.Legs));
        var mine = StandHover.Make(other);
        Assert.Contains("] Hang it back", mine);
        Assert.Contains("Not here: Bronze plate leggings", mine);
        StandHover.Forget();
        other.Write(2, World.NewItem("ArmorBronzeLegs"));
        Assert.Contains("] Put it on", StandHover.Make(other));

        // Another player's stand is left alone: no key, and nothing said lacking.
        StandHover.Forget();
        Marked(99, Piece("HelmetBronze", WornAs.Helmet), Piece("ArmorBronzeLegs", WornAs.Legs));
        Assert.DoesNotContain("] ", StandHover.Make(other));
    }
}
