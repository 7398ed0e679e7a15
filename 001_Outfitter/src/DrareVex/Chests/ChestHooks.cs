/*
 * Holds reflected handles to private members of the game's Container and InventoryGui and wraps
 * each one in a small accessor. Resolve must run first: it looks each member up and records any
 * that is absent or has another type or return type. It then passes the user on to ChestShare and
 * ServerReach, sends the reach hello, and applies the Harmony patches. Until Resolve has filled a
 * handle, or when the member was not found, its accessor returns null or false or does nothing
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace DrareVex.Chests;

/// <summary>
/// The game's private chest state the library reads, found once by
/// <see cref="Resolve"/>, which also starts the chest service.
/// </summary>
internal static class ChestHooks
{
    /// <summary>
    /// Each stays null until Resolve finds it, and a null handle marks a member that is missing.
    /// </summary>
    private static FieldInfo nview;
    private static MethodInfo load;
    private static FieldInfo dragItem;
    private static FieldInfo currentContainer;
    private static MethodInfo checkAccess;
    private static Harmony harmony;

    internal static ZNetView NetView(Container chest) => nview?.GetValue(chest) as ZNetView;

    /// <summary>Re-reads the chest's inventory from its ZDO now.</summary>
    internal static void Reload(Container chest) => load?.Invoke(chest, null);

    internal static bool InHisHand(ItemDrop.ItemData item)
    {
        InventoryGui gui = InventoryGui.instance;
        // ReferenceEquals means only the very item object being dragged counts, not an equal item
        // elsewhere.
        return item != null && gui && dragItem != null && ReferenceEquals(dragItem.GetValue(gui), item);
    }

    internal static bool Worn(Player player, ItemDrop.ItemData item) => player != null && player.IsItemEquiped(item);

    /// <summary>The game's privacy test for that player.</summary>
    internal static bool CheckAccess(Container chest, long playerId) =>
        checkAccess != null && (bool)checkAccess.Invoke(chest, new object[] { playerId });

    internal static Container OpenChest(InventoryGui gui) => gui ? currentContainer?.GetValue(gui) as Container : null;

    /// <summary>Finds the game's members (what is lost goes into
    /// <paramref name="missing"/>) and starts sharing, the server hellos and
    /// the patches.</summary>
    internal static void Resolve(List<string> missing, ChestUser user)
    {
        nview = Field(typeof(Container), "m_nview", typeof(ZNetView), missing);
        load = Method(typeof(Container), "Load", Type.EmptyTypes, typeof(void), missing);
        dragItem = Field(typeof(InventoryGui), "m_dragItem", typeof(ItemDrop.ItemData), missing);
        currentContainer = Field(typeof(InventoryGui), "m_currentContainer", typeof(Container), missing);
        checkAccess = Method(typeof(Container), "CheckAccess", new[] { typeof(long) }, typeof(bool), missing);

        ChestShare.Uses(user);
        ServerReach.Uses(user);
        ServerPack.Say(ServerReach.ReachKey, ServerReach.WantedText);
        // Sharing and the hello run on every call, but the patches are applied only once, because
        // a later call returns here and keeps the first Harmony instance.
        if (harmony != null)
        {
            return;
        }

        // The id joins the assembly name in lower case, so an assembly named Outfitter gives
        // modprojects.outfitter.chests.
        harmony = new Harmony("modprojects." + typeof(ChestHooks).Assembly.GetName().Name.ToLowerInvariant() + ".chests");
        ChestAccess.Patch(harmony);
        ChestClaims.Patch(harmony);
    }

    private static FieldInfo Field(Type type, string name, Type fieldType, List<string> missing)
    {
        FieldInfo field = AccessTools.Field(type, name);
        // A field with the wrong type is reported and treated just like an absent one.
        if (field == null || field.FieldType != fieldType)
        {
            missing.Add(type.Name + "." + name);
            return null;
        }

        return field;
    }

    private static MethodInfo Method(Type type, string name, Type[] parameters, Type returns, List<string> missing)
    {
        // The parameter types pick the overload, and a method that returns another type counts as
        // missing.
        MethodInfo method = AccessTools.Method(type, name, parameters);
        if (method == null || method.ReturnType != returns)
        {
            missing.Add(type.Name + "." + name);
            return null;
        }

        return method;
    }
}
