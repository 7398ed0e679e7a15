// The host's part: a small fixed world of the game (the network, the item catalogue, the HUD and
// inventory canvas, the console, the local player with some gear, chests, armour stands and creatures
// to fight), the plug-ins loaded as the mod loader loads them, and game time that runs in step with
// the clock. A game can host the world on 127.0.0.1 or join a host: the host's chests, stands and
// creatures then come from the host, and each game sees the other's player.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;
using Object = UnityEngine.Object;

namespace Example;

public sealed class World
{
    public const long WorldId = 42;
    public static readonly string[] PluginAssemblies = ["Outfitter", "CombatStats"];

    public ZNet Net;
    public Player Me;
    public Terminal Terminal;
    public readonly Dictionary<string, Character> Creatures = new();
    public readonly List<Container> Chests = new();
    public readonly List<ArmorStand> Stands = new();
    public readonly List<BaseUnityPlugin> Plugins = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly Dictionary<long, string> met = new();
    double shown;
    // The character's file, where the game's player profile keeps the player's custom data between runs.
    string profile;

    // The item catalogue: prefab, $item_ token, shown name, type, stack size, food health/stamina/eitr.
    static readonly (string Prefab, string Token, string Name, ItemType Type, int Stack, float Health, float Stamina, float Eitr)[] Items =
    [
        ("SwordIron", "sword_iron", "Iron sword", ItemType.OneHandedWeapon, 1, 0, 0, 0),
        ("AxeBronze", "axe_bronze", "Bronze axe", ItemType.OneHandedWeapon, 1, 0, 0, 0),
        ("Club", "club", "Club", ItemType.OneHandedWeapon, 1, 0, 0, 0),
        ("Bow", "bow", "Crude bow", ItemType.Bow, 1, 0, 0, 0),
        ("ShieldWood", "shield_wood", "Wood shield", ItemType.Shield, 1, 0, 0, 0),
        ("HelmetBronze", "helmet_bronze", "Bronze helmet", ItemType.Helmet, 1, 0, 0, 0),
        ("ArmorBronzeChest", "chest_bronze", "Bronze plate cuirass", ItemType.Chest, 1, 0, 0, 0),
        ("ArmorBronzeLegs", "legs_bronze", "Bronze plate leggings", ItemType.Legs, 1, 0, 0, 0),
        ("CapeDeerHide", "cape_deerhide", "Deer hide cape", ItemType.Shoulder, 1, 0, 0, 0),
        ("BeltStrength", "belt_strength", "Megingjord", ItemType.Utility, 1, 0, 0, 0),
        ("TrinketBronze", "trinket_bronze", "Bronze trinket", ItemType.Trinket, 1, 0, 0, 0),
        ("ArrowWood", "arrow_wood", "Wood arrow", ItemType.Ammo, 100, 0, 0, 0),
        ("PickaxeAntler", "pickaxe_antler", "Antler pickaxe", ItemType.Tool, 1, 0, 0, 0),
        ("Hammer", "hammer", "Hammer", ItemType.Tool, 1, 0, 0, 0),
        ("Torch", "torch", "Torch", ItemType.Torch, 1, 0, 0, 0),
        ("CookedMeat", "cookedmeat", "Cooked meat", ItemType.Consumable, 20, 30, 10, 0),
        ("Honey", "honey", "Honey", ItemType.Consumable, 50, 8, 35, 0),
        ("MushroomMagecap", "magecap", "Magecap", ItemType.Consumable, 50, 25, 25, 25),
        ("Wood", "wood", "Wood", ItemType.Material, 50, 0, 0, 0),
        ("Stone", "stone", "Stone", ItemType.Material, 50, 0, 0, 0),
        ("Resin", "resin", "Resin", ItemType.Material, 50, 0, 0, 0),
        ("TrophyBoar", "trophy_boar", "Boar trophy", ItemType.Trophy, 20, 0, 0, 0),
    ];

    /// <summary>Builds the world afresh, with the loader's folders under folder; a game that joins a host (server false) gets the chests, stands and creatures from it.</summary>
    public static World Build(string folder, long playerId = 7, string playerName = "Ann", bool server = true)
    {
        FrameLoop.Reset();
        Chainloader.PluginInfos.Clear();
        Paths.SetRoot(folder);
        var world = new World();
        var game = new GameObject("_Game");
        world.Net = game.AddComponent<ZNet>();
        world.Net.m_worldUID = WorldId;
        world.Net.m_isServer = server;
        game.AddComponent<ZNetScene>();
        game.AddComponent<Menu>();
        game.AddComponent<GameCamera>();
        game.AddComponent<Chat>();
        // The world's host runs the server-side modules that answer the plug-ins' hellos.
        if (server) game.AddComponent<ServerModules>();
        world.Terminal = game.AddComponent<Terminal>();
        BuildCanvas();
        BuildCatalogue();
        Localization.instance.AddWord("piece_armorstand", "Armour stand");
        Localization.instance.AddWord("piece_chestwood", "Chest");
        ChestPrefab();
        StandPrefab();
        foreach (var word in new[] { "boar:Boar", "wolf:Wolf", "troll:Troll", "eikthyr:Eikthyr", "neck:Neck" })
            Localization.instance.AddWord("enemy_" + word.Split(':')[0], word.Split(':')[1]);
        Prefab("Player", "Player", 100, typeof(Player));
        Prefab("Boar", "$enemy_boar", 60, typeof(Character), typeof(AnimalAI));
        Prefab("Wolf", "$enemy_wolf", 80, typeof(Character), typeof(MonsterAI));
        Prefab("Troll", "$enemy_troll", 600, typeof(Character), typeof(MonsterAI));
        Prefab("Neck", "$enemy_neck", 30, typeof(Character), typeof(AnimalAI));
        Prefab("Eikthyr", "$enemy_eikthyr", 500, typeof(Character), typeof(MonsterAI)).m_boss = true;
        world.Me = ZNetScene.instance.Spawn("Player", server ? Vector3.zero : new Vector3(2, 0, 0)).GetComponent<Player>();
        world.Me.SetPlayerID(playerId, playerName);
        Player.m_localPlayer = world.Me;
        world.profile = Path.Combine(folder, "characters", playerName.ToLowerInvariant() + ".fch");
        if (File.Exists(world.profile))
        {
            ZPackage saved = new(File.ReadAllBytes(world.profile));
            for (var i = saved.ReadInt(); i > 0; i--) world.Me.m_customData[saved.ReadString()] = saved.ReadString();
        }
        foreach (var (name, count) in new[] { ("SwordIron", 1), ("ShieldWood", 1), ("HelmetBronze", 1), ("ArmorBronzeChest", 1), ("Torch", 1),
                     ("Hammer", 1), ("CookedMeat", 5), ("Honey", 10), ("Wood", 20) })
            world.Me.GetInventory().AddItem(NewItem(name, count));
        foreach (var item in world.Me.GetInventory().GetAllItems().Take(4).ToList()) world.Me.EquipItem(item);
        var x = 4f;
        foreach (var name in new[] { "Boar", "Wolf", "Troll", "Neck", "Eikthyr" })
            if (server) world.Creatures[name] = ZNetScene.instance.Spawn(name, new Vector3(x += 3, 0, 5)).GetComponent<Character>();
        if (!server) return world;
        Chest(world, new Vector3(3, 0, 2), ("Wood", 30), ("Stone", 40), ("Resin", 10));
        Chest(world, new Vector3(-3, 0, 2), ("AxeBronze", 1), ("Bow", 1), ("ArrowWood", 50), ("PickaxeAntler", 1));
        Chest(world, new Vector3(0, 0, -4), ("ArmorBronzeLegs", 1), ("CapeDeerHide", 1), ("BeltStrength", 1), ("TrinketBronze", 1),
            ("MushroomMagecap", 10), ("CookedMeat", 10));
        Chest(world, new Vector3(200, 0, 0), ("Club", 1), ("TrophyBoar", 3));
        foreach (var at in new[] { new Vector3(-2, 0, -2), new Vector3(2, 0, -2) })
            world.Stands.Add(Placed("ArmorStand", at, world.Me).GetComponent<ArmorStand>());
        return world;
    }

    /// <summary>A new stack of the catalogue's item (by prefab name), as the game makes one.</summary>
    public static ItemDrop.ItemData NewItem(string prefab, int count = 1)
    {
        var asset = ObjectDB.instance.GetItemPrefab(prefab) ?? throw new ArgumentException($"No item \"{prefab}\".");
        var item = asset.GetComponent<ItemDrop>().m_itemData.Clone();
        (item.m_stack, item.m_dropPrefab) = (count, asset);
        return item;
    }

    static void BuildCatalogue()
    {
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        foreach (var (prefab, token, name, type, stack, health, stamina, eitr) in Items)
        {
            var go = new GameObject(prefab);
            FrameLoop.Asset(go);
            go.AddComponent<ZNetView>();   // a dropped item is an object of the world
            go.AddComponent<ItemDrop>().m_itemData.m_shared = new()
            {
                m_name = "$item_" + token, m_itemType = type, m_maxStackSize = stack,
                m_food = health, m_foodStamina = stamina, m_foodEitr = eitr, m_weight = stack > 1 ? 0.5f : 2f,
            };
            // Its icon, named as the item is shown: `item NAME` finds it on screen.
            var icon = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), Vector2.zero);
            icon.name = name;
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = [icon];
            // Worn and held items hang on the body (and a stand) by their attach point; the utility piece has no model to hang.
            if (go.GetComponent<ItemDrop>().m_itemData.IsEquipable() && type != ItemType.Utility) new GameObject("attach").transform.SetParent(go.transform, false);
            db.m_items.Add(go);
            Localization.instance.AddWord("item_" + token, name);
        }
    }

    /// <summary>A built piece of the world: spawned from its prefab, made by the player.</summary>
    static GameObject Placed(string prefab, Vector3 at, Player maker)
    {
        var go = ZNetScene.instance.Spawn(prefab, at);
        go.GetComponent<Piece>().SetCreator(maker.GetPlayerID());
        return go;
    }

    static void Chest(World world, Vector3 at, params (string Item, int Count)[] items)
    {
        var chest = Placed("piece_chest_wood", at, world.Me).GetComponent<Container>();
        foreach (var (item, count) in items) chest.GetInventory().AddItem(NewItem(item, count));
        world.Chests.Add(chest);
    }

    static void ChestPrefab()
    {
        var prefab = new GameObject("piece_chest_wood");
        FrameLoop.Asset(prefab);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Piece>();
        prefab.AddComponent<WearNTear>();
        prefab.AddComponent<Container>().m_name = "$piece_chestwood";
        ZNetScene.instance.AddPrefab(prefab);
    }

    // The game's stand: its view before the stand, a switch per place, a support, the figure and the drop point.
    static void StandPrefab()
    {
        var prefab = new GameObject("ArmorStand");
        FrameLoop.Asset(prefab);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Piece>();
        prefab.AddComponent<WearNTear>();
        var stand = prefab.AddComponent<ArmorStand>();
        Transform Child(string name)
        {
            var child = new GameObject(name).transform;
            child.SetParent(prefab.transform, false);
            return child;
        }
        foreach (var (name, slot, types) in new[]
                 {
                     ("helmet", VisSlot.Helmet, new[] { ItemType.Helmet }), ("chest", VisSlot.Chest, new[] { ItemType.Chest }),
                     ("legs", VisSlot.Legs, new[] { ItemType.Legs }), ("cape", VisSlot.Shoulder, new[] { ItemType.Shoulder }),
                     ("utility", VisSlot.Utility, new[] { ItemType.Utility }),
                     ("weapon", VisSlot.BackRight, new[] { ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.TwoHandedWeaponLeft, ItemType.Bow, ItemType.Tool }),
                     ("shield", VisSlot.BackLeft, new[] { ItemType.Shield }),
                 })
        {
            var use = Child(name).gameObject.AddComponent<Switch>();
            use.m_hoverText = "$piece_armorstand";
            stand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_switch = use, m_slot = slot, m_supportedTypes = types.ToList() });
        }
        // The sword's rack stands while the figure holds the sword.
        var rack = Child("sword rack").gameObject;
        rack.SetActive(false);
        stand.m_supports.Add(new ArmorStand.ArmorStandSupport { m_items = { ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>() }, m_supports = { rack } });
        stand.m_visEquipment = Child("figure").gameObject.AddComponent<VisEquipment>();
        stand.m_visEquipment.m_isArmorStand = true;
        stand.m_dropSpawnPoint = Child("drop");
        ZNetScene.instance.AddPrefab(prefab);
    }

    static void BuildCanvas()
    {
        var canvas = new GameObject("GUI", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var hud = new GameObject("hud", typeof(RectTransform));
        hud.transform.SetParent(canvas.transform, false);
        hud.AddComponent<Hud>();
        var messages = hud.AddComponent<MessageHud>();
        TMP_Text Message(string name)
        {
            var text = new GameObject(name, typeof(RectTransform));
            text.transform.SetParent(hud.transform, false);
            return text.AddComponent<TextMeshProUGUI>();
        }
        messages.m_messageText = Message("TopLeftMessage");
        messages.m_messageCenterText = Message("CenterMessage");
        var inventory = new GameObject("InventoryGui", typeof(RectTransform));
        inventory.transform.SetParent(canvas.transform, false);
        var gui = inventory.AddComponent<InventoryGui>();
        gui.m_takeAllButton = WindowButton("TakeAll", "Take all", inventory.transform);
        gui.m_stackAllButton = WindowButton("StackAll", "Place stacks", inventory.transform);
        gui.m_outside = WindowButton("Outside", "Outside the windows", inventory.transform);
        var panel = new GameObject("Player", typeof(RectTransform));
        panel.transform.SetParent(inventory.transform, false);
        gui.m_player = (RectTransform)panel.transform;
        panel.AddComponent<Image>().color = new Color(0.1f, 0.09f, 0.07f, 0.95f);
        gui.m_playerGrid = Grid("PlayerGrid", panel.transform);
        var container = new GameObject("Container", typeof(RectTransform));
        container.transform.SetParent(inventory.transform, false);
        gui.m_containerGrid = Grid("ContainerGrid", container.transform);
    }

    // A button of the chest window, shown while a chest is open.
    static Button WindowButton(string name, string text, Transform under)
    {
        var button = new GameObject(name, typeof(RectTransform));
        button.transform.SetParent(under, false);
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(button.transform, false);
        var shown = label.AddComponent<TextMeshProUGUI>();
        (shown.text, shown.color) = (text, new Color(0.85f, 0.79f, 0.65f, 1f));
        var click = button.AddComponent<Button>();
        button.SetActive(false);
        return click;
    }

    static InventoryGrid Grid(string name, Transform under)
    {
        var grid = new GameObject(name, typeof(RectTransform));
        grid.transform.SetParent(under, false);
        return grid.AddComponent<InventoryGrid>();
    }

    static Character Prefab(string name, string shownName, float health, Type kind, Type ai = null)
    {
        var prefab = new GameObject(name);
        FrameLoop.Asset(prefab);
        prefab.AddComponent<ZNetView>();
        if (ai != null) prefab.AddComponent(ai);
        var character = (Character)prefab.AddComponent(kind);
        character.m_name = shownName;
        character.m_health = health;
        ZNetScene.instance.AddPrefab(prefab);
        return character;
    }

    /// <summary>Loads every built plug-in as the loader does: a GameObject, its plug-in class, PluginInfos.</summary>
    public void LoadPlugins()
    {
        foreach (var name in PluginAssemblies.Append("Stubs"))   // Stubs: the configuration manager's stand-in
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == name)
                ?? System.Reflection.Assembly.Load(name);
            foreach (var type in assembly.GetTypes().Where(x => typeof(BaseUnityPlugin).IsAssignableFrom(x) && !x.IsAbstract))
            {
                var holder = new GameObject(type.FullName);
                var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                Plugins.Add(plugin);
            }
        }
    }

    /// <summary>Hosts the world for other games on 127.0.0.1 and port.</summary>
    public void Host(int port) => Net.Listen(port);

    /// <summary>Joins the host on 127.0.0.1 and port, and waits until the host's objects are here.</summary>
    public void Join(int port)
    {
        Net.Connect(port);
        ZNetPeer host = null;
        if (!WaitFor(() => (host = Net.GetServerPeer()) != null && host.IsReady() && ZNetScene.instance.FindInstance(host.m_characterID), 10))
            throw new IOException($"The host on 127.0.0.1:{port} did not answer.");
        foreach (var character in Character.GetAllCharacters().Where(x => !x.IsPlayer()))
            Creatures[character.name.Replace("(Clone)", "")] = character;
        uint Made(Component x) => x.GetComponent<ZNetView>().GetZDO().m_uid.ID;
        Chests.AddRange(Object.FindObjectsOfType<Container>().OrderBy(Made));
        Stands.AddRange(Object.FindObjectsOfType<ArmorStand>().OrderBy(Made));
    }

    /// <summary>Says which other games' players came or left since the last call, and which game owns each.</summary>
    public string News()
    {
        var said = "";
        var here = Net ? Net.GetPeers().Where(x => x.IsReady()).ToList() : new List<ZNetPeer>();
        foreach (var peer in here.Where(x => !met.ContainsKey(x.m_uid)))
        {
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null) continue;
            met[peer.m_uid] = zdo.GetString(ZDOVars.s_playerName);
            said += $"{met[peer.m_uid]} (player {zdo.GetLong(ZDOVars.s_playerID)}) is here; its game {zdo.GetOwner()} owns it"
                + (peer.m_server ? ", and hosts the world.\n" : ".\n");
        }
        foreach (var gone in met.Keys.Where(x => here.All(y => y.m_uid != x)).ToList())
        {
            said += $"{met[gone]} left.\n";
            met.Remove(gone);
        }
        return said;
    }

    /// <summary>Runs frames until done holds or this many seconds pass; true when it held.</summary>
    public bool WaitFor(Func<bool> done, double seconds)
    {
        for (var end = clock.Elapsed.TotalSeconds + seconds; !done(); Wait(Time.deltaTime))
            if (clock.Elapsed.TotalSeconds > end) return false;
        return true;
    }

    /// <summary>Runs frames for this many game seconds, in step with the clock, since the plug-ins time their sends by it.</summary>
    public void Wait(double seconds)
    {
        // Time the host spent outside Wait passes no game time.
        shown = Math.Max(shown, clock.Elapsed.TotalSeconds);
        var end = shown + seconds;
        do
        {
            var ahead = shown + Time.deltaTime - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            FrameLoop.Frame();
            shown += Time.deltaTime;
        }
        while (shown < end - 1e-4);
    }

    /// <summary>A hit of the given kind, from attacker (the player when null) on target.</summary>
    public static HitData Hit(Character attacker, float amount, string kind = "slash")
    {
        var hit = new HitData { m_skill = attacker is Player ? Skills.SkillType.Swords : Skills.SkillType.None };
        var field = typeof(HitData.DamageTypes).GetField("m_" + kind.ToLowerInvariant())
            ?? throw new ArgumentException("No damage kind " + kind);
        object damage = hit.m_damage;
        field.SetValue(damage, amount);
        hit.m_damage = (HitData.DamageTypes)damage;
        hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>Leaves the world as the game does (the character's custom data saved, the network goes, a frame runs), then quits.</summary>
    public void Quit()
    {
        if (Me)
        {
            ZPackage character = new();
            character.Write(Me.m_customData.Count);
            foreach (var (key, value) in Me.m_customData) { character.Write(key); character.Write(value); }
            Directory.CreateDirectory(Path.GetDirectoryName(profile));
            File.WriteAllBytes(profile, character.GetArray());
        }
        if (Net) Object.Destroy(Net.gameObject);
        FrameLoop.Frame();
        FrameLoop.Quit();
        foreach (var plugin in Plugins.Where(x => x)) Object.Destroy(plugin.gameObject);
    }
}
