/*
 * Runs the Line Tool and Shape Tool placement sessions for IH's managed placement tools. Each Tick
 * reads input while such a tool is selected in build mode: it collects waypoints or a shape center
 * in _points, applies wheel, snap and mode keys, and calls UpdatePreview, which regenerates the
 * _placements list and draws an outline and piece ghosts from it. GenerateLayout turns points into
 * placements, sending Path mode through GeneratePathPreview (edge-chain profiles to
 * EdgeChainSolver) and shapes through outline, grid and concentric generators followed by
 * AdjustPlacement. BuildAndPlace regenerates that layout and spawns one piece per placement inside
 * an undo action, queueing delayed checks of what appeared. A wall-tracing mode chains placed
 * pieces into a course and installs offset rows beside or on top of it as the path. All generators
 * share the locked start placement, its anchor pair, the rotation step counters and the height
 * rule in ApplySurfaceHeightMode.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using CyriVex.Config;
using CyriVex.Core;
using CyriVex.Integration;
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    /// <summary>
    /// This tool deliberately lives entirely within the IH/Jotunn placement command path.
    /// </summary>
    internal sealed class PieceRepeaterController : IToolSession
    {
        /// <summary>
        /// Which layout the session builds. Path is the Line Tool's waypoint route; Circle, Square
        /// and Rectangle are Shape Tool shapes, cycled by Q in that order, and for each of them the
        /// first click is the center while the aim sets the size.
        /// </summary>
        private enum PieceRepeaterMode
        {
            Path = 0,
            Circle = 1,
            Square = 2,
            Rectangle = 3
        }

        private enum ShapeFillMode
        {
            /// <summary>
            /// Pieces only along the boundary of the shape.
            /// </summary>
            Outline = 0,
            /// <summary>Regular square grid covering the whole shape (grid infill).</summary>
            Grid = 1,
            /// <summary>Rings stepped inward plus a filled core (concentric infill).</summary>
            Concentric = 2
        }

        /// <summary>
        /// One piece instance created by BuildAndPlace together with the pose it was requested at.
        /// VerifyRecentPlacements reads these once VerifyAfter has passed, logs whether the
        /// instance still exists and how far it drifted, then drops the record; nothing else
        /// consumes them.
        /// </summary>
        private sealed class PlacementVerification
        {
            internal GameObject Instance;
            internal string PrefabId;
            internal Vector3 RequestedPosition;
            internal Quaternion RequestedRotation;
            /// <summary>
            /// Unscaled time at which the check becomes due, set to two seconds after the placement
            /// request.
            /// </summary>
            internal float VerifyAfter;
        }

        /// <summary>
        /// Session identifier reported to the tool session coordinator through
        /// IToolSession.SessionId.
        /// </summary>
        private const string SessionKey = "line-tool";
        /// <summary>
        /// Upper bound on pieces in one batch. Generators stop adding at or just past it,
        /// concentric generators raise _shapeLayoutOverLimit instead, downward fill is skipped when
        /// it would pass it, and BuildAndPlace refuses any layout larger than it.
        /// </summary>
        private const int MaximumPlacements = 2048;
        /// <summary>
        /// Cap on the number of ghost objects shown by UpdatePieceGhosts, independent of how many
        /// placements were generated.
        /// </summary>
        private const int MaximumPreviewDots = 2048;
        /// <summary>
        /// Floor, in metres, for concentric ring spacing and for the spacing handed to
        /// EdgeChainSolver.
        /// </summary>
        private const float MinimumSpacing = 0.1f;

        /// <summary>Maximum terrain rise (m) between adjacent snap points; higher values imply a wall rather than ground.</summary>
        private const float MaximumTerrainSampleDelta = 8f;
        /// <summary>Maximum depth (m) the optional downward fill may expand through, to guard against unloaded terrain.</summary>
        private const float MaximumDownwardFillDepth = 64f;
        /// <summary>
        /// Metres added or removed per Shift+wheel notch from the concentric ring spacing of
        /// squares and rectangles.
        /// </summary>
        private const float ShapeRingSpacingWheelStep = 0.1f;
        /// <summary>
        /// Separator written before the live metrics in the Shape Tool piece's description.
        /// RefreshShapeToolCard cuts the description at its first occurrence, so each refresh
        /// replaces the metrics instead of appending another copy.
        /// </summary>
        private const string ShapeDescriptionMarker = "\nCurrent shape: ";
        /// <summary>
        /// Yaw per wheel step; sixteen steps make a full turn, which is why _rotationSteps is
        /// wrapped to 0-15.
        /// </summary>
        private const float RotationStepDegrees = 22.5f;

        /// <summary>
        /// The controller most recently constructed. Static members such as IsActive, Instance and
        /// CaptureAndActivate all go through it, and Shutdown clears it only while it still refers
        /// to the object being shut down.
        /// </summary>
        private static PieceRepeaterController _instance;
        /// <summary>
        /// Last ring-cover line written to the debug log, so an unchanged cover is not logged again
        /// on every preview refresh.
        /// </summary>
        private string _lastRingCoverLog;
        /// <summary>
        /// Prefab name that is repeated; set by sampling or from IH's selected build prefab on
        /// activation, and null until then, in which case clicks only prompt for a sample.
        /// </summary>
        private string _prefabId;
        private PieceRepeaterMode _mode;
        private ShapeFillMode _shapeFillMode;
        /// <summary>
        /// Stored as a delta over the prefab's base ring spacing rather than as an absolute value,
        /// so the base can follow the prefab; sampling resets it to 0.
        /// </summary>
        private float _shapeRingSpacingAdjustment;
        /// <summary>
        /// Raised by the concentric generators when the piece count would exceed MaximumPlacements;
        /// BuildAndPlace then refuses to place and the tool card shows the limit instead of a
        /// count.
        /// </summary>
        private bool _shapeLayoutOverLimit;
        /// <summary>
        /// The tool piece whose description was last rewritten and the metrics text written to it,
        /// compared in RefreshShapeToolCard to skip redundant rewrites.
        /// </summary>
        private Piece _shapeDescriptionPiece;
        private string _shapeDescriptionValue;
        /// <summary>
        /// The first Path piece, solved once on the first click (snapped or surface placed) and
        /// published unchanged as placement 0; later waypoints only re-aim it through
        /// UpdateLockedStartForDirection.
        /// </summary>
        private bool _hasLockedStartPlacement;
        private Placement _lockedStartPlacement;
        /// <summary>
        /// Anchor pair that ties the locked start to the world: _lockedStartAnchorWorld is where
        /// the piece must keep touching and _lockedStartAnchorLocal the same point in the piece's
        /// own space. The snap flag is true when the pair came from an IH snap pair rather than
        /// from the centre offset.
        /// </summary>
        private bool _hasLockedStartAnchor;
        private bool _lockedStartAnchorIsSnap;
        private Vector3 _lockedStartAnchorWorld;
        private Vector3 _lockedStartAnchorLocal;
        private bool _active;
        private bool _shapeToolMode;
        /// <summary>
        /// Set on the first suspended frame (holstered, or Shape Tool with the piece menu open) so
        /// the suspend work runs once, and cleared on the first frame back so the resume work also
        /// runs once.
        /// </summary>
        private bool _suspendedWhileHolstered;
        private bool _suspendedForPieceMenu;
        private KeyHintConfig _keyHints;
        /// <summary>
        /// While true, waypoint clicks are ignored until the waypoint key is seen released. Set
        /// whenever the previous click may still be held: activation, panel or editor closing,
        /// mode, fill or tool changes, and cancelled shapes.
        /// </summary>
        private bool _awaitPrimaryRelease;
        /// <summary>
        /// Metres added to the profile spacing, kept between -5 and 5 and rounded to 0.1 by SetGap;
        /// negative values overlap pieces.
        /// </summary>
        private float _gapMeters;
        /// <summary>
        /// Wheel yaw in 22.5 degree steps. _rotationStepsAtStart holds its value at the first Path
        /// click, so later wheel turns act as a delta from the locked start rather than re-rotating
        /// it.
        /// </summary>
        private int _rotationSteps;
        private int _rotationStepsAtStart;
        /// <summary>
        /// Last aim point from the precision pipette; meaningful only while _hasAim is true.
        /// </summary>
        private Vector3 _aim;
        /// <summary>
        /// World yaw of the sampled object, the base yaw of every initial placement and of
        /// Vertical-axis profiles.
        /// </summary>
        private float _sampledYaw;
        /// <summary>
        /// Disposing this handle restores IH's shape shortcut, which stays suspended only while the
        /// session is visible.
        /// </summary>
        private IDisposable _restoreIhShapeShortcut;
        private bool _hasAim;
        private GameObject _previewRoot;
        private LineRenderer _outlineLine;
        private Material _previewMaterial;
        private Material _pieceGhostMaterial;
        private string _pieceGhostPrefabId;
        /// <summary>
        /// Hidden copy of the prefab reduced to Piece, Transform and Collider components, used to
        /// query snap points and collider bounds; rebuilt by EnsureSnapProbe when _prefabId
        /// changes.
        /// </summary>
        private GameObject _snapProbeContainer;
        private GameObject _snapProbe;
        private string _snapProbePrefabId;
        /// <summary>
        /// State for throttling the verbose PathTrace log and for the edge-chain pivot statistics.
        /// </summary>
        private string _lastPathDiagnosticKey;
        private Vector3 _lastPathDiagnosticAim;
        private float _lastPathCenterDeviation;
        private int _lastPathCenterPivotCount;
        private int _lastPathInsidePivotCount;
        private float _lastPathInsideEdgeErrorMax;

        private readonly PieceRepeaterSettingsPanel _settingsPanel;
        private readonly PieceRepeaterOffsetEditor _offsetEditor;

        /// <summary>
        /// Distance in metres within which two traced piece ends count as joined; also the lower
        /// bound of the tolerance when both trace ends are chosen.
        /// </summary>
        private const float TraceJoinTolerance = 0.35f;
        /// <summary>
        /// Only pieces within this many metres of the first wall piece are gathered for the course.
        /// </summary>
        private const float TraceSearchRadius = 128f;
        private const int TraceMaxPieces = 256;
        /// <summary>
        /// Metres per Shift+wheel notch when nudging a traced row sideways.
        /// </summary>
        private const float TraceOffsetStep = 0.1f;
        /// <summary>
        /// Direction change in degrees passed to LineTrace.Tile as its corner threshold.
        /// </summary>
        private const float TraceCornerDegrees = 3f;
        private bool _traceActive;
        /// <summary>
        /// _traceOffset is the current distance of the outermost row from the wall course;
        /// _traceFirstOffset is the distance of the first row, which TraceNextRow steps from.
        /// </summary>
        private float _traceOffset;
        private float _traceFirstOffset;
        /// <summary>
        /// Copy of the last row placed by BuildAndPlace. While set, RebuildTraceRows offsets new
        /// rows outward from it instead of from the wall, so further batches continue from what was
        /// already built.
        /// </summary>
        private List<Vector3> _traceAnchor;
        /// <summary>
        /// One row width: twice the row piece's half size across its repeat axis, at least 0.1 m.
        /// </summary>
        private float _traceRowStep;
        /// <summary>
        /// _traceOnTop is true when the wall's top face was aimed at; _traceRowY is the centreline
        /// height every traced row is flattened to.
        /// </summary>
        private bool _traceOnTop;
        private float _traceRowY;
        private string _traceWallPrefab;
        /// <summary>
        /// Wall piece under the crosshair when the settings panel opened, with its hit point and
        /// normal, for TraceCapturedWall.
        /// </summary>
        private Piece _traceTarget;
        /// <summary>
        /// First end of a two-press trace with its hit point and normal; kept after a failed trace
        /// so only the end needs aiming again.
        /// </summary>
        private Piece _tracePendingStart;
        private Vector3 _tracePendingPoint;
        private bool _traceLastOk;
        private Vector3 _traceAimPoint;
        /// <summary>
        /// Length of the camera ray used to find an aimed wall piece.
        /// </summary>
        private const float TraceAimDistance = 60f;
        /// <summary>
        /// Hit normals with an absolute y below this are treated as a wall face; y at or above it
        /// means the top of the wall.
        /// </summary>
        private const float TraceSideFaceMaxNormalY = 0.7f;

        string IToolSession.SessionId => SessionKey;

        bool IToolSession.IsSessionActive => _active;

        void IToolSession.StopSession(string reason)
        {
            Deactivate(reason);
        }

        /// <summary>
        /// Tells the coordinator which vanilla actions to swallow for the local player while
        /// active. Remove is swallowed only for a middle-mouse sample in build mode with a managed
        /// placement tool selected, so sampling does not also delete the hovered piece. Once the
        /// session owns input, the default action, Attack and Interact are swallowed so clicks
        /// become waypoints rather than swings or interactions; any other action is left to the
        /// game.
        /// </summary>
        bool IToolSession.ShouldSuppressPlayerAction(ToolPlayerAction action, Player player)
        {
            if (player != Player.m_localPlayer || !IsActive)
            {
                return false;
            }

            if (action == ToolPlayerAction.Remove)
            {
                bool placementTool = ToolRuntime.TryGetSelectedToolName(out string toolName)
                    && ToolInstaller.IsManagedPlacementToolName(toolName);
                // Only the Mouse2 sample binding competes with vanilla removal; any other sample
                // key leaves Remove untouched, and so does focused text input.
                bool suppress = placementTool && ToolRuntime.InBuildMode && !ToolRuntime.TextInputBlocked
                    && PluginConfig.PieceRepeaterSampleKey.Value == KeyCode.Mouse2
                    && (ToolInput.WasMouseButtonDown(2) || ToolInput.WasMouseButtonHeld(2));
                if (suppress)
                {
                    CyriVexPlugin.ModLogger?.LogInfo(
                        "[PlacementInput] Suppressed vanilla RemovePiece for placement-tool MMB sample; frame="
                        + Time.frameCount + " IHtool='" + toolName + "'.");
                }
                return suppress;
            }

            if (!OwnsPlayerInput)
            {
                return false;
            }

            return action == default(ToolPlayerAction)
                || action == ToolPlayerAction.Attack
                || action == ToolPlayerAction.Interact;
        }

        internal static bool IsActive => _instance != null && _instance._active;

        private string ToolDisplayName => _shapeToolMode ? "Shape Tool" : "Line Tool";

        private bool AnarchyModeActive => !_shapeToolMode && PluginConfig.PieceRepeaterAnarchyMode.Value;

        private static string PlaceChordLabel
            => PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterPlaceModifier.Value) + "+"
               + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterWaypointKey.Value);

        /// <summary>
        /// Stricter than IsActive: a holstered session stays active but stops owning input until
        /// build mode and the hammer return.
        /// </summary>
        internal static bool OwnsPlayerInput
            => IsActive && Player.m_localPlayer && ToolRuntime.InBuildMode && ToolRuntime.InfinityHammerEquipped;

        internal static PieceRepeaterController Instance => _instance;

        /// <summary>
        /// Drops the registered hint set so that EnsureKeyHints builds a new one, with the current
        /// bindings, on the next Tick.
        /// </summary>
        internal static void RefreshKeyHints()
        {
            if (_instance?._keyHints == null)
            {
                return;
            }

            KeyHintManager.Instance.RemoveKeyHint(_instance._keyHints);
            _instance._keyHints = null;
        }

        /// <summary>
        /// Decides whether a held middle click belongs to this tool. When the tool is inactive but
        /// a managed placement tool is selected, it activates the session on the spot, so the very
        /// first middle click can both start the tool and be claimed by it; in every other case the
        /// click is left to the game.
        /// </summary>
        internal static bool OwnsMiddleClick(Player player)
        {
            if (!player || player != Player.m_localPlayer)
            {
                return false;
            }
            if (PluginConfig.PieceRepeaterSampleKey.Value != KeyCode.Mouse2)
            {
                return false;
            }
            if (ToolRuntime.TextInputBlocked || !ToolInput.WasMouseButtonHeld(2))
            {
                return false;
            }
            // Already running: claim the click only while the session owns input.
            if (IsActive)
            {
                return OwnsPlayerInput;
            }
            if (!ToolRuntime.TryGetSelectedToolName(out string toolName)
                || !ToolInstaller.IsManagedPlacementToolName(toolName))
            {
                return false;
            }

            // Activation can still be refused by the coordinator, so the answer is read back from
            // IsActive.
            CaptureAndActivate();
            return IsActive;
        }

        internal static bool ShouldSuppressPauseMenu => false;

        /// <summary>
        /// Handles the settings hotkey once per frame and returns true when the press was consumed,
        /// which makes Tick stop for that frame. With the offset modifier held it toggles the
        /// offset editor; otherwise it closes whichever overlay is open (editor first) or opens the
        /// settings panel. Opening needs owned input and no focused text field.
        /// </summary>
        private bool HandleSettingsHotkey()
        {
            if (!_active || !Player.m_localPlayer)
            {
                return false;
            }

            // Escape is never treated as the hotkey, because Tick reserves it for ending the
            // session.
            KeyCode hotkey = PluginConfig.PieceRepeaterSettingsHotkey.Value;
            if (hotkey == KeyCode.None || hotkey == KeyCode.Escape || !ToolInput.WasKeyDown(hotkey))
            {
                return false;
            }

            // The same key press may be seen by more than one caller in a frame; handle it once.
            if (_lastSettingsHotkeyFrame == Time.frameCount)
            {
                return true;
            }
            _lastSettingsHotkeyFrame = Time.frameCount;

            KeyCode offsetModifier = PluginConfig.PieceRepeaterOffsetEditorModifier.Value;
            if (offsetModifier != KeyCode.None && ToolInput.WasModifierHeld(offsetModifier))
            {
                if (_offsetEditor.IsOpen)
                {
                    _offsetEditor.Close(true);
                    return true;
                }
                // With the settings panel open, the modifier chord neither opens the editor over
                // it nor consumes the key.
                if (_settingsPanel.IsOpen)
                {
                    return false;
                }
                if (!OwnsPlayerInput || ToolRuntime.TextInputBlocked)
                {
                    return false;
                }
                _offsetEditor.Open(_prefabId);
                return _offsetEditor.IsOpen;
            }

            // Without the modifier, the hotkey first closes any open overlay, editor before panel.
            if (_offsetEditor.IsOpen)
            {
                _offsetEditor.Close(true);
                return true;
            }
            if (_settingsPanel.IsOpen)
            {
                _settingsPanel.Close(true);
                return true;
            }
            if (!OwnsPlayerInput)
            {
                return false;
            }
            if (ToolRuntime.TextInputBlocked)
            {
                return false;
            }

            // The wall under the crosshair is captured before the panel opens and covers the view;
            // the panel's trace button later uses it through TraceCapturedWall.
            CaptureTraceTarget();
            _settingsPanel.Open();
            return _settingsPanel.IsOpen;
        }

        internal static bool TryConsumeSettingsHotkey()
        {
            return _instance != null && _instance.HandleSettingsHotkey();
        }

        /// <summary>
        /// Committed points. In Path mode these are the waypoints (or the outermost traced row),
        /// with index 0 kept at the locked start's centre; in shape modes only index 0, the center,
        /// is used.
        /// </summary>
        private readonly List<Vector3> _points = new List<Vector3>();
        /// <summary>
        /// The current layout, rebuilt from scratch by every UpdatePreview. BuildAndPlace
        /// regenerates it from the committed points before spawning, so a path places only
        /// committed waypoints and never the preview's virtual one.
        /// </summary>
        private readonly List<Placement> _placements = new List<Placement>();
        private readonly List<PlacementVerification> _placementVerifications =
            new List<PlacementVerification>();
        private readonly List<Vector3> _outline = new List<Vector3>();
        // Per-placement height offset (m) for the concentric circle: 0 for a full-size
        // outline tangent ring, ~-6.2cm for the voxel-packed inner rings.
        private readonly List<float> _placementLayerBias = new List<float>();
        // Concrete concentric-circle rings, cached by repeat distance so the dial
        // readout and eventual placement never solve the voxel cover independently.
        private readonly List<RingPiece> _ringCoverPieces = new List<RingPiece>();
        /// <summary>
        /// Ring count from the last ring cover, or -1 when the current layout built none; read only
        /// by the tool card.
        /// </summary>
        private int _circleRingCount = -1;
        /// <summary>
        /// Reused buffer for downward non-allocating raycasts; only the first 64 hits of a cast are
        /// seen.
        /// </summary>
        private readonly RaycastHit[] _surfaceRayHits = new RaycastHit[64];
        /// <summary>
        /// Starts far in the past so the first card refresh is never held back by the six-frame
        /// limit.
        /// </summary>
        private int _shapeDescriptionLastRefreshFrame = -100;
        /// <summary>
        /// Chosen snap point of the piece: -1 means automatic snapping, 0..n-1 selects that snap
        /// point.
        /// </summary>
        private int _snapPointIndex = -1;
        private int _lastSettingsHotkeyFrame = -1;
        private readonly List<GameObject> _pieceGhosts = new List<GameObject>();
        private int _lastPathDiagnosticPointCount = -1;
        /// <summary>
        /// Last catalog revision applied to the preview; -1 makes the first comparison refresh
        /// once.
        /// </summary>
        private int _catalogRevision = -1;
        // Tracing state: a wall sampled during this session, and the row seen from above.
        private readonly List<Vector3> _traceBase = new List<Vector3>();
        /// <summary>
        /// +1 or -1: which side of the traced course rows are offset to, as returned by
        /// LineTrace.SideOf.
        /// </summary>
        private int _traceSide = 1;
        /// <summary>
        /// Initialised far in the past so the first row-count wheel step always passes the 0.3
        /// second debounce.
        /// </summary>
        private float _lastTraceRowStepTime = -10f;
        private readonly List<List<Vector3>> _traceRows
            = new List<List<Vector3>>();
        /// <summary>
        /// Number of rows stepped out by TraceNextRow; reset to 1 by each new trace.
        /// </summary>
        private int _traceRowCount = 1;
        // Normal of the piece face the tracing aim landed on, for flipping across which side the wall face is on.
        private Vector3 _tracePendingNormal = Vector3.up;
        private Vector3 _traceAimNormal = Vector3.up;

        /// <summary>
        /// Registers itself as the static instance, replacing any earlier one, and creates the
        /// settings panel and offset editor, which call back into this controller.
        /// </summary>
        internal PieceRepeaterController()
        {
            _instance = this;
            _settingsPanel = new PieceRepeaterSettingsPanel(this);
            _offsetEditor = new PieceRepeaterOffsetEditor(this);
        }

        internal string SelectedPrefabId
            => _prefabId;
        /// <summary>
        /// Called by the offset editor as values change: the locked start is re-derived from the
        /// edited profile offsets before the preview is redrawn, so the start piece moves with
        /// them.
        /// </summary>
        internal void RefreshOffsetPreview()
        {
            RefreshLockedStartForCurrentProfile();
            UpdatePreview();
        }
        /// <summary>
        /// Like RefreshOffsetPreview, and also swallows the click that closed the editor.
        /// </summary>
        internal void OffsetEditorClosed()
        {
            _awaitPrimaryRelease = true;
            RefreshLockedStartForCurrentProfile();
            UpdatePreview();
        }

        /// <summary>
        /// Applies IH catalog edits immediately, even when they change a prefab
        /// other than the currently selected, largest, or latest-edited profile.
        /// </summary>
        private void RefreshPreviewForCatalogChanges()
        {
            // Catalog edits bump a global revision counter; comparing it on each Tick makes any
            // edit, to any prefab, re-solve the locked start and redraw exactly once.
            int revision = PrefabPlacementMetadata.CatalogRevision;
            if (_catalogRevision == revision)
            {
                return;
            }

            _catalogRevision = revision;
            RefreshLockedStartForCurrentProfile();
            UpdatePreview();
        }

        /// <summary>
        /// Keeps the locked start attached to its anchor after profile offsets change. An edge
        /// chain with a second point is simply re-aimed at it. Otherwise the root is recomputed so
        /// the same local anchor still lands on the stored world anchor under the new
        /// PositionOffset, and _points[0] moves to the new centre. Example: world anchor (10,0,0),
        /// local anchor (1,0,0), no rotation and a PositionOffset of (0,0.2,0) give root (9,0.2,0).
        /// </summary>
        private void RefreshLockedStartForCurrentProfile()
        {
            if (!_active || !_hasLockedStartPlacement || !_hasLockedStartAnchor
                || !ZNetScene.instance || string.IsNullOrWhiteSpace(_prefabId))
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(_prefabId);
            if (!prefab)
            {
                return;
            }

            ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(prefab);
            if (metadata.ProfileType == RepeatProfileType.EdgeChain && _points.Count > 1)
            {
                UpdateLockedStartForDirection(prefab, metadata, _points[1]);
                return;
            }

            // The rotation is kept; only the root and the first waypoint move.
            Quaternion rotation = _lockedStartPlacement.Rotation;
            Vector3 position = _lockedStartAnchorWorld
                - rotation * _lockedStartAnchorLocal
                + rotation * metadata.PositionOffset;
            _lockedStartPlacement = new Placement(position, rotation);
            if (_points.Count > 0)
            {
                _points[0] = position + rotation * metadata.CenterOffset;
            }
        }

        /// <summary>
        /// Adopts IH's currently selected build prefab before activating; when IH reports none, the
        /// previous _prefabId, possibly from an earlier sample, is kept.
        /// </summary>
        internal static void CaptureAndActivate()
        {
            if (_instance == null || _instance._active)
            {
                return;
            }

            if (InfinityHammerBridge.TryGetSelectedBuildPrefabId(out string selected))
            {
                _instance._prefabId = selected;
            }

            _instance.Activate();
        }

        /// <summary>
        /// Starts a session once the coordinator grants it. The mode comes from the selected tool
        /// (Circle for the Shape Tool, Path otherwise); fill, ring spacing, locked start, snap
        /// index, rotation and waypoints are reset, the gap is reloaded from config and clamped,
        /// and _awaitPrimaryRelease is set so the activating click is not taken as a waypoint.
        /// </summary>
        internal void Activate()
        {
            // Another tool holds the session; stay inactive and leave all state alone.
            if (!ToolSessionCoordinator.Acquire(this))
            {
                return;
            }

            // IH's shape shortcut stays suspended for as long as the session is visible; the
            // handle restores it.
            if (InfinityHammerBridge.TrySuspendShapeShortcut(out IDisposable restoreShortcut))
            {
                _restoreIhShapeShortcut = restoreShortcut;
            }
            _active = true;
            _suspendedWhileHolstered = false;
            _suspendedForPieceMenu = false;
            // The selected tool name decides Line versus Shape Tool until Tick sees a different
            // managed tool selected.
            _shapeToolMode = ToolRuntime.TryGetSelectedToolName(out string selectedToolName)
                && ToolInstaller.IsShapeToolName(selectedToolName);
            _mode = _shapeToolMode ? PieceRepeaterMode.Circle : PieceRepeaterMode.Path;
            _shapeFillMode = ShapeFillMode.Outline;
            _shapeRingSpacingAdjustment = 0f;
            _hasLockedStartPlacement = false;
            _hasLockedStartAnchor = false;
            _lockedStartAnchorIsSnap = false;
            _snapPointIndex = -1;
            // The config value is clamped but not rounded here; SetGap rounds on the first wheel
            // change.
            _gapMeters = Mathf.Clamp(PluginConfig.PieceRepeaterGap.Value, -5f, 5f);
            // Each Line Tool activation starts from the piece as authored in VanillaPieces.yml,
            // never from a rotation left behind by an earlier Line Tool or Shape Tool use.
            _rotationSteps = 0;
            _points.Clear();
            _lastPathDiagnosticKey = null;
            _lastPathDiagnosticPointCount = -1;
            _awaitPrimaryRelease = true;
            EnsurePreview();
            UpdatePreview();
            // The first message either asks for a sample or names the prefab and the tool's main
            // controls.
            Notify(_prefabId == null
                ? ToolDisplayName + ": "
                + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterSampleKey.Value)
                + " samples a placed build piece."
                : ToolDisplayName + " ready: " + _prefabId + (_shapeToolMode
                    ? ". Click a center, move to size; Q cycles shapes; "
                    + PlaceChordLabel + " places the outline."
                    : ". Settings: "
                    + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterSettingsHotkey.Value)
                    + "; " + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterWaypointKey.Value)
                    + " adds waypoints."));
            CyriVexPlugin.ModLogger?.LogInfo(
                $"[{ToolDisplayName}] Activated; prefab={_prefabId ?? "<sample required>"}");
        }

        /// <summary>
        /// Ends the session. The coordinator slot is released, overlays, key hints and IH's
        /// shortcut are restored, waypoints, trace rows and the locked start are cleared, and the
        /// preview objects are destroyed. _prefabId and the traced wall course are kept, so a later
        /// activation resumes with the same sample. A call while inactive does nothing.
        /// </summary>
        internal void Deactivate(string reason = "cancel")
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            ToolSessionCoordinator.Release(this);
            _suspendedWhileHolstered = false;
            _suspendedForPieceMenu = false;
            _settingsPanel.Close(false);
            _offsetEditor.Close(false);
            if (_keyHints != null)
            {
                KeyHintManager.Instance.RemoveKeyHint(_keyHints);
            }
            _keyHints = null;
            _restoreIhShapeShortcut?.Dispose();
            _restoreIhShapeShortcut = null;
            _points.Clear();
            _traceRows.Clear();
            _traceAnchor = null;
            _tracePendingStart = null;
            _traceActive = false;
            _lastPathDiagnosticKey = null;
            _lastPathDiagnosticPointCount = -1;
            _hasLockedStartPlacement = false;
            _hasLockedStartAnchor = false;
            _lockedStartAnchorIsSnap = false;
            _snapPointIndex = -1;
            _placements.Clear();
            _outline.Clear();
            _awaitPrimaryRelease = false;
            ClearPreview();
            CyriVexPlugin.ModLogger?.LogInfo($"[Line Tool] Deactivated: {reason}.");
        }

        /// <summary>
        /// Discards the pending points and layout but keeps the prefab, gap and rotation. The log
        /// line is written only when an unfinished Shape Tool outline was actually dropped.
        /// </summary>
        private void CancelPendingPlacement(string reason)
        {
            bool hadPendingShape = _shapeToolMode && _points.Count > 0;
            _points.Clear();
            _placements.Clear();
            _outline.Clear();
            _hasAim = false;
            _hasLockedStartPlacement = false;
            _hasLockedStartAnchor = false;
            _lockedStartAnchorIsSnap = false;
            _awaitPrimaryRelease = true;
            UpdatePreview();
            if (hadPendingShape)
            {
                CyriVexPlugin.ModLogger?.LogInfo($"[Shape Tool] Cancelled pending outline: {reason}.");
            }
        }

        /// <summary>
        /// Final teardown: ends the session, shuts both overlays down and clears the static
        /// instance if it still points here.
        /// </summary>
        internal void Shutdown()
        {
            Deactivate("plugin-destroy");
            _settingsPanel.Shutdown();
            _offsetEditor.Shutdown();
            ClearPreview();
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Ends the session when the player picks a build piece that is neither one of this tool's
        /// own pieces nor a managed placement tool piece.
        /// </summary>
        internal static void OnOtherBuildPieceSelected(Piece piece)
        {
            if (IsActive && piece
                && !ToolIdentityTracker.IsOurPiece(piece)
                && !ToolIdentityTracker.IsManagedPlacementToolPiece(piece))
            {
                _instance.Deactivate("other-build-piece");
            }
        }

        /// <summary>
        /// Update entry point; order matters. Delayed placement checks run even while inactive,
        /// then auto-activation, then holster, tool-switch and piece-menu handling, then Escape and
        /// the settings hotkey, then fill and shape keys, snap cycling, the wheel, the trace chords
        /// and sampling, and the waypoint click last. Every early return leaves the remaining input
        /// unread for that call.
        /// </summary>
        internal void Tick()
        {
            VerifyRecentPlacements();

            // This tool has no separate main-menu toggle. The first supported
            // Infinity Hammer placement tool selected through Jotunn's build hook
            // starts it without stealing those same tool hotkeys.
            if (!_active && ToolRuntime.LocalPlayer
                && ToolRuntime.InBuildMode
                && ToolRuntime.TryGetSelectedToolName(out string managedToolName)
                && ToolInstaller.IsManagedPlacementToolName(managedToolName))
            {
                CaptureAndActivate();
            }

            if (!_active)
            {
                return;
            }

            // A missing local player ends the session outright rather than suspending it.
            Player player = Player.m_localPlayer;
            if (!player)
            {
                Deactivate("no-player");
                return;
            }
            // Leaving place mode suspends instead of ending: overlays, hints and IH's shortcut are
            // released and the preview hidden on the first such frame only, while the prefab and
            // Line Tool waypoints are kept for when the hammer comes back.
            if (!player.InPlaceMode())
            {
                if (!_suspendedWhileHolstered)
                {
                    _suspendedWhileHolstered = true;
                    if (_shapeToolMode)
                    {
                        // Like the vanilla piece menu, leaving build mode discards
                        // an unfinished shape (but still retains the selected piece)
                        // so re-equipping begins with a fresh center point.
                        CancelPendingPlacement("holstered");
                    }
                    _settingsPanel.Close(false);
                    _offsetEditor.Close(false);
                    if (_keyHints != null)
                    {
                        KeyHintManager.Instance.RemoveKeyHint(_keyHints);
                    }
                    _keyHints = null;
                    _restoreIhShapeShortcut?.Dispose();
                    _restoreIhShapeShortcut = null;
                    if (_previewRoot)
                    {
                        _previewRoot.SetActive(false);
                    }
                    CyriVexPlugin.ModLogger?.LogInfo(
                        $"[Line Tool] Suspended while holstered; retaining prefab={_prefabId ?? "<none>"}"
                        + $" waypoints={_points.Count}.");
                }
                return;
            }
            // Back in place mode but without the hammer: the session ends.
            if (!ToolRuntime.InfinityHammerEquipped)
            {
                Deactivate("infinity-hammer-not-equipped");
                return;
            }
            // First frame back after a holster: suspend IH's shortcut again, show the preview and
            // drop the stale aim before redrawing.
            if (_suspendedWhileHolstered)
            {
                _suspendedWhileHolstered = false;
                if (InfinityHammerBridge.TrySuspendShapeShortcut(
                        out IDisposable reEquipRestoreShortcut))
                {
                    _restoreIhShapeShortcut = reEquipRestoreShortcut;
                }
                if (_previewRoot)
                {
                    _previewRoot.SetActive(true);
                }
                _hasAim = false;
                UpdatePreview();
                CyriVexPlugin.ModLogger?.LogInfo(
                    $"[Line Tool] Resumed after holster; prefab={_prefabId ?? "<none>"}"
                    + $" waypoints={_points.Count}.");
            }

            // Any other IH tool, or no selection at all, ends the session; the reason string
            // records which of the two happened.
            if (!ToolRuntime.TryGetSelectedToolName(out string activeToolName)
                || !ToolInstaller.IsManagedPlacementToolName(activeToolName))
            {
                CyriVexPlugin.ModLogger?.LogInfo(
                    "[LineLifecycle] IH " + (ToolRuntime.TryGetSelectedToolName(out string switched)
                        ? "selected '" + switched + "'"
                        : "cleared its tool selection")
                    + " while Line Tool was active; ending session.");
                Deactivate(ToolRuntime.TryGetSelectedToolName(out _)
                    ? "other-ih-tool" : "ih-tool-selection-cleared");
                return;
            }
            // Switching between Line Tool and Shape Tool inside one session resets the mode, fill,
            // ring spacing, points, locked start and rotation, and removes the key hints so they
            // are rebuilt with the new tool's labels.
            bool nowShapeTool = ToolInstaller.IsShapeToolName(activeToolName);
            if (nowShapeTool != _shapeToolMode)
            {
                _shapeToolMode = nowShapeTool;
                _mode = _shapeToolMode ? PieceRepeaterMode.Circle : PieceRepeaterMode.Path;
                _shapeFillMode = ShapeFillMode.Outline;
                _shapeRingSpacingAdjustment = 0f;
                _points.Clear();
                _hasLockedStartPlacement = false;
                _hasLockedStartAnchor = false;
                _lockedStartAnchorIsSnap = false;
                // Rotation returns to zero too, so each tool starts from the piece's authored
                // orientation.
                _rotationSteps = 0;
                _awaitPrimaryRelease = true;
                if (_keyHints != null)
                {
                    KeyHintManager.Instance.RemoveKeyHint(_keyHints);
                }
                _keyHints = null;
                UpdatePreview();
                Notify(_shapeToolMode
                    ? "Shape Tool ready: click a center, move to size the outline; Q cycles circle, square, rectangle."
                    : "Line Tool ready: click waypoints; " + PlaceChordLabel
                        + " finishes and places the route.");
            }
            // Read defensively: if the HUD query throws, the menu counts as closed.
            bool pieceMenuOpen = false;
            try { pieceMenuOpen = Hud.IsPieceSelectionVisible(); }
            catch { }
            // Only the Shape Tool yields to the piece menu; the Line Tool keeps running while it
            // is open.
            if (_shapeToolMode && pieceMenuOpen)
            {
                if (!_suspendedForPieceMenu)
                {
                    _suspendedForPieceMenu = true;
                    // Match the vanilla Tab menu: an unfinished outline is cancelled when
                    // opening it. Closing the menu leaves the center point absent, so the
                    // operation starts again with a fresh center.
                    CancelPendingPlacement("piece-menu-open");
                    if (_keyHints != null)
                    {
                        KeyHintManager.Instance.RemoveKeyHint(_keyHints);
                    }
                    _keyHints = null;
                    _restoreIhShapeShortcut?.Dispose();
                    _restoreIhShapeShortcut = null;
                    if (_previewRoot)
                    {
                        _previewRoot.SetActive(false);
                    }
                    CyriVexPlugin.ModLogger?.LogInfo("[Shape Tool] Cancelled pending outline when the piece menu opened.");
                }
                // Leave IH/vanilla's piece-selection input entirely untouched.
                return;
            }
            // First frame after the menu closed: the same restore as after a holster, with no
            // pending center.
            if (_suspendedForPieceMenu)
            {
                _suspendedForPieceMenu = false;
                if (InfinityHammerBridge.TrySuspendShapeShortcut(
                        out IDisposable pieceMenuRestoreShortcut))
                {
                    _restoreIhShapeShortcut = pieceMenuRestoreShortcut;
                }
                if (_previewRoot)
                {
                    _previewRoot.SetActive(true);
                }
                _hasAim = false;
                UpdatePreview();
            }
            // Escape ends the session here; when an overlay was open the game menu is shown
            // afterwards.
            if (ToolInput.WasKeyDown(KeyCode.Escape))
            {
                // Read before Deactivate closes the overlays, which would otherwise hide that one
                // was open.
                bool settingsOpen = _settingsPanel.IsOpen || _offsetEditor.IsOpen;
                Deactivate("escape");
                // Explicitly restore only the normal devbuild-style key path.
                // Patch Menu.Update() does not run in this same Update invocation,
                // so it cannot repeat the close/open transition.
                if (settingsOpen && Menu.instance)
                {
                    Menu.instance.Show();
                }
                return;
            }
            if (HandleSettingsHotkey())
            {
                return;
            }

            // The panel is a modal preference surface. While it is open, preferences remain keyboard editable,
            // but gameplay keys and scroll input must not mutate or place another pending pattern behind it.
            if (_settingsPanel.IsOpen)
            {
                return;
            }
            // Catalog edits are applied before the text-input check, so the preview follows them
            // even while a text field has focus.
            RefreshPreviewForCatalogChanges();

            if (ToolRuntime.TextInputBlocked)
            {
                return;
            }

            if (_shapeToolMode && ToolInput.WasKeyDown(KeyCode.I))
            {
                if (_mode == PieceRepeaterMode.Circle)
                {
                    _shapeFillMode = _shapeFillMode == ShapeFillMode.Outline
                        ? ShapeFillMode.Concentric : ShapeFillMode.Outline;
                }
                else
                {
                    _shapeFillMode = _shapeFillMode == ShapeFillMode.Outline ? ShapeFillMode.Grid
                        : _shapeFillMode == ShapeFillMode.Grid ? ShapeFillMode.Concentric
                        : ShapeFillMode.Outline;
                }
                // A held click is ignored after a fill change, as after every mode change.
                _awaitPrimaryRelease = true;
                UpdatePreview();
                Notify("Shape Tool: " + GetShapeFillLabel() + ".");
                return;
            }

            // Q cycles Circle, Square, Rectangle and back. The fill mode is kept, so a Grid fill
            // carried onto a circle is built as circle infill.
            if (_shapeToolMode && ToolInput.WasKeyDown(KeyCode.Q))
            {
                _mode = _mode == PieceRepeaterMode.Circle ? PieceRepeaterMode.Square
                    : _mode == PieceRepeaterMode.Square ? PieceRepeaterMode.Rectangle
                    : PieceRepeaterMode.Circle;
                _awaitPrimaryRelease = true;
                UpdatePreview();
                Notify(_points.Count == 0
                    ? "Shape Tool: " + GetShapeFillLabel() + " "
                        + _mode.ToString().ToLowerInvariant()
                        + ". Click a center; square direction sets angle."
                    : "Shape Tool: " + GetShapeFillLabel() + " "
                        + _mode.ToString().ToLowerInvariant() + " preview updated.");
                return;
            }

            // Snap cycling and key-hint registration happen on every unblocked frame, before the
            // wheel is read.
            HandleSnapPointInput(player);
            EnsureKeyHints(player);

            // Wheel priority, first match wins: Shift on a concentric square or rectangle changes
            // ring spacing; Shift+Alt with a traced course changes the row count; Shift while
            // tracing nudges the offset; the spacing modifier changes the gap; otherwise the wheel
            // rotates by one step. The preview is redrawn after any of them.
            float scroll = ToolInput.MouseScrollY;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                if (_shapeToolMode && _mode != PieceRepeaterMode.Circle
                    && _shapeFillMode == ShapeFillMode.Concentric
                    && ToolInput.WasModifierHeld(KeyCode.LeftShift))
                {
                    // Ring spacing is adjusted as a delta over the prefab's base and never drops
                    // below MinimumSpacing. Example: base 2 m and delta 0, one notch up gives 2.1
                    // m and stores a delta of 0.1.
                    if (ZNetScene.instance && !string.IsNullOrEmpty(_prefabId)
                        && ZNetScene.instance.GetPrefab(_prefabId) is GameObject samplePrefab)
                    {
                        ResolvedPrefabPlacement sampleMetadata = ResolvePlacementMetadata(samplePrefab);
                        float baseSpacing = GetShapeRingSpacingBase(samplePrefab, sampleMetadata);
                        float existingSpacing = Mathf.Max(MinimumSpacing,
                            baseSpacing + _shapeRingSpacingAdjustment);
                        float newSpacing = Mathf.Max(MinimumSpacing,
                            existingSpacing + Mathf.Sign(scroll) * ShapeRingSpacingWheelStep);
                        _shapeRingSpacingAdjustment = newSpacing - baseSpacing;
                        Notify("Concentric ring spacing: " + newSpacing.ToString("0.##") + " m.");
                    }
                    else
                    {
                        // Nothing sampled yet means there is no base spacing to adjust.
                        Notify("Sample a piece before adjusting concentric ring spacing.");
                    }
                }
                else if (HasTraceBase
                         && ToolInput.WasModifierHeld(KeyCode.LeftShift)
                         && ToolInput.WasModifierHeld(KeyCode.LeftAlt))
                {
                    AdjustTraceRows(scroll > 0f ? 1 : -1);
                }
                else if (IsTracing && ToolInput.WasModifierHeld(KeyCode.LeftShift))
                {
                    NudgeTraceOffset(Mathf.Sign(scroll) * TraceOffsetStep);
                }
                else if (ToolInput.WasModifierHeld(PluginConfig.PieceRepeaterSpacingModifier.Value))
                {
                    // The scroll amount is scaled by 0.1, then SetGap clamps to -5..5 and rounds
                    // to 0.1.
                    SetGap(_gapMeters + scroll * 0.1f);
                    Notify("Spacing offset: " + _gapMeters.ToString("0.##") + " m; repeat interval: "
                        + GetSpacing().ToString("0.##") + " m.");
                }
                else
                {
                    // One notch is one step whatever the scroll magnitude. Example: step 0
                    // scrolled down gives (0 - 1 + 16) % 16 = 15, which is 337.5 degrees.
                    int stepDelta = scroll > 0f ? 1 : -1;
                    // C# modulo is signed; normalize so the step stays 0-15.
                    _rotationSteps = (_rotationSteps + stepDelta + 16) % 16;
                    Notify("Piece rotation: " + (_rotationSteps * RotationStepDegrees).ToString("0.#") + "°.");
                }
                UpdatePreview();
            }

            // The next-row and trace chords are Line Tool only and are read before sampling, so a
            // chord that shares its key with sampling is not also taken as a sample.
            if (!_shapeToolMode && IsNextRowChordDown())
            {
                HandleNextRowChord();
                return;
            }

            if (!_shapeToolMode && IsTraceChordDown())
            {
                HandleTraceChord(player);
                return;
            }

            if (ToolInput.WasBoundKeyOrMouseDown(PluginConfig.PieceRepeaterSampleKey.Value))
            {
                // Sampling returns at once, so the sampling press never also adds a waypoint.
                SampleHoveredPiece(player);
                return;
            }

            // The aim is refreshed from the pipette and the preview redrawn on every frame that
            // reaches here, before the click gate, so the ghosts track the cursor even while a
            // click is being held off.
            _hasAim = PrecisionAreaPipette.PrecisionAreaPipetteInput.TryGetAimPoint(out _aim);
            UpdatePreview();
            // A held-over click is ignored until the waypoint key is seen released once.
            if (_awaitPrimaryRelease)
            {
                if (!ToolInput.WasBoundKeyOrMouseHeld(PluginConfig.PieceRepeaterWaypointKey.Value))
                {
                    _awaitPrimaryRelease = false;
                }
                return;
            }
            // Only a fresh press adds a point, and only with a valid aim.
            if (!ToolInput.WasBoundKeyOrMouseDown(PluginConfig.PieceRepeaterWaypointKey.Value) || !_hasAim)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(_prefabId))
            {
                Notify(ToolDisplayName + ": "
                    + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterSampleKey.Value)
                    + " samples a placed building piece first.");
                return;
            }

            // Holding the place modifier makes this click commit: in Path mode its point is added
            // first, then everything is built in the same frame.
            bool place = ToolInput.WasModifierHeld(PluginConfig.PieceRepeaterPlaceModifier.Value);
            if (_mode == PieceRepeaterMode.Path)
            {
                if (_traceActive && _points.Count == 0)
                {
                    // The traced row is only kept while a row is being built.
                    _traceActive = false;
                }
                if (IsTracing)
                {
                    // Each row is its own single-waypoint path: its preview and its placements are both just that row.
                    if (place)
                    {
                        // A traced row is placed as it stands; plain clicks while tracing only
                        // remind the player of the chords.
                        BuildAndPlace(player);
                        return;
                    }
                    Notify("Traced row ready: " + PlaceChordLabel
                        + " places it; Shift+wheel nudges the offset.");
                    return;
                }
                // Snapshot of the preview before this click, so LogWaypointSolve can report how
                // far adding the waypoint moved pieces that were already shown.
                List<Placement> committedBefore = null;
                Vector3 solvedWaypoint = Vector3.zero;
                bool addedSegment = false;
                GameObject hammerPrefab = ZNetScene.instance
                    ? ZNetScene.instance.GetPrefab(_prefabId) : null;
                // Outside anarchy mode the prefab must be included, enabled and carry a Ready
                // profile; with anarchy on only its existence is checked.
                if (!hammerPrefab
                    || !AnarchyModeActive
                    && (PrefabPlacementMetadata.IsExcludedPiece(hammerPrefab)
                        || !ResolvePlacementMetadata(hammerPrefab).Enabled
                        || ResolvePlacementMetadata(hammerPrefab).Status
                            != RepeatProfileStatus.Ready))
                {
                    Notify(ToolDisplayName + ": enable this piece and give it a Ready profile in VanillaPieces.yml, or enable Anarchy Mode with sonic_line_anarchy.");
                    return;
                }
                // First click: solve the start piece in full, preferring an IH snap pair over
                // surface placement, and lock it. The anchor pair records which world point the
                // piece must keep touching when it is later re-rotated, and the first waypoint is
                // the piece's centre rather than the raw aim.
                if (_points.Count == 0 && ZNetScene.instance
                    && ZNetScene.instance.GetPrefab(_prefabId) is GameObject startPrefab)
                {
                    ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(startPrefab);
                    Placement initial = AnarchyModeActive
                        ? GetAnarchyInitialPlacement(_aim, metadata)
                        : GetInitialPlacement(startPrefab, _aim, metadata);
                    // Starting the path after an edge reversal uses the same deterministic symmetric-gap
                    // model as every continuing waypoint: lock the persistent reversal before sampling.
                    if (!AnarchyModeActive && TryGetInitialSnapPlacement(
                            player, _aim, out Placement snapPlacement,
                            out Vector3 snapTargetAnchor,
                            out Vector3 snapSourceAnchorLocal))
                    {
                        // A snap pair anchors the piece at the target snap point in the world and
                        // at the source snap point in the piece's own space.
                        initial = snapPlacement;
                        _lockedStartAnchorWorld = snapTargetAnchor;
                        _lockedStartAnchorLocal = snapSourceAnchorLocal;
                        _lockedStartAnchorIsSnap = true;
                    }
                    else
                    {
                        // No snap: the anchor is the piece centre itself, so later re-aiming turns
                        // the piece about its centre.
                        _lockedStartAnchorLocal = metadata.CenterOffset;
                        _lockedStartAnchorWorld = initial.Position
                            + initial.Rotation * metadata.CenterOffset;
                        _lockedStartAnchorIsSnap = false;
                    }
                    _hasLockedStartAnchor = true;
                    _lockedStartPlacement = initial;
                    // Later wheel turns on this path are measured from this value.
                    _rotationStepsAtStart = _rotationSteps;
                    _hasLockedStartPlacement = true;
                    _points.Add(initial.Position + initial.Rotation * metadata.CenterOffset);
                }
                else if (_points.Count == 0)
                {
                    // No resolvable prefab: the first point cannot be span-aware.
                    _hasLockedStartPlacement = false;
                    _points.Add(_aim);
                }
                else
                {
                    // Later clicks: the aim is snapped (joint length or world heading) and the new
                    // segment measured flat. A segment under 1 cm is rejected unless this is the
                    // placing click, which then just builds from the existing points.
                    Vector3 waypoint = GetPathWaypoint(_aim);
                    committedBefore = new List<Placement>(_placements);
                    solvedWaypoint = waypoint;
                    Vector3 segment = waypoint - _points[_points.Count - 1];
                    segment.y = 0f;
                    if (segment.sqrMagnitude < 0.0001f && !place)
                    {
                        Notify("Waypoint remains at the previous joint; move farther or release the joint modifier.");
                        return;
                    }

                    // The second point fixes an edge chain's direction, so the locked start is
                    // turned to face it now, before the waypoint is stored.
                    if (_points.Count == 1 && _hasLockedStartPlacement)
                    {
                        ResolvedPrefabPlacement lockedMetadata = ResolvePlacementMetadata(hammerPrefab);
                        if (lockedMetadata.ProfileType == RepeatProfileType.EdgeChain)
                        {
                            UpdateLockedStartForDirection(hammerPrefab, lockedMetadata, waypoint);
                        }
                    }

                    // Preserve the realized endpoint and all earlier pieces; add only a distinct solved segment.
                    if (segment.sqrMagnitude >= 0.0001f)
                    {
                        // Only a distinct point is stored, so earlier points and the pieces solved
                        // from them stay as they were.
                        _points.Add(waypoint);
                        addedSegment = true;
                    }
                }

                if (place)
                {
                    BuildAndPlace(player);
                    return;
                }

                UpdatePreview();
                // Diagnostics are logged only when a segment was actually added.
                if (addedSegment)
                {
                    LogWaypointSolve(committedBefore, solvedWaypoint);
                }
                Notify("Path point " + _points.Count + "; " + PlaceChordLabel + " to finish and place.");
            }
            else
            {
                // Shapes: the first click sets the center; further plain clicks only remind the
                // player of the place chord.
                if (_points.Count == 0)
                {
                    _points.Add(_aim);
                    UpdatePreview();
                    Notify(_shapeToolMode
                        ? _mode.ToString() + ": set size with the cursor; square direction also sets its angle. I cycles "
                          + (_mode == PieceRepeaterMode.Circle ? "outline and concentric infill" : "outline, grid and concentric infill")
                          + (_mode == PieceRepeaterMode.Circle ? ". " : "; Shift+wheel changes ring spacing.")
                          + " " + PlaceChordLabel + " places."
                        : _mode.ToString() + ": set size with the cursor, then " + PlaceChordLabel + " to place.");
                }
                else if (place)
                {
                    BuildAndPlace(player);
                }
                else
                {
                    Notify(PlaceChordLabel + " to place the previewed " + _mode.ToString().ToLowerInvariant() + ".");
                }
            }
        }
        internal float GapMeters => _gapMeters;
        /// <summary>
        /// Sets the gap and writes it back to config, so it persists across activations. Example:
        /// 0.27 becomes 0.3 and 7 becomes 5.
        /// </summary>
        internal void SetGap(float gap)
        {
            // A clean 0.1 m step avoids repeated Hermite rounding shifting the whole path; preserve it exactly.
            _gapMeters = Mathf.Round(Mathf.Clamp(gap, -5f, 5f) * 10f) / 10f;
            PluginConfig.PieceRepeaterGap.Value = _gapMeters;
            UpdatePreview();
        }
        internal void RefreshSettingsPreview()
        {
            UpdatePreview();
        }
        internal void OnSettingsClosed()
        {
            // Closing the UI also consumes the click that dismissed it, preventing stray waypoint placement.
            _awaitPrimaryRelease = true;
            UpdatePreview();
        }
        /// <summary>
        /// Uses reflection on Jotunn's KeyHintManager to bind it to the live KeyHints object when
        /// its cached instance differs, by invoking its base-object and start routines. Any field
        /// or method not found turns the matching step into a no-op.
        /// </summary>
        internal static void InitializeKeyHints()
        {
            if (!KeyHints.instance)
            {
                return;
            }

            KeyHintManager manager = KeyHintManager.Instance;
            Type type = manager.GetType();
            FieldInfo keyHintInstanceField = AccessTools.Field(type, "KeyHintInstance");
            if (keyHintInstanceField?.GetValue(manager) is KeyHints current
                && ReferenceEquals(current, KeyHints.instance))
            {
                return;
            }

            MethodInfo getBase = AccessTools.Method(type, "GetBaseGameObjects");
            getBase?.Invoke(manager, new object[] { KeyHints.instance });
            MethodInfo start = AccessTools.Method(type, "KeyHints_Start");
            start?.Invoke(manager, new object[] { KeyHints.instance });
        }
        /// <summary>
        /// Registers one key-hint set for the session, keyed by the held item's drop prefab name
        /// and the selected piece's name. Called on every unblocked Tick; once a set is registered
        /// it returns at once, so the reflection and duplicate sweep only run while none is
        /// registered.
        /// </summary>
        private void EnsureKeyHints(Player player)
        {
            InitializeKeyHints();
            if (_keyHints != null)
            {
                return;
            }

            // Remove every Jotunn-owned duplicate first. This covers the IH test path
            // cached by an earlier build when the active piece is selected again.
            KeyHintManager manager = KeyHintManager.Instance;
            if (AccessTools.Field(manager.GetType(), "KeyHints")?.GetValue(manager) is IDictionary existingHints)
            {
                // Matches are collected first and removed after the loop, since removing while
                // enumerating the dictionary would invalidate the enumerator.
                List<KeyHintConfig> duplicates = new List<KeyHintConfig>();
                foreach (DictionaryEntry entry in existingHints)
                {
                    if (entry.Value is KeyHintConfig configured
                        && configured.Item == "Hammer"
                        && configured.Piece == "New Game Object")
                    {
                        duplicates.Add(configured);
                    }
                }
                foreach (KeyHintConfig duplicate in duplicates)
                {
                    manager.RemoveKeyHint(duplicate);
                }
            }

            // The held item is read from private Humanoid fields, right hand first and then left.
            ItemDrop.ItemData heldItem =
                AccessTools.Field(typeof(Humanoid), "m_rightItem")?.GetValue(player) as ItemDrop.ItemData;
            if (heldItem == null)
            {
                heldItem = AccessTools.Field(typeof(Humanoid), "m_leftItem")
                    ?.GetValue(player) as ItemDrop.ItemData;
            }

            PieceTable pieceTable
                = AccessTools.Field(typeof(Player), "m_buildPieces")?.GetValue(player) as PieceTable;
            Piece selectedPiece = pieceTable ? pieceTable.GetSelectedPiece() : null;
            // Without a held item prefab or a selected piece no hints are registered; a later Tick
            // tries again.
            if (heldItem?.m_dropPrefab == null
                || !selectedPiece)
            {
                return;
            }

            KeyHintConfig keyHintConfig = new KeyHintConfig();
            keyHintConfig.Item = heldItem.m_dropPrefab.name;
            keyHintConfig.Piece = selectedPiece.name;
            // Labels follow the current tool and the configured bindings; they only change when
            // _keyHints is cleared and the set is rebuilt.
            keyHintConfig.ButtonConfigs = new[]
            {
                new ButtonConfig
                {
                    Name = "Attack",
                    Key = PluginConfig.PieceRepeaterWaypointKey.Value,
                    Hint = _shapeToolMode
                        ? "Set center / " + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterPlaceModifier.Value) + ": Place outline"
                        : "Waypoint / " + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterPlaceModifier.Value) + ": Place"
                },
                new ButtonConfig
                {
                    Name = "Remove",
                    Key = PluginConfig.PieceRepeaterSampleKey.Value,
                    Hint = "Sample"
                },
                new ButtonConfig
                {
                    Name = "Mouse ScrollWheel",
                    Axis = "Mouse ScrollWheel",
                    Hint = _shapeToolMode
                        ? "Rotate / square or rectangle concentric: Shift+wheel spacing / "
                          + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterSpacingModifier.Value) + "+wheel: gap"
                        : "Rotate pieces / "
                          + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterSpacingModifier.Value) + "+wheel: gap"
                },
                // Mirror vanilla building controls: E cycles forward and Q cycles backward.
                new ButtonConfig
                {
                    Name = "TabLeft",
                    Key = KeyCode.Q,
                    Hint = _shapeToolMode ? "Cycle shape (Q)" : "Cycle snap points (Q/E)"
                },
                new ButtonConfig
                {
                    Name = "TabRight",
                    Key = KeyCode.E,
                    Hint = _shapeToolMode ? "Cycle snap points (E)" : "Cycle snap points (Q/E)"
                },
                new ButtonConfig
                {
                    Name = "Run",
                    Key = PluginConfig.PieceRepeaterLevelModifier.Value,
                    Hint = "Level height; " + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterJointModifier.Value) + "+click: joint"
                }
            };

            // A rejected registration leaves _keyHints null, so a later Tick tries again.
            if (KeyHintManager.Instance.AddKeyHint(keyHintConfig))
            {
                _keyHints = keyHintConfig;
                CyriVexPlugin.ModLogger?.LogInfo($"[Line Tool] Registered key hints for {keyHintConfig}.");
            }
        }
        /// <summary>
        /// Makes the hovered building piece the session's prefab. The name comes from the piece's
        /// ZDO when available, else from its object name, and is looked up again so only a
        /// registered prefab with a Piece is accepted. A successful sample clears the waypoints,
        /// locked start and snap index, resets ring spacing and records the piece's yaw.
        /// </summary>
        private void SampleHoveredPiece(Player player)
        {
            if (AnarchyModeActive)
            {
                SampleHoveredNetworkObject(player);
                return;
            }

            Piece piece = player.GetHoveringPiece();
            CyriVexPlugin.ModLogger?.LogInfo($"[LineInput] MMB sample handler frame={Time.frameCount} buildMode={player.InPlaceMode()} textBlocked={ToolRuntime.TextInputBlocked} prefabBefore={_prefabId ?? "<none>"} hover={(piece ? piece.name : "<none>")}");
            if (!piece)
            {
                CyriVexPlugin.ModLogger?.LogInfo("[LineInput] MMB sample result: no hovered Piece.");
                Notify("Aim at a placed building piece and press "
                    + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterSampleKey.Value)
                    + " to sample it.");
                return;
            }

            ZNetView view = piece.GetComponent<ZNetView>();
            if (!view)
            {
                CyriVexPlugin.ModLogger?.LogInfo("[LineInput] MMB sample result: hovered Piece has no ZNetView.");
                Notify("That target is not a networked building piece.");
                return;
            }

            ZDO zdo = view.GetZDO();
            GameObject prefab = zdo != null && ZNetScene.instance
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab())
                : null;
            // Whatever prefab was found, its name is re-resolved through the scene, so the stored
            // id always names a registered prefab.
            string hoveredName = prefab ? Utils.GetPrefabName(prefab) : Utils.GetPrefabName(view.gameObject);
            prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hoveredName) : null;
            if (!prefab || !prefab.GetComponent<Piece>())
            {
                CyriVexPlugin.ModLogger?.LogInfo($"[LineInput] MMB sample result: prefab is not placeable ('{hoveredName}').");
                Notify("That prefab cannot be placed as a building piece.");
                return;
            }

            _prefabId = hoveredName;
            _shapeRingSpacingAdjustment = 0f;
            _points.Clear();
            _hasLockedStartPlacement = false;
            _snapPointIndex = -1;
            // The sampled piece's yaw becomes the base orientation of later initial placements.
            _sampledYaw = piece.transform.eulerAngles.y;
            CyriVexPlugin.ModLogger?.LogInfo($"[LineInput] MMB sample accepted frame={Time.frameCount} prefab={_prefabId} yaw={_sampledYaw:0.##}.");
            Notify(ToolDisplayName + " selected " + hoveredName + ".");
        }

        /// <summary>
        /// Anarchy sampling: walks every hit along the camera ray up to 50 m, nearest first, and
        /// takes the first collider that resolves to a registered networked prefab other than the
        /// player. Any prefab with a ZNetView is accepted, not only building pieces.
        /// </summary>
        private void SampleHoveredNetworkObject(Player player)
        {
            if (!ZNetScene.instance || !GameCamera.instance)
            {
                Notify(ToolDisplayName + ": world targeting is unavailable.");
                return;
            }
            Ray ray = new Ray(GameCamera.instance.transform.position, GameCamera.instance.transform.forward);
            // ~4 clears bit 2 of the mask, Unity's Ignore Raycast layer; trigger colliders are
            // skipped.
            RaycastHit[] hits = Physics.RaycastAll(ray, 50f, ~4, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no particular order, so they are sorted nearest first.
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (!collider)
                {
                    continue;
                }
                // Units and animal-sized creatures usually keep their registered ZNetView on a
                // root/controller object while visible colliders can be several transform levels
                // below it. Resolve the prefab from that author through the hit's own transform.
                Transform target = collider.transform;
                Character character = collider.GetComponentInParent<Character>();
                ZNetView hoveredView = collider.GetComponentInParent<ZNetView>();
                if (character && character != player)
                {
                    target = character.transform;
                    if (!hoveredView)
                    {
                        hoveredView = character.GetComponent<ZNetView>();
                    }
                }
                // Hits without a network view, and the player's own body, are passed over rather
                // than ending the search.
                if (!hoveredView || target == player.transform || target.IsChildOf(player.transform))
                {
                    continue;
                }

                ZDO zdo = hoveredView.GetZDO();
                // The ZDO's prefab hash is tried first; the object's own name is the fallback.
                GameObject prefab = zdo != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                if (!prefab)
                {
                    string hoveredName = Utils.GetPrefabName(hoveredView.gameObject);
                    prefab = ZNetScene.instance.GetPrefab(hoveredName);
                }
                if (!prefab || !prefab.GetComponent<ZNetView>())
                {
                    continue;
                }

                _prefabId = Utils.GetPrefabName(prefab);
                _shapeRingSpacingAdjustment = 0f;
                _points.Clear();
                _hasLockedStartPlacement = false;
                _hasLockedStartAnchor = false;
                _snapPointIndex = -1;
                // For a creature, its root transform rather than the hit collider supplies the
                // yaw.
                _sampledYaw = target.eulerAngles.y;
                CyriVexPlugin.ModLogger?.LogInfo($"[LineInput] Anarchy sample accepted frame={Time.frameCount} prefab={_prefabId} target={target.name} type={(character && character != player ? "Character" : "ZNetView")} yaw={_sampledYaw:0.##}.");
                Notify(ToolDisplayName + " anarchy selected " + _prefabId + ".");
                return;
            }
            Notify("Anarchy sample: aim at a registered networked world object, such as a tree or creature.");
        }

        /// <summary>
        /// Entry point for layout generation. Path mode goes straight to GeneratePathPreview with
        /// the committed points; a circle outline of an edge-chain profile goes to the closed-loop
        /// solver; every other shape is built raw by GenerateLayoutCore, then each slot is turned
        /// into a root pose by AdjustPlacement, with the concentric layer bias added last.
        /// </summary>
        private void GenerateLayout(GameObject prefab)
        {
            ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(prefab);
            if (_mode == PieceRepeaterMode.Path)
            {
                _placements.Clear();
                _outline.Clear();
                _shapeLayoutOverLimit = false;
                // The path spacing passed on already includes the gap.
                GeneratePathPreview(_points, GetSpacing(prefab), prefab);
                return;
            }

            // The edge-chain circle needs both a center and an aim; without them the call falls
            // through to the core, which then produces nothing.
            if (_mode == PieceRepeaterMode.Circle
                && _shapeFillMode == ShapeFillMode.Outline && _points.Count > 0 && _hasAim
                && metadata.ProfileType == RepeatProfileType.EdgeChain)
            {
                GenerateEdgeChainCircle(prefab, metadata);
                return;
            }

            GenerateLayoutCore(prefab);
            // IH's Hammer tool re-applies the selected Piece's own ground offset after a generator
            // returns; with a zero-height profile that pulls spawned and ghosted pieces partway
            // underground. Shape Tool must therefore compensate for the snapped bottom bounds too.
            for (int i = 0; i < _placements.Count; i++)
            {
                float groundOffset = -metadata.BottomOffset;
                _placements[i] = AdjustPlacement(_placements[i], metadata, groundOffset,
                    _points.Count > 0 ? _points[0].y : _placements[i].Position.y);
                // The bias list is applied only when it holds exactly one entry per placement,
                // which is the case after a ring cover; the other generators leave it empty.
                if (_placementLayerBias.Count == _placements.Count)
                {
                    Placement biased = _placements[i];
                    biased.Position.y += _placementLayerBias[i];
                    _placements[i] = biased;
                }
            }

            // A continuing Line Tool path preserves the already-snapped start piece; the cursor
            // only supplies direction, not a new position/rotation for that first piece.
            if (_mode == PieceRepeaterMode.Path && _hasLockedStartPlacement && _placements.Count > 0)
            {
                _placements[0] = _lockedStartPlacement;
            }
        }

        /// <summary>
        /// Turns a raw slot (centre point and facing) into the prefab's root pose. X-axis profiles
        /// gain -90 degrees, Vertical profiles take the sampled yaw instead, then YawOffset and,
        /// for shapes, the wheel yaw are applied. The root is the slot minus the rotated
        /// CenterOffset plus the rotated PositionOffset, and its height comes from the ground under
        /// it (Shape Tool, not levelled) or the shared surface rule.
        /// </summary>
        private Placement AdjustPlacement(Placement placement, ResolvedPrefabPlacement metadata,
            float groundOffset, float fixedHeight)
        {
            Quaternion rotation = placement.Rotation;
            // A -90 degree turn maps local +X onto local +Z, so an X-axis piece's length lies
            // along the slot's facing.
            if (metadata.Axis == PrefabRepeatAxis.X)
            {
                rotation *= Quaternion.Euler(0f, -90f, 0f);
            }
            else if (metadata.Axis == PrefabRepeatAxis.Vertical)
            {
                // Vertical profiles ignore the slot's facing and keep the sampled yaw.
                rotation = Quaternion.Euler(0f, _sampledYaw, 0f);
            }
            rotation *= Quaternion.Euler(0f, metadata.YawOffset, 0f);
            int rotationDelta = _hasLockedStartPlacement
                ? _rotationSteps - _rotationStepsAtStart : _rotationSteps;
            // Path placements skip this; GeneratePathPreview applies the wheel change itself.
            if (_mode != PieceRepeaterMode.Path)
            {
                rotation = Quaternion.Euler(0f, rotationDelta * RotationStepDegrees, 0f) * rotation;
            }

            Vector3 rotatedOffset = rotation * metadata.PositionOffset;
            Vector3 fillPosition = placement.Position - rotation * metadata.CenterOffset + rotatedOffset;
            // Shape Tool outlines follow the ground under each slot unless level mode is held;
            // otherwise the shared surface/level rule decides the height.
            if (_shapeToolMode && !IsSameHeightHeld())
            {
                if (TryGetGroundHeight(fillPosition, out float terrainHeight))
                {
                    fillPosition.y = terrainHeight + groundOffset;
                }
                else if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(
                             fillPosition + Vector3.up * 2f, out float rayGroundHeight)
                         && !float.IsNaN(rayGroundHeight))
                {
                    // Terrain outside the 8 m window of TryGetGroundHeight falls back to the zone
                    // ground height sampled from 2 m above the slot; with neither, the slot keeps
                    // its own height plus the ground offset.
                    fillPosition.y = rayGroundHeight + groundOffset;
                }
                else
                {
                    fillPosition.y += groundOffset;
                }
            }
            else
            {
                // Line Tool, or Shape Tool with level mode held: the shared rule, with fixedHeight
                // as the level height.
                fillPosition = ApplySurfaceHeightMode(fillPosition, groundOffset, fixedHeight);
            }
            // The rotated offset's height is added after the surface height is chosen, because
            // both height rules overwrite y.
            fillPosition.y += rotatedOffset.y;
            return new Placement(fillPosition, rotation);
        }

        /// <summary>
        /// Clears the layout state, then builds raw slots around the center in _points[0] with the
        /// aim setting the size. Nothing is produced before a center and an aim exist, or for sizes
        /// under 5 cm.
        /// </summary>
        private void GenerateLayoutCore(GameObject prefab)
        {
            _placements.Clear();
            _outline.Clear();
            _placementLayerBias.Clear();
            _circleRingCount = -1;
            _shapeLayoutOverLimit = false;
            float spacing = GetSpacing(prefab);
            if (_mode == PieceRepeaterMode.Path)
            {
                GeneratePath(spacing);
                return;
            }

            if (_points.Count == 0 || !_hasAim)
            {
                return;
            }
            // The center keeps the clicked height; each slot gets its own height later in
            // AdjustPlacement.
            Vector3 center = _points[0];
            if (_mode == PieceRepeaterMode.Circle)
            {
                float radius = Vector2.Distance(new Vector2(center.x, center.z), new Vector2(_aim.x, _aim.z));
                if (radius < 0.05f)
                {
                    return;
                }
                // Edge-chain profiles fill circles with the solved ring cover; other profiles use
                // simple tangential rings.
                if (_shapeFillMode != ShapeFillMode.Outline && prefab
                    && ResolvePlacementMetadata(prefab).ProfileType == RepeatProfileType.EdgeChain)
                {
                    GenerateCircleRingCover(center, radius, spacing, prefab);
                    return;
                }
                if (_shapeFillMode != ShapeFillMode.Outline)
                {
                    GenerateCircleFill(center, radius, spacing);
                }
                else
                {
                    GenerateCircleOutline(center, radius, spacing);
                }
                return;
            }

            float deltaX = _aim.x - center.x;
            float deltaZ = _aim.z - center.z;
            ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(prefab);
            // The aim marks a corner: the drag length is a half-diagonal, so the side is the drag
            // times √2, rounded to whole spacings and at least one. Example: drag 3 m and spacing
            // 2 m give a raw side of 4.24, a rounded side of 4 and a half-side of 2.
            if (_mode == PieceRepeaterMode.Square)
            {
                float drag = Mathf.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
                float rawSide = drag * Mathf.Sqrt(2f);
                float side = Mathf.Max(spacing, Mathf.Round(rawSide / spacing) * spacing);
                float half = side * 0.5f;
                if (half < 0.05f)
                {
                    return;
                }
                // axisZ is axisX turned 90 degrees in the ground plane; the corner axes below are
                // these turned 45 degrees, which puts one corner on the drag direction.
                Vector3 axisX = new Vector3(deltaX, 0f, deltaZ).normalized;
                Vector3 axisZ = new Vector3(-axisX.z, 0f, axisX.x);
                Vector3 cornerX = (axisX + axisZ).normalized;
                Vector3 cornerZ = (axisX - axisZ).normalized;
                Vector3[] corners = new[]
                {
                    center - cornerX * half - cornerZ * half,
                    center + cornerX * half - cornerZ * half,
                    center + cornerX * half + cornerZ * half,
                    center - cornerX * half + cornerZ * half
                };
                if (_shapeFillMode == ShapeFillMode.Grid)
                {
                    GenerateFilledRectangle(center, cornerX, cornerZ, half, half, spacing, metadata);
                }
                else if (_shapeFillMode == ShapeFillMode.Concentric)
                {
                    GenerateConcentricRectangle(center, cornerX, cornerZ, half, half, spacing,
                        GetShapeRingSpacing(prefab, metadata), prefab, metadata);
                }
                else
                {
                    GenerateOutlineEdges(corners, spacing, prefab, metadata);
                }
                // The outline shows the square's exact corners whatever the fill mode.
                _outline.AddRange(corners);
                return;
            }
            // Rectangle mode: the cursor defines its half-extents around the center.
            if (Mathf.Abs(deltaX) < 0.05f || Mathf.Abs(deltaZ) < 0.05f)
            {
                return;
            }

            // Rectangles stay aligned with world X and Z; the aim only sets their half-extents.
            GenerateRectangle(center, _aim, spacing, prefab, metadata);
        }

        /// <summary>
        /// Repeat interval: the profile spacing plus the gap, never under 0.1 m. Example: spacing 2
        /// and gap -0.3 give 1.7; gap -5 gives 0.1. With no prefab passed, the session's prefab is
        /// looked up.
        /// </summary>
        private float GetSpacing(GameObject prefab = null)
        {
            if (!prefab && ZNetScene.instance && !string.IsNullOrEmpty(_prefabId))
            {
                prefab = ZNetScene.instance.GetPrefab(_prefabId);
            }
            return Mathf.Max(0.1f, ResolvePlacementMetadata(prefab).Spacing + _gapMeters);
        }

        /// <summary>
        /// The generators read the _aim field rather than a parameter, so the aim is swapped in for
        /// the call and restored afterwards.
        /// </summary>
        private void GenerateLayoutWithAim(GameObject prefab, Vector3 start, Vector3 aim)
        {
            Vector3 originalAim = _aim;
            _aim = aim;
            GenerateLayout(prefab);
            _aim = originalAim;
        }

        /// <summary>
        /// Shows the text in the centre of the screen; dropped when there is no local player.
        /// </summary>
        private static void Notify(string text)
        {
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            }
        }

        private Vector3 GetOutgoingJoin(ResolvedPrefabPlacement metadata, Vector3 target)
        {
            Vector3 start = _lockedStartPlacement.Position
                + _lockedStartPlacement.Rotation * metadata.JoinStart;
            Vector3 end = _lockedStartPlacement.Position
                + _lockedStartPlacement.Rotation * metadata.JoinEnd;
            Vector2 toStart = new Vector2(start.x - target.x, start.z - target.z);
            Vector2 toEnd = new Vector2(end.x - target.x, end.z - target.z);
            return toStart.sqrMagnitude < toEnd.sqrMagnitude ? end : start;
        }

        // A reversed edge chain enters at JoinEnd and leaves from JoinStart.
        private bool IsReverseEdgeChain(IList<Vector3> points,
            ResolvedPrefabPlacement metadata)
        {
            // False unless a locked edge-chain start and at least one point exist. Otherwise the
            // path counts as reversed when its first point lies nearer the locked start's world
            // JoinStart than its world JoinEnd.
            if (!_hasLockedStartPlacement || points.Count == 0
                || metadata.ProfileType != RepeatProfileType.EdgeChain)
            {
                return false;
            }

            Vector3 start = _lockedStartPlacement.Position
                + _lockedStartPlacement.Rotation * metadata.JoinStart;
            Vector3 end = _lockedStartPlacement.Position
                + _lockedStartPlacement.Rotation * metadata.JoinEnd;
            Vector2 toStart = new Vector2(points[0].x - start.x, points[0].z - start.z);
            Vector2 toEnd = new Vector2(points[0].x - end.x, points[0].z - end.z);
            return toStart.sqrMagnitude < toEnd.sqrMagnitude;
        }
        /// <summary>
        /// Turns the aim into the next waypoint. Without the joint modifier it is the raw aim or,
        /// with world direction snap on, the aim turned to the nearest 22.5 degree heading. With
        /// the joint modifier the new segment is sized so the whole flat path length is a whole
        /// number of spacings. Example: 5 m existing, spacing 2, aim 2.4 m away: 7.4 rounds to 8,
        /// so the new segment is 3 m long.
        /// </summary>
        private Vector3 GetPathWaypoint(Vector3 aim, IList<Vector3> pathPoints = null)
        {
            pathPoints = pathPoints ?? _points;
            if (pathPoints.Count == 0)
            {
                return aim;
            }

            if (!ToolInput.WasModifierHeld(PluginConfig.PieceRepeaterJointModifier.Value))
            {
                return PluginConfig.PieceRepeaterWorldDirectionSnap.Value
                    ? SnapToWorldHeading(pathPoints[pathPoints.Count - 1], aim)
                    : aim;
            }

            Vector3 last = pathPoints[pathPoints.Count - 1];
            Vector3 direction = aim - last;
            direction.y = 0f;
            float directionMagnitude = direction.magnitude;
            if (directionMagnitude < 0.001f)
            {
                // An aim on the last point gives no direction, so the waypoint stays at that
                // joint.
                return last;
            }

            float existingLength = 0f;
            for (int i = 1; i < pathPoints.Count; i++)
            {
                Vector3 segment = pathPoints[i] - pathPoints[i - 1];
                segment.y = 0f;
                existingLength += segment.magnitude;
            }

            // The spacing here includes the gap.
            float spacing = GetSpacing();
            // Rounding is applied to the whole path, not the new segment alone, so an earlier leg
            // of odd length is compensated by this one.
            float totalLength = Mathf.Round((existingLength + directionMagnitude) / spacing) * spacing;
            // Never reduce the existing path; that would move already-solved pieces.
            float lengthOnCurrentSegment = Mathf.Max(0f, totalLength - existingLength);
            Vector3 snappedEnd = last + (direction / directionMagnitude) * lengthOnCurrentSegment;
            // Height follows the aim, not the snapped length.
            snappedEnd.y = aim.y;
            return snappedEnd;
        }

        /// <summary>
        /// Keeps the drag distance and snaps only the heading, measured from +Z toward +X. Example:
        /// a delta of (1, 0, 2) has a heading of 26.57 degrees, which rounds to one step, 22.5, at
        /// the same 2.24 m.
        /// </summary>
        private static Vector3 SnapToWorldHeading(Vector3 last, Vector3 aim)
        {
            Vector3 delta = aim - last;
            delta.y = 0f;
            float deltaMagnitude = delta.magnitude;
            if (deltaMagnitude < 0.001f)
            {
                return last;
            }

            // Snap the heading to the rotation step while keeping the dragged distance.
            float azimuthDegrees = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
            float snapped = Mathf.Round(azimuthDegrees / RotationStepDegrees) * RotationStepDegrees;
            float radians = snapped * Mathf.Deg2Rad;
            Vector3 waypoint = aim;
            waypoint.x = last.x + Mathf.Sin(radians) * deltaMagnitude;
            waypoint.z = last.z + Mathf.Cos(radians) * deltaMagnitude;
            return waypoint;
        }

        private void GeneratePath(float spacing)
        {
            if (_points.Count < 2)
            {
                return;
            }

            List<Placement> sampled = SamplePolyline(_points, spacing, _hasLockedStartPlacement);
            if (sampled.Count == 0)
            {
                return;
            }
            _placements.AddRange(sampled);
            foreach (Vector3 point in _points)
            {
                _outline.Add(point);
            }
        }

        /// <summary>
        /// Walks the flattened length of the polyline and emits a placement every spacing metres,
        /// each facing along its leg. The first target is half a spacing in, centring pieces on
        /// their intervals, or the very start when anchorFirst is set. Example: one 5 m leg and
        /// spacing 2 give targets at 1, 3 and 5 m, or 0, 2 and 4 m with anchorFirst. Fewer than two
        /// points or under 5 cm in total give none.
        /// </summary>
        private static List<Placement> SamplePolyline(IList<Vector3> points,
            float spacing, bool anchorFirst = false,
            IList<int> rawCounts = null,
            IList<int> duplicateCounts = null)
        {
            List<Placement> placements = new List<Placement>();
            if (points == null || points.Count < 2)
            {
                return placements;
            }

            // Spacing under 0.1 m is raised to 0.1, which bounds the number of samples.
            spacing = Mathf.Max(0.1f, spacing);
            var lengths = new List<float>(points.Count - 1);
            var directions = new List<Vector3>(points.Count - 1);
            var cumulative = new List<float>(points.Count - 1);
            var candidateCounts = new List<int>(points.Count - 1);
            var duplicates = new List<int>(points.Count - 1);
            float total = 0f;
            // Per leg: flat length, unit direction (zero for legs under 5 cm) and the distance at
            // which the leg starts.
            for (int i = 0; i + 1 < points.Count; i++)
            {
                Vector3 start = points[i];
                Vector3 end = points[i + 1];
                Vector3 direction = end - start;
                direction.y = 0f;
                float length = direction.magnitude;
                cumulative.Add(total);
                lengths.Add(length);
                directions.Add(length >= 0.05f ? direction / length : Vector3.zero);
                candidateCounts.Add(0);
                duplicates.Add(0);
                total += length;
            }
            // A polyline shorter than 5 cm in total gives no placements.
            if (total < 0.05f)
            {
                return placements;
            }

            // After an edge reversal the previous pair has already been brought into
            // alignment. The new leg must begin on that existing centreline piece;
            // resuming its sample lattice at the seam can leave an incorrect first pitch.
            float target = anchorFirst ? 0f : spacing * 0.5f;
            int segment = 0;
            while (target <= total + 0.001f)
            {
                // Advance to the leg containing the target, allowing 1 mm at the joins.
                while (segment < lengths.Count - 1
                       && target > cumulative[segment] + lengths[segment] + 0.001f)
                {
                    segment++;
                }
                int sourceSegment = segment;
                float segmentLength = lengths[sourceSegment];
                if (segmentLength < 0.05f)
                {
                    // Skip zero/near-zero segments without another nested loop.
                    int advance = sourceSegment;
                    while (advance < directions.Count
                           && directions[advance] == Vector3.zero)
                    {
                        advance++;
                    }
                    // Only degenerate legs remain after this one, so the target is dropped.
                    if (advance >= directions.Count)
                    {
                        target += spacing;
                        continue;
                    }
                    sourceSegment = advance;
                    segmentLength = lengths[sourceSegment];
                }
                Vector3 direction = directions[sourceSegment];
                float t = target - cumulative[sourceSegment];
                // Clamping places a target that overshoots its leg onto the leg's end; height is
                // interpolated along the leg.
                float amount = segmentLength > 0f ? Mathf.Clamp01(t / segmentLength) : 0f;
                Vector3 position = Vector3.Lerp(
                    points[sourceSegment], points[sourceSegment + 1], amount);
                // Each sample is counted on the leg it was finally placed on, after any degenerate
                // legs were skipped.
                candidateCounts[sourceSegment]++;
                placements.Add(new Placement(
                    position, Quaternion.LookRotation(direction, Vector3.up)));
                target += spacing;
            }
            // Per-leg counts are appended in leg order, so index i of each list describes leg i.
            for (int i = 0; i < candidateCounts.Count; i++)
            {
                if (rawCounts != null)
                {
                    rawCounts.Add(candidateCounts[i]);
                }
                if (duplicateCounts != null)
                {
                    duplicateCounts.Add(duplicates[i]);
                }
            }
            return placements;
        }

        /// <summary>
        /// Compares the previews before and after a new waypoint over their shared prefix; a piece
        /// counts as changed when it moved over 2 cm or turned over 1 degree.
        /// </summary>
        private void LogWaypointSolve(IList<Placement> previous, Vector3 waypoint)
        {
            int shared = Mathf.Min(previous != null ? previous.Count : 0, _placements.Count);
            int changed = 0;
            float maxPosition = 0f;
            float maxRotation = 0f;
            for (int i = 0; i < shared; i++)
            {
                float positionDelta = Vector3.Distance(previous[i].Position, _placements[i].Position);
                float rotationDelta = Quaternion.Angle(previous[i].Rotation, _placements[i].Rotation);
                maxPosition = Mathf.Max(maxPosition, positionDelta);
                maxRotation = Mathf.Max(maxRotation, rotationDelta);
                if (positionDelta > 0.02f || rotationDelta > 1f)
                {
                    changed++;
                }
            }
            PieceRepeaterDiagnostics.Log("WaypointSolve",
                "prefab=" + _prefabId
                + " committed=" + _points.Count
                + " point=" + waypoint.ToString("F2")
                + " previousPreview=" + (previous != null ? previous.Count : 0)
                + " solvedPreview=" + _placements.Count
                + " changedExisting=" + changed + "/" + shared
                + " maxPositionDelta=" + maxPosition.ToString("0.000") + "m"
                + " maxRotationDelta=" + maxRotation.ToString("0.0") + "deg");
        }

        /// <summary>
        /// Spans the path with one outside edge joint per usable leg. Each edge joins
        /// adjacent edge anchors and therefore follows their real outside edge,
        /// while centre and inside pivots bridge the same angle.
        /// </summary>
        private void BuildEdgeChainPath(IList<Vector3> path, float spacing,
            GameObject prefab, ResolvedPrefabPlacement metadata, float groundOffset, float fixedHeight,
            IList<int> rawCounts,
            IList<int> duplicateCounts)
        {
            if (path == null || path.Count < 2)
            {
                return;
            }

            spacing = Mathf.Max(0.1f, spacing);
            for (int i = 0; i + 1 < path.Count; i++)
            {
                if (rawCounts != null)
                {
                    rawCounts.Add(0);
                }
                if (duplicateCounts != null)
                {
                    duplicateCounts.Add(0);
                }
            }

            Vector3 joinStart = metadata.JoinStart;
            Vector3 joinEnd = metadata.JoinEnd;
            // The first commit freezes the already-solved start piece; later waypoints only
            // provide a preferred sweep direction for the chord walk along the path.
            Vector3 rootTarget = _hasLockedStartPlacement
                ? _lockedStartPlacement.Position
                    + _lockedStartPlacement.Rotation * metadata.CenterOffset
                : path[0];
            _lastPathCenterPivotCount = 0;
            _lastPathInsidePivotCount = 0;
            _lastPathInsideEdgeErrorMax = 0f;
            int startSegment = 0;
            float startT = 0f;
            int guard = 0;
            while (_placements.Count < MaximumPlacements && guard++ < MaximumPlacements)
            {
                if (!TryFindNextChordPoint(path, rootTarget, spacing, startSegment, startT,
                    out Vector3 chordPoint, out int chordSegment, out float chordT))
                {
                    break;
                }
                Vector3 direction = chordPoint - rootTarget;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.0001f)
                {
                    break;
                }
                direction.Normalize();

                int sweepSteps = _hasLockedStartPlacement
                    ? _rotationSteps - _rotationStepsAtStart : _rotationSteps;
                float wheelYaw = sweepSteps * RotationStepDegrees;
                Quaternion rotation = GetEdgeChainRotation(direction, joinEnd - joinStart, wheelYaw);
                Placement previous = _placements.Count > 0
                    ? _placements[_placements.Count - 1]
                    : new Placement(rootTarget - rotation * joinStart, rotation);
                Placement centre = new Placement(
                    rootTarget - rotation * joinStart, rotation);
                centre.Position = ApplySurfaceHeightMode(
                    centre.Position, groundOffset, fixedHeight);
                GetInsidePivotSides(previous.Rotation * (joinEnd - joinStart),
                    centre.Rotation * (joinEnd - joinStart),
                    out Vector3 previousInsideSide, out Vector3 nextInsideSide, out float outsideTurn);
                Vector3 previousAnchorWorld = EdgeChainSolver.GetEdgeJoinPoint(
                    previous, prefab, metadata, joinEnd, previousInsideSide);
                Vector3 nextAnchorWorld = centre.Position + EdgeChainSolver.GetEdgeJoinPoint(
                    new Placement(Vector3.zero, centre.Rotation), prefab, metadata,
                    joinStart, nextInsideSide);
                Vector3 anchorError = nextAnchorWorld - previousAnchorWorld;
                anchorError.y = 0f;
                _lastPathInsideEdgeErrorMax = Mathf.Max(_lastPathInsideEdgeErrorMax, anchorError.magnitude);
                bool insidePivot = Mathf.Abs(outsideTurn) >= 90f
                    || anchorError.magnitude > 0.02f;
                Placement closed = centre;
                if (insidePivot)
                {
                    _lastPathInsidePivotCount++;
                    closed.Position.x += previousAnchorWorld.x - nextAnchorWorld.x;
                    closed.Position.z += previousAnchorWorld.z - nextAnchorWorld.z;
                    closed.Position = ApplySurfaceHeightMode(
                        closed.Position, groundOffset, fixedHeight);
                }
                else
                {
                    _lastPathCenterPivotCount++;
                }
                _placements.Add(closed);

                if (insidePivot && nextInsideSide.sqrMagnitude > 0.0001f)
                {
                    rootTarget = EdgeChainSolver.GetEdgeJoinPoint(
                        closed, prefab, metadata, joinEnd, nextInsideSide);
                }
                else
                {
                    rootTarget = closed.Position + closed.Rotation * joinEnd;
                }
                startSegment = chordSegment;
                startT = chordT;
                if (chordSegment >= 0 && chordSegment < rawCounts.Count)
                {
                    rawCounts[chordSegment] = rawCounts[chordSegment] + 1;
                }
            }
        }

        private static Quaternion GetEdgeChainRotation(Vector3 worldDirection, Vector3 localAxis,
            float extraYaw)
        {
            worldDirection.y = 0f;
            localAxis.y = 0f;
            if (worldDirection.sqrMagnitude < 0.0001f || localAxis.sqrMagnitude < 0.0001f)
            {
                return Quaternion.identity;
            }

            worldDirection.Normalize();
            localAxis.Normalize();
            float worldYaw = Mathf.Atan2(worldDirection.x, worldDirection.z) * Mathf.Rad2Deg;
            float localYaw = Mathf.Atan2(localAxis.x, localAxis.z) * Mathf.Rad2Deg;
            // Aligning JoinEnd to the next chord also faces JoinStart inward; no 180° retry.
            return Quaternion.Euler(0f, worldYaw - localYaw + extraYaw, 0f);
        }

        /// <summary>Gets deterministic inward normals around the angle's interior, without solving a third pivot.</summary>
        private static void GetInsidePivotSides(Vector3 previousDirection,
            Vector3 nextDirection, out Vector3 previousInsideSide, out Vector3 nextInsideSide,
            out float turn)
        {
            previousDirection.y = nextDirection.y = 0f;
            if (previousDirection.sqrMagnitude > 0.0001f)
            {
                previousDirection.Normalize();
            }
            if (nextDirection.sqrMagnitude > 0.0001f)
            {
                nextDirection.Normalize();
            }

            turn = Vector3.SignedAngle(previousDirection, nextDirection, Vector3.up);
            if (Mathf.Abs(turn) < 0.01f)
            {
                previousInsideSide = nextInsideSide = Vector3.zero;
                return;
            }
            float interiorSign = Mathf.Sign(turn);
            previousInsideSide = Vector3.Cross(Vector3.up, previousDirection) * interiorSign;
            nextInsideSide = Vector3.Cross(Vector3.up, nextDirection) * interiorSign;
        }

        private static bool TryFindNextChordPoint(IList<Vector3> path,
            Vector3 from, float chordLength, int startSegment, float startT,
            out Vector3 result, out int resultSegment, out float resultT)
        {
            result = Vector3.zero;
            resultSegment = -1;
            resultT = 0f;
            float chordSquared = chordLength * chordLength;
            for (int segment = Mathf.Clamp(startSegment, 0, path.Count - 2);
                 segment < path.Count - 1; segment++)
            {
                float localStart = segment == startSegment ? Mathf.Clamp01(startT) : 0f;
                Vector3 start = Vector3.Lerp(path[segment], path[segment + 1], localStart);
                Vector3 delta = path[segment + 1] - start;
                delta.y = 0f;
                Vector3 offset = start - from;
                offset.y = 0f;
                float a = Vector3.Dot(delta, delta);
                if (a < 0.000001f)
                {
                    continue;
                }
                float b = 2f * Vector3.Dot(offset, delta);
                float c = Vector3.Dot(offset, offset) - chordSquared;
                float discriminant = b * b - 4f * a * c;
                if (discriminant < 0f)
                {
                    continue;
                }
                float root = Mathf.Sqrt(discriminant);
                float t0 = (-b - root) / (2f * a);
                float t1 = (-b + root) / (2f * a);
                float t = t0 > 0.0001f && t0 <= 1.0001f ? t0
                    : t1 > 0.0001f && t1 <= 1.0001f ? t1 : -1f;
                if (t < 0f)
                {
                    continue;
                }
                t = Mathf.Clamp01(t);
                result = start + delta * t;
                result.y = Mathf.Lerp(start.y, path[segment + 1].y, t);
                resultSegment = segment;
                resultT = localStart + (1f - localStart) * t;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds Path placements from the given points. Traced rows are laid row by row;
        /// edge-chain profiles start with the locked start and are solved by EdgeChainSolver; other
        /// profiles are sampled along the path, optionally smoothed first, and mapped to root
        /// poses. Downward fill runs last in every branch.
        /// </summary>
        private void GeneratePathPreview(IList<Vector3> points, float spacing, GameObject prefab)
        {
            ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(prefab);
            if (IsTracing)
            {
                // The rows traced along a wall: lay each along the wall's own course, in order,
                // until the placement limit is reached.
                List<List<Vector3>> rows;
                // Stacked rows are laid when present; otherwise the single row is the points
                // passed in.
                if (_traceRows.Count > 0)
                {
                    rows = _traceRows;
                }
                else
                {
                    rows = new List<List<Vector3>>();
                    rows.Add(new List<Vector3>(points));
                }
                foreach (List<Vector3> row in rows)
                {
                    if (row.Count < 2)
                    {
                        continue;
                    }
                    if (metadata.ProfileType == RepeatProfileType.GroundProp)
                    {
                        // Ground props are sampled at their own spacing along the traced row.
                        GenerateTracedPropLayout(row, spacing, metadata);
                    }
                    else
                    {
                        GenerateTracedLayout(row, prefab, metadata);
                    }
                }
                // Rows past the limit are cut short by the generators themselves; here the player
                // is only told.
                if (_placements.Count >= MaximumPlacements)
                {
                    Notify("Traced rows reached the " + MaximumPlacements
                        + " placement limit; the outer rows are cut short. Reduce the rows or the spacing.");
                }
                ExpandPlacementsDownToTerrain(prefab);
                return;
            }
            IList<Vector3> pathPoints = points;
            // With rounded corners the waypoints are replaced by a curve sampled by
            // PieceRepeaterPathMath; the corner radius is clamped to 0.25-6 m for the plain
            // Catmull-Rom form, and the outline then follows the curve.
            if (PluginConfig.PieceRepeaterRoundedCorners.Value)
            {
                pathPoints = PluginConfig.PieceRepeaterCurveAlgorithm.Value
                    == LineToolCurveAlgorithm.CentripetalCatmullRom
                    ? PieceRepeaterPathMath.SampleCentripetalCatmullRom(points, 30)
                    : PieceRepeaterPathMath.SampleCatmullRom(points,
                        Mathf.Clamp(PluginConfig.PieceRepeaterCornerRadius.Value, 0.25f, 6f), 30);
            }

            // groundOffset lifts each root so the render bottom sits on the surface; fixedHeight
            // is the level-mode height, resolved from the first waypoint and the locked start.
            float groundOffset = -metadata.BottomOffset;
            float firstWaypointHeight = _points.Count > 0 ? _points[0].y : 0f;
            float fixedHeight = PieceRepeaterPathMath.ResolveFixedRootHeight(
                firstWaypointHeight, metadata.CenterOffset.y,
                _hasLockedStartPlacement, _lockedStartPlacement.Position.y);
            var rawCounts = new List<int>();
            var duplicateCounts = new List<int>();
            _lastPathCenterDeviation = 0f;
            if (metadata.ProfileType == RepeatProfileType.EdgeChain)
            {
                foreach (Vector3 point in pathPoints)
                {
                    _outline.Add(ApplySurfaceHeightMode(point, groundOffset, fixedHeight));
                }
                if (_hasLockedStartPlacement)
                {
                    // The locked start is published as placement 0 before the solver appends the
                    // rest of the chain to the same list.
                    _placements.Add(_lockedStartPlacement);
                }
                BuildSplineFittedEdgeChain(
                    pathPoints, spacing, prefab, metadata, groundOffset, fixedHeight, rawCounts, duplicateCounts);
                // Downward fill runs before diagnostics, so the logged count includes any fill
                // copies.
                ExpandPlacementsDownToTerrain(prefab);
                LogPathDiagnostics(points, spacing, metadata, rawCounts, duplicateCounts, prefab);
                return;
            }

            bool reverseEdgeChain = IsReverseEdgeChain(points, metadata);
            Vector3 incomingJoin = reverseEdgeChain ? metadata.JoinEnd : metadata.JoinStart;
            Vector3 outgoingJoin = reverseEdgeChain ? metadata.JoinStart : metadata.JoinEnd;

            foreach (Vector3 point in pathPoints)
            {
                _outline.Add(ApplySurfaceHeightMode(point, groundOffset, fixedHeight));
            }
            // Ground props are sampled from the path start itself, so their first sample coincides
            // with the locked start and is skipped below rather than doubled.
            List<Placement> sampled = SamplePolyline(pathPoints, spacing,
                metadata.ProfileType == RepeatProfileType.GroundProp, rawCounts, duplicateCounts);
            if (_hasLockedStartPlacement)
            {
                _placements.Add(_lockedStartPlacement);
            }
            for (int i = 0; i < sampled.Count; i++)
            {
                if (metadata.ProfileType == RepeatProfileType.GroundProp && i == 0
                    && _hasLockedStartPlacement)
                {
                    continue;
                }
                Placement candidate = sampled[i];
                if (metadata.ProfileType == RepeatProfileType.GroundProp)
                {
                    // Ground props follow the smoothed curve path but keep their TRUE orientation: the tangent, and
                    // optional yaw offset, turn them with the curve. PositionOffset is then applied in their LOCAL space,
                    // which is exactly where its authored/adjusted values live.
                    Quaternion propRotation = PluginConfig.PieceRepeaterPropFollowCurve.Value
                        ? candidate.Rotation * Quaternion.Euler(0f, metadata.TangentYawOffset, 0f)
                        : _lockedStartPlacement.Rotation;
                    // The root is pulled back by the rotated CenterOffset so the prop's centre
                    // lands on the sample.
                    Vector3 propPosition = candidate.Position - propRotation * metadata.CenterOffset;
                    // Keep the path shape and heading, but let each copy meet the surface below it.
                    // This is applied before expanding downward so every copy shares the ramp.
                    propPosition = ApplySurfaceHeightMode(
                        propPosition, groundOffset, fixedHeight);
                    _placements.Add(new Placement(propPosition, propRotation));
                }
                else if (metadata.ProfileType == RepeatProfileType.EdgeChain && _placements.Count > 0)
                {
                    Placement previous = _placements[_placements.Count - 1];
                    if (reverseEdgeChain)
                    {
                        candidate.Rotation = Quaternion.Euler(0f, 180f, 0f) * candidate.Rotation;
                    }
                    Placement aligned = AdjustPlacement(candidate, metadata, groundOffset, fixedHeight);
                    EdgeChainSolver.GetCornerPivotSides(previous.Rotation, aligned.Rotation,
                        incomingJoin, outgoingJoin, out Vector3 currentCentreSide, out Vector3 nextCentreSide,
                        out Vector3 currentInteriorSide, out Vector3 nextInteriorSide,
                        out float cornerTurn);
                    Vector3 centreCornerAnchor = EdgeChainSolver.GetEdgeJoinPoint(
                        previous, prefab, metadata, outgoingJoin, currentInteriorSide);
                    Vector3 interiorCornerAnchor = EdgeChainSolver.GetEdgeJoinPoint(
                        new Placement(Vector3.zero, aligned.Rotation), prefab, metadata,
                        incomingJoin, nextInteriorSide);
                    Vector3 previousAnchor = previous.Position
                        + previous.Rotation * outgoingJoin;
                    Vector3 nextAnchor = aligned.Rotation * incomingJoin;
                    Vector3 interiorSeparation = previousAnchor
                        + nextCentreSide * _gapMeters - nextAnchor;
                    Vector3 centreSeparation = centreCornerAnchor
                        + nextCentreSide * _gapMeters - interiorCornerAnchor;
                    Vector3 outwardSide = nextCentreSide * _gapMeters;
                    Placement centreCandidate = new Placement(interiorSeparation, aligned.Rotation);
                    float centreError = EdgeChainSolver.GetCenterPivotAnchorError(
                        previous, centreCandidate, prefab, metadata,
                        incomingJoin, outgoingJoin, currentInteriorSide,
                        nextInteriorSide, outwardSide);
                    float insideError = EdgeChainSolver.GetCenterPivotAnchorError(
                        previous, centreCandidate, prefab, metadata,
                        incomingJoin, outgoingJoin, -currentInteriorSide,
                        -nextInteriorSide, outwardSide);
                    bool pivotOutside = EdgeChainSolver.ShouldPivotAtOutsideCorner(
                        cornerTurn, centreError, insideError);

                    Vector3 closedRoot = pivotOutside
                        ? centreSeparation : interiorSeparation;
                    aligned.Position.x = closedRoot.x;
                    aligned.Position.z = closedRoot.z;
                    aligned.Position = ApplySurfaceHeightMode(
                        aligned.Position, groundOffset, fixedHeight);

                    // Diagnostics measure the already-closed candidate but do not feed
                    // the next root: any later mutation would reopen the joint.
                    Vector3 coverageCenter = aligned.Position
                        + aligned.Rotation * metadata.CenterOffset;
                    Vector3 sampledCenter = candidate.Position;
                    coverageCenter.y = sampledCenter.y = 0f;
                    _lastPathCenterDeviation = Mathf.Max(
                        _lastPathCenterDeviation,
                        Vector3.Distance(coverageCenter, sampledCenter));
                    _placements.Add(aligned);
                }
                else
                {
                    // Other profiles: each tangent-facing sample becomes a root pose through
                    // AdjustPlacement.
                    _placements.Add(AdjustPlacement(candidate, metadata, groundOffset, fixedHeight));
                }
            }
            // AdjustPlacement leaves the wheel out of Path rotations; instead the wheel change
            // since the first click turns every piece after the locked start in place. Example:
            // two steps since the start turn each later piece 45 degrees about its own root.
            if (_hasLockedStartPlacement)
            {
                int sweep = _rotationSteps - _rotationStepsAtStart;
                if (sweep != 0)
                {
                    Quaternion spread = Quaternion.Euler(0f, sweep * RotationStepDegrees, 0f);
                    for (int i = 1; i < _placements.Count; i++)
                    {
                        Placement placement = _placements[i];
                        placement.Rotation = spread * placement.Rotation;
                        _placements[i] = placement;
                    }
                }
            }

            ExpandPlacementsDownToTerrain(prefab);
            LogPathDiagnostics(points, spacing, metadata, rawCounts, duplicateCounts, prefab);
        }

        /// <summary>
        /// Packs the session state (locked start and its anchor, wheel yaw relative to the start,
        /// gap and limits) into an EdgeChainRun; EdgeChainSolver appends placements to _placements
        /// and calls back into the shared height rule for each root.
        /// </summary>
        private void BuildSplineFittedEdgeChain(
            IList<Vector3> path, float spacing,
            GameObject prefab, ResolvedPrefabPlacement metadata,
            float groundOffset, float fixedHeight,
            IList<int> rawCounts,
            IList<int> duplicateCounts)
        {
            var run = new EdgeChainRun
            {
                HasLockedStart = _hasLockedStartPlacement,
                LockedStart = _lockedStartPlacement,
                LockedStartAnchorLocal = _lockedStartAnchorLocal,
                LockedStartAnchorIsSnap = _lockedStartAnchorIsSnap,
                WheelYaw = (_hasLockedStartPlacement
                    ? _rotationSteps - _rotationStepsAtStart : _rotationSteps) * RotationStepDegrees,
                Gap = _gapMeters,
                MinimumSpacing = MinimumSpacing,
                MaxPlacements = MaximumPlacements
            };

            EdgeChainSolver.Solve(path, spacing, prefab, metadata, run, _placements,
                root => ApplySurfaceHeightMode(root, groundOffset, fixedHeight));
        }

        private static List<Vector3> RoundOutgoingCorners(IList<Vector3> points, float radius)
        {
            var rounded = new List<Vector3>();
            if (points == null || points.Count == 0)
            {
                return rounded;
            }
            rounded.Add(points[0]);
            for (int i = 0; i + 1 < points.Count; i++)
            {
                Vector3 segmentStart = points[i];
                Vector3 segmentEnd = points[i + 1];
                Vector3 outgoing = segmentEnd - segmentStart;
                outgoing.y = 0f;
                float outgoingLength = outgoing.magnitude;
                if (i > 0 && outgoingLength >= 0.75f)
                {
                    Vector3 incoming = segmentStart - points[i - 1];
                    incoming.y = 0f;
                    if (incoming.sqrMagnitude > 0.01f)
                    {
                        incoming.Normalize();
                        outgoing /= outgoingLength;
                        float angle = Vector3.Angle(incoming, outgoing);
                        if (angle >= 8f && angle <= 145f)
                        {
                            float inset = Mathf.Min(radius, outgoingLength * 0.45f);
                            Vector3 cornerStart = segmentStart;
                            Vector3 cornerEnd = segmentStart + outgoing * inset;
                            cornerEnd.y = Mathf.Lerp(segmentStart.y, segmentEnd.y,
                                inset / outgoingLength);
                            Vector3 handleA = cornerStart + incoming
                                * (inset * TraceJoinTolerance);
                            handleA.y = Mathf.Lerp(cornerStart.y, cornerEnd.y, 0.33f);
                            Vector3 handleB = cornerEnd - outgoing
                                * (inset * TraceJoinTolerance);
                            handleB.y = Mathf.Lerp(cornerStart.y, cornerEnd.y, 0.67f);
                            int steps = Mathf.Clamp(Mathf.CeilToInt(inset / 0.25f), 3, 32);
                            for (int step = 1; step <= steps; step++)
                            {
                                float t = step / (float)steps;
                                float u = 1f - t;
                                rounded.Add(u * u * u * cornerStart
                                    + 3f * u * u * t * handleA
                                    + 3f * u * t * t * handleB
                                    + t * t * t * cornerEnd);
                            }
                        }
                    }
                }
                rounded.Add(segmentEnd);
            }
            return rounded;
        }

        /// <summary>
        /// Verbose-only trace of the solved path. A key of the prefab, point count and
        /// half-metre-rounded aim and points throttles output: a line is written only when the
        /// point count changed or the aim moved at least 4 m, and the key differs from the last one
        /// written.
        /// </summary>
        private void LogPathDiagnostics(
            IList<Vector3> points, float spacing,
            ResolvedPrefabPlacement metadata,
            IList<int> rawCounts,
            IList<int> duplicateCounts, GameObject prefab)
        {
            if (!PluginConfig.IsVerboseLogging() || points == null)
            {
                return;
            }

            var pathKey = new System.Text.StringBuilder();
            // Coordinates are doubled and rounded, which quantises them to 0.5 m.
            pathKey.Append(_prefabId).Append('|').Append(points.Count).Append('|')
                .Append(Mathf.RoundToInt(_aim.x * 2f)).Append(',')
                .Append(Mathf.RoundToInt(_aim.z * 2f));
            for (int i = 0; i < points.Count; i++)
            {
                pathKey.Append('|')
                    .Append(Mathf.RoundToInt(points[i].x * 2f)).Append(',')
                    .Append(Mathf.RoundToInt(points[i].z * 2f));
            }
            string key = pathKey.ToString();

            bool differentPointCount = points.Count != _lastPathDiagnosticPointCount;
            bool movedRepresentativeSpot =
                Vector2.Distance(new Vector2(_aim.x, _aim.z),
                    new Vector2(_lastPathDiagnosticAim.x, _lastPathDiagnosticAim.z)) >= 4f;
            if (!differentPointCount && !movedRepresentativeSpot)
            {
                return;
            }
            if (string.Equals(key, _lastPathDiagnosticKey, StringComparison.Ordinal))
            {
                return;
            }

            _lastPathDiagnosticKey = key;
            _lastPathDiagnosticPointCount = points.Count;
            _lastPathDiagnosticAim = _aim;
            var message = new System.Text.StringBuilder();
            Bounds bounds = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            float axisMin = metadata.Axis == PrefabRepeatAxis.X ? bounds.min.x : bounds.min.z;
            float axisMax = metadata.Axis == PrefabRepeatAxis.X ? bounds.max.x : bounds.max.z;
            message.Append("[Line Tool] PathTrace prefab=").Append(_prefabId)
                .Append(" profileType=").Append(metadata.ProfileType)
                .Append(" axis=").Append(metadata.Axis)
                .Append(" metadataSpacing=").Append(metadata.Spacing.ToString("0.###"))
                .Append(" joinStart=").Append(metadata.JoinStart.ToString("F3"))
                .Append(" joinEnd=").Append(metadata.JoinEnd.ToString("F3"))
                .Append(" joinLength=").Append((metadata.JoinEnd - metadata.JoinStart).magnitude.ToString("0.###"))
                .Append(" gapMeters=").Append(_gapMeters.ToString("0.###"))
                .Append(" effectiveSpacing=").Append(spacing.ToString("0.###"))
                .Append(" centerOffset=").Append(metadata.CenterOffset.ToString("F2"))
                .Append(" positionOffset=").Append(metadata.PositionOffset.ToString("F3"))
                .Append(" yawOffset=").Append(metadata.YawOffset.ToString("0.###"))
                .Append(" tangentYawOffset=").Append(metadata.TangentYawOffset.ToString("0.###"))
                .Append(" renderLocal=").Append(bounds.center.ToString("F2"))
                .Append(" renderSize=").Append(bounds.size.ToString("F2"))
                .Append(" renderAxisEdges=").Append(axisMin.ToString("0.###")).Append("..")
                .Append(axisMax.ToString("0.###"))
                .Append(" rotationSteps=").Append(_rotationSteps)
                .Append(" rotationStepsAtStart=").Append(_rotationStepsAtStart)
                .Append(" pathRotationDelta=").Append(
                    _hasLockedStartPlacement ? _rotationSteps - _rotationStepsAtStart : _rotationSteps)
                .Append(" outgoingJoin=JoinEnd")
                .Append(" curve=").Append(PluginConfig.PieceRepeaterRoundedCorners.Value
                    ? (PluginConfig.PieceRepeaterCurveAlgorithm.Value == LineToolCurveAlgorithm.CentripetalCatmullRom
                        ? "CentripetalCatmullRom-B" : "CurrentHermite-A") : "Linear")
                .Append(" smoothingDistance=")
                .Append(PluginConfig.PieceRepeaterCurveAlgorithm.Value
                        == default(LineToolCurveAlgorithm)
                    ? PluginConfig.PieceRepeaterCornerRadius.Value.ToString("0.##")
                    : "ignored")
                .Append(" edgeSolver=rigid-projection-overlap-first-boundary")
                .Append(" snapLocalDiagnosticOnly=");
            // The prefab's snap points are listed in prefab-local space, for comparison with the
            // join points above.
            Piece diagnosticPiece = prefab ? prefab.GetComponent<Piece>() : null;
            if (diagnosticPiece)
            {
                var snapPoints = new List<Transform>();
                diagnosticPiece.GetSnapPoints(snapPoints);
                for (int i = 0; i < snapPoints.Count; i++)
                {
                    if (!snapPoints[i])
                    {
                        continue;
                    }
                    if (i > 0)
                    {
                        message.Append(',');
                    }
                    Vector3 localSnap = prefab.transform.InverseTransformPoint(snapPoints[i].position);
                    message.Append(snapPoints[i].name).Append('@').Append(localSnap.ToString("F2"));
                }
            }
            message.Append(" legs=");
            // Edge-chain paths report legs only as spline-fit, since the solver fills no per-leg
            // counts.
            bool splineDiagnostics = _mode == PieceRepeaterMode.Path
                && metadata.ProfileType == RepeatProfileType.EdgeChain;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                if (i > 0)
                {
                    message.Append(';');
                }
                float length = Vector2.Distance(
                    new Vector2(points[i].x, points[i].z),
                    new Vector2(points[i + 1].x, points[i + 1].z));
                message.Append(i).Append(':')
                    .Append(points[i].ToString("F1")).Append("->")
                    .Append(points[i + 1].ToString("F1")).Append("/")
                    .Append(length.ToString("0.##")).Append("m");
                if (splineDiagnostics)
                {
                    message.Append("/spline-fit");
                    continue;
                }
                int rawCount = i < rawCounts.Count ? rawCounts[i] : 0;
                int duplicateCount = i < duplicateCounts.Count ? duplicateCounts[i] : 0;
                message.Append('/').Append(rawCount).Append(" candidates/")
                    .Append(rawCount - duplicateCount).Append(" kept/")
                    .Append(duplicateCount).Append(" overlap-skipped");
            }
            // Up to 24 piece centres are listed. For edge chains each also shows the distance to
            // the previous centre, the slack against a separation estimated from the renderer
            // bounds and the gap, and the along and sideways error between the facing join points.
            message.Append(" final=").Append(_placements.Count).Append(" centerIntervalsXZ=");
            int limit = Mathf.Min(_placements.Count, 24);
            for (int i = 0; i < limit; i++)
            {
                if (i > 0)
                {
                    message.Append(',');
                }
                Placement placement = _placements[i];
                Vector3 center = placement.Position
                    + placement.Rotation * metadata.CenterOffset;
                message.Append(center.ToString("F1"));
                if (i > 0 && metadata.ProfileType == RepeatProfileType.EdgeChain)
                {
                    Placement previous = _placements[i - 1];
                    Vector3 previousCenter = previous.Position
                        + previous.Rotation * metadata.CenterOffset;
                    Vector3 candidateDelta = center - previousCenter;
                    candidateDelta.y = 0f;
                    float candidateDistance = candidateDelta.magnitude;
                    if (candidateDistance > 0.0001f)
                    {
                        Vector3 candidateDirection = candidateDelta / candidateDistance;
                        Vector3 localJoin = metadata.JoinEnd - metadata.JoinStart;
                        Vector3 previousAxis = previous.Rotation * localJoin;
                        previousAxis.y = 0f;
                        previousAxis.Normalize();
                        Vector3 placementAxis = placement.Rotation * localJoin;
                        placementAxis.y = 0f;
                        placementAxis.Normalize();
                        Vector3 previousLateral = Vector3.Cross(Vector3.up, previousAxis);
                        Vector3 placementLateral = Vector3.Cross(Vector3.up, placementAxis);
                        Bounds rendererBounds = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
                        float axisLength = (metadata.JoinEnd - metadata.JoinStart).magnitude;
                        float alongSeparation = axisLength * 0.5f * (
                            Vector3.Dot(previousAxis, candidateDirection)
                            + Vector3.Dot(placementAxis, candidateDirection));
                        float lateralLength = metadata.Axis == PrefabRepeatAxis.X
                            ? rendererBounds.size.z : rendererBounds.size.x;
                        float requiredSeparation = alongSeparation
                            - (lateralLength * 0.5f) * Mathf.Abs(
                                Vector3.Dot(previousLateral, candidateDirection)
                                - Vector3.Dot(placementLateral, candidateDirection))
                            + _gapMeters;
                        Vector3 centerDelta = center - previousCenter;
                        centerDelta.y = 0f;
                        Vector3 localEnd = metadata.JoinEnd - metadata.JoinStart;
                        localEnd.y = 0f;
                        Vector3 previousEnd = previous.Rotation * localEnd;
                        Vector3 placementEnd = placement.Rotation * localEnd;
                        bool previousNearStart = Vector3.Dot(previousEnd, centerDelta) >= 0f;
                        bool placementNearStart = Vector3.Dot(placementEnd, centerDelta) >= 0f;
                        Vector3 previousAnchor = previous.Position
                            + previous.Rotation * (previousNearStart
                                ? metadata.JoinEnd : metadata.JoinStart);
                        Vector3 placementAnchor = placement.Position
                            + placement.Rotation * (placementNearStart
                                ? metadata.JoinStart : metadata.JoinEnd);
                        Vector3 joinError = placementAnchor - previousAnchor;
                        joinError.y = 0f;
                        Vector3 along = centerDelta.normalized;
                        float alongError = Vector3.Dot(joinError, along);
                        Vector3 lateralError = joinError - along * alongError;
                        lateralError.y = 0f;
                        message.Append("(d=").Append(candidateDistance.ToString("0.00"))
                            .Append("m,slack=").Append((requiredSeparation - candidateDistance).ToString("0.00"))
                            .Append("m,joinGap=").Append(alongError.ToString("0.00"))
                            .Append("m,joinSide=").Append(lateralError.magnitude.ToString("0.00"))
                            .Append("m)");
                    }
                }
            }
            if (_placements.Count > limit)
            {
                message.Append(",...");
            }

            PieceRepeaterDiagnostics.Log("PathTrace", message.ToString());
        }

        /// <summary>
        /// Commits the layout. It is regenerated from the committed points (and, for shapes, the
        /// current aim), refused when over limit, empty or larger than MaximumPlacements, then
        /// placed entry by entry: a network spawn in anarchy mode, otherwise PlacePiece inside IH's
        /// placement bypass and one undo action. New matching WearNTear instances are queued for a
        /// delayed check. Afterwards the points and locked start are cleared, and the last traced
        /// row becomes the anchor for further rows.
        /// </summary>
        private void BuildAndPlace(Player player)
        {
            // With no scene the points are dropped and nothing is placed.
            if (!ZNetScene.instance)
            {
                Notify(ToolDisplayName + ": prefab scene is unavailable.");
                _points.Clear();
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(_prefabId);
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            bool anarchy = AnarchyModeActive;
            // Outside anarchy the prefab needs a Piece; in anarchy it needs a ZNetView. Failure
            // also forgets the prefab, so the next click asks for a new sample.
            if (!prefab || (!piece && !anarchy) || (anarchy && !prefab.GetComponent<ZNetView>()))
            {
                Notify(ToolDisplayName + ": selected prefab is unavailable or is not a networked spawnable object.");
                _prefabId = null;
                _points.Clear();
                return;
            }

            GenerateLayout(prefab);
            // An over-limit concentric layout keeps the points, so spacing can be raised and the
            // click repeated.
            if (_shapeLayoutOverLimit)
            {
                Notify("Shape Tool: concentric infill exceeds the safe limit of "
                    + MaximumPlacements + " placements. Increase ring spacing or reduce the shape.");
                return;
            }
            // An empty layout drops the points as well.
            if (_placements.Count == 0)
            {
                Notify(ToolDisplayName + ": add more points or increase the size.");
                _points.Clear();
                return;
            }
            if (_placements.Count > MaximumPlacements)
            {
                Notify(ToolDisplayName + ": " + _placements.Count + " placements exceeds the safe limit of "
                    + MaximumPlacements + ". Increase spacing or reduce the shape.");
                _points.Clear();
                return;
            }

            int requests = 0;
            int immediatelyUsable = 0;
            // The profile is logged once per batch, before any placement.
            ResolvedPrefabPlacement placeMetadata = ResolvePlacementMetadata(prefab);
            PieceRepeaterDiagnostics.Log("BatchBegin",
                "prefab=" + _prefabId + " mode=" + _mode
                + " waypoints=" + _points.Count
                + " placements=" + _placements.Count
                + " profile=" + placeMetadata.ProfileType + "/" + placeMetadata.Status
                + " axis=" + placeMetadata.Axis
                + " joins=" + placeMetadata.JoinStart.ToString("F3") + "->"
                + placeMetadata.JoinEnd.ToString("F3")
                + " positionOffset=" + placeMetadata.PositionOffset.ToString("F3")
                + " yawOffset=" + placeMetadata.YawOffset.ToString("0.###")
                + " bottomOffset=" + placeMetadata.BottomOffset.ToString("0.###")
                + " gap=" + _gapMeters.ToString("0.###")
                + " smoothing=" + PluginConfig.PieceRepeaterCornerRadius.Value.ToString("0.##"));
            IDisposable bypass = null;
            // When IH's placement hook cannot be bypassed, nothing is placed and the pending
            // points are dropped.
            if (!anarchy && !InfinityHammerBridge.TrySuspendPlacementInterception(out bypass))
            {
                Notify(ToolDisplayName + ": could not safely bypass IH's active tool placement hook; no pieces placed.");
                _points.Clear();
                UpdatePreview();
                return;
            }

            // The undo bracket is opened only for build pieces; EndAction runs in the finally
            // block, so it closes even when placement throws part way.
            if (!anarchy)
            {
                WorldEditUndoBridge.BeginAction();
            }
            // The trusted-placement gate stays open for the whole batch and closes when this using
            // block ends.
            using (ToolActionGate.BeginTrustedPlacement())
            {
                try
                {
                    using (bypass)
                    {
                        // Placements go in list order, which after downward fill starts with the
                        // deepest copies.
                        for (int i = 0; i < _placements.Count; i++)
                        {
                            Placement item = _placements[i];
                            if (anarchy)
                            {
                                // Anarchy spawns are neither matched nor verified, so the final
                                // message only asks the player to check them.
                                ZNetScene.instance.SpawnObject(item.Position, item.Rotation, prefab);
                                requests++;
                                PieceRepeaterDiagnostics.Log("SpawnRequest",
                                    "index=" + i + " prefab=" + _prefabId + " position=" + item.Position.ToString("F3")
                                    + " yaw=" + item.Rotation.eulerAngles.y.ToString("0.0") + " networkSpawn=true");
                                continue;
                            }

                            // Instance IDs taken before each PlacePiece let
                            // FindNewMatchingInstances single out what that call created.
                            HashSet<int> before = GetWearNTearInstanceIds();
                            player.PlacePiece(piece, item.Position, item.Rotation, true, false);
                            requests++;
                            List<WearNTear> created = FindNewMatchingInstances(before, _prefabId, item);
                            // A request counts as immediately usable only when at least one
                            // matching instance was found for it.
                            if (created.Count > 0)
                            {
                                immediatelyUsable++;
                            }
                            // The join error against the previous entry is diagnostic only and
                            // does not alter the placement.
                            float joinError = i > 0
                                ? GetJoinError(_placements[i - 1], item, prefab) : 0f;
                            PieceRepeaterDiagnostics.Log("PlaceRequest",
                                "index=" + i + " prefab=" + _prefabId + " root=" + item.Position.ToString("F3")
                                + " yaw=" + item.Rotation.eulerAngles.y.ToString("0.0")
                                + " previousJoinError=" + joinError.ToString("0.000")
                                + "m matchingWearNTearCreated=" + created.Count
                                + (created.Count > 0 ? " instance=" + created[0].name
                                    + " id=" + created[0].GetInstanceID() : string.Empty));
                            for (int instance = 0; instance < created.Count; instance++)
                            {
                                // Every matching instance is queued, even when one request
                                // produced several.
                                _placementVerifications.Add(new PlacementVerification
                                {
                                    Instance = created[instance].gameObject,
                                    PrefabId = _prefabId,
                                    RequestedPosition = item.Position,
                                    RequestedRotation = item.Rotation,
                                    VerifyAfter = Time.unscaledTime + 2f
                                });
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An exception stops the rest of the batch; pieces already placed stay, inside
                    // the same undo action.
                    PieceRepeaterDiagnostics.Log("BatchException",
                        "requests=" + requests + " error=" + exception);
                    CyriVexPlugin.ModLogger?.LogWarning(
                        $"[Line Tool] Placement stopped after {requests} requests: {exception.Message}");
                }
                finally
                {
                    if (!anarchy)
                    {
                        WorldEditUndoBridge.EndAction();
                    }
                }
            }
            // The pending count includes any checks from earlier batches that are not yet due.
            PieceRepeaterDiagnostics.Log("BatchEnd",
                "prefab=" + _prefabId + " requests=" + requests
                + " withImmediateInstance=" + immediatelyUsable
                + " pendingDelayedVerification=" + _placementVerifications.Count);
            // The count is of requests made, not of pieces confirmed.
            Notify(ToolDisplayName + ": placed " + requests + " " + _prefabId
                + (anarchy ? " (check they appear)" : " (undo reverses it)"));
            // Keep the last placed row as the anchor, so further rows continue outward from it.
            if (_traceRows.Count > 0)
            {
                _traceAnchor = new List<Vector3>(_traceRows[_traceRows.Count - 1]);
            }
            // Rows are cleared after the anchor copy, so the next row adjustment rebuilds outward
            // from the anchor.
            _traceRows.Clear();
            _points.Clear();
            _hasLockedStartPlacement = false;
            _hasLockedStartAnchor = false;
            _lockedStartAnchorIsSnap = false;
            UpdatePreview();
        }

        /// <summary>
        /// Returns the catalog profile for the prefab. In anarchy mode it is replaced by a generic
        /// Ready ground-prop profile: configured ground-prop spacing, no offsets or joins and a
        /// bottom taken from the renderer bounds, so any networked object can be repeated.
        /// </summary>
        private ResolvedPrefabPlacement ResolvePlacementMetadata(GameObject prefab)
        {
            ResolvedPrefabPlacement metadata = PrefabPlacementMetadata.Resolve(
                _prefabId, prefab, PrefabRepeatAxis.Auto);
            // Outside anarchy the catalog profile is returned unchanged.
            if (!AnarchyModeActive || !prefab)
            {
                return metadata;
            }

            // The anarchy profile is deliberately creature agnostic: measure height from the sampled
            // model, spawn it wherever the mouse points, and repeat it by the configured spacing.
            metadata.Axis = PrefabRepeatAxis.Auto;
            metadata.Spacing = Mathf.Max(0.1f, PluginConfig.PieceRepeaterGroundPropSpacing.Value);
            metadata.CenterOffset = Vector3.zero;
            metadata.PositionOffset = Vector3.zero;
            metadata.JoinStartOffset = Vector3.zero;
            metadata.JoinEndOffset = Vector3.zero;
            metadata.YawOffset = 0f;
            metadata.TangentYawOffset = 0f;
            metadata.BottomOffset = PrefabPlacementMetadata.GetLocalRendererBounds(prefab).min.y;
            metadata.HasBottomOffsetOverride = true;
            metadata.ProfileType = RepeatProfileType.GroundProp;
            metadata.Status = RepeatProfileStatus.Ready;
            metadata.Enabled = true;
            metadata.SupportsX = true;
            metadata.SupportsZ = true;
            metadata.JoinStart = Vector3.zero;
            metadata.JoinEnd = Vector3.zero;
            metadata.MeasurementSource = "anarchy-fallback";
            metadata.Confidence = "Low";
            return metadata;
        }

        private void HandleSnapPointInput(Player player)
        {
            bool previous = ToolInput.WasButtonDown("TabLeft");
            bool next = ToolInput.WasButtonDown("TabRight");
            if (previous == next)
            {
                return;
            }
            if (!ZNetScene.instance || string.IsNullOrEmpty(_prefabId))
            {
                Notify("Select or sample a piece before cycling its snap points.");
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(_prefabId);
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece)
            {
                Notify("The selected prefab has no building piece snap points.");
                return;
            }

            var snapPoints = new List<Transform>();
            piece.GetSnapPoints(snapPoints);
            if (snapPoints.Count == 0)
            {
                Notify("This piece has no snap points to cycle.");
                return;
            }

            int range = snapPoints.Count + 1;
            int zeroBasedCycle = _snapPointIndex + 1;
            zeroBasedCycle = (zeroBasedCycle + (next ? 1 : -1) + range) % range;
            _snapPointIndex = zeroBasedCycle - 1;
            string snapPointName = _snapPointIndex < 0
                ? Localization.instance.Localize("$msg_snapping_auto")
                : snapPoints[_snapPointIndex].name;
            Notify(Localization.instance.Localize("$msg_snapping " + snapPointName));
            UpdatePreview();
        }

        private bool TryGetInitialSnapPlacement(Player player, Vector3 aim, out Placement placement)
        {
            return TryGetInitialSnapPlacement(player, aim, out placement,
                out _, out _);
        }

        private bool TryGetInitialSnapPlacement(Player player, Vector3 aim,
            out Placement placement, out Vector3 targetAnchorWorld, out Vector3 sourceAnchorLocal)
        {
            placement = default;
            targetAnchorWorld = Vector3.zero;
            sourceAnchorLocal = Vector3.zero;
            if (!player || !ZNetScene.instance || string.IsNullOrEmpty(_prefabId)
                || !(ZNetScene.instance.GetPrefab(_prefabId) is GameObject prefab)
                || !EnsureSnapProbe(prefab))
            {
                return false;
            }

            ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(prefab);
            Placement initial = GetInitialPlacement(prefab, aim, metadata);
            _snapProbe.transform.SetPositionAndRotation(initial.Position, initial.Rotation);
            // Ask IH's build controller for the snap pair between the probe and a placed piece.
            if (!InfinityHammerBridge.TryFindSnapPair(player, _snapProbe.transform,
                    _snapPointIndex, out Transform source, out Transform target))
            {
                placement = initial;
                return false;
            }

            targetAnchorWorld = target.position;
            sourceAnchorLocal = _snapProbe.transform.InverseTransformPoint(source.position);

            Vector3 position = initial.Position + target.position - source.position;
            if (metadata.ProfileType == RepeatProfileType.GroundProp)
            {
                position = ApplySurfaceHeightMode(
                    position, -metadata.BottomOffset, position.y);
            }
            position += initial.Rotation * metadata.PositionOffset;
            placement = new Placement(position, initial.Rotation);
            return true;
        }

        private Placement GetInitialPlacement(GameObject prefab, Vector3 aim, ResolvedPrefabPlacement metadata)
        {
            Quaternion rotation = GetInitialPlacementRotation(metadata).normalized;
            float groundOffset = -metadata.BottomOffset;
            Vector3 position = aim - rotation * metadata.CenterOffset;
            position.y = aim.y + groundOffset;
            // Mirror the editable Hammer preview when a supporting build surface exists: snap a probe
            // first, then solve the selected source snap point.
            if (EnsureSnapProbe(prefab) && _snapProbe.GetComponent<Piece>() is Piece probePiece
                && InfinityHammerBridge.TryGetBuildSurface(
                    Player.m_localPlayer, out Vector3 surfacePoint,
                    out Vector3 surfaceNormal, out bool editableHammer))
            {
                var snapPoints = new List<Transform>();
                probePiece.GetSnapPoints(snapPoints);
                _snapProbe.transform.SetPositionAndRotation(surfacePoint, rotation);
                if (_snapPointIndex >= 0 && _snapPointIndex < snapPoints.Count)
                {
                    position = surfacePoint - (snapPoints[_snapPointIndex].position - surfacePoint);
                }
                else if (editableHammer)
                {
                    // Vanilla Hammer Shift/no-snap editing deliberately projects this sampled prefab's own
                    // aligned bottom at the world cursor, matching the roof/support preview.
                    position = surfacePoint - rotation * metadata.CenterOffset;
                    position.y = surfacePoint.y + groundOffset;
                }
                else if (probePiece.m_clipEverything)
                {
                    // Pieces using m_clipEverything stay exactly at the surface sample.
                    position = surfacePoint;
                }
                else
                {
                    // Probe outward along the surface normal and test only the probe's solid colliders:
                    // box/sphere/capsule and convex meshes, since Physics.ClosestPoint only supports convex ones.
                    _snapProbe.transform.position = surfacePoint + surfaceNormal * 50f;
                    float shortestDistance = float.PositiveInfinity;
                    Vector3 targetBoundary = surfacePoint;
                    foreach (Collider collider in _snapProbe.GetComponentsInChildren<Collider>(true))
                    {
                        if (!collider.enabled || collider.isTrigger
                            || (!(collider is BoxCollider) && !(collider is SphereCollider)
                                && !(collider is CapsuleCollider)
                                && !(collider is MeshCollider mesh && mesh.convex)))
                        {
                            continue;
                        }
                        Vector3 boundary = Physics.ClosestPoint(surfacePoint, collider,
                            collider.transform.position,
                            collider.transform.rotation.normalized);
                        float distance = Vector3.Distance(boundary, surfacePoint);
                        if (distance > 0.001f && !float.IsNaN(distance)
                            && distance < shortestDistance)
                        {
                            shortestDistance = distance;
                            targetBoundary = boundary;
                        }
                    }
                    position = float.IsInfinity(shortestDistance) ? surfacePoint
                        : surfacePoint + _snapProbe.transform.position - targetBoundary;
                }
            }
            if (metadata.ProfileType == RepeatProfileType.GroundProp)
            {
                // Rest a ground prop's render bottom on the surface below it.
                position = ApplySurfaceHeightMode(
                    position, groundOffset, position.y);
            }

            position += rotation * metadata.PositionOffset;
            return new Placement(position, rotation);
        }

        private Placement GetAnarchyInitialPlacement(Vector3 aim, ResolvedPrefabPlacement metadata)
        {
            Quaternion rotation = Quaternion.Euler(0f, _sampledYaw, 0f);
            Vector3 position = aim;
            position.y = aim.y - metadata.BottomOffset;
            position = ApplySurfaceHeightMode(position, -metadata.BottomOffset, position.y);
            return new Placement(position, rotation);
        }

        private bool EnsureSnapProbe(GameObject prefab)
        {
            if (_snapProbe && string.Equals(_snapProbePrefabId, _prefabId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            ClearSnapProbe();
            _snapProbeContainer = new GameObject("CyriVex_PieceRepeaterSnapProbe")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _snapProbeContainer.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_snapProbeContainer);
            _snapProbe = UnityEngine.Object.Instantiate(prefab, _snapProbeContainer.transform, false);
            _snapProbe.name = "PieceRepeaterSnapProbe";
            Component[] components = _snapProbe.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
            {
                // Keep only local snap data and collider bounds. Removing WearNTear/effects/etc prevents accidental placement or duplicate behavior.
                if (!(component is Piece) && !(component is Transform) && !(component is Collider))
                {
                    UnityEngine.Object.Destroy(component);
                }
            }

            _snapProbe.SetActive(true);
            _snapProbePrefabId = _prefabId;
            return true;
        }

        private void ClearSnapProbe()
        {
            if (_snapProbeContainer)
            {
                UnityEngine.Object.Destroy(_snapProbeContainer);
            }

            _snapProbeContainer = null;
            _snapProbe = null;
            _snapProbePrefabId = null;
        }

        private Quaternion GetInitialPlacementRotation(ResolvedPrefabPlacement metadata)
        {
            Quaternion rotation = Quaternion.Euler(0f, _sampledYaw, 0f);
            if (metadata.ProfileType == RepeatProfileType.EdgeChain
                && metadata.Axis == PrefabRepeatAxis.X)
            {
                rotation *= Quaternion.Euler(0f, -90f, 0f);
            }
            // Sampling establishes the IH yaw; then the wheel adds/removes steps from 0-15.
            rotation *= Quaternion.Euler(0f, metadata.YawOffset, 0f);
            return Quaternion.Euler(0f, _rotationSteps * RotationStepDegrees, 0f) * rotation;
        }

        private void UpdateLockedStartForDirection(GameObject prefab, ResolvedPrefabPlacement metadata,
            Vector3 target)
        {
            if (!_hasLockedStartPlacement || !_hasLockedStartAnchor || !prefab)
            {
                return;
            }
            // The wheel remains a true offset from the entry orientation. Derive the outward
            // edge join from the locked start anchor.
            Vector3 toTarget = target - _lockedStartAnchorWorld;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.0001f)
            {
                return;
            }
            toTarget.Normalize();
            Vector3 joinAxis = metadata.JoinEnd - metadata.JoinStart;
            joinAxis.y = 0f;
            if (joinAxis.sqrMagnitude < 0.0001f)
            {
                return;
            }
            float outgoingAxisSign = PieceRepeaterPathMath.ResolveOutgoingAxisSign(
                _lockedStartAnchorLocal, metadata.JoinStart, metadata.JoinEnd,
                _lockedStartAnchorIsSnap);

            // The outgoing join is this prefab's own edge offset, not its centre. Rotate that authored
            // offset to face the latest waypoint.
            joinAxis.Normalize();
            joinAxis *= outgoingAxisSign;
            float targetYaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            float joinYaw = Mathf.Atan2(joinAxis.x, joinAxis.z) * Mathf.Rad2Deg;
            float sweepYaw = (_rotationSteps - _rotationStepsAtStart) * RotationStepDegrees;
            float solvedYaw = targetYaw - joinYaw - metadata.YawOffset + sweepYaw;
            // Keep CenterOffset local to the prefab's YAML-authored yaw.
            Quaternion lockedRotation = Quaternion.Euler(0f, solvedYaw, 0f)
                * Quaternion.Euler(0f, metadata.YawOffset, 0f);
            Vector3 lockedRoot = _lockedStartAnchorWorld
                - lockedRotation * _lockedStartAnchorLocal
                + lockedRotation * metadata.PositionOffset;
            _lockedStartPlacement = new Placement(lockedRoot, lockedRotation);
            _points[0] = lockedRoot + lockedRotation * metadata.CenterOffset;
        }

        private static HashSet<int> GetWearNTearInstanceIds()
        {
            var result = new HashSet<int>();
            List<WearNTear> instances = WearNTear.GetAllInstances();
            if (instances == null)
            {
                return result;
            }
            for (int i = 0; i < instances.Count; i++)
            {
                if (instances[i])
                {
                    result.Add(instances[i].GetInstanceID());
                }
            }
            return result;
        }

        private static List<WearNTear> FindNewMatchingInstances(HashSet<int> before, string prefabId,
            Placement requested)
        {
            var results = new List<WearNTear>();
            List<WearNTear> instances = WearNTear.GetAllInstances();
            if (instances == null)
            {
                return results;
            }
            for (int i = 0; i < instances.Count; i++)
            {
                WearNTear instance = instances[i];
                if (!instance || before.Contains(instance.GetInstanceID()))
                {
                    continue;
                }
                // Use the instantiated live prefab identity rather than treating the requested
                // root as proof of success. IH can move/align pieces immediately after request.
                string instanceName = instance.gameObject.name;
                if (instanceName.EndsWith("(Clone)", StringComparison.Ordinal))
                {
                    instanceName = instanceName.Substring(0, instanceName.Length - 7);
                }
                if (!string.Equals(instanceName, prefabId, StringComparison.OrdinalIgnoreCase)
                    || Vector3.Distance(instance.transform.position, requested.Position) > 0.1f
                    || Quaternion.Angle(instance.transform.rotation, requested.Rotation) > 2f)
                {
                    continue;
                }
                results.Add(instance);
            }
            return results;
        }

        private void VerifyRecentPlacements()
        {
            for (int i = _placementVerifications.Count - 1; i >= 0; i--)
            {
                PlacementVerification verification = _placementVerifications[i];
                if (Time.unscaledTime < verification.VerifyAfter)
                {
                    continue;
                }

                GameObject instance = verification.Instance;
                if (!instance)
                {
                    PieceRepeaterDiagnostics.Log("DelayedCheck",
                        "prefab=" + verification.PrefabId + " aliveAfter2s=false");
                    _placementVerifications.RemoveAt(i);
                    continue;
                }

                // These are diagnostics-only public API reads; never substitute their values on the build piece.
                WearNTear wearNTear = instance.GetComponent<WearNTear>();
                string support = "n/a";
                if (wearNTear)
                {
                    try
                    {
                        object value = AccessTools.Method(typeof(WearNTear), "GetSupport")
                            ?.Invoke(wearNTear, null);
                        support = value is float singleSupport
                            ? singleSupport.ToString("0.###") : "unavailable";
                    }
                    catch (Exception exception)
                    {
                        support = "error:" + exception.GetType().Name;
                    }
                }

                PieceRepeaterDiagnostics.Log("DelayedCheck",
                    $"prefab={verification.PrefabId} aliveAfter2s=true"
                    + $" instance={instance.name} requested={verification.RequestedPosition.ToString("F3")}"
                    + $" actual={instance.transform.position.ToString("F3")}"
                    + $" positionDelta={Vector3.Distance(verification.RequestedPosition, instance.transform.position).ToString("0.000")}m"
                    + $" rotationDelta={Quaternion.Angle(verification.RequestedRotation, instance.transform.rotation).ToString("0.0")}deg"
                    + $" support={support} health={(wearNTear ? wearNTear.GetHealthPercentage().ToString("0.###") : "n/a")}");
                _placementVerifications.RemoveAt(i);
            }
        }

        /// <summary>Measures where two solved placements actually connect, independent of pivot/root convention.</summary>
        private static float GetJoinError(Placement previous, Placement current, GameObject prefab)
        {
            ResolvedPrefabPlacement metadata = PrefabPlacementMetadata.Resolve(
                prefab.name, prefab, PrefabRepeatAxis.Auto);
            Vector3 delta = current.Position - previous.Position;
            delta.y = 0f;
            if (delta.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }
            Vector3 previousAxis = previous.Rotation * (metadata.JoinEnd - metadata.JoinStart);
            Vector3 currentAxis = current.Rotation * (metadata.JoinEnd - metadata.JoinStart);
            previousAxis.y = currentAxis.y = 0f;
            Vector3 previousSegmentDirection = delta.normalized;
            Vector3 previousJoin = previous.Position + previous.Rotation *
                (Vector3.Dot(previousAxis, previousSegmentDirection) >= 0f ? metadata.JoinEnd : metadata.JoinStart);
            Vector3 currentJoin = current.Position + current.Rotation *
                (Vector3.Dot(currentAxis, previousSegmentDirection) >= 0f ? metadata.JoinStart : metadata.JoinEnd);
            Vector3 gap = currentJoin - previousJoin;
            gap.y = 0f;
            return gap.magnitude;
        }

        private void ExpandPlacementsDownToTerrain(GameObject prefab)
        {
            // Only build terrain downward while the player is deliberately using
            // constant-height mode. The default sloped path follows the terrain
            // and must not acquire hidden support pieces on every downhill row.
            if (!PluginConfig.PieceRepeaterFillDownward.Value || !IsSameHeightHeld() || !prefab
                || _placements.Count == 0)
            {
                return;
            }

            Bounds bounds = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            float pieceHeight = bounds.size.y;
            if (pieceHeight < 0.1f || float.IsNaN(pieceHeight) || float.IsInfinity(pieceHeight))
            {
                return;
            }

            var baseSlots = new List<Placement>(_placements);
            var bottomDelta = new List<float>(baseSlots.Count);
            var requiredExtra = new List<int>(baseSlots.Count);
            int maximumExtra = 0;
            int extraCount = 0;
            for (int i = 0; i < baseSlots.Count; i++)
            {
                Placement placement = baseSlots[i];
                if (!TryGetTerrainHeightForDownwardFill(placement.Position,
                        out float terrainHeight))
                {
                    bottomDelta.Add(0f);
                    requiredExtra.Add(0);
                    continue;
                }

                float gap = placement.Position.y +
                            bounds.min.y - terrainHeight;
                if (gap <= 0.02f || gap > MaximumDownwardFillDepth)
                {
                    bottomDelta.Add(0f);
                    requiredExtra.Add(0);
                    continue;
                }

                int extra = Mathf.CeilToInt(gap / pieceHeight);
                bottomDelta.Add(gap);
                requiredExtra.Add(extra);
                extraCount += extra;
                maximumExtra = Mathf.Max(maximumExtra, extra);
            }

            if (baseSlots.Count + extraCount > MaximumPlacements)
            {
                if (PluginConfig.LineToolDiagnostics.Value)
                {
                    PieceRepeaterDiagnostics.Log("DownwardFillSkipped",
                        "prefab=" + _prefabId + " basePlacements=" + baseSlots.Count
                        + " downwardCopies=" + extraCount + " limit=" + MaximumPlacements);
                }
                return;
            }

            var expanded = new List<Placement>(baseSlots.Count + extraCount);
            for (int layer = maximumExtra; layer >= 1; layer--)
            {
                for (int i = 0; i < baseSlots.Count; i++)
                {
                    if (requiredExtra[i] < layer)
                    {
                        continue;
                    }

                    Placement downward = baseSlots[i];
                    float delta = layer == requiredExtra[i]
                        ? bottomDelta[i]
                        : pieceHeight * layer;
                    downward.Position.y -= delta;
                    expanded.Add(downward);
                }
            }
            expanded.AddRange(baseSlots);
            _placements.Clear();
            _placements.AddRange(expanded);
        }

        /// <summary>Reads Valheim's solid terrain height, rejecting invalid or too-deep results.</summary>
        private static bool TryGetTerrainHeightForDownwardFill(
            Vector3 position, out float terrainHeight)
        {
            terrainHeight = 0f;
            if (!ZoneSystem.instance)
            {
                return false;
            }

            if (!ZoneSystem.instance.GetGroundHeight(position, out terrainHeight)
                || float.IsNaN(terrainHeight) || float.IsInfinity(terrainHeight))
            {
                return false;
            }

            return position.y - terrainHeight <= MaximumDownwardFillDepth + 0.02f;
        }

        private Vector3 ApplyHeightMode(Vector3 position, float groundOffset, float fixedHeight)
        {
            // Level mode keeps the row at the reference height; otherwise each slot
            // samples the terrain under it without moving its horizontal phase.
            if (IsSameHeightHeld() && _points.Count > 0)
            {
                if (TryGetGroundHeight(_points[0], out float terrainHeight))
                {
                    position.y = terrainHeight + groundOffset;
                }
                else
                {
                    position.y = fixedHeight + groundOffset;
                }
                return position;
            }

            if (TryGetGroundHeight(position, out float sampledHeight))
            {
                position.y = sampledHeight + groundOffset;
            }
            else
            {
                position.y += groundOffset;
            }

            return position;
        }

        private Vector3 ApplySurfaceHeightMode(Vector3 position, float groundOffset, float fixedHeight)
        {
            if (IsSameHeightHeld() && _points.Count > 0)
            {
                position.y = fixedHeight;
                return position;
            }

            // The sloped default first builds on top of already-raised build pieces.
            if (TryGetBuildPieceSurfaceHeight(position, groundOffset, out float surfaceHeight))
            {
                position.y = surfaceHeight + groundOffset;
                return position;
            }

            // Otherwise fall back to the terrain under the point.
            if (TryGetGroundHeight(position, out float terrainHeight))
            {
                position.y = terrainHeight + groundOffset;
                return position;
            }

            // No surface found: retain the aimed height.
            position.y += groundOffset;
            return position;
        }

        /// <summary>
        /// Returns the highest solid build-piece collider below the spot the player aimed at,
        /// ignoring our own preview/probe and the player's own body. Mirrors
        /// <see cref="TryGetGroundHeight"/> but for raised build pieces rather than terrain.
        /// </summary>
        private bool TryGetBuildPieceSurfaceHeight(Vector3 position, float groundOffset,
            out float surfaceHeight)
        {
            surfaceHeight = 0f;
            float rayStartOffset = Mathf.Max(2f, groundOffset + 1f);
            // Look only a short way below the aimed point, so distant structures are not picked up.
            float rayDistance = Mathf.Max(12f, groundOffset + 10f);
            Vector3 rayOrigin = new Vector3(position.x, position.y + rayStartOffset, position.z);
            int hitCount = Physics.RaycastNonAlloc(rayOrigin, Vector3.down, _surfaceRayHits,
                rayDistance, ~0, QueryTriggerInteraction.Ignore);
            float bestHeight = float.NegativeInfinity;
            Player player = Player.m_localPlayer;
            for (int i = 0; i < hitCount; i++)
            {
                Collider hitCollider = _surfaceRayHits[i].collider;
                if (!hitCollider || hitCollider.isTrigger)
                {
                    continue;
                }
                Transform hitTransform = hitCollider.transform;
                if ((_previewRoot && hitTransform.IsChildOf(_previewRoot.transform))
                    || (_snapProbeContainer && hitTransform.IsChildOf(_snapProbeContainer.transform))
                    || (player && hitTransform.IsChildOf(player.transform)))
                {
                    continue;
                }
                Piece piece = hitCollider.GetComponentInParent<Piece>();
                if (!piece)
                {
                    continue;
                }
                float hitHeight = _surfaceRayHits[i].point.y;
                if (hitHeight > position.y + 0.1f
                    || hitHeight < position.y - rayDistance + 1f)
                {
                    continue;
                }
                if (hitHeight > bestHeight)
                {
                    bestHeight = hitHeight;
                }
            }
            if (float.IsNegativeInfinity(bestHeight))
            {
                return false;
            }
            surfaceHeight = bestHeight;
            return true;
        }

        private static bool TryGetGroundHeight(Vector3 position, out float groundHeight)
        {
            groundHeight = 0f;
            if (!ZoneSystem.instance)
            {
                return false;
            }
            ZoneSystem.instance.GetSolidHeight(position, out groundHeight, 0);
            return !float.IsNaN(groundHeight) && !float.IsInfinity(groundHeight)
                && Mathf.Abs(groundHeight - position.y) <= 8f;
        }

        private bool IsSameHeightHeld()
        {
            return PluginConfig.PieceRepeaterLevelByDefault.Value
                != ToolInput.WasModifierHeld(PluginConfig.PieceRepeaterLevelModifier.Value);
        }

        private void EnsurePreview()
        {
            if (_previewRoot)
            {
                return;
            }

            _previewRoot = new GameObject("CyriVex_PieceRepeaterPreview")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            UnityEngine.Object.DontDestroyOnLoad(_previewRoot);
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            _previewMaterial = new Material(shader)
            {
                color = new Color(0.25f, 0.9f, 1f, 0.85f),
                hideFlags = HideFlags.HideAndDontSave
            };
            _pieceGhostMaterial = new Material(shader)
            {
                color = new Color(0.35f, 0.9f, 1f, 0.42f),
                hideFlags = HideFlags.HideAndDontSave
            };
            _outlineLine = CreateLine("Outline", 0.035f);
        }

        private LineRenderer CreateLine(string name, float width)
        {
            GameObject lineObject = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            lineObject.transform.SetParent(_previewRoot.transform, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.material = _previewMaterial;
            line.startColor = line.endColor = new Color(0.25f, 0.9f, 1f, 0.85f);
            line.startWidth = line.endWidth = width;
            line.enabled = false;
            return line;
        }

        private void UpdatePreview()
        {
            if (!_active)
            {
                return;
            }

            EnsurePreview();
            _placements.Clear();
            _outline.Clear();
            // Mirror the single source piece actually aimed with current rotation and row height. A two-phase
            // preview can otherwise make the initial source marker invisible.
            if (_points.Count > 0 && _hasAim && ZNetScene.instance && !string.IsNullOrEmpty(_prefabId)
                && ZNetScene.instance.GetPrefab(_prefabId) is GameObject prefab)
            {
                if (_mode == PieceRepeaterMode.Path)
                {
                    // Preview the path with a virtual waypoint at the live mouse position. Solving the actual
                    // pending preview point would perpetually undo before it ever became a real joint.
                    List<Vector3> previewPath = new List<Vector3>(_points);
                    // A finished trace is only its rows: no extra waypoint is added beyond them.
                    if (!IsTracing)
                    {
                        Vector3 previewWaypoint = GetPathWaypoint(_aim, previewPath);
                        Vector3 previewDelta = previewWaypoint - previewPath[previewPath.Count - 1];
                        previewDelta.y = 0f;
                        if (previewDelta.sqrMagnitude >= 0.0001f)
                        {
                            previewPath.Add(previewWaypoint);
                        }
                    }
                    if (previewPath.Count >= 2)
                    {
                        GeneratePathPreview(previewPath, GetSpacing(prefab), prefab);
                    }
                }
                else if (_mode == PieceRepeaterMode.Circle || _points.Count >= 1)
                {
                    // Shapes use their first click as the center.
                    GenerateLayoutWithAim(prefab, _points[0], _aim);
                }
            }

            if (_points.Count == 0 && _hasAim)
            {
                // Placement is impossible before the center exists; this small mouse marker is feedback only.
                float radius = Mathf.Max(0.25f, GetSpacing() * 0.25f);
                for (int i = 0; i < 20; i++)
                {
                    float angle = Mathf.PI * 2f * i / 20f;
                    _outline.Add(_aim + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius));
                }
            }

            SetLine(_outlineLine, _outline, _mode != PieceRepeaterMode.Path || _points.Count == 0);
            UpdatePieceGhosts();
            RefreshShapeToolCard();
        }
        private void SetLine(LineRenderer line, IList<Vector3> points, bool loop)
        {
            if (!line)
            {
                return;
            }
            if (points == null || points.Count < 2)
            {
                line.enabled = false;
                return;
            }
            line.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++)
            {
                // Slight elevation prevents terrain z-fighting in Valheim.
                line.SetPosition(i, points[i] + Vector3.up * 0.06f);
            }
            line.loop = loop;
            line.enabled = true;
        }
        private void UpdatePieceGhosts()
        {
            GameObject prefab = ZNetScene.instance && !string.IsNullOrEmpty(_prefabId)
                ? ZNetScene.instance.GetPrefab(_prefabId) : null;
            if (!prefab || !_hasAim)
            {
                SetPieceGhostCount(0);
                return;
            }
            if (_pieceGhostMaterial)
            {
                _pieceGhostMaterial.color = _offsetEditor != null && _offsetEditor.IsOpen
                    ? new Color(0.42f, 0.62f, 0.68f, 0.14f)
                    : new Color(0.35f, 0.82f, 0.9f, 0.28f);
            }
            if (_pieceGhostPrefabId != _prefabId)
            {
                DestroyPieceGhosts();
                _pieceGhostPrefabId = _prefabId;
            }
            var activePlacements = new List<Placement>();
            if (_placements.Count > 0)
            {
                int publishedCount = Mathf.Min(_placements.Count, MaximumPreviewDots);
                for (int i = 0; i < publishedCount; i++)
                {
                    activePlacements.Add(_placements[i]);
                }
            }
            else if (_active)
            {
                // Waypoint mode should not duplicate the already-published start; Circle/Square/
                // Rectangle have no preceding anchor, so their mouse actually supplies one.
                if (_points.Count > 0 && _hasLockedStartPlacement)
                {
                    activePlacements.Add(_lockedStartPlacement);
                }
                else
                {
                    ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(prefab);
                    Placement placement = AnarchyModeActive
                        ? GetAnarchyInitialPlacement(_aim, metadata)
                        : GetInitialPlacement(prefab, _aim, metadata);
                    if (!AnarchyModeActive
                        && TryGetInitialSnapPlacement(Player.m_localPlayer, _aim, out Placement snappedPlacement))
                    {
                        placement = snappedPlacement;
                    }
                    activePlacements.Add(placement);
                }
            }
            while (_pieceGhosts.Count < activePlacements.Count)
            {
                _pieceGhosts.Add(CreatePieceGhost(prefab));
            }
            SetPieceGhostCount(activePlacements.Count);
            for (int i = 0; i < activePlacements.Count; i++)
            {
                Transform ghost = _pieceGhosts[i].transform;
                ghost.SetPositionAndRotation(activePlacements[i].Position, activePlacements[i].Rotation);
            }
        }

        private GameObject CreatePieceGhost(GameObject prefab)
        {
            // The shared factory resolves the piece's bounding mesh centre from its renderers and
            // parents the outline outside it, so the published pivot still lands on the aim while
            // the wireframe sits around the piece instead of inside it.
            return CyriVex.Rendering.PrefabGhostFactory.Create(prefab, _previewRoot.transform,
                _pieceGhostMaterial, "PieceRepeaterPieceGhost");
        }

        private void SetPieceGhostCount(int count)
        {
            for (int i = 0; i < _pieceGhosts.Count; i++)
            {
                if (_pieceGhosts[i])
                {
                    _pieceGhosts[i].SetActive(i < count);
                }
            }
        }
        private void DestroyPieceGhosts()
        {
            for (int i = 0; i < _pieceGhosts.Count; i++)
            {
                if (_pieceGhosts[i])
                {
                    UnityEngine.Object.Destroy(_pieceGhosts[i]);
                }
            }
            _pieceGhosts.Clear();
        }

        private void ClearPreview()
        {
            ClearSnapProbe();
            if (_previewRoot)
            {
                UnityEngine.Object.Destroy(_previewRoot);
            }
            if (_previewMaterial)
            {
                UnityEngine.Object.Destroy(_previewMaterial);
            }
            if (_pieceGhostMaterial)
            {
                UnityEngine.Object.Destroy(_pieceGhostMaterial);
            }
            _previewRoot = null;
            _outlineLine = null;
            _previewMaterial = null;
            _pieceGhostMaterial = null;
            _pieceGhostPrefabId = null;
            _pieceGhosts.Clear();
        }

        /// <summary>
        /// Solves the one-click tangent loop as a closed edge-chain path around the circle.
        /// </summary>
        private void GenerateEdgeChainCircle(GameObject prefab, ResolvedPrefabPlacement metadata)
        {
            _placements.Clear();
            _outline.Clear();
            _shapeLayoutOverLimit = false;
            Vector3 center = _points[0];
            float radius = Vector2.Distance(new Vector2(center.x, center.z), new Vector2(_aim.x, _aim.z));
            if (radius < 0.05f)
            {
                return;
            }

            float spacing = GetSpacing(prefab);
            int segments = Mathf.Clamp(
                Mathf.CeilToInt((Mathf.PI * 2f * radius) / 0.25f), 16, 512);
            var loop = new List<Vector3>(segments + 1);
            // Generate a closed boundary exactly as a waypoint edge path would,
            // while still allowing the rigid chain to choose centre and inside pivots.
            for (int i = 0; i <= segments; i++)
            {
                float angle = Mathf.PI * 2f * i / segments;
                loop.Add(new Vector3(center.x + Mathf.Sin(angle) * radius,
                    center.y, center.z + Mathf.Cos(angle) * radius));
            }
            float groundOffset = -metadata.BottomOffset;
            float fixedHeight = center.y;
            var run = new EdgeChainRun { HasLockedStart = false, WheelYaw = _rotationSteps * RotationStepDegrees, Gap = _gapMeters, MinimumSpacing = MinimumSpacing, MaxPlacements = MaximumPlacements };
            EdgeChainSolver.Solve(loop, spacing, prefab, metadata, run, _placements,
                root => ApplySurfaceHeightMode(root, groundOffset, fixedHeight));
            foreach (Vector3 point in loop)
            {
                _outline.Add(point);
            }
        }

        private void GenerateCircleOutline(Vector3 center, float radius, float spacing)
        {
            int count = Mathf.Clamp(Mathf.CeilToInt((Mathf.PI * 2f * radius) / spacing), 3, MaximumPlacements);
            for (int i = 0; i < count; i++)
            {
                float angle = Mathf.PI * 2f * i / count;
                Vector3 position = center + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
                // Yaw tangentially for a clockwise ring.
                float yaw = angle * Mathf.Rad2Deg + 90f;
                _placements.Add(new Placement(position, Quaternion.Euler(0f, yaw, 0f)));
                _outline.Add(position);
            }
        }

        private void GenerateCircleFill(Vector3 center, float radius, float spacing)
        {
            // Concentric packing: the centre, then rings stepped inward by the grid step,
            // each filled with as many pieces as fit its circumference.
            _placements.Add(new Placement(center, Quaternion.identity));

            float inward = spacing * 0.8660254f; // Ring step (spacing * sqrt(3) / 2).
            int rings = Mathf.CeilToInt(radius / inward);
            for (int ring = 1; ring <= rings; ring++)
            {
                float currentRadius = Mathf.Min(radius, ring * inward);
                int count = Mathf.Max(6, Mathf.CeilToInt((Mathf.PI * 2f * currentRadius) / spacing));
                // Alternating rings offset by half a step, so squares interlock like a brickwork.
                float angleOffset = ((ring & 1) == 0 ? Mathf.PI / count : 0f);
                for (int i = 0; i < count; i++)
                {
                    float angle = angleOffset + (Mathf.PI * 2f * i / count);
                    Vector3 position = center + new Vector3(
                        Mathf.Sin(angle) * currentRadius, 0f, Mathf.Cos(angle) * currentRadius);
                    // Tangential yaw, matching the outline rings.
                    Quaternion rotation = Quaternion.Euler(0f, angle * Mathf.Rad2Deg + 90f, 0f);
                    _placements.Add(new Placement(position, rotation));
                    if (_placements.Count > MaximumPlacements)
                    {
                        return;
                    }
                }
            }

            // Keep the actual circle visibly closed.
            int outlinePointCount = Mathf.Clamp(Mathf.CeilToInt((Mathf.PI * 2f * radius) / spacing), 12, 96);
            for (int i = 0; i < outlinePointCount; i++)
            {
                float angle = Mathf.PI * 2f * i / outlinePointCount;
                _outline.Add(center + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius));
            }
        }

        private void GenerateCircleRingCover(Vector3 center, float radius, float spacing,
            GameObject prefab)
        {
            ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(prefab);
            Bounds bounds = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            float pieceLength = metadata.Axis == PrefabRepeatAxis.X ? bounds.size.z : bounds.size.x;
            if (float.IsNaN(pieceLength) || float.IsInfinity(pieceLength) || pieceLength < 0.05f)
            {
                pieceLength = spacing - _gapMeters;
            }
            float actualStep = Mathf.Max(0.1f, pieceLength + _gapMeters);

            if (!CircleRingCover.Build(radius, spacing, actualStep, MaximumPlacements,
                _ringCoverPieces, out RingCoverStats coverStats))
            {
                _shapeLayoutOverLimit = true;
                _placements.Clear();
                _placementLayerBias.Clear();
            }
            else
            {
                foreach (RingPiece ring in _ringCoverPieces)
                {
                    Vector3 position = center + new Vector3(ring.Offset.x, 0f, ring.Offset.y);
                    _placements.Add(new Placement(position, Quaternion.Euler(0f, ring.YawDeg, 0f)));
                    _placementLayerBias.Add(ring.LayerBias);
                }
                _circleRingCount = coverStats.RingCount;
                string ringCoverLog = "[ShapeTool] Circle ring cover R="
                    + radius.ToString("0.00", CultureInfo.InvariantCulture)
                    + " L=" + spacing.ToString("0.00", CultureInfo.InvariantCulture)
                    + " W=" + actualStep.ToString("0.00", CultureInfo.InvariantCulture)
                    + " rings=[" + string.Join(",", coverStats.PiecesPerRing) + "]"
                    + " core=" + coverStats.CorePieces
                    + " coreR=" + coverStats.CoreRadius.ToString("0.00", CultureInfo.InvariantCulture)
                    + " cover=" + coverStats.CoverRatio.ToString("0.000", CultureInfo.InvariantCulture);
                if (!string.Equals(ringCoverLog, _lastRingCoverLog, StringComparison.Ordinal))
                {
                    _lastRingCoverLog = ringCoverLog;
                    CyriVexPlugin.ModLogger?.LogDebug(ringCoverLog);
                }
            }

            int outlinePointCount = Mathf.Clamp(Mathf.CeilToInt((Mathf.PI * 2f * radius) / spacing), 12, 96);
            for (int i = 0; i < outlinePointCount; i++)
            {
                float angle = Mathf.PI * 2f * i / outlinePointCount;
                _outline.Add(center + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius));
            }
        }

        private void GenerateRectangle(Vector3 center, Vector3 aim, float spacing, GameObject prefab,
            ResolvedPrefabPlacement metadata)
        {
            float width = Mathf.Max(spacing * 0.5f,
                Mathf.Round(Mathf.Abs(aim.x - center.x) * 2f / spacing) * spacing * 0.5f);
            float depth = Mathf.Max(spacing * 0.5f,
                Mathf.Round(Mathf.Abs(aim.z - center.z) * 2f / spacing) * spacing * 0.5f);
            float minX = center.x - width;
            float maxX = center.x + width;
            float minZ = center.z - depth;
            float maxZ = center.z + depth;

            Vector3[] corners = new[]
            {
                new Vector3(minX, center.y, minZ),
                new Vector3(maxX, center.y, minZ),
                new Vector3(maxX, center.y, maxZ),
                new Vector3(minX, center.y, maxZ)
            };
            if (_shapeFillMode == ShapeFillMode.Grid)
            {
                GenerateFilledRectangle(center, Vector3.right, Vector3.forward, width, depth, spacing, metadata);
            }
            else if (_shapeFillMode == ShapeFillMode.Concentric)
            {
                GenerateConcentricRectangle(center, Vector3.right, Vector3.forward, width, depth,
                    spacing, GetShapeRingSpacing(prefab, metadata), prefab, metadata);
            }
            else
            {
                GenerateOutlineEdges(corners, spacing, prefab, metadata);
            }
            _outline.AddRange(corners);
        }
        private void GenerateFilledRectangle(Vector3 center, Vector3 axisX, Vector3 axisZ,
            float halfX, float halfZ, float spacing, ResolvedPrefabPlacement metadata)
        {
            int xCount = Mathf.Max(1, Mathf.RoundToInt((halfX * 2f) / spacing));
            int zCount = Mathf.Max(1, Mathf.RoundToInt((halfZ * 2f) / spacing));
            float xStep = (halfX * 2f) / xCount;
            float zStep = (halfZ * 2f) / zCount;
            Vector3 forward = metadata.Axis == PrefabRepeatAxis.X ? axisX : axisZ;
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            for (int z = 0; z < zCount; z++)
            {
                float localZ = -halfZ + (z + 0.5f) * zStep;
                for (int x = 0; x < xCount; x++)
                {
                    float localX = -halfX + (x + 0.5f) * xStep;
                    Vector3 position = center + axisX * localX + axisZ * localZ;
                    _placements.Add(new Placement(position, rotation));
                    if (_placements.Count > MaximumPlacements)
                    {
                        return;
                    }
                }
            }
        }

        private void GenerateConcentricRectangle(Vector3 center, Vector3 axisX, Vector3 axisZ,
            float halfX, float halfZ, float spacing, float ringStep,
            GameObject prefab, ResolvedPrefabPlacement metadata)
        {
            // Build each rectangular ring independently first, then validate the total cost. This prevents
            // a pathological rings/spacing request from allocating an unbounded transient ring list.
            var rings = new List<Vector3[]>();
            int requestedPreview = 0;
            bool reachedCenter = false;
            for (float inset = 0f; halfX - inset > 0f && halfZ - inset > 0f; inset += ringStep)
            {
                float ringHalfX = halfX - inset;
                float ringHalfZ = halfZ - inset;
                if (ringHalfX * 2f < spacing * 1.5f && ringHalfZ * 2f < spacing * 1.5f)
                {
                    reachedCenter = true;
                    requestedPreview++;
                    if (requestedPreview <= MaximumPlacements)
                    {
                        break;
                    }
                    _shapeLayoutOverLimit = true;
                    _placements.Clear();
                    return;
                }
                if (ringHalfX * 2f < spacing * 1.5f || ringHalfZ * 2f < spacing * 1.5f)
                {
                    break;
                }
                Vector3[] ringCorners =
                {
                    center - axisX * ringHalfX - axisZ * ringHalfZ,
                    center + axisX * ringHalfX - axisZ * ringHalfZ,
                    center + axisX * ringHalfX + axisZ * ringHalfZ,
                    center - axisX * ringHalfX + axisZ * ringHalfZ
                };
                int xCount = Mathf.Max(1, Mathf.RoundToInt(ringHalfX * 2f / spacing));
                int zCount = Mathf.Max(1, Mathf.RoundToInt(ringHalfZ * 2f / spacing));
                requestedPreview += (2 * xCount) + (2 * zCount);
                if (requestedPreview > MaximumPlacements)
                {
                    _shapeLayoutOverLimit = true;
                    _placements.Clear();
                    return;
                }
                rings.Add(ringCorners);
            }
            foreach (Vector3[] ringCorners in rings)
            {
                GenerateOutlineEdges(ringCorners, spacing, prefab, metadata);
            }
            if (reachedCenter)
            {
                Vector3 preferredAxis = metadata.Axis == PrefabRepeatAxis.X ? axisX : axisZ;
                _placements.Add(new Placement(center, Quaternion.LookRotation(preferredAxis, Vector3.up)));
            }
        }

        private float GetShapeRingSpacing(GameObject prefab, ResolvedPrefabPlacement metadata)
        {
            return Mathf.Max(MinimumSpacing,
                GetShapeRingSpacingBase(prefab, metadata) + _shapeRingSpacingAdjustment);
        }

        private static float GetShapeRingSpacingBase(GameObject prefab, ResolvedPrefabPlacement metadata)
        {
            if (!prefab)
            {
                return MinimumSpacing;
            }

            Bounds bounds = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            float depth = metadata.Axis == PrefabRepeatAxis.X ? bounds.size.z
                : metadata.Axis == PrefabRepeatAxis.Z ? bounds.size.x
                : Mathf.Min(bounds.size.x, bounds.size.z);
            if (float.IsNaN(depth) || float.IsInfinity(depth) || depth < 0.001f)
            {
                return Mathf.Max(MinimumSpacing, metadata.Spacing * 0.5f);
            }
            return Mathf.Max(MinimumSpacing, Mathf.Min(metadata.Spacing, depth));
        }

        private string GetShapeFillLabel()
        {
            if (_shapeFillMode == ShapeFillMode.Outline)
            {
                return "outline only";
            }
            if (_mode == PieceRepeaterMode.Circle)
            {
                return "concentric infill";
            }
            return _shapeFillMode == ShapeFillMode.Grid ? "grid infill" : "concentric infill";
        }

        private string GetShapeSizeLabel(float pieceSpacing)
        {
            if (_points.Count == 0 || !_hasAim)
            {
                return "unset";
            }
            Vector3 origin = _points[0];
            float width = Mathf.Abs(_aim.x - origin.x);
            float depth = Mathf.Abs(_aim.z - origin.z);
            if (_mode == PieceRepeaterMode.Circle)
            {
                float diameter = Vector2.Distance(
                    new Vector2(origin.x, origin.z), new Vector2(_aim.x, _aim.z)) * 2f;
                return "diameter " + FormatMeters(diameter);
            }
            if (_mode == PieceRepeaterMode.Square)
            {
                float rawSide = Mathf.Sqrt(width * width + depth * depth) * Mathf.Sqrt(2f);
                float side = Mathf.Max(pieceSpacing, Mathf.Round(rawSide / pieceSpacing) * pieceSpacing);
                return "side " + FormatMeters(side);
            }
            float roundedWidth = Mathf.Max(pieceSpacing, Mathf.Round(width * 2f / pieceSpacing) * pieceSpacing);
            float roundedDepth = Mathf.Max(pieceSpacing, Mathf.Round(depth * 2f / pieceSpacing) * pieceSpacing);
            return FormatMeters(roundedWidth) + " × " + FormatMeters(roundedDepth);
        }

        private static string FormatMeters(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture) + " m";
        }

        private void RefreshShapeToolCard()
        {
            if (!_shapeToolMode)
            {
                return;
            }
            // The description area of the selected tool piece is refreshed by SetupPieceInfo,
            // so the live shape metrics are appended to it.
            if (!InfinityHammerBridge.TryGetActiveToolSelectionPiece("Shape Tool",
                    out Piece toolSelection)
                || !toolSelection)
            {
                _shapeDescriptionPiece = null;
                _shapeDescriptionValue = null;
                return;
            }

            string baseDescription = toolSelection.m_description ?? string.Empty;
            int metricsStart = baseDescription.IndexOf(
                ShapeDescriptionMarker, StringComparison.Ordinal);
            if (metricsStart >= 0)
            {
                baseDescription = baseDescription.Substring(0, metricsStart);
            }

            string shapeMetrics;
            if (!string.IsNullOrEmpty(_prefabId) && ZNetScene.instance
                && ZNetScene.instance.GetPrefab(_prefabId) is GameObject shapePrefab)
            {
                ResolvedPrefabPlacement metadata = ResolvePlacementMetadata(shapePrefab);
                float pieceSpacing = GetSpacing(shapePrefab);
                float ringSpacingBase = GetShapeRingSpacingBase(shapePrefab, metadata);
                shapeMetrics = ShapeDescriptionMarker + _mode + " / " + GetShapeFillLabel()
                    + "\nSize: " + GetShapeSizeLabel(pieceSpacing)
                    + " · Preview: " + (_shapeLayoutOverLimit ? ">" + MaximumPlacements
                        : _placements.Count.ToString(CultureInfo.InvariantCulture))
                    + "\nPiece spacing: " + FormatMeters(pieceSpacing)
                    + " · Gap: " + FormatMeters(_gapMeters)
                    + "\nRotation: "
                    + (_rotationSteps * RotationStepDegrees).ToString("0.#", CultureInfo.InvariantCulture)
                    + "°";
                if (_shapeFillMode == ShapeFillMode.Concentric
                    && _mode == PieceRepeaterMode.Circle && _circleRingCount >= 0)
                {
                    shapeMetrics += " · Rings: "
                        + _circleRingCount.ToString(CultureInfo.InvariantCulture)
                        + " + grid core";
                }
                else if (_shapeFillMode == ShapeFillMode.Concentric)
                {
                    float ringSpacing = _mode == PieceRepeaterMode.Circle
                        ? pieceSpacing * 0.8660254f
                        : GetShapeRingSpacing(shapePrefab, metadata);
                    shapeMetrics += " · Ring spacing: " + FormatMeters(ringSpacing);
                }
            }
            else
            {
                shapeMetrics = ShapeDescriptionMarker + _mode + " / " + GetShapeFillLabel()
                    + "\nSample a piece to show spacing and size.";
            }
            string description = baseDescription + shapeMetrics;

            if (ReferenceEquals(_shapeDescriptionPiece, toolSelection)
                && string.Equals(_shapeDescriptionValue, shapeMetrics, StringComparison.Ordinal))
            {
                return;
            }
            if (ReferenceEquals(_shapeDescriptionPiece, toolSelection)
                && Time.frameCount - _shapeDescriptionLastRefreshFrame < 6)
            {
                return;
            }

            toolSelection.m_description = description;
            try
            {
                if (Hud.instance && SetupPieceInfoMethod != null)
                {
                    SetupPieceInfoMethod.Invoke(Hud.instance, new object[] { toolSelection });
                }
            }
            catch (Exception exception)
            {
                CyriVexPlugin.ModLogger?.LogDebug("Could not refresh Shape Tool card values: " + exception.Message);
            }
            _shapeDescriptionPiece = toolSelection;
            _shapeDescriptionValue = shapeMetrics;
            _shapeDescriptionLastRefreshFrame = Time.frameCount;
        }
        private void GenerateOutlineEdges(Vector3[] corners, float spacing, GameObject prefab,
            ResolvedPrefabPlacement metadata)
        {
            float wideInset = GetWidePanelInset(prefab, metadata, spacing, out bool squarePanel);
            float signedArea = 0f;
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 start = corners[i];
                Vector3 end = corners[(i + 1) % corners.Length];
                signedArea += start.x * end.z - end.x * start.z;
            }
            bool clockwise = signedArea >= 0f;

            for (int side = 0; side < corners.Length; side++)
            {
                Vector3 start = corners[side];
                Vector3 end = corners[(side + 1) % corners.Length];
                Vector3 axis = end - start;
                float length = axis.magnitude;
                if (length < 0.05f)
                {
                    continue;
                }
                int edgeCount = Mathf.Max(1, Mathf.RoundToInt(length / spacing));
                // The winding decides which side of each edge is inward.
                Vector3 sideDirection = axis / length;
                Quaternion rotation = Quaternion.LookRotation(sideDirection, Vector3.up);
                Vector3 lateral = new Vector3(-sideDirection.z, 0f, sideDirection.x);
                Vector3 inset = clockwise ? lateral : -lateral;
                for (int index = 0; index < edgeCount; index++)
                {
                    float amount = (index + 0.5f) / edgeCount;
                    Vector3 p = Vector3.Lerp(start, end, amount) + inset * wideInset;
                    if (squarePanel && index == 0 && side > 0 && _placements.Count > 0)
                    {
                        // A square vertex is already covered by the previous edge's last piece;
                        // skip the duplicate at the same spot.
                        if ((_placements[_placements.Count - 1].Position - p).sqrMagnitude < 0.0025f)
                        {
                            continue;
                        }
                    }
                    _placements.Add(new Placement(p, rotation));
                    if (_placements.Count > MaximumPlacements)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>Detects a wide square setpiece and returns the prefab-local half-width that needs outward clearance.</summary>
        private static float GetWidePanelInset(GameObject prefab, ResolvedPrefabPlacement metadata, float spacing,
            out bool squarePanel)
        {
            squarePanel = false;
            // Only wide edge-chain panels (deep along both axes) are moved inward by half their depth,
            // so their body stays inside the shape; narrow pieces keep exactly the edge they were sampled on.
            if (!prefab || metadata.ProfileType != RepeatProfileType.EdgeChain || !metadata.SupportsX
                || !metadata.SupportsZ
                || (metadata.Axis != PrefabRepeatAxis.X && metadata.Axis != PrefabRepeatAxis.Z))
            {
                return 0f;
            }
            Bounds bounds = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            float axisSize = metadata.Axis == PrefabRepeatAxis.X ? bounds.size.x : bounds.size.z;
            float depth = metadata.Axis == PrefabRepeatAxis.X ? bounds.size.z : bounds.size.x;
            if (axisSize < spacing * 0.75f || depth < spacing * 0.75f)
            {
                return 0f;
            }
            squarePanel = Mathf.Abs(axisSize - depth) < spacing * 0.1f;
            return depth * 0.5f;
        }

        // =======================================================================================
        // Terrain tracing: lay rows along an existing wall of placed pieces.
        //
        // Sample the piece to lay, press the trace chord on one wall piece and again on the other
        // end; the placed pieces of that kind between them form the course. The row is offset
        // beside the wall (or set on its top), can be stacked, flipped to the other side and
        // nudged; nothing is placed until the place chord is pressed.
        // =======================================================================================

        /// <summary>True while a traced row is shaping the path instead of the ordinary waypoint controls.</summary>
        private bool IsTracing => _traceActive && _points.Count > 0;

        internal bool HasTraceBase => _traceBase.Count >= 2;
        /// <summary>The current repeat distance, for the settings panel.</summary>
        internal float TraceOffset => _traceOffset;
        /// <summary>Prefab name of the piece being traced, for the settings panel.</summary>
        internal string TraceTargetLabel => _traceTarget ? Utils.GetPrefabName(_traceTarget.gameObject) : null;

        /// <summary>The first press takes the start piece of the wall, the second takes its end and traces between them.</summary>
        private void HandleTraceChord(Player player)
        {
            Piece piece;
            Vector3 point;
            Vector3 normal;
            // Nothing aimed at a wall piece: a pending start is cleared, so a stale start cannot be reused.
            if (!TryGetAimedPiece(player, out piece, out point, out normal))
            {
                if (_tracePendingStart)
                {
                    _tracePendingStart = null;
                    Notify("Trace start cleared");
                    return;
                }
                Notify("Trace wall: aim at a wall piece");
                return;
            }

            if (!_tracePendingStart)
            {
                _tracePendingStart = piece;
                _tracePendingPoint = point;
                _tracePendingNormal = normal;
                CyriVexPlugin.ModLogger?.LogInfo(
                    "[Line Tool] Trace start: " + Utils.GetPrefabName(piece.gameObject)
                    + " at " + piece.transform.position.ToString("F1") + " aimed "
                    + point.ToString("F1") + ".");
                Notify("Trace start: " + Utils.GetPrefabName(piece.gameObject) + ". Aim at the end and press again");
                return;
            }

            _traceLastOk = false;
            CyriVexPlugin.ModLogger?.LogInfo(
                "[Line Tool] Trace end: " + Utils.GetPrefabName(piece.gameObject)
                + " at " + piece.transform.position.ToString("F1") + ".");
            TraceWall(_tracePendingStart, _tracePendingPoint, _tracePendingNormal, piece);
            // A failed trace keeps the first end so the player can retry rather than start over.
            if (_traceLastOk)
            {
                _tracePendingStart = null;
            }
        }

        /// <summary>Whether the trace chord was just pressed, honoring the optional extra modifier.</summary>
        private static bool IsTraceChordDown()
        {
            KeyCode key = PluginConfig.PieceRepeaterTraceKey != null
                ? PluginConfig.PieceRepeaterTraceKey.Value : KeyCode.None;
            if (key == KeyCode.None)
            {
                return false;
            }
            KeyCode modifier = PluginConfig.PieceRepeaterTraceModifier != null
                ? PluginConfig.PieceRepeaterTraceModifier.Value : KeyCode.None;
            if (modifier != KeyCode.None && !ToolInput.WasModifierHeld(modifier))
            {
                return false;
            }
            return ToolInput.WasBoundKeyOrMouseDown(key);
        }

        /// <summary>Whether the next-row chord was just pressed, honoring the optional extra modifier.</summary>
        private static bool IsNextRowChordDown()
        {
            KeyCode key = PluginConfig.PieceRepeaterNextRowKey != null
                ? PluginConfig.PieceRepeaterNextRowKey.Value : KeyCode.None;
            if (key == KeyCode.None)
            {
                return false;
            }
            KeyCode modifier = PluginConfig.PieceRepeaterNextRowModifier != null
                ? PluginConfig.PieceRepeaterNextRowModifier.Value : KeyCode.None;
            if (modifier != KeyCode.None && !ToolInput.WasModifierHeld(modifier))
            {
                return false;
            }
            return ToolInput.WasBoundKeyOrMouseDown(key);
        }

        /// <summary>Remembers the wall piece under the crosshair, for the settings panel to trace.</summary>
        internal void CaptureTraceTarget()
        {
            Player player = Player.m_localPlayer;
            _traceTarget = null;
            Piece piece;
            Vector3 point;
            Vector3 normal;
            if (!player || !TryGetAimedPiece(player, out piece, out point, out normal))
            {
                return;
            }
            _traceTarget = piece;
            _traceAimPoint = point;
            _traceAimNormal = normal;
        }

        private static bool TryGetAimedPiece(Player player, out Piece piece, out Vector3 point,
            out Vector3 normal)
        {
            piece = null;
            point = Vector3.zero;
            normal = Vector3.up;
            GameCamera camera = GameCamera.instance;
            if (!camera)
            {
                return false;
            }
            RaycastHit[] hits = Physics.RaycastAll(new Ray(camera.transform.position, camera.transform.forward),
                TraceAimDistance, ~4, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (!hit.collider || hit.collider.GetComponentInParent<Player>() == player)
                {
                    continue;
                }
                Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
                if (!hitPiece)
                {
                    // Within reach but not a piece: a deliberate miss, NOT a skip to the next hit.
                    return false;
                }
                piece = hitPiece;
                point = hit.point;
                normal = hit.normal;
                return true;
            }
            return false;
        }

        /// <summary>Traces the wall captured when the settings panel opened, so aiming at a wall is not needed there.</summary>
        internal void TraceCapturedWall()
        {
            if (!_traceTarget)
            {
                Notify("Trace wall: look at a wall piece when you open the settings, then press Trace wall.");
                return;
            }
            TraceWall(_traceTarget, _traceAimPoint, _traceAimNormal);
        }

        /// <summary>The next-row chord: cancels a pending trace start, otherwise adds the next row beside the traced wall.</summary>
        private void HandleNextRowChord()
        {
            // A second end is pending: cancel it, which also clears the region already traced.
            if (_tracePendingStart)
            {
                _tracePendingStart = null;
                ClearTracedRow();
                Notify("Trace cleared. Aim at a new start and press Right Alt + MMB.");
                return;
            }
            if (HasTraceBase)
            {
                TraceNextRow();
                return;
            }
            Notify("Trace a wall first (Right Alt + MMB, then again at the end).");
        }

        private void ClearTracedRow()
        {
            _traceBase.Clear();
            _traceAnchor = null;
            _traceActive = false;
            _traceRows.Clear();
            _points.Clear();
            _hasLockedStartPlacement = false;
            _hasLockedStartAnchor = false;
            _lockedStartAnchorIsSnap = false;
            UpdatePreview();
        }

        /// <summary>Moves the traced row one row width further out from the wall.</summary>
        internal void TraceNextRow()
        {
            if (!HasTraceBase)
            {
                Notify("Next row: trace a wall first.");
                return;
            }
            GameObject prefab;
            ResolvedPrefabPlacement metadata;
            if (!TryGetTracePiece(out prefab, out metadata))
            {
                return;
            }

            _traceRowCount++;
            _traceOffset = _traceFirstOffset + ((_traceRowCount - 1) * _traceRowStep);
            ApplyTrace("Next row");
        }

        /// <summary>Adds rows at the width already set, without sampling a new wall end.</summary>
        internal void AdjustTraceRows(int direction)
        {
            if (!HasTraceBase)
            {
                return;
            }
            // Two-finger trackpads can emit adjacent wheel samples without changing their finger count. Ignoring a
            // second row-count sample inside the same gesture lets one downward swipe remove just one row.
            if (Time.unscaledTime - _lastTraceRowStepTime < 0.3f)
            {
                return;
            }
            _lastTraceRowStepTime = Time.unscaledTime;
            int existingRows = _traceRows.Count;
            int nextRows = direction > 0 ? existingRows + 1 : Mathf.Max(0, existingRows - 1);
            if (nextRows == 0)
            {
                // Never leave an invisible zero-row path. The trace can be started again by aiming at a wall.
                return;
            }
            RebuildTraceRows(nextRows);
            UpdatePreview();
            Notify((direction > 0 ? "More rows" : "Fewer rows") + ": " + nextRows
                + " row(s) at " + _traceOffset.ToString("0.##")
                + " m spacing (Shift+wheel changes spacing, " + PlaceChordLabel + " places)");
        }

        /// <summary>Flips the row to the other face of the traced wall.</summary>
        internal void FlipTraceSide()
        {
            if (!HasTraceBase)
            {
                Notify("Flip side: trace a wall first.");
                return;
            }
            GameObject prefab;
            ResolvedPrefabPlacement metadata;
            if (!TryGetTracePiece(out prefab, out metadata))
            {
                return;
            }
            _traceSide = -_traceSide;
            ApplyTrace("Flipped side");
        }

        /// <summary>Shifts the whole row sideways, for lining it up with the ground it rides on.</summary>
        internal void NudgeTraceOffset(float delta)
        {
            if (!HasTraceBase)
            {
                return;
            }
            _traceOffset = Mathf.Max(0f, Mathf.Round((_traceOffset + delta) * 100f) / 100f);
            // With several rows stacked, every row must be rebuilt at the new spacing.
            if (_traceRows.Count > 1)
            {
                RebuildTraceRows(_traceRows.Count);
                UpdatePreview();
                return;
            }
            ApplyTrace(null);
        }

        /// <summary>Offsets a stored centreline for one additional traced row.</summary>
        private List<Vector3> OffsetRow(List<Vector3> row)
        {
            return LineTrace.Offset(row, _traceSide * _traceOffset)
                .ConvertAll(p => new Vector3(p.x, _traceRowY, p.z));
        }

        /// <summary>Rebuilds every requested row from the wall's own course.</summary>
        private void RebuildTraceRows(int count)
        {
            _traceRows.Clear();
            List<Vector3> anchor = _traceAnchor;
            for (int i = 0; i < count; i++)
            {
                List<Vector3> row = anchor == null
                    ? TracedRowPoints(_traceOffset)
                    : OffsetRow(anchor);
                _traceRows.Add(row);
                anchor = row;
            }
            _points.Clear();
            _points.AddRange(_traceRows[_traceRows.Count - 1]);
            _hasLockedStartPlacement = false;
            _hasLockedStartAnchor = false;
            _lockedStartAnchorIsSnap = false;
            _traceActive = true;
        }

        private void TraceWall(Piece wall, Vector3 aimPoint, Vector3 aimNormal,
                               Piece endPiece = null)
        {
            GameObject prefab;
            ResolvedPrefabPlacement metadata;
            if (!TryGetTracePiece(out prefab, out metadata))
            {
                CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Trace stopped before tracing: sampled piece '"
                                   + (_prefabId ?? "none") + "' is not usable (see the centre message).");
                return;
            }

            string prefabName = Utils.GetPrefabName(wall.gameObject);
            GameObject wallPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (!wallPrefab)
            {
                Notify("Trace wall: '" + prefabName + "' is not a known piece.");
                return;
            }

            var wallMetadata = PrefabPlacementMetadata.Resolve(prefabName, wallPrefab, PrefabRepeatAxis.Auto);
            Bounds wallBounds = PrefabPlacementMetadata.GetLocalRendererBounds(wallPrefab);
            bool wallAlongX = RepeatsAlongX(wallMetadata, wallBounds);

            // Gather every placed piece of this same kind near enough to be part of the same course, and note
            // which ones were aimed at as the start and end.
            var segments = new List<TraceSegment>();
            int startIndex = -1;
            int endIndex = -1;
            Vector3 searchCenter = wall.transform.position;
            foreach (WearNTear candidate in WearNTear.GetAllInstances())
            {
                if (!candidate)
                {
                    continue;
                }
                Transform t = candidate.transform;
                if ((t.position - searchCenter).sqrMagnitude > TraceSearchRadius * TraceSearchRadius)
                {
                    continue;
                }
                if (!string.Equals(Utils.GetPrefabName(candidate.gameObject), prefabName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (candidate.gameObject == wall.gameObject)
                {
                    startIndex = segments.Count;
                }
                if (endPiece && candidate.gameObject == endPiece.gameObject)
                {
                    endIndex = segments.Count;
                }
                segments.Add(PieceEnds(t, wallBounds, wallAlongX, wallMetadata));
            }
            if (startIndex < 0)
            {
                CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Trace start not found among " + prefabName
                                   + " pieces (pieces found=" + segments.Count + ").");
                Notify("Trace wall: that piece is not a structural piece the tool can follow.");
                return;
            }

            // The first piece's height is a fallback joining tolerance only. It must not decide
            // which already-placed branch is "most downhill" at ordinary steps/corners.
            float heightTolerance = Mathf.Max(0.25f, wallBounds.size.y
                * Mathf.Abs(wall.transform.lossyScale.y) * 0.75f);
            var ordered = new List<Vector3>();
            int chained;
            if (endPiece)
            {
                if (endIndex < 0)
                {
                    // The second end is not a piece of this kind: refuse the trace.
                    CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Trace end not found among " + prefabName
                        + " pieces (end piece=" + (endPiece ? Utils.GetPrefabName(endPiece.gameObject) : "none")
                        + ", pieces found=" + segments.Count + ").");
                    Notify("Trace end must be the same kind of piece as the start");
                    return;
                }
                // Both ends chosen: walk between them, and refuse an end that is not connected to the start rather
                // than draw a straight line across the gap.
                float pieceLength = (segments[startIndex].A - segments[startIndex].B).magnitude;
                float tolerance = Mathf.Max(TraceJoinTolerance, pieceLength * 0.6f);
                float span = tolerance;
                ordered = LineTrace.ChainBetween(segments, startIndex, endIndex,
                    tolerance, span, TraceMaxPieces, out chained);
                if (ordered.Count < 2)
                {
                    // Log where the walk from the start ended and what lies near it, to show the gap.
                    int towardEnd;
                    List<Vector3> path = LineTrace.Chain(segments, startIndex,
                        tolerance, span, TraceMaxPieces, out towardEnd);
                    if (path.Count >= 2)
                    {
                        LogNearestToPoint(segments, path[0], "chain end A");
                        LogNearestToPoint(segments, path[path.Count - 1], "chain end B");
                    }
                    LogTraceNeighbours(segments, startIndex, wall.transform);
                    Vector3 A = segments[startIndex].A, B = segments[endIndex].A;
                    CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Trace end not joined: " + prefabName
                        + " pieces in range=" + segments.Count
                        + " start=" + A.ToString("F1") + " end=" + B.ToString("F1")
                        + " horizontal=" + new Vector2(A.x - B.x, A.z - B.z).magnitude.ToString("0.0") + "m"
                        + " vertical=" + Mathf.Abs(A.y - B.y).ToString("0.0") + "m"
                        + "; the chain from the start reached "
                        + towardEnd + " piece(s) (pieceLength="
                        + pieceLength.ToString("0.0") + " heightTolerance=" + span.ToString("0.0") + ").");
                    Notify("Trace end is not joined to the start (gap or different course)");
                    return;
                }
            }
            else
            {
                ordered = LineTrace.Chain(segments, startIndex,
                    TraceJoinTolerance, heightTolerance, TraceMaxPieces, out chained);
            }
            if (ordered.Count < 2)
            {
                Notify("Trace wall: could not follow '" + prefabName + "'.");
                return;
            }

            _traceBase.Clear();
            _traceBase.AddRange(ordered);
            _traceAnchor = null;
            _traceWallPrefab = prefabName;
            // From the spot the player actually aimed at - the same side they are standing on.
            Player player = Player.m_localPlayer;
            // A normal with any horizontal component says the aim is on the wall's own face;
            // an upward normal means the top of the wall was aimed at.
            bool sideFace = Mathf.Abs(aimNormal.y) < TraceSideFaceMaxNormalY;
            _traceOnTop = aimNormal.y >= TraceSideFaceMaxNormalY;
            Vector3 referencePoint = sideFace ? aimPoint + aimNormal * 0.3f
                : player ? player.transform.position : aimPoint;
            _traceSide = LineTrace.SideOf(_traceBase, referencePoint);
            float wallHalf = HalfTransverse(wallBounds, wallAlongX) * Mathf.Abs(wall.transform.lossyScale.x);
            Bounds rowBounds = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            float rowHalf = HalfTransverse(rowBounds, RepeatsAlongX(metadata, rowBounds));
            // One row width, so each further row lands beside the previous one.
            _traceRowStep = Mathf.Max(0.1f, rowHalf * 2f);

            // On top of the wall the row rests on the aimed top face; beside it, the row rests at the
            // wall's lowest snap point and sits one wall half plus one row half out from its course.
            string levelSource = "root";
            float levelHeight = ordered[0].y;
            if (_traceOnTop)
            {
                levelHeight = aimPoint.y;
                levelSource = "top face";
                _traceRowY = levelHeight - rowBounds.min.y + metadata.CenterOffset.y;
                _traceOffset = 0f;
            }
            else
            {
                var wallSnapPoints = new List<Transform>();
                wall.GetSnapPoints(wallSnapPoints);
                float lowestSnap = float.MaxValue;
                foreach (Transform snap in wallSnapPoints)
                {
                    if (snap.position.y < lowestSnap)
                    {
                        lowestSnap = snap.position.y;
                        levelHeight = snap.position.y;
                        levelSource = "snap '" + snap.name + "'";
                    }
                }
                _traceRowY = levelHeight - rowBounds.min.y + metadata.CenterOffset.y;
                _traceOffset = wallHalf + rowHalf;
            }
            _traceFirstOffset = _traceOffset;
            _traceRowCount = 1;

            CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Traced " + chained + " " + prefabName + " piece(s) into "
                               + _traceBase.Count + " vertices; aimed " + Utils.GetPrefabName(wall.gameObject)
                               + " at " + aimPoint.ToString("F1") + " normal " + aimNormal.ToString("F2")
                               + "; level from " + levelSource + " y=" + levelHeight.ToString("0.##")
                               + "; side=" + _traceSide + " offset=" + _traceOffset.ToString("0.##")
                               + (_traceOnTop ? " (on top of the wall)"
                                  : " (wall half " + wallHalf.ToString("0.##")
                                    + " + row half " + rowHalf.ToString("0.##") + ")") + ".");
            _traceLastOk = true;
            ApplyTrace("Traced " + chained + " " + prefabName + " piece(s)");
        }

        /// <summary>The wall course moved sideways by <paramref name="offset"/> and set at the row height.</summary>
        private List<Vector3> TracedRowPoints(float offset)
        {
            List<Vector3> row = LineTrace.Offset(_traceBase, _traceSide * offset);
            var points = new List<Vector3>(row.Count);
            foreach (Vector3 p in row)
            {
                points.Add(new Vector3(p.x, _traceRowY, p.z));
            }
            return points;
        }

        /// <summary>How far from the wall row <paramref name="row"/> should land — the last one keeps what the
        /// player set with the wheel.</summary>
        private float TracedRowOffset(int row)
        {
            return row == _traceRowCount - 1
                ? _traceOffset
                : _traceFirstOffset + (row * _traceRowStep);
        }

        /// <summary>Puts the traced row up as the current path, replacing any previous rows, and refreshes the preview.</summary>
        private void ApplyTrace(string headline)
        {
            if (!HasTraceBase)
            {
                return;
            }
            _points.Clear();
            _points.AddRange(TracedRowPoints(_traceOffset));
            _traceRows.Clear();
            _traceRows.Add(new List<Vector3>(_points));
            _traceAnchor = null;
            // A traced row has no locked start piece.
            _hasLockedStartPlacement = false;
            _hasLockedStartAnchor = false;
            _lockedStartAnchorIsSnap = false;
            _traceActive = true;
            UpdatePreview();

            if (PluginConfig.IsVerboseLogging())
            {
                Player player = Player.m_localPlayer;
                CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Trace detail: player=" + (player ? player.transform.position.ToString("F1") : "?")
                                   + " side=" + _traceSide + " offset=" + _traceOffset.ToString("0.##")
                                   + " rowPrefab=" + _prefabId
                                   + "\n  wall=" + FormatPoints(_traceBase)
                                   + "\n  row=" + FormatPoints(_points)
                                   + "\n  placements(" + _placements.Count + ")=" + FormatPlacements(_placements));
            }
            string detail = "offset " + _traceOffset.ToString("0.##") + " m";
            Notify((headline != null ? headline + ", " : "Trace ") + detail
                   + " (Shift+wheel nudges, " + PlaceChordLabel + " places)");
        }

        /// <summary>Common prerequisites for tracing, reported in the centre of the screen as they arise.</summary>
        private bool TryGetTracePiece(out GameObject prefab, out ResolvedPrefabPlacement metadata)
        {
            prefab = null;
            metadata = default(ResolvedPrefabPlacement);
            if (_shapeToolMode)
            {
                Notify("Trace wall works with the Line Tool, not the Shape Tool.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(_prefabId) || !ZNetScene.instance)
            {
                Notify("Trace wall: first sample the piece to lay along the wall with "
                    + PluginConfig.FormatKeyLabel(PluginConfig.PieceRepeaterSampleKey.Value) + ".");
                return false;
            }
            prefab = ZNetScene.instance.GetPrefab(_prefabId);
            if (!prefab)
            {
                Notify("Trace wall: the sampled piece is no longer available.");
                return false;
            }
            metadata = ResolvePlacementMetadata(prefab);
            if ((PrefabPlacementMetadata.IsExcludedPiece(prefab) || !metadata.Enabled
                || metadata.Status != RepeatProfileStatus.Ready) && !AnarchyModeActive)
            {
                Notify(ToolDisplayName + ": enable this piece and give it a Ready profile in VanillaPieces.yml before tracing.");
                return false;
            }
            _mode = PieceRepeaterMode.Path;
            return true;
        }

        private bool TryGetTraceTopHeight(Vector3 position, out float height)
        {
            height = 0f;
            Vector3 start = new Vector3(position.x, _traceRowY + 3f, position.z);
            int count = Physics.RaycastNonAlloc(start, Vector3.down, _surfaceRayHits, 6f, ~0,
                QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            Player player = Player.m_localPlayer;
            for (int i = 0; i < count; i++)
            {
                Collider collider = _surfaceRayHits[i].collider;
                if (!collider || collider.isTrigger)
                {
                    continue;
                }
                Transform t = collider.transform;
                if ((_previewRoot && t.IsChildOf(_previewRoot.transform))
                    || (_snapProbeContainer && t.IsChildOf(_snapProbeContainer.transform))
                    || (player && t.IsChildOf(player.transform))
                    || !collider.GetComponentInParent<Piece>())
                {
                    continue;
                }
                float hitHeight = _surfaceRayHits[i].point.y;
                if (hitHeight > best)
                {
                    best = hitHeight;
                }
            }
            if (float.IsNegativeInfinity(best))
            {
                return false;
            }
            height = best;
            return true;
        }

        /// <summary>Lays a Ground Prop along a traced path, sampled at <c>spacing</c> along the curve. Each placement
        /// is <c>CenterOffset</c> back along its heading, with its bottom on the ground — the terrain, or the traced
        /// wall's own top — or at the row height in level mode.</summary>
        private void GenerateTracedPropLayout(IList<Vector3> points, float spacing,
            ResolvedPrefabPlacement metadata)
        {
            float heightOffset = -metadata.BottomOffset;
            bool sameHeight = IsSameHeightHeld();
            List<Placement> sampled = SamplePolyline(points, spacing);
            foreach (Placement p in sampled)
            {
                if (_placements.Count >= MaximumPlacements)
                {
                    return;
                }
                Quaternion rotation = PluginConfig.PieceRepeaterPropFollowCurve.Value
                    ? p.Rotation * Quaternion.Euler(0f, metadata.TangentYawOffset, 0f)
                    : p.Rotation;
                Vector3 position = p.Position - rotation * metadata.CenterOffset;
                if (sameHeight)
                {
                    position.y = _traceRowY - metadata.CenterOffset.y;
                }
                else if (_traceOnTop)
                {
                    position.y = TryGetTraceTopHeight(position, out float wallHeight)
                        ? wallHeight + heightOffset
                        : _traceRowY - metadata.CenterOffset.y;
                }
                else if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(position, out float ground)
                    && !float.IsNaN(ground))
                {
                    position.y = ground + heightOffset;
                }
                _placements.Add(new Placement(position, rotation));
            }
        }
        private void GenerateTracedLayout(IList<Vector3> points, GameObject prefab,
            ResolvedPrefabPlacement metadata)
        {
            int before = _placements.Count;
            Bounds rendererBounds = PrefabPlacementMetadata.GetLocalRendererBounds(prefab);
            bool alongX = RepeatsAlongX(metadata, rendererBounds);
            Vector3 localAxis = metadata.JoinEnd - metadata.JoinStart;
            localAxis.y = 0f;
            bool hasJoin = localAxis.sqrMagnitude > 0.0001f;
            Vector3 axis = hasJoin ? localAxis.normalized : (alongX ? Vector3.right : Vector3.forward);
            float length = Mathf.Max(0.1f, hasJoin ? localAxis.magnitude
                : (alongX ? rendererBounds.size.x : rendererBounds.size.z));
            float width = Mathf.Max(length * 0.5f, length + _gapMeters);
            float yaw = _rotationSteps * RotationStepDegrees;
            bool sameHeight = IsSameHeightHeld();
            int emptyGround = 0;
            float centreHeight = _traceRowY - metadata.CenterOffset.y;
            float heightOffset = -metadata.BottomOffset; // same offset preview and the plain path apply

            // Centreline walked in tiles the width of the prefab's own footprint, so adjacent pieces touch.
            foreach (TraceTile tile in LineTrace.Tile(
                new List<Vector3>(points), width, TraceCornerDegrees))
            {
                if (_placements.Count >= MaximumPlacements)
                {
                    break;
                }
                float angle = Vector3.SignedAngle(axis, tile.Direction, Vector3.up);
                Quaternion rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(0f, angle, 0f);
                Vector3 fromPivot = rotation * metadata.PositionOffset;
                Vector3 position = tile.Center - rotation * metadata.CenterOffset + fromPivot;
                if (sameHeight)
                {
                    position.y = centreHeight + fromPivot.y;
                }
                else if (_traceOnTop)
                {
                    position.y = (TryGetTraceTopHeight(position, out float wallHeight)
                        ? wallHeight + heightOffset : centreHeight) + fromPivot.y;
                }
                else
                {
                    if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(position, out float ground)
                        && !float.IsNaN(ground))
                    {
                        position.y = ground + heightOffset;
                    }
                    else
                    {
                        position.y += heightOffset;
                        emptyGround++;
                    }
                    position.y += fromPivot.y;
                }
                _placements.Add(new Placement(position, rotation));
            }

            if (!sameHeight && emptyGround > 0 && PluginConfig.IsVerboseLogging())
            {
                CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Traced row: " + emptyGround
                    + " tile(s) had no terrain sample and kept the row height.");
            }
            for (int i = before; i < _placements.Count; i++)
            {
                _outline.Add(_placements[i].Position);
            }
        }

        /// <summary>Log the pieces whose ends land closest to a chain end, so a second
        /// wall end that fails to join shows how far away it actually falls.</summary>
        private static void LogNearestToPoint(List<TraceSegment> segments,
                                              Vector3 point, string label)
        {
            var rows = new List<KeyValuePair<float, string>>();
            for (int i = 0; i < segments.Count; i++)
            {
                Vector3[] ends = { segments[i].A, segments[i].B };
                for (int e = 0; e < 2; e++)
                {
                    float flat = new Vector2(ends[e].x - point.x, ends[e].z - point.z).magnitude;
                    rows.Add(new KeyValuePair<float, string>(
                        flat, "#" + i + (e == 0 ? "a" : "b") + " " + flat.ToString("0.00")
                        + "m dy=" + (ends[e].y - point.y).ToString("0.00")));
                }
            }
            rows.Sort((x, y) => x.Key.CompareTo(y.Key));
            var parts = new List<string>();
            for (int r = 0; r < rows.Count && r < 5; r++)
            {
                parts.Add(rows[r].Value);
            }
            CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Trace " + label + " at " + point.ToString("F2")
                + ": nearest ends " + string.Join(" | ", parts.ToArray()));
        }

        /// <summary>Log where the traced start piece's own ends sit in relation to the other pieces of its kind,
        /// closest first, to show why the trace stopped there.</summary>
        private static void LogTraceNeighbours(List<TraceSegment> segments,
                                               int startIndex, Transform start)
        {
            Vector3[] ends = { segments[startIndex].A, segments[startIndex].B };
            string[] names = { "A", "B" };
            var rows = new List<KeyValuePair<float, string>>();
            for (int i = 0; i < segments.Count; i++)
            {
                if (i == startIndex)
                {
                    continue;
                }
                Vector3[] other = { segments[i].A, segments[i].B };
                string[] otherNames = { "a", "b" };
                float best = float.MaxValue;
                string bestText = "";
                for (int e = 0; e < 2; e++)
                {
                    for (int o = 0; o < 2; o++)
                    {
                        float flat = new Vector2(ends[e].x - other[o].x, ends[e].z - other[o].z).magnitude;
                        if (flat < best)
                        {
                            best = flat;
                            bestText = names[e] + "-" + otherNames[o] + " dy=" + (ends[e].y - other[o].y).ToString("0.00")
                                + " otherLength=" + (segments[i].A - segments[i].B).magnitude.ToString("0.00");
                        }
                    }
                }
                rows.Add(new KeyValuePair<float, string>(best, "#" + i + " "
                    + best.ToString("0.00") + "m " + bestText));
            }
            rows.Sort((x, y) => x.Key.CompareTo(y.Key));
            var parts = new List<string>();
            for (int r = 0; r < rows.Count && r < 6; r++)
            {
                parts.Add(rows[r].Value);
            }
            Vector3 axis = ends[1] - ends[0];
            CyriVexPlugin.ModLogger?.LogInfo("[Line Tool] Trace neighbours of start piece: A=" + ends[0].ToString("F2")
                + " B=" + ends[1].ToString("F2")
                + " axisPitch=" + (Mathf.Atan2(axis.y, new Vector2(axis.x, axis.z).magnitude) * Mathf.Rad2Deg).ToString("0.0")
                + "deg yaw=" + start.eulerAngles.y.ToString("0")
                + " pitch=" + start.eulerAngles.x.ToString("0") + " roll=" + start.eulerAngles.z.ToString("0")
                + " joinTolerance=" + TraceJoinTolerance.ToString("0.00") + "m; closest: " + string.Join(" | ", parts.ToArray()));
        }

        private static string FormatPoints(IList<Vector3> points)
        {
            var parts = new List<string>(points.Count);
            foreach (Vector3 p in points)
            {
                parts.Add("(" + p.x.ToString("0.0") + "," + p.y.ToString("0.0") + "," + p.z.ToString("0.0") + ")");
            }
            return string.Join(" ", parts.ToArray());
        }
        private static string FormatPlacements(IList<Placement> placements)
        {
            var parts = new List<string>(placements.Count);
            foreach (Placement p in placements)
            {
                parts.Add("(" + p.Position.x.ToString("0.0") + "," + p.Position.y.ToString("0.0") + ","
                          + p.Position.z.ToString("0.0") + " yaw" + p.Rotation.eulerAngles.y.ToString("0") + ")");
            }
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>Whether the piece runs along X rather than Z, from its declared axis or its measured footprint.</summary>
        private static bool RepeatsAlongX(ResolvedPrefabPlacement metadata, Bounds bounds)
        {
            if (metadata.Axis == PrefabRepeatAxis.X)
            {
                return true;
            }
            if (metadata.Axis == PrefabRepeatAxis.Z)
            {
                return false;
            }
            return bounds.size.x >= bounds.size.z;
        }

        /// <summary>Half of a piece's width measured across the axis it repeats along, in its own local units.</summary>
        private static float HalfTransverse(Bounds bounds, bool alongX)
        {
            return (alongX ? bounds.size.z : bounds.size.x) * 0.5f;
        }

        /// <summary>
        /// World positions of a piece's two ends, along its long dimension: the declared JoinStart/JoinEnd
        /// points when present, otherwise the renderer bounds' extremes. Scaled and rotated like the placement path.
        /// </summary>
        private static TraceSegment PieceEnds(Transform piece, Bounds localBounds, bool alongX,
                                              ResolvedPrefabPlacement metadata)
        {
            Vector3 scale = piece.lossyScale;
            if (metadata.HasJoins)
            {
                return new TraceSegment(
                    piece.position + piece.rotation * Vector3.Scale(metadata.JoinStart, scale),
                    piece.position + piece.rotation * Vector3.Scale(metadata.JoinEnd, scale));
            }
            Vector3 c = localBounds.center;
            Vector3 lo = alongX
                ? new Vector3(localBounds.min.x, 0f, c.z)
                : new Vector3(c.x, 0f, localBounds.min.z);
            Vector3 hi = alongX
                ? new Vector3(localBounds.max.x, 0f, c.z)
                : new Vector3(c.x, 0f, localBounds.max.z);
            return new TraceSegment(
                piece.position + piece.rotation * Vector3.Scale(lo, scale),
                piece.position + piece.rotation * Vector3.Scale(hi, scale));
        }
        private static readonly MethodInfo SetupPieceInfoMethod = typeof(Hud)
            .GetMethod("SetupPieceInfo", BindingFlags.Instance
                | BindingFlags.NonPublic | BindingFlags.Public,
                null, new[] { typeof(Piece) }, null);
    }
}
