// Part of the stand-in for the Unity engine: linear blend of floats for spline data.
using Unity.Mathematics;

namespace UnityEngine.Splines.Interpolators
{
    public struct LerpFloat : IInterpolator<float>
    {
        public float Interpolate(float a, float b, float t) => math.lerp(a, b, t);
    }
}
