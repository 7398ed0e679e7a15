using System;
using System.Collections.Generic;
using System.Linq;
using CombatStats.Model;

namespace CombatStats.Stats;

public sealed class EncounterSnapshot
{
    public bool HasEncounter;
    public string Name = "No fights recorded", Result = "";
    public double Duration;
    public float Total;
    public float Dps => Total / (float)Math.Max(1, Duration);
    public List<CombatantRow> Rows = new();

    public static EncounterSnapshot Empty => new();
    public static EncounterSnapshot From(Encounter fight, CombatChannel channel, double now)
    {
        if (fight == null) return Empty;
        var result = new EncounterSnapshot
        {
            HasEncounter = true, Name = fight.Name, Result = fight.Result, Duration = fight.Duration(now),
            Total = fight.Rows(channel).Values.Sum(x => x.Total)
        };
        foreach (var row in fight.Rows(channel).Values.Where(x => x.Total > 0)
            .OrderByDescending(x => x.Total).ThenBy(x => x.Id))
            result.Rows.Add(new CombatantRow { Id = row.Id, Name = row.Name, Total = row.Total,
                Share = result.Total > 0 ? row.Total / result.Total : 0,
                Dps = row.Total / (float)Math.Max(1, result.Duration), Hits = row.Hits, Ticks = row.Ticks,
                Max = row.Max, Overkill = row.Overkill, ByKind = row.ByKind,
                Targets = row.Targets, Skills = row.Skills, Pets = row.Pets });
        return result;
    }

    public List<CombatantRow> Visible(int limit, long local)
    {
        var visible = Rows.Take(Math.Max(0, limit)).ToList();
        if (visible.Count == 0 || visible.Count < limit || visible.Any(x => x.Id == local)) return visible;
        var you = Rows.Skip(visible.Count).FirstOrDefault(x => x.Id == local);
        if (you != null) visible[visible.Count - 1] = you;
        return visible;
    }
}

public sealed class CombatantRow
{
    public long Id;
    public string Name = "";
    public float Total, Share, Max, Dps, Overkill;
    public int Hits, Ticks;
    public float Average => Hits + Ticks > 0 ? Total / (Hits + Ticks) : 0;
    public float[] ByKind = new float[11];
    public Dictionary<string, float> Targets, Skills, Pets;
}
