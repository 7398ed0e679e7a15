/*
 * Decides how far from the player chests count as reachable through the server, and keeps that
 * grant current. Granted takes its value from the server's FarFetchedId pack values when
 * ServerPack.Runs reports that pack, and otherwise from the last Reply the server sent to this
 * client's own reply RPC. Tick, called repeatedly, registers that RPC once per ZRoutedRpc instance
 * and samples the reference position into Recent. On the reply path it also sends a throttled
 * hello asking for the widest reach any registered ChestUser wants. Covers, CoversExactly and
 * SteadilyCovers then test a chest against the grant, and SteadilyCovers also tests it against the
 * recent positions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace DrareVex.Chests
{
    internal static class ServerReach
    {
        internal const string HelloName = "modprojects.farfetched.hello";
        internal const string FarFetchedId = "FarFetched";
        internal const string ReachKey = "chests.reach";
        /// <summary>
        /// Suffixed with the lowercased assembly name, so different assemblies get different reply
        /// RPC names; the name travels in the hello and Reply is registered under it.
        /// </summary>
        internal static readonly string ReplyName = ReplyPrefix + typeof(ServerReach).Assembly.GetName().Name.ToLowerInvariant();
        private const string ReplyPrefix = "modprojects.farfetched.reach.";
        internal const int Protocol = 1;
        /// <summary>
        /// Resend interval for an unchanged reach to the same server; HelloAtMostEvery is the
        /// shortest gap between hellos when the wanted reach changes.
        /// </summary>
        internal const float HelloEvery = 10f;
        internal const float HelloAtMostEvery = 2f;
        /// <summary>
        /// Metres added to the grant for loose checks in Covers and taken off for strict ones.
        /// </summary>
        internal const float Margin = 10f;
        /// <summary>
        /// Seconds, plus the ping from ChestClaims, that the player must have stayed within reach
        /// for SteadilyCovers to pass.
        /// </summary>
        internal const float SteadyFor = 3f;
        private const float SampleEvery = 0.25f;

        /// <summary>
        /// The ZRoutedRpc instance Reply was last registered on; when Tick sees a different
        /// instance, all state below is reset.
        /// </summary>
        private static object registeredOn;
        private static bool replying;
        /// <summary>
        /// Server uid the last hello went to; with saidAt and saidReach it throttles hellos in
        /// Tick.
        /// </summary>
        private static long saidTo;
        /// <summary>
        /// Server uid that sent the current reply grant; Granted ignores the reply unless this
        /// still matches the server.
        /// </summary>
        private static long grantedBy;
        private static bool on;
        private static float granted;
        private static float serverLimit;
        /// <summary>
        /// Limits the grant message to once per connection; only NewConnection clears it.
        /// </summary>
        private static bool toldOfGrant;
        private static bool viaPack;
        /// <summary>
        /// Time-stamped reference positions, oldest first, sampled at most every SampleEvery
        /// seconds and kept a little longer than the steadiness window.
        /// </summary>
        private static readonly List<KeyValuePair<float, Vector3>> Recent = new List<KeyValuePair<float, Vector3>>();
        private static float sampledAt = float.NegativeInfinity;
        private static readonly List<ChestUser> Users = new List<ChestUser>();
        private static float saidAt = float.NegativeInfinity;
        private static float saidReach = -1f;

        /// <summary>
        /// Registers a user once; null and duplicates are ignored, and Wanted reads every
        /// registered user.
        /// </summary>
        internal static void Uses(ChestUser user)
        {
            if (user != null && !Users.Contains(user))
            {
                Users.Add(user);
            }
        }

        internal static float Granted
        {
            get
            {
                // The reply grant only counts while the server id is known, is the one that
                // replied, and Reply is still registered on the connection ServerPack reports.
                long serverId = ServerPack.ServerId();
                bool replyHere = serverId != 0 && serverId == grantedBy &&
                    registeredOn != null && registeredOn == ServerPack.Connection();
                return GrantOf(ServerPack.Runs(FarFetchedId), ServerPack.Value(FarFetchedId, "granted"), ServerPack.Said(ReachKey), on, granted, replyHere);
            }
        }

        /// <summary>
        /// Pack path: the smaller of the pack's granted value and the reach the server said, so an
        /// empty or invalid one gives 0; for example "60" and "40" give 40. Reply path: the reply's
        /// grant, but only when it was accepted and came from this server.
        /// </summary>
        internal static float GrantOf(bool packRuns, string packGranted, string saidReach, bool replyOn, float replyGranted, bool replied)
        {
            if (packRuns)
            {
                return Math.Min(RangeOf(packGranted), RangeOf(saidReach));
            }
            return replyOn && replied ? replyGranted : 0f;
        }

        internal static float RangeOf(string text)
        {
            float stated;
            // Empty, unparsable, NaN, infinite, zero or negative text means no reach; parsing uses
            // the invariant culture, so a dot is the decimal point whatever the locale.
            if (string.IsNullOrEmpty(text) || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out stated) ||
                float.IsNaN(stated) || float.IsInfinity(stated) || stated <= 0f)
            {
                return 0f;
            }
            // Capped at ChestSettings.MostRange, so "1e9" gives that maximum.
            return Math.Min(stated, ChestSettings.MostRange);
        }

        internal static string WantedText()
        {
            // Round-trip format in the invariant culture, so the text parses back to the same
            // float.
            return Wanted().ToString("R", CultureInfo.InvariantCulture);
        }

        internal static bool Covers(Container chest, bool loose)
        {
            ZNet net = ZNet.instance;
            // Loose widens the circle by Margin and strict narrows it; with a 40 m grant that is
            // 50 m or 30 m.
            return Placed(chest) && net != null &&
                CoversSpot(ChestFinder.Where(chest), net.GetReferencePosition(), loose ? Margin : -Margin, Granted);
        }

        internal static bool CoversExactly(Container chest)
        {
            ZNet net = ZNet.instance;
            return Placed(chest) && net != null &&
                CoversSpot(ChestFinder.Where(chest), net.GetReferencePosition(), 0f, Granted);
        }

        internal static bool SteadilyCovers(Container chest)
        {
            ZNet net = ZNet.instance;
            // With no samples the player's recent path is unknown, so the chest is not treated as
            // steadily covered.
            if (!Placed(chest) || net == null || Recent.Count == 0)
            {
                return false;
            }
            float limit = Granted;
            Vector3 at = ChestFinder.Where(chest);
            float now = Time.realtimeSinceStartup;
            // With a 0.2 s ping the window is 3.2 s.
            float window = SteadyFor + ChestClaims.PingSeconds();
            // The oldest sample must be at least a window old, so the samples span the whole
            // window, and the current position must cover the chest as well.
            if (now - Recent[0].Key < window || !CoversSpot(at, net.GetReferencePosition(), 0f, limit))
            {
                return false;
            }
            foreach (KeyValuePair<float, Vector3> sample in Recent)
            {
                // Samples older than the window only show that the history is long enough; they
                // are not tested.
                if (now - sample.Key > window)
                {
                    continue;
                }
                if (!CoversSpot(at, sample.Value, 0f, limit))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Placed(Container chest)
        {
            // Only exact Container instances count, not subclasses, and they must be built pieces,
            // have no TombStone, and not be on a vehicle according to ChestClaims.
            return chest != null && chest.GetType() == typeof(Container) &&
                chest.GetComponent<Piece>() != null && chest.GetComponent<TombStone>() == null &&
                !ChestClaims.OnVehicle(chest);
        }

        private static bool CoversSpot(Vector3 at, Vector3 centre, float extra, float granted)
        {
            float reach = granted + extra;
            // A grant of zero or less is rejected before the margin is looked at, so a loose
            // margin cannot turn no grant into some reach.
            if (granted <= 0f)
            {
                return false;
            }
            ZNet net = ZNet.instance;
            // A strict margin can push reach to zero or below, for example a 10 m grant with -10
            // m, which also means not covered.
            if (reach <= 0f || net == null || ZoneSystem.instance == null)
            {
                return false;
            }
            float dx = at.x - centre.x;
            float dz = at.z - centre.z;
            // Horizontal distance only, with height ignored; squares are compared so no square
            // root is needed.
            if (dx * dx + dz * dz > reach * reach)
            {
                return false;
            }
            // Beyond distance, the chest's zone must also lie within the synced near simulation
            // distance of the centre's zone.
            SimulationDistance kept = net.GetSyncedSimulationDistance();
            int near = kept.NearSimulationDistance;
            Vector2s zone = ZoneSystem.GetZone(centre);
            Vector2s target = ZoneSystem.GetZone(at);
            if (kept.IsClassic)
            {
                // Classic mode checks a square of zones: with near 2, a zone 2 across and 2 up
                // passes, but one 3 across fails.
                return Math.Abs(target.x - zone.x) <= near && Math.Abs(target.y - zone.y) <= near;
            }
            return ZoneSystem.instance.ZonesWithinRadius(zone, target, near, false);
        }

        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            // A new ZRoutedRpc instance resets state and gets Reply registered on it.
            if (rpc != registeredOn)
            {
                Register(rpc);
            }
            ZNet net = ZNet.instance;
            // Only a client with a server peer asks; on the server itself this is null.
            ZNetPeer server = net != null && !net.IsServer() ? net.GetServerPeer() : null;
            // Without a registered reply RPC, a server peer or a local player, the samples are
            // dropped, so steadiness starts again from scratch.
            if (!replying || server == null || Player.m_localPlayer == null)
            {
                Recent.Clear();
                return;
            }
            Note(net.GetReferencePosition());
            bool packRuns = ServerPack.Runs(FarFetchedId);
            // A switch between the pack and reply paths clears the reply grant before Granted
            // reads it.
            Follow(packRuns);
            if (packRuns)
            {
                float packGranted = Granted;
                // Announced once per connection, and only once the pack grants a positive reach.
                if (!toldOfGrant && packGranted > 0f)
                {
                    toldOfGrant = true;
                    float packLimit = RangeOf(ServerPack.Value(FarFetchedId, "reach"));
                    ServerPack.Info("[CyvaRo Mods chest service] The server runs Far Fetched (" + ServerPack.Version +
                        "): it hands you the chests your " + string.Format("game has loaded up to {0:0} m away (its own limit is {1:0} m), so they answer at once. Said once a connection.", packGranted, packLimit));
                }
                return;
            }
            float reach = Wanted();
            float now = Time.realtimeSinceStartup;
            // Reaches within half a metre of the last one count as unchanged, so small changes do
            // not trigger hellos.
            bool sameReach = Math.Abs(reach - saidReach) < 0.5f && server.m_uid == saidTo;
            // No hello goes out without a wanted reach. An unchanged reach to the same server
            // waits HelloEvery, a changed one waits HelloAtMostEvery, and a different server is
            // greeted at once.
            if (reach <= 0f || sameReach && now - saidAt < HelloEvery ||
                !sameReach && server.m_uid == saidTo && now - saidAt < HelloAtMostEvery)
            {
                return;
            }
            // Recorded before sending; the next tick's throttle compares against these values.
            saidAt = now;
            saidReach = reach;
            saidTo = server.m_uid;
            ZPackage hello = new ZPackage();
            // The payload order is protocol, reach, reply RPC name, and the reader has to use the
            // same order.
            hello.Write(Protocol);
            hello.Write(reach);
            hello.Write(ReplyName);
            rpc.InvokeRoutedRPC(server.m_uid, HelloName, hello);
        }

        private static void Note(Vector3 where)
        {
            float now = Time.realtimeSinceStartup;
            // Adds at most one sample per SampleEvery, so a 3.2 s window holds about 13 samples.
            if (now - sampledAt >= SampleEvery)
            {
                sampledAt = now;
                Recent.Add(new KeyValuePair<float, Vector3>(now, where));
            }
            // Samples are kept for one second beyond the steadiness window.
            float keep = SteadyFor + ChestClaims.PingSeconds() + 1f;
            int first = 0;
            // Leading samples are dropped only while the next one is also too old, so one sample
            // older than keep survives; that lets SteadilyCovers see a history that spans its
            // window.
            while (first < Recent.Count - 1 && now - Recent[first + 1].Key > keep)
            {
                first++;
            }
            if (first > 0)
            {
                Recent.RemoveRange(0, first);
            }
        }

        private static float Wanted()
        {
            // Returns the largest Reach among users that are on, or 0 when none are, which stops
            // hellos in Tick.
            float reach = 0f;
            foreach (ChestUser user in Users)
            {
                if (user.IsOn)
                {
                    reach = Mathf.Max(reach, user.Reach);
                }
            }
            return reach;
        }

        internal static void Follow(bool packRuns)
        {
            // Acts only when the path actually changes.
            if (packRuns == viaPack)
            {
                return;
            }
            viaPack = packRuns;
            on = false;
            granted = 0f;
            if (!packRuns)
            {
                // Returning to the reply path clears the throttle, so a hello goes out on the next
                // tick.
                saidAt = float.NegativeInfinity;
            }
        }

        private static void Register(ZRoutedRpc rpc)
        {
            // The reset comes first, so even a failed registration marks this instance as handled
            // and Tick will not retry it.
            NewConnection(rpc);
            try
            {
                // If Register throws ArgumentException, replying stays false, and on this
                // connection Tick only clears samples.
                rpc.Register<ZPackage>(ReplyName, Reply);
                replying = true;
            }
            catch (ArgumentException)
            {
            }
        }

        internal static void NewConnection(object connection)
        {
            // Clears every per-connection value, including the once-per-connection message flag
            // and the hello throttle.
            registeredOn = connection;
            replying = false;
            Recent.Clear();
            on = false;
            granted = 0f;
            grantedBy = 0;
            saidAt = float.NegativeInfinity;
            saidReach = -1f;
            saidTo = 0;
            toldOfGrant = false;
            viaPack = false;
        }

        internal static void Reply(long sender, ZPackage package)
        {
            try
            {
                long serverId = ServerPack.ServerId();
                // Only packages from the known server are read; others are dropped silently.
                if (serverId == 0 || sender != serverId || package == null)
                {
                    return;
                }
                // While the pack path is active, replies are ignored and Granted reads the pack
                // instead.
                if (ServerPack.Runs(FarFetchedId))
                {
                    return;
                }
                // Fields are read in order: protocol, whether the server grants, the grant, the
                // server limit. A read that throws is reported by the catch below.
                int protocol = package.ReadInt();
                bool wants = package.ReadBool();
                float granted = package.ReadSingle();
                float serverLimit = package.ReadSingle();
                grantedBy = sender;
                // Accepted only for a matching protocol, a yes and a positive grant; protocol 2 or
                // a 0 m grant leaves the grant at 0.
                ServerReach.on = protocol == Protocol && wants && granted > 0f;
                // Capped at MostRange, the same as pack values.
                ServerReach.granted = ServerReach.on ? Math.Min(granted, ChestSettings.MostRange) : 0f;
                ServerReach.serverLimit = serverLimit;
                if (ServerReach.on && !toldOfGrant)
                {
                    toldOfGrant = true;
                    ServerPack.Info("[CyvaRo Mods chest service] The server runs Far Fetched: it hands you the chests your game has loaded " +
                        string.Format("up to {0:0} m away (its own limit is {1:0} m), so they answer at once. Said once a connection.", ServerReach.granted, ServerReach.serverLimit));
                }
            }
            catch (Exception ex)
            {
                ServerPack.Warning("[CyvaRo Mods chest service] Far Fetched's reply couldn't be read: " + ex.Message);
            }
        }
    }
}
