// Part of the stand-in for the Unity engine: Unity.Mathematics math functions (radians).
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public static class math
    {
        public const float PI = (float)Math.PI;
        public const float EPSILON = 1.1920929e-7f;
        public const float FLT_MIN_NORMAL = 1.175494351e-38f;

        public static float3 up() => new float3(0f, 1f, 0f);
        public static float3 forward() => new float3(0f, 0f, 1f);
        public static float3 right() => new float3(1f, 0f, 0f);

        public static float abs(float x) => Math.Abs(x);
        /// <summary>
        /// The min and max overloads for float compare plainly, so min(1f, float.NaN) gives NaN
        /// here. Unity.Mathematics returns the first argument when the second is NaN.
        /// </summary>
        public static float min(float a, float b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static int min(int a, int b) => a < b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float sin(float x) => (float)Math.Sin(x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float acos(float x) => (float)Math.Acos(x);
        public static float atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float pow(float x, float y) => (float)Math.Pow(x, y);
        public static float sign(float x) => x > 0f ? 1f : x < 0f ? -1f : 0f;
        public static float radians(float x) => x * 0.0174532925f;
        public static float degrees(float x) => x * 57.295779513f;
        public static float lerp(float a, float b, float t) => a + t * (b - a);
        public static float3 lerp(float3 a, float3 b, float t) => a + t * (b - a);

        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => sqrt(dot(v, v));
        public static float distance(float3 a, float3 b) => length(b - a);
        public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
        public static float3 normalize(float3 v) => v * (1f / sqrt(dot(v, v)));

        public static float3 normalizesafe(float3 v, float3 defaultvalue = default)
        {
            float len = dot(v, v);
            return len > FLT_MIN_NORMAL ? v * (1f / sqrt(len)) : defaultvalue;
        }

        public static float3 min(float3 a, float3 b) => new float3(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
        public static float3 max(float3 a, float3 b) => new float3(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));
        public static float3 abs(float3 v) => new float3(abs(v.x), abs(v.y), abs(v.z));

        public static float3 mul(quaternion q, float3 v) => (Quaternion)q * (Vector3)v;
        public static float3 rotate(quaternion q, float3 v) => mul(q, v);
        public static quaternion mul(quaternion a, quaternion b) => (Quaternion)a * (Quaternion)b;
        public static quaternion inverse(quaternion q) => Quaternion.Inverse(q);
        public static quaternion normalize(quaternion q) => Quaternion.Normalize(q);
    }
}
