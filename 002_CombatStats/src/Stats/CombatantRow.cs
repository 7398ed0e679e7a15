/*
 * Holds one combatant's figures for one channel as plain fields, filled by EncounterSnapshot.From
 * and read for drawing; only Average is computed.
 */
using System.Collections.Generic;
using CombatStats.Model;

namespace CombatStats.Stats;

/// <summary>One combatant's row, carried from the model into the renderer.</summary>
public sealed class CombatantRow
{
    public long Id;
    public string Name = "";
    public float Total;
    public float Share;
    public float Max;
    public float Dps;
    public float Overkill;
    public int Hits;
    public int Ticks;
    /// <summary>
    /// Eleven slots, as many as DamageKind has values.
    /// </summary>
    public float[] ByKind = new float[11];
    public Dictionary<string, float> Targets;
    public Dictionary<string, float> Skills;
    public Dictionary<string, float> Pets;

    public float Average => Hits + Ticks > 0 ? Total / (Hits + Ticks) : 0;
}
