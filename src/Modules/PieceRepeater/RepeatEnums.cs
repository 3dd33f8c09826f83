namespace CyriVex.Modules.PieceRepeater
{
    /// <summary>
    /// Axis a piece repeats along. Names are parsed from the catalog's ShapeAxis key, and Auto is
    /// the default so an entry without the key falls through to the geometry heuristics.
    /// </summary>
    internal enum PrefabRepeatAxis
    {
        Auto = 0,
        X,
        Z,
        /// <summary>Repeat upwards and keep the sampled yaw.</summary>
        Vertical
    }

    /// <summary>
    /// How a catalog profile lays pieces out. EdgeChain is the default, as every profile starts
    /// as one and a missing or unparsable ProfileType keeps it.
    /// </summary>
    internal enum RepeatProfileType
    {
        /// <summary>Pieces joined end to end along the path.</summary>
        EdgeChain = 0,
        /// <summary>Free-standing pieces spaced along the path.</summary>
        GroundProp
    }

    /// <summary>
    /// Whether a profile may be used for normal angled placement. Ready is the default, so an
    /// unparsable Status is read as leniently as the Enabled key; new profiles set NeedsReview
    /// explicitly.
    /// </summary>
    internal enum RepeatProfileStatus
    {
        Ready = 0,
        NeedsReview
    }
}
