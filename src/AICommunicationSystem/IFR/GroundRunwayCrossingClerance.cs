/*
 * Decides when IFR ground traffic may cross a runway it is holding short of, and issues either a
 * crossing clearance or a hold-short instruction. OnEvaluate first answers one pending
 * waiting-to-cross request, then walks every controlled aircraft, each time looking only at the
 * first entry of its taxi readback's runwayHoldShorts list. A crossing is refused when the runway
 * controller reports the runway blocked, when a lined-up-and-waiting aircraft stands within 50 ft
 * of the hold-short point, or when HasRoomToCrossRunway finds no room. Clearing registers the
 * aircraft on the runway and records the crossing. Holding sets isWaitingRunwayCrossing, which
 * later evaluations use to retry. Holds at the threshold of the aircraft's own departure runway
 * are removed from the list instead of being crossed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{


    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/Ground/Runway Crossing Clearance")]
    public class GroundRunwayCrossingClerance : AITaskBase
    {


        /// <summary>
        /// Returns on the first clearance or hold it produces, so at most one instruction is given
        /// per call. The request loop always runs before the per-aircraft loop.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Process any new waiting to cross requests
            for (int r = 0; r < atcAI.PendingRequests.Count; r++)
            {
                var request = atcAI.PendingRequests[r];

                if (request is WaitingToCrossRequest)
                {
                    Aircraft aircraft = request.Aircraft;
                    AircraftStateFlags state = aircraft.AircraftStateFlags;


                    // Somehow this action was processed but no readback for crossing exists
                    if (aircraft.TaxiReadback.runwayHoldShorts.Count == 0)
                    {
                        // The request is still consumed so it is not met again, and the loop goes
                        // on to the next request.
                        EventLogger.Log("Waiting to cross action has been processed but no Taxi Readback exists for " + aircraft.name +
                            ". This should not be possible!", true);

                        atcAI.HandleRequest(request);

                        continue;
                    }

                    // Get runway
                    string rwyIdentifier = aircraft.TaxiReadback.runwayHoldShorts[0].RunwayIdentifier;


                    // Check if crossing is blocked by runway occupation OR landing LUAW aircraft
                    bool blocked = atcAI.Airport.airportInstance.RunwayController.ReturnRunwayBlockedForCrossing(rwyIdentifier, aircraft);

                    // The lined-up check runs only when the runway controller reports no block, so
                    // either source alone is enough to hold.
                    if (!blocked)
                    {
                        blocked = IsLuawAircraftBlockingCrossing(atcAI.Airport.airportInstance.RunwayController, rwyIdentifier,
                            aircraft.TaxiReadback.runwayHoldShorts[0].HoldShortPos, aircraft);
                    }

                    // Check if there's enough room to fully cross
                    bool hasRoomForCrossing = HasRoomToCrossRunway(aircraft, atcAI, aircraft.TaxiReadback.runwayHoldShorts[0]);

                    // Room is checked even when the runway is blocked. A hold caused only by lack
                    // of room carries a null blocking aircraft.
                    if (blocked || !hasRoomForCrossing)
                    {
                        atcAI.HandleRequest(request);

                        // isWaitingRunwayCrossing sends a player aircraft into the waiting branch
                        // on later evaluations. It also stops ReturnRequestActions from offering
                        // another crossing request.
                        state.isWaitingRunwayCrossing = true;

                        Aircraft blockingAircraft = blocked
                            ? ReturnBlockingAircraft(atcAI.Airport.airportInstance.RunwayController, rwyIdentifier, aircraft.TaxiReadback.runwayHoldShorts[0].HoldShortPos, aircraft)
                            : null;

                        var script = new RunwayCrossingHoldShortScript(aircraft, atcAI, isProxy, rwyIdentifier, blockingAircraft);
                        return (true, script, aircraft);
                    }


                    atcAI.Airport.airportInstance.RunwayController.AddAircraftOnRunwayById(rwyIdentifier, aircraft);
                    aircraft.AddRunwayClearanceIssued(rwyIdentifier);

                    atcAI.HandleRequest(request);

                    var crossingScript = new RunwayCrossingScript(aircraft, atcAI, isProxy);
                    return (true, crossingScript, aircraft);
                }
            }


            // Process any aircraft holding short of a runway and waiting for clearance
            for (int i = 0; i < atcAI.AllControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.AllControlledAircraft[i];

                // Ensure that the aircraft is here, someones controlling it, is on the ground and has taxi instructions to get there first!
                if (atcAI.ReturnAircraftCanBeHandled(aircraft)
                    && atcAI.ReturnIsAircraftAtThisAirport(aircraft)
                    && aircraft.AircraftData.IsOnGround
                    && aircraft.AircraftStateFlags.hasTaxiInstructions)
                {
                    // An aircraft cleared for takeoff is skipped here unless it is in its landing
                    // phase.
                    if (aircraft.AircraftStateFlags.hasTakeoffClearance && !aircraft.AircraftStateFlags.isLandingPhase)
                    {
                        continue;
                    }


                    if (aircraft.TaxiReadback == null || aircraft.TaxiReadback.runwayHoldShorts.Count == 0)
                    {
                        continue;
                    }


                    AircraftStateFlags state = aircraft.AircraftStateFlags;
                    RunwayHoldShort holdShort = aircraft.TaxiReadback.runwayHoldShorts[0];
                    string holdShortRwy = holdShort.RunwayIdentifier;

                    // A hold on a runway that the airport's runwaysById does not contain is
                    // skipped.
                    if (!atcAI.Airport.runwaysById.TryGetValue(holdShortRwy, out RunwayDetails holdShortRwyDetails)) continue;

                    // Hold short near the threshold of the aircraft's own departure runway
                    if (!state.isLandingPhase
                        && !string.IsNullOrEmpty(state.assignedRunway)
                        && atcAI.Airport.runwaysById.TryGetValue(state.assignedRunway, out RunwayDetails assignedDepartRwy)
                        && ReferenceEquals(holdShortRwyDetails, assignedDepartRwy)
                        && IsHoldShortNearDepartureThreshold(holdShort, assignedDepartRwy, atcAI))
                    {
                        // A threshold hold that is a distinct point from the final taxi point is evaluated as a normal crossing below.
                        bool holdIsSeparateFromFinalTaxiPoint = state.finalTaxiPoint != null
                            && holdShort.TaxiPointInstanceId != Guid.Empty
                            && holdShort.TaxiPointInstanceId != state.finalTaxiPoint.InstanceId
                            && !HoldShortIsCoincidentWithFinalTaxiPoint(holdShort, state.finalTaxiPoint);

                        // This branch is reached when there is no final taxi point, when the hold
                        // has no instance id, when the ids match, or when the two points lie
                        // within 0.5 of each other.
                        if (!holdIsSeparateFromFinalTaxiPoint)
                        {
                            // Strip leading departure-threshold holds so IsDueRunwayHoldShort skips to the real lineup hold.
                            while (aircraft.TaxiReadback.runwayHoldShorts.Count > 0
                                   && IsHoldShortNearDepartureThreshold(aircraft.TaxiReadback.runwayHoldShorts[0], assignedDepartRwy, atcAI))
                            {
                                aircraft.TaxiReadback.runwayHoldShorts.RemoveAt(0);
                            }

                            // No script is issued for this aircraft on this pass. Any remaining
                            // hold is evaluated on a later call.
                            state.isWaitingRunwayHoldShort = false;

                            continue;
                        }
                    }

                    // Same assigned runway string (rare: reciprocal / idle naming) — strip leading holds if already given clearance
                    if (!state.isLandingPhase && !string.IsNullOrEmpty(state.assignedRunway)
                        && holdShort.RunwayIdentifier == state.assignedRunway
                        && aircraft.RunwayIdCrossingsIssued.Contains(holdShort.RunwayIdentifier))
                    {
                        // Each leading hold on the assigned runway that already has an issued
                        // crossing is dropped, so a runway cleared once is not asked about again.
                        while (aircraft.TaxiReadback.runwayHoldShorts.Count > 0
                            && aircraft.TaxiReadback.runwayHoldShorts[0].RunwayIdentifier == state.assignedRunway
                            && aircraft.RunwayIdCrossingsIssued.Contains(
                                aircraft.TaxiReadback.runwayHoldShorts[0].RunwayIdentifier))
                        {
                            aircraft.TaxiReadback.runwayHoldShorts.RemoveAt(0);
                        }

                        state.isWaitingRunwayHoldShort = false;

                        continue;
                    }


                    // Check if this is the player aircraft running this evaluation. Used to track how long the player has been kept waiting at a hold short
                    // and is the reason why the move and wait functionality is required
                    // We can take advantage of the fact they're not the one holding short though
                    if (aircraft.IsPlayer)
                    {
                        if (state.isWaitingRunwayCrossing)
                        {
                            // The wait time grows while the player is waiting to cross and drops
                            // back to zero as soon as it is not.
                            state.waitingRunwayCrossingTime += Time.deltaTime;
                        }
                        else
                        {
                            state.waitingRunwayCrossingTime = 0;
                        }
                    }


                    // Check if crossing is blocked for this aircraft - trigger hold if so, continue evaluation if not
                    if (aircraft.IsPlayer && !state.isWaitingRunwayCrossing)
                    {
                        // We also gotta wait for the player to get close to the hold point before bugging them with an ATC warning

                        if (holdShort.PathToRunway == null || holdShort.PathToRunway.Count == 0) continue;

                        // The player receives no hold instruction until it is within 100 m of the
                        // last point of the hold's path to the runway.
                        var queryPos = aircraft.WorldPosition.Position;

                        var crossingPos = holdShort.PathToRunway[holdShort.PathToRunway.Count - 1].point.Position;

                        if (!PositionUtilities.DistanceWithinMeters(100, queryPos, crossingPos)) continue;

                        bool blocked = atcAI.Airport.airportInstance.RunwayController.ReturnRunwayBlockedForCrossing(holdShortRwy, aircraft);

                        if (!blocked)
                        {
                            blocked = IsLuawAircraftBlockingCrossing(atcAI.Airport.airportInstance.RunwayController, holdShortRwy,
                                holdShort.HoldShortPos, aircraft);
                        }

                        bool hasRoomForCrossing = HasRoomToCrossRunway(aircraft, atcAI, holdShort);

                        // If the runway is neither blocked nor short of room, the player falls
                        // through to the clearance at the end. A clear crossing is therefore
                        // granted without any request.
                        if (blocked || !hasRoomForCrossing)
                        {
                            state.isWaitingRunwayCrossing = true;

                            Aircraft blockingAircraft = blocked
                                ? ReturnBlockingAircraft(atcAI.Airport.airportInstance.RunwayController, holdShortRwy, holdShort.HoldShortPos, aircraft)
                                : null;

                            var holdScript = new RunwayCrossingHoldShortScript(aircraft, atcAI, isProxy, holdShortRwy, blockingAircraft);
                            return (true, holdScript, aircraft);
                        }
                    }
                    else if (aircraft.IsPlayer && state.isWaitingRunwayCrossing)
                    {
                        // Check if the aircraft waiting has progressed and has a clear route
                        // and isn't doing it already

                        // Is a player aircraft that's currently waiting for crossing

                        bool blockStill = atcAI.Airport.airportInstance.RunwayController.ReturnRunwayBlockedForCrossing(holdShortRwy, aircraft);

                        // A waiting player is cleared as soon as both block checks pass and there
                        // is room. Otherwise it stays waiting and gets no new message.
                        if (!blockStill)
                        {
                            blockStill = IsLuawAircraftBlockingCrossing(atcAI.Airport.airportInstance.RunwayController, holdShortRwy,
                                holdShort.HoldShortPos, aircraft);
                        }

                        if (!blockStill)
                        {
                            bool hasRoom = HasRoomToCrossRunway(aircraft, atcAI, holdShort);

                            if (!hasRoom) continue;
                        }
                        else if (blockStill) continue;
                    }
                    // Non player, has hold short pos...
                    else if (!aircraft.IsPlayer)
                    {
                        // Non-player traffic is cleared only when it is unblocked and its stored
                        // flags show it waiting at the hold, with room to enter the runway and a
                        // runwayHoldShort set.
                        bool blockStill = atcAI.Airport.airportInstance.RunwayController.ReturnRunwayBlockedForCrossing(holdShortRwy, aircraft);

                        if (!blockStill)
                        {
                            blockStill = IsLuawAircraftBlockingCrossing(atcAI.Airport.airportInstance.RunwayController, holdShortRwy,
                                holdShort.HoldShortPos, aircraft);
                        }

                        if (blockStill || !state.isWaitingRunwayHoldShort || !state.hasRoomToEnterHoldShortRunway || state.runwayHoldShort == null)
                        {
                            continue;
                        }
                    }


                    // Clearing registers the aircraft on the runway, records the issued crossing
                    // and ends the waiting state, all before the crossing script is built.
                    atcAI.Airport.airportInstance.RunwayController.AddAircraftOnRunwayById(holdShortRwy, aircraft);
                    aircraft.AddRunwayClearanceIssued(holdShortRwyDetails.runwayIdentifier);

                    state.isWaitingRunwayCrossing = false;


                    var script = new RunwayCrossingScript(aircraft, atcAI, isProxy);
                    return (true, script, aircraft);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Offers a crossing request only to an on-ground aircraft at this airport with taxi
        /// instructions, at least one hold short and no crossing wait in progress. A takeoff
        /// clearance hides the request unless a descent instruction is also set.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (!aircraft.AircraftStateFlags.hasTaxiInstructions) return null;

            if (aircraft.AircraftStateFlags.hasTakeoffClearance
                && !aircraft.AircraftStateFlags.hasDescentInstruction) return null;

            if (aircraft.TaxiReadback == null) return null;
            if (aircraft.TaxiReadback.runwayHoldShorts.Count == 0) return null;
            if (aircraft.AircraftStateFlags.isWaitingRunwayCrossing) return null;

            // Departing outbound: the runway-threshold hold-short of the departure runway needs no crossing request.
            AircraftStateFlags state = aircraft.AircraftStateFlags;

            if (!state.isLandingPhase
                && !string.IsNullOrEmpty(state.assignedRunway)
                && atcAI.Airport.runwaysById.TryGetValue(state.assignedRunway, out RunwayDetails assignedDepartRwy)
                && IsHoldShortNearDepartureThreshold(aircraft.TaxiReadback.runwayHoldShorts[0], assignedDepartRwy, atcAI))
            {
                return null;
            }

            return new List<PlayerAction>
            {
                new WaitingToCrossRequestAction(aircraft, atcAI, commonData)
            };
        }



        /// <summary>
        /// Plans a fresh route from the current position to the aircraft's target and finds the
        /// runway's hold-short point on that route. It then asks TaxiCrossingUtilities whether
        /// there is room past it. Failing to plan the route or to find that point counts as no
        /// room, so the aircraft holds.
        /// </summary>
        bool HasRoomToCrossRunway(Aircraft aircraft, ControllerAI atcAI, RunwayHoldShort entryHoldShort)
        {
            var state = aircraft.AircraftStateFlags;
            Vector3 currentPos = aircraft.WorldPosition.Position;

            Vector3 targetPos;
            string targetRunway = string.Empty;

            bool landing = !state.isLandingPhase;

            // A gate is the target only when isLandingPhase is set and a gate is assigned.
            // Otherwise the target is the assigned runway's validated entry point or, when none is
            // set, the closest taxi point that runway's path returns.
            if (!landing && state.assignedGate != null)
            {
                targetPos = state.assignedGate.Position;
            }
            else
            {
                targetRunway = state.assignedRunway;

                if (aircraft.ValidatedRunwayEntryPoint != Vector3.zero)
                {
                    targetPos = aircraft.ValidatedRunwayEntryPoint;
                }
                else
                {
                    targetPos = atcAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(targetRunway)
                        .ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(targetRunway, currentPos);
                }
            }

            Pathing.TaxiDirection taxiDirection = landing
                ? Pathing.TaxiDirection.Incoming
                : Pathing.TaxiDirection.Outgoing;

            TaxiReadback extendedReadback = atcAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(currentPos, targetPos, targetRunway,
                new List<string>(), taxiDirection, Vector3.zero, calculateRealDistance: false, setState: false,
                withRand: false, enableAirportQueue: true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

            if (extendedReadback == null || extendedReadback.taxiPointPath.Count == 0)
            {
                return false;
            }

            Pathing.RunwayPath cameFromRwy = entryHoldShort.RunwayPathTarget;
            int exitIndex = -1;

            for (int i = 0; i < extendedReadback.taxiPointPath.Count; i++)
            {
                Pathing.TaxiPoint tp = extendedReadback.taxiPointPath[i];

                // exitIndex is the first point on the new route that is a hold short for the same
                // runway path as the entry hold. If there is no such point, the method returns
                // false.
                if (tp != null && tp.IsRunwayHoldShort && tp.RunwayHoldShortTarget == cameFromRwy)
                {
                    exitIndex = i;
                    break;
                }
            }

            if (exitIndex < 0)
            {
                return false;
            }

            // Example: a 40 m aircraft gives an exit check distance of 4.
            float exitCheckDist = aircraft.AircraftData.AircraftLengthMeters * 0.1f;
            TaxiReservationSystem reservationSystem = atcAI.Airport.airportInstance.ReservationSystem;
            bool hasRoom = TaxiCrossingUtilities.CheckExitRoomFromPath(
                extendedReadback.taxiPointPath, exitIndex, cameFromRwy,
                exitCheckDist, atcAI.Airport.runways, reservationSystem, aircraft, reserveDistance: false);

            return hasRoom;
        }

        /// <summary>
        /// Chooses which aircraft to name in a hold instruction. It first takes the runway
        /// controller's departing or landing aircraft if that aircraft is on the ground, or if the
        /// closest landing distance is 3.0 or less. Failing that, it takes a lined-up aircraft
        /// closer than 50 ft to the crossing point, and otherwise returns null.
        /// </summary>
        Aircraft ReturnBlockingAircraft(AirportRunwayController runwayController, string runwayId, Vector3 crossingPos, Aircraft excludeAircraft)
        {
            Aircraft takenOff = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, excludeAircraft);

            if (takenOff != null)
            {
                if (takenOff.AircraftData.IsOnGround)
                {
                    return takenOff;
                }
                else if (runwayController.ReturnClosestAircraftLandingDistance(runwayId, excludeAircraft) <= 3.0f)
                {
                    return takenOff;
                }
            }

            // 50 ft in metres
            const float luawCrossingPosTolerance = 15.240001f;

            foreach (var onRunway in runwayController.ReturnAllAircraftOnRunwayById(runwayId, excludeAircraft))
            {
                if (!onRunway.AircraftStateFlags.lineupAndWaitInstruction) continue;
                if (Vector3.Distance(onRunway.WorldPosition.Position, crossingPos) >= luawCrossingPosTolerance) continue;

                return onRunway;
            }

            return null;
        }

        /// <summary>
        /// Returns true for the first aircraft on the runway, other than the one asking, that has a
        /// line-up-and-wait instruction and stands closer than 15.24 to the crossing position. An
        /// aircraft exactly 15.24 away or farther does not block.
        /// </summary>
        bool IsLuawAircraftBlockingCrossing(AirportRunwayController runwayController, string runwayId, Vector3 crossingPos, Aircraft excludeAircraft)
        {
            // 50 ft in metres
            const float luawCrossingPosTolerance = 15.240001f;

            foreach (var onRunway in runwayController.ReturnAllAircraftOnRunwayById(runwayId, excludeAircraft))
            {
                if (!onRunway.AircraftStateFlags.lineupAndWaitInstruction) continue;
                if (Vector3.Distance(onRunway.WorldPosition.Position, crossingPos) >= luawCrossingPosTolerance) continue;

                return true;
            }

            return false;
        }

        /// Holds whose hold-short position sits on the departure run before the line-up point.
        public static bool IsHoldShortNearDepartureThreshold(RunwayHoldShort holdShort, RunwayDetails departureRunway, ControllerAI atcAI)
        {
            // Projects the hold position onto the axis from the runway start to its end, so
            // positions behind the start give negative distances and count as near. Example:
            // thresholdLength 2000 gives 200 m plus 10, so a hold 150 along passes and one 250
            // along does not.
            string hsRwy = holdShort.RunwayIdentifier;

            // The identifier of either direction matches, so a hold named for the reciprocal end
            // still counts.
            if (hsRwy != departureRunway.runwayIdentifier && hsRwy != departureRunway.reverseRunwayIdentifier) return false;

            Vector3 departStart = departureRunway.ReturnStartPos(atcAI.CommonData.PlayerData);
            Vector3 departEnd = departureRunway.ReturnEndPos(atcAI.CommonData.PlayerData);
            Vector3 departAxis = departEnd - departStart;
            float departTotalDist = departAxis.magnitude;

            // A zero-length runway leaves no direction to project onto, so the method returns
            // false.
            if (departTotalDist <= 0f) return false;

            Vector3 dir = departAxis / departTotalDist;
            float distAlong = Vector3.Dot(holdShort.HoldShortPos - departStart, dir);

            // thresholdLength is stored in decimetres; convert to metres before use
            float thresholdMetres = departureRunway.thresholdLength * 0.1f;
            const float extraMetresPastThreshold = 10f;
            float threshold = thresholdMetres + extraMetresPastThreshold;

            return distAlong <= threshold;
        }

        /// True when hold and vacate taxi point are the same optimiser corner (≤0.5 m).
        public static bool HoldShortIsCoincidentWithFinalTaxiPoint(RunwayHoldShort holdShort, Pathing.TaxiPoint finalTaxiPoint)
        {
            // A null final point, or a hold with no path to the runway, is never coincident.
            // Otherwise the last point of that path is compared with the final taxi point, and a
            // distance of 0.5 or less counts as the same point.
            if (finalTaxiPoint == null) return false;

            if (holdShort.PathToRunway == null || holdShort.PathToRunway.Count == 0) return false;

            const float minMeters = 0.5f;

            return Vector3.Distance(holdShort.PathToRunway[holdShort.PathToRunway.Count - 1].point.Position,
                                    finalTaxiPoint.Position) <= minMeters;
        }
    }
}
