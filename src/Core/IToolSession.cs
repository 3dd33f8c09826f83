namespace CyriVex.Core
{
    /// <summary>
    /// A tool that can own the shared world-input session. ToolSessionCoordinator keeps one owner
    /// at a time and stops the previous one through this contract, so tools never have to know
    /// about each other.
    /// </summary>
    internal interface IToolSession
    {
        /// <summary>Stable, non-blank key; re-registering the same id replaces the old instance.</summary>
        string SessionId { get; }

        /// <summary>Suppression is only asked for while the owner reports itself active.</summary>
        bool IsSessionActive { get; }

        /// <summary>The reason is only logged, e.g. "session-replaced" or "runtime-reset".</summary>
        void StopSession(string reason);

        /// <summary>
        /// Lets the owning tool swallow a vanilla player action so one click never does both the
        /// tool's job and the game's.
        /// </summary>
        bool ShouldSuppressPlayerAction(ToolPlayerAction action, Player player);
    }
}
