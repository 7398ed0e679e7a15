/*
 * Three modes the meter can be set to: Auto, Always, Off.
 */
namespace CombatStats.Model;

public enum MeterMode { Auto, Always, Off }
