using Outfitter.Equip;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    /// <summary>
    /// What a stand says of a loadout it keeps, stored on the stand: the loadout's id, who saved
    /// it and under which name, the loadout's name and its code. A code longer than 4,000
    /// characters is not kept.
    /// </summary>
    internal sealed class StandMark
    {
        internal const string IdKey = "modprojects.outfitter.stand";
        internal const string ByKey = "modprojects.outfitter.standby";
        internal const string ByNameKey = "modprojects.outfitter.standbyname";
        internal const string NameKey = "modprojects.outfitter.standname";
        internal const string CodeKey = "modprojects.outfitter.standcode";

        internal string Id = "";
        internal long By;
        internal string ByName = "";
        internal string Name = "";
        internal string Code = "";

        internal bool Marked => Loadout.IsId(Id);

        internal bool SameAs(StandMark other)
        {
            return other != null && Marked == other.Marked && (!Marked || (Id == other.Id && By == other.By));
        }

        internal static StandMark Read(IStand stand)
        {
            StandMark mark = new StandMark();
            if (stand == null || !stand.Valid)
            {
                return mark;
            }
            string id = stand.GetString(IdKey);
            if (!Loadout.IsId(id))
            {
                return mark;
            }
            mark.Id = id;
            mark.By = stand.GetLong(ByKey);
            mark.ByName = Text.Plain(stand.GetString(ByNameKey), 40);
            mark.Name = Text.Plain(stand.GetString(NameKey), Loadout.MaxName);
            string code = stand.GetString(CodeKey) ?? "";
            // A code over the length bound is read as none.
            mark.Code = code.Length <= ShareCode.MaxCode ? code : "";
            return mark;
        }

        /// <summary>
        /// The mark for a loadout saved by the given player, carrying the loadout's whole code.
        /// </summary>
        internal static StandMark For(Loadout loadout, long by, string byName)
        {
            string code = ShareCode.Write(loadout, true);
            return new StandMark
            {
                Id = loadout.Id,
                By = by,
                ByName = Text.Plain(byName, 40),
                Name = Text.Plain(loadout.Name, Loadout.MaxName),
                // Without a code, the stand still says which loadout it keeps and whose it is.
                Code = code.Length <= ShareCode.MaxCode ? code : ""
            };
        }

        /// <summary>
        /// Writes the mark unless the stand already carries the same one; true when written.
        /// </summary>
        internal static bool Write(IStand stand, StandMark mark)
        {
            StandMark old = Read(stand);
            if (old.Id == mark.Id && old.By == mark.By && old.ByName == mark.ByName
                && old.Name == mark.Name && old.Code == mark.Code && stand.GetString(IdKey) == mark.Id)
            {
                return false;
            }
            stand.SetString(IdKey, mark.Id);
            stand.SetLong(ByKey, mark.By);
            stand.SetString(ByNameKey, mark.ByName);
            stand.SetString(NameKey, mark.Name);
            stand.SetString(CodeKey, mark.Code);
            return true;
        }

        internal static bool Clear(IStand stand)
        {
            return Write(stand, new StandMark());
        }
    }
}
