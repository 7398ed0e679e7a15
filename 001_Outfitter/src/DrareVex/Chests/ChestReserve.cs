using UnityEngine;

namespace DrareVex.Chests;

/// <summary>
/// A chest's reservation: a flag in the chest's ZDO. Callers skip reserved
/// chests unless they are allowed to use them.
/// </summary>
internal static class ChestReserve
{
    internal const string Key = "modprojects.drarevex.reserved";

    internal static bool IsReserved(Container chest)
    {
        ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
        return view != null && view.IsValid() && view.GetZDO().GetBool(Key, false);
    }
}
