using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// The loadouts, kept either with the character or in a file in the configuration folder,
    /// whichever the settings choose.
    /// </summary>
    internal static class Store
    {
        internal const string Key = "modprojects.outfitter.loadouts";

        internal const string FileName = "modprojects.outfitter.loadouts.txt";

        internal const int MaxLoadouts = 100;

        private static Player readFor;

        private static KeptWhere readFrom;

        private static DateTime readFileTime;

        private static bool read;

        private static string whyNot;

        private static float nextLook;

        private static bool lastSaveFull;

        /// <summary>
        /// Whether there are as many loadouts as can be kept.
        /// </summary>
        internal static bool Full => All.Count >= MaxLoadouts;

        /// <summary>
        /// Bumped whenever what is kept changes or is read again.
        /// </summary>
        internal static int Version { get; private set; }

        internal static IReadOnlyList<Loadout> All
        {
            get
            {
                Refresh();

                return Loadouts;
            }
        }

        /// <summary>
        /// Whether there is somewhere to keep them at all and what is there is of this Outfitter.
        /// </summary>
        internal static bool Writable
        {
            get
            {
                Refresh();

                return writable && Where() != null;
            }
        }

        internal static string WhyNotWritable => whyNot
            ?? "There's no character to keep loadouts with yet.";

        /// <summary>
        /// Why a save went nowhere, for the player who was told it had been done.
        /// </summary>
        internal static string WhyNotSaved => lastSaveFull ? FullWords : WhyNotWritable;

        internal static string FullWords => $"You have {MaxLoadouts} loadouts, as many as are kept: "
            + "delete one first.";

        internal static Loadout Find(string id)
        {
            foreach (Loadout each in All)
            {
                if (each.Id == id)
                {
                    return each;
                }
            }

            return null;
        }

        internal static string NewId()
        {
            string id;

            do
            {
                id = Loadout.NewId(Random);
            }
            while (Find(id) != null);

            return id;
        }

        /// <summary>
        /// Replaces the loadout with that identifier, or adds it, and writes them.
        /// </summary>
        internal static bool Save(Loadout loadout)
        {
            lastSaveFull = false;

            if (loadout == null || !Loadout.IsId(loadout.Id) || !Writable)
            {
                return false;
            }

            Loadout copy = loadout.Clone();
            copy.Name = Text.Plain(copy.Name, Loadout.MaxName);

            if (copy.Name.Length == 0)
            {
                copy.Name = "Loadout";
            }

            if (copy.Items.Count > Loadout.MaxItems)
            {
                copy.Items.RemoveRange(Loadout.MaxItems, copy.Items.Count - Loadout.MaxItems);
            }

            int at = Loadouts.FindIndex(each => each.Id == copy.Id);

            if (at >= 0)
            {
                Loadouts[at] = copy;
            }
            else
            {
                if (Loadouts.Count >= MaxLoadouts)
                {
                    lastSaveFull = true;

                    return false;
                }

                Loadouts.Add(copy);
            }

            return Write();
        }

        internal static bool Delete(string id)
        {
            if (!Writable)
            {
                return false;
            }

            int at = Loadouts.FindIndex(each => each.Id == id);

            if (at < 0)
            {
                return false;
            }

            Loadouts.RemoveAt(at);

            return Write();
        }

        internal static bool Move(string id, int to)
        {
            if (!Writable)
            {
                return false;
            }

            int at = Loadouts.FindIndex(each => each.Id == id);

            if (at < 0)
            {
                return false;
            }

            to = Mathf.Clamp(to, 0, Loadouts.Count - 1);
            Loadout moved = Loadouts[at];
            Loadouts.RemoveAt(at);
            Loadouts.Insert(to, moved);

            return Write();
        }

        /// <summary>
        /// Notices the place they are kept having been changed, another character signing in, or the
        /// file having been written since it was read, so that they are read again.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < nextLook)
            {
                return;
            }

            nextLook = Time.unscaledTime + 1f;

            if (!read)
            {
                return;
            }

            bool character = readFrom == KeptWhere.WithTheCharacter && Player.m_localPlayer != readFor;
            bool machine = readFrom == KeptWhere.OnThisPC && FileTime() != readFileTime;

            if (Settings.Kept.Value != readFrom || character || machine)
            {
                read = false;
                Version++;
            }
        }

        private static void Refresh()
        {
            KeptWhere kept = Settings.Kept.Value;

            if (read && kept == readFrom && (kept != KeptWhere.WithTheCharacter
                || Player.m_localPlayer == readFor))
            {
                return;
            }

            read = true;
            readFrom = kept;
            readFor = Player.m_localPlayer;
            Loadouts.Clear();
            writable = true;
            whyNot = null;

            string text = null;

            if (kept == KeptWhere.WithTheCharacter)
            {
                if (readFor != null)
                {
                    readFor.m_customData.TryGetValue(Key, out text);
                }
            }
            else
            {
                readFileTime = FileTime();

                try
                {
                    if (File.Exists(FilePath()))
                    {
                        text = File.ReadAllText(FilePath(), Encoding.UTF8);
                    }
                }
                catch (Exception failure)
                {
                    writable = false;
                    whyNot = $"The loadouts file couldn't be read ({failure.Message}), so it isn't "
                        + "written over.";
                    Module.Warn(whyNot);
                }
            }

            ReadLoadouts result = LoadoutText.Read(text);
            Loadouts.AddRange(result.Loadouts);

            if (!result.Readable)
            {
                writable = false;
                whyNot = result.NewerVersion
                    ? "These loadouts were saved by a newer Outfitter: this one shows none of them "
                        + "and never writes over them."
                    : "The loadouts kept here aren't in a form this Outfitter knows, so it never "
                        + "writes over them.";
                Module.Warn(whyNot);
            }
            else if (result.Skipped > 0)
            {
                Module.Warn($"{result.Skipped} line(s) of the kept "
                    + "loadouts couldn't be read and were left out.");
            }

            Version++;
        }

        /// <summary>
        /// Writes them, into the character or in the file, whichever is chosen; false when there is
        /// nowhere to put them.
        /// </summary>
        private static bool Write()
        {
            string text = LoadoutText.Write(Loadouts);
            Version++;

            if (readFrom == KeptWhere.WithTheCharacter)
            {
                if (readFor == null)
                {
                    return false;
                }

                if (Loadouts.Count == 0)
                {
                    readFor.m_customData.Remove(Key);
                }
                else
                {
                    readFor.m_customData[Key] = text;
                }

                return true;
            }

            try
            {
                string path = FilePath();

                // Written beside and put in, rather than written over, so that a half-written file
                // is never read as the loadouts.
                string partly = path + ".new";
                File.WriteAllText(partly, text, new UTF8Encoding(false));

                if (File.Exists(path))
                {
                    File.Replace(partly, path, null);
                }
                else
                {
                    File.Move(partly, path);
                }

                readFileTime = FileTime();

                return true;
            }
            catch (Exception failure)
            {
                Module.Warn("The loadouts file couldn't be written (" + failure.Message + ").");

                return false;
            }
        }

        /// <summary>
        /// Where they can be kept, or nothing when they are kept with the character and there is none.
        /// </summary>
        private static KeptWhere? Where()
        {
            return Settings.Kept.Value == KeptWhere.OnThisPC
                ? KeptWhere.OnThisPC
                : (Player.m_localPlayer != null
                    ? KeptWhere.WithTheCharacter
                    : null);
        }

        private static string FilePath()
        {
            return Path.Combine(Paths.ConfigPath, FileName);
        }

        private static DateTime FileTime()
        {
            try
            {
                string path = FilePath();

                return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        private static readonly List<Loadout> Loadouts = new List<Loadout>();

        private static readonly System.Random Random = new System.Random();

        /// <summary>
        /// Whether what was read is of this Outfitter, so that it may be written over.
        /// </summary>
        private static bool writable = true;
    }
}
