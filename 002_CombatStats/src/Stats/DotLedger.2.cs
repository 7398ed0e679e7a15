using CombatStats.Model;
using System.Collections.Generic;
using System.Linq;

namespace CombatStats.Stats
{
    // Joins periodic hits to the actor and original damage kind that started them.
    public sealed class DotLedger
    {
        private const int ChannelCount = 11;

        public sealed class Credit
        {
            public string Name = "";
            public float[] Amounts = new float[ChannelCount];
            public Dictionary<string, float> Pets = new();
        }
        private sealed class Share { public long Actor; public string Name = ""; public string Pet = ""; public float Remaining; }
        private readonly Dictionary<string, List<Share>> pools = new();
        private static string Key(string target, int kind) { return target + "/" + kind; }

        public void Add(Observation hit)
        {
            var key = Key(hit.Target, hit.DotKind);
            if (!pools.TryGetValue(key, out var shares)) pools[key] = shares = new();
            if (hit.ReplaceDot || hit.DotBefore <= 0)
            {
                shares.Clear();
            }
            else
            {
                // Merges with a different amount keep shares proportional.
                var remaining = shares.Sum(x => x.Remaining);
                if (remaining > hit.DotBefore && remaining > 0) foreach (var share in shares) share.Remaining *= hit.DotBefore / remaining;
                else if (hit.DotBefore > remaining + 0.001f) shares.Add(new Share { Remaining = hit.DotBefore - remaining });
            }
            if (hit.DotAmount > 0) shares.Add(new Share { Actor = hit.Actor, Name = hit.ActorName, Pet = hit.Pet, Remaining = hit.DotAmount });
        }

        public Dictionary<long, Credit> Tick(Observation hit)
        {
            var result = new Dictionary<long, Credit>();
            for (var kind = 0; kind < ChannelCount; kind++)
            {
                if (hit.Amounts[kind] <= 0 || !pools.TryGetValue(Key(hit.Target, kind), out var shares)) continue;
                var remaining = shares.Sum(x => x.Remaining);
                if (remaining <= 0) continue;
                foreach (var share in shares)
                {
                    var proportion = share.Remaining / remaining;
                    if (share.Actor != 0)
                    {
                        if (!result.TryGetValue(share.Actor, out var credit)) result[share.Actor] = credit = new Credit { Name = share.Name };
                        var gross = hit.Amounts[kind] * proportion;
                        credit.Amounts[kind] += gross;
                        if (share.Pet.Length > 0) Combatant.AddTo(credit.Pets, share.Pet, gross);
                    }
                    share.Remaining = System.Math.Max(0, share.Remaining - hit.Consumed[kind] * proportion);
                }
                if (shares.All(x => x.Remaining <= 0.001f)) pools.Remove(Key(hit.Target, kind));
            }
            return result;
        }
        public void Clear(string target, int kind) { pools.Remove(Key(target, kind)); }
        public void ClearTarget(string target) { for (var kind = 0; kind < ChannelCount; kind++) Clear(target, kind); }
    }
}
