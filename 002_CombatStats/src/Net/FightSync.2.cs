namespace CombatStats.Net;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using CombatStats.Collect;
using CombatStats.Model;
using CombatStats.Stats;
using CombatStats.Ui;

/// <summary>Route network events and normalized combat observations through the server.</summary>
internal sealed class FightSync : MonoBehaviour
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly Func<ZRoutedRpc, long> ServerPeerOf =
        AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
    private static readonly JsonSerializerSettings Json = new() { MaxDepth = 20 };
    private const string HelloRpc = "Sylerel.CombatStats.Hello.1";
    private const string ClockRpc = "Sylerel.CombatStats.Clock.1";
    private const string EventsRpc = "Sylerel.CombatStats.Events.1";
    private const string FeedRpc = "Sylerel.CombatStats.Feed.1";
    private readonly List<Observation> pending = [];
    private readonly Dictionary<long, PlayerIdentity> players = [];
    private List<KnownPlayer> known = [];
    private readonly Dictionary<long, Dictionary<long, long>> published = [];
    private EncounterRecorder recorder = new();
    private static double offset;
    private ZRoutedRpc bound;
    private long sequence;
    private string session = "";
    private double nextSend;
    private double nextHello;
    private bool synchronized;
    private string historyPath = "";

    /// <summary>Time on the world server's clock.</summary>
    internal static double Now => Clock.Elapsed.TotalSeconds + offset;

    /// <summary>Queue an observation for the connected server.</summary>
    internal void Queue(Observation report)
    {
        if (bound == null) return;
        report.Sequence = ++sequence;
        pending.Add(report);
    }

    /// <summary>Find an unambiguous name in the server's cached player list.</summary>
    internal DamageCollector.Source FindPlayer(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var matches = known.Where(x => x.Name == name).ToList();
        return matches.Count == 1 ? Source(matches[0]) : null;
    }

    /// <summary>Find an exact character name in the server's cached player list for a narrow fallback.</summary>
    internal DamageCollector.Source FindCharacter(string character)
    {
        var match = known.FirstOrDefault(x => x.Character == character);
        return match == null ? null : Source(match);
    }

    private static DamageCollector.Source Source(KnownPlayer player) =>
        new() { Id = player.Id, Name = player.Name };

    private void Update()
    {
        var net = ZNet.instance;
        var rpc = ZRoutedRpc.instance;
        if (!net || rpc == null)
        {
            if (bound != null) EndSession();
            return;
        }
        if (!ReferenceEquals(bound, rpc)) Bind(rpc, net);
        if (Player.m_localPlayer)
        {
            var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "combat-stats-state",
                $"world-{net.GetWorldUID()}-player-{DamageCollector.LocalId()}.dat");
            if (path != historyPath) OpenHistory(path);
            if (Clock.Elapsed.TotalSeconds >= nextHello)
            {
                nextHello = Clock.Elapsed.TotalSeconds + (synchronized ? 2.0 : 0.25);
                var player = Player.m_localPlayer;
                var location = player.transform.position;
                var value = new PlayerIdentity
                {
                    Id = player.GetPlayerID(), Name = player.GetPlayerName(), Character = DamageCollector.Key(player),
                    Sent = Clock.Elapsed.TotalSeconds, X = location.x, Y = location.y, Z = location.z
                };
                if (net.IsServer()) players[ZNet.GetUID()] = value;
                else rpc.InvokeRoutedRPC(ServerPeerOf(rpc), HelloRpc, Encode(value));
            }
        }
        if (Clock.Elapsed.TotalSeconds < nextSend) return;
        nextSend = Clock.Elapsed.TotalSeconds + 0.25;
        Plugin.Collector.Engagement();
        Flush(net, rpc);
        if (net.IsServer())
        {
            recorder.Tick(Now);
            Publish(net, rpc);
        }
        else if (synchronized) Plugin.History.Now = Now;
    }

    private void Bind(ZRoutedRpc rpc, ZNet net)
    {
        EndSession();
        bound = rpc;
        session = net.IsServer() ? Guid.NewGuid().ToString("N") : "";
        synchronized = net.IsServer();
        offset = 0;
        rpc.Register<string>(HelloRpc, Hello);
        rpc.Register<string>(ClockRpc, SetClock);
        rpc.Register<string>(EventsRpc, Events);
        rpc.Register<string>(FeedRpc, Feed);
        Plugin.Debug("Fight sync registered for a new world.");
    }

    private void EndSession()
    {
        CloseHistory();
        recorder = new();
        pending.Clear();
        players.Clear();
        known.Clear();
        published.Clear();
        sequence = 0;
        bound = null;
        synchronized = false;
        nextHello = 0;
        nextSend = 0;
        Plugin.Collector?.Clear();
        DetailWindow.Instance?.Close();
    }

    private void Hello(long sender, string json)
    {
        if (!ZNet.instance.IsServer()) return;
        var value = Decode<PlayerIdentity>(json);
        var peer = ZNet.instance.GetPeer(sender);
        if (value == null || peer == null || value.Id == 0 || value.Name == null || value.Name.Length > 160 || value.Character != peer.m_characterID.ToString()) return;
        players[sender] = value;
        bound.InvokeRoutedRPC(sender, ClockRpc, Encode(new ClockReply { Session = session, Echo = value.Sent, Time = Now }));
    }

    private void SetClock(long sender, string json)
    {
        if (ZNet.instance.IsServer() || sender != ServerPeerOf(bound)) return;
        var value = Decode<ClockReply>(json);
        if (value == null || string.IsNullOrEmpty(value.Session)) return;
        var now = Clock.Elapsed.TotalSeconds;
        var delay = now - value.Echo;
        if (delay < 0 || delay > 5 || double.IsNaN(value.Time) || double.IsInfinity(value.Time)) return;
        var next = value.Time + delay * 0.5 - now;
        foreach (var observation in pending) observation.Time += next - offset;
        offset = next;
        session = value.Session;
        synchronized = true;
    }

    private void Flush(ZNet net, ZRoutedRpc rpc)
    {
        if (pending.Count == 0 || !net.IsServer() && !synchronized) return;
        while (pending.Count > 0)
        {
            var batch = new CombatBatch { Session = session, Events = pending.Take(128).ToList() };
            pending.RemoveRange(0, batch.Events.Count);
            if (net.IsServer()) recorder.Receive(ZNet.GetUID(), batch.Events, Now);
            else rpc.InvokeRoutedRPC(ServerPeerOf(rpc), EventsRpc, Encode(batch));
        }
    }

    private void Events(long sender, string json)
    {
        if (!ZNet.instance.IsServer() || !players.ContainsKey(sender) || ZNet.instance.GetPeer(sender) == null) return;
        var value = Decode<CombatBatch>(json);
        if (value == null || value.Session != session || value.Events == null || value.Events.Count > 128 || value.Events.Any(x => x == null)) return;
        recorder.Receive(sender, value.Events, Now);
    }

    private void Publish(ZNet net, ZRoutedRpc rpc)
    {
        var connected = new HashSet<long>(net.GetPeers().Select(x => x.m_uid)) { ZNet.GetUID() };
        foreach (var id in players.Keys.Where(x => !connected.Contains(x)).ToList())
        {
            players.Remove(id);
            published.Remove(id);
            recorder.ForgetPeer(id);
        }
        known = players.Values.Select(x => new KnownPlayer { Id = x.Id, Name = x.Name, Character = x.Character }).ToList();
        foreach (var receiver in players.ToList())
        {
            if (!published.TryGetValue(receiver.Key, out var revisions)) published[receiver.Key] = revisions = new();
            var player = receiver.Value;
            var feed = new CombatFeed { Session = session, Time = Now, Redirects = recorder.Redirects, Players = known,
                Fights = recorder.Fights.Where(x => (x.Participants.ContainsKey(player.Id) || revisions.ContainsKey(x.Id) ||
                    x.Active && EncounterRecorder.Distance(x.X, x.Y, x.Z, player.X, player.Y, player.Z) <= 9216) &&
                    (x.Active || !revisions.TryGetValue(x.Id, out var revision) || revision != x.Revision)).ToList() };
            var encoded = Encode(feed);
            if (receiver.Key == ZNet.GetUID()) AcceptFeed(Decode<CombatFeed>(encoded));
            else rpc.InvokeRoutedRPC(receiver.Key, FeedRpc, encoded);
            foreach (var fight in feed.Fights) revisions[fight.Id] = fight.Revision;
            foreach (var id in revisions.Keys.Where(x => recorder.Fights.All(f => f.Id != x)).ToList()) revisions.Remove(id);
        }
    }

    private void Feed(long sender, string json)
    {
        if (ZNet.instance.IsServer() || sender != ServerPeerOf(bound) || !synchronized) return;
        var feed = Decode<CombatFeed>(json);
        if (feed == null || feed.Session != session) return;
        AcceptFeed(feed);
    }

    private void AcceptFeed(CombatFeed feed)
    {
        if (feed == null || historyPath.Length == 0) return;
        if (!ZNet.instance.IsServer()) known = feed.Players ?? [];
        Plugin.History.Receive(feed.Session, feed.Time, feed.Fights, feed.Redirects);
    }

    private void OpenHistory(string path)
    {
        CloseHistory();
        historyPath = path;
        Plugin.History = CombatHistory.Load(path, out var problem);
        if (problem != null) Plugin.Log.LogError(problem);
        Plugin.History.Changed += SaveHistory;
    }

    private void CloseHistory()
    {
        SaveHistory();
        Plugin.History.Changed -= SaveHistory;
        Plugin.History = new();
        historyPath = "";
    }

    private static void SaveHistory()
    {
        var problem = Plugin.History.Save();
        if (problem != null) Plugin.Log.LogWarning(problem);
    }

    internal static string Encode(object value) => JsonConvert.SerializeObject(value, Json);

    private static T Decode<T>(string value) where T : class
    {
        if (value == null || value.Length > 1048576) return null;
        try { return JsonConvert.DeserializeObject<T>(value, Json); }
        catch (JsonException exception) { Plugin.Log.LogWarning("Invalid combat packet: " + exception.Message); return null; }
    }
}
