/*
 * Connects this plugin to the separately loaded Infinity Hammer plugin purely through reflection,
 * so it needs no compile-time reference to it. Detection walks the BepInEx chainloader.
 * TryResolveApi looks up Infinity Hammer's selection, ghost and helper members once and caches
 * them in static fields, and the other methods read or drive that plugin's state through those
 * cached handles. The two suspend methods change Infinity Hammer configuration values and return
 * IDisposable objects that write the original value back, so callers must dispose them when their
 * tool finishes. Other helpers reach private Player members for the placement ghost, the build
 * raycast and the snap-point search. TryHandOffCopy turns "userId:id" object keys into live
 * network views and passes them to Infinity Hammer as one placement ghost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace CyriVex.Integration
{
    internal static class InfinityHammerBridge
    {
        /// <summary>
        /// Shown when Infinity Hammer is present but its members cannot be resolved, the
        /// ObjectSelection constructor yields null, or the hand-off throws; TryHandOffCopy also
        /// logs it.
        /// </summary>
        internal const string SoftFailUnavailableMessage =
            "[CyriVex] Infinity Hammer integration unavailable for this version.";

        /// <summary>
        /// Returned as the user message when TryDetect finds no Infinity Hammer plugin among the
        /// loaded plugins.
        /// </summary>
        internal const string SoftFailNotDetectedMessage =
            "[CyriVex] Infinity Hammer is not available right now. Retry the pick-up after its tool is active.";

        /// <summary>
        /// _apiResolved records that TryResolveApi has run and _apiAvailable records whether it
        /// succeeded. Together they let later calls skip reflection; a cached failure is retried
        /// only when a caller passes retryFailure.
        /// </summary>
        private static bool _apiResolved;
        private static bool _apiAvailable;
        /// <summary>
        /// Handles filled by TryResolveApi. _selectionGet is not part of its availability check, so
        /// callers test it for null separately.
        /// </summary>
        private static MethodInfo _hammerHelperInit;
        private static ConstructorInfo _objectSelectionMultiCtor;
        private static MethodInfo _selectionCreateGhost;
        private static MethodInfo _selectionClear;
        private static MethodInfo _selectionGet;
        private static MethodInfo _hammerSelectEmpty;
        /// <summary>
        /// Handles on private Player members, looked up lazily by the placement-ghost and snap-pair
        /// helpers and reused across calls.
        /// </summary>
        private static FieldInfo _playerPlacementGhost;
        private static FieldInfo _playerManualSnapPoint;
        private static MethodInfo _playerFindClosestSnapPoints;
        /// <summary>
        /// Caches for the tool selection's Tool field and the tool's Name member. Each is looked up
        /// again whenever the runtime type it came from differs, which the DeclaringType
        /// comparisons check.
        /// </summary>
        private static FieldInfo _toolSelectionToolField;
        private static PropertyInfo _toolNameProperty;
        private static FieldInfo _toolNameField;
        /// <summary>
        /// Configuration entry fields and their Value properties, re-resolved when the declaring
        /// type no longer matches. The restore classes read the Value handles at dispose time.
        /// </summary>
        private static FieldInfo _configurationEnabledEntry;
        private static PropertyInfo _configurationEnabledValue;
        private static FieldInfo _shapeKeyEntry;
        private static PropertyInfo _shapeKeyValue;
        /// <summary>
        /// Set once TryGetToolRadius has attempted the Scaling lookup. It is cleared only when
        /// Infinity Hammer was not detected, so that the lookup is tried again on a later call.
        /// </summary>
        private static bool _toolRadiusResolved;
        private static MethodInfo _scalingGetTool;
        private static PropertyInfo _scalingDataX;

        /// <summary>
        /// Temporarily clears Infinity Hammer's shapeKey shortcut. Returns true with a null
        /// restoration when Infinity Hammer isn't loaded, since there is nothing to suspend.
        /// Returns false when the Configuration type, the field or a readable and writable Value
        /// property can't be found, or when anything throws. On success the caller owns restoration
        /// and must dispose it to put the previous shortcut back.
        /// </summary>
        internal static bool TrySuspendShapeShortcut(out IDisposable restoration)
        {
            restoration = null;
            try
            {
                // The cast to UnityEngine.Object uses Unity's overloaded null check, so a
                // destroyed plugin instance counts as absent.
                if (!TryDetect(out var guid, out _) ||
                    !Chainloader.PluginInfos.TryGetValue(guid, out var info) ||
                    (UnityEngine.Object)info?.Instance == null)
                {
                    return true;
                }

                // Looks the type up in the plugin's own assembly; the false argument makes a
                // missing type return null instead of throwing.
                var type = info.Instance.GetType().Assembly.GetType("InfinityHammer.Configuration", false);
                if (type == null)
                {
                    return false;
                }

                // Reuse the cached field only if it was taken from this same Configuration type.
                if (_shapeKeyEntry == null || _shapeKeyEntry.DeclaringType != type)
                {
                    _shapeKeyEntry = type.GetField(
                        "shapeKey",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                object entry = _shapeKeyEntry?.GetValue(null);
                if (entry == null)
                {
                    return false;
                }
                // Value is looked up on the entry's runtime type, so the cached handle stays tied
                // to that type.
                if (_shapeKeyValue == null || _shapeKeyValue.DeclaringType != entry.GetType())
                {
                    _shapeKeyValue = entry.GetType().GetProperty(
                        "Value",
                        BindingFlags.Instance | BindingFlags.Public);
                }
                if (_shapeKeyValue == null || !_shapeKeyValue.CanRead || !_shapeKeyValue.CanWrite)
                {
                    return false;
                }

                // The original value is read before writing so the restoration object can put back
                // exactly what was there.
                object original = _shapeKeyValue.GetValue(entry, null);
                // Replaces the binding with a shortcut whose main key is KeyCode.None, leaving the
                // config entry itself in place.
                _shapeKeyValue.SetValue(
                    entry,
                    new BepInEx.Configuration.KeyboardShortcut(KeyCode.None),
                    null);
                restoration = new RestoreInfinityHammerShapeShortcut(entry, original);
                CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Suspended IH's Q shape shortcut while the repeater is active.");
                return true;
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogWarning(
                    "Could not suspend IH shape shortcut while Line Tool is active: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns off Infinity Hammer's configEnabled setting while a batch runs. Like
        /// TrySuspendShapeShortcut, it returns true with no restoration when the plugin isn't
        /// loaded, and false when the setting can't be reached or an exception occurs. If the
        /// setting is already false, nothing changes and restoration stays null, so callers need to
        /// dispose it only when it is non-null.
        /// </summary>
        internal static bool TrySuspendPlacementInterception(out IDisposable restoration)
        {
            restoration = null;
            try
            {
                if (!TryDetect(out var guid, out _) ||
                    !Chainloader.PluginInfos.TryGetValue(guid, out var info) ||
                    (UnityEngine.Object)info?.Instance == null)
                {
                    return true;
                }

                var type = info.Instance.GetType().Assembly.GetType("InfinityHammer.Configuration", false);
                if (type == null)
                {
                    return false;
                }

                if (_configurationEnabledEntry == null ||
                    _configurationEnabledEntry.DeclaringType != type)
                {
                    _configurationEnabledEntry = type.GetField(
                        "configEnabled",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                object entry = _configurationEnabledEntry?.GetValue(null);
                if (entry == null)
                {
                    return false;
                }
                if (_configurationEnabledValue == null ||
                    _configurationEnabledValue.DeclaringType != entry.GetType())
                {
                    _configurationEnabledValue = entry.GetType().GetProperty(
                        "Value",
                        BindingFlags.Instance | BindingFlags.Public);
                }
                if (_configurationEnabledValue == null ||
                    !_configurationEnabledValue.CanRead ||
                    !_configurationEnabledValue.CanWrite)
                {
                    return false;
                }

                // The unboxing cast expects the entry's Value to be a bool; any other type throws
                // and is handled by the catch below.
                bool original = (bool)_configurationEnabledValue.GetValue(entry, null);
                if (!original)
                {
                    return true;
                }

                // Only a setting that was true reaches this write, so the restoration always
                // writes true back.
                _configurationEnabledValue.SetValue(entry, false, null);
                restoration = new RestoreInfinityHammerPlacementInterception(entry, original);
                return true;
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogWarning(
                    "Could not suspend IH placement interception for Line Tool: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Scans the chainloader's loaded plugins and returns the first one that IsInfinityHammer
        /// accepts by GUID or name. Version falls back to an empty string when the metadata has
        /// none. An exception is logged and reported as false.
        /// </summary>
        internal static bool TryDetect(out string guid, out string version)
        {
            guid = null;
            version = null;
            try
            {
                foreach (var pair in Chainloader.PluginInfos)
                {
                    var info = pair.Value;
                    if (info?.Metadata == null)
                    {
                        continue;
                    }
                    // Null GUID or name becomes empty, so IsInfinityHammer never compares against
                    // null.
                    string candidateGuid = info.Metadata.GUID ?? string.Empty;
                    string candidateName = info.Metadata.Name ?? string.Empty;
                    if (!IsInfinityHammer(candidateGuid, candidateName))
                    {
                        continue;
                    }
                    guid = candidateGuid;
                    version = info.Metadata.Version != null
                        ? info.Metadata.Version.ToString()
                        : string.Empty;
                    return true;
                }
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogWarning(
                    $"Infinity Hammer detect failed: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Returns BepInEx's configuration folder, or null if reading Paths.ConfigPath throws. It
        /// does not check whether Infinity Hammer is present.
        /// </summary>
        internal static string FindConfigDirectory()
        {
            try
            {
                return Paths.ConfigPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the active tool's name when Infinity Hammer's current selection is a
        /// ToolSelection. The chain is Selection.Get(), then the selection's public Tool field,
        /// then the tool's Name, tried first as a property and then as a field. Returns true only
        /// for a non-empty name; other selection kinds, nulls and exceptions give false.
        /// </summary>
        internal static bool TryGetActiveToolSelectionName(out string toolName)
        {
            toolName = null;
            // Uses the cached resolve result without a retry, so an earlier API failure keeps this
            // returning false.
            if (!TryDetect(out _, out _) || !TryResolveApi() || _selectionGet == null)
            {
                return false;
            }

            try
            {
                object selection = _selectionGet.Invoke(null, null);
                if (selection == null)
                {
                    return false;
                }
                var selectionType = selection.GetType();
                // Matching by simple type name avoids a reference to the ToolSelection type; any
                // other selection kind is treated as not a tool.
                if (selectionType.Name != "ToolSelection")
                {
                    return false;
                }
                if (_toolSelectionToolField == null ||
                    _toolSelectionToolField.DeclaringType != selectionType)
                {
                    _toolSelectionToolField = selectionType.GetField(
                        "Tool",
                        BindingFlags.Instance | BindingFlags.Public);
                }
                if (_toolSelectionToolField == null)
                {
                    return false;
                }

                object tool = _toolSelectionToolField.GetValue(selection);
                if (tool == null)
                {
                    return false;
                }
                var toolType = tool.GetType();
                if (_toolNameProperty == null || _toolNameProperty.DeclaringType != toolType)
                {
                    _toolNameProperty = toolType.GetProperty(
                        "Name",
                        BindingFlags.Instance | BindingFlags.Public);
                }
                if (_toolNameProperty != null)
                {
                    toolName = _toolNameProperty.GetValue(tool, null) as string;
                }
                else
                {
                    if (_toolNameField == null || _toolNameField.DeclaringType != toolType)
                    {
                        _toolNameField = toolType.GetField(
                            "Name",
                            BindingFlags.Instance | BindingFlags.Public);
                    }
                    if (_toolNameField != null)
                    {
                        toolName = _toolNameField.GetValue(tool) as string;
                    }
                }
                return !string.IsNullOrEmpty(toolName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the piece offered by the active tool selection, but only when the tool's name
        /// equals expectedToolName ignoring case. For example, a tool named "Terrain" with expected
        /// "terrain" matches and GetSelectedPiece() is called; a null or non-Piece result returns
        /// false.
        /// </summary>
        internal static bool TryGetActiveToolSelectionPiece(string expectedToolName, out Piece piece)
        {
            piece = null;
            // TryGetActiveToolSelectionName has already run TryResolveApi, which is why
            // _selectionGet can be used directly once this check passes.
            if (!TryGetActiveToolSelectionName(out string toolName) ||
                !string.Equals(toolName, expectedToolName, StringComparison.OrdinalIgnoreCase) ||
                _selectionGet == null)
            {
                return false;
            }

            try
            {
                // The selection is fetched again rather than reused. GetSelectedPiece is looked up
                // on every call and must take exactly no parameters.
                object selection = _selectionGet.Invoke(null, null);
                MethodInfo getSelectedPiece = selection?.GetType().GetMethod(
                    "GetSelectedPiece",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    Type.EmptyTypes,
                    null);
                piece = getSelectedPiece?.Invoke(selection, null) as Piece;
                return piece != null;
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogDebug(
                    "Could not get Infinity Hammer's active tool piece: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gives the prefab name of the piece Infinity Hammer currently has selected, retrying a
        /// failed API resolve first. It prefers the prefab registered in ZNetScene under the
        /// piece's ZDO prefab hash, and otherwise falls back to the name of the piece's own game
        /// object.
        /// </summary>
        internal static bool TryGetSelectedBuildPrefabId(out string prefabId)
        {
            prefabId = null;
            if (!TryDetect(out _, out _) ||
                !TryResolveApi(retryFailure: true) ||
                _selectionGet == null)
            {
                return false;
            }

            try
            {
                object selection = _selectionGet.Invoke(null, null);
                if (selection == null)
                {
                    return false;
                }

                MethodInfo getSelectedPiece = selection.GetType().GetMethod(
                    "GetSelectedPiece",
                    BindingFlags.Public | BindingFlags.Instance);
                Piece piece = getSelectedPiece != null
                    ? getSelectedPiece.Invoke(selection, null) as Piece
                    : null;
                // Unity's bool conversion rejects a destroyed piece as well as null.
                if (!(bool)piece)
                {
                    return false;
                }

                ZNetView view = piece.GetComponent<ZNetView>();
                if (!(bool)view)
                {
                    return false;
                }

                ZDO zdo = view.GetZDO();
                // The ZNetScene lookup needs both a ZDO and a live scene. If either is absent, or
                // the hash maps to no prefab, the fallback below is used.
                GameObject prefab = zdo != null && (bool)ZNetScene.instance
                    ? ZNetScene.instance.GetPrefab(zdo.GetPrefab())
                    : null;
                prefabId = (bool)prefab
                    ? Utils.GetPrefabName(prefab)
                    : Utils.GetPrefabName(view.gameObject);
                // A name made only of whitespace counts as failure.
                return !string.IsNullOrWhiteSpace(prefabId);
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogDebug(
                    "Could not capture IH selected prefab: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Calls Infinity Hammer's Selection.Clear(). Returns false when the plugin or the API is
        /// unavailable, without retrying a cached failure, or when the call throws.
        /// </summary>
        internal static bool TryClearActiveSelection()
        {
            if (!TryDetect(out _, out _) || !TryResolveApi() || _selectionClear == null)
            {
                return false;
            }
            try
            {
                _selectionClear.Invoke(null, null);
                return true;
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogWarning(
                    $"Infinity Hammer Selection.Clear failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// True only when the player has a non-null m_placementGhost.
        /// </summary>
        internal static bool HasActivePlacementGhost(Player player)
        {
            return TryGetPlacementGhost(player, out var ghost) && ghost != null;
        }

        /// <summary>
        /// Reads the player's private m_placementGhost through a cached FieldInfo. The lookup
        /// repeats on each call until the field is found, and every call returns false while it is
        /// missing.
        /// </summary>
        internal static bool TryGetPlacementGhost(Player player, out GameObject ghost)
        {
            ghost = null;
            if (player == null)
            {
                return false;
            }

            try
            {
                if (_playerPlacementGhost == null)
                {
                    _playerPlacementGhost = typeof(Player).GetField(
                        "m_placementGhost",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (_playerPlacementGhost == null)
                {
                    return false;
                }

                // The as cast turns a value that is not a GameObject into null, which is reported
                // as no ghost.
                ghost = _playerPlacementGhost.GetValue(player) as GameObject;
                return ghost != null;
            }
            catch
            {
                ghost = null;
                return false;
            }
        }

        /// <summary>
        /// Reads Infinity Hammer's current tool scale X as a radius. After detection succeeds, the
        /// first call resolves Scaling.Get(bool) and the X property of its return type. Get is
        /// called with true, and the result must be positive and finite, so 0, a negative value,
        /// NaN or infinity give false.
        /// </summary>
        internal static bool TryGetToolRadius(out float radius)
        {
            radius = 0f;
            try
            {
                if (!_toolRadiusResolved)
                {
                    _toolRadiusResolved = true;
                    if (!TryDetect(out var guid, out _) ||
                        !Chainloader.PluginInfos.TryGetValue(guid, out var info) ||
                        (UnityEngine.Object)info?.Instance == null)
                    {
                        // Not detected yet: clear the flag so a later call repeats the lookup.
                        _toolRadiusResolved = false;
                        return false;
                    }
                    var scaling = info.Instance.GetType().Assembly.GetType(
                        "InfinityHammer.Scaling",
                        false);
                    _scalingGetTool = scaling?.GetMethod(
                        "Get",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new[] { typeof(bool) },
                        null);
                    // X is looked up on Get's declared return type, not on the runtime object it
                    // returns.
                    _scalingDataX = _scalingGetTool?.ReturnType.GetProperty(
                        "X",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (_scalingDataX == null)
                    {
                        CyriVexPlugin.ModLogger?.LogWarning(
                            "Infinity Hammer Scaling API not found; Scatter Props preview is unavailable.");
                    }
                }
                if (_scalingGetTool == null || _scalingDataX == null)
                {
                    return false;
                }
                object data = _scalingGetTool.Invoke(null, new object[] { true });
                if (data == null)
                {
                    return false;
                }
                // The unboxing cast requires X to be a float; any other type throws and is handled
                // below.
                radius = (float)_scalingDataX.GetValue(data, null);
                return radius > 0f && !float.IsNaN(radius) && !float.IsInfinity(radius);
            }
            catch (Exception ex)
            {
                // With the handles dropped and _toolRadiusResolved still set, later calls stop at
                // the null check above and return false.
                _scalingGetTool = null;
                _scalingDataX = null;
                CyriVexPlugin.ModLogger?.LogWarning(
                    "Could not read Infinity Hammer tool radius: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the player's private PieceRayTest and reports the hit point, its normal and whether
        /// the hit was terrain. Defaults are a zero point, an up normal and terrain set to false.
        /// It has no try/catch, so a reflection exception reaches the caller.
        /// </summary>
        internal static bool TryGetBuildSurface(
            Player player,
            out Vector3 point,
            out Vector3 normal,
            out bool terrain)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            terrain = false;
            if (!player)
            {
                return false;
            }

            // The method is looked up on every call rather than cached.
            var pieceRayTest = typeof(Player).GetMethod(
                "PieceRayTest",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (pieceRayTest == null)
            {
                return false;
            }

            // After Invoke, slots 0 to 4 hold the out values and the last slot passes false. Slot
            // 0 is read as the point, slot 1 as the normal and slot 3 as the hit heightmap.
            object[] args = new object[] { null, null, null, null, null, false };
            bool hit = (bool)pieceRayTest.Invoke(player, args);
            if (!hit)
            {
                return false;
            }

            point = (Vector3)args[0];
            terrain = args[3] is Heightmap heightmap && heightmap != null;
            // Terrain hits always report straight up as the normal, whatever slot 1 holds.
            normal = terrain ? Vector3.up : (Vector3)args[1];
            return true;
        }

        /// <summary>
        /// Asks the player's FindClosestSnapPoints to pair a snap point on ghostTransform with one
        /// in the world, using manualSnapPoint as the player's chosen snap index for the duration
        /// of the call. The source is whichever returned transform is a child of the ghost, and the
        /// target is the other one. Returns true only if both are set.
        /// </summary>
        internal static bool TryFindSnapPair(
            Player player,
            Transform ghostTransform,
            int manualSnapPoint,
            out Transform sourceSnapPoint,
            out Transform targetSnapPoint)
        {
            sourceSnapPoint = null;
            targetSnapPoint = null;
            if (!player || !ghostTransform)
            {
                return false;
            }

            try
            {
                Type playerType = typeof(Player);
                if (_playerManualSnapPoint == null || _playerManualSnapPoint.DeclaringType != playerType)
                {
                    _playerManualSnapPoint = playerType.GetField(
                        "m_manualSnapPoint",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }

                if (_playerFindClosestSnapPoints == null ||
                    _playerFindClosestSnapPoints.DeclaringType != playerType)
                {
                    _playerFindClosestSnapPoints = playerType.GetMethod(
                        "FindClosestSnapPoints",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                if (_playerManualSnapPoint == null || _playerFindClosestSnapPoints == null)
                {
                    return false;
                }

                // The previous manual snap value is saved so the finally block can restore it
                // whether the search succeeds, fails or throws.
                object previous = _playerManualSnapPoint.GetValue(player);
                try
                {
                    _playerManualSnapPoint.SetValue(player, manualSnapPoint);
                    // Arguments are the ghost, 0.5, two out slots that receive the snap
                    // transforms, and a new piece list; slots 2 and 3 are read back after Invoke.
                    object[] args = new object[] { ghostTransform, 0.5f, null, null, new List<Piece>() };
                    bool found = (bool)_playerFindClosestSnapPoints.Invoke(player, args);
                    if (!found)
                    {
                        return false;
                    }

                    Transform first = args[2] as Transform;
                    Transform second = args[3] as Transform;
                    // The order of the two returned points is not relied on; the ghost's child is
                    // taken as the source. If neither belongs to the ghost, both outputs stay null
                    // and the result is false.
                    if (first && first.IsChildOf(ghostTransform))
                    {
                        sourceSnapPoint = first;
                        targetSnapPoint = second;
                    }
                    else if (second && second.IsChildOf(ghostTransform))
                    {
                        sourceSnapPoint = second;
                        targetSnapPoint = first;
                    }
                    return sourceSnapPoint && targetSnapPoint;
                }
                finally
                {
                    _playerManualSnapPoint.SetValue(player, previous);
                }
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogDebug(
                    "[Line Tool] Native snap search unavailable: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hands a set of world objects, named by "userId:id" keys, to Infinity Hammer as one
        /// placement ghost. The steps run in order: detect the plugin, resolve the API with a
        /// retry, turn keys into live views, call HammerHelper.Init, build an ObjectSelection from
        /// the views, create its ghost with Selection.CreateGhost, then call Hammer.SelectEmpty.
        /// Any failure sets userMessage for display and returns false. Even on success, droppedKeys
        /// lists the keys that no longer map to a loaded object.
        /// </summary>
        internal static bool TryHandOffCopy(
            IReadOnlyCollection<string> effectiveKeys,
            out List<ZNetView> resolvedViews,
            out List<string> droppedKeys,
            out string userMessage)
        {
            resolvedViews = new List<ZNetView>();
            droppedKeys = new List<string>();
            userMessage = null;

            if (!TryDetect(out _, out _))
            {
                userMessage = SoftFailNotDetectedMessage;
                CyriVexPlugin.ModLogger?.LogWarning(SoftFailNotDetectedMessage);
                return false;
            }
            if (!TryResolveApi(retryFailure: true))
            {
                userMessage = SoftFailUnavailableMessage;
                CyriVexPlugin.ModLogger?.LogWarning(SoftFailUnavailableMessage);
                return false;
            }

            // Some keys may drop out here; the hand-off continues as long as at least one view
            // resolved.
            ResolveLiveViews(effectiveKeys, resolvedViews, droppedKeys);
            if (resolvedViews.Count == 0)
            {
                userMessage = "[CyriVex] No live objects left to hand off.";
                CyriVexPlugin.ModLogger?.LogWarning(userMessage);
                return false;
            }

            try
            {
                var initParams = _hammerHelperInit.GetParameters();
                // HammerHelper.Init may have been found with a single string parameter or with
                // none; the empty string fills that parameter when it exists.
                object[] initArgs = initParams.Length == 0 ? null : new object[] { string.Empty };
                _hammerHelperInit.Invoke(null, initArgs);

                // The constructor receives the view list and false; any further parameters get
                // null.
                object[] ctorArgs = BuildMultiCtorArgs(resolvedViews);
                object objectSelection = _objectSelectionMultiCtor.Invoke(ctorArgs);
                if (objectSelection == null)
                {
                    userMessage = SoftFailUnavailableMessage;
                    CyriVexPlugin.ModLogger?.LogWarning(SoftFailUnavailableMessage);
                    return false;
                }

                GameObject ghost = _selectionCreateGhost.Invoke(null, new[] { objectSelection }) as GameObject;
                if (ghost == null)
                {
                    userMessage = "[CyriVex] Infinity Hammer did not create a placement ghost. Restore Hammer placement mode and retry.";
                    CyriVexPlugin.ModLogger?.LogWarning(userMessage);
                    return false;
                }

                _hammerSelectEmpty.Invoke(null, null);

                // Example: three keys where one object is unloaded log "Handed off 2 object(s) to
                // Infinity Hammer placement ghost (dropped 1 unloaded)."
                CyriVexPlugin.ModLogger?.LogInfo(
                    $"[CyriVex] Handed off {resolvedViews.Count} object(s) to Infinity Hammer placement ghost" +
                    (droppedKeys.Count > 0 ? $" (dropped {droppedKeys.Count} unloaded)." : "."));
                return true;
            }
            catch (TargetInvocationException ex)
            {
                var inner = ex.InnerException ?? ex;
                userMessage = SoftFailUnavailableMessage;
                CyriVexPlugin.ModLogger?.LogWarning(SoftFailUnavailableMessage);
                CyriVexPlugin.ModLogger?.LogWarning($"Infinity Hammer hand-off failed: {inner.Message}");
                return false;
            }
            catch (Exception ex)
            {
                userMessage = SoftFailUnavailableMessage;
                CyriVexPlugin.ModLogger?.LogWarning(SoftFailUnavailableMessage);
                CyriVexPlugin.ModLogger?.LogWarning($"Infinity Hammer hand-off failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Turns each key into a live ZNetView in input order, adding failures to droppedKeys. Both
        /// lists are cleared first, so callers can reuse them across calls. With no ZNetScene,
        /// every key is dropped. Duplicate keys are resolved separately and are not merged.
        /// </summary>
        internal static void ResolveLiveViews(
            IReadOnlyCollection<string> effectiveKeys,
            List<ZNetView> resolvedViews,
            List<string> droppedKeys)
        {
            resolvedViews.Clear();
            droppedKeys.Clear();
            if (effectiveKeys == null || effectiveKeys.Count == 0)
            {
                return;
            }

            var scene = ZNetScene.instance;
            if (scene == null)
            {
                droppedKeys.AddRange(effectiveKeys);
                return;
            }

            foreach (string key in effectiveKeys)
            {
                if (TryResolveView(scene, key, out var view))
                {
                    resolvedViews.Add(view);
                }
                else
                {
                    droppedKeys.Add(key);
                }
            }
        }

        /// <summary>
        /// Parses a "userId:id" key into a ZDOID, splitting at the first colon. For "123:45" the
        /// colon is at index 3, giving user 123 and id 45. A key that starts or ends with the
        /// colon, such as ":45" or "123:", fails, as do a negative id and any part outside the
        /// range of long or uint.
        /// </summary>
        internal static bool TryParseZdoid(string key, out ZDOID zdoid)
        {
            zdoid = ZDOID.None;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            int colon = key.IndexOf(':');
            if (colon <= 0 || colon >= key.Length - 1)
            {
                return false;
            }
            if (!long.TryParse(key.Substring(0, colon), out long userId))
            {
                return false;
            }
            if (!uint.TryParse(key.Substring(colon + 1), out uint id))
            {
                return false;
            }
            zdoid = new ZDOID(userId, id);
            return true;
        }

        /// <summary>
        /// Accepts a key only when it parses to a non-None ZDOID, the scene has an instance for it,
        /// and that instance has a valid ZNetView with a ZDO. Objects carrying a Player component
        /// are rejected, so players are never handed off.
        /// </summary>
        private static bool TryResolveView(ZNetScene scene, string key, out ZNetView view)
        {
            view = null;
            if (!TryParseZdoid(key, out ZDOID zdoid) || zdoid.IsNone())
            {
                return false;
            }
            GameObject go = scene.FindInstance(zdoid);
            if (go == null)
            {
                return false;
            }
            view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                view = null;
                return false;
            }
            if (view.GetComponent<Player>() != null)
            {
                view = null;
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                view = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the constructor arguments by position: the views go in slot 0 and false in slot 1.
        /// FindMultiObjectSelectionCtor only picks constructors whose first two parameters take a
        /// ZNetView enumerable and a bool.
        /// </summary>
        private static object[] BuildMultiCtorArgs(List<ZNetView> views)
        {
            var ps = _objectSelectionMultiCtor.GetParameters();
            object[] args = new object[ps.Length];
            args[0] = views;
            args[1] = false;
            for (int i = 2; i < ps.Length; i++)
            {
                args[i] = null;
            }
            return args;
        }

        /// <summary>
        /// Resolves and caches the Infinity Hammer members used by the hand-off and selection
        /// helpers. A cached success is returned at once. A cached failure is also returned unless
        /// retryFailure is true, in which case the whole lookup runs again. The flags are set to
        /// resolved-but-unavailable before the lookup, so any early return or exception leaves a
        /// cached failure.
        /// </summary>
        private static bool TryResolveApi(bool retryFailure = false)
        {
            if (_apiResolved)
            {
                if (_apiAvailable || !retryFailure)
                {
                    return _apiAvailable;
                }
                _apiResolved = false;
            }
            _apiResolved = true;
            _apiAvailable = false;

            try
            {
                // The assembly is found among the loaded assemblies by simple name, separately
                // from the chainloader check that callers make.
                var asm = FindLoadedAssembly("InfinityHammer");
                if (asm == null)
                {
                    CyriVexPlugin.ModLogger?.LogWarning("Infinity Hammer assembly not loaded.");
                    return false;
                }

                var hammerHelper = asm.GetType("InfinityHammer.HammerHelper", false);
                var objectSelection = asm.GetType("InfinityHammer.ObjectSelection", false);
                var selection = asm.GetType("InfinityHammer.Selection", false);
                var hammer = asm.GetType("InfinityHammer.Hammer", false);
                var baseSelection = asm.GetType("InfinityHammer.BaseSelection", false);

                // If any one of the five types is missing, the whole resolve fails.
                if (hammerHelper == null || objectSelection == null || selection == null || hammer == null || baseSelection == null)
                {
                    CyriVexPlugin.ModLogger?.LogWarning("Infinity Hammer Path 1 types missing (ObjectSelection/Selection/Hammer).");
                    return false;
                }

                _hammerHelperInit = FindHammerHelperInit(hammerHelper);
                _selectionCreateGhost = selection.GetMethod(
                    "CreateGhost",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { baseSelection },
                    null);
                _selectionClear = selection.GetMethod(
                    "Clear",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                _selectionGet = selection.GetMethod(
                    "Get",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                _hammerSelectEmpty = hammer.GetMethod(
                    "SelectEmpty",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                _objectSelectionMultiCtor = FindMultiObjectSelectionCtor(objectSelection);

                // Every member that is still null is listed in a single warning before the resolve
                // is reported as failed.
                if (_hammerHelperInit == null ||
                    _selectionCreateGhost == null ||
                    _selectionClear == null ||
                    _hammerSelectEmpty == null ||
                    _objectSelectionMultiCtor == null)
                {
                    var missing = new List<string>();
                    if (_hammerHelperInit == null) { missing.Add("HammerHelper.Init()"); }
                    if (_selectionCreateGhost == null) { missing.Add("Selection.CreateGhost(BaseSelection)"); }
                    if (_selectionClear == null) { missing.Add("Selection.Clear()"); }
                    if (_hammerSelectEmpty == null) { missing.Add("Hammer.SelectEmpty()"); }
                    if (_objectSelectionMultiCtor == null) { missing.Add("ObjectSelection multi-object constructor"); }
                    CyriVexPlugin.ModLogger?.LogWarning(
                        $"Infinity Hammer API members missing: {string.Join(", ", missing)}.");
                    return false;
                }

                _apiAvailable = true;
                _apiResolved = true;
                return true;
            }
            catch (Exception ex)
            {
                CyriVexPlugin.ModLogger?.LogWarning(
                    $"Infinity Hammer API resolve failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Prefers Init(string) and falls back to a parameterless Init; TryHandOffCopy adapts its
        /// arguments to whichever one is found.
        /// </summary>
        private static MethodInfo FindHammerHelperInit(Type hammerHelper)
        {
            var withDefaultParam = hammerHelper.GetMethod(
                "Init",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string) },
                null);
            if (withDefaultParam != null)
            {
                return withDefaultParam;
            }
            return hammerHelper.GetMethod(
                "Init",
                BindingFlags.Public | BindingFlags.Static,
                null,
                Type.EmptyTypes,
                null);
        }

        /// <summary>
        /// Picks the first public constructor whose second parameter is bool and whose first
        /// parameter is either exactly IEnumerable&lt;ZNetView&gt; or a type that implements it.
        /// Constructors with fewer than two parameters are skipped, and the first match in the
        /// order GetConstructors returns wins.
        /// </summary>
        private static ConstructorInfo FindMultiObjectSelectionCtor(Type objectSelection)
        {
            var ctors = objectSelection.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            for (int ci = 0; ci < ctors.Length; ci++)
            {
                var parameters = ctors[ci].GetParameters();
                if (parameters.Length < 2 || parameters[1].ParameterType != typeof(bool))
                {
                    continue;
                }
                var firstType = parameters[0].ParameterType;
                if (firstType == typeof(IEnumerable<ZNetView>) ||
                    (firstType.IsGenericType &&
                     firstType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                     firstType.GetGenericArguments()[0] == typeof(ZNetView)))
                {
                    return ctors[ci];
                }
                if (typeof(IEnumerable<ZNetView>).IsAssignableFrom(firstType) &&
                    firstType != typeof(ZNetView))
                {
                    return ctors[ci];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name matches, ignoring case. A GetName
        /// failure on one assembly is swallowed so the scan continues.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    var an = assemblies[i].GetName();
                    if (string.Equals(an.Name, simpleName, StringComparison.OrdinalIgnoreCase))
                    {
                        return assemblies[i];
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// A match on either the GUID or the display name, each compared ignoring case, is enough.
        /// </summary>
        private static bool IsInfinityHammer(string pluginGuid, string name)
        {
            return string.Equals(pluginGuid, "infinity_hammer", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Infinity Hammer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the saved shapeKey value back when disposed. The write goes through the shared
        /// _shapeKeyValue handle as it stands at dispose time, and nothing is written if that
        /// handle is null. Errors are logged, not thrown.
        /// </summary>
        private sealed class RestoreInfinityHammerShapeShortcut : IDisposable
        {
            private readonly object _entry;
            private readonly object _value;
            private bool _disposed;

            internal RestoreInfinityHammerShapeShortcut(object entry, object value)
            {
                _entry = entry;
                _value = value;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                // The flag is set before the write, so a second Dispose does not try again even if
                // the first restore failed.
                _disposed = true;
                try
                {
                    InfinityHammerBridge._shapeKeyValue?.SetValue(_entry, _value, null);
                }
                catch (Exception ex)
                {
                    CyriVexPlugin.ModLogger?.LogError(
                        "Could not restore IH shape shortcut after Line Tool: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same pattern for configEnabled: the first Dispose writes the saved bool back through
        /// _configurationEnabledValue and logs any failure; later calls do nothing.
        /// </summary>
        private sealed class RestoreInfinityHammerPlacementInterception : IDisposable
        {
            private readonly object _entry;
            private readonly bool _value;
            private bool _disposed;

            internal RestoreInfinityHammerPlacementInterception(object entry, bool value)
            {
                _entry = entry;
                _value = value;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                try
                {
                    InfinityHammerBridge._configurationEnabledValue?.SetValue(_entry, _value, null);
                }
                catch (Exception ex)
                {
                    CyriVexPlugin.ModLogger?.LogError(
                        "Could not restore IH placement interception after Line Tool batch: " + ex.Message);
                }
            }
        }
    }
}
