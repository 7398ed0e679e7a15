/*
 * Four fight views: current, last, overall and history.
 */
namespace CombatStats.Stats;

public enum FightView { Current, Last, Overall, History }
