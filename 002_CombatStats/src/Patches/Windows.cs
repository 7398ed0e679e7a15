/*
 * Harmony patches that keep the game from reacting while the detail window or settings panel is
 * open. Player and controller input are reported as off, and the mouse wheel goes to the detail
 * window. The camera leaves the cursor free, and Esc closes one window per press. Every check
 * reads the windows' static IsOpen flags each frame, so the patches keep no state of their own.
 */
using CombatStats.Model;
using CombatStats.Net;
using CombatStats.Stats;
using CombatStats.Ui;
using HarmonyLib;
using UnityEngine;

namespace CombatStats.Patches
{
    /// <summary>Shared queries for anything that should defer to the open window.</summary>
    static class Windows
    {
        public static bool AnyOpen => DetailWindow.IsOpen || SettingsPanel.IsOpen;
    }

    /// <summary>Keep the player still while a window is open.</summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    static class BlockPlayerInput
    {
        static void Postfix(ref bool __result)
        {
            // Overrides whatever the original returned; with no window open the result is left
            // untouched.
            if (Windows.AnyOpen) __result = false;
        }
    }

    /// <summary>The player controller takes no input while a window is open either.</summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    static class BlockControllerInput
    {
        static void Postfix(ref bool __result)
        {
            if (Windows.AnyOpen) __result = false;
        }
    }

    /// <summary>While the detail window is open, the mouse wheel scrolls it and
    /// the game sees no wheel movement.</summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    static class CaptureScrollWheel
    {
        static void Postfix(ref float __result)
        {
            // Zero wheel movement passes through unchanged, so the window only receives actual
            // scrolling.
            if (__result == 0f || !DetailWindow.IsOpen) return;
            DetailWindow.FeedScrollWheel(__result);
            __result = 0f;
        }
    }

    /// <summary>While a window is open the camera does not capture the mouse:
    /// the cursor stays unlocked and visible.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    static class KeepCursorFree
    {
        static bool Prefix()
        {
            if (!Windows.AnyOpen) return true;
            // Skipping the original on every frame keeps the game from locking the cursor again
            // until all windows are closed.
            if (Cursor.lockState != CursorLockMode.None)
                ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }

    /// <summary>Esc closes the innermost window and nothing behind it. Patching the
    /// consumer (not ZInput.GetButtonDown) reads the raw key, so no other system's
    /// view of Esc changes by accident.</summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    static class CloseWindowsOnEscape
    {
        static bool Prefix()
        {
            // With the pause menu visible, the menu handles Esc itself.
            if (!Windows.AnyOpen || Menu.IsVisible()) return true;
            if (!ZInput.GetKeyDown(KeyCode.Escape, false)) return true;
            // The settings panel closes first; returning false skips Menu.Update for this frame,
            // so the same Esc does not also open the pause menu.
            if (SettingsPanel.IsOpen) { SettingsPanel.Instance?.Close(); return false; }
            DetailWindow.Instance?.Close();
            return false;
        }
    }
}
