/*
 * Carries out the player's edits to armour stands: which loadout a stand is marked with, the
 * stand's shown name, and whether it is someone's personal stand. Each public action follows the
 * same order: Ready checks that the feature is on, the stand is valid and the stand may be used;
 * then rule checks and any yes/no question; then StandJob.Claim to get ownership; and only inside
 * that callback are the stands re-checked with Held, Usable and StillSeen and then changed. Every
 * change ends in Finish, which sends each touched stand and asks StandClaims to hold it. Assign
 * picks among Move, Swap, Replace and Mark according to what the target stand holds and whether
 * the loadout already sits on another stand nearby.
 */
using System;
using System.Collections.Generic;
using Outfitter.Equip;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Stands
{
    /// <summary>
    /// Changing what's on the stands: which loadout is on what (put it on,
    /// take it off, move it between stands, swap two), the name on a stand,
    /// whether a stand is personal. Every action first checks who may change
    /// what, asks about anything that needs an answer, then claims the
    /// stands and only then changes them.
    /// </summary>
    internal static class StandEdits
    {
        /// <summary>
        /// One row of the stand listing that Near builds: a snapshot taken when the list was made,
        /// so the stand may have changed by the time a row is used.
        /// </summary>
        internal sealed class Listed
        {
            /// <summary>
            /// The stand itself; Near adds only valid stands, but it can become invalid later.
            /// </summary>
            internal IStand Stand;
            internal string Name;
            /// <summary>
            /// Straight-line distance from the point passed to Near.
            /// </summary>
            internal float Distance;
            /// <summary>
            /// The loadout mark as read when the row was built; Marked is false on an unmarked
            /// stand.
            /// </summary>
            internal StandMark Mark;
            internal Loadout Loadout; // the loadout the mark names; null: none found
            internal bool Mine;       // the loadout was found and the mark is ours
            internal bool Usable;     // we may use this stand
            internal long Personal;    // whose personal stand it is (0: an ordinary stand)
            internal string PersonalName = string.Empty;
            internal bool Blocked;     // another player's personal stand
        }

        // The stands within the listing range.
        internal static List<Listed> Near(Vector3 at)
        {
            // Built fresh on every call; nothing is cached between calls.
            List<Listed> listed = new List<Listed>();
            long me = Stands.Me();
            // When the setting is OnlyOnesIBuilt, Usable also excludes stands this player didn't
            // build.
            bool onlyMine = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
            foreach (IStand stand in Stands.Nearby(at, StandSettings.ListRange.Value))
            {
                // Nearby may yield null or destroyed stands; these are skipped and never listed.
                if (stand == null || !stand.Valid)
                {
                    continue;
                }
                StandMark mark = StandMark.Read(stand);
                bool mine = false;
                // The loadout is only looked up for a marked stand, so an unmarked stand gets a
                // null Loadout and Mine stays false.
                Loadout loadout = mark.Marked ? StandLoadouts.Of(mark, me, out mine) : null;
                // Item1 is the personal owner's id, where 0 means an ordinary stand; Item2 is that
                // owner's shown name.
                var personal = StandPersonal.Read(stand);
                long whose = personal.Item1;
                string whoseName = personal.Item2;
                // Mine needs both the lookup's flag and a mark made by us, so a loadout found
                // through someone else's mark is never counted as ours.
                listed.Add(new Listed
                {
                    Stand = stand,
                    Name = StandTitle.Shown(stand, Stands.GameName(stand)),
                    Distance = Vector3.Distance(at, stand.Position),
                    Mark = mark,
                    Loadout = loadout,
                    Mine = mine && mark.By == me,
                    Usable = stand.MayUse(onlyMine),
                    Personal = whose,
                    PersonalName = whoseName,
                    Blocked = whose != 0 && whose != me
                });
            }
            return listed;
        }

        // A stand near `at' that we marked with this loadout: one we may use
        // (and that isn't someone else's personal one) first, else, unless
        // usableOnly, any of them; null when there is none.
        internal static IStand StandOf(Loadout loadout, Vector3 at, IStand except = null, bool usableOnly = false)
        {
            // A null loadout has no stand, so no search is made.
            if (loadout == null)
            {
                return null;
            }

            long me = Stands.Me();
            // The first matching stand we may not use is kept as a fallback, so a usable match
            // found later in the scan still wins.
            IStand unusable = null;
            foreach (IStand stand in Stands.Nearby(at, StandSettings.ListRange.Value))
            {
                // Keys are compared rather than references, so a different IStand object for the
                // excepted stand is skipped as well.
                if (stand == null || !stand.Valid || (except != null && stand.Key == except.Key))
                {
                    continue;
                }
                StandMark mark = StandMark.Read(stand);
                // Only marks we made for this exact loadout id count; another player's mark with
                // the same id is ignored.
                if (mark.Marked && mark.Id == loadout.Id && mark.By == me)
                {
                    // The first usable match that isn't another player's personal stand is
                    // returned right away.
                    if (StandJob.StillMayUse(stand) && !StandPersonal.Blocks(stand))
                    {
                        return stand;
                    }
                    if (!usableOnly)
                    {
                        // The ??= keeps the first unusable match, not the last.
                        unusable = unusable ?? stand;
                    }
                }
            }
            // Null when nothing matched, or when only unusable matches were found and usableOnly
            // was set.
            return unusable;
        }

        /// <summary>
        /// Opens a name prompt prefilled with the current title and the game's name; the answer
        /// goes to Rename, which repeats the checks because the prompt can stay open while things
        /// change.
        /// </summary>
        internal static void AskRename(IStand stand)
        {
            IWearer wearer;
            // Checked now so the prompt isn't shown at all when the answer could not be used.
            if (!Ready(stand, out wearer) || !MayRename(stand))
            {
                return;
            }
            StandJob.AskName(stand, "Name this armour stand", StandTitle.Read(stand), Stands.GameName(stand), name => Rename(stand, name));
        }

        internal static void Rename(IStand stand, string name)
        {
            IWearer wearer;
            if (!Ready(stand, out wearer) || !MayRename(stand))
            {
                return;
            }

            // The mark is read before the claim so the callback can hand it to StandJob.StillSeen
            // once the stand is held; a stand that changed during the wait is then left alone.
            StandMark seen = StandMark.Read(stand);
            // A null name counts as empty, and the text is reduced to plain text of at most
            // StandTitle.MaxName; an empty result returns the stand to the game's name.
            string plain = Text.Plain(name ?? string.Empty, StandTitle.MaxName);
            // Giving it the name it already has returns before any claim, so no ownership request
            // goes out.
            if (StandTitle.Read(stand) == plain)
            {
                Stands.Say(Already(plain), false);
                return;
            }

            StandJob.Claim(new[] { stand }, delegate(StandClaimResult held)
            {
                // Each check speaks for itself when it fails, so a failure here only needs to
                // return.
                if (!Held(held, stand) || !Usable(stand) || !StandJob.StillSeen(stand, seen))
                {
                    return;
                }
                // Write returning false is taken to mean the name was already in place, and the
                // same message as above is given.
                if (!StandTitle.Write(stand, plain))
                {
                    Stands.Say(Already(plain), false);
                    return;
                }
                Finish(stand);
                // Clearing the hover text makes it show the new name rather than a stale one.
                StandHover.Forget();
                Stands.Say(plain.Length > 0
                    ? "This stand is " + plain + " now."
                    : "This stand has the game's name again.", false);
            });
        }

        // Whose call a stand's name is: the mark's owner's, and only theirs.
        private static bool MayRename(IStand stand)
        {
            // Refused is also checked first by Unassign and Assign, so another player's personal
            // stand is turned away before the mark is looked at.
            if (StandPersonal.Refused(stand))
            {
                return false;
            }
            StandMark mark = StandMark.Read(stand);
            // An unmarked stand may be renamed by anyone who passed Ready; a marked one only by
            // whoever made the mark.
            if (mark.Marked && mark.By != Stands.Me())
            {
                Stands.Say("This stand holds " + Whose(mark) + ": only they can rename it.", true);
                return false;
            }
            return true;
        }

        private static string Already(string plain)
        {
            // An empty name means the game's own name, so the message is worded for that case.
            return plain.Length > 0
                ? "This stand is " + plain + " already."
                : "This stand has the game's name already.";
        }

        internal static void Unassign(IStand stand)
        {
            IWearer wearer;
            // Ready comes first so a disabled feature or a gone stand is reported before the
            // personal-stand refusal.
            if (!Ready(stand, out wearer) || StandPersonal.Refused(stand))
            {
                return;
            }

            StandMark seen = StandMark.Read(stand);
            if (!seen.Marked)
            {
                Stands.Say("This stand holds no loadout.", true);
                return;
            }
            // Only the player who marked the stand may take the mark off, whoever owns the stand.
            if (seen.By != Stands.Me())
            {
                Stands.Say("This stand holds " + Whose(seen) + ": only they can take it off.", true);
                return;
            }

            // Only this one stand is claimed; the loadout itself is not touched.
            StandJob.Claim(new[] { stand }, delegate(StandClaimResult held)
            {
                if (!Held(held, stand) || !Usable(stand) || !StandJob.StillSeen(stand, seen))
                {
                    return;
                }

                // only the mark goes: the gear on the stand and the loadout
                // itself stay as they are.
                StandMark.Clear(stand);
                Finish(stand);
                Stands.Say("An ordinary stand again (" + Named(seen) + " stays in your list).", false);
            });
        }

        internal static void Assign(IStand target, Loadout loadout)
        {
            IWearer wearer;
            // A null loadout returns silently; the other checks give their own messages.
            if (loadout == null || !Ready(target, out wearer) || StandPersonal.Refused(target))
            {
                return;
            }

            long me = Stands.Me();
            StandMark there = StandMark.Read(target);
            // Our own mark for this same loadout is already in place, so nothing needs to change.
            if (there.Marked && there.Id == loadout.Id && there.By == me)
            {
                Stands.Say("This stand holds " + loadout.Name + " already.", true);
                return;
            }
            // Another player's mark can't be replaced here; the message points to the save key as
            // the way to overwrite it.
            if (there.Marked && there.By != me)
            {
                Stands.Say("This stand holds " + Whose(there) + ": only they can change it (or save over it with " + StandInput.Text(StandSettings.SaveKey.Value) + ").", true);
                return;
            }

            // The target is passed as except, so the target itself is never treated as the stand
            // the loadout has to leave.
            IStand from = StandOf(loadout, wearer.Position, target);
            IStand left = null;
            // A match we may not use or that is someone else's personal stand is kept as left: the
            // new mark is still made, but the old stand and its gear stay put, and SayLeft reports
            // it.
            if (from != null && !StandJob.StillMayUse(from) || from != null && StandPersonal.Blocks(from))
            {
                left = from;
                from = null;
            }

            // The target holds one of our own marks for a different loadout, so it has to be
            // swapped or replaced.
            if (there.Marked)
            {
                bool mine;
                // other is null when the old mark's loadout is no longer in our list; mine isn't
                // used here.
                Loadout other = StandLoadouts.Of(there, me, out mine);
                // A swap needs a usable stand for the loadout to leave and the SwapThem setting;
                // otherwise the player is asked about a replace.
                if (from != null && StandSettings.Onto.Value == OntoAnother.SwapThem)
                {
                    Swap(from, target, loadout, other, there);
                    return;
                }

                string oldName = other != null ? other.Name : Named(there);
                string take = other != null
                    ? oldName + "'s gear comes to you; " + oldName + " stays in your list."
                    : oldName + " isn't in your list: whatever of it is on the stand stays there.";
                // Read now, before the question is answered, so Replace can tell whether the old
                // stand changed while the dialog was open.
                StandMark seenFrom = from != null ? StandMark.Read(from) : null;
                Ask(Capital(Called(target, "this stand")) + " holds " + oldName + ". Put " + loadout.Name + " on it instead?\n\n" + take,
                    "Put it on the stand", "Cancel", target,
                    delegate { Replace(target, there, other, loadout, from, seenFrom, left); });
            }
            else if (from != null)
            {
                // The loadout sits on a usable stand nearby, so it is moved off that stand onto
                // the empty target.
                Move(from, target, loadout);
            }
            else
            {
                // The loadout is on no usable stand nearby, so the target only receives a fresh
                // mark.
                Mark(target, there, loadout, left);
            }
        }

        // With a target: the loadout goes onto it. Without one: the
        // loadout comes off its stand near the wearer; none near: a word,
        // and nothing.
        internal static void MoveTo(Loadout loadout, IStand target)
        {
            // A null loadout does nothing and gives no message.
            if (loadout == null)
            {
                return;
            }
            if (target != null)
            {
                Assign(target, loadout);
                return;
            }
            IWearer wearer = Outfit.WearerOf();
            // With no wearer there is nothing to search around, and the not-near message is given.
            IStand near = wearer != null ? StandOf(loadout, wearer.Position) : null;
            if (near == null)
            {
                Stands.Say(loadout.Name + " isn't on a stand near you.", true);
                return;
            }
            // StandOf may return a stand we can't use; it is reported rather than unassigned, with
            // the reason taken from WhyNot.
            if (!StandJob.StillMayUse(near) || StandPersonal.Blocks(near))
            {
                Stands.Say(loadout.Name + " is only on stands you may not use near you (" + Called(near, "its stand") + ": " + WhyNot(near) + ").", true);
                return;
            }
            // Unassign repeats Ready and the mark checks itself before claiming the stand.
            Unassign(near);
        }

        internal static void TogglePersonal(IStand stand)
        {
            IWearer wearer;
            if (!Ready(stand, out wearer))
            {
                return;
            }
            // Null means the toggle is allowed; any other value is the reason to show.
            string why = StandPersonal.WhyNotToggle(stand);
            if (why != null)
            {
                Stands.Say(why, true);
                return;
            }

            StandMark seen = StandMark.Read(stand);
            // The direction is fixed before the claim: a stand that was ordinary (0) becomes ours,
            // and any personal stand becomes ordinary.
            long was = StandPersonal.Read(stand).Item1;
            bool on = was == 0;

            StandJob.Claim(new[] { stand }, delegate(StandClaimResult held)
            {
                if (!Held(held, stand) || !Usable(stand) ||
                    !StandJob.StillSeen(stand, seen))
                {
                    return;
                }
                // StillSeen only covers the mark, so the personal owner is compared as well; if
                // another player made it personal during the wait, nothing is written.
                if (StandPersonal.Read(stand).Item1 != was)
                {
                    Stands.Say("This stand changed meanwhile: nothing changed. Point at it to see it now.", true);
                    return;
                }
                if (on)
                {
                    StandPersonal.Write(stand, Stands.Me(), Stands.MyName());
                }
                else
                {
                    StandPersonal.Clear(stand);
                }
                Finish(stand);
                // the hover line says what the stand is now, not what it was
                StandHover.Forget();
                Stands.Say(on
                    ? Capital(Called(stand, "this stand")) + " is your personal stand now: other players' Outfitter keys and buttons leave it alone."
                    : Capital(Called(stand, "this stand")) + " isn't personal any more.", false);
            });
        }

        private static void Mark(IStand target, StandMark seen, Loadout loadout, IStand left)
        {
            // Only the target is claimed; any left stand stays as it is and is only mentioned.
            StandJob.Claim(new[] { target }, delegate(StandClaimResult held)
            {
                if (!Held(held, target) || !Usable(target) || !StandJob.StillSeen(target, seen))
                {
                    return;
                }
                // The new mark records our id and our shown name, which Whose later shows to other
                // players.
                StandMark.Write(target, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
                // Runs after the mark is written, like every other write that ends in Finish.
                StandPersonal.Become(target);
                Finish(target);
                Stands.Say(loadout.Name + " is on " + Called(target, "this stand") + " now: hang it back there with " + StandInput.Text(StandSettings.EquipKey.Value) + ".", false);
                SayLeft(loadout, left);
            });
        }

        private static void Move(IStand from, IStand to, Loadout loadout)
        {
            // Both marks are read before the claim, so a change on either stand during the wait
            // cancels the whole move.
            StandMark seenFrom = StandMark.Read(from);
            StandMark seenTo = StandMark.Read(to);
            StandJob.Claim(new[] { from, to }, delegate(StandClaimResult held)
            {
                // Both stands must be held and usable; if either fails, neither stand is changed.
                if (!Held(held, from) || !Held(held, to) || !Usable(from) || !Usable(to)
                    || !StandJob.StillSeen(from, seenFrom) || !StandJob.StillSeen(to, seenTo))
                {
                    return;
                }

                int movedPieces = 0;
                int staying = 0;
                // With MoveGear off, only the mark moves and the gear stays on the old stand.
                if (StandSettings.MoveGear.Value)
                {
                    GearAcross(from, to, loadout, out movedPieces, out staying);
                }
                // The old mark is cleared after the gear has gone across, and only then is the new
                // one written.
                StandMark.Clear(from);
                StandMark.Write(to, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
                StandPersonal.Become(to);
                Finish(from, to);

                // For example, 3 pieces moving and 1 blocked gives ", 3 pieces along" here, then a
                // second message about the 1 piece left behind.
                string along = movedPieces > 0 ? ", " + StandJob.Pieces(movedPieces) + " along" : string.Empty;
                Stands.Say(loadout.Name + " moved to " + Called(to, "the new stand") + along + ".", false);
                if (staying > 0)
                {
                    Stands.Say(Capital(StandJob.Pieces(staying)) + " of it stayed on " + Called(from, "the old stand") + ": " + (staying == 1 ? "its place" : "their places") + " on " + Called(to, "the new stand") + " " + (staying == 1 ? "is" : "are") + " taken.", false);
                }
            });
        }

        // The loadout moves from its stand onto the picked one, and the
        // picked stand's loadout goes to the stand it left.
        private static void Swap(IStand from, IStand to, Loadout loadout, Loadout other, StandMark otherMark)
        {
            // The target's mark was read by Assign as otherMark, which serves as the target's seen
            // mark here.
            StandMark seenFrom = StandMark.Read(from);
            StandJob.Claim(new[] { from, to }, delegate(StandClaimResult held)
            {
                if (!Held(held, from) || !Held(held, to) || !Usable(from) || !Usable(to) ||
                    !StandJob.StillSeen(from, seenFrom) || !StandJob.StillSeen(to, otherMark))
                {
                    return;
                }
                IWearer wearer = Outfit.WearerOf();
                // The wearer's inventory holds the other loadout's gear in transit, so no swap
                // happens without an available wearer.
                if (wearer == null || wearer.Unavailable)
                {
                    return;
                }

                string oldName = other != null ? other.Name : Named(otherMark);

                List<Moved> back = null;
                int takenBack = 0;
                int movedPieces = 0;
                int stayed = 0;
                if (StandSettings.MoveGear.Value)
                {
                    // the other loadout's gear comes off the picked stand
                    // first, all or nothing, then goes onto the stand the
                    // loadout left.
                    List<int> want = new List<int>(StandPlan.OnStand(to,
                        StandPlan.Pieces(other, to), StandJob.Rules()).Keys);
                    int tookBack, couldnt;
                    // TakeAll returns null when not everything fits; tookBack then gives the count
                    // the message uses.
                    back = StandMoves.TakeAll(to, wearer.Inventory, want, out tookBack, out couldnt);
                    if (back == null)
                    {
                        // The stand is sent even though the swap is called off, presumably because
                        // TakeAll may have touched its state; no mark is changed.
                        to.Send();
                        Stands.Say("No room in your inventory for " + oldName + "'s " + StandJob.Pieces(tookBack) + ", to swap the stands: make room, then try again.", true);
                        return;
                    }
                    // The moving loadout's gear goes across only after the picked stand has been
                    // emptied, so its slots are free.
                    GearAcross(from, to, loadout, out movedPieces, out stayed);
                    foreach (Moved piece in back)
                    {
                        // Pieces that can't go onto the stand that was left stay in the inventory
                        // and are counted in oldBack below.
                        if (StandMoves.PutBack(from, piece, wearer))
                        {
                            takenBack++;
                        }
                    }
                }

                // If the other loadout isn't in our list, a bare Loadout carrying just the mark's
                // id and name is used, so the mark itself still moves across.
                StandMark.Write(from, StandMark.For(
                    other ?? Clone(otherMark),
                    Stands.Me(), Stands.MyName()));
                StandMark.Write(to, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
                StandPersonal.Become(from);
                StandPersonal.Become(to);
                Finish(from, to);

                string wherePicked = Called(to, "the stand you picked");
                string whereLeft = Called(from, "the stand " + loadout.Name + " left");
                Stands.Say("Swapped: " + loadout.Name + " on " + wherePicked + ", " + oldName + " on " + whereLeft + ".", false);
                if (stayed > 0)
                {
                    Stands.Say(Capital(StandJob.Pieces(stayed)) + " of " + loadout.Name + " stayed on " + whereLeft + ": " + (stayed == 1 ? "its place" : "their places") + " on " + wherePicked + " " + (stayed == 1 ? "is" : "are") + " taken.", false);
                }
                // For example, 4 pieces taken into the inventory and 3 put back gives 1 piece that
                // stayed with the wearer.
                int oldBack = back != null ? back.Count - takenBack : 0;
                if (oldBack > 0)
                {
                    Stands.Say(Capital(StandJob.Pieces(oldBack)) + " of " + oldName + " stayed with you: " + (oldBack == 1 ? "its place" : "their places") + " on " + whereLeft + " " + (oldBack == 1 ? "is" : "are") + " taken.", false);
                }
                // With MoveGear on, gear only comes back for a loadout in our list, so for one
                // that isn't, its gear stayed on the picked stand.
                if (other == null && StandSettings.MoveGear.Value)
                {
                    Stands.Say(oldName + " isn't in your list: whatever of it was on " + wherePicked + " stayed there.", false);
                }
            });
        }

        private static void Replace(IStand target, StandMark seen, Loadout other, Loadout loadout, IStand from, StandMark seenFrom, IStand left)
        {
            // The target goes first; the old stand is added only when the loadout is leaving a
            // usable stand.
            List<IStand> both = new List<IStand> { target };
            if (from != null)
            {
                both.Add(from);
            }
            StandJob.Claim(both, delegate(StandClaimResult held)
            {
                // The old stand is checked only when there is one; the target is always checked.
                if (!Held(held, target) || !Usable(target) || !StandJob.StillSeen(target, seen) ||
                    from != null && (!Held(held, from) || !Usable(from) || !StandJob.StillSeen(from, seenFrom)))
                {
                    return;
                }
                IWearer wearer = Outfit.WearerOf();
                if (wearer == null || wearer.Unavailable)
                {
                    return;
                }

                string oldName = other != null ? other.Name : Named(seen);

                // the old loadout's gear comes to the wearer first: all or
                // nothing.
                int broughtBack = 0;
                // Gear is only taken back for a loadout in our list, because StandPlan needs the
                // loadout to know which pieces are its own.
                if (other != null)
                {
                    List<int> want = new List<int>(StandPlan.OnStand(target,
                        StandPlan.Pieces(other, target), StandJob.Rules()).Keys);
                    int tookBack, couldnt;
                    // All or nothing: a null result means nothing was taken and the replace stops
                    // before any mark changes.
                    List<Moved> back = StandMoves.TakeAll(target, wearer.Inventory, want, out tookBack, out couldnt);
                    if (back == null)
                    {
                        // Sent before the message even though nothing was replaced, in the same
                        // way as the matching step in Swap.
                        target.Send();
                        Stands.Say("No room in your inventory for " + oldName + "'s " + StandJob.Pieces(tookBack) + ": make room, then try again.", true);
                        return;
                    }
                    broughtBack = back.Count;
                }

                int movedPieces = 0;
                int stayed = 0;
                if (from != null)
                {
                    if (StandSettings.MoveGear.Value)
                    {
                        // The new loadout's gear moves only when MoveGear is set; the old stand
                        // loses its mark in any case.
                        GearAcross(from, target, loadout, out movedPieces, out stayed);
                    }
                    StandMark.Clear(from);
                }

                StandMark.Write(target, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
                StandPersonal.Become(target);
                if (from != null)
                {
                    Finish(target, from);
                }
                else
                {
                    Finish(target);
                }
                // For example, with 2 pieces brought back the message ends "; <old>'s 2 pieces
                // came to you." and otherwise it ends with a plain full stop.
                Stands.Say(loadout.Name + " is on " + Called(target, "this stand") + " now" + (broughtBack > 0 ? "; " + oldName + "'s " + StandJob.Pieces(broughtBack) + " came to you." : "."), false);
                if (other == null)
                {
                    Stands.Say(oldName + " isn't in your list: whatever of it was on the stand stayed there.", false);
                }
                if (stayed > 0)
                {
                    Stands.Say(Capital(StandJob.Pieces(stayed)) + " of " + loadout.Name + " stayed on " + Called(from, "its old stand") + ": " + (stayed == 1 ? "its place" : "their places") + " here " + (stayed == 1 ? "is" : "are") + " taken.", false);
                }
                SayLeft(loadout, left);
            });
        }

        // What goes over: every piece the loadout has on the old stand, to
        // the same place on the new one. `moved' counts the pieces that
        // went, `stayed' those still on the old stand.
        private static void GearAcross(IStand from, IStand to, Loadout loadout, out int moved, out int stayed)
        {
            // Both counts start at zero, so a loadout with no planned pieces reports nothing moved
            // and nothing stayed.
            moved = 0;
            stayed = 0;
            // The slot numbers are the keys StandPlan gives for the loadout's pieces that are on
            // the old stand.
            List<int> planned = new List<int>(StandPlan.OnStand(from,
                StandPlan.Pieces(loadout, from), StandJob.Rules()).Keys);
            // Sorted so slots are handled in a fixed order; for example, keys 5, 1, 3 are tried as
            // 1, 3, 5.
            planned.Sort();
            foreach (int at in planned)
            {
                // Each piece goes to the same slot on the new stand; if slot 3 is taken there,
                // moved ends at 2 and stayed at 1.
                if (StandMoves.Transfer(from, at, to, at))
                {
                    moved++;
                }
                else
                {
                    stayed++;
                }
            }
        }

        // Shared by everything here that writes to a stand: stands on, the
        // stand still there, a wearer, and the stand ours to use.
        private static bool Ready(IStand stand, out IWearer wearer)
        {
            // Assigned before any check, so callers always get a value, possibly null, even when
            // false is returned.
            wearer = Outfit.WearerOf();
            if (!Stands.Active)
            {
                Stands.Say("Loadout Stands is off.", true);
                return false;
            }
            if (stand == null || !stand.Valid)
            {
                Stands.Say("The stand is gone.", true);
                return false;
            }
            if (wearer == null || wearer.Unavailable)
            {
                // An unavailable wearer is refused silently, without a message.
                return false;
            }
            bool onlyMine = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
            // The true argument asks for a stricter check than the listing's; MayUse(false) then
            // tells whether the build setting is the only thing stopping it.
            if (!stand.MayUse(onlyMine, true))
            {
                Stands.Say(onlyMine && stand.MayUse(false)
                    ? "You didn't build " + Called(stand, "this stand") + " (your settings: only stands you built)."
                    : "You may not use " + Called(stand, "this stand") + " (a ward).", true);
                return false;
            }
            return true;
        }

        // Whether the claim holds this stand; if not, says why.
        private static bool Held(StandClaimResult held, IStand stand)
        {
            // The stand object the action passed to the claim is looked up in the list of stands
            // that ended up held.
            if (held.Held.Contains(stand))
            {
                return true;
            }
            // The message is built from the whole result, not from this one stand.
            Stands.Say(StandJob.NotHeldWords(held), true);
            return false;
        }

        // The use checks again, once the stand is held: things may have
        // changed in between.
        private static bool Usable(IStand stand)
        {
            // Ownership was just gained, but wards, the build setting or a personal claim may have
            // changed while the claim waited.
            if (!StandJob.StillMayUse(stand))
            {
                Stands.Say("You may not use " + Called(stand, "this stand") + " any more (" + WhyNot(stand) + ").", true);
                return false;
            }
            // Refused presumably gives its own message, as no message is added here.
            return !StandPersonal.Refused(stand);
        }

        private static string WhyNot(IStand stand)
        {
            // A personal stand is reported first; without a stored name the message falls back to
            // "another player's".
            if (StandPersonal.Blocks(stand))
            {
                string name = StandPersonal.Read(stand).Item2;
                return "it's " + (name.Length > 0 ? name + "'s" : "another player's") + " personal stand";
            }
            return StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt && stand.MayUse(false)
                ? "you didn't build it, and your settings take only stands you built"
                : "a ward";
        }

        // Said when the loadout also stays on a stand we may not use.
        private static void SayLeft(Loadout loadout, IStand left)
        {
            // A left stand that has since become invalid isn't mentioned.
            if (left != null && left.Valid)
            {
                Stands.Say(loadout.Name + " stays on " + Called(left, "its old stand") + " too, with its gear there: you may not use that stand (" + WhyNot(left) + ").", false);
            }
        }

        private static void Finish(params IStand[] stands)
        {
            foreach (IStand stand in stands)
            {
                // Send first, then Hold: StandClaims only records a hold for a stand we own, and
                // while it lasts other players' ownership requests for it are dropped.
                stand.Send();
                StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
            }
        }

        private static void Ask(string question, string yes, string no, IStand stand, Action then)
        {
            // then runs only on a yes; a no or a closed dialog does nothing.
            StandJob.Ask(stand, question, yes, no, answer => { if (answer) { then(); } });
        }

        private static string Called(IStand stand, string otherwise)
        {
            // An invalid or null stand falls back to the given wording, as does a stand without a
            // title.
            string titled = stand != null && stand.Valid ? StandTitle.Read(stand) : string.Empty;
            return titled.Length > 0 ? titled : otherwise;
        }

        private static string Named(StandMark mark)
        {
            // An empty name in the mark becomes "its loadout".
            return mark.Name.Length > 0 ? mark.Name : "its loadout";
        }

        private static string Whose(StandMark mark)
        {
            // For example, with no stored player name and the loadout name Hunt, this gives
            // "another player's loadout Hunt".
            return (mark.ByName.Length > 0 ? mark.ByName + "'s loadout" : "another player's loadout") +
                   (mark.Name.Length > 0 ? " " + mark.Name : string.Empty);
        }

        private static Loadout Clone(StandMark mark)
        {
            // Only the id and name are copied, which is all a mark needs to be written.
            return new Loadout { Id = mark.Id, Name = mark.Name };
        }

        private static string Capital(string text)
        {
            // Upper-cases only the first letter, so "the stand" becomes "The stand"; an empty
            // string is returned unchanged.
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
