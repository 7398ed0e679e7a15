/*
 * Supplies the overlay's shared look and layout helpers. It copies the font, material and text
 * color from the inventory's Take All label, copies the panel skin from the inventory's player
 * panel, and builds Unity UI objects with them. Build is the entry point: it finds the game
 * canvas, reads the style, creates a root and runs the caller's builder. Every Text, Box and
 * button made after that uses the font cached by that ReadStyle call. Each placement method sets
 * anchors, pivot and offsets together for one layout pattern. The two sprites are created on first
 * use and then kept in static fields.
 */
using CombatStats.Model;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CombatStats.Ui;

// Valheim's own UI vocabulary.
internal static class UiStyle
{
    /// <summary>
    /// Font sizes in TextMeshPro points, largest for panel titles; Panel uses TitleSize and
    /// CornerButton uses BodySize.
    /// </summary>
    public const float TitleSize = 20f;
    public const float RowSize = 15f;
    public const float BodySize = 14f;
    public const float SmallSize = 13f;
    public const float CaptionSize = 12f;

    /// <summary>
    /// Distances in pixels in from a right edge, in the from/to form PinRight takes: passed as from
    /// 250 and to 152, they give a 98-pixel column whose right side sits 152 pixels in from the
    /// right.
    /// </summary>
    public const float TotalFrom = 250f;
    public const float TotalTo = 152f;
    public const float RateFrom = 145f;
    public const float RateTo = 75f;
    public const float ShareFrom = 68f;

    /// <summary>
    /// MarkSelected uses Dim for idle labels and unselected tabs and Mine for the selected tab and
    /// its underline.
    /// </summary>
    public static readonly Color Dim = new(0.659f, 0.569f, 0.416f, 1f);
    public static readonly Color Mine = new(0.93f, 0.85f, 0.65f, 1f);
    public static readonly Color Hairline = new(0.71f, 0.59f, 0.39f, 0.35f);
    public static readonly Color MeterBackground = new(0.03f, 0.028f, 0.024f, 1f);
    public static readonly Color BarTrack = new(0f, 0f, 0f, 0.45f);
    public static readonly Color Rule = new(0.45f, 0.38f, 0.25f, 0.5f);
    public static readonly Color PanelFallback = new(0.08f, 0.07f, 0.06f, 0.94f);
    /// <summary>
    /// Clickable's color transition multiplies these over a white image, so a button shows only a
    /// faint wash on hover and press.
    /// </summary>
    public static readonly Color Hover = new(1f, 1f, 1f, 0.12f);
    public static readonly Color Pressed = new(1f, 1f, 1f, 0.2f);
    /// <summary>
    /// Fully transparent white; as the normal, selected and disabled tint it keeps a clickable
    /// image invisible while idle.
    /// </summary>
    static readonly Color Clear = new(1f, 1f, 1f, 0f);

    /// <summary>
    /// Null until ReadStyle succeeds; while they stay null, Text leaves TextMeshPro's default font
    /// in place.
    /// </summary>
    public static TMP_FontAsset Font { get; private set; }
    public static Material FontMaterial { get; private set; }
    // Replaced by the Take All label's color once ReadStyle succeeds.
    public static Color FontColor { get; private set; } = new(0.85f, 0.79f, 0.65f, 1f);

    /// <summary>
    /// Cache of the parsed color setting; the Colors getter rebuilds it only when the settings text
    /// differs from _colorSource, so repeated reads cost one string compare.
    /// </summary>
    static Color[] _colors = new Color[11];
    static string _colorSource = "^@";

    public static Color[] Colors
    {
        get
        {
            // With no settings loaded, and with a null setting value, the text is treated as
            // empty.
            var text = Plugin.Settings == null ? "" : Plugin.Settings.Colors.Value ?? "";
            if (text != _colorSource)
            {
                _colorSource = text;
                // Without settings the existing array is kept rather than replaced.
                _colors = Plugin.Settings != null ? Plugin.Settings.ParseColors() : _colors;
            }
            return _colors;
        }
    }

    /// <summary>
    /// Copies font, shared material and color from the Take All button's label, searching inactive
    /// children too. It returns false while the inventory or that button does not exist; on false
    /// the earlier values stay in place.
    /// </summary>
    public static bool ReadStyle()
    {
        var inventory = InventoryGui.instance;
        var source = inventory != null && inventory.m_takeAllButton != null
            ? inventory.m_takeAllButton.GetComponentInChildren<TMP_Text>(true) : null;
        if (source == null) return false;
        Font = source.font;
        FontMaterial = source.fontSharedMaterial;
        FontColor = source.color;
        return true;
    }

    /// <summary>
    /// Prefers the canvas above the HUD and falls back to the inventory's canvas; returns null when
    /// neither is found.
    /// </summary>
    public static Transform FindCanvas()
    {
        var hud = Hud.instance;
        if (hud != null)
        {
            var canvas = hud.GetComponentInParent<Canvas>();
            if (canvas != null) return canvas.transform;
        }
        var inventory = InventoryGui.instance;
        if (inventory != null)
        {
            var canvas = inventory.GetComponentInParent<Canvas>();
            if (canvas != null) return canvas.transform;
        }
        return null;
    }

    /// <summary>
    /// Creates a root under the game's canvas and fills it; a failed build is
    /// removed and not retried.
    /// </summary>
    public static RectTransform Build(string name, ref bool failed, System.Action<RectTransform> build)
    {
        // Once a build has thrown, failed stays set and every later call returns at once.
        if (failed) return null;
        var canvas = FindCanvas();
        // A missing canvas or style returns null without setting failed, so the caller can try
        // again later; ReadStyle runs only after a canvas is found.
        if (canvas == null || !ReadStyle()) return null;
        var root = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        // Passing false keeps the new root's local layout values instead of converting them into
        // the canvas's space.
        root.SetParent(canvas, false);
        try
        {
            build(root);
            return root;
        }
        catch (System.Exception error)
        {
            // The half-built root is destroyed so no partial panel stays on screen.
            failed = true;
            UnityEngine.Object.Destroy(root.gameObject);
            Plugin.Log.LogError($"Could not build {name}; it stays hidden until restart: {error}");
            return null;
        }
    }

    /// <summary>
    /// Turns root into a centered panel of the given size. Its own Canvas with overrideSorting lets
    /// sortingOrder decide whether it draws over other canvases. The GraphicRaycaster lets buttons
    /// under this nested Canvas receive clicks.
    /// </summary>
    public static void Panel(RectTransform root, Vector2 size, int sortingOrder, string title)
    {
        var canvas = root.gameObject.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = sortingOrder;
        root.gameObject.AddComponent<GraphicRaycaster>();

        var background = root.gameObject.AddComponent<Image>();
        StylePanel(background);
        root.anchorMin = new Vector2(0.5f, 0.5f);
        root.anchorMax = new Vector2(0.5f, 0.5f);
        root.pivot = new Vector2(0.5f, 0.5f);
        root.anchoredPosition = Vector2.zero;
        root.sizeDelta = size;

        var heading = Text("Title", root, TitleSize, TextAlignmentOptions.MidlineLeft, FontColor);
        // The title sits 16 pixels from the left and 10 from the top, 400 wide and 26 high.
        PlaceTopLeft(heading.rectTransform, 16f, 10f, 400f, 26f);
        heading.text = title;
    }

    public static Button CornerButton(RectTransform panel, string label, float right, float width, System.Action onClick)
    {
        var button = TextButton(label, panel, label, BodySize, Dim, onClick);
        var rect = (RectTransform)button.transform;
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        // right is the gap from the panel's right edge to the button's right side; the button
        // hangs 12 pixels below the top edge and is 22 high.
        rect.anchoredPosition = new Vector2(-right, -12f);
        rect.sizeDelta = new Vector2(width, 22f);
        return button;
    }

    /// <summary>
    /// Makes a non-wrapping rich-text label that fills its parent exactly; callers reposition it
    /// afterwards through its rectTransform.
    /// </summary>
    public static TMP_Text Text(string name, RectTransform parent, float fontSize, TextAlignmentOptions alignment, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = go.transform as RectTransform;
        rect.SetParent(parent, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        if (Font != null)
        {
            text.font = Font;
            if (FontMaterial != null) text.fontSharedMaterial = FontMaterial;
        }
        text.fontSize = fontSize;
        text.alignment = alignment;
        // Ellipsis, not Truncate: names here are long enough that a clipped word
        // looks like a bug rather than a truncation.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        // With raycastTarget off, clicks pass through labels to the button image behind them.
        text.raycastTarget = false;
        text.richText = true;
        text.color = color;
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return text;
    }

    /// <summary>
    /// A colored Image that ignores clicks; with no sprite assigned it draws as a solid rectangle.
    /// </summary>
    public static Image Box(string name, RectTransform parent, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        (go.transform as RectTransform).SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>A rule in the Rule color, drawn with the flat sprite.</summary>
    public static Image Line(string name, RectTransform parent)
    {
        var line = Box(name, parent, Rule);
        line.sprite = Flat();
        return line;
    }

    public static Button Clickable(GameObject go, System.Action onClick)
    {
        var wasActive = go.activeSelf;
        // Components are added while the object is inactive, so the Button's colors and target are
        // set before it is enabled; the original active state is restored at the end.
        go.SetActive(false);
        var target = go.AddComponent<Image>();
        // The image stays white so the Button's tint alone decides what shows: Clear while idle,
        // Hover and Pressed on interaction.
        target.color = Color.white;
        target.raycastTarget = true;
        var button = go.AddComponent<Button>();
        var colors = button.colors;
        colors.normalColor = Clear;
        colors.highlightedColor = Hover;
        colors.pressedColor = Pressed;
        colors.selectedColor = Clear;
        colors.disabledColor = Clear;
        colors.fadeDuration = 0.05f;
        button.colors = colors;
        button.targetGraphic = target;
        button.onClick.AddListener(() => onClick());
        go.SetActive(wasActive);
        return button;
    }

    public static Button TextButton(string name, RectTransform parent, string label, float fontSize, Color color, System.Action onClick)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = go.transform as RectTransform;
        rect.SetParent(parent, false);
        var button = Clickable(go, onClick);
        var text = Text("Label", rect, fontSize, TextAlignmentOptions.Center, color);
        text.text = label;
        // The label is inset 4 pixels on each side so ellipsized text stays clear of the button's
        // edges.
        text.rectTransform.offsetMin = new Vector2(4f, 0f);
        text.rectTransform.offsetMax = new Vector2(-4f, 0f);
        return button;
    }

    /// <summary>
    /// Returns the first label found, inactive ones included; for a button from TextButton that is
    /// the label it created.
    /// </summary>
    public static TMP_Text LabelOf(Button button) => button.GetComponentInChildren<TMP_Text>(true);

    /// <summary>Selected tab: warm label plus a rule under it.</summary>
    public static void MarkSelected(Button tab, bool selected)
    {
        LabelOf(tab).color = selected ? Mine : Dim;
        // The underline is found by name, so it is created on the first call for each tab and
        // reused after that.
        var underline = tab.transform.Find("Selected");
        if (underline == null)
        {
            var image = Box("Selected", (RectTransform)tab.transform, Mine);
            image.sprite = Flat();
            var rect = image.rectTransform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            // A 2-pixel bar along the bottom edge, inset 6 pixels from each side.
            rect.offsetMin = new Vector2(6f, 0f);
            rect.offsetMax = new Vector2(-6f, 2f);
            underline = rect;
        }
        // SetActive is called only when the state changes, so calling this repeatedly for every
        // tab causes no redundant activation changes.
        if (underline.gameObject.activeSelf != selected) underline.gameObject.SetActive(selected);
    }

    // Built once and kept, so repeated calls allocate nothing.
    static Sprite _fade;

    /// <summary>White with alpha 0.78 at the bottom fading to 1.00 at the top.</summary>
    public static Sprite Fade()
    {
        if (_fade != null) return _fade;
        // A 1-by-64 texture, where pixel row 0 is the bottom.
        var texture = new Texture2D(1, 64, TextureFormat.ARGB32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        for (var i = 0; i < 64; i++)
        {
            // i / 63 runs from 0 at row 0 to 1 at row 63, so row 0 gets 0.78, row 63 gets 1.00 and
            // row 32 about 0.89; bilinear filtering smooths the steps when the sprite is
            // stretched.
            var alpha = Mathf.Lerp(0.78f, 1f, i / 63f);
            texture.SetPixel(0, i, new Color(1f, 1f, 1f, alpha));
        }
        texture.Apply();
        // The sprite covers the whole texture with a full-rect mesh at 100 pixels per unit.
        _fade = Sprite.Create(texture, new Rect(0f, 0f, 1f, 64f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        return _fade;
    }

    static Sprite _flat;

    /// <summary>A solid 1x1 white sprite, recolored through Image.color.</summary>
    public static Sprite Flat()
    {
        if (_flat != null) return _flat;
        var texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Point;
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();
        _flat = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        return _flat;
    }

    /// <summary>Valheim's inventory panel skin, or its color if the sprite is gone.</summary>
    public static void StylePanel(Image image)
    {
        var inventory = InventoryGui.instance;
        // The inventory's player panel image supplies sprite, draw type and color. If that image
        // or its sprite is missing, only the fallback color is set and any sprite already on image
        // is left as it is.
        var player = inventory != null && inventory.m_player != null ? inventory.m_player.GetComponent<Image>() : null;
        if (player != null && player.sprite != null)
        {
            image.sprite = player.sprite;
            image.type = player.type;
            image.color = player.color;
        }
        else
        {
            image.color = PanelFallback;
        }
    }

    // Anchors and pivot must be one code path, or the element draws outside its
    // own parent while every size and position still looks right in the numbers.
    public static void PlaceTopLeft(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        // y is measured downward from the top edge, hence the negation: y 10 puts the top edge 10
        // pixels below the parent's top.
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Pins rect to the top-right corner, spanning from `from` to `to` pixels in from the parent's
    /// right edge and from top to top + height below its top, so the width is from minus to.
    /// Example: from 145, to 75, top 4, height 20 gives a 70-pixel-wide box from 4 to 24 pixels
    /// down.
    /// </summary>
    public static void PinRight(RectTransform rect, float from, float to, float top, float height)
    {
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.offsetMin = new Vector2(-from, -(top + height));
        rect.offsetMax = new Vector2(-to, -top);
    }

    /// <summary>
    /// Stretches across the parent minus the left and right insets, with a fixed height hanging top
    /// pixels below the parent's top.
    /// </summary>
    public static void PlaceTopStretch(RectTransform rect, float left, float right, float top, float height)
    {
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        // The offsets set the horizontal insets first; sizeDelta and anchoredPosition then change
        // only the vertical size and position, keeping the x values the offsets produced. Set in
        // the other order, the offsets' zero y values would overwrite height and top.
        rect.offsetMin = new Vector2(left, 0f);
        rect.offsetMax = new Vector2(-right, 0f);
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -top);
    }

    /// <summary>
    /// Fills the parent minus the four insets; positive values move each edge inward.
    /// </summary>
    public static void Stretch(RectTransform rect, float left, float right, float top, float bottom)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Snaps rect to one of six screen points, using that point as both anchors and pivot; any
    /// other anchor value falls back to top-left.
    /// </summary>
    public static void Anchor(RectTransform rect, ScreenAnchor anchor, Vector2 inset)
    {
        var point = anchor switch
        {
            ScreenAnchor.TopRight => new Vector2(1f, 1f),
            ScreenAnchor.MiddleLeft => new Vector2(0f, 0.5f),
            ScreenAnchor.MiddleRight => new Vector2(1f, 0.5f),
            ScreenAnchor.BottomLeft => new Vector2(0f, 0f),
            ScreenAnchor.BottomRight => new Vector2(1f, 0f),
            _ => new Vector2(0f, 1f)
        };
        rect.anchorMin = point;
        rect.anchorMax = point;
        rect.pivot = point;

        // Free space is the parent's size minus the rect's scaled size, so the inset is clamped to
        // keep the rect on screen; the Max with 0 covers a rect larger than its parent.
        var screen = ((RectTransform)rect.parent).rect.size - Vector2.Scale(rect.sizeDelta, rect.localScale);
        var x = Mathf.Clamp(inset.x, 0f, Mathf.Max(0f, screen.x));
        // Middle anchors ignore inset.y and stay vertically centered.
        var y = point.y == 0.5f ? 0f : Mathf.Clamp(inset.y, 0f, Mathf.Max(0f, screen.y));
        // Insets are measured inward from the chosen corner, so right and top anchors negate them.
        // Example: parent 1920×1080, rect 300×200 at scale 1, TopRight, inset (20, 2000): free
        // space is (1620, 880), y clamps to 880, and the position is (−20, −880).
        rect.anchoredPosition = new Vector2(point.x == 0f ? x : -x, point.y == 0f ? y : -y);
    }

}
