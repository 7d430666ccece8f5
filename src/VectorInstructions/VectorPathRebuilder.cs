using System;
using System.Collections.Generic;
using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Evaluates whether an aircraft has deviated significantly enough from its
    /// current path to warrant regenerating the remaining waypoints
    /// </summary>
    public class VectorPathRebuilder
    {
        private float lastRebuildTime = -1f;

        public bool EvaluateAndRebuild(
            Aircraft aircraft,
            TargetHeadingParameters targetParams,
            float currentTime)
        {
            if (!targetParams.EnablePathRegeneration)
                return false;

            var vectorInstructionData = aircraft.VectorInstructionData;
            if (vectorInstructionData.actualCrossTrackDistanceMeters < targetParams.PathRebuildCrossTrackThresholdMeters)
                return false;

            // Only player aircraft are rebuilt.
            if (!aircraft.IsPlayer)
                return false;

            // Don't rebuild if the player used "cleared IF" or "cleared IAF" — the pilot
            // has authorized direct-to to a specific waypoint, so any cross-track is intentional
            var flags = aircraft.AircraftStateFlags;
            if (flags.isClearedIf || flags.isClearedIaf)
                return false;

            // Don't rebuild if cleared for approach — path is being managed by localizer/final vectors
            if (flags.isOnApproach)
                return false;

            // lastRebuildTime is -1 until the first rebuild, so the cooldown does not block the
            // first one.
            if (lastRebuildTime >= 0f && (currentTime - lastRebuildTime) < targetParams.PathRebuildCooldownSeconds)
                return false;

            WaypointPath path = aircraft.WaypointPath;
            if (path == null || path.Waypoints.Count < 2)
                return false;

            int currentIdx = path.WaypointIndex;
            // A next waypoint is needed to aim for, so the final index is rejected.
            if (currentIdx < 0 || currentIdx >= path.Waypoints.Count - 1)
                return false;

            // Build fresh waypoint list for the remaining segment
            Waypoint previousWp = path.Waypoints[currentIdx];
            WorldPosition acPos = aircraft.WorldPosition;
            // The stale segment start is replaced by the aircraft's current position, keeping its
            // flight-plan flag and planned altitude. Later waypoints are kept as they are.
            Waypoint aircraftWp = new Waypoint(acPos, previousWp.isInFlightPlan, previousWp.plannedAlt);

            var newWaypoints = new List<Waypoint>();
            newWaypoints.Add(aircraftWp);
            for (int i = currentIdx + 1; i < path.Waypoints.Count; i++)
                newWaypoints.Add(path.Waypoints[i]);

            // Snapshot for diagnostics
            WorldCoordinate prevCoord = previousWp.worldPos.worldCoord;
            Waypoint nextWp = path.Waypoints.Count > currentIdx + 1 ? path.Waypoints[currentIdx + 1] : Waypoint.invalidWaypoint;
            WorldCoordinate nextCoord = nextWp.Equals(Waypoint.invalidWaypoint) ? new WorldCoordinate(0, 0) : nextWp.worldPos.worldCoord;
            WorldCoordinate acCoord = acPos.worldCoord;

            path.PopulatePath(newWaypoints, true);
            lastRebuildTime = currentTime;

            EventLogger.Log(
                $"[PathRebuild] callsign={aircraft.FlightPlan.planCallsign}|crossTrack={vectorInstructionData.actualCrossTrackDistanceMeters:F0}m|threshold={targetParams.PathRebuildCrossTrackThresholdMeters:F0}m|"
                + $"ac=({acCoord.latitude:F4},{acCoord.longitude:F4},{(int)aircraft.AircraftData.Altitude}ft,hdg{(int)aircraft.AircraftData.HeadingTrue})|"
                + $"currentIdx={currentIdx}|prevWp={previousWp.nameId}({prevCoord.latitude:F4},{prevCoord.longitude:F4})|"
                + $"targetWp={nextWp.nameId}({nextCoord.latitude:F4},{nextCoord.longitude:F4})|"
                + $"remainingWps={path.Waypoints.Count - currentIdx - 1}",
                true);

            return true;
        }

        public void Reset()
        {
            lastRebuildTime = -1f;
        }
    }
}
