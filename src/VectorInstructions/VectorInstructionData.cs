namespace VectorInstructions
{
    using UnityEngine;
    using System.Collections.Generic;

    public class AircraftVectorInstructionData
    {
        //accumulate error over time if the player doesn't do their job as controller and adjust accordingly with headings
        public float cumulativeError = 0;
        /// <summary>
        /// Inclusive compare, so reaching maxValue exactly counts as exceeded.
        /// </summary>
        public bool ReturnCumulativeErrorExceedThreshold(float maxValue) { return cumulativeError >= maxValue; }
        public bool AddCumulativeError(float value, float maxValue) {
            // Error is clamped at maxValue, so a single large addition cannot push it past the
            // threshold; the return value tells whether the cap was reached.
            cumulativeError = Mathf.Min(cumulativeError + value, maxValue);
            return cumulativeError >= maxValue;
        }
        public void DecayError(float rate)
        {
            // Floored at zero so decay never drives the error negative.
            cumulativeError = Mathf.Max(0f, cumulativeError - rate);
        }
        public void ResetCumulativeError() { cumulativeError = 0; }

        public HashSet<int> skipIndcies = new HashSet<int>();//defines segment indicies skipped while traversing
        /// <summary>
        /// -1 until set, meaning no segment has been resolved yet.
        /// </summary>
        public int closestIndex = -1; //index used with path denoting which last segment of the path the plane sits closest to
        public float issueSuppressTimer = -1; //timer after the player has issued an instruction to suppress any updates
        /// <summary>
        /// -1 means no instruction has been issued, and the interval gate in EvaluateTriggers is
        /// skipped while it stays negative.
        /// </summary>
        public float lastInstructionTime = -1; // Time.time of the last instruction issued, for cooldown logic

        public float lateralDistanceToSegment = 0;
        public float lastLateralDistanceToSegment = 0;//dist from current position on the path to projected position
        public float percentAlongSegment = 0;
        public float lastPercentAlongSegment = 0;
        public Vector3 closestPointOnSegment;
        public float distanceToSegmentEndMeters;  // distance from projected position to segment end

        public AircraftVectorCalculator.PositionRelativeToLine relativeSideToSegment; //what side of the line does the plane presently sit
        public AircraftVectorCalculator.PositionRelativeToLine lastRelativeSideToSegment;
        public bool relativeSideToSegmentWasCenter = false; //did this plane hit exact center of the line the last time

        public Vector3 lastSegmentPos;
        public Vector3 currentSegmentPos;

        public float headingErrorCoefficent = 0;
        public float lastHeadingErrorCoefficent = 0;

        public Vector3 instructionIssuePosition;//the last issued vector position

        public bool lastInstructionCorrective = false;//corrective versus continuing vectors
        public bool instructionUseOutgoingDir = false;

        public bool segmentCompleted = false; //player issued match with active segment meeting node criteria

        public bool isCurrentNodeFinalApproach = false; //next node is final approach- handling of approach transition

        public ReactionTimeTracker reactionTimeTracker = new ReactionTimeTracker();

        // Terrain safety
        public bool isTerrainConflictActive = false; //suppress wind-corrected headings if no safe alternative exists

        public float pathErrorDampening; //distance from closest segment we will dampen our error contributions

        public float timerErrorSuppression; //time to wait before declaring the player is not making corrections and punishing the player

        public float actualCrossTrackDistanceMeters = 0f; //perpendicular dist between aircraft pos and active segment line in meters

        // --- V2 Wind-Aware Deviation Tracking ---
        public VectorInstructionIssued lastIssuedInstruction = null;  // The instruction the pilot should be flying
        /// <summary>
        /// Used with the last instructed heading to tell whether the aircraft is now turning toward
        /// that heading or away from it.
        /// </summary>
        public float headingTrueAtLastInstruction = 0;                 // Aircraft's actual heading when last instruction was issued

        // Debug: computed values for inspector
        public float trackDeviationDegrees = 0;       // How far the aircraft deviates from its target wind-corrected heading
        public float trackDeviationThreshold = 0;     // Dynamic threshold at current distance
        public float distanceToTargetMeters = 0;      // Distance to target segment center in meters
        public float windCorrectionAngleDeg = 0;      // Current wind correction angle being applied
        public Vector3 targetWaypointPosition; // Position of the target waypoint used by wind engine
        public string lastTriggerReason;          // Human-readable reason the last instruction was issued
    }

    public class VectorInstructionIssued
    {
        /// <summary>
        /// Only the horizontal position is kept, because the calculator flattens Y to 0 before
        /// building it.
        /// </summary>
        public WorldPosition issuePosition;//horizontal only
        public Vector3 issueDirection;
        /// <summary>
        /// Whole degrees from 1 to 360; north is stored as 360, never 0.
        /// </summary>
        public int heading;
        /// <summary>
        /// The calculator may append " (terrain-adjusted)" to the trigger name, so exact string
        /// checks only match the plain form.
        /// </summary>
        public string issueReason; //V2: e.g. "Initial", "SegmentAdvance", "TrackDeviation", "CrossTrackDeviation"
    }
}
