/*
 * Holds aircraft waiting to join live traffic and decides, one candidate at a time, when each may
 * be activated. CreateTrafficSpawnIntent buffers a candidate and parks it at its route position.
 * Update runs on a timer, re-sorts the buffer nearest-first at the start of each pass, and starts
 * SpawnCheckCoroutine for the entry at rotatingQueryIndex. The coroutine re-positions that
 * candidate and runs airport, distance, spacing and runway-sequencing checks, which can hold it,
 * delete it or let it through. On success it builds a flight spline whose callback activates the
 * aircraft and calls RemoveTrafficSpawnIntent. Update and the coroutine share the buffer, the
 * rotation index and the interval, and the manager's insertTried sets are cleared whenever an
 * entry leaves.
 */
using Pathing;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace TrafficAI
{
    public class AIAircraftSpawner : MonoBehaviour
    {
        [SerializeField] private AIAircraftManager aircraftManager;
        [SerializeField] private AIAircraftSequencer aircraftSequencer;
        [SerializeField] private CommonData commonData;

        /// <summary>
        /// Entries are structs, so reading one from the list yields a copy; changes to that copy,
        /// such as the routePercent set in the coroutine, are not written back into the buffer.
        /// </summary>
        private List<AircraftSpawnData> aircraftSpawnIntentBuffer = new List<AircraftSpawnData>();
        private const float checkTimeInFuture = 200;

        // Spawn check duty cycle. Interval shortens when the buffer is non-empty
        // (rotate through entries quickly to find one that can spawn) and lengthens
        // when empty (nothing to do until next ADD). Buffer is sorted by distance to
        // player when a new rotation cycle begins so closest entries get priority.
        private const float dutyCycleIntervalMin = 0.5f;
        private const float dutyCycleIntervalMax = 2f;
        /// <summary>
        /// Starts at the maximum and is reset to it on every pass, so a shortened interval lasts
        /// only until the next pass.
        /// </summary>
        private float dutyCycleInterval = dutyCycleIntervalMax;
        private float dutyCycleTimer;
        /// <summary>
        /// Index of the buffer entry checked next. It moves forward after a failed check, returns
        /// to 0 after a successful spawn, and Update wraps it to 0 once it reaches Count.
        /// </summary>
        private int rotatingQueryIndex;

        public struct AircraftSpawnData
        {
            public Aircraft aircraft;
            public FlightSpline flightSpline;
            /// <summary>
            /// Route position handed to FlightController.PositionAircraftAtRoutePercent together
            /// with flightSpline.
            /// </summary>
            public double routePercent;

            // Distance from current aircraft position to player (miles). Used to sort
            // the spawn intent buffer so closest entries are processed first.
            public float DistanceToPlayer =>
                TransformUtilities.WorldCoordDistanceMilesFloat(
                    aircraft.WorldPosition.worldCoord,
                    aircraft.CommonData.PlayerData.PlayerWorldCoord);

            public AircraftSpawnData(Aircraft aircraft, FlightSpline flightSpline, double routePercent)
            {
                this.aircraft = aircraft;
                this.flightSpline = flightSpline;
                this.routePercent = routePercent;
            }
        }
        /// <summary>
        /// No duplicate check is made, so adding the same aircraft twice leaves two entries, and
        /// RemoveTrafficSpawnIntent removes only the first match.
        /// </summary>
        public void CreateTrafficSpawnIntent(AircraftSpawnData spawnIntent)
        {
            FlightPlan flightPlan = spawnIntent.aircraft.FlightPlan;

            EventLogger.Log($"[Traffic] {flightPlan.planCallsign} spawn intention created. Awaiting approval...");

            aircraftSpawnIntentBuffer.Add(spawnIntent);

            FlightController.PositionAircraftAtRoutePercent(spawnIntent.aircraft, spawnIntent.flightSpline, spawnIntent.routePercent);
        }

        public void RemoveTrafficSpawnIntent(Aircraft aircraft)
        {
            // Find returns a default struct with a null aircraft when nothing matches, which the
            // next line treats as not found; a destroyed Unity object also compares equal to null
            // here.
            AircraftSpawnData trafficData = aircraftSpawnIntentBuffer.Find(x => x.aircraft == aircraft);
            if (trafficData.aircraft == null) return;

            EventLogger.Log($"[Traffic] {trafficData.aircraft.FlightPlan.planCallsign} spawn intention removed.");

            if (trafficData.aircraft.AircraftData.IsEnrouteTraffic)
            {
                aircraftManager.insertTriedEnroute.Remove(trafficData.aircraft.AircraftData.TrafficExternalId);
            }
            else
            {
                aircraftManager.insertTriedArrival.Remove(trafficData.aircraft.AircraftData.TrafficExternalId);
            }
            

            // Struct removal uses field-wise equality, so the first entry matching the found copy
            // is removed; the aircraft itself is not destroyed.
            aircraftSpawnIntentBuffer.Remove(trafficData);
            trafficData.flightSpline.Clear();
        }

        /// <summary>
        /// Unlike RemoveTrafficSpawnIntent, this destroys each aircraft's GameObject and does not
        /// touch the manager's insertTried sets.
        /// </summary>
        public void RemoveAllTrafficSpawnIntent()
        {
            for (int i = 0; i < aircraftSpawnIntentBuffer.Count; i++)
            {
                aircraftSpawnIntentBuffer[i].flightSpline.Clear();
                UnityEngine.Object.Destroy(aircraftSpawnIntentBuffer[i].aircraft.gameObject);
            }
            aircraftSpawnIntentBuffer.Clear();
        }

        private void SpawnCheck()
        {
            StartCoroutine(SpawnCheckCoroutine());
        }
        IEnumerator SpawnCheckCoroutine()
        {
            yield return null; // wait for aircraftManager to update its list of active aircraft and remove distant ones

            bool passedAllChecks = true;

            // The buffer can shrink during the one-frame wait, so the index is checked again; an
            // out-of-range index ends the check with the interval and index unchanged, and Update
            // wraps it later.
            if (aircraftSpawnIntentBuffer.Count == 0 || aircraftSpawnIntentBuffer.Count <= rotatingQueryIndex)
                yield break;

            AircraftSpawnData spawnIntent = aircraftSpawnIntentBuffer[rotatingQueryIndex];
            Aircraft aircraft = spawnIntent.aircraft;

            spawnIntent.routePercent = aircraftManager.CalculateRoutePercent(aircraft);

            FlightController.PositionAircraftAtRoutePercent(aircraft, spawnIntent.flightSpline, spawnIntent.routePercent);

            Aircraft deleteFromBuffer = null;
            string deleteReason = null;

            // Basic bail conditions
            if (aircraft.HasLogicController == false && aircraft.IsPlayer == false)
            {
                deleteFromBuffer = aircraft;
                deleteReason = "noLogicController";
                passedAllChecks = false;
            }
            // Each later check runs only while passedAllChecks is still true, so deleteReason
            // keeps the first failure, and the empty-code checks keep a null key from reaching
            // ContainsKey, which would throw.
            string departIcao = aircraft.FlightPlan.planDepartureIcao;
            string destIcao = aircraft.FlightPlan.planDestinationIcao;
            if (passedAllChecks && string.IsNullOrEmpty(departIcao))
            {
                deleteFromBuffer = aircraft;
                deleteReason = "emptyDepartIcao";
                passedAllChecks = false;
            }
            if (passedAllChecks && string.IsNullOrEmpty(destIcao))
            {
                deleteFromBuffer = aircraft;
                deleteReason = "emptyDestIcao";
                passedAllChecks = false;
            }
            if (passedAllChecks && !commonData.AirportData.AirportsByIcao.ContainsKey(departIcao))
            {
                deleteFromBuffer = aircraft;
                deleteReason = $"departAirportMissing({departIcao})";
                passedAllChecks = false;
            }
            if (passedAllChecks && !commonData.AirportData.AirportsByIcao.ContainsKey(destIcao))
            {
                deleteFromBuffer = aircraft;
                deleteReason = $"destAirportMissing({destIcao})";
                passedAllChecks = false;
            }

            // 1. Verify distance from player
            if (passedAllChecks)
            {
                float distance = aircraftManager.AircraftDistanceToPlayerMilesFloat(aircraft);
                // 192 * 100 is 19200. Above it, candidates within 300 miles pass, those between
                // 300 and 305 are held, and those beyond 305 are deleted; at or below it the
                // limits are 145 and 150. For example, 147 miles at low altitude fails but stays
                // buffered, while 151 is deleted.
                float nearRange = commonData.PlayerData.altitude > 192 * 100 ? 300 : 145; // due to ground clutter and radar ranges
                float farRange = commonData.PlayerData.altitude > 192 * 100 ? 305 : 150;

                if (distance > nearRange)
                {
                    passedAllChecks = false;
                    if (distance > farRange)
                    {
                        deleteFromBuffer = aircraft;
                        deleteReason = $"tooFarFromPlayer({distance:F1}>{farRange:F1})";
                    }
                }
                else if (distance < 10 && !aircraft.CommonData.PlayerData.isOnGround)
                {
                    passedAllChecks = false;
                }
            }

            // 2. Verify distance from destination
            float distanceToDest = aircraft.DistanceToDestinationNm();
            // This runs even after an earlier failure and can overwrite deleteReason; negative
            // distances fall outside the range and are ignored.
            if (distanceToDest >= 0f && distanceToDest <= 10f)
            {
                deleteFromBuffer = aircraft;
                deleteReason = $"distanceToDestination({distanceToDest:F1}<=10nm)";
                passedAllChecks = false;
            }

            // 3. Check weather aircraft are spawning too close to each other
            if (passedAllChecks)
            {
                // Passes only when the manager counts no in-air traffic within 8 of the candidate.
                passedAllChecks = aircraftManager.CountInAirTrafficWithinRange(aircraft, 8) == 0;
            }

            // 4. Hold airborne arrivals to the player's airport until the sequencer
            //    can fit them onto their assigned runway.
            if (passedAllChecks && IsArrivalToPlayerAirport(aircraft))
            {
                float distNm = aircraft.DistanceToDestinationNm();
                // A negative distance is clamped to 0 before it reaches the sequencer.
                if (distNm < 0f) distNm = 0f;
                passedAllChecks = aircraftSequencer.CanFitArrival(
                    aircraft.FlightPlan.planDestinationIcao,
                    aircraft.AircraftStateFlags.assignedRunway,
                    distNm,
                    aircraft.AircraftData.AirframeWakeType,
                    aircraft.transform.position,
                    aircraft.WaypointPath,
                    spawnIntent.flightSpline,
                    aircraft.FlightPlan.planCallsign);
            }

            if (passedAllChecks == false)
            {
                // Any failure, including one that deletes the entry, shortens the next wait to 0.5
                // s instead of 2 s.
                dutyCycleInterval = dutyCycleIntervalMin;
            }

            if (passedAllChecks)
            {
                // The callback runs when spline generation finishes, possibly frames later. It
                // validates the destination runway, installs the spline, repositions the aircraft
                // with the final flag, pushes FlightState.Flight, advances the waypoint path and
                // only then adds the aircraft to the active list.
                StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft, aircraft.AircraftData.Altitude, false, (splineData) =>
                {
                    bool validDest;
                    aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, commonData, out validDest);
                    aircraft.AILogicController.UpdateFlightSpline(splineData);
                    FlightController.PositionAircraftAtRoutePercent(aircraft, spawnIntent.flightSpline, spawnIntent.routePercent, true);
                    aircraft.AILogicController.PushFlightState(FlightState.Flight);
                    aircraft.WaypointPath.ProgressPath(aircraft, aircraft.transform.position, aircraft.AircraftData.Altitude, commonData.PlayerData);

                    aircraftManager.AddAircraftToActiveList(aircraft);

                    if (aircraft.AircraftData.IsEnrouteTraffic)
                    {
                        aircraftManager.insertTriedEnroute.Remove(aircraft.AircraftData.TrafficExternalId);
                    }
                    else
                    {
                        aircraftManager.insertTriedArrival.Remove(aircraft.AircraftData.TrafficExternalId);

                        // If it's arriving at the player's airport, then add it to the arrivals list now to 
                        // prevent any possible conflicts with runway states

                        Airport destinationAirport = aircraft.ReturnDestAirport();
                        if (destinationAirport != null && destinationAirport.isPlayerAirport)
                        {
                            // Only arrivals already in a descent or landing substate and still
                            // airborne are put on the assigned runway's list.
                            if (aircraft.AILogicController.Substate == "DescendFlightState" || aircraft.AILogicController.Substate == "LandFlightState")
                            {
                                string assignedRunway = aircraft.AircraftStateFlags.assignedRunway;
                                if (!aircraft.AircraftData.IsOnGround)
                                {
                                    destinationAirport.airportInstance.RunwayController.TryAddAircraftToAssigned(assignedRunway, aircraft);
                                }
                            }
                        }
                    }

                    // The buffer entry is dropped last, which clears the intent's spline and the
                    // insertTried entry again.
                    RemoveTrafficSpawnIntent(aircraft);
                }));

                rotatingQueryIndex = 0; // restart the rotation so new spawn immediately collides
            }
            else
            {
                // Update wraps this back to 0, and then re-sorts, once it passes the end of the
                // buffer.
                rotatingQueryIndex++; // if this query failed, try the next one
            }

            // Delete traffic if flagged
            if (deleteFromBuffer)
            {
                // The aircraft's external id leaves the matching insertTried set, the reason falls
                // back to "unknown" if unset, and the aircraft's own Remove(true) is called.
                if (deleteFromBuffer.AircraftData.IsEnrouteTraffic)
                {
                    aircraftManager.insertTriedEnroute.Remove(deleteFromBuffer.AircraftData.TrafficExternalId);
                }
                else
                {
                    aircraftManager.insertTriedArrival.Remove(deleteFromBuffer.AircraftData.TrafficExternalId);
                }

                string reason = deleteReason ?? "unknown";
                EventLogger.Log($"[Traffic] {deleteFromBuffer.FlightPlan.planCallsign} deleted ({reason}). Cleaning up the spawn intent buffer.");
                deleteFromBuffer.Remove(true);
            }
        }

        /// <summary>
        /// Feeds check 4: only airborne, non-enroute traffic bound for the player's airport that
        /// already has an assigned runway is held for the sequencer.
        /// </summary>
        private static bool IsArrivalToPlayerAirport(Aircraft aircraft)
        {
            if (aircraft.AircraftData.IsOnGround) return false; // ground-departure traffic is not arriving
            if (aircraft.AircraftData.IsEnrouteTraffic) return false;
            if (!aircraft.AircraftData.TrafficDestinationIsPlayerAirport) return false;
            if (string.IsNullOrEmpty(aircraft.AircraftStateFlags.assignedRunway)) return false;
            return true;
        }

        void Update()
        {
            // Duty cycle: only run a rotation cycle every dutyCycleInterval seconds.
            // Within a cycle, rotate through entries one per call; on cycle start (index 0)
            // re-sort by distance to player so the closest entries lead.
            if (Time.time - dutyCycleTimer < dutyCycleInterval) return;
            // The timer resets on every pass that clears the interval, even when the buffer turns
            // out to be empty.
            dutyCycleTimer = Time.time;

            // Shorten interval while there's work to do; lengthen when idle.
            dutyCycleInterval = dutyCycleIntervalMax;

            if (aircraftSpawnIntentBuffer.Count == 0) return;
            // Wrapping here makes the next check start a fresh, re-sorted pass.
            if (rotatingQueryIndex >= aircraftSpawnIntentBuffer.Count) rotatingQueryIndex = 0;

            if (rotatingQueryIndex == 0)
            {
                // Sorts ascending by DistanceToPlayer, which is recomputed on every comparison;
                // List.Sort is unstable, so equal distances may swap places.
                aircraftSpawnIntentBuffer.Sort((x, y) => x.DistanceToPlayer.CompareTo(y.DistanceToPlayer));
            }

            // Only one entry is examined per pass; the coroutine does the work a frame later.
            SpawnCheck();
        }

        private void Start()
        {
            // With the interval starting at its maximum, the first pass runs about 2 s after
            // Start.
            dutyCycleTimer = Time.time;
        }
    }
}
