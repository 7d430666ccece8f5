using System;

/// <summary>
/// Reads route data (a flight-path JSON or a raw route string) into an aircraft's flight plan.
/// </summary>
public static class FlightPlanParser
{
    public static bool LoadRouteData(string flightPathJson, Aircraft aircraft, CommonData commonData)
    {
        throw new NotImplementedException("issue 6");
    }

    public static void ExtractRouteData(string routeRaw, Aircraft aircraft, CommonData commonData)
    {
        throw new NotImplementedException("issue 6");
    }
}
