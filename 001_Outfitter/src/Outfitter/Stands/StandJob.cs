using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Outfitter.Equip;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Stands;

/// <summary>
/// Runs the stand jobs one at a time: equipping from a stand, saving to it, unmarking it and changing its pose.
/// </summary>
internal static class StandJob
{
	/// <summary>How long an equip may go without Outfitter being busy before the job is dropped.</summary>
	private const float LostEquip = 2f;

	private static Job job;
	private static int asking;

	private sealed class Job
	{
		public readonly List<IStand> Stands = new List<IStand>();
		public readonly List<Lent> Lent = new List<Lent>();
		public readonly Dictionary<ItemDrop.ItemData, LoadoutItem> Carries = new Dictionary<ItemDrop.ItemData, LoadoutItem>();
		public readonly HashSet<ItemDrop.ItemData> HomeCarried = new HashSet<ItemDrop.ItemData>();
		public bool Equipping;
		public float EquipSeen;
		public List<Moved> Moved;
		public int Homing;
		public int Leftover;
		public Loadout Loadout;
		public EquipRules Rules;
		public Action<string> Told;
	}

	/// <summary>A piece on another of the player's stands that can be lent to an equip, and where it is.</summary>
	internal sealed class Loan
	{
		public IStand From;
		public int Place;
		public StandPiece Piece;
		public ItemDrop.ItemData Seen;
		public StandMark Mark;
		public string Where;
	}

	/// <summary>One borrowed piece on the wearer.</summary>
	internal sealed class Lent
	{
		public Loan Loan;
		public Moved Moved;
	}

	/// <summary>What happened to the pieces of one hang-up, told afterwards in a line each.</summary>
	private sealed class Tally
	{
		public int Hung;
		public int NoAnswer;
		public int NoPlace;
		public int NotWithHim;
		public int Refused;
		public int Blocked;
		public int NoRoom;
		public int Strays;

		public void Tell(string what)
		{
			if (NoAnswer > 0)
			{
				Stands.Say(Capital(Pieces(NoAnswer)) + " " + what + " stayed with you (its stand didn't answer, or is gone).", false);
			}
			if (NoPlace > 0)
			{
				Stands.Say(Capital(Pieces(NoPlace)) + " " + what + " stayed with you (no place for " + (NoPlace == 1 ? "it" : "them") + " on the stand).", false);
			}
			if (NotWithHim > 0)
			{
				Stands.Say(Capital(Pieces(NotWithHim)) + " " + what + " " + (NotWithHim == 1 ? "wasn't" : "weren't") + " with you any more to hang up.", false);
			}
			if (Refused > 0)
			{
				Stands.Say(Capital(Pieces(Refused)) + " " + what + " stayed with you (you may not use " + (Refused == 1 ? "its" : "their") + " stand now).", false);
			}
			if (Blocked > 0)
			{
				Stands.Say(Capital(Pieces(Blocked)) + " " + what + " stayed with you (what's on the stand in " + (Blocked == 1 ? "its place" : "their places") + " can't come off: no room in your inventory, or another mod's item).", false);
			}
			if (NoRoom > 0)
			{
				Stands.Say(Capital(Items(NoRoom)) + " stayed on the stand (no room in your inventory).", false);
			}
			if (Strays > 0)
			{
				Stands.Say(Capital(Items(Strays)) + " that " + (Strays == 1 ? "was" : "were") + " on the stand came to you.", false);
			}
		}
	}

	/// <summary>The stand and place a piece the wearer takes off is to be hung on.</summary>
	internal sealed class Home
	{
		public IStand Stand;
		public int Place;
	}

	/// <summary>Whether a job is running.</summary>
	internal static bool Busy => job != null;

	internal static void Tick()
	{
		Job current = job;
		if (current == null) { return; }

		float now = Stands.Clock();
		foreach (IStand stand in current.Stands) { StandClaims.Hold(stand, 1f); }

		if (!current.Equipping) { return; }

		// While Outfitter is still busy with the equip the job waits; once it has been idle too long the job is dropped.
		if (Outfit.Busy) { current.EquipSeen = now; return; }
		if (now - current.EquipSeen > LostEquip) { End(); }
	}

	internal static void SwitchedOff()
	{
		Job current = job;
		if (current != null && current.Equipping)
		{
			// Outfitter finishes the equip on its own; tell where the stand's pieces are.
			int onStand = (current.Moved != null ? current.Moved.Count : 0);
			string where =
				(onStand > 0 ? "the stand's " + Pieces(onStand) + " came to your inventory; " : string.Empty) +
				(current.Lent.Count > 0 ? Pieces(current.Lent.Count) + " your other stands lent came too; " : string.Empty);
			Stands.Say("Loadout Stands is off: Outfitter finishes the equip on its own, and nothing more goes onto a stand (" + where +
				"what Outfitter doesn't put away stays in your inventory).", false);
		}
		else if (current != null && current.Homing + current.Leftover > 0)
		{
			Stands.Say("Loadout Stands is off: " + Pieces(current.Homing + current.Leftover) +
				" waiting to go onto a stand stayed in your inventory.", false);
		}
		job = null;

		if (asking != 0)
		{
			int dialog = asking;
			asking = 0;
			Stands.Dismiss(dialog);
		}
	}

	private static bool StillThere(IStand stand)
	{
		return Stands.Active && stand != null && stand.Valid && Outfit.WearerOf() != null;
	}

	internal static void Ask(IStand stand, string question, string yes, string no, Action<bool> then)
	{
		// The dialog is kept so switching the mod off can close it.
		int number = 0;
		number = Stands.Ask(question, yes, no, answer =>
		{
			if (asking == number) { asking = 0; }
			if (StillThere(stand)) { then(answer); return; }
			if (answer) { SayGone(stand); }
		});
		asking = number;
	}

	private static void SayGone(IStand stand)
	{
		if (Stands.Active && Outfit.WearerOf() != null && (stand == null || !stand.Valid))
		{
			Stands.Say("The stand is gone.", true);
		}
	}

	private static void AskName(IStand stand, string heading, string filled, Action<string> then)
	{
		AskName(stand, heading, filled, null, then);
	}

	internal static void AskName(IStand stand, string heading, string filled, string emptyShows, Action<string> then)
	{
		int number = 0;
		Action<string> done = name =>
		{
			if (asking == number) { asking = 0; }
			if (StillThere(stand)) { then(name); return; }
			SayGone(stand);
		};
		number = emptyShows == null
			? Stands.Name(heading, filled, done)
			: Stands.NameOrEmpty(heading, filled, done, emptyShows);
		asking = number;
	}

	internal static bool StillMayUse(IStand stand)
	{
		return stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false);
	}

	internal static bool Claim(IReadOnlyList<IStand> stands, Action<StandClaimResult> inFrame)
	{
		if (!Stands.Active || stands == null || stands.Count == 0) { return false; }
		if (Busy || Outfit.Busy || StandClaims.Busy)
		{
			Stands.Say("Outfitter is busy: try again in a moment.", true);
			return false;
		}
		Job current = new Job();
		current.Stands.AddRange(stands);
		job = current;
		if (!StandClaims.Start(stands, held =>
		{
			if (job != current) { return; }
			End();
			inFrame(held);
		}))
		{
			End();
			Stands.Say("Outfitter is busy: try again in a moment.", true);
			return false;
		}
		return true;
	}

	internal static string NotHeldWords(StandClaimResult held) { return NotHeld(held); }

	/// <summary>Drops the running job and the open dialog without touching anything.</summary>
	internal static void Forget()
	{
		job = null;
		asking = 0;
	}

	private static void End()
	{
		job = null;
	}

	// Equips the stand's loadout: what the stand has comes to the wearer, and what the wearer had goes onto
	// the stand. Where the wearer already has the stand's pieces on, they are hung back instead.
	internal static void Equip(IStand stand)
	{
		IWearer wearer = Ready(stand);
		if (wearer == null || StandPersonal.Refused(stand)) { return; }
		StandMark mark = StandMark.Read(stand);
		if (!mark.Marked) { Stands.Say("This stand holds no loadout: " + StandInput.Text(StandSettings.SaveKey.Value) + " saves what you carry and wear to it.", true); return; }

		Loadout loadout = StandLoadouts.Of(mark, Stands.Me(), out bool mine);
		if (!mine && StandSettings.Others.Value == OthersStands.LeaveThemAlone)
		{
			Stands.Say("This stand holds " + Whose(mark) + Named(mark) + ": your settings leave others' stands alone.", true);
			return;
		}
		if (loadout == null)
		{
			Stands.Say("This stand's loadout" + Named(mark) + " isn't in your list, and the stand carries no copy of it.", true);
			return;
		}
		if (loadout.Items.Count == 0)
		{
			Stands.Say(loadout.Name + " is empty: put items into it in Outfitter's window (" + StandInput.Text(Settings.WindowKey.Value) + ") first.", true);
			return;
		}
		if (!wearer.CanEquipNow)
		{
			Stands.Say("Not now: you're busy (fighting, dodging, swimming or eating).", true);
			return;
		}

		EquipRules rules = Rules();
		List<StandPiece> pieces = StandPlan.Pieces(loadout, stand);
		if (StandPlan.Decide(stand, wearer, pieces, rules) == StandAction.HangBack)
		{
			HangBack(stand, loadout, pieces, rules, mine);
			return;
		}

		PutOn(stand, wearer, loadout, rules, mine, Mode(), null, null);
	}

	/// <summary>
	/// Equips a loadout from Outfitter's window through the stand that holds it, when one is within reach.
	/// Returns false where there is no such stand, so the caller equips it normally.
	/// </summary>
	internal static bool EquipFromWindow(Loadout loadout, EquipMode mode, Action<string> said)
	{
		void refused(string text) { Stands.Say(text, true); said?.Invoke(text); }

		IWearer wearer = Outfit.WearerOf();
		IStand found = wearer != null ? WindowStand(loadout, wearer.Position) : null;
		if (found == null) { return false; }

		if (Busy || Outfit.Busy || StandClaims.Busy) { refused("Outfitter is busy: try again in a moment."); return true; }
		if (wearer.Unavailable) { refused("Not now: you can't change just then."); return true; }
		if (loadout.Items.Count == 0) { refused(loadout.Name + " is empty: put items into it first."); return true; }
		if (!wearer.CanEquipNow) { refused("Not now: you're busy (fighting, dodging, swimming or eating)."); return true; }

		// The stand's title names it where it has one, else the loadout's name does.
		string label = StandTitle.Read(found);
		if (label.Length == 0)
		{
			label = loadout.Name.IndexOf("stand", StringComparison.OrdinalIgnoreCase) >= 0
				? loadout.Name : loadout.Name + "'s stand";
		}
		said?.Invoke("Putting " + loadout.Name + " on at " + label + "...");
		PutOn(found, wearer, loadout.Clone(), EquipRules.FromSettings(mode), true, mode, found.Position, said);
		return true;
	}

	/// <summary>
	/// The stand within reach that holds the loadout Outfitter's window is showing, or null where there is
	/// none or the settings don't allow it.
	/// </summary>
	internal static IStand WindowStand(Loadout loadout, Vector3 at)
	{
		if (loadout == null || StandSettings.WindowEquip == null || !StandSettings.WindowEquip.Value || !Stands.Active) { return null; }
		return StandEdits.StandOf(loadout, at, null, true);
	}

	/// <summary>
	/// Fills in a preview request as an equip at the nearby stand holding its loadout would run it: what the
	/// stand has and what other stands would lend count as lent. Returns that stand, or null where there is none.
	/// </summary>
	internal static IStand PreviewRequest(EquipRequest request)
	{
		IWearer wearer = Outfit.WearerOf();
		IStand found = request?.Loadout != null && wearer != null ? WindowStand(request.Loadout, wearer.Position) : null;
		if (found == null) { return null; }
		request.Centre = found.Position;
		request.UseChests = StandSettings.UseChests.Value;
		request.NearFirst = StandSettings.NearFirst.Value ? found.Position : null;
		request.NearRange = StandSettings.NearRange.Value;
		List<ItemDrop.ItemData> lent = OnIt(found);
		foreach (Loan loan in Loans(found, wearer, request)) { lent.Add(loan.Seen); }
		request.Lent = lent;
		return found;
	}

	private static IWearer Ready(IStand stand)
	{
		IWearer wearer = Outfit.WearerOf();
		if (!Stands.Active || stand == null || !stand.Valid || wearer == null || wearer.Unavailable) { return null; }
		if (Busy || Outfit.Busy || StandClaims.Busy)
		{
			Stands.Say("Outfitter is busy: try again in a moment.", true);
			return null;
		}
		// The setting decides whose stands are used at all.
		if (!stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, true))
		{
			Stands.Say(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt && stand.MayUse(false, false) ? "You didn't build this stand (your settings: only stands you built)." : "You may not use this stand (a ward).", true);
			return null;
		}
		return wearer;
	}

	internal static EquipRules Rules()
	{
		return EquipRules.FromSettings(Mode());
	}

	internal static EquipMode Mode()
	{
		switch (StandSettings.Mode.Value)
		{
			case StandMode.FullyReplace: return EquipMode.FullyReplace;
			case StandMode.SwapGearOnly: return EquipMode.SwapGearOnly;
			case StandMode.SwapGearAndAddTheRest: return EquipMode.SwapGearAndAddTheRest;
			default: return Settings.Mode.Value;
		}
	}

	private static string NotHeld(StandClaimResult held)
	{
		return held.Gone > 0 ? "The stand is gone." : "The stand didn't answer: someone else is using it. Try again in a moment.";
	}
	private static string NotHeld(IStand stand)
	{
		return stand.Valid ? "The stand didn't answer: someone else is using it. Try again in a moment." : "The stand is gone.";
	}

	private static void PutOn(IStand stand, IWearer wearer, Loadout loadout, EquipRules rules, bool mine, EquipMode mode, Vector3? centre, Action<string> told)
	{
		// Decided before the stand is touched: where what the wearer takes off goes, and what other stands lend.
		Dictionary<ItemDrop.ItemData, Home> home = Homes(stand, wearer, loadout, rules);
		List<Loan> loans = Loans(stand, wearer, Request(stand, loadout, mode, centre));

		Job current = new Job { Told = told };
		current.Stands.Add(stand);
		List<IStand> claiming = new List<IStand> { stand };
		foreach (Loan loan in loans)
		{
			if (!claiming.Contains(loan.From)) { claiming.Add(loan.From); current.Stands.Add(loan.From); }
		}
		job = current;
		if (!StandClaims.Start(claiming, held =>
		{
			if (job != current) { return; }
			if (!held.Held.Contains(stand)) { End(); Refuse(current, claiming.Count == 1 ? NotHeld(held) : NotHeld(stand)); return; }
			TakeAndBegin(current, stand, wearer, loadout, home, mine, mode, centre, rules, loans, held);
		}))
		{
			End();
			Refuse(current, "Outfitter is busy: try again in a moment.");
		}
	}

	private static void Refuse(Job current, string text)
	{
		// A call from the window tells its own caller that the equip went nowhere.
		Stands.Say(text, true);
		current?.Told?.Invoke(text);
	}

	private static EquipRequest Request(IStand stand, Loadout loadout, EquipMode mode, Vector3? centre)
	{
		return new EquipRequest
		{
			Loadout = loadout,
			Mode = mode,
			Centre = centre,
			UseChests = StandSettings.UseChests.Value,
			NearFirst = StandSettings.NearFirst.Value ? stand.Position : null,
			NearRange = StandSettings.NearRange.Value,
			TakenOff = TakenOffGoes.Away,
			Source = "the stand"
		};
	}

	private static void TakeAndBegin(Job current, IStand stand, IWearer wearer, Loadout loadout, Dictionary<ItemDrop.ItemData, Home> home, bool mine, EquipMode mode, Vector3? centre, EquipRules rules, List<Loan> loans, StandClaimResult held)
	{
		if (wearer.Gone || wearer.Unavailable) { End(); return; }
		if (!StillMayUse(stand)) { End(); Refuse(current, "You may not use this stand any more (a ward)."); return; }
		if (StandPersonal.Blocks(stand)) { End(); Refuse(current, StandPersonal.Refusal(stand)); return; }

		Refresh(stand, loadout, mine);
		int needed, unreadable;
		List<Moved> removed = StandMoves.TakeAll(stand, wearer.Inventory, out needed, out unreadable);
		if (removed == null) { End(); stand.Send(); Refuse(current, "No room in your inventory for the stand's " + Pieces(needed) + ": make room, then try again."); return; }
		current.Moved = removed;
		stand.Send();
		StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);

		if (unreadable > 0)
		{
			Stands.Say(Capital(Items(unreadable)) + " on the stand " + (unreadable == 1 ? "isn't one" : "aren't ones") + " the stands move (from a mod your game doesn't have, or another mod's stack): " + (unreadable == 1 ? "it stays" : "they stay") + " on it.", false);
		}

		Borrow(current, loans, held, wearer, rules);
		Carried(current, loadout, rules);

		// What came off the stands, and what is to be hung up afterwards, stays with the wearer during the equip.
		HashSet<ItemDrop.ItemData> standGear = new HashSet<ItemDrop.ItemData>();
		foreach (Moved moved in removed) { if (Matching.Single(moved.Item)) { standGear.Add(moved.Item); } }
		foreach (Lent lent in current.Lent) { standGear.Add(lent.Moved.Item); }
		foreach (ItemDrop.ItemData item in home.Keys)
		{
			if (!Worn(wearer, item))
			{
				current.HomeCarried.Add(item);
				standGear.Add(item);
			}
		}

		EquipRequest request = Request(stand, loadout, mode, centre);
		request.KeepsTakenOff = home.Count > 0 ? item => Stands.Active && job == current && home.ContainsKey(item) : null;
		request.Stays = standGear.Count > 0 ? item => Stands.Active && job == current && standGear.Contains(item) : null;
		current.Equipping = true;
		current.EquipSeen = Stands.Clock();
		if (!Outfit.Begin(request, result =>
		{
			Equipped(current, stand, wearer, home, result);
		}))
		{
			current.Equipping = false;
			// Nothing happens now, so what was taken off goes back where it was, the borrowed where it was.
			int back = PutBackNow(stand, removed, wearer);
			GiveBack(current.Lent, held, wearer, "went back onto", "stayed with you");
			End();
			Refuse(current, back == removed.Count ? "Outfitter couldn't begin: the stand's gear is back on it." : "Outfitter couldn't begin: " + Pieces(removed.Count - back) + " of the stand's stayed with you.");
		}
	}

	/// <summary>Which displayed loadout piece each item taken off the stands answers, so those items can
	/// count as carried for it afterwards.</summary>
	private static void Carried(Job current, Loadout loadout, EquipRules rules)
	{
		current.Loadout = loadout;
		current.Rules = rules;
		List<LoadoutItem> pieces = loadout.Items.FindAll(item => item.Displayed && item.Worn == WornAs.None);
		if (pieces.Count == 0) { return; }
		HashSet<LoadoutItem> answered = new HashSet<LoadoutItem>();
		foreach (Lent lent in current.Lent)
		{
			LoadoutItem piece = lent.Loan.Piece?.Item;
			if (piece != null && pieces.Contains(piece) && (rules.Mode != EquipMode.SwapGearOnly || Matching.IsGear(lent.Moved.Item.m_shared.m_itemType, rules)) && answered.Add(piece))
			{
				current.Carries[lent.Moved.Item] = piece;
			}
		}
		foreach (Moved moved in current.Moved)
		{
			LoadoutItem piece = (rules.Mode != EquipMode.SwapGearOnly || Matching.IsGear(moved.Item.m_shared.m_itemType, rules)) ? pieces.Find(each => !answered.Contains(each) && StandPlan.Answers(moved.Item, each, rules)) : null;
			if (piece != null)
			{
				answered.Add(piece);
				current.Carries[moved.Item] = piece;
			}
		}
	}

	/// <summary>Whether a stand's piece on the wearer should stay with him as one the loadout carries.</summary>
	private static bool StaysCarried(Job current, IWearer wearer, ItemDrop.ItemData item)
	{
		if (!current.Carries.TryGetValue(item, out LoadoutItem piece) || current.Loadout == null) { return false; }

		// Only while the wearer has no more items answering the piece than the loadout wants.
		int wanted = current.Loadout.Items.Count(each => each.Food == null && each.Prefab == piece.Prefab);
		int carried = wearer.Inventory.GetAllItems().Count(each => each != null && each.m_stack > 0 && StandPlan.Answers(each, piece, current.Rules));
		return carried <= wanted;
	}

	/// <summary>
	/// The pieces of the stand's loadout that the equip would still miss and that the player's own marked
	/// stands nearby have on them, to be taken off those stands for the equip.
	/// </summary>
	internal static List<Loan> Loans(IStand stand, IWearer wearer, EquipRequest request)
	{
		List<Loan> loans = new List<Loan>();
		Loadout loadout = request?.Loadout;
		if (!Stands.Active || StandSettings.Lend == null || !StandSettings.Lend.Value || stand == null || !stand.Valid || wearer == null || loadout == null) { return loans; }

		EquipRules rules = EquipRules.FromSettings(request.Mode ?? Settings.Mode.Value);
		List<StandPiece> pieces = StandPlan.Pieces(loadout, stand);

		// The pieces this stand's own gear or the wearer already answers are not borrowed.
		HashSet<StandPiece> onStand = new HashSet<StandPiece>(StandPlan.OnStand(stand, pieces, rules).Values);
		HashSet<StandPiece> withHim = new HashSet<StandPiece>(StandPlan.WithHim(wearer, pieces, rules, onStand).Values);

		List<StandPiece> wanted = new List<StandPiece>();
		foreach (StandPiece piece in pieces)
		{
			if (!onStand.Contains(piece) && !withHim.Contains(piece)) { wanted.Add(piece); }
		}
		if (wanted.Count == 0) { return loans; }

		// Only the pieces the equip would still be missing.
		EquipPlan plan = Outfit.Preview(Previewing(request, OnIt(stand)));
		if (plan == null) { return loans; }

		List<StandPiece> stillMissing = new List<StandPiece>();
		foreach (StandPiece piece in wanted)
		{
			foreach (Want want in plan.Wants)
			{
				if (!want.Items.Contains(piece.Item)) { continue; }
				if (want.Missing > 0) { stillMissing.Add(piece); }
				break;
			}
		}

		long me = Stands.Me();
		bool onlyMine = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
		foreach (IStand other in stillMissing.Count > 0 && me != 0 ? Stands.Nearby(stand.Position, StandSettings.LendRange.Value) : new List<IStand>())
		{
			if (stillMissing.Count == 0) { break; }
			if (other == null || !other.Valid || other.Key == stand.Key || !other.MayUse(onlyMine, false) || StandPersonal.Blocks(other)) { continue; }
			StandMark mark = StandMark.Read(other);
			if (!mark.Marked || mark.By != me) { continue; }

			string called = null;
			for (int place = 0; place < other.Places && stillMissing.Count > 0; place++)
			{
				if (!other.Has(place)) { continue; }
				ItemDrop.ItemData item = other.Read(place);
				if (!StandMoves.OneOf(item) || !StandPlan.Wearable(item, rules)) { continue; }

				foreach (StandPiece piece in stillMissing)
				{
					if (StandPlan.Answers(item, piece.Item, rules))
					{
						loans.Add(new Loan
						{
							From = other,
							Place = place,
							Piece = piece,
							Seen = item,
							Mark = mark,
							Where = called ?? (called = Called(other, mark))
						});
						stillMissing.Remove(piece);
						break;
					}
				}
			}
		}
		return loans;
	}

	/// <summary>What a stand has on it that the stands move.</summary>
	internal static List<ItemDrop.ItemData> OnIt(IStand stand)
	{
		List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
		for (int place = 0; stand != null && stand.Valid && place < stand.Places; place++)
		{
			ItemDrop.ItemData item = stand.Has(place) ? stand.Read(place) : null;
			if (StandMoves.OneOf(item)) { items.Add(item); }
		}
		return items;
	}

	private static EquipRequest Previewing(EquipRequest request, List<ItemDrop.ItemData> lent)
	{
		// A copy of the request for the preview, with what is lent.
		return new EquipRequest
		{
			Loadout = request.Loadout,
			Mode = request.Mode,
			Missing = request.Missing,
			Centre = request.Centre,
			UseChests = request.UseChests,
			NearFirst = request.NearFirst,
			NearRange = request.NearRange,
			TakenOff = request.TakenOff,
			Source = request.Source,
			Lent = lent
		};
	}

	private static string Called(IStand stand, StandMark mark)
	{
		// The stand's title, else its loadout's name, read as a stand's.
		string label = StandTitle.Read(stand);
		if (label.Length > 0) { return label; }
		if (mark.Name.Length == 0) { return "another of your stands"; }
		return mark.Name.IndexOf("stand", StringComparison.OrdinalIgnoreCase) < 0 ? mark.Name + "'s stand" : mark.Name;
	}

	/// <summary>Takes each lent piece off the stand it was seen on into the wearer's inventory. What cannot
	/// come off says why and stays.</summary>
	private static void Borrow(Job current, List<Loan> loans, StandClaimResult held, IWearer wearer, EquipRules rules)
	{
		List<Lent> moved = new List<Lent>();
		foreach (Loan loan in loans)
		{
			IStand from = loan.From;
			string piece = Messages.NameOf(loan.Piece.Item);
			string refused = null;
			if (!held.Held.Contains(from)) { refused = from.Valid ? "the stand didn't answer" : "the stand is gone"; }
			else if (!StillMayUse(from)) { refused = "you may not use that stand any more"; }
			else if (StandPersonal.Blocks(from)) { refused = "it's someone else's personal stand now"; }
			else if (!StandMark.Read(from).SameAs(loan.Mark)) { refused = "that stand changed meanwhile"; }
			else
			{
				ItemDrop.ItemData seen = from.Has(loan.Place) ? from.Read(loan.Place) : null;
				if (!StandMoves.OneOf(seen) || !StandPlan.Answers(seen, loan.Piece.Item, rules)) { refused = "it isn't there any more"; }
			}
			if (refused != null)
			{
				Stands.Say(Capital(piece) + " wasn't lent by " + loan.Where + " (" + refused + ").", false);
				continue;
			}
			Moved down = StandMoves.TakeOne(from, loan.Place, wearer.Inventory);
			if (down == null)
			{
				Stands.Say("No room in your inventory for " + piece + " from " + loan.Where + ": it stays there.", false);
				continue;
			}
			from.Send();
			StandClaims.Hold(from, StandSettings.HoldSeconds.Value);
			Lent lent = new Lent { Loan = loan, Moved = down };
			current.Lent.Add(lent);
			moved.Add(lent);
		}

		// One line a stand rather than one per piece.
		foreach (List<Lent> ones in ByStand(moved))
		{
			Stands.Say(Capital(Names(ones)) + " came off " + ones[0].Loan.Where + ".", false);
		}
	}

	/// <summary>Puts lent pieces back where they were taken; one that cannot go back stays with the
	/// wearer and says so.</summary>
	private static void GiveBack(List<Lent> pieces, StandClaimResult held, IWearer wearer, string wentWords, string stayedWords)
	{
		List<Lent> went = new List<Lent>();
		List<IStand> from = new List<IStand>();
		foreach (Lent lent in pieces)
		{
			IStand stand = lent.Loan.From;
			string piece = Messages.NameOf(lent.Loan.Piece.Item);
			string refused =
				!held.Held.Contains(stand) ? (stand.Valid ? "its stand didn't answer" : "its stand is gone") :
				!StillMayUse(stand) ? "you may not use its stand any more" :
				StandPersonal.Blocks(stand) ? "its stand is someone else's personal stand now" : null;
			if (refused == null && !wearer.Gone && StandMoves.PutBack(stand, lent.Moved, wearer))
			{
				went.Add(lent);
				if (!from.Contains(stand)) { from.Add(stand); }
			}
			else if (!wearer.Gone)
			{
				Stands.Say(Capital(piece) + " " + stayedWords + " (" + (refused ?? "its place on its stand was taken") + ").", false);
			}
		}
		foreach (IStand stand in from)
		{
			stand.Send();
			StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
		}
		foreach (List<Lent> ones in ByStand(went))
		{
			Stands.Say(Capital(Names(ones)) + " " + wentWords + " " + ones[0].Loan.Where + ".", false);
		}
	}

	private static List<List<Lent>> ByStand(List<Lent> pieces)
	{
		List<List<Lent>> groups = new List<List<Lent>>();
		foreach (Lent lent in pieces)
		{
			List<Lent> group = groups.Find(each => each[0].Loan.From.Key == lent.Loan.From.Key);
			if (group == null) { groups.Add(group = new List<Lent>()); }
			group.Add(lent);
		}
		return groups;
	}

	private static string Names(List<Lent> pieces)
	{
		List<string> names = pieces.ConvertAll(each => Messages.NameOf(each.Loan.Piece.Item));
		return names.Count == 1 ? names[0] : string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];
	}

	// After the equip: what the wearer took off goes to its stand, and what came off the stands that the
	// wearer couldn't use goes back where it was.
	private static void Equipped(Job current, IStand stand, IWearer wearer, Dictionary<ItemDrop.ItemData, Home> home, EquipResult result)
	{
		if (job != current) { return; }
		current.Equipping = false;
		current.Told?.Invoke(result.Line);
		if (!Stands.Active) { End(); Stands.Say("Loadout Stands was switched off before the stand's part was done: nothing more went onto a stand.", false); return; }
		if (wearer.Gone) { End(); return; }

		if (result.Cancelled)
		{
			// A cancelled equip puts the stand's gear and the lent pieces back where they came from.
			List<IStand> goBack = new List<IStand> { stand };
			foreach (Lent midway in current.Lent) { if (!goBack.Contains(midway.Loan.From)) { goBack.Add(midway.Loan.From); } }
			if (!StandClaims.Start(goBack, held => Restore(current, stand, wearer, goBack, held)))
			{
				End();
				Stands.Say("The stand's " + Pieces(current.Moved.Count + current.Lent.Count) + " stayed with you (Outfitter was busy).", false);
			}
			return;
		}

		// What each stand gets: what the wearer took off, onto the place chosen for it.
		Dictionary<IStand, List<KeyValuePair<ItemDrop.ItemData, Home>>> going = new Dictionary<IStand, List<KeyValuePair<ItemDrop.ItemData, Home>>>();
		int homing = 0;
		foreach (ItemDrop.ItemData off in result.TakenOff.Concat(current.HomeCarried.Where(item => !result.TakenOff.Contains(item) && wearer.Inventory.ContainsItem(item) && !Worn(wearer, item))))
		{
			if (!home.TryGetValue(off, out Home place)) { continue; }
			if (!going.TryGetValue(place.Stand, out List<KeyValuePair<ItemDrop.ItemData, Home>> group)) { going[place.Stand] = group = new List<KeyValuePair<ItemDrop.ItemData, Home>>(); }
			group.Add(new KeyValuePair<ItemDrop.ItemData, Home>(off, place));
			homing++;
		}
		// What came off the stands and is neither worn nor still carried for the loadout goes back.
		List<Moved> leftover = current.Moved.Where(moved => Matching.Single(moved.Item) && wearer.Inventory.ContainsItem(moved.Item) && !Worn(wearer, moved.Item) && !StaysCarried(current, wearer, moved.Item)).ToList();
		List<Lent> lentBack = current.Lent.FindAll(lent => Matching.Single(lent.Moved.Item) && wearer.Inventory.ContainsItem(lent.Moved.Item) && !Worn(wearer, lent.Moved.Item) && !StaysCarried(current, wearer, lent.Moved.Item));

		List<IStand> backTo = new List<IStand>(going.Keys);
		if (leftover.Count > 0 && !going.ContainsKey(stand)) { backTo.Add(stand); }
		foreach (Lent lent in lentBack) { if (!backTo.Contains(lent.Loan.From)) { backTo.Add(lent.Loan.From); } }
		if (backTo.Count == 0) { End(); return; }
		current.Stands.AddRange(backTo);
		current.Homing = homing;
		current.Leftover = leftover.Count + lentBack.Count;
		if (!StandClaims.Start(backTo, held =>
		{
			if (job != current) { return; }
			Tally tally = new Tally();
			foreach (KeyValuePair<IStand, List<KeyValuePair<ItemDrop.ItemData, Home>>> back in going)
			{
				IStand backing = back.Key;
				bool answered = held.Held.Contains(backing) && !wearer.Gone;
				foreach (KeyValuePair<ItemDrop.ItemData, Home> piece in back.Value)
				{
					if (!answered) { tally.NoAnswer++; continue; }
					HangOne(backing, piece.Key, piece.Value.Place, wearer, tally);
				}
			}
			int put = 0;
			if (held.Held.Contains(stand) && !wearer.Gone && StillMayUse(stand) && !StandPersonal.Blocks(stand))
			{
				foreach (Moved moved in leftover)
				{
					if (Worn(wearer, moved.Item)) { continue; }
					if (StandMoves.PutBack(stand, moved, wearer)) { put++; }
				}
			}
			GiveBack(lentBack.FindAll(lent => !Worn(wearer, lent.Moved.Item)), held, wearer, "you couldn't put on went back onto", "you couldn't put on stayed with you");
			foreach (IStand claimed in held.Held)
			{
				claimed.Send();
				StandClaims.Hold(claimed, StandSettings.HoldSeconds.Value);
			}
			End();
			bool original = going.Count == 1 && going.ContainsKey(stand);
			if (tally.Hung > 0) { Stands.Say(original ? "What you wore went onto the stand (" + Pieces(tally.Hung) + ")." : "What you wore went back onto its stand (" + Pieces(tally.Hung) + ").", false); }
			tally.Tell("of what you wore");
			if (put > 0) { Stands.Say(Capital(Pieces(put)) + " you couldn't put on went back on the stand.", false); }
			if (leftover.Count > put) { Stands.Say(Capital(Pieces(leftover.Count - put)) + " of the stand's that you couldn't put on stayed with you.", false); }
		}))
		{
			End();
			Stands.Say("What you wore stayed with you (Outfitter was busy).", false);
		}
	}

	/// <summary>Puts the stand's gear and the lent pieces back after a cancelled equip, and says what stayed.</summary>
	private static void Restore(Job current, IStand stand, IWearer wearer, List<IStand> goBack, StandClaimResult held)
	{
		if (job != current) { return; }
		bool answered = held.Held.Contains(stand);
		bool mayUse = answered && StillMayUse(stand);
		bool free = mayUse && !StandPersonal.Blocks(stand);
		int back = free && !wearer.Gone ? PutBackNow(stand, current.Moved, wearer) : 0;
		GiveBack(current.Lent, held, wearer, "went back onto", "stayed with you");
		End();
		int stayed = current.Moved.Count - back;
		if (stayed > 0 && !wearer.Gone)
		{
			string why =
				!answered ? (goBack.Count == 1 ? (held.Gone > 0 ? "the stand is gone" : "the stand didn't answer") : (!stand.Valid ? "the stand is gone" : "the stand didn't answer")) :
				!mayUse ? "you may not use the stand any more" :
				!free ? "it's someone else's personal stand now" : "its place on the stand was taken";
			Stands.Say("The stand's " + Pieces(stayed) + " stayed with you (" + why + ").", false);
		}
	}

	/// <summary>True while the wearer has the piece on, hidden in a hand, or queued to go on.</summary>
	private static bool Worn(IWearer wearer, ItemDrop.ItemData item)
	{
		return wearer.WornAs(item) != WornAs.None || ReferenceEquals(item, wearer.HiddenRight) || ReferenceEquals(item, wearer.HiddenLeft) || wearer.Queued(item);
	}

	private static void HangOne(IStand stand, ItemDrop.ItemData item, int place, IWearer wearer, Tally tally)
	{
		if (!wearer.Inventory.ContainsItem(item)) { tally.NotWithHim++; return; }
		if (!stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false) || StandPersonal.Blocks(stand)) { tally.Refused++; return; }
		// The chosen place where it is still open, else the place the item fits where that is open.
		if (!StandPlan.Open(stand, place, Kept(stand)))
		{
			place = stand.FitFor(item);
			if (place < 0 || !StandPlan.Open(stand, place, Kept(stand))) { tally.NoPlace++; return; }
		}
		if (StandMoves.Hang(stand, place, item, wearer, Settings.Effects.Value, out Moved strayed, out bool blocked))
		{
			tally.Hung++;
		}
		else if (blocked)
		{
			tally.Blocked++;
		}
		else
		{
			tally.NoPlace++;
		}
		if (strayed != null) { tally.Strays++; }
	}

	/// <summary>The places the stand's own current loadout wears: what stays where it is.</summary>
	private static HashSet<int> Kept(IStand stand)
	{
		HashSet<int> kept = new HashSet<int>();
		StandMark mark = StandMark.Read(stand);
		Loadout current = mark.Marked ? StandLoadouts.Of(mark, Stands.Me(), out bool _) : null;
		if (current != null)
		{
			foreach (int place in StandPlan.OnStand(stand, StandPlan.Pieces(current, stand), Rules()).Keys) { kept.Add(place); }
		}
		return kept;
	}

	private static int PutBackNow(IStand stand, List<Moved> moved, IWearer wearer)
	{
		int back = 0;
		foreach (Moved piece in moved) { if (StandMoves.PutBack(stand, piece, wearer)) { back++; } }
		stand.Send();
		StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
		return back;
	}

	/// <summary>Where each thing the wearer is about to take off should go: onto this stand where the
	/// setting says so, else onto a nearby stand of his whose loadout wants it in a free place.</summary>
	internal static Dictionary<ItemDrop.ItemData, Home> Homes(IStand stand, IWearer wearer, Loadout loadout, EquipRules rules)
	{
		Dictionary<ItemDrop.ItemData, Home> homes = new Dictionary<ItemDrop.ItemData, Home>();
		List<ItemDrop.ItemData> notTakenOff = new List<ItemDrop.ItemData>();
		HashSet<LoadoutItem> answered = new HashSet<LoadoutItem>();
		foreach (ItemDrop.ItemData worn in StandPlan.Worn(wearer))
		{
			bool named = false;
			foreach (LoadoutItem each in loadout.Items)
			{
				if (each.Worn == WornAs.None || answered.Contains(each) || !StandPlan.Answers(worn, each, rules)) { continue; }
				answered.Add(each);
				named = true;
				break;
			}
			if (!named) { notTakenOff.Add(worn); }
		}

		List<ItemDrop.ItemData> elsewhere = new List<ItemDrop.ItemData>();
		HashSet<ItemDrop.ItemData> wornNow = new HashSet<ItemDrop.ItemData>(StandPlan.Worn(wearer));
		Func<ItemDrop.ItemData, bool> favourite = Exchange.FavouriteOf();
		foreach (ItemDrop.ItemData item in rules.Mode == EquipMode.FullyReplace ? wearer.Inventory.GetAllItemsInGridOrder() : new List<ItemDrop.ItemData>())
		{
			if (item == null || item.m_stack <= 0 || wornNow.Contains(item) || !Matching.Single(item) || item.m_shared.m_questItem) { continue; }
			if (!rules.FavouritesGoFor(loadout) && rules.LeaveFavourites && favourite != null && favourite(item) && !(rules.FavouriteGearSwaps && Matching.IsGear(item.m_shared.m_itemType, rules))) { continue; }
			string prefab = Capture.PrefabOf(item);
			if (loadout.Items.Exists(li => li.Food == null && li.Prefab == prefab)) { continue; }
			// A piece in a quick slot stays there unless the rules include quick slots.
			string slot = wearer.Grid?.SlotAt(item.m_gridPos.x, item.m_gridPos.y);
			if (!rules.QuickSlotsInFullyReplace && slot != null && wearer.Grid.Slots[slot].Quick) { continue; }
			elsewhere.Add(item);
		}

		if (notTakenOff.Count == 0 && elsewhere.Count == 0) { return homes; }

		// What the wearer has on goes onto this stand.
		if (StandSettings.WhatIWore.Value == WhatIWoreGoes.OntoThisStand)
		{
			foreach (KeyValuePair<ItemDrop.ItemData, int> assign in StandPlan.Assign(stand, notTakenOff, null, null))
			{
				homes[assign.Key] = new Home { Stand = stand, Place = assign.Value };
			}
			return homes;
		}

		long me = Stands.Me();
		bool onlyMine = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
		foreach (IStand other in Stands.Nearby(wearer.Position, StandSettings.HomeRange.Value))
		{
			if (other == null || other.Key == stand.Key || !other.Valid || !other.MayUse(onlyMine, false) || StandPersonal.Blocks(other)) { continue; }
			StandMark mark = StandMark.Read(other);
			bool mine = false;
			Loadout there = mark.Marked ? StandLoadouts.Of(mark, me, out mine) : null;
			if (there == null || !mine) { continue; }

			// Only the pieces that stand's loadout still wants, in places not already taken by what it has.
			List<StandPiece> pieces = StandPlan.Pieces(there, other);
			Dictionary<int, StandPiece> wornThere = StandPlan.OnStand(other, pieces, rules);
			List<StandPiece> needing = new List<StandPiece>();
			foreach (StandPiece piece in pieces)
			{
				if (!wornThere.ContainsValue(piece)) { needing.Add(piece); }
			}

			HashSet<int> worn = new HashSet<int>(wornThere.Keys);
			foreach (ItemDrop.ItemData item in notTakenOff.Concat(elsewhere))
			{
				if (homes.ContainsKey(item)) { continue; }
				bool mayAttach = wornNow.Contains(item);
				foreach (StandPiece piece in needing)
				{
					int fits = other.FitFor(item);
					if (fits < 0 || worn.Contains(fits)) { continue; }
					if (!mayAttach && piece.Item.Worn != WornAs.None) { continue; }
					if (StandPlan.Answers(item, piece.Item, rules) && StandPlan.Open(other, fits, wornThere.Keys))
					{
						homes[item] = new Home { Stand = other, Place = fits };
						worn.Add(fits);
						needing.Remove(piece);
						break;
					}
				}
			}
		}

		return homes;
	}

	private static void HangBack(IStand stand, Loadout loadout, List<StandPiece> pieces, EquipRules rules, bool mine)
	{
		Job current = new Job();
		current.Stands.Add(stand);
		job = current;
		if (!StandClaims.Start(new[] { stand }, held =>
		{
			if (job != current) { return; }
			End();
			if (!held.Held.Contains(stand)) { Stands.Say(NotHeld(held), true); return; }
			IWearer wearer = Outfit.WearerOf();
			if (wearer == null || wearer.Unavailable) { return; }

			// Re-check what the claim doesn't cover.
			if (!StillMayUse(stand)) { Stands.Say("You may not use this stand any more (a ward).", true); return; }
			if (StandPersonal.Refused(stand)) { return; }
			Refresh(stand, loadout, mine);
			Tally tally = new Tally();
			HangNow(stand, wearer, pieces, rules, tally);
			stand.Send();
			StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
			if (tally.Hung > 0) { Stands.Say(loadout.Name + ": back on its stand (" + Pieces(tally.Hung) + ").", false); }
			else if (tally.NoPlace + tally.Blocked == 0) { Stands.Say("You wear nothing of " + loadout.Name + " to hang back.", true); }
			tally.Tell("of it");
		}))
		{
			End();
			Stands.Say("Outfitter is busy: try again in a moment.", true);
		}
	}

	/// <summary>Hangs the stand's pieces the wearer has on onto the stand. Where what the wearer wore goes
	/// onto this stand, the stand's other pieces come to the wearer and are put on.</summary>
	private static void HangNow(IStand stand, IWearer wearer, List<StandPiece> pieces, EquipRules rules, Tally tally)
	{
		bool ontoThisStand = StandSettings.WhatIWore.Value == WhatIWoreGoes.OntoThisStand;

		List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
		Dictionary<int, StandPiece> wanted = StandPlan.OnStand(stand, pieces, rules);
		Dictionary<ItemDrop.ItemData, StandPiece> offHim = StandPlan.OnHim(wearer, pieces, rules, wanted.Values, true);
		Dictionary<ItemDrop.ItemData, int> assigned = StandPlan.Assign(stand, offHim.Keys, wanted.Keys, null);
		HashSet<int> hung = new HashSet<int>();
		foreach (ItemDrop.ItemData off in offHim.Keys)
		{
			Moved moved = null;
			bool blocked = false;
			if (assigned.TryGetValue(off, out int place) && StandMoves.Hang(stand, place, off, wearer, Settings.Effects.Value, out moved, out blocked))
			{
				tally.Hung++;
				hung.Add(place);
			}
			else if (blocked) { tally.Blocked++; }
			else { tally.NoPlace++; }
			if (moved != null)
			{
				taken.Add(moved.Item);
				if (!ontoThisStand) { tally.Strays++; }
			}
		}
		if (!ontoThisStand) { return; }

		// The stand's other pieces come to the wearer.
		for (int place = 0; place < stand.Places; place++)
		{
			if (hung.Contains(place) || wanted.ContainsKey(place) || !stand.Has(place)) { continue; }
			Moved moved = StandMoves.TakeOne(stand, place, wearer.Inventory);
			if (moved != null) { taken.Add(moved.Item); }
			else if (StandMoves.OneOf(stand.Read(place))) { tally.NoRoom++; }
		}

		int unworn = PutOnHim(wearer, taken, rules);
		if (unworn > 0) { Stands.Say(Capital(Pieces(unworn)) + " that came off the stand " + (unworn == 1 ? "is" : "are") + " in your inventory: you were busy, put " + (unworn == 1 ? "it" : "them") + " on by hand.", false); }
	}

	/// <summary>
	/// Puts what came off the stand on, right-hand items first, and returns how many could not be put on.
	/// </summary>
	private static int PutOnHim(IWearer wearer, List<ItemDrop.ItemData> items, EquipRules rules)
	{
		if (items.Count == 0) { return 0; }
		if (!wearer.CanEquipNow) { return items.Count; }
		List<ItemDrop.ItemData> onTheWay = new List<ItemDrop.ItemData>(items);
		onTheWay.Sort((a, b) => HandOrder(a).CompareTo(HandOrder(b)));

		int unworn = 0;
		foreach (ItemDrop.ItemData item in onTheWay)
		{
			if (!wearer.Inventory.ContainsItem(item) || !item.IsEquipable()) { continue; }
			// A body place already taken is left as it is; ammo is always put on.
			WornAs place = Matching.BodyPlace(item.m_shared.m_itemType);
			if (place != WornAs.None && place != WornAs.Ammo && Wears(wearer, place)) { continue; }
			// A hand item that would push something else out of a hand is left in the inventory.
			if (place == WornAs.None && TakesAHandOff(wearer, item)) { continue; }
			if (!(rules.Instant ? wearer.Equip(item, rules.Effects) : wearer.QueueEquip(item)))
			{
				unworn++;
			}
		}
		return unworn;
	}

	/// <summary>Whether putting the piece on would push something the wearer holds out of a hand.</summary>
	private static bool TakesAHandOff(IWearer wearer, ItemDrop.ItemData item)
	{
		if (wearer.HiddenRight != null || wearer.HiddenLeft != null) { return true; }
		ItemDrop.ItemData.ItemType? right = wearer.RightItem?.m_shared.m_itemType;
		ItemDrop.ItemData.ItemType? left = wearer.LeftItem?.m_shared.m_itemType;
		switch (item.m_shared.m_itemType)
		{
			case ItemDrop.ItemData.ItemType.Shield:
				// Beside a one-handed weapon or a torch in the other hand.
				return left.HasValue || (right.HasValue && right != ItemDrop.ItemData.ItemType.OneHandedWeapon && right != ItemDrop.ItemData.ItemType.Torch);
			case ItemDrop.ItemData.ItemType.OneHandedWeapon:
				// Beside a torch or a shield in the other hand.
				if (right.HasValue && (right != ItemDrop.ItemData.ItemType.Torch || left.HasValue)) { return true; }
				return left.HasValue && left != ItemDrop.ItemData.ItemType.Shield && left != ItemDrop.ItemData.ItemType.Torch;
			case ItemDrop.ItemData.ItemType.Torch:
				// Beside a one-handed weapon or a shield in the other hand.
				if (right == ItemDrop.ItemData.ItemType.OneHandedWeapon && !left.HasValue) { return false; }
				return right.HasValue || (left.HasValue && left != ItemDrop.ItemData.ItemType.Shield);
		}
		return right.HasValue || left.HasValue;
	}

	private static bool Wears(IWearer wearer, WornAs place)
	{
		foreach (ItemDrop.ItemData each in wearer.Inventory.GetAllItems()) { if (wearer.WornAs(each) == place) { return true; } }
		return false;
	}

	/// <summary>Saves what the player carries and wears to the stand, asking first where it already holds a loadout.</summary>
	internal static void Save(IStand stand)
	{
		if (Ready(stand) == null || StandPersonal.Refused(stand)) { return; }

		StandMark seen = StandMark.Read(stand);
		if (!seen.Marked) { Name(stand, seen); return; }

		Loadout was = StandLoadouts.Of(seen, Stands.Me(), out bool mine);

		bool hangsNow = StandSettings.Saving.Value == StandSaving.RecordsItAndHangsMyGearNow;
		if (mine)
		{
			string name = was != null ? was.Name : seen.Name;
			int foodSlots = was != null ? was.FoodSlots : 0;
			string foodLine = foodSlots > 0 ? string.Format(" Its {0} food slot{1} stay{2}.", foodSlots, foodSlots == 1 ? "" : "s", foodSlots == 1 ? "s" : "") : string.Empty;
			Ask(stand,
				"This stand holds your loadout " + name + ".\n\nSave what you carry and wear now over it?" + foodLine,
				"Save over it", "No", answer =>
			{
				if (answer) { Record(stand, seen, seen.Id, name, true, was); return; }
				// Declining offers to unmark the stand instead.
				Ask(stand,
					"Make it an ordinary stand again instead?\n\nIts gear stays on it, and " + name + " stays in your list.",
					"Unmark it", "Cancel", unmark =>
				{
					if (unmark) { Unmark(stand, seen, name); }
				});
			});
			return;
		}

		string arriving = hangsNow ? " Where your gear goes on, theirs comes to you." : string.Empty;
		Ask(stand,
			"This stand holds " + Whose(seen) + Named(seen) + ".\n\nSave yours over it? It becomes your stand." + arriving,
			"Save over it", "Cancel", answer =>
		{
			if (answer) { Name(stand, seen); }
		});
	}

	/// <summary>
	/// Names the loadout the stand is to hold and saves to it: with the next free default name where the
	/// setting says so, else after asking for one.
	/// </summary>
	private static void Name(IStand stand, StandMark seen)
	{
		string fill = NextName();
		if (StandSettings.Naming.Value == StandNaming.UseTheNameFilledIn)
		{
			Record(stand, seen, null, fill, false);
			return;
		}
		AskName(stand, "Name this stand's loadout", fill, name => Record(stand, seen, null, name, false));
	}

	/// <summary>Whether the stand still bears the mark it was read to have; says so where it doesn't.</summary>
	internal static bool StillSeen(IStand stand, StandMark seen)
	{
		if (StandMark.Read(stand).SameAs(seen)) { return true; }
		Stands.Say("This stand's loadout changed meanwhile (someone else saved to it, or unmarked it): nothing changed. Point at it to see it now.", true);
		return false;
	}

	/// <summary>A default name not already in the player's list.</summary>
	internal static string NextName()
	{
		HashSet<string> taken = new HashSet<string>();
		foreach (Loadout each in Store.All) { taken.Add(each.Name); }
		int number = 1;
		while (taken.Contains("Stand " + number)) { number++; }
		return "Stand " + number;
	}

	private static void Record(IStand stand, StandMark seen, string id, string name, bool saveOver, Loadout was = null)
	{
		if (!Stands.Active) { return; }
		if (Busy || Outfit.Busy || StandClaims.Busy)
		{
			Stands.Say("Outfitter is busy: try again in a moment.", true);
			return;
		}

		Job current = new Job();
		current.Stands.Add(stand);
		job = current;
		if (!StandClaims.Start(new[] { stand }, held =>
		{
			if (job != current) { return; }
			End();
			if (!held.Held.Contains(stand)) { Stands.Say(NotHeld(held), true); return; }

			// Re-check what the claim doesn't cover: a ward, a personal stand, or another save meanwhile.
			if (!StillMayUse(stand)) { Stands.Say("You may not use this stand any more (a ward).", true); return; }
			if (StandPersonal.Refused(stand)) { return; }
			if (!StillSeen(stand, seen)) { return; }

			IWearer wearer = Outfit.WearerOf();
			Loadout captured = (wearer != null && !wearer.Unavailable) ? Stands.CaptureFor(StandSettings.Saves.Value, name) : null;
			string kept = null;
			if (captured == null) { return; }
			if (captured.Items.Count == 0)
			{
				Stands.Say("Nothing to save: you carry and wear nothing that a loadout keeps.", true);
				return;
			}
			// Saving over keeps the loadout's food slots and own settings.
			if (saveOver && id != null)
			{
				captured.Id = id;
				Loadout old = Store.Find(id) ?? was;
				captured = LoadoutEdit.KeepFoodSlots(old, captured, wearer.Grid, out string refusal, out kept, Settings.FoodStatAtLeast.Value);
				if (captured == null)
				{
					Stands.Say("Not saved: " + refusal, true);
					return;
				}
				captured = LoadoutEdit.KeepOwnSettings(old, captured);
			}
			if (!Store.Save(captured))
			{
				Stands.Say("Not saved: " + Store.WhyNotSaved, true);
				return;
			}
			Loadout saved = Store.Find(captured.Id) ?? captured;
			StandMark.Write(stand, StandMark.For(saved, Stands.Me(), Stands.MyName()));
			StandPersonal.Become(stand);

			Tally tally = new Tally();
			if (StandSettings.Saving.Value == StandSaving.RecordsItAndHangsMyGearNow)
			{
				HangNow(stand, wearer, StandPlan.Pieces(saved, stand), Rules(), tally);
			}
			stand.Send();
			StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
			Stands.Say((saveOver ? "Saved over " + saved.Name + (kept != null ? " (" + kept + ")" : string.Empty) : "Saved " + saved.Name + " to this stand") + (tally.Hung > 0 ? "; " + Pieces(tally.Hung) + " went onto it." : "."), false);
			tally.Tell("of what you wear");
		}))
		{
			End();
			Stands.Say("Outfitter is busy: try again in a moment.", true);
		}
	}

	/// <summary>Takes the mark off one of the player's own stands. The loadout itself stays in the list.</summary>
	private static void Unmark(IStand stand, StandMark seen, string name)
	{
		if (!Stands.Active) { return; }
		if (Busy || StandClaims.Busy)
		{
			Stands.Say("Outfitter is busy: try again in a moment.", true);
			return;
		}

		Job current = new Job();
		current.Stands.Add(stand);
		job = current;
		if (!StandClaims.Start(new[] { stand }, held =>
		{
			if (job != current) { return; }
			End();
			if (!held.Held.Contains(stand)) { Stands.Say(NotHeld(held), true); return; }
			if (!StillMayUse(stand)) { Stands.Say("You may not use this stand any more (a ward).", true); return; }
			if (StandPersonal.Refused(stand) || !StillSeen(stand, seen)) { return; }

			StandMark.Clear(stand);
			stand.Send();
			StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
			Stands.Say("An ordinary stand again (" + name + " stays in your list).", false);
		}))
		{
			End();
			Stands.Say("Outfitter is busy: try again in a moment.", true);
		}
	}

	/// <summary>Steps a marked stand to its next pose, where the settings allow it.</summary>
	internal static void Pose(IStand stand)
	{
		if (!Stands.Active || !StandSettings.ChangePose.Value || stand == null || !stand.Valid) { return; }
		StandMark mark = StandMark.Read(stand);
		if (!mark.Marked || StandPersonal.Refused(stand) || mark.By != Stands.Me() && StandSettings.Others.Value == OthersStands.LeaveThemAlone) { return; }
		if (!stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, true)) { Stands.Say("You may not use this stand.", true); return; }
		int max = Math.Max(1, stand.PoseCount);
		stand.SetPose((stand.Pose + 1) % max);
	}

	private static void Refresh(IStand stand, Loadout loadout, bool mine)
	{
		// The owner's own stand gets its mark rewritten from the current loadout.
		if (mine && loadout != null && stand.IsOwner)
		{
			StandMark.Write(stand, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
		}
	}

	private static string Whose(StandMark mark)
	{
		return mark.ByName.Length > 0 ? mark.ByName + "'s loadout" : "another player's loadout";
	}

	private static string Named(StandMark mark)
	{
		return mark.Name.Length > 0 ? " " + mark.Name : string.Empty;
	}

	internal static string Pieces(int n) { return n == 1 ? "1 piece" : n + " pieces"; }
	internal static string Items(int n) { return n == 1 ? "1 item" : n + " items"; }

	private static string Capital(string text) { return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1); }

	// Right-hand items first, then left-hand ones, then the rest.
	internal static int HandOrder(ItemDrop.ItemData item)
	{
		switch (item.m_shared.m_itemType)
		{
			case ItemDrop.ItemData.ItemType.OneHandedWeapon:
			case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
			case ItemDrop.ItemData.ItemType.Tool:
				return 0;
			case ItemDrop.ItemData.ItemType.Bow:
			case ItemDrop.ItemData.ItemType.Shield:
			case ItemDrop.ItemData.ItemType.Torch:
			case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
				return 1;
			default:
				return 2;
		}
	}
}
