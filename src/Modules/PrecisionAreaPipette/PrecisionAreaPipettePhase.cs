namespace CyriVex.Modules.PrecisionAreaPipette
{
    /// <summary>
    /// Steps of the three-corner selection in the order the controller walks them; Idle is the
    /// default so a fresh controller starts inactive.
    /// </summary>
    internal enum PrecisionAreaPipettePhase
    {
        Idle = 0,
        AwaitingCornerA,
        AwaitingCornerB,
        AwaitingCornerC,
        Locked
    }
}
