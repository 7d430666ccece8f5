// Part of the stand-in for the Unity engine: one cubic Bezier segment.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public struct BezierCurve : IEquatable<BezierCurve>
    {
        public float3 P0, P1, P2, P3;

        public BezierCurve(float3 p0, float3 p1, float3 p2, float3 p3)
        {
            P0 = p0;
            P1 = p1;
            P2 = p2;
            P3 = p3;
        }

        /// <summary>The curve from a's out tangent to b's in tangent, both rotated by their knot.</summary>
        public BezierCurve(BezierKnot a, BezierKnot b) : this(a.Position, a.Position + math.mul(a.Rotation, a.TangentOut),
            b.Position + math.mul(b.Rotation, b.TangentIn), b.Position) { }

        public float3 Tangent0 => P1 - P0;
        public float3 Tangent1 => P2 - P3;

        public bool Equals(BezierCurve other) => P0.Equals(other.P0) && P1.Equals(other.P1) && P2.Equals(other.P2) && P3.Equals(other.P3);
        public override bool Equals(object obj) => obj is BezierCurve c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(P0, P1, P2, P3);
    }
}
