/*
 * Holds the plain data passed between planning an equip and carrying it out. PlanInput gathers the
 * loadout, rules, grid, inventory and callbacks that say how an item is worn or kept. EquipPlan
 * carries the result: Wants, pieces to take off, stacks sent away and chest takes. Each Want ties
 * one kind's loadout entries to the owned stacks (Use) and chest copies (Take) that answer it.
 * Dress reads Wants, TakeOff and KeptOn, and lowers Use.Amount as it merges stacks.
 */
using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Equip
{
    /// <summary>
    /// A container items can be taken from for an equip.
    /// </summary>
    internal sealed class ChestView
    {
        internal object Chest;
        internal Inventory Contents;
        internal float Distance;
        internal bool Near;
        internal bool Shared;
        internal System.Func<ItemDrop.ItemData, int> Fit;
        /// <summary>
        /// A chest is set up for an item only when Fit is present and returns a positive number;
        /// with no Fit, every item gives false.
        /// </summary>
        internal bool SetUpFor(ItemDrop.ItemData item)
        {
            return Fit != null && Fit(item) > 0;
        }
    }

    internal sealed class PlanInput
    {
        internal Loadout Loadout;
        internal EquipRules Rules;
        internal GridShape Grid;
        internal Inventory Inventory;
        /// <summary>
        /// Dress treats WornAs.None as not worn when choosing equipment cells for an item.
        /// </summary>
        internal System.Func<ItemDrop.ItemData, WornAs> WornAs;
        internal ItemDrop.ItemData HiddenRight, HiddenLeft;
        internal System.Func<ItemDrop.ItemData, bool> Favourite;
        internal System.Func<ItemDrop.ItemData, string> PrefabOf;
        internal System.Func<string, ItemDrop.ItemData> Template;
        internal TakenOffGoes TakenOff;
        internal System.Func<ItemDrop.ItemData, bool> KeepsTakenOff;
        internal System.Func<ItemDrop.ItemData, bool> Stays;
        internal ICollection<ItemDrop.ItemData> KeptEarlier;
        internal ICollection<ItemDrop.ItemData> OffToGo;
        internal System.Func<ItemDrop.ItemData, int> Leaves;
        internal IDictionary<LoadoutItem, FoodChoice> FoodsChosen;
        internal readonly List<ChestView> Chests = new List<ChestView>();
        internal bool Keeps(ItemDrop.ItemData item)
        {
            return EquipRequest.Keeping(TakenOff, KeepsTakenOff, item);
        }
    }

    internal sealed class Want
    {
        internal ItemDrop.ItemData Template;
        internal bool Gear;
        internal WornAs Worn;
        internal int Count;
        internal readonly List<LoadoutItem> Items = new List<LoadoutItem>();
        internal string Prefab = string.Empty;
        /// <summary>
        /// Dress treats Have.Count &gt; 0 as owned and puts on Have[0] for gear; Gather lowers each
        /// Use.Amount as it moves items between stacks.
        /// </summary>
        internal readonly List<Use> Have = new List<Use>();
        internal readonly List<Take> Takes = new List<Take>();
        internal int HaveCount, TakeCount, Missing;
        internal string Why;
        /// <summary>
        /// Throws when Items is empty; IsFoodSlot guards that case with a count check.
        /// </summary>
        internal LoadoutItem First => Items[0];
        internal bool IsFoodSlot => Items.Count > 0 && Items[0].Food != null;
        internal string Key;
    }

    internal sealed class Use
    {
        internal ItemDrop.ItemData Item;
        /// <summary>
        /// Can be below the stack's size; Dress reads that to leave a partly used quick-slot stack
        /// where it is.
        /// </summary>
        internal int Amount;
    }

    internal sealed class Take
    {
        internal ChestView Chest;
        internal ItemDrop.ItemData Copy;
        internal string Key;
        internal int Amount;
        internal Want Want;
    }

    internal sealed class Away
    {
        internal ItemDrop.ItemData Item;
        internal int Amount;
    }

    /// <summary>
    /// What an equip will do: which stacks to wear, what comes off, what goes
    /// into the chest. Plain data.
    /// </summary>
    internal sealed class EquipPlan
    {
        internal readonly List<Want> Wants = new List<Want>();
        internal readonly List<ItemDrop.ItemData> TakeOff = new List<ItemDrop.ItemData>();
        internal readonly List<Away> Aways = new List<Away>();
        internal readonly List<Take> Takes = new List<Take>();
        internal bool HandsChange;
        internal int CellsShort;
        internal bool NoChests;
        internal readonly List<ItemDrop.ItemData> KeptOn = new List<ItemDrop.ItemData>();
        internal readonly List<ChestView> TakeChests = new List<ChestView>();
        internal readonly Dictionary<LoadoutItem, FoodChoice> Foods = new Dictionary<LoadoutItem, FoodChoice>();
        internal ItemDrop.ItemData FoodFor(LoadoutItem slot)
        {
            // Null for a null slot, a slot with no chosen food, or a choice stored as null.
            return slot != null && Foods.TryGetValue(slot, out FoodChoice food) && food != null ? food.Template : null;
        }
        internal int MissingCount
        {
            // Recomputed on each read by summing Missing over every want.
            get { int n = 0; foreach (Want want in Wants) n += want.Missing; return n; }
        }

        internal int FetchCount
        {
            get { int n = 0; foreach (Take take in Takes) n += take.Amount; return n; }
        }
    }
}
