/*
 * A* routing over the taxi graph that AirportPathing hands over through SetPathTree. Until that
 * call the point list is empty, so every lookup returns null and every route is null.
 * ReturnTaxiReadback finds the cheapest point sequence, then FillRouteDetails turns it into
 * taxiway names and runway hold shorts. WalkGateToJunction and CalculatePushbackPath work on the
 * same points and on the IsValidPushbackPoint flags that AirportPathing sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pathing
{
    /// <summary>
    /// A* taxi routing over an airport's taxi graph, gate walk-outs and pushback arcs.
    /// </summary>
    public class TaxiPathCalculator : MonoBehaviour
    {
        // Extra cost factors for taxiing along a runway and the metres added for a turn sharper than 100 degrees.
        private const float runwayCostFactor = 5f;
        private const float targetRunwayCostFactor = 2f;
        /// <summary>
        /// For example, a 150 m runway segment costs 300 on the target runway and 750 on any other
        /// runway.
        /// </summary>
        private const float sharpTurnCostMeters = 300f;

        [SerializeField]
        private TaxiPathCostAsset costAsset;

        /// <summary>
        /// Replaced as a whole by SetPathTree; the calculator never copies or edits it.
        /// </summary>
        private List<TaxiPoint> points = new List<TaxiPoint>();
        private List<RunwayPath> runwayPaths = new List<RunwayPath>();

        public TaxiPathCostAsset CostAsset => costAsset;
        /// <summary>
        /// Set only by SetPathTree and never reset to false.
        /// </summary>
        public bool PathTreeReady { get; private set; }

        public event Action OnPathTreeReady;

        public void SetPathTree(List<TaxiPoint> points, List<RunwayPath> runwayPaths)
        {
            this.points = points;
            this.runwayPaths = runwayPaths;
            PathTreeReady = true;
            OnPathTreeReady?.Invoke();
        }

        public TaxiPoint ReturnClosestTaxiPoint(Vector3 position)
        {
            // Scans every point by squared distance. Returns null when there are no points.
            return points.OrderBy(point => (point.Position - position).sqrMagnitude).FirstOrDefault();
        }

        /// <summary>
        /// From the taxi point closest to the position, follows the single line of points out
        /// until a junction (three or more connections) or maxSteps.
        /// </summary>
        public List<TaxiPoint> WalkGateToJunction(Vector3 position, int maxSteps)
        {
            TaxiPoint current = ReturnClosestTaxiPoint(position);
            if (current == null)
            {
                return new List<TaxiPoint>();
            }

            List<TaxiPoint> walk = new List<TaxiPoint> { current };
            // The loop stops extending at a point with three or more connections, but that
            // junction point is still in the walk. For example, gate (1 connection), then a
            // 2-connection point, then a 3-connection point gives a walk of three.
            for (int i = 0; i < maxSteps && current.Connections.Count <= 2; i++)
            {
                // The first neighbour not already walked is taken, so the walk never turns back on
                // itself.
                TaxiPoint next = current.Connections.Select(connection => connection.endPoint).FirstOrDefault(point => !walk.Contains(point));
                // A dead end ends the walk early.
                if (next == null)
                {
                    break;
                }

                walk.Add(next);
                current = next;
            }

            return walk;
        }

        public List<TaxiPoint> ReturnHoldShortsForRunway(string runwayId)
        {
            // Only points with IsRunwayHoldShort set are returned; ILS hold shorts are not.
            return points.FindAll(point => point.IsRunwayHoldShort && point.RunwayHoldShortTarget != null && point.RunwayHoldShortTarget.RunwayPathContainsIdentifier(runwayId));
        }

        /// <summary>
        /// The A* route between the taxi points closest to start and end, with its taxiway names,
        /// the runway hold shorts on the way and the cost at each point; null when there is none.
        /// Taxiing along a runway costs more (least for the target runway), and unless
        /// calculateRealDistance is set sharp turns cost extra.
        /// </summary>
        public TaxiReadback ReturnTaxiReadback(Vector3 start, Vector3 end, string runwayId, List<string> runwayCrossingsIssued, TaxiDirection direction,
            Vector3 approachDirection = default, bool calculateRealDistance = false, bool setState = false, bool withRand = false, bool enableAirportQueue = false,
            PathingSearchType searchType = PathingSearchType.DirectionAndAngle, bool ignoreHoldShorts = false)
        {
            // Routing runs between the nearest graph points, not the exact positions.
            TaxiPoint startPoint = ReturnClosestTaxiPoint(start);
            TaxiPoint endPoint = ReturnClosestTaxiPoint(end);
            if (startPoint == null || endPoint == null)
            {
                return null;
            }

            Dictionary<TaxiPoint, float> gCosts = new Dictionary<TaxiPoint, float> { { startPoint, 0f } };
            Dictionary<TaxiPoint, TaxiPoint> cameFrom = new Dictionary<TaxiPoint, TaxiPoint>();
            PriorityQueue<TaxiPoint, float> open = new PriorityQueue<TaxiPoint, float>();
            HashSet<TaxiPoint> closed = new HashSet<TaxiPoint>();
            // The estimate is the straight-line distance between local positions to the end point.
            open.Enqueue(startPoint, Vector3.Distance(startPoint.LocalPosition, endPoint.LocalPosition));
            // A point can be queued more than once. Stale copies are dropped by the closed check
            // below.
            while (open.TryDequeue(out TaxiPoint current, out _))
            {
                // The search ends when the end point is dequeued; gCosts already holds its final
                // cost.
                if (current == endPoint)
                {
                    break;
                }

                if (!closed.Add(current))
                {
                    continue;
                }

                // previous is null at the start point, so the first leg never pays a turn cost.
                cameFrom.TryGetValue(current, out TaxiPoint previous);
                foreach (TaxiConnection connection in current.Connections)
                {
                    TaxiPoint next = connection.endPoint;
                    // Gates are never passed through, only entered as the destination. Closed
                    // connections are ignored.
                    if (closed.Contains(next) || (next.IsGate && next != endPoint) || connection.pathType == TaxiConnection.PathType.Closed)
                    {
                        continue;
                    }

                    float cost = connection.dist;
                    if (connection.pathType == TaxiConnection.PathType.Runway)
                    {
                        // The cheaper factor applies only when both ends lie within the target
                        // runway.
                        cost *= current.PointWithinRunwaysContainId(runwayId) && next.PointWithinRunwaysContainId(runwayId) ? targetRunwayCostFactor : runwayCostFactor;
                    }

                    // Compares the arrival heading with the leg's outgoing direction. A turn of
                    // more than 100 degrees, such as a U-turn, adds 300 unless
                    // calculateRealDistance is set.
                    if (!calculateRealDistance && previous != null && Vector3.Angle(current.LocalPosition - previous.LocalPosition, connection.outgoingDir) > 100f)
                    {
                        cost += sharpTurnCostMeters;
                    }

                    float g = gCosts[current] + cost;
                    if (!gCosts.TryGetValue(next, out float known) || g < known)
                    {
                        gCosts[next] = g;
                        cameFrom[next] = current;
                        open.Enqueue(next, g + Vector3.Distance(next.LocalPosition, endPoint.LocalPosition));
                    }
                }
            }

            // An unreachable end gives null. When start and end are the same point, the route is
            // that single point at cost 0.
            if (!gCosts.ContainsKey(endPoint))
            {
                return null;
            }

            TaxiReadback readback = new TaxiReadback();
            // Walks cameFrom back from the end point. TryGetValue sets point to null at a point
            // with no predecessor, which ends the loop. Inserting at index 0 leaves the path in
            // start-to-end order.
            for (TaxiPoint point = endPoint; point != null; cameFrom.TryGetValue(point, out point))
            {
                readback.taxiPointPath.Insert(0, point);
                readback.pathNodeGCosts.Insert(0, gCosts[point]);
                if (point == startPoint)
                {
                    break;
                }
            }

            // The total includes the runway and turn penalties unless calculateRealDistance was
            // set.
            readback.pathCost = gCosts[endPoint];
            FillRouteDetails(readback, runwayId, runwayCrossingsIssued ?? new List<string>(), ignoreHoldShorts);
            return readback;
        }

        /// <summary>
        /// Taxiway names in order, and each hold short the route passes on its way onto a runway:
        /// the last one for the target runway marks the route as holding short of it, the others
        /// are crossings (XRW entries) unless already issued.
        /// </summary>
        private void FillRouteDetails(TaxiReadback readback, string runwayId, List<string> runwayCrossingsIssued, bool ignoreHoldShorts)
        {
            List<TaxiPoint> path = readback.taxiPointPath;
            // Holds the indices where the route reaches a hold short from outside its runway. Hold
            // shorts passed while leaving the runway are not counted.
            List<int> entries = new List<int>();
            for (int i = 0; i < path.Count; i++)
            {
                if (path[i].IsRunwayHoldShort && path[i].RunwayHoldShortTarget != null && (i == 0 || !path[i - 1].PointWithinRunways.Contains(path[i].RunwayHoldShortTarget)))
                {
                    entries.Add(i);
                }
            }

            // The last entry for the target runway is where the route holds short. All other
            // entries are crossings.
            int last = entries.FindLastIndex(i => path[i].RunwayHoldShortTarget.RunwayPathContainsIdentifier(runwayId));
            int finalHoldShort = last >= 0 ? entries[last] : -1;
            readback.targetRunwayHasHoldShort = last >= 0;
            for (int i = 0; i < path.Count; i++)
            {
                if (i > 0)
                {
                    TaxiConnection connection = path[i - 1].ReturnConnectionTo(path[i]);
                    // Runway and parking segments add no name. A name is added only when it
                    // differs from the last non-XRW name, so A, crossing, A gives "A XRW.." and
                    // not a second A.
                    if (connection.pathType != TaxiConnection.PathType.Runway && connection.pathType != TaxiConnection.PathType.Parking
                        && !string.IsNullOrEmpty(connection.icao) && readback.taxiIcao.LastOrDefault(name => !name.StartsWith("XRW")) != connection.icao)
                    {
                        readback.taxiIcao.Add(connection.icao);
                    }
                }

                // Skips the final hold short, points that are not entries, and everything when
                // ignoreHoldShorts is set.
                if (ignoreHoldShorts || i == finalHoldShort || !entries.Contains(i))
                {
                    continue;
                }

                RunwayPath runwayPath = path[i].RunwayHoldShortTarget;
                // An earlier crossing of the target runway uses runwayId. Any other runway uses
                // the end identifier nearest the hold short.
                string identifier = runwayPath.RunwayPathContainsIdentifier(runwayId) ? runwayId : ReturnClosestEndIdentifier(runwayPath, path[i].Position);
                // A crossing already issued gets neither a hold short nor an XRW name.
                if (runwayCrossingsIssued.Contains(identifier))
                {
                    continue;
                }

                RunwayHoldShort holdShort = new RunwayHoldShort { RunwayIdentifier = identifier, HoldShortPos = path[i].Position, TaxiPointInstanceId = path[i].InstanceId, RunwayPathTarget = runwayPath };
                // PathToRunway runs from just after the hold short up to and including the first
                // point on that runway.
                for (int j = i + 1; j < path.Count; j++)
                {
                    holdShort.PathToRunway.Add(new RunwayHoldShort.PathPoint { point = path[j] });
                    if (path[j].PointWithinRunways.Contains(runwayPath))
                    {
                        break;
                    }
                }

                readback.runwayHoldShorts.Add(holdShort);
                readback.taxiIcao.Add("XRW" + identifier);
            }
        }

        private string ReturnClosestEndIdentifier(RunwayPath runwayPath, Vector3 position)
        {
            Vector3[] ends = runwayPath.ReturnStartEndPoints(runwayPath.IdentifierStart, false);
            // A tie goes to the start identifier.
            return Vector3.Distance(ends[0], position) <= Vector3.Distance(ends[1], position) ? runwayPath.IdentifierStart : runwayPath.IdentifierEnd;
        }

        /// <summary>
        /// The pushback from the aircraft's position back to the first point of the path that
        /// allows a pushback, in steps of about 10 m; null without a path.
        /// </summary>
        public List<WorldPosition> CalculatePushbackPath(List<TaxiPoint> taxiPath, Aircraft aircraft)
        {
            // Skips the first point of the path, then takes the first point that allows a
            // pushback. A null path gives null.
            TaxiPoint target = taxiPath?.Skip(1).FirstOrDefault(point => point.IsValidPushbackPoint);
            if (target == null)
            {
                return null;
            }

            PlayerData playerData = aircraft.CommonData.PlayerData;
            Vector3 start = aircraft.WorldPosition.Position;
            Vector3 end = target.Position;
            // One step per unit of distance, rounded up. For example, 7.2 gives 8 steps and 9
            // positions including both ends, and a distance of 0 gives two equal positions.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(start, end)));
            List<WorldPosition> pushback = new List<WorldPosition>();
            for (int i = 0; i <= steps; i++)
            {
                pushback.Add(new WorldPosition(Vector3.Lerp(start, end, i / (float)steps), playerData));
            }

            return pushback;
        }

        public enum PathingSearchType
        {
            DirectionAndAngle
        }
    }
}
