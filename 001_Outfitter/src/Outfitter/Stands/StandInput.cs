using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace Outfitter.Stands
{
    // The stand keys, read through ZInput rather than the old Input API.
    internal static class StandInput
    {
        internal static Func<KeyCode, bool> KeyDown = key => ZInput.GetKeyDown(key, false);
        internal static Func<KeyCode, bool> KeyHeld = key => ZInput.GetKey(key, false);

        // Keys that threw when read, per entry; such a key isn't read again until the entry
        // changes.
        private static readonly Dictionary<ConfigEntry<KeyboardShortcut>, KeyboardShortcut> Failed =
            new Dictionary<ConfigEntry<KeyboardShortcut>, KeyboardShortcut>();

        internal static void Update()
        {
            if (!Stands.CanUseKeys())
            {
                return;
            }

            ConfigEntry<KeyboardShortcut> pressed = Pressed();
            if (pressed == null)
            {
                return;
            }

            IStand stand = Stands.Hovered();
            if (stand == null)
            {
                return;
            }

            if (pressed == StandSettings.SaveKey)
            {
                StandJob.Save(stand);
            }
            else if (pressed == StandSettings.EquipKey)
            {
                StandJob.Equip(stand);
            }
            else if (pressed == StandSettings.PersonalKey)
            {
                StandEdits.TogglePersonal(stand);
            }
            else if (pressed == StandSettings.PoseKey)
            {
                StandJob.Pose(stand);
            }
        }

        // Of the keys pressed this frame, the one with the most modifiers, the most specific.
        internal static ConfigEntry<KeyboardShortcut> Pressed()
        {
            ConfigEntry<KeyboardShortcut> found = null;
            foreach (ConfigEntry<KeyboardShortcut> entry in Keys())
            {
                if (Down(entry) && (found == null || Modifiers(entry.Value) > Modifiers(found.Value)))
                {
                    found = entry;
                }
            }

            return found;
        }

        // Every stand key; PoseKey only while ChangePose is on.
        private static IEnumerable<ConfigEntry<KeyboardShortcut>> Keys()
        {
            yield return StandSettings.SaveKey;
            yield return StandSettings.EquipKey;
            yield return StandSettings.PersonalKey;
            if (StandSettings.ChangePose.Value)
            {
                yield return StandSettings.PoseKey;
            }
        }

        private static int Modifiers(KeyboardShortcut key)
        {
            return key.Modifiers.Count();
        }

        // Whether any of the stand keys is held.
        internal static bool AnyHeld()
        {
            foreach (ConfigEntry<KeyboardShortcut> entry in Keys())
            {
                if (Held(entry))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Down(ConfigEntry<KeyboardShortcut> entry)
        {
            return Read(entry, true);
        }

        private static bool Held(ConfigEntry<KeyboardShortcut> entry)
        {
            return Read(entry, false);
        }

        private static bool Read(ConfigEntry<KeyboardShortcut> entry, bool down)
        {
            if (entry == null)
            {
                return false;
            }

            KeyboardShortcut key = entry.Value;
            if (key.MainKey == KeyCode.None || Failed.TryGetValue(entry, out KeyboardShortcut already)
                && already.Equals(key))
            {
                return false;
            }

            try
            {
                if (!(down ? KeyDown(key.MainKey) : KeyHeld(key.MainKey)))
                {
                    return false;
                }

                return key.Modifiers.All(code => KeyHeld(code));
            }
            catch (Exception error)
            {
                // Remembered so the warning is given once, until the key changes.
                Failed[entry] = key;
                Module.Warn(string.Format("The key {0} ({1}) can't be read ({2}); choose another in the settings.",
                    key, entry.Definition.Key, error.Message));
                return false;
            }
        }

        // What a key shows as: the modifiers, then the main key; "(no key)" with no main key.
        internal static string Text(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None)
            {
                return "(no key)";
            }

            // The modifiers in a fixed order, not whatever order the configuration left them in.
            return string.Join(" + ", key.Modifiers.OrderBy(ModifierRank)
                .ThenBy(code => (int)code).Concat(new[] { key.MainKey }).Select(Spaced));
        }

        // Alt, then Control, then Shift, whichever side; then anything else.
        private static int ModifierRank(KeyCode code)
        {
            switch (code)
            {
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt:
                case KeyCode.AltGr:
                    return 0;
                case KeyCode.RightControl:
                case KeyCode.LeftControl:
                    return 1;
                case KeyCode.RightShift:
                case KeyCode.LeftShift:
                    return 2;
                default:
                    return 3;
            }
        }

        // A key's name with spaces between its words; the number row's keys as their digit.
        private static string Spaced(KeyCode code)
        {
            string name = code.ToString();
            if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6)
            {
                return name.Substring(5);
            }

            StringBuilder spaced = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                {
                    spaced.Append(' ');
                }

                spaced.Append(name[i]);
            }

            return spaced.ToString();
        }

        // Forgets the keys that failed, so they are read again.
        internal static void Forget()
        {
            Failed.Clear();
        }
    }
}
