/*
 * Registers two console commands that share the same gate: each logs its call, then stops if the
 * pipette is disabled in config or no controller instance exists. The activate command then runs
 * another console command, "tool Precision Select", through the calling terminal. The pickup
 * command calls the controller directly.
 */
using Jotunn.Entities;
using Jotunn.Utils;

namespace CyriVex.Modules.PrecisionAreaPipette;

/// <summary>
/// Registers the Precision Area Pipette console commands: one that activates the
/// pipette through the Infinity Hammer's "Precision Select" tool, and one that hands
/// a locked selection to the Infinity Hammer as a copy ghost.
/// </summary>
internal static class PrecisionAreaPipetteCommand
{
    internal const string CommandName       = "sonic_precision_pipette";
    internal const string PickUpCommandName  = "sonic_precision_pipette_pickup";

    /// <summary>
    /// Set before the commands are created so that a second call to Register returns early instead
    /// of registering the same names twice.
    /// </summary>
    private static bool _registered;

    internal static void Register()
    {
        if (_registered)
            return;

        _registered = true;

        new Terminal.ConsoleCommand(
            CommandName,
            "CyriVex: activate Precision Area Pipette",
            (args) =>
            {
                // Logs the config flag and whether a controller exists before any checks, so the
                // log shows the state even when the call is ignored.
                CyriVexPlugin.ModLogger?.LogInfo($"[PipetteCommand] 'sonic_precision_pipette' invoked; enabled={CyriVex.Config.PluginConfig.IsPrecisionAreaPipetteEnabled()} controller={PrecisionAreaPipetteController.Instance != null}.");

                if (!CyriVex.Config.PluginConfig.IsPrecisionAreaPipetteEnabled())
                {
                    CyriVexPlugin.ModLogger?.LogInfo("CyriVex / Precision Area Pipette disabled; ignored.");
                    return;
                }

                PrecisionAreaPipetteController controller = PrecisionAreaPipetteController.Instance;

                // A null Instance means no controller is available, so there is nothing to
                // activate.
                if (controller == null)
                {
                    CyriVexPlugin.ModLogger?.LogWarning("Precision Area Pipette controller unavailable (Infinity Hammer required).");
                    return;
                }

                // Activation goes through the terminal's "tool Precision Select" command rather
                // than the controller. With silentFail false, a failure to run that command is not
                // suppressed.
                args.Context.TryRunCommand("tool Precision Select", silentFail: false, log: false);
            });

        new Terminal.ConsoleCommand(
            PickUpCommandName,
            "CyriVex: hand locked selection to Infinity Hammer (copy ghost)",
            (_) =>
            {
                CyriVexPlugin.ModLogger?.LogInfo($"[PipetteCommand] 'sonic_precision_pipette_pickup' invoked; enabled={CyriVex.Config.PluginConfig.IsPrecisionAreaPipetteEnabled()} controller={PrecisionAreaPipetteController.Instance != null}.");

                if (!CyriVex.Config.PluginConfig.IsPrecisionAreaPipetteEnabled())
                {
                    CyriVexPlugin.ModLogger?.LogInfo("CyriVex / Precision Area Pipette disabled; ignored.");
                    return;
                }

                PrecisionAreaPipetteController controller = PrecisionAreaPipetteController.Instance;

                if (controller == null)
                {
                    CyriVexPlugin.ModLogger?.LogWarning("Precision Area Pipette controller unavailable (Infinity Hammer required).");
                    return;
                }

                // Unlike activation, pickup goes straight to the controller and does not use a
                // console command.
                controller.TryPickUpSelection();
            });
    }
}
