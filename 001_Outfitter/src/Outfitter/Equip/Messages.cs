/*
 * Turns an equip plan or result into what the player reads: the questions asked before equipping
 * and the summary said afterwards. MissingList gathers a ListQuestion whose items and trailing
 * notes can feed a dialog or, through Text, one block of text. Line and Few condense an
 * EquipResult into a single sentence, and Show puts that sentence on screen. With the detailed
 * setting, Show also says and logs each missing item and refusal. Item names come from NameOf,
 * which uses the game's localized name when the game knows the prefab.
 */
using System;
using System.Collections.Generic;
using ItemData = ItemDrop.ItemData;
using DrareVex.Kit;
using Outfitter.Loadouts;

namespace Outfitter.Equip
{
    // What a question about a loadout would say, gathered before the modal opens so the
    // same lines serve the dialog and the text.
    internal sealed class ListQuestion
    {
        internal const string Bullet = "•";
        internal string Heading = string.Empty;
        internal readonly List<ListedItem> Items = new List<ListedItem>();
        /// <summary>
        /// How many missing entries were left out once the list was full; MoreLine is null while
        /// this is zero, so Text adds no extra bullet.
        /// </summary>
        internal int More;
        internal readonly List<string> After = new List<string>();
        internal string Prompt = string.Empty;

        internal string MoreLine => More > 0 ? $"{Bullet} and {More} more" : null;

        /// <summary>
        /// Lays the question out as the heading, a blank line, one bullet per item, the optional
        /// "and N more" bullet, a blank line, the After notes and then the prompt with no trailing
        /// newline.
        /// </summary>
        internal string Text()
        {
            var text = new System.Text.StringBuilder();
            text.Append(Heading).Append("\n\n");
            foreach (var item in Items) text.Append(Bullet).Append(' ').Append(item.Line(true)).Append('\n');
            if (MoreLine != null) text.Append(MoreLine).Append('\n');
            text.Append('\n');
            foreach (var line in After) text.Append(line).Append('\n');
            text.Append(Prompt);
            return text.ToString();
        }
    }

    internal sealed class ListedItem
    {
        internal string Name = string.Empty;
        internal int Count;
        // The item's template, so the list can show its icon.
        internal ItemData Template;
        internal string Why = string.Empty;
        /// <summary>
        /// With the name, the count is shown only above one ("Bread x3: why" but "Bread: why");
        /// without the name, the count is always shown ("x1: why").
        /// </summary>
        internal string Line(bool withName) => withName ? $"{Name}{(Count > 1 ? " x" + Count : string.Empty)}: {Why}" : $"x{Count}: {Why}";
    }

    // What the mod says about equipping: one line, and with the detailed setting a line
    // per missing item and refusal as well, also written to the log.
    internal static class Messages
    {
        // Beyond this the dialog stops growing and says how many more there are.
        internal const int MissingListed = 40;

        /// <summary>
        /// Falls back to the raw token when no localization instance exists yet, so names still
        /// come out before the game's text is loaded.
        /// </summary>
        internal static Func<string, string> Localize = token => Localization.instance != null ? Localization.instance.Localize(token) : token;

        // A line item by its display name, plus its level when one matters to put it on.
        internal static string NameOf(LoadoutItem item)
        {
            if (item.Food is FoodRule rule) return "Food: " + rule.Describe(FoodName);
            var template = Codes.Template(item.Prefab);
            if (template == null) return Text.Plain(item.Prefab, 64);

            var name = Localize(template.m_shared.m_name);
            // Quality is added only for an item that has levels and doesn't stack; a stackable
            // levelled item shows its bare name.
            return template.m_shared.m_maxQuality <= 1 || !Matching.Single(template)
                ? name
                : $"{name} (quality {item.Quality})";
        }

        // A food by the game's own display name, or its plain prefab name when the game
        // doesn't know it.
        internal static string FoodName(string prefab)
        {
            var template = Codes.Template(prefab);
            return template == null ? Text.Plain(prefab, 64) : Localize(template.m_shared.m_name);
        }

        internal static string Line(EquipRequest request, EquipResult result)
        {
            var name = request.Loadout != null ? request.Loadout.Name : "the loadout";
            // A cancelled equip reports only why it was cancelled and skips every count below.
            if (result.Cancelled) return $"{name}: not put on, {result.WhyCancelled}.";

            var parts = new List<string>();
            if (result.Fetched > 0) parts.Add($"{result.Fetched} from chests");
            if (result.PutAway > 0) parts.Add($"{result.PutAway} put away");
            var missing = 0;
            // Missing is summed in units across entries. Two entries short by 2 and 1 give "3
            // missing (A x2: why; B: why)", while Few's "more" counts entries.
            foreach (var lacking in result.Missing) missing += lacking.Count;
            if (missing > 0) parts.Add($"{missing} missing ({Few(result.Missing, 2)})");
            if (result.StayedWithHim.Count > 0) parts.Add($"{result.StayedWithHim.Count} stayed with you (no chest took them)");
            if (result.NotPutOn.Count > 0) parts.Add($"{result.NotPutOn.Count} not put on");
            if (result.ChestsInUse > 0) parts.Add($"{result.ChestsInUse} chest{(result.ChestsInUse == 1 ? " was" : "s were")} in use");
            if (result.ChestsNoAnswer > 0) parts.Add($"{result.ChestsNoAnswer} chest{(result.ChestsNoAnswer == 1 ? string.Empty : "s")} didn't answer");

            // With no counts to report, the line reads just "<name> on."
            return parts.Count == 0 ? $"{name} on." : $"{name} on: " + string.Join(", ", parts) + ".";
        }

        internal static string Few(List<MissingItem> missing, int show)
        {
            var parts = new List<string>();
            for (var index = 0; index < missing.Count && index < show; index++)
                parts.Add(NameOf(missing[index].Item) + (missing[index].Count > 1 ? " x" + missing[index].Count : string.Empty) + ": " + missing[index].Why);
            // With five entries and show = 2, the first two are listed and then "and 3 more".
            if (missing.Count > show) parts.Add($"and {missing.Count - show} more");
            return string.Join("; ", parts);
        }

        internal static string MissingWords(EquipPlan plan, int show)
        {
            var listed = new List<MissingItem>();
            foreach (var want in plan.Wants)
                if (want.Missing > 0) listed.Add(new MissingItem { Item = want.First, Count = want.Missing, Why = want.Why });
            return listed.Count == 0 ? "nothing is missing" : "missing " + Few(listed, show);
        }

        internal static string MissingQuestion(Loadout loadout, EquipPlan plan, EquipMode mode)
            => MissingList(loadout, plan, mode).Text();

        internal static ListQuestion MissingList(Loadout loadout, EquipPlan plan, EquipMode mode)
        {
            var missing = new ListQuestion { Heading = $"Some of {loadout.Name} isn't in the chests nearby:" };
            var putAway = plan.Aways.Count;
            foreach (var want in plan.Wants)
            {
                if (want.Missing <= 0) continue;
                // Once 40 items are listed, later shortfalls only raise More, so the dialog stops
                // growing.
                if (missing.Items.Count == MissingListed) { missing.More++; continue; }
                missing.Items.Add(new ListedItem { Name = NameOf(want.First), Count = want.Missing, Why = want.Why ?? "none nearby", Template = want.Template });
            }

            // The put-away note appears only when fully replacing, because that mode is where what
            // you carry goes into the chests.
            if (mode == EquipMode.FullyReplace && putAway > 0)
                missing.After.Add($"{Stacks(plan, putAway)} of what you carry go{(putAway == 1 ? "es" : string.Empty)} into the chests (what none has room for stays with you).");
            if (plan.CellsShort > 0) missing.After.Add($"Your inventory is {plan.CellsShort} cell{(plan.CellsShort == 1 ? string.Empty : "s")} short of room for all of it.");

            missing.Prompt = "Equip what's here?";
            return missing;
        }

        /// <summary>
        /// Called when nothing is missing: the question states how many items are fetched and how
        /// many of yours go away.
        /// </summary>
        internal static string ConfirmQuestion(Loadout loadout, EquipPlan plan)
        {
            var putAway = plan.Aways.Count;
            var fetched = plan.FetchCount;
            return $"Put {loadout.Name} on? {fetched} item{(fetched == 1 ? " comes" : "s come")} from chests, "
                + Stacks(plan, putAway) + " of yours go" + (putAway == 1 ? "es" : string.Empty) + " away.";
        }

        static string Stacks(EquipPlan plan, int count)
        {
            // The noun is "item" only when every entry going away is a single piece; with nothing
            // going away it is also "item".
            var noun = plan.Aways.TrueForAll(goes => Matching.Single(goes.Item)) ? "item" : "stack";
            return count == 1 ? "1 " + noun : $"{count} {noun}s";
        }

        internal static void Show(EquipResult result)
        {
            // Nothing is said without a local player or with an empty result line.
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(result.Line)) return;

            Say.TopLeft(result.Line, false);
            // With any setting other than detailed, only the one summary line is shown and nothing
            // is logged.
            if (Settings.Result.Value != ResultMessage.Detailed) return;

            // Detailed: every missing item and every refusal said aloud too, and logged.
            Module.Log.LogInfo(result.Line);
            foreach (var missing in result.Missing)
            {
                var line = "Missing: " + NameOf(missing.Item) + (missing.Count > 1 ? " x" + missing.Count : string.Empty) + " (" + missing.Why + ").";
                Say.TopLeft(line, false);
                Module.Log.LogInfo(line);
            }
            foreach (var why in result.NotPutOn)
            {
                Say.TopLeft("Not put on: " + why, false);
                Module.Log.LogInfo("Not put on: " + why);
            }
        }
    }
}
