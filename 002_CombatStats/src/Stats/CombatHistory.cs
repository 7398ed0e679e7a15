/*
 * Collects each session's encounter snapshots into a saved history of finished fights plus a
 * running overall total, and answers the display's view requests. Load reads and repairs the
 * stored JSON, or keeps a timestamped copy of text it cannot parse; Save queues the saved state
 * for writing to the same path. Receive takes every snapshot: it replaces Active, moves finished
 * fights into Recent and adds them to Overall after subtracting any earlier copy, so each fight
 * counts once, then trims Recent and raises Changed. Snapshot and Current read Active and Saved
 * afterwards, measured against the Now stamped by the last Receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatStats.Model;
using Newtonsoft.Json;

namespace CombatStats.Stats
{
    /// <summary>
    /// Keeps the active encounters and the saved recent and overall history.
    /// An explicit reset waits until every active encounter ends.
    /// </summary>
    public sealed partial class CombatHistory
    {
        /// <summary>
        /// Caps the index a history view can pick; Recent itself may hold more fights, since
        /// trimming follows Keeps instead.
        /// </summary>
        public const int Limit = 10;

        public SavedHistory Saved = new SavedHistory();
        public List<Encounter> Active = new List<Encounter>();
        public string FilePath { get; private set; } = "";
        /// <summary>
        /// Set only by Receive; Reset stores it as the reset time and Snapshot measures active
        /// durations against it.
        /// </summary>
        public double Now;
        public int HistoryCount { get { return System.Math.Min(Limit, Saved.Recent.Count); } }
        public event System.Action Changed;

        /// <summary>
        /// An Id is compared only within its session, so equal Ids from different sessions stay
        /// separate fights.
        /// </summary>
        private static bool Same(Encounter a, Encounter b) { return a.Session == b.Session && a.Id == b.Id; }

        /// <summary>
        /// If Storage.Read reports a problem, FilePath stays empty and Save never writes; a null
        /// text with no problem gives an empty history that will still be saved to path.
        /// </summary>
        public static CombatHistory Load(string path, out string problem)
        {
            var history = new CombatHistory();
            string text = Storage.Read(path, out problem);
            if (problem != null) return history;
            history.FilePath = path;
            if (text == null) return history;
            try
            {
                var saved = JsonConvert.DeserializeObject<SavedHistory>(text);
                if (saved != null) history.Saved = Repair(saved);
            }
            catch (JsonException error)
            {
                // The unparsable text is copied aside before any later save can overwrite it; if
                // even the copy fails, FilePath is cleared so this session never writes over the
                // damaged file.
                var preserved = path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                string failed = Storage.Write(preserved, text);
                if (failed != null)
                {
                    history.FilePath = "";
                    problem = "Could not read combat history " + path + " (" + error.Message +
                        ") or keep a copy (" + failed + "); this session's fights are not saved.";
                }
                else problem = "Could not read combat history; preserved it at " + preserved + ": " + error.Message;
            }
            return history;
        }

        public void Save(Action<string> failed)
        {
            // With an empty FilePath nothing is written; otherwise the serialized state and the
            // failed callback go to a deferred write.
            if (FilePath.Length > 0) Storage.WriteLater(FilePath, JsonConvert.SerializeObject(Saved), failed);
        }

        // Saved state may come from older builds or damaged storage. Missing
        // containers and rows are repaired.
        private static SavedHistory Repair(SavedHistory saved)
        {
            // Null fights are dropped rather than rebuilt, because they carry no Id or totals to
            // keep.
            saved.Recent = (saved.Recent ?? new List<Encounter>()).Where(x => x != null).ToList();
            saved.Overall = saved.Overall ?? new SavedHistory().Overall;
            saved.Session = saved.Session ?? "";
            saved.Sessions = saved.Sessions ?? new List<string>();
            saved.Accounted = saved.Accounted ?? new List<string>();
            foreach (var fight in saved.Recent) Repair(fight);
            Repair(saved.Overall);
            return saved;
        }

        private static void Repair(Encounter fight)
        {
            fight.Session = fight.Session ?? "";
            fight.Name = fight.Name ?? "Combat";
            fight.Result = fight.Result ?? "";
            fight.Participants = fight.Participants ?? new Dictionary<long, string>();
            fight.Deaths = fight.Deaths ?? new Dictionary<long, int>();
            fight.Damage = Repair(fight.Damage);
            fight.Taken = Repair(fight.Taken);
            fight.Healing = Repair(fight.Healing);
        }

        private static Dictionary<long, Combatant> Repair(Dictionary<long, Combatant> rows)
        {
            rows = rows ?? new Dictionary<long, Combatant>();
            // Keys are copied to a list first, since a dictionary cannot be changed while it is
            // enumerated.
            foreach (var key in rows.Where(x => x.Value == null).Select(x => x.Key).ToList()) rows.Remove(key);
            foreach (var row in rows.Values)
            {
                row.Name = row.Name ?? "";
                // Resizing keeps the existing values and pads with zeros up to 11 entries, or cuts
                // extra entries off.
                if (row.ByKind == null || row.ByKind.Length != 11)
                    System.Array.Resize(ref row.ByKind, 11);
                row.Targets = row.Targets ?? new Dictionary<string, float>();
                row.Skills = row.Skills ?? new Dictionary<string, float>();
                row.Pets = row.Pets ?? new Dictionary<string, float>();
            }
            return rows;
        }

        /// <summary>
        /// Receive must be called with the full fight list of a session each time; redirects maps
        /// old fight Ids whose saved copies are to be withdrawn, and only its keys are used.
        /// </summary>
        public void Receive(string session, double now, List<Encounter> fights, Dictionary<long, long> redirects)
        {
            Now = now;
            bool changed = false;
            // Sessions lists sessions in order of first appearance, and that index is the sort
            // order for Recent; a save with a Session but no Sessions list is seeded first so
            // older fights sort before the new session.
            if (Saved.Sessions.Count == 0 && Saved.Session.Length > 0) Saved.Sessions.Add(Saved.Session);
            if (!Saved.Sessions.Contains(session)) Saved.Sessions.Add(session);
            if (Saved.Session != session)
            {
                Saved.Session = session;
                // The reset time belongs to the previous session; it must not
                // hide encounters from the new one.
                Saved.ResetTime = 0.0;
            }
            foreach (long old in redirects.Keys)
            {
                var duplicate = Saved.Recent.Find(x => x.Session == session && x.Id == old);
                if (duplicate == null) continue;
                // Withdrawing the copy from Overall and from Accounted lets the same fight be
                // counted again under whatever Id now reports it.
                AddOverall(duplicate, -1.0f);
                Saved.Recent.Remove(duplicate);
                Saved.Accounted.Remove(session + "/" + old);
                changed = true;
            }

            // Active encounters always come from the latest snapshot; the reset
            // time only filters finished fights.
            Active = fights.Where(x => x.Active).ToList();
            foreach (var fight in fights)
            {
                fight.Session = session;
                // ResetTime is nonzero only within the session that was reset, so this skips just
                // the finished fights that ended before that reset.
                if (!fight.Active && fight.End <= Saved.ResetTime) continue;
                string key = session + "/" + fight.Id;
                var existing = Saved.Recent.Find(x => Same(x, fight));
                // A finished fight with an unchanged revision is already accounted.
                if (existing != null && existing.Revision == fight.Revision && !fight.Active) continue;
                // A key still in Accounted but missing from Recent means the fight was trimmed yet
                // already counted in Overall; adding it again would double it. Accounted keeps at
                // most 512 keys, dropping the oldest.
                if (existing == null && !fight.Active && Saved.Accounted.Contains(key)) continue;
                if (existing != null)
                {
                    // The earlier copy is subtracted before the newer one is added, so Overall
                    // reflects only the latest revision; a fight that turns active again leaves
                    // Recent until it finishes once more.
                    AddOverall(existing, -1.0f);
                    Saved.Recent.Remove(existing);
                    Saved.Accounted.Remove(key);
                }
                if (!fight.Active)
                {
                    AddOverall(fight, 1.0f);
                    Saved.Recent.Insert(0, fight);
                    Saved.Accounted.Add(key);
                    if (Saved.Accounted.Count > 512) Saved.Accounted.RemoveAt(0);
                    changed = true;
                }
                else if (existing != null) changed = true;
            }
            // Kept checks whether Recent is already in order and within the keep rule, so the
            // re-sort runs only when needed.
            if (!Kept(session, now))
            {
                // Recent fights are ordered by session, then by end time; beyond
                // the limit only the current session's recent fights are kept.
                Saved.Recent = Saved.Recent
                    .OrderByDescending(x => Saved.Sessions.IndexOf(x.Session))
                    .ThenByDescending(x => x.End)
                    .Where((x, index) => Keeps(x, index, session, now)).ToList();
            }
            // Sessions with no fight left in Recent are dropped, keeping the current one, so the
            // list does not grow with every session.
            Saved.Sessions.RemoveAll(x => x != session && Saved.Recent.All(fight => fight.Session != x));
            if (changed && Changed != null) Changed();
        }

        private static bool Keeps(Encounter fight, int index, string session, double now)
        {
            // The first 40 fights are always kept; later ones only if from this session and ended
            // within 60 of now, e.g. index 45, now 500, End 450 gives 50 and is kept.
            return index < EncounterRecorder.CorrectionHistory || (fight.Session == session && now - fight.End <= EncounterRecorder.LateReportSeconds);
        }

        private bool Kept(string session, double now)
        {
            var recent = Saved.Recent;
            for (int i = 0; i < recent.Count; i++)
            {
                if (!Keeps(recent[i], i, session, now)) return false;
                if (i == 0) continue;
                // A lower session index after a higher one, or an earlier end within one session,
                // means Recent is out of order.
                int order = Saved.Sessions.IndexOf(recent[i - 1].Session).CompareTo(Saved.Sessions.IndexOf(recent[i].Session));
                if (order < 0 || order == 0 && recent[i - 1].End.CompareTo(recent[i].End) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// A factor of 1 adds the fight and -1 withdraws it; Overall.End holds the summed fight
        /// durations, not a timestamp.
        /// </summary>
        private void AddOverall(Encounter fight, float factor)
        {
            foreach (var channel in CombatChannels.All)
                EncounterRecorder.CombineRows(Saved.Overall.Rows(channel), fight.Rows(channel), factor);
            Saved.Overall.End += fight.Duration(fight.End) * factor;
        }

        /// <summary>
        /// Refused while any encounter is active, so a running fight is never split across a reset.
        /// Session survives and ResetTime stops Receive from re-adding fights that ended before
        /// now; nothing is saved here.
        /// </summary>
        public bool Reset()
        {
            if (Active.Count > 0) return false;
            Saved = new SavedHistory { Session = Saved.Session, ResetTime = Now };
            if (Changed != null) Changed();
            return true;
        }

        /// <summary>
        /// Prefers the newest active fight that includes local, then any newest active fight, then
        /// the last finished one; null if there are none.
        /// </summary>
        public Encounter Current(long local)
        {
            return Active.Where(x => x.Participants.ContainsKey(local)).OrderByDescending(x => x.Start).FirstOrDefault()
                ?? Active.OrderByDescending(x => x.Start).FirstOrDefault() ?? Saved.Recent.FirstOrDefault();
        }

        public bool HasFight { get { return Active.Count > 0 || Saved.Recent.Count > 0; } }

        /// <summary>
        /// Overall combines the saved totals with the active encounters.
        /// </summary>
        public EncounterSnapshot Snapshot(FightView view, CombatChannel channel, long local, int history = 0)
        {
            if (view == FightView.Overall)
            {
                // Overall.End is an accumulated duration, so zero with no active fight means
                // nothing has been recorded.
                if (Saved.Overall.End <= 0 && Active.Count == 0) return EncounterSnapshot.Empty;
                // A fresh Encounter is filled so Saved.Overall is never changed by adding the
                // active fights.
                var fight = new Encounter { Name = "Overall", Result = "", End = Saved.Overall.End };
                foreach (var each in CombatChannels.All)
                    EncounterRecorder.CombineRows(fight.Rows(each), Saved.Overall.Rows(each), 1.0f);
                foreach (var active in Active)
                {
                    fight.End += active.Duration(Now);
                    foreach (var each in CombatChannels.All)
                        EncounterRecorder.CombineRows(fight.Rows(each), active.Rows(each), 1.0f);
                }
                return EncounterSnapshot.From(fight, channel, Now);
            }
            // Last always takes index 0; other history views clamp the index into 0 to Limit - 1,
            // e.g. 15 becomes 9 and -3 becomes 0, and ElementAtOrDefault gives null when Recent is
            // shorter.
            return EncounterSnapshot.From(view == FightView.Current
                ? Current(local) : Saved.Recent.ElementAtOrDefault(view == FightView.Last ? 0 : Math.Min(CombatHistory.Limit - 1, Math.Max(0, history))), channel, Now);
        }
    }
}
