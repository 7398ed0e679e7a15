/*
 * Holds the data that DrawerItems fills and reads. DrawerItems.Read turns DrawerChest contents and
 * carried items into a DrawerSurvey of DrawerKind entries, each a prefab at one level. Rail and
 * Results then read that survey together with a DrawerView to build DrawerRow lists and a
 * DrawerShown of sections.
 */
using System.Collections.Generic;
using DrareVex.Catalogue;

namespace Outfitter.Window
{
  // One kind of item on the shelf: a prefab at one level, with where its stacks are.
  internal sealed class DrawerKind
  {
    /// <summary>
    /// Key is the prefab, '@', then the level, as in "X@2"; ByKey and the kept listings are indexed
    /// by it.
    /// </summary>
    internal string Key;
    internal string Prefab;
    internal int Quality = 1;
    internal string SharedName;
    internal string Name;
    internal bool HasLevels;
    internal int InChests;
    /// <summary>
    /// Kept is how many chests held back one of this stackable kind, and InChests leaves those out.
    /// </summary>
    internal int Kept;
    internal int WithHim;
    internal ItemDrop.ItemData Sample;
    /// <summary>
    /// Own is the first carried stack met, and stays null when nothing of this kind is carried.
    /// </summary>
    internal ItemDrop.ItemData Own;
    internal bool Favourite;
    internal Listing Listing;

    /// <summary>
    /// The Count sort reads this total, which excludes the kept ones.
    /// </summary>
    internal int Count => InChests + WithHim;
  }

  // A chest's items, and optionally which of them it hands out.
  internal sealed class DrawerChest
  {
    internal IEnumerable<ItemDrop.ItemData> Items;
    internal System.Func<ItemDrop.ItemData, bool> Gives;
  }

  internal sealed class DrawerSurvey
  {
    internal int Chests;
    internal bool Carried;
    internal readonly List<DrawerKind> Kinds = new List<DrawerKind>();
    internal readonly Dictionary<string, DrawerKind> ByKey = new Dictionary<string, DrawerKind>();
    /// <summary>
    /// Keys fingerprints each kind with its carried and starred flags, so two equal strings mean
    /// the survey didn't change.
    /// </summary>
    internal string Keys = string.Empty;

    internal DrawerKind Find(string key)
    {
      // A null key returns null instead of reaching the dictionary, which would throw.
      if (key == null || !ByKey.TryGetValue(key, out DrawerKind found))
        return null;
      return found;
    }
  }

  // What the player has asked the window to show.
  internal sealed class DrawerView
  {
    internal Selection Pick = Selection.All;
    internal string Group = "auto";
    internal string Sort = "progression";
    internal bool FavouritesFirst = true;
    internal string Query = string.Empty;
    internal readonly HashSet<string> Open = new HashSet<string>();
    /// <summary>
    /// Folded holds the titles of headings whose rows the rail leaves out.
    /// </summary>
    internal readonly HashSet<string> Folded = new HashSet<string>();
  }

  internal sealed class DrawerRow
  {
    internal string Label;
    internal bool Heading;
    internal bool Open;
    internal Selection Pick;
    internal int Count;
    internal bool Member;
    internal string OpenId;
    internal bool Favourites;
  }

  internal sealed class DrawerSection
  {
    internal string Heading;
    internal bool Star;
    internal readonly List<DrawerKind> Kinds = new List<DrawerKind>();
  }

  internal sealed class DrawerShown
  {
    internal List<GroupOption> GroupOptions;
    internal List<SortOption> SortOptions;
    internal int GroupIndex;
    internal int SortIndex;
    internal int Total;
    internal bool Narrowed;
    internal string Empty;
    internal readonly List<DrawerSection> Sections = new List<DrawerSection>();
    /// <summary>
    /// Results writes the chosen sort here, or "progression" when the view's sort isn't on offer.
    /// </summary>
    internal string SortId = "progression";
    internal string Whole = string.Empty;
  }
}
