/*
 * Turns one performance profile into per-phase Performance values in SI units. GetPerformance
 * picks the speed and vertical rate for a phase and holds climb and descent to 250 kt below 10000
 * ft. Create then converts knots to m/s and feet per minute to m/s. GetStart, GetTakeoff and
 * GetLanding give fixed ground-phase values with zero bank, and Performance.GetAltitude caps how
 * far altitude may change over a distance. The profile is copied in at construction, where braking
 * and takeoff distance are also converted to Unity units once.
 */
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
            // With no forward speed there is no ratio to limit by, so the target altitude is
            // returned unchanged.
            if (horizontalSpeed <= 0f) { return to; }
            // Example: 100 m/s forward and 10 m/s vertical over 1000 m allow 100 m of change, so
            // going from 0 towards 500 gives 100, and going towards -30 gives -30. Abs makes the
            // sign of the rate irrelevant.
            float maxChange = distance * Mathf.Abs(verticalSpeed) / horizontalSpeed;
            return from + Mathf.Clamp(to - from, -maxChange, maxChange);
        }
    }

    private readonly AircraftPerformance.AircraftPerformanceData performanceData;
    private readonly float cruiseAltitude;
    private readonly float destinationAltitude;

    private const float lineUpKnots = 10f;
    private const float speedLimitKnots = 250f;
    private const float speedLimitAltitudeFeet = 10000f;

    public float brakingForceUnityUnits;
    public float takeoffDistanceUnityUnits;

    public AircraftPerformanceProcessor(AircraftPerformance.AircraftPerformanceData performanceData, float cruiseAltitude, float destinationAltitude)
    {
        this.performanceData = performanceData;
        this.cruiseAltitude = cruiseAltitude;
        this.destinationAltitude = destinationAltitude;
        brakingForceUnityUnits = performanceData.brakingDeceleration * TransformUtilities.UnitsPerMeter;
        takeoffDistanceUnityUnits = performanceData.takeoffDistanceMeters * TransformUtilities.UnitsPerMeter;
    }

    public Performance GetPerformance(State state, float altitude)
    {
        // Altitude arrives in metres, but the speed limit is checked in feet.
        float feet = (float)TransformUtilities.MetersToFeet(altitude);
        switch (state)
        {
            case State.Climb:
                return Create(GetClimbKnots(feet), performanceData.climbRateFpm, performanceData.maxBankDegrees);
            case State.Cruise:
                return Create(performanceData.cruiseSpeedKnots, -performanceData.descentRateFpm, performanceData.maxBankDegrees);
            case State.Descend:
                return Create(GetDescentKnots(feet), -performanceData.descentRateFpm, performanceData.maxBankDegrees);
            // Approach and any other state value end up here.
            default:
                return Create(performanceData.approachSpeedKnots, -performanceData.approachRateFpm, performanceData.maxBankDegrees);
        }
    }

    // Start of the takeoff roll: line-up speed.
    public Performance GetStart()
    {
        return Create(lineUpKnots, 0f, 0f);
    }

    public Performance GetTakeoff()
    {
        return Create(performanceData.takeoff.speed, performanceData.climbRateFpm, 0f);
    }

    public Performance GetLanding()
    {
        return Create(performanceData.landingSpeedKnots, -performanceData.approachRateFpm, 0f);
    }

    // Climb speed, held to 250 kt below 10000 ft.
    public float GetClimbKnots(float altitudeFeet)
    {
        // The test is strictly below, so at exactly 10000 ft the profile speed applies. Example: a
        // 280 kt profile gives 250 at 8000 ft and 280 at 12000 ft, while a 220 kt profile stays at
        // 220.
        return altitudeFeet < speedLimitAltitudeFeet ? Mathf.Min(performanceData.climbSpeedKnots, speedLimitKnots) : performanceData.climbSpeedKnots;
    }

    public float GetDescentKnots(float altitudeFeet)
    {
        return altitudeFeet < speedLimitAltitudeFeet ? Mathf.Min(performanceData.descentSpeedKnots, speedLimitKnots) : performanceData.descentSpeedKnots;
    }

    private Performance Create(float knots, float feetPerMinute, float maxBank)
    {
        // Example: 1500 ft/min becomes 457.2 m / 60 = 7.62 m/s. The negative rates passed in for
        // descending phases stay negative.
        return new Performance
        {
            horizontalSpeed = knots * TransformUtilities.KnotsToMeterPerSecond,
            verticalSpeed = (float)TransformUtilities.FeetToMeters(feetPerMinute) / 60f,
            maxBank = maxBank,
            maxPitch = performanceData.maxPitchDegrees
        };
    }
}
