using CombatStats.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CombatStats.Stats
{
    public sealed class CombatHistory
    {
        public const int Limit = 10;
        public double Now;
        public SavedHistory Saved = new();
        public List<Encounter> Active = new();
        public string FilePath { get; private set; } = "";
        public int HistoryCount => Math.Min(Limit, Saved.Recent.Count);
        public event Action Changed;

        private static bool Same(Encounter a, Encounter b) { return a.Session == b.Session && a.Id == b.Id; }

        public static CombatHistory Load(string path, out string problem)
        {
            var result = new CombatHistory();
            var text = Storage.Read(path, out problem);
            if (problem != null) return result;
            result.FilePath = path;
            if (text == null) return result;
            try
            {
                var saved = JsonConvert.DeserializeObject<SavedHistory>(text);
                if (saved != null) result.Saved = Repair(saved);
            }
            catch (JsonException exception)
            {
                var preserved = path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                var error = Storage.Write(preserved, text);
                if (error != null)
                {
                    result.FilePath = "";
                    problem = "Could not read combat history " + path + " (" + exception.Message + ") or keep a copy (" + error + "); this session's fights are not saved.";
                }
                else problem = "Could not read combat history; preserved it at " + preserved + ": " + exception.Message;
            }
            return result;
        }
        public string Save() { return FilePath.Length == 0 ? null : Storage.Write(FilePath, JsonConvert.SerializeObject(Saved)); }

        private static SavedHistory Repair(SavedHistory saved)
        {
            saved.Recent = saved.Recent?.Where(x => x != null).ToList() ?? new();
            saved.Overall = saved.Overall ?? new SavedHistory().Overall;
            saved.Session = saved.Session ?? "";
            saved.Sessions = saved.Sessions ?? new();
            saved.Accounted = saved.Accounted ?? new();
            return saved;
        }

        public void Receive(string session, double now, List<Encounter> fights, Dictionary<long, long> redirects)
        {
            Now = now;
            var changed = false;
            if (Saved.Sessions.Count == 0 && Saved.Session.Length > 0) Saved.Sessions.Add(Saved.Session);
            if (!Saved.Sessions.Contains(session)) Saved.Sessions.Add(session);
            if (Saved.Session != session) { Saved.Session = session; Saved.ResetTime = 0; }
            foreach (var old in redirects.Keys)
            {
                var stale = Saved.Recent.Find(x => x.Session == session && x.Id == old);
                if (stale != null) { AddOverall(stale, -1); Saved.Recent.Remove(stale); Saved.Accounted.Remove(session + "/" + old); changed = true; }
            }
            Active = fights.Where(x => x.Active).ToList();
            foreach (var fight in fights)
            {
                fight.Session = session;
                if (!fight.Active && fight.End <= Saved.ResetTime) continue;
                var key = session + "/" + fight.Id;
                var existing = Saved.Recent.Find(x => Same(x, fight));
                if (existing != null && existing.Revision == fight.Revision && !fight.Active) continue;
                if (existing == null && !fight.Active && Saved.Accounted.Contains(key)) continue;
                if (existing != null) { AddOverall(existing, -1); Saved.Recent.Remove(existing); Saved.Accounted.Remove(key); }
                if (!fight.Active)
                {
                    AddOverall(fight, 1); Saved.Recent.Insert(0, fight); Saved.Accounted.Add(key);
                    if (Saved.Accounted.Count > 512) Saved.Accounted.RemoveAt(0);
                    changed = true;
                }
                else if (existing != null) changed = true;
            }
            Saved.Recent = Saved.Recent.OrderByDescending(x => Saved.Sessions.IndexOf(x.Session)).ThenByDescending(x => x.End)
                .Where((x, index) => index < 40 || (x.Session == session && now - x.End <= 60)).ToList();
            Saved.Sessions.RemoveAll(x => x != session && Saved.Recent.All(fight => fight.Session != x));
            if (changed) Changed?.Invoke();
        }
        private void AddOverall(Encounter fight, float factor)
        {
            foreach (var channel in CombatChannels.All)
                EncounterRecorder.CombineRows(Saved.Overall.Rows(channel), fight.Rows(channel), factor);
            Saved.Overall.End += fight.Duration(fight.End) * factor;
        }
        public bool Reset()
        {
            if (Active.Count > 0) return false;
            Saved = new SavedHistory { Session = Saved.Session, ResetTime = Now };
            Changed?.Invoke();
            return true;
        }
        public Encounter Current(long local)
        {
            return Active.Where(x => x.Participants.ContainsKey(local)).OrderByDescending(x => x.Start).FirstOrDefault()
                ?? Active.OrderByDescending(x => x.Start).FirstOrDefault() ?? Saved.Recent.FirstOrDefault();
        }
        public EncounterSnapshot Snapshot(FightView view, CombatChannel channel, long local, int history = 0)
        {
            if (view == FightView.Overall)
            {
                if (Saved.Overall.End <= 0 && Active.Count == 0) return EncounterSnapshot.Empty;
                var overall = new Encounter { Name = "Overall", Result = "", End = Saved.Overall.End };
                foreach (var value in CombatChannels.All)
                    EncounterRecorder.CombineRows(overall.Rows(value), Saved.Overall.Rows(value), 1);
                foreach (var fight in Active)
                {
                    overall.End += fight.Duration(Now);
                    foreach (var value in CombatChannels.All)
                        EncounterRecorder.CombineRows(overall.Rows(value), fight.Rows(value), 1);
                }
                return EncounterSnapshot.From(overall, channel, Now);
            }
            var fight2 = view == FightView.Current ? Current(local) : Saved.Recent.ElementAtOrDefault(view == FightView.Last ? 0 : Math.Min(CombatHistory.Limit - 1, Math.Max(0, history)));
            return EncounterSnapshot.From(fight2, channel, Now);
        }
    }
}
