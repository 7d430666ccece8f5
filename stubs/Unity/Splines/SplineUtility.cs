// Part of the stand-in for the Unity engine: evaluation along a spline; spline t is normalized by arc length.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    /// <summary>
    /// Maps a normalized spline t to a curve and that curve's own t by walking the running total of
    /// curve lengths. Position, tangent and up-vector evaluation, knot-unit conversion, the
    /// nearest-point search and linear-distance stepping all build on that mapping. The auto-smooth
    /// helpers instead build knots from the neighbouring positions alone.
    /// </summary>
    public static class SplineUtility
    {
        public const float DefaultTension = 1f / 3f;
        public const float CatmullRomTension = 0.5f;
        public const int PickResolutionMin = 2;
        public const int PickResolutionDefault = 4;
        public const int PickResolutionMax = 64;

        /// <summary>Curve index holding spline t, with the curve's own t in curveT.</summary>
        public static int SplineToCurveT(this Spline spline, float splineT, out float curveT)
        {
            int count = spline.Count;
            if (count <= 1)
            {
                curveT = 0f;
                return 0;
            }
            float distance = math.clamp(splineT, 0f, 1f) * spline.GetLength();
            float start = 0f;
            int curves = spline.Closed ? count : count - 1;
            for (int i = 0; i < curves; i++)
            {
                float curveLength = spline.GetCurveLength(i);
                if (distance <= start + curveLength)
                {
                    curveT = spline.GetCurveInterpolation(i, distance - start);
                    return i;
                }
                start += curveLength;
            }
            curveT = 1f;
            return curves - 1;
        }

        /// <summary>Normalized spline t of a knot-unit position (curve index plus fraction, linear in length).</summary>
        public static float CurveToSplineT(this Spline spline, float curve)
        {
            int curves = spline.Closed ? spline.Count : spline.Count - 1;
            if (spline.Count <= 1 || curve < 0f)
                return 0f;
            if (curve >= curves)
                return 1f;
            int index = (int)Math.Floor(curve);
            float distance = 0f;
            for (int i = 0; i < index; i++)
                distance += spline.GetCurveLength(i);
            distance += spline.GetCurveLength(index) * (curve - index);
            float length = spline.GetLength();
            return length > 0f ? distance / length : 0f;
        }

        public static float ConvertIndexUnit(this Spline spline, float t, PathIndexUnit fromPathUnit, PathIndexUnit targetPathUnit)
        {
            if (fromPathUnit == targetPathUnit)
                return t;
            float normalized;
            switch (fromPathUnit)
            {
                case PathIndexUnit.Knot:
                    normalized = CurveToSplineT(spline, t);
                    break;
                case PathIndexUnit.Distance:
                    float length = spline.GetLength();
                    normalized = length <= 0f ? 0f : t / length;
                    break;
                default:
                    normalized = t;
                    break;
            }
            switch (targetPathUnit)
            {
                case PathIndexUnit.Knot:
                    return SplineToCurveT(spline, normalized, out float curveT) + curveT;
                case PathIndexUnit.Distance:
                    return normalized * spline.GetLength();
                default:
                    return normalized;
            }
        }

        public static float CalculateLength(this Spline spline) => spline.GetLength();

        public static float3 EvaluatePosition(this Spline spline, float t)
        {
            if (spline.Count < 1)
                return float.PositiveInfinity;
            int curve = SplineToCurveT(spline, t, out float curveT);
            return CurveUtility.EvaluatePosition(spline.GetCurve(curve), curveT);
        }

        public static float3 EvaluateTangent(this Spline spline, float t)
        {
            if (spline.Count < 1)
                return float.PositiveInfinity;
            int curve = SplineToCurveT(spline, t, out float curveT);
            return CurveUtility.EvaluateTangent(spline.GetCurve(curve), curveT);
        }

        /// <summary>The knots' up vectors blended along the curve, made square to the tangent.</summary>
        public static float3 EvaluateUpVector(this Spline spline, float t)
        {
            if (spline.Count < 1)
                return float3.zero;
            int curve = SplineToCurveT(spline, t, out float curveT);
            float3 tangent = CurveUtility.EvaluateTangent(spline.GetCurve(curve), curveT);
            Quaternion a = spline[curve].Rotation, b = spline[spline.NextIndex(curve)].Rotation;
            Vector3 up = Quaternion.Slerp(a, b, curveT) * Vector3.up;
            Vector3 flat = Vector3.ProjectOnPlane(up, tangent);
            return flat.sqrMagnitude > 1e-12f ? (float3)flat.normalized : (float3)up;
        }

        public static bool Evaluate(this Spline spline, float t, out float3 position, out float3 tangent, out float3 upVector)
        {
            if (spline.Count < 1)
            {
                position = tangent = upVector = float3.zero;
                return false;
            }
            position = EvaluatePosition(spline, t);
            tangent = EvaluateTangent(spline, t);
            upVector = EvaluateUpVector(spline, t);
            return true;
        }

        /// <summary>
        /// Nearest point on the spline to point, by sampling it as a polyline and narrowing around the best
        /// segment iterations times. Returns the distance; t is normalized.
        /// </summary>
        public static float GetNearestPoint(Spline spline, float3 point, out float3 nearest, out float t,
            int resolution = PickResolutionDefault, int iterations = 2)
        {
            nearest = float.PositiveInfinity;
            t = 0f;
            if (spline.Count < 1)
                return float.PositiveInfinity;
            float best = float.PositiveInfinity;
            float rangeStart = 0f, rangeLength = 1f;
            float length = spline.GetLength();
            for (int it = 0; it < iterations; it++)
            {
                int segments = (int)math.max(6f, math.min(1024f, math.sqrt(length * rangeLength) * resolution));
                float step = rangeLength / segments;
                float3 a = EvaluatePosition(spline, rangeStart);
                int bestSegment = 0;
                for (int i = 1; i <= segments; i++)
                {
                    float tb = rangeStart + step * i;
                    float3 b = EvaluatePosition(spline, tb);
                    float3 ab = b - a;
                    float lsq = math.lengthsq(ab);
                    float f = lsq > 0f ? math.clamp(math.dot(point - a, ab) / lsq, 0f, 1f) : 0f;
                    float3 onSegment = a + ab * f;
                    float d = math.distancesq(point, onSegment);
                    if (d < best)
                    {
                        best = d;
                        nearest = onSegment;
                        t = tb - step * (1f - f);
                        bestSegment = i - 1;
                    }
                    a = b;
                }
                rangeStart = math.max(0f, rangeStart + step * (bestSegment - 1));
                rangeLength = math.min(1f - rangeStart, step * 3f);
            }
            return math.sqrt(best);
        }

        /// <summary>Point at a straight-line distance from the point at fromT (negative goes back).</summary>
        public static float3 GetPointAtLinearDistance(this Spline spline, float fromT, float relativeDistance, out float resultPointT)
        {
            const float epsilon = 0.001f;
            if (fromT < 0f)
            {
                resultPointT = 0f;
                return EvaluatePosition(spline, 0f);
            }
            float length = spline.GetLength();
            float along = fromT * length;
            if (along + relativeDistance >= length)
            {
                resultPointT = 1f;
                return EvaluatePosition(spline, 1f);
            }
            if (along + relativeDistance <= 0f)
            {
                resultPointT = 0f;
                return EvaluatePosition(spline, 0f);
            }
            float3 from = EvaluatePosition(spline, fromT);
            bool forward = relativeDistance >= 0f;
            float residual = math.abs(relativeDistance);
            resultPointT = fromT;
            float3 p = from;
            while (residual > epsilon && (forward ? resultPointT < 1f : resultPointT > 0f))
            {
                along += forward ? residual : -residual;
                resultPointT = math.clamp(along / length, 0f, 1f);
                p = EvaluatePosition(spline, resultPointT);
                residual = math.abs(relativeDistance) - math.distance(from, p);
            }
            return p;
        }

        public static float3 GetAutoSmoothTangent(float3 previous, float3 current, float3 next, float tension = DefaultTension)
        {
            float d1 = math.length(current - previous);
            float d2 = math.length(next - current);
            if (d1 == 0f)
                return (next - current) * 0.1f;
            if (d2 == 0f)
                return (current - previous) * 0.1f;
            float d1a = math.pow(d1, tension), d1a2 = math.pow(d1, 2f * tension);
            float d2a = math.pow(d2, tension), d2a2 = math.pow(d2, 2f * tension);
            return (d1a2 * next - d2a2 * previous + (d2a2 - d1a2) * current) / (3f * d1a * (d1a + d2a));
        }

        public static BezierKnot GetAutoSmoothKnot(float3 position, float3 previous, float3 next, float3 normal, float tension = DefaultTension)
        {
            float3 tanIn = GetAutoSmoothTangent(next, position, previous, tension);
            float3 tanOut = GetAutoSmoothTangent(previous, position, next, tension);
            float lenIn = math.length(tanIn), lenOut = math.length(tanOut);
            float3 direction = tanOut;
            if (lenIn == 0f)
                lenIn = lenOut;
            if (lenOut == 0f)
            {
                lenOut = lenIn;
                direction = -tanIn;
            }
            return new BezierKnot(position, new float3(0f, 0f, -lenIn), new float3(0f, 0f, lenOut), GetKnotRotation(direction, normal));
        }

        internal static quaternion GetKnotRotation(float3 tangent, float3 normal)
        {
            if (math.lengthsq(tangent) == 0f)
                tangent = math.mul(Quaternion.FromToRotation(Vector3.up, normal), math.forward());
            float3 t = math.normalizesafe(tangent);
            float3 up = Mathf.Approximately(math.abs(math.dot(t, math.normalizesafe(normal))), 1f)
                ? math.cross(t, math.right())
                : (float3)Vector3.ProjectOnPlane(normal, tangent).normalized;
            return quaternion.LookRotationSafe(t, up);
        }
    }
}
