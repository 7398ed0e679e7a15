using BepInEx;
using UnityEngine;

namespace DrareVex.Chests;

/// <summary>
/// The free-text setup note a chest carries: one string in the chest's ZDO,
/// stored and shown, at most <see cref="MaxLength"/> characters.
/// </summary>
internal static class ChestSetup
{
    internal const string Key = "modprojects.drarevex.setup";
    internal const int MaxLength = 4000;

    /// <summary>The note, "" when there is none or the chest's view is not
    /// valid.</summary>
    internal static string Read(Container chest)
    {
        ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
        return view != null && view.IsValid() ? view.GetZDO().GetString(Key, string.Empty) ?? string.Empty : string.Empty;
    }

    /// <summary>Sets the note on a chest this game owns; false when it cannot
    /// (not owned, not valid, or too long).</summary>
    internal static bool Write(Container chest, string text)
    {
        ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
        if (view == null || !view.IsValid() || !view.IsOwner() || text != null && text.Length > MaxLength)
        {
            return false;
        }

        ZDO zdo = view.GetZDO();
        text ??= string.Empty;
        if (zdo.GetString(Key, string.Empty) != text)
        {
            zdo.Set(Key, text);
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
        }

        return true;
    }
}
