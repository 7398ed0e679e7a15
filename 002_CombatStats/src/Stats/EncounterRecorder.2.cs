using System;
using System.Collections.Generic;
using System.Linq;
using CombatStats.Model;

namespace CombatStats.Stats;

public sealed class EncounterRecorder
{
    public const double LateReportSeconds = 60;
    public const int CorrectionHistory = 40;
    public const double Grace = 10;
    public const float Radius = 96f;
    public const double EngagementKeepAlive = 1;
    private const double EngagementFreshness = 2;
    private readonly Dictionary<string, Enemy> enemies = new();
    private readonly Dictionary<long, SeenReports> reports = new();
    private readonly DotLedger dots = new();
    private readonly Dictionary<long, double> pendingKills = new();
    private long nextId;

    public readonly List<Encounter> Fights = new();
    public readonly Dictionary<long, long> Redirects = new();

    public int Receive(long peer, IEnumerable<Observation> batch, double now)
    {
        if (!reports.TryGetValue(peer, out var seen))
            reports[peer] = seen = new SeenReports();
        int accepted = 0;
        foreach (var hit in batch.OrderBy(x => x.Time).ThenBy(x => x.Sequence))
        {
            if (!hit.Valid() || hit.Time < now - LateReportSeconds || hit.Time > now + EngagementFreshness || !seen.Set.Add(hit.Sequence)) continue;
            seen.Order.Enqueue(hit.Sequence);
            if (seen.Order.Count > 4096) seen.Set.Remove(seen.Order.Dequeue());
            Record(hit, now);
            accepted++;
        }
        Tick(now);
        return accepted;
    }

    public void ForgetPeer(long peer) => reports.Remove(peer);

    private Encounter Find(Observation hit, bool create)
    {
        Encounter? fight = null;
        string monster = hit.Victim == 0 ? hit.Target : hit.Enemy;
        if (enemies.TryGetValue(monster, out var enemy))
            fight = Fights.FirstOrDefault(x => x.Id == enemy.Fight && (x.Active || hit.Time <= x.End));
        if (fight == null && hit.Victim == 0 && hit.Kind == ObservationKind.Death) return null!;
        var nearby = Fights.Where(x => x.Active && Distance(x.X, x.Y, x.Z, hit.X, hit.Y, hit.Z) <= Radius * Radius).ToList();
        if (fight == null && hit.Kind == ObservationKind.Engagement)
        {
            if (!hit.Engaged || hit.Actor == 0) return null!;
            nearby = nearby.Where(x => x.Participants.ContainsKey(hit.Actor)).ToList();
            if (nearby.Count == 0) return null!;
        }
        if (hit.Kind == ObservationKind.Healing || (hit.Kind == ObservationKind.Death && hit.Victim != 0))
            return Fights.FirstOrDefault(x => x.Active && x.Participants.ContainsKey(hit.Victim))!;
        if (fight == null && nearby.Count > 0)
            fight = nearby.OrderBy(x => x.Start).First();
        if (fight == null && create)
            fight = Fights.LastOrDefault(x => !x.Active && hit.Time >= x.Start && hit.Time <= x.End
                && Distance(x.X, x.Y, x.Z, hit.X, hit.Y, hit.Z) <= Radius * Radius);
        if (fight == null && create)
        {
            string name = hit.Victim == 0 ? hit.TargetName : hit.EnemyName;
            fight = new Encounter
            {
                Id = ++nextId, Name = name.Length > 0 ? name : "Combat", Start = hit.Time,
                LastActivity = hit.Time, X = hit.X, Y = hit.Y, Z = hit.Z, Boss = hit.Boss
            };
            Fights.Add(fight);
        }
        if (fight is { Active: true })
        {
            foreach (var other in nearby.Where(x => x != fight).ToList())
                Merge(fight, other);
            if (hit.Boss)
            {
                fight.Boss = true;
                fight.Name = hit.Victim == 0 ? hit.TargetName : hit.EnemyName;
            }
        }
        return fight!;
    }

    public void Record(Observation hit, double now)
    {
        if (hit.Kind == ObservationKind.DotAdded) { dots.Add(hit); return; }
        if (hit.Kind == ObservationKind.DotCleared) { dots.Clear(hit.Target, hit.DotKind); return; }
        bool combat = hit.Kind is ObservationKind.Melee or ObservationKind.Damage;
        var periodic = hit.Kind == ObservationKind.Damage && hit.Periodic && hit.Actor == 0
            ? dots.Tick(hit) : null;
        if (hit.Kind == ObservationKind.Damage && hit.Actor == 0 && hit.Enemy.Length == 0 && (periodic == null || periodic.Count == 0))
        {
            RecordEnvironment(hit);
            return;
        }
        bool canOpen = combat && (hit.Actor != 0 || (hit.Victim != 0 && hit.Enemy.Length > 0) || (periodic?.Count > 0));
        var fight = Find(hit, canOpen);
        if (fight == null) return;
        fight.Revision++;
        if (hit.Kind == ObservationKind.Healing)
        {
            if (fight.Active && fight.Participants.ContainsKey(hit.Victim))
                Encounter.Row(fight.Healing, hit.Victim, hit.ActorName).Add(hit, hit.Amounts);
            return;
        }
        if (hit.Kind == ObservationKind.Death && hit.Victim != 0)
        {
            fight.Deaths.TryGetValue(hit.Victim, out int deaths);
            fight.Deaths[hit.Victim] = deaths + 1;
            return;
        }
        string name = hit.Victim == 0 ? hit.Target : hit.Enemy;
        if (name.Length > 0)
        {
            if (!enemies.TryGetValue(name, out var enemy) || enemy.Fight != fight.Id)
            {
                enemies[name] = enemy = new Enemy { Fight = fight.Id };
                if (!fight.Active && combat) { fight.Result = "Active"; fight.End = 0; }
                pendingKills.Remove(fight.Id);
            }
            // Engagement is host state, not a timeline. Ignore late normal updates
            // after a newer one has arrived; death is stronger than engagement.
            if (hit.Time >= enemy.Seen)
            {
                enemy.Seen = hit.Time;
                if (hit.Kind == ObservationKind.Engagement) enemy.Engaged = hit.Engaged;
                if (hit.Kind == ObservationKind.Death)
                {
                    enemy.Dead = true;
                    enemy.Engaged = false;
                }
            }
        }
        if (combat || (hit.Kind == ObservationKind.Engagement && hit.Engaged))
        {
            fight.Start = Math.Min(fight.Start, hit.Time);
            fight.LastActivity = Math.Max(fight.LastActivity, hit.Time);
            fight.X = hit.X; fight.Y = hit.Y; fight.Z = hit.Z;
            if (hit.Actor != 0) fight.Participants[hit.Actor] = hit.ActorName;
            if (hit.Victim != 0) fight.Participants[hit.Victim] = hit.TargetName;
        }
        if (hit.Kind == ObservationKind.Damage)
        {
            if (hit.Victim != 0) AddTaken(fight, hit);
            else if (hit.Actor != 0) Encounter.Row(fight.Damage, hit.Actor, hit.ActorName).Add(hit, hit.Amounts);
            else if (periodic != null)
            {
                var sum = hit.Amounts.Sum();
                float overkill = hit.Overkill;
                foreach (var p in periodic)
                {
                    hit.Pet = "";
                    // Split a multi-player DoT's single resolved overkill in the
                    // same proportion as its retained damage types.
                    hit.Overkill = sum > 0 ? overkill * p.Value.Amounts.Sum() / sum : 0;
                    fight.Participants[p.Key] = p.Value.Name;
                    var row = Encounter.Row(fight.Damage, p.Key, p.Value.Name);
                    row.Add(hit, p.Value.Amounts);
                    foreach (var pet in p.Value.Pets) Combatant.AddTo(row.Pets, pet.Key, pet.Value);
                }
            }
        }
        if (hit.Kind == ObservationKind.Death && hit.Victim == 0)
        {
            dots.ClearTarget(hit.Target);
            if (enemies.Values.Where(x => x.Fight == fight.Id).All(x => x.Dead))
                pendingKills[fight.Id] = hit.Time;
        }
    }

    private void RecordEnvironment(Observation hit)
    {
        if (hit.Victim == 0) return;
        var fight = Fights.FirstOrDefault(x => x.Active && x.Participants.ContainsKey(hit.Victim));
        if (fight == null) return;
        fight.Revision++;
        AddTaken(fight, hit);
    }

    private static void AddTaken(Encounter fight, Observation hit)
    {
        // Environment wounds have no enemy. Label them by source type.
        string environment = hit.TargetName;
        hit.TargetName = hit.EnemyName.Length > 0 ? hit.EnemyName
            : hit.Periodic ? "Damage over time" : "Environment";
        Encounter.Row(fight.Taken, hit.Victim, environment).Add(hit, hit.Amounts);
        hit.TargetName = environment;
    }

    public void Tick(double now)
    {
        foreach (var fight in Fights.Where(x => x.Active).ToList())
        {
            var engaged = enemies.Values.Where(x => x.Fight == fight.Id && !x.Dead).ToList();
            if (engaged.Count == 0 && pendingKills.TryGetValue(fight.Id, out double kill))
            {
                if (now - kill >= EngagementKeepAlive)
                {
                    Finish(fight, kill, "Killed");
                    pendingKills.Remove(fight.Id);
                }
            }
            else if (!engaged.Any(x => x.Engaged && now - x.Seen <= EngagementFreshness) && now - fight.LastActivity >= Grace)
            {
                string result = engaged.Any(x => x.Engaged) ? "Interrupted" : "Disengaged";
                if (fight.Participants.Count > 0 && fight.Participants.Keys.All(x => fight.Deaths.ContainsKey(x)))
                    result = "Wipe";
                Finish(fight, fight.LastActivity, result);
            }
        }
        // Committed history should only need a small number of retained corrections.
        var old = Fights.Where(x => !x.Active).OrderByDescending(x => x.End)
            .Skip(CorrectionHistory).Where(x => now - x.End > LateReportSeconds).ToList();
        foreach (var stale in old)
        {
            Fights.Remove(stale);
            foreach (var name in enemies.Where(x => x.Value.Fight == stale.Id).Select(x => x.Key).ToList())
            {
                enemies.Remove(name);
                dots.ClearTarget(name);
            }
        }
        foreach (var x in Redirects.Where(x => Fights.All(f => f.Id != x.Value)).Select(x => x.Key).ToList()) Redirects.Remove(x);
    }

    private static void Finish(Encounter fight, double end, string result)
    {
        if (!fight.Active) return;
        fight.End = Math.Max(end, fight.Start);
        fight.Result = result;
        fight.Revision++;
    }

    private void Merge(Encounter into, Encounter other)
    {
        into.Start = Math.Min(into.Start, other.Start);
        into.LastActivity = Math.Max(into.LastActivity, other.LastActivity);
        if (other.Boss) { into.Boss = true; into.Name = other.Name; }
        foreach (var p in other.Participants) into.Participants[p.Key] = p.Value;
        foreach (var channel in CombatChannels.All) CombineRows(into.Rows(channel), other.Rows(channel));
        foreach (var p in other.Deaths) { into.Deaths.TryGetValue(p.Key, out int value); into.Deaths[p.Key] = value + p.Value; }
        foreach (var p in enemies.Values.Where(x => x.Fight == other.Id)) p.Fight = into.Id;
        foreach (var k in Redirects.Where(x => x.Value == other.Id).Select(x => x.Key).ToList()) Redirects[k] = into.Id;
        Redirects[other.Id] = into.Id;
        pendingKills.Remove(other.Id);
        pendingKills.Remove(into.Id);
        Fights.Remove(other);
    }

    public static void CombineRows(Dictionary<long, Combatant> into, Dictionary<long, Combatant> source, float factor = 1f)
    {
        foreach (var x in source.Values)
        {
            var target = Encounter.Row(into, x.Id, x.Name);
            for (int kind = 0; kind < x.ByKind.Length; kind++) target.ByKind[kind] += x.ByKind[kind] * factor;
            target.Hits += (int)(x.Hits * factor);
            target.Ticks += (int)(x.Ticks * factor);
            target.Overkill += x.Overkill * factor;
            target.Max = Math.Max(target.Max, x.Max);
            foreach (var p in x.Targets) Combatant.AddTo(target.Targets, p.Key, p.Value * factor);
            foreach (var p in x.Skills) Combatant.AddTo(target.Skills, p.Key, p.Value * factor);
            foreach (var p in x.Pets) Combatant.AddTo(target.Pets, p.Key, p.Value * factor);
        }
    }

    public static float Distance(float x, float y, float z, float a, float b, float c) => (x - a) * (x - a) + (y - b) * (y - b) + (z - c) * (z - c);

    private sealed class Enemy { public long Fight; public double Seen; public bool Engaged, Dead; }
    private sealed class SeenReports { public readonly HashSet<long> Set = new(); public readonly Queue<long> Order = new(); }
}
