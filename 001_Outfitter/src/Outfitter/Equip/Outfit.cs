using System;
using System.Collections.Generic;
using System.Linq;
using Outfitter.Loadouts;
using DrareVex;
using DrareVex.Chests;
using UnityEngine;

namespace Outfitter.Equip
{
    ////
    //// Wears a loadout.
    ////
    //// What it needs that isn't there is asked about once, and what the player answers decides
    //// the rest: equip what we have, or cancel. A wait has a time on it, and the job ends with
    //// what it could do and a note of the rest rather than hanging on forever. What's missing
    //// is never replaced with something else, and what's missing shows up in the message.
    ////
    //// Disabling Outfitter, or your character going away, ends a job whatever the player is
    //// doing. One request at a time -- a second while one is running comes back as a refusal.
    ////
    internal static class Outfit
    {
        //// Who's being dressed. The game's local player, or nobody.
        internal static Func<IWearer> WearerOf = delegate()
        {
            if (Player.m_localPlayer == null)
                return null;
            return new PlayerWearer(Player.m_localPlayer);
        };

        //// The game's clock. A job's stages and its time limit are timed on it.
        internal static Func<float> Clock = delegate()
        {
            return UnityEngine.Time.unscaledTime;
        };

        //// Where an outcome is put: the message queue, unless the UI swaps it out.
        internal static Action<EquipResult> Say = delegate(EquipResult result)
        {
            Messages.Show(result);
        };

        //// How a question is put to the player; returns a handle that Dismiss takes back.
        internal static Func<string, string, string, Action<bool>, int> Ask;

        //// How a question with a list of what's missing is put to the player, when there's a way to.
        internal static Func<ListQuestion, string, string, Action<bool>, int> AskList;

        //// Takes a question that's still on screen away again.
        internal static Action<int> Dismiss;

        private const string BusyWords = "you were busy (fighting, dodging, swimming, eating, or the game was still changing your gear)";

        //// Whether one is already running.
        internal static bool Busy { get { return current != null; } }

        ////
        //// Starts wearing a loadout unless one is already running, in which case nothing starts
        //// and the return is false. What finishes is told to done.
        ////
        internal static bool Begin(EquipRequest request, Action<EquipResult> done)
        {
            if (Busy || !Module.IsOn || request == null || request.Loadout == null || done == null)
                return false;

            var wearer = WearerOf();
            if (wearer == null)
                return false;

            var job = new Job(request, done, wearer, Clock());
            current = job;
            job.Step(Clock());
            return true;
        }

        ////
        //// A read-through of what wearing this loadout now would do, with nothing moved. Null
        //// with nothing to dress.
        ////
        internal static EquipPlan Preview(EquipRequest request)
        {
            var wearer = WearerOf();
            if (wearer == null || request == null || request.Loadout == null)
                return null;

            EquipRules rules = EquipRules.FromSettings(request.Mode ?? Settings.Mode.Value);
            Exchange exchange = new Exchange(request, rules, wearer, delegate(Exchange ignored) { });

            List<ChestView> now = Exchange.Found(request, wearer);
            ChestView lent = Exchange.LentView(request.Lent);
            if (lent != null)
                now.Insert(0, lent);

            return EquipPlanner.Plan(exchange.Input(now));
        }

        ////
        //// Whether somebody's gear is wearing a loadout already. A loadout counts as worn when
        //// everything it puts on is on. Food settings are ignored. With nothing to ask -- no
        //// loadout, no player -- it isn't worn.
        ////
        internal static bool Wears(Player player, Loadout loadout)
        {
            if (player == null || loadout == null)
                return false;

            EquipRules rules = EquipRules.FromSettings(Settings.Mode.Value);

            bool any = false;
            var hiddenRight = GameHooks.HiddenRight(player);
            var hiddenLeft = GameHooks.HiddenLeft(player);

            foreach (LoadoutItem li in loadout.Items)
            {
                if (li.Worn == WornAs.None || li.Food != null)
                    continue;
                any = true;

                bool have = false;
                string name = Codes.Template(li.Prefab)?.m_shared.m_name;
                foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
                {
                    ////
                    //// Counts what's hidden away in the hands as well as what's equipped.
                    ////
                    if (!player.IsItemEquiped(it) && it != hiddenRight && it != hiddenLeft)
                        continue;

                    ////
                    //// The same name first -- then is it the one that's asked for.
                    ////
                    if (name != null && it.m_shared.m_name != name)
                        continue;

                    if (Capture.PrefabOf(it) == li.Prefab && Matching.Answers(it, li, rules))
                    {
                        have = true;
                        break;
                    }
                }
                if (!have)
                    return false;
            }
            return any;
        }

        //// Moves the running job on by a frame.
        internal static void Tick()
        {
            current?.Step(Clock());
        }

        //// Lets go of the running job without finishing it.
        internal static void Abandon()
        {
            current = null;
        }

        private sealed class Job
        {
            private readonly EquipRequest request;
            private readonly Action<EquipResult> done;
            private readonly IWearer wearer;
            private readonly float started;

            private readonly EquipRules rules;
            private readonly Exchange exchange;

            private Stage stage;
            private float stageSince;
            private bool undressed;
            private int question;

            internal Job(EquipRequest request, Action<EquipResult> done, IWearer wearer, float now)
            {
                this.request = request;
                this.done = done;
                this.wearer = wearer;
                started = now;
                stageSince = now;

                ////
                //// One mode per pass, throughout: what counts as a match, what's taken off, what
                //// goes back on.
                ////
                rules = EquipRules.FromSettings(request.Mode ?? Settings.Mode.Value);
                exchange = new Exchange(request, rules, wearer, Settled);
            }

            internal void Step(float now)
            {
                if (stage == Stage.Over)
                    return;
                if (Outfit.current != this)
                {
                    stage = Stage.Over;
                    return;
                }
                if (!Module.IsOn)
                {
                    Cancel("Outfitter was switched off");
                    return;
                }
                if (wearer.Gone)
                {
                    Cancel("you weren't there any more");
                    return;
                }

                switch (stage)
                {
                    case Stage.Waiting:
                        if (wearer.Unavailable || rules.Instant && !wearer.CanEquipNow)
                        {
                            ////
                            //// Nothing tops the time up. A wait that never clears gives up
                            //// once the time runs out.
                            ////
                            if (now - started > Settings.WaitSeconds.Value)
                                Cancel(wearer.Unavailable
                                           ? "you couldn't change just then"
                                           : BusyWords);
                            return;
                        }
                        Ready(now);
                        return;

                    case Stage.Asking:
                        return;

                    case Stage.Starting:
                        Start(now);
                        return;

                    case Stage.Exchanging:
                    {
                        if (exchange.Over)
                        {
                            Enter(undressed ? Stage.Dressing : Stage.Over, now);
                            if (stage == Stage.Over)
                            {
                                Finish();
                                return;
                            }
                            Step(now);
                        }
                        return;
                    }

                    case Stage.Dressing:
                        if (!wearer.Unavailable && DressNow())
                        {
                            Finish();
                            return;
                        }
                        if (now - stageSince > Settings.WaitSeconds.Value)
                        {
                            exchange.Result.NotPutOn.Add((wearer.Unavailable
                                                              ? "you couldn't change just then"
                                                              : BusyWords) + ", so some pieces weren't put on");
                            Finish();
                        }
                        return;
                }
            }

            ////
            //// Looks at what's missing. Nothing missing goes straight on (after a confirm, if the
            //// settings want one); something missing stops it there until the player answers,
            //// once, about everything missing together. With no way to ask, it's cancelled.
            ////
            private void Ready(float now)
            {
                EquipPlan plan = exchange.PlanFound(Exchange.Found(request, wearer));
                int missing = plan.MissingCount;
                MissingItems what = request.Missing ?? Settings.Missing.Value;

                if (missing > 0 && what != MissingItems.EquipWhatsHere)
                {
                    if (what == MissingItems.Cancel || Ask == null)
                    {
                        ////
                        //// Nothing goes on, but the result says what would have been missing.
                        ////
                        AddMissing(plan);
                        Cancel(Messages.MissingWords(plan, 3)
                             + (what == MissingItems.Cancel ? string.Empty : " (no pop-up to ask with)"));
                    }
                    else
                    {
                        Enter(Stage.Asking, now);
                        Action<bool> asked = delegate(bool yes) { Answered(yes, plan, true); };
                        question = AskList != null
                                     ? AskList(Messages.MissingList(request.Loadout, plan, rules.Mode),
                                               "Equip what's here", "Cancel", asked)
                                     : Ask(Messages.MissingQuestion(request.Loadout, plan, rules.Mode),
                                           "Equip what's here", "Cancel", asked);
                    }
                    return;
                }

                if (Settings.Confirm.Value && Ask != null)
                {
                    Enter(Stage.Asking, now);
                    question = Ask(Messages.ConfirmQuestion(request.Loadout, plan), "Equip", "Cancel",
                                   delegate(bool yes) { Answered(yes, plan, false); });
                    return;
                }

                Enter(Stage.Starting, now);
                Start(now);
            }

            ////
            //// An answer only counts while this job is still the one asking.
            ////
            private void Answered(bool yes, EquipPlan plan, bool missing)
            {
                Module.Guard("answering Outfitter's question", delegate()
                {
                    if (Outfit.current != this || stage != Stage.Asking)
                        return;

                    float now = Clock();
                    if (!yes)
                    {
                        ////
                        //// Saying no to what's here still reports what was missing.
                        ////
                        if (missing)
                            AddMissing(plan);
                        Cancel(!Module.IsOn ? "Outfitter was switched off" :
                               wearer.Gone ? "you weren't there any more" :
                                             "you cancelled it");
                        return;
                    }

                    ////
                    //// Equipping what's here still gets the confirm the settings ask for.
                    ////
                    if (missing && Settings.Confirm.Value && Ask != null)
                    {
                        question = Ask(Messages.ConfirmQuestion(request.Loadout, plan), "Equip", "Cancel",
                                       delegate(bool second) { Answered(second, plan, false); });
                        return;
                    }
                    Enter(Stage.Starting, now);
                    Start(now);
                });
            }

            ////
            //// Starts the exchange once the wearer can change and the chests answer, giving up
            //// after five seconds of either.
            ////
            private void Start(float now)
            {
                if (wearer.Unavailable)
                {
                    if (now - stageSince > 5f)
                        Cancel("you couldn't change just then");
                    return;
                }

                if (!exchange.NextRound())
                {
                    if (now - stageSince > 5f)
                        Cancel("the chests nearby are busy");
                    return;
                }

                Enter(Stage.Exchanging, now);
                Step(now);
            }

            ////
            //// Once the exchange has settled, dresses what it can; what couldn't be put on is
            //// left for the dressing stage.
            ////
            private void Settled(Exchange settled)
            {
                undressed = !DressNow();
            }

            ////
            //// Dresses from what's carried now, with no chests asked.
            ////
            private bool DressNow()
            {
                if (wearer.Gone)
                    return false;
                PlanInput input = exchange.Input(new List<ChestView>());
                return Dress.Run(EquipPlanner.Plan(input), input, wearer, rules,
                                 exchange.Result, exchange.StayOn, exchange.OffHands);
            }

            ////
            //// Notes everything the plan is short of in the result.
            ////
            private void AddMissing(EquipPlan plan)
            {
                foreach (Want w in plan.Wants)
                {
                    if (w.Missing <= 0)
                        continue;

                    exchange.Result.Missing.Add(new MissingItem
                    {
                        Item = w.First,
                        Count = w.Missing,
                        Why = w.Why
                    });
                }
            }

            ////
            //// Moves to a stage (and resets the clock for its wait).
            ////
            private void Enter(Stage next, float now)
            {
                stage = next;
                stageSince = now;
            }

            ////
            //// Ends the job as cancelled, with the reason.
            ////
            private void Cancel(string why)
            {
                EquipResult result = exchange.Result;
                result.Cancelled = true;
                result.WhyCancelled = why;
                End(result);
            }

            ////
            //// The plan is put to one last reading against what's carried now. Anything it still
            //// doesn't have is added to the result, with the best reason known for it.
            ////
            private void Finish()
            {
                EquipResult result = exchange.Result;

                EquipPlan plan = exchange.LastPlan;
                if (plan != null)
                {
                    EquipPlan nowPlan = EquipPlanner.Plan(exchange.Input(new List<ChestView>()));

                    foreach (Want w in nowPlan.Wants)
                    {
                        if (w.Missing <= 0)
                            continue;

                        string why = w.Why;
                        ////
                        //// What the exchange's last plan said about a gap is kept.
                        ////
                        foreach (Want old in plan.Wants)
                        {
                            if (old.First == w.First && old.Why != null)
                                why = old.Why;
                        }

                        ////
                        //// A gap that said no more than that is looked up against what the
                        //// exchange kept a note of.
                        ////
                        string known;
                        if ((why == null
                             || why == "none nearby" || why == "not enough nearby"
                             || why == "none in the chests set up for it" || why == "not enough in the chests set up for it")
                            && exchange.Reasons.TryGetValue(w.First, out known))
                        {
                            why = known;
                        }

                        result.Missing.Add(new MissingItem
                        {
                            Item = w.First,
                            Count = w.Missing,
                            Why = why ?? "none nearby"
                        });
                    }
                }

                End(result);
            }

            ////
            //// Ends the job once, whichever way it went. A question left on screen while this
            //// job was asking is taken off it, and the outcome gets its own line.
            ////
            private void End(EquipResult result)
            {
                bool asking = stage == Stage.Asking;
                stage = Stage.Over;
                exchange.Cancel();
                if (Outfit.current == this)
                    Outfit.current = null;
                if (asking && Dismiss != null)
                    Dismiss(question);

                result.Line = Messages.Line(request, result);
                if (Say != null)
                    Say(result);
                done(result);
            }
        }

        private enum Stage { Waiting, Asking, Starting, Exchanging, Dressing, Over }

        private static Job current;
    }
}
