/*
 * Moves the chosen inventory items into nearby chests over up to three rounds. Each round picks
 * the items, filters the nearby chests, plans the puts and claims the chests the plan uses;
 * Settled then replans against the chests actually held and makes the puts. A single Stack keeps
 * state across rounds: the failed and away chests, the last asked and nearby lists, the round
 * count and the StackResult being filled. Settled starts another round when a chest was missing or
 * reserved, and Finish hands the result to the caller once.
 */
using System;
using System.Collections.Generic;

namespace DrareVex.Chests
{
    /// <summary>Puts the items chosen for stacking into nearby chests, in up to three rounds.</summary>
    internal static class ChestStacker
    {
        /// <summary>
        /// Checked in NextRound: rounds 1 to 3 can start, and the call after the third Settled
        /// finishes.
        /// </summary>
        private const int Rounds = 3;

        /// <summary>
        /// The same task name goes to ChestClaims.Start and to the user's Guard, so both paths name
        /// the work alike.
        /// </summary>
        internal const string Task = "putting items into chests";

        /// <returns>false when the chest service was busy and nothing was started; the caller may try again.</returns>
        internal static bool Start(ChestUser user, StackRules rules, IList<Container> only, Action<StackResult> done)
        {
            // Each call builds a fresh Stack, so a retry after false starts from empty state; on
            // false, done has not been called.
            return new Stack(user, rules, only, done).NextRound(true);
        }

        private sealed class Stack
        {
            private readonly ChestUser user;
            private readonly StackRules rules;
            /// <summary>
            /// Null means chests are searched again each round; otherwise this holds the caller's
            /// chests once each, in the caller's order.
            /// </summary>
            private readonly List<Container> only;
            private readonly Action<StackResult> done;

            /// <summary>
            /// Counts started rounds; it rises only once a claim or guarded run begins, so a busy
            /// first attempt leaves it at 0.
            /// </summary>
            private int round;
            private bool finished;
            /// <summary>
            /// Filled across all rounds and handed to done by Finish.
            /// </summary>
            private readonly StackResult result = new StackResult();

            // Chests turned away or found unusable; they aren't asked again.
            private readonly HashSet<Container> failed = new HashSet<Container>();

            // Chests open elsewhere or that can't be claimed.
            private readonly HashSet<Container> away = new HashSet<Container>();

            // Chests still waited on, treated as away for this round.
            private readonly HashSet<Container> waited = new HashSet<Container>();

            // The chests asked for in the last round, and the chests found nearby then.
            private List<Container> lastAsked = new List<Container>();
            private List<Container> lastNearby = new List<Container>();

            internal Stack(ChestUser user, StackRules rules, IList<Container> only, Action<StackResult> done)
            {
                this.user = user;
                this.rules = rules;
                // Duplicates are dropped so each chest is planned and asked for once, and the copy
                // isn't changed by later edits to the caller's list.
                if (only != null)
                {
                    this.only = new List<Container>();
                    foreach (Container chest in only)
                    {
                        if (!this.only.Contains(chest)) this.only.Add(chest);
                    }
                }

                this.done = done;
            }

            /// <param name="first">true for the first round, which returns false instead of finishing when the chest service is busy.</param>
            internal bool NextRound(bool first)
            {
                Player player = Player.m_localPlayer;
                // No player, a switched-off user or the round cap all end the run with whatever
                // was moved so far.
                if (player == null || !user.IsOn || round >= Rounds)
                {
                    Finish();
                    return true;
                }

                List<ItemDrop.ItemData> items = StackItems.Choose(player, rules);
                if (items.Count == 0)
                {
                    // NoItems is set only when nothing was stackable at the very start; in a later
                    // round an empty list just ends the run.
                    result.NoItems = first;
                    Finish();
                    return true;
                }

                List<Container> nearby = Nearby(player, items);
                lastNearby = nearby;
                // Only chests the plan would actually put into are claimed; with none there is
                // nothing to do.
                List<Container> asked = Planned(items, nearby);
                if (asked.Count == 0)
                {
                    Finish();
                    return true;
                }

                // When every chest may already be changed here, no claim is needed.
                bool mine = asked.TrueForAll(Mine);
                // A busy service ends a later round, but the first round returns false before
                // round is raised so the caller can try again.
                if (!mine && ChestClaims.Busy)
                {
                    if (first) return false;
                    Finish();
                    return true;
                }

                round++;
                lastAsked = asked;

                // Chests already changeable need no claim: Settled runs through the user's guard
                // with every asked chest counted as held.
                if (mine)
                {
                    var held = new ClaimResult();
                    held.Held.AddRange(asked);
                    user.Guard(Task, () => Settled(held));
                    return true;
                }

                // When the claim can't start, the first round undoes its round++ and returns
                // false; later rounds finish.
                if (!ChestClaims.Start(user, asked, null, null, Settled, Task))
                {
                    if (first)
                    {
                        round--;
                        return false;
                    }

                    Finish();
                }

                return true;
            }

            private List<Container> Nearby(Player player, List<ItemDrop.ItemData> items)
            {
                // Candidates come from the only list or a fresh search around the player; earlier
                // failures and chests without a valid network view are dropped.
                List<Container> all = only ?? ChestFinder.Find(ChestFinder.Where(player), rules.Chests);
                var chests = new List<Container>();
                foreach (Container chest in all)
                {
                    if (chest == null || failed.Contains(chest)) continue;
                    ZNetView view = ChestHooks.NetView(chest);
                    if (view == null || !view.IsValid()) continue;

                    if (ChestFinder.OpenElsewhere(chest))
                    {
                        // Counted only in round 0 and only if the chest would take some item, so a
                        // chest that stays busy isn't counted again; either way it is marked
                        // failed and away and isn't asked again.
                        if (round == 0 && WouldTake(chest, items)) result.ChestsInUse += 1;
                        failed.Add(chest);
                        away.Add(chest);
                    }
                    else if (ChestClaims.CantClaim(chest, user))
                    {
                        if (round == 0 && WouldTake(chest, items)) result.ChestsOutOfReach++;
                        failed.Add(chest);
                        away.Add(chest);
                    }
                    else
                    {
                        chests.Add(chest);
                    }
                }

                // Waited chests are rebuilt every round and looked up only when no only list was
                // given and rules.Setups is set; they stay in the returned list but join the away
                // set through Away().
                waited.Clear();
                if (only == null && rules.Setups != null)
                {
                    foreach (Container chest in ChestFinder.WaitedOn(ChestFinder.Where(player), rules.Chests))
                    {
                        waited.Add(chest);
                        if (round == 0 && WouldTake(chest, items)) result.ChestsInUse += 1;
                    }
                }

                return chests;
            }

            /// <returns>true when any of these is what this chest is for</returns>
            private bool WouldTake(Container chest, List<ItemDrop.ItemData> items)
            {
                Inventory inventory = chest.GetInventory();
                foreach (ItemDrop.ItemData item in items)
                {
                    int rank = StackRouting.Rank(chest, inventory, item, rules);
                    // A rank from 0 to 2 means the chest is meant for the item; a negative rank or
                    // 3 and up doesn't, and one match is enough.
                    if (rank >= 0 && rank < StackRouting.AnyChest) return true;
                }

                return false;
            }

            private List<Container> Planned(List<ItemDrop.ItemData> items, List<Container> chests)
            {
                var asked = new List<Container>();
                // The plan's chest indexes point into chests; each chest is listed once, in the
                // order its first put appears.
                foreach (StackPlanner.Put put in Plan(items, chests, Away()))
                {
                    if (!asked.Contains(chests[put.Chest])) asked.Add(chests[put.Chest]);
                }

                return asked;
            }

            /// <summary>The chests counted as away, together with those waited on.</summary>
            private HashSet<Container> Away()
            {
                // A copy, so callers can add to it without changing the away field.
                var away = new HashSet<Container>(this.away);
                away.UnionWith(waited);
                return away;
            }

            private List<StackPlanner.Put> Plan(List<ItemDrop.ItemData> items, List<Container> chests, ICollection<Container> awayNow)
            {
                // models and cells run parallel to chests, so planner chest index i names
                // chests[i].
                var models = new List<Inventory>(chests.Count);
                var cells = new List<StackPlanner.Chest>(chests.Count);
                foreach (Container chest in chests)
                {
                    Inventory inventory = chest.GetInventory();
                    models.Add(inventory);
                    cells.Add(Model(inventory));
                }

                var stacks = new List<StackPlanner.Item>(items.Count);
                foreach (ItemDrop.ItemData item in items) stacks.Add(Model(item));

                // Routing gives, for each item index, tiers of chest indexes; ConvertAll rewraps
                // them because List<List<int>> doesn't convert to IList<IList<int>> on its own.
                List<List<List<int>>> tiers = StackRouting.Tiers(items, chests, models, rules, awayNow);
                List<IList<IList<int>>> preference = tiers.ConvertAll(each => (IList<IList<int>>)each.ConvertAll(tier => (IList<int>)tier));
                return StackPlanner.Plan(stacks, cells, i => preference[i], rules.TopUpFirst);
            }

            private void Settled(ClaimResult held)
            {
                // Counts are added before the player check, so a run that ends here still reports
                // them.
                result.ChestsInUse += held.InUse;
                result.ChestsNoAnswer += held.NoAnswer;

                // If any asked chest was in use, unanswered or gone, every asked chest not held is
                // marked failed and away, so the next round plans without it.
                bool someMissing = held.InUse + held.NoAnswer + held.Gone > 0;
                if (someMissing)
                {
                    foreach (Container chest in AskedButNotHeld(held))
                    {
                        failed.Add(chest);
                        away.Add(chest);
                    }
                }

                Player player = Player.m_localPlayer;
                // Time has passed while the claims were pending, so the player and the user's
                // state are checked again here.
                if (player == null || !user.IsOn || player.IsTeleporting())
                {
                    Finish();
                    return;
                }

                // Held chests in the order they were found nearby.
                var asked = new List<Container>();
                bool someoneSaidNo = false;
                foreach (Container chest in NearestFirst(held.Held))
                {
                    // Each held chest is reloaded before its reserve check and before the plan
                    // reads its contents.
                    ChestHooks.Reload(chest);

                    // Reserved chests are skipped unless reserved ones may be used; another round is tried.
                    if (!rules.Chests.UseReserved && ChestReserve.IsReserved(chest))
                    {
                        result.ChestsReserved++;
                        failed.Add(chest);
                        someoneSaidNo = true;
                        continue;
                    }

                    asked.Add(chest);
                }

                // Nearby chests that weren't held count as away for this plan.
                var awayNow = Away();
                foreach (Container chest in lastNearby)
                {
                    if (!held.Held.Contains(chest)) awayNow.Add(chest);
                }

                var sent = new List<Container>();
                try
                {
                    // Items are chosen again because the inventory may have changed while the
                    // claims were pending; this plan uses only held, unreserved chests.
                    List<ItemDrop.ItemData> items = StackItems.Choose(player, rules);
                    Inventory carried = player.GetInventory();
                    foreach (StackPlanner.Put put in Plan(items, asked, awayNow))
                    {
                        Container chest = asked[put.Chest];
                        ItemDrop.ItemData item = items[put.Item];
                        // Name and hotbar row are read before the put, so the totals use the stack
                        // as it was planned.
                        string name = item.m_shared.m_name;
                        bool fromHotbar = item.m_gridPos.y == 0; // the hotbar is row 0
                        // A chest enters sent on its first put and leaves again if that put moved
                        // nothing; a later put that moves items adds it back.
                        bool firstSend = !sent.Contains(chest);
                        if (firstSend) sent.Add(chest);
                        int got = ChestPut.Put(chest, carried, item, put.Amount, put.TopUpOnly, rules.Chests.UseReserved);
                        if (got > 0)
                        {
                            // Example: moving 20 and then 5 of one name into the same chest leaves
                            // 25 for that name in MovedByName and MovedInto, with the chest once
                            // in ChestsUsed.
                            result.Moved += got;
                            result.MovedByName.TryGetValue(name, out int byName);
                            result.MovedByName[name] = byName + got;
                            if (fromHotbar) result.FromHotbar += got;
                            if (!result.ChestsUsed.Contains(chest)) result.ChestsUsed.Add(chest);

                            Dictionary<string, int> into;
                            if (!result.MovedInto.TryGetValue(chest, out into)) result.MovedInto[chest] = into = new Dictionary<string, int>();
                            into.TryGetValue(name, out int already);
                            into[name] = already + got;
                        }
                        else if (firstSend)
                        {
                            // Nothing went in, so the chest needn't be sent.
                            sent.Remove(chest);
                        }
                    }
                }
                finally
                {
                    // Runs even if planning or putting throws, so every chest that got items is
                    // held and its ZDO force-sent; each chest has its own try, so one failure
                    // doesn't stop the rest.
                    foreach (Container chest in sent)
                    {
                        try
                        {
                            ChestClaims.Hold(chest);
                            ZDOMan.instance.ForceSendZDO(ChestHooks.NetView(chest).GetZDO().m_uid);
                        }
                        catch (Exception error)
                        {
                            user.Log.LogWarning("[CyvaRo Mods chest service] A chest put into couldn't be sent or held: " + error);
                        }
                    }
                }

                // Another round starts only when chests were missing or refused; NextRound(false)
                // finishes by itself on the round cap, a busy service or nothing left.
                if (someMissing || someoneSaidNo) NextRound(false);
                else Finish();
            }

            private IEnumerable<Container> AskedButNotHeld(ClaimResult held)
            {
                foreach (Container chest in lastAsked)
                {
                    // Lazy, but iterated at once in Settled while lastAsked is still this round's
                    // list.
                    if (!held.Held.Contains(chest)) yield return chest;
                }
            }

            private List<Container> NearestFirst(List<Container> held)
            {
                var ordered = new List<Container>(held.Count);
                foreach (Container chest in lastNearby)
                {
                    // Order follows lastNearby, the list this round was planned from; the Contains
                    // checks keep each chest once.
                    if (held.Contains(chest) && !ordered.Contains(chest)) ordered.Add(chest);
                }

                // Held chests no longer among the nearby ones follow in their own order.
                foreach (Container chest in held)
                {
                    if (!ordered.Contains(chest)) ordered.Add(chest);
                }

                return ordered;
            }

            private void Finish()
            {
                // done must run once only; any later call does nothing.
                if (finished) return;
                finished = true;
                done(result);
            }

            /// <summary>
            /// True when the chest may already be changed without a claim; NextRound skips claiming
            /// only if every asked chest passes.
            /// </summary>
            private static bool Mine(Container chest) => ChestClaims.MayChange(chest);

            private static StackPlanner.Item Model(ItemDrop.ItemData item) => new StackPlanner.Item
            {
                Name = item.m_shared.m_name,
                Quality = item.m_quality,
                WorldLevel = item.m_worldLevel,
                Amount = item.m_stack,
                MaxStack = item.m_shared.m_maxStackSize
            };

            private static StackPlanner.Chest Model(Inventory inventory)
            {
                // Cells is width times height, so a 5 by 3 inventory gives 15; its current stacks
                // are listed for the planner to fill around.
                var chest = new StackPlanner.Chest { Cells = inventory.GetWidth() * inventory.GetHeight() };
                foreach (ItemDrop.ItemData item in inventory.GetAllItems()) chest.Stacks.Add(Model(item));
                return chest;
            }
        }
    }
}
