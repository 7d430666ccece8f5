using System;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Ground speed and throttle of a traffic aircraft.
    /// </summary>
    public class AircraftVelocityController : MonoBehaviour
    {
        private Vector3 lastPosition;
        private float throttleNormalized;

        public float CurrentSpeed { get; private set; }
        public bool IsStopped => Mathf.Approximately(CurrentSpeed, 0f);

        public void StoreLastPosition(Vector3 position) => lastPosition = position;

        public void NullifySpeed() => CurrentSpeed = 0f;

        public void SetThrottleNormalized(float value) => throttleNormalized = Mathf.Clamp01(value);

        public void CalculateTakeoffTogaNodals()
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
