/*
 * TransformCoord measures the great-circle distance and the initial bearing from an origin
 * coordinate to a target and lays them out as a flat east/north offset. InverseTransformCoord
 * turns a local offset back into a distance and a bearing and projects that along the sphere, so
 * the two undo each other up to float rounding. The PlayerData overloads only pass
 * PlayerWorldCoord as the origin. Local height is never carried: results have y = 0 and inputs
 * ignore y. Nothing is stored, and every other helper is a spherical formula on EarthRadiusMeters
 * or segment maths in local units.
 */
using System;
using UnityEngine;

/// <summary>
/// World coordinate maths on a spherical earth and the mapping between lat/lon and local Unity
/// positions (1 unit = 10 m, origin at the player, +x east, +z north).
/// </summary>
public static class TransformUtilities
{
    /// <summary>
    /// Every spherical formula here scales with this radius, so changing it changes every distance,
    /// projection and local position together.
    /// </summary>
    public const double EarthRadiusMeters = 6371000d;
    /// <summary>
    /// Multiplies metres into local units: 1 km becomes 100 units.
    /// </summary>
    public const float UnitsPerMeter = 0.1f;
    /// <summary>
    /// This and MeterPerSecondToKnot are inverses: 0.514444 × 1.943844 ≈ 1.0000.
    /// </summary>
    public const float KnotsToMeterPerSecond = 0.514444f;
    public const float MeterPerSecondToKnot = 1.943844f;

    public static Vector3 TransformCoord(WorldCoordinate coord, PlayerData playerData)
    {
        return TransformCoord(coord, playerData.PlayerWorldCoord);
    }

    /// <summary>
    /// Polar to planar with bearing measured clockwise from north, so x takes the sine and z the
    /// cosine. Example: a target 1000 m away at 90° gives x = sin(90°)·1000·0.1 = 100 and z ≈ 0.
    /// </summary>
    public static Vector3 TransformCoord(WorldCoordinate coord, WorldCoordinate origin)
    {
        double meters = DistanceMeters(origin, coord);
        double bearing = WorldCoordBearingBetween(origin, coord) * Mathf.Deg2Rad;
        return new Vector3((float)(Math.Sin(bearing) * meters) * UnitsPerMeter, 0f, (float)(Math.Cos(bearing) * meters) * UnitsPerMeter);
    }

    public static WorldCoordinate InverseTransformCoord(Vector3 position, PlayerData playerData)
    {
        return InverseTransformCoord(position, playerData.PlayerWorldCoord);
    }

    /// <summary>
    /// Atan2(x, z) gives the bearing from +z clockwise in -180..180, and negative bearings project
    /// correctly because only their sine and cosine are used. Example: (100, 0, 0) gives 1000 m at
    /// 90°, which reverses the example on TransformCoord.
    /// </summary>
    public static WorldCoordinate InverseTransformCoord(Vector3 position, WorldCoordinate origin)
    {
        double meters = Math.Sqrt((double)position.x * position.x + (double)position.z * position.z) / UnitsPerMeter;
        float bearing = Mathf.Atan2(position.x, position.z) * Mathf.Rad2Deg;
        return WorldCoordProjectionByBearingMeters(origin, bearing, meters);
    }

    /// <summary>
    /// Haversine formula. Min(1, ...) keeps rounding from pushing the argument above 1 for nearly
    /// antipodal points, which would make Asin return NaN. Example: two points 1° of latitude apart
    /// give 6371000 · π/180 ≈ 111195 m.
    /// </summary>
    public static double DistanceMeters(WorldCoordinate a, WorldCoordinate b)
    {
        double lat1 = a.latitude * Math.PI / 180d;
        double lat2 = b.latitude * Math.PI / 180d;
        double dLat = lat2 - lat1;
        double dLon = (b.longitude - a.longitude) * Math.PI / 180d;
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1d, Math.Sqrt(h)));
    }

    // Nautical miles.
    public static double WorldCoordDistanceMiles(WorldCoordinate a, WorldCoordinate b)
    {
        return DistanceMeters(a, b) / Constants.NmToMeters;
    }

    public static float WorldCoordDistanceMilesFloat(WorldCoordinate a, WorldCoordinate b)
    {
        return (float)WorldCoordDistanceMiles(a, b);
    }

    public static double WorldCoordDistanceKilometers(WorldCoordinate a, WorldCoordinate b)
    {
        return DistanceMeters(a, b) / 1000d;
    }

    // Cheap planar measure, only for ordering by distance.
    public static float WorldCoordDistanceComparison(WorldCoordinate a, WorldCoordinate b)
    {
        double dLat = b.latitude - a.latitude;
        double dLon = (b.longitude - a.longitude) * Math.Cos((a.latitude + b.latitude) * 0.5d * Math.PI / 180d);
        return (float)(dLat * dLat + dLon * dLon);
    }

    // Initial true bearing from a to b, 0..360.
    public static float WorldCoordBearingBetween(WorldCoordinate a, WorldCoordinate b)
    {
        double lat1 = a.latitude * Math.PI / 180d;
        double lat2 = b.latitude * Math.PI / 180d;
        double dLon = (b.longitude - a.longitude) * Math.PI / 180d;
        double y = Math.Sin(dLon) * Math.Cos(lat2);
        double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
        double bearing = Math.Atan2(y, x) * 180d / Math.PI;
        return (float)((bearing + 360d) % 360d);
    }

    /// <summary>
    /// Destination-point formula on a sphere. Latitude comes from Asin and is already within ±90.
    /// Longitude is folded into [-180, 180): 190° becomes (190 + 540) % 360 - 180 = -170. Negative
    /// metres move opposite the bearing.
    /// </summary>
    public static WorldCoordinate WorldCoordProjectionByBearingMeters(WorldCoordinate coord, double bearingDegrees, double meters)
    {
        double angular = meters / EarthRadiusMeters;
        double bearing = bearingDegrees * Math.PI / 180d;
        double lat1 = coord.latitude * Math.PI / 180d;
        double lon1 = coord.longitude * Math.PI / 180d;
        double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(angular) + Math.Cos(lat1) * Math.Sin(angular) * Math.Cos(bearing));
        double lon2 = lon1 + Math.Atan2(Math.Sin(bearing) * Math.Sin(angular) * Math.Cos(lat1), Math.Cos(angular) - Math.Sin(lat1) * Math.Sin(lat2));
        double lon = (lon2 * 180d / Math.PI + 540d) % 360d - 180d;
        return new WorldCoordinate(lat2 * 180d / Math.PI, lon);
    }

    public static WorldCoordinate LerpWorldCoords(WorldCoordinate a, WorldCoordinate b, float t)
    {
        return LerpWorldCoordsDouble(a, b, t);
    }

    /// <summary>
    /// Interpolates straight in degree space, not along the great circle, and t is not clamped, so
    /// values outside 0..1 extrapolate past a or b.
    /// </summary>
    public static WorldCoordinate LerpWorldCoordsDouble(WorldCoordinate a, WorldCoordinate b, double t)
    {
        return new WorldCoordinate(a.latitude + (b.latitude - a.latitude) * t, a.longitude + (b.longitude - a.longitude) * t);
    }

    // Closest point to position on the segment start-end.
    public static Vector3 PointAlongPath(Vector3 start, Vector3 end, Vector3 position)
    {
        return Vector3.Lerp(start, end, ReturnPercentAlongPath(start, end, position));
    }

    // Fraction (0..1) of the segment start-end at the point closest to position.
    public static float ReturnPercentAlongPath(Vector3 start, Vector3 end, Vector3 position)
    {
        Vector3 segment = end - start;
        float lengthSq = segment.sqrMagnitude;
        if (lengthSq <= Mathf.Epsilon) { return 0f; }
        return Mathf.Clamp01(Vector3.Dot(position - start, segment) / lengthSq);
    }

    // Projection of position onto the infinite line through start and end.
    public static Vector3 ReturnIntersectionAlongPlane(Vector3 start, Vector3 end, Vector3 position)
    {
        Vector3 direction = (end - start).normalized;
        return start + direction * Vector3.Dot(position - start, direction);
    }

    /// <summary>
    /// Uses the same clamped projection as ReturnPercentAlongPath, in 2D, then measures to that
    /// nearest point. Example: point (5,3) against (0,0)-(10,0) gives t = 0.5 and a distance of 3.
    /// The work is done in float even though a double is returned.
    /// </summary>
    public static double PointToLineSegmentDist(Vector2 point, Vector2 start, Vector2 end)
    {
        Vector2 segment = end - start;
        float lengthSq = segment.sqrMagnitude;
        float t = lengthSq <= Mathf.Epsilon ? 0f : Mathf.Clamp01(Vector2.Dot(point - start, segment) / lengthSq);
        return Vector2.Distance(point, start + segment * t);
    }

    /// <summary>
    /// The step is not limited to the distance between the points, so a distance beyond it
    /// overshoots to. When from equals to, from is returned.
    /// </summary>
    public static Vector3 LerpPositionByDistance(Vector3 from, Vector3 to, float distance)
    {
        return from + (to - from).normalized * distance;
    }

    public static Vector3 ReturnPositionOffsetFromPointByRadius(Vector3 center, Vector3 towards, float radius)
    {
        return center + (towards - center).normalized * radius;
    }

    // In Unity units (10 m): every caller adds the result to local positions.
    public static float NauticalMilesToMeters(float nauticalMiles)
    {
        return nauticalMiles * Constants.NmToMeters * UnitsPerMeter;
    }

    /// <summary>
    /// Uses the exact international foot: 1000 ft = 304.8 m. MetersToFeet divides by the same
    /// factor, so the two round-trip.
    /// </summary>
    public static double FeetToMeters(double feet)
    {
        return feet * 0.3048d;
    }

    public static double MetersToFeet(double meters)
    {
        return meters / 0.3048d;
    }
}
