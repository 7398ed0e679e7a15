/*
 * Splits damage-over-time ticks among the actors who applied them, when the game reports only one
 * remainder per target and damage kind. Add keeps a pool of shares per target and kind and
 * reconciles it with the remainder each application reports. Tick divides each tick's amounts by
 * every share's part of that pool, credits the actors and lowers each share by what the tick
 * consumed. Expire drops pools idle for more than two minutes; Clear and ClearTarget drop them on
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatStats.Model;

namespace CombatStats.Stats
{
    /// <summary>
    /// The game tracks only a target's aggregate damage-over-time remainder.
    /// Each tick is apportioned among the actors by their share of that
    /// remainder.
    /// </summary>
    public sealed partial class DotLedger
    {
        /// <summary>
        /// Credit holds one actor's result from a single Tick: amounts by kind index and per-pet
        /// sums.
        /// </summary>
        public sealed class Credit
        {
            public string Name = "";
            public float[] Amounts = new float[KindCount];
            public Dictionary<string, float> Pets = new Dictionary<string, float>();
        }

        /// <summary>
        /// A share with Actor 0 stands for remainder nobody can be credited with; Part keeps the
        /// fraction used at the last tick.
        /// </summary>
        private sealed class Share
        {
            public long Actor;
            public string Name = "";
            public float Remaining;
            public string Pet = "";
            public float Part;
        }

        private sealed class Pool
        {
            /// <summary>
            /// The latest time seen by Add or Tick, which Expire compares with now.
            /// </summary>
            public double Reported;
            public readonly List<Share> Shares = new List<Share>();
        }

        private readonly Dictionary<string, Pool> pools = new Dictionary<string, Pool>();
        public int Count { get { return pools.Count; } }

        private static string Key(string target, int kind) { return target + "/" + kind; }

        public void Add(Observation hit)
        {
            string key = Key(hit.Target, hit.DotKind);
            Pool pool;
            if (!pools.TryGetValue(key, out pool)) pools[key] = pool = new Pool();
            pool.Reported = Math.Max(pool.Reported, hit.Time);
            var old = pool.Shares;

            // A replacement or an empty remainder discards the old shares.
            // Otherwise the shares are scaled down to the reported remainder,
            // or an unattributed share covers the difference.
            if (hit.ReplaceDot || hit.DotBefore <= 0)
            {
                old.Clear();
            }
            else
            {
                old.RemoveAll(x => x.Remaining <= 0.001f);
                float remaining = old.Sum(x => x.Remaining);
                // If the shares exceed the reported remainder, they are scaled to fit: shares of
                // 30 and 10 against a remainder of 20 become 15 and 5, keeping the 3:1 split.
                if (remaining > hit.DotBefore && remaining > 0)
                {
                    foreach (var share in old) share.Remaining *= hit.DotBefore / remaining;
                }
                else if (hit.DotBefore > remaining + 0.001f)
                {
                    // When the game reports more than the shares cover, the extra goes to an
                    // unattributed share, which absorbs its part of later ticks without crediting
                    // anyone.
                    old.Add(new Share { Remaining = hit.DotBefore - remaining });
                }
            }
            if (hit.DotAmount > 0)
            {
                old.Add(new Share { Actor = hit.Actor, Name = hit.ActorName, Pet = hit.Pet, Remaining = hit.DotAmount });
            }
        }

        public Dictionary<long, Credit> Tick(Observation hit)
        {
            var result = new Dictionary<long, Credit>();
            for (int kind = 0; kind < KindCount; kind++)
            {
                if (hit.Amounts[kind] <= 0) continue;
                Pool pool;
                if (!pools.TryGetValue(Key(hit.Target, kind), out pool)) continue;
                pool.Reported = Math.Max(pool.Reported, hit.Time);
                var shares = pool.Shares;
                float total = shares.Sum(x => x.Remaining);
                // Once the shares are used up but the game still ticks, the fractions from the
                // previous tick are reused; with no earlier fractions the tick is skipped.
                bool exhausted = total <= 0.001f;
                if (exhausted && shares.Sum(x => x.Part) <= 0) continue;
                foreach (var share in shares)
                {
                    // With shares of 30 and 10 and a tick of 8, the first actor gets 6 and the
                    // second 2.
                    float fraction = exhausted ? share.Part : share.Remaining / total;
                    if (share.Actor != 0)
                    {
                        Credit credit;
                        if (!result.TryGetValue(share.Actor, out credit)) result[share.Actor] = credit = new Credit { Name = share.Name };
                        float amount = hit.Amounts[kind] * fraction;
                        credit.Amounts[kind] += amount;
                        if (share.Pet.Length > 0) Combatant.AddTo(credit.Pets, share.Pet, amount);
                    }
                    share.Part = fraction;
                    // Remaining is lowered by the share of what the tick consumed, not of the
                    // damage it dealt, and never drops below zero.
                    share.Remaining = Math.Max(0, share.Remaining - hit.Consumed[kind] * fraction);
                }
            }
            return result;
        }

        // Pools without an update for two minutes are dropped.
        public void Expire(double now)
        {
            if (pools.Count == 0) return;
            const double timeout = 120.0;
            foreach (var key in pools.Where(x => now - x.Value.Reported > timeout).Select(x => x.Key).ToList()) pools.Remove(key);
        }

        public void Clear(string target, int kind) { pools.Remove(Key(target, kind)); }
        public void ClearTarget(string target) { for (int kind = 0; kind < KindCount; kind++) Clear(target, kind); }
    }
}
