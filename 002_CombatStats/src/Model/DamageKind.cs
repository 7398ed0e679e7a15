/*
 * Eleven damage kinds, matching the eleven slots of CombatantRow.ByKind.
 */
namespace CombatStats.Model;

public enum DamageKind { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit, Generic }
