using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using CombatStats.Model;
namespace CombatStats.Stats
{
  /// <summary>Text formatting for the meter: captions, empty-view lines, numbers, durations and skill names.</summary>
  public static class MeterFormat
  {
    /// <summary>Name, outcome and clock span joined together. Resolves to the empty string with no encounter.</summary>
    public static string Caption(EncounterSnapshot snapshot, string name)
    {
      if (!snapshot.HasEncounter) return "";
      List<string> parts = new List<string>();
      if (!string.IsNullOrEmpty(name)) parts.Add(name);
      if (!string.IsNullOrEmpty(snapshot.Result) && snapshot.Result != snapshot.Name) parts.Add(snapshot.Result);
      parts.Add(Duration(snapshot.Duration));
      return string.Join(" | ", parts.ToArray());
    }

    /// <summary>The line shown when the view has nothing for the channel.</summary>
    public static string EmptyText(EncounterSnapshot snapshot, CombatChannel channel)
    {
      if (!snapshot.HasEncounter) return "No fights recorded.";
      if (channel == CombatChannel.Healing) return "No healing received in this view.";
      if (channel == CombatChannel.DamageTaken) return "No damage taken in this view.";
      return "No damage dealt in this view.";
    }

    /// <summary>Invariant number format that groups thousands with a space.</summary>
    static NumberFormatInfo GroupedNumbers()
    {
      NumberFormatInfo format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
      format.NumberGroupSeparator = " ";
      return format;
    }

    static readonly NumberFormatInfo Grouped = GroupedNumbers();

    public static string Number(float value)
    {
      return value >= 10f ? value.ToString("#,0", Grouped) : value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    public static string Percent(float share)
    {
      return (share * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    public static string Duration(double seconds)
    {
      return ((int)seconds / 60) + ":" + (((int)seconds % 60).ToString("00", CultureInfo.InvariantCulture));
    }

    /// <summary>A skill token into words; "None" reads as "Other".</summary>
    public static string Skill(string name)
    {
      if (name == "None") return "Other";
      StringBuilder spelled = new StringBuilder(name.Length + 4);
      for (int i = 0; i < name.Length; i++)
      {
        char c = name[i];
        if (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1])) spelled.Append(' ').Append(char.ToLowerInvariant(c));
        else spelled.Append(c);
      }
      return spelled.ToString();
    }
  }
}
