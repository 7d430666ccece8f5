using System;
using System.Collections.Generic;
using Pathing;
using UnityEngine;
using UnityEngine.Splines;

namespace TrafficAI
{
    /// <summary>
    /// Moves a traffic aircraft on the ground along splines built from its taxi path (taxi,
    /// pushback, line-up, throttle-up).
    /// </summary>
    public class TrafficSplineController : MonoBehaviour
    {
        [SerializeField] private TrafficLogicController logicController;

        private TaxiPoint runwayHoldShortPos;

        public List<TaxiPoint> TaxiPath { get; } = new List<TaxiPoint>();
        public List<RunwayHoldShort> RunwayHoldShorts { get; } = new List<RunwayHoldShort>();
        public TaxiReservationSystem ReservationSystem => logicController.CurrentAirport?.airportInstance?.ReservationSystem;
        public Spline SplinePath { get; private set; }
        public float SplineLerpT { get; private set; }
        public bool TaxiToRunway { get; private set; }
        public string RunwayTargetId { get; private set; }

        public void SetRunwayHoldShortPos(TaxiPoint point) => runwayHoldShortPos = point;

        public void DestroySpline()
        {
            SplinePath = null;
            SplineLerpT = 0f;
        }

        public Vector3 OnTickLookAhead()
        {
            throw new NotImplementedException("issue 11");
        }

        public void OnTickTaxi(bool isWaiting, float speedModifier)
        {
            throw new NotImplementedException("issue 11");
        }

        public void OnTickTaxiPositionAndHold()
        {
            throw new NotImplementedException("issue 11");
        }

        public void OnTickThrottleUp()
        {
            throw new NotImplementedException("issue 11");
        }

        public void OnSplineIdle()
        {
            throw new NotImplementedException("issue 11");
        }

        public void GenerateTaxiSplinePath()
        {
            throw new NotImplementedException("issue 11");
        }

        public (bool, List<WorldPosition>) GeneratePushbackSpline(List<TaxiPoint> taxiWalkPath)
        {
            throw new NotImplementedException("issue 11");
        }

        public Spline GenerateTaxiOntoRunwaySpline()
        {
            throw new NotImplementedException("issue 11");
        }

        public Spline GenerateTaxiOntoRunwayBacktrackSpline()
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
