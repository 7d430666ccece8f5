using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pathing
{
    /// <summary>
    /// A runway in the taxi graph: both end identifiers, its extended ends, width, the taxi points
    /// on it and its taxi entry points.
    /// </summary>
    public class RunwayPath
    {
        public string IdentifierStart { get; private set; }
        public string IdentifierEnd { get; private set; }
        public WorldCoordinate StartCoordExtended { get; private set; }
        public WorldCoordinate EndCoordExtended { get; private set; }
        public float WidthFeet { get; private set; }
        public List<TaxiPoint> AllPointsInRunway { get; private set; } = new List<TaxiPoint>();

        private readonly WorldCoordinate startCoord;
        private readonly WorldCoordinate endCoord;
        private readonly AirportInstance airportInstance;
        private readonly Dictionary<string, List<TaxiPoint>> invalidEntryPoints = new Dictionary<string, List<TaxiPoint>>();

        /// <summary>
        /// reverse is the runway's other end; null for a runway with one end.
        /// </summary>
        public RunwayPath(RunwayDetails runway, RunwayDetails reverse, AirportInstance airportInstance)
        {
            this.airportInstance = airportInstance;
            IdentifierStart = runway.runwayIdentifier;
            IdentifierEnd = reverse != null ? reverse.runwayIdentifier : runway.reverseRunwayIdentifier;
            StartCoordExtended = runway.ReturnStartCoord(true);
            EndCoordExtended = reverse != null ? reverse.ReturnStartCoord(true) : runway.ReturnEndCoord();
            startCoord = runway.ReturnStartCoord(false);
            endCoord = reverse != null ? reverse.ReturnStartCoord(false) : runway.ReturnEndCoord();
            WidthFeet = runway.widthFeet;
        }

        public bool RunwayPathContainsIdentifier(string runwayId)
        {
            return IdentifierStart == runwayId || IdentifierEnd == runwayId;
        }

        /// <summary>
        /// The threshold of the runway direction and the far end, in world positions.
        /// </summary>
        private (Vector3 threshold, Vector3 end) ReturnEnds(string runwayId)
        {
            PlayerData playerData = airportInstance.CommonData.PlayerData;
            Vector3 start = TransformUtilities.TransformCoord(startCoord, playerData);
            Vector3 end = TransformUtilities.TransformCoord(endCoord, playerData);
            return runwayId == IdentifierEnd ? (end, start) : (start, end);
        }

        /// <summary>
        /// Points on the runway with a connection to a taxi point off it.
        /// </summary>
        private List<TaxiPoint> ReturnEntryPoints(string runwayId)
        {
            invalidEntryPoints.TryGetValue(runwayId, out List<TaxiPoint> invalid);
            return AllPointsInRunway.FindAll(point => point.Connections.Exists(connection => !AllPointsInRunway.Contains(connection.endPoint))
                && (invalid == null || !invalid.Contains(point)));
        }

        public List<Vector3> ReturnAllTaxiEntryPoints(string runwayId, Vector3 origin)
        {
            return ReturnEntryPoints(runwayId).Select(point => point.Position).OrderBy(position => Vector3.Distance(position, origin)).ToList();
        }

        public void RemoveInvalidEntryPoint(string runwayId, Vector3 entryPoint)
        {
            TaxiPoint point = AllPointsInRunway.OrderBy(p => Vector3.Distance(p.Position, entryPoint)).FirstOrDefault();
            if (point == null)
            {
                return;
            }

            if (!invalidEntryPoints.ContainsKey(runwayId))
            {
                invalidEntryPoints[runwayId] = new List<TaxiPoint>();
            }

            invalidEntryPoints[runwayId].Add(point);
        }

        /// <summary>
        /// Feet of runway from the point (projected on the centreline) to the far end.
        /// </summary>
        public int CalculateRemainingFeetFromPoint(string runwayId, Vector3 point)
        {
            (Vector3 threshold, Vector3 end) = ReturnEnds(runwayId);
            Vector3 axis = end - threshold;
            float remainingUnits = axis.magnitude - Vector3.Dot(point - threshold, axis.normalized);
            return Mathf.Max(0, Mathf.RoundToInt(remainingUnits / TransformUtilities.UnitsPerMeter * 3.28084f));
        }

        /// <summary>
        /// Of the entries that leave (nearly) the full length, the one closest to origin; the
        /// on-runway point nearest the threshold when the runway has no entry.
        /// </summary>
        public Vector3 ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(string runwayId, Vector3 origin)
        {
            List<Vector3> entries = ReturnAllTaxiEntryPoints(runwayId, origin);
            if (entries.Count == 0)
            {
                return ReturnClosestOnRunwayPointToThreshold(runwayId);
            }

            int longest = entries.Max(entry => CalculateRemainingFeetFromPoint(runwayId, entry));
            return entries.First(entry => CalculateRemainingFeetFromPoint(runwayId, entry) >= longest * 0.9f);
        }

        public Vector3 ReturnClosestOnRunwayPointToThreshold(string runwayId)
        {
            Vector3 threshold = ReturnEnds(runwayId).threshold;
            TaxiPoint closest = AllPointsInRunway.OrderBy(point => Vector3.Distance(point.Position, threshold)).FirstOrDefault();
            return closest != null ? closest.Position : Vector3.zero;
        }

        public Vector3[] ReturnStartEndPoints(string runwayId, bool extended)
        {
            (Vector3 threshold, Vector3 end) = ReturnEnds(runwayId);
            if (extended)
            {
                PlayerData playerData = airportInstance.CommonData.PlayerData;
                threshold = TransformUtilities.TransformCoord(runwayId == IdentifierEnd ? EndCoordExtended : StartCoordExtended, playerData);
            }

            return new[] { threshold, end };
        }
    }
}
