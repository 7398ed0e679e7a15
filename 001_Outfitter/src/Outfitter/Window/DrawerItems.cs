using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DrareVex.Catalogue;

namespace Outfitter.Window
{
  // Every pure decision the Drawer makes, with no Unity object in sight: reading the items out of the
  // chests, the rail the filter lists, what that filter picks, how it's ordered, and what's said about
  // an empty result.
  internal static class DrawerItems
  {
    // The rows that aren't about an item kind.
    internal const string AllLabel = "All";
    internal const string FavouritesLabel = "Favourites";
    internal const string WithYouLabel = "With you";
    internal const string YoursTitle = "Yours";

    // The rail's standing picks, compared against the view's pick to show which one is chosen.
    internal static readonly Selection Favourites = new Selection(Pick.Favorites, null, null, -1);
    internal static readonly Selection WithYou = Browse.ListPick(0, WithYouLabel);

    internal const string CountSort = "count";

    // How a listing is built for a kind; a field so it can be replaced.
    internal static Func<string, string, string, Listing> ListingOf = (key, name, sharedName)
      => Listings.Item(Shelf.Take, key, name, sharedName, null, string.Empty, 1);

    private static readonly Orders Order = Orders.Default;

    // One listing per item kind: made on the first survey that finds it, handed to every survey after.
    private static readonly Dictionary<string, Listing> Made = new Dictionary<string, Listing>();

    // Drops the listings kept across surveys.
    internal static void Forget()
    {
      Made.Clear();
    }

    internal static DrawerSurvey Read(IEnumerable<IEnumerable<ItemDrop.ItemData>> chests,
      IEnumerable<ItemDrop.ItemData> carried, int worldLevel,
      Func<string, bool> favourite)
      => Read(chests == null ? null : chests.Select(items => new DrawerChest { Items = items }), carried, worldLevel, favourite, false);

    // The whole survey: what's in the chests in range and what the hero carries, turned into kinds and
    // listings, plus whether each kind is a favourite. Favourites are read last, once per kind.
    //
    // leaveOne: one of each stackable kind stays in each chest, so it's left out of what the chests offer.
    internal static DrawerSurvey Read(IEnumerable<DrawerChest> chests, IEnumerable<ItemDrop.ItemData> carried,
      int worldLevel, Func<string, bool> favourite, bool leaveOne)
    {
      DrawerSurvey survey = new DrawerSurvey { Carried = carried != null };
      Dictionary<(string, int), DrawerKind> byKind = new Dictionary<(string, int), DrawerKind>();
      if (chests != null)
        foreach (DrawerChest chest in chests)
          if (chest?.Items != null)
          {
            survey.Chests++;
            Dictionary<(string, int), (ItemDrop.ItemData, int)> kept = null;
            foreach (ItemDrop.ItemData item in chest.Items)
              if (Usable(item) && item.m_worldLevel >= worldLevel && (chest.Gives == null || chest.Gives(item)))
              {
                if (leaveOne && item.m_shared.m_maxStackSize > 1)
                {
                  // The one that stays is kept out of the count.
                  string prefab = Outfitter.Loadouts.Capture.PrefabOf(item);
                  if (!string.IsNullOrEmpty(prefab))
                  {
                    var id = (prefab, Math.Max(1, item.m_quality));
                    kept = kept ?? new Dictionary<(string, int), (ItemDrop.ItemData, int)>();
                    kept[id] = kept.TryGetValue(id, out var seen) ? (seen.Item1, seen.Item2 + item.m_stack) : (item, item.m_stack);
                  }
                  continue;
                }
                DrawerKind found = KindOf(survey, byKind, item);
                if (found != null) found.InChests += item.m_stack;
              }
            // One is kept per kind in each chest, however many stacks of it that chest holds.
            if (kept != null)
              foreach (var each in kept.Values)
              {
                DrawerKind found = KindOf(survey, byKind, each.Item1);
                if (found != null) { found.InChests += each.Item2 - 1; found.Kept++; }
              }
          }
      if (carried != null)
        foreach (ItemDrop.ItemData item in carried)
          if (Usable(item))
          {
            DrawerKind found = KindOf(survey, byKind, item);
            if (found != null) { found.WithHim += item.m_stack; if (found.Own == null) found.Own = item; }
          }
      foreach (DrawerKind kind in survey.Kinds)
      {
        kind.Favourite = favourite != null && favourite(kind.SharedName);
        kind.Listing = ListingFor(kind);
      }
      survey.Keys = KeysOf(survey);
      return survey;
    }

    // Tells the survey what the favourites are now, without reading a chest again, and says whether
    // any of it changed, so the caller can skip rebuilding when nothing did.
    internal static bool Refavour(DrawerSurvey survey, Func<string, bool> favourite)
    {
      bool changed = false;
      foreach (DrawerKind kind in survey.Kinds)
      {
        bool now = favourite != null && favourite(kind.SharedName);
        changed |= now != kind.Favourite;
        kind.Favourite = now;
      }
      if (changed) survey.Keys = KeysOf(survey);
      return changed;
    }

    // Which kinds the survey is made of, whether each is carried and whether each is starred, in key
    // order, so two passes over the same chests compare equal.
    private static string KeysOf(DrawerSurvey survey)
    {
      StringBuilder built = new StringBuilder();
      foreach (DrawerKind kind in survey.Kinds.OrderBy(each => each.Key, StringComparer.Ordinal))
        built.Append(kind.Key).Append(kind.WithHim > 0 ? '+' : '-')
             .Append(kind.Favourite ? '*' : '-').Append('\n');
      return built.ToString();
    }

    private static bool Usable(ItemDrop.ItemData item)
    {
      return item?.m_shared != null && item.m_stack > 0;
    }

    // The kind an item belongs to, or null when it can't be named (no prefab). A level below one counts
    // as level one.
    private static DrawerKind KindOf(DrawerSurvey survey, Dictionary<(string, int), DrawerKind> byKind,
                                     ItemDrop.ItemData item)
    {
      string prefab = Outfitter.Loadouts.Capture.PrefabOf(item);
      if (string.IsNullOrEmpty(prefab)) return null;
      int quality = Math.Max(1, item.m_quality);

      if (byKind.TryGetValue((prefab, quality), out DrawerKind found)) return found;

      bool levels = item.m_shared.m_maxQuality > 1;
      found = new DrawerKind
      {
        Key = prefab + '@' + quality.ToString(CultureInfo.InvariantCulture),
        Prefab = prefab,
        Quality = quality,
        SharedName = item.m_shared.m_name,
        Name = Outfitter.Equip.Messages.Localize(item.m_shared.m_name)
              + (levels ? ", level " + quality.ToString(CultureInfo.InvariantCulture) : string.Empty),
        HasLevels = levels,
        Sample = item,
      };
      byKind[(prefab, quality)] = found;
      survey.ByKey[found.Key] = found;
      survey.Kinds.Add(found);
      return found;
    }

    private static Listing ListingFor(DrawerKind kind)
    {
      if (Made.TryGetValue(kind.Key, out Listing kept))
        return kept;
      Listing listing = ListingOf(kind.Key, kind.Name, kind.SharedName);
      Made[kind.Key] = listing;
      return listing;
    }

    // With nothing carried, the "With you" pick falls back to All.
    internal static void Resolve(DrawerView view, DrawerSurvey survey)
    {
      if (view.Pick.Equals(WithYou) && !survey.Carried)
        view.Pick = Selection.All;
    }

    // ---- the rail ------------------------------------------------------------------------------

    // The rail: All, the standing picks under "Yours", then the shelf's tree, each row counted against
    // the same search the results use.
    internal static List<DrawerRow> Rail(DrawerSurvey survey, DrawerView view)
    {
      List<Listing> listed = survey.Kinds.Where(kind => kind.Listing != null)
                                         .Select(kind => kind.Listing).ToList();
      List<Listing> matching = listed.Where(listing => Browse.Matches(listing, view.Query)).ToList();
      Func<Listing, bool> starred = Starred(survey);
      Func<Listing, int, bool> withHim = WithHim(survey);

      List<DrawerRow> rows = new List<DrawerRow>();
      rows.Add(new DrawerRow
      {
        Label = AllLabel,
        Pick = Selection.All,
        Count = Count(matching, Selection.All, starred, withHim),
      });
      if (Title(rows, YoursTitle, view))
      {
        rows.Add(new DrawerRow { Label = FavouritesLabel, Pick = Favourites, Count = Count(matching, Favourites, starred, withHim), Favourites = true });
        // Dropped when nothing is carried.
        if (survey.Carried)
          rows.Add(new DrawerRow { Label = WithYouLabel, Pick = WithYou, Count = Count(matching, WithYou, starred, withHim) });
      }

      foreach (KeyValuePair<string, List<ShownRow>> heading
        in Browse.Shown(Browse.Tree(Shelf.Take, listed, Order), pick => Count(matching, pick, starred, withHim),
                        view.Query.Length > 0, true, view.Open))
      {
        if (!Title(rows, heading.Key, view))
          continue;
        foreach (ShownRow row in heading.Value)
          rows.Add(new DrawerRow
          {
            Label = row.Row.Label,
            Pick = row.Row.Pick,
            Count = row.Count,
            Member = row.Member,
            OpenId = row.OpenId,
            Open = row.Open,
          });
      }
      return rows;
    }

    private static int Count(List<Listing> matching, Selection pick, Func<Listing, bool> starred, Func<Listing, int, bool> withHim)
      => matching.Count(listing => Browse.InPick(listing, pick, starred, withHim));

    // A heading always owns a row; the returned switch is false while its rows are folded away.
    private static bool Title(List<DrawerRow> rows, string title, DrawerView view)
    {
      bool open = !view.Folded.Contains(title);
      rows.Add(new DrawerRow { Label = title, Heading = true, Open = open });
      return open;
    }

    // ---- the results -----------------------------------------------------------------------------

    // What the pick and the search select, sorted and grouped as the sections the results draw, with
    // the grouping and sorting choices on offer and a line for an empty result.
    internal static DrawerShown Results(DrawerSurvey survey, DrawerView view)
    {
      DrawerShown shown = new DrawerShown();
      Func<Listing, bool> starred = Starred(survey);
      Func<Listing, int, bool> withHim = WithHim(survey);
      List<DrawerKind> listed = survey.Kinds.Where(kind => kind.Listing != null).ToList();
      List<Listing> listings = listed.Where(kind => Browse.InPick(kind.Listing, view.Pick, starred, withHim)
                                            && Browse.Matches(kind.Listing, view.Query))
                                      .Select(kind => kind.Listing).ToList();
      shown.GroupOptions = Browse.GroupOptions(Shelf.Take, view.Pick, listings, Order);
      Func<Listing, double> heavier = listing => survey.Find(listing.Key)?.Count ?? 0;
      SortOption[] extra = listings.Select(heavier).Distinct().Skip(1).Any()
        ? new[] { new SortOption { Id = CountSort, Label = "Count" } } : null;
      shown.SortOptions = Browse.SortOptions(listings, extra);

      // The choice falls back to the first option if what's asked for isn't among those offered.
      GroupOption grouping = shown.GroupOptions.FirstOrDefault(option => option.Id == view.Group)
                          ?? shown.GroupOptions[0];
      shown.GroupIndex = shown.GroupOptions.IndexOf(grouping);
      shown.SortId = shown.SortOptions.Any(option => option.Id == view.Sort) ? view.Sort : "progression";
      shown.SortIndex = shown.SortOptions.FindIndex(option => option.Id == shown.SortId);
      Comparison<Listing> sorted = Browse.Sorter(shown.SortId, shown.SortId == CountSort ? heavier : null);

      shown.Whole = Label(view.Pick);
      shown.Narrowed = view.Pick.Pick != Pick.All;
      shown.Total = listings.Count;
      // Starred first is its own section, above the rest. Skipped when the pick is Favourites or
      // "With you", and when nothing starred is listed.
      List<Listing> below = listings;
      if (view.FavouritesFirst && view.Pick.Pick != Pick.Favorites && view.Pick.Pick != Pick.List)
      {
        List<Listing> starredFirst = listings.Where(starred).ToList();
        if (starredFirst.Count > 0)
        {
          shown.Sections.Add(Section(survey, FavouritesLabel, Browse.Sorted(starredFirst, sorted), star: true));
          below = listings.Where(listing => !starred(listing)).ToList();
        }
      }
      foreach (KeyValuePair<string, List<Listing>> section in Browse.Sections(below, grouping.Dimension, shown.Whole, sorted))
        shown.Sections.Add(Section(survey, section.Key, section.Value, star: view.Pick.Pick == Pick.Favorites && grouping.Id == "none"));

      if (shown.Total == 0)
        shown.Empty = EmptyLine(survey, view, listed);
      return shown;
    }

    private static DrawerSection Section(DrawerSurvey survey, string heading, IEnumerable<Listing> listings, bool star)
    {
      DrawerSection section = new DrawerSection { Heading = heading, Star = star };
      foreach (Listing listing in listings)
      {
        DrawerKind kind = survey.Find(listing.Key);
        if (kind != null) section.Kinds.Add(kind);
      }
      return section;
    }

    private static string EmptyLine(DrawerSurvey survey, DrawerView view, List<DrawerKind> listed)
    {
      if (listed.Count == 0)
        return survey.Carried ? "Nothing in the chests in range, and you carry nothing."
                              : "The chests in range hold nothing.";

      bool searching = view.Query.Length > 0;
      string line = searching ? "Nothing here for \"" + view.Query + "\"."
                              : view.Pick.Equals(Favourites) ? "None of your favourites is in the chests nearby"
                                + (survey.Carried ? " or with you." : ".")
                              : view.Pick.Equals(WithYou) ? "You carry nothing."
                              : "Nothing here.";
      if (searching && view.Pick.Pick != Pick.All)
      {
        // What Show All would show is every listed kind filtered by the same query.
        int elsewhere = listed.Count(kind => Browse.Matches(kind.Listing, view.Query));
        if (elsewhere > 0)
          line += $" All has {elsewhere} item{(elsewhere == 1 ? string.Empty : "s")} for it (Show All ×).";
      }
      return line;
    }

    internal static string Label(Selection pick)
    {
      return pick.Pick == Pick.Favorites ? FavouritesLabel
           : pick.Pick == Pick.List ? WithYouLabel
           : Browse.Label(pick, null);
    }

    // ---- what's said --------------------------------------------------------------------------

    // The hover for a kind: how many are in the chests, how many are kept back, and how many are carried.
    internal static string HoverLine(DrawerKind kind, bool carried)
    {
      string line = kind.Name + ": " + kind.InChests + " in the chests nearby";
      if (kind.Kept > 0) line += " (and " + kind.Kept + " kept: one stays in each chest)";
      if (carried) line += ", " + kind.WithHim + " with you";
      return line;
    }

    // Where the item kind lives on the shelf, in display words: family › section › sub · biome. The
    // section is left out when it's the same as the biome.
    internal static string Describe(Listing listing)
    {
      if (listing == null) return string.Empty;
      string between = listing.Section.Length > 0 && listing.Section != listing.Biome ? " › " + listing.Section : string.Empty;
      string beyond = listing.Sub.Length > 0 ? " › " + listing.Sub : string.Empty;
      return listing.Family + between + beyond + " · " + listing.Biome;
    }

    // The line that says where the window's items come from: how many chests within what range, and
    // how many reserved chests are left alone.
    internal static string ChestsLine(int chests, int reserved, float range, bool carried)
      => ChestsLine(chests, reserved, range, carried, false, false);

    internal static string ChestsLine(int chests, int reserved, float range, bool carried, bool leaveOne, bool setUpOnly)
    {
      string what = chests + " chest" + (chests == 1 ? string.Empty : "s")
                  + " within " + range.ToString("0", CultureInfo.InvariantCulture) + " m";
      string line = (setUpOnly ? "From what " + what + " " + (chests == 1 ? "is" : "are") + " set up for" : "From " + what)
                  + (leaveOne ? " (one of each stays in each)" : string.Empty) + (carried ? ", and what you carry." : ".");
      if (reserved > 0)
        line += $" {reserved} reserved chest{(reserved == 1 ? " is" : "s are")} left alone.";
      return line;
    }

    // A count short enough for a corner.
    internal static string Short(int amount)
    {
      if (amount >= 10000) return $"{amount / 1000}k"; // five digits overflow the corner
      if (amount >= 1000)
        // Down to one decimal, so 1232 reads as 1.2k and not 1k.
        return (amount / 100 / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "k";
      return amount.ToString(CultureInfo.InvariantCulture);
    }

    // The corner shows the food stat the sort is by; a kind without that stat, or any other sort,
    // shows nothing.
    internal static string FoodCorner(Listing listing, string sortId)
      => listing == null ? null : sortId switch
      {
        "health" => listing.Health > 0 ? Round(listing.Health) : null,
        "stamina" => listing.Stamina > 0 ? Round(listing.Stamina) : null,
        "eitr" => listing.Eitr > 0 ? Round(listing.Eitr) : null,
        "duration" => listing.Duration > 0 ? Round(listing.Duration / 60f) + "m" : null,
        _ => null,
      };

    private static string Round(float value) => ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);

    private static Func<Listing, bool> Starred(DrawerSurvey survey)
      => listing => survey.Find(listing.Key)?.Favourite ?? false;

    // "With you" as a shelf filter: whether the kind was carried at the last survey.
    private static Func<Listing, int, bool> WithHim(DrawerSurvey survey)
      => (listing, list) => list == WithYou.List
                            && (survey.Find(listing.Key)?.WithHim ?? 0) > 0;
  }
}
