/*
 * Sampling, smoothing and sanity limits for WindEstimator, kept as an asset; WindEstimator reads
 * them to gate samples, weight its moving average and decide when its estimate is valid.
 */
using UnityEngine;

namespace VectorInstructions
{
    [CreateAssetMenu(menuName = "BeyondATC/Wind Estimator Parameters")]
    public class WindEstimatorParameters : ScriptableObject
    {
        [field: Header("Sampling")]
        [field: SerializeField, Range(3f, 15f)]
        public float SampleIntervalSeconds { get; private set; } = 7f;

        [field: SerializeField, Range(1f, 15f)]
        public float MaxHeadingChangePerSample { get; private set; } = 7f;

        [field: SerializeField, Range(40f, 200f)]
        public float MinGroundSpeedKnots { get; private set; } = 80f;

        [field: Header("Smoothing")]
        [field: SerializeField, Range(0.05f, 0.5f)]
        public float EmaAlpha { get; private set; } = 0.15f;

        /// <summary>
        /// With 3, wind correction returns its inputs unchanged until three samples are accepted.
        /// </summary>
        [field: SerializeField, Range(1, 10)]
        public int MinSamplesForValid { get; private set; } = 3;

        [field: Header("Sanity")]
        [field: SerializeField, Range(50f, 200f)]
        public float MaxWindKnots { get; private set; } = 120f;
    }
}
