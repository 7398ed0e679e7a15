using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter
{
    // <summary>
    // The game's own private fields this mod reads: the items Humanoid hid
    // from the hands, and the object being dragged in the inventory. Each is
    // found by exact name and type; one that isn't found is reported missing.
    // </summary>
    internal static class GameHooks
    {
        private static FieldInfo hiddenRight;
        private static FieldInfo hiddenLeft;
        private static FieldInfo dragGo;

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            hiddenRight = Field(typeof(Humanoid), "m_hiddenRightItem", typeof(ItemDrop.ItemData), missing);
            hiddenLeft = Field(typeof(Humanoid), "m_hiddenLeftItem", typeof(ItemDrop.ItemData), missing);
            dragGo = Field(typeof(InventoryGui), "m_dragGo", typeof(GameObject), missing);
        }

        private static FieldInfo Field(System.Type type, string name, System.Type fieldType, List<string> missing)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field == null || field.FieldType != fieldType)
            {
                missing.Add(type.Name + "." + name);
                return null;
            }
            return field;
        }

        internal static ItemDrop.ItemData HiddenRight(Player player)
        {
            return player == null ? null : hiddenRight.GetValue(player) as ItemDrop.ItemData;
        }

        internal static ItemDrop.ItemData HiddenLeft(Player player)
        {
            return player == null ? null : hiddenLeft.GetValue(player) as ItemDrop.ItemData;
        }

        internal static bool Dragging()
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && (GameObject)dragGo.GetValue(gui) != null;
        }

        // <summary>
        // The player's grid and how many of its rows are plain rows. The row
        // count comes from Equipment and Quick Slots when it answers, else from
        // the player's saved "invrows" value, else 4.
        // </summary>
        internal static GridShape Shape(Player player)
        {
            Inventory inventory = player.GetInventory();

            GridShape shape = new GridShape
            {
                Width = inventory.GetWidth(),
                Height = inventory.GetHeight()
            };

            int rows = Eaqs.Usable ? Eaqs.VisibleRows() : -1;

            if (rows <= 0)
            {
                rows = 4;
                if (player.TryGetUniqueKeyValue(DrareVex.Chests.StackItems.RowsKey, out string text) && LoadoutText.TryInt(text, out int saved))
                {
                    rows = saved;
                }
            }

            shape.Rows = Mathf.Clamp(rows, 1, shape.Height);

            // EAQS's cells, when it says where they sit. An item saved on one
            // then goes back into the cell it came from.
            Eaqs.AddSlots(shape);

            return shape;
        }
    }
}
