/*
 * Caches keyboard, mouse, virtual-button and scroll reads per Unity frame, so every caller in one
 * frame sees the same answer. BeginFrame compares Time.frameCount with the stored frame and clears
 * all caches when a new frame starts. Each read method calls it first, then serves a cached value
 * or queries ZInput, with Unity Input as a second source or fallback. CaptureFrame primes the
 * caches for every KeyCode config entry in PluginConfig and for a few fixed game buttons. The
 * middle mouse button goes through a registered Jotunn button while ShouldClaimMouse2 holds, and
 * its Unity reading is then ignored; otherwise it follows the ordinary mouse route.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using CyriVex.Config;
using UnityEngine;

namespace CyriVex.Core
{
    /// <summary>
    /// Reads each input once per game frame and serves later reads from a cache.
    /// The middle mouse button is read through a Jotunn-owned button that blocks
    /// other inputs only while the Infinity Hammer's selected tool owns it.
    /// Other tools remain on Valheim's ordinary route.
    /// </summary>
    internal static class ToolInput
    {
        /// <summary>
        /// -1 never equals Time.frameCount, so the first BeginFrame always starts a fresh frame.
        /// </summary>
        private static int _frame = -1;
        private static readonly Dictionary<KeyCode, bool> KeyDown = new Dictionary<KeyCode, bool>();
        private static readonly Dictionary<KeyCode, bool> KeyHeld = new Dictionary<KeyCode, bool>();
        private static readonly Dictionary<int, bool> MouseDown = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> MouseHeld = new Dictionary<int, bool>();
        private static readonly Dictionary<string, bool> ButtonDown = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly Dictionary<string, bool> ButtonHeld = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Marks whether _scrollY was sampled this frame. Both are reset in BeginFrame, so
        /// Input.mouseScrollDelta is read at most once per frame.
        /// </summary>
        private static bool _scrollRead;
        private static float _scrollY;
        /// <summary>
        /// Found once by reflection when the class initializes.
        /// </summary>
        private static readonly FieldInfo[] ConfiguredKeyFields = GetConfiguredKeyFields();
        /// <summary>
        /// Lets TraceMiddleMouseFrame log at most once per frame, and only on a press or a change
        /// in held state.
        /// </summary>
        private static int _lastMouse2TraceFrame = -1;
        private static bool _lastMouse2Held;
        private static int _lastCaptureHeartbeatFrame = -1;
        /// <summary>
        /// Raw per-source readings from the latest middle-button query, kept only for the trace
        /// log.
        /// </summary>
        private static bool _mouse2ZInputDown;
        private static bool _mouse2UnityDown;
        private static bool _mouse2ZInputHeld;
        private static bool _mouse2UnityHeld;
        private const string OwnedMouse2ButtonName = "SWT_OwnedToolMouse2";
        private static ButtonConfig _ownedMouse2Button;
        private static bool _ownedMouse2Registered;
        /// <summary>
        /// At frame 0 the gap is 100000 frames, so WasMouseButtonPressedRecently reports false
        /// before any press for any maxFrames below that.
        /// </summary>
        private static int _lastMouse2DownFrame = -100000;

        internal static void RegisterOwnedMouse2Button()
        {
            // Registration happens once; later calls return without touching InputManager.
            if (_ownedMouse2Registered)
            {
                return;
            }

            const string owner = "com.jalvevel.valheim.cyrivex";
            _ownedMouse2Button = new ButtonConfig
            {
                Name = OwnedMouse2ButtonName,
                Key = KeyCode.Mouse2,
                BlockOtherInputs = true
            };

            InputManager.Instance.AddButton(owner, _ownedMouse2Button);
            // If the name still equals the bare constant after AddButton returns, the code
            // rewrites it to the constant plus '!' and the owner id. The rewritten name is the one
            // later passed to ZInput lookups.
            if (string.Equals(_ownedMouse2Button.Name, OwnedMouse2ButtonName, StringComparison.Ordinal))
            {
                _ownedMouse2Button.Name = OwnedMouse2ButtonName + "!" + owner;
                CyriVexPlugin.ModLogger?.LogWarning(
                    "[ToolInput] Reusing Jotunn's existing MMB button after plugin reload: " +
                    _ownedMouse2Button.Name + ".");
            }

            _ownedMouse2Registered = true;
            CyriVexPlugin.ModLogger?.LogInfo(
                "[ToolInput] Jotunn-owned MMB button ready: " +
                _ownedMouse2Button.Name + " BlockOtherInputs=true.");
        }

        internal static void BeginFrame()
        {
            int frame = Time.frameCount;
            // Repeated calls in one frame do nothing, so every reader can call BeginFrame without
            // losing values already cached.
            if (_frame == frame)
            {
                return;
            }

            _frame = frame;
            KeyDown.Clear();
            KeyHeld.Clear();
            MouseDown.Clear();
            MouseHeld.Clear();
            ButtonDown.Clear();
            ButtonHeld.Clear();
            _scrollRead = false;
            _scrollY = 0f;
        }

        internal static void CaptureFrame()
        {
            // If reads already happened this frame, BeginFrame keeps their cached values, and
            // priming only fills the gaps.
            BeginFrame();

            // Prime every configured binding so later reads in this frame
            // are served from the per-frame cache.
            foreach (FieldInfo field in ConfiguredKeyFields)
            {
                try
                {
                    // A null entry is skipped. Any exception is logged only in verbose mode, so
                    // one bad field does not stop priming of the rest.
                    ConfigEntry<KeyCode> entry = field.GetValue(null) as ConfigEntry<KeyCode>;
                    if (entry == null)
                    {
                        continue;
                    }

                    KeyCode configured = entry.Value;
                    // The results are discarded; these calls only fill the caches.
                    WasBoundKeyOrMouseDown(configured);
                    WasBoundKeyOrMouseHeld(configured);
                }
                catch (Exception e)
                {
                    if (PluginConfig.IsVerboseLogging())
                    {
                        CyriVexPlugin.ModLogger?.LogDebug(
                            "[ToolInput] Could not prime binding '" + field.Name + "': " + e.Message);
                    }
                }
            }

            // Prime the fixed Valheim buttons as well.
            WasButtonDown("Attack");
            WasButtonHeld("Attack");
            WasButtonDown("TabLeft");
            WasButtonDown("TabRight");
            // Both tracers read the middle button through the cached path, so they add logging but
            // no new device reads.
            TraceMiddleMouseFrame();
            TraceCaptureHeartbeat();
            // Sampled here so the scroll value is fixed early in the frame, and MouseScrollY then
            // returns the same value.
            if (!_scrollRead)
            {
                _scrollRead = true;
                _scrollY = Input.mouseScrollDelta.y;
            }
        }

        internal static bool WasKeyDown(KeyCode key)
        {
            BeginFrame();
            // KeyCode.None is never cached and always reports false.
            if (key == KeyCode.None)
            {
                return false;
            }

            bool cached;
            if (KeyDown.TryGetValue(key, out cached))
            {
                return cached;
            }

            bool value;
            try
            {
                // Either source reporting a press counts. If ZInput throws, only Unity's reading
                // is used.
                value = ZInput.GetKeyDown(key, true) || Input.GetKeyDown(key);
            }
            catch
            {
                value = Input.GetKeyDown(key);
            }

            // False is cached too, so a later call in the same frame cannot turn false into true.
            KeyDown[key] = value;
            return value;
        }

        internal static bool WasKeyHeld(KeyCode key)
        {
            BeginFrame();
            if (key == KeyCode.None)
            {
                return false;
            }

            bool cached;
            if (KeyHeld.TryGetValue(key, out cached))
            {
                return cached;
            }

            bool value;
            try
            {
                value = ZInput.GetKey(key, true) || Input.GetKey(key);
            }
            catch
            {
                value = Input.GetKey(key);
            }

            KeyHeld[key] = value;
            return value;
        }

        internal static bool WasMouseButtonDown(int button)
        {
            BeginFrame();
            bool cached;
            if (MouseDown.TryGetValue(button, out cached))
            {
                return cached;
            }

            bool value;
            try
            {
                // When the tool owns the middle button, ZInput is queried by the registered button
                // name and the Unity reading is excluded, so only the Jotunn-routed press counts.
                // For every other case the two sources are OR'ed.
                bool ownedMouse2 = button == 2 && ShouldClaimMouse2();
                bool zinput = ownedMouse2
                    ? ZInput.GetButtonDown(_ownedMouse2Button.Name)
                    : ZInput.GetMouseButtonDown(button);
                bool unity = Input.GetMouseButtonDown(button);
                value = zinput || (!ownedMouse2 && unity);
                // Per-source readings are stored only for button 2, for the trace log.
                if (button == 2)
                {
                    _mouse2ZInputDown = zinput;
                    _mouse2UnityDown = unity;
                }
            }
            catch
            {
                value = Input.GetMouseButtonDown(button);
                if (button == 2)
                {
                    _mouse2ZInputDown = false;
                    _mouse2UnityDown = value;
                }
            }

            MouseDown[button] = value;
            // Only middle-button presses are stamped, and only when some caller queried button 2
            // in that frame.
            if (button == 2 && value)
            {
                _lastMouse2DownFrame = Time.frameCount;
            }
            return value;
        }

        internal static bool WasMouseButtonPressedRecently(int button, int maxFrames)
        {
            BeginFrame();
            // Example: a press stamped at frame 500 and checked at frame 503 with maxFrames 3
            // gives 3 <= 3, so true; at frame 504 it gives false. Any other button always returns
            // false.
            return button == 2 && Time.frameCount - _lastMouse2DownFrame <= maxFrames;
        }

        internal static bool WasMouseButtonHeld(int button)
        {
            BeginFrame();
            bool cached;
            if (MouseHeld.TryGetValue(button, out cached))
            {
                return cached;
            }

            bool value;
            try
            {
                // Mirrors WasMouseButtonDown for held state, using ZInput.GetButton on the same
                // registered name when the button is owned.
                bool ownedMouse2 = button == 2 && ShouldClaimMouse2();
                bool zinput = ownedMouse2
                    ? ZInput.GetButton(_ownedMouse2Button.Name)
                    : ZInput.GetMouseButton(button);
                bool unity = Input.GetMouseButton(button);
                value = zinput || (!ownedMouse2 && unity);
                if (button == 2)
                {
                    _mouse2ZInputHeld = zinput;
                    _mouse2UnityHeld = unity;
                }
            }
            catch
            {
                value = Input.GetMouseButton(button);
                if (button == 2)
                {
                    _mouse2ZInputHeld = false;
                    _mouse2UnityHeld = value;
                }
            }

            MouseHeld[button] = value;
            return value;
        }

        /// <summary>
        /// Every condition must hold: the button is registered, a local player exists, build mode
        /// is on, ToolRuntime.InfinityHammerEquipped is set, no text input is blocking, and
        /// OwnedToolRemoveButtonInputPatch reports that the selected tool owns the middle button.
        /// The check runs on each uncached read, so ownership can change from one frame to the
        /// next.
        /// </summary>
        private static bool ShouldClaimMouse2()
        {
            string selected;
            return _ownedMouse2Registered &&
                   Player.m_localPlayer &&
                   ToolRuntime.InBuildMode &&
                   ToolRuntime.InfinityHammerEquipped &&
                   !ToolRuntime.TextInputBlocked &&
                   ToolRuntime.TryGetSelectedToolName(out selected) &&
                   OwnedToolRemoveButtonInputPatch.OwnsMiddleMouse(selected);
        }

        private static void TraceMiddleMouseFrame()
        {
            if (!PluginConfig.IsVerboseLogging())
            {
                return;
            }

            int frame = Time.frameCount;
            // Prevents a second log line when CaptureFrame runs more than once in a frame.
            if (_lastMouse2TraceFrame == frame)
            {
                return;
            }
            _lastMouse2TraceFrame = frame;

            bool down = WasMouseButtonDown(2);
            bool held = WasMouseButtonHeld(2);
            // Example: held stays true after the press frame, so only the press frame and the
            // release frame produce a line.
            if (!down && held == _lastMouse2Held)
            {
                return;
            }

            CyriVexPlugin.ModLogger?.LogInfo(
                "[InputTrace] frame=" + frame +
                " MMB down=" + down +
                " held=" + held +
                " sources(zDown=" + _mouse2ZInputDown +
                ",unityDown=" + _mouse2UnityDown +
                ",zHeld=" + _mouse2ZInputHeld +
                ",unityHeld=" + _mouse2UnityHeld + ")" +
                " buildMode=" + ToolRuntime.InBuildMode +
                " textBlocked=" + ToolRuntime.TextInputBlocked +
                " session=" +
                (ToolSessionCoordinator.Owner != null
                    ? ToolSessionCoordinator.Owner.SessionId + "/" +
                      ToolSessionCoordinator.Owner.IsSessionActive
                    : "<none>") + ".");
            _lastMouse2Held = held;
        }

        private static void TraceCaptureHeartbeat()
        {
            if (!PluginConfig.IsVerboseLogging())
            {
                return;
            }

            int frame = Time.frameCount;
            // Logs at most once per 300 frames. The first call logs at once, because the stored
            // frame starts at -1.
            if (_lastCaptureHeartbeatFrame >= 0 &&
                frame - _lastCaptureHeartbeatFrame < 300)
            {
                return;
            }
            _lastCaptureHeartbeatFrame = frame;

            string selected;
            CyriVexPlugin.ModLogger?.LogInfo(
                "[InputTrace] capture heartbeat frame=" + frame +
                " player=" + (Player.m_localPlayer ? "local" : "none") +
                " buildMode=" + ToolRuntime.InBuildMode +
                " textBlocked=" + ToolRuntime.TextInputBlocked +
                " MMBdown=" + WasMouseButtonDown(2) +
                " MMBheld=" + WasMouseButtonHeld(2) +
                " IHtool='" + (ToolRuntime.TryGetSelectedToolName(out selected)
                    ? selected
                    : "<none>") + "'.");
        }

        internal static bool WasButtonDown(string button)
        {
            BeginFrame();
            // Null or empty names return false without being cached.
            if (string.IsNullOrEmpty(button))
            {
                return false;
            }

            bool cached;
            if (ButtonDown.TryGetValue(button, out cached))
            {
                return cached;
            }

            bool value = false;
            try
            {
                // An exception from ZInput is swallowed, and the button is cached as false.
                value = ZInput.GetButtonDown(button);
            }
            catch
            {
            }
            ButtonDown[button] = value;
            return value;
        }

        internal static bool WasButtonHeld(string button)
        {
            BeginFrame();
            if (string.IsNullOrEmpty(button))
            {
                return false;
            }

            bool cached;
            if (ButtonHeld.TryGetValue(button, out cached))
            {
                return cached;
            }

            bool value = false;
            try
            {
                value = ZInput.GetButton(button);
            }
            catch
            {
            }
            ButtonHeld[button] = value;
            return value;
        }

        internal static float MouseScrollY
        {
            get
            {
                BeginFrame();
                // Shares the once-per-frame sample with CaptureFrame, so repeated reads in a frame
                // return the same delta.
                if (!_scrollRead)
                {
                    _scrollRead = true;
                    _scrollY = Input.mouseScrollDelta.y;
                }
                return _scrollY;
            }
        }

        internal static bool WasBoundKeyOrMouseDown(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return false;
            }

            int button;
            // Mouse KeyCodes take the mouse path, including the middle-button ownership rule,
            // instead of WasKeyDown.
            if (TryGetMouseButton(key, out button))
            {
                return WasMouseButtonDown(button);
            }

            if (WasKeyDown(key))
            {
                return true;
            }

            // Only '=' and '-' fall back to their keypad counterparts.
            if (key == KeyCode.Equals)
            {
                // Equals maps to KeypadPlus.
                return WasKeyDown(KeyCode.KeypadPlus);
            }
            return key == KeyCode.Minus && WasKeyDown(KeyCode.KeypadMinus);
        }

        internal static bool WasBoundKeyOrMouseHeld(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return false;
            }

            int button;
            if (TryGetMouseButton(key, out button))
            {
                // Held checks use the same mouse routing and keypad fallback as
                // WasBoundKeyOrMouseDown.
                return WasMouseButtonHeld(button);
            }

            if (WasKeyHeld(key))
            {
                return true;
            }

            if (key == KeyCode.Equals)
            {
                return WasKeyHeld(KeyCode.KeypadPlus);
            }
            return key == KeyCode.Minus && WasKeyHeld(KeyCode.KeypadMinus);
        }

        internal static bool WasModifierHeld(KeyCode configured)
        {
            if (configured == KeyCode.None)
            {
                return false;
            }
            // A mouse button or a non-modifier key is decided by this call alone. The pair rules
            // below only widen Shift, Control and Alt.
            if (WasBoundKeyOrMouseHeld(configured))
            {
                return true;
            }

            // Either side of a modifier pair satisfies the configured modifier.
            if (configured == KeyCode.LeftShift || configured == KeyCode.RightShift)
            {
                // Example: with RightShift configured and only LeftShift held, the call above
                // returns false and this line returns true.
                return WasKeyHeld(KeyCode.LeftShift) || WasKeyHeld(KeyCode.RightShift);
            }
            if (configured == KeyCode.LeftControl || configured == KeyCode.RightControl)
            {
                return WasKeyHeld(KeyCode.LeftControl) || WasKeyHeld(KeyCode.RightControl);
            }
            if (configured == KeyCode.LeftAlt || configured == KeyCode.RightAlt)
            {
                return WasKeyHeld(KeyCode.LeftAlt) || WasKeyHeld(KeyCode.RightAlt);
            }
            return false;
        }

        /// <summary>
        /// Each source is checked in its own try block, so an exception in one does not skip the
        /// others. Any one source reporting visible or focused is enough.
        /// </summary>
        internal static bool IsTextInputBlocking()
        {
            try
            {
                if (Console.IsVisible())
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                Chat chat = Chat.instance;
                // Unity's bool conversion also treats a destroyed Chat object as absent.
                if (chat && chat.HasFocus())
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (TextInput.IsVisible())
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Maps Mouse0 through Mouse6 to Unity's 0-based button indices. Any other KeyCode sets -1
        /// and returns false.
        /// </summary>
        private static bool TryGetMouseButton(KeyCode key, out int button)
        {
            switch (key)
            {
                case KeyCode.Mouse6: button = 6; return true;
                case KeyCode.Mouse5: button = 5; return true;
                case KeyCode.Mouse4: button = 4; return true;
                case KeyCode.Mouse3: button = 3; return true;
                case KeyCode.Mouse2: button = 2; return true;
                case KeyCode.Mouse1: button = 1; return true;
                case KeyCode.Mouse0: button = 0; return true;
            }
            button = -1;
            return false;
        }

        /// <summary>
        /// Collects the static fields of PluginConfig, public or not, whose type is assignable to
        /// ConfigEntry&lt;KeyCode&gt;. Instance fields and other entry types are ignored.
        /// </summary>
        private static FieldInfo[] GetConfiguredKeyFields()
        {
            FieldInfo[] fields = typeof(PluginConfig).GetFields(
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            List<FieldInfo> configured = new List<FieldInfo>();
            foreach (FieldInfo field in fields)
            {
                if (typeof(ConfigEntry<KeyCode>).IsAssignableFrom(field.FieldType))
                {
                    configured.Add(field);
                }
            }
            return configured.ToArray();
        }
    }
}
