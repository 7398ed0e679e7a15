using System;
using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    // What a stand shows of its loadout: the pieces the loadout needs that are
    // not on the stand, each in its place where that place is free. It is
    // shown, not on it: nothing is added to the stand.
    internal static class StandShow
    {
        private static readonly Dictionary<int, LoadoutItem> None =
            new Dictionary<int, LoadoutItem>();
        private static readonly Dictionary<object, Entry> Made =
            new Dictionary<object, Entry>();

        // Should this stand look like its loadout? The setting and whoever
        // marked the stand decide.
        internal static bool ShowsOn(StandMark mark, long me)
        {
            if (mark == null || !mark.Marked || StandSettings.Show == null)
                return false;
            switch (StandSettings.Show.Value)
            {
                case ShowLacks.OnMyStands:
                    return me != 0L && mark.By == me;
                case ShowLacks.OnEveryMarkedStand:
                    return true;
                default:
                    return false;
            }
        }

        // The shown pieces of the stand, by place: the loadout's pieces minus
        // the stand's own, each only where the stand's place is free.
        // Empty when nothing is shown (setting off, not yours to show, the
        // stand is Lost): the true stand then.
        internal static Dictionary<int, LoadoutItem> Missing(IStand stand)
        {
            Dictionary<int, LoadoutItem> shown = new Dictionary<int, LoadoutItem>();
            if (!Stands.Active || Stands.ShowLost || stand == null || !stand.Valid)
                return shown;
            StandMark mark = StandMark.Read(stand);
            long me = Stands.Me();
            if (!ShowsOn(mark, me))
                return shown;
            bool mine;
            Loadout loadout = StandLoadouts.Of(mark, me, out mine);
            if (loadout == null)
                return shown;
            List<StandPiece> pieces = StandPlan.Pieces(loadout, stand);
            HashSet<StandPiece> onStand = new HashSet<StandPiece>(
                StandPlan.OnStand(stand, pieces, StandJob.Rules()).Values);
            foreach (StandPiece piece in pieces)
            {
                if (onStand.Contains(piece))
                    continue;                       // already on the stand
                if (stand.Has(piece.Place))
                    continue;                       // that place is taken
                shown[piece.Place] = piece.Item;
            }
            return shown;
        }

        // Cached against the stand's revision, the store's and the settings'
        // versions, and who you are.
        internal static Dictionary<int, LoadoutItem> Cached(IStand stand, long revision,
            out bool changed)
        {
            changed = false;
            if (stand == null)
                return None;
            bool on = Stands.Active && !Stands.ShowLost;
            int store = Store.Version;
            int settings = Settings.Version;
            long me = Stands.Me();
            Entry have;
            if (Made.TryGetValue(stand.Key, out have) && have.Revision == revision
                && have.Store == store && have.Settings == settings && have.Me == me
                && have.On == on)
                return have.Shown;
            if (Made.Count > 256)
                Made.Clear();
            Made[stand.Key] = new Entry
            {
                Revision = revision, Store = store, Settings = settings, Me = me,
                On = on, Shown = on ? Missing(stand) : None,
            };
            changed = true;
            return Made[stand.Key].Shown;
        }

        internal static void Forget()
        {
            Made.Clear();
        }

        private sealed class Entry
        {
            internal long Revision;
            internal int Store;
            internal int Settings;
            internal long Me;
            internal bool On;
            internal Dictionary<int, LoadoutItem> Shown;
        }
    }
}
