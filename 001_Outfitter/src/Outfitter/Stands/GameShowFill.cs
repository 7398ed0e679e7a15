using System.Collections.Generic;
using System.Linq;
using Outfitter.Loadouts;

namespace Outfitter.Stands {
    internal static partial class GameShow {
        /// <summary>
        /// Takes the figure's shape from the pieces shown, each into its
        /// place's slot; a piece kept without a model (the trinket, a utility
        /// piece with nowhere to hang) draws nothing. When the names drawn
        /// change, the stand's supports are counted again.
        /// </summary>
        static void Fill(Drawn shown, Dictionary<int, LoadoutItem> source) {
            List<string> before = new List<string>(shown.Names);
            System.Array.Clear(shown.Hash);
            System.Array.Clear(shown.Variant);
            System.Array.Clear(shown.Quality);
            shown.Names.Clear();
            if (source == null) {
                shown.Source = null;
            } else {
                foreach (KeyValuePair<int, LoadoutItem> piece in source) {
                    int place = piece.Key;
                    LoadoutItem item = piece.Value;
                    ItemDrop.ItemData template = Codes.Template(item.Prefab);
                    if (place >= shown.Stand.m_slots.Count || template == null
                        || place == shown.Counted.UtilityPlace && !GameStand.HasAttachPoint(ObjectDB.instance.GetItemPrefab(item.Prefab))) {
                        continue;
                    }
                    int at = (int)shown.Stand.m_slots[place].m_slot;
                    if (at < 0 || at >= SlotCount) {
                        continue;
                    }
                    shown.Hash[at] = item.Prefab.GetStableHashCode();
                    shown.Variant[at] = item.Variant;
                    shown.Quality[at] = item.Quality;
                    shown.Names.Add(template.m_shared.m_name);
                }
            }
            shown.Any = shown.Hash.Any(hash => hash != 0);
            if (!before.SequenceEqual(shown.Names)) {
                Resupport(shown.Stand);
            }
        }
    }
}
