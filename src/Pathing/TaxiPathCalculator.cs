using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathing
{
    /// <summary>
    /// A* taxi routing over an airport's taxi graph, gate walk-outs and pushback arcs.
    /// </summary>
    public class TaxiPathCalculator : MonoBehaviour
    {
        [SerializeField]
        private TaxiPathCostAsset costAsset;

        public TaxiPathCostAsset CostAsset => costAsset;
        public bool PathTreeReady { get; private set; }

        public event Action OnPathTreeReady;

        public List<TaxiPoint> WalkGateToJunction(Vector3 position, int maxSteps)
        {
            throw new NotImplementedException("issue 4");
        }

        public List<TaxiPoint> ReturnHoldShortsForRunway(string runwayId)
        {
            throw new NotImplementedException("issue 4");
        }

        public TaxiReadback ReturnTaxiReadback(Vector3 start, Vector3 end, string runwayId, List<string> runwayCrossingsIssued, TaxiDirection direction,
            Vector3 approachDirection = default, bool calculateRealDistance = false, bool setState = false, bool withRand = false, bool enableAirportQueue = false,
            PathingSearchType searchType = PathingSearchType.DirectionAndAngle, bool ignoreHoldShorts = false)
        {
            throw new NotImplementedException("issue 4");
        }

        public List<WorldPosition> CalculatePushbackPath(List<TaxiPoint> taxiPath, Aircraft aircraft)
        {
            throw new NotImplementedException("issue 4");
        }

        public enum PathingSearchType
        {
            DirectionAndAngle
        }
    }
}
