/*
 * Runs a three-click box selection over building pieces while the local player is in place mode
 * with the hammer equipped. Activate must acquire the shared tool session first, and Deactivate
 * releases it. Each Tick samples input and moves a phase machine from AwaitingCornerA through B
 * and C to Locked; in Locked it also routes refinement clicks, pick-up and the two removal chords.
 * The corners become a padded SelectionVolume. Pieces near that volume go into a static candidate
 * buffer for SelectionState, while _keyToRoot maps each ZDO id string to its scene object for the
 * preview, hand-off and removal. DrawHud uses IMGUI calls to render the text that Tick and the
 * action methods compose into _hudLine and _hudNotice.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CyriVex.Config;
using CyriVex.Core;
using CyriVex.Integration;
using CyriVex.Refinement;
using UnityEngine;

namespace CyriVex.Modules.PrecisionAreaPipette
{
    /// <summary>
    /// Implements IToolSession so the coordinator can ask whether the tool is running, stop it, and
    /// block game actions it would otherwise perform on the tool's clicks; the constructor
    /// publishes itself through the static Instance.
    /// </summary>
    internal sealed class PrecisionAreaPipetteController : IToolSession
    {
        /// <summary>
        /// Reported to the coordinator as this session's id.
        /// </summary>
        private const string SessionKey = "precision-select";
        /// <summary>
        /// Seconds of unscaled time between candidate refreshes; at 60 calls per second (delta
        /// about 0.0167) a refresh lands roughly every third Tick.
        /// </summary>
        private const float CandidateRefreshInterval = 0.05f;
        /// <summary>
        /// Metres added to the bounding-sphere radius in CollectCandidates, and also the smallest
        /// radius allowed there.
        /// </summary>
        private const float QueryPadding = 2f;

        /// <summary>
        /// Explicit interface members keep these hooks off the controller's internal surface; they
        /// forward to IsActive and Deactivate.
        /// </summary>
        string IToolSession.SessionId => SessionKey;
        bool IToolSession.IsSessionActive => IsActive;

        void IToolSession.StopSession(string reason) => Deactivate(reason);

        /// <summary>
        /// Blocks nothing unless the tool is active, the player is the local one, build mode is on
        /// and the hammer is equipped. The pause menu defers to ShouldSuppressPauseMenu so Esc is
        /// only swallowed while it cancels something. Placement, attack, remove and interact are
        /// always reported as suppressed under those conditions, so the game does not act on the
        /// same clicks the tool reads.
        /// </summary>
        bool IToolSession.ShouldSuppressPlayerAction(ToolPlayerAction action, Player player)
        {
            if (!IsActive || player != Player.m_localPlayer || !ToolRuntime.InBuildMode || !ToolRuntime.InfinityHammerEquipped)
            {
                return false;
            }

            if (action == ToolPlayerAction.PauseMenu)
            {
                return ShouldSuppressPauseMenu;
            }

            return action == ToolPlayerAction.BuildPlacement
                || action == ToolPlayerAction.Attack
                || action == ToolPlayerAction.Remove
                || action == ToolPlayerAction.Interact;
        }

        /// <summary>
        /// Set by the constructor and cleared by ClearInstance; if two controllers are constructed,
        /// the later one wins.
        /// </summary>
        internal static PrecisionAreaPipetteController Instance { get; private set; }
        internal bool IsActive { get; private set; }

        /// <summary>
        /// A selection counts as cancellable in any phase past AwaitingCornerA, or in
        /// AwaitingCornerA once Corner A holds a value.
        /// </summary>
        internal bool HasCancellableSelection
        {
            get
            {
                if (!IsActive)
                {
                    return false;
                }

                if (Phase != PrecisionAreaPipettePhase.AwaitingCornerA)
                {
                    return true;
                }

                return _cornerA.HasValue;
            }
        }

        internal bool ShouldSuppressPauseMenu
        {
            get
            {
                if (!IsActive)
                {
                    return false;
                }

                // The counter Tick arms after an Esc cancel keeps the menu suppressed for the next
                // few Ticks, covering the case where the menu check runs after the cancel already
                // cleared the selection.
                if (_suppressPauseMenuFrames > 0)
                {
                    return true;
                }

                // Esc only cancels the selection while one exists. With no selection, let the game's
                // normal pause menu open so the player is never trapped in a Precision Select that
                // they just opened and have forgotten about.
                return HasCancellableSelection && ToolInput.WasKeyDown(KeyCode.Escape);
            }
        }

        /// <summary>
        /// Idle only while inactive; Activate moves it to AwaitingCornerA and Deactivate back to
        /// Idle.
        /// </summary>
        internal PrecisionAreaPipettePhase Phase { get; private set; }
        internal SelectionState State => _state;

        /// <summary>
        /// Returns what SelectionState reports as effective, meaning the volume's base selection
        /// combined with manual adds and excludes.
        /// </summary>
        internal IReadOnlyCollection<string> GetEffectiveSelectionKeys()
        {
            return _state.GetEffectiveSelection();
        }

        internal Vector3? CornerA => _cornerA;
        internal Vector3? CornerB => _cornerB;
        internal Vector3? CornerC => _cornerC;

        /// <summary>
        /// Holds the volume plus base, added and excluded key sets; shared with the preview, which
        /// reads it every drawn Tick.
        /// </summary>
        private readonly SelectionState _state = new SelectionState();
        /// <summary>
        /// Rebuilt from scratch by every CollectCandidates call, then topped up for refinement keys
        /// that lie outside the query sphere.
        /// </summary>
        private readonly Dictionary<string, GameObject> _keyToRoot = new Dictionary<string, GameObject>(256);
        private Vector3? _cornerA;
        private Vector3? _cornerB;
        private Vector3? _cornerC;
        private float _candidateTimer;
        /// <summary>
        /// Text the HUD shows; an empty string makes DrawHud draw nothing.
        /// </summary>
        private string _hudLine = string.Empty;
        private string _hudNotice = string.Empty;
        /// <summary>
        /// _hudNotice is appended below _hudLine until Time.unscaledTime passes this value; every
        /// notice setter uses six seconds.
        /// </summary>
        private float _hudNoticeExpiresAt;
        private GUIStyle _hudTitleStyle;
        private GUIStyle _hudBodyStyle;
        private Texture2D _hudPanelTex;
        /// <summary>
        /// Static scratch lists reused between calls and cleared at the start of CollectCandidates;
        /// CandidateBuffer is also read by SelectionState.SetCorners and by the lock log.
        /// </summary>
        private static readonly List<Piece> PieceBuffer = new List<Piece>(256);
        private static readonly List<SelectionCandidate> CandidateBuffer = new List<SelectionCandidate>(256);
        private GameObject _hoverRoot;
        /// <summary>
        /// While true, Tick does nothing but preview until the primary corner input is released.
        /// </summary>
        private bool _awaitPrimaryRelease;
        /// <summary>
        /// Number of Ticks during which leaving place mode is tolerated without counting toward
        /// deactivation.
        /// </summary>
        private int _placeModeGraceFrames;
        /// <summary>
        /// Consecutive Ticks spent outside place mode after the grace ran out; reset whenever place
        /// mode is seen again.
        /// </summary>
        private int _notInPlaceFrames;
        private int _suppressPauseMenuFrames;

        internal PrecisionAreaPipetteController()
        {
            Instance = this;
            Phase = PrecisionAreaPipettePhase.Idle;
        }

        internal void Activate()
        {
            Activate("command");
        }

        /// <summary>
        /// Repeated activation is only logged. A refused session leaves the tool inactive. The
        /// place-mode and piece-menu reads before the state change feed only the closing log line.
        /// </summary>
        internal void Activate(string source)
        {
            if (IsActive)
            {
                CyriVexPlugin.ModLogger?.LogInfo(
                    $"Precision Area Pipette Activate({source}) ignored — already active phase={Phase}.");
                return;
            }

            if (!ToolSessionCoordinator.Acquire(this))
            {
                CyriVexPlugin.ModLogger?.LogWarning("Precision Select could not acquire the world-input session.");
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            bool inPlaceMode = localPlayer != null && localPlayer.InPlaceMode();
            bool pieceSelectionVisible = false;
            try
            {
                pieceSelectionVisible = Hud.IsPieceSelectionVisible();
            }
            catch
            {
                // Hud state unavailable this early — ignore.
            }

            // The session is already held, so the state can now be set. A fresh activation starts
            // at AwaitingCornerA with no corners and an empty selection.
            IsActive = true;
            _hudNotice = string.Empty;
            Phase = PrecisionAreaPipettePhase.AwaitingCornerA;
            // IH's toggle keybind releases on a later frame than this; require a full release once.
            _awaitPrimaryRelease = true;
            // IH enters place mode on activate; InPlaceMode often stays false for several frames.
            _placeModeGraceFrames = 180;
            _notInPlaceFrames = 0;
            TryHidePieceSelectionUi();
            ClearSelectionVisuals();
            UpdateHudText();
            CyriVexPlugin.ModLogger?.LogInfo(
                $"Precision Area Pipette active via {source} " +
                $"place={inPlaceMode} pieceMenu={pieceSelectionVisible} " +
                $"grace={_placeModeGraceFrames} awaitRelease={_awaitPrimaryRelease}.");
        }

        internal void Deactivate()
        {
            Deactivate("unspecified");
        }

        /// <summary>
        /// The early return allows repeated calls once the tool is idle. The corner flags are
        /// captured before clearing only for the log. The session is released before any visuals
        /// are cleared.
        /// </summary>
        internal void Deactivate(string source)
        {
            if (!IsActive && Phase == PrecisionAreaPipettePhase.Idle)
            {
                return;
            }

            PrecisionAreaPipettePhase wasPhase = Phase;
            bool hadCornerA = _cornerA.HasValue;
            bool hadCornerB = _cornerB.HasValue;
            bool hadCornerC = _cornerC.HasValue;
            IsActive = false;
            ToolSessionCoordinator.Release(this);
            _hudNotice = string.Empty;
            Phase = PrecisionAreaPipettePhase.Idle;
            _awaitPrimaryRelease = false;
            _placeModeGraceFrames = 0;
            _notInPlaceFrames = 0;
            ClearSelectionVisuals();
            _hudLine = string.Empty;
            CyriVexPlugin.ModLogger?.LogInfo(
                $"Precision Area Pipette inactive ({source}) " +
                $"wasPhase={wasPhase} cornerA={hadCornerA} cornerB={hadCornerB} cornerC={hadCornerC}.");
        }

        /// <summary>
        /// Works only in Locked with a non-empty effective selection. In dry-run mode it logs the
        /// counts, shows a notice and returns false without handing off. Otherwise the bridge
        /// copies the pieces, and success deactivates the tool and returns true; every failure
        /// keeps the selection locked and returns false.
        /// </summary>
        internal bool TryPickUpSelection()
        {
            if (!IsActive || Phase != PrecisionAreaPipettePhase.Locked)
            {
                CyriVexPlugin.ModLogger?.LogInfo(
                    "[CyriVex] Pick-up ignored — lock a selection first.");
                return false;
            }

            HashSet<string> keys = _state.GetEffectiveSelection();
            if (keys.Count == 0)
            {
                _hudNotice = "Nothing selected to pick up.";
                _hudNoticeExpiresAt = Time.unscaledTime + 6f;
                CyriVexPlugin.ModLogger?.LogWarning(
                    "[CyriVex] Pick-up ignored — effective selection is empty.");
                return false;
            }

            if (PluginConfig.IsDryRunSelection())
            {
                CyriVexPlugin.ModLogger?.LogInfo(
                    $"[CyriVex] DryRunSelection: would hand off {keys.Count} object(s); skipping Infinity Hammer hand-off.");
                LogVerbose($"Base selection = {_state.BaseSelection.Count}");
                LogVerbose($"Added manually = {_state.AddedSelection.Count}");
                LogVerbose($"Excluded manually = {_state.ExcludedSelection.Count}");
                LogVerbose($"Effective selection = {keys.Count}");
                _hudNotice = $"Dry-run pick-up ({keys.Count} objects) — no hand-off.";
                _hudNoticeExpiresAt = Time.unscaledTime + 6f;
                return false;
            }

            // The unloaded list is read even when ok is false, so the bridge is expected to fill
            // it on both paths.
            bool ok = InfinityHammerBridge.TryHandOffCopy(keys, out List<ZNetView> views, out List<string> unloaded, out string handOffError);
            if (unloaded.Count > 0)
            {
                // Keys the bridge reports as unloaded leave both the selection and the root map,
                // whether or not the hand-off succeeded; a retry then works only on loaded pieces.
                _state.DropKeys(unloaded);
                for (int i = 0; i < unloaded.Count; i++)
                {
                    _keyToRoot.Remove(unloaded[i]);
                }

                LogVerbose($"Dropped unloaded before hand-off = {unloaded.Count}; Effective selection = {_state.GetEffectiveSelection().Count}");
            }

            if (!ok)
            {
                if (!string.IsNullOrEmpty(handOffError))
                {
                    _hudLine = handOffError;
                    _hudNotice = handOffError;
                    _hudNoticeExpiresAt = Time.unscaledTime + 6f;
                }

                // Without an error message, the HUD is rebuilt so the count reflects any keys just
                // dropped.
                if (string.IsNullOrEmpty(handOffError))
                {
                    UpdateHudText();
                }

                return false;
            }

            LogVerbose($"Hand-off views = {views.Count}");
            Deactivate();
            return true;
        }

        /// <summary>
        /// Per-call driver. It first handles the place-mode grace and exit windows and the wait for
        /// the primary release. Then it dispatches at most one action in a fixed priority: cancel,
        /// reset corners, reset refinement, pick-up, permanent delete, dismantle. Each action
        /// returns early and skips that call's preview and HUD refresh. Otherwise it handles
        /// refinement or corner input, moves the live corner, refreshes candidates on the timer,
        /// draws the preview and rebuilds the HUD.
        /// </summary>
        internal void Tick()
        {
            if (!IsActive)
            {
                // Clears leftover Esc suppression so it cannot carry into the next activation.
                _suppressPauseMenuFrames = 0;
                return;
            }

            if (_suppressPauseMenuFrames > 0)
            {
                _suppressPauseMenuFrames--;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Outside place mode the activation grace is spent first, then an exit window opens.
            // For example, once grace is zero in AwaitingCornerB, _notInPlaceFrames reaches 20 on
            // the twentieth consecutive call and the tool deactivates; in Locked the same happens
            // on the ninetieth.
            if (!player.InPlaceMode())
            {
                if (_placeModeGraceFrames > 0)
                {
                    _placeModeGraceFrames--;
                    DrawPreviewWithAim(hoverRoot: null);
                    UpdateHudText();
                    return;
                }

                // After grace, place mode may still drop out for a few frames while UI settles —
                // allow a short exit grace, longer once the selection is locked.
                _notInPlaceFrames++;
                int allowance = Phase == PrecisionAreaPipettePhase.Locked ? 90 : 20;
                if (_notInPlaceFrames < allowance)
                {
                    DrawPreviewWithAim(hoverRoot: null);
                    UpdateHudText();
                    return;
                }

                Deactivate("left-place-mode");
                return;
            }

            // Seeing place mode again restarts the exit window; the grace still counts down here
            // so it expires after 180 calls either way.
            _notInPlaceFrames = 0;
            if (_placeModeGraceFrames > 0)
            {
                _placeModeGraceFrames--;
            }

            // Only once the button is up does sampling continue, and on that same call; this keeps
            // the activating press from also setting Corner A.
            if (_awaitPrimaryRelease)
            {
                if (PrecisionAreaPipetteInput.IsPrimaryCornerHeld())
                {
                    DrawPreviewWithAim(hoverRoot: null);
                    UpdateHudText();
                    return;
                }

                _awaitPrimaryRelease = false;
            }

            PrecisionAreaPipetteInput.FrameInput input = PrecisionAreaPipetteInput.Sample();
            // Refinement input is sampled only in Locked. In other phases the default value has no
            // add, exclude or hover piece, so ResolveHoverRoot falls back to the player's own
            // hover in AwaitingCornerC.
            RefinementInput.FrameInput refine = default;
            if (Phase == PrecisionAreaPipettePhase.Locked)
            {
                refine = RefinementInput.Sample();
            }

            _hoverRoot = ResolveHoverRoot(refine);

            if (input.CancelDown)
            {
                if (HasCancellableSelection)
                {
                    // Keep the pause menu from opening on the same Esc press that cancels the selection.
                    _suppressPauseMenuFrames = 3;
                }

                // The tool stays active and returns to AwaitingCornerA; cancelling with nothing
                // selected just rewrites the HUD line.
                CancelSelection();
                return;
            }

            if (input.ResetCornersDown)
            {
                ResetCorners();
                return;
            }

            if (Phase == PrecisionAreaPipettePhase.Locked && input.ResetRefinementDown)
            {
                ResetRefinement();
                return;
            }

            if (Phase == PrecisionAreaPipettePhase.Locked && input.PickUpDown)
            {
                TryPickUpSelection();
                return;
            }

            if (Phase == PrecisionAreaPipettePhase.Locked
                && PrecisionAreaPipetteInput.WasPermanentDeleteSelectionDown())
            {
                TryRemoveLockedSelection(SelectionRemoval.RemovalKind.PermanentDelete);
                return;
            }

            if (Phase == PrecisionAreaPipettePhase.Locked
                && PrecisionAreaPipetteInput.WasDismantleSelectionDown())
            {
                TryRemoveLockedSelection(SelectionRemoval.RemovalKind.DismantleRefunds);
                return;
            }

            // A refinement press consumes the click. This matters because the default add and
            // set-corner keys are both Mouse0, and without it one click in Locked would be handled
            // as both.
            bool refinedThisFrame = false;
            if (Phase == PrecisionAreaPipettePhase.Locked)
            {
                refinedThisFrame = TryHandleRefinement(refine);
            }

            if (!refinedThisFrame && input.SetCornerDown && input.HasAimPoint)
            {
                // Once Locked, the corners are fixed. A set-corner click only shows this hint, and
                // the return keeps UpdateHudText from overwriting it on this call.
                if (Phase == PrecisionAreaPipettePhase.Locked)
                {
                    // Once Locked, the corners are fixed. A set-corner click only shows this hint;
                    // returning keeps UpdateHudText from overwriting it this frame.
                    _hudLine =
                        $"Precision Area Pipette{FormatCountDimsLine()}\nLocked — Home resets corners, Esc cancels\n(LMB does not resize)";
                    return;
                }
                else
                {
                    OnSetCorner(input.AimPoint);
                }
            }
            else if (!refinedThisFrame && input.HasAimPoint)
            {
                if (Phase == PrecisionAreaPipettePhase.AwaitingCornerB)
                {
                    _cornerB = input.AimPoint;
                }
                else if (Phase == PrecisionAreaPipettePhase.AwaitingCornerC)
                {
                    _cornerC = input.AimPoint;
                }
            }

            // The timer runs on unscaled time, so refreshes keep going while the game's time scale
            // is changed.
            _candidateTimer -= Time.unscaledDeltaTime;
            bool refreshNow = _candidateTimer <= 0f;
            if (refreshNow)
            {
                _candidateTimer = CandidateRefreshInterval;
            }

            // In AwaitingCornerC the whole volume is rebuilt from the live Corner C. In Locked the
            // volume stays fixed and only the candidates and root map are refreshed, so pieces
            // loaded or moved since the lock get current roots.
            if (Phase == PrecisionAreaPipettePhase.AwaitingCornerC && _cornerA.HasValue && _cornerB.HasValue && _cornerC.HasValue && refreshNow)
            {
                RecomputeFromThreeCorners(_cornerA.Value, _cornerB.Value, _cornerC.Value);
            }
            else if (Phase == PrecisionAreaPipettePhase.Locked && _state.HasCorners && refreshNow)
            {
                RefreshCandidateMap(_state.Volume);
            }

            Vector3? aimPreview = input.HasAimPoint ? (Vector3?)input.AimPoint : null;
            PrecisionAreaPipettePreview.Draw(
                Phase,
                _cornerA,
                _cornerB,
                _cornerC,
                _state,
                _keyToRoot,
                _hoverRoot,
                aimPreview);
            PrecisionAreaPipettePreview.TickHighlights();
            UpdateHudText();
        }

        /// <summary>
        /// Preview path for the early-return branches that skip input sampling. It queries the aim
        /// point itself and draws in the current phase without moving any corner.
        /// </summary>
        private void DrawPreviewWithAim(GameObject hoverRoot)
        {
            Vector3? aimPreview = null;
            if (PrecisionAreaPipetteInput.TryGetAimPoint(out Vector3 aimPoint))
            {
                aimPreview = aimPoint;
            }

            PrecisionAreaPipettePreview.Draw(
                Phase,
                _cornerA,
                _cornerB,
                _cornerC,
                _state,
                _keyToRoot,
                hoverRoot,
                aimPreview);
            PrecisionAreaPipettePreview.TickHighlights();
        }

        internal void DrawHud()
        {
            if (!IsActive || string.IsNullOrEmpty(_hudLine))
            {
                return;
            }

            EnsureHudStyles();

            string text = _hudLine;
            if (!string.IsNullOrEmpty(_hudNotice) && Time.unscaledTime < _hudNoticeExpiresAt)
            {
                text += "\n" + _hudNotice;
            }
            else
            {
                _hudNotice = string.Empty;
            }

            string[] lines = text.Split('\n');
            const float labelWidth = 396f;
            float titleHeight = _hudTitleStyle.CalcHeight(new GUIContent(lines[0]), labelWidth);
            float bodyHeight = 0f;
            for (int i = 1; i < lines.Length; i++)
            {
                bodyHeight += _hudBodyStyle.CalcHeight(new GUIContent(lines[i]), labelWidth) + 2f;
            }

            float panelHeight = 24f + titleHeight + bodyHeight + 4f;
            var panelRect = new Rect(14f, 14f, 420f, panelHeight);
            Color prevColor = GUI.color;
            // The white texture is tinted by GUI.color into a dark translucent panel, and the
            // previous colour is restored so later IMGUI drawing is unaffected.
            GUI.color = new Color(0.04f, 0.06f, 0.09f, 0.82f);
            GUI.DrawTexture(panelRect, _hudPanelTex);
            GUI.color = prevColor;

            float y = panelRect.y + 12f;
            GUI.Label(new Rect(panelRect.x + 12f, y, panelRect.width - 24f, titleHeight), lines[0], _hudTitleStyle);
            y += titleHeight + 4f;
            for (int i = 1; i < lines.Length; i++)
            {
                float lineHeight = _hudBodyStyle.CalcHeight(new GUIContent(lines[i]), labelWidth);
                GUI.Label(new Rect(panelRect.x + 12f, y, panelRect.width - 24f, lineHeight), lines[i], _hudBodyStyle);
                y += lineHeight + 2f;
            }
        }

        /// <summary>
        /// The styles copy GUI.skin.label, which is only available during an IMGUI pass, so they
        /// are built lazily on the first DrawHud call and then kept.
        /// </summary>
        private void EnsureHudStyles()
        {
            if (_hudPanelTex == null)
            {
                _hudPanelTex = Texture2D.whiteTexture;
            }

            if (_hudTitleStyle == null)
            {
                _hudTitleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 17,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    normal = { textColor = new Color(0.95f, 0.97f, 1f, 1f) },
                };
            }

            if (_hudBodyStyle == null)
            {
                _hudBodyStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    fontStyle = FontStyle.Normal,
                    wordWrap = true,
                    normal = { textColor = new Color(0.82f, 0.88f, 0.94f, 1f) },
                };
            }
        }

        /// <summary>
        /// Deactivates the live controller, which releases its session, then disposes the preview
        /// and drops the static reference; does nothing when no instance exists.
        /// </summary>
        internal static void ClearInstance()
        {
            if (Instance != null)
            {
                Instance.Deactivate();
                PrecisionAreaPipettePreview.Dispose();
                Instance = null;
            }
        }

        /// <returns>True when an add or exclude input was pressed (consumes the click for add/exclude).</returns>
        private bool TryHandleRefinement(RefinementInput.FrameInput refine)
        {
            // Returns false only when neither add nor exclude was pressed. A press with no hover
            // piece, or over a piece without a valid network view, still returns true so the click
            // is consumed. Add is ignored for keys already effective and exclude for keys not
            // effective; each outcome is logged when verbose logging is on.
            if (!refine.AddDown && !refine.ExcludeDown)
            {
                return false;
            }

            if (!refine.HasHoverPiece)
            {
                return true;
            }

            if (!TryGetPieceKey(refine.HoverPiece, out string key, out GameObject root))
            {
                return true;
            }

            // The root is recorded before the state changes, so the preview and removal can reach
            // a piece added from outside the volume.
            _keyToRoot[key] = root;

            if (refine.AddDown)
            {
                if (_state.ContainsEffective(new SelectionObjectId(key)))
                {
                    LogVerbose($"Refine add ignored — already effective: {key}");
                    return true;
                }

                _state.Add(new SelectionObjectId(key));
                LogVerbose($"Added manually = {_state.AddedSelection.Count}; Effective selection = {_state.GetEffectiveSelection().Count}");
                return true;
            }

            if (!_state.ContainsEffective(new SelectionObjectId(key)))
            {
                LogVerbose($"Refine exclude ignored — not effective: {key}");
                return true;
            }

            _state.Exclude(new SelectionObjectId(key));
            LogVerbose($"Excluded manually = {_state.ExcludedSelection.Count}; Effective selection = {_state.GetEffectiveSelection().Count}");
            return true;
        }

        /// <summary>
        /// Hover highlighting applies only in AwaitingCornerC and Locked. The piece under the
        /// refinement hover wins; otherwise the player's current hovering piece is used, and null
        /// means nothing to highlight.
        /// </summary>
        private GameObject ResolveHoverRoot(RefinementInput.FrameInput refine)
        {
            if (Phase != PrecisionAreaPipettePhase.Locked && Phase != PrecisionAreaPipettePhase.AwaitingCornerC)
            {
                return null;
            }

            Piece piece = null;
            if (refine.HasHoverPiece)
            {
                piece = refine.HoverPiece;
            }
            else
            {
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    piece = player.GetHoveringPiece();
                }
            }

            if (piece == null)
            {
                return null;
            }

            return piece.gameObject;
        }

        /// <summary>
        /// Each click extends the place-mode grace, since clicking can briefly drop place mode.
        /// Corner A starts a new box: it clears B, C, the root map and the selection, keeping
        /// manual refinements if configured. B clears C. C builds the volume and locks. The C case
        /// reads _cornerA.Value and _cornerB.Value, so it relies on the earlier phases having set
        /// both.
        /// </summary>
        private void OnSetCorner(Vector3 aimPoint)
        {
            _placeModeGraceFrames = Math.Max(_placeModeGraceFrames, 180);
            _notInPlaceFrames = 0;

            switch (Phase)
            {
                case PrecisionAreaPipettePhase.AwaitingCornerA:
                    _cornerA = aimPoint;
                    _cornerB = null;
                    _cornerC = null;
                    if (IsPersistRefinementsEnabled())
                    {
                        _state.ClearVolumeKeepRefinements();
                    }
                    else
                    {
                        _state.Clear();
                    }

                    _keyToRoot.Clear();
                    Phase = PrecisionAreaPipettePhase.AwaitingCornerB;
                    CyriVexPlugin.ModLogger?.LogInfo($"Precision Area Pipette Corner A = {FormatVec(aimPoint)}");
                    LogVerbose($"Corner A = {FormatVec(aimPoint)}");
                    break;

                case PrecisionAreaPipettePhase.AwaitingCornerB:
                    _cornerB = aimPoint;
                    _cornerC = null;
                    Phase = PrecisionAreaPipettePhase.AwaitingCornerC;
                    CyriVexPlugin.ModLogger?.LogInfo($"Precision Area Pipette Corner B = {FormatVec(aimPoint)} (width edge); set Corner C for depth/height.");
                    LogVerbose($"Corner B = {FormatVec(aimPoint)}");
                    break;

                case PrecisionAreaPipettePhase.AwaitingCornerC:
                    _cornerC = aimPoint;
                    RecomputeFromThreeCorners(_cornerA.Value, _cornerB.Value, _cornerC.Value);
                    Phase = PrecisionAreaPipettePhase.Locked;
                    LogSelectionLock(aimPoint);
                    break;
            }
        }

        /// <summary>
        /// Logs a summary at lock time, then up to eight names from the base selection whose roots
        /// are still live; keys with a missing or destroyed root are skipped without counting.
        /// </summary>
        private void LogSelectionLock(Vector3 cornerC)
        {
            SelectionVolume volume = _state.Volume;
            int selectedCount = _state.GetEffectiveSelection().Count;
            int candidateCount = CandidateBuffer.Count;
            int mappedCount = _keyToRoot.Count;

            CyriVexPlugin.ModLogger?.LogInfo(
                $"Precision Area Pipette Corner C = {FormatVec(cornerC)}; " +
                $"selected = {selectedCount} / candidates = {candidateCount} (mapped roots = {mappedCount}); " +
                $"oriented = {volume.IsOriented}; " +
                $"size = {volume.SizeX:0.0}m × {volume.SizeZ:0.0}m × {volume.SizeY:0.0}m (W×D×H)");

            int sampleLogs = 0;
            foreach (string key in _state.BaseSelection)
            {
                if (_keyToRoot.TryGetValue(key, out GameObject root) && root != null)
                {
                    CyriVexPlugin.ModLogger?.LogInfo($"[CyriVex] Selected sample: {root.name}");
                    sampleLogs++;
                    if (sampleLogs >= 8)
                    {
                        break;
                    }
                }
            }

            LogVerbose($"Corner C = {FormatVec(cornerC)}");
            LogVerbose($"Base selection = {_state.BaseSelection.Count}");
            LogVerbose($"Added manually = {_state.AddedSelection.Count}");
            LogVerbose($"Excluded manually = {_state.ExcludedSelection.Count}");
            LogVerbose($"Effective selection = {selectedCount}");
        }

        /// <summary>
        /// Needs Locked with corners and a non-empty effective selection. If nothing was removed
        /// and the call failed, the selection stays locked and the result is shown as a notice. Any
        /// removal, including a partial one, clears the selection, returns to AwaitingCornerA and
        /// adds an undo hint when the undo bridge is available outside dry-run.
        /// </summary>
        private void TryRemoveLockedSelection(SelectionRemoval.RemovalKind kind)
        {
            if (!IsActive || Phase != PrecisionAreaPipettePhase.Locked || !_state.HasCorners)
            {
                return;
            }

            HashSet<string> keys = _state.GetEffectiveSelection();
            if (keys.Count == 0)
            {
                _hudNotice = "Nothing selected to remove.";
                _hudNoticeExpiresAt = Time.unscaledTime + 6f;
                return;
            }

            bool ok = SelectionRemoval.TryRemoveEffectiveSelection(
                keys,
                _keyToRoot,
                kind,
                out int removed,
                out int skipped,
                out string removalResult);
            CyriVexPlugin.ModLogger?.LogInfo(
                $"[CyriVex] {removalResult}"
                + (WorldEditUndoBridge.IsAvailable && !PluginConfig.IsDryRunSelection()
                    ? " (WEC undo)"
                    : string.Empty));

            if (!ok && removed == 0)
            {
                _hudNotice = removalResult;
                _hudNoticeExpiresAt = Time.unscaledTime + 6f;
                return;
            }

            ClearSelectionVisuals();
            Phase = PrecisionAreaPipettePhase.AwaitingCornerA;
            string undoHint = WorldEditUndoBridge.IsAvailable && !PluginConfig.IsDryRunSelection()
                ? "\nUndo: IH/WEC undo bind (often Keypad7)"
                : string.Empty;
            _hudNotice = removalResult + undoHint;
            _hudNoticeExpiresAt = Time.unscaledTime + 6f;
            UpdateHudText();
            if (skipped > 0)
            {
                LogVerbose($"Removal skipped = {skipped}");
            }
        }

        /// <summary>
        /// Clears corners, state and refinements unconditionally and writes the HUD line directly;
        /// Tick returns right after, so this line shows until the next UpdateHudText.
        /// </summary>
        private void CancelSelection()
        {
            ClearSelectionVisuals();
            Phase = PrecisionAreaPipettePhase.AwaitingCornerA;
            _hudLine = "Precision Area Pipette — set Corner A";
            CyriVexPlugin.ModLogger?.LogInfo("Precision Area Pipette selection cancelled.");
        }

        /// <summary>
        /// Unlike CancelSelection, this honours the persist-refinements setting, so manual adds and
        /// excludes can carry into the next box.
        /// </summary>
        private void ResetCorners()
        {
            bool keepRefinements = IsPersistRefinementsEnabled();
            ClearSelectionVisuals(keepRefinements: keepRefinements);
            Phase = PrecisionAreaPipettePhase.AwaitingCornerA;
            _hudLine = keepRefinements
                ? "Precision Area Pipette — corners reset (refinements kept); set Corner A"
                : "Precision Area Pipette — corners reset; set Corner A";
            CyriVexPlugin.ModLogger?.LogInfo(
                "Precision Area Pipette corners reset" + (keepRefinements ? " (refinements kept)." : "."));
        }

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        private static bool IsPersistRefinementsEnabled()
        {
            return PluginConfig.PersistRefinementsAfterResize == null
                || PluginConfig.PersistRefinementsAfterResize.Value;
        }

        /// <summary>
        /// Clears only manual adds and excludes; the volume and base selection stay, so the
        /// effective set falls back to the base selection.
        /// </summary>
        private void ResetRefinement()
        {
            if (Phase != PrecisionAreaPipettePhase.Locked || !_state.HasCorners)
            {
                return;
            }

            _state.ResetRefinement();
            LogVerbose("Added manually = 0");
            LogVerbose("Excluded manually = 0");
            LogVerbose($"Effective selection = {_state.GetEffectiveSelection().Count}");
            CyriVexPlugin.ModLogger?.LogInfo("Precision Area Pipette refinement reset.");
            UpdateHudText();
        }

        /// <summary>
        /// Zeroing the timer makes the next eligible Tick refresh candidates at once instead of
        /// waiting out the interval.
        /// </summary>
        private void ClearSelectionVisuals(bool keepRefinements = false)
        {
            _cornerA = null;
            _cornerB = null;
            _cornerC = null;
            if (keepRefinements)
            {
                _state.ClearVolumeKeepRefinements();
            }
            else
            {
                _state.Clear();
            }

            _keyToRoot.Clear();
            _candidateTimer = 0f;
            _hoverRoot = null;
            PrecisionAreaPipettePreview.Clear();
        }

        /// <summary>
        /// Called on every refresh during AwaitingCornerC with the live Corner C, and once more on
        /// the locking click.
        /// </summary>
        private void RecomputeFromThreeCorners(Vector3 a, Vector3 b, Vector3 cornerC)
        {
            // The volume is expanded by the configured padding before candidates are collected,
            // and the same padded volume decides membership, as the padded preview shows.
            SelectionVolume volume = SelectionVolume
                .FromThreePoints(a, b, cornerC)
                .Expanded(PluginConfig.GetSelectionPadding());

            // Order matters. CollectCandidates clears the buffer and the map, refinement pieces
            // are appended next, SetCorners consumes the buffer, and anything still unmapped
            // is resolved last.
            CollectCandidates(volume);
            AppendRefinementPiecesToCandidates();

            _state.SetCorners(volume, CandidateBuffer, persistRefinements: IsPersistRefinementsEnabled());

            EnsureRefinementRootsMapped();
        }

        /// <summary>
        /// Adds any manual Add/Exclude pieces to the candidate buffer so <see cref="SelectionState"/>
        /// can restore them after the geometric cull.
        /// </summary>
        private void AppendRefinementPiecesToCandidates()
        {
            AppendKeysAsCandidates(_state.AddedSelection);
            AppendKeysAsCandidates(_state.ExcludedSelection);
        }

        /// <summary>
        /// Keys already in the map were added by CollectCandidates and are skipped. The others are
        /// resolved through the scene, and only loaded pieces with a valid ZDO become candidates,
        /// positioned like geometric ones through the canonical world position. Their roots are
        /// mapped so later steps can find them.
        /// </summary>
        private void AppendKeysAsCandidates(IReadOnlyCollection<string> keys)
        {
            if (keys == null || keys.Count == 0)
            {
                return;
            }

            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key) || _keyToRoot.ContainsKey(key))
                {
                    continue;
                }

                if (!TryResolveKeyToRoot(key, out GameObject root) || root == null)
                {
                    continue;
                }

                ZNetView view = root.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    continue;
                }

                Vector3 canonical = WorldEditBridge.GetCanonicalWorldPosition(zdo.GetPosition());
                CandidateBuffer.Add(new SelectionCandidate(new SelectionObjectId(key), canonical.x, canonical.y, canonical.z));
                _keyToRoot[key] = root;
            }
        }

        /// <summary>
        /// Rebuilds the buffer and map against the fixed locked volume without calling SetCorners,
        /// so selection membership does not change; the refreshed buffer only feeds lookups and the
        /// candidate count.
        /// </summary>
        private void RefreshCandidateMap(SelectionVolume volume)
        {
            CollectCandidates(volume);
            EnsureRefinementRootsMapped();
        }

        /// <summary>
        /// Clears the buffer and map, then gathers every piece inside a sphere enclosing the
        /// volume's world-axis bounds. For a volume from (0,0,0) to (4,3,0), the extent length is 5
        /// and the radius is 2.5 + 2 = 4.5. Pieces without a valid network view or ZDO are skipped.
        /// </summary>
        private void CollectCandidates(SelectionVolume volume)
        {
            CandidateBuffer.Clear();
            _keyToRoot.Clear();
            PieceBuffer.Clear();

            // World-axis bounding sphere around the volume; the radius query is not rotation-aware.
            Vector3 center = (volume.Min + volume.Max) * 0.5f;
            Vector3 extent = volume.Max - volume.Min;
            float radius = extent.magnitude * 0.5f + QueryPadding;
            if (radius < QueryPadding)
            {
                radius = QueryPadding;
            }

            Piece.GetAllPiecesInRadius(center, radius, PieceBuffer);
            for (int i = 0; i < PieceBuffer.Count; i++)
            {
                Piece piece = PieceBuffer[i];
                if (piece == null)
                {
                    continue;
                }

                ZNetView view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    continue;
                }

                Vector3 canonical = WorldEditBridge.GetCanonicalWorldPosition(zdo.GetPosition());
                // The key is the ZDO uid as text, the same form TryResolveKeyToRoot parses back
                // through the bridge.
                string key = zdo.m_uid.ToString();
                CandidateBuffer.Add(new SelectionCandidate(new SelectionObjectId(key), canonical.x, canonical.y, canonical.z));
                _keyToRoot[key] = piece.gameObject;
            }
        }

        /// <summary>
        /// Because CollectCandidates wipes the map, manual adds and excludes outside the query
        /// sphere would lose their roots; this restores those that are still loaded.
        /// </summary>
        private void EnsureRefinementRootsMapped()
        {
            MapMissingKeys(_state.AddedSelection);
            MapMissingKeys(_state.ExcludedSelection);
        }

        private void MapMissingKeys(IReadOnlyCollection<string> keys)
        {
            if (keys == null || keys.Count == 0)
            {
                return;
            }

            foreach (string key in keys)
            {
                if (_keyToRoot.ContainsKey(key))
                {
                    continue;
                }

                if (TryResolveKeyToRoot(key, out GameObject root))
                {
                    _keyToRoot[key] = root;
                }
            }
        }

        /// <summary>
        /// Fails for an empty key, a missing scene, an unparseable or none id, or an object that is
        /// not currently instantiated, which is how unloaded pieces show up.
        /// </summary>
        private static bool TryResolveKeyToRoot(string key, out GameObject root)
        {
            root = null;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }

            if (!InfinityHammerBridge.TryParseZdoid(key, out ZDOID id) || id.IsNone())
            {
                return false;
            }

            GameObject instance = scene.FindInstance(id);
            if (instance == null)
            {
                return false;
            }

            root = instance;
            return true;
        }

        /// <summary>
        /// Produces the same uid-text key as CollectCandidates, so manual refinements match
        /// geometric candidates for the same piece.
        /// </summary>
        private static bool TryGetPieceKey(Piece piece, out string key, out GameObject root)
        {
            key = null;
            root = null;
            if (piece == null)
            {
                return false;
            }

            ZNetView view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            key = zdo.m_uid.ToString();
            root = piece.gameObject;
            return !string.IsNullOrEmpty(key);
        }

        /// <summary>
        /// Fills each key label from config, falling back to the defaults shown when an entry is
        /// missing. A refine modifier of None drops the "Mod+" prefix from the add and exclude
        /// hints. Idle and any other unlisted phase leave _hudLine empty.
        /// </summary>
        private void UpdateHudText()
        {
            const string title = "Precision Area Pipette";
            string setKey = PluginConfig.FormatKeyLabel(PluginConfig.SetCornerKey?.Value ?? KeyCode.Mouse0);
            string addKey = PluginConfig.FormatKeyLabel(PluginConfig.AddPieceKey?.Value ?? KeyCode.Mouse0);
            string excludeKey = PluginConfig.FormatKeyLabel(PluginConfig.ExcludePieceKey?.Value ?? KeyCode.Mouse2);
            string pickUpKeys = PluginConfig.FormatPickUpChordLabel();
            string cancelKey = PluginConfig.FormatKeyLabel(PluginConfig.CancelKey?.Value ?? KeyCode.Escape);
            string resetRefinementKey = PluginConfig.FormatKeyLabel(PluginConfig.ResetRefinementKey?.Value ?? KeyCode.Backspace);
            string resetCornersKey = PluginConfig.FormatKeyLabel(PluginConfig.ResetCornersKey?.Value ?? KeyCode.Home);
            string dismantleKeys = FormatRemovalChord(
                PluginConfig.DismantleModifierKey?.Value ?? KeyCode.LeftControl,
                PluginConfig.SelectionRemovalKey?.Value ?? KeyCode.Delete);
            string permanentDeleteKeys = FormatRemovalChord(
                PluginConfig.PermanentDeleteModifierKey?.Value ?? KeyCode.LeftShift,
                PluginConfig.SelectionRemovalKey?.Value ?? KeyCode.Delete);
            KeyCode refineModifier = PluginConfig.RefineModifierKey?.Value ?? KeyCode.LeftAlt;
            string refineMod = refineModifier == KeyCode.None
                ? string.Empty
                : PluginConfig.FormatKeyLabel(refineModifier) + "+";

            switch (Phase)
            {
                case PrecisionAreaPipettePhase.AwaitingCornerA:
                    _hudLine = $"{title}\nClick {setKey} — set Corner A\n{cancelKey} cancel";
                    break;

                case PrecisionAreaPipettePhase.AwaitingCornerB:
                    _hudLine = $"{title}\nClick {setKey} — Corner B (width end)\n{cancelKey} cancel";
                    break;

                case PrecisionAreaPipettePhase.AwaitingCornerC:
                    _hudLine = $"{title}\nClick {setKey} — Corner C (depth / height){FormatCountDimsLine()}\n{cancelKey} cancel";
                    break;

                case PrecisionAreaPipettePhase.Locked:
                    _hudLine = $"{title}{FormatCountDimsLine()}\n{pickUpKeys}  copy   {dismantleKeys}  dismantle   {permanentDeleteKeys}  delete\n{refineMod}{addKey} add   {refineMod}{excludeKey} exclude\n{resetRefinementKey} clear refine   {resetCornersKey} new box   {cancelKey} cancel";
                    break;

                default:
                    _hudLine = string.Empty;
                    break;
            }
        }

        private static string FormatRemovalChord(KeyCode modifier, KeyCode key)
        {
            return PluginConfig.FormatKeyLabel(modifier) + "+" + PluginConfig.FormatKeyLabel(key);
        }

        /// <summary>
        /// Returns empty before corners exist or when both displays are off; otherwise the text
        /// starts with a newline so it sits under the title. With 12 selected, 2 added, 1 excluded
        /// and a 4 × 3 × 2.5 box, it gives "\n12 selected  (+2 / −1)  ·  4.0 × 3.0 × 2.5 m",
        /// ordered X, Z, Y as width, depth, height.
        /// </summary>
        private string FormatCountDimsLine()
        {
            if (!_state.HasCorners)
            {
                return string.Empty;
            }

            bool showCount = PluginConfig.ShowSelectedCount == null || PluginConfig.ShowSelectedCount.Value;
            bool showDims = PluginConfig.ShowDimensions == null || PluginConfig.ShowDimensions.Value;
            if (!showCount && !showDims)
            {
                return string.Empty;
            }

            string line = "\n";
            if (showCount)
            {
                int count = _state.GetEffectiveSelection().Count;
                line += $"{count} selected";
                int adds = _state.AddedSelection.Count;
                int excludes = _state.ExcludedSelection.Count;
                if (adds > 0 || excludes > 0)
                {
                    line += $"  (+{adds} / −{excludes})";
                }
            }

            if (showDims)
            {
                SelectionVolume volume = _state.Volume;
                if (showCount)
                {
                    line += "  ·  ";
                }

                line += $"{volume.SizeX:0.0} × {volume.SizeZ:0.0} × {volume.SizeY:0.0} m";
            }

            return line;
        }

        /// <summary>
        /// One decimal per axis, used in corner and lock log lines.
        /// </summary>
        private static string FormatVec(Vector3 value)
        {
            return $"{value.x:0.0}, {value.y:0.0}, {value.z:0.0}";
        }

        /// <summary>
        /// Closes the game's piece selection menu if open; exceptions are swallowed because Hud may
        /// not be ready when Activate runs.
        /// </summary>
        private static void TryHidePieceSelectionUi()
        {
            try
            {
                if (Hud.IsPieceSelectionVisible())
                {
                    Hud.HidePieceSelection();
                }
            }
            catch
            {
                // Ignore — Hud is not always ready during early activation.
            }
        }

        /// <summary>
        /// Adds the [CyriVex] prefix and writes only when verbose logging is enabled; the callers'
        /// messages are still built either way.
        /// </summary>
        private static void LogVerbose(string message)
        {
            if (PluginConfig.IsVerboseLogging())
            {
                CyriVexPlugin.ModLogger?.LogInfo($"[CyriVex] {message}");
            }
        }
    }
}
