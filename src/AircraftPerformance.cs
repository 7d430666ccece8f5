/*
 * Stores performance profiles as a Unity asset, each profile one AircraftPerformanceData value
 * identified by its configId. The structs are [Serializable] so Unity can edit and save them
 * inside the list; the asset holds data only.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Performance profiles of the aircraft types, by configId.
/// </summary>
public class AircraftPerformance : ScriptableObject
{
    [Serializable]
    public struct TakeoffData
    {
        /// <summary>
        /// Given in knots; AircraftPerformanceProcessor.GetTakeoff passes it through the same
        /// knots-to-m/s conversion as the other speeds.
        /// </summary>
        public float speed;
        public int expectedRunwayOccupancySeconds;
    }

    [Serializable]
    public struct ArrivalLegs
    {
        public float finalLegDistance;
        public float baseLegDistance;
    }

    [Serializable]
    public struct AircraftPerformanceData
    {
        public string configId;
        public bool isGA;
        public bool canUseGates;
        public float simRadius;
        public TakeoffData takeoff;
        public ArrivalLegs arrivalLegs;
        // Indicated speeds (kt) and rates (ft/min) by phase; distances in metres, braking in m/s².
        public float climbSpeedKnots;
        public float cruiseSpeedKnots;
        public float descentSpeedKnots;
        public float approachSpeedKnots;
        public float landingSpeedKnots;
        public float climbRateFpm;
        public float descentRateFpm;
        public float approachRateFpm;
        public float maxBankDegrees;
        public float maxPitchDegrees;
        public float takeoffDistanceMeters;
        public float brakingDeceleration;
    }

    /// <summary>
    /// Initialised so that a fresh asset has an empty list rather than null.
    /// </summary>
    public List<AircraftPerformanceData> AircraftPerformanceList = new List<AircraftPerformanceData>();
}
