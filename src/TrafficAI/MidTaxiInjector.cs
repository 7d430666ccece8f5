using Pathing;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrafficAI
{
    // Spawns a departing aircraft part-way along its taxi route to the runway,
    // at the position it would have reached had it been taxiing since its
    // scheduled departure time (less a fixed pre-taxi offset).
    public static class MidTaxiInjector
    {
        // Constant taxi ground speed used for the catch-up calc.
        private const float TaxiSpeedKnots = 10f;
        /// <summary>
        /// 10 knots * 0.5144 = 5.144 m/s; with one world unit as a metre, a 500 m path takes about
        /// 97 s.
        /// </summary>
        private const float KnotsToMetersPerSec = 0.5144f;

        // Time after the scheduled departure that the aircraft is treated as still
        // at the gate before it starts taxiing.
        private const float PreTaxiOffsetSeconds = 240f;

        // The injected position is at minimum MinProgressFraction into the path - we
        // don't want an aircraft appearing right at the gate.
        private const float MinProgressFraction = 0.05f;
        /// <summary>
        /// Space kept between the injected aircraft and the final taxi point; capped at half that
        /// distance for short paths.
        /// </summary>
        private const float HoldShortSafetyMarginUnits = 50f;
        /// <summary>
        /// Ground aircraft closer than this (world units) block the injection point.
        /// </summary>
        private const float MinAircraftSeparationUnits = 12f;

        // Fallback cap when the final taxi point can't be found on the path.
        private const float FallbackMaxProgressFraction = 0.85f;

        // Step-back budget when spawn lands on occupied node or too close to another aircraft.
        private const float CollisionStepBackUnits = 5f;
        /// <summary>
        /// At 5 units per step, 12 retries move back at most 60 units.
        /// </summary>
        private const int MaxCollisionRetries = 12;

        /// <summary>
        /// Attempts to inject the aircraft at a mid-taxi position.
        ///
        /// Returns true if injection succeeded - the aircraft has been positioned, its
        /// flags set and transitioned to FlightState.Taxi.
        /// Returns false on any reason to skip injection.
        /// </summary>
        public static bool TryInjectMidTaxi(
            Aircraft aircraft,
            Airport departureAirport,
            string departureRunway,
            int departureZuluSecs,
            int simZuluSecs)
        {
            if (aircraft == null || departureAirport == null || string.IsNullOrEmpty(departureRunway))
            {
                EventLogger.Log($"[MidTaxi] skip reason=badArgs rwy={departureRunway}");
                return false;
            }

            string cs = aircraft.FlightPlan.planCallsign;
            string airportLabel = departureAirport.icaoId;

            // Need a logic controller to own the taxi path.
            TrafficLogicController controller = aircraft.AILogicController;
            if (controller == null)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=noLogicController at {airportLabel} rwy={departureRunway}");
                return false;
            }

            // This first path comes from the aircraft's current spot and is used only to measure
            // length and choose the injection point; it is rebuilt after moving.
            bool pathOk = controller.GenerateTaxiPathToRunway(departureRunway, false, false);
            if (!pathOk)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=pathGenFailed at {airportLabel} rwy={departureRunway}");
                return false;
            }

            List<TaxiPoint> fullPath = controller.SplineController.TaxiPath;
            if (fullPath == null || fullPath.Count < 2)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=pathTooShort nodes={fullPath?.Count ?? 0} at {airportLabel} rwy={departureRunway}");
                return false;
            }

            // Sum path length in world units (== metres).
            float fullLenUnits = 0f;
            for (int i = 1; i < fullPath.Count; i++)
                fullLenUnits += Vector3.Distance(fullPath[i - 1].Position, fullPath[i].Position);

            if (fullLenUnits <= 0f)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=zeroLength at {airportLabel} rwy={departureRunway}");
                return false;
            }

            // Sim-time elapsed since scheduled departure, wrapped to one week.
            int elapsedSec = (simZuluSecs - departureZuluSecs) % TimeConstants.OneWeekInSeconds;
            if (elapsedSec < 0) elapsedSec += TimeConstants.OneWeekInSeconds;
            // Zero elapsed time (sim equals scheduled departure) is treated as not yet departed.
            if (elapsedSec <= 0)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=notYetDeparted elapsed={elapsedSec}s at {airportLabel} rwy={departureRunway}");
                return false;
            }

            // The injection point is `elapsedSec - offset` seconds along the taxi route at
            // the fixed taxi speed. If elapsedSec is within the offset, progress is zero
            // and the minimum progress clamp below applies.
            float taxiSpeedUnitsPerSec = TaxiSpeedKnots * KnotsToMetersPerSec;
            // Example: 340 s elapsed gives 100 s taxiing, 514.4 units along the path.
            float taxiSec = elapsedSec - PreTaxiOffsetSeconds;
            float targetDistUnits = Mathf.Max(0f, taxiSec) * taxiSpeedUnitsPerSec;
            // Compared before the clamp to minDist, so an aircraft that would have finished
            // taxiing is skipped rather than moved back.
            if (targetDistUnits >= fullLenUnits)
            {
                float fullTaxiSec = fullLenUnits / taxiSpeedUnitsPerSec;
                EventLogger.Log($"[MidTaxi] {cs} skip reason=alreadyAirborne elapsed={elapsedSec}s offset={PreTaxiOffsetSeconds:0}s fullTaxi={fullTaxiSec:0}s airborneAfter={PreTaxiOffsetSeconds + fullTaxiSec:0}s pathLen={fullLenUnits:0}u at {airportLabel} rwy={departureRunway}");
                return false;
            }

            // Lower-bound progress so we never spawn right at the gate.
            float minDistUnits = fullLenUnits * MinProgressFraction;

            // Compute the upper progress limit: the maximum distance along the path that
            // keeps the aircraft behind the final taxi point with a safety margin.
            float maxDistUnits;
            float distToHoldShort = DistanceAlongPathToPoint(fullPath, aircraft.AircraftStateFlags.finalTaxiPoint);
            if (distToHoldShort > 0f)
            {
                // Example: final point 60 units along gives a margin of 30 and max 30; at 400
                // units, margin 50 and max 350. Never below minDist.
                float effectiveMargin = Mathf.Min(HoldShortSafetyMarginUnits, distToHoldShort * 0.5f);
                maxDistUnits = Mathf.Max(minDistUnits, distToHoldShort - effectiveMargin);
            }
            else
            {
                // Fallback to fraction-based cap if the final taxi point can't be resolved.
                maxDistUnits = fullLenUnits * FallbackMaxProgressFraction;
            }

            if (targetDistUnits > maxDistUnits)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=tooCloseToRunway targetDist={targetDistUnits:0}u maxDist={maxDistUnits:0}u distToFinalTP={distToHoldShort:0}u pathLen={fullLenUnits:0}u at {airportLabel} rwy={departureRunway}");
                return false;
            }
            // Raised to minDist only after the max test, so max never pushes the target below the
            // gate margin.
            if (targetDistUnits < minDistUnits)
                targetDistUnits = minDistUnits;

            // Walk the polyline by segment until we've covered targetDistUnits.
            if (!FindPointAlongPath(fullPath, targetDistUnits, out Vector3 injectPos, out Vector3 injectTangent))
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=pointWalkFailed at {airportLabel} rwy={departureRunway}");
                return false;
            }

            // Collision guard: if the injection point is occupied or too close to another
            // ground aircraft, step back along the path until clear.
            AirportTaxiManager taxiMgr = (departureAirport.airportInstance != null) ? departureAirport.airportInstance.TaxiManager : null;
            int retryAttempt = 0;
            // Each loop checks the current point first, so a clear first point costs no step back.
            for (; retryAttempt < MaxCollisionRetries; retryAttempt++)
            {
                // Without a taxi manager only the aircraft-separation test applies.
                bool blockerHit = taxiMgr != null && taxiMgr.DetectCollision(aircraft, injectPos).collision;
                bool tooClose = IsTooCloseToOtherAircraft(aircraft, departureAirport, injectPos, out Aircraft nearestAircraft, out float nearestDist);
                if (!blockerHit && !tooClose)
                    break;

                // Step back along the path; if we walked back below minDist the spawn
                // point is no good and we bail.
                targetDistUnits -= CollisionStepBackUnits;
                if (targetDistUnits < minDistUnits)
                {
                    // nearestAircraft is the closest ground aircraft found by the separation scan,
                    // which may not be what triggered blockerHit.
                    string nearestCs = (nearestAircraft != null) ? nearestAircraft.FlightPlan?.planCallsign ?? "<no-cs>" : "none";
                    EventLogger.Log($"[MidTaxi] {cs} skip reason=collisionNoClearSpot retries={retryAttempt} blockerHit={blockerHit} nearestAircraft={nearestCs} nearestDist={nearestDist:0.0}u at {airportLabel} rwy={departureRunway}");
                    return false;
                }
                if (!FindPointAlongPath(fullPath, targetDistUnits, out injectPos, out injectTangent))
                {
                    EventLogger.Log($"[MidTaxi] {cs} skip reason=pointWalkFailed retries={retryAttempt} at {airportLabel} rwy={departureRunway}");
                    return false;
                }
            }
            // Reached only when all 12 attempts were blocked but the final step stayed at or above
            // minDist.
            if (retryAttempt >= MaxCollisionRetries)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=collisionRetriesExhausted at {airportLabel} rwy={departureRunway}");
                return false;
            }

            // Position the GameObject and the world coordinate at the injection point.
            aircraft.transform.position = injectPos;
            // Both the transform and the world coordinate are set; the path regeneration below
            // starts from this position.
            aircraft.WorldPosition.SetWorldCoordToPosition(injectPos);

            // Re-derive the path now that the aircraft is at its injected position, so
            // the taxi path starts at the aircraft's actual mid-taxi location.
            pathOk = controller.GenerateTaxiPathToRunway(departureRunway, false, false);
            if (!pathOk)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=pathGenFailedFromSpawn at {airportLabel} rwy={departureRunway}");
                return false;
            }

            // Yaw the aircraft to face the first segment of the taxi path.
            var spawnPath = controller.SplineController.TaxiPath;
            if (spawnPath == null || spawnPath.Count < 2)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=spawnPathTooShort nodes={spawnPath?.Count ?? 0} at {airportLabel} rwy={departureRunway}");
                return false;
            }
            // Heading uses the rebuilt path, not injectTangent, so the aircraft faces where its
            // new path leads.
            Vector3 firstSegDir = (spawnPath[1].Position - spawnPath[0].Position).normalized;
            // Very short first segments are skipped to avoid a zero-length heading vector; the
            // previous heading then stays.
            if (firstSegDir.sqrMagnitude > 0.0001f)
            {
                float spawnHeadingTrue = PositionUtilities.ReturnHeadingFromVector(firstSegDir, 0);
                aircraft.AircraftData.SetHeadingTrue(spawnHeadingTrue);
                // The true heading is also set as magnetic; no variation is applied.
                aircraft.AircraftData.SetHeadingMagnetic(spawnHeadingTrue);
            }

            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // Mark clearance, pushback and taxi steps as already done, since the
            // aircraft skips them.
            flags.isIfr = true;
            flags.hasIfrClearance = true;
            flags.ifrClearanceRequestSubmitted = true;
            flags.assignedSquawk = aircraft.FlightPlan.squawkCode;

            // Initial-climb altitude on the route bearing.
            bool usesMetricAlt = departureAirport.usesMetricAltitude;
            flags.SetAssignedAltitude(
                aircraft.FlightPlan.planInitialClimbAltFeet,
                usesMetricAlt,
                aircraft.ReturnRouteBearing());
            flags.assignedRunway = departureRunway;

            flags.hasPushbackClearance = true;
            flags.pushbackRequestSubmitted = true;
            flags.hasTaxiInstructions = true;
            flags.taxiToRunwayRequestSubmitted = true;

            // Flags are set before the state push so the Taxi state starts with clearance,
            // pushback and taxi steps marked done.
            aircraft.AILogicController.PushFlightState(FlightState.Taxi);
            aircraft.AILogicController.TrySetTransponder();

            if (aircraft.TunedControllerAI != null)
            {
                aircraft.TunedControllerAI.AnnounceAircraft(aircraft);
                aircraft.TunedControllerAI.AddAircraftToShortenedCallsignList(aircraft);
            }

            // Register the aircraft on its departure runway at the player's airport.
            if (departureAirport.isPlayerAirport && departureAirport.airportInstance != null)
            {
                departureAirport.airportInstance.RunwayController.TryAddAircraftToDeparting(departureRunway, aircraft);
            }

            // Backtrack classification.
            if (aircraft.TaxiReadback != null
                && departureAirport.runwaysById.TryGetValue(departureRunway, out var rwyDetails))
            {
                flags.isBacktrackDeparture = aircraft.TaxiReadback.ReturnRunwayBacktrack(rwyDetails, aircraft.AILogicController.PlayerData);
            }

            // Uses targetDistUnits after minDist clamping and step-backs, so this is the real
            // progress, not the time-based target.
            float actualProgressPct = (targetDistUnits / fullLenUnits) * 100f;
            EventLogger.Log($"[MidTaxi] {aircraft.FlightPlan.planCallsign} injected at {departureAirport.icaoId} rwy={departureRunway}, progress={actualProgressPct:0.0}% elapsed={elapsedSec}s taxiSec={Mathf.Max(0f, taxiSec):0}s pathLen={fullLenUnits:0}u retries={retryAttempt}");
            return true;
        }

        // Returns true if some other ground aircraft (not parked) is within
        // MinAircraftSeparationUnits of spawnPos. Linear scan over the
        // per-airport aircraft-at-airport list.
        private static bool IsTooCloseToOtherAircraft(Aircraft self, Airport airport, Vector3 spawnPos, out Aircraft nearest, out float nearestDist)
        {
            nearest = null;
            nearestDist = float.MaxValue;
            AirportInstance ai = airport.airportInstance;
            if (ai == null) return false;
            var list = ai.AircraftAtAirport;
            for (int i = 0; i < list.Count; i++)
            {
                Aircraft other = list[i];
                if (other == null || other == self) continue;
                var od = other.AircraftData;
                if (od == null || !od.IsOnGround || od.IsParked) continue;
                float d = Vector3.Distance(other.transform.position, spawnPos);
                if (d < nearestDist)
                {
                    nearestDist = d;
                    nearest = other;
                }
            }
            return nearest != null && nearestDist < MinAircraftSeparationUnits;
        }

        // Walks the taxi node list summing segment lengths until it reaches the
        // target node. Returns -1 if the target isn't in the path.
        private static float DistanceAlongPathToPoint(List<TaxiPoint> path, TaxiPoint target)
        {
            // Returns -1 for null input, an empty path or a missing target; the caller treats
            // anything not above 0 as unresolved, including a target at the path start.
            if (path == null || target == null || path.Count == 0) return -1f;
            float dist = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                // Matching by InstanceId, not reference, so an equal node from another list still
                // matches.
                if (path[i] != null && path[i].InstanceId == target.InstanceId) return dist;
                if (i + 1 < path.Count)
                    dist += Vector3.Distance(path[i].Position, path[i + 1].Position);
            }
            return -1f;
        }

        // Standard polyline sub-position walk. Sets `point` to the world position at
        // `targetDist` units along `path`, and `tangent` to the local segment
        // direction.
        private static bool FindPointAlongPath(List<TaxiPoint> path, float targetDist, out Vector3 point, out Vector3 tangent)
        {
            point = Vector3.zero;
            tangent = Vector3.forward;
            if (path == null || path.Count < 2) return false;
            if (targetDist <= 0f)
            {
                point = path[0].Position;
                tangent = (path[1].Position - path[0].Position).normalized;
                return true;
            }

            float acc = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 a = path[i - 1].Position;
                Vector3 b = path[i].Position;
                float segLen = Vector3.Distance(a, b);
                if (acc + segLen >= targetDist)
                {
                    // Near-zero segments use t = 0 to avoid dividing by zero.
                    float t = segLen > 1e-4f ? (targetDist - acc) / segLen : 0f;
                    point = Vector3.Lerp(a, b, t);
                    Vector3 seg = (b - a);
                    // Zero-length segments keep the previous tangent, initially Vector3.forward.
                    if (seg.sqrMagnitude > 1e-4f)
                        tangent = seg.normalized;
                    return true;
                }
                acc += segLen;
            }

            // Overshoot - return the final node.
            int last = path.Count - 1;
            point = path[last].Position;
            tangent = (path[last].Position - path[last - 1].Position).normalized;
            return true;
        }
    }
}
