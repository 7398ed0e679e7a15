/*
 * Builds a flat, ordered view of one fight for one channel. From sums every combatant's total,
 * then turns each combatant with a positive total into a row with its share and damage per second.
 * Visible trims those rows to a limit but keeps the local player in the list. A null fight gives
 * an empty snapshot that reports no encounter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatStats.Model;

namespace CombatStats.Stats;

/// <summary>
/// Everything the meter draws, flattened: title, fight length, and every
/// combatant's row already ordered. The renderer reads only this, which keeps
/// layout code from reaching back into the model.
/// </summary>
public sealed class EncounterSnapshot
{
    public string Name = "No fights recorded";
    public string Result = "";
    public bool HasEncounter;
    public double Duration;
    public float Total;
    public List<CombatantRow> Rows = new();

    /// <summary>
    /// Duration is floored at one second, so a 0.4 s fight divides by 1 rather than inflating the
    /// rate.
    /// </summary>
    public float Dps => Total / (float)Math.Max(1.0, Duration);

    public static EncounterSnapshot Empty => new();

    public static EncounterSnapshot From(Encounter fight, CombatChannel channel, double now)
    {
        if (fight == null)
        {
            return Empty;
        }
        // Summed over all rows, zero totals included, then cast to float once.
        double grand = 0;
        foreach (var combatant in fight.Rows(channel).Values)
        {
            grand += combatant.Total;
        }
        var snapshot = new EncounterSnapshot
        {
            HasEncounter = true,
            Name = fight.Name,
            Result = fight.Result,
            Duration = fight.Duration(now),
            Total = (float)grand
        };
        // Largest total first; equal totals fall back to ascending Id, so tied rows keep a fixed
        // order.
        foreach (var row in fight.Rows(channel).Values
            .Where(combatant => combatant.Total > 0)
            .OrderByDescending(combatant => combatant.Total)
            .ThenBy(combatant => combatant.Id))
        {
            snapshot.Rows.Add(new CombatantRow
            {
                Id = row.Id, Name = row.Name, Total = row.Total,
                Share = snapshot.Total > 0 ? row.Total / snapshot.Total : 0,
                Dps = row.Total / (float)Math.Max(1.0, snapshot.Duration),
                Hits = row.Hits, Ticks = row.Ticks, Max = row.Max,
                Overkill = row.Overkill, ByKind = row.ByKind,
                Targets = row.Targets, Skills = row.Skills, Pets = row.Pets
            });
        }
        return snapshot;
    }

    /// <summary>Visible rows. The local player keeps a place at the bottom.</summary>
    public List<CombatantRow> Visible(int limit, long local)
    {
        List<CombatantRow> visible = Rows.Take(Math.Max(0, limit)).ToList();
        // Nothing is swapped when the list is empty, shorter than the limit (every row is already
        // shown), or already holds the local player.
        if (visible.Count == 0 || visible.Count < limit ||
            visible.Any(row => row.Id == local))
        {
            return visible;
        }
        var mine = Rows.Skip(visible.Count).FirstOrDefault(row => row.Id == local);
        if (mine != null)
        {
            // With rows A, B, C, D, Me and a limit of 3, the result is A, B, Me.
            visible[visible.Count - 1] = mine;
        }
        return visible;
    }
}
