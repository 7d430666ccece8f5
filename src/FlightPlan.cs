/*
 * Holds one aircraft's filed plan and the waypoint segments built from it: SID, route, STAR,
 * approach and go-around. The constructor and ResetFlightPlan set every field to a blank default;
 * InitializeFlightPlan then fills in the airports, squawk and origin elevation. Once the segments
 * and planHas flags are set, DefineJointFixes records where neighbouring segments meet at one fix.
 * ReturnCompletePath strings the segments into one path with those fixes merged and caches the
 * whole-plan result, so a segment change needs InvalidateCompletePath or forceRebuild afterwards.
 */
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
    /// <summary>
    /// Transition altitudes are strings, unlike the airport altitudes below; both default to
    /// "18000" in ResetFlightPlan.
    /// </summary>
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

    /// <summary>
    /// Segments a complete path is built from; reset and copying replace these objects rather than
    /// clearing them.
    /// </summary>
    public WaypointPath route;
    public ProcedureRoute assignedSid;
    public ProcedureRoute assignedStar;
    public WaypointPath assignedApproach;
    public WaypointPath goAround;
    /// <summary>
    /// Presence flags DefineJointFixes depends on; a segment whose flag is false never forms a
    /// joint there, though ReturnCompletePath still appends whatever waypoints it holds.
    /// </summary>
    public bool planHasSid;
    public bool planHasRoute;
    public bool planHasStar;
    public bool planHasApproach;
    public bool isRouteSingleFix;
    public bool isGoAroundPathClear;

    /// <summary>
    /// Set only by DefineJointFixes: true when one segment ends and the next begins on the same
    /// named fix.
    /// </summary>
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
    public TextSpeakPhrase approachName = new TextSpeakPhrase();
    public string approachNameRaw;
    public int shelfAltitide;
    public bool forceVisualArrival;
    public bool hasSelectedApproach;
    public Approach selectedApproach;

    /// <summary>
    /// Traffic positions start as WorldCoordinate.invalidCoord, with their Accurate flags false.
    /// </summary>
    public WorldCoordinate TrafficDepartureParkPosition;
    public bool TrafficDepartureParkPositionAccurate;
    public WorldCoordinate TrafficDestinationParkPosition;
    public bool TrafficDestinationParkPositionAccurate;
    public WorldCoordinate TrafficTOCPosition;
    public WorldCoordinate TrafficTODPosition;

    /// <summary>
    /// Cache of the whole-plan path from ReturnCompletePath; null means the next call rebuilds it.
    /// </summary>
    private WaypointPath completePath;

    public FlightPlan()
    {
        // Fields end with ResetFlightPlan's values, which run after the field initializers.
        ResetFlightPlan();
    }

    /// <summary>
    /// Gives every segment a fresh instance, so anything still holding the old segment objects is
    /// left as it was, and drops the path cache.
    /// </summary>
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
        approachName = new TextSpeakPhrase();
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
        // departureAirport must not be null, since its elevation is read next; the destination
        // altitude keeps its reset value.
        squawkCode = FlightPlanningUtilities.ReturnSquawkCode(departureIcao, destinationIcao, departurePhraseology, destinationPhraseology);
        planOriginAirportAltitude = departureAirport.elevationFeet;
        InvalidateCompletePath();
    }

    // Same country: same first letter for the one-letter ICAO regions, same two letters otherwise.
    public void SetFlightPlanDomesticStatus()
    {
        // Missing or one-character codes can't be compared, so such a plan counts as not domestic.
        if (string.IsNullOrEmpty(planDepartureIcao) || string.IsNullOrEmpty(planDestinationIcao) || planDepartureIcao.Length < 2 || planDestinationIcao.Length < 2)
        {
            isDomestic = false;
            return;
        }

        // E.g. KJFK to KLAX share K and are domestic; EGLL to EGKK share EG and are domestic; EGLL
        // to EHAM differ in EG versus EH and are not.
        bool oneLetterRegion = "KCYU".IndexOf(planDepartureIcao[0]) >= 0;
        isDomestic = oneLetterRegion
            ? planDepartureIcao[0] == planDestinationIcao[0]
            : planDepartureIcao.Substring(0, 2) == planDestinationIcao.Substring(0, 2);
    }

    // Marks where consecutive segments share their joining fix.
    public void DefineJointFixes()
    {
        // The planHas flags must be set before this runs; a segment whose flag is false never
        // counts as sharing a fix.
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
        // True when the approach starts where the last present segment ends: the STAR, else the
        // route, else the SID. E.g. with no STAR and a route ending at the approach's first fix,
        // it is true.
        lastInFpIsFirstInApproach = lastInStarIsFirstInApproach || (!planHasStar && lastInRouteIsFirstInApproach) || (!planHasStar && !planHasRoute && lastInSidIsFirstInApproach);
        InvalidateCompletePath();
    }

    private static bool SameFix(Waypoint a, Waypoint b)
    {
        // An empty or missing name never matches, so unnamed waypoints are never taken as a joint
        // fix or merged; names compare case-sensitively.
        return !string.IsNullOrEmpty(a.nameId) && a.nameId == b.nameId;
    }

    /// <summary>
    /// Call after changing any segment; otherwise ReturnCompletePath keeps handing back the old
    /// whole-plan path.
    /// </summary>
    public void InvalidateCompletePath()
    {
        completePath = null;
    }

    /// <summary>
    /// SID, route, STAR and approach as one path, a joint fix only once. fromArrival starts at the
    /// STAR (with the SID still when includeSid); includeGoAround appends the go-around. The
    /// whole-plan path is kept until invalidated or forceRebuild.
    /// </summary>
    public WaypointPath ReturnCompletePath(bool forceRebuild = false, bool fromArrival = false, bool includeSid = false, bool includeGoAround = false)
    {
        // Only the default variant is cached; arrival and go-around variants are built afresh on
        // every call.
        bool wholePlan = !fromArrival && !includeGoAround;
        if (wholePlan && completePath != null && !forceRebuild) { return completePath; }

        List<Waypoint> waypoints = new List<Waypoint>();
        // includeSid matters only with fromArrival, since the whole plan already starts with the
        // SID. E.g. fromArrival alone gives STAR then approach; adding includeSid gives SID, STAR,
        // approach.
        if (!fromArrival || includeSid) { AppendPath(waypoints, assignedSid.Path); }
        if (!fromArrival) { AppendPath(waypoints, route); }
        AppendPath(waypoints, assignedStar.Path);
        AppendPath(waypoints, assignedApproach);
        // The go-around follows the approach and merges with its last fix when the names match.
        if (includeGoAround) { AppendPath(waypoints, goAround); }

        WaypointPath path = new WaypointPath();
        path.PopulatePath(waypoints, true);
        // Stored only for the whole-plan variant, so later default calls return this same instance
        // until invalidated.
        if (wholePlan) { completePath = path; }
        return path;
    }

    private static void AppendPath(List<Waypoint> waypoints, WaypointPath path)
    {
        foreach (Waypoint w in path.Waypoints)
        {
            // Skips a waypoint named like the last one added, so a fix shared by two segments
            // appears once; repeated names in a row inside one segment collapse as well. E.g. a
            // SID ending at ABC and a route starting at ABC give a single ABC.
            if (waypoints.Count > 0 && SameFix(waypoints[^1], w)) { continue; }
            waypoints.Add(w);
        }
    }

    // Planned altitude of the first procedure fix of the approach (its shelf), 0 when none.
    public int ReturnShelfAltFromApproach()
    {
        // Takes the first approach waypoint that is a procedure fix with a positive planned
        // altitude; earlier fixes without one are passed over.
        Waypoint first = assignedApproach.Waypoints.Find(w => w.isProcedure && w.plannedAlt > 0);
        return first.plannedAlt;
    }

    // Keeps the destination runway while it is active for arrivals, else takes the airport's choice for the aircraft.
    public string GetAndValidateDestRunway(Aircraft aircraft, CommonData commonData, out bool runwayChanged)
    {
        // Set first so every exit reports false unless the runway is actually replaced.
        runwayChanged = false;
        Airport destination = commonData.AirportData.ReturnAirportByIcao(planDestinationIcao);
        // An unknown destination, or a runway that is already active for arrivals, keeps the
        // current runway and reports no change.
        if (destination == null || destination.runways.Exists(r => r.runwayIdentifier == planDestRunway && r.isActiveArrival))
        {
            return planDestRunway;
        }

        // Otherwise the airport picks a runway for this aircraft; an empty pick leaves the old
        // runway in place, still unflagged.
        string chosen = destination.GetArrivalRunwayForAircraft(aircraft);
        // E.g. planned 27L is no longer active and the airport picks 09R: planDestRunway becomes
        // 09R and runwayChanged is true.
        if (!string.IsNullOrEmpty(chosen) && chosen != planDestRunway)
        {
            planDestRunway = chosen;
            runwayChanged = true;
        }

        return planDestRunway;
    }

    // Copy whose procedure segments can be rebuilt without touching this plan.
    public static FlightPlan CopyProceduresFromFlightPlan(FlightPlan plan, CommonData commonData)
    {
        // MemberwiseClone copies every field shallowly. The lines below replace the list and
        // segment objects so edits to them stay on the copy, while any other reference-type field
        // is still shared with plan.
        FlightPlan copy = (FlightPlan)plan.MemberwiseClone();
        // A new list, though it holds the same elements as the source list.
        copy.planRouteRawWaypoints = new List<RouteRawWaypoint>(plan.planRouteRawWaypoints);
        copy.route = CopyPath(plan.route);
        copy.assignedSid = CopyProcedure(plan.assignedSid);
        copy.assignedStar = CopyProcedure(plan.assignedStar);
        copy.assignedApproach = CopyPath(plan.assignedApproach);
        copy.goAround = CopyPath(plan.goAround);
        // Cleared so the copy builds its path from its own segments instead of reusing the
        // source's cached one.
        copy.completePath = null;
        return copy;
    }

    private static WaypointPath CopyPath(WaypointPath path)
    {
        WaypointPath copy = new WaypointPath();
        copy.PopulatePath(path.Waypoints, true);
        return copy;
    }

    /// <summary>
    /// Carries over the type, name, top-altitude flag and a copied path; any other ProcedureRoute
    /// member keeps its default.
    /// </summary>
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
