/*
 * Carries one prefab's resolved repeat-placement values: axis, spacing, offsets, yaw, bottom
 * offset and the axes it supports, plus a repeat profile description. The constructor fills only
 * the core values and zeroes the rest. The profile it gives is disabled, low-confidence and marked
 * as needing review, so the caller must overwrite those fields for the profile to count as usable.
 */
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    internal struct ResolvedPrefabPlacement
    {
        internal PrefabRepeatAxis Axis;
        internal float Spacing;
        internal Vector3 CenterOffset;
        internal Vector3 PositionOffset;
        /// <summary>
        /// This pair of offsets is kept apart from the JoinStart and JoinEnd points below, which
        /// are what HasJoins and the geometry dump read.
        /// </summary>
        internal Vector3 JoinStartOffset;
        internal Vector3 JoinEndOffset;
        internal float YawOffset;
        internal float TangentYawOffset;
        internal float BottomOffset;
        internal bool HasBottomOffsetOverride;
        internal bool SupportsX;
        internal bool SupportsZ;

        // Repeat profile contract. A profile can be useful for live preview while still
        // requiring explicit operator review before normal angled placement uses it.
        internal RepeatProfileType ProfileType;
        internal RepeatProfileStatus Status;
        internal bool Enabled;
        internal Vector3 JoinStart;
        internal Vector3 JoinEnd;
        internal string MeasurementSource;
        internal string Confidence;

        /// <summary>
        /// Joins count only when the two points are more than 0.01 units apart, since the squared
        /// distance must exceed 0.0001.
        /// </summary>
        internal bool HasJoins { get { return (JoinEnd - JoinStart).sqrMagnitude > 0.0001f; } }

        /// <summary>
        /// PositionOffset, both join offsets and TangentYawOffset start at zero, and the profile
        /// fields get the fallback defaults listed in the overview.
        /// </summary>
        internal ResolvedPrefabPlacement(PrefabRepeatAxis axis, float spacing,
            Vector3 centerOffset, float yawOffset, float bottomOffset, bool hasBottomOffsetOverride,
            bool supportsX, bool supportsZ)
        {
            Axis = axis;
            Spacing = spacing;
            CenterOffset = centerOffset;
            PositionOffset = Vector3.zero;
            JoinStartOffset = Vector3.zero;
            JoinEndOffset = Vector3.zero;
            YawOffset = yawOffset;
            TangentYawOffset = 0f;
            BottomOffset = bottomOffset;
            HasBottomOffsetOverride = hasBottomOffsetOverride;
            SupportsX = supportsX;
            SupportsZ = supportsZ;
            ProfileType = RepeatProfileType.EdgeChain;
            Status = RepeatProfileStatus.NeedsReview;
            Enabled = false;
            JoinStart = Vector3.zero;
            JoinEnd = Vector3.zero;
            MeasurementSource = "legacy-fallback";
            Confidence = "Low";
        }
    }
}
