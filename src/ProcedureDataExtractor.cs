using System;
using UnityEngine;

/// <summary>
/// Builds SIDs, STARs and approaches for a flight plan from the nav database.
/// </summary>
public static class ProcedureDataExtractor
{
    public static (bool, string) GenerateSidBasedOnFlightPlan(FlightPlan flightPlan, CommonData commonData, AircraftPerformance.AircraftPerformanceData performanceData, bool isPlayer = false)
    {
        throw new NotImplementedException("issue 6");
    }

    public static (bool, string) GenerateStarBasedOnFlightPlan(FlightPlan flightPlan, CommonData commonData, bool isPlayer = false)
    {
        throw new NotImplementedException("issue 6");
    }

    public static (bool, string) GenerateApproachFromRunwayFacilities(string runwayId, FlightPlan flightPlan, Airport airport, CommonData commonData)
    {
        throw new NotImplementedException("issue 6");
    }

    public static float RunwayAlignmentScore(Vector3 runwayLandPosition, Vector3 runwayHeading, Vector3 candidatePosition)
    {
        throw new NotImplementedException("issue 6");
    }
}
