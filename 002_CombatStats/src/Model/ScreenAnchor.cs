/*
 * Six screen positions: top, middle or bottom, each on the left or right.
 */
namespace CombatStats.Model;

public enum ScreenAnchor { TopLeft, TopRight, MiddleLeft, MiddleRight, BottomLeft, BottomRight }
