/*
 * Tracks, for one aircraft, which heading, altitude and speed instructions are pending, along with
 * the magnetic vector heading and turn side to announce. OnTick drives it each tick: outside a
 * vector segment it resets everything. Otherwise it picks the vector waypoint, asks
 * AircraftVectorCalculator whether to issue a heading, refreshes the altitude, speed and distance
 * callout flags, and drops a heading equal to the previous instruction's. Localizer intercepts use
 * two flags that outlive a tick: a pending one read once, and a given one that blocks repeats
 * until ResetGaveLocalizerVector.
 */
using System;
using UnityEngine;

namespace VectorInstructions
{
    public class VectorInstruction
    {
        private Aircraft aircraft;
        /// <summary>
        /// Instance id of the previous waypoint whose distance callout was last flagged; it stays
        /// Guid.Empty until the first callout and lets each leg be announced once.
        /// </summary>
        private Guid spokeDistanceToNextVectorId = Guid.Empty;
        private AircraftVectorCalculatorParemeters vectorParemeters;
        private AircraftVectorCalculator vectorCalculator;

        /// <summary>
        /// Raised together with gaveInterceptLocalizer for a localizer-aligned current waypoint; it
        /// stays true until ReturnAndConsumeLocalizerInstruction reads it, and while true OnTick
        /// keeps a repeated heading.
        /// </summary>
        private bool hasLocalizerInterceptInstruction = false; // for ILS handling. used inside tick
        /// <summary>
        /// Neither consuming the pending flag nor ResetInstruction clears this; only
        /// ResetGaveLocalizerVector does.
        /// </summary>
        private bool gaveInterceptLocalizer = false; // separately track if this has already happened

        public bool HasVectorInstruction { get; private set; } = false;
        public bool HasAltInstruction { get; private set; } = false;
        public bool HasSpeedInstruction { get; private set; } = false;
        public bool HasAnyInstruction => HasVectorInstruction || HasAltInstruction || HasSpeedInstruction;

        public bool SpeakDistanceToNextVector { get; private set; } = false;
        public int DistToNextVectorMiles { get; private set; } = 0;
        public PositionUtilities.LeftRight VectorLR { get; private set; } = PositionUtilities.LeftRight.Unknown;
        public int VectorHeading { get; private set; } = -1;
        public string VectorHeadingFormatted => VectorHeading.ToString("000");
        public bool GaveInterceptLocalizer => gaveInterceptLocalizer;

        // WaypointPath Helpers to determine if they are vector waypoints
        public bool LastWpIsVector => (!aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint)) && (!aircraft.WaypointPath.LastWaypoint.isInFlightPlan || aircraft.WaypointPath.LastWaypoint.isVectorBetweenLegs);
        /// <summary>
        /// A waypoint counts as a vector when it is valid and either lies outside the flight plan
        /// or is flagged as a vector between legs; the neighbouring properties apply the same rule.
        /// </summary>
        public bool CurrentWpIsVector => (!aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint)) && (!aircraft.WaypointPath.CurrentWaypoint.isInFlightPlan || aircraft.WaypointPath.CurrentWaypoint.isVectorBetweenLegs);
        public bool NextWpIsVector => (!aircraft.WaypointPath.NextWaypoint.Equals(Waypoint.invalidWaypoint)) && (!aircraft.WaypointPath.NextWaypoint.isInFlightPlan || aircraft.WaypointPath.NextWaypoint.isVectorBetweenLegs);
        /// <summary>
        /// An off-plan current vector counts on its own, but a between-legs vector counts only once
        /// the previous waypoint is also a vector; e.g. a between-legs vector right after a
        /// flight-plan fix gives false, so OnTick resets.
        /// </summary>
        public bool IsInVectorSegment
        {
            get
            {
                if (!CurrentWpIsVector)
                    return false;

                var current = aircraft.WaypointPath.CurrentWaypoint;
                return current.Equals(Waypoint.invalidWaypoint) || !current.isVectorBetweenLegs || LastWpIsVector;
            }
        }

        public AircraftVectorCalculator VectorCalculator => vectorCalculator;

        public VectorInstruction(Aircraft aircraft, AircraftVectorCalculatorParemeters vectorParemeters, CommonData commonData)
        {
            this.aircraft = aircraft;
            this.vectorParemeters = vectorParemeters;
            this.vectorCalculator = new AircraftVectorCalculator(commonData.PlayerData, commonData.TargetHeadingParameters, aircraft.WindEstimator);
        }

        public void ResetGaveLocalizerVector()
        {
            gaveInterceptLocalizer = false;
        }

        /// <summary>
        /// Aims the heading straight at vectorWp without consulting the calculator.
        /// HasVectorInstruction is set before any early return, so it reads true even when the path
        /// or current waypoint is missing and VectorHeading keeps its old value.
        /// </summary>
        public void CalculateCustomVectorInstruction(Waypoint vectorWp, Waypoint fromWp)
        {
            HasVectorInstruction = true;

            Vector3 forwardOrigin = fromWp.Equals(Waypoint.invalidWaypoint) ? PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, 15f) : fromWp.worldPos.Position;

            try
            {
                if (aircraft.WaypointPath == null)
                {
                    return;
                }

                Waypoint currentWaypoint;
                currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                if (currentWaypoint.Equals(Waypoint.invalidWaypoint))
                    return;

                // Check if this is a localizer intercept instruction (but don't skip per-tick updates)
                if (currentWaypoint.isAlignedToLocalizer && !gaveInterceptLocalizer)
                {
                    // this instruction will send a second instruction to the client
                    hasLocalizerInterceptInstruction = true;
                    gaveInterceptLocalizer = true;
                    HasVectorInstruction = true;
                }

                Vector3 to = forwardOrigin;
                Vector3 nextWpDir = (vectorWp.worldPos.Position - to).normalized;

                VectorHeading = ExtensionMethods.RoundToNearestFive(Mathf.RoundToInt(PositionUtilities.ReturnHeadingFromVector(nextWpDir, aircraft.ReturnMagneticDeclination())));

                // A computed north of 0 is announced as 360 rather than 000.
                if (VectorHeading == 0)
                    VectorHeading = 360;

                float heading = aircraft.AircraftData.HeadingTrue;
                VectorLR = PositionUtilities.ReturnLeftRightFromBearing(heading, nextWpDir, true);
            }
            catch (Exception e)
            {
                // The error is logged and swallowed; values assigned before the throw keep their
                // new state.
                EventLogger.LogError("CalculateVectorInstruction: for " + aircraft.FlightPlan.planCallsign + " " + e.Message + " ");
            }
        }

        /// <summary>
        /// Clears the pending flags, the heading and the aircraft's vector data; the localizer
        /// flags, turn side and distance callout state are left unchanged.
        /// </summary>
        public void ResetInstruction()
        {
            HasVectorInstruction = false;
            HasAltInstruction = false;
            HasSpeedInstruction = false;
            VectorHeading = -1;
            aircraft.ResetVectorInstructionData();
        }

        public bool ReturnAndConsumeLocalizerInstruction()
        {
            bool val = hasLocalizerInterceptInstruction;
            hasLocalizerInterceptInstruction = false;
            return val;
        }

        /// <summary>
        /// lastInstruction is dereferenced only when this tick produced a heading and no intercept
        /// is pending.
        /// </summary>
        public void OnTick(VectorInstruction lastInstruction)
        {
            if (!IsInVectorSegment)
            {
                ResetInstruction();
                return;
            }

            Waypoint current = aircraft.WaypointPath.CurrentWaypoint;
            bool isVectorBetweenLegs = !current.Equals(Waypoint.invalidWaypoint) && current.isVectorBetweenLegs;

            // if the intercept localizer instruction has been given
            // and the current vector is a vector between legs,
            // only query altitude and speed, we are not sending a new vector
            if (gaveInterceptLocalizer && isVectorBetweenLegs)
            {
                // After an intercept on a between-legs vector, no new heading is sent, but
                // altitude and speed still refresh; the distance callout is skipped, so its flags
                // keep last tick's values.
                HasVectorInstruction = false;
                QueryAltInstruction();
                QuerySpeedInstruction();
                return;
            }

            Waypoint vectorWaypoint = ReturnVectorWp();
            if (vectorWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                ResetInstruction();
                return;
            }

            AircraftVectorInstructionData vectorInstructionData = aircraft.VectorInstructionData;
            AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
            bool hasVectorInstruction;

            // if there is no pre-established instruction time and leaving the STAR has been spoken,
            // use the leaving STAR instruction time
            if (vectorInstructionData.lastInstructionTime < 0f
                && aircraftStateFlags.hasSpokenLeavingStar
                && aircraftStateFlags.leavingStarInstructionTime >= 0f)
            {
                // Seeds the instruction time from the leaving-STAR call, then marks that time used
                // with -1 so this handoff happens once.
                vectorInstructionData.lastInstructionTime = aircraftStateFlags.leavingStarInstructionTime;
                aircraftStateFlags.leavingStarInstructionTime = -1f;
            }

            // Runs first because it can raise the intercept flags that the repeat check below
            // reads.
            hasVectorInstruction = QueryHeadingInstruction(vectorWaypoint);

            QueryAltInstruction();
            QuerySpeedInstruction();
            QuerySpeakDistanceToNext();

            // dont give the repeat vector if the only instructions are repeated vectors
            if (hasVectorInstruction
                && !hasLocalizerInterceptInstruction
                && VectorHeading == lastInstruction.VectorHeading)
            {
                // E.g. a computed 270 is dropped when lastInstruction also holds 270, unless an
                // intercept is pending.
                hasVectorInstruction = false;
            }

            HasVectorInstruction = hasVectorInstruction;
        }

        public void CopyInstruction(VectorInstruction copy)
        {
            VectorHeading = copy.VectorHeading;
        }

        /// <summary>
        /// Forces HasVectorInstruction true even if the calculator issued nothing, in which case
        /// the heading and turn side keep their previous values.
        /// </summary>
        public void RecalculateInstruction()
        {
            Waypoint vectorWaypoint = ReturnVectorWp();
            this.QueryHeadingInstruction(vectorWaypoint);

            HasVectorInstruction = true;
        }

        public void QueryAltInstruction()
        {
            var aircraftStateFlags = aircraft.AircraftStateFlags;

            // Raises any assigned altitude under 1000 to 1000 and leaves -1 alone, e.g. 800
            // becomes 1000.
            if (aircraftStateFlags.assignedAltitude != -1 && aircraftStateFlags.assignedAltitude < 1000)
            {
                aircraftStateFlags.assignedAltitude = 1000;
            }

            bool withinAlt = AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, aircraftStateFlags.assignedAltitude, 500);
            bool isClimb = (int)aircraft.AircraftData.Altitude < aircraft.AircraftStateFlags.assignedAltitude;
            // Because && binds tighter than ||, a descent or level case always passes, while a
            // climb passes only without a descent or approach instruction; e.g. at 5000 assigned
            // 8000 with an approach instruction, no altitude is pending.
            bool isdDscOrApp = !isClimb || isClimb && !aircraftStateFlags.hasDescentInstruction && !aircraftStateFlags.hasApproachInstruction;

            HasAltInstruction = aircraftStateFlags.HasAssignedAlt && !aircraftStateFlags.LastSpokenAltSame && !withinAlt && isdDscOrApp;
        }

        public void QuerySpeedInstruction()
        {
            var aircraftStateFlags = aircraft.AircraftStateFlags;

            // Pending for an assigned speed whose LastSpokenSpeedSame is false, or after entering
            // a speed restriction while assignedSpeed is -1.
            HasSpeedInstruction = (aircraftStateFlags.HasAssignedSpeed && !aircraftStateFlags.LastSpokenSpeedSame) ||
                (aircraftStateFlags.hasEnteredSpeedRestriction && aircraftStateFlags.assignedSpeed == -1);
        }

        /// <summary>
        /// Returns false and leaves the heading and turn side unchanged when the calculator issues
        /// nothing or the current waypoint is invalid; otherwise it derives both from the
        /// calculator's issueDirection.
        /// </summary>
        private bool QueryHeadingInstruction(Waypoint vectorWp)
        {
            var vectorInstruction = vectorCalculator.QueryIssueInstruction(aircraft, vectorParemeters);
            if (vectorInstruction == null)
                return false;

            Waypoint currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
            if (currentWaypoint.Equals(Waypoint.invalidWaypoint))
                return false;

            // Check if this is a localizer intercept instruction (but don't skip per-tick updates)
            if (currentWaypoint.isAlignedToLocalizer && !gaveInterceptLocalizer)
            {
                // this instruction will send a second instruction to the client
                hasLocalizerInterceptInstruction = true;
                gaveInterceptLocalizer = true;
                HasVectorInstruction = true;
            }

            VectorHeading = ExtensionMethods.RoundToNearestFive(Mathf.RoundToInt(PositionUtilities.ReturnHeadingFromVector(vectorInstruction.issueDirection, aircraft.ReturnMagneticDeclination())));

            float heading = aircraft.AircraftData.HeadingTrue;
            VectorLR = PositionUtilities.ReturnLeftRightFromBearing(heading, vectorInstruction.issueDirection, true);

            return true;
        }

        private void QuerySpeakDistanceToNext()
        {
            DistToNextVectorMiles = 0;
            SpeakDistanceToNextVector = false;

            if (!(LastWpIsVector || CurrentWpIsVector))
                return;

            // no previous waypoint, nothing to speak
            if (aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint))
                return;

            WorldCoordinate worldCoord = aircraft.WorldPosition.worldCoord;
            Waypoint lastWp = aircraft.WaypointPath.LastWaypoint;

            Waypoint currentWp = aircraft.WaypointPath.CurrentWaypoint;

            // if the next vector is for localizer intercept, never speak
            if (currentWp.isAlignedToLocalizer)
            {
                return;
            }

            // if distance have already been spoken, dont speak again
            if (lastWp.instanceId == spokeDistanceToNextVectorId)
                return;

            WorldCoordinate nextWorldCoord = currentWp.worldPos.worldCoord;
            bool isFinal = lastWp.isFinal || currentWp.isFinal;

            DistToNextVectorMiles = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(worldCoord, nextWorldCoord));

            // Spoken only off final and at 15 miles or more after rounding: 14.6 rounds to 15 and
            // is spoken, while 14.4 rounds to 14 and is not.
            SpeakDistanceToNextVector = !isFinal && !(DistToNextVectorMiles < 15);

            // The id is stored only when a callout is flagged, so a leg that is too short or on
            // final is rechecked each tick.
            if (SpeakDistanceToNextVector)
                spokeDistanceToNextVectorId = lastWp.instanceId;
        }

        /// <summary>
        /// Before the path has started and with more than one waypoint, the next waypoint is used
        /// even though the current one is a vector; otherwise the current vector, then the last,
        /// else invalidWaypoint.
        /// </summary>
        private Waypoint ReturnVectorWp()
        {
            if (CurrentWpIsVector && !aircraft.WaypointPath.PathHasStarted && aircraft.WaypointPath.Waypoints.Count > 1)
            {
                return aircraft.WaypointPath.NextWaypoint;
            }
            if (CurrentWpIsVector)
            {
                return aircraft.WaypointPath.CurrentWaypoint;
            }
            if (LastWpIsVector)
            {
                return aircraft.WaypointPath.LastWaypoint;
            }
            return Waypoint.invalidWaypoint;
        }
    }
}
