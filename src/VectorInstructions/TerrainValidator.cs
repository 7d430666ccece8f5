using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Pure-computation terrain clearance checker for proposed vector/heading instructions.
    /// Samples terrain elevation along a projected ray and determines whether the
    /// proposed heading maintains safe clearance above terrain.
    /// </summary>
    public static class TerrainValidator
    {
        /// <summary>Required clearance above terrain in feet.</summary>
        private const int TerrainBufferFeet = 2000;

        /// <summary>Distance between terrain sample points in nautical miles.</summary>
        private const float ScanIntervalNm = 0.5f;

        /// <summary>
        /// Result of a terrain clearance check along a proposed heading ray.
        /// </summary>
        public struct TerrainCheckResult
        {
            /// <summary>True if the heading maintains safe terrain clearance for the full look-ahead distance.</summary>
            public bool isSafe;

            /// <summary>Highest terrain elevation encountered along the ray, in feet MSL.</summary>
            public int maxTerrainFeet;

            /// <summary>Minimum safe altitude based on maxTerrainFeet + TerrainBufferFeet.</summary>
            public int requiredAltitudeFeet;

            /// <summary>Distance in NM at which the first high-terrain point was detected. -1 if safe.</summary>
            public float conflictDistanceNm;
        }

        /// <summary>
        /// Checks terrain clearance for a proposed heading by sampling terrain at regular intervals
        /// along a projected ray from the aircrafts current position.
        /// </summary>
        /// <param name="origin">Current aircraft WorldCoordinate position (lat/lon).</param>
        /// <param name="headingTrue">Proposed true heading in degrees (0-360).</param>
        /// <param name="altitudeFeet">Current aircraft altitude in feet (MSL).</param>
        /// <param name="lookAheadNm">Distance to project the ray in nautical miles.</param>
        /// <returns>TerrainCheckResult with safety assessment and terrain data.</returns>
        public static TerrainCheckResult ValidateHeading(
            WorldCoordinate origin,
            float headingTrue,
            float altitudeFeet,
            float lookAheadNm)
        {
            var result = new TerrainCheckResult
            {
                isSafe = true,
                maxTerrainFeet = 0,
                requiredAltitudeFeet = 0,
                conflictDistanceNm = -1f
            };

            // The ray is sampled every 0.5 NM, starting one step out and never at the aircraft
            // itself. For 10 NM that gives 20 samples, and the last one lands at exactly 10 NM.
            int sampleCount = Mathf.CeilToInt(lookAheadNm / ScanIntervalNm);
            // 1852 metres per nautical mile, so each step is 926 m.
            float metersPerStep = Constants.NmToMeters * ScanIntervalNm;

            for (int step = 1; step <= sampleCount; step++)
            {
                float distMeters = metersPerStep * step;
                WorldCoordinate projected = TransformUtilities.WorldCoordProjectionByBearingMeters(
                    origin, headingTrue, distMeters);

                int terrainFeet = TerrainWrapper.GetElevation(projected);
                // Negative elevations are treated as missing data. Those points never mark the ray
                // unsafe and never raise maxTerrainFeet.
                if (terrainFeet < 0)
                    continue; // no elevation data at this coordinate — skip

                // maxTerrainFeet starts at 0, so if no sample shows terrain above sea level,
                // requiredAltitudeFeet stays 0.
                if (terrainFeet > result.maxTerrainFeet)
                {
                    result.maxTerrainFeet = terrainFeet;
                    result.requiredAltitudeFeet = terrainFeet + TerrainBufferFeet;
                }

                // The loop keeps going after a conflict so that the maximum terrain covers the
                // whole ray. Only the first conflict distance is recorded.
                if (terrainFeet + TerrainBufferFeet > altitudeFeet)
                {
                    result.isSafe = false;
                    if (result.conflictDistanceNm < 0f)
                        result.conflictDistanceNm = ScanIntervalNm * step;
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the nearest safe heading by alternating +/- offsets from the desired heading.
        /// Tries offsets at 5-degree increments up to maxDeviationDeg in each direction.
        /// </summary>
        /// <param name="origin">Aircraft position.</param>
        /// <param name="desiredHeading">The heading the player requested.</param>
        /// <param name="altitudeFeet">Current aircraft altitude in feet (MSL).</param>
        /// <param name="maxDeviationDeg">Maximum degrees to deviate from the desired heading.</param>
        /// <param name="lookAheadNm">Distance to project each candidate ray.</param>
        /// <returns>First safe heading (0-360), or -1 if no safe heading exists within maxDeviationDeg.</returns>
        public static float FindSafeHeading(
            WorldCoordinate origin,
            float desiredHeading,
            float altitudeFeet,
            float maxDeviationDeg,
            float lookAheadNm)
        {
            // The desired heading itself is never tested. Candidates alternate +5, -5, +10, -10
            // and so on, with clockwise winning ties. A maxDeviationDeg below 5 tests nothing and
            // returns -1.
            for (float offset = 5f; offset <= maxDeviationDeg; offset += 5f)
            {
                float clockwise = NormalizeAngle(desiredHeading + offset);
                if (ValidateHeading(origin, clockwise, altitudeFeet, lookAheadNm).isSafe)
                    return clockwise;

                float counterClockwise = NormalizeAngle(desiredHeading - offset);
                if (ValidateHeading(origin, counterClockwise, altitudeFeet, lookAheadNm).isSafe)
                    return counterClockwise;
            }

            return -1f;
        }

        private static float NormalizeAngle(float angle)
        {
            angle %= 360f;
            // Results fall in (0, 360], so north is returned as 360, not 0, matching how headings
            // are spoken.
            if (angle <= 0f)
                angle += 360f;
            return angle;
        }
    }
}
