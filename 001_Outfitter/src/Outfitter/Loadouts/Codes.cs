using System;
using UnityEngine;

namespace Outfitter.Loadouts;

/// <summary>Code <-> loadout (ShareCode) over ObjectDB templates.</summary>
internal static class Codes
{
    private static readonly System.Random Random = new System.Random();

    // A lookup, so a test can stand in for the game.
    internal static Func<string, ItemDrop.ItemData> TemplateOf = GameTemplate;

    internal static ItemDrop.ItemData Template(string prefab)
    {
        return TemplateOf(prefab);
    }

    private static ItemDrop.ItemData GameTemplate(string prefab)
    {
        if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) { return null; }
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        if (go == null) { return null; }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        return drop == null ? null : drop.m_itemData;
    }

    // The result gets a fresh id: a code pasted in is a new layout even when it writes back an old one's name.
    internal static Loadout Read(string code, out string why)
    {
        Loadout loadout = ShareCode.Read(code, Random, out why);
        if (loadout == null) { return null; }
        loadout.Id = Store.NewId();

        // A code is checked per field by Read; what one piece holds still has to fit its template here, where the
        // template is.
        foreach (LoadoutItem item in loadout.Items)
        {
            if (item.Food != null) { continue; }
            ItemDrop.ItemData found = Template(item.Prefab);
            if (found == null) { continue; }
            item.Quality = Mathf.Clamp(item.Quality, 1, Math.Max(1, found.m_shared.m_maxQuality));
            int variants = found.m_shared.m_icons != null ? found.m_shared.m_icons.Length : 1;
            item.Variant = Mathf.Clamp(item.Variant, 0, Math.Max(0, variants - 1));
            item.Count = Mathf.Clamp(item.Count, 1, Math.Max(1, found.m_shared.m_maxStackSize));
            if (!Outfitter.Equip.Matching.WornFits(item.Worn, found.m_shared.m_itemType)) { item.Worn = WornAs.None; }
        }
        return loadout;
    }

    internal static string Write(Loadout loadout)
    {
        return ShareCode.Write(loadout, Settings.CodesCarryPlaces.Value);
    }
}
