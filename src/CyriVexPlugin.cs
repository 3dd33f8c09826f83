/*
 * Sets up the plugin and drives its per-frame work. Awake binds config, registers input claims and
 * Harmony patches, hooks config change events and may install tools. Setup that needs Infinity
 * Hammer lives in TryInitializeInfinityHammerIntegration: Awake tries it quietly, and the first
 * Update retries it once with logging. Update then ticks the runtime, input and each tool in a
 * fixed order. Config change handlers reinstall tools, re-register or tear down the pipette
 * controller, or clear the preview. OnDestroy removes the hooks, resets the static registries and
 * removes the Harmony patches.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using CyriVex.Config;
using CyriVex.Core;
using CyriVex.Install;
using CyriVex.Integration;
using CyriVex.Modules.ForceGrow;
using CyriVex.Modules.PieceRepeater;
using CyriVex.Modules.PrecisionAreaPipette;
using CyriVex.Modules.ScatterProps;
using CyriVex.Rendering;
using UnityEngine;

namespace CyriVex
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(InfinityHammerGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public sealed class CyriVexPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.jalvevel.valheim.cyrivex";
        public const string PluginName = "CyriVex";
        public const string InfinityHammerGuid = "infinity_hammer";
        public const string PluginVersion = "0.1.3";

        /// <summary>
        /// Static so other classes can log through the plugin's BepInEx source; it is null until
        /// Awake assigns it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource ModLogger;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still refers to this instance, so a
        /// second plugin object being destroyed does not clear the live one.
        /// </summary>
        private static CyriVexPlugin _instance;
        private PrecisionAreaPipetteController _pipetteController;
        /// <summary>
        /// One closure per hooked generated-tool entry, each removing the exact handler it added;
        /// OnDestroy runs them all and then empties the list.
        /// </summary>
        private readonly System.Collections.Generic.List<Action> _generatedToolUnhooks = new System.Collections.Generic.List<Action>();
        private PieceRepeaterController _pieceRepeaterController;

        private Harmony _harmony;
        /// <summary>
        /// True only after Infinity Hammer was detected and every integration registration below
        /// ran.
        /// </summary>
        private bool _infinityHammerInitialized;
        /// <summary>
        /// Limits the Update retry to one attempt, whether it succeeds or not, so a missing
        /// dependency logs one error instead of one per frame.
        /// </summary>
        private bool _infinityHammerRetried;

        private void Awake()
        {
            _instance = this;
            ModLogger = Logger;
            // Binds config before anything below reads PluginConfig; the later null checks still
            // cover entries that failed to bind.
            PluginConfig.Bind(Config);
            ToolInput.RegisterOwnedMouse2Button();
            PrefabPlacementMetadata.Load(BepInEx.Paths.ConfigPath, ModLogger);

            // The Harmony id matches the plugin GUID, so UnpatchSelf in OnDestroy removes exactly
            // these patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            // Two claims share the Remove action under different ids, each with its own predicate,
            // so middle-click can be taken either by the line tool or by scatter sampling.
            ToolActionGate.RegisterClaim(
                ToolPlayerAction.Remove,
                "line-tool-sample",
                PieceRepeaterController.OwnsMiddleClick);
            ToolActionGate.RegisterClaim(
                ToolPlayerAction.Remove,
                "scatter-sample",
                ScatterPropsCommand.ShouldSuppressMiddleClick);
            // Hooks are attached after Bind, because the handlers need the bound entries to exist.
            HookConfigHotReload();

            // Tools are installed at load only when both entries exist and are true; the same rule
            // is applied again in OnIntegrationSettingChanged.
            if (PluginConfig.Enabled != null &&
                PluginConfig.Enabled.Value &&
                PluginConfig.InstallInfinityHammerTools != null &&
                PluginConfig.InstallInfinityHammerTools.Value)
            {
                ToolInstallerBridge.EnsureInstalled();
            }

            // Quiet first attempt: if Infinity Hammer is not found yet, Update makes one more
            // attempt with error logging.
            TryInitializeInfinityHammerIntegration(logIfMissing: false);

            ModLogger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void Update()
        {
            ToolRuntime.BeginFrame();
            ToolInput.CaptureFrame();

            // Runs once, on the first frame that still lacks the integration.
            if (!_infinityHammerInitialized && !_infinityHammerRetried)
            {
                _infinityHammerRetried = true;
                TryInitializeInfinityHammerIntegration(logIfMissing: true);
            }

            // Receives the pipette controller, which is null while the pipette is disabled or not
            // yet registered.
            ToolIdentityTracker.Tick(_pipetteController);
            ScatterPropsCommand.Tick();
            // Null until the integration initializes, so nothing is ticked before then.
            _pieceRepeaterController?.Tick();
            PrefabPlacementMetadata.EnsureCatalog();
            _pipetteController?.Tick();
        }

        private void OnGUI()
        {
            // Draws nothing while the pipette controller is absent.
            _pipetteController?.DrawHud();
        }

        /// <summary>
        /// Returns at once after a success. Otherwise it detects Infinity Hammer, then registers
        /// commands, controllers, hotkeys and key hints, with the pipette last because it also
        /// depends on config.
        /// </summary>
        private void TryInitializeInfinityHammerIntegration(bool logIfMissing)
        {
            if (_infinityHammerInitialized)
            {
                return;
            }

            if (!InfinityHammerBridge.TryDetect(out _, out _))
            {
                if (logIfMissing)
                {
                    ModLogger.LogError($"Infinity Hammer ({InfinityHammerGuid}) not found after plugin loading; {PluginName} tools will not be available.");
                }

                return;
            }

            // The flag is set before the registrations, so later calls from Update return at the
            // top.
            _infinityHammerInitialized = true;
            DependencyDetector.Run();
            TerrainToolIconOverrides.TryInstall(_harmony);
            ScatterPropsCommand.Register();
            ForceGrowPlantsCommand.Register();
            PrefabGeometryDumpCommand.Register();
            PrefabPlacementMetadata.RegisterRefreshCommand();
            // Keeps an existing controller instead of replacing it.
            _pieceRepeaterController = _pieceRepeaterController ?? new PieceRepeaterController();
            ToolSessionCoordinator.Register(_pieceRepeaterController);
            // Runs the settings hotkey check in the router's early-update phase under the id
            // "line-tool-settings"; the frame argument is ignored.
            ToolInputRouter.RegisterEarlyUpdateHandler(
                "line-tool-settings",
                _ => PieceRepeaterController.TryConsumeSettingsHotkey());
            PieceRepeaterCommand.Register();
            PieceRepeaterController.InitializeKeyHints();
            TryRegisterPrecisionAreaPipette();
        }

        /// <summary>
        /// Called at startup and from both hot-reload handlers. If disabled by config, it tears the
        /// controller down. If Infinity Hammer is not detected, it leaves the current controller as
        /// is. Otherwise it creates the controller when needed and registers it with its command.
        /// </summary>
        private void TryRegisterPrecisionAreaPipette()
        {
            if (!PluginConfig.IsPrecisionAreaPipetteEnabled())
            {
                UnregisterPrecisionAreaPipette();
                ModLogger.LogInfo("Precision Area Pipette disabled by config.");
                return;
            }

            if (!InfinityHammerBridge.TryDetect(out _, out _))
            {
                ModLogger.LogDebug("Infinity Hammer temporarily unavailable; preserving Precision Select controller.");
                return;
            }

            if (_pipetteController == null)
            {
                _pipetteController = new PrecisionAreaPipetteController();
            }

            ToolSessionCoordinator.Register(_pipetteController);
            PrecisionAreaPipetteCommand.Register();
        }

        /// <summary>
        /// Deactivates the controller before unregistering it and clearing the static instance, so
        /// nothing is left active after the pipette is turned off.
        /// </summary>
        private void UnregisterPrecisionAreaPipette()
        {
            if (_pipetteController != null)
            {
                _pipetteController.Deactivate();
            }

            ToolSessionCoordinator.Unregister(_pipetteController);
            PrecisionAreaPipetteController.ClearInstance();
            _pipetteController = null;
        }

        private void HookConfigHotReload()
        {
            if (PluginConfig.Enabled != null)
            {
                PluginConfig.Enabled.SettingChanged += OnIntegrationSettingChanged;
            }

            if (PluginConfig.InstallInfinityHammerTools != null)
            {
                PluginConfig.InstallInfinityHammerTools.SettingChanged += OnIntegrationSettingChanged;
            }

            if (PluginConfig.PrecisionAreaPipetteEnabled != null)
            {
                PluginConfig.PrecisionAreaPipetteEnabled.SettingChanged += OnPipetteSettingChanged;
            }

            // The three preview toggles only clear the preview; every other entry below triggers a
            // reinstall and a key-hint refresh.
            HookPreviewSetting(PluginConfig.ShowBox);
            HookPreviewSetting(PluginConfig.ShowCornerMarkers);
            HookPreviewSetting(PluginConfig.ShowHighlights);
            HookGeneratedToolSetting(PluginConfig.RefineModifierKey);
            HookGeneratedToolSetting(PluginConfig.AddPieceKey);
            HookGeneratedToolSetting(PluginConfig.ExcludePieceKey);
            HookGeneratedToolSetting(PluginConfig.PickUpModifierKey);
            HookGeneratedToolSetting(PluginConfig.PickUpKey);
            HookGeneratedToolSetting(PluginConfig.DismantleModifierKey);
            HookGeneratedToolSetting(PluginConfig.PermanentDeleteModifierKey);
            HookGeneratedToolSetting(PluginConfig.SelectionRemovalKey);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterSampleKey);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterWaypointKey);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterPlaceModifier);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterSpacingModifier);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterLevelModifier);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterJointModifier);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterTraceKey);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterTraceModifier);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterNextRowKey);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterNextRowModifier);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterSettingsHotkey);
            HookGeneratedToolSetting(PluginConfig.PieceRepeaterOffsetEditorModifier);
            HookGeneratedToolSetting(PluginConfig.ScatterSampleKey);
            HookGeneratedToolSetting(PluginConfig.ScatterClearModifier);
            HookGeneratedToolSetting(PluginConfig.TerrainPathInitialHalfWidth);
            HookGeneratedToolSetting(PluginConfig.TerrainPathEdgeSmoothness);
            HookGeneratedToolSetting(PluginConfig.TerrainPathFinishKey);
            HookGeneratedToolSetting(PluginConfig.TerrainPathSmoothKey);
            HookGeneratedToolSetting(PluginConfig.LowerTerrainInitialHeight);
            HookGeneratedToolSetting(PluginConfig.LowerTerrainSmoothness);
            HookGeneratedToolSetting(PluginConfig.ScatterInitialRadius);
            HookGeneratedToolSetting(PluginConfig.ForceGrowInitialRadius);
        }

        /// <summary>
        /// Shared by all generated-tool entries: a change to any key or initial value reinstalls
        /// the tools and refreshes the line tool's key hints.
        /// </summary>
        private void OnGeneratedToolSettingChanged(object sender, EventArgs e)
        {
            ToolInstallerBridge.EnsureInstalled();
            PieceRepeaterController.RefreshKeyHints();
        }

        /// <summary>
        /// Generic so key, float and other entry types can share one handler; null entries are
        /// skipped and get no unhook closure.
        /// </summary>
        private void HookGeneratedToolSetting<T>(BepInEx.Configuration.ConfigEntry<T> entry)
        {
            if (entry == null)
            {
                return;
            }

            entry.SettingChanged += OnGeneratedToolSettingChanged;
            // The closure captures this entry, so OnDestroy removes the handler from the entry it
            // was added to.
            _generatedToolUnhooks.Add(() => entry.SettingChanged -= OnGeneratedToolSettingChanged);
        }

        /// <summary>
        /// Preview hooks are not recorded in the unhook list; UnhookPreviewSetting removes them
        /// explicitly for the same three entries.
        /// </summary>
        private void HookPreviewSetting(BepInEx.Configuration.ConfigEntry<bool> entry)
        {
            if (entry != null)
            {
                entry.SettingChanged += OnPreviewOrHudSettingChanged;
            }
        }

        /// <summary>
        /// Installs the tools only when both the mod and the tool install are enabled, and
        /// otherwise signals that the integration is disabled. It then re-runs pipette registration
        /// so the controller follows the new state.
        /// </summary>
        private void OnIntegrationSettingChanged(object sender, EventArgs e)
        {
            bool modEnabled = PluginConfig.Enabled != null && PluginConfig.Enabled.Value;
            bool toolsEnabled = PluginConfig.InstallInfinityHammerTools != null && PluginConfig.InstallInfinityHammerTools.Value;
            if (modEnabled && toolsEnabled)
            {
                ToolInstallerBridge.EnsureInstalled();
            }
            else
            {
                ToolInstallerBridge.OnIntegrationDisabled();
            }

            TryRegisterPrecisionAreaPipette();
        }

        private void OnPipetteSettingChanged(object sender, EventArgs e)
        {
            TryRegisterPrecisionAreaPipette();
        }

        private void OnPreviewOrHudSettingChanged(object sender, EventArgs e)
        {
            PrecisionAreaPipettePreview.Clear();
        }

        private void UnhookPreviewSetting(BepInEx.Configuration.ConfigEntry<bool> entry)
        {
            if (entry != null)
            {
                entry.SettingChanged -= OnPreviewOrHudSettingChanged;
            }
        }

        /// <summary>
        /// Removes event hooks first, then tears down controllers and static registries, and
        /// removes the Harmony patches last.
        /// </summary>
        private void OnDestroy()
        {
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }

            if (PluginConfig.Enabled != null)
            {
                PluginConfig.Enabled.SettingChanged -= OnIntegrationSettingChanged;
            }

            if (PluginConfig.InstallInfinityHammerTools != null)
            {
                PluginConfig.InstallInfinityHammerTools.SettingChanged -= OnIntegrationSettingChanged;
            }

            if (PluginConfig.PrecisionAreaPipetteEnabled != null)
            {
                PluginConfig.PrecisionAreaPipetteEnabled.SettingChanged -= OnPipetteSettingChanged;
            }

            UnhookPreviewSetting(PluginConfig.ShowBox);
            UnhookPreviewSetting(PluginConfig.ShowCornerMarkers);
            UnhookPreviewSetting(PluginConfig.ShowHighlights);
            foreach (Action unhook in _generatedToolUnhooks)
            {
                unhook();
            }
            _generatedToolUnhooks.Clear();

            // The pipette is unregistered before ToolSessionCoordinator.Reset, so its Deactivate
            // still runs against a populated coordinator.
            UnregisterPrecisionAreaPipette();
            ToolSessionCoordinator.Reset();
            ToolActionGate.Reset();
            ToolInputRouter.Reset();
            ToolRuntime.Reset();
            TerrainToolIconOverrides.Reset();
            PrefabPlacementMetadata.Shutdown();
            ScatterPreview.Shutdown();
            _pieceRepeaterController?.Shutdown();
            _pieceRepeaterController = null;

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}
