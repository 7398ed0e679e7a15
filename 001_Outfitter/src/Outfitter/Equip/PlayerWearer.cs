using System.Linq;
using Outfitter.Loadouts;
using DrareVex.Chests;
using UnityEngine;

namespace Outfitter.Equip
{
    ////
    //// The game's character standing in for the wearer a job is about.
    ////
    internal sealed class PlayerWearer : IWearer
    {
        private readonly Player player;

        internal PlayerWearer(Player player)
        {
            this.player = player;
        }

        public Inventory Inventory { get { return player.GetInventory(); } }
        public GridShape Grid { get { return GameHooks.Shape(player); } }
        public long PlayerId { get { return player.GetPlayerID(); } }
        public Vector3 Position { get { return ChestFinder.Where(player); } }

        public WornAs WornAs(ItemDrop.ItemData item) { return Capture.WornOf(player, item); }

        public ItemDrop.ItemData RightItem { get { return player.RightItem; } }
        public ItemDrop.ItemData LeftItem { get { return player.LeftItem; } }
        public ItemDrop.ItemData HiddenRight { get { return GameHooks.HiddenRight(player); } }
        public ItemDrop.ItemData HiddenLeft { get { return GameHooks.HiddenLeft(player); } }

        public bool Gone
        {
            get { return player == null || Player.m_localPlayer != player; }
        }

        ////
        //// Not attacking, not dodging, not swimming off the ground and not in the middle of
        //// one of the game's minor actions.
        ////
        public bool CanEquipNow
        {
            get
            {
                return !Gone && !player.InAttack() && !player.InDodge()
                    && (!player.IsSwimming() || player.IsOnGround()) && !player.InMinorAction();
            }
        }

        ////
        //// Dead, teleporting, in a cutscene or dragging: nothing can be changed then.
        ////
        public bool Unavailable
        {
            get { return Gone || player.IsDead() || player.IsTeleporting() || player.InCutscene() || GameHooks.Dragging(); }
        }

        public float CarryWeight { get { return player.GetInventory().GetTotalWeight(); } }
        public float MaxCarryWeight { get { return player.GetMaxCarryWeight(); } }

        public bool Equip(ItemDrop.ItemData item, bool effects)
        {
            if (item == null || Gone || !item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                return false;

            if (!player.IsItemEquiped(item))
                player.EquipItem(item, effects);
            return player.IsItemEquiped(item);
        }

        ////
        //// Queues the equip the way using the item would, unless it's already on or queued.
        ////
        public bool QueueEquip(ItemDrop.ItemData item)
        {
            if (item == null || Gone || !item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                return false;

            if (player.IsItemEquiped(item) || player.IsEquipActionQueued(item))
                return true;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                return Equip(item, true);
            player.UseItem(player.GetInventory(), item, true);
            return player.IsItemEquiped(item) || player.IsEquipActionQueued(item);
        }

        public void Unequip(ItemDrop.ItemData item, bool effects)
        {
            if (item != null)
                player.UnequipItem(item, effects);
        }

        ////
        //// Takes the item's queued equip actions out, at most four times over.
        ////
        public void ClearQueued(ItemDrop.ItemData item)
        {
            for (int i = 0; i < 4 && item != null && player.IsEquipActionQueued(item); i++)
                player.RemoveEquipAction(item);
        }

        public bool Queued(ItemDrop.ItemData item)
        {
            return item != null && player.IsEquipActionQueued(item);
        }

    }
}
