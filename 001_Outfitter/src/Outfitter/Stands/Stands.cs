using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Window;
using UnityEngine;

namespace Outfitter.Stands;

/// <summary>The module that keeps armor stands dressed from loadouts: settings, per-frame work, patch failure handling and the game-facing hooks.</summary>
internal static class Stands
{
    private static bool wasActive;

    private static readonly Dictionary<Switch, ArmorStand> SwitchStands = new Dictionary<Switch, ArmorStand>();
    private static readonly Dictionary<ArmorStand, GameStand> Counted = new Dictionary<ArmorStand, GameStand>();

    /// <summary>Binds the settings and forgets the hover text whenever one of them changes.</summary>
    internal static void Bind(SettingsBinder binder)
    {
        StandSettings.Bind(binder);
        StandSettings.On.SettingChanged += (_, _) => StandHover.Forget();
        StandSettings.Show.SettingChanged += (_, _) => StandHover.Forget();
        StandSettings.HoverPersonal.SettingChanged += (_, _) => StandHover.Forget();
    }

    /// <summary>Nothing to resolve.</summary>
    internal static void Resolve(List<string> missing, List<string> missingOptional) { }

    /// <summary>Runs the module's work each frame, and cleans up once when it is switched off.</summary>
    internal static void Update()
    {
        if (!Active)
        {
            if (wasActive) SwitchedOff();
            wasActive = false;
            return;
        }
        wasActive = true;
        StandClaims.Tick();
        StandJob.Tick();
        StandInput.Update();
    }

    /// <summary>Drops the work in hand when the module is switched off.</summary>
    private static void SwitchedOff()
    {
        StandJob.SwitchedOff();
        StandClaims.Forget();
        StandHover.Forget();
    }

    /// <summary>What tearing the module down undoes, in order.</summary>
    internal static IEnumerable<Action> UndoSteps
    {
        get
        {
            yield return StandJob.Forget;
            yield return StandClaims.Forget;
            yield return StandHover.Forget;
            yield return StandLoadouts.Forget;
            yield return StandInput.Forget;
            yield return StandShow.Forget;
            yield return GameShow.Forget;
        }
    }

    /// <summary>Whether the module is switched on and working.</summary>
    internal static bool Active => Module.IsOn && StandSettings.On != null && StandSettings.On.Value && !Lost;

    /// <summary>Whether a patch the module could not apply has switched it off for this session.</summary>
    internal static bool Lost { get; private set; }

    /// <summary>Whether the hover lines have been switched off for this session.</summary>
    internal static bool HoverLost { get; private set; }

    /// <summary>Stops the hover lines after an error, reported once.</summary>
    internal static void HoverFailed(Exception error)
    {
        if (HoverLost) return;
        HoverLost = true;
        try { Module.Warn($"Loadout Stands' hover lines stopped after an error (the rest of Outfitter goes on): {error}"); }
        catch (Exception) { }
    }

    /// <summary>Whether showing what a stand's loadout lacks has been switched off for this session.</summary>
    internal static bool ShowLost { get; private set; }

    /// <summary>Stops showing what a stand's loadout lacks after an error, reported once.</summary>
    internal static void ShowFailed(Exception error)
    {
        if (ShowLost) return;
        ShowLost = true;
        try { GameShow.Forget(); }
        catch (Exception) { }
        try { Module.Warn($"Loadout Stands stopped drawing what a stand's loadout lacks after an error (the rest of Outfitter goes on): {error}"); }
        catch (Exception) { }
    }

    /// <summary>Handles a patch that failed: switches the module, or only its hover lines, off and removes this module's patches from the method.</summary>
    internal static Exception Patching(string what, bool hoverOnly, MethodBase original, Exception error, Harmony harmony)
    {
        if (error == null) return null;
        if (hoverOnly) HoverLost = true;
        else Lost = true;
        return Unpatched(what, hoverOnly ? "marked stands show no lines of their own" : "Loadout Stands is off", original, error, harmony);
    }

    /// <summary>Handles a show patch that failed: switches showing off and removes this module's patches from the method.</summary>
    internal static Exception PatchingShow(string what, MethodBase original, Exception error, Harmony harmony)
    {
        if (error == null) return null;
        ShowLost = true;
        return Unpatched(what, "marked stands show only what they hold", original, error, harmony);
    }

    /// <summary>Removes this module's patches from a method and reports what was lost.</summary>
    private static Exception Unpatched(string what, string lost, MethodBase original, Exception error, Harmony harmony)
    {
        try { if (original != null && harmony != null) harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id); }
        catch (Exception) { }
        try { Module.Warn($"Loadout Stands couldn't change {what} (a game update, or another mod's patch on it failing first): {lost} until the game is started again. The rest of Outfitter is not affected.\n{error}"); }
        catch (Exception) { }
        return null;
    }

    /// <summary>The stand behind a switch, cached by the switch.</summary>
    internal static IStand StandOf(Switch control)
    {
        if (control == null) return null;
        if (!SwitchStands.TryGetValue(control, out var stand))
        {
            if (SwitchStands.Count > 256) SwitchStands.Clear();
            SwitchStands[control] = stand = control.GetComponentInParent<ArmorStand>();
        }
        return CountedOf(stand);
    }

    /// <summary>The wrapper for a game stand, cached while it stays valid.</summary>
    private static GameStand CountedOf(ArmorStand stand)
    {
        if (stand == null) return null;
        if (Counted.TryGetValue(stand, out var seen) && seen.Valid) return seen;
        if (Counted.Count > 256) Counted.Clear();
        var built = GameStand.Of(stand);
        if (built != null) Counted[stand] = built;
        else Counted.Remove(stand);
        return built;
    }

    /// <summary>Clock for work deferred to a later frame.</summary>
    internal static Func<float> Clock = () => Time.time;

    /// <summary>The stand the local player is hovering right now.</summary>
    internal static Func<IStand> Hovered = GameHovered;
    private static IStand GameHovered()
    {
        var wearer = Player.m_localPlayer;
        var hovered = wearer != null ? wearer.GetHoverObject() : null;
        return CountedOf(hovered != null ? hovered.GetComponentInParent<ArmorStand>() : null);
    }

    /// <summary>Every stand within range of a point, closest first.</summary>
    internal static Func<Vector3, float, List<IStand>> Nearby = GameNearby;
    private static List<IStand> GameNearby(Vector3 point, float range)
    {
        var found = new List<KeyValuePair<float, IStand>>();
        foreach (var every in UnityEngine.Object.FindObjectsByType<ArmorStand>(FindObjectsSortMode.None))
        {
            var stand = GameStand.Of(every);
            if (stand == null) continue;
            var at = Vector3.Distance(point, stand.Position);
            if (at <= range) found.Add(new KeyValuePair<float, IStand>(at, stand));
        }
        found.Sort((a, b) => a.Key.CompareTo(b.Key));
        return found.ConvertAll(each => each.Value);
    }

    /// <summary>Who the local player is.</summary>
    internal static Func<long> Me = () => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

    /// <summary>The local player's own name.</summary>
    internal static Func<string> MyName = () => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : string.Empty;

    /// <summary>Shows the local player a message, in the centre or top left. Empty text is nothing to say.</summary>
    internal static Action<string, bool> Say = (text, centre) =>
    {
        if (Player.m_localPlayer != null && !string.IsNullOrEmpty(text)) DrareVex.Kit.Say.To(centre ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
    };

    /// <summary>Asks the local player a yes or no question in a popup.</summary>
    internal static Func<string, string, string, Action<bool>, int> Ask = Popup.Ask;

    /// <summary>Asks the local player for a loadout's name.</summary>
    internal static Func<string, string, Action<string>, int> Name = Popup.Name;

    /// <summary>Asks the local player for a loadout's name, prefilled.</summary>
    internal static Func<string, string, Action<string>, string, int> NameOrEmpty = (text, placeholder, resolve, prefilled) => Popup.Name(text, placeholder, resolve, prefilled);

    /// <summary>Closes a popup that is still open.</summary>
    internal static Action<int> Dismiss = Popup.CloseIf;

    /// <summary>A loadout captured from the local player: what they wear, the cells they picked, or everything.</summary>
    internal static Func<StandSaves, string, Loadout> CaptureFor = GameCapture;
    private static Loadout GameCapture(StandSaves saves, string name)
    {
        var wearer = Player.m_localPlayer;
        if (wearer == null) return null;
        switch (saves)
        {
            case StandSaves.WhatIWear:
            {
                var cells = new List<Vector2i>();
                var hiddenRight = GameHooks.HiddenRight(wearer);
                var hiddenLeft = GameHooks.HiddenLeft(wearer);
                foreach (var each in wearer.GetInventory().GetAllItems())
                    if (wearer.IsItemEquiped(each) || each == hiddenRight || each == hiddenLeft) cells.Add(each.m_gridPos);
                return Capture.Cells(wearer, name, cells);
            }
            case StandSaves.TheCellsIPicked:
                if (Picks.Count > 0) return Capture.Cells(wearer, name, Picks.All());
                break;
        }
        return Capture.Everything(wearer, name);
    }

    /// <summary>Whether the local player can use the module's keys: alive, in control, and with no window or menu open.</summary>
    internal static Func<bool> CanUseKeys = GameCanUseKeys;
    private static bool GameCanUseKeys()
    {
        var wearer = Player.m_localPlayer;
        return wearer != null && !wearer.IsDead() && !wearer.InCutscene() && !wearer.IsTeleporting() && !wearer.InPlaceMode() && !Popup.Showing && !LoadoutWindow.Open
            && (Chat.instance == null || !Chat.instance.HasFocus())
            && !Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible()
            && (TextViewer.instance == null || !TextViewer.instance.IsVisible())
            && !Minimap.IsOpen() && !GameCamera.InFreeFly() && !Hud.IsPieceSelectionVisible();
    }

    /// <summary>A stand's name in the player's language.</summary>
    internal static Func<IStand, string> GameName = GameStandName;
    private static string GameStandName(IStand stand)
    {
        return stand is GameStand { Stand: { } self } && self != null && Localization.instance != null ? Localization.instance.Localize(self.m_name) : "Armor stand";
    }
}
