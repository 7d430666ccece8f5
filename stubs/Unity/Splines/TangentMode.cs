// Part of the stand-in for the Unity engine: how a spline knot's tangents are kept.
namespace UnityEngine.Splines
{
    public enum TangentMode
    {
        AutoSmooth = 0,
        Linear = 1,
        Mirrored = 2,
        Continuous = 3,
        Broken = 4
    }
}
