using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Estimates wind from ground speed and true heading deltas between samples.
    /// Uses exponential moving average (EMA) for smoothing.
    /// </summary>
    public class WindEstimator
    {
        private readonly WindEstimatorParameters parameters;

        private Vector2 smoothedWindKnots = Vector2.zero;
        private bool hasSmoothedValue = false;

        private WorldCoordinate lastSampleCoord;
        private float lastSampleTime = -1f;
        private float lastSampleHeading = -1f;
        private bool lastSampleValid = false;

        private int sampleCount = 0;

        public Vector2 SmoothedWindKnots => smoothedWindKnots;
        public float WindSpeedKnots => smoothedWindKnots.magnitude;
        /// <summary>
        /// Atan2 of the negated vector gives the direction the wind blows from, in degrees in (0,
        /// 360]. It reports 0 until the estimate is valid.
        /// </summary>
        public float WindDirectionFrom => HasValidEstimate
            ? NormalizeAngle(Mathf.Atan2(-smoothedWindKnots.x, -smoothedWindKnots.y) * Mathf.Rad2Deg)
            : 0f;
        public bool HasValidEstimate => sampleCount >= parameters.MinSamplesForValid;
        public int SampleCount => sampleCount;

        public WindEstimator(WindEstimatorParameters parameters)
        {
            this.parameters = parameters;
        }

        public void Reset()
        {
            smoothedWindKnots = Vector2.zero;
            hasSmoothedValue = false;
            lastSampleTime = -1f;
            lastSampleValid = false;
            sampleCount = 0;
        }

        /// <summary>
        /// Call once per aircraft per simulation tick. Accumulates wind estimate from
        /// ground speed vector vs true heading/TAS differences.
        /// </summary>
        public void OnTick(AircraftData aircraftData, WorldCoordinate currentCoord, float currentTime)
        {
            if (aircraftData == null) return;

            // Sample interval gate
            if (lastSampleTime >= 0f && (currentTime - lastSampleTime) < parameters.SampleIntervalSeconds)
                return;

            float gs = aircraftData.GroundSpeedKnots;
            float tas = aircraftData.AirSpeedKnots;
            float heading = aircraftData.HeadingTrue;

            // Skip on ground or very slow
            if (aircraftData.IsOnGround || gs < parameters.MinGroundSpeedKnots)
            {
                // While slow or on the ground, the sample is refreshed but marked invalid, so the
                // next airborne sample only seeds the baseline.
                lastSampleCoord = currentCoord;
                lastSampleHeading = heading;
                lastSampleTime = currentTime;
                lastSampleValid = false;
                return;
            }

            // Check heading delta vs previous sample
            if (lastSampleValid)
            {
                float headingDelta = Mathf.Abs(Mathf.DeltaAngle(lastSampleHeading, heading));
                // Turning samples are skipped because track and heading then diverge for reasons
                // other than wind. Near-simultaneous samples are skipped so tiny position deltas
                // do not dominate.
                if (headingDelta <= parameters.MaxHeadingChangePerSample
                    && (currentTime - lastSampleTime) > 0.1f)
                {
                    // Compute track from consecutive positions
                    float latDelta = (float)(currentCoord.latitude - lastSampleCoord.latitude);
                    float lonDelta = (float)(currentCoord.longitude - lastSampleCoord.longitude);
                    float northNm = latDelta * 60f;
                    // Degrees of latitude convert at 60 NM each. Longitude is scaled by
                    // cos(latitude), for example by 0.5 at 60°.
                    float eastNm = lonDelta * 60f * Mathf.Cos((float)currentCoord.latitude * Mathf.Deg2Rad);
                    float trackTrue = Mathf.Atan2(eastNm, northNm); // radians

                    // True heading in radians
                    float tasRad = heading * Mathf.Deg2Rad;

                    // Compute wind from delta:  wind = GS_vector - TAS_vector
                    float windEastKnots = (gs * Mathf.Sin(trackTrue)) - (tas * Mathf.Sin(tasRad));
                    float windNorthKnots = (gs * Mathf.Cos(trackTrue)) - (tas * Mathf.Cos(tasRad));

                    Vector2 windSample = new Vector2(windEastKnots, windNorthKnots);

                    // Implausibly large samples are discarded and do not count toward validity.
                    if (windSample.magnitude <= parameters.MaxWindKnots)
                    {
                        if (!hasSmoothedValue)
                        {
                            smoothedWindKnots = windSample;
                            hasSmoothedValue = true;
                        }
                        else
                        {
                            float alpha = parameters.EmaAlpha;
                            smoothedWindKnots = alpha * windSample + (1f - alpha) * smoothedWindKnots;
                        }
                        sampleCount++;
                    }
                }
            }

            lastSampleCoord = currentCoord;
            lastSampleHeading = heading;
            lastSampleTime = currentTime;
            lastSampleValid = true;
        }

        /// <summary>
        /// Compute the required true heading and TAS to achieve a desired ground track, correcting for wind.
        /// </summary>
        /// <param name="desiredTrackTrue">Desired ground track in degrees true (0-359).</param>
        /// <param name="tasKnots">True airspeed in knots.</param>
        /// <returns>(requiredTrue heading in degrees, corrected TAS in knots).</returns>
        public (float requiredTrueHeading, float requiredTAS) ComputeWindCorrectedHeading(float desiredTrackTrue, float tasKnots)
        {
            // Without a valid estimate, or with TAS under 1 kt, the inputs are returned unchanged.
            if (!HasValidEstimate || tasKnots < 1f)
                return (desiredTrackTrue, tasKnots);

            float trackRad = desiredTrackTrue * Mathf.Deg2Rad;

            // Wind triangle: solve for required heading
            // crabAngle = asin( (windEast * cos(track) - windNorth * sin(track)) / TAS )
            float crabAngleRad = Mathf.Asin(
                Mathf.Clamp(
                    (smoothedWindKnots.x * Mathf.Cos(trackRad) - smoothedWindKnots.y * Mathf.Sin(trackRad)) / tasKnots,
                    -1f, 1f));

            float requiredHeading = NormalizeAngle(desiredTrackTrue - (crabAngleRad * Mathf.Rad2Deg));

            // Required TAS accounting for wind component along track
            float windAlong = smoothedWindKnots.x * Mathf.Sin(trackRad) + smoothedWindKnots.y * Mathf.Cos(trackRad);
            // The result is clamped at 0 so a strong tailwind never yields a negative airspeed.
            float requiredTAS = Mathf.Max(tasKnots * Mathf.Cos(crabAngleRad) - windAlong, 0f);

            return (requiredHeading, requiredTAS);
        }

        private static float NormalizeAngle(float angle)
        {
            angle %= 360f;
            if (angle <= 0f) angle += 360f;
            return angle;
        }
    }
}
