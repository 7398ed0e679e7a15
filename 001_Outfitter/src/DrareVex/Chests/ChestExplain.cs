/*
 * Works out, for each item still wanted after pulling from chests, which nearby chest would have
 * given it and how the game stands with that chest, then turns that into a short English sentence
 * for the player. Shortfall finds the chests once and builds one ShortItem per wanted item.
 * PlaceMessage and ShortReason then pick the worst standing among those items, group every item
 * sharing it, and assemble the sentence from the small wording helpers. Log and LogClaim write
 * per-chest details only while logging is on, and both go through Write, which holds back repeats
 * using one static dictionary shared across users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// One item that pulling out of chests came short of: how many are missing, the chest within
    /// range that would give it, how far that chest is and how the game stands with it.
    /// </summary>
    internal sealed class ShortItem
    {
        // The chest told about: of the chests needed to cover the amount, the one with the worst
        // standing.
        internal string Key;
        internal string Label;
        internal int Amount;
        internal Container Chest;
        internal float Distance;
        /// <summary>
        /// Compared by numeric order, where a larger value is a worse standing; it means nothing
        /// until Chest is set.
        /// </summary>
        internal ChestStanding Standing;

        // Up to ChestsPerItem chests holding some of the item, for the log.
        internal readonly List<string> Chests = new List<string>();
    }

    internal static class ChestExplain
    {
        /// <summary>
        /// Seconds. Entries in Logged at least this old also count as stale when the dictionary is
        /// pruned.
        /// </summary>
        private const float LogAgainAfter = 5f;

        // How many chests per item the log spells out.
        private const int ChestsPerItem = 3;

        // Shared by every user: the key holds the user's name.
        private static readonly Dictionary<string, float> Logged = new Dictionary<string, float>();

        /// <summary>The still-wanted items, each with the chest within `rules` range that would give
        /// it and how the game stands with that chest.</summary>
        internal static List<ShortItem> Shortfall(ChestUser user, IDictionary<string, int> left,
            Vector3 centre, ChestRules rules)
        {
            List<ShortItem> items = new List<ShortItem>();
            // Found once and reused for every item, so each item is judged against the same set of
            // chests.
            List<Container> chests = ChestFinder.Find(centre, rules, false);
            // Read once, so either every item gathers its per-chest log lines or none does.
            bool logs = ChestSettings.Logs;

            foreach (KeyValuePair<string, int> entry in left)
            {
                // Items already fully covered (zero or less left) get no ShortItem at all.
                if (entry.Value <= 0) continue;
                ShortItem item = new ShortItem { Key = entry.Key, Label = Label(entry.Key), Amount = entry.Value };

                // The chests that could still give it. The best standing goes first, then the
                // nearest; the worst of those needed to cover the amount is kept.
                List<(Container Chest, float Distance, ChestStanding Standing, int Available)> holders = new List<(Container, float, ChestStanding, int)>();

                foreach (Container chest in chests)
                {
                    // A chest whose claim may change counts as holding none. It is skipped
                    // entirely: it is neither told about nor listed in the log.
                    int available = ChestClaims.MayChange(chest)
                        ? 0 : ChestStock.Count(chest, entry.Key, rules.LeaveOne, rules.LeaveOneOfGear);
                    if (available <= 0) continue;

                    float distance = Vector3.Distance(ChestFinder.Where(chest), centre);
                    holders.Add((chest, distance, StandingOf(chest, user), available));
                    // The listed chests are the first ones in finder order that hold some of the
                    // item, not the nearest, and there are at most ChestsPerItem of them.
                    if (logs && item.Chests.Count < ChestsPerItem)
                        item.Chests.Add(string.Format("a chest {0:0} m away ({1}): {2}", distance,
                            chest.gameObject.name.Replace("(Clone)", ""), ChestClaims.Situation(chest, user)));
                }

                int counted = 0;
                // Example: 5 wanted, with holders sorted as X (best, 3 available), Y (best, 1), Z
                // (worse, 4). X is taken first. Y is not worse, so X stays, and the count is 4. Z
                // is worse, so it replaces X, the count reaches 8, and the loop stops. Z is the
                // chest told about.
                foreach (var holder in holders.OrderBy(each => each.Standing).ThenBy(each => each.Distance))
                {
                    // The first holder always sets Chest. After that only a strictly worse
                    // standing replaces it, so among equal standings the nearest stays.
                    if (!item.Chest || holder.Standing > item.Standing)
                    {
                        item.Chest = holder.Chest;
                        item.Distance = holder.Distance;
                        item.Standing = holder.Standing;
                    }
                    counted += holder.Available;
                    // If all holders together fall short, the loop ends without breaking and the
                    // worst of them all is kept. With no holders, Chest stays null, and the
                    // message builders skip the item.
                    if (counted >= entry.Value) break;
                }

                items.Add(item);
            }
            return items;
        }

        /// <summary>How the game stands with one chest: Unreachable (no valid view, or it can't be
        /// claimed), Busy (another player has it open, or it's waited on), ComingFar (claimed here
        /// beyond the server's reach, or needing a far claim), Coming (anything else, a shared chest
        /// in use included).</summary>
        internal static ChestStanding StandingOf(Container chest, ChestUser user)
        {
            // The bool test on chest uses Unity's null check, so a destroyed chest reads as
            // Unreachable.
            ZNetView view = chest ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid()) return ChestStanding.Unreachable;
            // Checked before the Busy case, so a chest another player has open but that can be
            // shared reads as Coming, not Busy.
            if (!view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 && ChestShare.CanShare(chest))
                return ChestStanding.Coming;
            if (!view.IsOwner() && (view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || ChestClaims.IsWaitedOn(chest)))
                return ChestStanding.Busy;
            // Reached only after the busy checks, so a chest that is both in use and unclaimable
            // reads as Busy.
            if (ChestClaims.CantClaim(chest, user)) return ChestStanding.Unreachable;
            // The owner branch gives ComingFar for a chest claimed here that is beyond hand-out or
            // not kept with him. The other branch gives it only on a client whose chest needs a
            // far claim. On the server, or without ZNet, a chest owned elsewhere reads as Coming.
            return (view.IsOwner()
                    ? ChestClaims.ClaimedHere(chest) && (ChestClaims.BeyondHandOut(chest) || !ChestClaims.KeptWithHim(chest))
                    : ZNet.instance != null && !ZNet.instance.IsServer() && ChestClaims.NeedsFarClaim(chest))
                ? ChestStanding.ComingFar : ChestStanding.Coming;
        }

        /// <summary>The place-it-again message: which items and which chest, by the worst standing
        /// (then the farthest), or null if no chest nearby held any of the items left wanted.</summary>
        internal static string PlaceMessage(List<ShortItem> items)
        {
            // Items with no holding chest drop out here. If none is left, the caller gets null.
            List<ShortItem> held = items.Where(item => item.Chest).ToList();
            if (held.Count == 0) return null;
            // The worst standing picks the wording, and distance only breaks ties. Every item with
            // that standing is then named together, whatever its distance.
            ShortItem worst = held.OrderByDescending(item => item.Standing).ThenByDescending(item => item.Distance).First();
            List<ShortItem> matching = held.Where(item => item.Standing == worst.Standing).ToList();
            string what = Named(matching), chest = Chests(matching);
            switch (worst.Standing)
            {
                case ChestStanding.Unreachable:
                    return what + " " + Is(matching) + " in " + chest + " that your game can't get: "
                        + Cannot(matching) + ".";
                case ChestStanding.Busy:
                    return what + " " + Is(matching) + " in " + chest + " that " + OpenBy(matching)
                        + ": place it again once " + ItIs(matching) + " free.";
                case ChestStanding.ComingFar:
                    return "Getting " + what + " from " + chest + " " + Claimed(matching)
                        + ": place it again (it can take a few tries).";
                // Reached for Coming, where a retry soon is expected to succeed.
                default:
                    return "Getting " + what + " from " + chest + ": place it again in a moment.";
            }
        }

        /// <summary>What didn't come, in one line: which items, which chest they're in and why that
        /// chest didn't give them.</summary>
        internal static string ShortReason(List<ShortItem> items)
        {
            List<ShortItem> held = items.Where(item => item.Chest).ToList();
            if (held.Count == 0) return null;
            ShortItem worst = held.OrderByDescending(item => item.Standing).ThenByDescending(item => item.Distance).First();
            List<ShortItem> matching = held.Where(item => item.Standing == worst.Standing).ToList();
            // The singular or plural follows the number of distinct chests, not the number of
            // items.
            string what = Named(matching), chest = Chests(matching), were = SeveralChests(matching) ? "weren't" : "wasn't";
            switch (worst.Standing)
            {
                case ChestStanding.Unreachable:
                    return what + " " + Is(matching) + " in " + chest + " that your game can't get: " + Cannot(matching);
                case ChestStanding.Busy:
                    return what + " " + Is(matching) + " in " + chest + " that " + OpenBy(matching);
                case ChestStanding.ComingFar:
                    return what + " " + Is(matching) + " in " + chest + " " + Claimed(matching)
                        + ", which " + were + " ready in time; try again";
                default:
                    return what + " " + Is(matching) + " in " + chest + " that " + were
                        + " handed to you in time; try again";
            }
        }

        // Why chests beyond the server's reach couldn't be had: a cart's or a ship's chest is never
        // claimed; for the rest, the far setting is off or the connection is too slow.
        private static string Cannot(List<ShortItem> items)
        {
            // Distinct, so two items in one chest count it once in the singular or plural choice.
            List<Container> chests = items.Select(item => item.Chest).Where(chest => chest).Distinct().ToList();
            List<Container> reachable = chests.Where(chest => !ChestClaims.OnVehicle(chest)).ToList();
            // Every chest is on a vehicle, so the setting and connection advice would not help.
            if (reachable.Count == 0)
                return (chests.Count > 1 ? "they're" : "it's") + " a cart's or a ship's, beyond the server's reach";
            string they = reachable.Count > 1 ? "they're" : "it's";
            // Mixed case: the advice targets the other chests, and the note covers the vehicle
            // ones.
            string also = reachable.Count < chests.Count ? " (a cart's or a ship's chest is never claimed)" : "";
            return !ChestClaims.FarPossible()
                ? they + " beyond the server's reach, and your connection is too slow to claim "
                    + (reachable.Count > 1 ? "them" : "it") + also
                : they + " beyond the server's reach, and the setting \"Chests beyond the server's reach"
                    + "\" is off: switch it on in F1, under \"Chests (every mod)\"" + also;
        }

        /// <summary>
        /// Says "claimed itself" if any chest is not beyond hand-out. It says beyond reach only
        /// when all of them are.
        /// </summary>
        private static string Claimed(List<ShortItem> items) =>
            !items.Where(item => item.Chest).All(item => ChestClaims.BeyondHandOut(item.Chest))
                ? "your game claimed itself (the server didn't hand " + (SeveralChests(items) ? "them" : "it") + " over)"
                : "beyond the server's reach";

        /// <summary>The items named with their distance: up to three as "A, B and C", more as
        /// "A, B and N more".</summary>
        private static string Named(List<ShortItem> items)
        {
            // Items whose labels match collapse to the first one, so each name appears once, with
            // that item's distance. Example: three labels give "A, B and C".
            List<string> named = items.GroupBy(item => item.Label).Select(group => group.First())
                .Select(WithDistance).ToList();
            if (named.Count == 1) return named[0];
            if (named.Count <= 3) return string.Join(", ", named.Take(named.Count - 1)) + " and " + named[named.Count - 1];
            return string.Format("{0}, {1} and {2} more", named[0], named[1], named.Count - 2);
        }

        // A label ending in its quality shares that parenthesis with the distance:
        // "arrows (quality 2, 0 m)" instead of "arrows (quality 2) (0 m)".
        private static string WithDistance(ShortItem item)
        {
            return item.Label.EndsWith(")", StringComparison.Ordinal) && item.Label.Contains(" (quality ")
                ? string.Format("{0}, {1:0} m)", item.Label.Substring(0, item.Label.Length - 1), item.Distance)
                : string.Format("{0} ({1:0} m)", item.Label, item.Distance);
        }

        /// <summary>
        /// Counts distinct labels, so one item split across several chests still reads "is".
        /// </summary>
        private static string Is(List<ShortItem> items) =>
            items.Select(item => item.Label).Distinct().Count() > 1 ? "are" : "is";

        private static bool SeveralChests(List<ShortItem> items) =>
            items.Select(item => item.Chest).Distinct().Count() > 1;

        private static string Chests(List<ShortItem> items) => SeveralChests(items) ? "chests" : "a chest";

        private static string ItIs(List<ShortItem> items) => SeveralChests(items) ? "they're" : "it's";

        /// <summary>Who has the chests: open by someone, or about to be opened by the player they're
        /// waited on for.</summary>
        private static string OpenBy(List<ShortItem> items)
        {
            List<Container> chests = items.Select(item => item.Chest).Where(chest => chest).Distinct().ToList();
            // Example: of 3 chests, if 1 is waited on the result is "someone has open or is about
            // to open". If all 3 are, it is "another player is about to open".
            int waited = chests.Count(ChestClaims.IsWaitedOn);
            if (waited != 0) return waited != chests.Count ? "someone has open or is about to open" : "another player is about to open";
            return "someone has open";
        }

        /// <summary>The item's localized name, with its quality in parentheses when the key holds
        /// one.</summary>
        private static string Label(string key)
        {
            ChestStock.Parse(key, out string item, out int quality);
            // Falls back to the raw item string while localization isn't loaded.
            string name = Localization.instance != null ? Localization.instance.Localize(item) : item;
            // A quality of 0 or less adds no parenthesis.
            return quality > 0 ? string.Format("{0} (quality {1})", name, quality) : name;
        }

        /// <summary>With logging on, writes what was short of each item and the nearby chests that
        /// held it.</summary>
        internal static void Log(ChestUser user, string what, List<ShortItem> items)
        {
            // item.Chests was only filled if logging was on during Shortfall. An empty list prints
            // as "no chest within range holds it".
            if (!ChestSettings.Logs || user == null || items == null || items.Count == 0) return;
            List<string> lines = new List<string>();
            foreach (ShortItem item in items)
                lines.Add(item.Chests.Count == 0
                    ? string.Format("{0} {1}: no chest within range holds it", item.Amount, item.Label)
                    : string.Format("{0} {1}: ", item.Amount, item.Label) + string.Join("; ", item.Chests));
            Write(user, what + ": short of " + string.Join(". ", lines) + ".");
        }

        /// <summary>With logging on, writes the chests (up to six) a task couldn't have in time, one
        /// line each chest.</summary>
        internal static void LogClaim(ChestUser user, string task, IEnumerable<Container> missed)
        {
            if (!ChestSettings.Logs || user == null) return;
            Player player = Player.m_localPlayer;
            // Distances are measured from the local player, not from the centre used for fetching,
            // and from the origin if there is no player.
            Vector3 centre = player ? player.transform.position : Vector3.zero;
            // Null or destroyed chests are dropped before the cap of six, so up to six real chests
            // are listed.
            List<string> lines = missed.Where(chest => chest).Take(6).Select(chest =>
                    string.Format("a chest {0:0} m away ", Vector3.Distance(ChestFinder.Where(chest), centre))
                    + "(" + chest.gameObject.name.Replace("(Clone)", "") + "): " + ChestClaims.Situation(chest, user))
                .ToList();
            if (lines.Count > 0)
                Write(user, string.Format("{0}{1}: {2} chest{3} ", char.ToUpperInvariant(task[0]), task.Substring(1), lines.Count,
                    lines.Count == 1 ? "" : "s") + "couldn't be had in time: " + string.Join("; ", lines) + ".");
        }

        private static void Write(ChestUser user, string line)
        {
            // The same line for the same user is written once per LogAgainAfter seconds.
            float now = Time.realtimeSinceStartup;
            // A newline separates the user name from the text, so the same line from two users is
            // throttled apart.
            string key = user.Name + "\n" + line;
            if (Logged.TryGetValue(key, out float logged) && now - logged < LogAgainAfter) return;
            // Pruning runs only above 200 entries and removes only expired ones, so the dictionary
            // can stay larger while every entry is recent.
            if (Logged.Count > 200)
                foreach (string stale in Logged.Where(each => now - each.Value >= LogAgainAfter).Select(each => each.Key).ToList())
                    Logged.Remove(stale);
            // Set only when the line is written, so a held-back repeat does not push its window
            // further out.
            Logged[key] = now;

            // A logging failure is swallowed, so explaining a shortfall never throws to its
            // caller.
            try
            {
                user.Log.LogInfo(line);
            }
            catch (Exception)
            {
            }
        }
    }
}
