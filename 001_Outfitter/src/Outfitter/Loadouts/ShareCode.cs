/*
 * Packs one loadout into a short code that can be pasted and unpacks such a code. Write builds a
 * name line and one line per item or food slot with LoadoutText.Join, deflates the UTF-8 bytes and
 * writes them as base64url behind a prefix. Read undoes each step, checking length, alphabet,
 * inflated size, field counts and value ranges, and refuses the whole code at the first line that
 * fails. Item lines have exactly nine fields; food slot lines begin with SlotMark and are only
 * recognised under the food prefix. No id, crafter, data or shown flag is carried, so Read gives
 * the loadout a new id from the Random passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// A loadout shared as a code: its name and items as tab separated lines, deflated and written as URL-safe base64 after "OF1:",
    /// or after "OF2:" when it holds a food slot. The size caps are here because whatever reads one is reading someone else's bytes.
    /// </summary>
    internal static class ShareCode
    {
        /// <summary>
        /// Both prefixes are four characters long, which lets Read strip either one with
        /// Prefix.Length.
        /// </summary>
        internal const string Prefix = "OF1:";
        internal const string FoodPrefix = "OF2:";
        // Marks a food slot's line in a code.
        internal const string SlotMark = "*";
        internal const int MaxCode = 4000;      // a code is worth sharing by hand, so it never needs to be this long
        internal const int MaxInflated = 65536; // the most a code may inflate to
        /// <summary>
        /// The most lines a code may hold after its name line, kept on writing and checked on
        /// reading.
        /// </summary>
        internal const int MaxItems = 128;
        /// <summary>
        /// These three are checked only when an item line is read: count 1 to 9999, quality 1 to
        /// 10, variant 0 to 63.
        /// </summary>
        internal const int MaxCount = 9999;
        internal const int MaxQuality = 10;
        internal const int MaxVariant = 63;

        internal static string Write(Loadout loadout, bool places)
        {
            var text = new StringBuilder();
            LoadoutText.Join(text, loadout.Name);
            // itemsLeft counts down over every item, food slots included even when they are left
            // out, so at most MaxItems lines follow the name.
            int itemsLeft = MaxItems, foodSlots = 0;
            foreach (var item in loadout.Items)
            {
                if (itemsLeft-- <= 0) break;
                // When off, no place is written, so the code is shorter.
                var cell = places ? item.Cell : CellKind.None;
                if (item.Food != null)
                {
                    // Food slots past Loadout.MaxFoodSlots are left out, but once one is counted
                    // the code gets the food prefix.
                    if (foodSlots++ >= Loadout.MaxFoodSlots) continue;
                    text.Append('\n');
                    WriteSlot(text, item, cell, places);
                    continue;
                }
                text.Append('\n');
                // Nine fields in the order ReadItem expects; worn goes as its number, and with
                // places off the place becomes "N", 0, 0 and an empty id.
                LoadoutText.Join(text,
                    item.Prefab, LoadoutText.Number(item.Quality), LoadoutText.Number(item.Variant), LoadoutText.Number(item.Count),
                    CellLetter(cell), LoadoutText.Number(places ? item.Column : 0), LoadoutText.Number(places ? item.RowsUp : 0),
                    cell == CellKind.Slot ? item.SlotId : "", LoadoutText.Number((int)item.Worn));
            }
            // UTF-8 without a byte order mark, to match the decoder in Inflate.
            byte[] raw = new UTF8Encoding(false).GetBytes(text.ToString());
            using (var squeezed = new MemoryStream())
            {
                // The deflate stream is disposed before ToArray so its last block is written;
                // leaveOpen keeps the memory stream readable for that.
                using (var deflate = new DeflateStream(squeezed, CompressionLevel.Optimal, leaveOpen: true))
                    deflate.Write(raw, 0, raw.Length);
                return (foodSlots > 0 ? FoodPrefix : Prefix) + ToBase64Url(squeezed.ToArray());
            }
        }

        /// <summary>One food slot as its line: its place, count and rule, then the foods.</summary>
        private static void WriteSlot(StringBuilder text, LoadoutItem item, CellKind cell, bool places)
        {
            var rule = item.Food;
            int column = places ? item.Column : 0, rowsUp = places ? item.RowsUp : 0;
            var fields = new List<string>
            {
                SlotMark, CellLetter(cell), LoadoutText.Number(column), LoadoutText.Number(rowsUp),
                cell == CellKind.Slot ? item.SlotId : "", LoadoutText.Number(item.Count),
                rule.Mode == FoodMode.FromList ? "L" : "S",
                LoadoutText.End(rule.Health.From), LoadoutText.End(rule.Health.To), LoadoutText.End(rule.Stamina.From),
                LoadoutText.End(rule.Stamina.To), LoadoutText.End(rule.Eitr.From), LoadoutText.End(rule.Eitr.To),
                PreferLetter(rule), StatLetter(rule.Of)
            };
            fields.AddRange(rule.Foods);
            LoadoutText.Join(text, fields.ToArray());
        }

        // "L" for least, "M" otherwise; lower case when the amount comes first.
        private static string PreferLetter(FoodRule rule)
        {
            // Least with Amount first gives "l", Most with Stat first gives "M"; ReadSlot splits
            // the letter back into both settings.
            string letter = rule.Prefer == FoodPrefer.Least ? "L" : "M";
            return rule.First == FoodFirst.Amount ? letter.ToLowerInvariant() : letter;
        }

        /// <summary>
        /// Health, stamina and eitr get their first letter; anything else, All included, is "A",
        /// which TryStat reads back as All.
        /// </summary>
        private static string StatLetter(FoodStat stat)
        {
            switch (stat)
            {
                case FoodStat.Health: return "H";
                case FoodStat.Stamina: return "S";
                case FoodStat.Eitr: return "E";
                default: return "A";
            }
        }

        private static bool TryStat(string letter, out FoodStat stat)
        {
            switch (letter)
            {
                case "H": stat = FoodStat.Health; return true;
                case "S": stat = FoodStat.Stamina; return true;
                case "E": stat = FoodStat.Eitr; return true;
                case "A": stat = FoodStat.All; return true;
            }
            stat = FoodStat.All;
            return false;
        }

        /// <summary>The loadout in a code, with a new id; null (and `why` set) when the clipboard has no code, or has
        /// one that can't be trusted: bytes that don't inflate, format that doesn't parse, more than the caps allow.</summary>
        internal static Loadout Read(string code, Random random, out string why)
        {
            why = null;
            if (code == null) { why = "there's no code on the clipboard"; return null; }
            // Trimming drops the spaces and line breaks a paste often carries around the code.
            code = code.Trim();
            bool food = code.StartsWith(FoodPrefix, StringComparison.Ordinal);
            if (!code.StartsWith(Prefix, StringComparison.Ordinal) && !food) { why = "that isn't an Outfitter code (it starts with \"OF1:\")"; return null; }
            // The length is capped before any decoding is done.
            if (code.Length > MaxCode) { why = "the code is too long"; return null; }
            // Both prefixes share Prefix's length, so this strips whichever one matched.
            byte[] packed = FromBase64Url(code.Substring(Prefix.Length));
            if (packed == null || packed.Length == 0) { why = "the code is damaged (some of it is missing or changed)"; return null; }
            string raw = Inflate(packed);
            if (raw == null) { why = "the code is damaged (some of it is missing or changed)"; return null; }
            string[] lines = raw.Split('\n');
            // Every line after the first is an item or slot, so more than MaxItems of them refuses
            // the code outright.
            if (lines.Length - 1 > MaxItems) { why = $"the code holds more than {MaxItems} items"; return null; }
            // Only the first field of the name line is used; an empty name falls back to "Shared
            // loadout".
            string name = Text.Plain(LoadoutText.Split(lines[0])[0], Loadout.MaxName);
            var loadout = new Loadout { Id = Loadout.NewId(random), Name = name.Length > 0 ? name : "Shared loadout" };
            int foodSlots = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                var fields = LoadoutText.Split(lines[i]);
                // Under "OF1:" a line starting "*" goes to ReadItem, whose nine field check
                // refuses it, as a slot line has at least 15 fields.
                bool slot = food && fields[0] == SlotMark;
                if (slot && ++foodSlots > Loadout.MaxFoodSlots) { why = $"the code holds more than {Loadout.MaxFoodSlots} food slots"; return null; }
                LoadoutItem item = slot ? ReadSlot(fields) : ReadItem(fields);
                // Unlike the loadout text, one bad line spoils the whole code; i counts from 1 at
                // the first line after the name.
                if (item == null) { why = $"item {i} of the code can't be read"; return null; }
                loadout.Items.Add(item);
            }
            if (loadout.Items.Count == 0) { why = "the code holds no items"; return null; }
            return loadout;
        }

        private static LoadoutItem ReadItem(List<string> fields)
        {
            // Exactly nine fields, as Write puts them, so an empty line also fails here.
            if (fields.Count != 9) return null;
            string prefab = Text.PrefabName(fields[0]);
            if (prefab == null || !LoadoutText.TryInt(fields[1], out int quality) || !LoadoutText.TryInt(fields[2], out int variant)
                || !LoadoutText.TryInt(fields[3], out int count) || !TryCell(fields[4], out CellKind cell)
                || !LoadoutText.TryInt(fields[5], out int column) || !LoadoutText.TryInt(fields[6], out int rowsUp)
                || !LoadoutText.TryInt(fields[8], out int worn)) return null;
            if (quality < 1 || quality > MaxQuality || variant < 0 || variant > MaxVariant || count < 1 || count > MaxCount
                || column < 0 || column > LoadoutText.MaxPlace || rowsUp < 0 || rowsUp > LoadoutText.MaxPlace
                || worn < 0 || !Enum.IsDefined(typeof(WornAs), worn))
                return null;
            // The slot id field must be a well formed id for a Slot place and empty for any other;
            // column and rows up are kept only where the place uses them.
            if (cell == CellKind.Slot ? !LoadoutText.IsSlotId(fields[7]) : fields[7].Length != 0) return null;
            return new LoadoutItem
            {
                Prefab = prefab, Quality = quality, Variant = variant, Count = count, Cell = cell,
                Column = cell == CellKind.Hotbar || cell == CellKind.FromBottom ? column : 0,
                RowsUp = cell == CellKind.FromBottom ? rowsUp : 0, SlotId = cell == CellKind.Slot ? fields[7] : "",
                Worn = (WornAs)worn
            };
        }

        private static LoadoutItem ReadSlot(List<string> fields)
        {
            // At least 15 fields: the mark, four of place, count, mode letter, six range ends,
            // prefer letter and stat letter; the case of the prefer letter tells which comes
            // first.
            if (fields.Count < 15 || !TryCell(fields[1], out CellKind cell)
                || !LoadoutText.TryInt(fields[2], out int column) || !LoadoutText.TryInt(fields[3], out int rowsUp)
                || !LoadoutText.TryInt(fields[5], out int count) || (fields[6] != "S" && fields[6] != "L")
                || !LoadoutText.TryEnd(fields[7], out int? healthFrom) || !LoadoutText.TryEnd(fields[8], out int? healthTo)
                || !LoadoutText.TryEnd(fields[9], out int? stamFrom) || !LoadoutText.TryEnd(fields[10], out int? stamTo)
                || !LoadoutText.TryEnd(fields[11], out int? eitrFrom) || !LoadoutText.TryEnd(fields[12], out int? eitrTo)
                || (fields[13] != "M" && fields[13] != "L" && fields[13] != "m" && fields[13] != "l") || !TryStat(fields[14], out FoodStat of))
                return null;
            if (count < 1 || count > FoodRule.MaxCount || column < 0 || column > LoadoutText.MaxPlace || rowsUp < 0 || rowsUp > LoadoutText.MaxPlace) return null;
            if (cell == CellKind.Slot ? !LoadoutText.IsSlotId(fields[4]) : fields[4].Length != 0) return null;
            var rule = new FoodRule
            {
                Mode = fields[6] == "L" ? FoodMode.FromList : FoodMode.ByStats,
                Health = new FoodRange(healthFrom, healthTo), Stamina = new FoodRange(stamFrom, stamTo), Eitr = new FoodRange(eitrFrom, eitrTo),
                Prefer = fields[13] == "L" || fields[13] == "l" ? FoodPrefer.Least : FoodPrefer.Most, Of = of,
                First = fields[13] == "m" || fields[13] == "l" ? FoodFirst.Amount : FoodFirst.Stat
            };
            // Fields from 15 on are the food names.
            for (int i = 15; i < fields.Count; i++) rule.Foods.Add(fields[i]);
            // A rule that WhyNotValid finds fault with refuses the line, and with it the code.
            if (rule.WhyNotValid() != null) return null;
            var slot = new LoadoutItem { Count = count, Cell = cell, SlotId = cell == CellKind.Slot ? fields[4] : "", Food = rule };
            if (cell == CellKind.Hotbar || cell == CellKind.FromBottom) slot.Column = column;
            if (cell == CellKind.FromBottom) slot.RowsUp = rowsUp;
            return slot;
        }

        private static string CellLetter(CellKind cell)
        {
            switch (cell)
            {
                case CellKind.Hotbar: return "H";
                case CellKind.FromBottom: return "B";
                case CellKind.Slot: return "S";
                default: return "N";
            }
        }

        private static bool TryCell(string letter, out CellKind cell)
        {
            switch (letter)
            {
                case "H": cell = CellKind.Hotbar; return true;
                case "B": cell = CellKind.FromBottom; return true;
                case "S": cell = CellKind.Slot; return true;
                case "N": cell = CellKind.None; return true;
            }
            cell = CellKind.None;
            return false;
        }

        private static string Inflate(byte[] packed)
        {
            try
            {
                using (var squeezed = new MemoryStream(packed))
                using (var deflate = new DeflateStream(squeezed, CompressionMode.Decompress))
                using (var raw = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    int read;
                    while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked before each write, so the inflated text never grows past
                        // MaxInflated however small the code is.
                        if (raw.Length + read > MaxInflated) return null;
                        raw.Write(buffer, 0, read);
                    }
                    // The throwing decoder turns bad UTF-8 into an exception, which ends in null
                    // just as a broken deflate stream does.
                    return new UTF8Encoding(false, true).GetString(raw.ToArray());
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Standard base64 with '+' and '/' swapped for '-' and '_' and the '=' padding dropped, so
        /// "ab+/cd==" becomes "ab-_cd".
        /// </summary>
        internal static string ToBase64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        internal static byte[] FromBase64Url(string text)
        {
            // Base64 never leaves one character over a multiple of four, so length 5 is refused,
            // while 6 gets "==" and 7 gets "=" added back below.
            if (text.Length == 0 || text.Length % 4 == 1) return null;
            foreach (char c in text)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return null;
            string padded = text.Replace('-', '+').Replace('_', '/');
            padded += new string('=', (4 - padded.Length % 4) % 4);
            try { return Convert.FromBase64String(padded); }
            catch (FormatException) { return null; }
        }
    }
}
