using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace DrareVex.Chests;

/// <summary>
/// The pack's chest distances in one place ("Chests (every mod)"): one shared
/// range every mod of the pack reads, a switch that makes every mod use it
/// whatever its own range says, and the list of every registered distance.
///
/// On, every own range is read as the shared range while the saved values
/// stay unchanged; off, a non-zero own range is used (clamped into 5-250 m)
/// and 0 follows the shared range.
/// </summary>
internal static class ChestSettings
{
    internal const string Section = "Chests (every mod)";

    internal const float MostRange = 250f;
    internal const float LeastRange = 5f;
    internal const float DefaultRange = 150f;

    internal const string OwnRangeNote =
        "0 (out of the box): the range in \"Chests (every mod)\". " +
        "Another number: this mod's own range, in metres (at least 5), unless \"Use this " +
        "range in every mod\" is on there (card B13).";

    internal static ConfigEntry<float> Range { get; private set; }
    internal static ConfigEntry<bool> ForEveryMod { get; private set; }
    internal static ConfigEntry<bool> BeyondReach { get; private set; }
    internal static ConfigEntry<bool> LogProblems { get; private set; }

    /// <summary>One registered distance, added by <see cref="Reaches"/>,
    /// <see cref="ReachesThrough"/> or <see cref="Elsewhere"/>.</summary>
    internal sealed class Distance
    {
        internal string Where, Name;
        internal ConfigEntry<float> Entry;
        internal Follows How;
        internal string Note;
    }

    internal enum Follows
    {
        /// <summary>A mod's own range: 0 takes the shared range, and the
        /// switch makes it take the shared range too.</summary>
        Own,
        /// <summary>A mod's own range whose 0 follows what its note names;
        /// the switch behaves as with Own.</summary>
        Through,
        /// <summary>A distance measured from somewhere else: the switch does
        /// not touch it.</summary>
        Elsewhere,
    }

    private static readonly List<Distance> distances = new();

    internal static void Bind(DrareVex.Kit.ModuleSettings settings)
    {
        distances.Clear(); // a new load registers its distances afresh
        Range = settings.BindShared(Section, "Range", DefaultRange,
            "Chest range (metres)",
            order: 30, description: "How far from you a chest may be for the pack's mods to count, take from and put " +
                         "into it: Add to Cart, Craft from Chests (crafting, building, filling stations), " +
                         "StoreStash's quick stack, Outfitter and Topper-Upper. Each of them can have its " +
                         "own range instead (its own \"Chest range\"; 0 there follows this one), unless " +
                         "\"Use this range in every mod\" below is on; the list below it names each one " +
                         "and what it's set to. Only chests your game has loaded can be reached at all: " +
                         "about 128 to 192 m around you at the game's default simulation distance, so a " +
                         "larger number finds no more there. On a server, a chest farther than about 64 " +
                         "to 128 m from you (it depends on where you stand) needs \"Chests beyond the " +
                         "server's reach\" below, or Far Fetched on the server.",
            acceptableValues: new AcceptableValueRange<float>(LeastRange, MostRange));

        ForEveryMod = settings.BindShared(Section, "RangeForEveryMod", false,
            "Use this range in every mod",
            order: 29, description: "On: every mod of the pack looks for chests as far as \"Chest range\" above, whatever its own range says; each mod's own " +
                         "range is kept, and rules again once this is off. Off (out of the box): a " +
                         "mod uses the range above only where its own range is 0. Below it: a button that sets every mod's own " +
                         "range to 0, so they all follow the range above for good, and the list " +
                         "of every chest distance in the pack with what each is set to, so you " +
                         "can find any of them to change it.",
            drawer: ChestRangeDrawer.Draw);
        DrareVex.Kit.ConfigurationManagerAttributes hints =
            DrareVex.Kit.ModuleSettings.HintsOf(ForEveryMod);
        if (hints != null)
        {
            hints.HideSettingName = true;
            hints.HideDefaultButton = true;
        }

        BeyondReach = settings.BindShared(Section, "ClaimFarChests", true,
            "Chests beyond the server's reach",
            order: 20, description: "On a server, the game hands a chest only to a player within about 64 to 128 m of it (it depends on " +
                         "where you stand), and only that player's game can open it for anyone, so a chest farther away with " +
                         "nobody near it answers no one. On: your own game claims such a chest when a mod needs it, as the " +
                         "game's own portals do (never a cart's or a ship's), and changes it only in the half " +
                         "second the server allows after each of its two-second rounds: crafting and fetching wait for it by " +
                         "themselves, and building places only when your click lands in that moment, so it can take a few " +
                         "clicks. Off: your game never claims such chests; the pack still shows what they hold, and says so " +
                         "when you try to use it. With Far Fetched on the server, the server hands such chests to you itself, and this " +
                         "setting hardly matters. Alone or hosting, it changes nothing. On a server with a mod of its own that writes " +
                         "into chests, a rare timing (that mod writing the same far chest in the same instant) could copy or lose one take.");

        LogProblems = settings.BindShared(Section,
            "LogProblems", true, "Write chest problems to the log",
            order: 10, description: "Whenever building, crafting, a fetch or a quick stack can't get what it needs from the chests, writes a line to " +
                         "the game's log (BepInEx\\LogOutput.log) naming each chest it needed, how far it is and why it couldn't be used then (whose game " +
                         "has it, whether the server hands it to you). For finding out why something failed. Off: no such lines.");

        PerformanceMods.Bind(settings);
    }

    /// <summary>The range an own entry's value means to the mod reading it:
    /// the shared range while the switch is on; otherwise a non-zero own
    /// value clamped into 5-250 m, and 0 (or no entry) the shared range.</summary>
    internal static float RangeOf(ConfigEntry<float> own)
    {
        if (ForEveryModOn)
        {
            return SharedRange;
        }

        float value = own != null ? own.Value : 0f;
        return value >= LeastRange ? Clamp(value) : value > 0f ? LeastRange : SharedRange;
    }

    /// <summary>Whether every mod of the pack uses the shared range.</summary>
    internal static bool ForEveryModOn => ForEveryMod != null && ForEveryMod.Value;

    /// <summary>The shared distance, clamped into LeastRange..MostRange.</summary>
    internal static float SharedRange => Range != null ? Clamp(Range.Value) : DefaultRange;

    /// <summary>The registered distances, in registration order.</summary>
    internal static IList<Distance> Distances => distances;

    /// <summary>Registers a mod's own range, where 0 follows the shared
    /// range.</summary>
    internal static void Reaches(string where, string name, ConfigEntry<float> own)
    {
        Register(where, name, own, Follows.Own, null);
    }

    /// <summary>Registers a mod's own range whose 0 follows what
    /// <paramref name="zeroFollows"/> names; the switch behaves as with
    /// <see cref="Follows.Own"/>.</summary>
    internal static void ReachesThrough(string where, string name, ConfigEntry<float> entry,
        string zeroFollows)
    {
        Register(where, name, entry, Follows.Through, zeroFollows);
    }

    /// <summary>Registers a distance measured from somewhere else: the switch
    /// does not touch it, but its line in the list says so.</summary>
    internal static void Elsewhere(string where, string name, ConfigEntry<float> entry, string from)
    {
        Register(where, name, entry, Follows.Elsewhere, from);
    }

    private static void Register(string where, string name,
        ConfigEntry<float> entry, Follows how, string note)
    {
        if (entry == null)
        {
            return;
        }

        foreach (Distance each in distances)
        {
            if (ReferenceEquals(each.Entry, entry))
            {
                return;
            }
        }

        distances.Add(new Distance { Where = where, Name = name, Entry = entry, How = how, Note = note });
    }

    /// <summary>Sets every own range that isn't 0 to 0, so it follows the
    /// shared range; returns how many were changed.</summary>
    internal static int FollowEverywhere()
    {
        int changed = 0;
        foreach (Distance each in distances)
        {
            if (each.How != Follows.Elsewhere && each.Entry.Value != 0f)
            {
                each.Entry.Value = 0f;
                changed++;
            }
        }

        return changed;
    }

    /// <summary>How many own ranges are not 0.</summary>
    internal static int NotFollowing()
    {
        int count = 0;
        foreach (Distance each in distances)
        {
            if (each.How != Follows.Elsewhere && each.Entry.Value != 0f)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>One line of the list for a registered distance.</summary>
    internal static string Line(Distance each) =>
        Line(each.Where, each.Name, each.Entry.Value, each.How, each.Note,
            ForEveryModOn, SharedRange);

    /// <summary>One line of the list, with the switch state and the shared
    /// distance passed in as parameters.</summary>
    internal static string Line(string where, string name, float value, Follows how,
        string note, bool forEveryMod, float shared)
    {
        string head = where + ": " + name + " = " + Number(value);
        switch (how)
        {
            case Follows.Own:
                return forEveryMod ? head + "; " + Number(shared) + " m now (the switch above)" :
                    value != 0f ? head + ", its own: " + Number(Clamp(value)) + " m now" :
                    head + ", follows the range above: " + Number(shared) + " m now";
            case Follows.Through:
                return forEveryMod ? head + "; " + Number(shared) + " m now (the switch above)" :
                    value != 0f ? head + ", its own" : head + ", follows " + note;
            default:
                // Measured from somewhere else: the switch does not touch it.
                return value != 0f ? head + " m, " + note :
                    head + ", " + note + ": the range above, " + Number(shared) + " m now";
        }
    }

    private static float Clamp(float own) => own < LeastRange ? LeastRange :
        own > MostRange ? MostRange : own;

    private static string Number(float value) =>
        value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Whether far chests may be claimed.</summary>
    internal static bool ClaimsFar => BeyondReach == null || BeyondReach.Value;

    /// <summary>Whether chest problems are written to the log.</summary>
    internal static bool Logs => LogProblems == null || LogProblems.Value;
}
