/*
 * Builds SIDs, STARs and approaches from a flight plan and an airport's procedures. Each Generate
 * method collects procedure legs in flying order and has CreateWaypoints turn them into waypoints
 * carrying altitude restrictions. It then stores the result on the flight plan and calls
 * DefineJointFixes, returning a success flag with a message. The approach starts from the last fix
 * of the STAR, route or SID, so those should be generated first. RunwayAlignmentScore is a
 * standalone scoring helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds SIDs, STARs and approaches for a flight plan from the nav database.
/// </summary>
public static class ProcedureDataExtractor
{
    /// <summary>
    /// The planned SID from the departure runway's transition and the planned enroute transition.
    /// </summary>
    public static (bool, string) GenerateSidBasedOnFlightPlan(FlightPlan flightPlan, CommonData commonData, AircraftPerformance.AircraftPerformanceData performanceData, bool isPlayer = false)
    {
        Airport airport = commonData.AirportData.ReturnAirportByIcao(flightPlan.planDepartureIcao);
        // A missing airport or SID list makes sid null, which returns the not-found failure.
        Sid sid = airport?.sids?.Find(s => s.name == flightPlan.plannedSid);
        if (sid == null) { return (false, "SID " + flightPlan.plannedSid + " not found"); }

        RunwayTransition runwayTransition = sid.runwayTransitions.Find(t => t.runwayIdentifier == flightPlan.planDepartRunway);
        // A SID with runway transitions but none for the planned runway fails. A SID with no
        // runway transitions goes on with its enroute legs only.
        if (runwayTransition == null && sid.runwayTransitions.Count > 0) { return (false, "SID " + sid.name + " has no transition for runway " + flightPlan.planDepartRunway); }

        List<ApproachLeg> legs = new List<ApproachLeg>();
        if (runwayTransition != null) { legs.AddRange(runwayTransition.legs); }
        EnrouteTransition enroute = sid.enrouteTransitions.Find(t => t.name == flightPlan.plannedSidX);
        if (enroute != null) { legs.AddRange(enroute.legs); }

        // isSid is set, so runway fixes are dropped here.
        List<Waypoint> waypoints = CreateWaypoints(legs, commonData, true, false, false);
        // A top altitude above 0 replaces the initial climb altitude, for example 5000. A value of
        // 0 or less keeps the planned one.
        int topAltitude = commonData.CustomUserDataAsset.TryGetTopAltitude(airport.icaoId, sid.name);
        flightPlan.assignedSid = new ProcedureRoute
        {
            Type = ProcedureRoute.ProcedureType.Conventional,
            ProcedureName = StringUtilities.ParseProcedureName(sid.name, commonData),
            HasTopAltitude = topAltitude > 0
        };
        flightPlan.assignedSid.Path.PopulatePath(waypoints, true);
        if (topAltitude > 0) { flightPlan.planInitialClimbAltFeet = topAltitude; }
        // The SID is still assigned when no leg had a position; only planHasSid turns false.
        flightPlan.planHasSid = waypoints.Count > 0;
        flightPlan.DefineJointFixes();
        return (true, string.Empty);
    }

    /// <summary>
    /// The planned STAR: its enroute transition, common legs and the arrival runway's transition.
    /// </summary>
    public static (bool, string) GenerateStarBasedOnFlightPlan(FlightPlan flightPlan, CommonData commonData, bool isPlayer = false)
    {
        // A player with no planned STAR falls back to the simbrief STAR.
        string starName = isPlayer && string.IsNullOrEmpty(flightPlan.plannedStar) ? flightPlan.simbriefPlannedStar : flightPlan.plannedStar;
        Airport airport = commonData.AirportData.ReturnAirportByIcao(flightPlan.planDestinationIcao);
        Star star = airport?.stars?.Find(s => s.name == starName);
        if (star == null) { return (false, "STAR " + starName + " not found"); }

        List<ApproachLeg> legs = new List<ApproachLeg>();
        EnrouteTransition enroute = star.enrouteTransitions.Find(t => t.name == flightPlan.plannedStarX);
        if (enroute != null) { legs.AddRange(enroute.legs); }
        // Legs go enroute, then common, then runway. A fix repeated where two parts join is kept
        // once by CreateWaypoints.
        legs.AddRange(star.approachLegs);
        RunwayTransition runwayTransition = star.runwayTransitions.Find(t => t.runwayIdentifier == flightPlan.planDestRunway);
        if (runwayTransition != null) { legs.AddRange(runwayTransition.legs); }

        List<Waypoint> waypoints = CreateWaypoints(legs, commonData, false, true, false);
        // The found name becomes the planned STAR, which also records the simbrief fallback.
        flightPlan.plannedStar = star.name;
        flightPlan.assignedStar = new ProcedureRoute
        {
            Type = ProcedureRoute.ProcedureType.Conventional,
            ProcedureName = StringUtilities.ParseProcedureName(star.name, commonData)
        };
        flightPlan.assignedStar.Path.PopulatePath(waypoints, true);
        flightPlan.planHasStar = waypoints.Count > 0;
        flightPlan.DefineJointFixes();
        return (true, string.Empty);
    }

    /// <summary>
    /// The best approach to the runway (the selected one, else by Constants.ApproachOrder) with the
    /// transition that starts where the plan ends (or the planned one, else the nearest). A runway
    /// without an approach leaves the plan without one, to be joined by vectors. Fixes without a
    /// restriction get a 3 nm per 1000 ft profile down to the runway.
    /// </summary>
    public static (bool, string) GenerateApproachFromRunwayFacilities(string runwayId, FlightPlan flightPlan, Airport airport, CommonData commonData)
    {
        // Cleared first, so every early return leaves no approach.
        flightPlan.assignedApproach = new WaypointPath();
        flightPlan.planHasApproach = false;
        if (!airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway)) { return (false, "Runway " + runwayId + " not found"); }

        // A selected non-visual approach wins. Otherwise types earlier in Constants.ApproachOrder
        // win and unlisted types come last. Among equal types the database order holds, because
        // OrderBy is stable.
        Approach approach = flightPlan.hasSelectedApproach && !flightPlan.selectedApproach.isVisual
            ? flightPlan.selectedApproach
            : airport.approaches?.Where(a => a.runwayIdentifier == runwayId && a.legs.Count > 0)
                .OrderBy(a => Array.IndexOf(Constants.ApproachOrder, a.approachType) is int i && i >= 0 ? i : int.MaxValue)
                .FirstOrDefault();
        // A runway without an approach still returns success; only the message tells the caller.
        if (approach == null)
        {
            flightPlan.approachNameRaw = flightPlan.plannedApproachX = string.Empty;
            flightPlan.approachName = new TextSpeakPhrase();
            flightPlan.plannedApproachTransitionCount = 0;
            flightPlan.DefineJointFixes();
            return (true, "No approach for runway " + runwayId);
        }

        Waypoint planEnd = LastPlanWaypoint(flightPlan);
        // The planned transition comes first by name, then one whose first fix is the plan's last
        // fix.
        EnrouteTransition transition = approach.approachTransitions.Find(t => t.name == flightPlan.plannedApproachX)
            ?? approach.approachTransitions.Find(t => t.legs.Count > 0 && t.legs[0].fixICAO == planEnd.nameId);
        // Otherwise the transition whose first fix is nearest the plan end is taken. When the plan
        // end has no position, the approach legs stand alone.
        if (transition == null && planEnd.worldPos != null)
        {
            transition = approach.approachTransitions.Where(t => t.legs.Count > 0)
                .OrderBy(t => TransformUtilities.WorldCoordDistanceMilesFloat(planEnd.worldPos.worldCoord, new WorldCoordinate(t.legs[0].fixLatitude, t.legs[0].fixLongitude)))
                .FirstOrDefault();
        }

        List<ApproachLeg> legs = new List<ApproachLeg>();
        if (transition != null) { legs.AddRange(transition.legs); }
        legs.AddRange(approach.legs);
        List<Waypoint> waypoints = CreateWaypoints(legs, commonData, false, false, true);
        // w is written back at the end of each pass so that the flags are kept in the list.
        for (int i = 0; i < waypoints.Count; i++)
        {
            Waypoint w = waypoints[i];
            // The runway fix is named "RW" plus the identifier, such as RW27L. It is final and
            // planned at field elevation.
            w.isRunway = w.nameId == "RW" + runwayId;
            if (w.isRunway)
            {
                w.isFinal = true;
                w.plannedAlt = airport.elevationFeet;
            }
            waypoints[i] = w;
        }

        flightPlan.assignedApproach.PopulatePath(waypoints, true);
        // The highest bound of any restriction, or 0 with no waypoints.
        int highestRestriction = waypoints.Count == 0 ? 0 : waypoints.Max(w => Math.Max(w.altRestrictionLower, w.altRestrictionUpper));
        // For example, with field 500, FAF 2200 and highest restriction 4000 the ceiling is 4000.
        // With no restrictions and FAF 0 it is 2500.
        int ceiling = Math.Max(Math.Max(highestRestriction, runway.fafAltitude), airport.elevationFeet + 2000);
        flightPlan.assignedApproach.CalculateAltitudesOnPath(airport.elevationFeet, ceiling, -1, true);

        // Type, suffix and runway are joined without separators.
        flightPlan.approachNameRaw = approach.approachType + approach.approachSuffix + runwayId;
        flightPlan.approachName = StringUtilities.ParseApproachProcedureNameFacilities(approach.approachType, approach.approachSuffix, runwayId, commonData.PhoneticAlphabet, airport.region);
        flightPlan.plannedApproachX = transition?.name ?? string.Empty;
        flightPlan.plannedApproachTransitionCount = transition?.legs.Count ?? 0;
        flightPlan.planHasApproach = waypoints.Count > 0;
        flightPlan.DefineJointFixes();
        return (true, string.Empty);
    }

    /// <summary>
    /// How well a procedure's end lines up with the runway's approach side (runwayHeading points
    /// from the runway out along the approach): minus the angle off the extended centreline in
    /// degrees; negative infinity when the point is not on the approach side.
    /// </summary>
    public static float RunwayAlignmentScore(Vector3 runwayLandPosition, Vector3 runwayHeading, Vector3 candidatePosition)
    {
        // Height is removed from both vectors so that only the horizontal bearing counts.
        Vector3 offset = candidatePosition - runwayLandPosition;
        offset.y = 0f;
        runwayHeading.y = 0f;
        float angle = Vector3.Angle(runwayHeading, offset);
        // For example, a point 30 degrees off the centreline scores -30 and one on it scores 0. A
        // point 120 degrees off is behind the runway and scores negative infinity.
        return angle > 90f ? float.NegativeInfinity : -angle;
    }

    private static Waypoint LastPlanWaypoint(FlightPlan flightPlan)
    {
        // Uses the STAR end first, then the route, then the SID, else the invalid waypoint.
        if (flightPlan.planHasStar) { return flightPlan.assignedStar.ReturnLastWaypointInProcedure(); }
        if (flightPlan.planHasRoute) { return flightPlan.route.ReturnLastWaypointInPath(); }
        return flightPlan.planHasSid ? flightPlan.assignedSid.ReturnLastWaypointInProcedure() : Waypoint.invalidWaypoint;
    }

    // Procedure fixes in order; legs without a position are skipped and a repeated fix kept once.
    private static List<Waypoint> CreateWaypoints(List<ApproachLeg> legs, CommonData commonData, bool isSid, bool isStar, bool isApproach)
    {
        List<Waypoint> waypoints = new List<Waypoint>();
        foreach (ApproachLeg leg in legs)
        {
            // A leg at exactly 0,0 is treated as having no position.
            if (leg.fixLatitude == 0 && leg.fixLongitude == 0) { continue; }
            if (waypoints.Count > 0 && waypoints[^1].nameId == leg.fixICAO) { continue; }
            // SID runway fixes are dropped. Approaches keep them, for the runway check in
            // GenerateApproachFromRunwayFacilities.
            if (isSid && leg.fixICAO.StartsWith("RW")) { continue; }

            WorldCoordinate coord = new WorldCoordinate(leg.fixLatitude, leg.fixLongitude);
            Waypoint waypoint = new Waypoint(new WorldPosition(coord, commonData.PlayerData), true);
            waypoint.SetName(leg.fixICAO, commonData.CustomUserDataAsset.ConvertWaypointPronunciation(leg.fixICAO, coord, false), commonData);
            waypoint.fixType = leg.legType;
            waypoint.isSid = isSid;
            waypoint.isStar = isStar;
            waypoint.isApproach = isApproach;
            waypoint.isProcedure = true;
            // Only the exact role strings "IAF" and "IF" set these flags.
            waypoint.isIAF = leg.fixRole == "IAF";
            waypoint.isIF = leg.fixRole == "IF";
            waypoint.speedRestriction = leg.speedLimit;
            SetRestriction(ref waypoint, leg);
            waypoints.Add(waypoint);
        }
        return waypoints;
    }

    private static void SetRestriction(ref Waypoint waypoint, ApproachLeg leg)
    {
        // An unknown restriction string returns early, leaving the type and plannedAlt unchanged.
        switch (leg.altitudeRestriction)
        {
            case "AT":
                waypoint.altitudeRestrictionType = Waypoint.AltitudeRestriction.at;
                waypoint.altRestrictionLower = leg.altitude1;
                break;
            case "ABOVE":
                waypoint.altitudeRestrictionType = Waypoint.AltitudeRestriction.AboveLower;
                waypoint.altRestrictionLower = leg.altitude1;
                break;
            case "BELOW":
                waypoint.altitudeRestrictionType = Waypoint.AltitudeRestriction.BelowLower;
                waypoint.altRestrictionLower = leg.altitude1;
                break;
            case "BETWEEN":
                waypoint.altitudeRestrictionType = Waypoint.AltitudeRestriction.WithinUpperLower;
                waypoint.altRestrictionLower = leg.altitude1;
                waypoint.altRestrictionUpper = leg.altitude2;
                break;
            default:
                return;
        }
        waypoint.plannedAlt = PlannedAltForRestriction(waypoint);
    }

    // The altitude a restriction plans for: the lower bound, the upper one for a window.
    private static int PlannedAltForRestriction(Waypoint waypoint)
    {
        // For example, BETWEEN 3000 and 5000 plans 5000, AT 4000 plans 4000, and BELOW 6000 plans
        // 6000.
        return waypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower ? waypoint.altRestrictionUpper : waypoint.altRestrictionLower;
    }
}
