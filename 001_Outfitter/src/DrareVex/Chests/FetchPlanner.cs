using System.Collections.Generic;

namespace DrareVex.Chests
{
    /// <summary>How a backpack is filled from the chests the player stands at, as planned values, so no chest handling is in here.</summary>
    internal static class FetchPlanner
    {
        /// <summary>What one source should give up towards the missing items: the index into the source list,
        /// the item (including its "$"-suffix when there is one), and the amount.</summary>
        internal readonly struct Take
        {
            internal readonly int Source;
            internal readonly string Item;
            internal readonly int Amount;

            internal Take(int source, string item, int amount)
            {
                Source = source;
                Item = item;
                Amount = amount;
            }
        }

        /// <summary>The draw from the sources: plain items first, and the rest only from what the plain round left in each source.</summary>
        internal static List<Take> PlanLevelsFirst(IDictionary<string, int> wanted, IList<Dictionary<string, int>> sources)
        {
            Dictionary<string, int> plain = new Dictionary<string, int>();
            Dictionary<string, int> modified = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> pair in wanted)
            {
                if (pair.Value <= 0) continue;
                ChestStock.Parse(pair.Key, out string _, out int quality);
                (quality >= 0 ? plain : modified)[pair.Key] = pair.Value;
            }
            List<Take> plan = Plan(plain, sources);
            // What the plain round takes from a source is not offered a second time.
            if (modified.Count == 0 || plan.Count == 0) { plan.AddRange(Plan(modified, sources)); return plan; }
            List<Dictionary<string, int>> remaining = new List<Dictionary<string, int>>();
            foreach (Dictionary<string, int> source in sources) remaining.Add(new Dictionary<string, int>(source));
            foreach (Take take in plan)
            {
                ChestStock.Parse(take.Item, out string name, out int _);
                if (remaining[take.Source].TryGetValue(name, out int had)) remaining[take.Source][name] = had > take.Amount ? had - take.Amount : 0;
            }
            plan.AddRange(Plan(modified, remaining));
            return plan;
        }

        /// <summary>Spread each wanted stack over the sources, one source at a time, asking each only for what it still holds.</summary>
        internal static List<Take> Plan(IDictionary<string, int> wanted, IList<Dictionary<string, int>> sources)
        {
            List<Take> plan = new List<Take>();
            foreach (KeyValuePair<string, int> want in wanted)
            {
                int left = want.Value;
                for (int s = 0; s < sources.Count && left > 0; s++)
                {
                    if (!sources[s].TryGetValue(want.Key, out int have) || have <= 0) continue;
                    int fetch = have < left ? have : left;
                    plan.Add(new Take(s, want.Key, fetch));
                    left -= fetch;
                }
            }
            return plan;
        }
    }
}
