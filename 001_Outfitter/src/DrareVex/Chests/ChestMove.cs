/*
 * Moves goods between chests on a list of orders and tallies what happened in a MoveResult passed
 * to done. Start drops unusable orders and gathers the distinct chests. It then either runs Moved
 * straight under the user's guard, when every chest may already be changed, or asks ChestClaims to
 * claim them with Moved as the continuation. Moved reloads the held chests and leaves out reserved
 * ones unless useReserved is set. It carries out each order stack by stack through ChestPut.Move,
 * then holds and force-sends every chest it recorded as changed.
 */
using System;
using System.Collections.Generic;

namespace DrareVex.Chests
{
    /// <summary>
    /// Key is split by ChestStock.Parse into an item name and a quality, and a negative quality
    /// matches any quality; TopUpOnly is passed unchanged to ChestPut.Move.
    /// </summary>
    internal sealed class MoveOrder
    {
        internal Container From;
        internal Container To;
        internal string Key;
        internal int Amount;
        internal bool TopUpOnly;
    }

    internal sealed class MoveResult
    {
        internal int Moved;
        /// <summary>
        /// Counts unusable orders, orders with an end that was not held or was reserved, and every
        /// usable order when the user is off.
        /// </summary>
        internal int OrdersSkipped;
        /// <summary>
        /// Counted when some stack moved less than asked and the order still ended under its
        /// amount.
        /// </summary>
        internal int OrdersShort;
        internal int ChestsInUse;
        internal int ChestsNoAnswer;
        internal int ChestsReserved;

        internal int MovedOf(string key)
        {
            // A key that never moved anything reads as 0.
            return MovedByKey.TryGetValue(key, out var moved) ? moved : 0;
        }

        /// <summary>
        /// Sums over all orders that share a key.
        /// </summary>
        internal readonly Dictionary<string, int> MovedByKey = new Dictionary<string, int>();
    }

    /// <summary>
    /// Moves goods between chests. Every chest a move touches is held first, and every chest
    /// whose contents changed is held and sent at the end.
    /// </summary>
    internal static class ChestMove
    {
        internal const string Task = "moving items between chests";

        /// <summary>Starts a guarded move. Unusable orders (missing chests, the same chest on both
        /// ends, no key or no amount) are counted as skipped.</summary>
        internal static bool Start(ChestUser user, IList<MoveOrder> orders, bool useReserved,
            Action<MoveResult> done)
        {
            var moves = new List<MoveOrder>();
            // Distinct chests in order of first appearance; this list is what gets claimed.
            var chests = new List<Container>();
            int unfit = 0;
            foreach (var o in orders)
            {
                // From == To compares the Container references.
                if (o == null || o.From == null || o.To == null || o.From == o.To
                    || string.IsNullOrEmpty(o.Key) || o.Amount <= 0)
                {
                    unfit++;
                    continue;
                }

                moves.Add(o);
                foreach (var c in new[] { o.From, o.To })
                {
                    if (!chests.Contains(c))
                    {
                        chests.Add(c);
                    }
                }
            }

            // When every chest may already be changed here, the move runs straight off that
            // hold instead of claiming them again.
            if (chests.TrueForAll(Mine))
            {
                var held = new ClaimResult();
                held.Held.AddRange(chests);
                user.Guard(Task, () => Moved(user, moves, unfit, useReserved, held, done));
                return true;
            }
            // Start returns whatever ChestClaims.Start returns; the already-held path always
            // returns true.
            return ChestClaims.Start(user, chests, null, null,
                held => Moved(user, moves, unfit, useReserved, held, done), Task);
        }

        private static void Moved(ChestUser user, List<MoveOrder> orders, int unfit, bool useReserved,
            ClaimResult held, Action<MoveResult> done)
        {
            var result = new MoveResult
            {
                ChestsInUse = held.InUse,
                ChestsNoAnswer = held.NoAnswer,
                OrdersSkipped = unfit,
            };
            // When the user is off, every usable order counts as skipped and no chest is reloaded
            // or sent.
            if (!user.IsOn)
            {
                result.OrdersSkipped += orders.Count;
                done(result);
                return;
            }

            // Only held chests can support moves.
            var load = new HashSet<Container>();
            foreach (var c in held.Held)
            {
                // A reserved chest moves nothing unless reserved goods are wanted.
                ChestHooks.Reload(c);
                if (!useReserved && ChestReserve.IsReserved(c))
                {
                    result.ChestsReserved++;
                    continue;
                }
                load.Add(c);
            }

            // Every chest whose contents changed is held and sent once, at the end.
            var changed = new List<Container>();
            try
            {
            foreach (var o in orders)
            {
                // Either end missing from the load set skips the whole order.
                if (!load.Contains(o.From) || !load.Contains(o.To))
                {
                    result.OrdersSkipped++;
                    continue;
                }

                ChestStock.Parse(o.Key, out var wantName, out var wantQuality);
                var stacks = new List<ItemDrop.ItemData>();
                foreach (var item in o.From.GetInventory().GetAllItems())
                {
                    if (item.m_shared.m_name != wantName)
                    {
                        continue;
                    }
                    if (wantQuality >= 0 && item.m_quality != wantQuality)
                    {
                        continue;
                    }
                    // Goods somebody is holding are left alone.
                    if (ChestHooks.InHisHand(item))
                    {
                        continue;
                    }
                    stacks.Add(item);
                }
                // ChestStock.TakeOrder, given the stack sizes, decides which matching stacks are
                // drawn from first.
                stacks.Sort((a, b) => ChestStock.TakeOrder(a, b, a.m_stack, b.m_stack));

                int remaining = o.Amount;
                var added = new List<Container>();
                // Both ends are recorded as changed before anything moves; added keeps only the
                // ones this order added, so they can be withdrawn later.
                foreach (var end in new[] { o.From, o.To })
                {
                    if (!changed.Contains(end))
                    {
                        changed.Add(end);
                        added.Add(end);
                    }
                }
                bool shorted = false;
                foreach (var item in stacks)
                {
                    if (remaining <= 0)
                    {
                        break;
                    }
                    // For an amount of 50 with stacks of 20 and 40, the first call asks for 20
                    // and, if all 20 move, the second asks for min(30, 40) = 30.
                    int amount = Math.Min(remaining, item.m_stack);
                    int got = ChestPut.Move(o.From, o.To, item, amount, o.TopUpOnly, useReserved);
                    remaining -= got;
                    result.Moved += got;
                    result.MovedByKey[o.Key] = result.MovedOf(o.Key) + got;
                    if (got < amount)
                    {
                        shorted = true;
                    }
                }

                // A stack that moves short can be covered by later stacks; once remaining reaches
                // 0 the order is not counted as short.
                if (shorted && remaining > 0)
                {
                    result.OrdersShort++;
                }

                // Chests this order added that ended up with nothing moved are not sent.
                if (remaining == o.Amount)
                {
                    foreach (var chest in added)
                    {
                        changed.Remove(chest);
                    }
                }
            }
            }
            finally
            {
                // The finally sends the recorded chests even when an order throws; done is then
                // not called, because the exception carries on past the finally.
                foreach (var c in changed)
                {
                    // Each chest has its own try, so one failed hold or send is logged and the
                    // rest still go out.
                    try
                    {
                        ChestClaims.Hold(c);
                        ZDOMan.instance.ForceSendZDO(ChestHooks.NetView(c).GetZDO().m_uid);
                    }
                    catch (Exception e)
                    {
                        user.Log.LogWarning($"[CyvaRo Mods chest service] A chest moved between couldn't be sent or held: {e}");
                    }
                }
            }
            done(result);
        }

        /// <summary>
        /// Used to test whether every chest in a move may already be changed without claiming it
        /// again.
        /// </summary>
        private static bool Mine(Container chest)
        {
            return ChestClaims.MayChange(chest);
        }
    }
}
