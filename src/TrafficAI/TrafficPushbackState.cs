/*
 * Plans a departing aircraft's route from the gate to its departure runway, turns that route into
 * a pushback spline, and then hands control to four substates that share this object as their
 * context. OnEnter first walks from the gate to a junction, then looks for a taxi route to a
 * runway entry point in a fixed order: the cached validated point, then every entry point ranked
 * by cost up to the final hold-short node, then two terminus fallbacks used only when the runway
 * offers no entry points. Any failure sets hasNoTaxiPath and sends the aircraft back to Parked.
 * ConcludePushbackSubstate ends pushback by switching to the Taxi flight state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Debugging.Performance;
using Pathing;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// State for pushback of aircraft using a push back car.
    /// </summary>
    public class TrafficPushbackState : StateMachineStateBase
    {
        /// <summary>
        /// The flight state of the aircraft.
        /// </summary>
        public override FlightState FlightState { get; protected set; } = FlightState.Pushback;
        
        private TrafficSplineController splineController => logicController.SplineController;
        
        /// <summary>
        /// These three values change only through the public setters below; substates receive this
        /// object in their constructors to use them, and OnEnter does not reset them, so values
        /// from an earlier pushback stay until overwritten.
        /// </summary>
        public int StartEngineIndex { get; private set; }
        public float StartPushbackTime { get; private set; }
        public bool StartPushbackFlag { get; private set; }
        
        /// <summary>
        /// Assigned only after OnEnter has generated the pushback spline, so PushbackPositions must
        /// be read after that point.
        /// </summary>
        private List<WorldPosition> pushbackPositions;
        
        /// <summary>
        /// AsReadOnly wraps the list rather than copying it, so callers see the current contents
        /// but cannot change them.
        /// </summary>
        public ReadOnlyCollection<WorldPosition> PushbackPositions => pushbackPositions.AsReadOnly();

        /// <summary>
        /// Initializes a new instance of the <see cref="TrafficPushbackState"/> class.
        /// </summary>
        /// <param name="logicController">The flight logic.</param>
        public TrafficPushbackState(TrafficLogicController logicController) : base(logicController)
        {
            // The substates are built once per state object; each gets this state both as its
            // parent state machine and as the pushback state whose shared values it reads or sets.
            subStates.Add(new RequestPushbackState(this, logicController, this));
            subStates.Add(new WaitPushbackInstructionState(this, logicController, this));
            subStates.Add(new RequestWaitTugState(this, logicController, this));
            subStates.Add(new DoPushbackState(this, logicController, this));

        }

        public void SetStateEngineIndex(int index)
        {
            StartEngineIndex = index;
        }

        public void SetPushbackTime(float time)
        {
            StartPushbackTime = time;
        }

        public void SetStartPushbackFlag(bool flag)
        {
            StartPushbackFlag = flag;
        }

        public void ConcludePushbackSubstate()
        {
            logicController.PushFlightState(FlightState.Taxi);
        }

        /// <summary>
        /// The steps run in this order because each needs the previous result: runway check, gate
        /// walk, entry point search, caching, path joining, spline generation, and only then the
        /// first substate.
        /// </summary>
        public override void OnEnter()
        {
            string departRunway = aircraft.FlightPlan.planDepartRunway;

            // A flight plan naming a runway this airport lacks cannot be pathed, so the aircraft
            // is flagged and parked before any pathing work runs.
            if (!CurrentAirport.runwaysById.ContainsKey(departRunway))
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"{name} is trying to create path to runway {departRunway} that does not exist at airport {CurrentAirport.icaoId}.");
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            TaxiPathCalculator pathCalculator = CurrentAirport.airportInstance.Pathing.PathCalculator;
            Vector3 acPos = aircraft.WorldPosition.Position;
            // The runway path supplies the entry points and both terminus fallbacks below, and it
            // is also where entry points that yield no usable route are removed.
            RunwayPath runwayPath = CurrentAirport.airportInstance.Pathing.ReturnRunwayPathById(departRunway);

            // Walk gate to junction first
            List<TaxiPoint> gateWalk = pathCalculator.WalkGateToJunction(acPos, 50);
            // Get last position from walk path, or current position if walk failed
            Vector3 pushbackStart = gateWalk != null && gateWalk.Count >= 2 ? gateWalk.Last().Position : acPos;

            // Try cached entry point first for performance
            TaxiReadback taxiReadback = null;
            bool foundValidPath = false;
            // Stays Vector3.zero unless some search succeeds; that zero is later stored as the
            // cached point, which the check below treats as no cache.
            Vector3 chosenEntryPoint = Vector3.zero;

            Vector3 cachedEntryPoint = aircraft.ValidatedRunwayEntryPoint;
            // A cached point is tried alone first, so one path search replaces the search over
            // every entry point.
            if (cachedEntryPoint != Vector3.zero)
            {
                taxiReadback = pathCalculator.ReturnTaxiReadback(
                    pushbackStart,
                    cachedEntryPoint,
                    departRunway,
                    aircraft.RunwayIdCrossingsIssued.ToList(),
                    TaxiDirection.Outgoing,
                    Vector3.zero,
                    false,
                    false,
                    true,
                    true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                    false);

                // A cached point only needs a non-empty path here; the full evaluation below
                // additionally requires a hold-short on the target runway.
                if (taxiReadback != null && taxiReadback.taxiPointPath.Count > 0)
                {
                    foundValidPath = true;
                    chosenEntryPoint = cachedEntryPoint;
                }
                else
                {
                    EventLogger.Log($"[Pushback] {name} rwy={departRunway} cached entry point - no path found, re-evaluating");
                }
            }

            // If cached point failed or doesn't exist, evaluate all entry points
            if (!foundValidPath)
            {
                // Entry points are looked up from the aircraft's own position, while each route
                // search starts from the end of the gate walk.
                List<Vector3> availableEntryPoints = runwayPath.ReturnAllTaxiEntryPoints(departRunway, acPos);
                // Tracks the cheapest candidate; bestReadback stays null if no entry point yields
                // a route with a hold-short.
                float bestPathCost = float.MaxValue;
                TaxiReadback bestReadback = null;
                Vector3 bestEntryPoint = Vector3.zero;

                // EntryPointsWithInverses are already sorted by distance to current pos, in ReturnAllTaxiEntryPoints
                for (int i = 0; i < availableEntryPoints.Count; i++)
                {
                    Vector3 entryPoint = availableEntryPoints[i];
                    // Every candidate is searched with the same options as the cached attempt, so
                    // costs are comparable across entry points.
                    TaxiReadback result = pathCalculator.ReturnTaxiReadback(
                        pushbackStart,
                        entryPoint,
                        departRunway,
                        aircraft.RunwayIdCrossingsIssued.ToList(),
                        TaxiDirection.Outgoing,
                        Vector3.zero,
                        false,
                        false,
                        true,
                        true,
                        TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                        false);

                    // Only consider paths with hold short markers
                    if (result != null && result.targetRunwayHasHoldShort)
                    {
                        // Calculate total path cost (g-cost at the final hold short node).
                        TaxiPoint node = result.ReturnFinalHoldShortInPath(departRunway);
                        // Ranks routes by the cost to reach the last hold-short rather than the
                        // whole path. For example, if the hold-short node sits at index 7 and
                        // pathNodeGCosts has 10 entries, the cost is pathNodeGCosts[7]; if the
                        // node is missing (index -1) or lies past the cost list, the full pathCost
                        // is used.
                        int nodeIndex = node != null ? result.taxiPointPath.IndexOf(node) : -1;
                        float pathCost = (nodeIndex >= 0 && nodeIndex < result.pathNodeGCosts.Count)
                            ? result.pathNodeGCosts[nodeIndex]
                            : result.pathCost;

                        // Strict comparison keeps the earlier entry point on a tie.
                        if (pathCost < bestPathCost)
                        {
                            bestPathCost = pathCost;
                            bestReadback = result;
                            bestEntryPoint = entryPoint;
                        }
                    }
                    else
                    {
                        // Remove invalid entry points from future consideration
                        runwayPath.RemoveInvalidEntryPoint(departRunway, entryPoint);
                    }
                }

                // Accept if we found a valid route
                if (bestReadback != null)
                {
                    // The cheapest route wins, and its entry point is what gets cached below.
                    taxiReadback = bestReadback;
                    foundValidPath = true;
                    chosenEntryPoint = bestEntryPoint;
                    EventLogger.Log($"[Pushback] {name} rwy={departRunway} fallback eval cost={bestPathCost:F0}");
                }

                // Fallback 1: actual runway terminus within extended threshold boundary (handles disconnected smoothed runways)
                if (!foundValidPath && availableEntryPoints.Count == 0)
                {
                    // Both fallbacks run only when the runway returned no entry points at all; if
                    // entry points existed but none gave a hold-short route, the search ends here
                    // as a failure.
                    Vector3 terminus = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(departRunway, acPos);
                    taxiReadback = pathCalculator.ReturnTaxiReadback(
                        pushbackStart,
                        terminus,
                        departRunway,
                        aircraft.RunwayIdCrossingsIssued.ToList(),
                        TaxiDirection.Outgoing,
                        Vector3.zero,
                        false,
                        false,
                        true,
                        true,
                        TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                        false);
                    // As in the main search, a fallback route counts only if it reaches a
                    // hold-short on the target runway.
                    foundValidPath = taxiReadback != null && taxiReadback.targetRunwayHasHoldShort;
                    if (foundValidPath) chosenEntryPoint = terminus;
                    EventLogger.Log($"[Pushback] {name} rwy={departRunway} FALLBACK (no entry points) hasHoldShort={foundValidPath}");
                }

                // Fallback 2: unrestricted geometric runway terminus matching ImprovedPathGenerator's base fallback,
                // using the shared point closer to the aircraft to curb sibling-taxiway pushback far into the runway.
                if (!foundValidPath && availableEntryPoints.Count == 0)
                {
                    Vector3 extendedTerminus = runwayPath.ReturnClosestOnRunwayPointToThreshold(departRunway);
                    // Vector3.zero from the lookup means there is no such point, so this second
                    // fallback is skipped.
                    if (extendedTerminus != Vector3.zero)
                    {
                        taxiReadback = pathCalculator.ReturnTaxiReadback(
                            pushbackStart,
                            extendedTerminus,
                            departRunway,
                            aircraft.RunwayIdCrossingsIssued.ToList(),
                            TaxiDirection.Outgoing,
                            Vector3.zero,
                            false,
                            false,
                            true,
                            true,
                            TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                            false);
                        foundValidPath = taxiReadback != null && taxiReadback.targetRunwayHasHoldShort;
                        if (foundValidPath) chosenEntryPoint = extendedTerminus;
                        EventLogger.Log($"[Pushback] {name} rwy={departRunway} SECONDARY FALLBACK (interior terminus) hasHoldShort={foundValidPath}");
                    }
                }
            }

            // Cache the successful entry point
            aircraft.SetValidatedRunwayEntryPoint(chosenEntryPoint);
            // The cache was just overwritten with chosenEntryPoint, which is still Vector3.zero on
            // failure, so the next attempt skips the cached point and runs the full evaluation.
            if (!foundValidPath)
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"[Pushback] {name} rwy={departRunway} FAILED - no valid path");
                logicController.PushFlightState(FlightState.Parked);
                return;
            }
            
            // Combine gate walk path with taxi readback path
            // Walk path goes gate → junction, taxi readback goes junction → runway
            List<TaxiPoint> taxiWalkPath;
            // The readback starts at pushbackStart, the gate walk's last position, so its first
            // point is dropped to avoid a duplicate. For example, a 4 point gate walk and a 6
            // point readback join into 9 points. With no usable gate walk, the readback path is
            // copied as it is.
            if (gateWalk != null && gateWalk.Count >= 2)
            {
                taxiWalkPath = new List<TaxiPoint>(gateWalk);
                // Skip the first point of taxi readback since it connects with gateWalk's last point
                List<TaxiPoint> readbackPath = taxiReadback.taxiPointPath;
                for (int i = 1; i < readbackPath.Count; i++)
                {
                    taxiWalkPath.Add(readbackPath[i]);
                }
            }
            else
            {
                taxiWalkPath = taxiReadback.taxiPointPath.ToList();
            }

            // Routes with fewer than three points are rejected before spline generation is tried.
            if (taxiWalkPath.Count < 3)
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"[Pushback] {name} rwy={departRunway} FAILED - taxi path too short ({taxiWalkPath.Count} points)");
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            // Create an array of points where aircraft needs to pushback
            (bool success, List<WorldPosition> resultData) = splineController.GeneratePushbackSpline(taxiWalkPath);
            
            // A failed spline parks the aircraft just like a failed route, and pushbackPositions
            // stays unassigned.
            if (!success)
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"{name} failed to generate pushback spline.");
                logicController.PushFlightState(FlightState.Parked);
                return;
            }
            
            // Save pushback points for waypoint creation later
            pushbackPositions = resultData;
            
            // The injector call comes only after every check has passed, so aircraft sent back to
            // Parked above never enter the pushback state in the injector.
            aircraft.AircraftData.TrafficInjector.AircraftToPushbackState(aircraft);
            
            // Push substate
            PushSubstate<RequestPushbackState>();
        }

        /// <summary>
        /// Nothing runs until a substate is pushed, for example when OnEnter returned early and
        /// sent the aircraft back to Parked.
        /// </summary>
        public override void OnTick()
        {
            if (currentSubstate == null)
            {
                return;
            }
            using (InjectionTelemetry.MarkerSubstateOnTick.Auto())
            {
                currentSubstate.OnTick();
            }
        }

        /// <summary>
        /// The spline is destroyed on every exit, whether or not pushback finished.
        /// </summary>
        public override void OnExit()
        {
            splineController.DestroySpline();
            // trigger single control check for this aircraft
            if (aircraft.AircraftData.InSim)
            {
                // Runs only for aircraft present in the sim, since the control check is addressed
                // by sim object id.
                aircraft.AircraftData.TrafficInjector.TriggerControlCheck(aircraft.AircraftData.SimObjectId);
            }
        }
    }
}
