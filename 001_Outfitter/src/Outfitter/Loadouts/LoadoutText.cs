using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// What reading the "Copy loadout as text" text gave back. That text is tab separated lines: one loadout, then its items under it.
    /// A tab, a line break or a backslash inside a field is written with a backslash before it.
    /// </summary>
    internal sealed class ReadLoadouts
    {
        internal bool NewerVersion;
        internal int Skipped;
        internal readonly List<Loadout> Loadouts = new List<Loadout>();

        /// <summary>
        /// Starts true, so a null or empty text comes back readable with no loadouts; only an
        /// unknown header sets it false.
        /// </summary>
        internal bool Readable = true;
    }

    internal static class LoadoutText
    {
        // The first is written unless a loadout needs the third: a food slot, a favourites flag or an item's shown flag.
        // The second is still read.
        internal const string Header = "outfitter 1";
        internal const string FoodHeader = "outfitter 2";
        internal const string Header3 = "outfitter 3";
        private const string HeaderWord = "outfitter ";

        /// <summary>
        /// The highest column and rows up a place may have, checked by both readers here and in
        /// ShareCode; Read also uses it as the least field count of an F line outside 3 text, and
        /// TrySlot as the index where that line's foods begin.
        /// </summary>
        internal const int MaxPlace = 15;

        internal static string Write(IEnumerable<Loadout> loadouts)
        {
            var all = new List<Loadout>(loadouts);
            bool three = all.Exists(NeedsThree);
            var text = new StringBuilder(three ? Header3 : Header);
            foreach (var loadout in all)
            {
                text.Append('\n');
                if (three) Join(text, "L", loadout.Id, Number(loadout.SavedBy), loadout.Name, loadout.SavedByName, FavouritesField(loadout.FavouritesGo));
                else Join(text, "L", loadout.Id, Number(loadout.SavedBy), loadout.Name, loadout.SavedByName);
                foreach (var item in loadout.Items)
                {
                    text.Append('\n');
                    if (item.Food != null) WriteSlot(text, item);
                    else
                    {
                        // Field order must match TryItem: prefab at 1 through data at 12, with
                        // shown at 13. A null Data is written as "?" so it can be told apart from
                        // an empty one.
                        var fields = new List<string>
                        {
                            "I", item.Prefab, Number(item.Quality), Number(item.Variant), Number(item.Count),
                            item.Cell.ToString(), Number(item.Column), Number(item.RowsUp), item.SlotId, item.Worn.ToString(),
                            Number(item.CrafterId), item.CrafterName, item.Data == null ? "?" : item.Data
                        };
                        if (three) fields.Add(ShownField(item.Shown));
                        Join(text, fields.ToArray());
                    }
                }
            }
            return text.ToString();
        }

        // Whether a loadout needs the third version: it holds a food slot, a favourites flag or an item's shown flag.
        private static bool NeedsThree(Loadout loadout)
        {
            if (loadout.FoodSlots > 0 || loadout.FavouritesGo != null) return true;
            return loadout.Items.Exists(item => item.Shown != null);
        }

        /// <summary>
        /// An empty field stands for null; TryFlag reads all three values back.
        /// </summary>
        private static string FavouritesField(bool? go) => go == null ? "" : (go.Value ? "Go" : "Stay");
        private static string ShownField(bool? shown) => shown == null ? "" : (shown.Value ? "Shown" : "Hidden");
        /// <summary>
        /// Empty text is accepted as null and only the exact yes or no word sets a value, so "Stay"
        /// gives false while "stay" fails the line.
        /// </summary>
        private static bool TryFlag(string text, string yes, string no, out bool? flag)
        {
            flag = null;
            if (text.Length == 0) return true;
            if (text == yes || text == no) { flag = text == yes; return true; }
            return false;
        }

        /// <summary>
        /// Field order matches TrySlot: place in 1 to 4, count 5, mode 6, range ends 7 to 12,
        /// prefer 13, of 14, first 15, then the foods. Enums are written by name, which TryName
        /// reads back.
        /// </summary>
        private static void WriteSlot(StringBuilder text, LoadoutItem item)
        {
            var rule = item.Food;
            var fields = new List<string>
            {
                "F", item.Cell.ToString(), Number(item.Column), Number(item.RowsUp), item.SlotId, Number(item.Count),
                rule.Mode.ToString(), End(rule.Health.From), End(rule.Health.To), End(rule.Stamina.From), End(rule.Stamina.To),
                End(rule.Eitr.From), End(rule.Eitr.To), rule.Prefer.ToString(), rule.Of.ToString(), rule.First.ToString()
            };
            fields.AddRange(rule.Foods);
            Join(text, fields.ToArray());
        }

        // One range's end, and the same read back: empty for none.
        internal static string End(int? end) => end == null ? "" : Number(end.Value);
        /// <summary>
        /// Empty reads as null, an open end; anything else must parse as an int, so "5" gives 5 and
        /// "x" fails.
        /// </summary>
        internal static bool TryEnd(string text, out int? end)
        {
            end = null;
            if (text.Length == 0) return true;
            if (!TryInt(text, out int value)) return false;
            end = value;
            return true;
        }

        /// <summary>
        /// Only a member's exact, case sensitive name matches, so a number such as "1" is refused,
        /// unlike Enum.TryParse.
        /// </summary>
        internal static bool TryName<T>(string text, out T value) where T : struct
        {
            foreach (T candidate in (T[])Enum.GetValues(typeof(T)))
                if (candidate.ToString() == text) { value = candidate; return true; }
            value = default;
            return false;
        }

        /// <summary>What came of pasting someone else's loadouts: `Readable` is false when there was no such text on it, `NewerVersion`
        /// is true when it was from a newer Outfitter, and `Skipped` counts the lines that were left out, so the message can say how many.</summary>
        internal static ReadLoadouts Read(string text)
        {
            var all = new ReadLoadouts();
            if (string.IsNullOrEmpty(text)) return all;
            var lines = text.Split('\n');
            // Trimming '\r' lets text with Windows line ends read the same as text without them.
            var header = lines[0].TrimEnd('\r');
            bool threeHere = header == Header3;
            bool foodHere = header == FoodHeader || threeHere;
            if (header != Header && !foodHere)
            {
                all.Readable = false;
                // A header that starts "outfitter " but has an unknown version, such as "outfitter
                // 4", is flagged as newer; any other first line is simply unreadable.
                all.NewerVersion = header.StartsWith(HeaderWord, StringComparison.Ordinal);
                return all;
            }
            Loadout loadout = null;
            // Ids already read, so a second L line with a known id is skipped, and the items under
            // it with it.
            var ids = new System.Collections.Generic.HashSet<string>();
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0) continue;
                // Split always returns at least one field, so fields[0] is there even on a line
                // with no tab.
                var fields = Split(line);
                bool? favourite = null;
                // An L line needs at least five fields, an id that passes Loadout.IsId and hasn't
                // been seen, and a whole number for savedBy; in 3 text a sixth field must be
                // empty, "Go" or "Stay".
                if (fields[0] == "L" && fields.Count >= 5 && Loadout.IsId(fields[1]) && !ids.Contains(fields[1])
                    && TryLong(fields[2], out long savedBy)
                    && (!threeHere || fields.Count < 6 || TryFlag(fields[5], "Go", "Stay", out favourite)))
                {
                    loadout = new Loadout
                    {
                        Id = fields[1], SavedBy = savedBy, Name = Text.Plain(fields[3], Loadout.MaxName),
                        SavedByName = Text.Plain(fields[4], 40), FavouritesGo = favourite
                    };
                    ids.Add(loadout.Id);
                    all.Loadouts.Add(loadout);
                    continue;
                }
                if (fields[0] == "I" && loadout != null && fields.Count >= 12 && loadout.Items.Count < Loadout.MaxItems
                    && TryItem(fields, threeHere, out var item))
                {
                    loadout.Items.Add(item);
                    continue;
                }
                // F lines are taken only under a version 2 or 3 header, and RoomForSlot caps both
                // the loadout's items and its food slots.
                if (fields[0] == "F" && foodHere && loadout != null && fields.Count >= (threeHere ? 16 : MaxPlace) && RoomForSlot(loadout)
                    && TrySlot(fields, threeHere, out var slot))
                {
                    loadout.Items.Add(slot);
                    continue;
                }
                all.Skipped++;
                if (fields[0] == "L") loadout = null; // no items for a name that didn't read, so they aren't pasted onto another
            }
            return all;
        }

        private static bool TryItem(List<string> fields, bool three, out LoadoutItem item)
        {
            item = null;
            bool? shown = null;
            // The shown flag is field 13 and is only read in 3 text; on a shorter line it stays
            // null.
            if (three && fields.Count > 13 && !TryFlag(fields[13], "Shown", "Hidden", out shown)) return false;
            if (Text.PrefabName(fields[1]) == null
                || !TryInt(fields[2], out int quality) || !TryInt(fields[3], out int variant) || !TryInt(fields[4], out int count)
                || !Enum.TryParse(fields[5], out CellKind cell) || !Enum.IsDefined(typeof(CellKind), cell)
                || !TryInt(fields[6], out int column) || !TryInt(fields[7], out int rowsUp)
                || !Enum.TryParse(fields[9], out WornAs worn) || !Enum.IsDefined(typeof(WornAs), worn)
                || !TryLong(fields[10], out long crafter))
                return false;
            // Quality and count start at 1, column and rows up lie in 0 to MaxPlace, and a Slot
            // place needs a well formed id in field 8; other places drop field 8.
            if (quality < 1 || variant < 0 || count < 1 || column < 0 || column > MaxPlace || rowsUp < 0 || rowsUp > MaxPlace
                || (cell == CellKind.Slot && !IsSlotId(fields[8])))
                return false;
            // Data is null when field 12 is absent, "?" or not a valid data field, so a bad data
            // field costs only the data, not the item.
            item = new LoadoutItem
            {
                Prefab = fields[1], Quality = quality, Variant = variant, Count = count, Cell = cell, Column = column, RowsUp = rowsUp,
                SlotId = cell == CellKind.Slot ? fields[8] : "", Worn = worn,
                CrafterId = crafter, CrafterName = fields[11], Data = fields.Count > 12 && fields[12] != "?" ? DataField(fields[12]) : null,
                Shown = shown
            };
            return true;
        }

        private static bool RoomForSlot(Loadout loadout) => loadout.Items.Count < Loadout.MaxItems && loadout.FoodSlots < Loadout.MaxFoodSlots;

        private static bool TrySlot(List<string> fields, bool three, out LoadoutItem slot)
        {
            slot = null;
            // Which comes first is only in a 3 line; an older line means the stat first.
            var first = FoodFirst.Stat;
            if (three && !TryName(fields[15], out first)) return false;
            if (!TryName(fields[1], out CellKind cell)
                || !TryInt(fields[2], out int column) || !TryInt(fields[3], out int rowsUp)
                || !TryInt(fields[5], out int count) || !TryName(fields[6], out FoodMode mode)
                || !TryEnd(fields[7], out int? healthFrom) || !TryEnd(fields[8], out int? healthTo)
                || !TryEnd(fields[9], out int? stamFrom) || !TryEnd(fields[10], out int? stamTo)
                || !TryEnd(fields[11], out int? eitrFrom) || !TryEnd(fields[12], out int? eitrTo)
                || !TryName(fields[13], out FoodPrefer prefer) || !TryName(fields[14], out FoodStat of))
                return false;
            // The count is capped by FoodRule.MaxCount as well as starting at 1; the place rules
            // are those of TryItem.
            if (count < 1 || count > FoodRule.MaxCount || column < 0 || column > MaxPlace || rowsUp < 0 || rowsUp > MaxPlace
                || (cell == CellKind.Slot && !IsSlotId(fields[4])))
                return false;
            var rule = new FoodRule
            {
                Mode = mode, Health = new FoodRange(healthFrom, healthTo), Stamina = new FoodRange(stamFrom, stamTo),
                Eitr = new FoodRange(eitrFrom, eitrTo), Prefer = prefer, Of = of, First = first
            };
            // Every field after the fixed ones is a food name; an empty list is not refused here,
            // and WhyNotValid decides whether the rule stands.
            for (int i = three ? 16 : MaxPlace; i < fields.Count; i++) rule.Foods.Add(fields[i]);
            if (rule.WhyNotValid() != null) return false;
            slot = new LoadoutItem
            {
                Cell = cell, Column = column, RowsUp = rowsUp, SlotId = cell == CellKind.Slot ? fields[4] : "", Count = count, Food = rule
            };
            return true;
        }

        /// <summary>An item's data field: empty, or 16 lower case hex digits; null when it's neither.</summary>
        private static string DataField(string text)
        {
            // An empty data field stays empty; otherwise upper case hex such as "A" is refused
            // along with any other length or character.
            if (text.Length == 0) return "";
            if (text.Length != 16) return null;
            foreach (char one in text)
                if (!(one >= '0' && one <= '9') && !(one >= 'a' && one <= 'f')) return null;
            return text;
        }

        internal static bool IsSlotId(string text)
        {
            // One to 24 characters, each an ASCII letter, digit or underscore.
            if (string.IsNullOrEmpty(text) || text.Length > 24) return false;
            foreach (char one in text)
                if (!((one >= 'a' && one <= 'z') || (one >= 'A' && one <= 'Z') || (one >= '0' && one <= '9') || one == '_')) return false;
            return true;
        }

        // Written and read with the invariant culture, so a number reads back the same whatever culture the player's machine uses.
        internal static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Only a leading sign is allowed: "-3" reads, while " 3" and "1,000" fail.
        /// </summary>
        internal static bool TryInt(string text, out int value)
            => int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        internal static bool TryLong(string text, out long value)
            => long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Fields are joined by tabs, and a tab, line feed, return or backslash inside a field gets
        /// a backslash before it, so a name holding a tab comes out as "\t" and Split gives it back
        /// whole; a null field is written empty.
        /// </summary>
        internal static void Join(StringBuilder text, params string[] fields)
        {
            for (int index = 0; index < fields.Length; index++)
            {
                if (index > 0) text.Append('\t');
                string field = fields[index] ?? "";
                for (int at = 0; at < field.Length; at++)
                {
                    char one = field[at];
                    switch (one)
                    {
                        case '\t': text.Append("\\t"); continue;
                        case '\n': text.Append("\\n"); continue;
                        case '\r': text.Append("\\r"); continue;
                        case '\\': text.Append("\\\\"); continue;
                    }
                    text.Append(one);
                }
            }
        }

        /// <summary>
        /// Undoes Join: a backslash takes the next character as it is, turning t, n and r back into
        /// tab, line feed and return, while a lone backslash at the very end stays as it is.
        /// </summary>
        internal static List<string> Split(string line)
        {
            var fields = new List<string>();
            var one = new StringBuilder();
            for (int at = 0; at < line.Length; at++)
            {
                char c = line[at];
                if (c == '\t') { fields.Add(one.ToString()); one.Length = 0; continue; }
                if (c == '\\' && at + 1 < line.Length)
                {
                    char escaped = line[++at];
                    one.Append(escaped == 't' ? '\t' : escaped == 'n' ? '\n' : escaped == 'r' ? '\r' : escaped);
                    continue;
                }
                one.Append(c);
            }
            // The last field has no tab after it, so it is added here; this is also why an empty
            // line yields one empty field.
            fields.Add(one.ToString());
            return fields;
        }
    }
}
