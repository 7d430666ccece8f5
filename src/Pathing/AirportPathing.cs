/*
 * Builds an airport's taxi graph and uses it for gate departures. SyncAirport turns the airport's
 * runways and raw taxi points into RunwayPath and TaxiPoint objects and hands them to the
 * serialized TaxiPathCalculator. After that handoff, GenerateOutgoingPathByGateRadius can walk out
 * of a gate and route to a runway. SyncAirport also stores the airport instance that
 * ReturnClosestRunwayPath reads player data from, so it must run before either of the other two
 * methods does anything.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pathing
{
    /// <summary>
    /// An airport's taxi graph: its runway paths and the path calculator working on them.
    /// </summary>
    public class AirportPathing : MonoBehaviour, IAirportController
    {
        [SerializeField]
        private TaxiPathCalculator pathCalculator;

        /// <summary>
        /// One entry per runway pair, rebuilt from scratch on each SyncAirport.
        /// </summary>
        private readonly List<RunwayPath> runwayPaths = new List<RunwayPath>();
        private AirportInstance airportInstance;

        public TaxiPathCalculator PathCalculator => pathCalculator;

        public RunwayPath ReturnRunwayPathById(string runwayId)
        {
            return runwayPaths.Find(path => path.RunwayPathContainsIdentifier(runwayId));
        }

        /// <summary>
        /// Builds the taxi graph from the airport's raw taxi points: nodes, two-way connections,
        /// runway paths with the points on them and the runway each hold short protects.
        /// </summary>
        public void SyncAirport(Airport airport, AirportInstance airportInstance)
        {
            this.airportInstance = airportInstance;
            runwayPaths.Clear();
            foreach (RunwayDetails runway in airport.runways)
            {
                // If an existing path already answers to this identifier, the runway is skipped,
                // so a runway and its reverse end share a single path.
                if (ReturnRunwayPathById(runway.runwayIdentifier) == null)
                {
                    // The reverse runway is null when no runway carries the reverse identifier.
                    runwayPaths.Add(new RunwayPath(runway, airport.runways.Find(r => r.runwayIdentifier == runway.reverseRunwayIdentifier), airportInstance));
                }
            }

            // All points are created in this first pass so that the second pass can link to any
            // endId, whatever order the raw points come in. A repeated raw id overwrites the
            // earlier point.
            Dictionary<string, TaxiPoint> points = new Dictionary<string, TaxiPoint>();
            foreach (TaxiPointRaw raw in airport.rawTaxiPoints)
            {
                Vector3 bias = AirportLoader.ReturnBiasMeters(new WorldCoordinate(raw.latitude, raw.longitude), airport.WorldCoord);
                // The first argument is true only for a point with exactly one connection, a dead
                // end. The offset is taken from the airport's coordinate.
                points[raw.id] = new TaxiPoint(raw.connections.Count == 1, raw.pointType, raw.orientation, bias.x, bias.z, airportInstance);
            }

            foreach (TaxiPointRaw raw in airport.rawTaxiPoints)
            {
                TaxiPoint point = points[raw.id];
                foreach (TaxiPointRaw.Connection connection in raw.connections)
                {
                    // An endId with no matching raw point makes this indexer throw.
                    TaxiPoint endPoint = points[connection.endId];
                    point.AddConnection(endPoint, connection.name, endPoint.IsGate, connection.pathType, connection.widthFeet);
                    // A point on a runway connection joins the nearest runway path once. The
                    // Contains check stops a point with several runway connections from being
                    // added twice.
                    if (connection.pathType == (int)TaxiConnection.PathType.Runway && ReturnClosestRunwayPath(point) is RunwayPath runwayPath && !runwayPath.AllPointsInRunway.Contains(point))
                    {
                        point.AddPointWithinRunway(runwayPath);
                        runwayPath.AllPointsInRunway.Add(point);
                    }
                }

                // Runs only after every connection of this point has been added.
                point.RecalculateDistances();
            }

            // Runs after all runway memberships are set. Each hold short, ILS ones included, is
            // aimed at the runway path nearest to it.
            foreach (TaxiPoint point in points.Values.Where(p => p.IsRunwayHoldShort || p.IsILSRunwayHoldShort))
            {
                point.SetRunwayHoldShortTarget(ReturnClosestRunwayPath(point));
            }

            // Marks the calculator's tree as ready and fires its ready event.
            pathCalculator.SetPathTree(points.Values.ToList(), runwayPaths);
        }

        /// <summary>
        /// Picks the runway path whose extended centreline segment, moved into local coordinates
        /// with the player data, lies nearest to the point in the x/z plane. Returns null when
        /// there are no runway paths.
        /// </summary>
        private RunwayPath ReturnClosestRunwayPath(TaxiPoint point)
        {
            PlayerData playerData = airportInstance.CommonData.PlayerData;
            Vector2 position = new Vector2(point.Position.x, point.Position.z);
            return runwayPaths.OrderBy(path =>
            {
                Vector3 start = TransformUtilities.TransformCoord(path.StartCoordExtended, playerData);
                Vector3 end = TransformUtilities.TransformCoord(path.EndCoordExtended, playerData);
                return TransformUtilities.PointToLineSegmentDist(position, new Vector2(start.x, start.z), new Vector2(end.x, end.z));
            }).FirstOrDefault();
        }

        /// <summary>
        /// Marks the points of the walk out of the gate that lie within the gate's radius as no
        /// pushback points and logs the outgoing taxi route to the runway.
        /// </summary>
        public void GenerateOutgoingPathByGateRadius(WorldPosition gatePosition, string runwayId, bool extendedThreshold)
        {
            // Before SyncAirport has run, the calculator has no graph, so nothing happens.
            if (!pathCalculator.PathTreeReady)
            {
                return;
            }

            Vector3 position = gatePosition.Position;
            // Takes the nearest gate. With no gates the radius is 0, so every walked point counts
            // as a valid pushback point.
            GateDetails gate = airportInstance.Airport.gates.OrderBy(g => Vector3.Distance(g.Position, position)).FirstOrDefault();
            float radiusUnits = gate != null ? gate.radius * TransformUtilities.UnitsPerMeter : 0f;
            // Walks at most 50 steps out from the gate toward the first junction.
            foreach (TaxiPoint point in pathCalculator.WalkGateToJunction(position, 50))
            {
                // Points inside the gate radius cannot end a pushback. For example, with a 30 m
                // radius, a point 20 m out is false and one 40 m out is true.
                // CalculatePushbackPath later stops at the first true point.
                point.IsValidPushbackPoint = Vector3.Distance(point.Position, position) > radiusUnits;
            }

            RunwayPath runwayPath = ReturnRunwayPathById(runwayId);
            if (runwayPath == null)
            {
                return;
            }

            Vector3 entry = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, position);
            // No crossings are issued yet, so every runway crossing on the route appears in the
            // readback.
            TaxiReadback readback = pathCalculator.ReturnTaxiReadback(position, entry, runwayId, new List<string>(), TaxiDirection.Outgoing);
            if (readback != null)
            {
                // The route is only logged here and is not stored.
                EventLogger.Log($"[Pathing] {airportInstance.Airport.icaoId} outgoing path from {gate?.GateNameNumberInternal} to runway {runwayId}: via {string.Join(" ", readback.taxiIcao)}, {readback.taxiPointPath.Count} points, hold short {(readback.targetRunwayHasHoldShort ? "yes" : "no")}", false);
            }
        }
    }
}
