/*
 * Turns an aircraft's flight plan into the Unity spline it flies along, with speed, climb, pitch,
 * bank and travel-time data attached to the curve. GenerateFlightSplineCoroutine calls
 * GenerateWaypoints, which chains takeoff points, the route (whole or a time-limited window of it)
 * or the go-around path, landing points and a runway turnoff into one FlightPoint list, then
 * prunes, altitude-limits and straightens it. After a one-frame yield, GenerateSpline trims the
 * points behind the aircraft, adds a knot at the aircraft and writes the knots and float data into
 * the aircraft's container. IsPathStale checks an existing spline against the live plan, the
 * anchor latitude and the distance to destination, so the caller knows when to run the coroutine
 * again. Horizontal positions and altitudes stay apart in each FlightPoint until CreateSpline adds
 * them, and both use Unity units of 10 m, hence the many 0.1 factors.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Debugging.Performance;
using Pathing;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Splines;
using UnityEngine.Splines.Interpolators;

public static class FlightSplineGenerator
{
    #region PARAMS

    /// <summary>
    /// Fraction of the runway length, measured from the touchdown-zone start, that bounds the
    /// landing roll in GenerateLandingPoints; a 10,000 ft runway is 304.8 units, so the roll may
    /// end at most 274.3 units past that start.
    /// </summary>
    const float shortenLandingRatio = 0.9f;

    /// <summary>
    /// Height in feet added above the slope-adjusted liftoff altitude for both climb-out points in
    /// GenerateTakeoffPoints; the same offset is used to look up their climb performance.
    /// </summary>
    const float takeoffExtraPointAlt = 1500f;
    /// <summary>
    /// Distances past the runway end, passed through TransformUtilities.NauticalMilesToMeters, for
    /// the first and second climb-out points; the second lies farther out, so the two form a
    /// straight leg along the runway heading.
    /// </summary>
    const float takeoffExtraPointDist1 = 0.65f;
    const float takeoffExtraPointDist2 = 0.85f;

    /// <summary>
    /// Angle in degrees below which PrunePoints drops a non-fixed point, measured between the
    /// directions back to the previous point and on to the next, so only points where the path
    /// folds back sharply are removed.
    /// </summary>
    const float maximumPruneAngle = 20f;
    /// <summary>
    /// Used in three roles: the base tangent length in StraightenKnot (times the 0.5 tension gives
    /// 5 units per side), the speed written into raw turnoff points, and the distance to the runway
    /// start, as WorldCoordDistanceMilesFloat returns it, under which ProcessWaypoints switches
    /// from Descend to Approach.
    /// </summary>
    const float tangentDefaultLength = 10f;
    /// <summary>
    /// Upper bound, in units, on each tangent SetCustomTangent builds, however far the neighbouring
    /// knots are.
    /// </summary>
    const float tangentMaxLength = 150f;

    /// <summary>
    /// IsPathStale slides the window past the midpoint only when the whole spline is longer than
    /// this many nautical miles, so a short remaining spline is flown to its end.
    /// </summary>
    const float minWindowSlideLengthNm = 50f;
    /// <summary>
    /// ApplyCruiseWindow keeps adding ordinary waypoints past the time limit until at least this
    /// many lie ahead of the closest waypoint.
    /// </summary>
    const int minForwardWaypoints = 2;

    /// <summary>
    /// Largest allowed change in the ratio of anchor-latitude cosines before IsPathStale calls the
    /// spline stale. Moving the anchor from 50° to 50.5° latitude takes the cosine from 0.6428 to
    /// 0.6361, a drift of about 0.0104, which exceeds it.
    /// </summary>
    const float maxCosineRatioDrift = 0.005f;

    #endregion
    #region COROUTINE

    /// <summary>
    /// Runs over two frames: waypoints are built, one frame is yielded, then the spline is compiled
    /// and onComplete receives the result. splineRegnerating stays set for the whole run and is
    /// cleared just before the callback. forceSplineRegeneration is cleared at the start rather
    /// than the end, so a new request raised while this run waits on its yield stays set.
    /// </summary>
    public static IEnumerator GenerateFlightSplineCoroutine(Aircraft aircraft, double currentAlt, bool generateGoAround, System.Action<FlightSplineData> onComplete)
    {
        aircraft.AircraftStateFlags.splineRegnerating = true;
        aircraft.AircraftStateFlags.forceSplineRegeneration = false;

        var spline = aircraft.GetNewSpline();
        var anchorPosition = aircraft.WorldPosition.Position;
        // Feet to metres, then metres to Unity units at 0.1 per metre: 35,000 ft is 10,668 m, or
        // 1,066.8 units.
        float aircraftUnityAltitude = (float)TransformUtilities.FeetToMeters(currentAlt) * 0.1f;
        // The centre-of-gravity height, converted the same way, is later added to the runway
        // elevation at touchdown so the reference point sits above the surface.
        float aircraftCGOffset = (float)TransformUtilities.FeetToMeters(aircraft.AircraftData.CGHeightFeet) * 0.1f;
        bool containsArrival = false;

        // The go-around spline is built with culling off, so every go-around point is kept and the
        // aircraft knot is placed in front of them all.
        if (generateGoAround)
        {
            List<FlightPoint> goAroundPoints;
            using (InjectionTelemetry.MarkerSplineGenerate.Auto())
            {
                (goAroundPoints, containsArrival) = GenerateWaypoints(aircraft, aircraftUnityAltitude, aircraftCGOffset, true);
            }
            // anchorPosition and aircraftUnityAltitude were read before this yield, so the
            // aircraft knot added in GenerateSpline uses where the aircraft was when the coroutine
            // began.
            yield return null;

            // With no points the build is skipped, but the result below is still delivered with
            // the container from GetNewSpline.
            if (goAroundPoints.Count > 0)
            {
                using (InjectionTelemetry.MarkerSplineGenerate.Auto())
                {
                    // The reference position is the aircraft's horizontal position lifted by its
                    // altitude, matching how CreateSpline places knots, so the nearest-point
                    // search works in the same 3D space.
                    GenerateSpline(spline, goAroundPoints, anchorPosition + Vector3.up * aircraftUnityAltitude, aircraft.CommonData, cullSpline: false);
                }
            }
            goAroundPoints = null;
        }
        else
        {
            List<FlightPoint> normalPoints;
            using (InjectionTelemetry.MarkerSplineGenerate.Auto())
            {
                (normalPoints, containsArrival) = GenerateWaypoints(aircraft, aircraftUnityAltitude, aircraftCGOffset, false);
            }
            yield return null;

            if (normalPoints.Count > 0)
            {
                using (InjectionTelemetry.MarkerSplineGenerate.Auto())
                {
                    // Culling removes every point up to and including the last knot behind the
                    // aircraft before the aircraft knot is added.
                    GenerateSpline(spline, normalPoints, anchorPosition + Vector3.up * aircraftUnityAltitude, aircraft.CommonData, cullSpline: true);
                }
            }
            normalPoints = null;
        }

        // The ids come from the full path even when only a window was turned into points, which is
        // what IsPathStale compares against; a go-around spline records the go-around path
        // instead.
        var path = generateGoAround ? aircraft.FlightPlan.goAround.Waypoints : aircraft.FlightPlan.ReturnCompletePath().Waypoints;
        var waypointIds = new string[path.Count];

        for (int i = 0; i < path.Count; i++)
            waypointIds[i] = path[i].nameId;

        var data = new FlightSplineData
        {
            anchorCoord = aircraft.AnchorCoord,
            container = spline,
            waypointIds = waypointIds,
            pool = aircraft.SplinePool,
            containsArrival = containsArrival,
            isGoAround = generateGoAround
        };

        aircraft.AircraftStateFlags.splineRegnerating = false;
        onComplete?.Invoke(data);
    }

    /// <summary>
    /// Cheap drift test: does the spline's current spine geometry still match the aircraft's
    /// current flight plan and world state?
    ///
    /// Never reports stale during go-around, approach or landing phases.
    /// Otherwise returns true ("stale") when ANY of:
    /// - Mercator latitude-cosine has drifted past maxCosineRatioDrift.
    /// - The spline holds no arrival and the destination is within the arrival trigger distance.
    /// - The spline holds no arrival, the aircraft has flown past its midpoint and the spline
    ///   is still longer than minWindowSlideLengthNm.
    /// - Path topology has changed (waypoint count or per-index name mismatch).
    /// </summary>
    public static bool IsPathStale(FlightSpline spline, Aircraft aircraft)
    {
        // Phase-based overrides — never stale during these phases.
        if (aircraft.AircraftStateFlags.isGoingAround) return false;
        if (aircraft.AircraftStateFlags.enteredGoAroundState) return false;
        if (aircraft.AircraftStateFlags.isLandingPhase) return false;
        if (aircraft.AircraftStateFlags.isOnApproach) return false;

        // World-origin / re-anchor drift.
        if (!spline.IsEmpty)
        {
            // Compares the cosines of the latitude the spline was built at and of the aircraft's
            // live anchor latitude, the Mercator scale factor; the near-zero guard keeps the ratio
            // finite at the poles.
            float cachedCos = Mathf.Cos(Mathf.Deg2Rad * (float)spline.AnchorCoord.latitude);
            float liveCos = Mathf.Cos(Mathf.Deg2Rad * (float)aircraft.AnchorCoord.latitude);
            if (Mathf.Abs(cachedCos) > 1e-6f && Mathf.Abs(1f - liveCos / cachedCos) > maxCosineRatioDrift)
                return true;
        }

        // Aircraft near destination force a new spline regardless of current topology.
        if (!spline.IsEmpty && !spline.ContainsArrival)
        {
            // The trigger distance is the arrival window, WindowSeconds times
            // ArrivalTriggerMultiplier, flown at 240 m/s (the generator's fallback cruise speed)
            // and converted to nautical miles. A spline without the arrival is rebuilt once the
            // distance from the aircraft to the destination drops to it. An unknown destination or
            // missing airport data skips this test.
            var commonData = aircraft.CommonData;
            if (commonData != null
                && commonData.AirportData != null
                && commonData.AirportData.AirportsByIcao.TryGetValue(aircraft.FlightPlan.planDestinationIcao, out var dest))
            {
                // Trigger the slide when the remaining distance drops below the arrival window.
                float minTriggerNm = SplineWindowConfig.WindowSeconds * SplineWindowConfig.ArrivalTriggerMultiplier * 240f / Constants.NmToMeters;
                double distMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                    aircraft.WorldPosition.worldCoord, dest.WorldCoord);
                if (distMiles <= minTriggerNm) return true;
            }
        }

        // Window-slide: spline contains a windowed slice, aircraft flown past midpoint, total still > min.
        if (!spline.IsEmpty && !spline.ContainsArrival && spline.SplineT > 0.5f)
        {
            // Spline length in units divided by 0.1 gives metres, then nautical miles: 2,000 units
            // is 20,000 m.
            float lengthNm = spline.SplineLength / 0.1f / Constants.NmToMeters;
            if (lengthNm > minWindowSlideLengthNm)
                return true;
        }

        // Topology test: any change in waypoint count, or in the name at any index, means the
        // stored spline no longer describes the plan.
        var livePath = aircraft.FlightPlan.ReturnCompletePath();
        var liveWaypoints = livePath.Waypoints;
        if (spline.WaypointIDs.Count != liveWaypoints.Count) return true;
        for (int i = 0; i < liveWaypoints.Count; i++)
        {
            if (spline.WaypointIDs[i] != liveWaypoints[i].nameId) return true;
        }

        return false;
    }

    #endregion
    #region GENERATION

    /// <summary>
    /// One knot under construction. Position holds the horizontal location and Altitude the height
    /// in units; they stay apart so passes such as LimitAltitudes can change height alone, and
    /// CreateSpline adds them. Performance becomes the per-knot float data, and the tangent fields
    /// choose how CreateSpline shapes the knot.
    /// </summary>
    public struct FlightPoint
    {
        public Vector3 Position;
        public float Altitude;
        public AircraftPerformanceProcessor.Performance Performance;
        public TangentMode TangentMode;
        public TangentAlignment TangentAlignment;

        /// <summary>
        /// Fixed points are never removed by the angle test in PrunePoints; that test also fixes
        /// both neighbours of any point it removes.
        /// </summary>
        public bool IsFixed;
        /// <summary>
        /// LimitAltitudes never changes a touchdown point's altitude, and GenerateSpline anchors
        /// the landing pitch profile at the first one.
        /// </summary>
        public bool IsTouchdownPoint;
        /// <summary>
        /// Marks route legs; GenerateTravelTime takes 30-second steps between two consecutive route
        /// points instead of 1-second ones.
        /// </summary>
        public bool IsRoute;

        /// <summary>
        /// Read only when the knot is Continuous with Custom alignment; SetCustomTangent then
        /// points the knot along it.
        /// </summary>
        public Vector3 CustomTangent;
        /// <summary>
        /// Auto-smooth tension applied to AutoSmooth knots in CreateSpline; the other modes do not
        /// read it.
        /// </summary>
        public float Tension;

        /// <summary>
        /// Every field not set here keeps its zero default, so the point is not a route point and
        /// its custom tangent is unused.
        /// </summary>
        public static FlightPoint CreateDefault(AircraftPerformanceProcessor.Performance performance)
        {
            var point = new FlightPoint()
            {
                Position = Vector3.zero,
                Altitude = 0f,
                Performance = performance,
                TangentMode = TangentMode.AutoSmooth,
                TangentAlignment = TangentAlignment.None,
                IsFixed = false,
                IsTouchdownPoint = false,
                CustomTangent = Vector3.zero,
                Tension = 0f,
            };
            return point;
        }
    }

    // TangentAlignment None will bias towards outwards alignment unless the point is the last where it will be set to In
    public enum TangentAlignment { None, In, Out, Custom }

    /// <summary>
    /// Builds the ordered point list. It starts with takeoff points and then the route, either the
    /// whole path or the slice ApplyCruiseWindow picks; a go-around uses only the go-around path.
    /// Landing points and a runway turnoff follow when the arrival is included. The list is then
    /// pruned, altitude-limited from front to back and given straight knots at the cruise
    /// boundaries, in that order, so the altitude limits see the pruned neighbours. The returned
    /// flag tells whether the list reaches the runway.
    /// </summary>
    static (List<FlightPoint> points, bool containsArrival) GenerateWaypoints(Aircraft aircraft, float aircraftUnityAltitude, float aircraftCGOffset, bool generateGoAround)
    {
        // Setup
        var flightPlan = aircraft.FlightPlan;
        var aircraftPerf = aircraft.AircraftPerformanceData;
        var commonData = aircraft.CommonData;
        var stateFlags = aircraft.AircraftStateFlags;

        // The cruise level text is parsed as feet; the metre value feeds the performance processor
        // and the window, and the unit value feeds StraightenCruise.
        float cruiseAlt = (float)TransformUtilities.FeetToMeters(float.Parse(flightPlan.planCruiseLevelFeet));
        float cruiseAltUnity = cruiseAlt * 0.1f;

        // Stays 0 when the plan has no destination or the destination is not in AirportsByIcao.
        float destAirportAltitude = 0f;
        if (!string.IsNullOrEmpty(flightPlan.planDestinationIcao) && (commonData.AirportData.AirportsByIcao.TryGetValue(flightPlan.planDestinationIcao, out var destinationAirport)))
        {
            destAirportAltitude = (float)TransformUtilities.FeetToMeters(destinationAirport.elevationFeet);
        }

        var performance = new AircraftPerformanceProcessor(aircraftPerf, cruiseAlt, destAirportAltitude);

        // Points
        var points = new List<FlightPoint>();
        // Starts true so that a path short enough to be used whole, or a go-around, is treated as
        // reaching the runway.
        bool containsArrival = true;

        if (!generateGoAround)
        {
            // Takeoff points are added to every non-go-around build, even for an airborne
            // aircraft; GenerateSpline's culling later drops those already behind it.
            points.AddRange(GenerateTakeoffPoints(flightPlan, commonData, stateFlags, performance, aircraftUnityAltitude, stateFlags.assignedExtendedThreshold));
        }

        if (!generateGoAround)
        {
            // Sums the leg distances over the whole path and divides by cruise speed to estimate
            // the flight time of the path; the speed falls back to 240 m/s when the performance
            // speed is 1 or less.
            var allPoints = flightPlan.ReturnCompletePath().Waypoints;
            float totalNm = 0f;
            for (int i = 1; i < allPoints.Count; i++)
                totalNm += TransformUtilities.WorldCoordDistanceMilesFloat(allPoints[i - 1].worldPos.worldCoord, allPoints[i].worldPos.worldCoord);

            var cruisePerf = performance.GetPerformance(AircraftPerformanceProcessor.State.Cruise, cruiseAlt);
            float cruiseMps = cruisePerf.horizontalSpeed > 1f ? cruisePerf.horizontalSpeed : 240f;
            float estimatedSeconds = (totalNm * Constants.NmToMeters) / cruiseMps;

            // Only a flight longer than the arrival window is sliced; a shorter one is generated
            // whole and always includes the arrival.
            if (estimatedSeconds > SplineWindowConfig.WindowSeconds * SplineWindowConfig.ArrivalTriggerMultiplier)
            {
                var (selected, includesArrival) = ApplyCruiseWindow(allPoints, aircraft, performance, cruiseAlt);
                containsArrival = includesArrival;
                // dropLastWaypoint follows includesArrival: a slice that ends before the arrival
                // keeps its last waypoint, because no landing points will follow it.
                points.AddRange(ProcessWaypoints(selected, cruiseAlt, performance, flightPlan, commonData, stateFlags.assignedExtendedThreshold, dropLastWaypoint: includesArrival));
            }
            else
            {
                points.AddRange(GenerateFromPath(flightPlan, performance, commonData, stateFlags.assignedExtendedThreshold));
                containsArrival = true;
            }
        }

        if (generateGoAround)
        {
            points.AddRange(GenerateFromGoAround(flightPlan, performance, commonData, stateFlags.assignedExtendedThreshold));
        }

        // Landing points are appended only when the list reaches the arrival; a windowed slice
        // that stops short ends on its last waypoint.
        if (containsArrival || generateGoAround)
        {
            points.AddRange(GenerateLandingPoints(flightPlan, commonData, performance, aircraftCGOffset));
        }

        // The destination airport is read with the indexer here, so it must exist in
        // AirportsByIcao whenever a destination runway is set and the arrival is included.
        if ((containsArrival || generateGoAround) && !string.IsNullOrEmpty(flightPlan.planDestRunway))
        {
            var airport = commonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];
            GateDetails assignedGate = null;
            // A gate is requested only until gateAssignmentComplete is set; after that, or when
            // the airport has no instance, the turnoff is built without a gate.
            if (!stateFlags.gateAssignmentComplete)
            {
                if (airport.airportInstance != null)
                    assignedGate = airport.airportInstance.GateController.AssignGateByPositionTraffic(aircraft, commonData, false, false, flightPlan.TrafficDestinationParkPosition, false, true, aircraft.FlightPlan.TrafficDestinationParkPositionAccurate);
            }

            var touchdownPerformance = performance.GetLanding();
            var touchdownSpeedMps = touchdownPerformance.horizontalSpeed * 0.1f;

            // With the two landing points just appended, the second-to-last point is the
            // touchdown-zone start, which the turnoff builder receives as its position.
            var landingRollDistance = points[points.Count - 2].Position;

            const float standardTurnoffDist = 0.65f;
            float turnoffDist = standardTurnoffDist;

            var runwayController = airport.airportInstance?.RunwayController;
            if (runwayController != null)
            {
                var (closestAircraft, maxTravelDist) = runwayController.ReturnClosestIncomingAircraft(flightPlan.planDestRunway, aircraft);
                if (closestAircraft != null)
                {
                    // Urgency is 0 when the closest following aircraft's maxTravelDist is 8 or
                    // more and 1 at 3 or less. At 5.5 it is 0.5, which raises turnoffDist from
                    // 0.65 to 0.825 of the braking force.
                    float urgency = Mathf.InverseLerp(8f, 3f, maxTravelDist);
                    turnoffDist = Mathf.Lerp(standardTurnoffDist, 1f, urgency);
                }
            }

            float idealEmergencyDecel = performance.brakingForceUnityUnits * turnoffDist;
            var turnoffGenerator = GenerateRunwayTurnoff(flightPlan, landingRollDistance, commonData, stateFlags, touchdownSpeedMps, idealEmergencyDecel, assignedGate);

            // When a turnoff path exists, it replaces the last landing point, the roll end. When
            // there is none, destroyAtRunwayTurnoff is set instead.
            if (turnoffGenerator.Count() > 0)
            {
                stateFlags.destroyAtRunwayTurnoff = false;

                points.RemoveAt(points.Count - 1);
                points.AddRange(turnoffGenerator);
            }
            else
            {
                stateFlags.destroyAtRunwayTurnoff = true;
            }
        }

        // Post Processing
        PrunePoints(points);
        LimitAltitudes(points);
        StraightenCruise(points, cruiseAltUnity);

        return (points, containsArrival);
    }

    /// <summary>
    /// Picks a contiguous slice of <paramref name="all"/> to feed the spline generator.
    ///
    /// Anchors on the closest waypoint to the aircraft and ends once time-of-flight accumulated
    /// from the aircraft's current position reaches <see cref="SplineWindowConfig.WindowSeconds"/>
    /// AND we've emitted at least <see cref="minForwardWaypoints"/> points past the anchor.
    ///
    /// Once the window catches up to the arrival section, containsArrival becomes true and
    /// the arrival waypoints are included.
    /// </summary>
    static (List<Waypoint> selected, bool containsArrival) ApplyCruiseWindow(
        IReadOnlyList<Waypoint> all,
        Aircraft aircraft,
        AircraftPerformanceProcessor performance,
        float cruiseAltMeters)
    {
        // Cruise speed in m/s, with the same 240 m/s fallback, turns leg lengths into seconds for
        // both the arrival test and the selection loop.
        var cruisePerf = performance.GetPerformance(AircraftPerformanceProcessor.State.Cruise, cruiseAltMeters);
        // 1 unity unit = 10 m, GetPerformance returns m/s.
        float cruiseMps = cruisePerf.horizontalSpeed > 1f ? cruisePerf.horizontalSpeed : 240f;
        float metersPerUnit = 10f;

        var aircraftPos = aircraft.WorldPosition.Position;

        // 1) Closest waypoint.
        int closestIdx = 0;
        // Squared distance avoids the square root; on a tie the earlier waypoint is kept because
        // the test is strict.
        float closestSqr = float.MaxValue;
        for (int i = 0; i < all.Count; i++)
        {
            float sq = (aircraftPos - all[i].worldPos.Position).sqrMagnitude;
            if (sq < closestSqr) { closestSqr = sq; closestIdx = i; }
        }

        // 2) Time-window end.
        float travelSeconds = SplineWindowConfig.WindowSeconds;
        float arrivalSeconds = travelSeconds * SplineWindowConfig.ArrivalTriggerMultiplier;

        // Detect cold start at departure. Cold-start cruise must anchor at
        // takeoff, not at the enroute waypoint whose position coincides with the aircraft.
        // Already-departed flights are unaffected when their position is
        // closer to the arrival airport than to the departure airport.
        int anchorIdx = closestIdx;
        // True when the aircraft is no farther from the departure airport than from the
        // destination; it stays false when either airport is unknown.
        bool coldStartAtDepartureForwardHdg = false;
        if (aircraft.CommonData != null && aircraft.CommonData.AirportData != null)
        {
            var airports = aircraft.CommonData.AirportData;
            if (airports.AirportsByIcao.TryGetValue(aircraft.FlightPlan.planDepartureIcao, out var depApt)
                && airports.AirportsByIcao.TryGetValue(aircraft.FlightPlan.planDestinationIcao, out var destApt))
            {
                var pos = aircraft.WorldPosition.worldCoord;
                float dDep = TransformUtilities.WorldCoordDistanceMilesFloat(pos, depApt.WorldCoord);
                float dDest = TransformUtilities.WorldCoordDistanceMilesFloat(pos, destApt.WorldCoord);
                coldStartAtDepartureForwardHdg = dDep <= dDest;
            }
        }
        // On the ground near departure, both indices go to 0, so every later waypoint counts as
        // forward and time is measured from the aircraft through the path from its start.
        if (aircraft.AircraftData.IsOnGround && coldStartAtDepartureForwardHdg)
        {
            anchorIdx = 0;
            closestIdx = 0;
        }
        else if (!aircraft.AircraftStateFlags.hasReachedCruise && coldStartAtDepartureForwardHdg)
        {
            // Airborne but not yet at cruise: selection starts at the first waypoint, while time
            // is still counted only from the closest one, so the departure part is kept in full.
            anchorIdx = 0;
        }

        // 3) First star/approach/final/past-IAF: arrival section begins.
        int firstArrivalIdx = -1;
        // firstArrivalIdx stays -1 when the path has no arrival-flow waypoint, and containsArrival
        // then stays false.
        for (int i = 0; i < all.Count; i++)
        {
            if (IsArrivalFlow(all[i])) { firstArrivalIdx = i; break; }
        }

        // 4) Arrival is in window if first arrival wp is already in the past (closest >= arrival)
        //    OR forward cumulative travel from the aircraft to firstArrival ≤ arrivalSeconds.
        bool containsArrival = false;
        if (firstArrivalIdx >= 0 && firstArrivalIdx <= closestIdx)
        {
            containsArrival = true;
        }
        else if (firstArrivalIdx > closestIdx)
        {
            // Worked case: the aircraft is 100 units from the closest waypoint, followed by legs
            // of 500 and 400 units to the first arrival waypoint, for 1,000 units or 10,000 m. At
            // 240 m/s that is about 41.7 s, which is compared against the arrival window.
            float elapsedMeters = (all[closestIdx].worldPos.Position - aircraftPos).magnitude * metersPerUnit;
            for (int i = closestIdx + 1; i <= firstArrivalIdx; i++)
                elapsedMeters += (all[i].worldPos.Position - all[i - 1].worldPos.Position).magnitude * metersPerUnit;
            float elapsedSeconds = elapsedMeters / cruiseMps;
            containsArrival = elapsedSeconds <= arrivalSeconds;
        }

        // 5) Trim anchor.
        if (containsArrival && firstArrivalIdx >= 0 && firstArrivalIdx < anchorIdx)
        {
            // When the arrival is included and begins before the anchor, selection starts at the
            // arrival so none of it is lost.
            anchorIdx = firstArrivalIdx;
        }
        else if (!aircraft.AircraftData.IsOnGround)
        {
            // Otherwise an airborne aircraft also takes up to three waypoints behind the anchor;
            // GenerateSpline's culling removes the part already flown.
            anchorIdx = Mathf.Max(0, anchorIdx - 3);
        }

        // 6) Selection loop. SIDs / departure vectors are always included.
        var selected = new List<Waypoint>(64);
        // Timing starts at the aircraft itself, so the first timed leg runs from the aircraft to
        // the closest waypoint.
        float elapsedSec = 0f;
        Vector3 lastPos = aircraftPos;
        int forwardCount = 0;

        for (int i = anchorIdx; i < all.Count; i++)
        {
            var w = all[i];
            bool isFwd = i > closestIdx;

            // Waypoints before the closest one add no time.
            if (i >= closestIdx)
            {
                float segMeters = (w.worldPos.Position - lastPos).magnitude * metersPerUnit;
                elapsedSec += segMeters / cruiseMps;
                lastPos = w.worldPos.Position;
            }

            bool wpIsSid = w.isSid || w.isDepartureVector;
            bool wpIsArrival = IsArrivalFlow(w);

            // SID and departure-vector waypoints are added whatever the time. Arrival-flow
            // waypoints are added only when the arrival is in the window, and are otherwise
            // skipped without ending the loop.
            if (wpIsSid)
            {
                selected.Add(w);
                if (isFwd) forwardCount++;
            }
            else if (wpIsArrival)
            {
                if (containsArrival)
                {
                    selected.Add(w);
                    if (isFwd) forwardCount++;
                }
            }
            else
            {
                // An ordinary waypoint ends the selection only when it is past the time limit, the
                // arrival is not included and enough forward waypoints are already chosen; with
                // the arrival included, the loop runs to the end of the path.
                bool underTime = i < closestIdx || elapsedSec <= travelSeconds;
                if (!underTime && !containsArrival && forwardCount >= minForwardWaypoints)
                    break;
                selected.Add(w);
                if (isFwd) forwardCount++;
            }
        }

        return (selected, containsArrival);
    }

    /// <summary>
    /// The same four flags ProcessWaypoints uses to start in the Cruise state.
    /// </summary>
    static bool IsArrivalFlow(Waypoint w)
    {
        return w.isStar || w.isApproach || w.isFinal || w.isPastIfOrIaf;
    }

    /// <summary>
    /// Converts the turnoff path from RunwayTurnoffGenerator into fixed points at airport
    /// elevation, using the gate overload when a gate was assigned. When the path is not empty, its
    /// start is reshaped: the first point moves onto the runway line, then a guide point and the
    /// original exit position are inserted after it. All three carry a turn speed chosen from the
    /// exit angle. The guide position is also written to the state flags.
    /// </summary>
    static IEnumerable<FlightPoint> GenerateRunwayTurnoff(FlightPlan flightPlan, Vector3 position, CommonData commonData, AircraftStateFlags aircraftStateFlags, float touchdownSpeed = 0f, float brakingDecel = 0f, GateDetails futureGate = null)
    {
        var airport = commonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];
        var landingAltitude = (float)TransformUtilities.FeetToMeters(airport.elevationFeet) * 0.1f;

        var taxiPoints = futureGate == null ? RunwayTurnoffGenerator.Generate(flightPlan, position, commonData, aircraftStateFlags, touchdownSpeed, brakingDecel) : RunwayTurnoffGenerator.Generate(flightPlan, position, commonData, futureGate, touchdownSpeed, brakingDecel);
        var turnoffPoints = new List<FlightPoint>(taxiPoints.Count);

        // Raw taxi points are fixed with tension 1 and a placeholder speed of
        // tangentDefaultLength; only the first is changed below.
        for (int i = 0; i < taxiPoints.Count; i++)
        {
            turnoffPoints.Add(new FlightPoint()
            {
                Position = taxiPoints[i].Position,
                Altitude = landingAltitude,
                IsFixed = true,
                Tension = 1,
                Performance = new()
                {
                    verticalSpeed = 0,
                    maxBank = 0,
                    maxPitch = 0,
                    horizontalSpeed = tangentDefaultLength
                }
            });
        }

        if (turnoffPoints.Count > 0)
        {
            var runwayId = flightPlan.planDestRunway;
            var worldEnds = airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnStartEndPoints(runwayId, false);
            var runwayDirection = (worldEnds[0] - worldEnds[1]).normalized;

            var runwayStartPos = turnoffPoints[0].Position;
            var taxiwayEndPos = turnoffPoints[turnoffPoints.Count - 1].Position;
            // The first taxi position projected onto the runway centreline; the new points are
            // measured from there along the direction from worldEnds[1] to worldEnds[0].
            var runwayStartPosOnRunway = TransformUtilities.PointAlongPath(worldEnds[0], worldEnds[1], turnoffPoints[0].Position);
            var runwayDirectionStraight = (worldEnds[1] - worldEnds[0]).normalized;
            runwayDirectionStraight.y = 0f;

            var taxiDirection = (taxiwayEndPos - runwayStartPos).normalized;
            taxiDirection.y = 0f;
            // angleDeg stays 0 when the exit path has no horizontal length, which selects the
            // fastest turn speed.
            float angleDeg = 0f;
            if (taxiDirection.sqrMagnitude > 0.001f)
            {
                taxiDirection.Normalize();
                angleDeg = Vector3.Angle(runwayDirectionStraight, taxiDirection);
            }

            // Turn speed from the exit angle: up to 30° gives 60 kt, up to 45° gives 45 kt, up to
            // 60° gives 35 kt, and anything sharper gives 15 kt.
            float turnSpeedKts;
            if (angleDeg <= 30f)
                turnSpeedKts = 60f;
            else if (angleDeg <= 45f)
                turnSpeedKts = 45f;
            else if (angleDeg <= 60f)
                turnSpeedKts = 35f;
            else
                turnSpeedKts = 15f;

            float turnSpeedMps = turnSpeedKts * TransformUtilities.KnotsToMeterPerSecond;
            float angleT = Mathf.Clamp01(angleDeg / 90f);
            // Sharper exits put both points closer. At 30°, angleT is 0.333, so the first point
            // lies 13.3 units and the guide point 7 units from the projected position; at 90° they
            // lie at 12 and 3.
            float firstPointDistance = Mathf.Lerp(14f, 12f, angleT);
            float turnGuideDistance = Mathf.Lerp(9f, 3f, angleT);

            EventLogger.Log($"[Turnoff] {flightPlan.planCallsign} angle: {angleDeg} - turnoff speed : {turnSpeedMps * TransformUtilities.MeterPerSecondToKnot}");

            Vector3 firstPointPos = runwayStartPosOnRunway + runwayDirection * firstPointDistance;
            Vector3 turnGuidePos = runwayStartPosOnRunway + runwayDirection * turnGuideDistance;

            var firstPoint = turnoffPoints[0];
            firstPoint.Position = firstPointPos;
            firstPoint.Performance.horizontalSpeed = turnSpeedMps;
            firstPoint.TangentMode = TangentMode.AutoSmooth;
            firstPoint.TangentAlignment = TangentAlignment.In;
            turnoffPoints[0] = firstPoint;

            // Turn guidance point (straighten tangent onto the exit line)
            turnoffPoints.Insert(1, new FlightPoint()
            {
                Position = turnGuidePos,
                Altitude = landingAltitude,
                Performance = { horizontalSpeed = turnSpeedMps },
                TangentMode = TangentMode.AutoSmooth,
                TangentAlignment = TangentAlignment.In,
            });

            // The inserted guide and exit points set only horizontalSpeed in their Performance;
            // their other performance values, IsFixed and Tension stay zero.
            turnoffPoints.Insert(2, new FlightPoint()
            {
                Position = runwayStartPos,
                Altitude = landingAltitude,
                Performance = { horizontalSpeed = turnSpeedMps },
                TangentMode = TangentMode.AutoSmooth,
                TangentAlignment = TangentAlignment.In,
            });

            aircraftStateFlags.turnoffProjectionPointTraffic = new WorldPosition(turnGuidePos, commonData.PlayerData);
        }

        return turnoffPoints;
    }

    #endregion
    #region COMPILE SPLINE

    /// <summary>
    /// Builds the spline once only to find where the aircraft lies on it, trims the points and
    /// prepends the aircraft knot, then rebuilds it from the final list. Speed, vertical speed,
    /// pitch and bank data are keyed by point index, so entry i describes knot i of the rebuilt
    /// spline. Landing pitch is keyed by normalised position and travel time by distance.
    /// </summary>
    static void GenerateSpline(SplineContainer container, List<FlightPoint> points, Vector3 position, CommonData commonData, bool cullSpline)
    {
        var spline = CreateSpline(container, points);

        SplineUtility.GetNearestPoint(spline, position, out _, out float nearestAircraftT);
        // Normalised t becomes a fractional knot index. At 40% of the way from knot 3 to knot 4 it
        // gives 3.4, and culling removes the first four points, leaving knot 4 first; near the
        // final segment, only the last point is kept.
        float nearestKnot = SplineUtility.ConvertIndexUnit(spline, nearestAircraftT, PathIndexUnit.Normalized, PathIndexUnit.Knot);

        if (nearestKnot > -1)
        {
            if (cullSpline)
            {
                if (nearestKnot + 1 < points.Count)
                    points.RemoveRange(0, (int)nearestKnot + 1);
                else
                    points.RemoveRange(0, points.Count - 1);
            }

            var nextPoint = points[0];
            // The aircraft knot sits at the aircraft's horizontal position, with its altitude
            // split out again, and copies the next point's performance. Its custom direction is
            // the first spline's tangent at the aircraft, so the rebuilt curve starts along the
            // heading of the one it replaces.
            var aircraftPoint = new FlightPoint
            {
                Performance = nextPoint.Performance,
                Position = new Vector3(position.x, 0f, position.z),
                Altitude = position.y,
                TangentMode = TangentMode.Continuous,
                TangentAlignment = TangentAlignment.Custom,
                CustomTangent = SplineUtility.EvaluateTangent(spline, nearestAircraftT)
            };
            points.Insert(0, aircraftPoint);
        }

        spline = CreateSpline(container, points);

        var ldSpeed = new SplineData<float>();
        var ldVerticalSpeed = new SplineData<float>();
        var ldMaxPitch = new SplineData<float>();
        var ldMaxBank = new SplineData<float>();
        var ldTasSpeed = new SplineData<float>();
        for (int i = 0; i < points.Count; i++)
        {
            var perf = points[i].Performance;
            ldSpeed.Add(new DataPoint<float>(i, perf.horizontalSpeed));
            ldVerticalSpeed.Add(new DataPoint<float>(i, perf.verticalSpeed));
            ldMaxPitch.Add(new DataPoint<float>(i, perf.maxPitch));
            ldMaxBank.Add(new DataPoint<float>(i, perf.maxBank));

            // Altitude back to feet for the density correction: 1,066.8 units is 10,668 m, or
            // 35,000 ft.
            float altFeet = (float)TransformUtilities.MetersToFeet(points[i].Altitude / 0.1f);
            ldTasSpeed.Add(new DataPoint<float>(i, IasToTasMetersPerSecond(perf.horizontalSpeed, altFeet)));
        }

        // The first point flagged as touchdown anchors the landing pitch; tdIdx stays -1 when none
        // is flagged.
        int tdIdx = -1;
        for (int i = 0; i < points.Count; i++)
        {
            if (points[i].IsTouchdownPoint)
            {
                tdIdx = i;
                break;
            }
        }

        var ldPitch = GenerateLandingPitch(spline, tdIdx, commonData.LandingProfile);
        // Travel time is integrated from true airspeed, not the indicated speed stored as
        // horizontalSpeed.
        var ldTravelTime = GenerateTravelTime(spline, ldTasSpeed, points);

        spline.SetFloatData("horizontalSpeed", ldSpeed);
        spline.SetFloatData("verticalSpeed", ldVerticalSpeed);
        spline.SetFloatData("maxPitch", ldMaxPitch);
        spline.SetFloatData("maxBank", ldMaxBank);
        spline.SetFloatData("extraPitch", ldPitch);
        spline.SetFloatData("travelTime", ldTravelTime);
    }

    /// <summary>
    /// Rewrites the container's first spline in place. Knots go to Position raised by Altitude, all
    /// start as AutoSmooth, and then each point's own mode is applied: AutoSmooth points get their
    /// tension, and other modes are set on the In side. Continuous knots then get explicit
    /// tangents, along CustomTangent when the alignment is Custom and otherwise straightened toward
    /// the previous or next knot. For the straightened case, the first knot aligns Out and the last
    /// In, whatever the point says.
    /// </summary>
    static Spline CreateSpline(SplineContainer container, List<FlightPoint> points)
    {
        var spline = container[0];

        spline.Clear();

        var knots = new BezierKnot[points.Count];
        for (int i = 0; i < points.Count; ++i)
        {
            knots[i] = new BezierKnot(points[i].Position + Vector3.up * points[i].Altitude);
        }
        spline.Knots = knots;

        spline.SetTangentMode(TangentMode.AutoSmooth);

        for (int i = 0; i < points.Count; i++)
        {
            var point = points[i];
            if (point.TangentMode == TangentMode.AutoSmooth)
                spline.SetAutoSmoothTension(i, point.Tension);
            else
                spline.SetTangentMode(i, point.TangentMode, BezierTangent.In);

            if (point.TangentMode == TangentMode.Continuous)
            {
                float3 inPos = i == 0 ? spline[i].Position : spline[i - 1].Position;
                float3 outPos = i == points.Count - 1 ? spline[i].Position : spline[i + 1].Position;
                // Alignment None falls through to the outward branch of StraightenKnot, because
                // only In selects the previous knot.
                var alignment = i == 0 ? TangentAlignment.Out : i == points.Count - 1 ? TangentAlignment.In : points[i].TangentAlignment;

                if (point.TangentAlignment == TangentAlignment.Custom)
                    spline.SetKnot(i, SetCustomTangent(spline[i], inPos, outPos, point.CustomTangent), BezierTangent.Out);
                else
                    spline.SetKnot(i, StraightenKnot(spline[i], inPos, outPos, alignment == TangentAlignment.In), BezierTangent.Out);
            }
        }

        return spline;
    }

    /// <summary>
    /// Maps the landing profile's pitch samples onto the spline as normalised positions measured
    /// from the touchdown knot. With touchdown at 9,000 units of a 10,000-unit spline, a sample 300
    /// units on lands at 0.93.
    /// </summary>
    static SplineData<float> GenerateLandingPitch(Spline spline, int touchDownIndex, TrafficLandingProfile landingProfile)
    {
        var landingPitch = new SplineData<float> { PathIndexUnit = PathIndexUnit.Normalized };

        var touchDownArcLength = SplineUtility.ConvertIndexUnit(spline, touchDownIndex, PathIndexUnit.Knot, PathIndexUnit.Distance);
        var spineLength = spline.GetLength();

        foreach (var (distance, pitch) in landingProfile.SampleUniform(samples: 50))
        {
            landingPitch.Add((touchDownArcLength + distance) / spineLength, pitch);
        }

        return landingPitch;
    }

    #endregion
    #region GENERATE INDIVIDUAL PART

    // Returns the takeoff points.
    // Each splinepoint needs: speed, altitude, max bank, max pitch
    static List<FlightPoint> GenerateTakeoffPoints(FlightPlan flightPlan, CommonData commonData, AircraftStateFlags flags, AircraftPerformanceProcessor performance, float aircraftAltitudeUnity, bool extendedTakeoff)
    {
        var takeOffPoints = new List<FlightPoint>();

        // Returns an empty list when the departure airport or runway is unknown.
        if (!commonData.AirportData.AirportsByIcao.TryGetValue(flightPlan.planDepartureIcao, out var departureAirport))
            return takeOffPoints;

        if (!departureAirport.runwaysById.TryGetValue(flightPlan.planDepartRunway, out var runway))
            return takeOffPoints;

        var takeOffStart = runway.ReturnStartPos(commonData.PlayerData, extendedTakeoff);
        var takeOffEnd = runway.ReturnEndPos(commonData.PlayerData);
        var rotationDir = (takeOffEnd - takeOffStart).normalized;
        // The runway distance used below is the smaller of 80% of the runway length and the
        // performance takeoff distance. A 10,000 ft runway is 3,048 m; times 0.8 and 0.1 that
        // gives 243.8 units, so a 180-unit takeoff distance wins.
        var runwaySlopePercent = runway.slope;

        // m: Extra length if extended takeoff is true
        float runwayDistUsed = Mathf.Min((float)TransformUtilities.FeetToMeters(extendedTakeoff ? runway.lengthFeetExtended : runway.lengthFeet) * 0.8f * 0.1f, performance.takeoffDistanceUnityUnits);

        // Off ground at this position
        var liftoffPos = takeOffStart + rotationDir * runwayDistUsed;
        flags.takeoffWorldPos = new WorldPosition(liftoffPos, commonData.PlayerData);

        // m: How much height you gain because of the runway slope during takeoff
        float climbAltFromRunwaySlope = aircraftAltitudeUnity + runwaySlopePercent * runwayDistUsed;
        // The start altitude in feet is the base for the climb performance of the climb-out
        // points.
        double currentAltFeet = TransformUtilities.MetersToFeet(aircraftAltitudeUnity / 0.1f);

        // The roll starts with a Linear, Out-aligned knot, so the spline leaves the start along
        // the runway.
        takeOffPoints.Add(new FlightPoint()
        {
            Position = takeOffStart,
            Altitude = aircraftAltitudeUnity,
            Performance = performance.GetStart(),
            TangentMode = TangentMode.Linear,
            TangentAlignment = TangentAlignment.Out,
            IsFixed = true,
            Tension = 1f,
        });

        var takeOffPerformance = performance.GetTakeoff();
        // A knot 0.5 units (5 m) before liftoff, made Continuous with a custom tangent along the
        // runway, holds the curve on the runway axis up to rotation.
        var rotateStart = liftoffPos - rotationDir * 0.5f;
        takeOffPoints.Add(new FlightPoint()
        {
            Position = rotateStart,
            Altitude = climbAltFromRunwaySlope,
            Performance = takeOffPerformance,
            TangentMode = TangentMode.Continuous,
            TangentAlignment = TangentAlignment.Custom,
            CustomTangent = rotationDir,
            IsFixed = true,
            Tension = 1f,
        });

        takeOffPoints.Add(new FlightPoint()
        {
            Position = liftoffPos,
            Altitude = climbAltFromRunwaySlope,
            Performance = takeOffPerformance,
            TangentMode = TangentMode.AutoSmooth,
            TangentAlignment = TangentAlignment.In,
            IsFixed = true,
            Tension = 1f,
        });

        // Both climb-out points lie along the runway heading past the runway end, at the same
        // altitude, giving a straight leg before the route points take over.
        var rotationPos = takeOffEnd + rotationDir * TransformUtilities.NauticalMilesToMeters(takeoffExtraPointDist1);
        var climbOutPos = takeOffEnd + rotationDir * TransformUtilities.NauticalMilesToMeters(takeoffExtraPointDist2);

        var extraPointAlt = takeoffExtraPointAlt;
        var extraPointAltUnity = (float)TransformUtilities.FeetToMeters(extraPointAlt) * 0.1f;

        // Climb performance is looked up at the start altitude plus takeoffExtraPointAlt,
        // converted to metres, and bank is zeroed for both points.
        var extraPointPerformance = performance.GetPerformance(AircraftPerformanceProcessor.State.Climb, (float)TransformUtilities.FeetToMeters(currentAltFeet + extraPointAlt));
        extraPointPerformance.maxBank = 0f;

        takeOffPoints.Add(new FlightPoint()
        {
            Position = rotationPos,
            Altitude = climbAltFromRunwaySlope + extraPointAltUnity,
            Performance = extraPointPerformance,
            IsFixed = true,
            TangentMode = TangentMode.AutoSmooth,
            TangentAlignment = TangentAlignment.In,
            Tension = 1f,
        });

        takeOffPoints.Add(new FlightPoint()
        {
            Position = climbOutPos,
            Altitude = climbAltFromRunwaySlope + extraPointAltUnity,
            Performance = extraPointPerformance,
            IsFixed = true,
            TangentMode = TangentMode.AutoSmooth,
            TangentAlignment = TangentAlignment.Out,
            Tension = 1f,
        });

        return takeOffPoints;
    }

    /// <summary>
    /// Produces two points at runway elevation plus the CG offset: the touchdown-zone start,
    /// flagged as touchdown with bank zeroed, and the end of the braking roll. The list is empty
    /// when the plan lacks a destination or runway, or when either is unknown.
    /// </summary>
    static List<FlightPoint> GenerateLandingPoints(FlightPlan flightPlan, CommonData commonData, AircraftPerformanceProcessor performance, float aircraftCGOffset)
    {
        if (string.IsNullOrEmpty(flightPlan.planDestRunway) || string.IsNullOrEmpty(flightPlan.planDestinationIcao))
        {
            return new List<FlightPoint>();
        }

        var landingPoints = new List<FlightPoint>();

        if (!commonData.AirportData.AirportsByIcao.TryGetValue(flightPlan.planDestinationIcao, out var airport))
            return landingPoints;

        if (!airport.runwaysById.TryGetValue(flightPlan.planDestRunway, out var runway))
            return landingPoints;

        var landPos = runway.ReturnLandPos(commonData.PlayerData);
        var runwayDir = runway.ReturnRunwayDir(commonData.PlayerData);
        // Runway length in feet to units: 0.3048 m per foot, then 0.1.
        var runwayLength = runway.lengthFeet * 0.3048f * 0.1f;

        // Geometry Calculations
        // Start of touchdown zone is 1000ft past the threshold per FAA
        var touchdownStart = landPos + (float)TransformUtilities.FeetToMeters(1000) * 0.1f * runwayDir;
        // The roll may reach at most shortenLandingRatio of the runway length past the
        // touchdown-zone start.
        var touchdownEnd = touchdownStart + runwayLength * shortenLandingRatio * runwayDir;
        float touchdownMaxDistance = Vector3.Distance(touchdownStart, touchdownEnd);

        // Dynamic Touchdown Point Calculation
        var touchdownPerf = performance.GetLanding();
        float touchdownSpeedMps = touchdownPerf.horizontalSpeed * 0.1f;

        // Target exit speed, in unity units per second
        float targetExitSpeedMps = 2.0577776f;

        float brakingDecel = performance.brakingForceUnityUnits;

        float rollDistanceMeters = 0f;
        // Roll distance comes from v² − v₀² = 2ad, with speeds in units per second. A touchdown at
        // 70 m/s is 7 units/s, so 49 − 4.23 = 44.77, and with a deceleration of 0.5 the roll is
        // 44.8 units. A touchdown at or below the exit speed, or no braking, gives zero roll.
        if (touchdownSpeedMps > targetExitSpeedMps && brakingDecel > 0)
        {
            float vSqr = (touchdownSpeedMps * touchdownSpeedMps) - (targetExitSpeedMps * targetExitSpeedMps);
            rollDistanceMeters = vSqr / (2.0f * brakingDecel);
        }

        var idealRollPos = touchdownStart + rollDistanceMeters * runwayDir;
        // If the ideal roll is longer than the allowed length, the roll ends at touchdownEnd
        // instead.
        Vector3 touchdownPoint = (touchdownMaxDistance < rollDistanceMeters) ? touchdownEnd : idealRollPos;

        // Add Landing Points
        float airportAltitude = (float)TransformUtilities.FeetToMeters(airport.elevationFeet) * 0.1f;
        var touchdownFp = new FlightPoint
        {
            Performance = touchdownPerf,
            Altitude = airportAltitude + aircraftCGOffset,
            Position = touchdownStart,
            TangentMode = TangentMode.Linear,
            TangentAlignment = TangentAlignment.Out,
            IsFixed = true,
            IsTouchdownPoint = true
        };

        touchdownFp.Performance.maxBank = 0f;
        landingPoints.Add(touchdownFp);

        // This roll-end point is the one GenerateWaypoints removes when a turnoff path replaces
        // it.
        landingPoints.Add(new FlightPoint()
        {
            Altitude = airportAltitude + aircraftCGOffset,
            Position = touchdownPoint,
            Tension = 0f,
            Performance = touchdownPerf,
            TangentMode = TangentMode.Linear,
            TangentAlignment = TangentAlignment.None,
            IsFixed = true
        });

        return landingPoints;
    }

    /// <summary>
    /// The result passed to onComplete: the built container, its pool, the anchor coordinate and
    /// waypoint ids it was built from, and whether it holds the arrival or a go-around.
    /// </summary>
    public struct FlightSplineData
    {
        public string[] waypointIds;
        public SplineContainer container;
        public WorldCoordinate anchorCoord;
        public SplineContainerPool pool;
        public bool containsArrival;
        public bool isGoAround;
    }

    /// <summary>
    /// Uses the whole path with the default dropLastWaypoint, so the final waypoint is dropped
    /// unless it is a route fix.
    /// </summary>
    static List<FlightPoint> GenerateFromPath(FlightPlan flightPlan, AircraftPerformanceProcessor performance, CommonData commonData, bool extendedThreshold)
    {
        var path = flightPlan.ReturnCompletePath();
        float cruiseAlt = (float)TransformUtilities.FeetToMeters(int.Parse(flightPlan.planCruiseLevelFeet));

        return ProcessWaypoints(path.Waypoints, cruiseAlt, performance, flightPlan, commonData, extendedThreshold);
    }

    /// <summary>
    /// The same processing applied to the go-around path alone.
    /// </summary>
    static List<FlightPoint> GenerateFromGoAround(FlightPlan flightPlan, AircraftPerformanceProcessor performance, CommonData commonData, bool extendedThreshold)
    {
        var path = flightPlan.goAround;
        float cruiseAlt = (float)TransformUtilities.FeetToMeters(int.Parse(flightPlan.planCruiseLevelFeet));

        return ProcessWaypoints(path.Waypoints, cruiseAlt, performance, flightPlan, commonData, extendedThreshold);
    }

    /// <summary>
    /// Turns waypoints into points. A forward-only state machine (Climb, Cruise, Descend, Approach)
    /// picks the performance for each waypoint, speed restrictions cap it, and some waypoints are
    /// pulled back toward the previous one. Returns an empty list when the destination airport or
    /// runway is unknown, whatever the waypoints.
    /// </summary>
    static List<FlightPoint> ProcessWaypoints(IReadOnlyList<Waypoint> waypoints, float cruiseAlt, AircraftPerformanceProcessor performance, FlightPlan flightPlan, CommonData commonData, bool extendedThreshold, bool dropLastWaypoint = true)
    {
        var points = new List<FlightPoint>(waypoints.Count);
        // The last speed restriction seen while descending or on approach; it caps the speed of
        // every later waypoint in those states.
        float arrivalSpeedKts = 0f;

        if (!commonData.AirportData.AirportsByIcao.TryGetValue(flightPlan.planDestinationIcao, out var destAirport))
            return points;

        if (!destAirport.runwaysById.TryGetValue(flightPlan.planDestRunway, out var runway))
            return points;

        // The runway start coordinate is the reference for switching to Approach, and the runway
        // direction gives straightened final legs their tangent.
        var runwayCoord = runway.ReturnStartCoord(extendedThreshold);
        var runwayDir = runway.ReturnRunwayDir(commonData.PlayerData);
        runwayDir.Normalize();

        var state = AircraftPerformanceProcessor.State.Climb;

        // Figure out start state based on first waypoint in path
        if (waypoints.Count > 0)
        {
            var first = waypoints[0];

            // A path that starts in the arrival, or already at cruise altitude, skips the Climb
            // state.
            if (first.isStar || first.isApproach || first.isFinal || first.isPastIfOrIaf)
            {
                state = AircraftPerformanceProcessor.State.Cruise;
            }
            else if (first.isRoute && (float)TransformUtilities.FeetToMeters(first.plannedAlt) >= cruiseAlt)
            {
                state = AircraftPerformanceProcessor.State.Cruise;
            }
        }

        // By default the last waypoint is skipped, because the landing points take its place at
        // the runway; the cruise window keeps it only when the slice holds no arrival. A route fix
        // is never at the runway: a plan that ends on one (a VFR plan, no approach) keeps it.
        var count = dropLastWaypoint && !(waypoints.Count > 0 && waypoints[^1].isRoute) ? waypoints.Count - 1 : waypoints.Count;
        for (int i = 0; i < count; i++)
        {
            var w = waypoints[i];
            // Excluded waypoints are skipped before the state machine, so they never change the
            // state.
            if (w.excludeFromAITrafficSpline) continue;

            float alt = (float)TransformUtilities.FeetToMeters(w.plannedAlt);

            // A go-around approach waypoint moves a climbing aircraft straight to Approach.
            if (state == AircraftPerformanceProcessor.State.Climb && w.isGoAround && w.isApproach)
                state = AircraftPerformanceProcessor.State.Approach;

            // State Machine
            if (!w.isGoAround)
            {
                // Outside a go-around the state only moves forward: Climb to Cruise on reaching
                // cruise altitude, Cruise to Descend below it, and Descend to Approach within
                // tangentDefaultLength of the runway start.
                if (state == AircraftPerformanceProcessor.State.Climb && alt >= cruiseAlt)
                {
                    state = AircraftPerformanceProcessor.State.Cruise;
                }
                else if (state == AircraftPerformanceProcessor.State.Cruise && alt < cruiseAlt)
                {
                    state = AircraftPerformanceProcessor.State.Descend;
                }
                else if (state == AircraftPerformanceProcessor.State.Descend && TransformUtilities.WorldCoordDistanceMilesFloat(w.worldPos.worldCoord, runwayCoord) < tangentDefaultLength)
                {
                    state = AircraftPerformanceProcessor.State.Approach;
                }
            }
            var perf = performance.GetPerformance(state, alt);

            if (w.isFinal)
            {
                perf.maxBank = 0f;
            }

            // Update arrival speed for Descend state waypoints
            if (w.speedRestriction > 0)
            {
                // Speed is capped at the restriction. A 250 kt limit is about 128.6 m/s, so a 200
                // m/s performance speed drops to it, while a slower one is left alone.
                perf.horizontalSpeed = perf.horizontalSpeed > w.speedRestriction * TransformUtilities.KnotsToMeterPerSecond ? w.speedRestriction * TransformUtilities.KnotsToMeterPerSecond : perf.horizontalSpeed;
                if (state == AircraftPerformanceProcessor.State.Descend || state == AircraftPerformanceProcessor.State.Approach)
                {
                    arrivalSpeedKts = w.speedRestriction;
                }
            }

            if (state == AircraftPerformanceProcessor.State.Descend || state == AircraftPerformanceProcessor.State.Approach)
            {
                // No speed restraint, use arrival speed
                if (arrivalSpeedKts > 0f)
                {
                    perf.horizontalSpeed = perf.horizontalSpeed > arrivalSpeedKts * TransformUtilities.KnotsToMeterPerSecond ? arrivalSpeedKts * TransformUtilities.KnotsToMeterPerSecond : perf.horizontalSpeed;
                }
            }

            Vector3 pos = w.worldPos.Position;

            // Non-final, non-route, in-plan waypoints outside a go-around are moved using the
            // distance flown in 30 s, in units; at 100 m/s that is 300 units. If 75% of the leg is
            // under that (legs shorter than 400 units here), the point goes 75% of the way from
            // the previous waypoint. Otherwise LerpPositionByDistance places it using that
            // distance.
            if (i > 0 && !w.isFinal && !w.isRoute && w.isInFlightPlan && !w.isGoAround)
            {
                var prev = waypoints[i - 1];

                float distBackMeters = perf.horizontalSpeed * 30 * 0.1f;

                if (Vector3.Distance(w.worldPos.Position, prev.worldPos.Position) * 0.75 < distBackMeters)
                {
                    pos = Vector3.Lerp(prev.worldPos.Position, w.worldPos.Position, 0.75f);
                }
                else
                {
                    pos = TransformUtilities.LerpPositionByDistance(w.worldPos.Position, prev.worldPos.Position, distBackMeters);
                }
            }

            // Every final starts out straightened along the runway. A final with at least two
            // waypoints after it keeps that only when the next leg is parallel to the runway, with
            // the absolute dot product within 0.001 of 1.
            bool lastAndFinal = w.isFinal;

            // Smooth if not last final
            if (w.isFinal && i < waypoints.Count - 2)
            {
                var dirToNextPoint = waypoints[i + 1].worldPos.Position - w.worldPos.Position;
                lastAndFinal = Mathf.Abs(Mathf.Abs(Vector3.Dot(runwayDir.normalized, dirToNextPoint.normalized)) - 1) < 0.001f;
            }

            // Route legs, other than departure vectors, get tension 1, a Continuous knot aligned
            // Out and the IsRoute flag; points not in the flight plan are fixed against pruning.
            bool isRouteLeg = w.isRoute && !w.isDepartureVector;

            points.Add(new FlightPoint()
            {
                Altitude = alt * 0.1f,
                Position = pos,
                Performance = perf,
                IsFixed = !w.isInFlightPlan,
                IsRoute = isRouteLeg,
                Tension = isRouteLeg ? 1f : 0.5f,
                TangentMode = lastAndFinal || isRouteLeg ? TangentMode.Continuous : TangentMode.AutoSmooth,
                TangentAlignment = lastAndFinal ? TangentAlignment.Custom : TangentAlignment.Out,
                CustomTangent = lastAndFinal ? runwayDir : Vector3.zero,
            });
        }

        return points;
    }

    /// <summary>
    /// Divides indicated speed by the square root of the ISA density ratio. At 35,000 ft, t is
    /// 0.7594 and sigma about 0.310, so 128 m/s indicated becomes about 229.9 m/s true. Negative
    /// altitudes are clamped to 0, where the speed is unchanged.
    /// </summary>
    static float IasToTasMetersPerSecond(float iasMetersPerSecond, float altitudeFeet)
    {
        // ISA density ratio; troposphere = 36089 ft, stratosphere has constant temperature above that.
        altitudeFeet = Mathf.Max(altitudeFeet, 0f);

        float sigma;
        if (altitudeFeet <= 36089f)
        {
            var t = 1f - 6.875e-6f * altitudeFeet;
            sigma = Mathf.Pow(t, 4.2559f);
        }
        else
        {
            var sigmaTropauseRaised = Mathf.Pow(0.7519f, 4.2559f); // (rho / rho_0) at tropause to ^4.2559
            // Above the tropopause, density falls exponentially from its tropopause value with a
            // 20,806 ft scale height.
            var h = (altitudeFeet - 36089f) / 20806f;
            sigma = sigmaTropauseRaised * Mathf.Exp(-h);
        }

        return iasMetersPerSecond / Mathf.Sqrt(sigma);
    }

    /// <summary>
    /// Integrates time along the spline. Each step advances distance by speed times 0.1 times the
    /// step length, then records the distance reached against elapsed time. Steps are 30 s when the
    /// current segment joins two route points and 1 s elsewhere. Segments are tracked by summed
    /// straight-line distances between point positions, so the step size follows the knots only
    /// approximately. The loop ends once distance reaches the spline length.
    /// </summary>
    static SplineData<float> GenerateTravelTime(Spline spline, SplineData<float> speed, List<FlightPoint> points, float fineDelta = 1f, float coarseDelta = 30f)
    {
        var travelTime = new SplineData<float>() { PathIndexUnit = PathIndexUnit.Distance };

        float splineLength = spline.GetLength();

        LerpFloat lerp = default;
        int count = points.Count;
        int pointIndex = 0;
        // With fewer than two points the segment boundary is infinite, and every step uses the
        // fine delta.
        float splinePointDistance = count < 2
            ? float.MaxValue
            : Vector3.Distance(points[0].Position, points[1].Position);
        float time = 0f;
        float distance = 0f;
        while (true)
        {
            if (pointIndex < count - 2 && distance > splinePointDistance)   // length - 2 to never go over max point
            {
                // The continue re-tests the boundary, so several short segments can be passed
                // before the next time step.
                pointIndex++;
                splinePointDistance += Vector3.Distance(points[pointIndex].Position, points[pointIndex + 1].Position);
                continue;
            }

            float delta = pointIndex < count - 1 && points[pointIndex].IsRoute && points[pointIndex + 1].IsRoute ? coarseDelta : fineDelta;
            // At 200 m/s, a fine step adds 20 units and a coarse step 600 units.
            distance += speed.Evaluate(spline, distance, PathIndexUnit.Distance, lerp) * 0.1f * delta;
            time += delta;
            travelTime.Add(distance, time);

            if (distance >= splineLength) break;
        }

        return travelTime;
    }

    #endregion
    #region UTILITY

    /// <summary>
    /// Walks the list forward, letting each point's performance decide which altitude the next
    /// point can reach over the distance between them. Each updated altitude is written back before
    /// the next step, so the limits carry along the list. Touchdown points keep their altitude.
    /// </summary>
    static void LimitAltitudes(List<FlightPoint> flightPoints)
    {
        for (int i = 0; i < flightPoints.Count - 1; i++)
        {
            var point = flightPoints[i];
            var nextPoint = flightPoints[i + 1];
            float distance = Vector3.Distance(point.Position, nextPoint.Position);

            if (!nextPoint.IsTouchdownPoint)
            {
                nextPoint.Altitude = point.Performance.GetAltitude(point.Altitude, nextPoint.Altitude, distance);
                flightPoints[i + 1] = nextPoint;
            }
        }
    }

    /// <summary>
    /// Two passes, each marking points in a set and then removing them from the back. The first
    /// drops a point whose successor sits at the same position; the last point is never tested as a
    /// successor. The second drops non-fixed points where the path folds back by less than
    /// maximumPruneAngle and fixes both neighbours, so no two adjacent points are pruned in one
    /// pass. Points are matched by value, so any point equal to a marked one is removed too.
    /// </summary>
    static void PrunePoints(List<FlightPoint> flightPoints)
    {
        var toRemove = new HashSet<FlightPoint>();

        // Remove duplicate points
        for (int i = 1; i < flightPoints.Count - 1; i++)
        {
            var current = flightPoints[i];
            var prev = flightPoints[i - 1];

            if (current.Position == prev.Position)
            {
                toRemove.Add(prev);
            }
        }

        for (int i = flightPoints.Count - 1; i >= 0; i--)
        {
            if (toRemove.Contains(flightPoints[i]))
            {
                flightPoints.RemoveAt(i);
            }
        }

        toRemove.Clear();

        // Remove points that do not add to general path
        for (int i = 1; i < flightPoints.Count - 1; i++)
        {
            var current = flightPoints[i];

            var dirNext = (flightPoints[i + 1].Position - current.Position).normalized;
            // dirPrev runs from this point back to the previous one, so a straight line gives an
            // angle of 180 and is kept; only a point the path doubles back at is pruned.
            var dirPrev = (flightPoints[i - 1].Position - flightPoints[i].Position).normalized;
            if (!current.IsFixed && Vector3.Angle(dirPrev, dirNext) < maximumPruneAngle)
            {
                toRemove.Add(current);

                var nextPoint = flightPoints[i + 1];
                var prevPoint = flightPoints[i - 1];
                nextPoint.IsFixed = true;
                prevPoint.IsFixed = true;

                flightPoints[i + 1] = nextPoint;
                flightPoints[i - 1] = prevPoint;
            }
        }

        for (int i = flightPoints.Count - 1; i >= 0; i--)
        {
            if (toRemove.Contains(flightPoints[i]))
            {
                flightPoints.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Finds the first and last points at or above cruise altitude and makes them Continuous,
    /// aligned Out at the first and In at the last, so the cruise section starts and ends on
    /// straight knots. With a single cruise point it ends aligned In; with none, nothing changes.
    /// </summary>
    static void StraightenCruise(List<FlightPoint> flightPoints, float cruiseAlt)
    {
        int first = -1;
        int last = -1;
        for (int i = 0; i < flightPoints.Count; i++)
        {
            if (flightPoints[i].Altitude >= cruiseAlt)
            {
                if (first < 0) first = i;
                last = i;
            }
        }

        if (first >= 0)
        {
            var fp = flightPoints[first];
            fp.TangentMode = TangentMode.Continuous;
            fp.TangentAlignment = TangentAlignment.Out;
            flightPoints[first] = fp;
        }

        if (last >= 0)
        {
            var fp = flightPoints[last];
            fp.TangentMode = TangentMode.Continuous;
            fp.TangentAlignment = TangentAlignment.In;
            flightPoints[last] = fp;
        }
    }

    #endregion
    #region SPLINE UTILITY

    /// <summary>
    /// Points the knot along customTangent and sizes each tangent to tension times the distance to
    /// that neighbour, capped at tangentMaxLength. A neighbour 400 units away gives 200, which is
    /// cut to 150.
    /// </summary>
    static BezierKnot SetCustomTangent(BezierKnot knot, float3 inPos, float3 outPos, Vector3 customTangent, float tension = 0.5f)
    {
        knot.Rotation = quaternion.LookRotation(customTangent.normalized, math.up());
        knot.TangentOut = math.forward() * math.min(math.distance(knot.Position, outPos) * tension, tangentMaxLength);
        knot.TangentIn = math.forward() * math.min(math.distance(knot.Position, inPos) * tension, tangentMaxLength);
        return knot;
    }

    /// <summary>
    /// Points the knot along the line from the previous knot when alignIn is set, or toward the
    /// next knot otherwise. Both tangents are tangentDefaultLength times tension, 5 units at the
    /// defaults.
    /// </summary>
    static BezierKnot StraightenKnot(BezierKnot knot, float3 inPos, float3 outPos, bool alignIn = true, float tension = 0.5f)
    {
        var linearDirToUse = alignIn ? math.normalize(knot.Position - inPos) : math.normalize(outPos - knot.Position);
        knot.Rotation = quaternion.LookRotation(linearDirToUse, math.up());

        knot.TangentOut = math.forward() * (tangentDefaultLength * tension);
        knot.TangentIn = math.forward() * (tangentDefaultLength * tension);

        return knot;
    }

    #endregion
}
