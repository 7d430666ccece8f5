/*
 * Holds tuning values for vector instruction logic as a Unity asset made from the Create menu.
 * Designers edit the values in the Inspector, and other code reads them through get-only
 * properties. VectorPathRebuilder reads the regeneration switch, cross-track threshold and
 * cooldown, and VectorInstruction passes the asset to AircraftVectorCalculator.
 */
using UnityEngine;

namespace VectorInstructions
{
    [CreateAssetMenu(menuName = "BeyondATC/Target Heading Parameters")]
    public class TargetHeadingParameters : ScriptableObject
    {
        /// <summary>
        /// The field: target puts each attribute on the auto-property's backing field, so the
        /// Inspector shows and saves the value while other code can only read it.
        /// </summary>
        [field: Header("Terrain Validation (Phase 2)")]
        [field: SerializeField] public bool EnableTerrainValidation { get; private set; }

        /// <summary>
        /// VectorPathRebuilder checks this first; when false it returns without evaluating anything
        /// else.
        /// </summary>
        [field: Header("Path Regeneration (Phase 3)")]
        [field: SerializeField] public bool EnablePathRegeneration { get; private set; }

        [field: Header("Instruction Timing")]
        [field: SerializeField, Range(10f, 60f)]
        public float MinInstructionIntervalSeconds { get; private set; } = 25f;

        [field: SerializeField, Range(5f, 30f)]
        public float MinInstructionIntervalFinalSeconds { get; private set; } = 10f;

        [field: Header("Track Deviation Thresholds")]
        [field: SerializeField, Range(5f, 30f)]
        public float HeadingDeviationThresholdClose { get; private set; } = 10f;

        [field: SerializeField, Range(10f, 45f)]
        public float HeadingDeviationThresholdFar { get; private set; } = 25f;

        [field: SerializeField, Range(1f, 15f)]
        public float CloseDistanceNm { get; private set; } = 5f;

        [field: SerializeField, Range(10f, 40f)]
        public float FarDistanceNm { get; private set; } = 20f;

        [field: Header("Cross-Track")]
        [field: SerializeField, Range(500f, 5000f)]
        public float CrossTrackDeviationMeters { get; private set; } = 1500f;

        [field: Header("Deduplication")]
        [field: SerializeField, Range(3f, 20f)]
        public float HeadingDedupBufferDeg { get; private set; } = 10f;

        [field: SerializeField, Range(1f, 10f)]
        public float HeadingDedupSegmentAdvanceDeg { get; private set; } = 5f;

        [field: Header("Reaction Time")]
        [field: SerializeField, Range(0f, 30f)]
        public float ReactionTimeBudgetSeconds { get; private set; } = 10f;

        [field: SerializeField, Range(1f, 30f)]
        public float TerrainLookAheadNm { get; private set; } = 10f;

        [field: SerializeField, Range(5f, 60f)]
        public float TerrainMaxHeadingDeviationDeg { get; private set; } = 30f;

        /// <summary>
        /// VectorPathRebuilder does nothing below this cross-track distance; e.g. 2500 m against
        /// the default 3000 m does nothing.
        /// </summary>
        [field: SerializeField, Range(1000f, 10000f)]
        public float PathRebuildCrossTrackThresholdMeters { get; private set; } = 3000f;

        /// <summary>
        /// Counted from the last rebuild; with 60, a rebuild at t=100 blocks another until t=160.
        /// </summary>
        [field: SerializeField, Range(30f, 180f)]
        public float PathRebuildCooldownSeconds { get; private set; } = 60f;
    }
}
