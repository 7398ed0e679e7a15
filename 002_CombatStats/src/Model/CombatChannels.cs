/*
 * Defines the combat data model. An Observation is one reported event with checks in Valid, a
 * Combatant accumulates one participant's totals within a channel, and an Encounter keeps one
 * Combatant dictionary per channel. Encounter.Row fetches or creates a Combatant, whose totals
 * grow through Add. Add takes an Observation and an amounts array that it walks index for index
 * into the eleven-slot ByKind array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CombatStats.Model;

public static class CombatChannels
{
    public static readonly CombatChannel[] All = [CombatChannel.DamageDealt, CombatChannel.DamageTaken, CombatChannel.Healing];
}

public sealed class Observation
{
    public long Sequence;
    public double Time;
    public ObservationKind Kind;
    public long Victim;
    public long Actor;
    public string Target = "";
    public string TargetName = "";
    public string Enemy = "";
    public string EnemyName = "";
    public string ActorName = "";
    public string Pet = "";
    public string Skill = "";
    public float[] Amounts = new float[11];
    public float[] Consumed = new float[11];
    public float X;
    public float Y;
    public float Z;
    public bool Boss;
    public bool Engaged;
    public bool Periodic;
    public float Overkill;
    public int DotKind;
    public float DotAmount;
    public float DotBefore;
    public bool ReplaceDot;

    /// <summary>
    /// Rejects an observation if Sequence is not positive, Kind is undefined, a string is null or
    /// over its length cap, or a coordinate is not finite. It also rejects any amount that is NaN,
    /// infinite, negative or above one billion, a DotKind outside 0–10, and arrays that are not
    /// exactly 11 long.
    /// </summary>
    public bool Valid()
    {
        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        static bool Amount(float value) => Finite(value) && value >= 0f && value <= 1_000_000_000f;
        return Sequence > 0 && Finite(Time) && Enum.IsDefined(typeof(ObservationKind), Kind) && Target != null
            && Target.Length <= 96 && TargetName != null && TargetName.Length <= 160
            && Enemy != null && Enemy.Length <= 96 && EnemyName != null && EnemyName.Length <= 160
            && ActorName != null && ActorName.Length <= 160 && Pet != null && Pet.Length <= 160
            && Skill != null && Skill.Length <= 80 && Finite(X) && Finite(Y) && Finite(Z)
            && Amount(Overkill) && Amount(DotAmount) && Amount(DotBefore) && DotKind is >= 0 and < 11
            && Amounts != null && Consumed != null && Amounts.Length == 11 && Consumed.Length == 11
            && Amounts.All(Amount) && Consumed.All(Amount);
    }
}

public sealed class Combatant
{
    public long Id;
    public string Name = "";
    public float[] ByKind = new float[11];
    public int Hits, Ticks;
    public float Max, Overkill;
    public Dictionary<string, float> Targets = [], Skills = [], Pets = [];

    public float Total => ByKind.Sum();

    /// <summary>
    /// Maps a 32-bit hash to the bottom of the long range. Results lie between long.MinValue and
    /// long.MinValue + 4,294,967,295, far below −2^40, so IsUnownedPet is true for all of them.
    /// </summary>
    public static long UnownedPetId(uint hash) => long.MinValue + hash;

    /// <summary>
    /// Any id below −2^40 counts here, not only ids made by UnownedPetId.
    /// </summary>
    public static bool IsUnownedPet(long id) => id < -1_099_511_627_776L;

    public void Add(Observation hit, float[] amounts)
    {
        // Example: amounts of 30 and 10 in the first two slots give an amount of 40, so ByKind
        // rises by 30 and 10, Hits or Ticks rises by one, and Max becomes at least 40. A zero
        // total changes nothing, not even the hit count.
        var amount = amounts.Sum();
        if (amount <= 0) return;
        for (var i = 0; i < amounts.Length; i++) ByKind[i] += amounts[i];
        if (hit.Periodic) Ticks++; else Hits++;
        Max = Math.Max(Max, amount);
        Overkill += hit.Overkill;
        AddTo(Targets, hit.TargetName, amount);
        // All periodic hits fall under one skill label instead of their own skill.
        AddTo(Skills, hit.Periodic ? "Damage over time" : hit.Skill, amount);
        if (hit.Pet.Length > 0) AddTo(Pets, hit.Pet, amount);
    }

    public static void AddTo(Dictionary<string, float> values, string key, float amount)
    {
        // Null or empty keys are pooled under Other.
        if (string.IsNullOrEmpty(key)) key = "Other";
        values.TryGetValue(key, out var value);
        values[key] = value + amount;
    }
}

public sealed class Encounter
{
    public long Id, Revision;
    public string Session = "";
    public string Name = "Combat", Result = "Active";
    public double Start, End, LastActivity;
    public bool Boss;
    public float X, Y, Z;
    public Dictionary<long, string> Participants = [];
    public Dictionary<long, Combatant> Damage = [], Taken = [], Healing = [];
    public Dictionary<long, int> Deaths = [];
    public Dictionary<long, double> Joined = [], LastDeath = [], LastSpawn = [];
    public double ClosedAt;
    public string ExitReason;

    public bool Active => Result == "Active";
    /// <summary>
    /// Never below 1, so values divided by it stay bounded. An active encounter measures up to now
    /// and a finished one up to End; Start 100 with now 100.4 gives 1.
    /// </summary>
    public double Duration(double now) => Math.Max(1, (Active ? now : End) - Start);

    /// <summary>
    /// Any channel other than Healing and DamageTaken reads the Damage rows.
    /// </summary>
    public Dictionary<long, Combatant> Rows(CombatChannel channel) =>
        channel == CombatChannel.Healing ? Healing : channel == CombatChannel.DamageTaken ? Taken : Damage;

    public static Combatant Row(Dictionary<long, Combatant> rows, long id, string name)
    {
        if (!rows.TryGetValue(id, out var row)) rows[id] = row = new Combatant { Id = id, Name = name };
        // A non-empty name overwrites the stored one; an empty name keeps it.
        if (!string.IsNullOrEmpty(name)) row.Name = name;
        return row;
    }
}
