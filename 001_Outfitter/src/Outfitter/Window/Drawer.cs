/*
 * Shows what the chests within reach, and optionally the player's own inventory, hold, as a panel
 * with a filter box, a rail of filter rows, group and sort dropdowns, a favourites-first toggle
 * and a grid of thumbnails to drag or click onto the loadout. Build creates the widgets and hides
 * the panel, SetShown opens it with an immediate scan and render, and Refresh runs while it is
 * open to handle keys, the delayed filter, timed scans and deferred renders. Scan rebuilds the
 * shared survey, then either marks a full render or repaints the existing thumbnails in place. The
 * view (query, pick, group, sort, folds) is kept per profile or player through ViewNow, and any
 * render asked for during a drag waits until the drag ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Favorites = DrareVex.ItemMarks.Favorites;
using Catalogue = DrareVex.Catalogue;
using DrareVex.Chests;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Outfitter.Window
{
	using Text = UnityEngine.UI.Text;

	// The nearby items drawer: what the chests in reach (and, if set, the
	// player's own bag) hold, to be dragged or clicked onto the loadout.
	// Built inside the watcher's panel.
	internal static class Drawer
	{
		internal const float Width = 640f;
		internal const float Height = 760f; // the panel's own height

		private const float Left = 20f;
		private const float Top = 54f; // the row of the filter box and the chips
		private const float RailWidth = 170f;
		private const float RailRowHeight = 24f;
		private const float ResultsX = 198f;
		private const float ResultsWidth = 422f;
		private const float ControlsY = 90f; // the row of group, sort and favourites first
		private const float GridY = 126f; // the results
		private const float GridBottom = 670f; // where the results end
		private const float CellSize = 60f;
		private const float CellGap = 6f;
		private const int Columns = 6;
		/// <summary>
		/// Seconds after the last keystroke before a typed filter is applied.
		/// </summary>
		private const float SearchPause = 0.25f;
		/// <summary>
		/// Seconds between timed rescans of the chests.
		/// </summary>
		private const float ScanEvery = 1f;
		/// <summary>
		/// One wheel notch scrolls two grid rows: 2 × (60 + 6) = 132 units.
		/// </summary>
		private const float RowsPerNotch = 2f;

		private static GameObject panel;
		private static RectTransform rail; // the filter list
		private static RectTransform grid;
		private static ScrollRect gridScroll;
		private static InputField searchBox;
		private static Text whereText;
		private static Button clearChip; // shown while a filter text is set
		private static Button allChip; // shown while a row is narrowing
		private static Dropdown groupList;
		private static Dropdown sortList;
		private static Toggle firstBox;
		private static Image hoverIcon;
		private static Text hoverName;
		private static Text hoverWhere;
		private static Text chestsText;

		private static ScrollRect[] scrolls = new ScrollRect[0]; // the two scroll views, for the wheel over the dropdowns

		// The thumbnails the grid is holding, so a counts pass can restyle
		// them without rebuilding any of them.
		private static readonly List<Thumb> Thumbs = new List<Thumb>();
		/// <summary>
		/// Passed to DrawerUi.SetChoices with the fresh labels on every grid render.
		/// </summary>
		private static readonly List<string> GroupShown = new List<string>();
		private static readonly List<string> SortShown = new List<string>();
		private static List<Catalogue.GroupOption> groupOptions = new List<Catalogue.GroupOption>();
		private static List<Catalogue.SortOption> sortOptions = new List<Catalogue.SortOption>();
		/// <summary>
		/// Sort id of the last rendered grid; Scan compares it with DrawerItems.CountSort to decide
		/// whether changed counts need a full render.
		/// </summary>
		private static string sortShownId = "progression";
		private static DrawerSurvey survey = new DrawerSurvey();
		/// <summary>
		/// The survey keys at the last render; a scan whose keys differ marks a render.
		/// </summary>
		private static string shownKeys;
		/// <summary>
		/// Settings.Version seen by the last scan; Refresh forces a scan whenever the current
		/// version differs.
		/// </summary>
		private static int shownSettings = -1;
		/// <summary>
		/// Unscaled time at which a pending filter applies; -1 means none is pending.
		/// </summary>
		private static float searchDue = -1f;
		private static bool scanDue;
		private static float nextScan;
		/// <summary>
		/// A render was put off, usually by a drag; Refresh performs it once no drag is active.
		/// </summary>
		private static bool renderDue;
		private static DrawerView view;
		/// <summary>
		/// Set by the F key; the filter box is focused on the next Refresh rather than on the frame
		/// the key went down.
		/// </summary>
		private static bool focusSearch;
		// Which item the pointer is resting on, and whether it was shown from
		// what the player carries, so a scan under the pointer can redraw it.
		private static string hovered;
		private static bool hoveredOwn;
		// The profile, or the player, the view belongs to.
		private static object viewFor;
		internal static bool Shown => panel != null && panel.activeSelf;

		/// <summary>
		/// Handed to DrawerItems.Read so the survey can mark favourite items.
		/// </summary>
		private static readonly Func<string, bool> Favourite = name => Favorites.List.Has(name);
		/// <summary>
		/// Hex colours for the rich-text colour tags in the results line and section headings.
		/// </summary>
		private static readonly string PlainHex = ColorUtility.ToHtmlStringRGB(Ui.Plain);
		private static readonly string QuietHex = ColorUtility.ToHtmlStringRGB(Ui.Quiet);

		/// <summary>
		/// Rebuilds the whole panel under the window, dropping the old one and every cached widget
		/// reference; the view itself is kept.
		/// </summary>
		internal static void Build(Transform windowRoot, float x, float y)
		{
			if (panel != null)
			{
				UnityEngine.Object.Destroy(panel);
			}
			// These thumbnails point at widgets of the destroyed panel.
			Thumbs.Clear();
			GroupShown.Clear();
			SortShown.Clear();
			survey = new DrawerSurvey();
			shownKeys = null;
			focusSearch = false;
			scanDue = false;
			renderDue = false;
			searchDue = -1f;
			hovered = null;
			shownSettings = -1;

			GUIManager gui = GUIManager.Instance;
			// Anchored and pivoted at the top-left, so Ui.Place positions are offsets from the
			// window's top-left corner.
			panel = gui.CreateWoodpanel(windowRoot, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, Width, Height, false);
			panel.name = "Outfitter_Drawer";
			Ui.Place(panel, x, y, Width, Height);
			Transform root = panel.transform;

			Ui.Label(root, "Nearby items", Left, 12f, 300f, 34f, 22, TextAnchor.MiddleLeft, Ui.Orange, true);

			GameObject input = gui.CreateInputField(root, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, InputField.ContentType.Standard, "Filter", 16, 142f, 30f);
			Ui.Place(input, Left, Top, 142f, 30f);
			searchBox = input.GetComponent<InputField>();
			searchBox.characterLimit = 40;
			searchBox.lineType = InputField.LineType.SingleLine;
			// Typed only records the query and schedules it; nothing is re-rendered until
			// SearchPause has passed.
			searchBox.onValueChanged.AddListener(text => Module.Guard("filtering the nearby items", () => Typed(text)));
			// Marks F as the key that focuses this box (see Keys).
			Ui.Label(root, "F", 164f, Top, 24f, 30f, 14, TextAnchor.MiddleCenter, Ui.Quiet, true);

			ScrollRect railScroll;
			rail = DrawerUi.Scroll("Outfitter_DrawerList", root, Left, 88f, RailWidth, 582f, out railScroll);
			DrawerUi.List(rail, 0f);

			whereText = Ui.Label(root, string.Empty, ResultsX, 56f, 222f, 26f, 18, TextAnchor.MiddleLeft, Ui.Quiet, false);
			whereText.supportRichText = true;
			whereText.resizeTextForBestFit = true;
			whereText.resizeTextMinSize = 12;
			whereText.resizeTextMaxSize = 18;

			clearChip = DrawerUi.Chip(root, 426f, Top, 104f, 28f, () => Module.Guard("clearing the drawer's filter", ClearQuery));
			allChip = DrawerUi.Chip(root, 534f, Top, 86f, 28f, () => Module.Guard("showing every nearby item", ShowAll));
			DrawerUi.SetChip(allChip, "Show All ×");
			// Both chips stay hidden until RenderGrid decides whether a query or a narrowing pick
			// is in effect.
			clearChip.gameObject.SetActive(false);
			allChip.gameObject.SetActive(false);

			Ui.Label(root, "Group", ResultsX, ControlsY, 46f, 30f, 15, TextAnchor.MiddleLeft, Ui.Quiet, false);
			groupList = DrawerUi.Dropdown(root, 244f, ControlsY, 128f, 30f, 220f);
			groupList.onValueChanged.AddListener(index => Module.Guard("grouping the nearby items", () => GroupPicked(index)));

			Ui.Label(root, "Sort", 380f, ControlsY, 36f, 30f, 15, TextAnchor.MiddleLeft, Ui.Quiet, false);
			sortList = DrawerUi.Dropdown(root, 416f, ControlsY, 110f, 30f, 200f);
			sortList.onValueChanged.AddListener(index => Module.Guard("sorting the nearby items", () => SortPicked(index)));

			firstBox = DrawerUi.Checkbox(root, 534f, 94f, 22f);
			// Set without notify so FirstSwitched does not run during Build.
			firstBox.SetIsOnWithoutNotify(true);
			firstBox.onValueChanged.AddListener(on => Module.Guard("switching favourites first", () => FirstSwitched(on)));

			Sprite star = DrawerUi.Star();
			// With a star sprite the icon sits at 560 and the label starts at 580; without one the
			// label reads "* First" from 560. Either way 620 - firstX keeps the right edge at 620.
			float firstX = 560f;
			if (star != null)
			{
				DrawerUi.Icon(root, star, firstX, 96f, 18f);
				firstX += 20f;
			}
			Text firstLabel = Ui.Label(root, star != null ? "First" : "* First", firstX, ControlsY, 620f - firstX, 30f, 15, TextAnchor.MiddleLeft, Ui.Plain, false);
			firstLabel.raycastTarget = true;
			Clicks firstClicks = firstLabel.gameObject.AddComponent<Clicks>();
			firstClicks.Lights = false;
			// Setting isOn raises onValueChanged, so clicking the label runs FirstSwitched just
			// like clicking the box.
			firstClicks.OnLeft = () => firstBox.isOn = !firstBox.isOn;

			grid = DrawerUi.Scroll("Outfitter_DrawerItems", root, ResultsX, GridY, ResultsWidth, GridBottom - GridY, out gridScroll);
			DrawerUi.List(grid, 4f);
			// Both scroll views are handed to the wheel handler in Keys.
			scrolls = new[] { gridScroll, railScroll };

			hoverIcon = DrawerUi.Icon(root, null, Left, 676f, 40f);
			hoverName = Ui.Label(root, string.Empty, 68f, 674f, 552f, 22f, 15, TextAnchor.MiddleLeft, Ui.Plain, false);
			hoverName.resizeTextForBestFit = true;
			hoverName.resizeTextMinSize = 11;
			hoverName.resizeTextMaxSize = 15;
			hoverWhere = Ui.Label(root, string.Empty, 68f, 696f, 552f, 20f, 13, TextAnchor.MiddleLeft, Ui.Quiet, false);

			chestsText = Ui.Label(root, string.Empty, Left, 722f, 600f, 22f, 13, TextAnchor.MiddleLeft, Ui.Quiet, false);
			chestsText.resizeTextForBestFit = true;
			chestsText.resizeTextMinSize = 10;
			chestsText.resizeTextMaxSize = 13;

			// The new search box is empty, so the kept view's query is cleared to match.
			ViewNow().Query = string.Empty;
			panel.SetActive(false);
		}

		/// <summary>
		/// Shows or hides the panel; it can only be shown while Settings.Drawer is on.
		/// </summary>
		internal static void SetShown(bool shown)
		{
			if (panel == null)
			{
				return;
			}
			shown &= Settings.Drawer.Value;
			if (panel.activeSelf == shown)
			{
				// Already in the asked state: a visible panel just gets a rescan on the next
				// Refresh.
				scanDue |= shown;
				return;
			}
			panel.SetActive(shown);
			hovered = null;
			focusSearch = false;
			if (!shown)
			{
				return;
			}
			Player player = Player.m_localPlayer;
			if (player == null)
			{
				// No player yet, so the scan is left to Refresh.
				scanDue = true;
				return;
			}
			Scan(player, Time.unscaledTime);
			Render();
			ScrollToTop();
		}

		/// <summary>
		/// Runs while the panel is open; does nothing while a popup is showing, and hides the panel
		/// if the setting has been switched off.
		/// </summary>
		internal static void Refresh(Player player)
		{
			if (panel == null || !panel.activeSelf || player == null || Popup.Showing)
			{
				return;
			}
			if (!Settings.Drawer.Value)
			{
				SetShown(false);
				return;
			}
			Keys();
			float now = Time.unscaledTime;
			if (searchDue >= 0f && now >= searchDue)
			{
				searchDue = -1f;
				DrawerView current = ViewNow();
				// Once a non-empty filter applies, a narrower pick is replaced by All, so the
				// query searches every nearby item.
				if (current.Query.Length > 0 && current.Pick.Pick != Catalogue.Pick.All)
				{
					current.Pick = Catalogue.Selection.All;
				}
				Render();
				ScrollToTop();
			}
			if (Settings.Version != shownSettings)
			{
				scanDue = true;
			}
			// A settings change or a due scan rescans at once; otherwise a scan runs once per
			// ScanEvery.
			if (scanDue || now >= nextScan)
			{
				Scan(player, now);
			}
			if (renderDue && Drag.Current == null)
			{
				Render();
			}
		}

		/// <summary>
		/// Hides the panel and drops the survey and thumbnails, but keeps the widgets and the view.
		/// </summary>
		internal static void Forget()
		{
			if (panel != null)
			{
				panel.SetActive(false);
			}
			survey = new DrawerSurvey();
			DrawerItems.Forget();
			Thumbs.Clear();
			shownKeys = null;
			focusSearch = false;
			scanDue = false;
			renderDue = false;
			searchDue = -1f;
			hovered = null;
		}

		private static void Keys()
		{
			if (focusSearch)
			{
				focusSearch = false;
				searchBox.Select();
				searchBox.ActivateInputField();
			}
			else if (ZInput.GetKeyDown(KeyCode.F, false) && !Ui.Typing())
			{
				focusSearch = true;
			}

			EventSystem events = EventSystem.current;
			GameObject selected = events != null ? events.currentSelectedGameObject : null;
			// A dropdown that is still selected after it has closed is deselected.
			if (selected != null && (selected == groupList.gameObject || selected == sortList.gameObject))
			{
				if (!DrawerUi.Expanded(groupList) && !DrawerUi.Expanded(sortList))
				{
					events.SetSelectedGameObject(null);
				}
			}

			float wheel = ZInput.GetMouseScrollWheel();
			// While either dropdown list is open the wheel is left to that list.
			if (wheel != 0f && !DrawerUi.Expanded(groupList) && !DrawerUi.Expanded(sortList))
			{
				DrawerUi.Wheel(wheel, RowsPerNotch * (CellSize + CellGap), scrolls);
			}
		}

		/// <summary>
		/// Gathers the items from usable chests into a new survey and decides how much of the panel
		/// must be redrawn.
		/// </summary>
		private static void Scan(Player player, float now)
		{
			scanDue = false;
			nextScan = now + ScanEvery;
			shownSettings = Settings.Version;
			// The biome catalogue is built once, on the first scan that finds it unbuilt.
			if (!Catalogue.Biomes.Built)
			{
				Catalogue.Biomes.Build(line => Module.Log.LogInfo(line));
			}

			ChestRules rules = Settings.ChestRules();
			bool setUpOnly = Settings.Fetch.Value == FetchFrom.SetUpChestsOnly;
			List<DrawerChest> chests = new List<DrawerChest>();
			int reserved = 0;
			foreach (Container chest in ChestFinder.Find(player.transform.position, rules, true))
			{
				// Reserved chests are counted for the status line and skipped, unless the rules
				// allow them.
				if (!rules.UseReserved && ChestReserve.IsReserved(chest))
				{
					reserved++;
				}
				else if (!ChestFinder.OpenElsewhere(chest) || ChestShare.CanShare(chest))
				{
					Inventory inventory = chest.GetInventory();
					if (inventory != null)
					{
						// With set-up-chests-only fetching, each chest carries a test for which
						// items its setup takes.
						chests.Add(new DrawerChest { Items = inventory.GetAllItems(), Gives = setUpOnly ? SetUpFor(chest) : null });
					}
				}
			}

			bool carried = Settings.DrawerCarried.Value;
			DrawerSurvey before = survey;
			survey = DrawerItems.Read(chests, carried ? player.GetInventory().GetAllItems() : null, Game.m_worldLevel, Favourite, rules.LeaveOne);
			chestsText.text = DrawerItems.ChestsLine(survey.Chests, reserved, rules.Range, carried, rules.LeaveOne, setUpOnly);

			// Different keys mean items came or went, so the rail and grid are rebuilt.
			if (survey.Keys != shownKeys)
			{
				renderDue = true;
			}
			else if (sortShownId == DrawerItems.CountSort && CountsChanged(before, survey))
			{
				renderDue = true;
			}
			else
			{
				// Otherwise the existing thumbnails only get their counts and stars restyled.
				Paint();
			}

			// The hover line is redrawn from the new survey so counts under the pointer stay
			// current.
			if (hovered != null)
			{
				ShowHover(hovered, hoveredOwn);
				return;
			}
			ShowHint();
		}

		/// <summary>
		/// Returns a test for items the chest's setup takes; a chest with no setup reading takes
		/// nothing.
		/// </summary>
		private static Func<ItemDrop.ItemData, bool> SetUpFor(Container chest)
		{
			Func<ItemDrop.ItemData, int> fit = Outfitter.Equip.Setups.Reading(chest);
			if (fit != null)
			{
				return item => fit(item) > 0;
			}
			return item => false;
		}

		/// <summary>
		/// True as soon as a kind in the new survey is missing from the old one or has a different
		/// count; kinds only in the old survey are not checked.
		/// </summary>
		private static bool CountsChanged(DrawerSurvey before, DrawerSurvey after)
		{
			foreach (DrawerKind kind in after.Kinds)
			{
				DrawerKind old = before.Find(kind.Key);
				if (old == null || old.Count != kind.Count)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The view belongs to the player profile when the game has one, else to the local player;
		/// a new owner gets a fresh view, an emptied search box and no pending filter.
		/// </summary>
		private static DrawerView ViewNow()
		{
			object owner;
			if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
			{
				owner = Game.instance.GetPlayerProfile();
			}
			else
			{
				owner = Player.m_localPlayer;
			}
			if (view == null || owner != viewFor)
			{
				viewFor = owner;
				view = new DrawerView();
				if (searchBox != null)
				{
					searchBox.SetTextWithoutNotify(string.Empty);
				}
				searchDue = -1f;
			}
			return view;
		}

		/// <summary>
		/// Resolves the view against the current survey, then rebuilds the rail and the grid.
		/// </summary>
		private static void Render()
		{
			if (rail == null || grid == null)
			{
				return;
			}
			if (Drag.Current != null)
			{
				renderDue = true;
				return;
			}
			renderDue = false;
			DrawerView current = ViewNow();
			DrawerItems.Resolve(current, survey);
			RenderRail(current);
			RenderGrid(current);
			shownKeys = survey.Keys;
		}

		/// <summary>
		/// Applies a pending filter at once without rendering, widening the pick to All for a
		/// non-empty query; true tells the caller a full render is needed.
		/// </summary>
		private static bool FlushSearch()
		{
			if (searchDue < 0f)
			{
				return false;
			}
			searchDue = -1f;
			DrawerView current = ViewNow();
			if (current.Query.Length > 0)
			{
				current.Pick = Catalogue.Selection.All;
			}
			return true;
		}

		/// <summary>
		/// Each keystroke pushes the due time to 0.25 s after itself; a null text counts as empty.
		/// </summary>
		private static void Typed(string text)
		{
			ViewNow().Query = (text ?? string.Empty).Trim();
			searchDue = Time.unscaledTime + SearchPause;
		}

		/// <summary>
		/// Clears the filter at once and cancels any pending one; the current pick is kept.
		/// </summary>
		private static void ClearQuery()
		{
			searchBox.SetTextWithoutNotify(string.Empty);
			searchDue = -1f;
			ViewNow().Query = string.Empty;
			Render();
		}

		private static void ShowAll()
		{
			FlushSearch();
			ViewNow().Pick = Catalogue.Selection.All;
			Render();
			ScrollToTop();
		}

		/// <summary>
		/// Out-of-range indexes are ignored; only the grid is rebuilt, since grouping does not
		/// change the rail.
		/// </summary>
		private static void GroupPicked(int index)
		{
			if (index >= 0 && index < groupOptions.Count)
			{
				ViewNow().Group = groupOptions[index].Id;
				RenderGrid(ViewNow());
			}
		}

		private static void SortPicked(int index)
		{
			if (index >= 0 && index < sortOptions.Count)
			{
				ViewNow().Sort = sortOptions[index].Id;
				RenderGrid(ViewNow());
			}
		}

		private static void FirstSwitched(bool on)
		{
			ViewNow().FavouritesFirst = on;
			RenderGrid(ViewNow());
		}

		private static void ScrollToTop()
		{
			if (gridScroll != null)
			{
				gridScroll.verticalNormalizedPosition = 1f;
			}
		}

		/// <summary>
		/// Rebuilds the rail from scratch, one heading or row for each entry DrawerItems.Rail
		/// gives.
		/// </summary>
		private static void RenderRail(DrawerView shownView)
		{
			DrawerUi.Clear(rail);
			foreach (DrawerRow row in DrawerItems.Rail(survey, shownView))
			{
				if (row.Heading)
				{
					Title(row);
				}
				else
				{
					Row(row, shownView);
				}
			}
		}

		private static void Title(DrawerRow row)
		{
			Image background;
			Clicks clicks = DrawerUi.ListRow(rail, RailRowHeight, out background);
			Arrow(clicks.transform, row.Open, Ui.Orange);
			Ui.Label(clicks.transform, row.Label.ToUpperInvariant(), 18f, 0f, 132f, RailRowHeight, 13, TextAnchor.MiddleLeft, Ui.Orange, true);
			// Copied into a local so the click handler keeps this heading's label.
			string title = row.Label;
			clicks.OnLeft = () => TitleClicked(title);
		}

		/// <summary>
		/// Toggles whether a heading is folded: Remove fails when it was open, so it is added
		/// instead.
		/// </summary>
		private static void TitleClicked(string title)
		{
			bool flushed = FlushSearch();
			DrawerView current = ViewNow();
			if (!current.Folded.Remove(title))
			{
				current.Folded.Add(title);
			}
			// A flushed filter may have changed the pick, so everything is redrawn rather than
			// just the rail.
			if (flushed)
			{
				Render();
				ScrollToTop();
				return;
			}
			RenderRail(current);
		}

		/// <summary>
		/// The picked row gets the picked colour and no hover lighting; member rows are indented to
		/// 30 and use 14-point text.
		/// </summary>
		private static void Row(DrawerRow row, DrawerView shownView)
		{
			bool picked = shownView.Pick.Equals(row.Pick);
			Image background;
			Clicks clicks = DrawerUi.ListRow(rail, RailRowHeight, out background);
			clicks.Normal = picked ? Ui.RowPicked : Ui.RowPlain;
			clicks.Lights = !picked;
			background.color = clicks.Normal;
			float textX = row.Member ? 30f : 18f;

			if (row.OpenId != null)
			{
				GameObject arrow = Arrow(clicks.transform, row.Open, Ui.Quiet);
				arrow.GetComponent<Graphic>().raycastTarget = true;
				Clicks twisty = arrow.AddComponent<Clicks>();
				twisty.Lights = false;
				twisty.OnLeft = () => RowClicked(row, true);
			}

			if (row.Favourites)
			{
				Sprite star = DrawerUi.Star();
				if (star != null)
				{
					DrawerUi.Icon(clicks.transform, star, textX, 4f, 16f);
					textX += 20f;
				}
			}

			int size = row.Member ? 14 : 15;
			// The label ends 2 units before the count at 120, so a member row with a star (textX
			// 50) gets 68 units; empty rows are faint.
			Text label = Ui.Label(clicks.transform, row.Label, textX, 0f, 120f - textX - 2f, RailRowHeight, size, TextAnchor.MiddleLeft, row.Count == 0 ? DrawerUi.Faint : Ui.Plain, false);
			label.resizeTextForBestFit = true;
			label.resizeTextMinSize = 11;
			label.resizeTextMaxSize = size;
			Ui.Label(clicks.transform, row.Count.ToString(CultureInfo.InvariantCulture), 120f, 0f, 28f, RailRowHeight, 12, TextAnchor.MiddleRight, picked ? Ui.Plain : Ui.Quiet, false);
			clicks.OnLeft = () => RowClicked(row, false);
		}

		/// <summary>
		/// The arrow toggles the row open; clicking the body of the picked row toggles it, while
		/// clicking another row opens and picks it.
		/// </summary>
		private static void RowClicked(DrawerRow row, bool onTwisty)
		{
			bool flushed = FlushSearch();
			DrawerView current = ViewNow();
			if (row.OpenId != null)
			{
				if (onTwisty || current.Pick.Equals(row.Pick))
				{
					if (!current.Open.Remove(row.OpenId))
					{
						current.Open.Add(row.OpenId);
					}
				}
				else
				{
					current.Open.Add(row.OpenId);
				}
			}
			if (!onTwisty)
			{
				current.Pick = row.Pick;
				Render();
				ScrollToTop();
				return;
			}
			// An arrow click only redraws the rail, unless a pending filter was flushed.
			if (flushed)
			{
				Render();
				ScrollToTop();
				return;
			}
			RenderRail(current);
		}

		/// <summary>
		/// Uses the map marker sprite turned 180° when open and -90° when closed, or a − / + label
		/// when that sprite is missing.
		/// </summary>
		private static GameObject Arrow(Transform row, bool open, Color color)
		{
			Sprite marker = GUIManager.Instance.GetSprite("map_marker");
			if (marker != null)
			{
				Image icon = DrawerUi.Icon(row, marker, 3f, 6f, 12f);
				icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
				icon.rectTransform.anchoredPosition = new Vector2(9f, -12f);
				icon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, open ? 180f : -90f);
				icon.color = color;
				return icon.gameObject;
			}
			return Ui.Label(row, open ? "−" : "+", 0f, 0f, 18f, RailRowHeight, 15, TextAnchor.MiddleCenter, color, true).gameObject;
		}

		/// <summary>
		/// Rebuilds the grid, refreshes the dropdown choices, the toggle, the results line and the
		/// chips; it waits while a drag is active.
		/// </summary>
		private static void RenderGrid(DrawerView shownView)
		{
			if (Drag.Current != null)
			{
				renderDue = true;
				return;
			}
			DrawerUi.Clear(grid);
			Thumbs.Clear();

			DrawerShown shown = DrawerItems.Results(survey, shownView);
			groupOptions = shown.GroupOptions;
			sortOptions = shown.SortOptions;
			sortShownId = shown.SortId;
			DrawerUi.SetChoices(groupList, GroupShown, groupOptions.Select(option => option.Label).ToList(), shown.GroupIndex);
			DrawerUi.SetChoices(sortList, SortShown, sortOptions.Select(option => option.Label).ToList(), shown.SortIndex);
			firstBox.SetIsOnWithoutNotify(shownView.FavouritesFirst);

			// With the carried-items row picked, thumbnails use the player's own copy of an item
			// where there is one.
			bool own = shownView.Pick.Equals(DrawerItems.WithYou);
			foreach (DrawerSection section in shown.Sections)
			{
				Section(section, own, shown.SortId);
			}
			if (shown.Empty != null)
			{
				Ui.Label(DrawerUi.Row(grid, 110f).transform, shown.Empty, 8f, 0f, 382f, 110f, 15, TextAnchor.UpperLeft, Ui.Quiet, false);
			}

			// Reads for example "Whole  1 item" or "Whole  3 items".
			whereText.text = string.Format("<b><color=#{0}>{1}</color></b>  {2} item{3}", PlainHex, shown.Whole, shown.Total, shown.Total == 1 ? string.Empty : "s");

			string query = shownView.Query;
			clearChip.gameObject.SetActive(query.Length > 0);
			if (query.Length > 0)
			{
				// Queries longer than 8 characters are cut: "longsword" shows as "longswor…".
				DrawerUi.SetChip(clearChip, "\"" + (query.Length > 8 ? query.Substring(0, 8) + "…" : query) + "\" ×");
			}
			allChip.gameObject.SetActive(shown.Narrowed);

			// A hovered item that has left the survey falls back to the hint.
			if (hovered != null && survey.Find(hovered) == null)
			{
				hovered = null;
				ShowHint();
			}
		}

		private static void Section(DrawerSection section, bool own, string sortId)
		{
			GameObject heading = DrawerUi.Row(grid, 26f);
			float textX = 4f;
			Sprite star = section.Star ? DrawerUi.Star() : null;
			if (star != null)
			{
				DrawerUi.Icon(heading.transform, star, textX, 5f, 18f);
				textX += 22f;
			}
			Ui.Label(heading.transform, string.Format("{0}  <size=12><color=#{1}>{2}</color></size>", section.Heading, QuietHex, section.Kinds.Count), textX, 0f, 382f - textX, 26f, 16, TextAnchor.LowerLeft, Ui.Orange, true).supportRichText = true;

			// Rows round up: 13 kinds give 3 rows, a block 3 × 60 + 2 × 6 = 192 high; no kinds
			// give a block of height 0.
			int rows = (section.Kinds.Count + Columns - 1) / Columns;
			GameObject block = DrawerUi.Row(grid, rows * CellSize + Math.Max(0, rows - 1) * CellGap);
			GridLayoutGroup layout = block.AddComponent<GridLayoutGroup>();
			layout.cellSize = new Vector2(CellSize, CellSize);
			layout.spacing = new Vector2(CellGap, CellGap);
			layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
			layout.constraintCount = Columns;
			foreach (DrawerKind kind in section.Kinds)
			{
				Thumbnail(block.transform, kind, own, sortId);
			}
		}

		/// <summary>
		/// Builds one cell with icon, corner text, count and star, wires drag, clicks and hover by
		/// key, and records it for later repaints.
		/// </summary>
		private static void Thumbnail(Transform block, DrawerKind kind, bool own, string sortId)
		{
			GameObject cell = Ui.Box("Outfitter_DrawerItem", block, 0f, 0f, CellSize, CellSize, Ui.Cell);
			cell.GetComponent<Image>().raycastTarget = true;
			Image icon = DrawerUi.Icon(cell.transform, IconOf(own && kind.Own != null ? kind.Own : kind.Sample), 6f, 6f, 48f);

			// A food corner takes precedence; otherwise the quality is shown only above 1.
			string corner = DrawerItems.FoodCorner(kind.Listing, sortId) ?? (kind.Quality > 1 ? kind.Quality.ToString(CultureInfo.InvariantCulture) : null);
			if (corner != null)
			{
				Ui.Label(cell.transform, corner, 3f, 1f, 54f, 18f, 13, TextAnchor.UpperLeft, Ui.Plain, false);
			}

			Thumb thumb = new Thumb { Key = kind.Key, Icon = icon };
			thumb.Count = Ui.Label(cell.transform, string.Empty, 3f, 38f, 54f, 20f, 13, TextAnchor.LowerLeft, Ui.Plain, false);
			Sprite star = DrawerUi.Star();
			thumb.Star = star != null
				? DrawerUi.Icon(cell.transform, star, 41f, 2f, 17f).gameObject
				: Ui.Label(cell.transform, "*", 42f, -2f, 16f, 20f, 20, TextAnchor.UpperRight, DrawerUi.Gold, true).gameObject;

			string key = kind.Key;
			// The dragged item is built when the drag starts, from the survey current at that
			// moment.
			cell.AddComponent<DragSource>().Make = () => Item(key, own);
			Clicks clicks = cell.AddComponent<Clicks>();
			clicks.Lights = false;
			clicks.OnLeft = () => Clicked(key, own, false);
			clicks.OnRight = () => Clicked(key, own, true);
			clicks.OnEnter = () => Hover(key, own);
			clicks.OnExit = () => Unhover(key);

			Thumbs.Add(thumb);
			Paint(thumb, kind);
		}

		/// <summary>
		/// Restyles each recorded thumbnail whose kind is still in the survey; the others are left
		/// unchanged.
		/// </summary>
		private static void Paint()
		{
			foreach (Thumb thumb in Thumbs)
			{
				DrawerKind kind = survey.Find(thumb.Key);
				if (kind != null)
				{
					Paint(thumb, kind);
				}
			}
		}

		/// <summary>
		/// Touches only what changed; CountShown starting at -1 forces the first count write, and
		/// an empty kind's icon is dimmed to 35% alpha.
		/// </summary>
		private static void Paint(Thumb thumb, DrawerKind kind)
		{
			if (thumb.CountShown != kind.Count)
			{
				thumb.CountShown = kind.Count;
				thumb.Count.text = DrawerItems.Short(kind.Count);
			}
			if (thumb.Star.activeSelf != kind.Favourite)
			{
				thumb.Star.SetActive(kind.Favourite);
			}
			bool grey = kind.Count == 0;
			if (thumb.Icon != null && thumb.Grey != grey)
			{
				thumb.Grey = grey;
				thumb.Icon.color = grey ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
			}
		}

		/// <summary>
		/// Null once the kind has left the survey; without a sample the variant is 0.
		/// </summary>
		private static DragItem Item(string key, bool own)
		{
			DrawerKind kind = survey.Find(key);
			if (kind == null)
			{
				return null;
			}
			ItemDrop.ItemData sample = own && kind.Own != null ? kind.Own : kind.Sample;
			return new DragItem
			{
				Prefab = kind.Prefab,
				Quality = kind.Quality,
				Variant = sample != null ? sample.m_variant : 0,
				Count = kind.Count,
				Sample = sample,
				Icon = IconOf(sample)
			};
		}

		/// <summary>
		/// Ignored during a drag; left clicks also do nothing when the click setting is Nothing,
		/// while right clicks always pass on.
		/// </summary>
		private static void Clicked(string key, bool own, bool right)
		{
			if (Drag.Current != null)
			{
				return;
			}
			if (!right && Settings.DrawerClicks.Value == DrawerClick.Nothing)
			{
				return;
			}
			DragItem item = Item(key, own);
			if (item == null)
			{
				return;
			}
			Drag.Clicked?.Invoke(item, right);
		}

		private static void Hover(string key, bool own)
		{
			hovered = key;
			hoveredOwn = own;
			ShowHover(key, own);
		}

		/// <summary>
		/// Only leaving the item that is currently hovered clears it, so entering a new cell before
		/// leaving the old one keeps the new hover.
		/// </summary>
		private static void Unhover(string key)
		{
			if (hovered == key)
			{
				hovered = null;
				ShowHint();
			}
		}

		/// <summary>
		/// Falls back to the hint when the item is no longer in the survey.
		/// </summary>
		private static void ShowHover(string key, bool own)
		{
			DrawerKind kind = survey.Find(key);
			if (kind == null)
			{
				ShowHint();
				return;
			}
			hoverName.text = DrawerItems.HoverLine(kind, survey.Carried);
			hoverWhere.text = DrawerItems.Describe(kind.Listing);
			Sprite icon = IconOf(own && kind.Own != null ? kind.Own : kind.Sample);
			hoverIcon.sprite = icon;
			hoverIcon.enabled = icon != null;
		}

		private static void ShowHint()
		{
			hoverIcon.enabled = false;
			hoverName.text = "Drag an item onto a cell of the loadout.";
			hoverWhere.text = Settings.DrawerClicks.Value == DrawerClick.FirstFreeCell ? "A click puts it in the first free cell." : string.Empty;
		}

		private static Sprite IconOf(ItemDrop.ItemData item)
		{
			Sprite[] icons = item != null ? item.m_shared?.m_icons : null;
			if (icons == null || icons.Length == 0)
			{
				return null;
			}
			// The variant is clamped to the icons there are: variant 3 with 2 icons uses index 1.
			return icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)];
		}

		/// <summary>
		/// The widgets of one grid cell and the values last written to them, so Paint can skip
		/// unchanged updates.
		/// </summary>
		private sealed class Thumb
		{
			internal string Key;
			internal Text Count;
			internal GameObject Star;
			internal Image Icon;
			internal bool Grey;
			internal int CountShown = -1;
		}
	}
}
