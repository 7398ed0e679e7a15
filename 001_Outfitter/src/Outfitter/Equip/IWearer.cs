/*
 * Declares what the loadout code needs from the one wearing it. That covers its inventory and
 * grid, its id and position, and which item it holds in each hand and has hidden. It also says
 * whether it can equip now, what it carries against its limit, and how to equip, queue, unequip
 * and clear queued items. TakenOffGoes says where an item that comes off goes.
 */
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Equip
{
    // The one a loadout is put on and taken off.
    internal interface IWearer
    {
        Inventory Inventory { get; }
        GridShape Grid { get; }
        long PlayerId { get; }
        Vector3 Position { get; }
        WornAs WornAs(ItemDrop.ItemData item);
        ItemDrop.ItemData RightItem { get; }
        ItemDrop.ItemData LeftItem { get; }
        ItemDrop.ItemData HiddenRight { get; }
        ItemDrop.ItemData HiddenLeft { get; }
        bool Gone { get; }
        bool CanEquipNow { get; }
        bool Unavailable { get; }
        float CarryWeight { get; }
        float MaxCarryWeight { get; }
        bool Equip(ItemDrop.ItemData item, bool effects);
        bool QueueEquip(ItemDrop.ItemData item);
        void Unequip(ItemDrop.ItemData item, bool effects);
        void ClearQueued(ItemDrop.ItemData item);
        bool Queued(ItemDrop.ItemData item);
    }

    // Where an item that is taken off goes.
    internal enum TakenOffGoes
    {
        Away,
        StaysWithHim,
    }
}
