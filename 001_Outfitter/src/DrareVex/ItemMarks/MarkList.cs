using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DrareVex.ItemMarks
{
    // One category's marks: which item names carry it, kept in an ordinary text
    // file by those names (the game's own $item_* keys) with # notes, one per
    // line, in BepInEx's config folder, so it survives reinstalling the mod and
    // can be edited by hand.
    //
    // Others may write that file too, so the list is re-read about once a second
    // when its date has changed, and at once before any change. A file nobody
    // could read is left alone rather than overwritten.
    internal sealed class MarkList
    {
        internal const float CheckEvery = 1f;

        private const string ImportedNote = "# imported: ";

        internal static Func<string> Folder = () => Paths.ConfigPath;
        internal static Func<float> Clock = () => Time.realtimeSinceStartup;
        internal static Func<string, string[]> ReadLines = File.ReadAllLines;
        internal static Func<string, DateTime> LastWrite = File.GetLastWriteTimeUtc;

        private readonly string about;
        private bool loaded;
        private bool readFailed;
        private DateTime stamp;
        private float checkedAt = float.NegativeInfinity;
        private HashSet<string> names = new HashSet<string>();
        private readonly List<string> imported = new List<string>();

        internal MarkList(string kind, string about)
        {
            Kind = kind;
            this.about = about;
        }

        internal string Kind { get; }
        internal string FilePath { get { return Path.Combine(Folder(), "modprojects.marks." + Kind + ".txt"); } }

        // Whether the file could be read. A list that could not is never written
        // over; read again it would start out empty and the next change added to
        // an empty list, losing the marks in it for good.
        internal bool Readable
        {
            get
            {
                Refresh();
                return !readFailed;
            }
        }

        internal int Count
        {
            get
            {
                Refresh();
                return names.Count;
            }
        }

        internal IEnumerable<string> Names
        {
            get
            {
                Refresh();
                return names.ToList();
            }
        }

        internal bool Has(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && Has(item.m_shared.m_name);
        }

        internal bool Has(string name)
        {
            Refresh();
            return name != null && names.Contains(name);
        }

        internal bool Toggle(string name)
        {
            return Toggle(name, out bool unused);
        }

        // Adds or removes a name, and says whether the new state was saved. On a
        // file that could not be read this refuses outright rather than writing.
        internal bool Toggle(string name, out bool saved)
        {
            Refresh(force: true);
            if (readFailed)
            {
                ZLog.LogWarning("[CyvaRo Mods item marks] " + Path.GetFileName(FilePath) + " couldn't be read, so the change wasn't saved (it would have lost the marks in it).");
                saved = false;
                return names.Contains(name);
            }
            bool marked = !names.Contains(name);
            if (marked)
            {
                names.Add(name);
            }
            else
            {
                names.Remove(name);
            }
            saved = Save();
            if (!saved)
            {
                if (marked)
                {
                    names.Remove(name);
                }
                else
                {
                    names.Add(name);
                }
                return !marked;
            }
            return marked;
        }

        // Takes in another file's marks, once per source. Returns how many were
        // added, or -1 when the file wasn't there, couldn't be read, this list
        // couldn't be read or saved, or this source was taken in before.
        internal int Import(string otherFile, string source)
        {
            Refresh(force: true);
            if (imported.Contains(source) || !File.Exists(otherFile) || readFailed)
            {
                return -1;
            }
            string[] read;
            try
            {
                read = File.ReadAllLines(otherFile);
            }
            catch (Exception problem)
            {
                ZLog.LogWarning("[CyvaRo Mods item marks] " + Path.GetFileName(otherFile) + " couldn't be read, so it wasn't taken in: " + problem.Message);
                return -1;
            }
            List<string> added = new List<string>();
            foreach (string line in read)
            {
                string name = line.Trim();
                if (name.Length > 0 && !name.StartsWith("#"))
                {
                    if (names.Add(name))
                    {
                        added.Add(name);
                    }
                }
            }
            imported.Add(source);
            if (!Save())
            {
                // The flag and the names were added a moment ago; left on a list that could not
                // be written, the names read just now would never be offered in again.
                imported.Remove(source);
                names.ExceptWith(added);
                return -1;
            }
            return added.Count;
        }

        internal bool Imported(string source)
        {
            Refresh();
            return imported.Contains(source);
        }

        private void Refresh(bool force = false)
        {
            float now = Clock();
            if (loaded && !force && now - checkedAt < CheckEvery)
            {
                return;
            }
            checkedAt = now;

            string path = FilePath;
            DateTime date;
            try
            {
                date = File.Exists(path) ? LastWrite(path) : default(DateTime);
            }
            catch (Exception problem)
            {
                if (!loaded)
                {
                    Failed(path, problem);
                }
                return;
            }
            if (loaded && !readFailed && date == stamp)
            {
                return;
            }
            Load(path, date);
        }

        private void Load(string path, DateTime date)
        {
            if (!File.Exists(path))
            {
                names = new HashSet<string>();
                imported.Clear();
                stamp = default(DateTime);
                loaded = true;
                readFailed = false;
                return;
            }
            try
            {
                HashSet<string> read = new HashSet<string>();
                List<string> taken = new List<string>();
                foreach (string raw in ReadLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith(ImportedNote.Trim()))
                    {
                        taken.Add(line.Substring(ImportedNote.Trim().Length).Trim());
                    }
                    else if (line.Length > 0 && !line.StartsWith("#"))
                    {
                        read.Add(line);
                    }
                }
                names = read;
                imported.Clear();
                imported.AddRange(taken);
                stamp = date;
                loaded = true;
                readFailed = false;
            }
            catch (Exception problem)
            {
                Failed(path, problem);
            }
        }

        private void Failed(string path, Exception error)
        {
            if (!readFailed)
            {
                ZLog.LogWarning("[CyvaRo Mods item marks] " + Path.GetFileName(path) + " couldn't be read (" + error.Message + "); it is left as it is and read again in a moment.");
            }
            readFailed = true;
            loaded = true;
        }

        // False when the file couldn't be written, because the change is then not
        // whatever the caller thought. Writing to a sibling and replacing the file
        // at once keeps anyone reading it from finding it half written.
        private bool Save()
        {
            if (readFailed)
            {
                Refresh(force: true);
                if (readFailed)
                {
                    ZLog.LogWarning("[CyvaRo Mods item marks] " + Path.GetFileName(FilePath) + " couldn't be read, so the change wasn't saved (it would have lost the marks in it).");
                    return false;
                }
            }
            string path = FilePath;
            List<string> lines = new List<string>
            {
                "# examplemaker's CyvaRo Pack: " + about,
                "# One item per line, by the game's own name for it (such as $item_wood). Lines starting with # are notes.",
            };
            foreach (string source in imported)
            {
                lines.Add(ImportedNote + source);
            }
            lines.AddRange(names.OrderBy(name => name, StringComparer.Ordinal));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string staging = path + ".new";
                File.WriteAllLines(staging, lines);
                if (File.Exists(path))
                {
                    File.Replace(staging, path, null);
                }
                else
                {
                    File.Move(staging, path);
                }
                stamp = File.GetLastWriteTimeUtc(path);
                checkedAt = Clock();
                return true;
            }
            catch (Exception problem)
            {
                ZLog.LogWarning("[CyvaRo Mods item marks] " + Path.GetFileName(path) + " couldn't be saved: " + problem.Message);
                return false;
            }
        }
    }

    internal sealed class MarkUser
    {
        private readonly Func<bool> isOn;
        private readonly Action<string, Action> guard;

        internal MarkUser(string name, MarkList list, int place, Func<bool> isOn, Action<string, Action> guard,
            Func<KeyCode> modifier, Func<bool> borders, Func<Color> colour, Func<bool> inChests,
            Action<ItemDrop.ItemData, bool, bool> toggled)
        {
            Name = name;
            List = list;
            Place = place;
            this.isOn = isOn;
            this.guard = guard;
            Modifier = modifier;
            Borders = borders;
            Colour = colour;
            InChests = inChests;
            Toggled = toggled;
        }

        internal string Name { get; }
        internal MarkList List { get; }
        internal int Place { get; }
        internal Func<KeyCode> Modifier { get; }
        internal Func<bool> Borders { get; }
        internal Func<Color> Colour { get; }
        internal Func<bool> InChests { get; }
        internal Action<ItemDrop.ItemData, bool, bool> Toggled { get; }

        internal bool IsOn { get { return isOn(); } }

        internal void Guard(string task, Action work)
        {
            guard(task, work);
        }
    }
}
