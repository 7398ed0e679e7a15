/*
 * Exchanges combat reports between each client and the host, and sends fight updates back to the
 * clients. Each frame, Update binds to the current routed RPC instance and sends a hello with the
 * local player's identity and position. Every quarter second it flushes queued observations: the
 * host records its own directly, while clients send them in batches. On the host, Hello checks a
 * peer's claimed character and replies with the host clock, Events buffers the reports each peer
 * sends, CollectAuthorized passes on only the reports ReportOwnership ties to the sender, and
 * Publish sends each player the fights the recorder marks as due. Harmony patches catch ownership
 * changes and destroyed objects, so earlier owners keep credit for reports made before the
 * hand-off, and EndSession resets all session state at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using CombatStats.Collect;
using CombatStats.Model;
using CombatStats.Stats;
using CombatStats.Ui;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CombatStats.Net
{
    internal sealed partial class FightSync : MonoBehaviour
    {
        /// <summary>
        /// Connection registers these names per peer: hello and events go from clients to the host,
        /// and clock and feed come back from it.
        /// </summary>
        private const string HelloRpc = "Sylerel.CombatStats.Hello.1";
        private const string ClockRpc = "Sylerel.CombatStats.Clock.1";
        private const string EventsRpc = "Sylerel.CombatStats.Events.1";
        private const string FeedRpc = "Sylerel.CombatStats.Feed.1";
        /// <summary>
        /// Clock is a monotonic local timer, and offset shifts it onto the host's timeline once
        /// SetClock runs; on the host offset stays 0.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double offset;
        /// <summary>
        /// Observations wait here in Sequence order until the next Flush.
        /// </summary>
        private readonly List<Observation> pending = new List<Observation>();
        /// <summary>
        /// Keyed by network peer uid, including the host's own uid; only peers with a verified
        /// identity here may send events or receive feeds.
        /// </summary>
        private readonly Dictionary<long, PlayerIdentity> players = new Dictionary<long, PlayerIdentity>();
        /// <summary>
        /// On the host this is rebuilt on every Publish, and on a client it is replaced by each
        /// accepted feed; FindPlayer and FindCharacter read it.
        /// </summary>
        private List<KnownPlayer> known = new List<KnownPlayer>();
        /// <summary>
        /// For each peer uid, maps each fight id to the last revision sent, so Due can return only
        /// fights that changed since.
        /// </summary>
        private readonly Dictionary<long, Dictionary<long, long>> published = new Dictionary<long, Dictionary<long, long>>();
        /// <summary>
        /// For each peer uid, holds the roster and redirect state string last sent in a feed
        /// without fights, so an identical empty feed is not sent again.
        /// </summary>
        private readonly Dictionary<long, string> quiet = new Dictionary<long, string>();
        private EncounterRecorder recorder = new EncounterRecorder();
        private ReportOwnership ownership = new ReportOwnership();
        /// <summary>
        /// Reports from each sender, each paired with the host time it arrived, held until
        /// ownership can authorize them.
        /// </summary>
        private readonly Dictionary<long, Queue<ValueTuple<Observation, double>>> incoming = new Dictionary<long, Queue<ValueTuple<Observation, double>>>();
        /// <summary>
        /// Caches each prefab hash to the type of its Character component, or to null when the
        /// prefab has none.
        /// </summary>
        private readonly Dictionary<int, Type> characterTypes = new Dictionary<int, Type>();
        private string session = "";
        private string historyPath = "";
        private ZRoutedRpc bound;
        private long historyWorld;
        private long historyPlayer;
        private Player avatar;
        private long sequence;
        private double nextSend;
        private double nextHello;
        private bool synchronized;
        /// <summary>
        /// Reads ZDOID's private static m_userIDs list; TargetData rejects keys whose user id is
        /// not in it.
        /// </summary>
        private static readonly List<long> NetworkUsers = AccessTools.StaticFieldRefAccess<List<long>>(
            typeof(ZDOID), "m_userIDs");

        internal static double Now => Clock.Elapsed.TotalSeconds + offset;

        /// <summary>
        /// Reports made while no session is bound are dropped; Sequence counts from 1 again after
        /// EndSession resets it.
        /// </summary>
        internal void Queue(Observation report)
        {
            if (bound == null) return;
            report.Sequence = ++sequence;
            pending.Add(report);
        }

        /// <summary>
        /// Returns null when the name is empty or shared by more than one known player, so an
        /// ambiguous name is never given to anyone.
        /// </summary>
        internal DamageCollector.Source FindPlayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var matches = known.Where(x => x.Name == name).ToList();
            return matches.Count == 1 ? Source(matches[0]) : null;
        }

        internal DamageCollector.Source FindCharacter(string character)
        {
            KnownPlayer player = known.FirstOrDefault(x => x.Character == character);
            return player == null ? null : Source(player);
        }

        private static DamageCollector.Source Source(KnownPlayer player) =>
            new DamageCollector.Source { Id = player.Id, Name = player.Name };

        /// <summary>
        /// Runs every frame, and the order of its steps matters: bind first, then history, spawn
        /// and hello, then the throttled flush and the host-side processing.
        /// </summary>
        private void Update()
        {
            var net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (!net || rpc == null)
            {
                // Losing the network or the RPC instance ends the session only once, because bound
                // is null afterwards.
                if (bound != null) EndSession();
                return;
            }
            // A different RPC instance means a new connection, so Bind discards all state from the
            // previous one.
            if (bound != rpc) Bind(rpc, net);
            if (Player.m_localPlayer && DamageCollector.LocalId() != 0)
            {
                long world = net.GetWorldUID();
                long local = DamageCollector.LocalId();
                // History is kept per world and local player, for example world 42 and player 7
                // give world-42-player-7.dat, and it is reopened only when either value changes.
                if (historyPath.Length == 0 || world != historyWorld || local != historyPlayer)
                {
                    string path = Path.Combine(Paths.BepInExRootPath, "combat-stats-state",
                        "world-" + world + "-player-" + local + ".dat");
                    if (path != historyPath) OpenHistory(path);
                    historyWorld = world;
                    historyPlayer = local;
                }
                Player self = Player.m_localPlayer;
                // A new local player object that is alive causes a spawn report and an immediate
                // hello, because nextHello is set to 0.
                if (avatar != self && !self.IsDead())
                {
                    avatar = self;
                    nextHello = 0;
                    Queue(new Observation
                    {
                        Kind = ObservationKind.Spawn,
                        Time = Now,
                        Victim = local,
                        Target = DamageCollector.Key(self)
                    });
                }
                // Hellos go every 0.25 s until synchronized and every 2 s after; raw stopwatch
                // time is used because Now can jump when the offset changes.
                if (Clock.Elapsed.TotalSeconds >= nextHello)
                {
                    nextHello = Clock.Elapsed.TotalSeconds + (synchronized ? 2 : 0.25);
                    Vector3 where = self.transform.position;
                    PlayerIdentity identity = new PlayerIdentity
                    {
                        Id = self.GetPlayerID(), Name = self.GetPlayerName(),
                        Character = DamageCollector.Key(self), Sent = Clock.Elapsed.TotalSeconds,
                        Synchronized = synchronized, X = where.x, Y = where.y, Z = where.z
                    };
                    // The host stores its own identity directly instead of sending an RPC to
                    // itself.
                    if (net.IsServer()) players[ZNet.GetUID()] = identity;
                    else net.GetServerPeer()?.m_rpc.Invoke(HelloRpc, Encode(identity));
                }
            }
            // Everything below runs at most once every 0.25 s.
            if (Clock.Elapsed.TotalSeconds < nextSend) return;
            nextSend = Clock.Elapsed.TotalSeconds + 0.25;
            Plugin.Collector.Engagement();
            Flush(net);
            if (net.IsServer())
            {
                // The host expires old ownership claims and retries held reports for senders still
                // connected, then advances the recorder before publishing.
                ownership.Expire(Now);
                foreach (var sender in incoming)
                {
                    if (net.GetPeer(sender.Key) != null) CollectAuthorized(sender.Key, sender.Value);
                }
                recorder.Tick(Now);
                Publish(net);
            }
            // The history clock moves only once Now is on the host's timeline.
            if (synchronized) Plugin.History.Now = Now;
        }

        /// <summary>
        /// The host creates a fresh session id and counts as synchronized at once; a client starts
        /// with an empty session and waits for SetClock.
        /// </summary>
        private void Bind(ZRoutedRpc rpc, ZNet net)
        {
            EndSession();
            bound = rpc;
            session = net.IsServer() ? Guid.NewGuid().ToString("N") : "";
            synchronized = net.IsServer();
            offset = 0;
            Plugin.Debug("Fight sync started for a new world.");
        }

        /// <summary>
        /// History is closed, which saves it, before the state is cleared; the recorder and
        /// ownership objects are replaced rather than emptied.
        /// </summary>
        private void EndSession()
        {
            CloseHistory();
            recorder = new EncounterRecorder();
            ownership = new ReportOwnership();
            incoming.Clear();
            characterTypes.Clear();
            avatar = null;
            pending.Clear();
            players.Clear();
            known.Clear();
            published.Clear();
            quiet.Clear();
            sequence = 0;
            bound = null;
            synchronized = false;
            nextHello = nextSend = 0;
            Plugin.Collector?.Clear();
            DetailWindow.Instance?.Close();
        }

        /// <summary>
        /// A hello is accepted only when its character key equals the peer's own character id and
        /// that object's player id matches the claimed Id; names over 160 characters are refused.
        /// </summary>
        private void Hello(ZNetPeer peer, string json)
        {
            if (!ZNet.instance.IsServer()) return;
            PlayerIdentity identity = Decode<PlayerIdentity>(json);
            if (identity == null || identity.Id == 0 || identity.Name == null ||
                identity.Name.Length > 160 || identity.Character != peer.m_characterID.ToString()) return;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || character.GetLong(ZDOVars.s_playerID, 0) != identity.Id) return;
            players[peer.m_uid] = identity;
            // A peer that reports itself unsynchronized loses its quiet entry, so the next Publish
            // sends it a feed even when nothing changed.
            if (!identity.Synchronized) quiet.Remove(peer.m_uid);
            // The reply echoes the client's send time so the client can measure the round trip.
            peer.m_rpc.Invoke(ClockRpc, Encode(new ClockReply
            {
                Session = session, Echo = identity.Sent, Time = Now
            }));
        }

        /// <summary>
        /// Sets offset to the host time plus half the round trip, minus the local receive time. For
        /// example, sent at 100.0, received at 100.4 and host time 250.0 give offset 149.8, so Now
        /// reads 250.2 at receipt.
        /// </summary>
        private void SetClock(string json)
        {
            ClockReply clock = Decode<ClockReply>(json);
            if (clock == null || string.IsNullOrEmpty(clock.Session)) return;
            double received = Clock.Elapsed.TotalSeconds;
            double round = received - clock.Echo;
            // Replies with a negative round trip, a round trip over 5 s or a host time that is not
            // finite are ignored.
            if (round < 0 || round > 5 || double.IsNaN(clock.Time) || double.IsInfinity(clock.Time)) return;
            double adjusted = clock.Time + round * 0.5 - received;
            // Queued reports were stamped with the old offset, so each is moved by the change;
            // going from 149.8 to 150.0 adds 0.2.
            foreach (Observation report in pending) report.Time += adjusted - offset;
            offset = adjusted;
            // Taking the host's session id makes later batches pass the host's check and lets
            // feeds be accepted.
            session = clock.Session;
            synchronized = true;
        }

        private void Flush(ZNet net)
        {
            if (pending.Count == 0) return;
            // Before synchronizing, a client keeps only the last 60 s of reports, which matches
            // the window Events accepts.
            if (!net.IsServer() && !synchronized)
            {
                double oldest = Now - EncounterRecorder.LateReportSeconds;
                pending.RemoveAll(x => x.Time < oldest);
                return;
            }
            // Batches hold at most 128 reports, the limit Events enforces; for example, 300
            // pending reports go as 128, 128 and 44.
            while (pending.Count > 0)
            {
                CombatBatch batch = new CombatBatch
                {
                    Session = session, Events = pending.Take(128).ToList()
                };
                pending.RemoveRange(0, batch.Events.Count);
                if (net.IsServer()) recorder.Receive(ZNet.GetUID(), batch.Events, Now);
                else net.GetServerPeer()?.m_rpc.Invoke(EventsRpc, Encode(batch));
            }
        }

        /// <summary>
        /// Batches from unknown or disconnected senders, from another session, with more than 128
        /// reports or with null entries are dropped whole.
        /// </summary>
        private void Events(long sender, string json)
        {
            if (!ZNet.instance.IsServer() || !players.ContainsKey(sender) ||
                ZNet.instance.GetPeer(sender) == null) return;
            CombatBatch batch = Decode<CombatBatch>(json);
            if (batch == null || batch.Session != session || batch.Events == null ||
                batch.Events.Count > 128 || batch.Events.Any(x => x == null)) return;
            if (!incoming.TryGetValue(sender, out Queue<ValueTuple<Observation, double>> queue))
            {
                incoming[sender] = queue = new Queue<ValueTuple<Observation, double>>();
            }
            double received = Now;
            foreach (Observation report in batch.Events)
            {
                // A report is queued only if it is valid and its time falls from 60 s before to 2
                // s after host receipt, with at most 4096 waiting per sender.
                if (queue.Count < 4096 && report.Valid() &&
                    report.Time >= received - EncounterRecorder.LateReportSeconds && report.Time <= received + 2)
                {
                    queue.Enqueue(new ValueTuple<Observation, double>(report, received));
                }
            }
            CollectAuthorized(sender, queue);
        }

        /// <summary>
        /// Handles the queue in order: authorized reports are passed on, and a refused head report
        /// waits up to 2 s after arrival, holding back everything behind it, before it is dropped.
        /// </summary>
        private void CollectAuthorized(long sender,
            Queue<ValueTuple<Observation, double>> queue)
        {
            List<Observation> accepted = null;
            double now = Now;
            while (queue.Count > 0)
            {
                ValueTuple<Observation, double> item = queue.Peek();
                Observation report = item.Item1;
                ZDO target = TargetData(report.Target);
                long victim;
                // Targets that are not characters keep owner 0, which never matches a sender.
                long owner = CharacterVictim(target, out victim) ? target.GetOwner() : 0;
                if (ownership.Allows(report.Target, sender, report.Victim, report.Time,
                    owner, victim))
                {
                    (accepted ?? (accepted = new List<Observation>())).Add(report);
                }
                else if (now - item.Item2 < 2)
                {
                    break;
                }
                queue.Dequeue();
            }
            if (accepted != null) recorder.Receive(sender, accepted, now);
        }

        /// <summary>
        /// Keys have the form user id, colon, uid; parsing is strict, the rebuilt ZDOID must print
        /// back to the exact key, and the user id must already be known. Otherwise the result is
        /// null.
        /// </summary>
        private static ZDO TargetData(string key)
        {
            int split = key.IndexOf(':');
            if (split <= 0 || !long.TryParse(key.Substring(0, split), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long id) || !uint.TryParse(key.Substring(split + 1),
                NumberStyles.None, CultureInfo.InvariantCulture, out uint uid) ||
                !NetworkUsers.Contains(id)) return null;
            ZDOID zid = new ZDOID(id, uid);
            return zid.ToString() == key ? ZDOMan.instance.GetZDO(zid) : null;
        }

        /// <summary>
        /// Non-player characters return true with victim 0; players return true only when they
        /// carry a non-zero player id.
        /// </summary>
        private bool CharacterVictim(ZDO data, out long victim)
        {
            victim = 0;
            if (data == null || !ZNetScene.instance) return false;
            int prefab = data.GetPrefab();
            if (!characterTypes.TryGetValue(prefab, out Type type))
            {
                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                if (!prefabObject) return false;
                type = prefabObject.GetComponent<Character>()?.GetType();
                characterTypes[prefab] = type;
            }
            if (type == null) return false;
            if (!typeof(Player).IsAssignableFrom(type)) return true;
            victim = data.GetLong(ZDOVars.s_playerID, 0);
            return victim != 0;
        }

        /// <summary>
        /// Runs before an owner change, or before destruction with next 0, and records that the
        /// current owner's claim on a character ends now.
        /// </summary>
        private void Retire(ZDO data, long next)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || data == null) return;
            long current = data.GetOwner();
            if (current != next && CharacterVictim(data, out long victim))
            {
                ownership.Relinquished(data.m_uid.ToString(), current, victim, Now);
            }
        }

        private void Publish(ZNet net)
        {
            // The host's own uid counts as connected even though it is not a peer.
            var connected = new HashSet<long>(net.GetPeers().Select(x => x.m_uid)) { ZNet.GetUID() };
            // Everything kept for a departed peer is dropped, including its held reports and its
            // state in the recorder.
            foreach (long departed in players.Keys.Where(x => !connected.Contains(x)).ToList())
            {
                players.Remove(departed);
                published.Remove(departed);
                quiet.Remove(departed);
                incoming.Remove(departed);
                recorder.ForgetPeer(departed);
            }
            known = players.Values.Select(x => new KnownPlayer
            {
                Id = x.Id, Name = x.Name, Character = x.Character
            }).ToList();
            // Fingerprint of the roster and redirects, used to notice when an empty feed would
            // repeat the previous one.
            string state = string.Join("|", known.Select(
                    x => x.Id + ":" + x.Character + ":" + x.Name)) + "\n" +
                string.Join("|", recorder.Redirects.Select(x => x.Key + ">" + x.Value));
            foreach (var peer in players.ToList())
            {
                PlayerIdentity viewer = peer.Value;
                if (!published.TryGetValue(peer.Key, out Dictionary<long, long> seen))
                {
                    published[peer.Key] = seen = new Dictionary<long, long>();
                }
                // Entries for fights the recorder no longer holds are removed.
                foreach (long id in seen.Keys.Where(
                    x => recorder.Fights.All(f => f.Id != x)).ToList()) seen.Remove(id);
                var changed = recorder.Due(viewer.Id, viewer.X, viewer.Y, viewer.Z, seen);
                // A viewer gets a feed whenever fights changed; with none, it gets one only when
                // the roster or redirect state differs from its last empty feed.
                if (changed.Count > 0) quiet.Remove(peer.Key);
                else if (quiet.TryGetValue(peer.Key, out string previous) && previous == state) continue;
                else quiet[peer.Key] = state;
                CombatFeed feed = new CombatFeed
                {
                    Session = session, Time = Now, Redirects = recorder.Redirects,
                    Players = known, Fights = changed
                };
                string packet = Encode(feed);
                // The host decodes the encoded packet for itself, so it gets the same data a peer
                // would instead of the recorder's live objects.
                if (peer.Key == ZNet.GetUID()) AcceptFeed(Decode<CombatFeed>(packet));
                else net.GetPeer(peer.Key)?.m_rpc.Invoke(FeedRpc, packet);
                // Revisions are recorded only after the feed has been sent.
                foreach (Encounter fight in changed) seen[fight.Id] = fight.Revision;
            }
        }

        private void Feed(string json)
        {
            if (!synchronized) return;
            CombatFeed feed = Decode<CombatFeed>(json);
            if (feed == null || feed.Session != session) return;
            AcceptFeed(feed);
        }

        /// <summary>
        /// Feeds are ignored while no history file is open; only clients take the roster from a
        /// feed, since the host builds its own.
        /// </summary>
        private void AcceptFeed(CombatFeed feed)
        {
            if (feed == null || historyPath.Length == 0) return;
            if (!ZNet.instance.IsServer())
            {
                known = feed.Players ?? new List<KnownPlayer>();
            }
            Plugin.History.Receive(feed.Session, feed.Time, feed.Fights, feed.Redirects);
        }

        /// <summary>
        /// A load problem is logged, but the loaded history is still used, and each change saves
        /// it.
        /// </summary>
        private void OpenHistory(string path)
        {
            CloseHistory();
            historyPath = path;
            Plugin.History = CombatHistory.Load(path, out string problem);
            if (problem != null) Plugin.Log.LogError(problem);
            Plugin.History.Changed += SaveHistory;
        }

        /// <summary>
        /// The current history is saved before its handler is removed and it is replaced with an
        /// empty one.
        /// </summary>
        private void CloseHistory()
        {
            SaveHistory();
            Plugin.History.Changed -= SaveHistory;
            Plugin.History = new CombatHistory();
            historyPath = "";
        }

        private static void SaveHistory()
        {
            Plugin.History.Save(problem => Plugin.Log.LogWarning(problem));
        }

        private void OnApplicationQuit()
        {
            Storage.Flush();
        }

        /// <summary>
        /// MaxDepth limits how deeply nested a packet may be.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            MaxDepth = 20
        };
        private static readonly JsonSerializer Serializer = ReadingSerializer();
        /// <summary>
        /// One shared buffer is cleared and reused for every Encode.
        /// </summary>
        private static readonly StringWriter Text = new StringWriter(new StringBuilder(256),
            CultureInfo.InvariantCulture);

        private static JsonSerializer ReadingSerializer()
        {
            var serializer = JsonSerializer.Create(Json);
            // Reading fails when anything follows the JSON value.
            serializer.CheckAdditionalContent = true;
            return serializer;
        }

        /// <summary>
        /// When global JsonConvert defaults are set, it serializes with the local settings instead;
        /// otherwise it writes into the shared buffer, with CloseOutput off so the buffer stays
        /// usable.
        /// </summary>
        internal static string Encode(object value)
        {
            if (JsonConvert.DefaultSettings != null) return JsonConvert.SerializeObject(value, Json);
            Text.GetStringBuilder().Clear();
            using (var writer = new JsonTextWriter(Text))
            {
                writer.CloseOutput = false;
                writer.Formatting = Serializer.Formatting;
                Serializer.Serialize(writer, value);
            }
            return Text.ToString();
        }

        /// <summary>
        /// Returns null for null text, text over 1,048,576 characters or JSON that fails to parse;
        /// the last two are logged.
        /// </summary>
        private static T Decode<T>(string value) where T : class
        {
            if (value == null) return null;
            if (value.Length > 1024 * 1024)
            {
                Plugin.Log.LogWarning("Ignored a combat packet of " + value.Length + " characters.");
                return null;
            }
            try
            {
                if (JsonConvert.DefaultSettings != null)
                    return JsonConvert.DeserializeObject<T>(value, Json);
                using (var reader = new JsonTextReader(new StringReader(value)))
                    return (T)Serializer.Deserialize(reader, typeof(T));
            }
            catch (JsonException problem)
            {
                Plugin.Log.LogWarning("Invalid combat packet: " + problem.Message);
                return null;
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class Connection
        {
            /// <summary>
            /// The host registers the hello and events handlers on each new peer and ignores them
            /// until that peer is ready; a client registers clock and feed only on its server peer.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer __0)
            {
                var peer = __0;
                if (__instance.IsServer())
                {
                    peer.m_rpc.Register<string>(HelloRpc, (rpc, json) =>
                    {
                        if (peer.IsReady()) Plugin.Sync.Hello(peer, json);
                    });
                    peer.m_rpc.Register<string>(EventsRpc, (rpc, json) =>
                    {
                        if (peer.IsReady()) Plugin.Sync.Events(peer.m_uid, json);
                    });
                }
                else if (peer.m_server)
                {
                    peer.m_rpc.Register<string>(ClockRpc, (rpc, json) => Plugin.Sync.SetClock(json));
                    peer.m_rpc.Register<string>(FeedRpc, (rpc, json) => Plugin.Sync.Feed(json));
                }
            }
        }

        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
        private static class Transfer
        {
            /// <summary>
            /// Runs before the owner is set, with __0 as the new owner.
            /// </summary>
            private static void Prefix(ZDO __instance, long __0)
            {
                Plugin.Sync?.Retire(__instance, __0);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class Destruction
        {
            /// <summary>
            /// Runs before destruction, so the object can still be looked up and its claim ended
            /// with no next owner.
            /// </summary>
            private static void Prefix(ZDOMan __instance, ZDOID __0)
            {
                Plugin.Sync?.Retire(__instance.GetZDO(__0), 0);
            }
        }
    }

    /// <summary>
    /// For each target, keeps past (owner, victim, end time) claims in the order they ended, with
    /// the expiry queue in the same order.
    /// </summary>
    internal sealed class ReportOwnership
    {
        private readonly Dictionary<string, List<ValueTuple<long, long, double>>> previous =
            new Dictionary<string, List<ValueTuple<long, long, double>>>();
        private readonly Queue<ValueTuple<string, double>> expiry = new Queue<ValueTuple<string, double>>();

        internal void Relinquished(string target, long owner, long victim, double now)
        {
            if (!previous.TryGetValue(target, out List<ValueTuple<long, long, double>> claims))
            {
                previous[target] = claims = new List<ValueTuple<long, long, double>>();
            }
            claims.Add(new ValueTuple<long, long, double>(owner, victim, now));
            expiry.Enqueue(new ValueTuple<string, double>(target, now));
        }

        /// <summary>
        /// Each past claim covers the time since the previous claim ended, and the current owner is
        /// accepted from 2 s before the last hand-off. For example, with claims A until 10 and B
        /// until 20, B at 15 passes, the current owner C at 19 passes, and C at 17 fails.
        /// </summary>
        internal bool Allows(string target, long peer, long victim, double time,
            long currentOwner, long currentVictim)
        {
            if (peer == 0) return false;
            double previousFrom = double.NegativeInfinity;
            if (previous.TryGetValue(target, out List<ValueTuple<long, long, double>> claims))
            {
                foreach (ValueTuple<long, long, double> claim in claims)
                {
                    if (claim.Item1 == peer && claim.Item2 == victim &&
                        time >= previousFrom && time <= claim.Item3) return true;
                    previousFrom = claim.Item3;
                }
            }
            return currentOwner == peer && currentVictim == victim && time >= previousFrom - 2;
        }

        /// <summary>
        /// Claims are dropped 60 s after their hand-off, oldest first; RemoveAt(0) works because
        /// each target's list and the queue grow in the same order.
        /// </summary>
        internal void Expire(double now)
        {
            while (expiry.Count > 0 && now - expiry.Peek().Item2 > 60)
            {
                ValueTuple<string, double> retired = expiry.Dequeue();
                List<ValueTuple<long, long, double>> claims = previous[retired.Item1];
                claims.RemoveAt(0);
                if (claims.Count == 0) previous.Remove(retired.Item1);
            }
        }
    }
}
