// Part of the stand-in for the Unity engine: Random (ranges as Unity's: float max inclusive, int max exclusive).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random();
        static readonly object gate = new object();

        public static void InitState(int seed)
        {
            // A given seed yields a different sequence here than in Unity, because this uses
            // System.Random and Unity uses an Xorshift128 generator.
            lock (gate) rng = new System.Random(seed);
        }

        /// <summary>Uniform in [0, 1].</summary>
        public static float value
        {
            get { lock (gate) return (float)(rng.Next(0, 16777217) / 16777216.0); }
        }

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            lock (gate)
            {
                if (minInclusive < maxExclusive) return rng.Next(minInclusive, maxExclusive);
                if (minInclusive > maxExclusive) return minInclusive - rng.Next(minInclusive - maxExclusive);
                return minInclusive;
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * Mathf.PI);
                float r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(angle), r * Mathf.Sin(angle));
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, 2f * Mathf.PI);
                float r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
    }
}
