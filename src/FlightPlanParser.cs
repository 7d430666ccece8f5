using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

/// <summary>
/// Reads route data (a flight-path JSON or a raw route string) into an aircraft's flight plan.
/// </summary>
public static class FlightPlanParser
{
    // The JSON holds FlightPlan fields by name (planDepartureIcao, planRouteRawWaypoints...).
    public static bool LoadRouteData(string flightPathJson, Aircraft aircraft, CommonData commonData)
    {
        if (string.IsNullOrWhiteSpace(flightPathJson)) { return false; }
        JsonConvert.PopulateObject(flightPathJson, aircraft.FlightPlan);
        ExtractRouteData(aircraft.FlightPlan.planRouteRaw, aircraft, commonData);
        return !string.IsNullOrEmpty(aircraft.FlightPlan.planDepartureIcao);
    }

    // Builds the plan's route from its raw waypoints, SID and STAR fixes left to the procedures.
    public static void ExtractRouteData(string routeRaw, Aircraft aircraft, CommonData commonData)
    {
        FlightPlan plan = aircraft.FlightPlan;
        List<Waypoint> waypoints = new List<Waypoint>();
        foreach (RouteRawWaypoint raw in plan.planRouteRawWaypoints)
        {
            if (raw.isSidStar) { continue; }
            WorldCoordinate coord = new WorldCoordinate(double.Parse(raw.lat, CultureInfo.InvariantCulture), double.Parse(raw.lon, CultureInfo.InvariantCulture));
            Waypoint waypoint = new Waypoint(new WorldPosition(coord, commonData.PlayerData), true);
            waypoint.SetName(raw.fixId, commonData.CustomUserDataAsset.ConvertWaypointPronunciation(raw.fixId, coord, false), commonData);
            waypoint.fixType = raw.fixType;
            waypoint.isVor = raw.fixType == "V";
            waypoint.isRoute = true;
            int.TryParse(raw.planAltitude, out waypoint.plannedAlt);
            waypoints.Add(waypoint);
        }

        plan.route.PopulatePath(FlightPlanningUtilities.RemoveBadWaypoints(waypoints), true);
        plan.planHasRoute = plan.route.HasWaypoints;
        plan.isRouteSingleFix = plan.route.Waypoints.Count == 1;
        plan.InvalidateCompletePath();
    }
}
