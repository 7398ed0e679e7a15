/*
 * Puts a loadout on in up to three rounds, moving items between the wearer and nearby chests.
 * NextRound finds chests around the centre, plans with EquipPlanner, routes the items to put away,
 * and asks ChestClaims to hold the chests involved; when every asked chest passes MayChange and
 * nothing is shared, it skips the claim and builds the result itself. Settled receives the held
 * chests and plans again from what was really held. It then takes worn items off, puts items away,
 * fetches items and sends each changed chest, calls the settled callback, and either starts
 * another round or finishes. The failed, notOwner and away sets, the foods chosen first and Result
 * are kept across rounds, and callers watch Over to learn when the run has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Outfitter.Loadouts;
using DrareVex.Chests;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Equip
{
    /// <summary>
    ///   Putting a loadout on.
    ///
    ///   Each round looks around again: chests come in range and go out, a chest
    ///   opened elsewhere between rounds waits its turn, and whatever only that
    ///   chest had is fetched out of it in the same exchange as the rest.
    /// </summary>
    internal sealed class Exchange
    {
        /// <summary>
        /// NextRound finishes once this many rounds have started, and shared takes are only
        /// postponed while round + 1 is below it: round 0 or 1 may postpone, round 2 may not.
        /// </summary>
        private const int Rounds = 3;

        /// <summary>
        /// Label passed to Module.Guard and ChestClaims.Start for this work.
        /// </summary>
        internal const string Task = "putting a loadout on";
        private readonly EquipRequest request;
        private readonly EquipRules rules;
        private readonly IWearer wearer;
        /// <summary>
        /// Called once at the end of each settled round, after the items have moved and before the
        /// next round is decided, with this exchange so the caller can read Result, LastPlan and
        /// the item sets.
        /// </summary>
        private readonly System.Action<Exchange> settled;
        /// <summary>
        /// Counts rounds that got as far as asking their chests; it is raised before asking and
        /// lowered again when ChestClaims.Start refuses.
        /// </summary>
        private int round;
        private bool cancelled;
        /// <summary>
        /// Set by NextRound when this round's shared takes were held back; Settled reads it to
        /// decide whether another round is owed, then clears it.
        /// </summary>
        private bool sharesDeferred;
        /// <summary>
        /// Becomes true the first time shared takes are postponed and stays true, so postponing
        /// happens at most once per run.
        /// </summary>
        private bool deferredBefore;

        /// <summary>
        ///   The foods the first plan of the run chose, kept for every later
        ///   round so a food is not swapped between rounds.
        /// </summary>
        private System.Collections.Generic.Dictionary<Outfitter.Loadouts.LoadoutItem, FoodChoice> foods;
        /// <summary>
        /// Marker object set as the Chest of the view built by LentView; IsLent recognises takes
        /// from that view by reference.
        /// </summary>
        internal static readonly object LentStock = new object();

        /// <summary>
        ///   Which items count as favourites: ItemMarks' list when it can be
        ///   read, otherwise every item.
        /// </summary>
        internal static System.Func<Func<ItemDrop.ItemData, bool>> FavouriteOf = () =>
            DrareVex.ItemMarks.Favorites.List.Readable
                ? DrareVex.ItemMarks.Favorites.IsFavorite
                : Everything;

        /// <summary>
        /// Set by Finish and Cancel; NextRound returns true at once when it is set.
        /// </summary>
        internal bool Over { get; private set; }

        /// <summary>
        /// Plan made in the most recent Settled round; null until Settled has run once.
        /// </summary>
        internal EquipPlan LastPlan { get; private set; }

        /// <summary>
        /// Lists views of the chests around the centre without using any of this exchange's state.
        /// Unlike NextRound, it keeps failed, unclaimable and shared chests, and it passes false as
        /// ChestFinder.Find's third argument. Views come back null for chests open elsewhere that
        /// can't be shared, and those are dropped.
        /// </summary>
        internal static List<ChestView> Found(EquipRequest request, IWearer wearer)
        {
            List<ChestView> found = new List<ChestView>();
            // The request's own centre when set, otherwise where the wearer stands; NextRound,
            // Settled and Away use the same rule.
            UnityEngine.Vector3 centre = request.Centre ?? wearer.Position;

            IEnumerable<Container> chests = request.UseChests
                ? ChestFinder.Find(centre, Settings.ChestRules(), false)
                : Enumerable.Empty<Container>();

            foreach (Container chest in chests) {
                ChestView view = Exchange.View(request, chest, centre);

                if (view != null) {
                    found.Add(view);
                }
            }

            return found;
        }

        /// <summary>
        /// Builds a pretend chest out of lent items: an inventory lent.Count cells wide and one row
        /// high, holding a clone of each non-null item with a positive stack. It returns null for a
        /// null or empty list. The view is at distance 0, counts as near and is not shared.
        /// </summary>
        internal static ChestView LentView(List<ItemDrop.ItemData> lent)
        {
            if (lent == null || lent.Count == 0) {
                return null;
            }

            Inventory stock = new Inventory("Outfitter_Lent", null, lent.Count, 1);

            foreach (ItemDrop.ItemData item in lent) {
                if (item != null && item.m_stack > 0) {
                    stock.AddItem(item.Clone());
                }
            }

            return new ChestView {
                Chest = LentStock,
                Contents = stock,
                Distance = 0f,
                Near = true,
                Shared = false
            };
        }

        /// <summary>
        /// Null-safe: a null take or a take without a chest gives false.
        /// </summary>
        internal static bool IsLent(Take take)
        {
            return take?.Chest != null && take.Chest.Chest == LentStock;
        }

        /// <summary>
        /// Chests left out of every later round: asked chests that weren't held, shared chests that
        /// answered with anything but NotOwner, and reserved chests.
        /// </summary>
        private readonly HashSet<Container> failed = new HashSet<Container>();

        /// <summary>
        /// Shared chests whose owner replied NotOwner; while such a chest is still open elsewhere
        /// it is treated as away, but once it is no longer shared it can be used again.
        /// </summary>
        private readonly HashSet<Container> notOwner = new HashSet<Container>();

        /// <summary>
        /// Chests the planner must treat as unavailable; it only grows during a run and is copied,
        /// never changed, by Away.
        /// </summary>
        private readonly HashSet<Container> away = new HashSet<Container>();

        /// <summary>
        /// Chests asked to be held in the latest round; Settled marks each one that wasn't held as
        /// failed and away.
        /// </summary>
        private List<Container> asked = new List<Container>();

        /// <summary>
        /// Non-shared chests found by the latest NextRound, in the order found; it sets the order
        /// of NextRound's work and marks unheld chests as away in Settled.
        /// </summary>
        private List<Container> nearby = new List<Container>();

        /// <summary>
        /// Shared chest views postponed this round; Settled adds them back to its views so the new
        /// plan still counts on them, and then clears the list.
        /// </summary>
        private List<ChestView> pendingShared = new List<ChestView>();

        /// <summary>
        /// Totals kept over every round of the run, not reset between rounds.
        /// </summary>
        internal readonly EquipResult Result = new EquipResult();

        /// <summary>
        /// Worn items that stay on; an item taken off in a later round is removed again.
        /// </summary>
        internal readonly HashSet<ItemDrop.ItemData> StayOn = new HashSet<ItemDrop.ItemData>();

        /// <summary>
        /// Which hand each item taken off was in, hidden hands included, so the caller knows where
        /// it came from.
        /// </summary>
        internal readonly Dictionary<ItemDrop.ItemData, WornAs> OffHands = new Dictionary<ItemDrop.ItemData, WornAs>();

        /// <summary>
        /// Items taken off because the plan sends them to a chest; Input hands this set back to the
        /// planner in later rounds.
        /// </summary>
        internal readonly HashSet<ItemDrop.ItemData> OffToGo = new HashSet<ItemDrop.ItemData>();

        /// <summary>
        /// Rebuilt each NextRound: for every want still missing something and giving a reason, the
        /// reason keyed by the want's first loadout item.
        /// </summary>
        internal readonly Dictionary<LoadoutItem, string> Reasons = new Dictionary<LoadoutItem, string>();

        internal Exchange(EquipRequest request, EquipRules rules, IWearer wearer, Action<Exchange> settled)
        {
            this.request = request;
            this.rules = rules;
            this.wearer = wearer;
            this.settled = settled;
        }

        /// <summary>
        /// Only sets flags; a Settled call arriving later sees cancelled and finishes without
        /// moving any item.
        /// </summary>
        internal void Cancel()
        {
            this.cancelled = true;
            this.Over = true;
        }

        /// <summary>
        ///   Starts a round: looks for chests, plans, and asks for the chests
        ///   the plan needs. Returns &lt;c&gt;false&lt;/c&gt; only when the first
        ///   round could not ask its chests, so the caller can try again in a
        ///   moment; otherwise the exchange is under way or over.
        /// </summary>
        internal bool NextRound()
        {
            if (this.Over) {
                return true;
            }

            // Ends the run before looking for chests: no rounds left, the module switched off,
            // cancelled, or the wearer gone.
            if (this.round >= Rounds
                || !Module.IsOn
                || this.cancelled
                || this.wearer.Gone) {
                this.Finish();
                return true;
            }

            UnityEngine.Vector3 centre = this.request.Centre ?? this.wearer.Position;
            List<ChestView> found = new List<ChestView>();
            this.nearby = new List<Container>();

            // Without UseChests, the plan sees no chests and works only with what the wearer
            // carries.
            IEnumerable<Container> chests = this.request.UseChests
                ? ChestFinder.Find(centre, Settings.ChestRules())
                : Enumerable.Empty<Container>();

            foreach (Container chest in chests) {
                // Failed chests are skipped entirely: they are neither planned with nor counted as
                // away.
                if (this.failed.Contains(chest)) {
                    continue;
                }

                // A chest that can't be claimed is still counted as away so nothing is routed into
                // it.
                if (ChestClaims.CantClaim(chest, Module.Chests)) {
                    this.away.Add(chest);
                    continue;
                }

                ChestView view = Exchange.View(this.request, chest, centre);

                // A null view means the chest is open elsewhere and can't be shared; a shared
                // chest whose owner said NotOwner before is also treated as away.
                if (view == null || (view.Shared && this.notOwner.Contains(chest))) {
                    this.away.Add(chest);
                    continue;
                }

                found.Add(view);

                // Only chests that aren't shared can receive puts; shared ones give items only
                // through a ShareTake.
                if (!view.Shared) {
                    this.nearby.Add(chest);
                }
            }

            // Plans first, so the takes and puts decide which chests are asked.
            EquipPlan plan = this.PlanRouted(found, this.nearby, this.Away(), out List<Planned> puts);
            Reasons.Clear();

            foreach (Want want in plan.Wants) {
                if (want.Missing > 0 && want.Why != null) {
                    Reasons[want.First] = want.Why;
                }
            }
            List<Container> ask = new List<Container>();
            Dictionary<Container, ShareTake> shared = new Dictionary<Container, ShareTake>();
            // Shared takes are postponed when this round puts something away, nothing was
            // postponed before and another round remains. For example, round 0 with three puts
            // postpones; round 2 does not, since 3 < 3 is false. The postponed chests are still
            // planned with in Settled through pendingShared.
            bool deferToGive = puts.Count > 0 && !this.deferredBefore && this.round + 1 < Rounds;
            this.sharesDeferred = false;
            List<ChestView> defer = new List<ChestView>();

            // Takes from shared chests are gathered into one ShareTake per chest, summed by key;
            // takes from other chests only add that chest to the ask list.
            foreach (Take take in plan.Takes) {
                Container box = (Container)take.Chest.Chest;

                if (take.Chest.Shared) {
                    if (deferToGive) {
                        this.sharesDeferred = true;

                        if (!defer.Contains(take.Chest)) {
                            defer.Add(take.Chest);
                        }

                        continue;
                    }

                    if (!shared.TryGetValue(box, out ShareTake s)) {
                        shared[box] = s = new ShareTake(box);
                    }

                    s.Add(take.Key, take.Amount);
                    continue;
                }

                if (!ask.Contains(box)) {
                    ask.Add(box);
                }
            }

            // Every chest that receives a put has to be held too.
            foreach (Planned each in puts) {
                if (!ask.Contains(each.Chest)) {
                    ask.Add(each.Chest);
                }
            }

            // TrueForAll is true on an empty list, so a round with nothing to ask and nothing
            // shared counts as onlyMine.
            bool onlyMine = ask.TrueForAll(Mine) && shared.Count == 0;

            // From the second round on, nothing to ask means nothing more can change; the first
            // round still goes on, so Settled runs its take-offs even without chests.
            if (this.round > 0 && ask.Count == 0 && shared.Count == 0) {
                this.Finish();
                return true;
            }

            // When claims are busy, the first round returns false so the caller can retry it;
            // later rounds end the run with what was done.
            if (!onlyMine && ChestClaims.Busy) {
                if (this.round == 0) {
                    return false;
                }

                this.Finish();
                return true;
            }

            // Round, asked chests and postponed views are stored before asking because Settled
            // reads them; the old deferredBefore is kept for rolling back.
            this.round++;
            this.asked = ask;
            bool wasDeferredBefore = this.deferredBefore;
            this.deferredBefore = this.deferredBefore || this.sharesDeferred;
            this.pendingShared = this.sharesDeferred ? defer : new List<ChestView>();

            // No claim is needed here: a ClaimResult listing every asked chest as held is passed
            // straight to Settled, guarded by Module.Guard.
            if (onlyMine) {
                ClaimResult mine = new ClaimResult();
                mine.Held.AddRange(ask);
                Module.Guard(Exchange.Task, () => this.Settled(mine));
                return true;
            }

            // If Start refuses, the round's bookkeeping is undone so the state matches a round
            // that never started; the first round returns false, later ones finish.
            if (!ChestClaims.Start(Module.Chests, ask, shared.Values, Settings.ChestRules(),
                          this.Settled, Exchange.Task)) {
                this.round--;
                this.deferredBefore = wasDeferredBefore;
                this.pendingShared = new List<ChestView>();

                if (this.round == 0) {
                    return false;
                }

                this.Finish();
            }

            return true;
        }

        /// <summary>
        /// Plans, routes the plan's aways among the chests, and checks whether each away was fully
        /// placed. If not, it plans again with Leaves reporting how much of each item can really
        /// go, and routes once more. For example, an away of 20 arrows with only 12 routed makes
        /// Leaves answer 12 for the arrows and 0 for any item with no put.
        /// </summary>
        private EquipPlan PlanRouted(List<ChestView> views, List<Container> chests, ICollection<Container> awayNow,
                                     out List<Planned> puts)
        {
            EquipPlan plan = EquipPlanner.Plan(this.Input(views));

            if (this.foods == null) {
                // Foods are fixed by the first plan of the run; Input passes them to every later
                // plan as FoodsChosen.
                this.foods = new Dictionary<LoadoutItem, FoodChoice>(plan.Foods);
            }

            puts = this.Route(plan, chests, awayNow);

            Dictionary<ItemDrop.ItemData, int> placed = new Dictionary<ItemDrop.ItemData, int>();

            foreach (Planned each in puts) {
                placed.TryGetValue(each.Away.Item, out int done);
                placed[each.Away.Item] = done + each.Amount;
            }

            bool leavable = true;

            foreach (Away away in plan.Aways) {
                placed.TryGetValue(away.Item, out int done);
                leavable &= done >= away.Amount;
            }

            if (leavable) {
                return plan;
            }

            PlanInput input = this.Input(views);
            input.Leaves = (item) => placed.TryGetValue(item, out int done) ? done : 0;
            plan = EquipPlanner.Plan(input);
            puts = this.Route(plan, chests, awayNow);

            return plan;
        }

        /// <summary>
        /// Plans against given views without asking or changing any chest: non-shared containers
        /// become the put targets and the puts are thrown away. It still fixes the foods if no plan
        /// has run yet.
        /// </summary>
        internal EquipPlan PlanFound(List<ChestView> views)
        {
            List<Container> boxes = new List<Container>();

            foreach (ChestView view in views) {
                if (!view.Shared && view.Chest is Container con) {
                    boxes.Add(con);
                }
            }

            return this.PlanRouted(views, boxes, this.Away(), out List<Planned> _);
        }

        /// <summary>
        /// Handles the answer to a round's claim. It first records how the shared and asked chests
        /// answered, then plans again from the chests really held and moves items. Last it reports
        /// the round and decides whether another round is worth trying.
        /// </summary>
        private void Settled(ClaimResult held)
        {
            this.Result.ChestsInUse += held.InUse;
            this.Result.ChestsNoAnswer += held.NoAnswer;

            bool ownerReplied = false;

            // NoAnswer, Refused and NotOwner all count as a reply from the owner, which later
            // allows another round; every shared chest but a NotOwner one is marked failed.
            foreach (ShareResult one in held.Shared) {
                this.Result.Fetched += one.GivenInAll;
                this.Result.Dropped += one.Dropped;

                switch (one.Status) {
                    case ShareStatus.NoAnswer:
                        this.Result.ChestsNoAnswer++;
                        ownerReplied = true;
                        break;
                    case ShareStatus.Refused:
                        this.Result.ChestsInUse++;
                        ownerReplied = true;
                        break;
                    case ShareStatus.NotOwner:
                        ownerReplied = true;
                        this.notOwner.Add(one.Chest);
                        break;
                }

                if (one.Status != ShareStatus.NotOwner) {
                    this.failed.Add(one.Chest);
                }
            }

            // True when any asked chest was in use, didn't answer or was gone.
            bool cantGetThere = held.InUse + held.NoAnswer + held.Gone > 0;

            foreach (Container asked in this.asked) {
                if (!held.Held.Contains(asked)) {
                    this.failed.Add(asked);
                    this.away.Add(asked);
                }
            }

            // Checked after the counts above so Result still records how the chests answered.
            if (this.cancelled || !Module.IsOn || this.wearer.Unavailable) {
                this.Finish();
                return;
            }

            UnityEngine.Vector3 centre = this.request.Centre ?? this.wearer.Position;

            List<ChestView> views = new List<ChestView>();
            List<Container> at = new List<Container>();
            bool reservedOne = false;

            // Held chests are reloaded before they are read, nearby order first. Reserved ones are
            // counted, marked failed and skipped, and a held chest is no longer treated as shared.
            foreach (Container chest in this.NearestFirst(held.Held)) {
                ChestHooks.Reload(chest);

                if (ChestReserve.IsReserved(chest)) {
                    this.Result.ChestsReserved++;
                    this.failed.Add(chest);
                    reservedOne = true;
                    continue;
                }

                ChestView view = Exchange.View(this.request, chest, centre);

                if (view == null) {
                    continue;
                }

                view.Shared = false;

                views.Add(view);
                at.Add(chest);
            }

            // Postponed shared views come back into the plan unless their chest failed or its
            // owner said NotOwner.
            foreach (ChestView live in this.pendingShared) {
                if (live.Chest is Container chest && !this.failed.Contains(chest) && !this.notOwner.Contains(chest)) {
                    views.Add(live);
                }
            }

            // Away returns a copy, so nearby chests that weren't held are marked away for this
            // plan only.
            HashSet<Container> awayNow = this.Away();

            foreach (Container checking in this.nearby) {
                if (!held.Held.Contains(checking)) {
                    awayNow.Add(checking);
                }
            }

            // The plan that is carried out is made from what was actually held, not from the plan
            // NextRound asked with.
            EquipPlan plan = this.PlanRouted(views, at, awayNow, out List<Planned> puts);
            this.LastPlan = plan;

            HashSet<ItemDrop.ItemData> gettingPut = new HashSet<ItemDrop.ItemData>();

            foreach (Planned each in puts) {
                gettingPut.Add(each.Away.Item);
            }

            Dictionary<ItemDrop.ItemData, Away> aways = new Dictionary<ItemDrop.ItemData, Away>();

            foreach (Away away in plan.Aways) {
                aways[away.Item] = away;
            }

            // Items the plan keeps using for some want; an item in here is not reported as taken
            // off.
            HashSet<ItemDrop.ItemData> reused = new HashSet<ItemDrop.ItemData>();

            foreach (Want want in plan.Wants) {
                foreach (Use use in want.Have) {
                    reused.Add(use.Item);
                }
            }

            List<ItemDrop.ItemData> prefer = new List<ItemDrop.ItemData>();
            List<Container> touched = new List<Container>();
            Dictionary<Away, int> givenFor = new Dictionary<Away, int>();
            Inventory inventory = this.wearer.Inventory;

            try {
                // Equips queued by an earlier round are dropped before this
                // round makes its own changes.
                foreach (ItemDrop.ItemData worn in new List<ItemDrop.ItemData>(inventory.GetAllItems())) {
                    if (this.wearer.Queued(worn)) {
                        this.wearer.ClearQueued(worn);
                    }
                }

                // ComesOff decides each planned take-off from whether the item goes to a chest,
                // has a put routed, is replaced, or may come off without a chest; items that don't
                // come off stay on.
                foreach (ItemDrop.ItemData one in plan.TakeOff) {
                    bool replaced = this.Replaced(plan, one);
                    bool goesAway = aways.ContainsKey(one);
                    bool offWithoutChest = this.rules.OffWithoutChestFor(one);

                    if (ComesOff.InExchange(goesAway, gettingPut.Contains(one), replaced, offWithoutChest)) {
                        if (goesAway) {
                            this.OffToGo.Add(one);
                        }

                        // A hidden hand item reports no slot, so its hand is found by comparing it
                        // with the hidden right and left items.
                        WornAs where = this.wearer.WornAs(one);

                        if (where == WornAs.None) {
                            where = one == this.wearer.HiddenRight ? WornAs.RightHand
                                  : one == this.wearer.HiddenLeft ? WornAs.LeftHand
                                  : WornAs.None;
                        }

                        // Removed from StayOn because an earlier round may have kept it on.
                        this.wearer.Unequip(one, this.rules.Effects);
                        this.StayOn.Remove(one);

                        if (where is WornAs.RightHand or WornAs.LeftHand) {
                            this.OffHands[one] = where;
                        }

                        // Items that may go back on if they are still carried once the moves are
                        // done; they join StayOn at the end.
                        if (ComesOff.BackOnIfStillHere(goesAway, replaced, offWithoutChest)) {
                            prefer.Add(one);
                        }

                        // Only when nothing in this round asked for it worn:
                        // one can be taken off, with no chest to hold it in,
                        // and put straight back on later, which is not this
                        // list's meaning.
                        if (this.request.Keeps(one) && !reused.Contains(one) && !this.Result.TakenOff.Contains(one)) {
                            this.Result.TakenOff.Add(one);
                        }
                    } else {
                        // Planned to come off, but ComesOff keeps it on in this exchange.
                        this.StayOn.Add(one);
                    }
                }

                // Puts for items that stayed on are skipped. A chest goes into touched on its
                // first put and leaves again if that put moved nothing, so only chests that
                // changed are held and sent.
                foreach (Planned each in puts) {
                    if (this.StayOn.Contains(each.Away.Item)) {
                        continue;
                    }

                    bool first = !touched.Contains(each.Chest);

                    if (first) {
                        touched.Add(each.Chest);
                    }

                    // Put returns how many items moved; givenFor sums them per away so shortfalls
                    // can be found below.
                    int done = ChestPut.Put(each.Chest, inventory, each.Away.Item, each.Amount, each.TopUpOnly, false);

                    if (done > 0) {
                        this.Result.PutAway += done;
                        givenFor.TryGetValue(each.Away, out int put);
                        givenFor[each.Away] = put + done;
                    } else if (first) {
                        touched.Remove(each.Chest);
                    }
                }

                // Shared takes are left out here; their items and drops are counted from each
                // ShareResult at the top of Settled.
                foreach (Take take in plan.Takes) {
                    if (take.Chest.Shared) {
                        continue;
                    }

                    Container box = (Container)take.Chest.Chest;
                    bool first = !touched.Contains(box);

                    if (first) {
                        touched.Add(box);
                    }

                    int fetched = this.TakeFrom(box, take, inventory);

                    if (fetched > 0) {
                        this.Result.Fetched += fetched;
                    } else if (first) {
                        touched.Remove(box);
                    }
                }

                // Items kept for putting back on only stay on when they are still in the inventory
                // after the moves.
                foreach (ItemDrop.ItemData keep in prefer) {
                    if (inventory.ContainsItem(keep)) {
                        this.StayOn.Add(keep);
                    }
                }
            } finally {
                // Once per chest rather than once per item: each changed
                // chest is held and sent straight away.
                foreach (Container changed in touched) {
                    try {
                        ChestClaims.Hold(changed);
                        // Each chest is handled in its own try, so one that can't be held or sent
                        // is logged and the rest still go out.
                        ZDOMan.instance.ForceSendZDO(ChestHooks.NetView(changed).GetZDO().m_uid);
                    } catch (Exception any) {
                        Module.Warn($"A chest Outfitter put into or took from couldn't be sent or held: {any}");
                    }
                }
            }

            // Rebuilt every round: an away counts as short when fewer than its amount went and the
            // item is still carried.
            this.Result.StayedWithHim.Clear();
            bool stillShort = false;

            foreach (Away away in plan.Aways) {
                givenFor.TryGetValue(away, out int gone);

                if (gone < away.Amount && inventory.ContainsItem(away.Item)) {
                    stillShort = true;

                    if (!this.Result.StayedWithHim.Contains(away.Item)) {
                        this.Result.StayedWithHim.Add(away.Item);
                    }
                }
            }

            // Reported before the next round starts, so the caller sees each round's outcome.
            this.settled(this);

            // Postponed shares matter only if the new plan still takes from a shared chest.
            bool notTriedThese = this.sharesDeferred;
            this.sharesDeferred = false;
            bool deferred = notTriedThese && plan.Takes.Exists(take => take.Chest.Shared);
            this.pendingShared = new List<ChestView>();

            // Another round is tried only when something is still missing, short or postponed, and
            // there is cause to expect a change: a chest couldn't be reached, one was reserved, an
            // owner replied, or shares were postponed. For example, with nothing missing, nothing
            // short and nothing postponed, the run finishes.
            if ((plan.MissingCount > 0 || stillShort || deferred)
                && (cantGetThere || reservedOne || ownerReplied || notTriedThese)) {
                // Pieces fetched out of a chest can allow something else
                // this run, and a second round also reaches a chest opened
                // elsewhere that was away when the first one looked.
                this.NextRound();
            } else {
                this.Finish();
            }
        }

        /// <summary>
        ///   Whether the plan puts something else where this item is worn: in
        ///   a hand only when the hands change, elsewhere when a wanted slot
        ///   keeps or fetches anything other than this item.
        /// </summary>
        private bool Replaced(EquipPlan plan, ItemDrop.ItemData item)
        {
            // Hidden hand items report no slot, so their hand is found by comparison as in
            // Settled.
            WornAs where = this.wearer.WornAs(item);

            if (where == WornAs.None) {
                where = item == this.wearer.HiddenRight ? WornAs.RightHand
                      : item == this.wearer.HiddenLeft ? WornAs.LeftHand
                      : WornAs.None;
            }

            if (where is WornAs.RightHand or WornAs.LeftHand) {
                return plan.HandsChange && HandFilled(plan, where, item);
            }

            foreach (Want want in plan.Wants) {
                // Wants for another slot, or wants that keep and fetch nothing, can't replace this
                // item.
                if (want.Worn != where || want.HaveCount + want.TakeCount == 0) {
                    continue;
                }

                // Any kept item other than this one, or any fetch for the slot, replaces it.
                foreach (Use use in want.Have) {
                    if (use.Item != item) {
                        return true;
                    }
                }

                if (want.TakeCount > 0) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///   Whether a wanted hand is filled by something else, either this
        ///   item's own hand or the other one when the two can't be held
        ///   side by side.
        /// </summary>
        private static bool HandFilled(EquipPlan plan, WornAs hand, ItemDrop.ItemData item)
        {
            foreach (Want want in plan.Wants) {
                if (want.Worn is not (WornAs.RightHand or WornAs.LeftHand)
                    || want.HaveCount + want.TakeCount == 0) {
                    continue;
                }

                bool byOther = false;

                foreach (Use use in want.Have) {
                    // True when at least one kept item for the hand is not this item.
                    byOther |= use.Item != item;
                }

                // A hand want met only by this very item, with nothing fetched, fills no hand.
                if (!byOther && want.TakeCount == 0) {
                    continue;
                }

                if (want.Worn == hand) {
                    return true;
                }

                // A want for the other hand replaces this item when Dress.Beside says the two
                // types can't be held together.
                ItemDrop.ItemData.ItemType on = item.m_shared.m_itemType;
                ItemDrop.ItemData.ItemType other = want.Template.m_shared.m_itemType;

                // The left-hand rules read backwards: the right hand comes first.
                if (!(hand == WornAs.LeftHand ? Dress.Beside(other, on) : Dress.Beside(on, other))) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True for two-handed weapons held in either hand, bows and tools.
        /// </summary>
        internal static bool BothHands(ItemDrop.ItemData.ItemType type)
        {
            return type is ItemDrop.ItemData.ItemType.TwoHandedWeapon
                 or ItemDrop.ItemData.ItemType.Bow
                 or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                 or ItemDrop.ItemData.ItemType.Tool;
        }

        /// <summary>
        /// Gear is fetched as one chosen stack: FindCopy picks it, and the take is keyed by that
        /// stack with a filter comparing each stack against it. Other items are taken by key and
        /// amount, leaving one behind when the rules say so. It returns how many came out; 0 when
        /// no copy is found.
        /// </summary>
        private int TakeFrom(Container chest, Take take, Inventory inventory)
        {
            if (take.Want.Gear) {
                ItemDrop.ItemData copy = this.FindCopy(chest.GetInventory(), take);

                if (copy == null) {
                    return 0;
                }

                return ChestStock.Take(chest, inventory, EquipPlanner.KeyOf(copy), 1, false,
                               false, stack => stack != copy);
            }

            return ChestStock.Take(chest, inventory, take.Key, take.Amount, this.rules.LeaveOne);
        }

        /// <summary>
        ///   The stack that was counted, when it's still here, otherwise the
        ///   one that compares first among the stacks of the same kind that
        ///   answer the want; broken gear is skipped.
        /// </summary>
        private ItemDrop.ItemData FindCopy(Inventory contents, Take take)
        {
            ItemDrop.ItemData counted = take.Copy;
            ItemDrop.ItemData least = null;
            // SameKind only needs PrefabOf from its input, so a bare PlanInput serves.
            PlanInput probe = new PlanInput { PrefabOf = Outfitter.Loadouts.Capture.PrefabOf };

            foreach (ItemDrop.ItemData stack in contents.GetAllItems()) {
                // Empty stacks and stacks below the rules' world level are never picked.
                if (stack.m_stack <= 0 || stack.m_worldLevel < this.rules.WorldLevel) {
                    continue;
                }

                if (!EquipPlanner.SameKind(probe, stack, take.Want)
                    || !Matching.Answers(stack, take.Want.First, this.rules)) {
                    continue;
                }

                // Broken stacks are skipped only for wants worn in a slot.
                if (take.Want.Worn != Outfitter.Loadouts.WornAs.None && Matching.Broken(stack)) {
                    continue;
                }

                // The counted stack wins at once; otherwise the stack that compares lowest is
                // kept, and null comes back when none qualify.
                if (counted != null && Exchange.SameCopy(stack, counted)) {
                    return stack;
                }

                if (least == null || Matching.Compare(stack, least, this.rules) < 0) {
                    least = stack;
                }
            }

            return least;
        }

        /// <summary>
        /// Durabilities within 0.011 count as equal: 50.0 and 50.01 match, 50.0 and 50.02 don't.
        /// </summary>
        private static bool SameCopy(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // The same stack, or one matching it field by field, its place
            // in the grid included.
            return ReferenceEquals(a, b)
                   || (a.m_quality == b.m_quality
                       && a.m_variant == b.m_variant
                       && a.m_worldLevel == b.m_worldLevel
                       && a.m_crafterID == b.m_crafterID
                       && a.m_gridPos.x == b.m_gridPos.x
                       && a.m_gridPos.y == b.m_gridPos.y
                       && Math.Abs(a.m_durability - b.m_durability) < 0.011f
                       && a.m_shared.m_name == b.m_shared.m_name);
        }

        /// <summary>
        /// Only sets Over; no callback runs, so callers learn of the end by reading Over.
        /// </summary>
        private void Finish()
        {
            this.Over = true;
        }

        /// <summary>
        /// Builds a new PlanInput on each call from the request, the wearer and this run's state,
        /// so each plan sees the items taken off so far, the items sent away and the foods fixed by
        /// the first plan. The foods are still null for the first plan, and the views become its
        /// chests.
        /// </summary>
        internal PlanInput Input(List<ChestView> views)
        {
            PlanInput input = new PlanInput {
                Loadout = this.request.Loadout,
                Rules = this.rules,
                Grid = this.wearer.Grid,
                Inventory = this.wearer.Inventory,
                WornAs = this.wearer.WornAs,
                HiddenRight = this.wearer.HiddenRight,
                HiddenLeft = this.wearer.HiddenLeft,
                Favourite = Exchange.FavouriteOf(),
                PrefabOf = Capture.PrefabOf,
                Template = Codes.Template,
                TakenOff = this.request.TakenOff,
                KeepsTakenOff = this.request.KeepsTakenOff,
                Stays = this.request.Stays,
                KeptEarlier = this.Result.TakenOff,
                OffToGo = this.OffToGo,
                FoodsChosen = this.foods
            };

            input.Chests.AddRange(views);

            return input;
        }

        /// <summary>
        /// Used by FavouriteOf when ItemMarks' list can't be read, so every item counts as a
        /// favourite.
        /// </summary>
        private static bool Everything(ItemDrop.ItemData item)
        {
            return true;
        }

        /// <summary>
        /// Returns null for a chest open elsewhere that can't be shared. Distance is measured from
        /// the centre. Near holds only when the request names a NearFirst point and the chest is
        /// within NearRange of it: 4 units away with a range of 5 is near.
        /// </summary>
        internal static ChestView View(EquipRequest request, Container chest, UnityEngine.Vector3 centre)
        {
            bool shared = ChestFinder.OpenElsewhere(chest);

            if (shared && !ChestShare.CanShare(chest)) {
                return null;
            }

            UnityEngine.Vector3 where = ChestFinder.Where(chest);

            return new ChestView {
                Chest = chest,
                Contents = chest.GetInventory(),
                Distance = UnityEngine.Vector3.Distance(where, centre),
                Near = request.NearFirst != null
                       && UnityEngine.Vector3.Distance(where, request.NearFirst.Value) <= request.NearRange,
                Shared = shared,
                Fit = Setups.Reading(chest)
            };
        }

        /// <summary>
        ///   Plans where the plan's aways go among the given chests, tier by
        ///   tier as the chest mod routes stacks.
        /// </summary>
        internal List<Planned> Route(EquipPlan plan, List<Container> chests, ICollection<Container> awayNow)
        {
            List<Planned> puts = new List<Planned>();

            // Nothing to put away, or no chest to put into, yields no puts.
            if (plan.Aways.Count == 0 || chests.Count == 0) {
                return puts;
            }

            // Both lists run in the order of plan.Aways, so an item index from the planner maps
            // straight back to its away.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            List<StackPlanner.Item> find = new List<StackPlanner.Item>();

            foreach (Away away in plan.Aways) {
                items.Add(away.Item);
                find.Add(new StackPlanner.Item {
                    Name = away.Item.m_shared.m_name,
                    Quality = away.Item.m_quality,
                    WorldLevel = away.Item.m_worldLevel,
                    Amount = away.Amount,
                    MaxStack = away.Item.m_shared.m_maxStackSize
                });
            }

            List<Inventory> inventories = new List<Inventory>();
            List<StackPlanner.Chest> boxes = new List<StackPlanner.Chest>();

            // Each chest is described to the planner by its cell count, width times height, and
            // the stacks it already holds.
            foreach (Container chest in chests) {
                Inventory stock = chest.GetInventory();
                inventories.Add(stock);

                StackPlanner.Chest box = new StackPlanner.Chest { Cells = stock.GetWidth() * stock.GetHeight() };

                foreach (ItemDrop.ItemData stack in stock.GetAllItems()) {
                    box.Stacks.Add(new StackPlanner.Item {
                        Name = stack.m_shared.m_name,
                        Quality = stack.m_quality,
                        WorldLevel = stack.m_worldLevel,
                        Amount = stack.m_stack,
                        MaxStack = stack.m_shared.m_maxStackSize
                    });
                }

                boxes.Add(box);
            }

            StackRules putRules = Exchange.PutRules();

            // StackRouting ranks the chests for each item, in tiers; the lists are recast to
            // interfaces, and the planner reads item i's tiers through the lambda.
            List<IList<IList<int>>> tiers = StackRouting.Tiers(items, chests, inventories, putRules, awayNow)
                .ConvertAll(each => (IList<IList<int>>)each.ConvertAll(tier => (IList<int>)tier));

            foreach (StackPlanner.Put pair in StackPlanner.Plan(find, boxes, i => tiers[i],
                                                              putRules.TopUpFirst)) {
                // The planner's indexes point back into chests and plan.Aways.
                puts.Add(new Planned {
                    Chest = chests[pair.Chest],
                    Away = plan.Aways[pair.Item],
                    Amount = pair.Amount,
                    TopUpOnly = pair.TopUpOnly
                });
            }

            return puts;
        }

        /// <summary>
        ///   The rules putting away follows, read from the settings.
        /// </summary>
        internal static StackRules PutRules()
        {
            StackRules put = new StackRules {
                Chests = Settings.ChestRules(),
                Trophies = TrophyRule.AnyTrophyChest,
                OnlyWhereHeld = !Settings.PutAnyChest.Value,

                // Join stacks already there before starting new ones.
                TopUpFirst = true,
                LeaveOthersMarked = Settings.LeaveOthersMarked.Value
            };

            // Setup rules are only passed when PutSetUpFirst is on; otherwise Setups stays null.
            put.Setups = Settings.PutSetUpFirst.Value
                ? new SetupRules {
                    Of = Setups.Reading,
                    KeepHeld = Settings.KeepHeld.Value,
                    Overflow = Settings.PutOverflow.Value,
                    Others = Settings.PutOthers.Value
                }
                : null;
            put.AllRows = true;

            return put;
        }

        /// <summary>
        /// Returns a copy of the away set, to which callers may add without touching it. When
        /// chests are used, it also holds every chest ChestFinder reports as waited on around the
        /// centre.
        /// </summary>
        private HashSet<Container> Away()
        {
            HashSet<Container> hold = new HashSet<Container>(this.away);

            if (!this.request.UseChests) {
                return hold;
            }

            foreach (Container chest in ChestFinder.WaitedOn(this.request.Centre ?? this.wearer.Position,
                                                   Settings.ChestRules())) {
                hold.Add(chest);
            }

            return hold;
        }

        /// <summary>
        ///   The held chests in the order they were found nearby, then any
        ///   others that were held.
        /// </summary>
        private List<Container> NearestFirst(List<Container> held)
        {
            // Keeps nearby order and drops duplicates: nearby [A, B] with held [C, B] gives [B,
            // C].
            List<Container> order = new List<Container>(held.Count);

            foreach (Container near in this.nearby) {
                if (held.Contains(near) && !order.Contains(near)) {
                    order.Add(near);
                }
            }

            foreach (Container any in held) {
                if (!order.Contains(any)) {
                    order.Add(any);
                }
            }

            return order;
        }

        /// <summary>
        /// When every asked chest passes this and nothing is shared, NextRound skips the claim and
        /// settles at once.
        /// </summary>
        private static bool Mine(Container chest)
        {
            return ChestClaims.MayChange(chest);
        }

        /// <summary>
        /// One routed put: how much of an away goes into which chest, and whether ChestPut.Put may
        /// only top up existing stacks.
        /// </summary>
        internal sealed class Planned
        {
            internal Container Chest;

            internal Away Away;

            internal int Amount;

            internal bool TopUpOnly;
        }
    }
}
