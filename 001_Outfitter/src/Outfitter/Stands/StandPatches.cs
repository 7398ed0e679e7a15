/*
 * Hooks the game's armour stand code through Harmony. A postfix on Switch.GetHoverText adds the
 * stand's own lines to its hover text. A prefix on Switch.Interact skips the game's use while a
 * stand key is held by the local player. Prefixes on four ArmorStand RPCs skip the RPC whenever
 * StandClaims.Drop says so. Prefixes on VisEquipment's setters hand the values they receive by
 * reference to GameShow before the game applies them, and UpdateEquipmentVisuals is bracketed by
 * GameShow.Begin and End. Each class's Cleanup passes any patching exception, with a description,
 * to Stands.Patching or Stands.PatchingShow, and returns what they give back.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Outfitter.Stands
{
    /// <summary>
    /// Adds the stand's own lines to an armour stand's hover text.
    /// </summary>
    [HarmonyPatch(typeof(Switch), "GetHoverText")]
    internal static class StandHoverText
    {
        /// <summary>
        /// Last priority runs this postfix after other postfixes of higher priority, so the stand's
        /// lines are added to the text they have already built.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Switch __instance, ref string __result)
        {
            // A null result is left as it is, and nothing is added while the mod is inactive or
            // the hover is marked lost.
            if (!Stands.Active || Stands.HoverLost || __instance == null || __result == null)
            {
                return;
            }
            try
            {
                // Switches that StandOf does not map to a stand keep the game's text unchanged.
                IStand stand = Stands.StandOf(__instance);
                if (stand != null)
                {
                    // The result is only replaced once Add returns, so if Add throws, the text the
                    // game built is kept.
                    __result = StandHover.Add(stand, __result, null, __instance);
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps a hover failure from escaping into the game's GetHoverText;
                // the exception goes to HoverFailed instead.
                Stands.HoverFailed(ex);
            }
        }

        /// <summary>
        /// Harmony calls Cleanup after patching; a returned exception is thrown, while null lets
        /// patching carry on.
        /// </summary>
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            // This is the only Cleanup that passes true as the second argument; every other one
            // passes false.
            return Stands.Patching("the armour stand's hover text (Switch.GetHoverText)", true, original, ex, harmony);
        }
    }

    /// <summary>
    /// Keeps the game's own use of an armour stand from running while one of the stand keys
    /// is held by the local player.
    /// </summary>
    [HarmonyPatch(typeof(Switch), "Interact")]
    internal static class StandKeysStopTheGamesE
    {
        /// <summary>
        /// Static, so the warning below is logged at most once for as long as the class stays
        /// loaded.
        /// </summary>
        private static bool warned;

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Switch __instance, Humanoid character, ref bool __result)
        {
            try
            {
                // Every guard that fails lets the game's Interact run as usual, including
                // interactions by characters other than the local player.
                if (!Stands.Active || character == null || character != Player.m_localPlayer
                    || Stands.StandOf(__instance) == null || !StandInput.AnyHeld())
                {
                    return true;
                }
                // Returning false skips the game's Interact, and a false result tells its caller
                // that nothing was used.
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                if (!warned)
                {
                    warned = true;
                    Module.Warn("Pressing E at an armour stand couldn't be looked at (said once): " + ex.Message);
                }
                // On an error, the game's own use goes ahead, so pressing E still works.
                return true;
            }
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.Patching("pressing E at an armour stand (Switch.Interact)", false, original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "RPC_RequestOwn")]
    internal static class StandHoldsOwnership
    {
        /// <summary>
        /// First priority puts this prefix ahead of other prefixes of lower priority on the same
        /// RPC.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ArmorStand __instance, long __0)
        {
            // StandClaims.Drop decides from the stand and the RPC's first argument; when it
            // returns true, the game's handler is skipped.
            return !StandClaims.Drop(__instance, __0);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.Patching("holding an armour stand (ArmorStand.RPC_RequestOwn)", false, original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "RPC_DropItemByName")]
    internal static class StandHoldsAgainstTakeAll
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ArmorStand __instance, long __0)
        {
            // Same rule as the ownership request, applied to the RPC that drops items by name.
            return !StandClaims.Drop(__instance, __0);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.Patching("holding an armour stand (ArmorStand.RPC_DropItemByName)", false, original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "RPC_DropItem")]
    internal static class StandHoldsAgainstDrop
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ArmorStand __instance, long __0)
        {
            return !StandClaims.Drop(__instance, __0);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.Patching("holding an armour stand (ArmorStand.RPC_DropItem)", false, original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "RPC_DestroyAttachment")]
    internal static class StandHoldsAgainstDestroy
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ArmorStand __instance, long __0)
        {
            return !StandClaims.Drop(__instance, __0);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.Patching("holding an armour stand (ArmorStand.RPC_DestroyAttachment)", false, original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class StandShowFrame
    {
        /// <summary>
        /// Begin receives the figure before the game updates its visuals, and End is called by the
        /// postfix once the update returns.
        /// </summary>
        private static void Prefix(VisEquipment __instance)
        {
            GameShow.Begin(__instance);
        }

        private static void Postfix()
        {
            GameShow.End();
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.PatchingShow("an armour stand's figure (VisEquipment.UpdateEquipmentVisuals)", original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
    internal static class StandShowChest
    {
        private static void Prefix(ref int __0)
        {
            // The item value is passed by reference, so GameShow.Body can change what the game
            // applies to this slot; chest, legs, helmet and belt all go through Body with their
            // own VisSlot.
            GameShow.Body(VisSlot.Chest, ref __0);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.PatchingShow("an armour stand's chest piece (VisEquipment.SetChestEquipped)", original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
    internal static class StandShowLegs
    {
        private static void Prefix(ref int __0)
        {
            GameShow.Body(VisSlot.Legs, ref __0);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.PatchingShow("an armour stand's legs (VisEquipment.SetLegEquipped)", original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetHelmetEquipped")]
    internal static class StandShowHelmet
    {
        private static void Prefix(ref int __0)
        {
            GameShow.Body(VisSlot.Helmet, ref __0);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.PatchingShow("an armour stand's helmet (VisEquipment.SetHelmetEquipped)", original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetUtilityEquipped")]
    internal static class StandShowBelt
    {
        private static void Prefix(ref int __0)
        {
            GameShow.Body(VisSlot.Utility, ref __0);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.PatchingShow("an armour stand's belt (VisEquipment.SetUtilityEquipped)", original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetShoulderEquipped")]
    internal static class StandShowCape
    {
        /// <summary>
        /// The cape setter takes three values rather than one, so all three are handed to Styled
        /// together.
        /// </summary>
        private static void Prefix(ref int __0, ref int __1, ref int __2)
        {
            GameShow.Styled(VisSlot.Shoulder, ref __0, ref __1, ref __2);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.PatchingShow("an armour stand's cape (VisEquipment.SetShoulderEquipped)", original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
    internal static class StandShowBack
    {
        /// <summary>
        /// All five arguments of SetBackEquipped go to GameShow.Back by reference, so the shield
        /// and weapon are handled as one call.
        /// </summary>
        private static void Prefix(ref int __0, ref int __1, ref int __2, ref int __3, ref int __4)
        {
            GameShow.Back(ref __0, ref __1, ref __2, ref __3, ref __4);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.PatchingShow("an armour stand's shield and weapon (VisEquipment.SetBackEquipped)", original, ex, harmony);
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "UpdateSupports")]
    internal static class StandShowSupports
    {
        /// <summary>
        /// As a postfix, this runs after the game's own UpdateSupports, so GameShow sees the
        /// supports the game has just set.
        /// </summary>
        private static void Postfix(ArmorStand __instance)
        {
            GameShow.Supports(__instance);
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Stands.PatchingShow("an armour stand's supports (ArmorStand.UpdateSupports)", original, ex, harmony);
        }
    }
}
