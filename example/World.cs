// The host's part: a small fixed world of the game (the network, the HUD and inventory canvas, the
// local player and creatures to fight), the plug-ins loaded as the mod loader loads them, and game
// time that runs in step with the clock. A game can host the world on 127.0.0.1 or join a host:
// the host's creatures then come from the host, and each game sees the other's player.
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
using Object = UnityEngine.Object;

namespace Example;

public sealed class World
{
    public const long WorldId = 42;
    public static readonly string[] PluginAssemblies = ["Outfitter", "CombatStats"];

    public ZNet Net;
    public Player Me;
    public readonly Dictionary<string, Character> Creatures = new();
    public readonly List<BaseUnityPlugin> Plugins = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly Dictionary<long, string> met = new();
    double shown;

    /// <summary>Builds the world afresh, with the loader's folders under folder; a game that joins a host (server false) gets the creatures from it.</summary>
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
        BuildCanvas();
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
        var x = 4f;
        foreach (var name in new[] { "Boar", "Wolf", "Troll", "Neck", "Eikthyr" })
            if (server) world.Creatures[name] = ZNetScene.instance.Spawn(name, new Vector3(x += 3, 0, 5)).GetComponent<Character>();
        return world;
    }

    static void BuildCanvas()
    {
        var canvas = new GameObject("GUI", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var hud = new GameObject("hud", typeof(RectTransform));
        hud.transform.SetParent(canvas.transform, false);
        hud.AddComponent<Hud>();
        var inventory = new GameObject("InventoryGui", typeof(RectTransform));
        inventory.transform.SetParent(canvas.transform, false);
        var gui = inventory.AddComponent<InventoryGui>();
        var take = new GameObject("TakeAll", typeof(RectTransform));
        take.transform.SetParent(inventory.transform, false);
        gui.m_takeAllButton = take.AddComponent<Button>();
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(take.transform, false);
        label.AddComponent<TextMeshProUGUI>().color = new Color(0.85f, 0.79f, 0.65f, 1f);
        take.SetActive(false);
        var panel = new GameObject("Player", typeof(RectTransform));
        panel.transform.SetParent(inventory.transform, false);
        gui.m_player = (RectTransform)panel.transform;
        panel.AddComponent<Image>().color = new Color(0.1f, 0.09f, 0.07f, 0.95f);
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
        foreach (var name in PluginAssemblies)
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

    /// <summary>Leaves the world as the game does (the network goes, a frame runs), then quits.</summary>
    public void Quit()
    {
        if (Net) Object.Destroy(Net.gameObject);
        FrameLoop.Frame();
        FrameLoop.Quit();
        foreach (var plugin in Plugins.Where(x => x)) Object.Destroy(plugin.gameObject);
    }
}
