/*
 * Checks, through xunit facts, how the meter formats its texts and how the mod's settings load and
 * save. The settings facts share Load, which points Paths at a fresh temporary root, sets
 * Plugin.Log, optionally seeds a personal settings file and then builds a ModConfig over a new
 * config file in that root, so each fact gets its own directories.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CombatStats;
using CombatStats.Model;
using CombatStats.Stats;
using UnityEngine;
using Xunit;

namespace Tests.CombatStats;

public class FormatAndConfigTests
{
    [Fact]
    public void MeterTextsReadAsTheMeterShowsThem()
    {
        // Worked values: 7.46 becomes "7.5", 12345.6 is rounded and grouped with a space as "12
        // 346", 0.256 becomes "26%", and 125.7 seconds becomes "2:05".
        Assert.Equal(("7.5", "12 346", "26%", "2:05"), (MeterFormat.Number(7.46f), MeterFormat.Number(12345.6f), MeterFormat.Percent(0.256f), MeterFormat.Duration(125.7)));
        // "PoisonExplosion" is split into words, "POBolt" is left as it is, and "None" becomes
        // "Other".
        Assert.Equal(("Poison explosion", "POBolt", "Other"), (MeterFormat.Skill("PoisonExplosion"), MeterFormat.Skill("POBolt"), MeterFormat.Skill("None")));
        Assert.Equal("Boss", MeterFormat.Plain("<color=#ff0000><b> Boss </b></color>"));
        var snapshot = new EncounterSnapshot { HasEncounter = true, Name = "Boar", Result = "Killed", Duration = 65 };
        Assert.Equal("Boar | Killed | 1:05", MeterFormat.Caption(snapshot, "Boar"));
        Assert.Equal("", MeterFormat.Caption(EncounterSnapshot.Empty, "Boar"));
        Assert.Equal("No fights recorded.", MeterFormat.EmptyText(EncounterSnapshot.Empty, CombatChannel.Healing));
        Assert.Equal("No damage taken in this view.", MeterFormat.EmptyText(snapshot, CombatChannel.DamageTaken));
    }

    /// <summary>
    /// A null personal leaves the settings file unwritten, so defaults apply.
    /// </summary>
    static (ModConfig, string) Load(string personal)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Paths.SetRoot(root);
        Plugin.Log = new ManualLogSource("Combat stats");
        var file = Path.Combine(root, "combat-stats-state", "settings.dat");
        if (personal != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, personal);
        }
        return (new ModConfig(new ConfigFile(Path.Combine(Paths.ConfigPath, "combat.cfg"), false), true), file);
    }

    [Fact]
    public void PersonalSettingsAreAppliedMigratedAndEveryChangeWrittenThrough()
    {
        // The seeded text holds a width of 9000, a negative x offset, a Stale key and Enabled =
        // false under General. The asserts expect width 700, x 28, CompactMode Off, and Stale gone
        // after a write.
        var (settings, file) = Load("## header\n[Compact]\nCompactRows = 7\nCompactOffset = {\"x\":-28,\"y\":164}\nCompactWidth = 9000\nStale = 1\n[General]\nEnabled = false\n");
        Assert.Equal(7, settings.CompactRows.Value);
        Assert.Equal(700f, settings.CompactWidth.Value);
        Assert.Equal(MeterMode.Off, settings.CompactMode.Value);
        Assert.Equal(new Vector2(28, 164), settings.CompactOffset.Value);

        // Changing this one value must rewrite the whole file.
        settings.CompactBars.Value = false;
        var text = File.ReadAllText(file);
        foreach (var line in new[] { "CompactBars = false", "CompactMode = Off", "CompactRows = 7", "CompactOffset = {\"x\":28,\"y\":164}" })
            Assert.Contains(line, text);
        Assert.DoesNotContain("Stale", text);

        settings.CompactKey.Value = new KeyboardShortcut(KeyCode.F9, KeyCode.LeftControl);
        // Loading the written text again checks that the shortcut, bars and mode round-trip.
        var (again, _) = Load(File.ReadAllText(file));
        Assert.Equal((KeyCode.F9, false, MeterMode.Off), (again.CompactKey.Value.MainKey, again.CompactBars.Value, again.CompactMode.Value));
        Assert.Equal(KeyCode.LeftControl, Assert.Single(again.CompactKey.Value.Modifiers));
    }

    [Fact]
    public void ColourOverridesReplaceOnlyTheKindsTheyName()
    {
        var (settings, _) = Load(null);
        // Kind names match in any case, and the entries "junk" and "42=…" are expected to be
        // ignored.
        settings.Colors.Value = "fire=#ff0000, junk, 42=#00ff00, Frost=#0000ff";
        var colours = settings.ParseColors();
        Assert.Equal(new Color(1, 0, 0, 1), colours[(int)DamageKind.Fire]);
        Assert.Equal(new Color(0, 0, 1, 1), colours[(int)DamageKind.Frost]);
        // Slash is not named in the overrides, so it keeps the default colour from
        // DamageKinds.ColorHex.
        ColorUtility.TryParseHtmlString(DamageKinds.ColorHex(DamageKind.Slash), out var slash);
        Assert.Equal(slash, colours[(int)DamageKind.Slash]);
    }
}
