/*
 * Turns a hit whose DamageState was captured into a damage observation, with its amounts scaled
 * down to the health the target had left, and queues it on Plugin.Sync.
 */
namespace CombatStats.Collect;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CombatStats.Model;
using CombatStats.Net;

/// <summary>Translate live damage and status hooks into normalized combat observations.</summary>
internal sealed partial class DamageCollector
{
    internal sealed class DamageState
    {
        internal float Health;
        internal bool Valid;
        internal float[] Raw;
    }

    internal sealed class RpcContext
    {
        internal Character Target;
        internal HitData Hit;
    }

    internal void Applied(Character target, HitData hit, DamageState state)
    {
        if (!state.Valid || hit == null) return;
        var report = Create(target, hit);
        if (report == null) return;
        var values = Values(hit);
        var requested = values.Sum();
        // Hits summing to 0.1 or less are dropped, which also keeps the division by requested
        // below well away from zero.
        if (requested <= 0.1f) return;
        // Example: 50 requested against 20 health gives actual 20 and scale 0.4, so every kind is
        // multiplied by 0.4 and the amounts sum to 20, while Overkill becomes 30; negative health
        // counts as 0, which scales everything to 0.
        var actual = Math.Min(requested, Math.Max(0, state.Health));
        var scale = actual / requested;
        for (var i = 0; i < values.Length; i++) values[i] *= scale;
        report.Kind = ObservationKind.Damage;
        report.Amounts = values;
        report.Overkill = requested - actual;
        report.Periodic = CurrentEffect is SE_Burning or SE_Poison;
        // A hit with neither actor nor victim is kept only when it comes from burning or poison.
        if (report.Actor == 0 && report.Victim == 0 && !report.Periodic) return;
        if (report.Periodic) report.Consumed = state.Raw;
        Plugin.Sync.Queue(report);
    }
}
