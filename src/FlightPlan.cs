using System;
using System.Collections.Generic;

/// <summary>
/// An aircraft's flight plan: identifiers, runways, the procedures and route flown and the
/// markers used by AI traffic.
/// </summary>
[Serializable]
public class FlightPlan
{
    public string planCallsign;
    public string planAirlineIcao;
    public string planFlightNumber;
    public string planFlightRules;
    public string planAircraftType;
    public string planDepartureIcao;
    public string planDestinationIcao;
    public string planDepartRunway;
    public string planDestRunway;
    public string simbriefPlannedDepartRunway;
    public string simbriefPlannedDestRunway;
    public string planDepartureSceneryCode;
    public string planDestinationSceneryCode;
    public string planCruiseLevelFeet;
    public int planMaxCeilingFeet;
    public int planInitialClimbAltFeet;
    public string planOriginTransitionAltitude;
    public string planDestinationTransitionAltitude;
    public int planOriginAirportAltitude;
    public int planDestinationAirportAltitude;
    public string planRouteRaw;
    public List<RouteRawWaypoint> planRouteRawWaypoints;
    public string squawkCode;
    public bool isDomestic;
    public bool holdForRelease;
    public bool doNotTransferToCenter;
    public bool lockRunwayAssignment;

    public WaypointPath route;
    public ProcedureRoute assignedSid;
    public ProcedureRoute assignedStar;
    public WaypointPath assignedApproach;
    public WaypointPath goAround;
    public bool planHasSid;
    public bool planHasRoute;
    public bool planHasStar;
    public bool planHasApproach;
    public bool isRouteSingleFix;
    public bool isGoAroundPathClear;

    public bool lastInSidIsFirstInRoute;
    public bool lastInSidIsFirstInApproach;
    public bool lastInRouteIsFirstInStar;
    public bool lastInRouteIsFirstInApproach;
    public bool lastInStarIsFirstInApproach;
    public bool lastInFpIsFirstInApproach;

    public string plannedSid;
    public string plannedSidX;
    public string plannedStar;
    public string plannedStarX;
    public string simbriefPlannedStar;
    public string plannedApproachX;
    public int plannedApproachTransitionCount;
    public TextSpeakPhrase approachName;
    public string approachNameRaw;
    public int shelfAltitide;
    public bool forceVisualArrival;
    public bool hasSelectedApproach;
    public Approach selectedApproach;

    public WorldCoordinate TrafficDepartureParkPosition;
    public bool TrafficDepartureParkPositionAccurate;
    public WorldCoordinate TrafficDestinationParkPosition;
    public bool TrafficDestinationParkPositionAccurate;
    public WorldCoordinate TrafficTOCPosition;
    public WorldCoordinate TrafficTODPosition;

    private WaypointPath completePath;

    public FlightPlan()
    {
        ResetFlightPlan();
    }

    public void ResetFlightPlan()
    {
        planCallsign = string.Empty;
        planAirlineIcao = string.Empty;
        planFlightNumber = string.Empty;
        planFlightRules = "IFR";
        planAircraftType = string.Empty;
        planDepartureIcao = string.Empty;
        planDestinationIcao = string.Empty;
        planDepartRunway = string.Empty;
        planDestRunway = string.Empty;
        simbriefPlannedDepartRunway = string.Empty;
        simbriefPlannedDestRunway = string.Empty;
        planDepartureSceneryCode = string.Empty;
        planDestinationSceneryCode = string.Empty;
        planCruiseLevelFeet = "0";
        planMaxCeilingFeet = 0;
        planInitialClimbAltFeet = 0;
        planOriginTransitionAltitude = "18000";
        planDestinationTransitionAltitude = "18000";
        planOriginAirportAltitude = 0;
        planDestinationAirportAltitude = 0;
        planRouteRaw = string.Empty;
        planRouteRawWaypoints = new List<RouteRawWaypoint>();
        squawkCode = string.Empty;
        isDomestic = false;
        holdForRelease = false;
        doNotTransferToCenter = false;
        lockRunwayAssignment = false;

        route = new WaypointPath();
        assignedSid = new ProcedureRoute();
        assignedStar = new ProcedureRoute();
        assignedApproach = new WaypointPath();
        goAround = new WaypointPath();
        planHasSid = planHasRoute = planHasStar = planHasApproach = false;
        isRouteSingleFix = false;
        isGoAroundPathClear = false;

        lastInSidIsFirstInRoute = lastInSidIsFirstInApproach = lastInRouteIsFirstInStar = false;
        lastInRouteIsFirstInApproach = lastInStarIsFirstInApproach = lastInFpIsFirstInApproach = false;

        plannedSid = plannedSidX = plannedStar = plannedStarX = simbriefPlannedStar = plannedApproachX = string.Empty;
        plannedApproachTransitionCount = 0;
        approachName = default;
        approachNameRaw = string.Empty;
        shelfAltitide = 0;
        forceVisualArrival = false;
        hasSelectedApproach = false;
        selectedApproach = null;

        TrafficDepartureParkPosition = WorldCoordinate.invalidCoord;
        TrafficDepartureParkPositionAccurate = false;
        TrafficDestinationParkPosition = WorldCoordinate.invalidCoord;
        TrafficDestinationParkPositionAccurate = false;
        TrafficTOCPosition = WorldCoordinate.invalidCoord;
        TrafficTODPosition = WorldCoordinate.invalidCoord;

        completePath = null;
    }

    public void InitializeFlightPlan(string departureIcao, string destinationIcao, Phraseology departurePhraseology, Phraseology destinationPhraseology, Airport departureAirport)
    {
        planDepartureIcao = departureIcao;
        planDestinationIcao = destinationIcao;
        squawkCode = FlightPlanningUtilities.ReturnSquawkCode(departureIcao, destinationIcao, departurePhraseology, destinationPhraseology);
        planOriginAirportAltitude = departureAirport.elevationFeet;
        InvalidateCompletePath();
    }

    // Same country: same first letter for the one-letter ICAO regions, same two letters otherwise.
    public void SetFlightPlanDomesticStatus()
    {
        if (string.IsNullOrEmpty(planDepartureIcao) || string.IsNullOrEmpty(planDestinationIcao) || planDepartureIcao.Length < 2 || planDestinationIcao.Length < 2)
        {
            isDomestic = false;
            return;
        }

        bool oneLetterRegion = "KCYU".IndexOf(planDepartureIcao[0]) >= 0;
        isDomestic = oneLetterRegion
            ? planDepartureIcao[0] == planDestinationIcao[0]
            : planDepartureIcao.Substring(0, 2) == planDestinationIcao.Substring(0, 2);
    }

    // Marks where consecutive segments share their joining fix.
    public void DefineJointFixes()
    {
        Waypoint lastSid = assignedSid.ReturnLastWaypointInProcedure();
        Waypoint firstRoute = route.ReturnWaypointAtIndex(0);
        Waypoint lastRoute = route.ReturnLastWaypointInPath();
        Waypoint firstStar = assignedStar.ReturnFirstWaypointInProcedure();
        Waypoint lastStar = assignedStar.ReturnLastWaypointInProcedure();
        Waypoint firstApproach = assignedApproach.ReturnWaypointAtIndex(0);

        lastInSidIsFirstInRoute = planHasSid && planHasRoute && SameFix(lastSid, firstRoute);
        lastInSidIsFirstInApproach = planHasSid && planHasApproach && SameFix(lastSid, firstApproach);
        lastInRouteIsFirstInStar = planHasRoute && planHasStar && SameFix(lastRoute, firstStar);
        lastInRouteIsFirstInApproach = planHasRoute && planHasApproach && SameFix(lastRoute, firstApproach);
        lastInStarIsFirstInApproach = planHasStar && planHasApproach && SameFix(lastStar, firstApproach);
        lastInFpIsFirstInApproach = lastInStarIsFirstInApproach || (!planHasStar && lastInRouteIsFirstInApproach) || (!planHasStar && !planHasRoute && lastInSidIsFirstInApproach);
        InvalidateCompletePath();
    }

    private static bool SameFix(Waypoint a, Waypoint b)
    {
        return !string.IsNullOrEmpty(a.nameId) && a.nameId == b.nameId;
    }

    public void InvalidateCompletePath()
    {
        completePath = null;
    }

    public WaypointPath ReturnCompletePath(bool forceRebuild = false, bool fromArrival = false, bool includeSid = false, bool includeGoAround = false)
    {
        throw new NotImplementedException("issue 6");
    }

    public int ReturnShelfAltFromApproach()
    {
        throw new NotImplementedException("issue 6");
    }

    public string GetAndValidateDestRunway(Aircraft aircraft, CommonData commonData, out bool runwayChanged)
    {
        throw new NotImplementedException("issue 4");
    }

    // Copy whose procedure segments can be rebuilt without touching this plan.
    public static FlightPlan CopyProceduresFromFlightPlan(FlightPlan plan, CommonData commonData)
    {
        FlightPlan copy = (FlightPlan)plan.MemberwiseClone();
        copy.planRouteRawWaypoints = new List<RouteRawWaypoint>(plan.planRouteRawWaypoints);
        copy.route = CopyPath(plan.route);
        copy.assignedSid = CopyProcedure(plan.assignedSid);
        copy.assignedStar = CopyProcedure(plan.assignedStar);
        copy.assignedApproach = CopyPath(plan.assignedApproach);
        copy.goAround = CopyPath(plan.goAround);
        copy.completePath = null;
        return copy;
    }

    private static WaypointPath CopyPath(WaypointPath path)
    {
        WaypointPath copy = new WaypointPath();
        copy.PopulatePath(path.Waypoints, true);
        return copy;
    }

    private static ProcedureRoute CopyProcedure(ProcedureRoute procedure)
    {
        return new ProcedureRoute
        {
            Type = procedure.Type,
            ProcedureName = procedure.ProcedureName,
            HasTopAltitude = procedure.HasTopAltitude,
            Path = CopyPath(procedure.Path)
        };
    }
}
