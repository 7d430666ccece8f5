/*
 * Runs the approach side of IFR control and produces at most one transmission per call. OnEvaluate
 * first answers pending pilot reports: airport in sight, established, and go-around. It then walks
 * the handled aircraft that are on approach, player aircraft first. For each one it may silently
 * hold altitude during vectors, clear direct to the IF or IAF, ask for or act on a field-in-sight
 * report, step an ICAO STAR descent, or hand off to tower once in landing range. Every branch
 * updates AircraftStateFlags before returning its script, so the next evaluation sees the new
 * state and does not repeat the instruction. ReturnRequestActions offers the player the reports
 * that fit those same flags.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Lets instances be created as assets from the Unity Create menu under this path.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tracon/Aircraft Approach Handler")]
    public class AircraftApproachHandler : AITaskBase
    {
        /// <summary>
        /// Returns (true, script, aircraft) for the first thing that needs saying, or (false, null,
        /// null) when nothing does. Only one request or aircraft is answered per call because every
        /// speaking branch returns at once.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Pending requests are served before any aircraft is scanned. Requests of other types
            // are left in the list untouched.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];

                // Setting calledFieldInSight satisfies the visual branch below, which then hands
                // the aircraft to tower once it is in range.
                if (request is AirportInSightRequest)
                {
                    var flags = request.Aircraft.AircraftStateFlags;
                    var script = new TraconClearedVisualScript(request.Aircraft, atcAI, isProxy);
                    flags.calledFieldInSight = true;
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }

                // Once calledEstablished is set, ReturnRequestActions no longer offers the
                // report-established action.
                if (request is ReportEstablishedRequest)
                {
                    var flags = request.Aircraft.AircraftStateFlags;
                    var script = new TraconAcknowledgeEstablishedScript(request.Aircraft, atcAI, isProxy);
                    flags.calledEstablished = true;
                    atcAI.HandleRequest(request);
                    return (true, script, request.Aircraft);
                }

                // If the aircraft is already going around, the request is only consumed and the
                // loop carries on. Another request or aircraft can still produce a script in the
                // same call.
                if (request is TowerGoAroundRequest)
                {
                    var aircraft = request.Aircraft;
                    var flags = aircraft.AircraftStateFlags;

                    if (flags.isGoingAround)
                    {
                        // Already going around from tower - just acknowledge
                        atcAI.HandleRequest(request);
                    }
                    else
                    {
                        // Pilot declared go-around directly on arrival freq (e.g. mid-final)
                        var approachRwyId = flags.assignedRunway;
                        EventLogger.Log($"[ApproachEval] Go-around (pilot declared on approach freq): " +
                            $"{aircraft.FlightPlan.planCallsign} rwy {approachRwyId}");

                        // The destination may be null. The runway's approaching list is only
                        // touched at a player airport with a runway assigned.
                        var gaDestAirport = aircraft.ReturnDestAirport();
                        if (gaDestAirport != null && gaDestAirport.isPlayerAirport
                            && !string.IsNullOrEmpty(approachRwyId))
                        {
                            gaDestAirport.airportInstance.RunwayController
                                .TryRemoveAircraftApproaching(approachRwyId, aircraft);
                        }

                        var goAroundCtx = new GoAroundContextScript(aircraft, atcAI, isProxy, true, true);
                        // Go-around state is set after the context script is built, then the
                        // request is marked handled.
                        flags.SetToGoAroundState();
                        atcAI.HandleRequest(request);
                        return (true, goAroundCtx, aircraft);
                    }
                }
            }

            // OrderByDescending puts IsPlayer == true first, and LINQ ordering is stable, so the
            // remaining aircraft keep their list order. ToList copies the collection, so the
            // iteration is over a snapshot.
            List<Aircraft> aircraftList = atcAI.IFR_ControlledAircraft.OrderByDescending(x => x.IsPlayer).ToList();

            for (int i = 0; i < aircraftList.Count; i++)
            {
                Aircraft aircraft = aircraftList[i];
      
                // Only aircraft that can be handled, have a flight plan, have been given a descent
                // and are on approach reach the checks below.
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                    continue;


                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                if (!flags.hasFlightPlan)
                    continue;

                if (!flags.hasDescentInstruction)
                    continue;

                if (!flags.isOnApproach)
                    continue;


                Airport destAirportData = aircraft.ReturnDestAirport();
                Airport.ApproachType approachType = aircraft.ReturnApproachType(destAirportData, flags.assignedRunway);
                Phraseology phraseology = atcAI.Region;
                // The local flag is forced true for any Procedure approach, so the IF and IAF
                // clearances below also run for procedure approaches. Checks that read
                // aircraft.FlightPlan.lastInFpIsFirstInApproach directly see only the flight-plan
                // value.
                bool lastInFpIsFirstInApproach = aircraft.FlightPlan.lastInFpIsFirstInApproach 
                    || approachType == Airport.ApproachType.Procedure;

                // Either waypoint can be Waypoint.invalidWaypoint, which is why later checks
                // compare against it.
                Waypoint currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                Waypoint nextWaypoint = aircraft.WaypointPath.NextWaypoint;

                // While being vectored before an IF clearance, the assigned altitude is kept at or
                // above the IF altitude. This block does not return, so evaluation of the same
                // aircraft continues with the updated altitude.
                if (flags.currentVectorInstruction.IsInVectorSegment && !flags.isClearedIf && !currentWaypoint.isRunway)
                {
                    //Climb to IF or next waypoint
                    int ifAlt = 0;

                    // Takes the plannedAlt of the first IF on the assigned approach. A result of 0
                    // means no IF was found, or the IF has no planned altitude.
                    foreach (Waypoint wpt in aircraft.FlightPlan.assignedApproach.Waypoints)
                    {
                        if (wpt.isIF)
                        {
                            ifAlt = wpt.plannedAlt;
                            break;
                        }
                    }

                    // Fallback is the highest final altitude. For example, finals at 2000 and 3000
                    // give 3000.
                    if (ifAlt == 0)
                    {
                        //IF Not found, find Highest Final
                        foreach (Waypoint wpt in aircraft.FlightPlan.assignedApproach.Waypoints)
                        {
                            if (wpt.isFinal && wpt.plannedAlt > ifAlt)
                            {
                                ifAlt = wpt.plannedAlt;
                            }
                        }
                    }

                    bool nextWpt = !nextWaypoint.Equals(Waypoint.invalidWaypoint);
                    double distToCurWpt = TransformUtilities.WorldCoordDistanceMiles(
                        aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord);
                    // Within 0.5 mile of the current fix the target switches to the next fix, so
                    // the altitude does not follow a fix that is about to be passed.
                    bool useNextWpt = nextWpt && distToCurWpt < 0.5f; // within half a mile -- getting close to current WPT, target next

                    // Uses the controller airport's metric flag when it has an airport, otherwise
                    // an area code starting with "Z". Either way it also needs the build toggle.
                    bool useMetric = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z"))
                        && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;

                    if (useNextWpt)
                    {
                        if (ifAlt == 0)
                        {
                            ifAlt = nextWaypoint.plannedAlt;
                        }

                        // Taking the max keeps the aircraft at or above the IF. For example, IF
                        // 4000 and next fix 3000 assign 4000. When no IF altitude exists, ifAlt
                        // becomes the fix altitude, so the max is just that.
                        flags.SetAssignedAltitude(Mathf.Max(nextWaypoint.plannedAlt, ifAlt), useMetric,
                            aircraft.ReturnRouteBearing());
                    }
                    else
                    {
                        if (ifAlt == 0)
                        {
                            ifAlt = currentWaypoint.plannedAlt;
                        }

                        flags.SetAssignedAltitude(Mathf.Max(currentWaypoint.plannedAlt, ifAlt), useMetric,
                            aircraft.ReturnRouteBearing());
                    }
                }

                // The IF clearance block applies only while the current fix is a valid IF.
                if (!currentWaypoint.Equals(Waypoint.invalidWaypoint) // invalid waypoint
                    && currentWaypoint.isIF)
                {
                    //fix is IF
                    //check if an aircraft can be handed off to if tower
                    bool canHandoffIf = true;

                    // For a vector-between-legs IF the aircraft has already entered, the clearance
                    // waits until it is within 3 miles of the fix.
                    if (canHandoffIf
                        && currentWaypoint.isVectorBetweenLegs && flags.hasEnteredVectorBetweenLegs)
                    {
                        //vector between legs - check that the aircraft is close to the IF before clearing to land 
                        canHandoffIf = TransformUtilities.WorldCoordDistanceMiles(
                            aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord) <= 3;
                    }

                    bool canClearIfsWhenReadyToLand = true;
                    // The distance gate applies only to procedure IFs that are not
                    // vector-between-legs fixes, and only when the flight-plan field itself is
                    // set.
                    bool isProcedureIfRangeCheck = currentWaypoint.isProcedure && !currentWaypoint.isVectorBetweenLegs
                        && aircraft.FlightPlan.lastInFpIsFirstInApproach;

                    if (isProcedureIfRangeCheck)
                    {
                        float currentGroundSpeedKnots = aircraft.AircraftData.GroundSpeedKnots;
                        // GA aircraft use 8 miles. Other aircraft use ground speed clamped to 200
                        // to 500 knots, divided by 60 to get miles per minute, times 2.5 minutes,
                        // with a floor of 12. For example, 240 kt gives 10, which becomes 12. 360
                        // kt gives 15, and 500 kt or more gives about 20.8.
                        float minIfRangeMiles = aircraft.AircraftPerformanceData.isGA ? 8f 
                            : Mathf.Max(12f, Mathf.Clamp(currentGroundSpeedKnots, 200, 500) / 60f * 2.5f);
                        canClearIfsWhenReadyToLand = TransformUtilities.WorldCoordDistanceMiles(
                            aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord) <= minIfRangeMiles;
                    }

                    // isClearedIf is set inside, so this clearance is issued at most once until
                    // something clears the flag.
                    if (canHandoffIf
                        && lastInFpIsFirstInApproach
                        && !flags.isClearedIf
                        && canClearIfsWhenReadyToLand)
                    {
                        // The base is the assigned altitude, replaced by the runway's FAF altitude
                        // when the assigned runway exists at the destination.
                        int cearedAlt = flags.assignedAltitude;
                        string approachRunway = flags.assignedRunway;

                        if (destAirportData.runwaysById.ContainsKey(approachRunway))
                        {
                            cearedAlt = destAirportData.runwaysById[approachRunway].fafAltitude;
                        }

                        // With assignedAltitude == -1 the IF's planned altitude is used unchanged.
                        // Otherwise the higher of the base and the IF altitude is taken and
                        // rounded. For example, FAF 2000 and IF 3000 give 3000.
                        int newCearedAlt = currentWaypoint.plannedAlt;

                        if (flags.assignedAltitude != -1)
                        {
                            newCearedAlt = Mathf.Max(cearedAlt, currentWaypoint.plannedAlt).RoundToNearestHundred();
                        }

                        // An IF clearance ends any go-around in progress.
                        if (flags.isGoingAround)
                        {
                            flags.ResetGoAroundState();
                        }

                        // Per Doc 4444: Clear approach ONLY when miles/time from runway threshold
                        // enables safe and orderly pattern entry. Use fafAltitude from approach data.

                        //Handoff to Tower Controller
                        flags.isClearedIf = true;
                        // Recording the fix lets later logic know which waypoint the clearance
                        // named.
                        flags.clearedDirectWaypointId = currentWaypoint.nameId;
                        bool isVectorBetweenLegs = currentWaypoint.isVectorBetweenLegs;

                        //Check If cleared Ifs or if Crossing vector between legs fix or if not cleared had for AOSA/POSA or
                        //if skipped last waypoint in AOSA/POSA

                        if (!flags.isClearedIaf || flags.hasEnteredVectorBetweenLegs)
                        {
                            //Clear back to AOSA/POSA -- newCearedAlt = WPT being skipped
                            Waypoint clearedToAosaPosaWpt = Waypoint.invalidWaypoint;

                            // This branch runs when no IAF clearance was given, or when the
                            // aircraft is leaving a vector-between-legs segment. The clearance
                            // names the first procedure IF on the approach, whose positive planned
                            // altitude overrides newCearedAlt. The current fix is used when no
                            // such IF exists.
                            foreach (Waypoint wpt in aircraft.FlightPlan.assignedApproach.Waypoints)
                            {
                                if (wpt.isIF && wpt.isProcedure)
                                {
                                    if (wpt.plannedAlt > 0)
                                    {
                                        newCearedAlt = wpt.plannedAlt;
                                    }
                                    clearedToAosaPosaWpt = wpt;
                                    break;
                                }
                            }
                            //IF not found
                            if (clearedToAosaPosaWpt.Equals(Waypoint.invalidWaypoint))
                            {
                                clearedToAosaPosaWpt = currentWaypoint;
                            }

                            // Advancing the path index past the vector fix and clearing the vector
                            // flags and instruction returns the aircraft to flying its path.
                            if (isVectorBetweenLegs)
                            {
                                aircraft.WaypointPath.AdvanceIndex();
                                flags.hasEnteredVectorBetweenLegs = false;
                                flags.wasInVectorInstruction = false;
                                if (flags.currentVectorInstruction != null)
                                {
                                    flags.currentVectorInstruction.ResetInstruction();
                                }
                            }

                            var clearedDirectIfScript = new ClearedDirectIf(aircraft, atcAI, isProxy,
                                clearedToAosaPosaWpt, currentWaypoint, newCearedAlt, lastInFpIsFirstInApproach,
                                isProcedureIfRangeCheck);
                            // isClearedIf is already set, so the next evaluation skips this block
                            // for the same aircraft.
                            return (true, clearedDirectIfScript, aircraft);
                        }
                        else
                        {
                            // The aircraft already had an IAF clearance, so nothing is said. Only
                            // the vector state is reset at a vector fix, and evaluation falls
                            // through with isClearedIf now true.
                            if (isVectorBetweenLegs)
                            {
                                aircraft.WaypointPath.AdvanceIndex();
                                flags.hasEnteredVectorBetweenLegs = false;
                                flags.wasInVectorInstruction = false;
                                if (flags.currentVectorInstruction != null)
                                {
                                    flags.currentVectorInstruction.ResetInstruction();
                                }
                            }

                        }

                    }
                }

                bool isInNextWptRangeIaf = false;

                // When the flight plan ends at the approach's first waypoint, reaching that
                // waypoint is enough, with no distance check.
                if (aircraft.FlightPlan.lastInFpIsFirstInApproach)
                {
                    string firstInFp = aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false).nameId;
                    isInNextWptRangeIaf = !currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.nameId == firstInFp;
                }
                else
                {
                    // Otherwise the aircraft must be at an IAF within 6 miles, and the approach's
                    // first waypoint must be part of the flight plan.
                    if (!currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.isIAF
                        && aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false).isInFlightPlan
                        && TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord) < 6)
                    {
                        isInNextWptRangeIaf = true;
                    }
                }

                // Don't clear for IAF when A/T vectors are active — let A/T vectors handle the transition
                bool approachHasVectorLegs = aircraft.FlightPlan.assignedApproach.Waypoints
                    .Any(w => w.isVectorBetweenLegs);
                bool hasAtVectorsOnApproach = flags.hasDescentApproachTransition && approachHasVectorLegs;

                // Once either clearance flag is set, this never repeats. Its altitude is the IAF's
                // planned altitude, without the FAF comparison or rounding used for the IF.
                if (isInNextWptRangeIaf
                    && lastInFpIsFirstInApproach
                    && !flags.isClearedIaf
                    && !flags.isClearedIf
                    && !hasAtVectorsOnApproach)
                {
                    int newCearedAlt = currentWaypoint.plannedAlt;

                    if (flags.isGoingAround)
                    {
                        flags.ResetGoAroundState();
                    }

                    //Handoff to Tower Controller
                    flags.isClearedIaf = true;
                    flags.clearedDirectWaypointId = currentWaypoint.nameId;

                    var clearedDirectgIafScript = new ClearedDirectIaf(aircraft, atcAI, isProxy,
                        currentWaypoint, newCearedAlt, lastInFpIsFirstInApproach);

                    return (true, clearedDirectgIafScript, aircraft);
                }

                bool clearedToLand = false;

                // Procedure approaches, or plans that end at the approach, decide the tower
                // handoff by IF state plus range.
                if (approachType == Airport.ApproachType.Procedure
                    || aircraft.FlightPlan.lastInFpIsFirstInApproach)
                {
                    // Passing beyond the IF, or sitting on a final fix, counts as cleared IF. The
                    // flag is set silently, with no transmission.
                    bool hasIfCleared = flags.isClearedIaf || flags.isClearedIf;
                    bool hasEnteredVectorBetweenLegs = currentWaypoint.isVectorBetweenLegs && flags.hasEnteredVectorBetweenLegs;

                    //Check if crossed or cleared IF
                    if (!hasIfCleared && !hasEnteredVectorBetweenLegs)
                    {
                        //Past IF means crossed / cleared IF
                        if (currentWaypoint.isPastIF || currentWaypoint.isFinal)
                        {
                            //reset go around
                            if (flags.isGoingAround)
                            {
                                flags.ResetGoAroundState();
                            }

                            //Mark cleared IF
                            flags.isClearedIf = true;
                            hasIfCleared = true;
                        }
                    }

                    // When the plan has an approach, range is only checked once the IF is cleared.
                    // When it has none, range alone decides. A plan with an approach but no IF
                    // clearance never hands off here.
                    if (aircraft.FlightPlan.planHasApproach
                        && hasIfCleared)
                    {
                        if (ReturnAircraftInRangeToRunway(aircraft))
                        {
                            clearedToLand = true;
                        }
                    }
                    else 
                    { 
                        if (!aircraft.FlightPlan.planHasApproach)
                        {
                            if (ReturnAircraftInRangeToRunway(aircraft))
                            {
                                clearedToLand = true;
                            }
                        }
                    }
                }
                else if (approachType == Airport.ApproachType.Visual)
                {
                    // Visual approaches use three flag states. Reported in sight leads to the
                    // landing range check. Asked but not reported leads to a go-around near the
                    // threshold. Not yet asked may lead to asking. Any other combination does
                    // nothing here.
                    if (flags.waitingCallFieldInSight && flags.calledFieldInSight)
                    {
                        if (ReturnAircraftInRangeToRunway(aircraft))
                        {
                            clearedToLand = true;
                        }
                    }
                    else if (flags.waitingCallFieldInSight && !flags.calledFieldInSight)
                    {
                        // This is the straight-line distance to the assigned runway's start point,
                        // including the extended threshold, which must be under 4 miles.
                        if (ReturnAircraftWithinRangeToRunway(aircraft, 4))
                        {
                            var approachRunwayId = flags.assignedRunway;
                            EventLogger.Log($"[DepartureEval] Go-around (visual, no field in sight): " +
                                $"{aircraft.FlightPlan.planCallsign} rwy {approachRunwayId}");

                            var goAroundScript = new TraconInitiateGoAroundScript(aircraft, atcAI, isProxy);
                            // Go-around state is reset before it is set again, and
                            // isGoingAroundFromVisual marks why it happened.
                            flags.ResetGoAroundState();
                            flags.SetToGoAroundState();
                            flags.isGoingAroundFromVisual = true;

                            return (true, goAroundScript, aircraft);
                        }
                    }
                    else if (!flags.waitingCallFieldInSight && !flags.calledFieldInSight)
                    {
                        //Check if aircraft in visual range
                        string approachRunwayId = flags.assignedRunway;

                        // Without runway data, continue skips the rest of this aircraft, including
                        // the ICAO descent and handoff steps.
                        if (!destAirportData.runwaysById.TryGetValue(approachRunwayId, out RunwayDetails runwayData))
                        {
                            continue;
                        }

                        Vector3 runwayPos = runwayData.ReturnStartPos(atcAI.CommonData.PlayerData, flags.assignedExtendedThreshold);
                        
                        // && binds tighter than ||, so this reads as: going around and not yet
                        // past the airport, or on a SID fix, or on a STAR fix.
                        if (flags.isGoingAround && !flags.hasGoAroundPassedAirport || currentWaypoint.isSid || currentWaypoint.isStar)
                        {
                            continue;
                        }

                        if (currentWaypoint.isRoute)
                        {
                            // Only eligible if any remaining waypoint is a final — not just isLastWaypoint.
                            // This handles TMAs (ZTL jet routes), crossings to other metros (SQL→ZSU),
                            // and normal overflights where a route passes near the airport.
                            bool hasFinalAhead = false;

                            WaypointPath wptPath = aircraft.WaypointPath;
                            List<Waypoint> wptPathList = wptPath?.Waypoints;

                            if (wptPathList != null)
                            {
                                // The scan starts just after the current index, so the current fix
                                // itself never counts as a final ahead.
                                for (int curIdx = wptPath.WaypointIndex + 1; curIdx < wptPathList.Count; curIdx++)
                                {
                                    if (wptPathList[curIdx].isFinal)
                                    {
                                        hasFinalAhead = true;
                                        break;
                                    }
                                }
                            }

                            if (!hasFinalAhead)
                            {
                                continue;
                            }
                        }

                        // skip if not close (in miles) or not crossing in direction towards runway (roughly within 90 degrees)
                        // Visibility affects how far ahead a pilot can spot the runway — use it with a small margin,
                        // falling back to 15nm when unlimited (0) or no visibility data (999).
                        int visibility = Mathf.Max(destAirportData.visibilityMiles, destAirportData.visibilityKms);
                        // For example, a visibility of 5 gives a range of 7. A value of 0, or
                        // anything 10 and above, gives 15.
                        int inSightRange = (visibility > 0 && visibility < 10) ? visibility + 2 : 15;
                        // This measures track miles along the aircraft's remaining path, not
                        // straight-line distance.
                        if (aircraft.WaypointPath.ReturnTrackMilesRemaining(aircraft.WorldPosition.Position, false) > inSightRange)
                        {
                            continue;
                        }

                        Vector3 aircraftBearingV = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);


                        // A negative dot product means the aircraft is heading opposite to the
                        // runway direction.
                        if (Vector3.Dot(runwayData.ReturnRunwayDir(atcAI.CommonData.PlayerData), aircraftBearingV) < 0)
                        {
                            continue;
                        }

                        // Skip the pointing-at-runway gate for final IFs: on tight turning approaches
                        // the IF is close enough that the aircraft has momentum past the runway bearing.
                        if (!currentWaypoint.isFinal)
                        {
                            // A dot product of at least 0.5 between the unit bearing to the
                            // threshold and the heading vector is about a 60 degree cone when the
                            // heading vector is unit length.
                            if (Vector3.Dot((runwayPos - aircraft.WorldPosition.Position).normalized, aircraftBearingV) < 0.5f)
                            {
                                continue;
                            }
                        }

                        // No flags are changed here before the script is returned.
                        var inSightScript = new TraconReportFieldInSightScript(aircraft, atcAI, isProxy);
                        return (true, inSightScript, aircraft);

                    }

                }

                // The ICAO STAR descent step is skipped for aircraft already due for landing
                // handoff.
                if (phraseology == Phraseology.ICAO && !clearedToLand)
                {
                    bool aircraftHasStar = aircraft.FlightPlan.planHasStar;
                    bool starHasAltRestrictions = aircraftHasStar && aircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;

                    if (aircraftHasStar && starHasAltRestrictions
                        && currentWaypoint.isStar && !flags.isClearedIf
                        && !flags.currentVectorInstruction.IsInVectorSegment)
                    {
                        // The search may fail to find a waypoint, and the restriction found may
                        // have no altitude. Both cases skip the aircraft.
                        Waypoint wptWithRestriction = aircraft.WaypointPath.ReturnNextWaypointWithRestriction(-1, true, true, true);

                        if (wptWithRestriction.Equals(Waypoint.invalidWaypoint))
                        {
                            continue;
                        }

                        int headingToWptAlt = wptWithRestriction.plannedAlt;

                        if (headingToWptAlt <= 0)
                        {
                            continue;
                        }

                        // The target is never below the plan's shelf altitude. For example, a
                        // restriction of 5000 with a shelf of 6000 gives 6000.
                        headingToWptAlt = Mathf.Max(headingToWptAlt, aircraft.FlightPlan.shelfAltitide).RoundToNearestHundred();

                        // Only descents are issued. A target at or above the current assignment
                        // leaves the aircraft alone.
                        if (headingToWptAlt >= flags.assignedAltitude)
                        {
                            continue;
                        }

                        bool useMetricAlt = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z"))
                            && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                        flags.SetAssignedAltitude(headingToWptAlt, useMetricAlt, aircraft.ReturnRouteBearing());
                        var vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, false, false, false);
                        return (true, vectorScript, aircraft);
                    }
                }

                // The landing-phase flag, the go-around reset and the controller handoff happen
                // before choosing a tower script or a no-frequency script.
                if (clearedToLand)
                {
                    flags.isLandingPhase = true;
                    flags.ResetGoAroundState();

                    atcAI.HandoffAircraft(aircraft);

                    if (destAirportData.hasTowerFrequency)
                    {
                        var towerHandoffScript = new GenericTowerHandoffScript(aircraft, atcAI, isProxy, true);
                        return (true, towerHandoffScript, aircraft);
                    }

                    var noFrequencyScript = new GenericNoFrequencyScript(aircraft, atcAI, isProxy, "tower");
                    return (true, noFrequencyScript, aircraft);
                }
            }

            // Reached only when no request and no aircraft produced a script.
            return (false, null, null);
        }

        /// <summary>
        /// The aircraft must be within 20 miles direct of the airport. A final, non-IF last
        /// waypoint uses 12 miles direct, ignoring range. Otherwise the remaining track miles along
        /// the full flight-plan path to the target waypoint must be under range, which defaults to
        /// 10.
        /// </summary>
        private bool ReturnAircraftInRangeToRunway(Aircraft aircraft, float range = 10f)
        {
            Airport destAirportData = aircraft.ReturnDestAirport();

            float distance = TransformUtilities.WorldCoordDistanceMilesFloat(
                aircraft.WorldPosition.worldCoord,
                destAirportData.WorldCoord);

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            WaypointPath path = aircraft.WaypointPath;

            // Too far away from airport overall
            if (distance > 20f)
            {
                return false;
            }

            // Handle explicit runway waypoints in the full path first.
            // So STARs and approaches can both use existing runway waypoints
            // if / when lined up with cl positions, not threshold.
            Waypoint lastWaypoint = path.LastWaypoint;
            // This 12 mile direct test applies whatever range is passed in.
            if (!lastWaypoint.Equals(Waypoint.invalidWaypoint) && lastWaypoint.isFinal && !lastWaypoint.isIF)
            {
                // If last waypoint is explicit runway, just use distance from airport
                return distance < 12f;
            }

            // Keep reference to waypoint that we're aiming for
            Waypoint destWpt = (path.PathHasStarted ? path.LastWaypoint : path.CurrentWaypoint);

            // Get destination waypoint
            if (destWpt.Equals(Waypoint.invalidWaypoint))
            {
                // The target is the path's last waypoint once the path has started, otherwise its
                // current one. With no valid target there is nothing to measure.
                return false;
            }

            // Get destination waypoint ID
            string destWaypointId = destWpt.nameId;
            if (string.IsNullOrEmpty(destWaypointId))
            {
                return false;
            }

            Vector3 aircraftPos = aircraft.WorldPosition.Position;

            // IMPORTANT: Use the complete flight plan path to determine proximity to runway
            // This ensures we detect when the aircraft has actually traversed through the last segment
            WaypointPath completePath = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);

            // Set the index to the destination waypoint in the complete path
            bool isGoingAround = flags.isGoingAround;
            // Returns false when the target waypoint cannot be located in the complete flight-plan
            // path.
            if (!completePath.SetIndexFromSampleId(destWaypointId, isGoingAround))
            {
                return false;
            }

            // Get remaining track miles using the complete path
            bool isNotGoingAround = !flags.isGoingAround;
            float trackMilesRemaining = completePath.ReturnTrackMilesRemaining(aircraftPos, isNotGoingAround);

            // Within a mile of the last waypoint but still far from the airport
            if (trackMilesRemaining < 1f && distance > range)
            {
                // For example, 0.5 track miles left but 15 miles direct, with range 10, gives
                // false. The path has run out short of the airport.
                return false;
            }

            // For example, 8 track miles with the default range gives true.
            return trackMilesRemaining < range;
        }
        /// <summary>
        /// True only when the straight-line distance to the assigned runway's start coordinate,
        /// including the extended threshold, is strictly under range. An unknown runway ID gives
        /// false.
        /// </summary>
        private bool ReturnAircraftWithinRangeToRunway(Aircraft aircraft, int range)
        {
            Airport destAirportData = aircraft.ReturnDestAirport();

            var approachRunwayId = aircraft.AircraftStateFlags.assignedRunway;

            if (!destAirportData.runwaysById.TryGetValue(approachRunwayId, out RunwayDetails runwayData))
            {
                return false;
            }

            var startCoord = runwayData.ReturnStartCoord(aircraft.AircraftStateFlags.assignedExtendedThreshold);

            return TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, startCoord) < range;
        }

        /// <summary>
        /// Offers field in sight when it was asked for and not yet given, established after an IAF
        /// or IF clearance, and go-around after a clearance or report unless the aircraft is
        /// already going around or has landed. Returns null when none apply or the aircraft cannot
        /// be handled.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                return null;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            List<PlayerAction> actions = new List<PlayerAction>();

            if (flags.waitingCallFieldInSight && !flags.calledFieldInSight)
            {
                actions.Add(new ReportFieldInSightAction(aircraft, commonData));
            }

            if (!flags.calledEstablished)
            {
                if (flags.isClearedIaf || flags.isClearedIf)
                {
                    actions.Add(new ReportEstablishedAction(aircraft, commonData, true));
                }
            }

            if (flags.isClearedIaf || flags.isClearedIf || flags.calledEstablished)
            {
                if (!flags.isGoingAround && !flags.hasLanded)
                {
                    actions.Add(new GoAroundRequestAction(aircraft, commonData));
                }
            }

            return actions.Count > 0 ? actions : null;
        }
    }
}
