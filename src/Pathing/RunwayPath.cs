using System;
using System.Collections.Generic;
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

        public bool RunwayPathContainsIdentifier(string runwayId)
        {
            return IdentifierStart == runwayId || IdentifierEnd == runwayId;
        }

        public List<Vector3> ReturnAllTaxiEntryPoints(string runwayId, Vector3 origin)
        {
            throw new NotImplementedException("issue 4");
        }

        public void RemoveInvalidEntryPoint(string runwayId, Vector3 entryPoint)
        {
            throw new NotImplementedException("issue 4");
        }

        public int CalculateRemainingFeetFromPoint(string runwayId, Vector3 point)
        {
            throw new NotImplementedException("issue 4");
        }

        public Vector3 ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(string runwayId, Vector3 origin)
        {
            throw new NotImplementedException("issue 4");
        }

        public Vector3 ReturnClosestOnRunwayPointToThreshold(string runwayId)
        {
            throw new NotImplementedException("issue 4");
        }

        public Vector3[] ReturnStartEndPoints(string runwayId, bool extended)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
