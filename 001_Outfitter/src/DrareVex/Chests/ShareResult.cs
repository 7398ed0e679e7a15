using System.Collections.Generic;

namespace DrareVex.Chests;

/// <summary>
/// One chest's part in a fetch: the amounts wanted of each item, in the order
/// they were first asked for, and the result it was given.
/// </summary>
internal sealed class ShareTake
{
    internal readonly Container Chest;
    internal readonly List<KeyValuePair<string, int>> Wants = new();
    internal ShareResult Result;

    internal ShareTake(Container chest)
    {
        Chest = chest;
    }

    /// <summary>Adds an amount to one item's request; amounts of zero or less
    /// are ignored.</summary>
    internal void Add(string key, int amount)
    {
        if (amount <= 0)
        {
            return;
        }

        for (int i = 0; i < Wants.Count; i++)
        {
            if (Wants[i].Key == key)
            {
                Wants[i] = new KeyValuePair<string, int>(key, Wants[i].Value + amount);
                return;
            }
        }

        Wants.Add(new KeyValuePair<string, int>(key, amount));
    }
}

/// <summary>
/// What was done with a <see cref="ShareTake"/>: what was asked of each item,
/// what the chest gave, and the take's status.
/// </summary>
internal sealed class ShareResult
{
    internal Container Chest;
    internal ShareStatus Status;
    internal int Dropped;
    internal bool NoRoom;

    internal readonly Dictionary<string, int> Asked = new();
    internal readonly Dictionary<string, int> Given = new();

    internal int GivenOf(string key) => Given.TryGetValue(key, out int got) ? got : 0;
    internal int GivenInAll
    {
        get
        {
            int total = 0;
            foreach (int item in Given.Values)
            {
                total += item;
            }

            return total;
        }
    }
}
