using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathing
{
    /// <summary>
    /// An airport's taxi graph: its runway paths and the path calculator working on them.
    /// </summary>
    public class AirportPathing : MonoBehaviour
    {
        [SerializeField]
        private TaxiPathCalculator pathCalculator;

        private readonly List<RunwayPath> runwayPaths = new List<RunwayPath>();

        public TaxiPathCalculator PathCalculator => pathCalculator;

        public RunwayPath ReturnRunwayPathById(string runwayId)
        {
            return runwayPaths.Find(path => path.RunwayPathContainsIdentifier(runwayId));
        }

        public void GenerateOutgoingPathByGateRadius(WorldPosition gatePosition, string runwayId, bool extendedThreshold)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
