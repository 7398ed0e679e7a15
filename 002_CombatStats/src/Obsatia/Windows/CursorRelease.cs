/*
 * Maps whether a window is open and whether the cursor is already free to one of three
 * cursor-handling steps.
 */
namespace Obsatia.Windows;

/// <summary>
/// Decides how the cursor is handled while a window is open.
/// </summary>
public static class CursorRelease
{
    public enum Step { RunVanilla, Release, SkipVanilla }

    public static Step Decide(bool windowOpen, bool cursorFree)
    {
        if (!windowOpen) return Step.RunVanilla;
        if (!cursorFree) return Step.Release;
        return Step.SkipVanilla;
    }
}
