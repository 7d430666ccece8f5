// Part of the stand-in for the Unity engine: which tangent of a knot leads.
namespace UnityEngine.Splines
{
    public enum BezierTangent
    {
        In = 0,
        Out = 1
    }
}
