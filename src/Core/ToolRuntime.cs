/*
 * Caches, once per Unity frame: the local player, whether it is in placement mode, whether its
 * right-hand item carries the tool's custom-data key, and whether text input is blocking. It also
 * reads the tool-selection name lazily. BeginFrame fills the properties, and EnsureFrame clears
 * the selection cache whenever Time.frameCount changes and starts ToolInput's frame once.
 */
using HarmonyLib;
using UnityEngine;
using CyriVex.Integration;

namespace CyriVex.Core
{
    /// Caches per-frame player, build-mode, equipment and tool-selection state for tool sessions.
    internal static class ToolRuntime
    {
        internal static Player LocalPlayer { get; private set; }
        internal static bool InBuildMode { get; private set; }
        internal static bool InfinityHammerEquipped { get; private set; }
        internal static bool TextInputBlocked { get; private set; }

        private static int _frame = -1;
        private static bool _selectionRead;
        private static bool _hasSelection;
        private static string _selectionName;

        internal static void BeginFrame()
        {
            EnsureFrame();
            LocalPlayer = Player.m_localPlayer;
            InBuildMode = LocalPlayer && LocalPlayer.InPlaceMode();
            // The right-hand item is read through reflection on Humanoid's m_rightItem field; a
            // missing field or a non-item value leaves the flag false.
            var right = LocalPlayer ? AccessTools.Field(typeof(Humanoid), "m_rightItem")
                ?.GetValue(LocalPlayer) as ItemDrop.ItemData : null;
            InfinityHammerEquipped = right?.m_customData != null && right.m_customData.ContainsKey(ToolInstaller.EquipmentKey);
            TextInputBlocked = ToolInput.IsTextInputBlocking();
        }

        internal static bool IsCurrentPlayer(Player player)
        {
            // Before BeginFrame has run, the live Player.m_localPlayer is compared instead of the
            // cached one.
            return player && player == (LocalPlayer ? LocalPlayer : Player.m_localPlayer);
        }

        internal static bool TryGetSelectedToolName(out string name)
        {
            EnsureFrame();
            // The bridge is queried at most once per frame; InvalidateToolSelection forces a
            // re-query within the same frame.
            if (!_selectionRead) {
                _selectionRead = true;
                _hasSelection = InfinityHammerBridge.TryGetActiveToolSelectionName(out _selectionName);
            }
            name = _selectionName;
            return _hasSelection;
        }

        internal static void InvalidateToolSelection()
        {
            _selectionRead = false;
            _hasSelection = false;
            _selectionName = null;
        }

        internal static void Reset()
        {
            // -1 makes the next EnsureFrame treat the current frame as new.
            _frame = -1;
            _selectionRead = false;
            _hasSelection = false;
            _selectionName = null;
            LocalPlayer = null;
            InBuildMode = false;
            InfinityHammerEquipped = false;
            TextInputBlocked = false;
        }

        private static void EnsureFrame()
        {
            int f = Time.frameCount;
            if (_frame == f) {
                return;
            }
            _frame = f;
            _selectionRead = false;
            _hasSelection = false;
            _selectionName = null;
            ToolInput.BeginFrame();
        }
    }
}
