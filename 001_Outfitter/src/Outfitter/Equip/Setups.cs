using System;
using System.Collections.Generic;
using DrareVex.Catalogue;
using DrareVex.Chests;
using UnityEngine;

namespace Outfitter.Equip
{
    ////
    //// What a chest's picks action wants in its setup. A chest without a setup asks for
    //// nothing.
    ////
    internal static class Setups
    {
        ////
        //// Which setups have been read, by the text that was in them, so the same text isn't
        //// parsed again. A parse that found nothing is remembered too. Past this many, what's
        //// read is forgotten rather than kept.
        ////
        private const int Kept = 512;
        private static readonly Dictionary<string, ItemPicks> Read = new Dictionary<string, ItemPicks>(StringComparer.Ordinal);

        ////
        //// What a chest's setup text is read from.
        ////
        internal static Func<Container, string> TextOf = ChestSetup.Read;

        ////
        //// What a chest says is worth having: its picks when it's the picks action with some.
        //// Null for a chest without a setup, an action that isn't the picks one, or a picks
        //// action with nothing in it.
        ////
        internal static ItemPicks Of(string text)
        {
            if (string.IsNullOrEmpty(text) || !ItemPicks.LooksLikeSetup(text))
                return null;

            ItemPicks picks;
            if (!Setups.Read.TryGetValue(text, out picks))
            {
                if (Setups.Read.Count >= Kept)
                    Setups.Read.Clear();
                picks = ItemPicks.Parse(text);
                Setups.Read[text] = picks;
            }
            return picks == null || picks.IsEmpty ? null : picks;
        }

        ////
        //// The fit for an item in one chest's own terms, by the item's name. Null if there's
        //// nothing to ask of that chest.
        ////
        internal static Func<ItemDrop.ItemData, int> Reading(Container chest)
        {
            ItemPicks picks = chest != null ? Setups.Of(Setups.TextOf(chest)) : null;
            if (picks == null)
                return null;

            return delegate(ItemDrop.ItemData item)
            {
                return item?.m_shared == null ? 0 : picks.Fit(item.m_shared.m_name);
            };
        }
    }
}
