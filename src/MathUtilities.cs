/*
 * Geometry helpers: a degree-to-radian conversion and a test for whether two 2D segments cross or
 * come near each other.
 */
using System;
using UnityEngine;

public static class MathUtilities
{
    public static double ConvertDegToRad(double degrees)
    {
        // E.g. 90 degrees gives π/2.
        return degrees * Math.PI / 180d;
    }

    // True when segments a1-a2 and b1-b2 cross, or pass within closeDistance of each other.
    public static bool ReturnLinesIntersectOrClose(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, float closeDistance)
    {
        float d1 = Cross(b2 - b1, a1 - b1);
        float d2 = Cross(b2 - b1, a2 - b1);
        float d3 = Cross(a2 - a1, b1 - a1);
        float d4 = Cross(a2 - a1, b2 - a1);
        // Strict signs mean each segment's ends lie on opposite sides of the other's line;
        // touching or collinear cases fall through to the distance test.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
        {
            return true;
        }

        // Segments that don't cross are nearest at an endpoint of one of them, so four endpoint
        // checks cover every case.
        double closest = Math.Min(
            Math.Min(TransformUtilities.PointToLineSegmentDist(a1, b1, b2), TransformUtilities.PointToLineSegmentDist(a2, b1, b2)),
            Math.Min(TransformUtilities.PointToLineSegmentDist(b1, a1, a2), TransformUtilities.PointToLineSegmentDist(b2, a1, a2)));
        return closest <= closeDistance;
    }

    private static float Cross(Vector2 a, Vector2 b)
    {
        return a.x * b.y - a.y * b.x;
    }
}
