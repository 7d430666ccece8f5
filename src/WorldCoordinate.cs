/*
 * A plain latitude/longitude value in degrees, compared field by field on both doubles.
 */
using System;

/// <summary>
/// Latitude/longitude pair in degrees.
/// </summary>
[Serializable]
public struct WorldCoordinate
{
    /// <summary>
    /// NaN marks an invalid coordinate. double.Equals treats NaN as equal to NaN, so Equals matches
    /// invalidCoord with itself, while a == comparison on either field is always false.
    /// </summary>
    public static readonly WorldCoordinate invalidCoord = new WorldCoordinate(double.NaN, double.NaN);

    public double latitude;
    public double longitude;

    public WorldCoordinate(double latitude, double longitude)
    {
        this.latitude = latitude;
        this.longitude = longitude;
    }

    public override bool Equals(object obj)
    {
        return obj is WorldCoordinate other && latitude.Equals(other.latitude) && longitude.Equals(other.longitude);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(latitude, longitude);
    }

    public override string ToString()
    {
        return $"{latitude}, {longitude}";
    }
}
