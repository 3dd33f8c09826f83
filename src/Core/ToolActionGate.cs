/*
 * Decides whether a Player action should be suppressed for the current local player, and tracks a
 * nested trusted-placement scope. ShouldSuppress first asks ToolSessionCoordinator, then each
 * claim registered for that action; a true answer from either ends the check. Exceptions from the
 * session policy or from a claim are logged and count as not suppressing.
 */
using System;
using System.Collections.Generic;

namespace CyriVex.Core
{
    /// <summary>
    /// Cross-session guard for Player methods whose callers are spread across Valheim
    /// and this mod. Generic platform intents use one central verification point; any
    /// other internal owner may register an explicit claim instead of growing this class
    /// into that owner's domain model.
    /// </summary>
    internal static class ToolActionGate
    {
        /// <summary>
        /// Keyed first by action, then by owner id compared ordinally, so each owner holds at most
        /// one claim per action.
        /// </summary>
        private static readonly Dictionary<ToolPlayerAction, Dictionary<string, Func<Player, bool>>> Claims
            = new Dictionary<ToolPlayerAction, Dictionary<string, Func<Player, bool>>>();

        /// <summary>
        /// Nesting count of open scopes. With two nested scopes open the depth is 2, and disposing
        /// one leaves 1, so IsTrustedPlacement stays true until both close.
        /// </summary>
        private static int _trustedPlacementDepth;

        internal static bool IsTrustedPlacement => _trustedPlacementDepth > 0;

        /// <summary>
        /// The returned scope must be disposed to lower the depth again.
        /// </summary>
        internal static IDisposable BeginTrustedPlacement()
        {
            _trustedPlacementDepth++;
            return new TrustedPlacementScope();
        }

        internal static void RegisterClaim(
            ToolPlayerAction action,
            string owner,
            Func<Player, bool> claim)
        {
            if (string.IsNullOrWhiteSpace(owner))
            {
                throw new ArgumentException("Action claim requires an owner id.", "owner");
            }
            if (claim == null)
            {
                throw new ArgumentNullException("claim");
            }

            Dictionary<string, Func<Player, bool>> forAction;
            if (!Claims.TryGetValue(action, out forAction))
            {
                Claims[action] = forAction = new Dictionary<string, Func<Player, bool>>(
                    StringComparer.Ordinal);
            }
            // A second registration by the same owner for the same action replaces the earlier
            // claim.
            forAction[owner] = claim;
        }

        internal static void UnregisterClaims(string owner)
        {
            foreach (Dictionary<string, Func<Player, bool>> forAction in Claims.Values)
            {
                forAction.Remove(owner);
            }
        }

        internal static void Reset()
        {
            Claims.Clear();
            // A scope opened before Reset and disposed after it leaves the depth at zero, because
            // Dispose clamps at zero.
            _trustedPlacementDepth = 0;
        }

        internal static bool ShouldSuppress(ToolPlayerAction action, Player player)
        {
            // Other players are never suppressed, and neither the policy nor the claims run for
            // them.
            if (!ToolRuntime.IsCurrentPlayer(player))
            {
                return false;
            }

            try
            {
                if (ToolSessionCoordinator.ShouldSuppress(action, player))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // A failing session policy is logged, and the claims are still checked.
                CyriVexPlugin.ModLogger?.LogError(
                    "[ToolActionGate] Session policy failed for " +
                    action + ": " + e);
            }

            Dictionary<string, Func<Player, bool>> forAction;
            if (Claims.TryGetValue(action, out forAction))
            {
                // Releasing an owner's claims must never change the in-flight frame.
                List<KeyValuePair<string, Func<Player, bool>>> snapshot =
                    new List<KeyValuePair<string, Func<Player, bool>>>(forAction);
                foreach (KeyValuePair<string, Func<Player, bool>> claim in snapshot)
                {
                    try
                    {
                        if (claim.Value(player))
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        // A throwing claim counts as false, and the loop goes on to the next
                        // owner.
                        CyriVexPlugin.ModLogger?.LogError(
                            "[ToolActionGate] Claim '" + claim.Key + "' failed for " +
                            action + ": " + e);
                    }
                }
            }

            return false;
        }

        private sealed class TrustedPlacementScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                // Repeated Dispose calls on one scope lower the depth only once.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _trustedPlacementDepth = Math.Max(0, _trustedPlacementDepth - 1);
            }
        }
    }
}
