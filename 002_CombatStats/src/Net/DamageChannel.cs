/*
 * Runs a per-frame network channel that carries hit reports from each player to the host and fight
 * results back. Update binds four routed RPCs whenever a new RPC instance appears and sends
 * periodic hello messages, which the host answers with its clock. Every quarter second it flushes
 * queued observations. Clients hold hits back until a clock reply sets their offset and session.
 * The host feeds batches into its EncounterRecorder, ticks it, and publishes a filtered feed to
 * each known peer. Feeds update Plugin.View, whose history is saved to a per-world, per-player
 * file and reset when the session ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

using CombatStats.Model;
using CombatStats.Stats;
using CombatStats.Ui;

namespace CombatStats.Net;

internal sealed class DamageChannel : MonoBehaviour
{
    /// <summary>
    /// Each decoded payload is also rejected unless its Protocol field is 1.
    /// </summary>
    private const string HelloRpc = "Sylerel.CombatStats.Hello.1";
    private const string ClockRpc = "Sylerel.CombatStats.Clock.1";
    private const string EventsRpc = "Sylerel.CombatStats.Events.1";
    private const string FeedRpc = "Sylerel.CombatStats.Feed.1";
    /// <summary>
    /// Monotonic local clock started once per process; Now adds offset so synchronized clients read
    /// the host's time base.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Seconds added to the local clock: zero on the host, and on clients set by SetClock from the
    /// host's reply.
    /// </summary>
    private static double offset;
    private ZRoutedRpc bound;
    private readonly List<Observation> pending = new();
    /// <summary>
    /// Known players keyed by network peer id; the host fills it from hello messages, while clients
    /// replace it with each feed.
    /// </summary>
    private readonly Dictionary<long, PlayerIdentity> players = new();
    /// <summary>
    /// Per peer, the revision of each fight last sent to it, so unchanged finished fights are not
    /// sent again.
    /// </summary>
    private readonly Dictionary<long, Dictionary<long, long>> published = new();
    /// <summary>
    /// Delegate bound once through AccessTools to GetServerPeerID, used as the target of every
    /// client-to-host RPC.
    /// </summary>
    private readonly static Func<ZRoutedRpc, long> ServerPeerOf = AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
    private static readonly Newtonsoft.Json.JsonSerializerSettings Json = new() { MaxDepth = 20 };
    private EncounterRecorder recorder = new();
    /// <summary>
    /// The host generates this on bind; clients adopt it from the clock reply and drop batches or
    /// feeds that don't match.
    /// </summary>
    private string session = "";
    private long sequence;
    private string historyPath = "";
    private double nextSend;
    private double nextHello;
    private bool synchronized;

    internal static double Now => Clock.Elapsed.TotalSeconds + offset;
    internal EncounterRecorder Recorder => recorder;

    /// <summary>
    /// Numbers reports in queue order and holds them until Flush; reports are dropped while no RPC
    /// instance is bound.
    /// </summary>
    internal void Queue(Observation report)
    {
        if (bound == null) return;
        report.Sequence = ++sequence;
        pending.Add(report);
    }

    /// <summary>
    /// Returns a source only when exactly one known player has this name, so a duplicate name gives
    /// null rather than a guess.
    /// </summary>
    internal Collect.DamageCollector.Source FindPlayer(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var matches = players.Values.Where(x => x.Name == name).ToList();
        return matches.Count == 1 ? Source(matches[0]) : null;
    }

    /// <summary>
    /// Unlike FindPlayer, this takes the first match by character key.
    /// </summary>
    internal Collect.DamageCollector.Source FindCharacter(string character)
    {
        var player = players.Values.FirstOrDefault(x => x.Character == character);
        return player != null ? Source(player) : null;
    }

    private static Collect.DamageCollector.Source Source(PlayerIdentity player)
        => new() { Id = player.Id, Name = player.Name };

    /// <summary>
    /// Losing ZNet or the RPC instance ends the session, and a new RPC instance triggers a fresh
    /// bind before anything is sent.
    /// </summary>
    private void Update()
    {
        if (!Plugin.Enabled) return;
        var net = ZNet.instance;
        var rpc = ZRoutedRpc.instance;
        if (!net || rpc == null)
        {
            if (bound != null) EndSession();
            return;
        }
        if (bound != rpc) Bind(rpc, net);
        if (Player.m_localPlayer)
        {
            // The file depends on world uid and local player id; a change of either saves the old
            // history and loads the new one.
            var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "combat-stats-state", "world-" + net.GetWorldUID() + "-player-" + Collect.DamageCollector.LocalId() + ".dat");
            if (path != historyPath) LoadHistory(path);
            if (Clock.Elapsed.TotalSeconds >= nextHello)
            {
                // Hello repeats every 0.25 s until synchronized, then every 2 s; an unsynchronized
                // client sending at 10.0 sends again at 10.25.
                nextHello = Clock.Elapsed.TotalSeconds + (synchronized ? 2 : 0.25);
                var player = Player.m_localPlayer;
                var position = player.transform.position;
                // Sent holds raw local time, not Now, because the host echoes it back and SetClock
                // measures the round trip on that same clock.
                var report = new PlayerIdentity { Id = player.GetPlayerID(), Name = player.GetPlayerName(), Character = Collect.DamageCollector.Key(player), Peer = ZNet.GetUID(), Sent = Clock.Elapsed.TotalSeconds, X = position.x, Y = position.y, Z = position.z };
                // The host registers itself directly instead of sending an RPC to itself.
                if (net.IsServer()) players[ZNet.GetUID()] = report;
                else rpc.InvokeRoutedRPC(ServerPeerOf(rpc), HelloRpc, Encode(report));
            }
        }
        // Collection, flushing and publishing run at most once per 0.25 s of local time.
        if (Clock.Elapsed.TotalSeconds < nextSend) return;
        nextSend = Clock.Elapsed.TotalSeconds + 0.25;
        Plugin.Collector.Engagement();
        Flush(net, rpc);
        if (net.IsServer())
        {
            // Only the host advances and publishes fights; clients only move the view's clock, and
            // only once they share the host's time base.
            recorder.Tick(Now);
            Publish(net, rpc);
        }
        else if (synchronized) Plugin.View.Now = Now;
    }

    private void Bind(ZRoutedRpc rpc, ZNet net)
    {
        // The previous session's state is cleared and its history saved before the new instance is
        // used.
        EndSession();
        bound = rpc;
        session = net.IsServer() ? Guid.NewGuid().ToString("N") : "";
        // The host is its own time reference, so it counts as synchronized at once.
        synchronized = net.IsServer();
        offset = 0;
        // All four handlers are registered on every side, and each checks whether it is running on
        // the host or on a client.
        rpc.Register<string>(HelloRpc, Hello);
        rpc.Register<string>(ClockRpc, SetClock);
        rpc.Register<string>(EventsRpc, Events);
        rpc.Register<string>(FeedRpc, Feed);
        Plugin.Debug("Combat channel registered for a new world.");
    }

    private void EndSession()
    {
        SaveHistory();
        historyPath = "";
        Plugin.View.Changed -= SaveHistory;
        Plugin.View = new CombatHistory();
        recorder = new EncounterRecorder();
        pending.Clear();
        players.Clear();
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
        var report = Decode<PlayerIdentity>(json);
        var peer = ZNet.instance.GetPeer(sender);
        // Rejects a report whose Character differs from the character id of the connection itself,
        // so a peer cannot register as another player; names over 160 characters are refused.
        if (report == null || report.Protocol != 1 || peer == null || report.Id == 0 || report.Name == null || report.Name.Length > 160 || report.Character != peer.m_characterID.ToString()) return;
        // Peer is taken from the real sender, never from the payload.
        report.Peer = sender;
        players[sender] = report;
        bound.InvokeRoutedRPC(sender, ClockRpc, Encode(new ClockReply { Session = session, Echo = report.Sent, Time = Now }));
    }

    private void SetClock(long sender, string json)
    {
        if (ZNet.instance.IsServer() || sender != ServerPeerOf(bound)) return;
        var reply = Decode<ClockReply>(json);
        if (reply == null || reply.Protocol != 1 || string.IsNullOrEmpty(reply.Session)) return;
        var now = Clock.Elapsed.TotalSeconds;
        // Round trip measured on the local clock; a negative delay or one over 5 s discards the
        // reply.
        var delay = now - reply.Echo;
        if (delay < 0 || delay > 5 || double.IsNaN(reply.Time) || double.IsInfinity(reply.Time)) return;
        // Assumes the reply took half the round trip: local 100.0, echo 99.8 and host time 500.0
        // give delay 0.2 and offset 500.1 − 100.0 = 400.1.
        var next = reply.Time + delay * 0.5 - now;

        // Pending hits already hold client time, while history tracks server time.
        foreach (var report in pending) report.Time += next - offset;
        // Set only after the loop, because the shift applied to queued hits depends on the old
        // offset.
        offset = next;
        session = reply.Session;
        synchronized = true;
    }

    private void Flush(ZNet net, ZRoutedRpc rpc)
    {
        // Clients keep hits queued until synchronized, so hits are never sent with unconverted
        // times or before a session has been received.
        if (pending.Count == 0 || !net.IsServer() && !synchronized) return;
        while (pending.Count > 0)
        {
            // Batch size matches the 128 limit that Events enforces; 300 pending hits go out as
            // 128, 128 and 44.
            var batch = new CombatBatch { Session = session, Events = pending.Take(128).ToList() };
            pending.RemoveRange(0, batch.Events.Count);
            // The host's own hits go straight into the recorder under its own peer id.
            if (net.IsServer()) recorder.Receive(ZNet.GetUID(), batch.Events, Now);
            else rpc.InvokeRoutedRPC(ServerPeerOf(rpc), EventsRpc, Encode(batch));
        }
    }

    private void Events(long sender, string json)
    {
        // Only peers that already sent a valid hello and are still connected may submit batches.
        if (!ZNet.instance.IsServer() || !players.ContainsKey(sender) || ZNet.instance.GetPeer(sender) == null) return;
        var batch = Decode<CombatBatch>(json);
        if (batch == null || batch.Protocol != 1 || batch.Session != session || batch.Events == null || batch.Events.Count > 128 || batch.Events.Any(x => x == null)) return;

        // The sender id is the authority. A payload cannot move damage to another player.
        recorder.Receive(sender, batch.Events, Now);
    }

    private void Publish(ZNet net, ZRoutedRpc rpc)
    {
        // The host's own uid is added so its entry survives the disconnect sweep.
        var connected = new HashSet<long>(net.GetPeers().Select(x => x.m_uid)) { ZNet.GetUID() };
        // Players whose peer has left are forgotten everywhere, including in the recorder.
        foreach (var peer in players.Keys.Where(x => !connected.Contains(x)).ToList())
        {
            players.Remove(peer);
            published.Remove(peer);
            recorder.ForgetPeer(peer);
        }
        foreach (var pair in players.ToList())
        {
            var player = pair.Value;
            if (!published.TryGetValue(pair.Key, out var revisions)) published[pair.Key] = revisions = [];
            // A fight qualifies if the player took part, was sent it before, or it is active
            // within Radius (Distance is compared with Radius squared); finished fights are resent
            // only when their revision has changed.
            var feed = new CombatFeed { Session = session, Time = Now, Redirects = recorder.Redirects, Players = players.Values.ToList(), Fights = recorder.Fights.Where(x => (x.Participants.ContainsKey(player.Id) || revisions.ContainsKey(x.Id) || x.Active && EncounterRecorder.Distance(x.X, x.Y, x.Z, player.X, player.Y, player.Z) <= recorder.Radius * recorder.Radius) && (x.Active || !revisions.TryGetValue(x.Id, out var revision) || revision != x.Revision)).ToList() };
            var encoded = Encode(feed);
            // The host's own feed is encoded and decoded, so it receives a separate object built
            // the same way as a client's.
            if (pair.Key == ZNet.GetUID()) AcceptFeed(Decode<CombatFeed>(encoded));
            else rpc.InvokeRoutedRPC(pair.Key, FeedRpc, encoded);
            // Revisions are recorded after sending, and entries for fights the recorder no longer
            // holds are pruned.
            foreach (var encounter in feed.Fights) revisions[encounter.Id] = encounter.Revision;
            foreach (var id in revisions.Keys.Where(x => !recorder.Fights.Any(f => f.Id == x)).ToList()) revisions.Remove(id);
        }
    }

    private void Feed(long sender, string json)
    {
        // Feeds are accepted only from the host and only after clock sync has set the session.
        if (ZNet.instance.IsServer() || sender != ServerPeerOf(bound) || !synchronized) return;
        var feed = Decode<CombatFeed>(json);
        if (feed == null || feed.Protocol != 1 || feed.Session != session) return;
        AcceptFeed(feed);
    }

    private void AcceptFeed(CombatFeed feed)
    {
        // Feeds are ignored until a history file has been chosen, which needs a local player.
        if (feed == null || historyPath.Length == 0) return;

        if (!ZNet.instance.IsServer())
        {
            players.Clear();
            // Clients rebuild their player table from each feed, so FindPlayer and FindCharacter
            // search the host's list.
            foreach (var player in feed.Players) players[player.Peer] = player;
        }
        Plugin.View.Receive(feed.Session, feed.Time, feed.Fights, feed.Redirects);
    }

    private void LoadHistory(string path)
    {
        // The old view is saved and unhooked first, so it no longer writes once the path changes.
        SaveHistory();
        Plugin.View.Changed -= SaveHistory;
        Plugin.View = new CombatHistory();
        historyPath = path;
        if (File.Exists(path))
        {
            // A null deserialization result is replaced by an empty SavedHistory.
            try { Plugin.View.Saved = Newtonsoft.Json.JsonConvert.DeserializeObject<SavedHistory>(File.ReadAllText(path), Json) ?? new SavedHistory(); }
            catch (Newtonsoft.Json.JsonException ex)
            {
                // On a parse error the file is copied aside with a UTC timestamp and the view
                // starts empty; the next save overwrites the original path.
                var archive = path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                File.Copy(path, archive);
                Plugin.Log.LogError("Could not read combat history; preserved it at " + archive + ": " + ex.Message);
            }
        }
        // From here on, every Changed event writes the history to historyPath.
        Plugin.View.Changed += SaveHistory;
    }

    private void SaveHistory()
    {
        // Does nothing while no path is chosen, which covers EndSession when no history was
        // loaded.
        if (historyPath.Length > 0) Storage.Write(historyPath, Encode(Plugin.View.Saved));
    }

    internal static string Encode(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value, Json);

    private static T Decode<T>(string value) where T : class
    {
        // Payloads over 1,048,576 characters are refused before parsing, and MaxDepth 20 limits
        // nesting.
        if (value == null || value.Length > 1048576) return null;
        try { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(value, Json); }
        catch (Newtonsoft.Json.JsonException ex)
        {
            // Malformed JSON yields null, which every caller treats as a dropped packet.
            Plugin.Log.LogWarning("Invalid combat packet: " + ex.Message);
            return null;
        }
    }
}
