// Stand-in for the game's parts that Outfitter's window reads (global namespace): an item's icon and
// tooltip, the recipes the player knows, the running Game and its player profile, the gamepad as ZInput
// reports it, the pointer handler on a UI element (UIInputHandler), and the inventory grid's left press
// on one of its cells, which selects the item there as the game's grid does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

public partial class ItemDrop
{
    public partial class ItemData
    {
        // The icon of its style; null when the item has none.
        public Sprite GetIcon() =>
            m_shared.m_icons == null || m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        // Its name, quality and the weight of the stack (or of stackOverride items).
        public string GetTooltip(int stackOverride = -1) =>
            m_shared.m_name + (m_shared.m_maxQuality > 1 ? "\nQuality: " + m_quality : "")
            + "\nWeight: " + (m_shared.m_weight * (stackOverride < 0 ? m_stack : stackOverride)).ToString("0.0", CultureInfo.InvariantCulture);
    }
}

public partial class Player
{
    // The names of the items whose recipes the player knows.
    public readonly HashSet<string> m_knownRecipes = new();

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
}

// The running game and the profile of the character played.
public partial class Game
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public partial class PlayerProfile { }

// The gamepad, as the host sets it: whether it is the input in use, and its right stick's up-down axis.
public static partial class ZInput
{
    public static bool GamepadActive;
    public static float RightStickY;

    public static bool IsGamepadActive() => GamepadActive;
    public static float GetJoyRightStickY(bool smooth = true) => RightStickY;
}

// A left press on the element reaches m_onLeftDown.
public partial class UIInputHandler : MonoBehaviour, IPointerDownHandler
{
    public Action<UIInputHandler> m_onLeftDown;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
    }
}

public partial class InventoryGrid
{
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    // The pressed cell's item goes to m_onSelected; Left Shift splits, Left Ctrl moves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLeftDown(UIInputHandler clickHandler)
    {
        InventoryElement element = clickHandler ? clickHandler.GetComponent<InventoryElement>() : null;
        if (!element || m_inventory == null) return;
        Modifier mod = ZInput.GetKey(KeyCode.LeftShift) ? Modifier.Split : ZInput.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position, mod);
    }
}
