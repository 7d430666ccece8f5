/*
 * Picks at most one descent-related radio call per evaluation for an IFR controller AI and returns
 * it as a (handled, script, aircraft) tuple. Pending ready-descent requests are served first. Then
 * each controlled aircraft with a flight plan is checked in list order for an expect-STAR call, a
 * descend-via-STAR call, a handoff or approach instruction near the destination, a merge vector
 * after leaving the STAR, and finally a lower assigned altitude. That altitude comes from STAR
 * restrictions, a cleared descent waypoint or the step-down helper. Progress is kept in each
 * aircraft's AircraftStateFlags, which later evaluations read to avoid repeating a call.
 * ReturnRequestActions offers the player a ready-descent action only through a center controller.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/General/Aircraft Descent Handler")]
    public class AircraftDescentHandlerListener : AITaskBase
    {
        /// <summary>
        /// The first matching case wins and the method returns immediately, so the order of the
        /// checks below sets their priority. When no request or aircraft qualifies, it returns
        /// (false, null, null).
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Handle player-requested ready descent first
            for (int j = 0; j < atcAI.PendingRequests.Count; j++)
            {
                // Only the first ReadyDescentRequest in the list is answered per evaluation. Any
                // others stay pending for later calls.
                AtcRequestBase request = atcAI.PendingRequests[j];
                if (request is ReadyDescentRequest)
                {
                    AircraftStateFlags stateFlags = request.Aircraft.AircraftStateFlags;
                    // The script is constructed before the two flags below are set, so its
                    // constructor runs while the aircraft still has no descent instruction. The
                    // flags then mark the aircraft as cruising and already told to descend.
                    DescentInstructionScript descentScript = new DescentInstructionScript(request.Aircraft, atcAI, isProxy, true);
                    stateFlags.hasDescentInstruction = true;
                    stateFlags.hasReachedCruise = true;
                    atcAI.HandleRequest(request);
                    return (true, descentScript, request.Aircraft);
                }
            }

            // Aircraft earlier in IFR_ControlledAircraft take precedence, because the first
            // aircraft that produces a call ends the evaluation.
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];
                AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
                if (atcAI.ReturnAircraftCanBeHandled(aircraft) && stateFlags.hasFlightPlan)
                {
                    // Aircraft whose plan has no route skip the expect-STAR checks but still reach
                    // the ready/descent logic below.
                    if (aircraft.FlightPlan.planHasRoute)
                    {
                        WorldPosition topOfDescent = aircraft.TopOfDescent;
                        // Top-of-descent distance for the region plus a 20-mile margin, so the
                        // expect call can come before the descent point is reached.
                        float tobDistance = aircraft.ReturnTodDistance(atcAI.Region) + 20f;
                        // Despite its name, this is also true for any plan with a STAR, not only
                        // when a route, SID or STAR ends at the first approach waypoint.
                        bool lastInRouteDestinationAll = aircraft.FlightPlan.lastInRouteIsFirstInApproach || aircraft.FlightPlan.lastInSidIsFirstInApproach || aircraft.FlightPlan.lastInStarIsFirstInApproach || aircraft.FlightPlan.planHasStar;
                        // Straight-line miles from the aircraft to the last waypoint of the route
                        // path.
                        float distFromFinalDesWpt = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, aircraft.FlightPlan.route.ReturnLastWaypointInPath().worldPos.worldCoord);
                        float distFromTod = TransformUtilities.WorldCoordDistanceMilesFloat(topOfDescent.worldCoord, aircraft.ReturnAircraftPointAlongPath());
                        // True when forced by forceExpectStar, when within 20 miles of the last
                        // route waypoint and that waypoint links to the approach or STAR, or when
                        // the TOD point is closer than the margin. Example: TOD distance 30 gives
                        // 50; a TOD point 45 miles from the aircraft's path point qualifies.
                        bool finalDescentDistance = stateFlags.forceExpectStar || ((distFromFinalDesWpt < 20f && lastInRouteDestinationAll) || distFromTod < tobDistance);

                        // Expect star
                        if (aircraft.FlightPlan.planHasStar && stateFlags.finalDescentPathComplete && finalDescentDistance && !stateFlags.hasSpokenExpectStar && !stateFlags.hasDescentInstruction)
                        {
                            // Set before returning so this call is made once per aircraft. The
                            // !hasDescentInstruction guard above also drops it once descent has
                            // been given.
                            stateFlags.hasSpokenExpectStar = true;
                            ExpectStarInstructionScript expectStarScript = new ExpectStarInstructionScript(aircraft, atcAI, isProxy);
                            return (true, expectStarScript, aircraft); 
                        }
                        else if(!aircraft.FlightPlan.planHasStar)
                        {
                            // Aircraft without a STAR: the expect call is made near the first approach waypoint
                            Waypoint firstApproachWaypoint = aircraft.FlightPlan.assignedApproach.ReturnFirstApproachWaypoint();
                            // Approaches without a resolvable first waypoint return
                            // invalidWaypoint, and then no expect call is made for this aircraft.
                            if(!firstApproachWaypoint.Equals(Waypoint.invalidWaypoint))
                            {
                                float distanceFromFirstApprWpt = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, firstApproachWaypoint.worldPos.worldCoord);

                                // Expect star
                                if (stateFlags.finalDescentPathComplete && distanceFromFirstApprWpt < 20f && !stateFlags.hasSpokenExpectStar)
                                {
                                    stateFlags.hasSpokenExpectStar = true;
                                    ExpectStarInstructionScript expectStarScript = new ExpectStarInstructionScript(aircraft, atcAI, isProxy);
                                    return (true, expectStarScript, aircraft); 
                                }
                            }
                        }
                    }

                    // Ready call / descent
                    if (stateFlags.waitingCallReadyDescent && stateFlags.hasDescentInstruction && !stateFlags.isGoingAround && !stateFlags.isClearedIaf && !stateFlags.isClearedIf)
                    {
                        // Region, STAR presence, destination airport, current waypoint and center
                        // status are read once and shared by every branch below.
                        Phraseology region = atcAI.Region;
                        bool star = aircraft.FlightPlan.planHasStar;
                        bool starAltRestrictions = star && aircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;
                        string destIcao = aircraft.FlightPlan.planDestinationIcao; Airport destAirport = atcAI.CommonData.AirportData.ReturnAirportByIcao(destIcao);
                        Waypoint currWpt = aircraft.WaypointPath.CurrentWaypoint; bool isCenter = atcAI.IsCenter;
                        // ICAO descend-via-STAR call, made only by a center or approach
                        // controller, only for a STAR with altitude restrictions, and only outside
                        // a vector segment.
                        if ((isCenter || atcAI.CommDetails.frequency == Frequency.Approach) && region == Phraseology.ICAO && !stateFlags.hasSpokenDescendViaStar && star && starAltRestrictions && !stateFlags.currentVectorInstruction.IsInVectorSegment)
                        {
                            int highestAlt = aircraft.FlightPlan.assignedStar.ReturnHighestPlannedAlt();
                            // A highest planned altitude of zero or less means the STAR plans no
                            // altitude, so no call. Otherwise the call waits until the aircraft is
                            // at or below that altitude. Example: highest 15000 with the aircraft
                            // at 15800 does not qualify yet.
                            if (highestAlt > 0 && (int)aircraft.AircraftData.Altitude <= highestAlt)
                            {
                                DescentInstructionScript desScript = new DescentInstructionScript(aircraft, atcAI, isProxy, false);
                                return (true, desScript, aircraft);
                            }
                        }
                        // Airborne arrivals to the player's airport are registered with its runway
                        // controller on their assigned runway. This does not return, so the checks
                        // below still run in the same evaluation.
                        if (destAirport.isPlayerAirport && stateFlags.hasDescentInstruction)
                        {
                            string assignedRunway = stateFlags.assignedRunway;
                            if (!aircraft.AircraftData.IsOnGround)
                                destAirport.airportInstance.RunwayController.TryAddAircraftToAssigned(assignedRunway, aircraft);
                        }

                        // Approach / frequency change
                        bool doNotHandoff = aircraft.FlightPlan.doNotTransferToCenter;
                        // Acts as an exclusive-or. A center hands off normally, while a non-center
                        // controller does so only when the plan is flagged not to transfer to
                        // center. Example: isCenter false with doNotHandoff true qualifies;
                        // isCenter true with doNotHandoff true does not.
                        if (((!doNotHandoff && isCenter) || (doNotHandoff && !isCenter)) && !stateFlags.hasApproachInstruction && !stateFlags.isOnApproach)
                        {
                            bool hasFreq = destAirport.hasApproachFrequency;
                            aircraft.ReturnDestAirport();
                            // The complete path's index is moved to the aircraft's current
                            // waypoint so the track miles below are counted from the current
                            // position rather than from the start of the plan.
                            WaypointPath completePath = aircraft.FlightPlan.ReturnCompletePath(false, false, false, false); completePath.SetIndexFromSampleId(aircraft.WaypointPath.CurrentWaypoint.nameId, false);
                            float distanceToAirport = completePath.ReturnTrackMilesRemaining(aircraft.transform.position, true);
                            // True only when the flight plan ends where the approach starts and
                            // the aircraft is within 20 miles of that first approach waypoint.
                            bool lastInRouteApprDest = false;
                            if (aircraft.FlightPlan.planHasApproach && aircraft.FlightPlan.lastInFpIsFirstInApproach)
                            {
                                Waypoint apprWpt = aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
                                if (!apprWpt.Equals(Waypoint.invalidWaypoint))
                                {
                                    float distanceFromFirstApprWaypoint = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, apprWpt.worldPos.worldCoord);
                                    if(distanceFromFirstApprWaypoint < 20)
                                    {
                                        lastInRouteApprDest = true;
                                    }
                                }
                            }

                            // ICAO
                            if (region == Phraseology.ICAO)
                            {
                                // Latches to true the first time the current waypoint is a STAR
                                // waypoint and never resets here. The merge and leaving-STAR logic
                                // below relies on it.
                                if (!stateFlags.hasEnteredStar) stateFlags.hasEnteredStar = star && currWpt.isStar;
                                bool isLowAlt = aircraft.AircraftData.Altitude <= 10000;
                                bool outsideStar = star && !currWpt.isStar;
                                // ICAO triggers: near the approach start, at or below 10000 ft,
                                // back off the STAR after having flown it, or under 40 track miles
                                // to the destination.
                                if (lastInRouteApprDest || isLowAlt || (outsideStar && stateFlags.hasEnteredStar) || distanceToAirport < 40)
                                {
                                    // With an approach frequency the aircraft is handed off and
                                    // approach takes over. Without one, this controller clears the
                                    // approach itself.
                                    if (hasFreq)
                                    {
                                        atcAI.HandoffAircraft(aircraft);
                                        ApproachHandoffScript handoffScript = new ApproachHandoffScript(aircraft, atcAI, isProxy, destAirport, true);
                                        stateFlags.isOnApproach = true; stateFlags.traconHandlesApproach = true;
                                        return (true, handoffScript, aircraft);
                                    }
                                    else
                                    {
                                        stateFlags.isOnApproach = true; stateFlags.hasApproachInstruction = true;
                                        // The runway is validated before the script is built. If
                                        // it changed, the approach is regenerated first so the
                                        // instruction refers to the new runway and procedure.
                                        stateFlags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData, out bool runwayChanged);
                                        if (runwayChanged)
                                            Singleton<FlightPlanningUtilities>.main.RegenerateApproach(destAirport, aircraft, atcAI.CommonData, false);
                                        TraconApproachInstructionScript traconScript = new TraconApproachInstructionScript(aircraft, atcAI, isProxy, false, null);
                                        return (true, traconScript, aircraft);
                                    }
                                }
                            }
                            // FAA
                            else if (region == Phraseology.FAA)
                            {
                                bool isApproach = aircraft.WaypointPath.CurrentWaypoint.isApproach;
                                // FAA triggers differ from ICAO: 50 track miles instead of 40, or
                                // the current waypoint already belonging to the approach, with no
                                // altitude trigger.
                                if (lastInRouteApprDest || distanceToAirport < 50 || isApproach)
                                {
                                    if (hasFreq)
                                    {
                                        // Here the script is constructed before HandoffAircraft is
                                        // called, the reverse of the ICAO branch.
                                        ApproachHandoffScript handoffScript = new ApproachHandoffScript(aircraft, atcAI, isProxy, destAirport, true);
                                        atcAI.HandoffAircraft(aircraft);
                                        stateFlags.isOnApproach = true; stateFlags.traconHandlesApproach = true;
                                        return (true, handoffScript, aircraft);
                                    }
                                    else
                                    {
                                        stateFlags.isOnApproach = true; stateFlags.hasApproachInstruction = true;
                                        stateFlags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData, out bool runwayChanged);
                                        if (runwayChanged)
                                            Singleton<FlightPlanningUtilities>.main.RegenerateApproach(destAirport, aircraft, atcAI.CommonData, false);
                                        TraconApproachInstructionScript traconScript = new TraconApproachInstructionScript(aircraft, atcAI, isProxy, false, null);
                                        return (true, traconScript, aircraft);
                                    }
                                }
                            }
                        }

                        // Merging back to STAR at final leg
                        if (star && aircraft.FlightPlan.assignedApproach.Waypoints.Count > 1 && stateFlags.hasEnteredStar)
                        {
                            // True when the approach's first waypoint is not part of the flight
                            // plan and the route does not end at it. The STAR then does not join
                            // the approach, and the aircraft must be vectored from the last STAR
                            // fix.
                            bool firstApprConfigError = !aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false).isInFlightPlan && !aircraft.FlightPlan.lastInRouteIsFirstInApproach;
                            Waypoint lastStarWaypoint = aircraft.FlightPlan.assignedStar.ReturnLastWaypointInProcedure();
                            bool hasLeftStar = firstApprConfigError && currWpt.nameId == lastStarWaypoint.nameId;
                            if (hasLeftStar)
                                stateFlags.needsSpeakLeavingStar = true;
                            // The leaving-STAR call waits until 65% of the current segment toward
                            // the last STAR fix is flown, and it is spoken once.
                            if (hasLeftStar && !stateFlags.hasSpokenLeavingStar && aircraft.WaypointPath.CurrentSegmentProgress > 0.65f)
                            {
                                Waypoint merge1 = aircraft.FlightPlan.assignedApproach.Waypoints[0];
                                Waypoint merge2 = aircraft.FlightPlan.assignedApproach.Waypoints[1];
                                // Player aircraft get METAR regeneration locked, which keeps
                                // weather-driven runway or approach changes from altering the
                                // merge while it is flown.
                                if (aircraft.IsPlayer)
                                    Singleton<FlightPlanningUtilities>.main.TryLockMetarRegeneration(aircraft);
                                stateFlags.customVectorInstruction.ResetInstruction();
                                // The custom vector is reset and then recomputed between the
                                // approach's first two waypoints; note the argument order, second
                                // waypoint first.
                                stateFlags.customVectorInstruction.CalculateCustomVectorInstruction(merge2, merge1);
                                LeavingStarInstructionScript mergeLegScript = new LeavingStarInstructionScript(aircraft, atcAI, isProxy);
                                stateFlags.hasSpokenLeavingStar = true;
                                float distanceToSegment = aircraft.WaypointPath.DistanceToSegmentEndMiles;
                                float gs = aircraft.AircraftData.GroundSpeedKnots;
                                // Time to reach the segment end, in seconds, scaled by
                                // Time.timeScale. Example: 10 miles at 300 kt is 10/300 h, which
                                // is 120 s at time scale 1. It is zero when distance or ground
                                // speed is not positive.
                                float timeToFly = (distanceToSegment > 0f && gs > 0f ? (distanceToSegment / gs) * TimeConstants.OneHourInSeconds : 0f) * Time.timeScale;
                                stateFlags.leavingStarInstructionTime = Time.time + timeToFly;
                                stateFlags.hasApproachChanged = false;
                                return (true, mergeLegScript, aircraft);
                            }
                        }

                        // Descent restrictions
                        bool isMetric = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
                        // One of four altitude branches runs: STAR without altitude restrictions,
                        // ICAO STAR with restrictions, FAA STAR with restrictions, or no STAR.
                        // Both STAR-with-restrictions branches skip aircraft being vectored.
                        if (star && !starAltRestrictions && !stateFlags.currentVectorInstruction.IsInVectorSegment)
                        {
                            int assignedAlt = stateFlags.assignedAltitude;
                            if (assignedAlt > 0)
                            {
                                // With no cleared descent waypoint yet, the generic step-down
                                // helper chooses the next altitude.
                                if (string.IsNullOrEmpty(stateFlags.clearedDescentWaypointId))
                                {
                                    (bool stepReady, int stepAlt) = TryComputeStepDownTarget(aircraft);
                                    if (stepReady)
                                    {
                                        stateFlags.SetAssignedAltitude(stepAlt, isMetric, aircraft.ReturnRouteBearing());
                                        VectorInstructionScript vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, false, false, false);
                                        vectorScript.SetTryHandleAsCPDLC();
                                        stateFlags.hasApproachChanged = false;
                                        return (true, vectorScript, aircraft);
                                    }
                                }
                                else
                                {
                                    // Finds the cleared descent waypoint in the complete path.
                                    // When it is no longer in the path, targetIndex stays -1 and
                                    // nothing is issued.
                                    WaypointPath completePath = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
                                    Waypoint targetWaypoint = Waypoint.invalidWaypoint;
                                    int targetIndex = -1;
                                    for (int w = 0; w < completePath.Waypoints.Count; w++)
                                    {
                                        if (completePath.Waypoints[w].nameId == stateFlags.clearedDescentWaypointId)
                                        {
                                            targetWaypoint = completePath.Waypoints[w];
                                            targetIndex = w;
                                            break;
                                        }
                                    }
                                    if (targetIndex >= 0)
                                    {
                                        float gs = aircraft.AircraftData.GroundSpeedKnots;
                                        // Proximity threshold in miles: 5 for GA, otherwise ground
                                        // speed clamped to 200–500 kt times 2.5/60, at least 8.
                                        // Example: 300 kt gives 12.5 miles; 100 kt clamps to 200
                                        // and gives about 8.3.
                                        float threshold = aircraft.AircraftPerformanceData.isGA ? 5f : Mathf.Max(8f, Mathf.Clamp(gs, 200f, 500f) / 60f * 2.5f);
                                        float distToTarget = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, targetWaypoint.worldPos.worldCoord);

                                        if (distToTarget <= threshold)
                                        {
                                            Waypoint nextWithAlt = Waypoint.invalidWaypoint;
                                            // Looks past the cleared waypoint for the first
                                            // non-SID waypoint whose planned altitude is more than
                                            // 2000 ft below the assigned one. Example: assigned
                                            // 12000 skips a 10500 fix (1500 below) and takes a
                                            // 9000 fix.
                                            for (int w = targetIndex + 1; w < completePath.Waypoints.Count; w++)
                                            {
                                                Waypoint candidate = completePath.Waypoints[w];
                                                if (candidate.Equals(Waypoint.invalidWaypoint) || candidate.isSid) continue;
                                                if (candidate.plannedAlt <= 0) continue;
                                                if (assignedAlt - candidate.plannedAlt <= 2000) continue;
                                                nextWithAlt = candidate;
                                                break;
                                            }
                                            if (!nextWithAlt.Equals(Waypoint.invalidWaypoint))
                                            {
                                                int apprFloor = aircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, false);
                                                // Rounded to the nearest thousand but never below
                                                // the approach's highest planned altitude. Example:
                                                // 8800 rounds to 9000, and an approach floor of
                                                // 11000 raises it to 11000.
                                                int candidateAlt = Mathf.Max(ExtensionMethods.RoundToNearestThousand(nextWithAlt.plannedAlt), apprFloor);
                                                // Only a lower altitude is issued, unless the
                                                // approach changed, which forces a reissue even at
                                                // equal or higher altitude.
                                                if (candidateAlt < stateFlags.assignedAltitude || stateFlags.hasApproachChanged)
                                                {
                                                    stateFlags.SetAssignedAltitude(candidateAlt, isMetric, aircraft.ReturnRouteBearing());
                                                    // The cleared waypoint moves to the chosen fix, so
                                                    // the next descent waits until the aircraft nears
                                                    // it.
                                                    stateFlags.clearedDescentWaypointId = nextWithAlt.nameId;
                                                    stateFlags.descentWaypointSeen = false;
                                                    VectorInstructionScript vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, true, false, false);
                                                    vectorScript.SetTryHandleAsCPDLC();
                                                    stateFlags.hasApproachChanged = false;
                                                    return (true, vectorScript, aircraft);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (star && starAltRestrictions && !stateFlags.currentVectorInstruction.IsInVectorSegment && region == Phraseology.ICAO)
                        {
                            // Handle missed altitude restriction crossings before aircraft reaches the waypoint itself
                            if (!stateFlags.isClearedIf && !stateFlags.isClearedIaf)
                            {
                                int assignedAlt = stateFlags.assignedAltitude;
                                if (assignedAlt > 0)
                                {
                                    string currentWptId = aircraft.WaypointPath.CurrentWaypoint.nameId;
                                    WaypointPath completePath = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
                                    completePath.SetIndexFromSampleId(currentWptId, false);

                                    // Find the current restricted waypoint (what aircraft just passed or is transitioning from)
                                    int currentRestrictedIndex = -1;
                                    // First pass: from the current waypoint, find a restricted fix
                                    // whose planned altitude equals the assigned one. The scan
                                    // stops at the first approach-only waypoint (approach but not
                                    // STAR) and skips SID waypoints.
                                    for (int w = completePath.WaypointIndex; w < completePath.Waypoints.Count; w++)
                                    {
                                        Waypoint wp = completePath.Waypoints[w];
                                        bool isAppr = wp.isStar && wp.isApproach;
                                        if (wp.isApproach && !isAppr) break;
                                        if (wp.isSid) continue;
                                        // Look for the waypoint that matches current assigned altitude
                                        if (wp.HasAltRestriction && wp.plannedAlt > 0 && wp.plannedAlt == assignedAlt)
                                        {
                                            currentRestrictedIndex = w;
                                            break;
                                        }
                                    }

                                    // If no exact match, find next waypoint whose planned altitude matches after current position
                                    if (currentRestrictedIndex < 0)
                                    {
                                        // Second pass drops the HasAltRestriction requirement, so
                                        // any waypoint planned at exactly the assigned altitude
                                        // can serve as the current fix.
                                        for (int w = completePath.WaypointIndex; w < completePath.Waypoints.Count; w++)
                                        {
                                            Waypoint wp = completePath.Waypoints[w];
                                            bool isAppr = wp.isStar && wp.isApproach;
                                            if (wp.isApproach && !isAppr) break;
                                            if (wp.isSid) continue;
                                            if (wp.plannedAlt > 0 && wp.plannedAlt == assignedAlt)
                                            {
                                                currentRestrictedIndex = w;
                                                break;
                                            }
                                        }
                                    }

                                    if (currentRestrictedIndex >= 0)
                                    {
                                        Waypoint currentRestrictedWpt = completePath.Waypoints[currentRestrictedIndex];
                                        Waypoint nextRestrictedWpt = Waypoint.invalidWaypoint;
                                        int nextRestrictedAlt = 0;

                                        // Find next restricted waypoint (with lower altitude)
                                        for (int w = currentRestrictedIndex + 1; w < completePath.Waypoints.Count; w++)
                                        {
                                            Waypoint wp = completePath.Waypoints[w];
                                            bool isAppr = wp.isStar && wp.isApproach;
                                            if (wp.isApproach && !isAppr) break;
                                            if (wp.isSid) continue;
                                            if (wp.HasAltRestriction && wp.plannedAlt > 0 && wp.plannedAlt < assignedAlt)
                                            {
                                                nextRestrictedWpt = wp;
                                                nextRestrictedAlt = wp.plannedAlt;
                                                break;
                                            }
                                        }

                                        if (!nextRestrictedWpt.Equals(Waypoint.invalidWaypoint) && nextRestrictedAlt > 0)
                                        {
                                            // Calculate if aircraft is approaching the current restricted waypoint
                            float gs = aircraft.AircraftData.GroundSpeedKnots;
                            // Same proximity threshold as for cleared descent waypoints. The
                            // descent to the next restriction is issued as the aircraft nears the
                            // current restricted fix.
                            float threshold = aircraft.AircraftPerformanceData.isGA ? 5f : Mathf.Max(8f, Mathf.Clamp(gs, 200f, 500f) / 60f * 2.5f);
                            float distToCurrentRestricted = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, currentRestrictedWpt.worldPos.worldCoord);
                            
                            if (distToCurrentRestricted <= threshold)
                            {
                                // Never below the plan's shelf altitude, rounded to the nearest
                                // hundred. Example: next restriction 7000 with shelf 8000 gives
                                // 8000.
                                int newTargetAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(nextRestrictedAlt, aircraft.FlightPlan.shelfAltitide));
                                if (newTargetAlt < stateFlags.assignedAltitude || stateFlags.hasApproachChanged)
                                                    {
                                                        stateFlags.SetAssignedAltitude(newTargetAlt, isMetric, aircraft.ReturnRouteBearing());
                                                        VectorInstructionScript vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, true, false, false);
                                                        vectorScript.SetTryHandleAsCPDLC();
                                                        
                                                        // For at-or-above and at restrictions on the fix
                                                        // being approached, a crossing restriction is
                                                        // attached when the new altitude is below the
                                                        // crossing value. The aircraft then still crosses
                                                        // that fix at or above it before continuing down.
                                                        if (currentRestrictedWpt.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper ||
                                                            currentRestrictedWpt.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveLower ||
                                                            currentRestrictedWpt.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
                                                        {
                                                            int crossValue = currentRestrictedWpt.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper ? currentRestrictedWpt.altRestrictionUpper : currentRestrictedWpt.altRestrictionLower;
                                                            if (crossValue > 0 && newTargetAlt < crossValue)
                                                            {
                                                                vectorScript.SetCrossingRestriction(currentRestrictedWpt);
                                                            }
                                                        }

                                                        stateFlags.hasApproachChanged = false;
                                                        return (true, vectorScript, aircraft);
                                                    }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (star && starAltRestrictions && !stateFlags.currentVectorInstruction.IsInVectorSegment && region == Phraseology.FAA)
                        {
                            // FAA aircraft also descend to the next restriction (but don't have target waypoints)
                            if (!stateFlags.isClearedIf && !stateFlags.isClearedIaf)
                            {
                                // FAA step-downs are only considered while the current waypoint
                                // carries no altitude restriction.
                                if (!aircraft.WaypointPath.CurrentWaypoint.HasAltRestriction)
                                {
                                    string currentWptId = aircraft.WaypointPath.CurrentWaypoint.nameId;
                                    WaypointPath completePath = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
                                    completePath.SetIndexFromSampleId(currentWptId, false);
                                    
                                    // Check if there are restricted STAR waypoints ahead
                                    bool hasStarWaypointsAhead = false;
                                    // Any restricted STAR waypoint ahead blocks this descent. The
                                    // step-down below applies only once the STAR restrictions are
                                    // behind the aircraft.
                                    for (int w = completePath.WaypointIndex; w < completePath.Waypoints.Count; w++)
                                    {
                                        Waypoint wp = completePath.Waypoints[w];
                                        if (wp.isStar && wp.HasAltRestriction)
                                        {
                                            hasStarWaypointsAhead = true;
                                            break;
                                        }
                                    }
                                    
                                    if (!hasStarWaypointsAhead)
                                    {
                                        // No STAR waypoints ahead, aircraft can descend to next waypoint restriction
                                        Waypoint nextWithAlt = completePath.ReturnNextWaypointWithPlannedAlt(-1, true, true);
                                        if (!nextWithAlt.Equals(Waypoint.invalidWaypoint))
                                        {
                                            int plannedAlt = nextWithAlt.plannedAlt;
                                            if (plannedAlt > 0)
                                            {
                                                // Raised to the shelf altitude if below it, then
                                                // rounded to the nearest hundred, and issued only
                                                // when lower than the current assignment or after an
                                                // approach change.
                                                plannedAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(plannedAlt, aircraft.FlightPlan.shelfAltitide));
                                                if (plannedAlt < stateFlags.assignedAltitude || stateFlags.hasApproachChanged)
                                                {
                                                    stateFlags.SetAssignedAltitude(plannedAlt, isMetric, aircraft.ReturnRouteBearing());
                                                    VectorInstructionScript vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, true, false, false);
                                                    vectorScript.SetTryHandleAsCPDLC();
                                                    stateFlags.hasApproachChanged = false;
                                                    return (true, vectorScript, aircraft);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (!star)
                        {
                            (bool stepReady, int stepAlt) = TryComputeStepDownTarget(aircraft);
                            // Plans without a STAR always use the step-down helper, whether or not
                            // a cleared descent waypoint is set.
                            if (stepReady)
                            {
                                stateFlags.SetAssignedAltitude(stepAlt, isMetric, aircraft.ReturnRouteBearing());
                                VectorInstructionScript vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, false, false, false);
                                vectorScript.SetTryHandleAsCPDLC();
                                stateFlags.hasApproachChanged = false;
                                return (true, vectorScript, aircraft);
                            }
                        }
                    }
                }
            }
            return (false, null, null);
        }

        /// <summary>
        /// Returns (true, altitude) for the next step-down, or (false, 0). It first tries the
        /// current waypoint's planned altitude when the aircraft is close to that waypoint. Failing
        /// that, it halves the assigned altitude down to a floor, once the aircraft is within a
        /// speed-based band of its assignment.
        /// </summary>
        private static (bool valid, int alt) TryComputeStepDownTarget(Aircraft aircraft)
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
            Waypoint currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
            // Step-down never descends to a runway altitude
            if (currentWaypoint.isRunway) return (false, 0);
            int assignedAlt = stateFlags.assignedAltitude;
            // Without a positive assigned altitude there is nothing to step down from.
            if (assignedAlt <= 0) return (false, 0);

            // The floor is the higher of the approach's highest planned altitude, or 0 with no
            // approach, and the shelf altitude.
            int floor = Mathf.Max(
                aircraft.FlightPlan.assignedApproach != null
                ? aircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, false) : 0,
                aircraft.FlightPlan.shelfAltitide);

            int currentRestrictedAlt = currentWaypoint.plannedAlt;
            // The current waypoint's planned altitude is used only when it is below the assignment
            // and the aircraft is within the same GA/speed proximity threshold used in OnEvaluate.
            if (currentRestrictedAlt > 0 && currentRestrictedAlt < assignedAlt)
            {
                float gsC = aircraft.AircraftData.GroundSpeedKnots;
                float thresholdC = aircraft.AircraftPerformanceData.isGA
                    ? 5f
                    : Mathf.Max(8f, Mathf.Clamp(gsC, 200f, 500f) / 60f * 2.5f);
                float distC = TransformUtilities.WorldCoordDistanceMilesFloat(
                    aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord);
                if (distC <= thresholdC)
                {
                    int newAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(currentRestrictedAlt, aircraft.FlightPlan.shelfAltitide));
                    if (newAlt < assignedAlt || stateFlags.hasApproachChanged)
                        return (true, newAlt);
                }
            }

            // With neither an approach altitude nor a shelf altitude, no halving step is
            // attempted.
            if (floor <= 0) return (false, 0);

            int currentAlt = Mathf.RoundToInt(aircraft.AircraftData.Altitude);
            float gs = aircraft.AircraftData.GroundSpeedKnots;
            // Allowed gap grows with speed: 2000 ft at or below 150 kt, plus up to 3000 ft reached
            // at 500 kt; GA stays at 2000. Example: 325 kt gives 2000 + 175 × 3000/350 = 3500.
            int maxGap = aircraft.AircraftPerformanceData.isGA ? 2000 : 2000 + Mathf.RoundToInt(Mathf.Clamp(gs - 150f, 0f, 350f) * (3000f / (500f - 150f)));
            // The halving step proceeds only when ReturnWithinAltitude accepts the current and
            // assigned altitudes with maxGap as the tolerance.
            if (!AltitudeUtilities.ReturnWithinAltitude(currentAlt, assignedAlt, maxGap))
                return (false, 0);

            // Integer half of the assignment, rounded to the nearest thousand, but not below the
            // floor. Example: assigned 18000 with floor 4000 gives 9000; with floor 11000 it gives
            // 11000.
            int candidate = Mathf.Max(ExtensionMethods.RoundToNearestThousand(assignedAlt / 2), floor);
            // A candidate that is not lower is rejected unless the approach changed. Example:
            // assigned 11000 with floor 11000 gives 11000 and no step.
            if (candidate >= assignedAlt && !stateFlags.hasApproachChanged)
                return (false, 0);

            return (true, candidate);
        }

        /// <summary>
        /// Returns null rather than an empty list when no action applies. The ready-descent action
        /// is offered only by a center controller and only until the aircraft has a descent
        /// instruction.
        /// </summary>
        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) return null;
            if (!atcAI.IsCenter) return null;
            if (!aircraft.AircraftStateFlags.hasDescentInstruction)
                return new System.Collections.Generic.List<PlayerAction>() { new ReadyDescentAction(aircraft, commonData) };
            return null;
        }
    }
}
