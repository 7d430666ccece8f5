using System;

namespace TrafficAI
{
    /// <summary>
    /// Places and flies traffic aircraft along their flight spline.
    /// </summary>
    public static class FlightController
    {
        public static void PositionAircraftAtRoutePercent(Aircraft aircraft, FlightSpline flightSpline, double routePercent, bool updateState = false)
        {
            throw new NotImplementedException("issue 11");
        }

        public static void PositionAircraftAtPercentage(Aircraft aircraft, FlightSpline flightSpline, float percentage, bool updateState)
        {
            throw new NotImplementedException("issue 11");
        }

        public static void TakeOff(Aircraft aircraft, FlightSpline flightSpline)
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
