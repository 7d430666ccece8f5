using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Headings, bearings and relative-side helpers on local Unity positions (+z north, +x east).
/// Magnetic = true - declination.
/// </summary>
public static class PositionUtilities
{
    public enum LeftRight
    {
        Left,
        Right,
        Front,
        Centre = Front,
        Unknown
    }

    public enum FrontBehind
    {
        Front,
        Behind
    }

    private const float frontToleranceDegrees = 10f;

    public static float NormalizeHeading(float heading)
    {
        heading %= 360f;
        return heading < 0f ? heading + 360f : heading;
    }

    public static float AdjustHeadingWithDeclination(float heading, float declination)
    {
        return NormalizeHeading(heading - declination);
    }

    public static float ReturnHeadingFromVector(Vector3 direction, float declination = 0f)
    {
        return NormalizeHeading(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg - declination);
    }

    public static Vector3 ReturnVectorFromHeading(float heading)
    {
        float rad = heading * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
    }

    public static float ReturnBearingToPosition(Vector3 targetPosition, Vector3 fromPosition, float declination = 0f)
    {
        return ReturnHeadingFromVector(targetPosition - fromPosition, declination);
    }

    public static LeftRight ReturnLeftRightFromBearing(float heading, Vector3 direction, bool includeFront)
    {
        return ReturnLeftRightFromVectors(ReturnVectorFromHeading(heading), direction, includeFront);
    }

    public static LeftRight ReturnLeftRightFromVectors(Vector3 forward, Vector3 direction, bool includeFront = false)
    {
        Vector2 f = new Vector2(forward.x, forward.z);
        Vector2 d = new Vector2(direction.x, direction.z);
        if (f.sqrMagnitude < Mathf.Epsilon || d.sqrMagnitude < Mathf.Epsilon) { return LeftRight.Unknown; }

        float signed = Vector2.SignedAngle(f, d);
        if (includeFront && Mathf.Abs(signed) <= frontToleranceDegrees) { return LeftRight.Front; }
        // SignedAngle is counter-clockwise positive seen from above, which is a turn to the left.
        return signed > 0f ? LeftRight.Left : LeftRight.Right;
    }

    public static FrontBehind ReturnFrontBehindFromBearing(float heading, Vector3 direction)
    {
        Vector3 forward = ReturnVectorFromHeading(heading);
        return Vector3.Dot(forward, new Vector3(direction.x, 0f, direction.z)) < 0f ? FrontBehind.Behind : FrontBehind.Front;
    }

    public static bool ValueWithinBearing(float bearingA, float bearingB, float tolerance)
    {
        return Mathf.Abs(Mathf.DeltaAngle(bearingA, bearingB)) <= tolerance;
    }

    // True when bearing lies clockwise from min to max (wrapping through north when min > max).
    public static bool IsBearingBetween(float bearing, float min, float max)
    {
        bearing = NormalizeHeading(bearing);
        min = NormalizeHeading(min);
        max = NormalizeHeading(max);
        return min <= max ? bearing >= min && bearing <= max : bearing >= min || bearing <= max;
    }

    // Positions are in Unity units (10 m).
    public static bool DistanceWithinMeters(float meters, Vector3 a, Vector3 b)
    {
        return Vector3.Distance(a, b) / TransformUtilities.UnitsPerMeter <= meters;
    }

    public static bool DistanceWithinFeet(float feet, Vector3 a, Vector3 b, float defaultFeet)
    {
        float limitFeet = feet > 0f ? feet : defaultFeet;
        return DistanceWithinMeters((float)TransformUtilities.FeetToMeters(limitFeet), a, b);
    }

    public static Vector3 ProjectAircraftPositionBySpeed(Aircraft aircraft, float seconds)
    {
        Vector3 forward = ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
        return aircraft.WorldPosition.Position + forward * (aircraft.ReturnSpeedMetersPerSecond() * seconds * TransformUtilities.UnitsPerMeter);
    }

    /// <summary>
    /// Right-angle legs on the XZ plane from start to end: a first leg of initialDistance along
    /// the initial heading (or straight at the target), then alternating legs turning by
    /// rightTurnDeg towards the target until it is reached.
    /// </summary>
    public static bool TryBuildOrthogonalPathXZ(Vector3 start, Vector3 end, float initialDistance, out List<Vector3> path, int? initialHeadingDeg = null, float rightTurnDeg = 90f, float spacingDistMult = 1f, bool cullFirstPoint = false, bool cullLastPoint = false)
    {
        path = new List<Vector3>();
        Vector3 toEnd = end - start;
        toEnd.y = 0f;
        if (toEnd.sqrMagnitude < Mathf.Epsilon) { return false; }

        Vector3 firstDir = initialHeadingDeg.HasValue ? ReturnVectorFromHeading(initialHeadingDeg.Value) : toEnd.normalized;
        float firstLeg = Mathf.Min(Mathf.Max(initialDistance, 0f) * spacingDistMult, toEnd.magnitude);
        Vector3 corner = start + firstDir * firstLeg;
        path.Add(corner);

        // Second leg: turn by rightTurnDeg to the side of the target, run until abeam of it.
        Vector3 remaining = end - corner;
        remaining.y = 0f;
        float side = Vector3.Cross(firstDir, remaining).y >= 0f ? 1f : -1f;
        Vector3 turnDir = Quaternion.Euler(0f, rightTurnDeg * side, 0f) * firstDir;
        float along = Vector3.Dot(remaining, turnDir);
        if (along > 0f)
        {
            path.Add(corner + turnDir * along);
        }
        path.Add(end);

        if (cullFirstPoint && path.Count > 0) { path.RemoveAt(0); }
        if (cullLastPoint && path.Count > 0) { path.RemoveAt(path.Count - 1); }
        return path.Count > 0;
    }

    // ARINC 424 five-character position, e.g. 5020N (50N 020W) or 50N20 (50N 120W).
    public static bool IsValidArinc424LatLon(string token)
    {
        if (string.IsNullOrEmpty(token) || token.Length != 5) { return false; }
        int letterIndex = char.IsLetter(token[4]) ? 4 : char.IsLetter(token[2]) ? 2 : -1;
        if (letterIndex < 0 || "NESW".IndexOf(token[letterIndex]) < 0) { return false; }
        for (int i = 0; i < 5; i++)
        {
            if (i != letterIndex && !char.IsDigit(token[i])) { return false; }
        }
        return true;
    }

    public static WorldCoordinate ParseAIRNC424toWorldcoord(string token)
    {
        if (!IsValidArinc424LatLon(token)) { return WorldCoordinate.invalidCoord; }

        bool lonOver100 = char.IsLetter(token[2]);
        char quadrant = lonOver100 ? token[2] : token[4];
        int lat = int.Parse(token.Substring(0, 2));
        int lon = int.Parse(lonOver100 ? token.Substring(3, 2) : token.Substring(2, 2)) + (lonOver100 ? 100 : 0);

        // N: north/west, E: north/east, S: south/east, W: south/west.
        double latitude = quadrant == 'N' || quadrant == 'E' ? lat : -lat;
        double longitude = quadrant == 'E' || quadrant == 'S' ? lon : -lon;
        return new WorldCoordinate(latitude, longitude);
    }
}
