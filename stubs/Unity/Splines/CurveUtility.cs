// Part of the stand-in for the Unity engine: evaluation of one cubic Bezier curve.
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public static class CurveUtility
    {
        internal const int LutResolution = 30;

        public static float3 EvaluatePosition(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float u = 1f - t;
            return curve.P0 * (u * u * u) + curve.P1 * (3f * u * u * t) + curve.P2 * (3f * u * t * t) + curve.P3 * (t * t * t);
        }

        /// <summary>First derivative with respect to t (not normalized).</summary>
        public static float3 EvaluateTangent(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float u = 1f - t;
            return (curve.P1 - curve.P0) * (3f * u * u) + (curve.P2 - curve.P1) * (6f * u * t) + (curve.P3 - curve.P2) * (3f * t * t);
        }

        public static float3 EvaluateAcceleration(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            return (curve.P2 - 2f * curve.P1 + curve.P0) * (6f * (1f - t)) + (curve.P3 - 2f * curve.P2 + curve.P1) * (6f * t);
        }

        /// <summary>Length of the polyline through resolution evenly spaced samples.</summary>
        public static float CalculateLength(BezierCurve curve, int resolution = LutResolution)
        {
            float length = 0f;
            float3 prev = curve.P0;
            for (int i = 1; i < resolution; i++)
            {
                float3 p = EvaluatePosition(curve, i / (resolution - 1f));
                length += math.distance(prev, p);
                prev = p;
            }
            return length;
        }

        /// <summary>Chord plus control net, halved: a cheap estimate.</summary>
        public static float ApproximateLength(BezierCurve curve)
        {
            float chord = math.distance(curve.P0, curve.P3);
            float net = math.distance(curve.P0, curve.P1) + math.distance(curve.P1, curve.P2) + math.distance(curve.P2, curve.P3);
            return (chord + net) * 0.5f;
        }

        // Cumulative distance at each of the LUT's evenly spaced t samples.
        internal static float[] BuildDistanceTable(BezierCurve curve)
        {
            var lut = new float[LutResolution];
            float3 prev = curve.P0;
            for (int i = 1; i < LutResolution; i++)
            {
                float3 p = EvaluatePosition(curve, i / (LutResolution - 1f));
                lut[i] = lut[i - 1] + math.distance(prev, p);
                prev = p;
            }
            return lut;
        }

        internal static float DistanceToT(float[] lut, float distance)
        {
            if (distance <= 0f)
                return 0f;
            float length = lut[lut.Length - 1];
            if (distance >= length)
                return 1f;
            for (int i = 1; i < lut.Length; i++)
            {
                if (distance < lut[i])
                {
                    float f = (distance - lut[i - 1]) / (lut[i] - lut[i - 1]);
                    return (i - 1 + f) / (lut.Length - 1f);
                }
            }
            return 1f;
        }
    }
}
