using System.IO;
using UnityEngine;

/// <summary>
/// Loads a debug flight-path JSON for an airport from StreamingAssets/DebugFlightPaths/ICAO.json; empty when there is none.
/// </summary>
public static class FlightPlanDebugLoader
{
    public static string LoadFlightPathJson(string icao)
    {
        string path = Path.Combine(Application.streamingAssetsPath, "DebugFlightPaths", icao + ".json");
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }
}
