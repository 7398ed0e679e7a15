/*
 * Bundles the settings for moving the player's stacks into chests, with defaults set inline.
 * StackRouting ranks chests from Trophies, OnlyWhereHeld, LeaveOthersMarked, Filter, Setups,
 * Order, Personal and TrophyBiome.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// Settings for putting the player's items into chests.
    /// </summary>

    internal sealed class StackRules
    {
        internal TrophyRule Trophies;
        internal ChestRules Chests = new ChestRules();
        internal HotbarRule Hotbar = HotbarRule.UnfavoritedOnly;
        /// <summary>
        /// Default true: a chest that doesn't already hold the stack, and that no trophy rule
        /// places it in, refuses it.
        /// </summary>
        internal bool OnlyWhereHeld = true;
        internal bool TopUpFirst = true;
        internal bool LeaveOthersMarked;
        internal Func<ItemDrop.ItemData, bool> Keep;
        internal Func<Container, ItemDrop.ItemData, bool> Filter;
        internal Func<ItemDrop.ItemData, bool> Pick;
        internal bool AllRows;
        internal SetupRules Setups;
        internal IList<ChestOrder> Order;
        internal Func<Container, bool> Personal;
        internal Func<string, Heightmap.Biome> TrophyBiome;
    }
}
