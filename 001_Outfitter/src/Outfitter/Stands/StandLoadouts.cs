using System;
using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    /// <summary>
    /// Reads the loadout a stand's mark carries. Each posting is read from its code once and
    /// kept, keyed on the mark's own values, so the same loadout posted differently is read
    /// again.
    /// </summary>
    internal static class StandLoadouts
    {
        /// <summary>
        /// Once this many postings are kept, all of them are dropped.
        /// </summary>
        private const int CacheSize = 64;

        private static readonly Dictionary<string, Loadout> Read = new Dictionary<string, Loadout>();

        /// <summary>
        /// Turns a code into a loadout, or null.
        /// </summary>
        internal static Func<string, Loadout> FromCode = code => Codes.Read(code, out string failed);

        /// <summary>
        /// The loadout a stand's mark names, and whether the one asking saved it. When he did,
        /// his own stored loadout of that id is preferred; otherwise the mark's code is read.
        /// A mark without a code names no loadout.
        /// </summary>
        internal static Loadout Of(StandMark mark, long me, out bool mine)
        {
            mine = mark != null && mark.Marked && me != 0 && mark.By == me;
            if (mark == null || !mark.Marked)
            {
                return null;
            }
            if (mine)
            {
                Loadout held = Store.Find(mark.Id);
                if (held != null)
                {
                    return held;
                }
            }
            if (mark.Code.Length == 0)
            {
                return null;
            }
            string key = mark.Id + '|' + mark.By + '|' + mark.ByName + '|' + mark.Name + '|' + mark.Code;
            if (!Read.TryGetValue(key, out Loadout loadout))
            {
                loadout = FromCode(mark.Code);
                if (loadout != null)
                {
                    loadout.Id = mark.Id;
                    if (mark.Name.Length > 0)
                    {
                        loadout.Name = mark.Name;
                    }
                    loadout.SavedBy = mark.By;
                    loadout.SavedByName = mark.ByName;
                }
                if (Read.Count >= CacheSize)
                {
                    Read.Clear();
                }
                Read[key] = loadout;
            }
            return loadout;
        }

        /// <summary>
        /// Drops every posting read so far.
        /// </summary>
        internal static void Forget()
        {
            Read.Clear();
        }
    }
}
