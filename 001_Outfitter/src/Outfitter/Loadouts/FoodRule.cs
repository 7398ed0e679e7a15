/*
 * Describes which foods a food slot accepts and which it prefers. FoodMode chooses between
 * per-stat ranges and a list of prefab names. FoodRange holds optional inclusive bounds for one
 * stat, and FoodPrefer with FoodStat say which end of which stat wins. FoodRule keeps everything
 * as value copies, so Clone and SameAs work field by field. WhyNotValid checks a rule before use,
 * and Describe builds its short text from each range's Words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Outfitter.Loadouts;

// A food slot's choice: which food it accepts and which it prefers.
internal enum FoodMode
{
    ByStats,
    FromList,
}

internal enum FoodStat
{
    All,
    Health,
    Stamina,
    Eitr,
}

internal enum FoodPrefer
{
    Most,
    Least,
}

/// <summary>
/// Either end may be null, meaning that side is open; default(FoodRange) gives nothing and holds
/// every value.
/// </summary>
internal struct FoodRange
{
    internal FoodRange(int? from, int? to) { From = from; To = to; }

    internal int? From;
    internal int? To;

    internal bool Given => From.HasValue || To.HasValue;

    /// <summary>
    /// Both ends are inclusive: with From 20 and To 40, both 20 and 40 hold but 40.5 does not.
    /// </summary>
    internal bool Holds(float value) =>
        (!From.HasValue || value >= From.Value) && (!To.HasValue || value <= To.Value);

    // Each end, when given, lies in 0..MaxStat.
    internal bool Valid => In(From) && In(To);

    private static bool In(int? end) => !end.HasValue || (end.Value >= 0 && end.Value <= FoodRule.MaxStat);

    internal bool SameAs(FoodRange other) => From == other.From && To == other.To;

    /// <summary>
    /// For example, 30..30 reads "30", 30..50 reads "30 to 50", only To 50 reads "up to 50", and no
    /// ends reads as empty text.
    /// </summary>
    internal string Words()
    {
        // InvariantCulture keeps the digits free of locale-specific formatting.
        string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
        if (From.HasValue && To.HasValue) { return From.Value == To.Value ? Number(From.Value) : Number(From.Value) + " to " + Number(To.Value); }
        if (From.HasValue) { return Number(From.Value) + " or more"; }
        return To.HasValue ? "up to " + Number(To.Value) : string.Empty;
    }
}

/// <summary>The foods a food slot eats: by the health, stamina and eitr a food gives, or by whether it's on a list
/// the user has ticked. Values are copies, so rules stay easy to clone / reset / compare.</summary>
internal sealed class FoodRule
{
    internal FoodMode Mode = FoodMode.ByStats;

    internal FoodRange Health;
    internal FoodRange Stamina;
    internal FoodRange Eitr;

    internal FoodPrefer Prefer = FoodPrefer.Most;

    internal FoodFirst First = FoodFirst.Stat;

    internal FoodStat Of = FoodStat.All;

    // The foods' prefab names, not their display names.
    internal readonly List<string> Foods = new List<string>();

    internal const int MaxFoods = 64;
    internal const int MaxStat = 9999;
    internal const int MaxCount = 100;

    internal FoodRule Clone()
    {
        // The ranges are structs, so assignment copies them; Foods gets its own list, so editing
        // the copy's list leaves this one unchanged.
        FoodRule copy = new FoodRule { Mode = Mode, Health = Health, Stamina = Stamina, Eitr = Eitr, Prefer = Prefer, Of = Of, First = First };
        copy.Foods.AddRange(Foods);
        return copy;
    }

    internal bool SameAs(FoodRule other)
    {
        if (other == null
            || Mode != other.Mode || Prefer != other.Prefer || Of != other.Of || First != other.First
            || !Health.SameAs(other.Health) || !Stamina.SameAs(other.Stamina) || !Eitr.SameAs(other.Eitr)
            || Foods.Count != other.Foods.Count)
        {
            return false;
        }

        // Order counts: the same foods in a different order make the rules differ, and the ordinal
        // comparison makes case count too.
        for (int i = 0; i < Foods.Count; i++)
        {
            if (!string.Equals(Foods[i], other.Foods[i], StringComparison.Ordinal)) { return false; }
        }
        return true;
    }

    // Null when there's nothing wrong with what this holds.
    internal string WhyNotValid()
    {
        // IsDefined rejects numbers cast into the enums that name no member, such as a value read
        // from outside.
        if (!Enum.IsDefined(typeof(FoodMode), Mode) || !Enum.IsDefined(typeof(FoodPrefer), Prefer)
            || !Enum.IsDefined(typeof(FoodStat), Of) || !Enum.IsDefined(typeof(FoodFirst), First))
        {
            return "That isn't a food slot's choice.";
        }
        // The checks run in order and only the first failure is reported.
        if (!Health.Valid || !Stamina.Valid || !Eitr.Valid) { return $"A food slot's ranges run from 0 to {MaxStat}."; }
        if (Foods.Count > MaxFoods) { return $"A food slot lists at most {MaxFoods} foods."; }

        // Ordinal comparison, so names differing only in case are not counted as duplicates.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string food in Foods)
        {
            // A null entry, or one that PrefabName would change, is refused.
            if (food == null || Text.PrefabName(food) != food) { return "That isn't a food's name."; }
            if (!seen.Add(food)) { return "A food is listed twice."; }
        }
        return null;
    }

    // The first range a by-stats rule gives, Health then Stamina then Eitr; All when there is none or the rule eats
    // from its list.
    internal FoodStat StartingStat()
    {
        // For example, with Health unset and Stamina at "50 or more", this returns Stamina.
        if (Mode == FoodMode.ByStats)
        {
            if (Health.Given) { return FoodStat.Health; }
            if (Stamina.Given) { return FoodStat.Stamina; }
            if (Eitr.Given) { return FoodStat.Eitr; }
        }
        return FoodStat.All;
    }

    internal static FoodRule AnyFood()
    {
        // No range is given, so Describe reads this as "any food, most in all".
        return new FoodRule { Mode = FoodMode.ByStats, Prefer = FoodPrefer.Most, Of = FoodStat.All };
    }

    internal static FoodRule OnlyThis(string prefab)
    {
        FoodRule rule = new FoodRule { Mode = FoodMode.FromList, Prefer = FoodPrefer.Most, Of = FoodStat.All };
        rule.Foods.Add(prefab);
        return rule;
    }

    internal string Describe(Func<string, string> nameOf = null)
    {
        // Falls back to the prefab name when no lookup is passed or the lookup returns null.
        string Name(string prefab) => nameOf?.Invoke(prefab) ?? prefab;

        string what;
        if (Mode == FoodMode.FromList)
        {
            switch (Foods.Count)
            {
                case 0: what = "no food ticked"; break;
                case 1: what = Name(Foods[0]); break;
                case 2: what = Name(Foods[0]) + " or " + Name(Foods[1]); break;
                // Three or more ticked foods show only as a count.
                default: what = $"any of {Foods.Count} foods"; break;
            }
        }
        else
        {
            List<string> wants = new List<string>();
            foreach (FoodStat stat in new[] { FoodStat.Health, FoodStat.Stamina, FoodStat.Eitr })
            {
                FoodRange range = RangeOf(stat);
                if (range.Given) { wants.Add($"{stat} {range.Words()}"); }
            }
            what = wants.Count > 0 ? string.Join(", ", wants) : "any food";
        }

        // For example, a by-stats rule with Health from 20, Prefer Least and Of Stamina reads
        // "Health 20 or more, least Stamina".
        return what + ", " + (Prefer == FoodPrefer.Least ? "least" : "most") + " " + (Of == FoodStat.All ? "in all" : Of.ToString());
    }

    internal FoodRange RangeOf(FoodStat stat)
    {
        switch (stat)
        {
            case FoodStat.Health: return Health;
            case FoodStat.Stamina: return Stamina;
            case FoodStat.Eitr: return Eitr;
            // All, or any other value, gets an empty range, which holds every value.
            default: return default(FoodRange);
        }
    }

    internal void SetRange(FoodStat stat, FoodRange range)
    {
        // All, or any other value, changes nothing.
        switch (stat)
        {
            case FoodStat.Health: Health = range; break;
            case FoodStat.Stamina: Stamina = range; break;
            case FoodStat.Eitr: Eitr = range; break;
        }
    }
}
