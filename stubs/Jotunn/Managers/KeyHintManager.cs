// Stand-in for Jotunn's KeyHintManager: custom key hints per item and build piece, shown as TMP labels under the game's KeyHints.
using System.Collections.Generic;
using Jotunn.Configs;
using TMPro;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// The private members keep Jotunn's names and types: plugins reach them by reflection to
    /// re-initialise and inspect the hint UI.
    /// </summary>
    public class KeyHintManager
    {
        private static KeyHintManager _instance;

        private readonly Dictionary<string, KeyHintConfig> KeyHints = new Dictionary<string, KeyHintConfig>();
        private readonly Dictionary<string, GameObject> KeyHintObjects = new Dictionary<string, GameObject>();
        private global::KeyHints KeyHintInstance;
        private bool HasInitBaseGameObjects;
        private RectTransform KeyHintContainer;

        public static KeyHintManager Instance
        {
            get { return _instance ?? (_instance = new KeyHintManager()); }
        }

        /// <summary>
        /// Refuses (false) a second hint for the same item and piece, so a caller can tell whether
        /// its own config is the one registered.
        /// </summary>
        public bool AddKeyHint(KeyHintConfig hintConfig)
        {
            string key = hintConfig.ToString();
            if (KeyHints.ContainsKey(key))
            {
                Main.Logger.LogWarning("Key hint config for " + key + " already added");
                return false;
            }

            KeyHints.Add(key, hintConfig);
            CreateHintObject(hintConfig);
            return true;
        }

        public void RemoveKeyHint(KeyHintConfig hintConfig)
        {
            string key = hintConfig.ToString();
            KeyHints.Remove(key);
            if (KeyHintObjects.TryGetValue(key, out GameObject hintObject))
            {
                Object.Destroy(hintObject);
                KeyHintObjects.Remove(key);
            }
        }

        /// <summary>
        /// Binds to the game's KeyHints and makes the container that holds the custom hints.
        /// </summary>
        private void GetBaseGameObjects(global::KeyHints instance)
        {
            KeyHintInstance = instance;
            var container = new GameObject("CustomKeyHints", typeof(RectTransform));
            container.transform.SetParent(instance.transform, false);
            KeyHintContainer = (RectTransform)container.transform;
            HasInitBaseGameObjects = true;
        }

        /// <summary>
        /// (Re)builds one hint object per registered config under the current container.
        /// </summary>
        private void KeyHints_Start(global::KeyHints instance)
        {
            foreach (GameObject hintObject in KeyHintObjects.Values)
            {
                Object.Destroy(hintObject);
            }

            KeyHintObjects.Clear();
            foreach (KeyHintConfig hintConfig in KeyHints.Values)
            {
                CreateHintObject(hintConfig);
            }
        }

        /// <summary>
        /// One TMP label per button, "key hint"; nothing is built before the container exists.
        /// </summary>
        private void CreateHintObject(KeyHintConfig hintConfig)
        {
            if (!HasInitBaseGameObjects || !KeyHintContainer)
            {
                return;
            }

            var hintObject = new GameObject(hintConfig.ToString(), typeof(RectTransform));
            hintObject.transform.SetParent(KeyHintContainer, false);
            foreach (ButtonConfig button in hintConfig.ButtonConfigs ?? new ButtonConfig[0])
            {
                var line = new GameObject(button.Name, typeof(RectTransform));
                line.transform.SetParent(hintObject.transform, false);
                string key = !string.IsNullOrEmpty(button.Axis) ? button.Axis : button.Key != KeyCode.None ? button.Key.ToString() : button.Name;
                line.AddComponent<TextMeshProUGUI>().text = key + " " + button.Hint;
            }

            KeyHintObjects[hintConfig.ToString()] = hintObject;
        }
    }
}
