using CombatStats.Model;
using UnityEngine;

namespace CombatStats.Stats
{
  public enum FightView
  {
    Current,
    Last,
    Overall,
    History,
  }
}
