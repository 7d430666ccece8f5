/*
 * Finds the horizontal center of curvature at a point on a spline. EvaluateCurvatureCenter maps
 * the spline parameter to one Bezier segment and measures curvature from its tangent and
 * acceleration with y zeroed. It then offsets the unflattened position by the radius toward the
 * inside of the turn. float3.zero stands for both an empty spline and a straight stretch.
 */
using UnityEngine;
using Unity.Mathematics;
using UnityEngine.Splines;

public static class FlatCurvatureUtility
{
        private static float3 EvaluateAcceleration(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            // Second derivative of the cubic Bezier; zeroing y keeps only the horizontal turn.
            float3 flatAcceleration = curve.P0 * (-6 * t + 6) + curve.P1 * (18 * t - 12) + curve.P2 * (-18 * t + 6) + curve.P3 * (6 * t);
            flatAcceleration.y = 0; // Flatten acceleration
            return flatAcceleration;
        }

        private static float3 EvaluateTangent(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float t2 = t * t;
            float3 flatTangent = curve.P0 * (-3 * t2 + 6 * t - 3) + curve.P1 * (9 * t2 - 12 * t + 3) + curve.P2 * (-9 * t2 + 6 * t)  + curve.P3 * (3 * t2);
            flatTangent.y = 0; // Flatten tangent
            return flatTangent;
        }

        private static float EvaluateFlatCurvature(BezierCurve curve, float t)
        {
            t = math.clamp(t, 0f, 1f);
            float3 flatTangent = EvaluateTangent(curve, t);
            float3 flatAcceleration = EvaluateAcceleration(curve, t);

            float normTangent = math.lengthsq(flatTangent);
            float normAcceleration = math.lengthsq(flatAcceleration);
            float omegaValueTerm = math.dot(flatTangent, flatAcceleration);
            
            // |T|²|A|² minus (T·A)² equals |T×A|², so the curvature is |T×A|/|T|³. Example:
            // T=(1,0,0) and A=(0,0,2) give sqrt(4)/1 = 2, a radius of 0.5.
            float crossTerm = normTangent * normAcceleration - omegaValueTerm * omegaValueTerm;
            float den = normTangent * math.length(flatTangent);
            // A near-zero tangent gives 0 instead of a division.
            return den > math.FLT_MIN_NORMAL ? math.sqrt(math.max(crossTerm, 0f)) / den : 0f;
        }

        public static float3 EvaluateCurvatureCenter(UnityEngine.Splines.Spline spline, float t)
        {
            if (spline.Count < 1)
                return float3.zero;

            float curveT;
            int curveIndex = UnityEngine.Splines.SplineUtility.SplineToCurveT(spline, t, out curveT);
            UnityEngine.Splines.BezierCurve curve = spline.GetCurve(curveIndex);
            float curvature = EvaluateFlatCurvature(curve, curveT);
            if (curvature != 0f)
            {
                float radius = 1f / curvature;
                float3 position = UnityEngine.Splines.CurveUtility.EvaluatePosition(curve, curveT);
                float3 tangent = EvaluateTangent(curve, curveT);
                float3 flatBinormal = math.normalize(math.cross(EvaluateAcceleration(curve, curveT), tangent));
                // With flat vectors the binormal is vertical, and tangent × binormal points toward
                // the acceleration side. In the example it is (0,0,1), so the center lies 0.5
                // along +z.
                float3 flatRadius = math.normalize(math.cross(tangent, flatBinormal));
                return position + radius * flatRadius;
            }
            else
                return float3.zero;
            
            
        }
}
