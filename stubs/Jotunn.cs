// Stand-in for the Jotunn modding library, which cannot be had here: the network compatibility
// attribute (an attribute only), the configuration manager's settings list (ConfigManagerUtils), and
// GUIManager, whose factories build real objects of the UnityEngine.UI stand-ins under the game's GUI.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = enforceSameVersion;
    }

    /// <summary>The configuration manager's plug-in, found among the loaded ones, and its settings list.</summary>
    public static class ConfigManagerUtils
    {
        static readonly string[] Guids = { "com.bepis.bepinex.configurationmanager", "_shudnal.ConfigurationManager" };

        /// <summary>The manager's plug-in; null when none is loaded.</summary>
        public static BaseUnityPlugin Plugin =>
            Guids.Select(g => Chainloader.PluginInfos.TryGetValue(g, out var info) ? info?.Instance : null).FirstOrDefault(p => p != null);

        /// <summary>Asks the manager to list its settings again (its own BuildSettingList).</summary>
        public static void BuildSettingList()
        {
            var manager = Plugin;
            manager?.GetType().GetMethod("BuildSettingList", Type.EmptyTypes)?.Invoke(manager, null);
        }
    }
}

namespace Jotunn.Managers
{
    /// <summary>The game's GUI look: its fonts and orange, the canvas in front of the game's GUI, the input block, and UI factories.</summary>
    public sealed class GUIManager
    {
        static GUIManager instance;
        static GameObject front;
        public static GUIManager Instance => instance ??= new GUIManager();

        /// <summary>A canvas of its own under the game's GUI canvas (or alone when there is none), made when first asked.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (front) return front;
                front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                var game = Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.isRootCanvas && c.gameObject != front);
                if (game) front.transform.SetParent(game.transform, false);
                front.GetComponent<Canvas>().sortingOrder = 1;
                return front;
            }
        }

        /// <summary>How many ask for the game's input to be blocked; blocked while above 0.</summary>
        public static int InputBlocks { get; private set; }
        public static bool IsInputBlocked => InputBlocks > 0;
        public static void BlockInput(bool block) => InputBlocks = Math.Max(0, InputBlocks + (block ? 1 : -1));

        public Color ValheimOrange = new(1f, 0.631f, 0.235f, 1f);
        public Font AveriaSerif { get; } = new("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new("AveriaSerifLibre-Bold");

        /// <summary>A sprite of the game by name, among those its images show; null when none is.</summary>
        public Sprite GetSprite(string name) =>
            Object.FindObjectsOfType<Image>().Select(i => i.sprite).FirstOrDefault(s => s && s.name == name);

        static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            (rect.anchorMin, rect.anchorMax, rect.anchoredPosition, rect.sizeDelta) = (anchorMin, anchorMax, position, new Vector2(width, height));
            return go;
        }

        static Text Label(string name, Transform parent, string text, Font font, int fontSize, Color color)
        {
            var go = Make(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0, 0);
            var label = go.AddComponent<Text>();
            (label.text, label.font, label.fontSize, label.color, label.alignment) = (text ?? "", font, fontSize, color, TextAnchor.MiddleCenter);
            return label;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Make("Text", parent, anchorMin, anchorMax, position, width, height);
            var label = go.AddComponent<Text>();
            (label.text, label.font, label.fontSize, label.color) = (text ?? "", font, fontSize, color);
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter)
            {
                var fit = go.AddComponent<ContentSizeFitter>();
                fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var go = Make("Button", parent, anchorMin, anchorMax, position, width, height);
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            Label("Text", go.transform, text, AveriaSerifBold, 16, ValheimOrange);
            return go;
        }

        /// <summary>
        /// The draggable argument is ignored in this stub, so the panel never gets a drag handler;
        /// Jotunn's own CreateWoodpanel makes the panel draggable by the mouse when draggable is
        /// true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            (image.sprite, image.type, image.color) = (GetSprite("woodpanel_trophys"), Image.Type.Sliced, Color.white);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard,
            string placeholderText = "text...", int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = Make("InputField", parent, anchorMin, anchorMax, position, width, height);
            var field = go.AddComponent<InputField>();
            field.targetGraphic = go.AddComponent<Image>();
            field.contentType = contentType;
            var hint = Label("Placeholder", go.transform, placeholderText, AveriaSerifBold, fontSize, new Color(1f, 1f, 1f, 0.5f));
            hint.alignment = TextAnchor.MiddleLeft;
            field.placeholder = hint;
            field.textComponent = Label("Text", go.transform, "", AveriaSerifBold, fontSize, Color.white);
            field.textComponent.alignment = TextAnchor.MiddleLeft;
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = Make("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            var toggle = go.AddComponent<Toggle>();
            var background = Make("Background", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0, 0);
            toggle.targetGraphic = background.AddComponent<Image>();
            toggle.graphic = Make("Checkmark", background.transform, Vector2.zero, Vector2.one, Vector2.zero, 0, 0).AddComponent<Image>();
            return go;
        }

        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = Make("Dropdown", parent, anchorMin, anchorMax, position, width, height);
            var dropdown = go.AddComponent<Dropdown>();
            dropdown.targetGraphic = go.AddComponent<Image>();
            dropdown.captionText = Label("Label", go.transform, "", AveriaSerifBold, fontSize, Color.white);
            var template = Make("Template", go.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, 0, 150f);
            dropdown.template = (RectTransform)template.transform;
            dropdown.itemText = Label("Item Label", template.transform, "", AveriaSerifBold, fontSize, Color.white);
            template.SetActive(false);
            return go;
        }
    }
}
