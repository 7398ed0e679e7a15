/*
 * Adds Harmony prefixes and postfixes to stand destruction, attaching, queued attaching, item
 * taking and switch hover text, so stored utility and trinket items are dropped into the world
 * rather than lost. It also adds a console command that drops only those stored items. Every drop
 * goes through DropAdditional. DropAdditional reads both records before spawning anything and
 * clears a record only after its spawned item has been saved, so a failure leaves the stored data
 * in place. Initialize must run before any of this takes effect.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Outfitter.Stands;

/// <summary>
/// Keeps a stand's additional stored equipment safe when items are
/// attached or taken and when the stand is destroyed.
/// </summary>
internal static class StandStorageLifecycle
{
    private static BepInEx.Logging.ManualLogSource log;

    private static readonly System.Reflection.FieldInfo QueuedItem =
        AccessTools.Field(typeof(ArmorStand), "m_queuedItem");
    private static readonly System.Reflection.FieldInfo QueuedSlot =
        AccessTools.Field(typeof(ArmorStand), "m_queuedSlot");
    /// <summary>
    /// Dropping holds the ZDO ids whose extras are being dropped right now, so a nested call for
    /// the same stand returns false instead of dropping twice.
    /// </summary>
    private static readonly HashSet<ZDOID> Dropping = new HashSet<ZDOID>();
    /// <summary>
    /// Passing this name to RPC_DropItemByName means "drop only the additional storage". No real
    /// slot switch is expected to have this name.
    /// </summary>
    private const string AdditionalStorageSwitch = "sylerel.outfitter.additional-storage";

    internal static void Initialize(BepInEx.Logging.ManualLogSource logger)
    {
        log = logger;
        var harmony = new Harmony("sylerel.outfitter.storage");
        // The destroy, attach and queued-attach prefixes run at first priority, so they can block
        // the native code before other patches act.
        harmony.Patch(
            AccessTools.Method(typeof(WearNTear), "Destroy",
                new[] { typeof(HitData), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(StandStorageLifecycle),
                nameof(BeforeDestroy)) { priority = Priority.First });
        harmony.Patch(
            AccessTools.Method(typeof(ArmorStand), nameof(ArmorStand.UseItem)),
            prefix: new HarmonyMethod(typeof(StandStorageLifecycle),
                nameof(BeforeAttach)) { priority = Priority.First });
        harmony.Patch(
            AccessTools.Method(typeof(ArmorStand), "UpdateAttach"),
            prefix: new HarmonyMethod(typeof(StandStorageLifecycle),
                nameof(BeforeQueuedAttach)) { priority = Priority.First });
        // The take prefix runs last so __runOriginal shows whether an earlier prefix already
        // cancelled the take.
        harmony.Patch(
            AccessTools.Method(typeof(ArmorStand), "RPC_DropItemByName"),
            prefix: new HarmonyMethod(typeof(StandStorageLifecycle),
                nameof(BeforeTake)) { priority = Priority.Last },
            postfix: new HarmonyMethod(typeof(StandStorageLifecycle),
                nameof(AfterTake)));
        harmony.Patch(
            AccessTools.Method(typeof(Switch), "GetHoverText"),
            postfix: new HarmonyMethod(typeof(StandStorageLifecycle),
                nameof(Hover)) { priority = Priority.Last });
        new Terminal.ConsoleCommand("outfitter-drain",
            "Retrieve only the additional equipment from the armor stand you are looking at; ordinary attachments and loadouts stay in place.",
            DrainFocused, false, true, false, false, false, false,
            null, false, false, false);
    }

    private static object DrainFocused(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        GameObject hover = player
            ? player.GetHoverObject() : null;
        GameStand stand = hover
            ? GameStand.Of(hover.GetComponentInParent<ArmorStand>()) : null;
        if (stand == null)
            return "Look at an ordinary armor stand first.";
        if (!stand.MayUse(false, true))
            return "You may not use this stand.";
        // The drain is refused while any outfit, stand job or claim operation is in progress.
        if (StandJob.Busy || Equip.Outfit.Busy || StandClaims.Busy)
            return "Finish or cancel the current outfit operation first.";
        if (!HasAdditional(stand))
            return "This stand has no additional equipment stored.";
        // The drain request is sent through the stand's RPC; BeforeTake performs the drop, and
        // only on the owner.
        stand.RequestTake(AdditionalStorageSwitch);
        args.Context.AddString(
            "Requested the stored trinket and utility item. Collect the dropped equipment before removing the fork.");
        return true;
    }

    private static bool HasAdditional(GameStand stand)
        => StandStorage.Has(stand.Record, StandStorage.UtilityKey)
            || StandStorage.Has(stand.Record, StandStorage.TrinketKey);

    // Let ordinary clothing and strict visual models use Valheim's normal path.
    private static bool BeforeAttach(ArmorStand __instance,
        Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        var stand = GameStand.Of(__instance);
        if (stand == null)
            return true;
        // Using the stand empty-handed while it holds stored extras asks for a drop through the
        // caller's switch and skips native handling. The result is true only when the player has
        // access.
        if (item == null && HasAdditional(stand))
        {
            __result = stand.MayUse(false, true);
            if (__result)
                stand.RequestTake(caller.name);
            return false;
        }
        // A utility item is refused only while a stored utility item occupies that place;
        // everything else falls through to the native code.
        if (item == null || item.m_shared.m_itemType
            != ItemDrop.ItemData.ItemType.Utility
            || !StandStorage.Has(stand.Record, StandStorage.UtilityKey))
        {
            return true;
        }
        user.Message(MessageHud.MessageType.Center,
            "This stand's utility position is occupied. Retrieve its stored utility item first.");
        __result = false;
        return false;
    }

    // A queued item for an occupied utility position must not be attached.
    private static bool BeforeQueuedAttach(ArmorStand __instance)
    {
        var stand = GameStand.Of(__instance);
        // Only a queued item aimed at the utility place is cancelled, and only while that place's
        // storage record is occupied.
        if (stand == null || (int)QueuedSlot.GetValue(__instance) != stand.UtilityPlace
            || !StandStorage.Has(stand.Record, StandStorage.UtilityKey))
        {
            return true;
        }
        // Clearing the queued item and cancelling the pending UpdateAttach invoke stops it from
        // retrying.
        QueuedItem.SetValue(__instance, null);
        __instance.CancelInvoke("UpdateAttach");
        return false;
    }

    private static bool BeforeDestroy(WearNTear __instance)
    {
        var stand = GameStand.Of(__instance.GetComponent<ArmorStand>());
        // Non-owners destroy as usual. For the owner, a false result from DropAdditional (a
        // failure or a nested call) skips the native Destroy, so the stand and its records remain.
        if (stand == null || !stand.IsOwner)
            return true;
        return DropAdditional(stand);
    }

    private static void AfterTake(ArmorStand __instance, string name, bool __runOriginal)
    {
        var stand = GameStand.Of(__instance);
        // Stored extras are dropped only after the native take actually ran, only on the owner,
        // and only for a real slot switch.
        if (__runOriginal && stand != null && stand.IsOwner
            && __instance.m_slots.Any(slot => slot.m_switch.name == name))
        {
            DropAdditional(stand);
        }
    }

    private static bool BeforeTake(ArmorStand __instance,
        string name, bool __runOriginal)
    {
        // Any name other than the storage switch leaves the native take untouched.
        if (name != AdditionalStorageSwitch)
            return true;
        var stand = GameStand.Of(__instance);
        if (__runOriginal && stand != null && stand.IsOwner)
            DropAdditional(stand);
        // The native take is always skipped for the storage switch name, even when this peer is
        // not the owner and nothing is dropped.
        return false;
    }
    private static void Hover(Switch __instance, ref string __result)
    {
        var stand = GameStand.Of(
            __instance.GetComponentInParent<ArmorStand>());
        if (stand == null || !HasAdditional(stand)
            || !stand.Stand.m_slots.Any(
                slot => slot.m_switch == __instance)
            || !stand.MayUse(false, false))
        {
            return;
        }
        // The retrieve prompt appears only when every native slot's item hash is zero, the case in
        // which an empty-handed use reaches BeforeAttach's drop path.
        if (!stand.Stand.m_slots.Where((slot, index) =>
                stand.Record.GetInt(index + "_item") != 0)
            .Any())
        {
            __result += Localization.instance.Localize(
                "\n[<color=yellow><b>$KEY_Use</b></color>] Retrieve stand equipment");
        }
        foreach (string key in new[]
        {
            StandStorage.UtilityKey,
            StandStorage.TrinketKey
        })
        {
            try
            {
                ItemDrop.ItemData extra = StandStorage.Read(stand.Record, key);
                if (extra != null)
                {
                    __result += (key == StandStorage.TrinketKey
                        ? "\nStored trinket: "
                        : "\nStored utility: ")
                        + Localization.instance.Localize(extra.m_shared.m_name)
                        + " (no model)";
                }
            }
            catch (InvalidDataException e) { __result += "\n" + e.Message; }
        }
    }

    private static bool DropAdditional(GameStand stand)
    {
        ZDOID id = stand.Record.m_uid;
        // If a drop for this ZDO is already running, DropAdditional returns false at once.
        if (!Dropping.Add(id))
            return false;
        try
        {
            // Both records are read before any item is spawned. If either read fails, neither item
            // is dropped and both records stay.
            var utility = StandStorage.Read(stand.Record, StandStorage.UtilityKey);
            var trinket = StandStorage.Read(stand.Record, StandStorage.TrinketKey);
            if (utility != null)
                Drop(stand, StandStorage.UtilityKey, utility);
            if (trinket != null)
                Drop(stand, StandStorage.TrinketKey, trinket);
            return true;
        }
        catch (System.Exception e)
        {
            log.LogError("Armor stand equipment could not be released; the remaining records are preserved: " + e);
            return false;
        }
        finally { Dropping.Remove(id); }
    }

    private static void Drop(GameStand stand, string key, ItemDrop.ItemData item)
    {
        GameObject spawned = null;
        bool persisted = false;
        try
        {
            UnityEngine.Transform point = stand.Stand.m_dropSpawnPoint;
            // The item is spawned at the stand's drop point with a clone of the stored item, its
            // quality applied and its drop callback invoked.
            spawned = Object.Instantiate(item.m_dropPrefab,
                point.position, point.rotation);
            ItemDrop drop = spawned.GetComponent<ItemDrop>();
            drop.m_itemData = item.Clone();
            drop.SetQuality(item.m_quality);
            drop.m_onDrop?.Invoke(drop);
            // The item data is saved into the spawned object's ZDO with index -1, and only then is
            // the storage record cleared.
            ItemDrop.SaveToZDO(drop.m_itemData,
                spawned.GetComponent<ZNetView>().GetZDO(), -1);
            StandStorage.Clear(stand.Record, key);
            persisted = true;
            if (spawned.TryGetComponent(out UnityEngine.Rigidbody body))
                body.linearVelocity = Vector3.up * 4f;
        }
        finally
        {
            // If anything fails before the record is cleared, the spawned object is destroyed so
            // the stored record remains the only copy.
            if (!persisted && spawned)
                ZNetScene.instance.Destroy(spawned);
        }
    }
}
