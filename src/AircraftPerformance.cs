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
    }

    public List<AircraftPerformanceData> AircraftPerformanceList = new List<AircraftPerformanceData>();
}
