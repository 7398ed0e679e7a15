using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrareVex.Chests;

/// <summary>The chests a mod may use around a place, nearest first.</summary>
internal static class ChestFinder
{
    /// <summary>
    /// Player-built chests within range that the player could open by hand
    /// and mods may use; reserved ones only when the rules or
    /// <paramref name="reservedToo"/> allow them.
    /// </summary>
    internal static List<Container> Find(Vector3 centre, ChestRules rules, bool reservedToo = false)
    {
        long me = ChestClaims.PlayerId();
        List<Container> found = new();
        foreach (Container chest in Loaded())
        {
            Piece piece = chest.GetComponentInParent<Piece>();
            if (Vector3.Distance(Where(chest), centre) > rules.Range || rules.Skip != null && rules.Skip(chest)
                || piece == null || !piece.IsPlacedByPlayer() || chest.GetComponentInParent<TombStone>() != null || IsObliterator(chest)
                || !ChestHooks.CheckAccess(chest, me) || !PrivateArea.CheckAccess(Where(chest), 0f, false, false)
                || rules.OnlyBuiltByMe && piece.GetCreator() != me || !ChestAccess.ModsMayUse(chest, me)
                || !rules.UseReserved && !reservedToo && ChestReserve.IsReserved(chest) || OthersAboard(chest))
            {
                continue;
            }

            found.Add(chest);
        }

        return found.OrderBy(chest => Vector3.Distance(Where(chest), centre)).ToList();
    }

    internal static Vector3 Where(Component c) => c.transform.position;

    /// <summary>Open in another player's game.</summary>
    internal static bool OpenElsewhere(Container chest)
    {
        ZNetView view = ChestHooks.NetView(chest);
        return view != null && view.IsValid() && !view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    /// <summary>The chests Find would give, reserved ones too, that another
    /// player's game is about to open.</summary>
    internal static IEnumerable<Container> WaitedOn(Vector3 centre, ChestRules rules) =>
        Find(centre, rules, true).Where(ChestClaims.IsWaitedOn);

    internal static IEnumerable<Container> Loaded() => Object.FindObjectsOfType<Container>();

    internal static bool IsObliterator(Container chest) => chest.GetComponentInParent<Incinerator>() != null;

    private static bool OthersAboard(Container chest)
    {
        Ship ship = chest.GetComponentInParent<Ship>();
        return ship != null && ship.GetPlayers().Exists(player => player != Player.m_localPlayer);
    }
}
