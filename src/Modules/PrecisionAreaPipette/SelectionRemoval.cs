/*
 * Removes every keyed object in a selection, either by dismantling it through the piece's own
 * checks or by deleting it permanently. Each key is resolved to a root object, first through the
 * supplied map and then by parsing it as a ZDO id and looking it up in the scene. Empty keys,
 * unresolved keys and refused removals all count as skipped. In dry-run mode nothing is removed,
 * and each resolved key is only logged and counted. Otherwise, when the undo bridge is available,
 * the whole pass becomes one undo action, and each successful removal adds its ZDO to it.
 */
using System;
using System.Collections.Generic;
using CyriVex.Config;
using CyriVex.Integration;
using UnityEngine;

namespace CyriVex.Modules.PrecisionAreaPipette;

internal static class SelectionRemoval
{
    internal enum RemovalKind
    {
        DismantleRefunds,
        PermanentDelete
    }

    /// <summary>
    /// requested counts successes (or would-be removals in a dry run). For example, 5 keys with 1
    /// unresolved and 1 refused by a ward give requested 3 and skipped 2, and the method returns
    /// true.
    /// </summary>
    internal static bool TryRemoveEffectiveSelection(
        IReadOnlyCollection<string> keys,
        IReadOnlyDictionary<string, GameObject>? keyToRoot,
        RemovalKind kind,
        out int requested,
        out int skipped,
        out string summary)
    {
        requested = 0;
        skipped = 0;
        summary = string.Empty;
        if (keys == null || keys.Count == 0)
        {
            summary = "nothing selected";

            return false;
        }

        bool dryRun = PluginConfig.IsDryRunSelection();
        // A dry run never opens an undo action.
        bool wrapUndo = WorldEditUndoBridge.IsAvailable && !dryRun;
        if (wrapUndo)
        {
            WorldEditUndoBridge.BeginAction();
        }

        // The finally block closes the undo action even if a removal throws partway through the
        // loop.
        try
        {
            foreach (var key in keys)
            {
                if (string.IsNullOrEmpty(key))
                {
                    skipped++;
                    continue;
                }

                GameObject? root = null;
                if (keyToRoot != null)
                {
                    keyToRoot.TryGetValue(key, out root);
                }

                if (root == null)
                {
                    TryResolveRoot(key, out root);
                }

                if (root == null)
                {
                    skipped++;
                    LogVerbose($"Removal skip missing root: {key}");
                    continue;
                }

                var znv = root.GetComponent<ZNetView>();
                var zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;

                // Dry-run counting skips every removal check, so it can report more than a real
                // run would remove.
                if (dryRun)
                {
                    requested++;
                    LogVerbose($"DryRun would {(kind == RemovalKind.DismantleRefunds ? "dismantle" : "delete")}: {root.name}");
                    continue;
                }

                bool ok;
                string error;
                if (kind == RemovalKind.DismantleRefunds)
                {
                    ok = TryDismantle(root, out error);
                }
                else
                {
                    ok = TryPermanentDelete(root, out error);
                }

                if (ok)
                {
                    requested++;
                    // Only a removal that went through gets an undo entry, from the ZDO taken
                    // before it. Objects without a valid ZDO get none.
                    if (wrapUndo && zdo != null)
                    {
                        WorldEditUndoBridge.AddRemoveAction(zdo);
                    }
                }
                else
                {
                    skipped++;
                    CyriVexPlugin.ModLogger?.LogInfo(
                        $"[CyriVex] Removal skip {root.name}: {error}");
                }
            }
        }
        finally
        {
            if (wrapUndo)
            {
                WorldEditUndoBridge.EndAction();
            }
        }

        var kindLabel = kind == RemovalKind.DismantleRefunds ? "Dismantle" : "Delete";
        // E.g. "Delete requested 3 (skipped 2); undo available"; the undo suffix appears only when
        // something was removed.
        summary = dryRun
            ? $"Dry-run {kindLabel.ToLowerInvariant()} {requested} (skipped {skipped})"
            : $"{kindLabel} requested {requested} (skipped {skipped})" + (wrapUndo && requested > 0 ? "; undo available" : string.Empty);

        return requested > 0;
    }

    /// <summary>
    /// Dismantle requires, in this order, a Piece, a local player, ward access, the piece's own
    /// removal permission and a WearNTear. Any IRemoved component is notified before
    /// WearNTear.Remove(false) is called.
    /// </summary>
    private static bool TryDismantle(GameObject go, out string error)
    {
        error = string.Empty;
        var piece = go.GetComponent<Piece>();
        if (piece == null)
        {
            error = "no Piece";

            return false;
        }

        var player = Player.m_localPlayer;
        if (player == null)
        {
            error = "no player";

            return false;
        }

        var position = go.transform.position;
        /* Ward permission first, then the piece's own removal checks. */
        if (!PrivateArea.CheckAccess(position, 0f, true, false))
        {
            error = "ward denied";

            return false;
        }

        // Both the m_canBeRemoved field and the CanBeRemoved() check must allow removal.
        if (!piece.m_canBeRemoved || !piece.CanBeRemoved())
        {
            error = "Piece.CanBeRemoved=false";

            return false;
        }

        var wnt = go.GetComponent<WearNTear>();
        if (wnt == null)
        {
            error = "no WearNTear";

            return false;
        }

        var removed = go.GetComponent<IRemoved>();
        removed?.OnRemoved();

        wnt.Remove(false);

        return true;
    }

    /// <summary>
    /// Permanent delete checks ward access first and refuses portals and ward objects. It allows
    /// objects with no Piece, and it skips the player and CanBeRemoved() checks. It looks for a
    /// WearNTear on the root first, then on its children, and calls Remove(true).
    /// </summary>
    private static bool TryPermanentDelete(GameObject go, out string error)
    {
        error = string.Empty;
        var position = go.transform.position;
        if (!PrivateArea.CheckAccess(position, 0f, true, false))
        {
            error = "ward denied";

            return false;
        }

        if (go.GetComponent<TeleportWorld>() != null)
        {
            error = "portal";

            return false;
        }

        if (go.GetComponent<PrivateArea>() != null)
        {
            error = "ward object";

            return false;
        }

        var piece = go.GetComponent<Piece>();
        if (piece != null && !piece.m_canBeRemoved)
        {
            error = "m_canBeRemoved=false";

            return false;
        }

        var wnt = go.GetComponent<WearNTear>();
        if (wnt == null)
        {
            wnt = go.GetComponentInChildren<WearNTear>();
        }

        if (wnt != null)
        {
            wnt.Remove(true);

            return true;
        }

        error = "no WearNTear";

        return false;
    }

    /// <summary>
    /// The key is parsed as a ZDO id through InfinityHammerBridge; an unparsable key or a None id
    /// resolves to nothing.
    /// </summary>
    private static bool TryResolveRoot(string key, out GameObject? root)
    {
        root = null;
        var zns = ZNetScene.instance;
        if (zns == null)
        {
            return false;
        }

        if (!InfinityHammerBridge.TryParseZdoid(key, out var zdoid) || zdoid.IsNone())
        {
            return false;
        }

        root = zns.FindInstance(zdoid);
        return root != null;
    }

    /// <summary>
    /// Writes only when verbose logging is enabled; refusals of real removals are always logged by
    /// the caller.
    /// </summary>
    private static void LogVerbose(string message)
    {
        if (PluginConfig.IsVerboseLogging())
        {
            CyriVexPlugin.ModLogger?.LogInfo($"[CyriVex] {message}");
        }
    }
}
