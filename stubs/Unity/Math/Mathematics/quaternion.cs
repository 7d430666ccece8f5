// Part of the stand-in for the Unity engine: Unity.Mathematics quaternion (angles in radians).
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    /// <summary>
    /// Holds its components in a float4 and builds rotations through UnityEngine's Quaternion,
    /// converting radians to degrees.
    /// </summary>
    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }

        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);

        /// <summary>Rotation whose z axis is forward and y axis lies in the plane of forward and up.</summary>
        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 f = math.normalize(forward);
            float3 t = math.normalize(math.cross(up, f));
            return Quaternion.FromMatrix(t, math.cross(f, t), f);
        }

        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float3 t = math.cross(up, forward);
            if (math.lengthsq(forward) < 1e-35f || math.lengthsq(up) < 1e-35f || math.lengthsq(t) < 1e-35f)
                return identity;
            return LookRotation(forward, up);
        }

        public static quaternion AxisAngle(float3 axis, float angle) => Quaternion.AngleAxis(angle * Mathf.Rad2Deg, axis);

        /// <summary>Radians, rotation order Z, X, Y as UnityEngine's Euler.</summary>
        public static quaternion Euler(float x, float y, float z) => Quaternion.Euler(x * Mathf.Rad2Deg, y * Mathf.Rad2Deg, z * Mathf.Rad2Deg);
        public static quaternion Euler(float3 xyz) => Euler(xyz.x, xyz.y, xyz.z);

        public bool Equals(quaternion other) => value.Equals(other.value);
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
        /// <summary>
        /// Prints in Quaternion's format, unlike Unity.Mathematics, which prints quaternion(x, y,
        /// z, w).
        /// </summary>
        public override string ToString() => ((Quaternion)this).ToString();
    }
}
