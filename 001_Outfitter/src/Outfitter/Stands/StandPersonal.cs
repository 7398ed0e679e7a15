namespace Outfitter.Stands
{
    /// <summary>
    /// A stand's stamp of whose own it is, carried on the stand so it holds for everyone. A
    /// stand nobody has stamped is everyone's; one stamped by another character refuses
    /// changes.
    /// </summary>
    internal static class StandPersonal
    {
        internal const string Key = "modprojects.outfitter.standpersonal";
        internal const string NameKey = "modprojects.outfitter.standpersonalname";

        /// <summary>
        /// The stand's owner and their name beside it. Zero and empty when nobody's.
        /// </summary>
        internal static (long Whose, string Name) Read(IStand stand)
        {
            if (stand == null || !stand.Valid)
            {
                return (0, "");
            }
            long whose = stand.GetLong(Key);
            if (whose == 0)
            {
                return (0, "");
            }
            return (whose, Text.Plain(stand.GetString(NameKey) ?? "", 40));
        }

        /// <summary>
        /// Writes the stamp unless the stand already carries the same one; true when written.
        /// </summary>
        internal static bool Write(IStand stand, long whose, string name)
        {
            if (stand == null || !stand.Valid)
            {
                return false;
            }
            string label = whose == 0 ? "" : Text.Plain(name ?? "", 40);
            (long Whose, string Name) old = Read(stand);
            if (old.Whose == whose && old.Name == label)
            {
                return false;
            }
            stand.SetLong(Key, whose);
            stand.SetString(NameKey, label);
            return true;
        }

        internal static bool Clear(IStand stand)
        {
            return Write(stand, 0, "");
        }

        /// <summary>
        /// Whether a stand belongs to somebody other than the one asking while the mod is
        /// active. With the mod off it's nobody's.
        /// </summary>
        internal static bool Blocks(IStand stand)
        {
            if (!Stands.Active)
            {
                return false;
            }
            long whose = Read(stand).Whose;
            return whose != 0 && whose != Stands.Me();
        }

        /// <summary>
        /// Whether the stand belongs to the character asking, as opposed to nobody or another.
        /// </summary>
        internal static bool Mine(IStand stand)
        {
            long me = Stands.Me();
            return me != 0 && Read(stand).Whose == me;
        }

        private static string Whose(string name)
        {
            return name.Length > 0 ? name + "'s" : "another player's";
        }

        /// <summary>
        /// What's said over a stand that belongs to somebody else.
        /// </summary>
        internal static string Refusal(IStand stand)
        {
            return "This is " + Whose(Read(stand).Name) + " personal stand: only they can change it.";
        }

        /// <summary>
        /// Says <see cref="Refusal"/> when the stand is blocked, and reports whether it is.
        /// </summary>
        internal static bool Refused(IStand stand)
        {
            if (!Blocks(stand))
            {
                return false;
            }
            Stands.Say(Refusal(stand), true);
            return true;
        }

        /// <summary>
        /// Whether the asking character can toggle the stand being theirs.
        /// </summary>
        internal static bool MayToggle(IStand stand)
        {
            return WhyNotToggle(stand) == null;
        }

        /// <summary>
        /// What keeps the asking character from toggling the stand being theirs, worded for a
        /// message; null when nothing does.
        /// </summary>
        internal static string WhyNotToggle(IStand stand)
        {
            if (!Stands.Active)
            {
                return "Loadout Stands is off.";
            }
            if (stand == null || !stand.Valid)
            {
                return "The stand is gone.";
            }
            long me = Stands.Me();
            if (me == 0)
            {
                return "There's no character to make it personal for.";
            }
            if (!stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false))
            {
                return "You may not use this stand.";
            }
            (long Whose, string Name) owner = Read(stand);
            if (owner.Whose != 0)
            {
                return owner.Whose == me ? null : Refusal(stand);
            }
            StandMark mark = StandMark.Read(stand);
            if (mark.Marked && mark.By != me)
            {
                return "This stand holds " + (mark.ByName.Length > 0 ? mark.ByName + "'s" : "another player's")
                    + " loadout: only they can make it personal.";
            }
            return null;
        }

        /// <summary>
        /// Makes a stand nobody owns the asking character's, when the setting for it is on.
        /// </summary>
        internal static bool Become(IStand stand)
        {
            if (StandSettings.BecomePersonal == null || !StandSettings.BecomePersonal.Value || !Stands.Active)
            {
                return false;
            }
            long me = Stands.Me();
            if (me == 0 || Read(stand).Whose != 0)
            {
                return false;
            }
            return Write(stand, me, Stands.MyName());
        }
    }
}
