using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Per-runway bookkeeping of an airport: departing, assigned and approaching aircraft, the
/// departure queue, aircraft on the runway, takeoffs and landings in progress and wake.
/// </summary>
public class AirportRunwayController
{
    private readonly Airport airport;
    private readonly Dictionary<string, List<Aircraft>> departing = new Dictionary<string, List<Aircraft>>();
    private readonly Dictionary<string, List<Aircraft>> assigned = new Dictionary<string, List<Aircraft>>();
    private readonly Dictionary<string, List<Aircraft>> approaching = new Dictionary<string, List<Aircraft>>();
    private readonly Dictionary<string, List<Aircraft>> departureQueue = new Dictionary<string, List<Aircraft>>();
    private readonly Dictionary<string, List<Aircraft>> onRunway = new Dictionary<string, List<Aircraft>>();
    private readonly Dictionary<string, List<Aircraft>> takeoffLandings = new Dictionary<string, List<Aircraft>>();
    private readonly Dictionary<string, List<AircraftData.WakeDesignation>> wakes = new Dictionary<string, List<AircraftData.WakeDesignation>>();
    private readonly Dictionary<string, float> wakeTimes = new Dictionary<string, float>();
    private readonly HashSet<Aircraft> crossersSeenOnRunway = new HashSet<Aircraft>();
    private const float wakeSeparationSeconds = 120f;
    private const float crossingArrivalMiles = 4f;

    public AirportRunwayController(Airport airport)
    {
        this.airport = airport;
    }

    private static List<T> ReturnList<T>(Dictionary<string, List<T>> lists, string runwayId)
    {
        if (!lists.TryGetValue(runwayId ?? string.Empty, out List<T> list))
        {
            list = new List<T>();
            lists[runwayId ?? string.Empty] = list;
        }

        return list;
    }

    private static bool TryAdd(Dictionary<string, List<Aircraft>> lists, string runwayId, Aircraft aircraft)
    {
        List<Aircraft> list = ReturnList(lists, runwayId);
        if (list.Contains(aircraft))
        {
            return false;
        }

        list.Add(aircraft);
        return true;
    }

    private float ReturnMilesToThreshold(string runwayId, Aircraft aircraft)
    {
        if (!airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway))
        {
            return float.MaxValue;
        }

        return TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, runway.ReturnLandCoord());
    }

    private (Aircraft, float) ReturnClosestToThreshold(List<Aircraft> list, string runwayId, Aircraft excludeAircraft)
    {
        Aircraft closest = null;
        float closestMiles = float.MaxValue;
        foreach (Aircraft aircraft in list)
        {
            if (aircraft == null || aircraft == excludeAircraft)
            {
                continue;
            }

            float miles = ReturnMilesToThreshold(runwayId, aircraft);
            if (miles < closestMiles)
            {
                closestMiles = miles;
                closest = aircraft;
            }
        }

        return (closest, closestMiles);
    }

    public bool TryAddAircraftToDeparting(string runwayId, Aircraft aircraft) => TryAdd(departing, runwayId, aircraft);

    public int ReturnAircraftDepartingFromRunwayCount(string runwayId) => ReturnList(departing, runwayId).Count;

    public bool TryAddAircraftToAssigned(string runwayId, Aircraft aircraft) => TryAdd(assigned, runwayId, aircraft);

    public bool TryRemoveAircraftAssigned(string runwayId, Aircraft aircraft) => ReturnList(assigned, runwayId).Remove(aircraft);

    public int ReturnAircraftAssignedToRunwayCount(string runwayId) => ReturnList(assigned, runwayId).Count;

    // Each aircraft assigned to the runway counts by how near it is: 1 at the airport, 0 from 40 nm out.
    public float ReturnAircraftAssignedToRunwayWeightedScore(string runwayId, WorldCoordinate airportCoord)
    {
        float score = 0f;
        foreach (Aircraft aircraft in ReturnList(assigned, runwayId))
        {
            score += Mathf.Clamp01(1f - TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, airportCoord) / 40f);
        }

        return score;
    }

    /// <summary>
    /// Nautical miles from the coordinate to the closest aircraft assigned to the runway, or
    /// float.MaxValue when none is.
    /// </summary>
    public float ReturnAircraftAssignedToRunwayClosestDistance(string runwayId, WorldCoordinate coord)
    {
        float closest = float.MaxValue;
        foreach (Aircraft aircraft in ReturnList(assigned, runwayId))
        {
            closest = Mathf.Min(closest, TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, coord));
        }

        return closest;
    }

    public (Aircraft assigned, float nm, float ias) ReturnClosestAssignedAircraftWithSpeed(string runwayId)
    {
        (Aircraft aircraft, float nm) = ReturnClosestToThreshold(ReturnList(assigned, runwayId), runwayId, null);
        return (aircraft, aircraft == null ? 0f : nm, aircraft == null ? 0f : aircraft.AircraftData.AirSpeedKnots);
    }

    public bool TryAddAircraftToApproaching(string runwayId, Aircraft aircraft) => TryAdd(approaching, runwayId, aircraft);

    public bool TryRemoveAircraftApproaching(string runwayId, Aircraft aircraft) => ReturnList(approaching, runwayId).Remove(aircraft);

    public int ReturnAircraftApproachingCount(string runwayId) => ReturnList(approaching, runwayId).Count;

    /// <summary>
    /// The approaching aircraft closest to the threshold and its distance in whole nautical miles.
    /// </summary>
    public (Aircraft, int) ReturnClosestIncomingAircraft(string runwayId, Aircraft excludeAircraft = null)
    {
        (Aircraft aircraft, float nm) = ReturnClosestToThreshold(ReturnList(approaching, runwayId), runwayId, excludeAircraft);
        return (aircraft, aircraft == null ? 0 : Mathf.RoundToInt(nm));
    }

    public (Aircraft, float, float) ReturnClosestIncomingAircraftWithSpeed(string runwayId)
    {
        (Aircraft aircraft, float nm) = ReturnClosestToThreshold(ReturnList(approaching, runwayId), runwayId, null);
        return (aircraft, aircraft == null ? 0f : nm, aircraft == null ? 0f : aircraft.AircraftData.AirSpeedKnots);
    }

    public bool TryAddAircraftToDepartureQueue(string runwayId, Aircraft aircraft) => TryAdd(departureQueue, runwayId, aircraft);

    public bool TryRemoveAircraftFromDepartureQueue(string runwayId, Aircraft aircraft) => ReturnList(departureQueue, runwayId).Remove(aircraft);

    public List<Aircraft> ReturnDepartureQueueList(string runwayId) => ReturnList(departureQueue, runwayId);

    /// <summary>
    /// 1 for the first aircraft in the queue; 0 when the aircraft is not queued.
    /// </summary>
    public int ReturnDepartureQueuePosition(string runwayId, Aircraft aircraft) => ReturnList(departureQueue, runwayId).IndexOf(aircraft) + 1;

    public int ReturnWaitingDepartureCount(string runwayId) => ReturnList(departureQueue, runwayId).Count;

    /// <summary>
    /// True when both are queued for the runway and aircraft is ahead of other.
    /// </summary>
    public bool ReturnIsAircraftAheadInDepartureQueue(string runwayId, Aircraft aircraft, Aircraft other)
    {
        List<Aircraft> queue = ReturnList(departureQueue, runwayId);
        int index = queue.IndexOf(aircraft);
        int otherIndex = queue.IndexOf(other);
        return index >= 0 && otherIndex >= 0 && index < otherIndex;
    }

    /// <summary>
    /// The player goes ahead of queued traffic that is not yet waiting at the hold short.
    /// </summary>
    public void NormalizePlayerDepartureQueuePosition(string runwayId, Aircraft aircraft)
    {
        MoveAheadOfTrafficNotAtHoldShort(runwayId, aircraft);
    }

    /// <summary>
    /// An aircraft waiting at the hold short goes ahead of queued traffic that is not.
    /// </summary>
    public bool TryPromoteReadyAtHoldShort(string runwayId, Aircraft aircraft)
    {
        return aircraft.AircraftStateFlags.isWaitingRunwayHoldShort && MoveAheadOfTrafficNotAtHoldShort(runwayId, aircraft);
    }

    private bool MoveAheadOfTrafficNotAtHoldShort(string runwayId, Aircraft aircraft)
    {
        List<Aircraft> queue = ReturnList(departureQueue, runwayId);
        int index = queue.IndexOf(aircraft);
        int first = queue.FindIndex(other => other != aircraft && !other.IsPlayer && !other.AircraftStateFlags.isWaitingRunwayHoldShort);
        if (index <= 0 || first < 0 || first > index)
        {
            return false;
        }

        queue.RemoveAt(index);
        queue.Insert(first, aircraft);
        return true;
    }

    /// <summary>
    /// Aircraft lined up or backtracking on the runway that have not been added to the takeoffs
    /// and landings (aircraft crossing it are not departing).
    /// </summary>
    public int ReturnDepartingNotYetRollingCount(string runwayId)
    {
        List<Aircraft> rolling = ReturnList(takeoffLandings, runwayId);
        return ReturnList(onRunway, runwayId).Count(aircraft => !rolling.Contains(aircraft)
            && (aircraft.AircraftStateFlags.lineupAndWaitInstruction || aircraft.AircraftStateFlags.hasBacktrackInstruction));
    }

    public bool AddAircraftOnRunwayById(string runwayId, Aircraft aircraft) => TryAdd(onRunway, runwayId, aircraft);

    public bool TryRemoveAircraftFromOnRunway(string runwayId, Aircraft aircraft) => ReturnList(onRunway, runwayId).Remove(aircraft);

    public List<Aircraft> ReturnAllAircraftOnRunwayById(string runwayId, Aircraft excludeAircraft)
    {
        return ReturnList(onRunway, runwayId).FindAll(aircraft => aircraft != excludeAircraft);
    }

    public bool AddAircraftToTakeoffLandings(string runwayId, Aircraft aircraft) => TryAdd(takeoffLandings, runwayId, aircraft);

    public bool TryRemoveAircraftFromTakeoffLandings(string runwayId, Aircraft aircraft) => ReturnList(takeoffLandings, runwayId).Remove(aircraft);

    public Aircraft ReturnHasAircraftTakingOffOrLanding(string runwayId, Aircraft excludeAircraft = null)
    {
        return ReturnList(takeoffLandings, runwayId).Find(aircraft => aircraft != excludeAircraft);
    }

    public int ReturnAircraftLandingCount(string runwayId)
    {
        return ReturnList(takeoffLandings, runwayId).Count(aircraft => aircraft.AircraftStateFlags.isLandingPhase);
    }

    /// <summary>
    /// Nautical miles from the threshold to the closest landing aircraft, or float.MaxValue.
    /// </summary>
    public float ReturnClosestAircraftLandingDistance(string runwayId, Aircraft excludeAircraft)
    {
        List<Aircraft> landing = ReturnList(takeoffLandings, runwayId).FindAll(aircraft => aircraft.AircraftStateFlags.isLandingPhase);
        return ReturnClosestToThreshold(landing, runwayId, excludeAircraft).Item2;
    }

    public bool HasAircraftClearedToLand(string runwayId, Aircraft excludeAircraft = null)
    {
        return ReturnList(approaching, runwayId).Concat(ReturnList(assigned, runwayId))
            .Any(aircraft => aircraft != excludeAircraft && aircraft.AircraftStateFlags.hasLandingClearance);
    }

    public void AddWakeFromAircraft(string runwayId, Aircraft aircraft)
    {
        AddWakeToRunwayById(runwayId, aircraft.AircraftData.AirframeWakeType);
    }

    public void AddWakeToRunwayById(string runwayId, AircraftData.WakeDesignation wake)
    {
        ReturnList(wakes, runwayId).Add(wake);
        wakeTimes[runwayId ?? string.Empty] = Time.time;
    }

    public bool ReturnWakeOnRunwayById(string runwayId) => ReturnList(wakes, runwayId).Count > 0;

    public AircraftData.WakeDesignation ReturnLastWakeOnRunwayById(string runwayId)
    {
        List<AircraftData.WakeDesignation> list = ReturnList(wakes, runwayId);
        return list.Count > 0 ? list[list.Count - 1] : default;
    }

    /// <summary>
    /// A lighter departure waits two minutes behind the wake of a heavier class.
    /// </summary>
    public bool ReturnWakeBlocksDepartureById(string runwayId, AircraftData.WakeDesignation wake)
    {
        return ReturnWakeOnRunwayById(runwayId) && ReturnLastWakeOnRunwayById(runwayId) > wake
            && wakeTimes.TryGetValue(runwayId ?? string.Empty, out float time) && Time.time - time < wakeSeparationSeconds;
    }

    /// <summary>
    /// Either end of the runway has another aircraft on the ground on it (lined-up aircraft are
    /// judged by the caller) or landing within 3 nm, or an arrival within 4 nm.
    /// </summary>
    public bool ReturnRunwayBlockedForCrossing(string runwayId, Aircraft aircraft)
    {
        foreach (string id in ReturnBothEnds(runwayId))
        {
            if (ReturnAircraftWithinRunwayBounds(ReturnList(onRunway, id).Concat(ReturnList(takeoffLandings, id)), id, aircraft)
                    .Any(other => !other.AircraftStateFlags.lineupAndWaitInstruction)
                || ReturnClosestAircraftLandingDistance(id, aircraft) <= 3f
                || ReturnClosestToThreshold(ReturnList(approaching, id), id, aircraft).Item2 <= crossingArrivalMiles)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Other aircraft holding a line-up-and-wait instruction on the runway.
    /// </summary>
    public int ReturnAircraftWithinRunwayBoundsLineupAndWait(string runwayId, Aircraft aircraft)
    {
        return ReturnList(onRunway, runwayId).Count(other => other != aircraft && other.AircraftStateFlags.lineupAndWaitInstruction && !other.AircraftStateFlags.hasTakeoffClearance);
    }

    /// <summary>
    /// Other aircraft taking off or landing that are still on the ground within the runway.
    /// </summary>
    public int ReturnAircraftWithinRunwayBoundsTakeoffLanding(string runwayId, Aircraft aircraft)
    {
        return ReturnAircraftWithinRunwayBounds(ReturnList(takeoffLandings, runwayId), runwayId, aircraft).Count();
    }

    // Other aircraft of the list on the ground within the runway's width.
    private IEnumerable<Aircraft> ReturnAircraftWithinRunwayBounds(IEnumerable<Aircraft> list, string runwayId, Aircraft aircraft)
    {
        if (!airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway))
        {
            return Enumerable.Empty<Aircraft>();
        }

        PlayerData playerData = airport.airportInstance.CommonData.PlayerData;
        float halfWidthMeters = (float)TransformUtilities.FeetToMeters(runway.widthFeet) * 0.5f;
        return list.Where(other => other != null && other != aircraft && other.AircraftData.IsOnGround
            && ReturnIsAircraftOnRunway(other, runway, playerData, halfWidthMeters)).Distinct();
    }

    private IEnumerable<string> ReturnBothEnds(string runwayId)
    {
        yield return runwayId;
        if (airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway) && !string.IsNullOrEmpty(runway.reverseRunwayIdentifier))
        {
            yield return runway.reverseRunwayIdentifier;
        }
    }

    /// <summary>
    /// True when the aircraft lies between the runway's extended start and its end, within
    /// lateralMeters of the centreline.
    /// </summary>
    public static bool ReturnIsAircraftOnRunway(Aircraft aircraft, RunwayDetails runway, PlayerData playerData, float lateralMeters)
    {
        Vector3 start = runway.ReturnStartPos(playerData, true);
        Vector3 axis = runway.ReturnEndPos(playerData) - start;
        if (axis.sqrMagnitude <= 0f)
        {
            return false;
        }

        Vector3 offset = aircraft.WorldPosition.Position - start;
        float t = Vector3.Dot(offset, axis) / axis.sqrMagnitude;
        if (t < 0f || t > 1f)
        {
            return false;
        }

        return Vector3.Distance(offset, axis * t) / TransformUtilities.UnitsPerMeter <= lateralMeters;
    }

    /// <summary>
    /// An aircraft cleared to cross leaves the runway's list once it is clear of the runway after being seen on it.
    /// </summary>
    public void ReleaseCrossedAircraft()
    {
        PlayerData playerData = airport.airportInstance.CommonData.PlayerData;
        foreach (KeyValuePair<string, List<Aircraft>> pair in onRunway)
        {
            List<Aircraft> list = pair.Value;
            if (list.Count == 0 || !airport.runwaysById.TryGetValue(pair.Key, out RunwayDetails runway))
            {
                continue;
            }

            float halfWidthMeters = (float)TransformUtilities.FeetToMeters(runway.widthFeet) * 0.5f;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = list[i];
                if (!aircraft.RunwayIdCrossingsIssued.Contains(pair.Key))
                {
                    continue;
                }

                if (ReturnIsAircraftOnRunway(aircraft, runway, playerData, halfWidthMeters))
                {
                    crossersSeenOnRunway.Add(aircraft);
                }
                else if (crossersSeenOnRunway.Remove(aircraft))
                {
                    list.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Removes the aircraft from every runway list.
    /// </summary>
    public void CleanupOnAircraftRemoval(Aircraft aircraft)
    {
        crossersSeenOnRunway.Remove(aircraft);
        foreach (Dictionary<string, List<Aircraft>> lists in new[] { departing, assigned, approaching, departureQueue, onRunway, takeoffLandings })
        {
            foreach (List<Aircraft> list in lists.Values)
            {
                list.Remove(aircraft);
            }
        }
    }
}
