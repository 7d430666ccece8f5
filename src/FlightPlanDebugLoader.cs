using System;

/// <summary>
/// Loads a debug flight-path JSON for an airport.
/// </summary>
public static class FlightPlanDebugLoader
{
    public static string LoadFlightPathJson(string icao)
    {
        throw new NotImplementedException("issue 15");
    }
}
