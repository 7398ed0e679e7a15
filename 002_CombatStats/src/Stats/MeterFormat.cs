/*
 * Turns snapshot values into display strings, using invariant culture so the output does not
 * depend on the machine's locale. Caption builds on Duration, and Number uses a cloned format that
 * groups digits with spaces. No state is shared beyond two read-only statics.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CombatStats.Model;

namespace CombatStats.Stats;

/// <summary>
/// Text the meter puts on screen, kept apart from drawing.
/// </summary>
public static class MeterFormat
{
    /// <summary>Invariant number format with spaces between digit groups.</summary>
    private static readonly NumberFormatInfo Grouped = GroupedNumbers();

    /// <summary>Color and size markup a title can carry from configuration.</summary>
    private static readonly Regex TextTag = new("</?[A-Za-z#][^<>]*>", RegexOptions.CultureInvariant);

    /// <summary>Fight name, result when distinct, and the length after it.</summary>
    public static string Caption(EncounterSnapshot snapshot, string name)
    {
        // With no encounter the caption is empty rather than a bare 0:00.
        if (!snapshot.HasEncounter)
        {
            return "";
        }
        var pieces = new List<string>();
        if (!string.IsNullOrEmpty(name))
        {
            pieces.Add(name);
        }
        // Compared with snapshot.Name, not the name argument, so a result that only repeats the
        // fight's own name is dropped.
        if (!string.IsNullOrEmpty(snapshot.Result) && snapshot.Result != snapshot.Name)
        {
            pieces.Add(snapshot.Result);
        }
        pieces.Add(Duration(snapshot.Duration));
        return string.Join(" | ", pieces);
    }

    /// <summary>Removes title markup before the caption is wrapped in more.</summary>
    public static string Plain(string text)
    {
        // Null or empty text comes back unchanged; otherwise tags are cut and the rest is trimmed,
        // so "<b> Boss </b>" becomes "Boss".
        return string.IsNullOrEmpty(text) ? text : TextTag.Replace(text, "").Trim();
    }

    /// <summary>What an empty meter says, so each view reads on its own.</summary>
    public static string EmptyText(EncounterSnapshot snapshot, CombatChannel channel)
    {
        if (!snapshot.HasEncounter)
        {
            return "No fights recorded.";
        }
        return channel switch
        {
            CombatChannel.DamageTaken => "No damage taken in this view.",
            CombatChannel.Healing => "No healing received in this view.",
            _ => "No damage dealt in this view."
        };
    }

    /// <summary>Small values with one decimal, larger ones whole and grouped.</summary>
    public static string Number(float value)
    {
        // Written as a negation so that NaN, which fails every comparison, also takes this path;
        // 7.46 shows as "7.5" and 12345.6 as "12 346".
        if (!(value >= 10))
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
        return value.ToString("#,0", Grouped);
    }

    /// <summary>
    /// A share of 0.256 shows as "26%".
    /// </summary>
    public static string Percent(float share) =>
        (share * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Seconds are truncated to whole ones: 125.7 gives "2:05".
    /// </summary>
    public static string Duration(double seconds) =>
        ((int)seconds / 60) + ":" + ((int)seconds % 60).ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Spell names usually arrive without spaces ("PoisonExplosion"); a meter
    /// reads better with them.
    /// </summary>
    public static string Skill(string name)
    {
        // name must not be null; the placeholder "None" is shown as "Other".
        if (name == "None")
        {
            return "Other";
        }
        var spaced = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            char current = name[i];
            // A space goes only where a lowercase letter meets a capital, and that capital is
            // lowered: "PoisonExplosion" becomes "Poison explosion".
            if (i > 0 && char.IsUpper(current) && char.IsLower(name[i - 1]))
            {
                // Acronyms keep their shape: "POBolt" reads better whole.
                spaced.Append(' ').Append(char.ToLowerInvariant(current));
            }
            else
            {
                spaced.Append(current);
            }
        }
        return spaced.ToString();
    }

    /// <summary>
    /// Invariant number format that separates digit groups with a space.
    /// </summary>
    private static NumberFormatInfo GroupedNumbers()
    {
        // Cloned because the invariant culture's format is read-only and would throw if changed.
        var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        format.NumberGroupSeparator = " ";
        return format;
    }
}
