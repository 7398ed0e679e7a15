using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using Outfitter.Equip;
using Outfitter.Loadouts;
using DrareVex.Catalogue;
using DrareVex.Chests;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    /// <summary>
    /// Where a food slot's food is told: found by the food's own stats (Health, Stamina and
    /// Eitr, each a range), or one of the foods it is ticked from. The foods are listed as
    /// Text rows, headed by biome, or sorted by a stat.
    /// </summary>
    internal static class FoodPanel
    {
        private const float Left = 20f;
        private static readonly InputField[] froms = new InputField[3], tos = new InputField[3];
        private static readonly Button[] statButtons = new Button[4], sortButtons = new Button[4];
        private static readonly string[] SortNames = { "Biome", "Health", "Stamina", "Eitr" };
        private static readonly FoodStat[] StatAt = { FoodStat.Health, FoodStat.Stamina, FoodStat.Eitr, FoodStat.All };
        private const float ListTop = 300f;
        private const float RowHeight = 34f;

        private sealed class FoodRow
        {
            internal string Prefab;
            internal ItemDrop.ItemData Template;
            internal GameObject Root;
            internal Toggle Tick;
            internal Text Name, Values;
            internal bool IsHeading;
        }

        private static readonly List<FoodRow> rows = new List<FoodRow>();
        private static string shownQuery = string.Empty;
        private static HashSet<string> nearby = new HashSet<string>(StringComparer.Ordinal);

        private static GameObject panel;
        private static Text subtitle;
        private static Button byStatsButton, fromListButton, mostButton, leastButton;
        private static Button statFirstButton, amountFirstButton;
        private static Text firstHint;
        private static InputField search;
        private static RectTransform list;
        private static ScrollRect listScroll;
        private static Text nowText, listHint;

        // Which foods exist, and the item database they were read from.
        private static List<ItemDrop.ItemData> foods;
        private static object foodsFor;

        // What the last redraw was drawn from, so a Refresh that changed nothing costs a
        // comparison instead of a rebuild.
        private static string shownRule;

        // The chosen ordering of the food list: the biomes (0, a heading ahead of them), or a
        // stat column and whether its smallest come first.
        private static int sortBy;
        private static bool leastFirst;

        // The foods within reach, refreshed on a slow clock rather than every frame.
        private static float nextNearby;
        private const float NearbyEvery = 2f;

        // Everything the panel was last drawn for, so a frame that asks for the same drawing
        // asks for no canvas work at all.
        private static LoadoutItem keySlot;
        private static object keyPreview;
        private static string keySearch;

        private static string loadoutId;
        private static Vector2i cell;
        private static UnityEngine.UI.ScrollRect[] wheeled;
        private static FoodRule editing;

        internal static Action<Vector2i, FoodRule> Changed;
        internal static Action Done;

        internal static bool Shown => panel != null && panel.activeSelf;
        internal static bool Edits(string id, Vector2i at) => Shown && loadoutId == id && cell.x == at.x && cell.y == at.y;
        internal static bool EditsLoadout(string id) => Shown && loadoutId == id;

        internal static void Build(Transform windowRoot, float x, float y, float height)
        {
            if (panel != null)
                UnityEngine.Object.Destroy(panel);
            rows.Clear();
            foods = null;
            foodsFor = null;
            Redraw();

            var gui = GUIManager.Instance;
            float width = 640f;
            panel = gui.CreateWoodpanel(windowRoot, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                width, height, draggable: false);
            panel.name = "Outfitter_FoodSlot";
            Ui.Place(panel, x, y, width, height);
            Transform root = panel.transform;

            Ui.Label(root, "Food slot", Left, 12f, 300f, 34f, 22, TextAnchor.MiddleLeft, Ui.Orange, bold: true);
            Ui.Help(Ui.Button(root, "Done", width - 120f, 16f, 100f, 30f, () => Module.Guard("closing the food slot", () => Done?.Invoke())),
                "Closes the food slot's rule (every change is saved already).");
            subtitle = Ui.Label(root, string.Empty, Left, 48f, width - 40f, 40f, 14, TextAnchor.UpperLeft, Ui.Plain);

            // What to look for in the chests.
            Ui.Label(root, "Find its food", Left, 92f, 160f, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, bold: true);
            byStatsButton = Ui.Button(root, "By its stats", 180f, 92f, 150f, 30f, () =>
                Module.Guard("a food slot's mode", () => Edit(rule => rule.Mode = FoodMode.ByStats)));
            Ui.Help(byStatsButton, "The slot takes any food whose Health, Stamina and Eitr are in the ranges below (an empty box: any).");
            fromListButton = Ui.Button(root, "From a list", 336f, 92f, 150f, 30f, () =>
                Module.Guard("a food slot's mode", () => Edit(rule => rule.Mode = FoodMode.FromList)));
            Ui.Help(fromListButton, "The slot takes one of the foods you tick in the list below (your \"Food Pool\").");

            // The stat ranges, one row per stat.
            string[] statTags = { "Health", "Stamina", "Eitr" };
            for (int stat = 0; stat < 3; stat++)
            {
                int index = stat;
                float rowY = 130f + stat * 36f;
                Ui.Label(root, statTags[stat], Left, rowY, 90f, 30f, 15, TextAnchor.MiddleLeft, Ui.Plain);
                froms[stat] = Field(root, 110f, rowY, text => Module.Guard("a food slot's range", () => SetEnd(index, true, text)));
                Ui.Label(root, "to", 196f, rowY, 30f, 30f, 15, TextAnchor.MiddleCenter, Ui.Quiet);
                tos[stat] = Field(root, 226f, rowY, text => Module.Guard("a food slot's range", () => SetEnd(index, false, text)));
            }
            Ui.Label(root, "Empty: any. A food meets the slot when every range given holds.", 320f, 130f, width - Left - 320f, 44f, 13, TextAnchor.UpperLeft, Ui.Quiet);

            // Which comes first: the preferred stat, or a whole count.
            Ui.Label(root, "First", 320f, 176f, 56f, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, bold: true);
            statFirstButton = Ui.Button(root, "Its stat", 376f, 176f, 110f, 30f, () =>
                Module.Guard("a food slot's first", () => Edit(rule => rule.First = FoodFirst.Stat)));
            Ui.Help(statFirstButton, () =>
                $"The food it prefers (Prefer, below) comes first, as long as at least {Settings.FoodStatAtLeast.Value} are nearby (or its whole count, if fewer: F1, Outfitter, \"Food slots by stat: at least\"), even when another food would fill its count: 3 Honey glazed chickens before 10 Cooked deer meats.");
            amountFirstButton = Ui.Button(root, "Amount", 490f, 176f, 110f, 30f, () =>
                Module.Guard("a food slot's first", () => Edit(rule => rule.First = FoodFirst.Amount)));
            Ui.Help(amountFirstButton, "A food that fills its whole count comes first (0.4's way); it prefers by stat only among those.");
            firstHint = Ui.Label(root, string.Empty, 320f, 208f, width - Left - 320f, 30f, 13, TextAnchor.UpperLeft, Ui.Quiet);

            // The preference, and the stat that goes with Most and Least.
            Ui.Label(root, "Prefer", Left, 244f, 90f, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, bold: true);
            mostButton = Ui.Button(root, "Most", 110f, 244f, 70f, 30f, () =>
                Module.Guard("a food slot's preference", () => Edit(rule => rule.Prefer = FoodPrefer.Most)));
            Ui.Help(mostButton, "Of the foods nearby that fit, the slot takes the one with the most of the stat on the right (his \"Maximize\").");
            leastButton = Ui.Button(root, "Least", 184f, 244f, 70f, 30f, () =>
                Module.Guard("a food slot's preference", () => Edit(rule => rule.Prefer = FoodPrefer.Least)));
            Ui.Help(leastButton, "Of the foods nearby that fit, the slot takes the one with the least of the stat on the right (his \"Minimize\").");
            string[] statNames = { "Health", "Stamina", "Eitr", "All three" };
            for (int stat = 0; stat < 4; stat++)
            {
                FoodStat value = StatAt[stat];
                statButtons[stat] = Ui.Button(root, statNames[stat], 270f + stat * 88f, 244f, 84f, 30f, () =>
                    Module.Guard("a food slot's preference", () => Edit(rule => rule.Of = value)));
                Ui.Help(statButtons[stat], stat == 3 ? "Prefers by Health, Stamina and Eitr added together." : "Prefers by " + statNames[stat] + ".");
            }

            // The list of foods, filtered and sorted.
            var input = GUIManager.Instance.CreateInputField(root, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, "Filter", 15, 160f, 30f);
            Ui.Place(input, Left, 298f, 160f, 30f);
            search = input.GetComponent<InputField>();
            search.characterLimit = 40;
            search.lineType = InputField.LineType.SingleLine;
            search.onValueChanged.AddListener(text => Module.Guard("filtering the foods", Redraw));

            Ui.Label(root, "Sort", 190f, 298f, 46f, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, bold: true);
            for (int by = 0; by < SortNames.Length; by++)
            {
                int column = by;
                sortButtons[by] = Ui.Button(root, SortNames[by], 236f + by * 88f, 298f, 84f, 30f, () =>
                    Module.Guard("sorting the foods", () => SortBy(column)));
                Ui.Help(sortButtons[by], by == 0
                    ? "The foods by biome, in the order you reach them."
                    : "The foods by " + SortNames[by] + ", the most first; press it again for the least first.");
            }

            listHint = Ui.Label(root, string.Empty, Left, 332f, width - 40f, 30f, 13, TextAnchor.MiddleLeft, Ui.Quiet);
            list = DrawerUi.Scroll("Outfitter_Foods", root, Left, 366f, width - 40f, height - ListTop - 66f - 70f, out listScroll);
            DrawerUi.List(list, 2f);

            nowText = Ui.Label(root, string.Empty, Left, height - 64f, width - 40f, 44f, 14, TextAnchor.UpperLeft, Ui.Plain);
            panel.SetActive(false);
        }

        private static InputField Field(Transform root, float x, float y, Action<string> ended)
        {
            var gui = GUIManager.Instance;
            GameObject go = gui.CreateInputField(root, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.IntegerNumber, "any", 15, 80f, 30f);
            Ui.Place(go, x, y, 80f, 30f);
            var field = go.GetComponent<InputField>();
            field.characterLimit = 4;
            field.lineType = InputField.LineType.SingleLine;
            field.onEndEdit.AddListener(text => ended(text));
            return field;
        }

        internal static void Open(string id, Vector2i at)
        {
            if (panel == null)
                return;
            loadoutId = id;
            cell = at;
            nextNearby = 0f; // a food slot reopened asks what is near again, not what it asked when it was last open.
            Redraw();
            if (!panel.activeSelf)
                panel.SetActive(true);
        }

        internal static void Hide()
        {
            if (panel != null && panel.activeSelf)
                panel.SetActive(false);
            loadoutId = null;
        }

        internal static void Forget()
        {
            Hide();
            foods = null;
            foodsFor = null;
            rows.Clear();
            Redraw();
        }

        internal static void Moved(Loadout moved, GridShape shape, Vector2i from, Vector2i to)
        {
            if (moved == null || shape == null || !Shown || loadoutId != moved.Id)
                return;
            if (cell.x == from.x && cell.y == from.y)
                cell = to;
            else if (cell.x == to.x && cell.y == to.y
                     && LoadoutEdit.At(moved, shape, from.x, from.y)?.Food != null)
                cell = from;
            Redraw();
        }

        // Forgets what the panel was last drawn for, so the next Refresh asks for real.
        private static void Redraw()
        {
            shownRule = null;
            keySlot = null;
            keyPreview = null;
            keySearch = null;
        }

        // A change that actually changes the rule: change it, hand it on, and have the panel
        // drawn again from what was saved. A Mode change re-aims the rule at that mode's own
        // first stat.
        private static void Edit(Action<FoodRule> change)
        {
            if (editing == null)
                return;
            FoodRule next = editing.Clone();
            FoodMode before = next.Mode;
            change(next);
            if (next.Mode != before)
                next.Of = next.StartingStat();
            if (!next.SameAs(editing))
            {
                editing = next;
                Changed?.Invoke(cell, next);
            }
            Redraw();
        }

        // One end of one box, typed: empty (open), a number clamped into 0 to 9999, or —
        // something unreadable — nothing at all.
        private static void SetEnd(int stat, bool from, string text)
        {
            int? value = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                {
                    Redraw(); // the box may still hold the garbage; the rule must come back unchanged.
                    return;
                }
                value = Mathf.Clamp(number, 0, FoodRule.MaxStat);
            }
            Edit(rule =>
            {
                bool wasEmpty = !rule.Health.Given && !rule.Stamina.Given && !rule.Eitr.Given;
                FoodRange range = rule.RangeOf(StatAt[stat]);
                range = from ? new FoodRange(value, range.To) : new FoodRange(range.From, value);
                rule.SetRange(StatAt[stat], range);
                // the first range a food rule is ever given aims its preference
                // at that stat, so "Prefer = Most" without also picking a stat says what
                // the next read means instead of silently meaning all three.
                if (wasEmpty && range.Given && rule.Mode == FoodMode.ByStats && rule.Of == FoodStat.All)
                    rule.Of = StatAt[stat];
            });
        }

        // Drawn from the live state every frame; the fields are re-read only while untyped.
        // Asking what the chests hold happens on a slow clock, not every frame.
        internal static void Refresh(Loadout loadout, GridShape shape, object previewNow, Func<LoadoutItem, string> nowOf)
        {
            if (panel == null || !panel.activeSelf)
                return;
            // The wheel over the list scrolls it.
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f)
            {
                if (wheeled == null || wheeled[0] != listScroll)
                    wheeled = new[] { listScroll };
                DrawerUi.Wheel(wheel, RowHeight * 3f, wheeled);
            }
            // The nearby foods come from the chests, asked on the slow clock.
            float now = Time.unscaledTime;
            if (now >= nextNearby)
            {
                nextNearby = now + NearbyEvery;
                HashSet<string> nearNow = NearbyFoods();
                if (!nearNow.SetEquals(nearby))
                {
                    nearby = nearNow;
                    Redraw();
                }
            }
            LoadoutItem item = loadout != null && shape != null && loadout.Id == loadoutId
                ? LoadoutEdit.At(loadout, shape, cell.x, cell.y) : null;
            FoodRule rule = item?.Food;
            if (rule == null)
            {
                Done?.Invoke(); // the slot is not there any more (undone, or its loadout was switched away) -> the panel closes.
                return;
            }
            editing = rule;
            // The same item, the same preview and the same filter text: the same panel, so
            // nothing below should be asked at all.
            if (item == keySlot && previewNow == keyPreview && search.text == keySearch)
                return;
            keySlot = item;
            keyPreview = previewNow;
            keySearch = search.text;

            string fingerprint = Fingerprint(rule) + "|" + search.text + "|" + item.Count + "|"
                + (nowOf?.Invoke(item)) + "|" + rule.First + "|" + Settings.FoodStatAtLeast.Value;
            if (fingerprint == shownRule)
                return;
            shownRule = fingerprint;
            subtitle.text = loadout.Name + ": " + Capital(rule.Describe(Messages.FoodName))
                + ", " + (rule.First == FoodFirst.Amount ? "a whole count first" : "its stat first") + ".";
            Ui.Set(byStatsButton, rule.Mode == FoodMode.ByStats ? Ui.Look.Picked : Ui.Look.Plain);
            Ui.Set(fromListButton, rule.Mode == FoodMode.FromList ? Ui.Look.Picked : Ui.Look.Plain);
            for (int stat = 0; stat < 3; stat++)
            {
                FoodRange range = rule.RangeOf(StatAt[stat]);
                bool live = rule.Mode == FoodMode.ByStats;
                SetField(froms[stat], range.From, live);
                SetField(tos[stat], range.To, live);
            }
            Ui.Set(mostButton, rule.Prefer == FoodPrefer.Most ? Ui.Look.Picked : Ui.Look.Plain);
            Ui.Set(leastButton, rule.Prefer == FoodPrefer.Least ? Ui.Look.Picked : Ui.Look.Plain);
            Ui.Set(statFirstButton, rule.First == FoodFirst.Stat ? Ui.Look.Picked : Ui.Look.Plain);
            Ui.Set(amountFirstButton, rule.First == FoodFirst.Amount ? Ui.Look.Picked : Ui.Look.Plain);
            firstHint.text = rule.First == FoodFirst.Stat
                ? $"Its preferred food, if at least {Mathf.Min(Mathf.Max(1, Settings.FoodStatAtLeast.Value), item.Count)} are nearby."
                : "A food that fills its count, then its preference.";
            for (int stat = 0; stat < statButtons.Length; stat++)
                Ui.Set(statButtons[stat], rule.Of == StatAt[stat] ? Ui.Look.Picked : Ui.Look.Plain);
            ShowList(rule);
            nowText.text = nowOf?.Invoke(item) ?? string.Empty;
        }

        private static void SetField(InputField field, int? value, bool live)
        {
            if (!field.isFocused)
            {
                string text = value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                // SetTextWithoutNotify: re-asserting the same text must not run the
                // listeners again; only a real change writes the box.
                if (field.text != text)
                    field.SetTextWithoutNotify(text);
            }
            field.interactable = live;
            var fade = field.GetComponent<CanvasGroup>();
            if (fade == null)
                fade = field.gameObject.AddComponent<CanvasGroup>();
            fade.alpha = live ? 1f : 0.35f;
        }

        private static void ShowList(FoodRule rule)
        {
            if (foods == null || foodsFor != ObjectDB.instance)
                MakeRows();
            string query = search.text?.Trim() ?? string.Empty;
            bool pooling = rule.Mode == FoodMode.FromList;
            int fits = 0, shown = 0;
            FoodRow heading = null;
            bool foodsBelow = false;
            foreach (FoodRow row in rows)
            {
                if (row.IsHeading)
                {
                    ShowHeading(heading, foodsBelow);
                    heading = row;
                    foodsBelow = false;
                    continue;
                }
                bool visible = (query.Length == 0 || row.Name.text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    && Known(row, rule);
                if (row.Root.activeSelf != visible)
                    row.Root.SetActive(visible);
                if (!visible)
                    continue;
                shown++;
                foodsBelow = true;
                bool kept = rule.Foods.Contains(row.Prefab);
                bool fitting = FoodFits(rule, row.Template);
                if (fitting && !pooling)
                    fits++;
                row.Tick.SetIsOnWithoutNotify(pooling ? kept : fitting);
                row.Tick.interactable = pooling;
                row.Name.color = pooling
                    ? (kept ? Ui.Plain : Ui.Quiet)
                    : (fitting ? Ui.Good : Ui.Quiet);
            }
            ShowHeading(heading, foodsBelow);
            Order();
            for (int by = 0; by < sortButtons.Length; by++)
                Ui.Set(sortButtons[by], by == sortBy ? Ui.Look.Picked : Ui.Look.Plain);
            string ordering = sortBy == 0
                ? "by biome"
                : "by " + SortNames[sortBy] + ", " + (leastFirst ? "the least" : "the most") + " first";
            listHint.text = (pooling
                    ? $"Tick the foods it may take ({rule.Foods.Count} ticked, {FoodRule.MaxFoods} at most). "
                    : $"{fits} of these {shown} meet the ranges (green). ")
                + "Listed: foods you have nearby or know the recipe of, " + ordering + ".";
        }

        // Whether a heading has a food somewhere below it.
        private static void ShowHeading(FoodRow heading, bool foodsBelow)
        {
            if (heading == null)
                return;
            // A biome nothing beneath it matches is dropped by the filter; ordered out by
            // stat, a heading means nothing at all, so it is gone.
            bool wanted = foodsBelow && sortBy == 0;
            if (heading.Root.activeSelf != wanted)
                heading.Root.SetActive(wanted);
        }

        // A food the player has or knows: the ones his own rule lists, the ones nearby, and
        // the ones his character knows the recipe of.
        private static bool Known(FoodRow row, FoodRule rule)
        {
            string name = row.Template.m_shared.m_name;
            Player player = Player.m_localPlayer;
            return rule.Foods.Contains(row.Prefab) || nearby.Contains(name)
                || player != null && player.IsRecipeKnown(name);
        }

        // The foods in range: in the player's inventory, or in any container the chest
        // finder takes from under the chest settings.
        private static HashSet<string> NearbyFoods()
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            Player player = Player.m_localPlayer;
            if (player == null)
                return names;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (FoodIs(item))
                    names.Add(item.m_shared.m_name);
            foreach (Container box in ChestFinder.Find(player.transform.position, Settings.ChestRules(), false))
            {
                Inventory inventory = box != null ? box.GetInventory() : null;
                if (inventory == null)
                    continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (FoodIs(item))
                        names.Add(item.m_shared.m_name);
            }
            return names;
        }

        private static void SortBy(int by)
        {
            if (by == sortBy && by != 0)
                leastFirst = !leastFirst;
            else
            {
                sortBy = by;
                leastFirst = false;
            }
            Redraw();
        }

        private static void Order()
        {
            // The biome order is the order the rows were built in — their own order stands.
            if (sortBy == 0)
            {
                for (int index = 0; index < rows.Count; index++)
                    rows[index].Root.transform.SetSiblingIndex(index);
                return;
            }
            FoodStat stat = (FoodStat)sortBy;
            int sibling = 0;
            foreach (FoodRow row in rows.Where(each => !each.IsHeading)
                         .OrderBy(each => leastFirst ? Value(each.Template, stat) : -Value(each.Template, stat))
                         .ThenBy(each => each.Name.text, StringComparer.Ordinal))
                row.Root.transform.SetSiblingIndex(sibling++);
        }

        private static void MakeRows()
        {
            DrawerUi.Clear(list);
            rows.Clear();
            foods = AllFoods();
            foodsFor = ObjectDB.instance;
            if (!Biomes.Built)
                Biomes.Build(line => Module.Log.LogInfo(line));
            string biome = null;
            foreach (ItemDrop.ItemData food in foods
                         .OrderBy(each => Biomes.Order(Biomes.OfItem(each.m_shared.m_name)))
                         .ThenBy(each => Value(each, FoodStat.All)).ThenBy(each => Name(each), StringComparer.Ordinal))
            {
                string heading = Biomes.Label(Biomes.OfItem(food.m_shared.m_name));
                if (heading != biome)
                {
                    biome = heading;
                    GameObject marker = DrawerUi.Row(list, 26f);
                    Ui.Label(marker.transform, heading, 6f, 0f, 400f, 26f, 15, TextAnchor.MiddleLeft, Ui.Orange, bold: true);
                    rows.Add(new FoodRow { Prefab = heading, Root = marker, IsHeading = true });
                }
                rows.Add(MakeRow(food));
            }
        }

        private static FoodRow MakeRow(ItemDrop.ItemData food)
        {
            GameObject go = DrawerUi.Row(list, RowHeight);
            var row = new FoodRow { Template = food, Root = go, Prefab = PrefabOf(food) };
            row.Tick = DrawerUi.Checkbox(go.transform, 6f, 6f, 22f);
            string key = row.Prefab;
            row.Tick.onValueChanged.AddListener(on => Module.Guard("ticking a food", () => Edit(rule =>
            {
                rule.Foods.Remove(key);
                if (on && rule.Foods.Count < FoodRule.MaxFoods)
                    rule.Foods.Add(key);
            })));
            DrawerUi.Icon(go.transform, food.GetIcon(), 36f, 2f, 30f);
            row.Name = Ui.Label(go.transform, Name(food), 72f, 0f, 250f, RowHeight, 15, TextAnchor.MiddleLeft, Ui.Plain);
            row.Values = Ui.Label(go.transform, Values(food), 326f, 0f, 250f, RowHeight, 14, TextAnchor.MiddleLeft, Ui.Quiet);
            return row;
        }

        // Every food in the item database: any item the food pick counts as food.
        private static List<ItemDrop.ItemData> AllFoods()
        {
            var list = new List<ItemDrop.ItemData>();
            if (ObjectDB.instance == null)
                return list;
            foreach (GameObject template in ObjectDB.instance.m_items)
            {
                var drop = template != null ? template.GetComponent<ItemDrop>() : null;
                if (drop == null || !FoodIs(drop.m_itemData))
                    continue;
                ItemDrop.ItemData item = drop.m_itemData;
                if (item.m_dropPrefab == null)
                    item.m_dropPrefab = template; // the prefab name is read off the drop prefab
                list.Add(item);
            }
            return list;
        }

        private static string PrefabOf(ItemDrop.ItemData food)
        {
            return food.m_dropPrefab != null ? food.m_dropPrefab.name : string.Empty;
        }

        private static string Name(ItemDrop.ItemData food)
        {
            return Messages.Localize(food.m_shared.m_name);
        }

        private static string Values(ItemDrop.ItemData food)
        {
            return $"Health {food.m_shared.m_food:0} · Stamina {food.m_shared.m_foodStamina:0} · Eitr {food.m_shared.m_foodEitr:0}";
        }

        private static float Value(ItemDrop.ItemData food, FoodStat stat)
        {
            switch (stat)
            {
                case FoodStat.Health: return food.m_shared.m_food;
                case FoodStat.Stamina: return food.m_shared.m_foodStamina;
                case FoodStat.Eitr: return food.m_shared.m_foodEitr;
                default: return food.m_shared.m_food + food.m_shared.m_foodStamina + food.m_shared.m_foodEitr;
            }
        }

        // Food is what the food pick says it is.
        private static bool FoodIs(ItemDrop.ItemData template)
        {
            return FoodPick.IsFood(template);
        }

        // The rule read by its stats whatever its mode, so a row shows whether the food meets
        // the ranges.
        private static bool FoodFits(FoodRule rule, ItemDrop.ItemData template)
        {
            FoodRule ofStats = rule.Clone();
            ofStats.Mode = FoodMode.ByStats;
            return FoodPick.Meets(ofStats, null, template);
        }

        private static string Fingerprint(FoodRule rule)
        {
            return $"{rule.Mode}/{rule.Health.From}-{rule.Health.To}/{rule.Stamina.From}-{rule.Stamina.To}/{rule.Eitr.From}-{rule.Eitr.To}/{rule.Prefer}/{rule.Of}/{string.Join(",", rule.Foods)}";
        }

        private static string Capital(string text)
        {
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
