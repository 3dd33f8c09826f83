/*
 * Declares the mod's settings as static BepInEx config entries, fills them in one Bind call, and
 * gives the rest of the program null-tolerant getters and HUD key labels. Bind must run before any
 * entry is read. It first checks whether the existing config file still has a "[PieceRepeater]"
 * section. If it does, every Line Tool entry bound through BindLineTool carries its old value into
 * the "LineTool" section and drops the old key. After the Line Tool entries are bound, an older
 * modifier-key pair is rewritten to the current defaults. The getters fall back to built-in values
 * when an entry is still null, so they can be called before Bind.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace CyriVex.Config
{
    /// <summary>
    /// Every entry stays null until Bind assigns it; code that may run earlier should go through
    /// the getters below rather than reading .Value directly.
    /// </summary>
    internal static class PluginConfig
    {
        /// <summary>
        /// Master switch; IsPrecisionAreaPipetteEnabled requires both this and
        /// PrecisionAreaPipetteEnabled to be on.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PrecisionAreaPipetteEnabled;
        /// <summary>
        /// The stored value may be Collider, but callers should read it through
        /// GetEffectiveSelectionMode, which always yields Origin.
        /// </summary>
        internal static ConfigEntry<SelectionIntersectionMode> SelectionMode;
        internal static ConfigEntry<bool> ShowDimensions;
        internal static ConfigEntry<bool> ShowSelectedCount;
        internal static ConfigEntry<bool> PersistRefinementsAfterResize;
        /// <summary>
        /// Nothing limits the stored value here; the 0–2 m clamp happens only in
        /// GetSelectionPadding.
        /// </summary>
        internal static ConfigEntry<float> SelectionPadding;
        internal static ConfigEntry<KeyCode> SetCornerKey;
        internal static ConfigEntry<KeyCode> RefineModifierKey;
        internal static ConfigEntry<KeyCode> AddPieceKey;
        internal static ConfigEntry<KeyCode> ExcludePieceKey;
        internal static ConfigEntry<KeyCode> CancelKey;
        internal static ConfigEntry<KeyCode> PickUpModifierKey;
        internal static ConfigEntry<KeyCode> PickUpKey;
        internal static ConfigEntry<KeyCode> ResetCornersKey;
        internal static ConfigEntry<KeyCode> ResetRefinementKey;
        internal static ConfigEntry<KeyCode> SelectionRemovalKey;
        internal static ConfigEntry<KeyCode> DismantleModifierKey;
        internal static ConfigEntry<KeyCode> PermanentDeleteModifierKey;
        internal static ConfigEntry<bool> ShowBox;
        internal static ConfigEntry<bool> ShowCornerMarkers;
        internal static ConfigEntry<bool> ShowHighlights;
        internal static ConfigEntry<bool> InstallInfinityHammerTools;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> DryRunSelection;
        /// <summary>
        /// The PieceRepeater* fields are bound under the "LineTool" section through BindLineTool;
        /// the field names keep the older prefix while the config keys do not.
        /// </summary>
        internal static ConfigEntry<KeyCode> PieceRepeaterPlaceModifier;
        internal static ConfigEntry<KeyCode> PieceRepeaterSampleKey;
        internal static ConfigEntry<KeyCode> PieceRepeaterWaypointKey;
        internal static ConfigEntry<KeyCode> PieceRepeaterOffsetEditorModifier;
        internal static ConfigEntry<KeyCode> PieceRepeaterSpacingModifier;
        internal static ConfigEntry<KeyCode> PieceRepeaterLevelModifier;
        internal static ConfigEntry<KeyCode> PieceRepeaterJointModifier;
        internal static ConfigEntry<KeyCode> PieceRepeaterSettingsHotkey;
        internal static ConfigEntry<KeyCode> PieceRepeaterTraceKey;
        internal static ConfigEntry<KeyCode> PieceRepeaterTraceModifier;
        internal static ConfigEntry<KeyCode> PieceRepeaterNextRowKey;
        internal static ConfigEntry<KeyCode> PieceRepeaterNextRowModifier;
        internal static ConfigEntry<float> PieceRepeaterGroundPropSpacing;
        internal static ConfigEntry<bool> PieceRepeaterAnarchyMode;
        internal static ConfigEntry<float> PieceRepeaterGap;
        internal static ConfigEntry<bool> PieceRepeaterRoundedCorners;
        internal static ConfigEntry<float> PieceRepeaterCornerRadius;
        internal static ConfigEntry<LineToolCurveAlgorithm> PieceRepeaterCurveAlgorithm;
        internal static ConfigEntry<bool> PieceRepeaterLevelByDefault;
        internal static ConfigEntry<bool> PieceRepeaterWorldDirectionSnap;
        internal static ConfigEntry<bool> PieceRepeaterFillDownward;
        internal static ConfigEntry<bool> PieceRepeaterPropFollowCurve;
        internal static ConfigEntry<bool> LineToolDiagnostics;
        internal static ConfigEntry<KeyCode> ScatterSampleKey;
        internal static ConfigEntry<KeyCode> ScatterClearModifier;
        /// <summary>
        /// This entry and the other Scatter, ForceGrow, TerrainPath and LowerTerrain numbers that
        /// use a ConfigDescription carry an AcceptableValueRange, so BepInEx keeps their values
        /// inside the stated bounds.
        /// </summary>
        internal static ConfigEntry<int> ScatterMaxSamples;
        internal static ConfigEntry<int> ScatterObjectsPerClick;
        internal static ConfigEntry<bool> ScatterShowPreview;
        internal static ConfigEntry<float> ScatterScaleMin;
        internal static ConfigEntry<float> ScatterScaleMax;
        internal static ConfigEntry<bool> ScatterAlignToSlope;
        internal static ConfigEntry<float> ScatterMaxSlopeTilt;
        internal static ConfigEntry<float> ScatterMinSpacing;
        internal static ConfigEntry<float> ScatterInitialRadius;
        internal static ConfigEntry<float> ForceGrowInitialRadius;
        internal static ConfigEntry<float> TerrainPathInitialHalfWidth;
        internal static ConfigEntry<float> TerrainPathEdgeSmoothness;
        internal static ConfigEntry<KeyCode> TerrainPathFinishKey;
        internal static ConfigEntry<KeyCode> TerrainPathSmoothKey;
        internal static ConfigEntry<float> LowerTerrainInitialHeight;
        internal static ConfigEntry<float> LowerTerrainSmoothness;
        /// <summary>
        /// Set at the start of Bind and read by every BindLineTool call that follows; false means
        /// no legacy section was found.
        /// </summary>
        private static bool _migrateLegacyLineTool;

        /// <summary>
        /// Binds every entry against the given file. The order matters in two places: the legacy
        /// flag must be computed before the first BindLineTool call, and
        /// MigrateOldLineToolModifierDefaults must run after PlaceModifier and LevelHeightModifier
        /// are bound. Otherwise the migration would dereference null entries.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The File.Exists check keeps ReadAllText from throwing on a first run, when no file
            // exists yet. The check is a plain substring match, so any occurrence of
            // "[PieceRepeater]" anywhere in the text turns migration on.
            _migrateLegacyLineTool = File.Exists(config.ConfigFilePath) && File.ReadAllText(config.ConfigFilePath).Contains("[PieceRepeater]");
            // With BepInEx's Bind, a value already stored in the file under the same section and
            // key takes precedence over the default given here. The defaults only apply to keys
            // that are new to the file.
            Enabled = config.Bind("General", "Enabled", true, "Enable CyriVex.");

            PrecisionAreaPipetteEnabled = config.Bind(
                "PrecisionAreaPipette",
                "Enabled",
                true,
                "Enable Precision Area Pipette when Infinity Hammer is present.");

            // Bound with a plain string description, so any enum member can be stored; only
            // GetEffectiveSelectionMode decides what the value means.
            SelectionMode = config.Bind(
                "PrecisionAreaPipette",
                "SelectionMode",
                SelectionIntersectionMode.Origin,
                "Object inclusion: Origin = canonical world position inside the volume. Collider is not implemented and falls back to Origin.");

            ShowDimensions = config.Bind(
                "PrecisionAreaPipette",
                "ShowDimensions",
                true,
                "Show W × D × H on the precision pipette HUD (e.g. 7.0m × 10.0m × 3.0m). Applies immediately.");

            ShowSelectedCount = config.Bind(
                "PrecisionAreaPipette",
                "ShowSelectedCount",
                true,
                "Show selected object count on the precision pipette HUD. Applies immediately.");

            PersistRefinementsAfterResize = config.Bind(
                "PrecisionAreaPipette",
                "PersistRefinementsAfterResize",
                true,
                "Keep manual add/exclude refinements when Corner A/B change, for ZDOIDs that remain valid.");

            // Plain string description with no AcceptableValueRange, so a value such as 5 is saved
            // as-is and clamped later when read.
            SelectionPadding = config.Bind(
                "PrecisionAreaPipette",
                "SelectionPadding",
                0.1f,
                "Expand the selected volume and its preview by this many meters on every face. Set to 0 for exact corners; values are clamped to 0–2 m.");

            // The default keys overlap. SetCornerKey and AddPieceKey are both Mouse0, and
            // ExcludePieceKey and PickUpKey are both Mouse2, so these chords are told apart only
            // by the modifiers bound below.
            SetCornerKey = config.Bind(
                "PrecisionAreaPipette",
                "SetCornerKey",
                KeyCode.Mouse0,
                "Set / confirm Corner A/B/C (and resize from Locked). Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). When Mouse0, the vanilla Attack button is also accepted. Not used for refine.");

            RefineModifierKey = config.Bind(
                "PrecisionAreaPipette",
                "RefineModifierKey",
                KeyCode.LeftAlt,
                "Hold with AddPieceKey / ExcludePieceKey while Locked. Default LeftAlt. Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). LeftAlt also accepts RightAlt. Set None for Add/Exclude keys alone.");

            AddPieceKey = config.Bind(
                "PrecisionAreaPipette",
                "AddPieceKey",
                KeyCode.Mouse0,
                "While Locked + RefineModifierKey: add the hovered piece (including outside the box). Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). Default Alt+LMB.");

            ExcludePieceKey = config.Bind(
                "PrecisionAreaPipette",
                "ExcludePieceKey",
                KeyCode.Mouse2,
                "While Locked + RefineModifierKey: exclude the hovered piece. Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). Default Alt+MMB (plain MMB Remove stays suppressed while pipette is active).");

            CancelKey = config.Bind(
                "PrecisionAreaPipette",
                "CancelKey",
                KeyCode.Escape,
                "Cancel the current precision selection (clear corners, refinement, and preview; stay armed). Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved).");

            // LeftShift is also the default for PermanentDeleteModifierKey; the two chords differ
            // in their main key (Mouse2 against Delete).
            PickUpModifierKey = config.Bind(
                "PrecisionAreaPipette",
                "PickUpModifierKey",
                KeyCode.LeftShift,
                "Hold with PickUpKey to hand off the selection. Default LeftShift (matches IH Copy). Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). LeftShift also accepts RightShift. Set None for PickUpKey alone.");

            PickUpKey = config.Bind(
                "PrecisionAreaPipette",
                "PickUpKey",
                KeyCode.Mouse2,
                "With PickUpModifierKey: hand the locked selection to Infinity Hammer as a copy ghost. Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). Default Mouse2 (MMB) — same chord as IH sample/copy (Shift+Mouse3).");

            ResetCornersKey = config.Bind(
                "PrecisionAreaPipette",
                "ResetCornersKey",
                KeyCode.Home,
                "Clear corners and selection volume; return to Corner A. Same clear as Cancel. Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved).");

            ResetRefinementKey = config.Bind(
                "PrecisionAreaPipette",
                "ResetRefinementKey",
                KeyCode.Backspace,
                "While Locked: clear manual add/exclude only; keep corners and base volume. Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved).");

            // SelectionRemovalKey is shared by two chords: with DismantleModifierKey (LeftControl)
            // or with PermanentDeleteModifierKey (LeftShift).
            SelectionRemovalKey = config.Bind(
                "PrecisionAreaPipette",
                "SelectionRemovalKey",
                KeyCode.Delete,
                "While Locked: chord key for selection dismantle / permanent delete. Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). Plain Delete (no modifier) is left for Dismantleheim ActivateKey.");

            DismantleModifierKey = config.Bind(
                "PrecisionAreaPipette",
                "DismantleModifierKey",
                KeyCode.LeftControl,
                "Hold with SelectionRemovalKey to dismantle the locked selection (material refunds). Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). Default Ctrl+Delete. LeftControl also accepts RightControl. Requires no Shift.");

            PermanentDeleteModifierKey = config.Bind(
                "PrecisionAreaPipette",
                "PermanentDeleteModifierKey",
                KeyCode.LeftShift,
                "Hold with SelectionRemovalKey to permanently delete the locked selection (no drops). Applies only while Precision Area Pipette is active. Infinity Hammer / vanilla Hammer may also see Attack/clicks; DragNBuild can intercept build clicks — disable DragNBuild or rebind here if corners feel stolen. Right-click is not bound (Hammer menu preserved). Default Shift+Delete. LeftShift also accepts RightShift. Requires no Ctrl.");

            // Preview toggles are bound in compact single-line form; they have no range
            // restrictions because they are booleans.
            ShowBox = config.Bind("Preview", "ShowBox", true, "Draw the selection wire box. Applies immediately (no restart).");
            ShowCornerMarkers = config.Bind("Preview", "ShowCornerMarkers", true, "Draw Corner A / B / C markers. Applies immediately (no restart).");
            ShowHighlights = config.Bind("Preview", "ShowHighlights", true, "Highlight pieces inside the effective selection. Applies immediately (no restart).");
            // Governs whether the hammer tools YAML is written; the Scatter, ForceGrow and
            // TerrainPath initial values below feed into that generated file.
            InstallInfinityHammerTools = config.Bind("Integration", "InstallInfinityHammerTools", true, "Install/update owned Infinity Hammer tools YAML (infinity_tools_cyrivex.yaml) when Infinity Hammer is present.");
            VerboseLogging = config.Bind("Debug", "VerboseLogging", false, "Verbose diagnostic logging for selection and integration. Off by default.");
            DryRunSelection = config.Bind("Debug", "DryRunSelection", false, "When true, PickUp logs the effective selection and skips Infinity Hammer hand-off.");

            // Each BindLineTool call may pull its starting value from the legacy "[PieceRepeater]"
            // section, so the default written here applies only when neither section holds the
            // key.
            PieceRepeaterSampleKey = BindLineTool(
                config,
                "SampleKey",
                KeyCode.Mouse2,
                "Sample a placed build piece while Line Tool is active.");
            PieceRepeaterWaypointKey = BindLineTool(
                config,
                "WaypointKey",
                KeyCode.Mouse0,
                "Add a waypoint; hold PlaceModifier with this key to place. Mouse0 works best with the hammer's placement interception.");
            PieceRepeaterPlaceModifier = BindLineTool(
                config,
                "PlaceModifier",
                KeyCode.LeftShift,
                "Hold with WaypointKey to place the batch. Shift avoids the vanilla Ctrl fly-down binding.");
            // SpacingModifier and LevelHeightModifier both default to LeftAlt, and the migration
            // below also moves LevelHeightModifier to LeftAlt. The two meanings are therefore
            // separated by whether the wheel is used, not by the key.
            PieceRepeaterSpacingModifier = BindLineTool(
                config,
                "SpacingModifier",
                KeyCode.LeftAlt,
                "Hold with the wheel to adjust the gap between pieces.");
            PieceRepeaterLevelModifier = BindLineTool(
                config,
                "LevelHeightModifier",
                KeyCode.LeftAlt,
                "Hold to keep the path at one height. Alt+wheel still adjusts spacing.");
            PieceRepeaterJointModifier = BindLineTool(
                config,
                "WaypointJointModifier",
                KeyCode.RightAlt,
                "Hold while clicking a waypoint to align it to a piece joint.");
            PieceRepeaterSettingsHotkey = BindLineTool(
                config,
                "SettingsHotkey",
                KeyCode.F7,
                "Open Line Tool settings while the Line Tool is active.");
            // SampleKey, TraceChordKey and NextRowKey all default to Mouse2. TraceChordModifier
            // (RightAlt) and NextRowModifier (LeftShift) are what separate them from plain
            // sampling.
            PieceRepeaterTraceKey = BindLineTool(
                config,
                "TraceChordKey",
                KeyCode.Mouse2,
                "Trace the wall under the crosshair and lay the sampled piece along your side of it. Used together with TraceChordModifier. The settings panel (SettingsHotkey) also has Trace wall, Next row and Flip side buttons.");
            PieceRepeaterTraceModifier = BindLineTool(
                config,
                "TraceChordModifier",
                KeyCode.RightAlt,
                "Hold with TraceChordKey to trace a wall. None means the key alone, which would replace sampling when both use the same key.");
            PieceRepeaterNextRowKey = BindLineTool(
                config,
                "NextRowKey",
                KeyCode.Mouse2,
                "Steps the traced row out by one piece depth (same as the Next row button). Used together with NextRowModifier.");
            PieceRepeaterNextRowModifier = BindLineTool(
                config,
                "NextRowModifier",
                KeyCode.LeftShift,
                "Hold with NextRowKey to step the traced row. None means the key alone.");
            PieceRepeaterOffsetEditorModifier = BindLineTool(
                config,
                "OffsetEditorModifier",
                KeyCode.LeftShift,
                "Hold with SettingsHotkey to edit sampled-piece offsets. None disables this shortcut.");
            // Values of the generic type are passed straight through BindLineTool, so float and
            // bool entries migrate the same way as KeyCode entries.
            PieceRepeaterGroundPropSpacing = BindLineTool(
                config,
                "GroundPropDefaultSpacing",
                2f,
                "Default spacing in metres for ground props unless overridden by piece YAML.");
            PieceRepeaterAnarchyMode = BindLineTool(
                config,
                "AnarchyMode",
                false,
                "Allow Line Tool to sample and spawn any registered networked prefab, including trees and creatures. Uses ground-prop spacing and bypasses build-piece placement rules.");
            // No range is attached, so any float, negative included, is accepted.
            PieceRepeaterGap = BindLineTool(
                config,
                "GapMeters",
                0f,
                "Gap between repeated pieces in metres. Negative values bring pieces closer.");
            PieceRepeaterRoundedCorners = BindLineTool(
                config,
                "RoundedCorners",
                true,
                "Use curved interpolation through route waypoints; false uses straight segments.");
            PieceRepeaterCornerRadius = BindLineTool(
                config,
                "CornerRadius",
                4f,
                "Maximum tangent handle length in metres for curve sampler A (CurrentHermite); ignored by sampler B.");
            // Stored as the enum type; the default is the second member, CentripetalCatmullRom.
            PieceRepeaterCurveAlgorithm = BindLineTool(
                config,
                "CurveSampler",
                LineToolCurveAlgorithm.CentripetalCatmullRom,
                "A/B test: A CurrentHermite; B CentripetalCatmullRom (default, adapts to waypoint spacing and passes through each waypoint). Changes the preview immediately.");
            PieceRepeaterLevelByDefault = BindLineTool(
                config,
                "LevelHeightByDefault",
                false,
                "Keep all pieces at the first point's height by default.");
            PieceRepeaterWorldDirectionSnap = BindLineTool(
                config,
                "WorldDirectionSnap",
                false,
                "Snap Line Tool route headings to the world's 22.5-degree build rotation grid.");
            PieceRepeaterFillDownward = BindLineTool(
                config,
                "FillDownward",
                false,
                "When Maintain Elevation is active, stack each Line Tool placement down to terrain.");
            PieceRepeaterPropFollowCurve = BindLineTool(
                config,
                "PropFollowCurve",
                true,
                "Align ground props to the route tangent; disable for fixed facing.");
            // Runs on every Bind, but it is idempotent: after one rewrite the pair no longer
            // matches, so later calls change nothing.
            MigrateOldLineToolModifierDefaults();
            // Bound directly rather than through BindLineTool, so this key is never copied from
            // the legacy section.
            LineToolDiagnostics = config.Bind(
                "LineTool",
                "WriteDiagnostics",
                false,
                "Write detailed Line Tool path and placement diagnostics to BepInEx/logs/CyriVex-LineTool.log. Off by default.");

            ScatterSampleKey = config.Bind(
                "ScatterProps",
                "SampleKey",
                KeyCode.Mouse2,
                "While Scatter Props is selected, sample or remove the aimed networked prop. Mouse2's normal remove action is suppressed by this tool.");
            // Setting None is a legitimate value here, since the description treats it as
            // disabling the chord; nothing in this class interprets it.
            ScatterClearModifier = config.Bind(
                "ScatterProps",
                "ClearModifier",
                KeyCode.LeftShift,
                "Hold with SampleKey to clear the sample list. Set None to disable this chord; the sonic_scatter clear console command still works.");
            ScatterMaxSamples = config.Bind(
                "ScatterProps",
                "MaximumSampleTypes",
                8,
                new ConfigDescription(
                    "Maximum distinct prop types in the scatter palette (1–32).",
                    new AcceptableValueRange<int>(1, 32)));
            ScatterObjectsPerClick = config.Bind(
                "ScatterProps",
                "ObjectsPerClick",
                20,
                new ConfigDescription(
                    "Total objects spawned per click, shared across sampled types (1–200).",
                    new AcceptableValueRange<int>(1, 200)));
            ScatterShowPreview = config.Bind(
                "ScatterProps",
                "ShowPreview",
                true,
                "Show translucent ghosts of the next scatter at the Infinity Hammer cursor. A click always spawns the previewed layout; turning this off only hides the ghosts.");
            // ScaleMin and ScaleMax each get their own 0.1–5 range; this class does not compare
            // one against the other.
            ScatterScaleMin = config.Bind(
                "ScatterProps",
                "ScaleMin",
                0.9f,
                new ConfigDescription(
                    "Smallest random size multiplier applied to each scattered prop's sampled scale. Only props that save a custom scale (most trees and rocks) change size.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            ScatterScaleMax = config.Bind(
                "ScatterProps",
                "ScaleMax",
                1.1f,
                new ConfigDescription(
                    "Largest random size multiplier. Set ScaleMin and ScaleMax to 1 to keep the sampled size.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            ScatterAlignToSlope = config.Bind(
                "ScatterProps",
                "AlignToSlope",
                false,
                "Tilt scattered props to follow the ground's slope instead of standing straight up.");
            ScatterMaxSlopeTilt = config.Bind(
                "ScatterProps",
                "MaxSlopeTilt",
                25f,
                new ConfigDescription(
                    "Maximum tilt in degrees when AlignToSlope is on.",
                    new AcceptableValueRange<float>(0f, 90f)));
            // A value of 0 is inside the range and, per its description, turns spacing off.
            ScatterMinSpacing = config.Bind(
                "ScatterProps",
                "MinSpacing",
                0f,
                new ConfigDescription(
                    "Minimum distance in metres between scattered props in one click. 0 turns it off. When the radius cannot fit the count, fewer props are placed rather than overlapping.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // The InitialRadius keys appear both in ScatterProps and in ForceGrow; they are
            // distinct entries because the section is part of the config definition.
            ScatterInitialRadius = config.Bind(
                "ScatterProps",
                "InitialRadius",
                3f,
                new ConfigDescription(
                    "Initial scatter radius in metres in the Infinity Hammer Cultivator menu. Takes effect when its generated tool YAML is refreshed on game start.",
                    new AcceptableValueRange<float>(0.5f, 30f)));

            ForceGrowInitialRadius = config.Bind(
                "ForceGrow",
                "InitialRadius",
                3f,
                new ConfigDescription(
                    "Initial radius in metres for Force Grow in the Infinity Hammer Hoe menu; the tool's size control can change it. Takes effect when its generated tool YAML is refreshed.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            TerrainPathInitialHalfWidth = config.Bind(
                "TerrainPaths",
                "InitialHalfWidth",
                2f,
                new ConfigDescription(
                    "Initial path half-width in metres; the full path is twice this wide. The wheel can change it in the Hoe menu.",
                    new AcceptableValueRange<float>(0.25f, 20f)));
            // The range description is passed inline; it uses the same 0–1 AcceptableValueRange as
            // LowerTerrain Smoothness.
            TerrainPathEdgeSmoothness = config.Bind(
                "TerrainPaths",
                "EdgeSmoothness",
                0.5f,
                new ConfigDescription("WEC edge smoothing strength when Infinity Hammer modifier 1 is held on the final waypoint (0–1).", new AcceptableValueRange<float>(0f, 1f)));
            // The FinishKey and SmoothKey entries are plain KeyCode entries with no range, bound
            // in the short form.
            TerrainPathFinishKey = config.Bind("TerrainPaths", "FinishKey", KeyCode.LeftShift, "Key held on the final waypoint to finish a terrain path. Reflected in the generated Infinity Hammer tool YAML.");
            TerrainPathSmoothKey = config.Bind("TerrainPaths", "SmoothKey", KeyCode.LeftAlt, "Key held on the final waypoint to smooth terrain path edges. Reflected in the generated Infinity Hammer tool YAML.");
            LowerTerrainInitialHeight = config.Bind(
                "LowerTerrain",
                "InitialHeight",
                0.2f,
                new ConfigDescription(
                    "Initial lowering amount in metres in the Hoe menu; the tool height control can change it.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            LowerTerrainSmoothness = config.Bind(
                "LowerTerrain",
                "Smoothness",
                0.5f,
                new ConfigDescription(
                    "WEC smoothing strength when Infinity Hammer modifier 1 is held while lowering terrain (0–1).",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Rewrites the bindings only when both modifiers hold exactly the older pair. For example,
        /// Place=LeftControl with Level=LeftShift becomes Place=LeftShift with Level=LeftAlt. If
        /// only one of the two matches, as with Place=LeftControl and Level=RightAlt, both are left
        /// unchanged. Assigning Value changes the live entry, so later reads see the new keys at
        /// once.
        /// </summary>
        private static void MigrateOldLineToolModifierDefaults()
        {
            if (PieceRepeaterPlaceModifier.Value == KeyCode.LeftControl && PieceRepeaterLevelModifier.Value == KeyCode.LeftShift)
            {
                PieceRepeaterPlaceModifier.Value = KeyCode.LeftShift;
                PieceRepeaterLevelModifier.Value = KeyCode.LeftAlt;
            }
        }

        /// <summary>
        /// When the legacy flag is set, the same key is bound under "PieceRepeater" with the given
        /// default, which returns the stored value or the default if the key is absent. That value
        /// becomes the new default, and the old definition is removed from the ConfigFile. The
        /// final Bind under "LineTool" still prefers a value already present in that section.
        /// Example: a file with [PieceRepeater] GapMeters = 0.5 and no LineTool entry yields a
        /// LineTool GapMeters entry whose default and value are both 0.5.
        /// </summary>
        private static ConfigEntry<T> BindLineTool<T>(ConfigFile config, string key, T defaultValue, string description)
        {
            if (_migrateLegacyLineTool)
            {
                // The same description is reused so the temporary binding matches the type and
                // text of the new one.
                var old = config.Bind("PieceRepeater", key, defaultValue, description);
                defaultValue = old.Value;
                // Removes the definition from the file's entry set so the key is not kept under
                // both sections.
                config.Remove(new ConfigDefinition("PieceRepeater", key));
            }
            return config.Bind("LineTool", key, defaultValue, description);
        }

        /// <summary>
        /// Returns false until Bind has run, so early log calls stay quiet.
        /// </summary>
        internal static bool IsVerboseLogging()
        {
            return VerboseLogging != null && VerboseLogging.Value;
        }

        /// <summary>
        /// Returns false before Bind; false means pick-up performs the real hand-off.
        /// </summary>
        internal static bool IsDryRunSelection()
        {
            return DryRunSelection != null && DryRunSelection.Value;
        }

        /// <summary>
        /// Falls back to 0.1 before Bind, matching the bound default, then clamps to the 0–2 m
        /// range. Examples: 3.5 returns 2, -1 returns 0, and 0.5 is returned unchanged.
        /// </summary>
        internal static float GetSelectionPadding()
        {
            float value = SelectionPadding != null ? SelectionPadding.Value : 0.1f;
            return Math.Max(0, Math.Min(2, value));
        }

        /// <summary>
        /// Every path returns Origin, whatever is stored. The Collider case differs only in that it
        /// logs a warning, and it does so on each call that sees Collider, not once.
        /// </summary>
        internal static SelectionIntersectionMode GetEffectiveSelectionMode()
        {
            var value = SelectionMode != null ? SelectionMode.Value : SelectionIntersectionMode.Origin;
            if (value == SelectionIntersectionMode.Collider)
            {
                // The logger is null-checked, so this works even if no logger has been assigned
                // yet.
                var log = CyriVexPlugin.ModLogger;
                if (log != null)
                {
                    log.LogWarning("SelectionMode=Collider is not implemented; using Origin.");
                }

                return SelectionIntersectionMode.Origin;
            }

            return SelectionIntersectionMode.Origin;
        }

        /// <summary>
        /// Both switches must be on. A null entry counts as on, so before Bind this returns true,
        /// the opposite of the false fallback used by IsVerboseLogging and IsDryRunSelection.
        /// </summary>
        internal static bool IsPrecisionAreaPipetteEnabled()
        {
            return (Enabled == null || Enabled.Value) && (PrecisionAreaPipetteEnabled == null || PrecisionAreaPipetteEnabled.Value);
        }

        /// <summary>
        /// The fallbacks repeat the bound defaults, so before Bind the label reads "Shift+MMB". A
        /// None modifier drops the prefix: with the key Mouse2 the label is just "MMB".
        /// </summary>
        internal static string FormatPickUpChordLabel()
        {
            KeyCode modifier = PickUpModifierKey != null ? PickUpModifierKey.Value : KeyCode.LeftShift;
            KeyCode key = PickUpKey != null ? PickUpKey.Value : KeyCode.Mouse2;
            if (modifier == KeyCode.None)
                return FormatKeyLabel(key);
            return FormatKeyLabel(modifier) + "+" + FormatKeyLabel(key);
        }

        /// <summary>
        /// Maps keys to short HUD names. The labels are asymmetric: LeftControl is "Ctrl" and
        /// LeftShift is "Shift", but LeftAlt is "Left Alt", and the right-hand keys always say
        /// "Right". Main-row and keypad Enter, plus and minus share one label. Any other key falls
        /// back to its enum name, so KeyCode.F7 shows as "F7".
        /// </summary>
        internal static string FormatKeyLabel(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Mouse0:
                    return "LMB";
                case KeyCode.Mouse1:
                    return "RMB";
                case KeyCode.Mouse2:
                    return "MMB";
                case KeyCode.LeftAlt:
                    return "Left Alt";
                case KeyCode.RightAlt:
                    return "Right Alt";
                case KeyCode.LeftControl:
                    return "Ctrl";
                case KeyCode.RightControl:
                    return "Right Ctrl";
                case KeyCode.LeftShift:
                    return "Shift";
                case KeyCode.RightShift:
                    return "Right Shift";
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return "Enter";
                case KeyCode.Escape:
                    return "Esc";
                case KeyCode.Equals:
                case KeyCode.KeypadPlus:
                    return "=";
                case KeyCode.Minus:
                case KeyCode.KeypadMinus:
                    return "-";
                case KeyCode.Backspace:
                    return "Backspace";
                case KeyCode.Home:
                    return "Home";
                case KeyCode.Delete:
                    return "Del";
                case KeyCode.None:
                    return "None";
                default:
                    return key.ToString();
            }
        }
    }

    /// <summary>
    /// Only Origin has behaviour; GetEffectiveSelectionMode maps Collider back to Origin.
    /// </summary>
    internal enum SelectionIntersectionMode
    {
        Origin,
        Collider
    }

    /// <summary>
    /// Selected by the CurveSampler entry. CornerRadius is described as applying only to
    /// CurrentHermite.
    /// </summary>
    internal enum LineToolCurveAlgorithm
    {
        CurrentHermite,
        CentripetalCatmullRom
    }
}
