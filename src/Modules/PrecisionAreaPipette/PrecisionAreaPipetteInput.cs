/*
 * Samples one frame of area pipette input. Sample reads every configured key into an immutable
 * FrameInput snapshot along with an aim point, and returns an all-false default while text input
 * is blocked. The aim point comes from the hovered piece's own colliders first. Failing that, it
 * comes from a camera-forward raycast that uses the player's placement mask, read by reflection,
 * and skips hits on the local player or on rigidbodies. The key helpers read each binding from
 * PluginConfig, use a hard-coded default when the entry is null, and treat KeyCode.None as
 * disabled. Dismantle and permanent delete share one removal key and are told apart by modifiers
 * that exclude each other.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CyriVex.Config;
using CyriVex.Core;
using UnityEngine;

namespace CyriVex.Modules.PrecisionAreaPipette;

internal static class PrecisionAreaPipetteInput
{
    /// <summary>
    /// Reflection handle to the player's private placement ray mask. It is null if the field is not
    /// found, and then TryGetAimPoint keeps its default mask.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? PlaceRayMaskField =
        AccessTools.Field(typeof(Player), "m_placeRayMask");
    /// <summary>
    /// Shared buffer for the hovered piece's colliders. It is cleared before each fill and reused
    /// on every call, so nothing is allocated per frame.
    /// </summary>
    private static readonly List<Collider> ColliderBuffer = new(16);

    /// <summary>
    /// Distance limit, in world units, for both the per-collider raycasts and the physics raycast.
    /// </summary>
    private const float MaxRayDistance = 80f;
    /// <summary>Preallocated raycast buffer; grows when the mask matches more than it can hold.</summary>
    private static RaycastHit[] HitBuffer = new RaycastHit[64];

    /// <summary>
    /// Snapshot of one frame's input. default(FrameInput) means nothing pressed and no aim point,
    /// which is what Sample returns while text input is blocked.
    /// </summary>
    internal readonly struct FrameInput
    {
        internal readonly bool SetCornerDown;
        internal readonly bool CancelDown;
        internal readonly bool PickUpDown;
        internal readonly bool ResetCornersDown;
        internal readonly bool ResetRefinementDown;
        /// <summary>
        /// When HasAimPoint is false, AimPoint is Vector3.zero and should not be used.
        /// </summary>
        internal readonly bool HasAimPoint;
        internal readonly Vector3 AimPoint;

        internal FrameInput(
            bool setCornerDown,
            bool cancelDown,
            bool pickUpDown,
            bool resetCornersDown,
            bool resetRefinementDown,
            bool hasAimPoint,
            Vector3 aimPoint)
        {
            SetCornerDown = setCornerDown;
            CancelDown = cancelDown;
            PickUpDown = pickUpDown;
            ResetCornersDown = resetCornersDown;
            ResetRefinementDown = resetRefinementDown;
            HasAimPoint = hasAimPoint;
            AimPoint = aimPoint;
        }
    }

    internal static FrameInput Sample()
    {
        // While a text field has focus, every key read is skipped, so typing cannot trigger tool
        // actions.
        if (ToolRuntime.TextInputBlocked)
        {
            return default;
        }

        bool setCorner = WasSetCornerDown();
        // Each optional binding uses the default shown here when its config entry is null, e.g.
        // Escape for cancel and Home for resetting corners.
        bool cancel = WasConfiguredKeyDown(PluginConfig.CancelKey, KeyCode.Escape);
        bool pickUp = WasPickUpDown();
        bool resetCorners = WasConfiguredKeyDown(PluginConfig.ResetCornersKey, KeyCode.Home);
        bool resetRefinement = WasConfiguredKeyDown(PluginConfig.ResetRefinementKey, KeyCode.Backspace);
        // The out value is filled even on failure (Vector3.zero), so the aim point can be passed
        // on unconditionally alongside its flag.
        bool aimOk = TryGetAimPoint(out Vector3 aim);
        return new FrameInput(setCorner, cancel, pickUp, resetCorners, resetRefinement, aimOk, aim);
    }

    /// <summary>
    /// Prefers the hovered piece's own colliders, then falls back to a raycast with the
    /// player's placement mask, skipping the player and rigidbodies.
    /// </summary>
    internal static bool TryGetAimPoint(out Vector3 worldPoint)
    {
        worldPoint = Vector3.zero;
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }

        if (GameCamera.instance == null)
        {
            return false;
        }

        // The ray starts at the camera and follows its view direction, so the aim tracks the
        // crosshair rather than the character.
        var t = GameCamera.instance.transform;
        var ray = new Ray(t.position, t.forward);

        /* 1) Prefer the exact piece collider the player is aiming at. */
        var piece = player.GetHoveringPiece();
        // A hovered piece that sits in the local player's own hierarchy is ignored here and falls
        // through to the mask raycast.
        if (piece != null && !IsOwnedByLocalPlayer(piece.gameObject, player))
        {
            ColliderBuffer.Clear();
            piece.GetComponentsInChildren(ColliderBuffer);
            var found = false;
            var best = default(RaycastHit);
            for (var i = 0; i < ColliderBuffer.Count; i++)
            {
                var c = ColliderBuffer[i];
                if (c == null || !c.enabled)
                {
                    continue;
                }

                // Collider.Raycast tests only this collider, so geometry in front of the piece
                // cannot block the hit.
                if (!c.Raycast(ray, out var hit, MaxRayDistance))
                {
                    continue;
                }

                // Keeps the nearest hit across all the piece's colliders; e.g. hits at 5.2 and 3.7
                // give 3.7.
                if (!found || hit.distance < best.distance)
                {
                    best = hit;
                    found = true;
                }
            }

            if (found)
            {
                worldPoint = best.point;
                return true;
            }

            /* Fallback: hovering piece root when none of its colliders was hit. */
            worldPoint = piece.transform.position;
            return true;
        }

        /* 2) Fall back to the player's placement ray mask. */
        int mask = -5;
        if (PlaceRayMaskField != null)
        {
            try
            {
                var v = PlaceRayMaskField.GetValue(player);
                // A zero mask would hit nothing, so it is not adopted.
                if (v is int mi && mi != 0)
                {
                    mask = mi;
                }
            }
            catch
            {
            }
        }

        // RaycastNonAlloc returns at most the buffer length, so a full buffer may have dropped
        // hits. The buffer then doubles and the cast repeats, e.g. 64 hits lead to a retry with
        // 128 slots. The larger buffer is kept for later frames.
        int hitCount = Physics.RaycastNonAlloc(ray, HitBuffer, MaxRayDistance, mask);
        while (hitCount == HitBuffer.Length)
        {
            HitBuffer = new RaycastHit[HitBuffer.Length * 2];
            hitCount = Physics.RaycastNonAlloc(ray, HitBuffer, MaxRayDistance, mask);
        }

        if (hitCount == 0)
        {
            return false;
        }

        /* Sort without allocating (no LINQ) by distance. */
        Array.Sort(HitBuffer, 0, hitCount, RaycastHitDistanceComparer.Instance);

        // Hits are now ordered nearest first, so the first hit that passes the filters is the
        // closest valid surface.
        for (int i = 0; i < hitCount; i++)
        {
            var hit = HitBuffer[i];
            if (hit.collider == null)
            {
                continue;
            }

            if (IsOwnedByLocalPlayer(hit.collider.gameObject, player))
            {
                continue;
            }

            // Colliders attached to a rigidbody are skipped, so only surfaces without a rigidbody
            // can become the aim point.
            if (hit.collider.attachedRigidbody != null)
            {
                continue;
            }

            worldPoint = hit.point;
            return true;
        }

        // Every hit was filtered out, and worldPoint stays Vector3.zero.
        return false;
    }

    /// <summary>
    /// Orders hits by ascending distance. The single static instance avoids allocating a comparer
    /// for each sort.
    /// </summary>
    private sealed class RaycastHitDistanceComparer : IComparer<RaycastHit>
    {
        internal static readonly RaycastHitDistanceComparer Instance = new();
        public int Compare(RaycastHit left, RaycastHit right)
        {
            return left.distance.CompareTo(right.distance);
        }
    }

    /// <summary>
    /// Returns true when go, or any of its ancestors, is the player's transform or carries a
    /// Character component that is this player.
    /// </summary>
    private static bool IsOwnedByLocalPlayer(GameObject go, Player player)
    {
        if (go == null || player == null)
        {
            return false;
        }

        /* Walk parents only; do NOT use GetComponentInParent<Player>() on placement-mask hits. */
        Transform? t = go.transform;
        var playerTransform = player.transform;
        while (t != null)
        {
            if (t == playerTransform)
            {
                return true;
            }

            var c = t.GetComponent<Character>();
            if (c != null && c == player)
            {
                return true;
            }

            t = t.parent;
        }

        return false;
    }

    /// <summary>
    /// With the default Mouse0 binding, a press counts from ToolInput's mouse check or from the
    /// game's Attack button; any other key is a plain key-down.
    /// </summary>
    internal static bool WasSetCornerDown()
    {
        var key = PluginConfig.SetCornerKey != null
            ? PluginConfig.SetCornerKey.Value
            : KeyCode.Mouse0;
        // A binding of None disables corner setting entirely.
        if (key == KeyCode.None)
        {
            return false;
        }

        if (key == KeyCode.Mouse0)
        {
            /* Virtual mouse fallback then backend. */
            if (ToolInput.WasMouseButtonDown(0))
            {
                return true;
            }

            return WasAttackButtonDown();
        }

        return ToolInput.WasKeyDown(key);
    }

    /// <summary>
    /// Unlike the other bindings, the refine modifier has no default; a null entry disables it.
    /// </summary>
    internal static bool WasRefineModifierHeld()
    {
        var mod = PluginConfig.RefineModifierKey != null
            ? PluginConfig.RefineModifierKey.Value
            : KeyCode.None;
        if (mod == KeyCode.None)
        {
            return false;
        }

        if (ToolInput.WasKeyHeld(mod))
        {
            return true;
        }

        /* Accept the mirrored Left/Right Alt key. */
        if (mod == KeyCode.LeftAlt)
        {
            return ToolInput.WasKeyHeld(KeyCode.RightAlt);
        }

        // A RightAlt binding likewise accepts LeftAlt; any other modifier must match exactly.
        return mod == KeyCode.RightAlt && ToolInput.WasKeyHeld(KeyCode.LeftAlt);
    }

    /// <summary>
    /// WasBoundKeyOrMouseDown accepts either a keyboard key or a mouse button as the binding.
    /// </summary>
    internal static bool WasAddPieceDown()
    {
        var key = PluginConfig.AddPieceKey != null
            ? PluginConfig.AddPieceKey.Value
            : KeyCode.Mouse0;
        return ToolInput.WasBoundKeyOrMouseDown(key);
    }

    internal static bool WasExcludePieceDown()
    {
        var key = PluginConfig.ExcludePieceKey != null
            ? PluginConfig.ExcludePieceKey.Value
            : KeyCode.Mouse2;
        return ToolInput.WasBoundKeyOrMouseDown(key);
    }

    /// <summary>
    /// Used for cancel and the two reset keys. The fallback applies only when the entry is null,
    /// not when it is set to None.
    /// </summary>
    private static bool WasConfiguredKeyDown(ConfigEntry<KeyCode>? entry, KeyCode fallback)
    {
        var key = entry != null ? entry.Value : fallback;
        return ToolInput.WasKeyDown(key);
    }

    /// <summary>
    /// Fires only when the removal key is pressed this frame, the dismantle modifier is held and
    /// the permanent-delete modifier is not held. With the defaults, Ctrl+Delete dismantles and
    /// Ctrl+Shift+Delete does nothing.
    /// </summary>
    internal static bool WasDismantleSelectionDown()
    {
        var key = PluginConfig.SelectionRemovalKey != null
            ? PluginConfig.SelectionRemovalKey.Value
            : KeyCode.Delete;
        var mod = PluginConfig.DismantleModifierKey != null
            ? PluginConfig.DismantleModifierKey.Value
            : KeyCode.LeftControl;
        // Unbinding either the key or its modifier disables dismantling.
        if (key == KeyCode.None || mod == KeyCode.None)
        {
            return false;
        }

        if (!ToolInput.WasKeyDown(key))
        {
            return false;
        }

        if (!ToolInput.WasModifierHeld(mod))
        {
            return false;
        }

        /* If both modifiers are held, neither removal action fires. */
        var permMod = PluginConfig.PermanentDeleteModifierKey != null
            ? PluginConfig.PermanentDeleteModifierKey.Value
            : KeyCode.LeftShift;
        if (permMod != KeyCode.None && ToolInput.WasModifierHeld(permMod))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Mirror of WasDismantleSelectionDown. With the defaults, Shift+Delete deletes permanently,
    /// and holding Ctrl as well cancels it.
    /// </summary>
    internal static bool WasPermanentDeleteSelectionDown()
    {
        var key = PluginConfig.SelectionRemovalKey != null
            ? PluginConfig.SelectionRemovalKey.Value
            : KeyCode.Delete;
        var mod = PluginConfig.PermanentDeleteModifierKey != null
            ? PluginConfig.PermanentDeleteModifierKey.Value
            : KeyCode.LeftShift;
        if (key == KeyCode.None || mod == KeyCode.None)
        {
            return false;
        }

        if (!ToolInput.WasKeyDown(key))
        {
            return false;
        }

        if (!ToolInput.WasModifierHeld(mod))
        {
            return false;
        }

        var dismantleMod = PluginConfig.DismantleModifierKey != null
            ? PluginConfig.DismantleModifierKey.Value
            : KeyCode.LeftControl;
        if (dismantleMod != KeyCode.None && ToolInput.WasModifierHeld(dismantleMod))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Defaults to Shift+Mouse2. A modifier bound to None means the key alone is enough.
    /// </summary>
    private static bool WasPickUpDown()
    {
        var key = PluginConfig.PickUpKey != null ? PluginConfig.PickUpKey.Value : KeyCode.Mouse2;
        if (key == KeyCode.None)
        {
            return false;
        }

        var mod = PluginConfig.PickUpModifierKey != null
            ? PluginConfig.PickUpModifierKey.Value
            : KeyCode.LeftShift;
        if (mod != KeyCode.None && !WasPickUpModifierHeld(mod))
        {
            return false;
        }

        return ToolInput.WasBoundKeyOrMouseDown(key);
    }

    private static bool WasPickUpModifierHeld(KeyCode mod)
    {
        if (!ToolInput.WasModifierHeld(mod))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reading the Attack button can throw before game input is ready. The exception is swallowed
    /// and the raw left mouse button decides instead.
    /// </summary>
    private static bool WasAttackButtonDown()
    {
        try
        {
            if (ToolInput.WasButtonDown("Attack"))
            {
                return true;
            }
        }
        catch
        {
            /* Input not ready. */
        }

        return ToolInput.WasMouseButtonDown(0);
    }

    /// <summary>
    /// Held-state counterpart of WasSetCornerDown: the Attack button first, then the left mouse
    /// button, or the bound key when it is not Mouse0.
    /// </summary>
    internal static bool IsPrimaryCornerHeld()
    {
        var key = PluginConfig.SetCornerKey != null
            ? PluginConfig.SetCornerKey.Value
            : KeyCode.Mouse0;
        if (key == KeyCode.None)
        {
            return false;
        }

        if (key == KeyCode.Mouse0)
        {
            try
            {
                if (ToolInput.WasButtonHeld("Attack"))
                {
                    return true;
                }
            }
            catch
            {
            }

            return ToolInput.WasMouseButtonHeld(0);
        }

        return ToolInput.WasKeyHeld(key);
    }
}
