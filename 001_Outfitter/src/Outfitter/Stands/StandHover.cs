using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Outfitter.Equip;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Stands
{
    // Builds what's written in hover: the stand's loadout, whose it is, which key does what here,
    // and what the stand lacks or shows that the wearer doesn't have on.
    internal static class StandHover
    {
        // Built every frame the mouse rests on a stand; kept for a few tenths of a second so it is
        // built once instead of each time the screen is drawn.
        private sealed class Lines
        {
            internal string Text;
            internal float Until;
        }

        private const float Keep = 0.3f;
        private static readonly Dictionary<object, Lines> Made = new Dictionary<object, Lines>();

        // The game's hover text with this mod's lines added, and the stand's own title in place
        // of the name of the thing at it.
        internal static string Add(IStand stand, string text, string shownName = null, Switch slot = null)
        {
            if (stand == null || !stand.Valid)
            {
                return text;
            }

            float now = Stands.Clock();
            Lines lines;
            if (!Made.TryGetValue(stand.Key, out lines) || now > lines.Until)
            {
                if (Made.Count > 64)
                {
                    Made.Clear();
                }

                Made[stand.Key] = lines = new Lines { Text = Make(stand), Until = now + Keep };
            }

            text = Renamed(stand, text, shownName, slot);
            return lines.Text.Length == 0 ? text : text + lines.Text;
        }

        // A title put on the stand replaces the stand's name in the hover: the name shown for the
        // slot is tried first, then the game's name of the stand.
        private static string Renamed(IStand stand, string text, string shownName, Switch slot)
        {
            if (!StandSettings.ShowName.Value || string.IsNullOrEmpty(text))
            {
                return text;
            }

            string title = StandTitle.Read(stand);
            if (title.Length == 0)
            {
                return text;
            }

            if (shownName == null && slot != null && Localization.instance != null
                && !string.IsNullOrEmpty(slot.m_hoverText))
            {
                shownName = Localization.instance.Localize(slot.m_hoverText);
            }

            return Swapped(text, shownName, title)
                ?? Swapped(text, Stands.GameName(stand), title) ?? text;
        }

        // The text with the first occurrence of the name replaced, or null where the name is
        // empty or not in it.
        private static string Swapped(string text, string name, string own)
        {
            int at = string.IsNullOrEmpty(name) ? -1 : text.IndexOf(name, StringComparison.Ordinal);
            return at < 0 ? null
                : text.Substring(0, at) + own + text.Substring(at + name.Length);
        }

        // This mod's lines for one stand. Built fresh and cached by Add().
        internal static string Make(IStand stand)
        {
            StringBuilder text = new StringBuilder();
            StandMark mark = StandMark.Read(stand);
            bool blocked = StandPersonal.Blocks(stand);

            if (!mark.Marked)
            {
                Personal(stand, text);
                if (StandSettings.HoverEveryStand.Value)
                {
                    if (StandSettings.SaveKey.Value.MainKey != KeyCode.None && !blocked
                        && stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false))
                    {
                        text.Append("\n[<color=yellow><b>" + StandInput.Text(StandSettings.SaveKey.Value)
                            + "</b></color>] Save what you carry and wear to it");
                    }
                }

                return text.ToString();
            }

            Loadout on = StandLoadouts.Of(mark, Stands.Me(), out bool mine);
            string name = on != null ? on.Name : mark.Name;
            if (StandSettings.HoverName.Value)
            {
                string whose = mine ? string.Empty
                    : (mark.ByName.Length > 0 ? " (" + mark.ByName + "'s)" : " (another player's)");
                text.Append("\n<color=orange>Loadout: " + name + "</color>" + whose);
            }

            Personal(stand, text);

            IWearer wearer = Outfit.WearerOf();
            if (on == null || wearer == null
                || (!mine && StandSettings.Others.Value == OthersStands.LeaveThemAlone)
                || blocked
                || !stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false))
            {
                Shown(stand, text, new HashSet<string>());
                return text.ToString();
            }

            if (on.Items.Count == 0)
            {
                if (StandSettings.HoverKeys.Value)
                {
                    text.Append("\nEmpty: fill it in Outfitter's window ("
                        + StandInput.Text(Settings.WindowKey.Value) + ")");
                }
                return text.ToString();
            }

            EquipRules rules = StandJob.Rules();
            List<StandPiece> pieces = StandPlan.Pieces(on, stand);
            if (StandSettings.HoverKeys.Value)
            {
                if (StandSettings.EquipKey.Value.MainKey != KeyCode.None)
                {
                    bool back = StandPlan.Decide(stand, wearer, pieces, rules) == StandAction.HangBack;
                    text.Append("\n[<color=yellow><b>" + StandInput.Text(StandSettings.EquipKey.Value)
                        + "</b></color>] " + (back ? "Hang it back" : "Put it on"));
                }
            }

            // What this stand is missing for the wearer, by item name, at most three. The names
            // named here are left out of Shown below.
            HashSet<string> named = new HashSet<string>();
            if (StandSettings.HoverLacks.Value)
            {
                List<StandPiece> notOnHere = StandPlan.Lacks(stand, wearer, pieces, rules);
                for (int i = 0; i < notOnHere.Count && i < 3; i++)
                {
                    named.Add(Messages.NameOf(notOnHere[i].Item));
                }

                if (notOnHere.Count > 0)
                {
                    List<string> shown = new List<string>();
                    for (int i = 0; i < notOnHere.Count && i < 3; i++)
                    {
                        shown.Add(Messages.NameOf(notOnHere[i].Item));
                    }

                    if (notOnHere.Count > 3)
                    {
                        shown.Add(string.Format("and {0} more", notOnHere.Count - 3));
                    }

                    text.Append("\nNot here: " + string.Join(", ", shown));
                }
            }

            Shown(stand, text, named);
            return text.ToString();
        }

        // The personal mark on the stand, named when it is someone else's.
        private static void Personal(IStand stand, StringBuilder text)
        {
            if (!StandSettings.HoverPersonal.Value)
            {
                return;
            }

            (long who, string name) = StandPersonal.Read(stand);
            if (who == 0)
            {
                return;
            }

            text.Append(who == Stands.Me() ? "\nPersonal: yours"
                : "\nPersonal: " + (name.Length > 0 ? name + "'s" : "another player's"));
        }

        // What the stand shows that the wearer doesn't have on, in key order, up to three;
        // "notHere" holds the names the "Not here" line has already named.
        private static void Shown(IStand stand, StringBuilder text, HashSet<string> notHere)
        {
            Dictionary<int, LoadoutItem> missing = StandShow.Missing(stand);
            if (missing.Count == 0)
            {
                return;
            }

            List<int> order = new List<int>();
            foreach (KeyValuePair<int, LoadoutItem> kept in missing)
            {
                if (!notHere.Contains(Messages.NameOf(kept.Value)))
                {
                    order.Add(kept.Key);
                }
            }

            if (order.Count == 0)
            {
                return;
            }

            order.Sort();
            List<string> shown = new List<string>();
            for (int i = 0; i < order.Count && i < 3; i++)
            {
                shown.Add(Messages.NameOf(missing[order[i]]));
            }

            if (order.Count > 3)
            {
                shown.Add(string.Format("and {0} more", order.Count - 3));
            }

            text.Append("\nShown, not on it: " + string.Join(", ", shown));
        }

        // Drops what's remembered of the stands.
        internal static void Forget()
        {
            Made.Clear();
        }
    }
}
