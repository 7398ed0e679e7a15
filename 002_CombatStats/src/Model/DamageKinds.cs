/*
 * Default colours per damage kind, the slot indexes of the kinds that burn and poison, and the sum
 * of an amounts array.
 */
using System.Linq;

namespace CombatStats.Model;

public static class DamageKinds
{
    /// <summary>Slot indexes of DamageKind.Fire, Poison and Spirit in an amounts array.</summary>
    public const int Fire = 5, Poison = 8, Spirit = 9;

    static readonly string[] Colors =
        ["#b8a88a", "#d8d8d8", "#9fb4c8", "#a67c52", "#8c8c8c", "#ff6633", "#66ccff", "#ffe066", "#66cc44", "#d9c7ff", "#ffffff"];

    public static string ColorHex(DamageKind kind) => Colors[(int)kind];

    public static float Total(float[] amounts) => amounts.Sum();
}
