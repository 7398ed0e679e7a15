using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Stands {
    /// <summary>
    /// An armor stand's own things, shown: the stand's figure is drawn with
    /// what the stand's save holds, slot by slot, wherever the game itself
    /// would draw nothing there, and the stand's supports are raised to match.
    /// </summary>
    internal static partial class GameShow {
        const int SlotCount = 11;
        sealed class Drawn {
            internal ArmorStand Stand;
            internal GameStand Counted;
            internal bool Any;
            internal Dictionary<int, LoadoutItem> Source;
            internal readonly int[] Hash = new int[SlotCount];
            internal readonly int[] Variant = new int[SlotCount];
            internal readonly int[] Quality = new int[SlotCount];
            // The names behind the hashes: the game's own support check is per
            // name, so ours matches that check.
            internal readonly List<string> Names = new List<string>();
        }
        static readonly Dictionary<VisEquipment, Drawn> Known =
            new Dictionary<VisEquipment, Drawn>();
        static Drawn drawing;

        /// <summary>
        /// Reads the stand's save as this figure's shape, before the game
        /// draws it. Only a figure that is the visible equipment of a plain
        /// armor stand is believed; any other is remembered as none of ours
        /// and left to the game.
        /// </summary>
        internal static void Begin(VisEquipment figure) {
            drawing = null;
            if (figure == null || !figure.m_isArmorStand || Stands.ShowLost) {
                return;
            }
            try {
                Drawn shown;
                if (!Known.TryGetValue(figure, out shown)) {
                    if (Known.Count > 256) {
                        Prune();
                    }
                    ArmorStand self = figure.GetComponentInParent<ArmorStand>();
                    bool theirs = self != null && self.m_visEquipment == figure
                        && Utils.GetPrefabName(self.gameObject) == GameStand.Prefab;
                    Known[figure] = shown = new Drawn { Stand = theirs ? self : null };
                }
                if (shown.Stand == null) {
                    return;
                }
                if (shown.Counted == null || !shown.Counted.Valid) {
                    shown.Counted = GameStand.Of(shown.Stand);
                }
                if (shown.Counted == null) {
                    if (shown.Any) {
                        Fill(shown, null);
                    }
                    return;
                }
                bool built;
                Dictionary<int, LoadoutItem> source = StandShow.Cached(
                    shown.Counted, shown.Counted.Revision, out built);
                if (!ReferenceEquals(source, shown.Source)) {
                    Fill(shown, source);
                    shown.Source = source;
                }
                drawing = shown.Any && !Stands.ShowLost ? shown : null;
            } catch (Exception failure) {
                drawing = null;
                Stands.ShowFailed(failure);
            }
        }

        /// <summary>
        /// Forgets figures that have been destroyed, once more than a few
        /// hundred have been remembered.
        /// </summary>
        static void Prune() {
            List<VisEquipment> gone = new List<VisEquipment>();
            foreach (KeyValuePair<VisEquipment, Drawn> known in Known) {
                if (known.Key == null) {
                    gone.Add(known.Key);
                }
            }
            foreach (VisEquipment left in gone) {
                Known.Remove(left);
            }
        }

        internal static void End() {
            drawing = null;
        }

        internal static void Body(VisSlot slot, ref int hash) {
            Drawn shown = drawing;
            if (shown != null && hash == 0 && shown.Hash[(int)slot] != 0) {
                hash = shown.Hash[(int)slot];
            }
        }

        internal static void Styled(VisSlot slot, ref int hash,
                ref int variant, ref int quality) {
            Drawn shown = drawing;
            int at = (int)slot;
            if (shown != null && hash == 0 && shown.Hash[at] != 0) {
                hash = shown.Hash[at];
                variant = shown.Variant[at];
                quality = shown.Quality[at];
            }
        }

        internal static void Back(ref int left, ref int right,
                ref int leftVariant, ref int leftQuality, ref int rightQuality) {
            Drawn shown = drawing;
            if (shown == null) {
                return;
            }
            if (left == 0 && shown.Hash[(int)VisSlot.BackLeft] != 0) {
                left = shown.Hash[(int)VisSlot.BackLeft];
                leftVariant = shown.Variant[(int)VisSlot.BackLeft];
                leftQuality = shown.Quality[(int)VisSlot.BackLeft];
            }
            if (right == 0 && shown.Hash[(int)VisSlot.BackRight] != 0) {
                right = shown.Hash[(int)VisSlot.BackRight];
                rightQuality = shown.Quality[(int)VisSlot.BackRight];
            }
        }

        /// <summary>
        /// ArmorStand.UpdateSupports lifts a support only for items the
        /// figure's own equipment holds, so a stand drawn from its save would
        /// have none raised. This raises every support whose items include a
        /// name that was drawn.
        /// </summary>
        internal static void Supports(ArmorStand stand) {
            Drawn shown;
            if (stand == null || Stands.ShowLost || stand.m_visEquipment == null
                || !Known.TryGetValue(stand.m_visEquipment, out shown) || !shown.Any
                || stand.m_supports == null) {
                return;
            }
            try {
                foreach (ArmorStand.ArmorStandSupport support in stand.m_supports) {
                    bool raised = false;
                    foreach (ItemDrop item in support.m_items) {
                        raised |= item != null && shown.Names.Contains(
                            item.m_itemData.m_shared.m_name);
                    }
                    if (raised) {
                        foreach (GameObject gate in support.m_supports) {
                            if (gate != null) {
                                gate.SetActive(true);
                            }
                        }
                    }
                }
            } catch (Exception failure) {
                Stands.ShowFailed(failure);
            }
        }

        /// <summary>
        /// Asks the game to count the stand's supports again, through its own
        /// UpdateSupports.
        /// </summary>
        static void Resupport(ArmorStand stand) {
            if (stand == null) {
                return;
            }
            updateSupports = updateSupports
                ?? AccessTools.Method(typeof(ArmorStand), "UpdateSupports");
            updateSupports?.Invoke(stand, null);
        }

        static System.Reflection.MethodInfo updateSupports;

        /// <summary>
        /// All of the above, over: every remembered figure is forgotten, and
        /// every stand that was drawn for has its supports counted again by
        /// the game alone.
        /// </summary>
        internal static void Forget() {
            drawing = null;
            List<ArmorStand> gone = new List<ArmorStand>();
            foreach (Drawn shown in Known.Values) {
                if (shown.Any && shown.Stand != null) {
                    gone.Add(shown.Stand);
                }
            }
            Known.Clear();
            foreach (ArmorStand stand in gone) {
                try {
                    Resupport(stand);
                } catch (Exception) {
                }
            }
        }
    }
}
