/*
 * Declares the recorder's pendingKills map, from a long key to a double.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatStats.Model;

namespace CombatStats.Stats;

public sealed partial class EncounterRecorder
{
    private readonly Dictionary<long, double> pendingKills = new();
}
