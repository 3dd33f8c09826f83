using System;
using System.Collections.Generic;

namespace CyriVex.Core
{
    /// <summary>
    /// Small dispatch surface for modules that need to observe a player's
    /// input during Valheim's EarlyUpdate phase. Handlers are called with the
    /// same verified local-player predicate used by other session modules.
    /// </summary>
    internal static class ToolInputRouter
    {
        /// <summary>
        /// One handler per owner id. Registering the same owner again replaces its earlier handler.
        /// </summary>
        private static readonly Dictionary<string, Action<Player>> EarlyUpdateHandlers
            = new Dictionary<string, Action<Player>>(StringComparer.Ordinal);

        /// <summary>
        /// The owner id is the only handle Unregister has, so blank ids are rejected.
        /// </summary>
        internal static void RegisterEarlyUpdateHandler(string owner, Action<Player> handler)
        {
            if (string.IsNullOrWhiteSpace(owner))
            {
                throw new ArgumentException("Input handler requires an owner id.", "owner");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            EarlyUpdateHandlers[owner] = handler;
        }

        internal static void Unregister(string owner)
        {
            EarlyUpdateHandlers.Remove(owner);
        }

        /// <summary>
        /// Runs only for the current player. A throwing handler is logged and the rest still run.
        /// Handlers registered during dispatch run from the next call onward.
        /// </summary>
        internal static void DispatchEarlyPlayerUpdate(Player player)
        {
            if (!ToolRuntime.IsCurrentPlayer(player))
            {
                return;
            }

            // Copy before dispatch so disable/reload can remove an owner
            // without mutating the collection mid-frame.
            List<KeyValuePair<string, Action<Player>>> snapshot =
                new List<KeyValuePair<string, Action<Player>>>(EarlyUpdateHandlers);
            foreach (KeyValuePair<string, Action<Player>> entry in snapshot)
            {
                try
                {
                    entry.Value(player);
                }
                catch (Exception e)
                {
                    CyriVexPlugin.ModLogger?.LogError(
                        "[ToolInputRouter] Early input handler '" + entry.Key + "' failed: " +
                        e);
                }
            }
        }

        internal static void Reset()
        {
            EarlyUpdateHandlers.Clear();
        }
    }
}
