// Stand-in for Jotunn's GUIManager: the custom GUI root, its ready event, input blocking and uGUI panel/text/button builders.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>
    /// Builds UI as GameObjects with UI.Text / UI.Button components; there is no layout engine, so
    /// anchors and sizes are accepted but only the position is kept.
    /// </summary>
    public class GUIManager
    {
        private static GUIManager _instance;

        /// <summary>
        /// Raised when the custom GUI root exists; plugins build their panels here.
        /// </summary>
        public static event Action OnCustomGUIAvailable;

        public static GUIManager Instance
        {
            get { return _instance ?? (_instance = new GUIManager()); }
        }

        /// <summary>
        /// Null until the host raises the GUI event, as before the game scene loads in Jotunn.
        /// </summary>
        public static GameObject CustomGUIFront { get; private set; }

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        /// <summary>
        /// The host has a screen (it prints the UI), so GUI is always available.
        /// </summary>
        public static bool IsHeadless()
        {
            return false;
        }

        /// <summary>
        /// Nothing here reads a block flag (the host drives input itself), so there is nothing to set.
        /// </summary>
        public static void BlockInput(bool block)
        {
        }

        /// <summary>
        /// Host API: creates CustomGUIFront once and raises OnCustomGUIAvailable, as Jotunn does when
        /// the game scene's GUI is ready. Call it after the plugins' Awake.
        /// </summary>
        public static void RaiseCustomGUIAvailable()
        {
            if (!CustomGUIFront)
            {
                CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
                UnityEngine.Object.DontDestroyOnLoad(CustomGUIFront);
            }

            OnCustomGUIAvailable?.Invoke();
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable = false)
        {
            return CreateUiObject("Woodpanel", parent, position);
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject gameObject = CreateUiObject("Text", parent, position);
            AddText(gameObject, text, font, fontSize, color);
            return gameObject;
        }

        /// <summary>
        /// The label is a child Text, so the host finds a button by its label's text.
        /// </summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject gameObject = CreateUiObject("Button", parent, position);
            gameObject.AddComponent<Button>();
            Text label = AddText(CreateUiObject("Text", gameObject.transform, Vector2.zero), text, AveriaSerifBold, 16, Color.white);
            label.alignment = TextAnchor.MiddleCenter;
            return gameObject;
        }

        private static Text AddText(GameObject gameObject, string text, Font font, int fontSize, Color color)
        {
            Text label = gameObject.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return label;
        }

        private static GameObject CreateUiObject(string name, Transform parent, Vector2 position)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.localPosition = new Vector3(position.x, position.y, 0f);
            return gameObject;
        }
    }
}
