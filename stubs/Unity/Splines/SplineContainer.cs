// Part of the stand-in for the Unity engine: a component holding splines; its evaluations are in world space.
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    /// <summary>
    /// Keeps a list whose first spline backs the overloads without an index; results are mapped
    /// into world space through the transform.
    /// </summary>
    public class SplineContainer : MonoBehaviour
    {
        readonly List<Spline> splines = new List<Spline> { new Spline() };

        public Spline Spline
        {
            get => splines.Count > 0 ? splines[0] : null;
            set
            {
                if (splines.Count > 0) splines[0] = value;
                else splines.Add(value);
            }
        }

        public IReadOnlyList<Spline> Splines
        {
            get => splines;
            set
            {
                splines.Clear();
                splines.AddRange(value);
            }
        }

        public Spline this[int index] => splines[index];

        public Spline AddSpline()
        {
            var spline = new Spline();
            splines.Add(spline);
            return spline;
        }

        public void AddSpline(Spline spline) => splines.Add(spline);
        public bool RemoveSpline(Spline spline) => splines.Remove(spline);
        public void RemoveSplineAt(int index) => splines.RemoveAt(index);

        public float3 EvaluatePosition(float t) => EvaluatePosition(Spline, t);
        public float3 EvaluatePosition(int splineIndex, float t) => EvaluatePosition(splines[splineIndex], t);
        public float3 EvaluatePosition(Spline spline, float t) => transform.TransformPoint(spline.EvaluatePosition(t));

        public float3 EvaluateTangent(float t) => EvaluateTangent(Spline, t);
        public float3 EvaluateTangent(int splineIndex, float t) => EvaluateTangent(splines[splineIndex], t);
        public float3 EvaluateTangent(Spline spline, float t) => transform.rotation * (Vector3)spline.EvaluateTangent(t);

        public float3 EvaluateUpVector(float t) => transform.rotation * (Vector3)Spline.EvaluateUpVector(t);

        public bool Evaluate(float t, out float3 position, out float3 tangent, out float3 upVector) => Evaluate(Spline, t, out position, out tangent, out upVector);

        public bool Evaluate(Spline spline, float t, out float3 position, out float3 tangent, out float3 upVector)
        {
            bool ok = spline.Evaluate(t, out position, out tangent, out upVector);
            position = transform.TransformPoint(position);
            tangent = transform.rotation * (Vector3)tangent;
            upVector = transform.rotation * (Vector3)upVector;
            return ok;
        }

        /// <summary>
        /// Unlike Unity, which gives this length in world space, this stub returns the spline's
        /// local length, so any scale on the transform is ignored.
        /// </summary>
        public float CalculateLength() => Spline.GetLength();
        public float CalculateLength(int splineIndex) => splines[splineIndex].GetLength();
    }
}
