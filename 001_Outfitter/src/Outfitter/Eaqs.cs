using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Outfitter.Loadouts;

namespace Outfitter
{
    // <summary>
    // EquipmentAndQuickSlots lets the player move the inventory's bottom rows into
    // named slot cells. Outfitter builds layouts on the game's grid. This finds
    // the mod and, when present, asks its own calls how many rows it shows and
    // where its cells sit, so a saved item lands back in the cell it came from
    // and the built-in slots answer to the names EAQS calls them. With the mod
    // absent none of this runs.
    // </summary>
    internal static class Eaqs
    {
        internal const string Guid = "randyknapp.mods.equipmentandquickslots";

        internal static bool Present { get; private set; }

        internal static bool Usable { get; private set; }

        private static MethodInfo getVisibleRows;
        private static MethodInfo getSlotIdsJson;
        private static MethodInfo getSlotInfoJson;

        // <summary>Finds EAQS and its interface. Called once, from Module.Resolve.</summary>
        internal static void Find(ManualLogSource log)
        {
            Present = false;
            Usable = false;

            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo plugin)
                || plugin?.Instance == null)
            {
                return;
            }

            Present = true;

            try
            {
                Type api = plugin.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.API", false);

                getVisibleRows = api?.GetMethod(
                    "GetVisibleRows", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);

                getSlotIdsJson = api?.GetMethod(
                    "GetSlotIdsJson", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);

                getSlotInfoJson = api?.GetMethod(
                    "GetSlotInfoJson", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);

                Usable = getVisibleRows != null && getVisibleRows.ReturnType == typeof(int)
                    && getSlotIdsJson != null && getSlotIdsJson.ReturnType == typeof(string)
                    && getSlotInfoJson != null && getSlotInfoJson.ReturnType == typeof(string);
            }
            catch (Exception error)
            {
                Usable = false;
                log?.LogWarning("EquipmentAndQuickSlots' interface couldn't be looked up ("
                    + error.Message + ").");
            }

            if (Usable)
            {
                log?.LogInfo("Found EquipmentAndQuickSlots " + plugin.Metadata?.Version
                    + ": loadouts use its slots.");
            }
            else if (log != null)
            {
                log.LogWarning("EquipmentAndQuickSlots " + plugin.Metadata?.Version + " is installed, but its interface wasn't found: "
                    + "Outfitter leaves its rows alone (items saved in its slots go to free cells).");
            }
        }

        // <summary>
        // How many of the inventory's bottom rows EAQS shows as quick slots and
        // equipment slots; the rest show as plain rows. -1 when it isn't there or
        // didn't answer.
        // </summary>
        internal static int VisibleRows()
        {
            if (!Usable) return -1;

            try
            {
                return (int)getVisibleRows.Invoke(null, null);
            }
            catch (Exception error)
            {
                Broke(error);
                return -1;
            }
        }

        // <summary>
        // Adds every active slot EAQS reports to the grid: where it sits, and
        // whether it's a quick slot or an equipment slot. Slots outside the
        // grid's slot rows are left out.
        // </summary>
        internal static void AddSlots(GridShape grid)
        {
            if (!Usable) return;

            try
            {
                foreach (string id in Json.Strings((string)getSlotIdsJson.Invoke(null, null)))
                {
                    if (!LoadoutText.IsSlotId(id)) continue;

                    Dictionary<string, string> info = Json.Object((string)getSlotInfoJson.Invoke(null, new object[] { id }));
                    if (info == null
                        || !info.TryGetValue("active", out string active) || active != "true"
                        || !info.TryGetValue("gridX", out string gridX) || !LoadoutText.TryInt(gridX, out int x)
                        || !info.TryGetValue("gridY", out string gridY) || !LoadoutText.TryInt(gridY, out int y)
                        || x < 0 || x >= grid.Width || y < grid.Rows || y >= grid.Height) continue;

                    grid.Slots[id] = new SlotCell
                    {
                        X = x,
                        Y = y,
                        Quick = info.TryGetValue("isQuickSlot", out string quick) && quick == "true",
                        Equipment = info.TryGetValue("isEquipmentSlot", out string equipment) && equipment == "true"
                    };
                }
            }
            catch (Exception error)
            {
                // Without the slots an item in one would be filed away, or worn
                // on the wrong part; keep none rather than some of them.
                grid.Slots.Clear();
                Broke(error);
            }
        }

        private static bool warned;

        // <summary>
        // The interface stopped answering. Say so once, and lay EAQS down for the
        // rest of the session: its rows can't be read any more.
        // </summary>
        private static void Broke(Exception error)
        {
            Usable = false;

            if (warned) return;
            warned = true;
            Module.Warn("EquipmentAndQuickSlots' interface stopped answering ("
                + error.GetBaseException().Message + "); Outfitter leaves its rows alone for the rest of the session.");
        }

        // <summary>
        // Bare reads of the two shapes the interface answers in.
        // <c>GetSlotIdsJson</c> is a flat array of strings; <c>GetSlotInfoJson</c>
        // an object whose values are strings, true/false, or nothing.
        // </summary>
        internal static class Json
        {
            internal static List<string> Strings(string json)
            {
                List<string> result = new List<string>();
                if (string.IsNullOrEmpty(json)) return result;

                int i = 0;
                Skip(json, ref i);
                if (i >= json.Length || json[i] != '[') return result;
                i++;

                while (true)
                {
                    Skip(json, ref i);
                    if (i >= json.Length || json[i] == ']') return result;

                    string item = ReadString(json, ref i);
                    if (item == null) return result;
                    result.Add(item);

                    Skip(json, ref i);
                    if (i < json.Length && json[i] == ',') i++;
                }
            }

            internal static Dictionary<string, string> Object(string json)
            {
                if (string.IsNullOrEmpty(json)) return null;

                Dictionary<string, string> result = new Dictionary<string, string>();
                int i = 0;
                Skip(json, ref i);
                if (i >= json.Length || json[i] != '{') return null;
                i++;

                while (true)
                {
                    Skip(json, ref i);
                    if (i >= json.Length) return null;
                    if (json[i] == '}') return result;

                    string key = ReadString(json, ref i);
                    Skip(json, ref i);
                    if (key == null || i >= json.Length || json[i] != ':') return null;
                    i++;

                    Skip(json, ref i);
                    if (i >= json.Length) return null;

                    string value;
                    if (json[i] == '"')
                    {
                        value = ReadString(json, ref i);
                    }
                    else
                    {
                        int start = i;
                        while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
                        value = json.Substring(start, i - start);
                    }

                    if (value == null) return null;
                    result[key] = value;

                    Skip(json, ref i);
                    if (i < json.Length && json[i] == ',') i++;
                }
            }

            private static void Skip(string json, ref int i)
            {
                while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            }

            // <summary>A quoted string; a backslash takes the character after it as it is.</summary>
            private static string ReadString(string json, ref int i)
            {
                if (i >= json.Length || json[i] != '"') return null;

                StringBuilder text = new StringBuilder();
                i++;

                while (i < json.Length)
                {
                    char next = json[i];

                    if (next == '"') { i++; return text.ToString(); }

                    if (next == '\\' && i + 1 < json.Length) next = json[++i];

                    text.Append(next);
                    i++;
                }

                return null;
            }
        }
    }
}
