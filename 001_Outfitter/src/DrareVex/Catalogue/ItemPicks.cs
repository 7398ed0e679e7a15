using System;
using static DrareVex.Catalogue.ItemPick;

namespace DrareVex.Catalogue
{
    // A setup of picks: the places items are taken from, the items to leave out, and the biomes to keep to.
    internal sealed class ItemPicks
    {
        internal const string Version = "picks1";
        internal const string VersionWithGroupExcepts = "picks2";

        internal const int MaxParts = 256;                      // parts a setup carries
        internal const int MaxLength = 4000;                    // characters

        internal const int BiomesOnlyStrength = 1;
        internal const int ItemStrength = 5;

        private const char Separator = '|';
        private const string NarrowedSign = "n:";
        private const char BiomeSeparator = ',';
        private string newerText;

        // What is taken and what is left out.
        private readonly System.Collections.Generic.List<ItemPick> takes = new System.Collections.Generic.List<ItemPick>();
        private readonly System.Collections.Generic.List<ItemPick> excepts = new System.Collections.Generic.List<ItemPick>();

        // The biomes the whole setup keeps to.
        private readonly System.Collections.Generic.List<string> biomes = new System.Collections.Generic.List<string>();

        // Parts a newer version wrote, kept as written.
        private readonly System.Collections.Generic.List<string> unknown = new System.Collections.Generic.List<string>();

        // The biomes each narrowed take keeps to.
        private readonly System.Collections.Generic.Dictionary<ItemPick, System.Collections.Generic.List<string>> own =
            new System.Collections.Generic.Dictionary<ItemPick, System.Collections.Generic.List<string>>();

        // Renamed names and their current ones, keyed with a kind prefix such as "b:".
        private static readonly System.Collections.Generic.Dictionary<string, string> Renamed =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

        internal System.Collections.Generic.IReadOnlyList<ItemPick> Takes { get { return takes; } }
        internal System.Collections.Generic.IReadOnlyList<ItemPick> Excepts { get { return excepts; } }
        internal System.Collections.Generic.IReadOnlyList<string> InBiomes { get { return biomes; } }

        private static readonly string[] NoBiomes = new string[0];

        internal bool Readable { get; private set; } = true;

        // True where a setup was refused only because it ran past what one carries.
        internal bool TooLong { get; private set; }

        internal static bool IsVersion(string word)
        {
            return word == Version || word == VersionWithGroupExcepts;
        }

        internal static bool LooksLikeSetup(string text)
        {
            return text != null && (text.StartsWith(Version, StringComparison.Ordinal)
                || text.StartsWith(VersionWithGroupExcepts, StringComparison.Ordinal));
        }

        internal static ItemPicks Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            ItemPicks picks = new ItemPicks();
            string[] parts = text.Split(Separator);
            if (!IsVersion(parts[0])) return picks.Unread(text, false);
            if (text.Length > MaxLength) return picks.Unread(text, true);
            System.Collections.Generic.HashSet<ItemPick> takenHere = new System.Collections.Generic.HashSet<ItemPick>();
            System.Collections.Generic.List<System.ValueTuple<ItemPick, string>> alike = new System.Collections.Generic.List<System.ValueTuple<ItemPick, string>>();
            for (int index = 1; index < parts.Length; index++)
            {
                string part = parts[index];
                if (part.Length == 0) continue;
                bool kept;
                // A narrowed take: its biomes and what it takes share one part.
                if (part[0] == '+' && TryNarrowed(part.Substring(1), out ItemPick narrowed, out System.Collections.Generic.List<string> ownBiomes))
                {
                    ItemPick wanted = Aliased(narrowed);
                    alike.Add(new System.ValueTuple<ItemPick, string>(wanted, part));
                    kept = picks.Has(wanted, true) || (picks.Add(wanted) && (takenHere.Contains(wanted) || picks.KeepOwn(wanted, ownBiomes)));
                }
                else if (part[0] == '+' || part[0] == '-')
                {
                    if (ItemPick.TryParse(part.Substring(1), out ItemPick pick))
                    {
                        ItemPick wanted = Aliased(pick);
                        kept = picks.Add(wanted, part[0] == '-');
                        if (part[0] == '+') { takenHere.Add(wanted); picks.own.Remove(wanted); }
                    }
                    else kept = picks.KeepUnknown(part);
                }
                else if (part.StartsWith("b:", StringComparison.Ordinal) && part.Length > 2)
                    kept = picks.KeepBiome(RenamedBiome(part.Substring(2)));
                else kept = picks.KeepUnknown(part);
                if (!kept) return new ItemPicks().Unread(text, true);
            }
            if (!picks.TakesGroups)
            {
                foreach ((ItemPick taken, string part) in alike)
                {
                    if (picks.Has(taken, true) && !picks.KeepUnknown(part)) return new ItemPicks().Unread(text, true);
                }
            }
            return picks;
        }

        // A narrowed take is written as `n:` and its biomes, then `:` and the pick.
        private static bool TryNarrowed(string body, out ItemPick pick, out System.Collections.Generic.List<string> ownBiomes)
        {
            pick = default(ItemPick);
            ownBiomes = null;
            if (!body.StartsWith(NarrowedSign, StringComparison.Ordinal)) return false;
            string rest = body.Substring(NarrowedSign.Length);
            int end = rest.IndexOf(':');
            if (end <= 0 || !ItemPick.TryParse(rest.Substring(end + 1), out pick) || pick.Level == PickLevel.Item) return false;
            // A biome since renamed is read under its current name.
            ownBiomes = new System.Collections.Generic.List<string>();
            foreach (string biome in rest.Substring(0, end).Split(BiomeSeparator))
            {
                if (biome.Length == 0) return false;
                string kept = RenamedBiome(biome);
                if (!ownBiomes.Contains(kept)) ownBiomes.Add(kept);
            }
            return true;
        }

        private static string RenamedBiome(string biome)
        {
            return Renamed.TryGetValue("b:" + biome, out string now) ? now : biome;
        }

        // A setup that could not be read: kept as the text it was, with nothing in it.
        private ItemPicks Unread(string text, bool tooLong)
        {
            Readable = false;
            TooLong = tooLong;
            newerText = text;
            takes.Clear();
            excepts.Clear();
            biomes.Clear();
            unknown.Clear();
            own.Clear();
            return this;
        }

        // Keeps a part this version does not understand, as written.
        private bool KeepUnknown(string part)
        {
            if (unknown.Contains(part)) return true;
            if (!Readable || Parts >= MaxParts || LengthWith(1 + part.Length) > MaxLength) return false;
            unknown.Add(part);
            return true;
        }

        // Narrows a take to the biomes read with it, as far as they fit.
        private bool KeepOwn(ItemPick pick, System.Collections.Generic.List<string> ownBiomes)
        {
            // A biome holding `|`, `,` or `:` would change how the setup is read.
            foreach (string biome in ownBiomes)
            {
                if (biome.IndexOf(Separator) >= 0 || biome.IndexOf(BiomeSeparator) >= 0
                    || biome.IndexOf(':') >= 0) return false;
            }
            System.Collections.Generic.List<string> had = own.TryGetValue(pick, out System.Collections.Generic.List<string> current) ? current : null;
            System.Collections.Generic.List<string> all = had != null ? new System.Collections.Generic.List<string>(had)
                : new System.Collections.Generic.List<string>();
            foreach (string biome in ownBiomes) if (!all.Contains(biome)) all.Add(biome);
            own[pick] = all;
            if (LengthWith(0) > MaxLength) { Restore(pick, had); return false; }
            return true;
        }

        private void Restore(ItemPick pick, System.Collections.Generic.List<string> had)
        {
            if (had == null) own.Remove(pick);
            else own[pick] = had;
        }

        // What the written setup would weigh with `more` characters added.
        private int LengthWith(int more)
        {
            int length = VersionWord.Length + more;
            foreach (ItemPick pick in takes) length += 1 + TakePart(pick).Length;
            foreach (ItemPick pick in excepts) length += 2 + pick.Token().Length;
            foreach (string biome in biomes) length += 1 + 2 + biome.Length;
            foreach (string part in unknown) length += 1 + part.Length;
            return length;
        }

        // Whether any take is a group rather than a single item, or a take only a newer version understands.
        internal bool TakesGroups
        {
            get
            {
                foreach (ItemPick pick in takes)
                {
                    if (pick.Level != PickLevel.Item) return true;
                }
                return UnknownTakes();
            }
        }

        // A take only a newer version understands.
        internal bool NewerPicks
        {
            get { return UnknownTakes(); }
        }

        private bool UnknownTakes()
        {
            foreach (string part in unknown)
            {
                if (part[0] == '+') return true;
            }
            return false;
        }

        internal string VersionWord
        {
            get
            {
                foreach (ItemPick pick in excepts)
                {
                    if (pick.Level == PickLevel.Group)
                        return VersionWithGroupExcepts;              // `picks2`: a group named among the places kept out
                }
                return Version;
            }
        }

        // One take as it is written, with its biomes where it is narrowed.
        private string TakePart(ItemPick pick)
        {
            if (!own.TryGetValue(pick, out System.Collections.Generic.List<string> within) || within.Count == 0) return "+" + pick.Token();
            System.Collections.Generic.List<string> sorted = new System.Collections.Generic.List<string>(within);
            sorted.Sort(CompareBiomes);
            return "+n:" + string.Join(BiomeSeparator.ToString(), sorted) + ":" + pick.Token();
        }

        internal bool IsEmpty { get { return Readable && takes.Count == 0 && biomes.Count == 0 && unknown.Count == 0; } }

        // How many parts the setup holds.
        internal int Parts { get { return takes.Count + excepts.Count + biomes.Count + unknown.Count; } }

        internal string Text()
        {
            if (!Readable) return newerText;
            // An empty setup is written as nothing at all.
            return IsEmpty ? string.Empty : Written(true);
        }

        // The same setup without its biome filters.
        internal string TextWithoutBiomes()
        {
            return Readable ? Written(false) : newerText;
        }

        private string Written(bool withBiomes)
        {
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string> { VersionWord };
            System.Collections.Generic.List<ItemPick> sorted = new System.Collections.Generic.List<ItemPick>(takes);
            sorted.Sort(ItemPick.Compare);
            foreach (ItemPick pick in sorted) parts.Add(withBiomes ? TakePart(pick) : "+" + pick.Token());
            System.Collections.Generic.List<ItemPick> excepted = new System.Collections.Generic.List<ItemPick>(excepts);
            excepted.Sort(ItemPick.Compare);
            foreach (ItemPick pick in excepted) parts.Add("-" + pick.Token());
            if (withBiomes)
            {
                System.Collections.Generic.List<string> bio = new System.Collections.Generic.List<string>(biomes);
                bio.Sort(CompareBiomes);
                foreach (string biome in bio) parts.Add("b:" + biome);
            }
            // A newer version's parts are kept at the very end, as written.
            System.Collections.Generic.List<string> kept = new System.Collections.Generic.List<string>(unknown);
            kept.Sort(StringComparer.Ordinal);
            parts.AddRange(kept);
            return string.Join(Separator.ToString(), parts);
        }

        internal ItemPicks Copy()
        {
            return Parse(Text()) ?? new ItemPicks();
        }

        internal static bool Same(ItemPicks a, ItemPicks b)
        {
            return (a?.Text() ?? string.Empty) == (b?.Text() ?? string.Empty);
        }

        internal bool Has(ItemPick pick, bool except = false)
        {
            return (except ? excepts : takes).Contains(pick);
        }

        // A pick moves between the takes and the excepts; a new one must fit in parts and length.
        internal bool Add(ItemPick pick, bool except = false)
        {
            if (!Readable || !Writable(pick)) return false;
            System.Collections.Generic.List<ItemPick> mine = except ? excepts : takes;
            System.Collections.Generic.List<ItemPick> other = except ? takes : excepts;
            if (mine.Contains(pick)) return true;
            if (!other.Contains(pick) && (Parts >= MaxParts || LengthWith(2 + pick.Token().Length) > MaxLength)) return false;
            other.Remove(pick);
            own.Remove(pick);                   // taking it as it is leaves nothing narrowed about it
            mine.Add(pick);
            return true;
        }

        internal bool Remove(ItemPick pick)
        {
            if (!Readable) return false;
            own.Remove(pick);
            return takes.Remove(pick) | excepts.Remove(pick);
        }

        // Only a biome the guide knows, or "Other".
        internal bool AddBiome(string biome)
        {
            return IsBiome(biome) && KeepBiome(biome);
        }

        internal static bool IsBiome(string label)
        {
            return label == "Other" || Array.IndexOf(Taxonomy.Biomes, label) >= 0;
        }

        // Keeps a biome filter as far as it fits; one already kept counts as kept.
        private bool KeepBiome(string biome)
        {
            if (!Readable || string.IsNullOrEmpty(biome) || biome.IndexOf(Separator) >= 0 || biomes.Contains(biome)
                || Parts >= MaxParts || LengthWith(3 + biome.Length) > MaxLength) return biomes.Contains(biome);
            biomes.Add(biome);
            return true;
        }

        internal bool RemoveBiome(string biome)
        {
            return Readable && biomes.Remove(biome);
        }

        // The biomes one take is narrowed to, or none at all where it is not narrowed.
        internal System.Collections.Generic.IReadOnlyList<string> OwnBiomesOf(ItemPick pick)
        {
            return own.TryGetValue(pick, out System.Collections.Generic.List<string> biomes) ? biomes : NoBiomes;
        }

        // Whether any take is narrowed.
        internal bool AnyOwnBiomes { get { return own.Count > 0; } }

        // Narrows one group take to a biome the guide knows.
        internal bool AddOwnBiome(ItemPick pick, string biome)
        {
            if (!Readable || pick.Level == PickLevel.Item || !takes.Contains(pick) || !IsBiome(biome)) return false;
            // The first biome also costs the narrowed sign and its separator, each further one a separator.
            bool had = own.TryGetValue(pick, out System.Collections.Generic.List<string> biomes);
            if (had && biomes.Contains(biome)) return false;
            if (LengthWith(biome.Length + (had ? 1 : NarrowedSign.Length + 1)) > MaxLength) return false;
            if (!had) own[pick] = biomes = new System.Collections.Generic.List<string>();
            biomes.Add(biome);
            return true;
        }

        // Replaces the biomes a take is narrowed to; where one does not fit, the old ones come back.
        internal bool SetOwnBiomes(ItemPick pick, System.Collections.Generic.IEnumerable<string> ownBiomes)
        {
            if (!Readable || pick.Level == PickLevel.Item || !takes.Contains(pick)) return false;
            System.Collections.Generic.List<string> had = own.TryGetValue(pick, out System.Collections.Generic.List<string> current) ? current : null;
            own.Remove(pick);
            foreach (string biome in ownBiomes ?? new string[0])
            {
                bool fits = !string.IsNullOrEmpty(biome) && biome.IndexOf(Separator) < 0 && biome.IndexOf(BiomeSeparator) < 0
                    && biome.IndexOf(':') < 0;
                bool was = own.TryGetValue(pick, out System.Collections.Generic.List<string> now) && now.Contains(biome);
                if (!fits || (!was && !KeepOwnBiome(pick, biome)))
                {
                    Restore(pick, had);
                    return false;
                }
            }
            return true;
        }

        internal bool RemoveOwnBiome(ItemPick pick, string biome)
        {
            if (!Readable || !own.TryGetValue(pick, out System.Collections.Generic.List<string> biomes) || !biomes.Remove(biome)) return false;
            if (biomes.Count == 0) own.Remove(pick);            // back to a plain take once nothing narrows it
            return true;
        }

        // Copies another setup's pieces across into this one, as far as each fits and while this setup is still readable.
        internal bool AddAll(ItemPicks other)
        {
            if (other == null || !other.Readable || !Readable) return false;
            bool all = true;
            foreach (ItemPick taken in other.takes)
            {
                bool placed = takes.Contains(taken), narrowed = own.ContainsKey(taken);
                if (!Add(taken))
                {
                    all = false;
                    continue;
                }
                System.Collections.Generic.IReadOnlyList<string> within = other.OwnBiomesOf(taken);
                if (placed)
                {
                    // A take this setup already had stays plain unless both setups narrow it.
                    if (!narrowed || within.Count == 0) { own.Remove(taken); continue; }
                }
                foreach (string biome in within) if (!own.TryGetValue(taken, out var tagged) || !tagged.Contains(biome)) { if (!KeepOwnBiome(taken, biome)) all = false; }
            }
            // An except of the source is added unless this setup takes it.
            foreach (ItemPick pick in other.excepts)
            {
                if (!takes.Contains(pick)) all &= Add(pick, true);
            }
            foreach (string biome in other.biomes) all &= KeepBiome(biome);
            foreach (string part in other.unknown) all &= KeepUnknown(part);
            return all;
        }

        // Adds one biome to a take's narrowing, as far as it fits.
        private bool KeepOwnBiome(ItemPick pick, string biome)
        {
            bool had = own.TryGetValue(pick, out System.Collections.Generic.List<string> biomes);
            if (LengthWith(biome.Length + (had ? 1 : NarrowedSign.Length + 1)) > MaxLength) return false;
            if (!had) own[pick] = biomes = new System.Collections.Generic.List<string>();
            biomes.Add(biome);
            return true;
        }

        private static ItemPick Aliased(ItemPick pick)
        {
            if (Renamed.Count == 0 || pick.Level == PickLevel.Item) return pick;
            string family = Renamed.TryGetValue("f:" + pick.Family, out string f) ? f : pick.Family;
            if (pick.Level == PickLevel.Family) return ItemPick.OfFamily(family);
            if (pick.Level == PickLevel.Group)
                return ItemPick.OfGroup(family, Renamed.TryGetValue("g:" + family + '/' + pick.Group, out string g) ? g : pick.Group);
            string member = Renamed.TryGetValue("m:" + family + '/' + pick.Member, out string m) ? m : pick.Member;
            if (pick.Level == PickLevel.Member) return ItemPick.OfMember(family, member);
            string kind = Renamed.TryGetValue("k:" + family + '/' + member + '/' + pick.Kind, out string k) ? k : pick.Kind;
            return ItemPick.OfKind(family, member, kind);
        }

        // Whether a pick can be written without breaking the separators it is read by.
        private static bool Writable(ItemPick pick)
        {
            switch (pick.Level)
            {
                case PickLevel.Item:
                    return pick.Item.Length > 0 && pick.Item.IndexOf(Separator) < 0;
                case PickLevel.Group:
                    return Clean(pick.Family) && Clean(pick.Group);
                default:
                    return Clean(pick.Family) && (pick.Level < PickLevel.Member || Clean(pick.Member))
                        && (pick.Level < PickLevel.Kind || Clean(pick.Kind));
            }
        }

        private static bool Clean(string label)
        {
            return label.Length > 0 && label.IndexOf(Separator) < 0 && label.IndexOf('/') < 0;
        }

        // How strongly this setup picks an item: the strongest take that covers it within its biomes,
        // or none where an except covering it is at least as strong.
        internal int Fit(string sharedName, ItemHome home, string biome)
        {
            if (!Readable || IsEmpty) return 0;
            string where = string.IsNullOrEmpty(biome) ? "Other" : biome;
            bool filtered = biomes.Count == 0 || biomes.Contains(where);
            int strength = 0;
            bool opaque = UnknownTakes();
            foreach (ItemPick taken in takes)
            {
                bool item = taken.Level == PickLevel.Item;
                opaque |= !item;
                bool within = item || (own.Count > 0 && own.TryGetValue(taken, out System.Collections.Generic.List<string> biomes)
                    ? biomes.Contains(where) : filtered);
                if (taken.Strength > strength && within && taken.Covers(sharedName, home)) strength = taken.Strength;
            }
            // Only single items taken, none of them this one: the biome filter alone picks it, at the weakest strength.
            if (strength == 0 && !opaque && biomes.Count > 0 && filtered) strength = BiomesOnlyStrength;
            if (strength == 0) return 0;
            int stepped = 0;
            foreach (ItemPick excepted in excepts)
            {
                if (excepted.Strength > stepped && excepted.Covers(sharedName, home)) stepped = excepted.Strength;
            }
            return stepped >= strength ? 0 : strength;
        }

        internal int Fit(string sharedName)
        {
            return string.IsNullOrEmpty(sharedName) ? 0 : Fit(sharedName, GameFacts.HomeOf(sharedName) ?? ItemHome.Unknown, Biomes.LabelOf(sharedName));
        }

        // What a setup reads as in plain words.
        internal string Describe(Func<string, string> itemName, int most = 6)
        {
            if (!Readable) return TooLong ? "a setup longer than this version can follow" : "a setup from a newer version of the pack";
            System.Collections.Generic.List<ItemPick> plain = new System.Collections.Generic.List<ItemPick>(takes);
            plain.Sort(ItemPick.Compare);
            System.Collections.Generic.List<ItemPick> taken = plain.FindAll(pick => pick.Level != PickLevel.Item && !own.ContainsKey(pick));
            System.Collections.Generic.List<ItemPick> narrowed = plain.FindAll(pick => own.ContainsKey(pick));
            System.Collections.Generic.List<ItemPick> items = plain.FindAll(pick => pick.Level == PickLevel.Item);
            System.Collections.Generic.List<ItemPick> except = new System.Collections.Generic.List<ItemPick>(excepts);
            except.Sort(ItemPick.Compare);

            System.Text.StringBuilder card = new System.Text.StringBuilder();
            for (int index = 0; index < taken.Count && index < most; index++) card.Append(index == 0 ? string.Empty : ", ").Append(taken[index].Label(itemName));
            if (taken.Count > most) card.Append(" and " + (taken.Count - most) + " more");
            if (UnknownTakes()) card.Append(taken.Count > 0 ? ", and what a newer version picked" : "What a newer version picked");
            else if (taken.Count == 0 && narrowed.Count == 0 && biomes.Count > 0) card.Append("Everything");
            if (biomes.Count > 0 && (taken.Count > 0 || narrowed.Count == 0 || UnknownTakes()))
            {
                System.Collections.Generic.List<string> bio = new System.Collections.Generic.List<string>(biomes);
                bio.Sort(CompareBiomes);
                card.Append(" · ").Append(string.Join(", ", bio));
            }
            for (int index = 0; index < narrowed.Count && index < most; index++)
            {
                System.Collections.Generic.List<string> biomes = new System.Collections.Generic.List<string>(own[narrowed[index]]);
                biomes.Sort(CompareBiomes);
                card.Append(card.Length > 0 ? "; " : string.Empty).Append(narrowed[index].Label(itemName)).Append(" · ").Append(string.Join(", ", biomes));
            }
            if (narrowed.Count > most) card.Append("; and " + (narrowed.Count - most) + " more");
            bool placed = card.Length > 0;
            for (int index = 0; index < items.Count && index < most; index++) card.Append(index == 0 ? (placed ? ", plus " : string.Empty) : ", ").Append(items[index].Label(itemName));
            if (items.Count > most) card.Append(" and " + (items.Count - most) + " more");
            if (!placed && items.Count == 0) card.Append("Nothing");
            for (int index = 0; index < except.Count && index < most; index++) card.Append(index == 0 ? ", except " : ", ").Append(except[index].Label(itemName));
            if (except.Count > most) card.Append(" and " + (except.Count - most) + " more");
            return card.ToString();
        }

        // The guide's biome order; among equal ranks "Other" comes first, then the rest by ordinal.
        internal static int CompareBiomes(string a, string b)
        {
            int rank = Taxonomy.BiomeRank(a).CompareTo(Taxonomy.BiomeRank(b));
            bool aOther = a == "Other", bOther = b == "Other";
            return rank != 0 ? rank : aOther != bOther ? (aOther ? -1 : 1) : StringComparer.Ordinal.Compare(a, b);
        }
    }
}
