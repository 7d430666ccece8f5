namespace VectorInstructions
{
    using Pathing;
    using UnityEngine;

    /// <summary>
    /// Per tick, decides whether to issue a new heading and which one: it samples the segment,
    /// computes a wind-corrected and terrain-checked heading, applies triggers and drops repeats.
    /// </summary>
    public class AircraftVectorCalculator
    {
        public enum PositionRelativeToLine
        {
            Left, Right, Centered
        }

        private struct VectorSegmentReturnData
        {
            public int segmentIndex;
            public Vector3 lastSegment;
            public Vector3 currentSegment;
            public bool isCurrentNodeFinalApproach;
            public Vector3 pointOnSegment;
            public float distToSegmentEnd;
            public float distToPointOnSegment;
            public bool segmentNearComplete;
            public PositionRelativeToLine sideOfPlane;
        }

        private PlayerData playerData;
        private TargetHeadingParameters targetParams;
        private WindEstimator windEstimator;
        private VectorPathRebuilder pathRebuilder = new VectorPathRebuilder();

        public AircraftVectorCalculator(PlayerData playerData, TargetHeadingParameters targetParams, WindEstimator windEstimator)
        {
            this.playerData = playerData;
            this.targetParams = targetParams;
            this.windEstimator = windEstimator;
        }

        //Check every tick if an instruction should be issued
        public VectorInstructionIssued QueryIssueInstruction(Aircraft aircraft, AircraftVectorCalculatorParemeters vectorParams)
        {
            // Segment data must be refreshed first, because currentSegmentPos and segmentCompleted
            // are read below and may advance the path index.
            OnTickUpdateSegmentData(aircraft, vectorParams);

            AircraftVectorInstructionData instructionData = aircraft.VectorInstructionData;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            //--- Path Rebuilder: phantom segment + anticipatory turn triggers ---
            instructionData.reactionTimeTracker.OnTick(aircraft.AircraftData.HeadingTrue, Time.time);

            // A rebuild changes the path, so this tick is abandoned rather than using segment data
            // that no longer matches.
            if (targetParams != null && pathRebuilder.EvaluateAndRebuild(aircraft, targetParams, Time.time))
            {
                return null; // Phantom rebuild consumed this tick — let it process next cycle
            }

            //Ignore vectoring if we are inside an authored approach segment
            Waypoint nextWpVectorCheck = aircraft.WaypointPath.CurrentWaypoint;
            // Inside authored IF/IAF approach legs the approach is flown as published, unless the
            // leg explicitly allows vectors between legs.
            bool nextIsIFIAFAuthored = !nextWpVectorCheck.Equals(Waypoint.invalidWaypoint) && 
                (nextWpVectorCheck.isIF || nextWpVectorCheck.isIAF);
            bool nextIsVectorBetweenLegsAuthored = !nextWpVectorCheck.Equals(Waypoint.invalidWaypoint) && nextWpVectorCheck.isVectorBetweenLegs;
            if (flags.isOnApproach && nextIsIFIAFAuthored && !nextIsVectorBetweenLegsAuthored)
                return null;

            // --- V2 Wind-Aware Vector Computation ---
            // 1. Compute geometric heading through active segment (no wind)
            Vector3 targetPos = instructionData.currentSegmentPos;
            // Y is zeroed so every distance and heading here is measured in the horizontal plane.
            Vector3 currentPos = aircraft.transform.position.ReturnWith(null, 0f, null);

            // 2. Predicted position at reaction time horizon
            // Use measured reaction time if we have valid estimates, otherwise use the parameter
            float reactionTime = targetParams != null ? targetParams.ReactionTimeBudgetSeconds : 10f;
            if (instructionData.reactionTimeTracker.HasValidEstimate)
            {
                reactionTime = instructionData.reactionTimeTracker.TotalDelaySeconds;
            }

            // The heading is aimed from where the aircraft will be after the reaction delay, so
            // the turn still points at the target when the pilot acts on it.
            Vector3 predictedPos = PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, reactionTime).ReturnWith(null, 0f, null);

            // Geometric heading from predicted position to target (no wind adjustment)
            float geometricHeading = VectoringUtilities.ReturnHeading(
                (targetPos - predictedPos).normalized);

            // Distance to target in nautical miles
            float distToTargetM = Vector3.Distance(currentPos, targetPos) / 0.1f;//so we can convert meters into nm for vectors types in nautical miles
            float distToTargetNm = distToTargetM / Constants.NmToMeters;

            // 3. Wind-corrected heading for the pilot to fly
            float groundSpeedKnots = aircraft.AircraftData.AirSpeedKnots;
            float windCorrectedHeading = geometricHeading;
            float windDriftAngle = 0f;

            if (windEstimator != null && windEstimator.HasValidEstimate && groundSpeedKnots > 0)
            {
                var (correctedHeading, driftAngle) = windEstimator.ComputeWindCorrectedHeading(
                    geometricHeading, groundSpeedKnots);
                // DeltaAngle gives a signed wrapped difference; geometric 350 and corrected 5 give
                // +15, not -345.
                windDriftAngle = Mathf.DeltaAngle(geometricHeading, correctedHeading);
                windCorrectedHeading = correctedHeading;
            }

            // 4. Track deviation: how far the aircraft is off from where it SHOULD be pointing NOW
            // Current heading (where the aircraft IS pointing)
            float currentHeading = aircraft.AircraftData.HeadingTrue;
            // Absolute wrapped difference, so the deviation lies between 0 and 180 degrees.
            float trackDeviation = Mathf.Abs(Mathf.DeltaAngle(currentHeading, windCorrectedHeading));

            // Dynamic threshold based on distance to target
            float threshold = ComputeTrackDeviationThreshold(distToTargetNm);

            // Store debug values
            instructionData.trackDeviationDegrees = trackDeviation;
            instructionData.trackDeviationThreshold = threshold;
            instructionData.distanceToTargetMeters = distToTargetM;
            instructionData.windCorrectionAngleDeg = windDriftAngle;
            instructionData.targetWaypointPosition = targetPos;

            // 5. Should we issue an instruction?
            (bool shouldIssue, string triggerReason) = EvaluateTriggers(
                aircraft, instructionData, flags, trackDeviation, threshold);

            // The cooldown and trigger checks in EvaluateTriggers decide alone whether anything is
            // issued this tick.
            if (!shouldIssue) return null;

            // 6. Compute final heading for the instruction
            if (triggerReason == "SegmentAdvance")
            {
                // Use direction of travel along advanced segment (not aircraft heading which lags)
                Vector3 segDir = (instructionData.currentSegmentPos - instructionData.lastSegmentPos).normalized;
                // A zero-length leg would give no direction, so the earlier heading toward the
                // target is kept.
                if (segDir.sqrMagnitude > 0.001f)
                {
                    geometricHeading = VectoringUtilities.ReturnHeading(segDir);
                    windCorrectedHeading = geometricHeading;
                    windDriftAngle = 0f;

                    if (windEstimator != null && windEstimator.HasValidEstimate && groundSpeedKnots > 0)
                    {
                        var (ch, da) = windEstimator.ComputeWindCorrectedHeading(
                            geometricHeading, groundSpeedKnots);
                        windDriftAngle = Mathf.DeltaAngle(geometricHeading, ch);
                        windCorrectedHeading = ch;
                    }
                }
            }

            // 6.5 Terrain safety validation
            if (targetParams != null && targetParams.EnableTerrainValidation)
            {
                WorldCoordinate aircraftWc = aircraft.WorldPosition.worldCoord;
                float altitude = aircraft.AircraftData.Altitude;
                var terrainResult = TerrainValidator.ValidateHeading(
                    aircraftWc, windCorrectedHeading, altitude, targetParams.TerrainLookAheadNm);

                if (!terrainResult.isSafe)
                {
                    float safeHeading = TerrainValidator.FindSafeHeading(
                        aircraftWc, windCorrectedHeading, altitude,
                        targetParams.TerrainMaxHeadingDeviationDeg,
                        targetParams.TerrainLookAheadNm);

                    // A negative result means no safe heading lies within the allowed deviation;
                    // nothing is issued, and the conflict is logged only once on entering it.
                    if (safeHeading < 0f)
                    {
                        // No safe heading exists - terrain conflict, suppress updates
                        if (!instructionData.isTerrainConflictActive)// Log the transition INTO terrain conflict (not every tick)
                        {
                            EventLogger.Log(
                                $"[VectorV2] {aircraft.FlightPlan.planCallsign}: No safe heading found " +
                                $"— terrain conflict, suppressing instruction (alt={altitude:F0}ft)", false);
                            instructionData.isTerrainConflictActive = true;
                        }
                        return null;
                    }

                    // Override to safe heading
                    windCorrectedHeading = safeHeading;
                    triggerReason += " (terrain-adjusted)";
                }
            }

            // Clear terrain conflict flag if we're now safe
            if (instructionData.isTerrainConflictActive)
            {
                EventLogger.Log(
                    $"[VectorV2] {aircraft.FlightPlan.planCallsign}: Terrain conflict resolved, resuming heading instructions", false);
                instructionData.isTerrainConflictActive = false;
            }

            // Convert to Vector3 direction for the instruction
            Vector3 issueDirection = PositionUtilities.ReturnVectorFromHeading(windCorrectedHeading);
            int finalHeading = Mathf.RoundToInt(windCorrectedHeading);
            // Headings are spoken from 1 to 360, so a rounded 0 becomes 360; rounding 359.6 also
            // gives 360.
            if (finalHeading == 0) finalHeading = 360;

            // 7. Dedup check
            if (instructionData.lastIssuedInstruction != null)
            {
                // Use configurable dedup buffers: larger for initial/track deviation, tighter for segment advance
                float dedupBuffer = triggerReason == "SegmentAdvance"
                    ? (targetParams != null ? targetParams.HeadingDedupSegmentAdvanceDeg : 5f)
                    : (targetParams != null ? targetParams.HeadingDedupBufferDeg : 10f);

                // A near-duplicate returns before any state is updated, so the cooldown timer and
                // cumulative error are left as they were.
                if (VectoringUtilities.CompareHeadingsWithinBuffer(
                    instructionData.lastIssuedInstruction.heading, finalHeading, dedupBuffer))
                {
                    return null; // Duplicate - skip
                }
            }

            // 8. Build instruction and store state
            VectorInstructionIssued instruction = new VectorInstructionIssued()
            {
                issuePosition = new WorldPosition(currentPos, playerData),
                issueDirection = issueDirection,
                heading = finalHeading,
                issueReason = triggerReason
            };

            // Update state tracking
            instructionData.lastRelativeSideToSegment = instructionData.relativeSideToSegment;
            instructionData.headingTrueAtLastInstruction = currentHeading;
            instructionData.lastIssuedInstruction = instruction;
            instructionData.lastInstructionTime = Time.time;
            instructionData.lastTriggerReason = triggerReason;
            instructionData.ResetCumulativeError();

            // Record DTG snapshot for reaction time estimation
            instructionData.reactionTimeTracker.OnInstructionIssued(finalHeading, currentHeading, Time.time);

            aircraft.AddDebugIssuedVectorInstruction(instruction);

            return instruction;
        }

        // Determines if an instruction should fire based on various trigger conditions
        private (bool shouldIssue, string triggerReason) EvaluateTriggers(
            Aircraft aircraft,
            AircraftVectorInstructionData instructionData,
            AircraftStateFlags flags,
            float trackDeviation,
            float thresholdDeg)
        {
            // --- Minimum Instruction Interval Gate ---
            if (targetParams != null && instructionData.lastInstructionTime >= 0)
            {
                float timeSinceLastInstruction = Time.time - instructionData.lastInstructionTime;
                float minInterval = instructionData.isCurrentNodeFinalApproach
                    ? targetParams.MinInstructionIntervalFinalSeconds
                    : targetParams.MinInstructionIntervalSeconds;

                if (timeSinceLastInstruction < minInterval)
                {
                    // Only allow track deviation triggers to tighten HEADING during cooldown,
                    // but still allow state-transition triggers (initial entry, segment advance)
                    // to prevent getting stuck vectoring forever.
                    bool isStateTransition = !flags.wasInVectorInstruction && !flags.hasEnteredManualTurnLeg
                        && !flags.hasSpokenLeavingStar;
                    if (!isStateTransition && !instructionData.segmentCompleted)
                        return (false, string.Empty);
                    // State transitions are allowed through even during cooldown
                }
            }

            // Not currently in vectoring - this is the initial vector, always fire
            if (!flags.wasInVectorInstruction && !flags.hasEnteredManualTurnLeg
                && !flags.hasSpokenLeavingStar)
            {
                instructionData.segmentCompleted = false;
                instructionData.lastInstructionCorrective = false;
                return (true, "Initial");
            }

            // Segment advance - player completed current segment, issue next
            if (instructionData.segmentCompleted)
            {
                instructionData.segmentCompleted = false;
                instructionData.lastInstructionCorrective = false;
                return (true, "SegmentAdvance");
            }

            // Track deviation: aircraft heading vs wind-corrected heading exceeds threshold
            if (aircraft.IsPlayer && trackDeviation > thresholdDeg)
            {
                // Directional deviation check: only fire if the aircraft's heading vector
                // is deviating FURTHER from the target heading than the last instruction.
                // If the aircraft is turning TOWARD the target heading, it's responding
                // to the instruction — wait for it to get there.
                if (instructionData.lastIssuedInstruction != null)
                {
                    float currentHdg = aircraft.AircraftData.HeadingTrue;
                    float lastInstructionHeading = instructionData.lastIssuedInstruction.heading;

                    // Already within 15 degrees of the last instructed heading - no new instruction needed
                    if (Mathf.Abs(Mathf.DeltaAngle(currentHdg, lastInstructionHeading)) < 15f)
                    {
                        return (false, string.Empty);
                    }

                    // Is this deviation still increasing (diverging) or decreasing (converging)?
                    float deltaHeadingTargetAtLastInstruct = Mathf.DeltaAngle(
                        instructionData.headingTrueAtLastInstruction, lastInstructionHeading);
                    float deltaHeadingTargetNow = Mathf.DeltaAngle(currentHdg, lastInstructionHeading);
                    float previousDeviationMagnitude = Mathf.Abs(deltaHeadingTargetAtLastInstruct);
                    float currentDeviationMagnitude = Mathf.Abs(deltaHeadingTargetNow);

                    // The aircraft is treated as converging when its error started above 15
                    // degrees, has shrunk, and is still on the same side; for example 40 degrees
                    // at issue and 25 now gives no new instruction.
                    if (previousDeviationMagnitude > 15f
                        && currentDeviationMagnitude < previousDeviationMagnitude
                        && Mathf.Sign(deltaHeadingTargetNow) == Mathf.Sign(deltaHeadingTargetAtLastInstruct))
                    {
                        // Aircraft is actively turning toward the instruction - don't spam
                        return (false, string.Empty);
                    }
                }

                instructionData.lastInstructionCorrective = true;
                return (true, "TrackDeviation");
            }

            // Cross-track deviation: lateral dist from actual position to active segment
            float cteThreshold = targetParams != null ? targetParams.CrossTrackDeviationMeters : 1500f;
            if (aircraft.IsPlayer && instructionData.actualCrossTrackDistanceMeters > cteThreshold)
            {
                instructionData.lastInstructionCorrective = true;
                return (true, "CrossTrackDeviation");
            }
            
            return (false, string.Empty);
        }
        //END evaluate triggers

        // Computes the dynamic track deviation threshold based on distance to target
        // Smoothly interpolates from CloseDistanceNm (tight) to FarDistanceNm (wide)
        private float ComputeTrackDeviationThreshold(float distToTargetNm)
        {
            if (targetParams == null)
                return 15f; // Default

            float closeDist = targetParams.CloseDistanceNm;
            float farDist = targetParams.FarDistanceNm;
            float closeThreshold = targetParams.HeadingDeviationThresholdClose;
            float farThreshold = targetParams.HeadingDeviationThresholdFar;

            // t = 0 when close (at CloseDistanceNm), t = 1 when far (at FarDistanceNm)
            float t = Mathf.InverseLerp(closeDist, farDist, distToTargetNm);

            return Mathf.Lerp(closeThreshold, farThreshold, t);
        }

        //Update the location parameters
        public void OnTickUpdateSegmentData(Aircraft aircraft, AircraftVectorCalculatorParemeters vectorParams)
        {
            AircraftVectorInstructionData data = aircraft.VectorInstructionData;

            Vector3 headingDir = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
            // The previous values are saved before SetVectorData overwrites them, so consumers can
            // compare this tick with the last one.
            data.lastPercentAlongSegment = data.percentAlongSegment;
            data.lastLateralDistanceToSegment = data.lateralDistanceToSegment;
            data.lastHeadingErrorCoefficent = data.headingErrorCoefficent;

            int groundSpeed = aircraft.AircraftData.GroundSpeedKnots;
            float projTime = VectoringUtilities.ReturnProjectedTimeSeconds(groundSpeed, vectorParams.ProjectedTimeSecondsMin, vectorParams.ProjectedTimeSecondsMax);

            // Project the position ahead and flatten both positions onto the horizontal plane
            Vector3 projectedPos = PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, projTime).ReturnWith(null, 0f, null);

            Vector3 currentPos = aircraft.transform.position.ReturnWith(null, 0f, null);
            SetVectorData(aircraft, projectedPos, headingDir, currentPos, vectorParams);
        }


        private void SetVectorData(Aircraft aircraft, Vector3 projectedPos, 
            Vector3 forwardDir, Vector3 originPos, AircraftVectorCalculatorParemeters vectorParams )
        {
            WaypointPath wpPath = aircraft.WaypointPath;
            // A segment needs two waypoints; with fewer, all segment data keeps its last values.
            if (wpPath.Waypoints.Count < 2) return;
            
            AircraftVectorInstructionData data = aircraft.VectorInstructionData;

            // Sample the path segment
            VectorSegmentReturnData segmentData = SampleSegment(wpPath, projectedPos, vectorParams);
            float posToElevationSegment = VectoringUtilities.InverseLerp(segmentData.lastSegment, segmentData.currentSegment, segmentData.pointOnSegment);

            // Check if we should advance to next segment
            // Only advance if:
            // - Segment is near complete (within buffer of endpoint)
            // - There's a next segment to advance to
            // - The next waypoint is not in the flight plan (VECTOR-created)
            if (segmentData.segmentNearComplete &&
                segmentData.segmentIndex + 1 < wpPath.Waypoints.Count - 1 &&
                !wpPath.Waypoints[segmentData.segmentIndex + 1].isInFlightPlan)
            {
                data.segmentCompleted = true;
                wpPath.AdvanceIndex();
                // Re-sample the segment after advancing
                segmentData = SampleSegment(wpPath, projectedPos, vectorParams);
            }
            // Store results
            data.relativeSideToSegment = segmentData.sideOfPlane;
            if (data.lastInstructionCorrective && segmentData.sideOfPlane == PositionRelativeToLine.Centered)
            {
                data.relativeSideToSegmentWasCenter = true;
            }
            data.percentAlongSegment = VectoringUtilities.InverseLerp(
                segmentData.lastSegment, segmentData.currentSegment, segmentData.pointOnSegment);
            data.distanceToSegmentEndMeters = segmentData.distToSegmentEnd;
            data.closestPointOnSegment = segmentData.pointOnSegment;
            data.lateralDistanceToSegment = segmentData.distToPointOnSegment;
            data.headingErrorCoefficent = VectoringUtilities.ReturnHeadingErrorCoefficent(
                segmentData.currentSegment, projectedPos, forwardDir);
            data.isCurrentNodeFinalApproach = segmentData.isCurrentNodeFinalApproach;
            data.lastSegmentPos = segmentData.lastSegment;
            data.currentSegmentPos = segmentData.currentSegment;

            // --- V2: Actual cross-track distance (perpendicular dist from current position to active segment) ---
            {
                // Cross-track uses the current position, not the projected one, so it measures
                // where the aircraft actually is.
                Vector3 segOrigin = new Vector3(segmentData.lastSegment.x, 0, segmentData.lastSegment.z);
                Vector3 segDir = new Vector3(segmentData.currentSegment.x, 0, segmentData.currentSegment.z) - segOrigin;
                if (segDir.sqrMagnitude > 0.001f)
                {
                    Vector3 posFromSeg = new Vector3(originPos.x, 0, originPos.z) - segOrigin;
                    // The cross product with a unit direction gives the perpendicular distance to
                    // the infinite line, which is then converted from world units to metres.
                    float crossTrack = Vector3.Cross(segDir.normalized, posFromSeg).magnitude;
                    data.actualCrossTrackDistanceMeters = crossTrack / 0.1f;
                }
                else
                {
                    data.actualCrossTrackDistanceMeters = 0f;
                }
            }
        }


        // Sample segment data for a given pos along the path
        private VectorSegmentReturnData SampleSegment(WaypointPath path, Vector3 projectedPos, AircraftVectorCalculatorParemeters vectorParams)
        {
            // Get segment indexes- current index is what we were last on and next index is the end of the current segment
            VectorSegmentReturnData data = new VectorSegmentReturnData();
            // Requires WaypointIndex + 1 to be a valid index; a path already on its last waypoint
            // would throw here.
            data.segmentIndex = path.WaypointIndex;
            data.lastSegment = path.Waypoints[data.segmentIndex].worldPos.Position;
            data.currentSegment = path.Waypoints[data.segmentIndex + 1].worldPos.Position;

            // Check if the next node is the final approach node (need to delay further updates)
            data.isCurrentNodeFinalApproach = path.Waypoints[data.segmentIndex + 1].isFinal;

            // Determine buffer based on node type
            float segmentNearCompleteBuffer = data.isCurrentNodeFinalApproach
                ? vectorParams.SegmentNearCompleteIsNextFinalBufferMeters
                : vectorParams.SegmentNearCompleteBufferMeters;

            // Calculate position on segment and distance to end
            data.pointOnSegment = path.ReturnPositionOnPathFromSamplePos(
                data.lastSegment, data.currentSegment, projectedPos);
            // Both distances are converted from world units to metres before being compared with
            // buffers given in metres.
            data.distToSegmentEnd = Vector3.Distance(data.pointOnSegment, data.currentSegment) / 0.1f;
            data.distToPointOnSegment = Vector3.Distance(data.pointOnSegment, projectedPos) / 0.1f;
            data.segmentNearComplete = data.distToSegmentEnd <= segmentNearCompleteBuffer;

            // Determine which side of the segment the projected position sits on, with a centered dead zone
            data.sideOfPlane = VectoringUtilities.ReturnSideOfPlane(
                projectedPos, data.currentSegment, data.lastSegment, vectorParams.SegmentCenterBufferMeters);

            return data;
        }
        
    }
}
