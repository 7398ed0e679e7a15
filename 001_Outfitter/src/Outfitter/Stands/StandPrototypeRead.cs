using System.Collections.Generic;

namespace Outfitter.Stands;

internal static partial class StandPrototype
{
    /// <summary>Reads the game's stand once per world: each place's types in slot order, and as distinct the first place of each type set, then the trinket place.</summary>
    private static void Read()
    {
        ZNetScene scene = ZNetScene.instance;
        if (read && ReferenceEquals(readFor, scene)) return;
        Types.Clear();
        Distinct.Clear();
        if (scene == null) return;
        readFor = scene;
        read = true;
        var prefab = scene.GetPrefab(GameStand.Prefab);
        var stand = prefab != null ? prefab.GetComponent<ArmorStand>() : null;
        if (stand == null || stand.m_slots == null || stand.m_slots.Count == 0) return;
        foreach (var slot in stand.m_slots) Types.Add(slot.m_supportedTypes);
        for (int i = 0; i < Types.Count; i++)
        {
            var set = new HashSet<ItemDrop.ItemData.ItemType>(Types[i]);
            if (!Distinct.Exists(seen => set.SetEquals(Types[seen]))) Distinct.Add(i);
        }
        Distinct.Add(Types.Count);
    }
}
