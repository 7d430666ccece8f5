/*
 * Each tick, TaxiState decides whether the aircraft must hold, passes that decision and a speed
 * factor to the spline controller, then advances along the taxi node list and hands off to takeoff
 * or parking when the path runs out. Hold reasons are checked in a fixed order: frozen blockers,
 * nearby aircraft ahead, runway hold shorts, and reservation contention at shared hold points.
 * Later checks can only add a hold, except the overlap recovery, which can lift one. Timers on the
 * accumulated waiting time (15, 120, 300 and 600 s) break long holds and circular waits between
 * two aircraft. Hold state is shared through each aircraft's state flags, so instances of this
 * state read each other's hold target and blocker fields.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Taxi State moves the traffic AI along its taxi path. It holds the aircraft for
    /// blockers, other taxiing aircraft and runway hold shorts, and hands the aircraft
    /// over to takeoff or parking once the end of the path is reached.
    /// </summary>
    public class TaxiState : TrafficLogicStateBase
    {
        /// <summary>
        /// Resolved from the current airport on every access, so CurrentAirport and its airport
        /// instance must be set whenever it is used.
        /// </summary>
        private AirportTaxiManager TaxiManager
        {
            get { return CurrentAirport.airportInstance.TaxiManager; }
        }

        private AircraftVelocityController TaxiLocomotion
        {
            get { return logicController.VelocityController; }
        }

        /// <summary>
        /// Live node list owned by the spline controller. This state removes passed nodes from its
        /// front, so index 0 is the node last passed and index 1 the node being driven toward.
        /// </summary>
        private List<TaxiPoint> TaxiPath
        {
            get { return logicController.SplineController.TaxiPath; }
        }

        /// <summary>
        /// Returns the list of RunwayHoldShort entries for crossing requests.
        /// The RunwayPath embedded in each entry is accessed via .RunwayPathTarget.
        /// </summary>
        private List<RunwayHoldShort> RunwayHoldShorts
        {
            get { return logicController.SplineController.RunwayHoldShorts; }
        }

        /// <summary>
        /// Records which path nodes this aircraft still claims. It is re-sent the remaining path
        /// every time a node is removed from TaxiPath.
        /// </summary>
        private TaxiReservationSystem ReservationSystem
        {
            get { return logicController.SplineController.ReservationSystem; }
        }

        private TrafficSplineController SplineController
        {
            get { return logicController.SplineController; }
        }

        /// <summary>
        /// Owning state machine, used to push the tower switch and departure queue substates.
        /// </summary>
        private IStateMachine parentStateMachine;
        /// <summary>
        /// Shared taxi state that records whether this aircraft still has its own taxi blockers and
        /// whether it has been cleared to taxi onto its runway.
        /// </summary>
        private TrafficTaxiState trafficTaxiState;

        public TaxiState(IStateMachine parentStateMachine, TrafficLogicController logicController,
            TrafficTaxiState trafficTaxiState)
            : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficTaxiState = trafficTaxiState;
        }

        /// <summary>
        /// Distance from the front wheel to a runway hold short node within which the aircraft
        /// counts as arrived at it.
        /// </summary>
        float HoldDistanceRunway = 5;

        /// <summary>
        /// Incremented by two for every advanced node and not reset in this class, so it is already
        /// positive when the removal check in the advance loop runs.
        /// </summary>
        int totalPathCount = 0;

        // Reservation swaps: time after which another swap attempt is allowed while waiting
        private const float swapWaitTimeMax = 5f;
        /// <summary>
        /// Time.time of the last swap attempt, compared against swapWaitTimeMax to allow a retry.
        /// </summary>
        private float swapWaitTimer = 0f;
        /// <summary>
        /// Set when a long wait or a circular hold is broken. While set, reservation contention
        /// holds only for a tail inside the nose area and tries no swap. Cleared on any tick where
        /// no contention hold point is in play.
        /// </summary>
        private bool reservationForceReleased = false; // Track if we've already force-released once
        /// <summary>
        /// Limits reservation swaps to one attempt per wait, unless the aircraft is ready for
        /// departure, in which case it tries every tick.
        /// </summary>
        private bool triedSwapReservations = false;

        /// <summary>
        /// Segment end from the previous tick's advance loop. The runway hold short checks read it
        /// before this tick's advance, so they act on the node the aircraft was last heading for.
        /// </summary>
        private TaxiPoint currentPoint;
        /// <summary>
        /// Segment start used to measure progress along the current leg.
        /// </summary>
        private TaxiPoint lastPoint;

        // Blocker detected ahead and the position it was detected at.
        private AirportTaxiManager.TaxiBlocker waitingForBlocker = null;
        /// <summary>
        /// Detection point frozen when a blocker was found. Later ticks test only that blocker
        /// against this point, so a moving look-ahead neither re-triggers nor loses it.
        /// </summary>
        private WorldPosition waitingForBlockerPos = null;

        // Position on entering the state. Our own taxi blockers are cleared once the
        // aircraft has moved BlockerClearDistance away from it.
        private WorldPosition blockerClearOrigin = null;
        private const float BlockerClearDistance = 5f;

        public override void OnEnter()
        {
            // Each entry into the state resets the origin, so this aircraft's own blockers are
            // cleared only after it has moved BlockerClearDistance from where it entered.
            blockerClearOrigin = new WorldPosition(aircraft.transform.position, logicController.CommonData.PlayerData);
        }

        public override void OnTick()
        {
            // Read once per tick. The hold target and wait time written through it are what the
            // other aircraft's TaxiState reads in its circular hold checks.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // Check for blocked aircraft removal every 5 minutes after first warning at 5 minutes
            // Skip for runway normal flow hold (legitimate long wait)
            bool isNormalFlow = flags.isReadyForDeparture && SplineController.TaxiToRunway
                || flags.isWaitingRunwayHoldShort;

            // The removal action fires once per 300 s boundary crossed. Example: with waiting time
            // 600.01 and a 0.02 s frame, the current interval is 2 and the previous 1, so the
            // action is called; following frames both give 2 and nothing fires again until 900 s.
            if (flags.waitingForTaxiAircraftTime > 300f && !isNormalFlow)
            {
                int currentInterval = Mathf.FloorToInt(flags.waitingForTaxiAircraftTime / 300f);
                // Subtracting this frame's delta relies on the waiting time growing by
                // Time.deltaTime on each held tick, as it does near the end of OnTick.
                int prevInterval = Mathf.FloorToInt((flags.waitingForTaxiAircraftTime - Time.deltaTime) / 300f);
                if (currentInterval > prevInterval)
                {
                    aircraft.AircraftData.TrafficManager
                        .ActionBlockedAircraftRemoval(aircraft);
                    flags.hasIssuedBlockedTaxiWarning = true;
                }
            }
            else if (flags.waitingForTaxiAircraftTime == 0f && flags.hasIssuedBlockedTaxiWarning)
            {
                // The warning flag resets only once the waiting time is exactly zero, which
                // happens on a tick where the hold was cleared.
                flags.hasIssuedBlockedTaxiWarning = false;
            }

            // Deadlock prevention: release the wait once after 600s
            // Use reservationForceReleased flag to prevent infinite loops - only release once
            if (!reservationForceReleased && flags.waitingForTaxiAircraftTime > 600f && !isNormalFlow)
            {
                reservationForceReleased = true; // Mark as released to prevent loop
                // Dropping the hold target and zeroing the time lets the rest of this tick run
                // from a fresh wait, and the force-release flag weakens reservation contention
                // until no hold point is in play.
                flags.isWaitingForTaxiAircraft = false;
                flags.holdingForTaxiAircraft = null;
                Flags.waitingForTaxiAircraftTime = 0f;
            }

            // Head-on conflict resolution: if the aircraft we are holding for is also
            // holding for us (circular hold), one of them gives way.
            // Timer is 120s during a normal flow hold, 15s otherwise.
            float conflictTimerThreshold = isNormalFlow ? 120f : 15f;
            if (flags.waitingForTaxiAircraftTime > conflictTimerThreshold && flags.holdingForTaxiAircraft != null)
            {
                Aircraft holder = flags.holdingForTaxiAircraft;
                AircraftStateFlags holderFlags = holder != null ? holder.AircraftStateFlags : null;
                // Acts only when each aircraft names the other as its hold target; a one-way hold
                // is left for the longer timers.
                if (holder != null && holderFlags != null && holderFlags.holdingForTaxiAircraft == aircraft)
                {
                    bool iMustGiveWay = false;
                    AirportRunwayController runwayController = CurrentAirport?.airportInstance?.RunwayController;

                    // Rule 1: departure queue order on our assigned runway
                    if (runwayController != null && !string.IsNullOrEmpty(flags.assignedRunway))
                    {
                        // Rule 1 releases this aircraft when the queue call reports it ahead of
                        // the holder on its own runway, so the aircraft ahead is the one that
                        // moves.
                        iMustGiveWay = runwayController.ReturnIsAircraftAheadInDepartureQueue(
                            flags.assignedRunway, aircraft, holder);
                    }

                    // Rule 2: departure queue order on the holder's assigned runway
                    if (!iMustGiveWay && runwayController != null)
                    {
                        // Rule 2 runs only when Rule 1 did not release and a runway controller
                        // exists. If the holder is ahead in its own runway's queue this aircraft
                        // keeps waiting; otherwise the instance ID decides. With no runway
                        // controller neither aircraft is released here.
                        string holderRunway = holder.AircraftStateFlags.assignedRunway;
                        if (!string.IsNullOrEmpty(holderRunway) && 
                            runwayController.ReturnIsAircraftAheadInDepartureQueue(holderRunway, holder, aircraft))
                        {
                            iMustGiveWay = false;
                        }
                        else
                        {
                            // Rule 3: otherwise the higher instance ID gives way
                            iMustGiveWay = aircraft.GetInstanceID() > holder.GetInstanceID();
                        }
                    }

                    // The released aircraft also sets reservationForceReleased, so contention at
                    // the shared hold point stops re-holding it and the pair can separate.
                    if (iMustGiveWay)
                    {
                        EventLogger.Log($"[TaxiDeadlock] Circular hold broken: releasing {aircraft.name} held by {holder.name}", false);
                        reservationForceReleased = true;
                        flags.isWaitingForTaxiAircraft = false;
                        flags.holdingForTaxiAircraft = null;
                        Flags.waitingForTaxiAircraftTime = 0f;
                    }
                }
            }

            // Head-on blocker deadlock: after 120s, if we're waiting for a blocker whose
            // aircraft is also waiting on a blocker of ours (circular), break it
            if (flags.waitingForTaxiAircraftTime > 120f && waitingForBlocker != null)
            {
                // Only a blocker whose owner is still in the Taxi flight state is considered. The
                // circle is detected by the owner's waitingForBlockerAircraft matching our
                // callsign, so an aircraft without a callsign never takes part.
                Aircraft theirAircraft = waitingForBlocker.blockingAircraft;
                if (theirAircraft != null && theirAircraft.HasLogicController
                    && theirAircraft.AILogicController.CurrentFlightState == FlightState.Taxi)
                {
                    string ownCallsign = aircraft.FlightPlan?.planCallsign ?? "";

                    // Circular: they're waiting on us as well.
                    // The aircraft with the higher instance ID clears the other's blockers.
                    if (theirAircraft.AircraftStateFlags.isWaitingForTaxiBlocker
                        && !string.IsNullOrEmpty(ownCallsign)
                        && theirAircraft.AircraftStateFlags.waitingForBlockerAircraft == ownCallsign
                        && aircraft.GetInstanceID() > theirAircraft.GetInstanceID())
                    {
                        EventLogger.Log($"[TaxiDeadlock] Circular blocker deadlock broken: clearing {theirAircraft.name}'s blockers, releasing {aircraft.name}", false);
                        // Both aircraft run this check, but only the one with the higher instance
                        // ID passes it; that side removes the other's blockers and drops its own
                        // blocker wait.
                        CurrentAirport.airportInstance.TaxiManager.ClearTaxiBlockers(theirAircraft);
                        waitingForBlocker = null;
                        Flags.isWaitingForTaxiBlocker = false;
                        Flags.waitingForBlockerAircraft = string.Empty;
                        Flags.waitingForTaxiAircraftTime = 0f;
                    }
                }
            }

            // Release our own blockers once the aircraft has driven
            // BlockerClearDistance away from where it entered this state.
            if (trafficTaxiState.HasBlockers && blockerClearOrigin != null)
            {
                // Three-dimensional distance from the entry point; SetHasBlockers(false) stops
                // this check from running on later ticks.
                if (Vector3.Distance(aircraft.transform.position, blockerClearOrigin.Position) >= BlockerClearDistance)
                {
                    CurrentAirport.airportInstance.TaxiManager.ClearTaxiBlockers(aircraft);
                    trafficTaxiState.SetHasBlockers(false);
                }
            }

            bool isWaiting = false;

            // The debug hold makes the aircraft hold while later checks still run, except those
            // guarded by not waiting.
            if (logicController.DebugHoldAircraft)
            {
                isWaiting = true;
            }

            // Guard — nothing to taxi along when the path is empty.
            if (TaxiPath.Count == 0)
            {
                // Returns before OnTickTaxi, so with an empty path the spline controller is not
                // ticked at all.
                return;
            }

            // Guard — lerpT reached 1 (spline complete) but nodes are still queued.
            // Drain all but the last node so the path continues from the final node.
            if (SplineController.SplinePath != null && SplineController.SplineLerpT >= 1f && TaxiPath.Count > 1)
            {
                EventLogger.Log(
                    $"[TaxiAdvance] {aircraft.FlightPlan?.planCallsign} spline complete (lerpT=1) with " +
                    $"{TaxiPath.Count} nodes remaining — draining to final node", true);
                // Example: with four nodes left, three are removed and the reservation path is
                // re-sent with the single remaining node. That node becomes both current and last
                // point, so the advance loop treats the segment as complete.
                while (TaxiPath.Count > 1)
                {
                    TaxiPath.RemoveAt(0);
                }
                if (ReservationSystem != null)
                {
                    ReservationSystem.UpdateReservationPath(aircraft, TaxiPath.ToList());
                }
                currentPoint = TaxiPath[0];
                lastPoint = currentPoint;
            }

            //Set up the aircraft data and variables
            if (aircraft.AircraftData.isSpoilerSet)
            {
                // Spoilers and flaps are retracted once: the sim injector is called only while the
                // aircraft is in the sim, but the local flag is cleared either way so the call
                // does not repeat.
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector
                    .AircraftSpoilersOff(aircraft);
                }

                aircraft.AircraftData.SetIsSpoilerSet(false);
            }

            if (aircraft.AircraftData.isFlapsSet)
            {
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector
                    .AircraftFlapsRetract(aircraft);
                }

                aircraft.AircraftData.SetIsFlapsSet(false);
            }

            if (!isWaiting)
            {
                if (CurrentAirport != null)
                {
                    if (waitingForBlocker == null)
                    {
                        // No active block — check whether a blocker has appeared.
                        Vector3 checkPos = aircraft.FrontWheelPosition;
                        // The condition reduces to TaxiToRunway or at least two nodes left; the
                        // look-ahead point replaces the front wheel except on the last node of a
                        // path to a gate.
                        if (SplineController.TaxiToRunway
                            || (!SplineController.TaxiToRunway && TaxiPath.Count >= 2))
                        {
                            checkPos = SplineController.OnTickLookAhead();
                        }

                        (bool collide, AirportTaxiManager.TaxiBlocker blocker) = TaxiManager.DetectCollision(
                            aircraft, checkPos);

                        if (collide)
                        {
                            isWaiting = true;
                            waitingForBlocker = blocker;
                            // Freeze the detection point as the reference for later blocker checks.
                            waitingForBlockerPos = new WorldPosition(checkPos, logicController.CommonData.PlayerData);
                            Flags.isWaitingForTaxiBlocker = true;
                            // Publishing the owner's callsign lets that aircraft detect a circular
                            // blocker wait against this one.
                            Flags.waitingForBlockerAircraft = blocker.blockingAircraft?.FlightPlan?.planCallsign ?? "Unknown";
                        }
                        else
                        {
                            // No collision — clear any stale blocker state from a previous block
                            Flags.isWaitingForTaxiBlocker = false;
                            Flags.waitingForBlockerAircraft = string.Empty;
                        }
                    }
                    else
                    {
                        // Blocker already frozen — check whether it still blocks the frozen position.
                        if (!TaxiManager.DetectCollisionSingleBlocker(waitingForBlockerPos.Position, waitingForBlocker))
                        {
                            // The blocker no longer covers the frozen point, so this tick does not
                            // hold for it and the next tick runs fresh detection.
                            waitingForBlocker = null;
                            Flags.isWaitingForTaxiBlocker = false;
                            Flags.waitingForBlockerAircraft = string.Empty;
                        }
                        else
                        {
                            // Still frozen — hold without re-checking
                            isWaiting = true;
                        }
                    }
                }
            }

            //Runway Crossing State

            // Tower-cleared check: must be computed before proximity guard
            bool isTowerCleared = flags.hasTakeoffClearance
                || flags.lineupAndWaitInstruction;

            if (!isWaiting)
            {
                if (CurrentAirport?.airportInstance != null)
                {
                    // Nose-area radius is a tenth of the aircraft length plus a quarter of this
                    // frame's travel. Example: length 40, speed 10 and a 0.02 s frame give 4 +
                    // 0.05 = 4.05.
                    float selfNoseDist = aircraft.AircraftData.AircraftLengthMeters * 0.1f;
                    selfNoseDist += Time.deltaTime * TaxiLocomotion.CurrentSpeed * 0.25f;
                    Vector3 selfForward = aircraft.transform.forward;

                    System.Collections.ObjectModel.ReadOnlyCollection<Aircraft> allAircraftOnGround
                        = CurrentAirport.airportInstance.AircraftAtAirport;
                    for (int p = 0; p < allAircraftOnGround.Count; p++)
                    {
                        Aircraft p2 = allAircraftOnGround[p];
                        // Spacing is kept only against other ground aircraft with a logic
                        // controller in the Taxi or Takeoff state.
                        if (p2 == aircraft || p2 == null || !p2.AircraftData.IsOnGround || !p2.HasLogicController) continue;
                        FlightState p2state = p2.AILogicController.CurrentFlightState;
                        if (p2state != FlightState.Taxi && p2state != FlightState.Takeoff) continue;

                        // Don't wait for our own departure queue once tower-cleared
                        if (isTowerCleared && p2.AircraftStateFlags.assignedRunway == flags.assignedRunway
                            && !string.IsNullOrEmpty(flags.assignedRunway))
                        {
                            // Once tower-cleared, aircraft in the same runway's departure queue
                            // are skipped, so this aircraft is not held behind its own queue.
                            List<Aircraft> depQueue = CurrentAirport?.airportInstance?.RunwayController
                                ?.ReturnDepartureQueueList(flags.assignedRunway);
                            if (depQueue != null && depQueue.Contains(p2)) continue;
                        }

                        Vector3 directionToP2 = (p2.transform.position - aircraft.transform.position).normalized;
                        // Tests heading rather than position: true when the other aircraft's
                        // heading is within 60 degrees of ours (dot product above 0.5).
                        bool p2IsAhead = Vector3.Dot(selfForward, p2.transform.forward) > 0.5f;

                        AircraftStateFlags p2Flags = p2.AircraftStateFlags;
                        bool p2HasRoomToLeaveSegment;
                        // With a shared final node, the other aircraft qualifies when it is nearer
                        // that node than we are; otherwise it qualifies when it lies in front of
                        // our heading.
                        if (Flags.finalTaxiPoint != null && p2Flags.finalTaxiPoint != null
                            && Flags.finalTaxiPoint.InstanceId == p2Flags.finalTaxiPoint.InstanceId)
                        {
                            float selfDistFin = Vector3.Distance(aircraft.transform.position, Flags.finalTaxiPoint.Position);
                            float p2DistFin = Vector3.Distance(p2.transform.position, p2Flags.finalTaxiPoint.Position);
                            p2HasRoomToLeaveSegment = p2DistFin < selfDistFin;
                        }
                        else
                        {
                            p2HasRoomToLeaveSegment = Vector3.Dot(selfForward, directionToP2) > 0f;
                        }

                        // Runway-queue ordering: if both aircraft share the same
                        // assigned runway, the departure queue order decides.
                        AirportRunwayController p2RC = CurrentAirport?.airportInstance?.RunwayController;
                        // Same-runway departure queue order overrides the geometric result in both
                        // directions; when neither aircraft is reported ahead, the geometric
                        // result stands.
                        if (p2RC != null && !string.IsNullOrEmpty(Flags.assignedRunway)
                            && Flags.assignedRunway == p2Flags.assignedRunway)
                        {
                            if (p2RC.ReturnIsAircraftAheadInDepartureQueue(Flags.assignedRunway, aircraft, p2))
                                p2HasRoomToLeaveSegment = false;
                            else if (p2RC.ReturnIsAircraftAheadInDepartureQueue(Flags.assignedRunway, p2, aircraft))
                                p2HasRoomToLeaveSegment = true;
                        }

                        bool p2InNoseArea = Vector3.Distance(aircraft.FrontWheelPosition, p2.TailPosition) < selfNoseDist;

                        float spacingDist = Vector3.Distance(aircraft.transform.position, p2.transform.position);
                        // Example: lengths 40 and 60 give (40 + 60) * 0.5 * 0.1 = 5, the same
                        // scaled half-length sum the overlap checks below use.
                        float minSpacing = (aircraft.AircraftData.AircraftLengthMeters + p2.AircraftData.AircraftLengthMeters) * 0.5f * 0.1f;
                        bool inSpacingTooClose = spacingDist < minSpacing;

                        // Holds for the first matching aircraft only and records it as the hold
                        // target read by the circular hold checks.
                        if (p2IsAhead && p2HasRoomToLeaveSegment && (p2InNoseArea || inSpacingTooClose))
                        {
                            isWaiting = true;
                            flags.holdingForTaxiAircraft = p2;
                            break;
                        }
                    }
                }
            }

            //Contention-Based Reservation System Integration
            // Check for aircraft on path ahead and handle merge point contention
            Aircraft nextHoldAircraft = null;
            Vector3 nextHoldPosition = Vector3.zero;
            TaxiPoint nextHoldPoint = null;
            // Without a reservation system the hold aircraft and point stay null, which disables
            // contention and the closing slow-down below.
            if (ReservationSystem != null)
            {
                (nextHoldAircraft, nextHoldPosition, nextHoldPoint) = ReservationSystem.ReturnNextHoldPoint(aircraft);
            }

            // Handle arrival to the runway hold short for the destination
            // runway of aircrafts needing to taxi to the runway for departure
            if (currentPoint != null && !trafficTaxiState.TaxiOntoRunway
                && isTowerCleared && currentPoint.IsRunwayHoldShort
                && SplineController.TaxiToRunway)
            {
                // Tower clearance at a hold short of the target runway, by either end identifier,
                // marks the aircraft as taxiing onto the runway, which switches off the crossing
                // logic below.
                RunwayPath rwInfo = currentPoint.RunwayHoldShortTarget;
                string id1 = rwInfo.IdentifierStart;
                string id2 = rwInfo.IdentifierEnd;

                if (SplineController.RunwayTargetId == id1
                    || SplineController.RunwayTargetId == id2)
                {
                    trafficTaxiState.SetTaxiOntoRunway(true);
                    // Runway clearance granted: clear the hold short waiting flags.
                    Flags.isWaitingRunwayHoldShort = false;
                    Flags.runwayHoldShort = null;
                }
            }

            // CrossRunwayHoldShortTarget
            if (currentPoint != null && !trafficTaxiState.TaxiOntoRunway
                && !logicController.DebugIgnoreComms
                && currentPoint.IsRunwayHoldShort)
            {
                RunwayPath rwInfo1 = currentPoint.RunwayHoldShortTarget;
                string id1 = rwInfo1.IdentifierStart;
                string id2 = rwInfo1.IdentifierEnd;

                // True when neither end of this runway has had a crossing issued to the aircraft
                // yet.
                bool runwayIdsNotIssued = 
                    !aircraft.RunwayIdCrossingsIssued.Contains(id1)
                    && !aircraft.RunwayIdCrossingsIssued.Contains(id2);

                // Controller hand-off flag
                if (aircraft.TunedControllerAI
                    && aircraft.TunedControllerAI.CommDetails.frequency == Frequency.Tower)
                {
                    // The hand-off flag is set here but never cleared in this state.
                    Flags.handedOffTower = true;
                }

                // Check runway hold short gate request intent
                bool hasIntent = false;

                // At the hold short of its own target runway (and at the final node, when one is
                // set) the aircraft has intent to wait there; once stopped within
                // HoldDistanceRunway it pushes the tower switch substate.
                if (Flags.handedOffTower && SplineController.TaxiToRunway)
                {
                    if (SplineController.RunwayTargetId == id1
                        || SplineController.RunwayTargetId == id2)
                    {
                        if (Flags.finalTaxiPoint == null
                            || currentPoint.InstanceId == Flags.finalTaxiPoint.InstanceId)
                        {
                            hasIntent = true;
                            // Stopped at the destination runway hold short: switch to tower
                            float distFrontWheelToPoint = Vector3.Distance(
                                aircraft.FrontWheelPosition, currentPoint.Position);
                            if (TaxiLocomotion.IsStopped && distFrontWheelToPoint < HoldDistanceRunway)
                            {
                                parentStateMachine.PushSubstate<SwitchToTowerTaxiState>();
                            }
                        }
                    }
                }

                // Otherwise intent comes from the crossing hold short list, matched by RunwayPath
                // reference, and only while no crossing has been issued for this runway.
                if (!hasIntent && runwayIdsNotIssued)
                {
                    foreach (RunwayHoldShort holdInfo in RunwayHoldShorts)
                    {
                        if (holdInfo.RunwayPathTarget == rwInfo1)
                        {
                            hasIntent = true;
                            break;
                        }
                    }
                }

                if (hasIntent)
                {
                    Vector3 point1 = currentPoint.Position;

                    float distFrontWheelToPoint1 = Vector3.Distance(aircraft.FrontWheelPosition, point1);

                    // Within HoldDistanceRunway of the node the aircraft holds and records which
                    // runway it holds for; farther away it keeps taxiing toward the node.
                    if (distFrontWheelToPoint1 < HoldDistanceRunway)
                    {
                        Flags.isWaitingRunwayHoldShort = true;
                        Flags.runwayHoldShort = rwInfo1;
                        isWaiting = true;

                        // Set hasRoomToEnterHoldShortRunway after arrival
                        // at the hold-short node.
                        int arrivalIdx = Mathf.Max(0, TaxiPath.FindIndex(p => p != null && currentPoint != null && p.InstanceId == currentPoint.InstanceId));
                        float crossAircraftNoseDist = aircraft.AircraftData.AircraftLengthMeters * 0.1f;
                        bool willTaxiOntoRunway = SplineController.TaxiToRunway
                            && (SplineController.RunwayTargetId == id1 || SplineController.RunwayTargetId == id2);
                        Flags.hasRoomToEnterHoldShortRunway = TaxiCrossingUtilities.CheckExitRoomFromPath(
                            TaxiPath, arrivalIdx, rwInfo1, crossAircraftNoseDist,
                            CurrentAirport.runways, ReservationSystem, aircraft, willTaxiOntoRunway);
                    }
                }
                else if (Flags.isWaitingRunwayHoldShort && !runwayIdsNotIssued)
                {
                    // Crossing already issued for this runway
                    Flags.isWaitingRunwayHoldShort = false;
                    Flags.runwayHoldShort = null;
                }
                else if (Flags.isWaitingRunwayHoldShort && Flags.trafficCommunicationStarted
                    && logicController.ReturnAndConsumeCommunicationComplete())
                {
                    // The communication completion call is made only when the earlier conditions
                    // hold, because of short-circuit evaluation; when it reports completion the
                    // hold short wait ends.
                    Flags.isWaitingRunwayHoldShort = false;
                    Flags.runwayHoldShort = null;
                }
                else if (Flags.isWaitingRunwayHoldShort)
                {
                    // Still flagged as waiting with no release this tick, so the aircraft keeps
                    // holding.
                    isWaiting = true;
                }

                if (isWaiting)
                {
                    // Crossing wait time grows only while the current node is a hold short; any
                    // tick on another node resets it to zero.
                    Flags.waitingRunwayCrossingTime += Time.deltaTime;
                }
            }
            else
            {
                Flags.waitingRunwayCrossingTime = 0f;
            }

            // Hold-short aircraft without room to enter still take part in contention checks
            bool isBlockedAtHoldShort = Flags.isWaitingRunwayHoldShort && !Flags.hasRoomToEnterHoldShortRunway;
            // Parsed as (no takeoff clearance and no line up and wait) or landing phase.
            bool isNotTowerClearedOrLanding = !Flags.hasTakeoffClearance && !Flags.lineupAndWaitInstruction
                || Flags.isLandingPhase;

            // Contention runs when not already held, or when held at a hold short without exit
            // room, so such an aircraft still takes part in swaps and merge holds.
            if ((!isWaiting || isBlockedAtHoldShort) && nextHoldPoint != null && nextHoldAircraft != null
                && isNotTowerClearedOrLanding)
            {
                float taxiLookAhead = aircraft.AircraftData.AircraftLengthMeters * 0.1f;
                taxiLookAhead += Time.deltaTime * TaxiLocomotion.CurrentSpeed * 0.25f;
                float distToTail = Vector3.Distance(aircraft.FrontWheelPosition, nextHoldAircraft.TailPosition);
                float distToHoldPosition = Vector3.Distance(aircraft.FrontWheelPosition, nextHoldPosition);
                bool tailInNoseArea = distToTail < taxiLookAhead;
                bool holdPositionInNoseArea = distToHoldPosition < taxiLookAhead;

                // Parsed as tail in nose area or (not force-released and (hold point in nose area
                // or blocked at hold short)); after a force release only an actual tail in the
                // nose area holds.
                if (tailInNoseArea || !reservationForceReleased && (holdPositionInNoseArea || isBlockedAtHoldShort))
                {
                    if (reservationForceReleased)
                    {
                        isWaiting = true;
                        flags.holdingForTaxiAircraft = nextHoldAircraft;
                    }
                    else
                    {
                        // Contend only when the other aircraft is also close to the hold point
                        bool isContending = tailInNoseArea || isBlockedAtHoldShort;
                        if (!isContending)
                        {
                            // Example: with a look-ahead of 4, the other aircraft contends when
                            // its front wheel is within 20 of the hold point.
                            isContending = Vector3.Distance(nextHoldAircraft.FrontWheelPosition, nextHoldPosition) < taxiLookAhead * 5f;
                        }

                        if (isContending)
                        {
                            bool swapped = false;
                            // One swap attempt per wait, or one every tick when ready for
                            // departure; swapWaitTimer marks the attempt for the retry timeout
                            // below.
                            if (!triedSwapReservations || flags.isReadyForDeparture)
                            {
                                swapped = ReservationSystem.TrySwapReservationWithTargetAircraft(aircraft, nextHoldAircraft);
                                triedSwapReservations = true;
                                swapWaitTimer = Time.time;
                            }

                            if (!swapped)
                            {
                                isWaiting = true;
                                flags.holdingForTaxiAircraft = nextHoldAircraft;
                                // The merge-wait flag is set only at a true merge point; a plain
                                // hold behind the aircraft leaves it false.
                                if (ReservationSystem.IsTrueMergePoint(aircraft, nextHoldAircraft, nextHoldPoint))
                                {
                                    flags.isWaitingForTaxiAircraft = true;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // No contention this tick, so swap and force-release state reset and a later wait
                // starts fresh; the wait time is kept if another reason still holds.
                triedSwapReservations = false;
                flags.isWaitingForTaxiAircraft = false;
                if (!isWaiting)
                {
                    Flags.waitingForTaxiAircraftTime = 0f;
                }
                reservationForceReleased = false;
            }

            // Allow another swap attempt after swapWaitTimeMax seconds of waiting
            if (triedSwapReservations && isWaiting && Time.time - swapWaitTimer > swapWaitTimeMax)
            {
                // Example: a swap tried at Time.time 100 can be retried once Time.time passes 105
                // while still waiting.
                triedSwapReservations = false;
            }

            // Stopped behind other departures: move into the departure queue state
            if (isWaiting && Flags.isReadyForDeparture && SplineController.TaxiToRunway
                && TaxiLocomotion.IsStopped && !Flags.takeoffRequestSubmitted)
            {
                // Stopped and ready for departure, the aircraft is in the queue if the aircraft
                // ahead shares its final node and is also ready, or if the runway controller
                // places it beyond position 1.
                bool isInDepartureQueue = false;
                TaxiPoint ownFinalPoint = Flags.finalTaxiPoint;
                if (nextHoldAircraft != null && nextHoldAircraft.AircraftStateFlags.isReadyForDeparture)
                {
                    TaxiPoint otherFinalPoint = nextHoldAircraft.AircraftStateFlags.finalTaxiPoint;
                    if (ownFinalPoint != null && otherFinalPoint != null)
                    {
                        isInDepartureQueue = ownFinalPoint.InstanceId == otherFinalPoint.InstanceId;
                    }
                }

                if (!isInDepartureQueue && ownFinalPoint != null)
                {
                    AirportRunwayController runwayController = CurrentAirport?.airportInstance?.RunwayController;
                    if (runwayController != null
                        && runwayController.ReturnDepartureQueuePosition(Flags.assignedRunway, aircraft) > 1)
                    {
                        isInDepartureQueue = true;
                    }
                }

                if (isInDepartureQueue)
                {
                    // Returns before the spline tick and the path advance, so the queue substate
                    // takes over from this tick.
                    parentStateMachine.PushSubstate<WaitingInDepartureQueueState>();
                    return;
                }
            }

            // Slow down on the final leg into the gate
            float speedModifier = 1f;
            // Only on the last node of a path to a gate: the distance to that node is clamped
            // between the profile minimum and 1, so slowing starts within 1 of the node. Example:
            // 0.4 away with a minimum of 0.2 gives 0.4.
            if (TaxiPath.Count == 1 && !SplineController.TaxiToRunway && !isWaiting)
            {
                speedModifier = Mathf.Clamp(
                    Vector3.Distance(aircraft.transform.position, TaxiPath[0].Position),
                    logicController.TaxiProfile.MinSpeedModifierIntoGateByDistance, 1f);
            }

            // Slow down when closing in on an aircraft ahead heading the same way
            if (!isWaiting && nextHoldAircraft != null)
            {
                float noseDist = aircraft.AircraftData.AircraftLengthMeters * 0.1f;
                float distToNextTail = Vector3.Distance(aircraft.FrontWheelPosition, nextHoldAircraft.TailPosition);
                if (Vector3.Dot(aircraft.transform.forward, nextHoldAircraft.transform.forward) > 0.5f)
                {
                    float slowDownDist = noseDist * 3f;
                    float minDist = noseDist;
                    if (distToNextTail < slowDownDist)
                    {
                        // Example: length 40 gives noseDist 4 and a slow-down band from 4 to 12; a
                        // tail 8 away gives t = 0.5 and a factor of 0.55, multiplied into any gate
                        // factor. At or below 4 the factor bottoms out at 0.1.
                        float t = Mathf.InverseLerp(minDist, slowDownDist, distToNextTail);
                        speedModifier *= Mathf.Lerp(0.1f, 1f, t);
                    }
                }
            }

            // Clear waiting state if we're not actually waiting
            if (!isWaiting)
            {
                // Clearing the time here is what lets the blocked-taxi warning reset on the next
                // tick.
                flags.isWaitingForTaxiAircraft = false;
                flags.holdingForTaxiAircraft = null;
                Flags.waitingForTaxiAircraftTime = 0f;
            }

            // A hold-position instruction holds after all other checks unless line up and wait or
            // takeoff clearance was given, and it also keeps the overlap recovery below from
            // lifting the hold.
            if (flags.isToldToHoldTaxiPosition && !flags.lineupAndWaitInstruction && !flags.hasTakeoffClearance)
            {
                isWaiting = true;
            }

            // Overlap recovery: if the holder is also waiting on us
            // and we physically overlap, one of us bypasses the hold.
            if (isWaiting && !flags.isToldToHoldTaxiPosition && flags.holdingForTaxiAircraft != null)
            {
                Aircraft theirAircraft = flags.holdingForTaxiAircraft;
                AircraftStateFlags theirFlags = theirAircraft != null ? theirAircraft.AircraftStateFlags : null;
                if (theirAircraft != null && theirFlags != null
                    && theirFlags.holdingForTaxiAircraft == aircraft)
                {
                    float selfHalfLen = aircraft.AircraftData.AircraftLengthMeters * 0.5f * 0.1f;
                    float otherHalfLen = theirAircraft.AircraftData.AircraftLengthMeters * 0.5f * 0.1f;
                    float distCenter = Vector3.Distance(aircraft.transform.position, theirAircraft.transform.position);

                    // Overlap means the centre distance is below the sum of scaled half lengths.
                    // Example: lengths 40 and 60 give 2 + 3 = 5.
                    if (distCenter < selfHalfLen + otherHalfLen)
                    {
                        // Overlap resolution for head-on/queue contention physical overlaps
                        bool iMustGiveWay = false;
                        AircraftStateFlags theirFlagsLocal = theirAircraft.AircraftStateFlags;
                        AirportRunwayController runwayController = CurrentAirport?.airportInstance?.RunwayController;

                        // Between two departures for the same runway the queue call decides;
                        // otherwise the higher instance ID bypasses its hold, matching the
                        // circular hold rule above.
                        if (flags.isReadyForDeparture && theirFlagsLocal.isReadyForDeparture
                            && !string.IsNullOrEmpty(flags.assignedRunway) && flags.assignedRunway == theirFlagsLocal.assignedRunway
                            && runwayController != null)
                        {
                            iMustGiveWay = runwayController.ReturnIsAircraftAheadInDepartureQueue(
                                flags.assignedRunway, aircraft, theirAircraft);
                        }
                        else
                        {
                            iMustGiveWay = aircraft.GetInstanceID() > theirAircraft.GetInstanceID();
                        }

                        if (iMustGiveWay)
                        {
                            EventLogger.Log($"[OverlapRecovery] {aircraft.name} bypassing hold to escape mutual overlap with {theirAircraft.name} (c2c={distCenter:F2})", false);
                            isWaiting = false; // Bypass head-on queue hold
                        }
                    }
                }
            }

            // Accumulate waiting time while holding.
            if (isWaiting)
            {
                // This accumulation drives every timed check at the top of OnTick.
                Flags.waitingForTaxiAircraftTime += Time.deltaTime;
            }

            // The spline controller moves or stops the aircraft from these two values; the overlap
            // guard below may then zero the speed.
            SplineController.OnTickTaxi(isWaiting, speedModifier);
            if (!isWaiting)
            {
                // Overlap guard: stop moving when overlapping another taxiing aircraft.
                if (CurrentAirport?.airportInstance != null)
                {
                    System.Collections.ObjectModel.ReadOnlyCollection<Aircraft> overlappingAircraft
                        = CurrentAirport.airportInstance.AircraftAtAirport;
                    Vector3 selfPos = aircraft.transform.position;
                    float selfHalfLen = aircraft.AircraftData.AircraftLengthMeters * 0.5f * 0.1f;

                    for (int p = 0; p < overlappingAircraft.Count; p++)
                    {
                        Aircraft p2 = overlappingAircraft[p];
                        if (p2 == aircraft || p2 == null || !p2.AircraftData.IsOnGround || !p2.HasLogicController) continue;
                        FlightState p2state = p2.AILogicController.CurrentFlightState;
                        if (p2state != FlightState.Taxi && p2state != FlightState.Takeoff) continue;

                        float p2HalfLen = p2.AircraftData.AircraftLengthMeters * 0.5f * 0.1f;
                        float dist = Vector3.Distance(selfPos, p2.transform.position);
                        float otherHalfLen = p2HalfLen;
                        // Same scaled half-length sum as the overlap recovery above.
                        float overlapThreshold = selfHalfLen + otherHalfLen;

                        // Stop unless the other aircraft is holding for us;
                        // of two overlapping aircraft the lower instance ID stops.
                        if (dist < overlapThreshold && p2.AircraftStateFlags.holdingForTaxiAircraft != aircraft
                            && aircraft.GetInstanceID() < p2.GetInstanceID())
                        {
                            TaxiLocomotion.NullifySpeed();
                            break;
                        }
                    }
                }
            }
            // Held aircraft never advance along the path.
            if (isWaiting)
                return;

            int pathCount = TaxiPath.Count;
            // At most one advance per node present at the start, so several passed nodes can be
            // dropped in one tick; the loop stops at the first node not yet reached.
            for (int j = 0; j < pathCount; j++)
            {
                if (TaxiPath.Count == 0)
                {
                    break;
                }

                // currentPoint is the segment end and lastPoint its start; with one node left both
                // are the same node.
                currentPoint = TaxiPath.Count == 1 ? TaxiPath[0] : TaxiPath[1];
                lastPoint = TaxiPath.Count == 1 ? currentPoint : TaxiPath[0];

                // Guard — with a single terminal node left, the aircraft must actually
                // reach that node before the path is completed.
                if (TaxiPath.Count == 1 && !SplineController.TaxiToRunway
                    && Vector3.Distance(aircraft.transform.position, currentPoint.Position) >= 0.02f)
                {
                    // Example: a gate node 0.05 away keeps the path; once within 0.02 the node is
                    // passed and the path empties, ending in Parked.
                    break;
                }

                Vector3 aircraftPosCrossWalk1 = aircraft.transform.position;
                TaxiPoint crossWalkLerpSeg = currentPoint;
                TaxiPoint crossWalkLerpPrev = lastPoint;
                // Progress along the segment from lastPoint to currentPoint; 1 or more means the
                // end is reached, and a single-node segment always counts as reached.
                float percentCrossWalk1 = crossWalkLerpSeg == crossWalkLerpPrev
                    ? 1f
                    : TransformUtilities.ReturnPercentAlongPath(crossWalkLerpPrev.Position, crossWalkLerpSeg.Position, aircraftPosCrossWalk1);
                float distCrossWalk1 = Vector3.Distance(aircraftPosCrossWalk1, crossWalkLerpSeg.Position);
                bool satisfiesPercent1 = percentCrossWalk1 >= 1f;

                // Being within 3 of the segment end also counts as reaching it.
                bool isNotPathComplete = currentPoint != null && distCrossWalk1 < 3f;

                // Far from the current segment: advance when another path node is the closest one
                bool isOffPath = false;
                // More than 15 from the segment end, the aircraft counts as off path when some
                // other node in the list is the closest one, and the node is advanced anyway.
                if (distCrossWalk1 > 15f)
                {
                    float closestDist = float.MaxValue;
                    TaxiPoint closestPoint = null;
                    foreach (TaxiPoint tp in TaxiPath)
                    {
                        if (tp == null)
                            continue;
                        float d = Vector3.Distance(aircraftPosCrossWalk1, tp.Position);
                        if (d < closestDist)
                        {
                            closestDist = d;
                            closestPoint = tp;
                        }
                    }

                    if (closestPoint != null && closestPoint != currentPoint && closestPoint != lastPoint)
                    {
                        isOffPath = true;
                    }
                }

                if (!isOffPath && !isNotPathComplete && !satisfiesPercent1)
                {
                    break;
                }

                totalPathCount += 2;

                // Entering the departure runway: hand over to takeoff
                if (SplineController.TaxiToRunway && currentPoint != null && aircraft.TaxiReadback.runwayHoldShorts.Count == 0)
                {
                    // Parsed as (inside a runway and ready for departure) or one node or fewer
                    // left; reached only once the taxi readback lists no more hold shorts.
                    if (currentPoint.IsPointWithinRunway && flags.isReadyForDeparture || TaxiPath.Count <= 1)
                    {
                        bool isOnDepartureRunway = true;
                        // A node outside any runway keeps the result true, so the last node of a
                        // runway path hands over to takeoff directly; inside a runway, one of the
                        // runways containing the node must carry the flight plan's departure
                        // runway identifier.
                        if (currentPoint.IsPointWithinRunway)
                        {
                            string departRunway = logicController.Aircraft.FlightPlan.planDepartRunway;
                            isOnDepartureRunway = false;
                            foreach (RunwayPath runway in currentPoint.PointWithinRunways)
                            {
                                if (runway.RunwayPathContainsIdentifier(departRunway))
                                {
                                    isOnDepartureRunway = true;
                                    break;
                                }
                            }
                        }

                        if (isOnDepartureRunway)
                        {
                            // Handover order: release reservations, drop the spline, record this
                            // node as the hold short position, then push Takeoff and stop the
                            // tick.
                            ReservationSystem.ReleaseReservation(aircraft);
                            SplineController.DestroySpline();
                            SplineController.SetRunwayHoldShortPos(currentPoint);
                            logicController.PushFlightState(FlightState.Takeoff);
                            return;
                        }
                    }
                }

                if (totalPathCount > 0 && TaxiPath.Count > 0)
                {
                    // Removes the passed node and re-sends the remaining path so the reservation
                    // system tracks only what is still ahead.
                    TaxiPath.RemoveAt(0);
                    ReservationSystem.UpdateReservationPath(aircraft, TaxiPath.ToList());
                }

                if (TaxiPath.Count == 0)
                {
                    // Path exhausted: a runway path goes to Takeoff with no hold short position,
                    // and any other path ends in Parked.
                    ReservationSystem.ReleaseReservation(aircraft);
                    SplineController.DestroySpline();
                    if (SplineController.TaxiToRunway)
                    {
                        SplineController.SetRunwayHoldShortPos(null);
                        logicController.PushFlightState(FlightState.Takeoff);
                        return;
                    }

                    logicController.PushFlightState(FlightState.Parked);
                    return;
                }
            }
        }
    }
}
