using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Ground speed and throttle of a traffic aircraft.
    /// </summary>
    public class AircraftVelocityController : MonoBehaviour
    {
        [SerializeField] private Aircraft aircraft;

        private Vector3 lastPosition;
        private float throttleNormalized;

        public float CurrentSpeed { get; private set; }
        public bool IsStopped => Mathf.Approximately(CurrentSpeed, 0f);

        public void StoreLastPosition(Vector3 position) => lastPosition = position;

        public void NullifySpeed() => CurrentSpeed = 0f;

        public void SetThrottleNormalized(float value) => throttleNormalized = Mathf.Clamp01(value);

        /// <summary>
        /// Moves the speed (m/s) toward target at acceleration m/s² over this frame; returns the new speed.
        /// </summary>
        public float Accelerate(float target, float acceleration)
        {
            CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, target, acceleration * Time.deltaTime);
            return CurrentSpeed;
        }

        /// <summary>
        /// Spools the engines with the throttle: N1 from idle (20%) to takeoff power (95%).
        /// </summary>
        public void CalculateTakeoffTogaNodals()
        {
            float n1 = Mathf.Lerp(20f, 95f, throttleNormalized);
            float n2 = Mathf.Lerp(60f, 98f, throttleNormalized);
            if (aircraft.AircraftData.InSim)
                aircraft.AircraftData.TrafficInjector.SetEngines(aircraft, n1, n2, throttleNormalized * 100f);
        }
    }
}
