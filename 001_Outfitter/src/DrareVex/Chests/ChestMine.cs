/*
 * Reads and judges the ownership marks kept on each chest's networked ZDO: the marking player's id
 * as a long under Key and a display name as a string under NameKey. MarkOf and MarkerName read
 * those values. IsMine, MarkedByOther and IsPersonal decide from MarkOf and, where needed, the
 * building's creator. Whose and Plain turn the stored name into a short possessive label. Kinds
 * and CreatorOf are replaceable delegates, and IsPersonal also takes its own creator lookup, so
 * callers can swap either source.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// Chests a player has marked as theirs, or built for themselves, and the names players give
    /// their own chests.
    /// </summary>
    internal static class ChestMine
    {
        /// <summary>
        /// ZDO key holding the marking player's id; 0, the read default, means the chest is
        /// unmarked.
        /// </summary>
        internal const string Key = "modprojects.drarevex.mine";

        // A name someone gave their own chest, used in place of "someone else's".
        internal const string NameKey = "modprojects.drarevex.minename";

        // The longest name kept once it has been cleaned.
        internal const int NameLength = 40;

        // Where the current kinds of personal chest come from; unset means the defaults.
        internal static Func<PersonalKinds> KindsFrom;

        /// <summary>
        /// Calls KindsFrom on every read, so a new answer from the source shows up on the next
        /// read; no source, or one that throws, gives Default.
        /// </summary>
        internal static PersonalKinds Kinds
        {
            get
            {
                // Copying to a local means a reassignment after the null check can't leave a null
                // delegate to call.
                var f = KindsFrom;
                if (f == null)
                {
                    return PersonalKinds.Default;
                }

                try
                {
                    return f();
                }
                catch (Exception)
                {
                    // A source that cannot be read falls back to the defaults.
                    return PersonalKinds.Default;
                }
            }
        }

        /// <summary>The player id the chest is marked with, or 0 when it is unmarked or not
        /// loaded.</summary>
        internal static long MarkOf(Container chest)
        {
            var netView = chest != null ? ChestHooks.NetView(chest) : null;
            // A chest with no valid net view reads as unmarked, so it is never mine and never
            // someone else's.
            if (netView == null || !netView.IsValid())
            {
                return 0;
            }
            return netView.GetZDO().GetLong(Key, 0);
        }

        internal static string MarkerName(Container chest)
        {
            var netView = chest != null ? ChestHooks.NetView(chest) : null;
            if (netView == null || !netView.IsValid())
            {
                return string.Empty;
            }
            // An unnamed chest gives an empty string, which Whose turns into the "someone else's"
            // fallback.
            return netView.GetZDO().GetString(NameKey, "");
        }

        /// <summary>Marked by this player.</summary>
        internal static bool IsMine(Container chest, long playerId)
        {
            // The zero check stops an unmarked chest (mark 0) from counting as mine for player id
            // 0.
            return playerId != 0 && MarkOf(chest) == playerId;
        }

        /// <summary>Marked by somebody else.</summary>
        internal static bool MarkedByOther(Container chest, long playerId)
        {
            long mark = MarkOf(chest);
            // Unmarked chests never count as someone else's; for player id 0 every marked chest
            // does.
            return mark != 0 && mark != playerId;
        }

        /// <summary>Whether the chest counts as this player's own under the given kinds: never
        /// when someone else marked it; always when they marked it themselves and marks count;
        /// otherwise only when they built it, and for game chests only when it is private.</summary>
        internal static bool IsPersonal(Container chest, long me, PersonalKinds kinds,
            Func<Container, long> creatorOf = null)
        {
            if (chest == null || me == 0)
            {
                return false;
            }

            // With Default kinds, an unmarked chest built by me counts only if it is Private; the
            // same chest set public does not.
            long mark = MarkOf(chest);
            if (mark != 0 && mark != me)
            {
                return false;
            }

            if (kinds.Marked && mark == me)
            {
                return true;
            }
            // When neither built nor game chests count, the creator lookup is skipped.
            if (!kinds.Built && !kinds.GameChests)
            {
                return false;
            }

            // A given creatorOf takes the place of the CreatorOf field for this call only.
            long creator = (creatorOf ?? CreatorOf)(chest);
            if (creator != me)
            {
                return false;
            }

            // Reaching here with Built false means GameChests is set, so the privacy setting
            // decides.
            return kinds.Built || chest.m_privacy == Container.PrivacySetting.Private;
        }

        /// <summary>The personal chests first, then the rest, each in their given order.</summary>
        internal static List<Container> PersonalFirst(IEnumerable<Container> chests,
            Func<Container, bool> personal)
        {
            // A stable split that calls personal once per chest: [A, b, C, d] with A and C
            // personal gives [A, C, b, d].
            var own = new List<Container>();
            var rest = new List<Container>();
            foreach (var chest in chests)
            {
                (personal(chest) ? own : rest).Add(chest);
            }
            // The own list becomes the result, with the rest appended after it.
            own.AddRange(rest);
            return own;
        }

        /// <summary>The chest's name as a possessive, or "someone else's" when nobody gave it
        /// one.</summary>
        internal static string Whose(Container chest, bool capital = true)
        {
            // A name of "Ann" gives "Ann's"; a name made only of dropped symbols cleans to empty
            // and falls back.
            var name = Plain(MarkerName(chest));
            return name.Length > 0 ? name + "'s" : capital ? "Someone else's" : "someone else's";
        }

        /// <summary>Keeps letters, digits, spaces and a few punctuation marks, trimmed and cut to
        /// NameLength.</summary>
        internal static string Plain(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            var kept = new StringBuilder(name.Length);
            foreach (var c in name)
            {
                // Filtering happens before trimming, so "  <b>Bo</b> " keeps "  bBob " and trims
                // to "bBob".
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '-' || c == '_' || c == '.')
                {
                    kept.Append(c);
                }
            }
            var plain = kept.ToString().Trim();
            // The cut comes after the trim, so a cut at 40 characters can still end in a space; 45
            // letters keep the first 40.
            return plain.Length <= NameLength ? plain : plain.Substring(0, NameLength);
        }

        /// <summary>Who built the piece holding the chest, or 0 when it is not a piece.</summary>
        internal static Func<Container, long> CreatorOf = chest =>
        {
            // Unity's lookup checks the chest's own object and then its parents.
            var piece = chest.GetComponentInParent<Piece>();
            return piece != null ? piece.GetCreator() : 0;
        };
    }

    /// <summary>What counts as a player's own chest: game chests they built and set private,
    /// chests they marked, and any chest they built.</summary>
    internal readonly struct PersonalKinds
    {
        internal readonly bool GameChests;
        internal readonly bool Marked;
        internal readonly bool Built;

        internal PersonalKinds(bool gameChests, bool marked, bool built)
        {
            GameChests = gameChests;
            Marked = marked;
            Built = built;
        }

        internal static PersonalKinds Default => new PersonalKinds(true, true, false);
    }
}
