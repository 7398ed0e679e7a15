using ItemData = ItemDrop.ItemData;
using Outfitter.Loadouts;

namespace Outfitter.Equip
{
    // What "the same" means between a saved item and something in hand or in a chest, which
    // item types count as gear, and where each type is worn.
    internal static class Matching
    {
        internal static bool IsGear(ItemData.ItemType type, EquipRules rules) => type switch
        {
            ItemData.ItemType.OneHandedWeapon or ItemData.ItemType.Bow or ItemData.ItemType.Shield
                or ItemData.ItemType.Helmet or ItemData.ItemType.Chest or ItemData.ItemType.Legs
                or ItemData.ItemType.TwoHandedWeapon
                or ItemData.ItemType.Shoulder or ItemData.ItemType.Utility
                or ItemData.ItemType.TwoHandedWeaponLeft or ItemData.ItemType.Trinket => true,
            ItemData.ItemType.Ammo or ItemData.ItemType.AmmoNonEquipable => rules.AmmoIsGear,
            ItemData.ItemType.Tool => rules.ToolsAreGear,
            ItemData.ItemType.Torch => rules.TorchesAreGear,
            _ => false,
        };

        // Whether an item carrying one quality answers a saved one under the given rule.
        internal static bool QualityOk(int have, int saved, GearQuality rule) => rule switch
        {
            GearQuality.Exact => have == saved,
            GearQuality.Any => true,
            _ => have >= saved,
        };

        // Whether one item is the item a saved entry asked for. Levelled items check quality
        // (exactly when the exact item is wanted); style and exact items check the variant;
        // an exact item also checks its maker and captured data.
        internal static bool Answers(ItemData item, LoadoutItem want, EquipRules rules)
        {
            var levelled = item.m_shared.m_maxQuality > 1;
            var exact = rules.ExactItem && Single(item);
            if (levelled)
            {
                if (!QualityOk(item.m_quality, want.Quality, exact ? GearQuality.Exact : StackableOrGear(item, rules))) return false;
            }

            if ((rules.MatchStyle || exact) && item.m_shared.m_variants > 1 && item.m_variant != want.Variant) return false;

            if (exact && want.CrafterId != 0)
            {
                if (item.m_crafterID != want.CrafterId || (item.m_crafterName ?? string.Empty) != want.CrafterName) return false;
            }

            // Captured data only matters for an exact item, and an entry saved without
            // captured data matches anything.
            return !exact || want.Data == null || Capture.DataOf(item) == want.Data;
        }

        // Stackable items must match quality exactly; single pieces follow the quality rule.
        static GearQuality StackableOrGear(ItemData item, EquipRules rules)
            => !Single(item) ? GearQuality.Exact : rules.Quality;

        // Whether the item doesn't stack.
        internal static bool Single(ItemData item) => item.m_shared.m_maxStackSize <= 1;

        internal static bool Broken(ItemData item) => item.m_shared.m_useDurability && item.m_durability <= 0f;

        // Best copy first. Whole is better than broken; then better quality unless quality
        // must be exact; then, by how worn, in the direction the rules prefer.
        internal static int Compare(ItemData a, ItemData b, EquipRules rules)
        {
            var brokenA = Broken(a);
            var brokenB = Broken(b);
            if (brokenA != brokenB) return brokenA ? 1 : -1;

            if (rules.Quality != GearQuality.Exact && a.m_quality != b.m_quality)
                return b.m_quality.CompareTo(a.m_quality);

            var wornA = Worn(a);
            var wornB = Worn(b);
            if (wornA != wornB) return rules.Prefer == PreferCopy.LeastWorn ? wornA.CompareTo(wornB) : wornB.CompareTo(wornA);

            return 0;
        }

        internal static float Worn(ItemData item)
        {
            if (!item.m_shared.m_useDurability) return 0f;
            var max = item.GetMaxDurability();
            return max <= 0f ? 0f : 1f - UnityEngine.Mathf.Clamp01(item.m_durability / max);
        }

        internal static bool WornFits(WornAs worn, ItemData.ItemType type) => worn switch
        {
            WornAs.None => true,
            WornAs.RightHand => type is ItemData.ItemType.OneHandedWeapon or ItemData.ItemType.TwoHandedWeapon or ItemData.ItemType.Tool
                                       or ItemData.ItemType.Torch,
            WornAs.LeftHand => type is ItemData.ItemType.Shield or ItemData.ItemType.Bow
                              or ItemData.ItemType.TwoHandedWeaponLeft or ItemData.ItemType.Torch,
            _ => BodyPlace(type) == worn,
        };

        internal static WornAs BodyPlace(ItemData.ItemType type) => type switch
        {
            ItemData.ItemType.Helmet => WornAs.Helmet,
            ItemData.ItemType.Chest => WornAs.Chest,
            ItemData.ItemType.Legs => WornAs.Legs,
            ItemData.ItemType.Shoulder => WornAs.Cape,
            ItemData.ItemType.Utility => WornAs.Utility,
            ItemData.ItemType.Trinket => WornAs.Trinket,
            ItemData.ItemType.Ammo or ItemData.ItemType.AmmoNonEquipable => WornAs.Ammo,
            _ => WornAs.None,
        };
    }
}
