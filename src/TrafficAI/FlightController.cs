/*
 * Moves traffic aircraft along a flight spline: it advances the spline's T by the distance covered
 * this frame, then copies the evaluated position, altitude and heading onto the aircraft. Speeds
 * are handled in metres per second and stored on the aircraft in knots. Ground contact decides
 * whether altitude comes from the spline. Positioning by percentage jumps straight to a point,
 * while Fly and TakeOff accelerate toward a target speed.
 */
using UnityEngine;
using UnityEngine.Splines;
using UnityEngine.Splines.Interpolators;

namespace TrafficAI
{
    /// <summary>
    /// Places and flies traffic aircraft along their flight spline.
    /// </summary>
    public static class FlightController
    {
        /// <summary>
        /// Accelerations in m/s per second, applied through MoveTowards on metres-per-second
        /// speeds.
        /// </summary>
        private const float takeoffAcceleration = 2.5f;
        private const float airborneAcceleration = 1f;
        private const float feetPerMeter = 3.28084f;

        public static void PositionAircraftAtRoutePercent(Aircraft aircraft, FlightSpline flightSpline, double routePercent, bool updateState = false)
        {
            PositionAircraftAtPercentage(aircraft, flightSpline, (float)routePercent, updateState);
        }

        public static void PositionAircraftAtPercentage(Aircraft aircraft, FlightSpline flightSpline, float percentage, bool updateState)
        {
            // A null or empty spline leaves the aircraft where it is.
            if (flightSpline == null || flightSpline.IsEmpty) return;
            flightSpline.SetSplineT(percentage);
            Place(aircraft, flightSpline, false);
            // Optionally treats the aircraft as airborne with the gear up, cruising at the
            // spline's planned speed at that point.
            if (updateState)
            {
                aircraft.AircraftData.SetIsOnGround(false);
                aircraft.AircraftData.SetIsGearDown(false);
                aircraft.AircraftData.SetAirSpeedKnots(ReturnSplineSpeed(flightSpline) / TransformUtilities.KnotsToMeterPerSecond);
            }
        }

        /// <summary>
        /// The takeoff roll: accelerates along the spline on the runway and leaves the ground at rotation speed.
        /// </summary>
        public static void TakeOff(Aircraft aircraft, FlightSpline flightSpline)
        {
            float rotateSpeed = aircraft.AircraftPerformanceData.takeoff.speed * TransformUtilities.KnotsToMeterPerSecond;
            // Keeps accelerating past rotation even where the spline's speed is lower: with a
            // rotation speed of 70 m/s, the target is at least 91 m/s.
            float target = Mathf.Max(ReturnSplineSpeed(flightSpline), rotateSpeed * 1.3f);
            Fly(aircraft, flightSpline, target, takeoffAcceleration);
            // Uses the speed already updated for this frame. Below rotation speed the aircraft
            // stays pinned to the origin airport's altitude; from then on the gear is raised on
            // every tick.
            bool onGround = aircraft.AircraftData.AirSpeedKnots * TransformUtilities.KnotsToMeterPerSecond < rotateSpeed;
            aircraft.AircraftData.SetIsOnGround(onGround);
            if (onGround) aircraft.AircraftData.SetAltitude(aircraft.FlightPlan.planOriginAirportAltitude);
            else aircraft.AircraftData.SetIsGearDown(false);
        }

        /// <summary>
        /// Moves the aircraft along its spline for this frame at the spline's planned speed.
        /// </summary>
        public static void Fly(Aircraft aircraft, FlightSpline flightSpline)
        {
            float planned = ReturnSplineSpeed(flightSpline);
            // A positive DesiredSpeed caps the planned speed (planned 120 and desired 90 gives
            // 90), while zero or less uses the planned speed.
            Fly(aircraft, flightSpline, aircraft.DesiredSpeed > 0f ? Mathf.Min(planned, aircraft.DesiredSpeed) : planned, airborneAcceleration);
        }

        private static void Fly(Aircraft aircraft, FlightSpline flightSpline, float targetSpeed, float acceleration)
        {
            // Speed changes by at most acceleration × deltaTime per frame. T then advances by the
            // distance covered divided by spline length, and a zero-length spline leaves T
            // unchanged.
            float speed = Mathf.MoveTowards(aircraft.AircraftData.AirSpeedKnots * TransformUtilities.KnotsToMeterPerSecond, targetSpeed, acceleration * Time.deltaTime);
            if (flightSpline.SplineLength > 0f)
                flightSpline.SetSplineT(flightSpline.SplineT + speed * TransformUtilities.UnitsPerMeter * Time.deltaTime / flightSpline.SplineLength);
            aircraft.AircraftData.SetAirSpeedKnots(speed / TransformUtilities.KnotsToMeterPerSecond);
            // Ground speed is set equal to airspeed.
            aircraft.AircraftData.SetGroundSpeedKnots(speed / TransformUtilities.KnotsToMeterPerSecond);
            Place(aircraft, flightSpline, true);
        }

        public static float ReturnSplineSpeed(FlightSpline flightSpline)
        {
            // Reads the "horizontalSpeed" data at the current T, interpolated linearly, and falls
            // back to 100 when that data is missing or empty.
            return flightSpline.Spline.TryGetFloatData("horizontalSpeed", out SplineData<float> speed) && speed.Count > 0
                ? speed.Evaluate(flightSpline.Spline, flightSpline.SplineT, new LerpFloat()) : 100f;
        }

        private static void Place(Aircraft aircraft, FlightSpline flightSpline, bool keepAltitudeOnGround)
        {
            flightSpline.EvaluatePosition(aircraft.AnchorCoord, out Vector3 position, out Vector3 tangent, out _);
            // Converts the height from scene units to metres, then to feet, before any ground
            // clamp: 300 m gives about 984 ft.
            float altitude = position.y / TransformUtilities.UnitsPerMeter * feetPerMeter;
            // An aircraft on the ground is placed at scene height 0.
            if (aircraft.AircraftData.IsOnGround) position.y = 0f;
            aircraft.transform.position = position;
            aircraft.WorldPosition.SetWorldCoordToPosition(position);
            // Fly keeps the altitude of an aircraft on the ground (TakeOff sets it to the origin's
            // altitude), while direct positioning always takes the altitude from the spline.
            if (!(keepAltitudeOnGround && aircraft.AircraftData.IsOnGround)) aircraft.AircraftData.SetAltitude(altitude);
            tangent.y = 0f;
            // The tangent is flattened to the horizontal, and heading and facing are updated only
            // when it is non-zero.
            if (tangent.sqrMagnitude > 0f)
            {
                aircraft.transform.forward = tangent.normalized;
                aircraft.AircraftData.SetHeadingTrue(PositionUtilities.ReturnHeadingFromVector(tangent));
            }
        }
    }
}
