using UnityEngine;

namespace CombatStats.Model
{
  public enum CombatChannel
  {
    DamageDealt,
    DamageTaken,
    Healing,
  }

  public enum MeterMode
  {
    Auto,
    Always,
    Off,
  }
}
