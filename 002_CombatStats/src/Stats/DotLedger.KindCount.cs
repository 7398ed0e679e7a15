using CombatStats.Model;
using System.Collections.Generic;
using System.Linq;

namespace CombatStats.Stats
{
    // Joins periodic hits to the actor and original damage kind that started them.
    public sealed partial class DotLedger
    {
        private const int KindCount = 11;
    }
}
