/*
 * Moves a point on the WGS-84 ellipsoid by a north/east offset in metres. It folds the offset into
 * one distance and initial bearing, then solves for the end point iteratively.
 */
using System;

public static class SphericalUtilities
{
    // WGS-84 ellipsoid.
    private const double a = 6378137d;
    private const double f = 1d / 298.257223563d;
    /// <summary>
    /// Semi-minor axis, derived from the semi-major axis and the flattening.
    /// </summary>
    private const double b = a * (1d - f);

    /// <summary>
    /// Vincenty's direct solution: the coordinate reached from origin after moving northMeters
    /// north and eastMeters east (as one geodesic of that length and initial bearing).
    /// </summary>
    public static WorldCoordinate CalculateNewPositionLatLongVincenty(WorldCoordinate origin, double northMeters, double eastMeters)
    {
        // Offsets of 3000 north and 4000 east give s = 5000 m at a bearing of atan2(4000, 3000) ≈
        // 53.13°.
        double s = Math.Sqrt(northMeters * northMeters + eastMeters * eastMeters);
        // A zero-length move returns origin unchanged and skips the iteration.
        if (s < 1e-9) { return origin; }

        double alpha1 = Math.Atan2(eastMeters, northMeters);
        double sinAlpha1 = Math.Sin(alpha1);
        double cosAlpha1 = Math.Cos(alpha1);
        // Reduced latitude from the origin's latitude in degrees, converted to radians.
        double tanU1 = (1 - f) * Math.Tan(origin.latitude * Math.PI / 180d);
        double cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1);
        double sinU1 = tanU1 * cosU1;
        double sigma1 = Math.Atan2(tanU1, cosAlpha1);
        double sinAlpha = cosU1 * sinAlpha1;
        double cosSqAlpha = 1 - sinAlpha * sinAlpha;
        // uSq, A and B are the series coefficients that scale arc length on the ellipsoid; they
        // depend only on the bearing and the origin.
        double uSq = cosSqAlpha * (a * a - b * b) / (b * b);
        double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
        double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));

        double sigma = s / (b * A);
        double sigmaP;
        double cos2SigmaM, sinSigma, cosSigma;
        int iterations = 0;
        // Refines the angular distance sigma until successive values differ by at most 1e-12 rad,
        // or stops after 100 passes so it cannot loop forever.
        do
        {
            cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
            sigmaP = sigma;
            sigma = s / (b * A) + deltaSigma;
        }
        while (Math.Abs(sigma - sigmaP) > 1e-12 && ++iterations < 100);

        double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
        double lat2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1, (1 - f) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
        double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
        double C = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
        double L = lambda - (1 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));

        // Adds the longitude difference in degrees to the origin's longitude. The next line wraps
        // the result into [-180, 180): 190 gives (730 % 360) − 180 = −170, and −190 gives 350 −
        // 180 = 170.
        double lon2 = origin.longitude + L * 180d / Math.PI;
        return new WorldCoordinate(lat2 * 180d / Math.PI, (lon2 + 540d) % 360d - 180d);
    }
}
