using UnityEngine;

namespace VectorInstructions
{
    public static class VectoringUtilities
    {
        /// <summary>
        /// Calculates a coefficient based on the angle between the forward direction and the direction to the target.
        /// The coefficient is in the range [0, 2]: 0 when facing the target, 2 when facing away.
        /// </summary>
        /// <param name="targetPos">Target position.</param>
        /// <param name="originPos">Origin position.</param>
        /// <param name="forwardDir">Forward direction at the origin.</param>
        /// <returns>Heading error coefficient.</returns>
        public static float ReturnHeadingErrorCoefficent(Vector3 targetPos, Vector3 originPos, Vector3 forwardDir)
        {
            Vector3 dirToTarget = (targetPos - originPos).normalized;
            float dot = Vector3.Dot(forwardDir, dirToTarget);
            // A dot product of 1 (facing the target) maps to 0, and -1 (facing away) maps to 2. A
            // right angle gives 1.
            return Mathf.Lerp(2, 0, (dot + 1f) / 2f);
        }

        /// <summary>
        /// Determines the side of a line a point is on.
        /// </summary>
        public static AircraftVectorCalculator.PositionRelativeToLine ReturnSideOfPlane(Vector3 samplePoint, Vector3 pointA, Vector3 pointB, float buffer)
        {
            Vector3 lineDir = (pointB - pointA).normalized;
            Vector3 pointDir = (samplePoint - pointA);
            Vector3 crossProduct = Vector3.Cross(lineDir, pointDir);
            // The cross product's length is the perpendicular distance from the line, because
            // lineDir has unit length. Dividing by 0.1 puts it in the same units as buffer, the
            // same scale RadiusLerp uses.
            if ((crossProduct.magnitude / lineDir.magnitude) / 0.1f <= buffer)
                return AircraftVectorCalculator.PositionRelativeToLine.Centered;
            // The sign of the vertical component tells which side of A→B the point is on. Zero
            // counts as Right.
            if (Vector3.Dot(Vector3.up, crossProduct) <= 0)
                return AircraftVectorCalculator.PositionRelativeToLine.Right;
            return AircraftVectorCalculator.PositionRelativeToLine.Left;
        }

        /// <summary>
        /// Interpolates an out value between 1 and 0 based on the distance of the sample position in relation to the inner and outer radius.
        /// </summary>
        public static float RadiusLerp(Vector3 samplePos, Vector3 center, float innerRadius, float outerRadius)
        {
            // The distance is scaled by 1/0.1 so it is in the same units as the radii.
            float dist = Vector3.Distance(samplePos, center) / 0.1f;
            if (dist <= innerRadius)
                return 1f;
            if (dist >= outerRadius)
                return 0f;
            return Mathf.InverseLerp(outerRadius, innerRadius, dist);
        }

        public static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
        {
            Vector3 ab = b - a;
            Vector3 av = value - a;
            float magnitudeAB = ab.magnitude;
            if (magnitudeAB == 0) return 0f;
            // This projects the value onto the line from a to b and clamps the result to [0, 1]. A
            // zero-length segment returns 0.
            return Mathf.Clamp01(Vector3.Dot(av, ab.normalized) / magnitudeAB);
        }

        /// <summary>
        /// Returns the aircrafts heading based on a direction vector.
        /// </summary>
        public static float ReturnHeading(Vector3 direction)
        {
            // Atan2(x, z) measures clockwise from +Z, so +Z is 0° and +X is 90°. A zero result is
            // reported as 360.
            float angle = (Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg + 360f) % 360f;
            if (angle == 0)
                angle = 360f;
            return angle;
        }

        /// <summary>
        /// Determines if two headings are within a certain buffer of each other
        /// </summary>
        public static bool CompareHeadingsWithinBuffer(float headingA, float headingB, float buffer)
        {
            headingA = (headingA + 360f) % 360f;
            headingB = (headingB + 360f) % 360f;
            return Mathf.Abs(Mathf.DeltaAngle(headingA, headingB)) <= buffer;
        }

        /// <summary>
        /// More speed = longer intercept.
        /// </summary>
        public static float ReturnProjectedTimeSeconds(float currentSpeed, float projectedTimeSecondsMin, float projectedTimeSecondsMax)
        {
            // Clamp speed to known bounds
            float speedMin = 70f;   // slow GA
            // Speeds outside 70–500 kt are clamped, so at 285 kt the result sits halfway between
            // min and max.
            float speedMax = 500f;  // fast jet
            float clampedSpeed = Mathf.Clamp(currentSpeed, speedMin, speedMax);

            // Normalize speed to [0,1] range
            float speedT = Mathf.InverseLerp(speedMin, speedMax, clampedSpeed);

            // Faster = larger value
            return Mathf.Lerp(projectedTimeSecondsMin, projectedTimeSecondsMax, speedT);
        }
    }
}
