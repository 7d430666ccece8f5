// Part of the stand-in for the Unity engine: the unit of a position along a spline.
namespace UnityEngine.Splines
{
    public enum PathIndexUnit
    {
        Distance = 0,
        Normalized = 1,
        Knot = 2
    }
}
