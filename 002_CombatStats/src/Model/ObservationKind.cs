/*
 * Eight kinds of recorded event, from activity and damage to spawns.
 */
namespace CombatStats.Model;

public enum ObservationKind { Activity, Damage, Engagement, Death, Healing, DotAdded, DotCleared, Spawn }
