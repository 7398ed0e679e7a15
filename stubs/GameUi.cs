// Stand-in for the game's input and interface classes (global namespace): the ZInput wrapper and
// ZCursor over UnityEngine.Input/Cursor, the pause Menu, GameCamera's mouse capture and zoom, Console,
// TextInput, Chat, Localization, and the InventoryGui and Hud objects that sit under a Canvas.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public static partial class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    // Positive when the wheel turns up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static partial class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show() => Cursor.visible = true;
}

// Esc opens and closes the pause menu, unless a mod's window blocks the game's input; m_root, when given, is shown while it is open.
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    private bool m_visible;

    public static bool IsVisible() => instance && instance.m_visible;

    private void Awake() => instance = this;

    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape) || Jotunn.Managers.GUIManager.IsInputBlocked) return;
        m_visible = !m_visible;
        if (m_root) m_root.SetActive(m_visible);
    }
}

// Keeps the cursor locked for the camera while nothing asks for it; reads the wheel each frame for its zoom.
public partial class GameCamera : MonoBehaviour
{
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 10f;

    private void Update()
    {
        UpdateMouseCapture();
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Player.Typing();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public partial class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;

    public static bool IsVisible() => instance && instance.m_visible;

    private void Awake() => instance = this;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    public static bool IsVisible() => instance && instance.m_visible;

    private void Awake() => instance = this;
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() => m_focused;

    private void Awake() => instance = this;
}

// "$word" tokens become their translation, or the bare word when none is known.
public partial class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_translations = new();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) => text == null ? "" :
        Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Groups[1].Value);
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_takeAllButton;
    public RectTransform m_player;

    private void Awake() => instance = this;
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;
}
