// Part of the stand-in for the Unity engine: blends two spline data values.
namespace UnityEngine.Splines
{
    public interface IInterpolator<T>
    {
        T Interpolate(T from, T to, float t);
    }
}
