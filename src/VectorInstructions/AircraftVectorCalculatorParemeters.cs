namespace VectorInstructions
{
    using UnityEngine;
    using Pathing;

    /// <summary>
    /// Tuning asset; the ranges limit inspector values only, and the defaults shown apply to newly
    /// created assets.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Aircraft Vectoring Parameters")]
    public class AircraftVectorCalculatorParemeters : ScriptableObject
    {
        [field: Header("Segment Geometry")]
        [field: SerializeField] [field: Range(1, 2000)] public float SegmentCenterBufferMeters { get; private set; } = 40f;                    //Units Per Segment for Centering Check
        [field: SerializeField] [field: Range(1,3000)] public float SegmentNearCompleteBufferMeters { get; private set; } = 450f;             //Buffer for Completing a Segment
        /// <summary>
        /// Smaller than the normal buffer, so the turn onto final is triggered closer to the node.
        /// </summary>
        [field: SerializeField] [field: Range(1, 3000)] public float SegmentNearCompleteIsNextFinalBufferMeters { get; private set; } = 100f;             //Buffer for Completing a Segment on final, basically a turn into final
        [field: SerializeField] [field: Range(1,3000)] public float SegmentErrorDamperBufferMeters { get; private set; } = 800f;              //within this distance to actual segment, we dampen heading error contributions

        [field: Header("Position Projection")]
        [field: SerializeField] [field: Range(1, 60)] public float ProjectedTimeSecondsMin { get; private set; } = 15f;
        [field: SerializeField] [field: Range(1, 60)] public float ProjectedTimeSecondsMax { get; private set; } = 35f;

    }
}
