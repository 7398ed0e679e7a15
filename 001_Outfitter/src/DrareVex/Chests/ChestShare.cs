/*
 * Moves items out of a chest that another game owns and has open into the local player's
 * inventory, using three routed RPCs. Tick registers the hello and take handlers once per
 * ZRoutedRpc instance, broadcasts whether this game shares whenever that changes, and times out
 * requests. CanShare learns from hellos which owners share. Ask sizes a request with Room and
 * sends it; the owner's OnTake checks the asker, takes the items through Answer and returns them
 * with Reply. OnGiven matches the reply to its pending request by number and hands the items to
 * Deliver. All state is static, keyed by game uid or request number, and is reset when a new RPC
 * instance appears.
 */
using System;
using System.Collections.Generic;

using HarmonyLib;
using UnityEngine;

namespace DrareVex.Chests
{
    // Lets a player take items out of a chest another player has open. The chest's
    // owner (the game holding its ZDO) is asked over a routed RPC; it checks access,
    // takes the items out of the chest and sends them back in the reply. Only players
    // whose mod says it is sharing are asked.

    internal static class ChestShare
    {
        /// <summary>
        /// Written first in every take request and reply; OnTake drops requests whose protocol is
        /// below this value.
        /// </summary>
        internal const int Protocol = 1;

        // How long to wait for the owner's answer before saying it never came.
        internal const float ReplyWait = 4f;

        // After asking a player's game whether it shares, waiting that long before
        // asking it again.
        internal const float AskAgainAfter = 20f;

        // An answer that came after it had already stopped waiting is still applied
        // for this long, then forgotten.
        private const float RememberFor = 120f;

        // The most item keys one request may carry.
        private const int MostKeys = 64;

        // The most of one item a request may ask for.
        private const int MostOfOne = 100000;

        // The rows of the scratch inventory taken items are gathered in.
        private const int ScratchRows = 64;

    /// <summary>
    /// Carries a sharing level and a reply flag. Only the copy whose registration succeeded answers
    /// it.
    /// </summary>
    internal const string HelloName = "modprojects.chests.hello";

    /// <summary>
    /// The request sent to a chest's owner; its field order is written by Ask and read back in the
    /// same order by OnTake.
    /// </summary>
    internal const string TakeName = "modprojects.chests.take";

    // The reply's name is made per assembly (ReplyName).
        private const string ReplyPrefix = "modprojects.chests.given.";

        internal static bool MultiUserChest;

        /// <summary>
        /// Ignores null and a user that is already listed, so each user counts once in Sharing.
        /// </summary>
        internal static void Uses(ChestUser user)
        {
            if (user != null && !Users.Contains(user))
            {
                Users.Add(user);
            }
        }

        /// <summary>
        /// True as soon as any registered user is on; with no users this game never shares.
        /// </summary>
        internal static bool Sharing { get { foreach (ChestUser user in Users) { if (user.IsOn) { return true; } } return false; } }

        /// <summary>
        /// Meant to run often: it registers handlers, announces sharing changes, retries parked
        /// deliveries and ages pending requests.
        /// </summary>
        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            // A new ZRoutedRpc instance means a new session, so handlers and peer state must be
            // set up again.
            if (rpc != registeredOn)
            {
                Register(rpc);
            }

            Player local = Player.m_localPlayer;

            // Hello goes out once after registering and again whenever Sharing flips; target 0 is
            // the routed-RPC broadcast to every game.
            if (answering && local != null && ZNet.instance != null && ZDOMan.instance != null)
            {
                bool sharing = Sharing;
                if (!helloSaid || sharing != saidSharing)
                {
                    helloSaid = true;
                    saidSharing = sharing;
                    SayHello(0L, false);
                }
            }

            if (Undelivered.Count > 0 && local != null)
            {
                // Copied and cleared before delivering, because Deliver adds to Undelivered again
                // when there is no local player, and changing the list while looping over it would
                // throw.
                List<List<ItemDrop.ItemData>> held = new List<List<ItemDrop.ItemData>>(Undelivered);
                Undelivered.Clear();
                foreach (List<ItemDrop.ItemData> items in held)
                {
                    Deliver(items);
                }
            }

            // Timing example: a request sent at 100 s gets NoAnswer at about 104 s and is dropped
            // from Sent after 220 s. A late reply arriving before then is still delivered.
            if (Sent.Count > 0)
            {
                float now = ChestClaims.Clock();
                // Keys are collected first and removed after the loop, since removing from a
                // dictionary while enumerating it throws.
                List<long> forget = null;
                foreach (KeyValuePair<long, Pending> entry in Sent)
                {
                    Pending pending = entry.Value;
                    if (!pending.GivenUp && now - pending.SentAt > ReplyWait)
                    {
                        pending.GivenUp = true;
                        pending.Result.Status = ShareStatus.NoAnswer;
                    }
                    if (pending.GivenUp && now - pending.SentAt > RememberFor)
                    {
                        (forget ?? (forget = new List<long>())).Add(entry.Key);
                    }
                }
                if (forget != null)
                {
                    foreach (long key in forget)
                    {
                        Sent.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Peers, queries and hello state belong to the old session, and requests still waiting
        /// there can no longer be answered, so they end as NoAnswer.
        /// </summary>
        private static void Register(ZRoutedRpc rpc)
        {
            registeredOn = rpc;

            Peers.Clear();
            Queried.Clear();
            helloSaid = false;
            answering = false;
            foreach (Pending pending in Sent.Values)
            {
                if (!pending.GivenUp)
                {
                    pending.GivenUp = true;
                    pending.Result.Status = ShareStatus.NoAnswer;
                }
            }

            // answering stays false if the shared names are taken, which makes Query and the hello
            // broadcast in Tick do nothing.
            try
            {
                rpc.Register<ZPackage>(HelloName, OnHello);
                rpc.Register<ZPackage>(TakeName, OnTake);
                answering = true;
            }
            catch (ArgumentException)
            {
                // Another copy of the chest service on this computer already answers these.
                if (!toldNotAnswering)
                {
                    toldNotAnswering = true;
                    ZLog.Log("[CyvaRo Mods chest service] Another plugin's copy of the chest service shares open chests on this computer; " + typeof(ChestShare).Assembly.GetName().Name + "'s copy leaves friends' open chests out of its counts.");
                }
            }

            // The reply name includes this assembly's name, so it can be registered even when the
            // shared names could not; a failure here is ignored.
            try
            {
                rpc.Register<ZPackage>(ReplyName, OnGiven);
            }
            catch (ArgumentException)
            {
            }
        }

        private static void SayHello(long target, bool reply)
        {
            // The level is 1 while sharing and 0 otherwise. The reply flag marks an answer, so the
            // receiver doesn't answer back and the exchange ends after one round trip.
            ZPackage package = new ZPackage();
            package.Write(Sharing ? 1 : 0);
            package.Write(reply);
            Send(target, HelloName, package);
        }

        private static void OnHello(long sender, ZPackage package)
        {
            try
            {
                int level = package.ReadInt();
                bool reply = package.ReadBool();
                // A broadcast can come back to its sender, but the package is read before this
                // check either way.
                if (sender == ZNet.GetUID())
                {
                    return;
                }
                int known;
                // A log line is written only for a new game or for a change between sharing and
                // not sharing, so repeated hellos stay quiet.
                bool wasSharing = Peers.TryGetValue(sender, out known) && known >= 1;
                if (!Peers.ContainsKey(sender) || wasSharing != level >= 1)
                {
                    ZLog.Log(level >= 1
                        ? "[CyvaRo Mods chest service] The game " + sender + " shares its open chests (protocol " + level + ")."
                        : "[CyvaRo Mods chest service] The game " + sender + " runs the pack but doesn't share its open chests now.");
                }
                Peers[sender] = level;
                // Clearing the query time lets Query ask this game at once if it later needs to.
                Queried.Remove(sender);
                if (!reply)
                {
                    SayHello(sender, true);
                }
            }
            catch (Exception error)
            {
                Fault("A friend's hello couldn't be read", error);
            }
        }

        // Whether the chest is open in another player's game that is within reach and
        // whose mod shares. An owner not heard from yet is asked.
        internal static bool CanShare(Container chest)
        {
            // A chest this game owns is handled locally, so sharing only applies when another game
            // owns it.
            ZNetView net = chest != null ? ChestHooks.NetView(chest) : null;
            if (net == null || !net.IsValid() || net.IsOwner())
            {
                return false;
            }
            ZDO zdo = net.GetZDO();
            // The chest must be marked in use, that is, open in the owner's game.
            if (zdo.GetInt(ZDOVars.s_inUse, 0) != 1)
            {
                return false;
            }
            long uid = zdo.GetOwner();
            if (uid == 0L || !OwnerAt(chest, uid))
            {
                return false;
            }
            int level;
            // An unknown owner gets a hello and the answer is false for now; a later call returns
            // the owner's real level once its hello has arrived.
            if (Peers.TryGetValue(uid, out level))
            {
                return level >= 1;
            }
            Query(uid);
            return false;
        }

    private static void Query(long uid)
    {
        // Nothing is asked unless this copy answers hellos on the current RPC instance; otherwise
        // no reply could be read.
        if (!answering || registeredOn == null || registeredOn != ZRoutedRpc.instance)
        {
            return;
        }
        float now = ChestClaims.Clock();
        float asked;
        // Example: asked at 10 s, a call at 25 s is skipped (15 < 20), and a call at 31 s asks
        // again.
        if (Queried.TryGetValue(uid, out asked) && now - asked < AskAgainAfter)
        {
            return;
        }
        Queried[uid] = now;
        try
        {
            SayHello(uid, false);
        }
        catch (Exception error)
        {
            Fault("A friend's game couldn't be asked whether it shares", error);
        }
    }

    // Fits the wanted items into the room the player has and asks the chest's owner
    // for them. The owner checks access itself (Answer).
    internal static ShareResult Ask(ShareTake take, ChestRules rules, Room room, long playerId)
    {
        // The result is attached to the take before any checks, so the caller sees a status even
        // when nothing is sent.
        ShareResult result = new ShareResult { Chest = take.Chest, Status = ShareStatus.NotSent };
        take.Result = result;

        ZNetView net = take.Chest != null ? ChestHooks.NetView(take.Chest) : null;
        if (net == null || !net.IsValid())
        {
            result.Status = ShareStatus.Gone;
            return result;
        }
        if (net.IsOwner())
        {
            result.Status = ShareStatus.NotOwner;
            return result;
        }
        long owner = net.GetZDO().GetOwner();
        if (owner == 0L)
        {
            result.Status = ShareStatus.NotOwner;
            return result;
        }

        // Without a Room the request is empty and returns with status NotSent.
        List<KeyValuePair<string, int>> fit = room != null
            ? room.Fit(take.Chest, take.Wants, rules.LeaveOne, rules.UseReserved, rules.LeaveOneOfGear)
            : new List<KeyValuePair<string, int>>();

        int wanted = 0;
        int planned = 0;
        foreach (KeyValuePair<string, int> want in take.Wants)
        {
            wanted += Math.Max(0, want.Value);
        }
        foreach (KeyValuePair<string, int> asking in fit)
        {
            planned += asking.Value;
        }
        // NoRoom is decided before truncation: wanting 30 while only 20 fit sets it, but cutting
        // the list to 64 keys does not.
        result.NoRoom = planned < wanted;

        if (fit.Count > MostKeys)
        {
            fit.RemoveRange(MostKeys, fit.Count - MostKeys);
        }
        foreach (KeyValuePair<string, int> asking in fit)
        {
            result.Asked[asking.Key] = asking.Value;
        }
        if (fit.Count == 0)
        {
            return result;
        }

        // The number links the reply to its Pending entry; it starts at 1 and is never reused in
        // this process.
        long number = nextNumber++;
        ZPackage package = new ZPackage();
        package.Write(Protocol);
        package.Write(number);
        package.Write(net.GetZDO().m_uid);
        package.Write(playerId);
        package.Write(ReplyName);
        package.Write((rules.LeaveOne ? 1 : 0) | (rules.UseReserved ? 2 : 0) | (rules.LeaveOneOfGear ? 4 : 0));
        package.Write(fit.Count);
        foreach (KeyValuePair<string, int> asking in fit)
        {
            package.Write(asking.Key);
            package.Write(asking.Value);
        }
        // The Pending entry is stored before sending, so OnGiven can find the request by its
        // number.
        Sent[number] = new Pending { Result = result, SentAt = ChestClaims.Clock(), Owner = owner };
        result.Status = ShareStatus.Waiting;
        Send(owner, TakeName, package);
        return result;
    }

    private static void OnTake(long sender, ZPackage package)
    {
        // These defaults let the finally block reply even when reading fails partway; the code
        // stays Unreadable unless it is set later.
        long number = 0L;
        ZDOID id = ZDOID.None;
        string replyTo = null;
        List<KeyValuePair<string, int>> gave = new List<KeyValuePair<string, int>>();
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        int code = Unreadable;
        try
        {
            int protocol = package.ReadInt();
            number = package.ReadLong();
            id = package.ReadZDOID();
            long playerId = package.ReadLong();
            replyTo = package.ReadString();
            int flags = package.ReadInt();
            int count = package.ReadInt();
            // A request with a bad reply name gets no reply at all. Any other rejected request is
            // answered with Unreadable, using the name it gave.
            if (protocol < Protocol || replyTo == null || !replyTo.StartsWith(ReplyPrefix, StringComparison.Ordinal) || count < 0 || count > MostKeys)
            {
                replyTo = replyTo != null && replyTo.StartsWith(ReplyPrefix, StringComparison.Ordinal) ? replyTo : null;
                return;
            }
            List<KeyValuePair<string, int>> wants = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < count; i++)
            {
                string key = package.ReadString();
                // Amounts are kept between 0 and 100000, so a negative or huge count from the wire
                // cannot reach ChestStock.Take.
                int amount = Mathf.Clamp(package.ReadInt(), 0, MostOfOne);
                wants.Add(new KeyValuePair<string, int>(key, amount));
            }
            // Checks run in order: this game must share, the sender must play the claimed player,
            // and then Answer runs its own chest checks.
            code = !Sharing ? NotSharing
                : !PlaysAs(sender, playerId) ? NoAccess
                : Answer(id, playerId, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, wants, gave, items);
        }
        catch (Exception error)
        {
            Fault("A friend's request for a chest couldn't be answered", error);
        }
        finally
        {
            // Items that left the chest always go back to the asker.
            if (items.Count > 0)
            {
                code = Gave;
            }
            if (replyTo != null)
            {
                try
                {
                    Reply(sender, replyTo, number, id, code, gave, items);
                }
                catch (Exception error)
                {
                    // Lost logs every failure, while Fault logs each message only once, so lost
                    // items are never hidden.
                    if (items.Count > 0)
                    {
                        Lost("A reply with " + items.Count + " stacks for a friend's request couldn't be sent: they left the chest and are lost", error);
                    }
                    else
                    {
                        Fault("A reply to a friend's request (nothing taken) couldn't be sent", error);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the chest's owner can take from it, so a chest another game now owns gets NotMine and
    /// an unloaded one gets NotLoaded.
    /// </summary>
    private static int Answer(ZDOID id, long playerId, bool leaveOne, bool useReserved, bool gearToo, List<KeyValuePair<string, int>> wants, List<KeyValuePair<string, int>> gave, List<ItemDrop.ItemData> items)
    {
        Container chest = Find(id);
        ZNetView net = chest != null ? ChestHooks.NetView(chest) : null;
        if (net == null || !net.IsValid())
        {
            return NotLoaded;
        }
        if (!net.IsOwner())
        {
            return NotMine;
        }
        if (!Shareable(chest, playerId))
        {
            return NoAccess;
        }
        // The chest is reloaded from its ZDO before anything is taken.
        ChestHooks.Reload(chest);

        // A scratch inventory holds the taken items so they can be counted per key and sent back
        // as one list.
        Inventory taken = new Inventory(true);
        taken.SetHeight(ScratchRows);
        try
        {
            foreach (KeyValuePair<string, int> want in wants)
            {
                // Counting before and after each Take reports the real amount: with 0 before and
                // 30 after, 30 is reported even if 50 were asked for.
                int before = CountKey(taken, want.Key);
                try
                {
                    ChestStock.Take(chest, taken, want.Key, want.Value, leaveOne, useReserved, ChestHooks.InHisHand, gearToo);
                }
                finally
                {
                    // Only what actually left is reported.
                    gave.Add(new KeyValuePair<string, int>(want.Key, CountKey(taken, want.Key) - before));
                }
            }
        }
        finally
        {
            // Runs even if a Take throws, so stacks that already left the chest still reach items
            // and go back to the asker.
            items.AddRange(taken.GetAllItems());
            if (items.Count > 0)
            {
                ChestClaims.Hold(chest);
                // The chest's new state goes out now rather than at the next round.
                ZDOMan.instance.ForceSendZDO(net.GetZDO().m_uid);
            }
        }
        return Gave;
    }

    // Whether the player id is that of the character the sending game plays.
    private static bool PlaysAs(long sender, long playerId)
    {
        // The first player whose ZDO the sender owns decides the result. If no such player is
        // loaded, the answer is false.
        foreach (Player player in Player.GetAllPlayers())
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.GetZDO().GetOwner() == sender)
            {
                return player.GetPlayerID() == playerId;
            }
        }
        return false;
    }

    private static int CountKey(Inventory inventory, string key)
    {
        string name;
        int quality;
        // Parse splits a key into a name and a quality. A negative quality matches every quality,
        // so the count spans all of them.
        ChestStock.Parse(key, out name, out quality);
        int count = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    private static void Reply(long sender, string replyTo, long number, ZDOID id, int code,
        List<KeyValuePair<string, int>> gave, List<ItemDrop.ItemData> items)
    {
        // Field order matches what OnGiven reads: protocol, number, chest id, code, the given
        // pairs, then the packed items.
        ZPackage package = new ZPackage();
        package.Write(Protocol);
        package.Write(number);
        package.Write(id);
        package.Write(code);
        package.Write(gave.Count);
        foreach (KeyValuePair<string, int> g in gave)
        {
            package.Write(g.Key);
            package.Write(g.Value);
        }
        package.Write(Pack(items));
        Send(sender, replyTo, package);
    }

        private static Container Find(ZDOID id)
        {
            foreach (Container chest in ChestFinder.Loaded())
            {
                ZNetView net = chest != null ? ChestHooks.NetView(chest) : null;
                if (net != null && net.IsValid() && net.GetZDO().m_uid == id)
                {
                    return chest;
                }
            }
            return null;
        }

        // A plain, player-placed chest (no tombstone, no obliterator) the asking player has access to.
        internal static bool MayShare(Container chest, long playerId)
        {
            // Only exact Container instances qualify, so subclasses are excluded along with
            // tombstones and obliterators.
            if (chest.GetType() != typeof(Container) || chest.GetComponentInParent<TombStone>() != null
                || ChestFinder.IsObliterator(chest))
            {
                return false;
            }
            Piece piece = chest.GetComponentInParent<Piece>();
            // The chest must be placed by a player, and both the game's access check and the mods'
            // own rule must allow the asking player.
            return piece != null && piece.IsPlacedByPlayer()
                && ChestHooks.CheckAccess(chest, playerId)
                && ChestAccess.ModsMayUse(chest, playerId);
        }

        private static void OnGiven(long sender, ZPackage package)
        {
            try
            {
                package.ReadInt();
                long number = package.ReadLong();
                package.ReadZDOID();
                int code = package.ReadInt();
                int count = package.ReadInt();
                List<KeyValuePair<string, int>> gave = new List<KeyValuePair<string, int>>();
                for (int i = 0; i < count; i++)
                {
                    gave.Add(new KeyValuePair<string, int>(package.ReadString(), package.ReadInt()));
                }
                List<ItemDrop.ItemData> items = Unpack(package.ReadPackage());

                Pending pending;
                Sent.TryGetValue(number, out pending);
                // When no pending entry exists there is no owner to compare, so the reply goes on
                // to the duplicate check.
                if (pending != null && sender != pending.Owner)
                {
                    Fault("A reply came from a game that wasn't asked", new InvalidOperationException(sender + ", not " + pending.Owner));
                    return;
                }

                // A reply with a number already seen counts once.
                if (!Delivered.Add(number))
                {
                    return;
                }

                int level;
                // A NotSharing reply from a game thought to share sets its level to 0, so CanShare
                // stops counting its chests.
                if (code == NotSharing && Peers.TryGetValue(sender, out level) && level >= 1)
                {
                    Peers[sender] = 0;
                    ZLog.Log("[CyvaRo Mods chest service] The game " + sender + " runs the pack but doesn't share its open chests now.");
                }
                // Items are delivered before looking at the request, so a late reply still reaches
                // the player.
                int fell = Deliver(items);

                // A request that already timed out keeps its NoAnswer status; the player is only
                // told what arrived.
                if (pending == null || pending.GivenUp)
                {
                    if (items.Count > 0)
                    {
                        Tell("Arrived late from a chest a friend has open: " + Describe(items) + ".");
                    }
                    Sent.Remove(number);
                    return;
                }
                Sent.Remove(number);

                ShareResult result = pending.Result;
                result.Dropped = fell;
                // Counts add up per key, and zero or negative counts are skipped.
                foreach (KeyValuePair<string, int> g in gave)
                {
                    if (g.Value <= 0)
                        continue;
                    int before;
                    result.Given.TryGetValue(g.Key, out before);
                    result.Given[g.Key] = before + g.Value;
                }
                // Every other code, Unreadable included, ends as NotSharing.
                result.Status = code == Gave ? ShareStatus.Done
                    : code == NotMine ? ShareStatus.ChestMoved
                    : code == NotLoaded ? ShareStatus.ChestGone
                    : code == NoAccess ? ShareStatus.Refused
                    : ShareStatus.NotSharing;
            }
            catch (Exception error)
            {
                Fault("A friend's reply with items couldn't be read", error);
            }
        }

        // Into the player's inventory: what doesn't fit is dropped beside him.
        internal static int Deliver(List<ItemDrop.ItemData> items)
        {
            // With no local player the items are parked in Undelivered and Tick delivers them
            // later; 0 dropped is reported for now.
            if (items.Count == 0)
            {
                return 0;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Undelivered.Add(items);
                return 0;
            }
            Inventory inventory = player.GetInventory();
            int fell = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                int amount = item.m_stack;
                // Counted around the whole AddItem instead of trusting its result.
                int before = ChestStock.CountSame(inventory, item);
                try
                {
                    // A clone is added, so item keeps its full stack for dropping what doesn't
                    // fit.
                    inventory.AddItem(item.Clone());
                }
                catch (Exception error)
                {
                    Fault("Another mod failed while items from a friend's open chest went into his inventory", error);
                }
                // The clamp keeps a count changed by other code between 0 and the stack size.
                int added = Mathf.Clamp(ChestStock.CountSame(inventory, item) - before, 0, amount);
                if (added < amount)
                {
                    fell += amount - added;
                    try
                    {
                        DropAtFeet(item, amount - added);
                    }
                    catch (Exception error)
                    {
                        Lost(amount - added + " " + item.m_shared.m_name + " from a friend's open chest didn't fit and couldn't be dropped at his feet: they are lost", error);
                    }
                }
            }
            if (fell > 0)
            {
                Tell("No room in your inventory: " + fell + " of what a friend's open chest gave lie at your feet.");
            }
            return fell;
        }

        private static string Describe(List<ItemDrop.ItemData> items)
        {
            List<string> parts = new List<string>();
            foreach (ItemDrop.ItemData item in items)
            {
                parts.Add(item.m_stack + " " + item.m_shared.m_name);
            }
            return string.Join(", ", parts);
        }

        // An inventory's saved form: the version header of an empty inventory, the
        // number of stacks, then each stack.
        private static ZPackage PackItems(List<ItemDrop.ItemData> items)
        {
            // The version header is taken from a freshly saved empty inventory, so it matches what
            // Inventory.Load expects.
            ZPackage whole = new ZPackage();
            new Inventory(true).Save(whole);
            whole.SetPos(0);
            ZPackage package = new ZPackage();
            package.Write(whole.ReadInt());
            package.Write((ushort)items.Count);
            foreach (ItemDrop.ItemData item in items)
            {
                item.Save(package);
            }
            return package;
        }

        private static List<ItemDrop.ItemData> UnpackItems(ZPackage package)
        {
            // The scratch inventory is 8 wide and 64 rows high, so any stacks beyond that do not
            // fit.
            Inventory items = new Inventory("CyvaRo Mods chest service", null, 8, ScratchRows);
            items.Load(package);
            return new List<ItemDrop.ItemData>(items.GetAllItems());
        }

        private static void DropNearHim(ItemDrop.ItemData item, int amount)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                Transform tr = player.transform;
                // Dropped one unit in front of the player and one unit up.
                ItemDrop.DropItem(item, amount, tr.position + tr.forward + Vector3.up, tr.rotation);
            }
        }

        private static void TellHim(string text)
        {
            DrareVex.Kit.Say.TopLeft(text, false);
        }

        private static void Fault(string what, Exception error)
        {
            // ToldFaults keeps each message once, so a repeating fault is logged only the first
            // time.
            if (ToldFaults.Add(what))
            {
                ZLog.LogWarning("[CyvaRo Mods chest service] " + what + ": " + error);
            }
        }

        private static void Lost(string what, Exception error)
        {
            ZLog.LogWarning("[CyvaRo Mods chest service] " + what + ": " + error);
        }

        /// <summary>
        /// Lower-cased assembly name, so each copy of the service on a computer has its own reply
        /// RPC and receives only the replies to its own requests.
        /// </summary>
        internal static readonly string ReplyName = ReplyPrefix + typeof(ChestShare).Assembly.GetName().Name.ToLowerInvariant();

    // Seams, set to the real thing at start-up.

        internal static Action<long, string, ZPackage> Send = (target, name, package) => ZRoutedRpc.instance.InvokeRoutedRPC(target, name, package);

        /// <summary>
        /// CanShare uses this to require the owner's player to be within reach of the chest.
        /// </summary>
        internal static Func<Container, long, bool> OwnerAt = ChestClaims.PlayerWithinReach;

        /// <summary>
        /// The owner-side access check in Answer; MayShare by default.
        /// </summary>
        internal static Func<Container, long, bool> Shareable = MayShare;

        internal static Func<List<ItemDrop.ItemData>, ZPackage> Pack = PackItems;

        internal static Func<ZPackage, List<ItemDrop.ItemData>> Unpack = UnpackItems;

        internal static Action<ItemDrop.ItemData, int> DropAtFeet = DropNearHim;

        internal static Action<string> Tell = TellHim;

        private static readonly List<ChestUser> Users = new List<ChestUser>();

        private static readonly HashSet<string> ToldFaults = new HashSet<string>();

        private static ZRoutedRpc registeredOn;

        private static long nextNumber = 1;

        private static bool answering;

        private static bool helloSaid;

        private static bool saidSharing;

        private static bool toldNotAnswering;

        // The owners' answer codes.
        private const int Gave = 0;

        private const int NotMine = 1;

        private const int NotLoaded = 2;

        private const int NoAccess = 3;

        private const int Unreadable = 4;

        private const int NotSharing = 5;

        /// <summary>
        /// Game uid mapped to the hello level: 1 or more means it shares, 0 means it runs the mod
        /// but doesn't share. Missing means not heard from yet.
        /// </summary>
        private static readonly Dictionary<long, int> Peers = new Dictionary<long, int>();

        /// <summary>
        /// Game uid mapped to the clock time of the last hello sent to it, used to throttle Query.
        /// </summary>
        private static readonly Dictionary<long, float> Queried = new Dictionary<long, float>();

        /// <summary>
        /// Request number mapped to its pending entry; Tick removes entries that have waited too
        /// long, and OnGiven removes answered ones.
        /// </summary>
        private static readonly Dictionary<long, Pending> Sent = new Dictionary<long, Pending>();

        /// <summary>
        /// Numbers of replies already handled, so a repeated reply delivers nothing.
        /// </summary>
        private static readonly HashSet<long> Delivered = new HashSet<long>();

        private static readonly List<List<ItemDrop.ItemData>> Undelivered = new List<List<ItemDrop.ItemData>>();

        private sealed class Pending
        {
            internal ShareResult Result;
            internal float SentAt;
            /// <summary>
            /// The game the request went to; a reply from any other game is rejected.
            /// </summary>
            internal long Owner;
            /// <summary>
            /// Set once the wait runs out or the session changes; after that a reply only delivers
            /// items.
            /// </summary>
            internal bool GivenUp;
        }

        // The room the player's inventory has for a request: its empty slots and the
        // space left on stacks it holds. What one request plans to take stays planned.
        internal sealed class Room
        {
            private int emptyCells;
            private readonly Dictionary<string, int> free = new Dictionary<string, int>();
            /// <summary>
            /// Stacks of the chest mapped to the amount this Room already plans to take from them,
            /// so later wants and later calls see only what is left.
            /// </summary>
            private readonly Dictionary<ItemDrop.ItemData, int> planned = new Dictionary<ItemDrop.ItemData, int>();

            internal Room(Inventory inventory)
            {
                // Free space per group is the sum of the space left on each partial stack; for
                // example, stacks of 30 and 45 with a maximum of 50 leave 25.
                emptyCells = inventory.GetEmptySlots();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    int max = item.m_shared.m_maxStackSize;
                    if (max > 1 && item.m_stack < max)
                    {
                        string key = Group(item);
                        int existing;
                        free.TryGetValue(key, out existing);
                        free[key] = existing + max - item.m_stack;
                    }
                }
            }

            // What of each wanted item the chest holds and the room can take, minus
            // one if the rule keeps one.
            internal List<KeyValuePair<string, int>> Fit(Container chest, List<KeyValuePair<string, int>> wants, bool leaveOne, bool useReserved, bool gearToo = false)
            {
                List<KeyValuePair<string, int>> take = new List<KeyValuePair<string, int>>();
                // A reserved chest gives nothing unless the rules allow reserved chests.
                if (!useReserved && ChestReserve.IsReserved(chest))
                {
                    return take;
                }
                List<ItemDrop.ItemData> stacks = chest.GetInventory().GetAllItems();
                foreach (KeyValuePair<string, int> want in wants)
                {
                    string name;
                    int quality;
                    ChestStock.Parse(want.Key, out name, out quality);
                    List<ItemDrop.ItemData> available = new List<ItemDrop.ItemData>();
                    int stock = 0;
                    bool keepsOne = false;
                    foreach (ItemDrop.ItemData item in stacks)
                    {
                        int left = item.m_stack - PlannedOf(item);
                        // Skipped: stacks already fully planned, a different name, a different
                        // quality when one is given, or a world level below the current one.
                        if (left <= 0 || item.m_shared.m_name != name || (quality >= 0 && item.m_quality != quality) || item.m_worldLevel < Game.m_worldLevel)
                        {
                            continue;
                        }
                        available.Add(item);
                        stock += left;
                        keepsOne |= ChestStock.KeepsOne(item, gearToo);
                    }
                    // Example: 10 wanted with 7 in stock, and one kept by the rule, gives 6.
                    int amount = Mathf.Min(want.Value, stock - (leaveOne && keepsOne ? 1 : 0));
                    available.Sort((a, b) => ChestStock.TakeOrder(a, b, a.m_stack - PlannedOf(a), b.m_stack - PlannedOf(b)));
                    int taking = 0;
                    foreach (ItemDrop.ItemData item in available)
                    {
                        if (taking >= amount)
                        {
                            break;
                        }
                        int part = Mathf.Min(item.m_stack - PlannedOf(item), amount - taking);
                        int moved = Place(item, part);
                        planned[item] = PlannedOf(item) + moved;
                        taking += moved;
                        // Fewer placed than asked means the room is full, so the remaining stacks
                        // are not tried.
                        if (moved < part)
                        {
                            break;
                        }
                    }
                    if (taking > 0)
                    {
                        take.Add(new KeyValuePair<string, int>(want.Key, taking));
                    }
                }
                return take;
            }

            private int PlannedOf(ItemDrop.ItemData item)
            {
                int amount;
                return planned.TryGetValue(item, out amount) ? amount : 0;
            }

            // Adds a stack to the room: how many fit.
            internal int Place(ItemDrop.ItemData like, int amount)
            {
                // Nothing is placed for a zero or negative amount.
                int max = like.m_shared.m_maxStackSize;
                if (amount <= 0)
                {
                    return 0;
                }
                // Items that don't stack take one empty cell each.
                if (max <= 1)
                {
                    int fit = Mathf.Min(amount, emptyCells);
                    emptyCells -= fit;
                    return fit;
                }
                string key = Group(like);
                int space;
                free.TryGetValue(key, out space);
                int fitInGroup = Mathf.Min(space, amount);
                space -= fitInGroup;
                // Example: maximum 50, 25 free in the group, 80 wanted, 2 empty cells: 25 go on
                // existing stacks, a new cell takes 50, the next takes 5 and leaves 45 free, and
                // 80 is returned.
                while (fitInGroup < amount && emptyCells > 0)
                {
                    emptyCells--;
                    int stack = Mathf.Min(max, amount - fitInGroup);
                    fitInGroup += stack;
                    space += max - stack;
                }
                free[key] = space;
                return fitInGroup;
            }

            // Same name, same quality and same world level.
            private static string Group(ItemDrop.ItemData item)
            {
                // A line break separates the parts, so they can't run together.
                return item.m_shared.m_name + "\n" + item.m_quality + "\n" + item.m_worldLevel;
            }
        }
    }
}
