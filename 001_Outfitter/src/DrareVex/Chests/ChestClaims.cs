using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DrareVex.Chests;

/// <summary>
/// Who may change a chest: only the game that owns it. A claim has the asked
/// chests handed to this game (asked of their owner, taken where nobody has
/// them, or claimed far) and calls done once each is settled. A chest just
/// changed stays HELD a while: other games' requests for it are dropped.
/// </summary>
internal static class ChestClaims
{
    internal const float AnswerWait = 6f;     // an asked owner's time to answer
    internal const float OwnerWait = 5f;      // a chest nobody has waits this long for an owner
    internal const int AskAgain = 2;          // asks again this often when the owner changed meanwhile
    internal const float Deadline = 10f;      // a chest not held this long after the start is given up
    internal const float HoldFor = 3f;
    internal const float ChangeWindow = 0.5f; // the server allows changes this long after each ownership round
    internal const float OpenReach = 10f;     // how near a player stands to have a chest open
    internal const float WaitedFor = 5f;      // a chest handed to another game this recently is about to open
    private const float LookEvery = 0.25f;

    private static Claim current;
    private static readonly Dictionary<Container, float> Holds = new();
    private static readonly Dictionary<Container, FarClaim> Far = new();
    private static readonly Dictionary<Container, float> Asked = new(); // answers to claims' requests, until when
    private static readonly Dictionary<Container, KeyValuePair<long, float>> Owners = new();
    private static float lookedAt = float.NegativeInfinity;

    internal static bool Busy => current != null;

    /// <summary>Has the chests handed to this game and the shares asked for;
    /// false (done never called) while another claim runs.</summary>
    internal static bool Start(ChestUser user, List<Container> chests, IEnumerable<ShareTake> shares, ChestRules rules,
        Action<ClaimResult> done, string task)
    {
        if (current != null || done == null)
        {
            return false;
        }

        Claim claim = new() { User = user, Done = done, Task = task, Started = Clock() };
        foreach (Container chest in chests)
        {
            if (!claim.Entries.Exists(entry => entry.Chest == chest))
            {
                Entry entry = new() { Chest = chest, Since = claim.Started };
                entry.State = Step(entry, claim);
                claim.Entries.Add(entry);
            }
        }

        if (shares != null && Player.m_localPlayer != null)
        {
            ChestShare.Room room = new(Player.m_localPlayer.GetInventory());
            foreach (ShareTake take in shares)
            {
                claim.Shared.Add(ChestShare.Ask(take, rules, room, PlayerId()));
            }
        }

        current = claim;
        return true;
    }

    /// <summary>Owned here, and for a far claim inside the change window.</summary>
    internal static bool MayChange(Container chest)
    {
        ZNetView view = chest ? ChestHooks.NetView(chest) : null;
        return view != null && view.IsValid() && view.IsOwner()
            && (!Far.TryGetValue(chest, out FarClaim far) || Clock() - far.RoundAt <= ChangeWindow - PingSeconds());
    }

    internal static bool CantClaim(Container chest, ChestUser user) =>
        NeedsFarClaim(chest) && (OnVehicle(chest) || !FarPossible() || !user.ClaimsFar);

    /// <summary>Keeps a chest this game owns a while: other games' requests
    /// for it are dropped meanwhile.</summary>
    internal static void Hold(Container chest)
    {
        ZNetView view = chest ? ChestHooks.NetView(chest) : null;
        if (view != null && view.IsOwner())
        {
            Holds[chest] = Math.Max(Holds.TryGetValue(chest, out float until) ? until : 0f, Clock() + HoldFor);
        }
    }

    /// <summary>Lets go of holds, far claims and the claim under way without a word.</summary>
    internal static void ReleaseHolds()
    {
        current = null;
        Holds.Clear();
        Far.Clear();
        Asked.Clear();
        Owners.Clear();
        lookedAt = float.NegativeInfinity;
    }

    internal static void Tick()
    {
        ServerPack.Tick();
        ServerReach.Tick();
        ChestShare.Tick();
        PerformanceMods.Tick();

        float now = Clock();
        if (current != null && Settle(current))
        {
            Claim claim = current;
            current = null;
            Finish(claim);
        }

        foreach (Dictionary<Container, float> times in new[] { Holds, Asked })
        {
            foreach (Container chest in times.Where(each => now > each.Value).Select(each => each.Key).ToList())
            {
                times.Remove(chest);
            }
        }

        if (now - lookedAt >= LookEvery)
        {
            lookedAt = now;
            Watch(now);
        }
    }

    internal static float Clock() => Time.realtimeSinceStartup;

    internal static int Frame() => Time.frameCount;

    internal static long PlayerId()
    {
        Player player = Player.m_localPlayer;
        return player ? player.GetPlayerID() : 0L;
    }

    internal static float PingSeconds()
    {
        ZNet net = ZNet.instance;
        return Hosting() || net.GetServerPeer() == null ? 0f : net.GetServerPing();
    }

    /// <summary>The player whose game is <paramref name="uid"/> stands near
    /// enough to have the chest open.</summary>
    internal static bool PlayerWithinReach(Container chest, long uid)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            ZNetView view = player ? player.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.GetZDO().GetOwner() == uid)
            {
                return Vector3.Distance(ChestFinder.Where(player), ChestFinder.Where(chest)) <= OpenReach;
            }
        }

        return false;
    }

    internal static bool OnVehicle(Container chest) =>
        chest != null && (chest.GetComponentInParent<Vagon>() != null || chest.GetComponentInParent<Ship>() != null);

    /// <summary>Another player's game was handed the chest a moment ago and
    /// hasn't opened it yet.</summary>
    internal static bool IsWaitedOn(Container chest)
    {
        ZNetView view = chest ? ChestHooks.NetView(chest) : null;
        return view != null && view.IsValid() && !view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 1
            && Owners.TryGetValue(chest, out KeyValuePair<long, float> seen) && seen.Key == view.GetZDO().GetOwner()
            && Clock() - seen.Value < WaitedFor;
    }

    internal static bool ClaimedHere(Container chest) => chest != null && Far.ContainsKey(chest);

    /// <summary>On a client, a chest the server hands to nobody near this player.</summary>
    internal static bool BeyondHandOut(Container chest) => !Hosting() && !InHandOut(chest) && !ServerReach.Covers(chest, false);

    internal static bool KeptWithHim(Container chest) =>
        ServerReach.SteadilyCovers(chest) || Far.TryGetValue(chest, out FarClaim far) && !float.IsNaN(far.NearSince)
        && Clock() - far.NearSince >= ServerReach.SteadyFor + PingSeconds();

    internal static bool NeedsFarClaim(Container chest)
    {
        if (!BeyondHandOut(chest))
        {
            return false;
        }

        ZNetView view = ChestHooks.NetView(chest);
        long owner = view != null && view.IsValid() ? view.GetZDO().GetOwner() : 0L;
        return owner == 0L || !PlayerWithinReach(chest, owner);
    }

    internal static bool FarPossible() => PingSeconds() < ChangeWindow;

    /// <summary>Whose game has the chest, and whether and how this game can have it: for the log.</summary>
    internal static string Situation(Container chest, ChestUser user)
    {
        ZNetView view = chest ? ChestHooks.NetView(chest) : null;
        if (view == null || !view.IsValid())
        {
            return "not loaded";
        }

        ZDO zdo = view.GetZDO();
        string whose = view.IsOwner() ? ClaimedHere(chest) ? "your game claimed it itself" : "your game has it"
            : zdo.GetOwner() == 0L ? "nobody's game has it"
            : "another player's game has it" + (zdo.GetInt(ZDOVars.s_inUse, 0) == 1 ? " open" : "");
        if (Hosting())
        {
            return whose;
        }

        string server = ServerReach.Covers(chest, false) ? "; the server hands it to you (Far Fetched)"
            : InHandOut(chest) ? "; the server hands it to a player near it" : "; beyond the server's reach";
        string why = !NeedsFarClaim(chest) ? "" : OnVehicle(chest) ? ", a cart's or a ship's: never claimed"
            : user != null && !user.ClaimsFar ? ", and \"Chests beyond the server's reach\" is off"
            : !FarPossible() ? ", and the connection is too slow to claim it" : "";
        return whose + server + why;
    }

    internal static void Patch(Harmony harmony)
    {
        List<string> lost = new();
        foreach (string name in new[] { "RPC_RequestOpen", "RPC_RequestTakeAll", "RPC_RequestStack" })
        {
            Prefix(harmony, name, nameof(HoldPrefix), lost);
        }

        Prefix(harmony, "RPC_OpenResponse", nameof(AnswerPrefix), lost);
        if (lost.Count > 0)
        {
            ZLog.LogWarning("[CyvaRo Mods chest service] The game has changed, and " + string.Join(", ", lost) +
                " couldn't be used: another player can take a chest back the moment a mod changed it, or a chest a mod claimed opens its window.");
        }
    }

    private static void Prefix(Harmony harmony, string name, string body, List<string> lost)
    {
        MethodInfo target = AccessTools.Method(typeof(Container), name);
        try
        {
            harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChestClaims), body)) { priority = Priority.First });
        }
        catch (Exception)
        {
            lost.Add("Container." + name);
        }
    }

    // Another game's request for a chest held here is dropped.
    private static bool HoldPrefix(Container __instance, long __0) =>
        __0 == ZNet.GetUID() || !Holds.TryGetValue(__instance, out float until) || Clock() > until;

    // The owner's answer to a claim's request opens no window; a no means in use.
    private static bool AnswerPrefix(Container __instance, bool __1)
    {
        if (!Asked.Remove(__instance, out float until) || Clock() > until)
        {
            return true;
        }

        Entry entry = current?.Entries.Find(each => each.Chest == __instance && each.State == State.Asked);
        if (entry != null && !__1)
        {
            entry.State = State.InUse;
        }

        return false;
    }

    private static bool Hosting() => ZNet.instance == null || ZNet.instance.IsServer();

    // Within the near-simulation zones around this player, where the server hands chests out.
    private static bool InHandOut(Container chest)
    {
        ZNet net = ZNet.instance;
        if (net == null || ZoneSystem.instance == null)
        {
            return true;
        }

        SimulationDistance kept = net.GetSyncedSimulationDistance();
        int near = kept.NearSimulationDistance;
        Vector2s zone = ZoneSystem.GetZone(net.GetReferencePosition());
        Vector2s at = ZoneSystem.GetZone(ChestFinder.Where(chest));
        return kept.IsClassic ? Math.Abs(at.x - zone.x) <= near && Math.Abs(at.y - zone.y) <= near
            : ZoneSystem.instance.ZonesWithinRadius(zone, at, near, false);
    }

    private static bool Pending(State state) => state is State.New or State.Held or State.NoOwner or State.Asked or State.Far;

    // What an entry comes to now; called while it is pending.
    private static State Step(Entry entry, Claim claim)
    {
        float now = Clock();
        Container chest = entry.Chest;
        ZNetView view = chest ? ChestHooks.NetView(chest) : null;
        if (view == null || !view.IsValid())
        {
            return State.Gone;
        }

        if (MayChange(chest))
        {
            return State.Held;
        }

        if (entry.State == State.InUse || now - claim.Started > Deadline)
        {
            return entry.State == State.InUse ? State.InUse : State.NoAnswer;
        }

        ZDO zdo = view.GetZDO();
        long owner = zdo.GetOwner();
        if (view.IsOwner())
        {
            return State.Far; // claimed far: the next ownership round opens its window
        }

        if (owner != 0L && zdo.GetInt(ZDOVars.s_inUse, 0) == 1)
        {
            return State.InUse;
        }

        if (NeedsFarClaim(chest))
        {
            if (CantClaim(chest, claim.User))
            {
                return State.NoAnswer;
            }

            if (!Far.TryGetValue(chest, out FarClaim far))
            {
                Far[chest] = new FarClaim();
            }
            else if (owner == 0L)
            {
                far.RoundAt = now; // the server took it back: a round
            }

            view.ClaimOwnership();
            return MayChange(chest) ? State.Held : State.Far;
        }

        if (owner == 0L && Hosting())
        {
            view.ClaimOwnership();
            return MayChange(chest) ? State.Held : State.NoOwner;
        }

        if (owner == 0L)
        {
            if (entry.State != State.NoOwner)
            {
                entry.Since = now;
            }

            return now - entry.Since > OwnerWait ? State.NoAnswer : State.NoOwner;
        }

        if (entry.State != State.Asked || owner != entry.AskedOf && entry.Asks <= AskAgain)
        {
            entry.Since = now;
            entry.AskedOf = owner;
            entry.Asks++;
            Asked[chest] = now + Deadline;
            view.InvokeRPC(owner, "RPC_RequestOpen", PlayerId());
            return State.Asked;
        }

        return now - entry.Since > AnswerWait ? State.NoAnswer : State.Asked;
    }

    // True once every entry and share is settled.
    private static bool Settle(Claim claim)
    {
        bool pending = false;
        foreach (Entry entry in claim.Entries)
        {
            if (Pending(entry.State))
            {
                entry.State = Step(entry, claim);
            }

            pending |= Pending(entry.State) && entry.State != State.Held;
        }

        return !pending && !claim.Shared.Exists(share => share.Status == ShareStatus.Waiting);
    }

    private static void Finish(Claim claim)
    {
        ClaimResult result = new();
        foreach (Entry entry in claim.Entries)
        {
            switch (entry.State)
            {
                case State.Held:
                    result.Held.Add(entry.Chest);
                    break;
                case State.InUse:
                    result.InUse++;
                    break;
                case State.Gone:
                    result.Gone++;
                    break;
                default:
                    result.NoAnswer++;
                    break;
            }
        }

        result.Shared.AddRange(claim.Shared);
        List<Container> missed = claim.Entries.Where(entry => entry.State != State.Held).Select(entry => entry.Chest).ToList();
        if (missed.Count > 0)
        {
            ChestExplain.LogClaim(claim.User, claim.Task, missed);
        }

        claim.User.Guard(claim.Task, () => claim.Done(result));
    }

    // Notes whose game each chest moved to, and how long far-claimed chests have lain near this player.
    private static void Watch(float now)
    {
        foreach (Container chest in ChestFinder.Loaded())
        {
            ZNetView view = ChestHooks.NetView(chest);
            if (view == null || !view.IsValid())
            {
                continue;
            }

            long owner = view.GetZDO().GetOwner();
            if (!Owners.TryGetValue(chest, out KeyValuePair<long, float> seen) || seen.Key != owner)
            {
                bool handed = seen.Key != 0L && owner != 0L && owner != ZNet.GetUID();
                Owners[chest] = new KeyValuePair<long, float>(owner, handed ? now : float.NegativeInfinity);
            }
        }

        foreach (Container chest in Owners.Keys.Where(chest => !chest).ToList())
        {
            Owners.Remove(chest);
        }

        foreach (KeyValuePair<Container, FarClaim> entry in Far.ToList())
        {
            Container chest = entry.Key;
            ZNetView view = chest ? ChestHooks.NetView(chest) : null;
            bool claiming = current != null && current.Entries.Exists(each => each.Chest == chest && each.State == State.Far);
            if (view == null || !view.IsValid() || !view.IsOwner() && !claiming || KeptWithHim(chest))
            {
                Far.Remove(chest);
            }
            else if (!InHandOut(chest))
            {
                entry.Value.NearSince = float.NaN;
            }
            else if (float.IsNaN(entry.Value.NearSince))
            {
                entry.Value.NearSince = now;
            }
        }
    }

    private enum State { New, Held, NoOwner, Asked, Far, InUse, NoAnswer, Gone }

    private sealed class Entry
    {
        internal Container Chest;
        internal State State;
        internal float Since;
        internal long AskedOf;
        internal int Asks;
    }

    private sealed class Claim
    {
        internal ChestUser User;
        internal Action<ClaimResult> Done;
        internal string Task;
        internal float Started;
        internal readonly List<Entry> Entries = new();
        internal readonly List<ShareResult> Shared = new();
    }

    private sealed class FarClaim
    {
        internal float RoundAt = float.NegativeInfinity; // when the server last took it back
        internal float NearSince = float.NaN;            // since when it has lain within hand-out
    }
}
