namespace CyriVex.Core
{
    /// <summary>
    /// One vanilla Player action that a Harmony prefix can block while a tool owns input. The
    /// default value is player build placement, which the line tool suppresses as "the enum's
    /// default"; the names also appear in the gate's log lines.
    /// </summary>
    internal enum ToolPlayerAction
    {
        /// <summary>Player.TryPlacePiece and Player.PlacePiece (trusted tool placements pass).</summary>
        BuildPlacement = 0,
        Attack,
        Remove,
        Interact,
        PauseMenu
    }
}
