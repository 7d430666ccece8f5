// Part of the stand-in for the Unity engine: a spline knot; tangents are in the knot's rotated space.
using System;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    [Serializable]
    public struct BezierKnot : IEquatable<BezierKnot>
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;
        public quaternion Rotation;

        public BezierKnot(float3 position) : this(position, 0f, 0f, quaternion.identity) { }

        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut) : this(position, tangentIn, tangentOut, quaternion.identity) { }

        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        {
            Position = position;
            TangentIn = tangentIn;
            TangentOut = tangentOut;
            Rotation = rotation;
        }

        /// <summary>Puts both tangents on the knot's z axis and turns the rotation to the leading tangent.</summary>
        internal BezierKnot BakeTangentDirectionToRotation(bool mirrored, BezierTangent main)
        {
            float lenIn = math.length(TangentIn), lenOut = math.length(TangentOut);
            if (mirrored)
                lenIn = lenOut = main == BezierTangent.In ? lenIn : lenOut;
            float3 lead = math.mul(Rotation, main == BezierTangent.In ? -TangentIn : TangentOut);
            return new BezierKnot(Position, new float3(0f, 0f, -lenIn), new float3(0f, 0f, lenOut),
                SplineUtility.GetKnotRotation(lead, math.mul(Rotation, math.up())));
        }

        public bool Equals(BezierKnot other) => Position.Equals(other.Position) && TangentIn.Equals(other.TangentIn)
            && TangentOut.Equals(other.TangentOut) && Rotation.Equals(other.Rotation);
        public override bool Equals(object obj) => obj is BezierKnot k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(Position, TangentIn, TangentOut, Rotation);
        public override string ToString() => $"{{{Position}, {TangentIn}, {TangentOut}, {Rotation}}}";
    }
}
