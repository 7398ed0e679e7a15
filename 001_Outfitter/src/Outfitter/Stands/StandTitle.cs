namespace Outfitter.Stands
{
    // Renaming a stand (the bar's Rename): the loadout's name stays the
    // loadout's; the name is the stand's, kept IN the stand (its own string
    // record: friends with the pack see it, a game without the pack shows
    // "Armor stand").
    internal static class StandTitle
    {
        internal const string Key = "modprojects.outfitter.standtitle";
        internal const int MaxName = 40;

        internal static string Read(IStand stand)
        {
            return stand != null && stand.Valid
                ? Text.Plain(stand.GetString(Key) ?? string.Empty, MaxName)
                : string.Empty;
        }

        // Returns true when the name actually changed.
        internal static bool Write(IStand stand, string name)
        {
            string mine = Text.Plain(name ?? string.Empty, MaxName);
            if (stand == null || !stand.Valid || Read(stand) == mine)
                return false;
            stand.SetString(Key, mine);
            return true;
        }

        // The text to show where the game shows "Armor stand": the stand's own
        // name when there is one, else what the game said.
        internal static string Shown(IStand stand, string gameName)
        {
            string mine = Read(stand);
            return mine.Length > 0 ? mine : gameName;
        }
    }
}
