/*
 * The three streams a fight's rows are kept by, as used in Encounter.Rows.
 */
namespace CombatStats.Model;

public enum CombatChannel { DamageDealt, DamageTaken, Healing }
