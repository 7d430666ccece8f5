/*
 * Holds aircraft type records in an asset list and answers per-type queries through TryFind.
 * TryFind is a case-insensitive linear search on the designator that takes the first match. Every
 * Return method falls back to a fixed value when the type is unknown or the designator is null or
 * empty: the designator itself, Medium wake, zero, the planned altitude, or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Aircraft type table by ICAO type designator.
/// </summary>
public class AircraftTypes : ScriptableObject
{
    [Serializable]
    public struct AircraftTypeData
    {
        public string icao;
        public string name;
        public AircraftData.WakeDesignation wake;
        public int maxAltitudeFeet;
        public int cruiseAltitudeFeet;
        public int minRunwayLengthTakeoff;
        public int minRunwayLengthLanding;
        public float lengthMeters;
        public string performanceProfile;
    }

    public List<AircraftTypeData> AircraftTypeList = new List<AircraftTypeData>();

    private bool TryFind(string icao, out AircraftTypeData data)
    {
        // A null or empty designator never matches, even if some entry has an empty icao.
        int index = string.IsNullOrEmpty(icao) ? -1 : AircraftTypeList.FindIndex(t => string.Equals(t.icao, icao, StringComparison.OrdinalIgnoreCase));
        data = index >= 0 ? AircraftTypeList[index] : default;
        return index >= 0;
    }

    // The upper-cased designator when the type is unknown.
    public string ReturnNameByIcao(string icao)
    {
        // icao?.ToUpper leaves a null designator as null.
        return TryFind(icao, out AircraftTypeData data) ? data.name : icao?.ToUpper();
    }

    // Designators of the types whose name ends with the given model text.
    public List<string> FindIcaoByModelSuffix(string model)
    {
        if (string.IsNullOrEmpty(model)) { return new List<string>(); }
        // The match is case-insensitive: a model of "800" matches every type whose name ends in
        // "800". Types without a name are skipped, and Distinct drops repeated designators.
        return AircraftTypeList
            .Where(t => !string.IsNullOrEmpty(t.name) && t.name.EndsWith(model, StringComparison.OrdinalIgnoreCase))
            .Select(t => t.icao)
            .Distinct()
            .ToList();
    }

    public AircraftData.WakeDesignation ReturnWakebyIcao(string icao)
    {
        return TryFind(icao, out AircraftTypeData data) ? data.wake : AircraftData.WakeDesignation.Medium;
    }

    public int ReturnMaxAltbyIcao(string icao)
    {
        return TryFind(icao, out AircraftTypeData data) ? data.maxAltitudeFeet : 0;
    }

    // The planned cruise altitude (or the type's usual one when none is planned), capped at the type's ceiling.
    public int ReturnCruiseAltbyIcao(string icao, int plannedCruiseAltitude)
    {
        if (!TryFind(icao, out AircraftTypeData data)) { return plannedCruiseAltitude; }
        // Example: planned 0, with type cruise 35000 and ceiling 41000, gives 35000; planned 45000
        // gives 41000. A ceiling of 0 means no cap.
        int cruise = plannedCruiseAltitude > 0 ? plannedCruiseAltitude : data.cruiseAltitudeFeet;
        return data.maxAltitudeFeet > 0 ? Mathf.Min(cruise, data.maxAltitudeFeet) : cruise;
    }

    public int ReturnMinRunwayLengthTakeoff(string icao)
    {
        return TryFind(icao, out AircraftTypeData data) ? data.minRunwayLengthTakeoff : 0;
    }

    public int ReturnMinRunwayLengthLanding(string icao)
    {
        return TryFind(icao, out AircraftTypeData data) ? data.minRunwayLengthLanding : 0;
    }

    public float ReturnLengthByIcao(string icao)
    {
        return TryFind(icao, out AircraftTypeData data) ? data.lengthMeters : 0f;
    }

    public string ReturnPerformanceProfile(string icao)
    {
        return TryFind(icao, out AircraftTypeData data) ? data.performanceProfile : string.Empty;
    }
}
