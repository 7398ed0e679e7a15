using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using DrareVex.Chests;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrareVex.ItemMarks
{
    ////
    //// Right-clicking an item with a modifier held marks it, and an outlined cell shows which
    //// ones are marked.
    ////
    //// Any number of marking tools can share this: each names its list and its modifier, and a
    //// right-click marks into whichever one is holding it down. Each list gets its own box,
    //// inset by its place. Undo with the same key over the same item.
    ////
    internal static class ItemMarks
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static bool resolved;
        private static FieldInfo gridInventory;
        private static FieldInfo gridElements;
        private static Harmony harmony;
        private static bool toldDrawFailed;

        ////
        //// Called once per holder. The first call also looks up and patches what the marks
        //// need; whatever couldn't be found is added to missing on every call.
        ////
        internal static void Resolve(List<string> missing, MarkUser user = null)
        {
            if (user != null && !Users.Contains(user))
                Users.Add(user);
            if (!resolved)
            {
                resolved = true;
                Find();
            }

            missing.AddRange(Missing);
        }

        private static void Find()
        {
            MethodInfo rightClick = typeof(InventoryGui).GetMethod(
                "OnRightClickItem",
                AnyInstance,
                null,
                new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) },
                null);
            if (rightClick == null)
                Missing.Add("InventoryGui.OnRightClickItem");

            MethodInfo update = typeof(InventoryGrid).GetMethod(
                "UpdateGui",
                AnyInstance,
                null,
                new[] { typeof(Player), typeof(ItemDrop.ItemData) },
                null);
            if (update == null)
                Missing.Add("InventoryGrid.UpdateGui");

            ////
            //// The grid's own fields: what it's a grid of, and the cells it drew. They're asked
            //// for once up front rather than inside the redraw, which runs every frame the
            //// inventory is open.
            ////
            gridInventory = typeof(InventoryGrid).GetField(
                "m_inventory", AnyInstance);
            if (gridInventory == null || gridInventory.FieldType != typeof(Inventory))
                Missing.Add("InventoryGrid.m_inventory");

            gridElements = typeof(InventoryGrid).GetField(
                "m_elements", AnyInstance);
            if (gridElements == null || gridElements.FieldType != typeof(List<InventoryElement>))
                Missing.Add("InventoryGrid.m_elements");

            if (Missing.Count > 0)
                return;

            try
            {
                string mod = typeof(ItemMarks).Assembly.GetName().Name.ToLowerInvariant();
                harmony = new Harmony("modprojects." + mod + ".itemmarks");

                ////
                //// A high priority, so a marking right-click is taken before other prefixes.
                ////
                harmony.Patch(rightClick, prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(ItemMarks), "RightClickPrefix")) { priority = Priority.First });
                ////
                //// After the game has drawn the grid for this redraw.
                ////
                harmony.Patch(update, postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(ItemMarks), "UpdateGuiPostfix")) { priority = Priority.Last });
            }
            catch (Exception e)
            {
                Missing.Add("the item marks' patches on the inventory (" + e.Message + ")");
            }
        }

        ////
        //// The prefix on InventoryGui.OnRightClickItem. __runOriginal says whether an earlier
        //// prefix already skipped it; returning false skips the game's own right-click.
        ////
        internal static bool RightClickPrefix(InventoryGrid __0, ItemDrop.ItemData __1, bool __runOriginal)
        {
            if (!__runOriginal || __1?.m_shared == null)
                return true;

            MarkUser user = Marker(__0);
            if (user == null)
                return true;

            ////
            //// Own boundary: a throw stops marking at this item and nowhere else.
            ////
            bool took = false;
            user.Guard("marking an item", delegate()
            {
                ////
                //// Marks go by the item's name, so every item of that kind is marked.
                ////
                bool marked = user.List.Toggle(__1.m_shared.m_name, out bool saved);
                took = true;
                if (user.Toggled != null)
                    user.Toggled(__1, marked, saved);
            });
            return !took;
        }

        ////
        //// Which registered tool is marking, if any -- the first that's on, whose modifier is
        //// held and whose grid is one it covers: the player's own grid, and the container grid
        //// only for a tool that's also covering chests.
        ////
        private static MarkUser Marker(InventoryGrid grid)
        {
            foreach (MarkUser user in Users)
            {
                if (!user.IsOn)
                    continue;

                KeyCode key = user.Modifier();
                if (key == KeyCode.None || !ZInput.GetKey(key, false) || !Allowed(grid, user))
                    continue;
                return user;
            }
            return null;
        }

        private static bool Allowed(InventoryGrid grid, MarkUser user)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || grid == null)
                return false;

            return grid == gui.m_playerGrid || grid == gui.ContainerGrid && user.InChests();
        }

        ////
        //// Postfix on InventoryGrid.UpdateGui: the game has just finished drawing the cells.
        ////
        internal static void UpdateGuiPostfix(InventoryGrid __instance)
        {
            if (Users.Count == 0)
                return;

            try
            {
                Draw(__instance);
            }
            catch (Exception e)
            {
                ////
                //// Reported once rather than every frame.
                ////
                if (!toldDrawFailed)
                {
                    toldDrawFailed = true;
                    ZLog.LogWarning("[CyvaRo Mods item marks] The marks couldn't be drawn on the inventory: " + e);
                }
            }
        }

        private static HashSet<InventoryGrid> ShowingIn(MarkUser user)
        {
            HashSet<InventoryGrid> grids;
            if (!Showing.TryGetValue(user, out grids))
            {
                grids = new HashSet<InventoryGrid>();
                Showing[user] = grids;
            }
            return grids;
        }

        ////
        //// Items are matched to the cells by their grid positions.
        ////
        private static void Draw(InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || grid == null)
                return;
            bool player = grid == gui.m_playerGrid;
            if (!player && grid != gui.ContainerGrid)
                return;

            Inventory inventory = gridInventory.GetValue(grid) as Inventory;
            var elements = gridElements.GetValue(grid) as List<InventoryElement>;
            if (inventory == null || elements == null)
                return;

            bool read = false;
            foreach (MarkUser user in Users)
            {
                ////
                //// A holder that's off, or no longer covers this grid, still takes down the
                //// boxes it drew here before.
                ////
                bool box = user.IsOn && user.Borders() && (player || user.InChests());
                HashSet<InventoryGrid> elsewhere = ShowingIn(user);
                if (!box && !elsewhere.Contains(grid))
                    continue;

                if (box)
                {
                    elsewhere.RemoveWhere(each => each == null);
                    elsewhere.Add(grid);
                }

                ////
                //// Where each item sits, read once per redraw by the first holder that draws.
                ////
                if (box && !read)
                {
                    read = true;
                    At.Clear();
                    foreach (ItemDrop.ItemData stored in inventory.GetAllItems())
                        At[Cell(stored.m_gridPos.x, stored.m_gridPos.y)] = stored;
                }

                Color colour = box ? user.Colour() : Color.clear;
                string name = Prefix + user.List.Kind;
                foreach (InventoryElement element in elements)
                {
                    if (element == null)
                        continue;

                    ItemDrop.ItemData item = null;
                    if (box)
                        At.TryGetValue(Cell(element.Position.x, element.Position.y), out item);

                    MarkBorder.Show(element.transform, name, user.Place, box && item != null && user.List.Has(item), colour);
                }

                if (!box)
                    elsewhere.Remove(grid);
            }

            ////
            //// Nothing is held on to between redraws.
            ////
            At.Clear();
        }

        private static int Cell(int x, int y)
        {
            return y * 1024 + x;
        }

        ////
        //// Takes a holder's boxes down from the player's grid and the container grid.
        ////
        internal static void HideBorders(MarkUser user)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || user == null || gridElements == null)
                return;

            string name = Prefix + user.List.Kind;
            foreach (InventoryGrid grid in new[] { gui.m_playerGrid, gui.ContainerGrid })
            {
                if (grid == null)
                    continue;
                var elements = gridElements.GetValue(grid) as List<InventoryElement>;
                if (elements == null)
                    continue;

                foreach (InventoryElement element in elements)
                {
                    if (element != null)
                        MarkBorder.Show(element.transform, name, 0, false, Color.clear);
                }
            }
            ShowingIn(user).Clear();
        }

        private static readonly List<MarkUser> Users = new List<MarkUser>();
        private static readonly List<string> Missing = new List<string>();
        private static readonly string Prefix = typeof(ItemMarks).Assembly.GetName().Name + "_Mark_";

        ////
        //// The grids each holder's boxes are drawn into, so a holder that stops marking or
        //// shuts off has them taken down from the grids it last drew.
        ////
        private static readonly Dictionary<MarkUser, HashSet<InventoryGrid>> Showing =
            new Dictionary<MarkUser, HashSet<InventoryGrid>>();

        ////
        //// The items of the grid being drawn, by cell, for one redraw.
        ////
        private static readonly Dictionary<int, ItemDrop.ItemData> At =
            new Dictionary<int, ItemDrop.ItemData>();
    }
}
