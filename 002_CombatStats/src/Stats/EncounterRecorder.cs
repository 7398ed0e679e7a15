/*
 * Turns batches of peer observations into fight records. Receive drops stale, future and repeated
 * reports, Record sends each observation to a fight that Find locates or founds, and Tick closes
 * fights when their enemies are dead or activity stops, then prunes old ones. Enemies are tracked
 * by string id in a map pointing at their fight, and a damage-over-time ledger credits
 * unattributed periodic ticks to the players who applied them. Every change bumps a fight's
 * Revision, which Due compares with what a player was last sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatStats.Model;

namespace CombatStats.Stats
{
    public sealed partial class EncounterRecorder
    {
        /// <summary>
        /// Reports older than this many seconds before now are rejected, and closed fights past
        /// this age become eligible for pruning.
        /// </summary>
        public const double LateReportSeconds = 60;
        /// <summary>
        /// Tick always keeps this many of the most recently ended closed fights, however old they
        /// are, so late reports can still correct them.
        /// </summary>
        public const int CorrectionHistory = 40;
        /// <summary>
        /// Seconds without activity before a fight times out, and also the wait after the last
        /// enemy death before a fight closes as Killed.
        /// </summary>
        public const double Grace = 10;
        /// <summary>
        /// Compared against Distance as Radius * Radius, which is 9216, because Distance returns a
        /// squared length.
        /// </summary>
        public const float Radius = 96;
        public const double EngagementKeepAlive = 1;
        /// <summary>
        /// Doubles as the tolerance for reports stamped slightly in the future and as how recent an
        /// engaged enemy's last sighting must be to hold a fight open.
        /// </summary>
        const double EngagementFreshness = 2;
        /// <summary>
        /// Pre-incremented when a fight is founded, so the first fight id is 1.
        /// </summary>
        long nextId;
        /// <summary>
        /// Caps how many closed fights one Due call returns. Active fights are not capped.
        /// </summary>
        public const int FinishedPerFeed = 4;
        public int TrackedEffects => dots.Count;

        /// <summary>
        /// Per-enemy state. Seen is the time of the latest observation applied, and Fight is the
        /// owning fight's id, rewritten when fights merge.
        /// </summary>
        sealed class Enemy
        {
            public long Fight;
            public double Seen;
            public bool Engaged, Departed, Dead;
        }

        readonly Dictionary<string, Enemy> enemies = new Dictionary<string, Enemy>();

        /// <summary>
        /// sent maps fight id to the revision this player last received. A fight counts as the
        /// player's own if it was sent before or the player participates. Any other fight is
        /// offered only while active and within Radius, so a fight 100 units away (10000 &gt; 9216)
        /// is skipped.
        /// </summary>
        public List<Encounter> Due(long player, float x, float y, float z, Dictionary<long, long> sent)
        {
            var result = new List<Encounter>();
            int finished = 0;
            foreach (var fight in Fights)
            {
                bool wasSent = sent.TryGetValue(fight.Id, out long revision);
                bool mine = wasSent || fight.Participants.ContainsKey(player);
                if (!mine && (!fight.Active || Distance(fight.X, fight.Y, fight.Z, x, y, z) > Radius * Radius))
                    continue;
                if (!fight.Active)
                {
                    // Because of short-circuiting, the counter only advances for closed fights
                    // that still need sending. The first four of those in Fights order go out, and
                    // the rest wait for a later call.
                    if ((wasSent && revision == fight.Revision) || finished++ >= FinishedPerFeed)
                        continue;
                }
                result.Add(fight);
            }
            return result;
        }

        sealed class SeenReports
        {
            public readonly HashSet<long> Set = new HashSet<long>();
            public readonly Queue<long> Order = new Queue<long>();
        }

        readonly Dictionary<long, SeenReports> reports = new Dictionary<long, SeenReports>();
        readonly DotLedger dots = new DotLedger();

        /// <summary>
        /// Reports are applied in time order, then sequence order. A report is skipped if it is
        /// invalid, more than 60 s old, more than 2 s in the future, or a sequence already seen
        /// from this peer. Tick runs once after the whole batch.
        /// </summary>
        public int Receive(long peer, IEnumerable<Observation> batch, double now)
        {
            if (!reports.TryGetValue(peer, out var seen))
                reports[peer] = seen = new SeenReports();
            int accepted = 0;
            foreach (var hit in batch.OrderBy(x => x.Time).ThenBy(x => x.Sequence))
            {
                // Set.Add sits last in the condition, so a report rejected for its time is not
                // remembered and could be accepted if it arrives again later.
                if (!hit.Valid() || hit.Time < now - LateReportSeconds || hit.Time > now + EngagementFreshness ||
                    !seen.Set.Add(hit.Sequence))
                    continue;
                seen.Order.Enqueue(hit.Sequence);
                // Only the last 4096 sequences per peer are remembered. An evicted sequence passes
                // the duplicate check again and relies on the time window alone.
                if (seen.Order.Count > 4096)
                    seen.Set.Remove(seen.Order.Dequeue());
                Record(hit, now);
                accepted++;
            }
            Tick(now);
            return accepted;
        }

        /// <summary>
        /// Drops this peer's duplicate memory, so later reports from the same peer id start with an
        /// empty history.
        /// </summary>
        public void ForgetPeer(long peer) => reports.Remove(peer);

        /// <summary>
        /// create allows founding or reusing a fight. With Victim 0 the enemy is the Target,
        /// otherwise it is Enemy. A known enemy keeps its fight while that fight is active or the
        /// hit is no later than its End.
        /// </summary>
        Encounter Find(Observation hit, bool create)
        {
            Encounter fight = null;
            string enemyId = hit.Victim == 0 ? hit.Target : hit.Enemy;
            if (enemies.TryGetValue(enemyId, out var monster))
                fight = Fights.FirstOrDefault(x => x.Id == monster.Fight &&
                    (x.Active || hit.Time <= x.End));
            // A disengagement or an enemy death only ever resolves to the enemy's existing fight.
            // Neither may join a nearby fight or found a new one.
            if ((hit.Kind == ObservationKind.Engagement && !hit.Engaged) ||
                (hit.Kind == ObservationKind.Death && hit.Victim == 0))
                return fight;

            var nearby = Fights.Where(x => x.Active && Distance(x.X, x.Y, x.Z, hit.X, hit.Y, hit.Z) <= Radius * Radius).ToList();
            // Consequences of a member may lawfully resolve a moment after the
            // fight has closed; the member record identifies that fight.  They
            // must never found one.
            if (hit.Kind == ObservationKind.Healing || (hit.Kind == ObservationKind.Death && hit.Victim != 0))
                return ParticipantFight(hit);
            // An engagement start with no known fight attaches only to a nearby fight that its
            // actor already belongs to.
            if (fight == null && hit.Kind == ObservationKind.Engagement)
            {
                if (!hit.Engaged || hit.Actor == 0)
                    return null;
                nearby = nearby.Where(x => x.Participants.ContainsKey(hit.Actor)).ToList();
                if (nearby.Count == 0) // ordinary erratic wandering is not combat
                    return null;
            }
            // Among several nearby active fights, the oldest by Start wins. The others are merged
            // into it below.
            if (fight == null && nearby.Count > 0)
                fight = nearby.OrderBy(x => x.Start).First();
            // The newest closed fight whose time span covers the hit and which lies within Radius
            // is reused before a fresh one is founded.
            if (fight == null && create)
                fight = Fights.LastOrDefault(x => !x.Active && hit.Time >= x.Start && hit.Time <= x.End &&
                    Distance(x.X, x.Y, x.Z, hit.X, hit.Y, hit.Z) <= Radius * Radius);
            if (fight == null && create)
            {
                string name = hit.Victim == 0 ? hit.TargetName : hit.EnemyName;
                fight = new Encounter { Id = ++nextId, Name = name.Length > 0 ? name : "Combat",
                    Start = hit.Time, LastActivity = hit.Time,
                    X = hit.X, Y = hit.Y, Z = hit.Z, Boss = hit.Boss };
                Fights.Add(fight);
            }
            // The chosen fight absorbs every other active fight within Radius of the hit,
            // including when it was found through the enemy map.
            if (fight != null && fight.Active)
            foreach (var other in nearby.Where(x => x != fight))
                    Merge(fight, other);
            if (fight != null && fight.Active && hit.Boss)
            {
                fight.Boss = true;
                fight.Name = hit.Victim == 0 ? hit.TargetName : hit.EnemyName;
            }
            return fight;
        }

        /// <summary>
        /// Spawn and damage-over-time bookkeeping never touch a fight. The other kinds resolve a
        /// fight, bump its Revision and then update healing, deaths, enemy state, participants or
        /// damage rows.
        /// </summary>
        public void Record(Observation hit, double now)
        {
            if (hit.Kind == ObservationKind.Spawn)
            {
                Respawn(hit.Victim, hit.Time);
                return;
            }
            if (hit.Kind == ObservationKind.DotAdded)
            {
                dots.Add(hit);
                return;
            }
            if (hit.Kind == ObservationKind.DotCleared)
            {
                dots.Clear(hit.Target, hit.DotKind);
                return;
            }
            bool attacker = hit.Kind == ObservationKind.Activity || hit.Kind == ObservationKind.Damage;
            // The && operators bind tighter than ?:, so the ledger is consulted only for periodic
            // damage with no actor. It returns per-player credits.
            var periodic = hit.Kind == ObservationKind.Damage && hit.Periodic &&
                hit.Actor == 0 ? dots.Tick(hit) : null;
            // Damage with no actor, no enemy and no ledger credit is environmental and can only
            // land in a fight the victim already joined.
            if (hit.Kind == ObservationKind.Damage && hit.Actor == 0 && hit.Enemy.Length == 0 &&
                (periodic == null || periodic.Count == 0))
            {
                RecordEnvironment(hit);
                return;
            }
            // Only swings or damage with a player actor, an enemy hitting a player, or credited
            // periodic damage may found a fight.
            bool related = attacker && (hit.Actor != 0 || (hit.Victim != 0 && hit.Enemy.Length > 0) ||
                (periodic != null && periodic.Count > 0));
            var fight = Find(hit, related);
            // A target's death clears its damage-over-time entries even when no fight is found.
            if (hit.Kind == ObservationKind.Death)
                dots.ClearTarget(hit.Target);
            if (fight == null)
                return;
            fight.Revision++;
            if (hit.Kind == ObservationKind.Healing)
            {
                Encounter.Row(fight.Healing, hit.Victim, hit.ActorName).Add(hit, hit.Amounts);
                return;
            }
            if (hit.Kind == ObservationKind.Death && hit.Victim != 0)
            {
                if (!fight.Deaths.ContainsKey(hit.Victim)) fight.Deaths[hit.Victim] = 0;
                fight.Deaths[hit.Victim]++;
                KeepLatest(fight.LastDeath, hit.Victim, hit.Time);
                // Only fights closed by timeout carry an ExitReason, so a late player death can
                // turn them into a Wipe. Kills are left alone.
                if (!fight.Active && fight.ExitReason != null)
                    fight.Result = ExitResult(fight);
                return;
            }
            string id = hit.Victim == 0 ? hit.Target : hit.Enemy;
            if (id.Length > 0)
            {
                // An enemy seen in a different fight is rebound with fresh state, which clears any
                // earlier Dead or Departed flags.
                if (!enemies.TryGetValue(id, out var monster) || monster.Fight != fight.Id)
                {
                    enemies[id] = monster = new Enemy { Fight = fight.Id };
                    // An incoming swing or damage is new evidence of the foe
                    // acting; in that case reopen the same record instead of
                    // founding a duplicate fight.
                    if (!fight.Active && attacker)
                    {
                        fight.Result = "Active";
                        fight.End = 0;
                        fight.ExitReason = null;
                    }
                }
                // Hits older than the last one applied are ignored so out-of-order reports cannot
                // roll the state back. A death always applies, and nothing changes once the enemy
                // is dead.
                if (!monster.Dead && (hit.Time >= monster.Seen || hit.Kind == ObservationKind.Death))
                {
                    monster.Seen = hit.Time;
                    if (hit.Kind == ObservationKind.Engagement)
                        monster.Engaged = hit.Engaged;
                    // Any newer non-disengagement observation clears Departed, so an enemy that
                    // returns counts as live again.
                    monster.Departed = hit.Kind == ObservationKind.Engagement && !hit.Engaged;
                    if (hit.Kind == ObservationKind.Death)
                    {
                        monster.Dead = true;
                        monster.Engaged = false;
                    }
                }
            }
            // Activity moves the fight's position to the latest hit, so the Radius checks follow
            // the combat as it moves. Actor and victim join, and a zero id is ignored.
            if (attacker || (hit.Kind == ObservationKind.Engagement && hit.Engaged))
            {
                fight.Start = Math.Min(fight.Start, hit.Time);
                fight.LastActivity = Math.Max(fight.LastActivity, hit.Time);
                fight.X = hit.X;
                fight.Y = hit.Y;
                fight.Z = hit.Z;
                Join(fight, hit.Actor, hit.ActorName, hit.Time);
                Join(fight, hit.Victim, hit.TargetName, hit.Time);
            }
            if (hit.Kind == ObservationKind.Damage)
            {
                if (hit.Victim != 0)
                    AddTaken(fight, hit);
                else if (hit.Actor != 0)
                    Encounter.Row(fight.Damage, hit.Actor, hit.ActorName).Add(hit, hit.Amounts);
                else if (periodic != null)
                {
                    // The hit's overkill is split in proportion to each player's credited amount.
                    // With a total of 30, overkill of 6 and a credit of 10, that player gets 2.
                    float total = hit.Amounts.Sum();
                    float overkill = hit.Overkill;
                    foreach (var credit in periodic)
                    {
                        // Pet attribution for each credit comes from the ledger's Pets below, not
                        // from the hit.
                        hit.Pet = "";
                        hit.Overkill = total > 0 ? overkill * credit.Value.Amounts.Sum() / total : 0;
                        Join(fight, credit.Key, credit.Value.Name, hit.Time);
                        var row = Encounter.Row(fight.Damage, credit.Key, credit.Value.Name);
                        row.Add(hit, credit.Value.Amounts);
                        foreach (var pet in credit.Value.Pets)
                            Combatant.AddTo(row.Pets, pet.Key, pet.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Only player victims are recorded. The damage goes to the fight that player most recently
        /// joined, and a fight is never founded here.
        /// </summary>
        void RecordEnvironment(Observation hit)
        {
            if (hit.Victim == 0)
                return;
            var fight = ParticipantFight(hit);
            if (fight == null)
                return;
            fight.Revision++;
            AddTaken(fight, hit);
        }

        /// <summary>
        /// Considers fights the victim had joined by the hit's time that are still active or closed
        /// no earlier than the hit. The latest join wins, and a tie goes to the higher Id.
        /// </summary>
        Encounter ParticipantFight(Observation hit)
        {
            return Fights.Where(fight => fight.Joined.TryGetValue(hit.Victim, out double joined) &&
                joined <= hit.Time && (fight.Active || hit.Time <= fight.ClosedAt))
                .OrderByDescending(fight => fight.Joined[hit.Victim])
                .ThenByDescending(fight => fight.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// A player id of 0 means no player. The name is overwritten with the latest, but the join
        /// time keeps the earliest.
        /// </summary>
        static void Join(Encounter fight, long player, string name, double time)
        {
            if (player == 0)
                return;
            fight.Participants[player] = name;
            if (!fight.Joined.TryGetValue(player, out var joined) || time < joined)
                fight.Joined[player] = time;
        }

        static void KeepLatest(Dictionary<long, double> times, long player, double time)
        {
            if (!times.TryGetValue(player, out double oldTime) || time > oldTime)
                times[player] = time;
        }

        /// <summary>
        /// Records the respawn in every fight the player had joined by then that is active or
        /// closed at or after that time.
        /// </summary>
        void Respawn(long player, double time)
        {
            foreach (var fight in Fights.Where(x => x.Joined.TryGetValue(player, out double j) &&
                time >= j && (x.Active || time <= x.ClosedAt)))
            {
                KeepLatest(fight.LastSpawn, player, time);
                // A death and its revival frequently arrive in opposite order
                // between hosts, so a closed fight re-evaluates its outcome.
                if (!fight.Active && fight.ExitReason != null)
                {
                    string corrected = ExitResult(fight);
                    if (corrected != fight.Result)
                    {
                        fight.Result = corrected;
                        fight.Revision++;
                    }
                }
            }
        }

        /// <summary>
        /// Humans are participants that are not unowned pets. The result is a Wipe when every human
        /// died and did not respawn inside the fight. For example, a death at 100, a respawn at 105
        /// and ClosedAt 120 is no wipe, but a respawn at 130 is. Otherwise the result is
        /// ExitReason.
        /// </summary>
        static string ExitResult(Encounter fight)
        {
            var humans = fight.Participants.Keys.Where(id => !Combatant.IsUnownedPet(id));
            return humans.Any() && humans.All(id => fight.LastDeath.TryGetValue(id, out double death) &&
                (!fight.LastSpawn.TryGetValue(id, out double spawn) || spawn > fight.ClosedAt || death >= spawn))
                ? "Wipe" : fight.ExitReason;
        }

        /// <summary>
        /// TargetName is briefly swapped for the damage source label so the taken row records that
        /// source. It is then restored, leaving the observation's name as received.
        /// </summary>
        static void AddTaken(Encounter fight, Observation hit)
        {
            string victim = hit.TargetName;
            hit.TargetName = hit.EnemyName.Length > 0 ? hit.EnemyName :
                (hit.Periodic ? "Damage over time" : "Environment");
            Encounter.Row(fight.Taken, hit.Victim, victim).Add(hit, hit.Amounts);
            hit.TargetName = victim;
        }

        public void Tick(double now)
        {
            foreach (var fight in Fights.Where(x => x.Active).ToList())
            {
                // Enemy live status decides how a fight closes. A fight whose enemies are all dead
                // becomes a kill once Grace has passed since the last death.
                var candidates = enemies.Values.Where(x => x.Fight == fight.Id).ToList();
                var live = candidates.Where(x => !x.Dead && !x.Departed).ToList();
                if (live.Count == 0)
                {
                    if (candidates.Any(x => x.Dead))
                    {
                        double death = candidates.Where(x => x.Dead).Max(x => x.Seen);
                        // A dead member cannot participate afterwards, but
                        // unrelated monsters in the fight may remain active.
                        // Dismissing their old spawn events must not make a
                        // kill disappear merely because those summons expired.
                        if (candidates.All(x => x.Dead || x.Seen <= death))
                        {
                            if (now - death < Grace)
                                continue;
                            fight.ClosedAt = death;
                            Finish(fight, death, "Killed");
                            continue;
                        }
                    }
                }
                // A fight stays open while a live enemy has reported being engaged within 2 s, or
                // while any activity falls inside Grace.
                if (live.Any(x => x.Engaged && now - x.Seen <= EngagementFreshness) ||
                    now - fight.LastActivity < Grace)
                    continue;
                // With LastActivity at 100 the fight closes once now reaches 110, with ClosedAt
                // 110 and End 100. It is Interrupted if a stale engaged enemy remains, otherwise
                // Disengaged, or a Wipe when ExitResult finds one.
                fight.ClosedAt = fight.LastActivity + Grace;
                fight.ExitReason = live.Any(x => x.Engaged) ? "Interrupted" : "Disengaged";
                Finish(fight, fight.LastActivity, ExitResult(fight));
            }
            // Keep deliberate re-observations bounded without making them
            // immediately disappear under a compact fight-count window.
            var old = Fights.Where(x => !x.Active).OrderByDescending(x => x.End)
                .Skip(CorrectionHistory).Where(x => now - x.End > LateReportSeconds).ToList();
            // Pruned fights also take their enemy entries and those enemies' damage-over-time
            // records with them. Redirects pointing at removed fights are then dropped.
            foreach (var fight in old)
            {
                Fights.Remove(fight);
                foreach (var id in enemies.Where(x => x.Value.Fight == fight.Id).Select(x => x.Key).ToList())
                {
                    enemies.Remove(id);
                    dots.ClearTarget(id);
                }
            }
            foreach (var id in Redirects.Where(x => Fights.All(f => f.Id != x.Value)).Select(x => x.Key).ToList())
                Redirects.Remove(id);
            dots.Expire(now);
        }

        /// <summary>
        /// Does nothing on a fight that is already closed. End is clamped so it never precedes
        /// Start, and Revision rises so Due resends the fight.
        /// </summary>
        static void Finish(Encounter fight, double end, string result)
        {
            if (!fight.Active)
                return;
            fight.End = Math.Max(end, fight.Start);
            fight.Result = result;
            fight.Revision++;
        }

        /// <summary>
        /// Holds fights in founding order, which decides the Due order and which closed fight
        /// LastOrDefault reuses.
        /// </summary>
        public readonly List<Encounter> Fights = new List<Encounter>();
        /// <summary>
        /// Maps each absorbed fight id to its surviving fight id.
        /// </summary>
        public readonly Dictionary<long, long> Redirects = new Dictionary<long, long>();

        /// <summary>
        /// Everything in other is folded into into: time span, boss name, earliest joins, latest
        /// deaths and spawns, rows for every channel, death counts and enemy ownership. other is
        /// then removed from Fights.
        /// </summary>
        void Merge(Encounter into, Encounter other)
        {
            into.Start = Math.Min(into.Start, other.Start);
            into.LastActivity = Math.Max(into.LastActivity, other.LastActivity);
            if (other.Boss)
            {
                into.Boss = true;
                into.Name = other.Name;
            }
            foreach (var p in other.Participants)
                Join(into, p.Key, p.Value, other.Joined[p.Key]);
            foreach (var d in other.LastDeath)
                KeepLatest(into.LastDeath, d.Key, d.Value);
            foreach (var s in other.LastSpawn)
                KeepLatest(into.LastSpawn, s.Key, s.Value);
            foreach (var channel in CombatStats.Model.CombatChannels.All)
                CombineRows(into.Rows(channel), other.Rows(channel));
            foreach (var d in other.Deaths)
            {
                into.Deaths.TryGetValue(d.Key, out int n);
                into.Deaths[d.Key] = n + d.Value;
            }
            foreach (var monster in enemies.Values.Where(x => x.Fight == other.Id))
                monster.Fight = into.Id;
            // Existing redirects are re-pointed so each stays a single step. If 3 was merged into
            // 5 and 5 is later merged into 2, 3 now maps to 2 and 5 maps to 2.
            foreach (var old in Redirects.Where(x => x.Value == other.Id).Select(x => x.Key).ToList())
                Redirects[old] = into.Id;
            Redirects[other.Id] = into.Id;
            Fights.Remove(other);
        }

        /// <summary>
        /// Adds each source row into the matching destination row, scaled by factor. Hits and Ticks
        /// are truncated after scaling, so 3 hits at 0.5 add 1. Max takes the larger value and is
        /// not scaled.
        /// </summary>
        public static void CombineRows(Dictionary<long, Combatant> into,
            Dictionary<long, Combatant> source, float factor = 1)
        {
            foreach (var sourceRow in source.Values)
            {
                var row = Encounter.Row(into, sourceRow.Id, sourceRow.Name);
                for (int i = 0; i < 11; i++)
                    row.ByKind[i] += sourceRow.ByKind[i] * factor;
                row.Hits += (int)(sourceRow.Hits * factor);
                row.Ticks += (int)(sourceRow.Ticks * factor);
                row.Overkill += sourceRow.Overkill * factor;
                row.Max = Math.Max(row.Max, sourceRow.Max);
                foreach (var x in sourceRow.Targets)
                    Combatant.AddTo(row.Targets, x.Key, x.Value * factor);
                foreach (var x in sourceRow.Skills)
                    Combatant.AddTo(row.Skills, x.Key, x.Value * factor);
                foreach (var x in sourceRow.Pets)
                    Combatant.AddTo(row.Pets, x.Key, x.Value * factor);
            }
        }

        /// <summary>
        /// Returns the squared distance, so callers compare it with Radius * Radius and never take
        /// a square root.
        /// </summary>
        public static float Distance(float x, float y, float z, float a, float b, float c) =>
            (x - a) * (x - a) + (y - b) * (y - b) + (z - c) * (z - c);
    }
}
