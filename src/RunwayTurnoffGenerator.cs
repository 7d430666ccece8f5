/*
 * Picks the taxi route an arriving aircraft takes off its landing runway, from past the touchdown
 * point to a runway hold-short. Generate resolves the airport and runway and orients the runway in
 * the landing direction. It collects junctions on the centerline beyond touchdown and walks each
 * acceptable exit with FollowRunwayTurnoff until a hold-short is reached. Exits are scored by
 * angle and by how far down the runway they begin, and the lowest score wins. If no junction exit
 * works, it first tries the farthest junction, then any runway point past touchdown. The chosen
 * route is trimmed by CullNodesCloseToRunway, and an empty list is returned when airport, pathing
 * or runway is unknown or nothing reaches a hold-short.
 */
using Pathing;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

public static class RunwayTurnoffGenerator
{
    /// <summary>
    /// One candidate exit; the route with the lowest score is chosen, and fewer points break ties.
    /// </summary>
    private class PossibleTurnoffPath
    {
        public float turnoffScore;
        public List<TaxiPoint> points;
    }

    /// <summary>
    /// Speed checks apply only when touchdownSpeed and brakingDecel are both positive; otherwise
    /// any non-runway connection under 75 degrees passes the angle filter.
    /// </summary>
    public static List<TaxiPoint> Generate(string destinationIcao, string destinationRunway, Vector3 startPoint, CommonData commonData, Vector3 gatePosition, float touchdownSpeed = 0f, float brakingDecel = 0f)
    {
        if (!commonData.AirportData.AirportsByIcao.TryGetValue(destinationIcao, out var airportDetails))
        {
            return new List<TaxiPoint>();
        }

        if (airportDetails == null || airportDetails.airportInstance?.Pathing == null)
        {
            return new List<TaxiPoint>();
        }

        if (!airportDetails.runwaysById.TryGetValue(destinationRunway, out var runwayDetails))
        {
            return new List<TaxiPoint>();
        }

        var runwayPath = airportDetails.airportInstance.Pathing.ReturnRunwayPathById(destinationRunway);

        // Resolve runway direction WorldCoordinates (actual landing direction)
        // so turnoff checks use the landing direction, not the plan's
        // departure-first ordering which can be reversed
        bool isReverseDir = runwayPath.IdentifierEnd == destinationRunway;
        // rwEndWC is the end the aircraft lands from and rwStartWC the end it rolls toward, so
        // runwayDir below points along the landing roll whichever identifier was assigned.
        var rwEndWC = isReverseDir ? runwayPath.EndCoordExtended : runwayPath.StartCoordExtended;
        var rwStartWC = isReverseDir ? runwayPath.StartCoordExtended : runwayPath.EndCoordExtended;

        // Transform to playerData-anchored local coords so comparisons with
        // startPoint (which is local relative to playerData.worldPosition) are valid.
        var runwayStart = TransformUtilities.TransformCoord(rwEndWC, commonData.PlayerData);
        var rwStartPlayer = TransformUtilities.TransformCoord(rwStartWC, commonData.PlayerData);

        // A second frame anchored at the runway's start coordinates is used only for centerline
        // distances through DistanceToRunway. The player-anchored positions are the ones compared
        // with startPoint and with point Position values.
        var airportAnchor = new WorldCoordinate(runwayDetails.latitudeStart, runwayDetails.longitudeStart);
        var runwayStartLocal = TransformUtilities.TransformCoord(rwEndWC, airportAnchor);
        var runwayEndLocal = TransformUtilities.TransformCoord(rwStartWC, airportAnchor);

        // Length between the two extended runway ends; it is the denominator of each exit's
        // runwayFraction.
        var distToRunway = Vector3.Distance(runwayStart, rwStartPlayer);

        // How far touchdown lies from the landing end; points no farther than this are behind the
        // aircraft and are skipped.
        float touchdownDistance = (startPoint - runwayStart).magnitude;

        var runwayDir = (rwStartPlayer - runwayStart).normalized;

        bool hasPerformanceData = touchdownSpeed > 0f && brakingDecel > 0f;

        var allTaxiPoints = runwayPath.AllPointsInRunway;

        // Candidates are junctions with more than two connections, lying within 0.5 units of the
        // centerline and beyond touchdown. They are ordered nearest first, so when two junctions
        // reach the same exit node, the nearer one keeps it.
        var cleaned = allTaxiPoints.Where(tp => tp.Connections.Count > 2)
            .Where(tp => DistanceToRunway(TransformUtilities.TransformCoord(tp.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal) < 0.5f)
            .Where(tp => Vector3.Distance(runwayStart, tp.Position) > touchdownDistance)
            .OrderBy(tp => Vector3.Distance(runwayStart, tp.Position)).ToList();

        var turnoffDir = (gatePosition - runwayStart).normalized;
        // Which side of the runway the gate lies on; FollowRunwayTurnoff only takes connections to
        // that side or straight ahead.
        var lr = PositionUtilities.ReturnLeftRightFromVectors(runwayDir, turnoffDir, false);

        var turnoffDict = new Dictionary<TaxiPoint, PossibleTurnoffPath>();
        foreach (var point in cleaned)
        {
            // Euclidean distance from runway start to this point, in playerData-anchored
            // local coords. Gives a monotonic speed-per-point regardless of how curved
            // the connection geometry is.
            float distFromTouchdown = Mathf.Max(0f,
                Vector3.Distance(runwayStart, point.Position) - touchdownDistance);
            // Speed left after braking from touchdown, used to reject exits too sharp to take at
            // that speed.
            float speedAtPoint = hasPerformanceData
                ? SpeedAtDistance(touchdownSpeed, brakingDecel, distFromTouchdown)
                : 0f;

            var validTurnoffs = point.Connections
                .Where(c => c.pathType != TaxiConnection.PathType.Runway)
                .Where(c =>
                {
                    // Example: with speedAtPoint 3.0, a 40-degree connection has a limit of 45 kt,
                    // about 2.31 units, so it is dropped. A 25-degree one, with a limit of about
                    // 3.09, is kept.
                    float angle = Vector3.Angle(runwayDir, (c.endPoint.Position - point.Position).normalized);
                    if (angle >= 75f) return false;
                    if (hasPerformanceData)
                    {
                        float maxSpeed = MaxSpeedForExitAngle(angle);
                        if (speedAtPoint > maxSpeed)
                            return false;
                    }
                    return true;
                });
            // Connections whose end lies farthest from the centerline are tried first.
            var orderedTurnoffs = validTurnoffs
                .OrderByDescending(c => DistanceToRunway(TransformUtilities.TransformCoord(c.endPoint.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal))
                .ToList();

            foreach (var connection in orderedTurnoffs)
            {
                var (foundHoldShort, exitAngle, pointsOut) = FollowRunwayTurnoff(connection.endPoint, runwayPath, runwayDir, lr, airportAnchor, runwayStartLocal, runwayEndLocal, true, gatePosition);
                
                if (foundHoldShort)
                {
                    // The key is the exit's first node, which is the connection's end point; a
                    // later junction reaching the same node is ignored, so the first entry stands.
                    if (turnoffDict.ContainsKey(pointsOut[0])) continue;

                    // How far down the runway the exit begins, as a fraction of the runway length.
                    float exitDistance = Mathf.Max(0f,
                        Vector3.Distance(runwayStart, pointsOut[0].Position) - touchdownDistance);
                    // A zero runway length gives a fraction of 0 instead of dividing by zero.
                    float runwayFraction = distToRunway > 0f ? Mathf.Clamp01(exitDistance / distToRunway) : 0f;

                    // Angular deviation from runway heading, taken from the first leg of the exit when there is one.
                    float exitAngleDeg = exitAngle;
                    if (pointsOut.Count >= 2)
                    {
                        var pathStartDir = (pointsOut[1].Position - pointsOut[0].Position).normalized;
                        exitAngleDeg = Vector3.Angle(runwayDir, pathStartDir);
                    }

                    // Sharp exits weigh less the further down the runway they are; later exits cost more.
                    float angleScore = Mathf.Clamp(exitAngleDeg / 90f, 0f, 2f);
                    // Example: a 30-degree exit at fraction 0.4 scores 0.333 × 0.7 + 0.4 ≈ 0.63. A
                    // 90-degree exit at 0.2 scores 1 × 0.85 + 0.2 = 1.05, so the earlier sharp
                    // exit loses to the later shallow one.
                    float score = angleScore * Mathf.Lerp(1.0f, 0.25f, runwayFraction) + runwayFraction;

                    turnoffDict.Add(pointsOut[0], new PossibleTurnoffPath { turnoffScore = score, points = pointsOut });
                }
            }
        }

        // FirstOrDefault on an empty dictionary yields a default pair whose Key is null, which the
        // next check relies on.
        var bestOption = turnoffDict.OrderBy(kvp => kvp.Value.turnoffScore).ThenBy(kvp => kvp.Value.points.Count).FirstOrDefault();
        if (bestOption.Key != null)
        {
            return CullNodesCloseToRunway(bestOption.Value.points, airportAnchor, runwayStartLocal, runwayEndLocal);
        }
        else
        {
            if (cleaned.Count > 0)
            {
                // Follow the last junction, preferring connections that point toward the gate
                var lastCleaned = cleaned[^1];
                // Starts from the junction itself rather than from one of its connections, so the
                // walk chooses the first leg.
                var foundPath = FollowRunwayTurnoff(lastCleaned, runwayPath, runwayDir, lr, airportAnchor, runwayStartLocal, runwayEndLocal, true, gatePosition);
                if (foundPath.Item1)
                {
                    return CullNodesCloseToRunway(foundPath.Item3, airportAnchor, runwayStartLocal, runwayEndLocal);
                }
            }

            var otherOption = new Dictionary<TaxiPoint, PossibleTurnoffPath>();

            // Secondary pass: every runway point past touchdown, not only junctions,
            // with non-runway connections that lead away from the runway.
            foreach (var point in allTaxiPoints)
            {
                if (Vector3.Distance(runwayStart, point.Position) <= touchdownDistance) continue;

                float pointDistFromRunway = DistanceToRunway(
                    TransformUtilities.TransformCoord(point.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal);

                foreach (var conn in point.Connections)
                {
                    if (conn.pathType == TaxiConnection.PathType.Runway) continue;

                    // Must actually leave the runway — short backtrack connections must not count.
                    float connDistFromRunway = DistanceToRunway(
                        TransformUtilities.TransformCoord(conn.endPoint.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal);
                    // Fallback candidates must end farther from the centerline than the runway
                    // point they leave.
                    if (connDistFromRunway <= pointDistFromRunway) continue;

                    Vector3 curDir = runwayDir;

                    // Reject sharp turnoffs that would require ~90° heading changes
                    float initialTurnAngle = Vector3.Angle(curDir, (conn.endPoint.Position - point.Position).normalized);
                    if (initialTurnAngle >= 75f) continue;

                    var (foundHoldShort, exitAngleValue, pList) = FollowRunwayTurnoff(conn.endPoint, runwayPath, runwayDir, lr, airportAnchor, runwayStartLocal, runwayEndLocal, true, gatePosition);

                    if (!foundHoldShort) continue;
                    if (otherOption.ContainsKey(pList[0])) continue;

                    float distFromRunway = Mathf.Max(0f,
                            Vector3.Distance(runwayStart, point.Position) - touchdownDistance);
                    // Unlike the junction pass, this fraction is measured at the runway point, not
                    // at the exit's first node.
                    float runwayFraction = distToRunway > 0f ? Mathf.Clamp01(distFromRunway / distToRunway) : 0f;

                    float exitAngleDeg = exitAngleValue;
                    if (pList.Count >= 2)
                    {
                        var pathStartDir = (pList[1].Position - pList[0].Position).normalized;
                        exitAngleDeg = Vector3.Angle(runwayDir, pathStartDir);
                    }

                    float scaled = Mathf.Clamp(exitAngleDeg / 90f, 0f, 2f) * Mathf.Lerp(1.0f, 0.25f, runwayFraction);
                    float cullPenalty = scaled + runwayFraction;

                    // The runway point is prepended so the route starts on the runway, while the
                    // entry is still keyed by the exit node.
                    var fullRoute = new List<TaxiPoint> { point };
                    fullRoute.AddRange(pList);

                    otherOption.Add(pList[0], new PossibleTurnoffPath
                    {
                        turnoffScore = cullPenalty,
                        points = fullRoute
                    });
                }
            }

            if (otherOption.Count > 0)
            {
                var bestRunwayExit = otherOption
                    .OrderBy(kvp => kvp.Value.turnoffScore)
                    .ThenBy(kvp => kvp.Value.points.Count)
                    .First();
                return CullNodesCloseToRunway(bestRunwayExit.Value.points, airportAnchor, runwayStartLocal, runwayEndLocal);
            }

            return new List<TaxiPoint>();
        }
    }

    public static List<TaxiPoint> Generate(FlightPlan flightPlan, Vector3 startPoint, CommonData commonData, AircraftStateFlags aircraftStateFlags, float touchdownSpeed = 0f, float brakingDecel = 0f)
    {
        // Zero stands for no gate, and FollowRunwayTurnoff then ranks candidates by centerline
        // distance only.
        var gatePos = (aircraftStateFlags.gateAssignmentComplete &&
                       aircraftStateFlags.assignedGate != null &&
                       aircraftStateFlags.assignedGate.airportInstance != null)
            ? aircraftStateFlags.assignedGate.Position
            : Vector3.zero;
        return Generate(flightPlan.planDestinationIcao, flightPlan.planDestRunway, startPoint, commonData, gatePos, touchdownSpeed, brakingDecel);
    }

    public static List<TaxiPoint> Generate(FlightPlan flightPlan, Vector3 startPoint, CommonData commonData, GateDetails futureGate, float touchdownSpeed = 0f, float brakingDecel = 0f)
    {
        return Generate(flightPlan.planDestinationIcao, flightPlan.planDestRunway, startPoint, commonData, futureGate.Position, touchdownSpeed, brakingDecel);
    }

    /// <summary>
    /// Walks from taxiPoint one connection at a time, keeping the top-ranked candidate at each
    /// step. It stops at a hold-short, when no candidate remains, or at 30 points, and
    /// foundHoldShort is true only in the first case. The angle value sums the heading change of
    /// every leg taken, in degrees. Only points reached by a step are tested, so a starting
    /// hold-short does not end the walk before a step is tried.
    /// </summary>
    private static (bool foundHoldShort, float exitAngle, List<TaxiPoint> pointsOut) FollowRunwayTurnoff(TaxiPoint taxiPoint, RunwayPath path, Vector3 runwayDir, PositionUtilities.LeftRight clampLeftRight, WorldCoordinate airportAnchor, Vector3 runwayStartLocal, Vector3 runwayEndLocal, bool cullRunway, Vector3 gatePosition = default)
    {
        bool foundHoldShort = false;
        float angle = 0;
        // The width is converted from feet and scaled by 0.1 into local units. While the current
        // point lies within this distance of the centerline, it still counts as on the runway.
        var runwayWidth = TransformUtilities.FeetToMeters(path.WidthFeet) * 0.1f;

        var point = taxiPoint;
        var pointsOut = new List<TaxiPoint>(){taxiPoint};

        do
        {
            // The first step is judged against the runway heading, and later steps against the
            // last leg taken.
            var dir = pointsOut.Count == 1 ? runwayDir : (pointsOut[^1].Position - pointsOut[^2].Position).normalized;

            // Drops runway connections when cullRunway is set, anything turning 130 degrees or
            // more from the current heading, and anything not on the clampLeftRight side or
            // straight ahead.
            var connectionsOut = point.Connections.Where(c => !cullRunway || c.pathType != TaxiConnection.PathType.Runway)
                .Where(c => Vector3.Angle((c.endPoint.Position - point.Position).normalized, dir) < 130f)
                .Where(c => PositionUtilities.ReturnLeftRightFromVectors(runwayDir, (c.endPoint.Position - point.Position).normalized, true) == clampLeftRight
                            || PositionUtilities.ReturnLeftRightFromVectors(runwayDir, (c.endPoint.Position - point.Position).normalized, true) == PositionUtilities.LeftRight.Front)
                .OrderByDescending(c =>
                {
                    var firstDist = DistanceToRunway(TransformUtilities.TransformCoord(c.endPoint.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal);
                    var currentDist = DistanceToRunway(TransformUtilities.TransformCoord(point.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal);
                    // Once clear of the runway surface, rank candidates by how much
                    // they point toward the gate instead of by centerline distance.
                    if (gatePosition.sqrMagnitude > 0f && currentDist > runwayWidth)
                    {
                        return Vector3.Dot((c.endPoint.Position - point.Position).normalized,
                                           (gatePosition - point.Position).normalized);
                    }
                    return firstDist;
                });

            var connection = connectionsOut.FirstOrDefault();
            if (connection != null)
            {
                pointsOut.Add(connection.endPoint);
                angle += Vector3.Angle(dir, connection.endPoint.Position - point.Position);
            }

            point = connection != null ? connection.endPoint : null;

            if (point != null && point.IsRunwayHoldShort)
            {
                foundHoldShort = true;
            }
        }
        while (point != null && !point.IsRunwayHoldShort && pointsOut.Count < 30);

        return (foundHoldShort, angle, pointsOut);
    }

    /// <summary>
    /// Distance from pos to the point PointAlongPath returns for the start–end line; all three
    /// arguments must share the airport-anchored frame.
    /// </summary>
    private static float DistanceToRunway(Vector3 pos, Vector3 startPos, Vector3 endPos)
    {
        var spp = TransformUtilities.PointAlongPath(startPos, endPos, pos);
        return Vector3.Distance(pos, spp);
    }

    /// <summary>
    /// The first and last points are always kept. Neighbours are taken from the original list, not
    /// the trimmed one, so two close runway nodes in a row in the middle are both dropped.
    /// </summary>
    public static List<TaxiPoint> CullNodesCloseToRunway(List<TaxiPoint> points, WorldCoordinate airportAnchor, Vector3 rwStartLocal, Vector3 rwEndLocal, float proximityThreshold = 0.65f, float runwayThreshold = 1.0f)
    {
        var culledPoints = new List<TaxiPoint>();

        if (points.Count > 0)
        {
            culledPoints.Add(points[0]);
        }

        // Middle points (we check from index 1 to length - 2)
        for (int i = 1; i < points.Count - 1; i++)
        {
            var currentPoint = points[i];
            
            // Nodes on the runway are kept only when both neighbours are far enough away.
            // If it is not on the runway, it is a valid turnoff/taxiway node, so always keep it.
            if (DistanceToRunway(TransformUtilities.TransformCoord(currentPoint.WorldCoord, airportAnchor), rwStartLocal, rwEndLocal) < runwayThreshold)
            {
                var previousPoint = points[i - 1];
                var nextPoint = points[i + 1];

                float distToPrev = Vector3.Distance(previousPoint.Position, currentPoint.Position);
                float distToNext = Vector3.Distance(currentPoint.Position, nextPoint.Position);

                // Only keep if both connected nodes are more than the threshold away
                if (distToPrev > proximityThreshold && distToNext > proximityThreshold)
                {
                    culledPoints.Add(currentPoint);
                }
            }
            else
            {
                // Not a runway node, keep it
                culledPoints.Add(currentPoint);
            }
        }

        // The count check stops a one-point list from adding its only point twice.
        if (points.Count > 1)
        {
            culledPoints.Add(points[points.Count - 1]);
        }

        return culledPoints;
    }

    private static float SpeedAtDistance(float v0, float decel, float distance)
    {
        // Uses v² = v0² − 2·a·d; for example v0 7, decel 1 and distance 20 give 49 − 40 = 9, so 3.
        // The negated comparison turns both non-positive and NaN results into 0.
        float vSq = v0 * v0 - 2f * decel * distance;
        if (!(vSq > 0f)) return 0f;
        return Mathf.Sqrt(vSq);
    }

    /// <summary>
    /// Maximum exit speed for a turnoff based on the angle between runway
    /// heading and taxiway heading. Speeds are chosen in knots and converted
    /// to engine units (×0.5144444×0.1).
    /// </summary>
    public static float MaxSpeedForExitAngle(float angleDeg)
    {
        float speedKt;
        if (angleDeg <= 30f)       speedKt = 60f;
        else if (angleDeg <= 45f)  speedKt = 45f;
        else if (angleDeg <= 60f)  speedKt = 35f;
        else                        speedKt = 15f; // >60° is a hairpin / hard turn-in
        // Example: 30 degrees or less gives 60 × 0.5144444 × 0.1 ≈ 3.09, and over 60 degrees gives
        // about 0.77.
        return speedKt * 0.5144444f * 0.1f;
    }
}
