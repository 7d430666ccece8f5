/*
 * Decides, on each controller evaluation, whether to approve, deny or warn about an IFR pushback,
 * and returns the first script it produces along with the aircraft it concerns. OnEvaluate first
 * consumes one pending pushback or startup request, then scans the controlled IFR aircraft for a
 * pushback begun without clearance, or for a denied pushback that has since become clear.
 * EvaluatePushbackClear builds a pushback arc from a taxi route to the departure runway and tests
 * it against other ground traffic, their reserved taxi paths and the taxi blockers. Approval sets
 * hasPushbackClearance and clears waitingPushbackClearance; a denial sets the reverse, and that
 * waiting flag is what lets the second scan retry the aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/Ground/Pushback Request Listener")]
    public class GroundPushbackRequestHandlerListener : AITaskBase
    {
        /// <summary>
        /// Returns (handled, script, aircraft). Each branch that builds a script returns at once,
        /// so at most one request or aircraft is acted on per call, and (false, null, null) means
        /// nothing needed saying.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Check for new pushback requests
            foreach (var request in atcAI.PendingRequests)
            {
                // A pushback request is consumed here whether it is approved or denied. After a
                // denial, waitingPushbackClearance keeps the aircraft in play for the retry loop
                // below.
                if (request is PushbackRequest)
                {
                    Aircraft aircraft = request.Aircraft;

                    // blocker is the aircraft whose position, reserved path or taxi blocker
                    // conflicts with the arc. It is null when the check passes, and is handed to
                    // the denied script.
                    var (cleared, blocker) = EvaluatePushbackClear(atcAI, aircraft);

                    if (cleared)
                    {
                        ScriptGenerator script = CreatePushbackApprovedScript(request.Aircraft, atcAI, isProxy);

                        atcAI.AnnounceAircraft(aircraft);

                        atcAI.HandleRequest(request);

                        return (true, script, aircraft);
                    }

                    var denied = new PushbackDeniedScript(request.Aircraft, atcAI, isProxy, blocker, buildingUpPushback: false);

                    // Setting waitingPushbackClearance makes the aircraft eligible for the second
                    // loop, which approves it without a new request once EvaluatePushbackClear
                    // passes. It also hides the request actions in ReturnRequestActions.
                    aircraft.AircraftStateFlags.hasPushbackClearance = false;
                    aircraft.AircraftStateFlags.waitingPushbackClearance = true;

                    atcAI.AnnounceAircraft(aircraft);

                    atcAI.HandleRequest(request);

                    return (true, denied, aircraft);
                }

                // Startup requests are granted directly and mark the pushback as cleared.
                if (request is IFRStartupRequest)
                {
                    Aircraft aircraft = request.Aircraft;

                    // A startup request gets no conflict check and is approved outright.
                    var startupPlantScript = new StartupApprovedScript(request.Aircraft, atcAI, isProxy, buildingUpPushback: false);

                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);

                    // Mirror the post-pushback state so the AI does not re-run this gate on a later frame.
                    aircraft.AircraftStateFlags.hasPushbackClearance = true;
                    aircraft.AircraftStateFlags.waitingPushbackClearance = false;

                    return (true, startupPlantScript, aircraft);
                }
            }

            // Check aircraft already waiting for pushback clearance, or aircraft without clearance who are pushing back
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];
                // The wrongful-pushback test applies only to a non-GA player aircraft that is on
                // the ground, not landing, has no taxi, takeoff or pushback clearance, has its
                // engines running and is moving faster than 3 knots. For example, 4 kt with no
                // clearance issues the warning, but exactly 3 kt does not.
                AircraftStateFlags state = aircraft.AircraftStateFlags;

                // Check for wrongful pushback on player aircraft
                if (aircraft.IsPlayer
                    && !aircraft.AircraftPerformanceData.isGA
                    && !state.hasTaxiInstructions
                    && !state.hasTakeoffClearance
                    && aircraft.AircraftData.IsOnGround
                    && !state.isLandingPhase
                    && !state.hasPushbackClearance
                    && !state.wrongfulPushbackWarning
                    && aircraft.AircraftData.GroundSpeedKnots > 3
                    && atcAI.CommonData.PlayerData.areEnginesRunning)
                {
                    var pushbackWarning = new AircraftPushbackWithoutPermissionScript(aircraft, atcAI, isProxy);
                    // wrongfulPushbackWarning is part of the condition above, so the warning is
                    // not repeated on later evaluations while the flag stays set.
                    state.wrongfulPushbackWarning = true;
                    return (true, pushbackWarning, aircraft);
                }

                // Check for pending pushback clearance requests
                if (atcAI.ReturnAircraftCanBeHandled(aircraft)
                    && state.waitingPushbackClearance)
                {
                    // Only aircraft denied earlier reach this retry, because their request was
                    // consumed at the denial. The blocker is ignored here, so an aircraft that is
                    // still blocked simply keeps waiting with no new message.
                    var (cleared, _) = EvaluatePushbackClear(atcAI, aircraft);
                    if (cleared)
                    {
                        ScriptGenerator script = CreatePushbackApprovedScript(aircraft, atcAI, isProxy);

                        return (true, script, aircraft);
                    }
                }
            }

            return (false, null, null);
        }





        /// <summary>
        /// Offers the pushback and startup actions only to an on-ground aircraft at this airport
        /// that has no descent instruction, taxi instructions or pushback clearance, is not already
        /// waiting, and is not held for release. Otherwise it returns null rather than an empty
        /// list.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (aircraft.AircraftStateFlags.hasTaxiInstructions) return null;
            if (aircraft.AircraftStateFlags.hasPushbackClearance) return null;
            if (aircraft.AircraftStateFlags.waitingPushbackClearance) return null;
            if (aircraft.FlightPlan.holdForRelease) return null;

            return new List<PlayerAction>
            {
                new PushbackRequestAction(aircraft, commonData),
                new StartupRequestAction(aircraft, commonData),
            };
        }





        /// <summary>
        /// Builds the approval script and moves the aircraft into the cleared state. For the player
        /// it also prepares the outgoing path, registers the pushback arc as taxi blockers and may
        /// start the external pushback flow. Every caller in OnEvaluate reaches it only after
        /// EvaluatePushbackClear has passed.
        /// </summary>
        ScriptGenerator CreatePushbackApprovedScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            if (aircraft.IsPlayer)
            {
                string departureRwy = aircraft.FlightPlan.planDepartRunway;

                // Preparing the outgoing path needs both a planned departure runway and an
                // airport. Without them the step is skipped and the approval still goes ahead.
                if (!string.IsNullOrEmpty(departureRwy) && atcAI.Airport != null)
                {
                    atcAI.Airport.airportInstance.Pathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition, departureRwy, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                }
            }

            var script = new PushbackApprovedScript(aircraft, atcAI, isProxy, buildingUpPushback: false);

            // These two flags take the aircraft out of the retry loop in OnEvaluate and out of
            // ReturnRequestActions.
            aircraft.AircraftStateFlags.hasPushbackClearance = true;
            aircraft.AircraftStateFlags.waitingPushbackClearance = false;

            // Register the player's pushback arc as taxi blockers so other traffic holds clear of it.
            if (aircraft.IsPlayer
                && atcAI.Airport?.airportInstance != null)
            {
                var apt = atcAI.Airport.airportInstance;
                var calc = apt.Pathing.PathCalculator;
                string rwy = aircraft.FlightPlan.planDepartRunway;
                Vector3 from = aircraft.WorldPosition.Position;
                // Route towards the validated runway entry point, or the closest runway taxi point if none is set.
                Vector3 destination = aircraft.ValidatedRunwayEntryPoint != Vector3.zero
                    ? aircraft.ValidatedRunwayEntryPoint
                    : apt.Pathing.ReturnRunwayPathById(rwy).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(rwy, from);
                // Repeats the route and arc computation of EvaluatePushbackClear with the same
                // arguments, so the blockers follow the kind of arc that was checked.
                var pushReadback = calc.ReturnTaxiReadback(
                    from, destination, rwy,
                    new List<string>(), Pathing.TaxiDirection.Outgoing,
                    Vector3.zero,
                    calculateRealDistance: true, setState: false, withRand: true,
                    enableAirportQueue: true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

                if (pushReadback != null)
                {
                    var arc = calc.CalculatePushbackPath(pushReadback.taxiPointPath, aircraft);
                    if (arc != null)
                    {
                        // Each arc point becomes a blocker owned by this aircraft, with 4 passed
                        // as the final argument. If either the readback or the arc is null,
                        // nothing is registered and the clearance still stands.
                        foreach (var p in arc)
                            apt.TaxiManager.AddTaxiBlocker(aircraft, p, false, 4f);
                    }
                }
            }

            // The external pushback flow starts only for the player, and only when the departure
            // setting on CommonData is enabled.
            if (aircraft.CommonData.GsxDepartureSetting.Value && aircraft.IsPlayer)
            {
                Singleton<GSX>.main.ExecutePushbackFlow();
            }

            return script;
        }




        /* 
            * Evaluates whether an outgoing aircraft can safely pushback without colliding
            * with any existing ground traffic
        */
        /// Returns (cleared, blocker) where blocker is the aircraft blocking the pushback, if any.
        (bool, Aircraft) EvaluatePushbackClear(ControllerAI atcAI, Aircraft queryAircraft)
        {
            // A missing airport, airport instance, route or arc each counts as clear. In those
            // cases the check passes without any geometry being tested.
            var airport = atcAI.Airport;

            if (airport == null)
            {
                return (true, null);
            }

            var airportInstance = airport.airportInstance;

            if (airportInstance == null)
            {
                return (true, null);
            }

            Pathing.TaxiPathCalculator pathCalculator = airportInstance.Pathing.PathCalculator;
            string departRunway = queryAircraft.FlightPlan.planDepartRunway;
            Vector3 worldPos = queryAircraft.WorldPosition.Position;

            Vector3 runwayEntryPoint;

            // A validated runway entry point is preferred, and the zero vector means none is set.
            // In that case the runway path's closest taxi point for the aircraft's position is
            // used instead.
            if (queryAircraft.ValidatedRunwayEntryPoint != Vector3.zero)
            {
                runwayEntryPoint = queryAircraft.ValidatedRunwayEntryPoint;
            }
            else
            {
                runwayEntryPoint = airport.airportInstance.Pathing.ReturnRunwayPathById(departRunway)
                    .ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(departRunway, worldPos);
            }

            TaxiReadback readback = pathCalculator.ReturnTaxiReadback(
                worldPos,
                runwayEntryPoint,
                departRunway,
                new List<string>(),
                Pathing.TaxiDirection.Outgoing,
                Vector3.zero,
                calculateRealDistance: true,
                setState: false,
                withRand: true,
                enableAirportQueue: true,
                Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

            if (readback == null)
            {
                return (true, null);
            }

            List<WorldPosition> pushbackPath = pathCalculator.CalculatePushbackPath(readback.taxiPointPath, queryAircraft);

            if (pushbackPath == null)
            {
                return (true, null);
            }

            // Only the positions are kept, because every later test measures distances between
            // Vector3 values.
            var pushPts = new List<UnityEngine.Vector3>(pushbackPath.Count);

            for (int i = 0; i < pushbackPath.Count; i++)
            {
                pushPts.Add(pushbackPath[i].Position);
            }

            var reservationSystem = airportInstance.ReservationSystem;

            foreach (Aircraft other in airportInstance.AircraftAtAirport)
            {
                // Parked aircraft are ignored. So is any aircraft that is not taxiing, not landing
                // and not cleared to push, which means stationary traffic cannot block the arc.
                if (other == queryAircraft) continue;
                if (other.AircraftData.IsParked) continue;

                bool hasTaxi = other.AircraftStateFlags.hasTaxiInstructions;
                bool relevant = hasTaxi || other.AircraftStateFlags.isLandingPhase || other.AircraftStateFlags.hasPushbackClearance;

                if (!relevant) continue;

                // A taxiing aircraft with a non-empty reservation is judged only by whether its
                // reserved route reaches the arc in time, and is skipped if it does not. Without a
                // reservation it falls back to the same 8-unit proximity test used for landing or
                // pushing traffic.
                if (hasTaxi)
                {
                    List<Pathing.TaxiPoint> reservedPath = reservationSystem != null
                        ? reservationSystem.ReturnReservationPath(other)
                        : null;

                    if (reservedPath != null && reservedPath.Count > 0)
                    {
                        if (ReservedPathConflictsWithPushArc(
                                other,
                                reservedPath,
                                pushPts,
                                conflictRadius: 8f,
                                windowSeconds: 60f))
                        {
                            return (false, other);
                        }

                        continue;
                    }

                    float proximityCheck = 8f;

                    foreach (UnityEngine.Vector3 pushPt in pushPts)
                    {
                        if (UnityEngine.Vector3.Distance(other.transform.position, pushPt) <= proximityCheck)
                            return (false, other);
                    }
                }
                else
                {
                    // Landing or pushback-cleared traffic blocks if its current position is within
                    // 8 units of any arc sample. Where that traffic is heading is not considered.
                    float proximityCheck = 8f;

                    foreach (UnityEngine.Vector3 pushPt in pushPts)
                    {
                        if (UnityEngine.Vector3.Distance(other.transform.position, pushPt) <= proximityCheck)
                            return (false, other);
                    }
                }
            }

            // Check every pushback sample, plus interpolated points between them, against the taxi blockers.
            float pushSampleMeters = 2f;

            for (int i = 0; i < pushPts.Count; i++)
            {
                Vector3 p = pushPts[i];

                var (collision, blocker) = airportInstance.TaxiManager.DetectCollision(queryAircraft, p);

                // The owner of the first blocker hit is returned. All traffic checks above run
                // before any blocker check.
                if (collision)
                    return (false, blocker.blockingAircraft);

                if (i + 1 < pushPts.Count)
                {
                    Vector3 next = pushPts[i + 1];
                    // Samples 5 units apart give CeilToInt(2.5) = 3 segments, so extra checks run
                    // at t = 1/3 and 2/3, about 1.67 and 3.33 along. Samples 2 units or less apart
                    // give a single segment and no extra points.
                    int extraSegments = Mathf.CeilToInt(Vector3.Distance(p, next) / pushSampleMeters);

                    for (int s = 1; s < extraSegments; s++)
                    {
                        float t = (float)s / extraSegments;
                        Vector3 interp = Vector3.Lerp(p, next, t);

                        var (stepCollision, stepBlocker) = airportInstance.TaxiManager.DetectCollision(queryAircraft, interp);

                        if (stepCollision)
                            return (false, stepBlocker.blockingAircraft);
                    }
                }
            }

            return (true, null);
        }

        // Projects each pushback sample onto the reserved path, then compares the distance along
        // that path with how far the other aircraft travels within the time window.
        static bool ReservedPathConflictsWithPushArc(
            Aircraft aircraft,
            List<Pathing.TaxiPoint> path,
            List<Vector3> pushPts,
            float conflictRadius,
            float windowSeconds)
        {
            // bestEta is the shortest distance along the path, in Unity units from the aircraft's
            // current position, at which the path comes within conflictRadius of any arc sample.
            float bestEta = float.MaxValue;
            bool found = false;
            Vector3 cur = aircraft.transform.position;
            // runnerS is the path length covered up to cur. Since cur starts at the aircraft, the
            // first segment runs from the aircraft to the first reserved point.
            float runnerS = 0f;

            for (int k = 0; k < path.Count; k++)
            {
                // A null point is skipped without advancing cur, so the next segment spans the
                // gap.
                if (path[k] == null) continue;

                Vector3 to = path[k].Position;
                float seg = Vector3.Distance(cur, to);

                for (int pi = 0; pi < pushPts.Count; pi++)
                {
                    if (DistancePointToSegment(pushPts[pi], cur, to, out float t) > conflictRadius)
                        continue;

                    // Example: with 20 units already covered, a 10-unit segment and a sample
                    // closest at t = 0.4 give runnerHit = 24.
                    float runnerHit = runnerS + seg * t;
                    if (runnerHit < bestEta)
                    {
                        bestEta = runnerHit;
                        found = true;
                    }
                }

                runnerS += seg;
                cur = to;
            }

            if (!found)
                return false;

            // A hit within conflictRadius of path distance counts as a conflict, even when the
            // aircraft is stopped.
            if (bestEta <= conflictRadius)
                return true;

            // Knots times 0.5144 gives metres per second; the further 0.1 turns that into Unity units
            // (10 m each), the units of bestEta, so 20 kt is about 1.03 units/s and 60 s covers about 617 m.
            float myMs = aircraft.AircraftData.GroundSpeedKnots * 0.5144f * 0.1f;
            // At about 0.19 kt or less, a farther hit is treated as never reached, so there is no
            // conflict.
            if (myMs <= 0.01f)
                return false;

            // Example: bestEta 24 at 20 kt (about 1.03 units/s) is reached in about 23 s. That is
            // within the 60 s window, so the pushback is denied.
            return bestEta / myMs <= windowSeconds;
        }



        /// <summary>
        /// Returns the distance from point to segment ab, and t is the clamped fraction along ab of
        /// the closest point. Example: a = (0,0,0), b = (10,0,0) and point (4,3,0) give t = 0.4 and
        /// distance 3. Point (15,2,0) clamps to t = 1, giving distance √29 ≈ 5.39. A segment
        /// shorter than about 0.001 is treated as the single point a.
        /// </summary>
        static float DistancePointToSegment(Vector3 point, Vector3 a, Vector3 b, out float t)
        {
            Vector3 ab = b - a;
            float lengthSq = ab.sqrMagnitude;

            if (lengthSq < 1e-6f)
            {
                t = 0f;
                return Vector3.Distance(point, a);
            }

            t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSq);
            Vector3 closest = a + ab * t;
            return Vector3.Distance(point, closest);
        }

    }
}
