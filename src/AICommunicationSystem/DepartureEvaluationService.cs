/*
 * Decides which tower instruction a departing aircraft should get for its assigned runway.
 * EvaluateDeparture runs a fixed sequence of checks: flight plan, proximity, queue position,
 * runway occupancy, wake, circuit traffic and arrival timing. It returns at the first check that
 * settles the outcome. Along the way it reads the aircraft's state flags and the airport's runway
 * controller, updates the departure queue and the backtrack flags, and packs the outcome into a
 * DepartureEvaluationResult. The caller then issues the instruction and calls the matching Apply*
 * helper, whose flag changes send the next evaluation down a different branch, so evaluation and
 * application are meant to alternate.
 */
using System.Linq;
using AICommunicationSystem.IFR;
using AICommunicationSystem.VFR;
using Pathing;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Departure evaluation service.
    /// Determines the ATC action for a departing aircraft; the caller applies the
    /// resulting clearance using the Apply* helpers.
    /// </summary>
    public static class DepartureEvaluationService
    {
        /// <summary>
        /// Outcome of one evaluation. NoFlightPlan and NotNearRunway arrive with a ready script;
        /// the other actions leave the wording to the caller, and None means no instruction was
        /// chosen.
        /// </summary>
        public enum DepartureAction
        {
            None,
            NoFlightPlan,
            NotNearRunway,
            AcknowledgeQueuePosition,
            HoldShort,
            LineupAndWait,
            Backtrack,
            ClearedForTakeoff
        }

        public class DepartureEvaluationResult
        {
            /// <summary>
            /// True when RecommendedAction should be issued now; false means wait for a later
            /// evaluation. The NoFlightPlan and NotNearRunway exits leave it false even though they
            /// set an action and a script.
            /// </summary>
            public bool CanProceed { get; set; }
            public DepartureAction RecommendedAction { get; set; }
            public ScriptGenerator Script { get; set; }
            /// <summary>
            /// The aircraft taking off or landing on the runway if there is one, otherwise the
            /// first conflicting aircraft found along the hold-point chain; null when neither
            /// exists.
            /// </summary>
            public Aircraft OccupyingAircraft { get; set; }
            public int QueuePosition { get; set; }
            /// <summary>
            /// Queue position plus the departures that are cleared but not yet rolling, so the
            /// number read out counts those aircraft too.
            /// </summary>
            public int AnnouncedQueuePosition { get; set; }
            public bool IsBacktrackDeparture { get; set; }
            public RunwayDetails TargetRunway { get; set; }
            /// <summary>
            /// Point on the runway start-end line matched to the aircraft;
            /// ApplyTakeoffClearanceFlags stores it as the player's takeoff position.
            /// </summary>
            public UnityEngine.Vector3 PointAlongRunway { get; set; }
        }

        /// <summary>
        /// Evaluation of departure readiness.
        /// Evaluates all conditions and determines the appropriate ATC action.
        /// Updates the departure queue and backtrack flags; clearance flags and
        /// script methods are left to the caller.
        /// </summary>
        public static DepartureEvaluationResult EvaluateDeparture(
            Aircraft aircraft,
            ControllerAI atcAI,
            bool isProxy)
        {
            // QueuePosition starts at 1 so that every early exit reports the front of the queue
            // rather than zero.
            var result = new DepartureEvaluationResult
            {
                CanProceed = false,
                RecommendedAction = DepartureAction.None,
                QueuePosition = 1
            };

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            string runwayId = flags.assignedRunway;

            // An unknown runway id returns the defaults untouched: action None, no script,
            // CanProceed false.
            if (!atcAI.Airport.runwaysById.TryGetValue(runwayId, out RunwayDetails targetRunway))
            {
                return result;
            }

            result.TargetRunway = targetRunway;

            Vector3 startPos = targetRunway.ReturnStartPos(atcAI.CommonData.PlayerData, false);
            Vector3 endPos = targetRunway.ReturnEndPos(atcAI.CommonData.PlayerData);
            Vector3 aircraftPos = aircraft.WorldPosition.Position;
            // The proximity test measures the aircraft against this point.
            Vector3 pointAlongRunway = TransformUtilities.ReturnIntersectionAlongPlane(startPos, endPos, aircraftPos);
            result.PointAlongRunway = pointAlongRunway;

            // Step 1: Flight plan check
            if (!flags.hasFlightPlan)
            {
                // A missing flight plan ends evaluation before any queue or runway state is
                // changed.
                result.RecommendedAction = DepartureAction.NoFlightPlan;
                result.Script = new NoFlightPlanScript(aircraft, atcAI, isProxy);
                return result;
            }

            // Step 2: Backtrack analysis
            if (!flags.hasTaxiInstructions)
            {
                // Backtrack need is recomputed only while no taxi instructions exist. Once they
                // are issued, the flag keeps whatever an earlier evaluation or a helper set.
                Vector3 calculateFrom = aircraftPos;
                // A zero entry point counts as unset; the closest taxi point on the extended
                // runway, measured from the runway start, is then used as the path end.
                Vector3 endPoint = aircraft.ValidatedRunwayEntryPoint != Vector3.zero
                    ? aircraft.ValidatedRunwayEntryPoint
                    : atcAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, startPos);

                TaxiReadback newTaxiReadback = atcAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                    calculateFrom, endPoint, runwayId, aircraft.RunwayIdCrossingsIssued.ToList(),
                    TaxiDirection.Outgoing, Vector3.zero, false, false, false, true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
                // A planned taxi route that reaches the runway needing a backtrack marks the
                // departure as a backtrack; later steps branch on this flag.
                flags.isBacktrackDeparture = newTaxiReadback.ReturnRunwayBacktrack(targetRunway, atcAI.CommonData.PlayerData);
            }

            result.IsBacktrackDeparture = flags.isBacktrackDeparture;

            // Step 3: Proximity checks
            if (!EvaluateRunwayProximity(aircraft, flags, targetRunway, aircraftPos, pointAlongRunway, atcAI))
            {
                // Aircraft outside the proximity test get a scripted reply and are never added to
                // the departure queue.
                result.RecommendedAction = DepartureAction.NotNearRunway;
                result.Script = new AircraftNotNearDepartureRunwayScript(aircraft, atcAI, isProxy);
                return result;
            }

            // Step 4: Calculate departure queue position
            AirportRunwayController runwayController = atcAI.Airport.airportInstance.RunwayController;
            TaxiReservationSystem reservationSystem = atcAI.Airport.airportInstance.ReservationSystem;

            // This same aircraft reference is later passed by ref into CalculateOccupyingAircraft
            // and may be kept or replaced there.
            Aircraft landingOrTakingOffAircraft = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, aircraft);
            bool hasAircraftTakingOffOrLanding = landingOrTakingOffAircraft != null;

            // Aircraft already cleared for takeoff or told to line up have left the queue through
            // the Apply* helpers, so they are not re-added.
            if (!flags.hasTakeoffClearance && !flags.lineupAndWaitInstruction)
            {
                runwayController.TryAddAircraftToDepartureQueue(runwayId, aircraft);
            }

            if (aircraft.IsPlayer)
            {
                // The player's queue slot is normalised before the position is read, so the value
                // below already reflects it.
                runwayController.NormalizePlayerDepartureQueuePosition(runwayId, aircraft);
            }

            result.QueuePosition = runwayController.ReturnDepartureQueuePosition(runwayId, aircraft);
            // Example: QueuePosition 2 with one cleared departure not yet rolling gives
            // AnnouncedQueuePosition 3.
            result.AnnouncedQueuePosition = result.QueuePosition + runwayController.ReturnDepartingNotYetRollingCount(runwayId);

            // Step 5: Calculate occupying aircraft
            CalculateOccupyingAircraft(aircraft, runwayId, reservationSystem, ref landingOrTakingOffAircraft);
            // If a landing or departing aircraft was found, it stays the occupier; the hold-point
            // search fills this only when it was null.
            result.OccupyingAircraft = landingOrTakingOffAircraft;

            // Step 6: Aircraft within runway checks
            int aircraftsWithinRunwayLineupAndWait = runwayController.ReturnAircraftWithinRunwayBoundsLineupAndWait(runwayId, aircraft);
            int aircraftsWithinRunwayTakingOff = runwayController.ReturnAircraftWithinRunwayBoundsTakeoffLanding(runwayId, aircraft);
            int aircraftsWithinRunwayTakingOffAndLineupAndWait = aircraftsWithinRunwayTakingOff + aircraftsWithinRunwayLineupAndWait;
            // Crossing traffic is counted within 30 units of the target runway; only the count is
            // used, in the final checks.
            int aircraftsWithinRunwayCrossingArea = atcAI.Airport.airportInstance.ReturnAircraftWaitingToCrossTargetRunway(runwayId, 30f).Count;

            // Despite the name, this is true whenever any occupier was found, including the
            // landing or departing aircraft from above.
            bool runwayOccupiedByAircraftNotArrivingOrDeparting = result.OccupyingAircraft != null;
            bool hasTakeoffOrLineupClearance = flags.hasTakeoffClearance || flags.lineupAndWaitInstruction;

            // For VFR departures, an airborne occupying aircraft more than 3 miles
            // from the runway threshold does not count as occupying the runway.
            if (runwayOccupiedByAircraftNotArrivingOrDeparting && flags.hasVFRClearance && landingOrTakingOffAircraft != null && !landingOrTakingOffAircraft.AircraftData.IsOnGround)
            {
                // For a VFR departure, airborne traffic more than 3 miles from the landing
                // threshold stops counting as occupying. For example, an aircraft 4.2 miles out
                // clears both flags, while one 2.5 miles out still blocks.
                WorldCoordinate thresholdCoord = targetRunway.ReturnLandCoord();
                float distanceFromThreshold = TransformUtilities.WorldCoordDistanceMilesFloat(landingOrTakingOffAircraft.WorldPosition.worldCoord, thresholdCoord);
                if (distanceFromThreshold > 3f)
                {
                    runwayOccupiedByAircraftNotArrivingOrDeparting = false;
                    hasAircraftTakingOffOrLanding = false;
                }
            }

            // Step 7: Hold short evaluation
            if (!flags.holdShortRunwayInstruction && !hasTakeoffOrLineupClearance)
            {
                // Only aircraft not yet told to hold short and holding no clearance reach here.
                // Any occupier, a queue position behind another aircraft, a lined-up aircraft or
                // active runway traffic leads to a queue acknowledgement or a hold-short
                // instruction. Once ApplyHoldShortFlags sets the flag, later evaluations skip this
                // block.
                if (runwayOccupiedByAircraftNotArrivingOrDeparting || result.QueuePosition > 1 ||
                    aircraftsWithinRunwayLineupAndWait >= 1 || hasAircraftTakingOffOrLanding)
                {
                    // The queue-position reply is used only when the aircraft's flags already mark
                    // it as queued; otherwise a plain hold short is recommended.
                    if (flags.isInDepartureQueue && result.QueuePosition > 1)
                    {
                        result.RecommendedAction = DepartureAction.AcknowledgeQueuePosition;
                    }
                    else
                    {
                        result.RecommendedAction = DepartureAction.HoldShort;
                    }

                    // CanProceed true here means issue the acknowledgement or hold short now, not
                    // that takeoff may begin.
                    result.CanProceed = true;
                    return result;
                }
            }

            // Step 8: Check backtrack with backtrack instruction
            if (flags.isBacktrackDeparture && flags.hasBacktrackInstruction)
            {
                // A backtrack departure that already holds the backtrack instruction (see
                // ApplyBacktrackFlags) goes straight to takeoff clearance with no further checks.
                result.RecommendedAction = DepartureAction.ClearedForTakeoff;
                result.CanProceed = true;
                return result;
            }

            // Step 9: Check lineup and wait
            if (flags.lineupAndWaitInstruction)
            {
                // Every path in this block returns, so code after it always sees
                // lineupAndWaitInstruction as false.
                bool wakeBlocks = runwayController.ReturnWakeBlocksDepartureById(runwayId, aircraft.AircraftData.AirframeWakeType);
                // A lined-up aircraft stays in position while wake separation, other runway users
                // or any landing clearance on the runway block it.
                if (wakeBlocks || aircraftsWithinRunwayTakingOffAndLineupAndWait > 0 || runwayController.HasAircraftClearedToLand(runwayId, null))
                {
                    result.CanProceed = false;
                    return result;
                }

                // Check if inbound arrival will arrive before this aircraft can complete takeoff
                var (incomingAircraft, nm, ias) = runwayController.ReturnClosestIncomingAircraftWithSpeed(runwayId);
                // With no aircraft reported incoming, the closest aircraft assigned to the runway
                // is used instead, together with its distance and speed.
                if (incomingAircraft == null)
                {
                     var assigned = runwayController.ReturnClosestAssignedAircraftWithSpeed(runwayId);
                     incomingAircraft = assigned.assigned;
                     nm = assigned.nm;
                     ias = assigned.ias;
                }

                // A zero distance or speed skips the timing test, so an unknown or stationary
                // arrival does not block the upgrade.
                if (incomingAircraft != null && nm > 0 && ias > 0)
                {
                    float distToThreshold = nm - 1f; // LUAW aircraft is at least 1nm from threshold (lineup_landing_spacing_nm)
                    if (distToThreshold <= 0f)
                    {
                        result.CanProceed = false;
                        return result;
                    }
                    // Distance in nautical miles over speed in knots gives hours, which the
                    // constant turns into seconds. Example: nm 6 and ias 150 give 5/150 hour,
                    // which is 120 seconds at 3600 seconds per hour.
                    float arrivalTimeSeconds = (distToThreshold / ias) * TimeConstants.OneHourInSeconds;
                    int takeoffNeeded = aircraft.AircraftPerformanceData.takeoff.expectedRunwayOccupancySeconds;
                    // The upgrade is held unless the arrival time exceeds the expected runway
                    // occupancy plus 15 seconds. Example: with 45 seconds of occupancy, the
                    // arrival must be more than 60 seconds out.
                    if (arrivalTimeSeconds <= takeoffNeeded + 15)
                    {
                        EventLogger.Log($"[DepartureEval] LUAW upgrade held: {aircraft.FlightPlan.planCallsign} rwy {runwayId} | inbound:{incomingAircraft.FlightPlan.planCallsign} {nm:F1}nm {ias}kts | arrivalTime:{arrivalTimeSeconds:F0}s occupancy:{takeoffNeeded}s+{15}s", false);
                        result.CanProceed = false;
                        return result;
                    }
                }

                // From line-up-and-wait, the only positive outcome is takeoff clearance.
                result.RecommendedAction = DepartureAction.ClearedForTakeoff;
                result.CanProceed = true;
                return result;
            }

            // Step 10: Check queue position
            if (result.QueuePosition > 1 && !hasTakeoffOrLineupClearance)
            {
                // A later aircraft ready at the hold short may be promoted ahead of those before
                // it; the position is re-read only when a promotion happened.
                if (runwayController.TryPromoteReadyAtHoldShort(runwayId, aircraft))
                {
                    result.QueuePosition = runwayController.ReturnDepartureQueuePosition(runwayId, aircraft);
                    result.AnnouncedQueuePosition = result.QueuePosition + runwayController.ReturnDepartingNotYetRollingCount(runwayId);
                }

                // An aircraft still behind another in the queue waits without an instruction.
                if (result.QueuePosition > 1)
                {
                    var queueList = runwayController.ReturnDepartureQueueList(runwayId);
                    if (queueList != null && queueList.Count > 0) Cs(queueList[0]);
                    result.CanProceed = false;
                    return result;
                }
            }

            // Step 11: Check if player or waiting at hold short
            if (!aircraft.IsPlayer && !flags.isWaitingRunwayHoldShort && !hasTakeoffOrLineupClearance)
            {
                // An AI aircraft must be waiting at the hold short before anything further is
                // issued; player aircraft skip this requirement.
                result.CanProceed = false;
                return result;
            }

            // Step 12: Check wake separation
            bool wakeBlocksDeparture = runwayController.ReturnWakeBlocksDepartureById(runwayId, aircraft.AircraftData.AirframeWakeType);

            // Line-up-and-wait is considered only when no backtrack hold short is pending and
            // nobody is lined up, while the runway is busy with wake, a departure or a landing.
            if (!flags.holdShortRunwayBacktrackInstruction &&
                !flags.lineupAndWaitInstruction &&
                aircraftsWithinRunwayLineupAndWait == 0)
            {
                if (wakeBlocksDeparture || aircraftsWithinRunwayTakingOff > 0 || hasAircraftTakingOffOrLanding)
                {
                    bool hasLandingClearance = false;

                    // An imminent arrival rules out lining up. The checks are a landing clearance,
                    // an incoming aircraft within 3 nm, or circuit traffic on base or final,
                    // blocked on landing, or told to report final.
                    if (targetRunway.isActiveArrival && runwayController.HasAircraftClearedToLand(runwayId, null))
                    {
                        hasLandingClearance = true;
                    }

                    if (!hasLandingClearance && targetRunway.isActiveArrival)
                    {
                        var (incoming, nmiles) = runwayController.ReturnClosestIncomingAircraft(runwayId);
                        if (incoming != null && nmiles <= 3)
                        {
                            hasLandingClearance = true;
                        }
                    }

                    // Circuit traffic is consulted only at the player's airport and only when a
                    // circuit manager exists.
                    if (!hasLandingClearance && atcAI.Airport.isPlayerAirport)
                    {
                        var circuitManagerForClearance = atcAI.Airport.airportInstance?.CircuitManager;
                        if (circuitManagerForClearance != null)
                        {
                            var circuitAircraftForClearance = circuitManagerForClearance.GetCircuitAircraft(runwayId);
                            for (int i = 0; i < circuitAircraftForClearance.Count; i++)
                            {
                                var circuitAircraft = circuitAircraftForClearance[i];
                                if (circuitAircraft.Aircraft == null) continue;
                                if (circuitAircraft.CurrentLeg == AICommunicationSystem.VFR.CircuitLeg.Base ||
                                    circuitAircraft.CurrentLeg == AICommunicationSystem.VFR.CircuitLeg.Final ||
                                    circuitAircraft.Aircraft.AircraftStateFlags.blockedRunwayOnLanding ||
                                    circuitAircraft.Aircraft.AircraftStateFlags.vfrHasReportFinalInstruction)
                                {
                                    hasLandingClearance = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!hasLandingClearance)
                    {
                        // A backtrack departure cannot line up here. It is marked for a backtrack
                        // hold short, given a hold short if it has none yet, and otherwise waits.
                        if (flags.isBacktrackDeparture)
                        {
                            flags.holdShortRunwayBacktrackInstruction = true;
                            if (!flags.holdShortRunwayInstruction)
                            {
                                result.RecommendedAction = DepartureAction.HoldShort;
                                result.CanProceed = true;
                                return result;
                            }
                            result.CanProceed = false;
                            return result;
                        }

                        // Final safety check: if a slow aircraft is still on its takeoff roll
                        // ahead, hold short until it has accelerated.
                        if (aircraftsWithinRunwayTakingOff > 0)
                        {
                            // The aircraft is looked up again here so its ground speed can be
                            // checked.
                            Aircraft takingOff = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, aircraft);
                            // A departure still on the ground below 40 knots keeps the next
                            // aircraft waiting; one at 40 knots or more, or already airborne, does
                            // not.
                            if (takingOff != null && takingOff.AircraftData.IsOnGround && takingOff.AircraftData.GroundSpeedKnots < 40)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                        }

                        // Check if LUAW arrival or takeoff departure would conflict
                        var (lineupArrivingAircraft, lineupNm, lineupIas) = runwayController.ReturnClosestIncomingAircraftWithSpeed(runwayId);
                        // The same arrival timing as in step 9 is applied, with a 60-second
                        // margin; occupancy of 45 seconds needs an arrival more than 105 seconds
                        // away.
                        if (lineupArrivingAircraft == null)
                        {
                             var assigned = runwayController.ReturnClosestAssignedAircraftWithSpeed(runwayId);
                             lineupArrivingAircraft = assigned.assigned;
                             lineupNm = assigned.nm;
                             lineupIas = assigned.ias;
                        }

                        if (lineupArrivingAircraft != null && lineupNm > 0 && lineupIas > 0)
                        {
                            float distToThreshold = lineupNm - 1f;
                            if (distToThreshold <= 0f)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                            float arrivalTimeSeconds = (distToThreshold / lineupIas) * TimeConstants.OneHourInSeconds;
                            int takeoffOccupancySeconds = aircraft.AircraftPerformanceData.takeoff.expectedRunwayOccupancySeconds;
                            if (arrivalTimeSeconds <= takeoffOccupancySeconds + 60)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                        }

                        // The runway is busy but no arrival is close, so the aircraft is told to
                        // line up and wait; step 9 later turns this into takeoff clearance.
                        result.RecommendedAction = DepartureAction.LineupAndWait;
                        result.CanProceed = true;
                        return result;
                    }
                }
            }

            // Step 13: Final checks
            if (runwayOccupiedByAircraftNotArrivingOrDeparting && !flags.lineupAndWaitInstruction)
            {
                // From here to the end, each blocking condition ends the evaluation with
                // CanProceed false and action None, so the aircraft simply waits.
                result.CanProceed = false;
                return result;
            }

            if (aircraftsWithinRunwayLineupAndWait > 0 && !flags.lineupAndWaitInstruction)
            {
                result.CanProceed = false;
                return result;
            }

            // More than two aircraft waiting to cross the runway hold this departure, but only
            // while no aircraft is taking off or landing there.
            if (aircraftsWithinRunwayCrossingArea > 2 && !hasAircraftTakingOffOrLanding && !flags.lineupAndWaitInstruction)
            {
                result.CanProceed = false;
                return result;
            }

            // Any aircraft taking off or lined up within the runway bounds blocks the departure.
            if (aircraftsWithinRunwayTakingOffAndLineupAndWait > 0)
            {
                result.CanProceed = false;
                return result;
            }

            if (wakeBlocksDeparture)
            {
                result.CanProceed = false;
                return result;
            }

            // At the player's airport, circuit traffic on base, on final, told to report final or
            // with no leg yet blocks takeoff. The exception is a no-leg aircraft that has reported
            // neither intentions nor final, which is skipped.
            if (atcAI.Airport.isPlayerAirport)
            {
                CircuitManager circuitManager = atcAI.Airport.airportInstance?.CircuitManager;
                if (circuitManager != null)
                {
                    var circuitAircraft = circuitManager.GetCircuitAircraft(runwayId);
                    for (int i = 0; i < circuitAircraft.Count; i++)
                    {
                        var circuitState = circuitAircraft[i];
                        if (circuitState.Aircraft == null) continue;
                        Aircraft circuitTraffic = circuitState.Aircraft;
                        if (circuitState.CurrentLeg == AICommunicationSystem.VFR.CircuitLeg.Base ||
                            circuitState.CurrentLeg == AICommunicationSystem.VFR.CircuitLeg.Final ||
                            circuitState.CurrentLeg == AICommunicationSystem.VFR.CircuitLeg.None ||
                            circuitTraffic.AircraftStateFlags.vfrHasReportFinalInstruction)
                        {
                            bool noReportYet = circuitState.CurrentLeg == AICommunicationSystem.VFR.CircuitLeg.None &&
                                !circuitTraffic.AircraftStateFlags.hasReportedCircuitIntentions &&
                                !circuitTraffic.AircraftStateFlags.vfrHasReportFinalInstruction;
                            if (noReportYet)
                                continue;
                            result.CanProceed = false;
                            return result;
                        }
                        else
                        {
                            // On other legs, an aircraft extending downwind always blocks. An
                            // orbiting aircraft blocks only while fewer than three departures are
                            // waiting, so a queue of three or more releases it.
                            if (circuitTraffic.AircraftStateFlags.isExtendingDownwind && !flags.lineupAndWaitInstruction)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                            if (circuitTraffic.AircraftStateFlags.isOrbiting && !flags.lineupAndWaitInstruction && runwayController.ReturnWaitingDepartureCount(runwayId) < 3)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                        }
                    }
                }
            }

            // Backtrack: hold the backtrack instruction while an incoming arrival
            // is within 10nm of the runway.
            if (flags.isBacktrackDeparture && !flags.hasBacktrackInstruction)
            {
                // A backtrack instruction is withheld while the closest incoming arrival is under
                // 10 nm away; with none, or at 10 nm or more, Backtrack is recommended.
                var (backtrackArrival, backtrackNm) = runwayController.ReturnClosestIncomingAircraft(runwayId);
                if (backtrackArrival != null && backtrackNm < 10f)
                {
                    result.CanProceed = false;
                    return result;
                }

                // After ApplyBacktrackFlags, the next evaluation takes the step 8 shortcut to
                // takeoff clearance.
                result.RecommendedAction = DepartureAction.Backtrack;
                result.CanProceed = true;
                return result;
            }

            // Check whether an arrival would reach the runway before takeoff completes
            if (!flags.lineupAndWaitInstruction)
            {
                // Sequence arrival: if an inbound aircraft will reach the threshold
                // before this aircraft can complete takeoff, hold.
                var (incomingAircraft, nm, ias) = runwayController.ReturnClosestIncomingAircraftWithSpeed(runwayId);
                // When no aircraft is reported incoming, the closest assigned aircraft is used, as
                // in step 9.
                if (incomingAircraft == null)
                {
                    var assigned = runwayController.ReturnClosestAssignedAircraftWithSpeed(runwayId);
                    incomingAircraft = assigned.assigned;
                    nm = assigned.nm;
                    ias = assigned.ias;
                }

                // This uses the same timing as step 9 with a 30-second margin. With 45 seconds of
                // occupancy the arrival must be more than 75 seconds out, and an arrival within 1
                // nm always holds.
                if (incomingAircraft != null && nm > 0 && ias > 0)
                {
                    float distToThreshold = nm - 1f;
                    if (distToThreshold <= 0f)
                    {
                        result.CanProceed = false;
                        return result;
                    }
                    float arrivalTimeSeconds = (distToThreshold / ias) * TimeConstants.OneHourInSeconds;
                    int takeoffOccupancySeconds = aircraft.AircraftPerformanceData.takeoff.expectedRunwayOccupancySeconds;
                    if (arrivalTimeSeconds <= takeoffOccupancySeconds + 30)
                    {
                        result.CanProceed = false;
                        return result;
                    }
                }
            }

            // Reached only when every check above has passed.
            result.RecommendedAction = DepartureAction.ClearedForTakeoff;
            result.CanProceed = true;
            return result;
        }

        /// <summary>
        /// Checks if aircraft is within required distance of runway for departure evaluation.
        /// </summary>
        private static bool EvaluateRunwayProximity(
            Aircraft aircraft,
            AircraftStateFlags flags,
            RunwayDetails targetRunway,
            Vector3 aircraftPos,
            Vector3 pointAlongRunway,
            ControllerAI atcAI)
        {
            // Queued aircraft are treated as near without measuring, which keeps them in
            // evaluation after they taxi on.
            if (flags.isInDepartureQueue)
                return true;

            // AI aircraft start as near and player aircraft as not near. A known final taxi point
            // replaces this default with a 350 m test against that point.
            bool isNearRunway = !aircraft.IsPlayer;

            if (flags.finalTaxiPoint != null)
            {
                Vector3 holdPointPos = flags.finalTaxiPoint.Position;
                isNearRunway = PositionUtilities.DistanceWithinMeters(350, aircraftPos, holdPointPos);
            }

            if (!isNearRunway)
            {
                // If no result is near yet, the aircraft passes when it is within the runway
                // width, with 200 also passed, of its point on the runway line.
                isNearRunway = PositionUtilities.DistanceWithinFeet(
                    targetRunway.widthFeet,
                    aircraftPos,
                    pointAlongRunway,
                    200);
            }

            return isNearRunway;
        }

        /// <summary>
        /// Calculates which aircraft (if any) is currently occupying the runway.
        /// </summary>
        private static void CalculateOccupyingAircraft(
            Aircraft aircraft,
            string runwayId,
            TaxiReservationSystem reservationSystem,
            ref Aircraft occupyingAircraft)
        {
            // The walk follows up to 50 hold-point links ahead of this aircraft, which bounds the
            // loop even if the chain repeats.
            int maxSearches = 50;
            Aircraft trafficAhead = aircraft;

            while (maxSearches > 0)
            {
                var (nextAircraft, _, _) = reservationSystem.ReturnNextHoldPoint(trafficAhead);

                if (nextAircraft == null)
                    break;

                // Only traffic bound for the same runway that has not been given a descent
                // instruction can count as an occupier.
                if (nextAircraft.AircraftStateFlags.assignedRunway == runwayId &&
                    !nextAircraft.AircraftStateFlags.hasDescentInstruction)
                {
                    Aircraft archOpponent = reservationSystem.ReturnShortestOfTwoReservations(nextAircraft, aircraft);

                    // The other aircraft occupies when the reservation comparison returns null or
                    // picks it rather than this aircraft.
                    if (archOpponent == null || (archOpponent != null && archOpponent != aircraft))
                    {
                        // A landing or departing aircraft passed in takes precedence; the search
                        // stops at the first match either way.
                        if (occupyingAircraft != null)
                        {
                            return;
                        }
                        occupyingAircraft = nextAircraft;
                        return;
                    }
                }

                // Aircraft on another runway, or losing the comparison, are passed over, and the
                // walk continues from them.
                trafficAhead = nextAircraft;
                maxSearches--;
            }
        }

        /// <summary>
        /// Helper to apply hold short flags.
        /// </summary>
        public static void ApplyHoldShortFlags(Aircraft aircraft)
        {
            // This flag stops step 7 from issuing the hold short again on the next evaluation.
            aircraft.AircraftStateFlags.holdShortRunwayInstruction = true;
        }

        /// <summary>
        /// Helper to apply lineup and wait flags.
        /// </summary>
        public static void ApplyLineupAndWaitFlags(Aircraft aircraft, ControllerAI atcAI, string runwayId)
        {
            AirportRunwayController runwayController = atcAI.Airport.airportInstance.RunwayController;
            // The aircraft leaves the departure queue and is registered on the runway, so step 6
            // counts it as occupying the runway for others.
            runwayController.TryRemoveAircraftFromDepartureQueue(runwayId, aircraft);
            runwayController.AddAircraftOnRunwayById(runwayId, aircraft);
            aircraft.AircraftStateFlags.lineupAndWaitInstruction = true;
        }

        /// <summary>
        /// Helper to apply backtrack flags.
        /// </summary>
        public static void ApplyBacktrackFlags(Aircraft aircraft, ControllerAI atcAI, string runwayId)
        {
            AirportRunwayController runwayController = atcAI.Airport.airportInstance.RunwayController;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            runwayController.AddAircraftOnRunwayById(runwayId, aircraft);
            // Clearing the hold-short and line-up flags while setting hasBacktrackInstruction
            // sends the next evaluation into step 8.
            flags.holdShortRunwayBacktrackInstruction = false;
            flags.holdShortRunwayInstruction = false;
            flags.lineupAndWaitInstruction = false;
            flags.hasBacktrackInstruction = true;
        }

        /// <summary>
        /// The Conditional attribute removes calls to this method from builds without UNITY_EDITOR
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private static void SetHoldReason(AircraftStateFlags flags, string reason)
        {
            flags.debugHoldReason = reason;
        }

        /// <summary>
        /// Returns "?" when the aircraft or its flight plan is null.
        /// </summary>
        private static string Cs(Aircraft a)
        {
            if (a == null || a.FlightPlan == null) return "?";
            return a.FlightPlan.planCallsign;
        }

        /// <summary>
        /// Helper to apply takeoff clearance flags.
        /// </summary>
        public static void ApplyTakeoffClearanceFlags(
            Aircraft aircraft,
            ControllerAI atcAI,
            string runwayId,
            Vector3 pointAlongRunway)
        {
            AirportRunwayController runwayController = atcAI.Airport.airportInstance.RunwayController;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // Queue removal, runway registration, the takeoff and landing list and the wake entry
            // are what other aircraft's evaluations read. The runway checks, arrival checks and
            // wake checks see this departure through them.
            runwayController.TryRemoveAircraftFromDepartureQueue(runwayId, aircraft);
            runwayController.AddAircraftOnRunwayById(runwayId, aircraft);
            runwayController.AddAircraftToTakeoffLandings(runwayId, aircraft);
            runwayController.AddWakeToRunwayById(runwayId, aircraft.AircraftData.AirframeWakeType);

            if (aircraft.IsPlayer)
            {
                // Only the player gets a recorded takeoff position, built from the point computed
                // during evaluation.
                flags.runwayTakeoffPos = new WorldPosition(pointAlongRunway, atcAI.CommonData.PlayerData);
            }

            flags.holdShortRunwayInstruction = false;
            flags.lineupAndWaitInstruction = false;

            // An aircraft whose flags show it has landed gets every other change above but no
            // takeoff clearance flag.
            if (!flags.hasLanded)
            {
                flags.hasTakeoffClearance = true;
            }
        }

        public static AircraftData.WakeDesignation GetLastWakeOnRunway(ControllerAI atcAI, string runwayId)
        {
            return atcAI.Airport.airportInstance.RunwayController.ReturnLastWakeOnRunwayById(runwayId);
        }

        /// <summary>
        /// True while the aircraft holds either a hold-short or a line-up-and-wait instruction.
        /// </summary>
        public static bool IsCommand(AircraftStateFlags flags)
        {
            return flags.holdShortRunwayInstruction || flags.lineupAndWaitInstruction;
        }
    }
}
