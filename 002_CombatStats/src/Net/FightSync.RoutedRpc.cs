/*
 * Carries player hellos, clock sync, observation batches and per-player fight feeds over routed
 * RPCs. Hello records a sender's identity and answers it with a ClockReply, from which SetClock on
 * the client takes an offset and the session. Only once that has happened does a client's Flush
 * send its queued observations and its Feed accept feeds. Publish drops departed peers and sends
 * each known player the fights that concern them.
 */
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
internal sealed partial class FightSync : MonoBehaviour
{
    private static readonly Func<ZRoutedRpc, long> ServerPeerOf =
        AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));

    private void Hello(long sender, string json)
    {
        if (!ZNet.instance.IsServer()) return;
        var identity = Decode<PlayerIdentity>(json);
        var peer = ZNet.instance.GetPeer(sender);
        // An identity is dropped unless it has a non-zero Id, a name of at most 160 characters and
        // a Character equal to the connecting peer's character id.
        if (identity == null || peer == null || identity.Id == 0 || identity.Name == null || identity.Name.Length > 160 || identity.Character != peer.m_characterID.ToString()) return;
        players[sender] = identity;
        // The client's own Sent time is echoed back so it can measure the round trip.
        bound.InvokeRoutedRPC(sender, ClockRpc, Encode(new ClockReply { Session = session, Echo = identity.Sent, Time = Now }));
    }

    private void SetClock(long sender, string json)
    {
        // Only a reply from the server peer is taken.
        if (ZNet.instance.IsServer() || sender != ServerPeerOf(bound)) return;
        var clock = Decode<ClockReply>(json);
        if (clock == null || string.IsNullOrEmpty(clock.Session)) return;
        var now = Clock.Elapsed.TotalSeconds;
        var delay = now - clock.Echo;
        if (delay < 0 || delay > 5 || double.IsNaN(clock.Time) || double.IsInfinity(clock.Time)) return;
        // The server time is treated as half the round trip old: sent at 10.0, received at 10.4,
        // server Time 100.0 gives next = 100.0 + 0.2 - 10.4 = 89.8.
        var next = clock.Time + delay * 0.5 - now;
        // Queued observations are shifted by the change in offset.
        foreach (var observation in pending) observation.Time += next - offset;
        offset = next;
        session = clock.Session;
        synchronized = true;
    }

    private void Flush(ZNet net, ZRoutedRpc rpc)
    {
        // A client holds its queue until its clock is synchronized.
        if (pending.Count == 0 || !net.IsServer() && !synchronized) return;
        while (pending.Count > 0)
        {
            // Batches carry at most 128 events; on the server they go straight to the recorder
            // under the local UID.
            var batch = new CombatBatch { Session = session, Events = pending.Take(128).ToList() };
            pending.RemoveRange(0, batch.Events.Count);
            if (net.IsServer()) recorder.Receive(ZNet.GetUID(), batch.Events, Now);
            else rpc.InvokeRoutedRPC(ServerPeerOf(rpc), EventsRpc, Encode(batch));
        }
    }

    private void Publish(ZNet net, ZRoutedRpc rpc)
    {
        // The local UID counts as connected, so the host's own entry is never dropped here.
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
            // A fight goes to a player who took part, who was sent it before, or who is within
            // Radius of it while it is active; an ended fight is sent again only when its revision
            // differs from the one last sent.
            var feed = new CombatFeed { Session = session, Time = Now, Redirects = recorder.Redirects, Players = known,
                Fights = recorder.Fights.Where(x => (x.Participants.ContainsKey(player.Id) || revisions.ContainsKey(x.Id) ||
                    x.Active && EncounterRecorder.Distance(x.X, x.Y, x.Z, player.X, player.Y, player.Z) <= EncounterRecorder.Radius * EncounterRecorder.Radius) &&
                    (x.Active || !revisions.TryGetValue(x.Id, out var revision) || revision != x.Revision)).ToList() };
            var encoded = Encode(feed);
            // The local player's feed takes the same encode and decode as a remote one.
            if (receiver.Key == ZNet.GetUID()) AcceptFeed(Decode<CombatFeed>(encoded));
            else rpc.InvokeRoutedRPC(receiver.Key, FeedRpc, encoded);
            foreach (var fight in feed.Fights) revisions[fight.Id] = fight.Revision;
            // Revisions of fights the recorder no longer holds are forgotten.
            foreach (var id in revisions.Keys.Where(x => recorder.Fights.All(f => f.Id != x)).ToList()) revisions.Remove(id);
        }
    }

    private void Feed(long sender, string json)
    {
        // A feed is taken only from the server, after clock sync, and only for the current
        // session.
        if (ZNet.instance.IsServer() || sender != ServerPeerOf(bound) || !synchronized) return;
        var feed = Decode<CombatFeed>(json);
        if (feed == null || feed.Session != session) return;
        AcceptFeed(feed);
    }
}
