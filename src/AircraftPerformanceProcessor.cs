using System;
using UnityEngine;

/// <summary>
/// Speeds, rates and limits of an aircraft by flight phase and altitude, from its performance
/// profile. Speeds in m/s, altitudes in metres.
/// </summary>
public class AircraftPerformanceProcessor
{
    public enum State
    {
        Climb,
        Cruise,
        Descend,
        Approach
    }

    public struct Performance
    {
        public float horizontalSpeed;
        public float verticalSpeed;
        public float maxBank;
        public float maxPitch;

        // Altitude reachable from 'from' towards 'to' over a horizontal distance, limited by the
        // ratio of vertical to horizontal speed.
        public float GetAltitude(float from, float to, float distance)
        {
            if (horizontalSpeed <= 0f) { return to; }
            float maxChange = distance * Mathf.Abs(verticalSpeed) / horizontalSpeed;
            return from + Mathf.Clamp(to - from, -maxChange, maxChange);
        }
    }

    private readonly AircraftPerformance.AircraftPerformanceData performanceData;
    private readonly float cruiseAltitude;
    private readonly float destinationAltitude;

    public float brakingForceUnityUnits;
    public float takeoffDistanceUnityUnits;

    public AircraftPerformanceProcessor(AircraftPerformance.AircraftPerformanceData performanceData, float cruiseAltitude, float destinationAltitude)
    {
        this.performanceData = performanceData;
        this.cruiseAltitude = cruiseAltitude;
        this.destinationAltitude = destinationAltitude;
    }

    public Performance GetPerformance(State state, float altitude)
    {
        throw new NotImplementedException("issue 6");
    }

    public Performance GetStart()
    {
        throw new NotImplementedException("issue 6");
    }

    public Performance GetTakeoff()
    {
        throw new NotImplementedException("issue 6");
    }

    public Performance GetLanding()
    {
        throw new NotImplementedException("issue 6");
    }

    public float GetClimbKnots(float altitudeFeet)
    {
        throw new NotImplementedException("issue 6");
    }

    public float GetDescentKnots(float altitudeFeet)
    {
        throw new NotImplementedException("issue 6");
    }
}
