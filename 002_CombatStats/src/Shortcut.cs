/*
 * Decides whether a configured shortcut was pressed this frame. The main key must have just gone
 * down and every listed modifier must be held. No console, text input or focused chat may be open.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CombatStats
{
    /// <summary>
    /// Reading the binding and detecting its press go through ZInput, the
    /// game's own input wrapper.
    /// </summary>
    static class Shortcut
    {
        public static bool IsPressed(KeyboardShortcut shortcut) => WentDown(shortcut) && !IsTyping();

        /// <summary>F-keys have no chat/console meaning of their own, so the
        /// only reason to suppress one is an open editable field.</summary>
        public static bool IsTyping() => Console.IsVisible() || TextInput.IsVisible()
                                         || (Chat.instance != null && Chat.instance.HasFocus());

        static bool WentDown(KeyboardShortcut shortcut)
        {
            // MainKey == None means "no binding" (used to disable a shortcut).
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey, false))
                return false;
            // Extra held keys outside the binding do not block it: with Ctrl+F10 bound,
            // Shift+Ctrl+F10 still counts, while F10 alone does not.
            foreach (var modifier in shortcut.Modifiers)
                if (!ZInput.GetKey(modifier, false)) return false;
            return true;
        }
    }
}
