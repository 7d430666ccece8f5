/*
 * Moves a traffic aircraft on the ground by building a Unity Spline through a list of points and
 * advancing a normalised progress, SplineLerpT, along it. SetTaxiPath stores a route, and the
 * Generate methods turn a route, a pushback segment or a runway line-up into the current spline.
 * The OnTick methods pick a target speed, which Move turns into progress, and every step writes
 * back transform, heading, world coordinate and ground speed through Place. Spline positions are
 * in local units, so distances in metres are scaled by UnitsPerMeter, and the spline moves with
 * the world origin.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using Unity.Mathematics;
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
        private const float taxiSpeed = 15f * TransformUtilities.KnotsToMeterPerSecond;
        private const float lineUpSpeed = 8f * TransformUtilities.KnotsToMeterPerSecond;
        private const float lookAheadMeters = 60f;

        [SerializeField] private TrafficLogicController logicController;

        private TaxiPoint runwayHoldShortPos;
        private float splineLength;
        /// <summary>
        /// This is set only for the pushback spline, and it makes the aircraft face against its
        /// direction of travel.
        /// </summary>
        private bool reversing;

        public List<TaxiPoint> TaxiPath { get; } = new List<TaxiPoint>();
        public List<RunwayHoldShort> RunwayHoldShorts { get; } = new List<RunwayHoldShort>();
        public TaxiReservationSystem ReservationSystem => logicController.CurrentAirport?.airportInstance?.ReservationSystem;
        public Spline SplinePath { get; private set; }
        public float SplineLerpT { get; private set; }
        public bool TaxiToRunway { get; private set; }
        public string RunwayTargetId { get; private set; }

        private Aircraft Aircraft => logicController.Aircraft;
        private AircraftVelocityController Velocity => logicController.VelocityController;

        public void SetRunwayHoldShortPos(TaxiPoint point) => runwayHoldShortPos = point;

        /// <summary>
        /// Takes a computed route as the path to follow: to a runway when runwayId is given, else to a gate.
        /// </summary>
        public void SetTaxiPath(TaxiReadback readback, string runwayId)
        {
            TaxiPath.Clear();
            TaxiPath.AddRange(readback.taxiPointPath);
            RunwayHoldShorts.Clear();
            RunwayHoldShorts.AddRange(readback.runwayHoldShorts);
            // A null runwayId marks a gate route. The route is only stored here;
            // GenerateTaxiSplinePath later builds the spline from it.
            TaxiToRunway = runwayId != null;
            RunwayTargetId = runwayId;
        }

        public void DestroySpline()
        {
            SplinePath = null;
            SplineLerpT = 0f;
        }

        /// <summary>
        /// Follows the local world's origin when the player moves: the aircraft (its tug with it), its path and its runway entry point move by shift.
        /// </summary>
        public void ShiftOrigin(Vector3 shift)
        {
            transform.position += shift;
            if (Aircraft.ValidatedRunwayEntryPoint != Vector3.zero) Aircraft.SetValidatedRunwayEntryPoint(Aircraft.ValidatedRunwayEntryPoint + shift);
            // Comparing i with a null count is false, so the loop is skipped when there is no
            // spline. Each knot is a struct, so it is copied, changed and written back.
            for (int i = 0; i < SplinePath?.Count; i++)
            {
                BezierKnot knot = SplinePath[i];
                knot.Position += (float3)shift;
                SplinePath[i] = knot;
            }
        }

        public Vector3 OnTickLookAhead()
        {
            if (SplinePath == null || splineLength <= 0f) return Aircraft.FrontWheelPosition;
            // The look-ahead is turned into a fraction of the spline. For example, 60 m on a 600 m
            // spline adds 0.1, clamped at the end of the spline.
            float t = Mathf.Clamp01(SplineLerpT + lookAheadMeters * TransformUtilities.UnitsPerMeter / splineLength);
            return (Vector3)SplinePath.EvaluatePosition(t);
        }

        public void OnTickTaxi(bool isWaiting, float speedModifier)
        {
            Move(isWaiting ? 0f : taxiSpeed * speedModifier, 1.5f);
        }

        public void OnTickTaxiPositionAndHold()
        {
            // This is the distance left in metres. With 20 m left the target is the 8-knot line-up
            // speed, since 20 × 0.5 = 10 m/s is faster; below 5 m the target drops to zero and the
            // aircraft slows to a stop.
            float remaining = SplinePath == null ? 0f : (1f - SplineLerpT) * splineLength / TransformUtilities.UnitsPerMeter;
            Move(remaining < 5f ? 0f : Mathf.Min(lineUpSpeed, remaining * 0.5f), 1.5f);
        }

        public void OnTickThrottleUp()
        {
            Velocity.NullifySpeed();
            Place(transform.position, transform.forward);
        }

        public void OnSplineIdle()
        {
            Move(0f, 3f);
        }

        public void GenerateTaxiSplinePath()
        {
            BuildSpline(TaxiPath.Select(p => p.Position), false);
        }

        /// <summary>
        /// Builds the backwards push from the gate to the first junction; the rest of the walk stays as the taxi path.
        /// </summary>
        public (bool, List<WorldPosition>) GeneratePushbackSpline(List<TaxiPoint> taxiWalkPath)
        {
            // A junction is the first point after the start with more than two connections. When
            // none is found, the push ends at the second point.
            int junction = taxiWalkPath.FindIndex(1, p => p.Connections.Count > 2);
            if (junction < 1) junction = 1;
            List<Vector3> points = taxiWalkPath.Take(junction + 1).Select(p => p.Position).ToList();
            // Push back past the junction by a length of the aircraft so the nose clears it.
            Vector3 along = (points[^1] - points[^2]).normalized;
            // For example, a 40 m aircraft adds a knot 40 m past the junction, continuing along
            // the last segment.
            points.Add(points[^1] + along * Aircraft.AircraftData.AircraftLengthMeters * TransformUtilities.UnitsPerMeter);
            if (!BuildSpline(points, true)) return (false, null);
            TaxiPath.Clear();
            // The remaining taxi path starts at the junction point itself, so the forward taxi
            // begins from there.
            TaxiPath.AddRange(taxiWalkPath.Skip(junction));
            PlayerData playerData = logicController.PlayerData;
            return (true, points.Select(p => new WorldPosition(p, playerData)).ToList());
        }

        public Spline GenerateTaxiOntoRunwaySpline()
        {
            RunwayDetails runway = logicController.CurrentAirport.runwaysById[Aircraft.FlightPlan.planDepartRunway];
            Vector3 start = TransformUtilities.TransformCoord(runway.ReturnStartCoord(false), logicController.PlayerData);
            Vector3 direction = (TransformUtilities.TransformCoord(runway.ReturnEndCoord(), logicController.PlayerData) - start).normalized;
            // Join the centreline a little down the runway from where the aircraft entered it.
            float along = Mathf.Max(Vector3.Dot(transform.position - start, direction), 0f) + 60f * TransformUtilities.UnitsPerMeter;
            Vector3 onCentreline = start + direction * along;
            BuildSpline(new[] { transform.position, onCentreline, onCentreline + direction * 20f * TransformUtilities.UnitsPerMeter }, false);
            return SplinePath;
        }

        public Spline GenerateTaxiOntoRunwayBacktrackSpline()
        {
            RunwayDetails runway = logicController.CurrentAirport.runwaysById[Aircraft.FlightPlan.planDepartRunway];
            Vector3 start = TransformUtilities.TransformCoord(runway.ReturnStartCoord(false), logicController.PlayerData);
            Vector3 direction = (TransformUtilities.TransformCoord(runway.ReturnEndCoord(), logicController.PlayerData) - start).normalized;
            // The backtrack version ignores where the aircraft entered and always joins the
            // centreline 40 m from the threshold, running straight to 60 m.
            BuildSpline(new[] { transform.position, start + direction * 40f * TransformUtilities.UnitsPerMeter, start + direction * 60f * TransformUtilities.UnitsPerMeter }, false);
            return SplinePath;
        }

        private bool BuildSpline(IEnumerable<Vector3> points, bool isPushback)
        {
            // The aircraft's current position is always the first knot. Points within 0.05 units
            // of the previous knot are dropped so that no segment has zero length.
            List<Vector3> knots = new List<Vector3> { transform.position };
            foreach (Vector3 point in points)
            {
                if (Vector3.Distance(point, knots[^1]) > 0.05f) knots.Add(point);
            }
            if (knots.Count < 2)
            {
                DestroySpline();
                return false;
            }
            SplinePath = new Spline(knots.Select(k => new BezierKnot((float3)k)));
            splineLength = SplinePath.GetLength();
            SplineLerpT = 0f;
            reversing = isPushback;
            return true;
        }

        /// <summary>
        /// Pushes the aircraft along the spline toward targetSpeed (m/s), accelerating at acceleration m/s².
        /// </summary>
        public void Move(float targetSpeed, float acceleration)
        {
            float speed = Velocity.Accelerate(targetSpeed, acceleration);
            // Without a usable spline the aircraft is held with zero speed, and its position is
            // not written.
            if (SplinePath == null || splineLength <= 0f)
            {
                Velocity.NullifySpeed();
                return;
            }
            // Progress is the distance moved this frame over the spline length. For example, 7.7
            // m/s for 0.02 s on a 1000 m spline adds about 0.00015.
            SplineLerpT = Mathf.Clamp01(SplineLerpT + speed * TransformUtilities.UnitsPerMeter * Time.deltaTime / splineLength);
            // At the end of the spline the speed is nullified, so the aircraft stops at the last
            // knot rather than carrying speed.
            if (SplineLerpT >= 1f) Velocity.NullifySpeed();
            Vector3 tangent = (Vector3)SplinePath.EvaluateTangent(SplineLerpT);
            Place((Vector3)SplinePath.EvaluatePosition(SplineLerpT), reversing ? -tangent : tangent);
        }

        private void Place(Vector3 position, Vector3 forward)
        {
            transform.position = position;
            if (forward.sqrMagnitude > 0f)
            {
                transform.forward = forward.normalized;
                Aircraft.AircraftData.SetHeadingTrue(PositionUtilities.ReturnHeadingFromVector(forward));
            }
            Aircraft.WorldPosition.SetWorldCoordToPosition(position);
            Aircraft.AircraftData.SetGroundSpeedKnots(Velocity.CurrentSpeed / TransformUtilities.KnotsToMeterPerSecond);
            Velocity.StoreLastPosition(position);
        }
    }
}
