using UnityEngine;

namespace CombatStats.Model
{
  public enum ObservationKind
  {
    Activity,
    Damage,
    Engagement,
    Death,
    Healing,
    DotAdded,
    DotCleared,
  }

  public enum ScreenAnchor
  {
    TopLeft,
    TopRight,
    MiddleLeft,
    MiddleRight,
    BottomLeft,
    BottomRight,
  }

  public enum DamageKind
  {
    Blunt,
    Slash,
    Pierce,
    Chop,
    Pickaxe,
    Fire,
    Frost,
    Lightning,
    Poison,
    Spirit,
    Generic,
  }
}
