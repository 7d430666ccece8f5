/*
 * Holds one airport's static data (runways, gates, procedures, comms, taxi points) and derives the
 * runtime state built on it: runway geometry and flags, a cleaned comm list with its has-frequency
 * flags, VFR circuit sides, METAR-based approach type and active runways, ATIS text, and
 * per-aircraft runway choices. The runways list and the runwaysById dictionary are shared by most
 * methods, and DefineRunwaysById must fill the dictionary before circuit direction, approach-type
 * or rename steps look runways up. DefineRunwaysFromMetar writes the isActiveDeparture and
 * isActiveArrival flags, which later feed parallel circuit sides, comm runway lists and the
 * departure and arrival allocators. Comm edits end by calling DefineHasComms, so the has-flags
 * always reflect the list after pruning or operations overrides. Departure choice has a
 * synchronous path and a coroutine path that use the same taxi-cost scoring; the coroutine path
 * spreads path searches across frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Unity serializes the public fields of supported types here; Dictionary fields such as
/// runwaysById and AtisNoticesCached are not among them, so they start empty after deserialization
/// and are rebuilt at runtime by DefineRunwaysById and GenerateAtis.
/// </summary>
[Serializable]
public class Airport {
    public string icaoId;
    public string name;
    public bool hasIfr;
    public double latitude;
    public double longitude;
    public int elevationFeet;
    public string areaCode;
    public float magneticVariation;
    /// <summary>
    /// Passed with the METAR wind direction to PositionUtilities.AdjustHeadingWithDeclination in
    /// DefineRunwaysFromMetar, so that wind and runway magnetic bearings are compared in one frame.
    /// </summary>
    public int magneticDeclination;
    public int transitionLevel;
    /// <summary>
    /// Set by SetAreaCodeAndRegion from the ICAO prefix; QueryApproachTypeFromMetar returns
    /// Procedure as the first tuple item for ICAO-region airports even in visual weather.
    /// </summary>
    public Phraseology region;
    public bool usesMetricAltitude;
    /// <summary>
    /// Several methods act only when this is true: ApplyOpsFrequencies returns at once,
    /// ReturnRunwayPenaltyByUsage returns a flat 1, and the departure allocators skip taxi-cost
    /// scoring and logging for other airports.
    /// </summary>
    public bool isPlayerAirport;
    public bool hasAtisFrequency;
    public bool hasClearanceFrequency;
    /// <summary>
    /// DefineHasComms sets this whenever any Approach or Departure comm is present, whether or not
    /// it came from operations data; GetDepartureFrequencyType and GetApproachFrequencyType read
    /// it.
    /// </summary>
    public bool hasOperationsDefinedFrequencies;
    public bool hasSpecificApproachFrequency;
    public bool hasSpecificDepartureFrequency;
    public bool hasApproachDepartureFrequency;
    public bool hasTowerFrequency;
    public bool hasGroundFrequency;
    public string atisInformationPhonetic;
    public string atisInformationLetter;
    /// <summary>
    /// Passed to StringUtilities.ParseMetarToAtis together with the time when GenerateAtis builds
    /// the ATIS.
    /// </summary>
    public int atisInformationIndex;
    public string atisInformationTime;
    public bool metarUpdating;
    public AirportATIS atis;
    public LLMFormattedMetar llmMetarData;
    public ApproachType approachType;
    public ApproachType approachConditions;
    /// <summary>
    /// Both parking counts go into the request string built by GenerateStaticAircraft.
    /// </summary>
    public int AirlineParkingCount;
    public int GAParkingCount;
    /// <summary>
    /// Written by DefineRunwaysFromMetar from the operations record; false when the airport has no
    /// operations record.
    /// </summary>
    public bool ForceGates;
    public bool isInitialTrafficInserted;
    public bool isTrafficInjectionUnderway;
    /// <summary>
    /// Written by DefineRunwaysFromMetar from the operations record's noVectors value; false when
    /// no record exists.
    /// </summary>
    public bool doNotGenerateApproachVectors;

    [Space]
    public AirportInstance airportInstance;

    [Space]
    public List<GateDetails> gates;
    public List<RunwayDetails> runways;
    public List<Approach> approaches;
    public List<Sid> sids;
    public List<Star> stars;
    public List<CommDetails> comms;
    public List<Pathing.TaxiPointRaw> rawTaxiPoints;

    /// <summary>
    /// Keyed by icaoId, so each Airport instance holds at most one entry; it keeps the randomly
    /// picked ATIS notices the same each time GenerateAtis runs again.
    /// </summary>
    private Dictionary<string, List<int>> AtisNoticesCached = new Dictionary<string, List<int>>();
    /// <summary>
    /// An empty string or the literal "FAILED" is treated as no weather by
    /// QueryApproachTypeFromMetar and DefineRunwaysFromMetar.
    /// </summary>
    public string metar = string.Empty;
    /// <summary>
    /// -1 means no visibility was parsed; QueryApproachTypeFromMetar resets both visibility fields
    /// to -1 before each parse.
    /// </summary>
    public int visibilityMiles = -1;
    public int visibilityKms = -1;
    /// <summary>
    /// Runway identifier used as a fallback: matched by its digits in light-wind and no-METAR
    /// cases, and by exact identifier when no runway ends up active.
    /// </summary>
    public string simbriefRunway = string.Empty;
    public float DistanceToPlayer = float.MaxValue;

    [Space]
    [Header("VFR Flags")]
    public int vfrSquawkBlockMin = 7000;
    public int vfrSquawkBlockMax = 7000;
    /// <summary>
    /// Airport-wide fallback returned by GetCircuitDirection when neither a parallel-runway rule
    /// nor a per-runway direction applies.
    /// </summary>
    public string vfrDirectionOfCircuits = "left";
    /// <summary>
    /// Filled by DefineRunwaysById, where the first runway with a given identifier wins;
    /// SetExtraRunwayDetails re-keys an entry when it renames a middle parallel runway to its C
    /// identifier.
    /// </summary>
    public Dictionary<string, RunwayDetails> runwaysById = new Dictionary<string, RunwayDetails>();

    public bool hasDepartureFrequency => hasSpecificDepartureFrequency || hasApproachDepartureFrequency;

    public bool hasApproachFrequency => hasSpecificApproachFrequency || hasApproachDepartureFrequency;

    /// <summary>
    /// Field elevation plus 1000 ft, rounded to the nearest 100: 432 ft gives 1432/100 = 14.32, so
    /// 1400. Math.Round rounds a midpoint to even, so 450 ft gives 14.5, then 14, then 1400.
    /// </summary>
    public int vfrCircuitAlt => (int)(Math.Round((elevationFeet + 1000) / 100d) * 100d);

    /// <summary>
    /// Same rounding as the circuit altitude with 2000 ft added: a 432 ft field gives 2400.
    /// </summary>
    public int vfrZoneEntryAlt => (int)(Math.Round((elevationFeet + 2000) / 100d) * 100d);

    /// <summary>
    /// Uses the same formula as vfrZoneEntryAlt, so both always hold the same value.
    /// </summary>
    public int vfrDepartureMaxAlt => (int)(Math.Round((elevationFeet + 2000) / 100d) * 100d);

    /// <summary>
    /// False while no AirportInstance is attached, so callers can test readiness without a null
    /// check of their own.
    /// </summary>
    public bool PathTreeReady => airportInstance != null && airportInstance.Pathing.PathCalculator.PathTreeReady;

    public WorldCoordinate WorldCoord => new WorldCoordinate(latitude, longitude);

    /// <summary>
    /// Precedence: an unknown runway (or no dictionary) gets the airport default; otherwise an
    /// active parallel partner decides the side; then the runway's own stored direction; then the
    /// airport default; and "left" if that default is null.
    /// </summary>
    public string GetCircuitDirection(string runwayId) {
        if (runwaysById == null || !runwaysById.TryGetValue(runwayId, out RunwayDetails runway)) {
            return vfrDirectionOfCircuits ?? "left";
        }

        string parallelDirection = ResolveParallelCircuitDirection(runwayId);
        if (parallelDirection != null) {
            return parallelDirection;
        }

        if (!string.IsNullOrEmpty(runway.vfrCircuitDirection)) {
            return runway.vfrCircuitDirection;
        }

        return vfrDirectionOfCircuits ?? "left";
    }

    /// <summary>
    /// Mirrors GetCircuitDirection's checks, but its last step only tests that the airport default
    /// is non-null; since that field starts as "left", the result is true unless the default has
    /// been set to null.
    /// </summary>
    public bool HasExplicitCircuitDirection(string runwayId) {
        if (runwaysById != null && runwaysById.TryGetValue(runwayId, out RunwayDetails runway)) {
            if (ResolveParallelCircuitDirection(runwayId) != null) {
                return true;
            }

            if (!string.IsNullOrEmpty(runway.vfrCircuitDirection)) {
                return true;
            }
        }

        return vfrDirectionOfCircuits != null;
    }

    /// <summary>
    /// Requires runwaysById to be filled first. It fills in only missing per-runway directions, and
    /// only for runways without an L or R suffix, because those get their side from the parallel
    /// rule when GetCircuitDirection is called.
    /// </summary>
    public void ComputeCircuitDirections() {
        foreach (KeyValuePair<string, RunwayDetails> kvp in runwaysById) {
            // already got an explicit per-runway direction — leave alone
            RunwayDetails runway = kvp.Value;
            if (!string.IsNullOrEmpty(runway.vfrCircuitDirection)) {
                continue;
            }

            string identifier = kvp.Key;
            // Index-from-end read of the final character, e.g. 'L' for "27L" or '7' for "27".
            char suffix = identifier[^1];
            switch (suffix) {
                // Parallel pair members are handled by ResolveParallelCircuitDirection
                case 'L' or 'R':
                    continue;
            }

            // A null result means terrain gave no clear side, so the runway keeps an empty
            // direction and GetCircuitDirection falls back to the airport default.
            string direction = ResolveTerrainCircuitDirection(runway);
            if (direction != null) {
                runway.vfrCircuitDirection = direction;
            }
        }
    }

    /// <summary>
    /// Picks the circuit side away from terrain that reaches within 500 ft of circuit altitude, sampled 1nm either side of the runway.
    /// </summary>
    private string ResolveTerrainCircuitDirection(RunwayDetails runway) {
        // Samples are projected one nautical mile sideways from three points along the runway:
        // start threshold, center and end.
        const float offsetMeters = Constants.NmToMeters; // 1nm
        float runwayHeading = (float)runway.magneticBearingDegrees;
        float leftTurnBearing = (runwayHeading - 90f + 360f) % 360f; // +360 guard keeps it in 0-360
        // Right-hand side of the runway, e.g. heading 270 gives 0 (270 + 90 = 360, mod 360).
        float rightTurnBearing = (runwayHeading + 90f) % 360f;
        WorldCoordinate thresholdStart = runway.ReturnStartCoord(false);
        WorldCoordinate center = runway.ReturnCenterCoord();
        WorldCoordinate thresholdEnd = runway.ReturnEndCoord();
        // The start, center and end points are each sampled on both sides, so each side gets three
        // elevation readings.
        return ResolveDirectionFromSurfaceElevation(
            new[] { thresholdStart, center, thresholdEnd },
            offsetMeters,
            leftTurnBearing,
            rightTurnBearing
        );
    }

    /// <summary>
    /// Returns "right" when only the left side has terrain reaching the circuit floor, "left" when
    /// only the right side does, and null when both or neither do, or when one side has no valid
    /// sample at all.
    /// </summary>
    private string ResolveDirectionFromSurfaceElevation(
        WorldCoordinate[] sampleCoords,
        float offsetMeters,
        float leftTurnBearing,
        float rightTurnBearing
    ) {
        // Seeded with int.MinValue so that the first valid sample always replaces the running
        // maximum.
        int leftMaxElevationFeet = int.MinValue;
        int rightMaxElevationFeet = int.MinValue;
        bool leftFoundValidRaycast = false, rightFoundValidRaycast = false;

        // Local helper that updates one side's running maximum; a negative elevation from
        // TerrainWrapper is treated as a failed sample and ignored, so it neither raises the
        // maximum nor marks the side as sampled.
        void AccumulateMaxElevationFeet(WorldCoordinate coord, float bearing, ref int runningMaxElevationFeet, ref bool foundValidRaycast) {
            WorldCoordinate projectionPoint = TransformUtilities.WorldCoordProjectionByBearingMeters(coord, bearing, offsetMeters);
            int sampleElevationFeet = TerrainWrapper.GetElevation(projectionPoint);
            if (sampleElevationFeet >= 0) {
                foundValidRaycast = true;
                if (sampleElevationFeet > runningMaxElevationFeet) {
                    runningMaxElevationFeet = sampleElevationFeet;
                }
            }
        }

        foreach (WorldCoordinate coord in sampleCoords) {
            AccumulateMaxElevationFeet(coord, leftTurnBearing, ref leftMaxElevationFeet, ref leftFoundValidRaycast);
            AccumulateMaxElevationFeet(coord, rightTurnBearing, ref rightMaxElevationFeet, ref rightFoundValidRaycast);
        }

        // At least one of the three samples on each side must be valid; otherwise there is no
        // basis to compare the sides.
        if (!leftFoundValidRaycast || !rightFoundValidRaycast) {
            return null; // no terrain sample for one or both sides
        }

        int circuitAltitudeFeet = vfrCircuitAlt;
        // Worked case: field 500 ft gives circuit 1500 and floor 1000; a left maximum of 1100
        // blocks the left side, a right maximum of 800 leaves the right open, so the result is
        // "right".
        int circuitFloor = circuitAltitudeFeet - 500;
        bool leftSurface = (leftMaxElevationFeet >= circuitFloor);
        bool rightSurface = (rightMaxElevationFeet >= circuitFloor);
        if (leftSurface && !rightSurface) {
            return "right";
        }
        if (rightSurface && !leftSurface) {
            return "left";
        }

        return null; // both sides blocked or both open — fall through
    }

    /// <summary>
    /// For an L or R runway, returns the side named by its own suffix, but only while the partner
    /// with the opposite suffix is active for departures or arrivals; C and unsuffixed runways
    /// always get null. It reads runwaysById without a null check, and both callers test the
    /// dictionary first.
    /// </summary>
    private string ResolveParallelCircuitDirection(string runwayId) {
        // The length check makes sure that removing the suffix leaves at least one character, so
        // "L" alone yields null.
        if (string.IsNullOrEmpty(runwayId) || runwayId.Length < 2) {
            return null;
        }

        char suffix = runwayId[^1];
        switch (suffix) {
            // Only parallel-pair members get 'L'/'R'
            case 'L' or 'R':
                // Swaps the suffix to find the partner: "27L" becomes "27R" and the reverse.
                string partnerId = runwayId[..^1] + (suffix == 'L' ? 'R' : 'L');
                if (runwaysById.TryGetValue(partnerId, out RunwayDetails partner) && (partner.isActiveDeparture || partner.isActiveArrival)) {
                    return suffix == 'R' ? "right" : "left";
                }
                return null; // partner missing or inactive
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the identifier index from scratch; duplicate identifiers keep their first runway.
    /// Call it again after the runways list changes, or lookups will still see the old set.
    /// </summary>
    public void DefineRunwaysById() {
        runwaysById.Clear();
        foreach (RunwayDetails runway in runways) {
            if (!runwaysById.ContainsKey(runway.runwayIdentifier)) {
                runwaysById.Add(runway.runwayIdentifier, runway);
            }
        }
    }

    /// <summary>
    /// Fuzzy gate match by Damerau-Levenshtein distance on name plus number. Names longer than two
    /// characters are left out, so gate "A"/"12" compares as "A12" while a longer name with number
    /// "12" compares as just "12". Ties keep the earlier gate, and null comes back only when there
    /// are no gates.
    /// </summary>
    public GateDetails TryReturnGateDetailsFromInput(string input) {
        int bestDistance = 9999;
        GateDetails bestGate = null;
        foreach (GateDetails gate in gates) {
            string gatePrefix = gate.gateName.Length > 2 ? string.Empty : gate.gateName;
            int distance = StringUtilities.GetDamerauLevenshteinDistance($"{gatePrefix}{gate.gateNumber}", input);
            if (distance < bestDistance) {
                bestDistance = distance;
                bestGate = gate;
            }
        }

        return bestGate;
    }

    /// <summary>
    /// Logs an error and returns an empty list when the airport has no gates; otherwise it keeps
    /// gates in list order whose type is in the requested set.
    /// </summary>
    public List<GateDetails> ReturnGatesOfType(List<GateDetails.GateType> returnGatesOfType) {
        List<GateDetails> matchingGates = new List<GateDetails>();
        if (gates.Count == 0) {
            EventLogger.LogError("No gate data found at airport " + icaoId + "!");
            return matchingGates;
        }

        foreach (GateDetails gate in gates) {
            if (returnGatesOfType.Contains(gate.gateType)) {
                matchingGates.Add(gate);
            }
        }

        return matchingGates;
    }

    public bool ReturnHasGateOfType(GateDetails.GateType gateType) {
        // List.Find returns null when no gate has the type, which maps to false.
        return gates.Find(x => x.gateType == gateType) != null;
    }

    /// <summary>
    /// Derives runway geometry and flags in stages: shared-center ends take threshold lengths from
    /// common data; start and extended-start points are rebuilt; ILS and procedure flags; parallel
    /// flags; end points from the opposite end; synthetic ends for single-ended runways; C renames;
    /// extended length and slope. Later stages read fields written by earlier ones, so the stage
    /// order matters.
    /// </summary>
    public void SetExtraRunwayDetails(CommonData commonData) {
        WorldCoordinate airportCoordinates = new WorldCoordinate(latitude, longitude);
        // runway ends sharing the same center take their lengths and center from the threshold data
        foreach (RunwayDetails r1 in runways) {
            foreach (RunwayDetails r2 in runways) {
                if (r1 == r2) {
                    continue;
                }

                // Two ends of one strip share a center point; the doubles are cast to float so
                // Mathf.Approximately can tolerate tiny differences between the stored centers.
                if (Mathf.Approximately((float)r1.longitudeCenter, (float)r2.longitudeCenter) && Mathf.Approximately((float)r1.latitudeCenter, (float)r2.latitudeCenter)) {
                    // Looks up threshold data for this runway end at this airport in the shared
                    // CommonData list.
                    RunwayThresholdLengths.RunwayThresholdLengthsData? exists = commonData.RunwayThresholdLengths.RunwayThresholdLengthsList.FirstOrDefault(aThreshold =>
                        aThreshold.runwayId == r2.runwayIdentifier
                        && aThreshold.icaoId == icaoId
                    );

                    // The icaoId null check rejects a default-valued entry, which is what
                    // FirstOrDefault gives for a sequence of structs when nothing matches.
                    if (exists.HasValue && exists.Value.icaoId != null) {
                        // Threshold length is stored in meters (feet times 0.3048); lengthFeet
                        // stays in feet.
                        r2.thresholdLength = exists.Value.thresholdLengthFeet * 0.3048f;
                        r2.lengthFeet = exists.Value.runwayLengthFeet;
                        r2.latitudeCenter = exists.Value.centerLat;
                        r2.longitudeCenter = exists.Value.centerLon;
                        r1.lengthFeet = r2.lengthFeet; // thiis is done because the approach procdures have the wrogn runway length, might miscalulate performance
                        r1.latitudeCenter = r2.latitudeCenter;
                        r1.longitudeCenter = r2.longitudeCenter;
                    }
                }
            }
        }

        foreach (RunwayDetails r2 in runways) {
            // uses same logic to define end coordinates as was in AirportVisuals class
            float threshold = r2.thresholdLength * 0.1f;
            // This simplifies to scaled length plus threshold. For example, 10000 ft is 3048 m,
            // scaled to 304.8; with a 300 m threshold (30) the total is 334.8 and the half used
            // below is 167.4.
            float widthCorrectionAdjustment = (r2.lengthFeet * 0.3048f * 0.1f) * (1 + (threshold / (r2.lengthFeet * 0.3048f * 0.1f)));
            float halfLengthOfRunway = widthCorrectionAdjustment / 2f;

            Vector3 centerCoord = TransformUtilities.TransformCoord(new WorldCoordinate(r2.latitudeCenter, r2.longitudeCenter), airportCoordinates);
            Vector3 returnDirection = ((TransformUtilities.TransformCoord(new WorldCoordinate(r2.latitudeStart, r2.longitudeStart), airportCoordinates) - centerCoord)).normalized;
            // Moves from the center toward the start end by half the total, which gives the outer
            // point including the threshold.
            Vector3 centerPosition = centerCoord + halfLengthOfRunway * returnDirection;

            // The new start point is pulled back toward the center by the threshold: in the
            // example, 167.4 - 30 = 137.4 scaled units from the center.
            WorldCoordinate startCoord = TransformUtilities.InverseTransformCoord(centerPosition - threshold * returnDirection, airportCoordinates);
            WorldCoordinate endCoord = TransformUtilities.InverseTransformCoord(centerPosition, airportCoordinates);

            r2.latitudeStart = startCoord.latitude;
            r2.longitudeStart = startCoord.longitude;
            // The outer point, threshold included, becomes the extended start coordinate.
            r2.latitudeStartExtended = endCoord.latitude;
            r2.longitudeStartExtended = endCoord.longitude;
        }

        foreach (RunwayDetails r2 in runways) {
            // Only approaches whose type string is exactly "ILS" set hasIls.
            List<Approach> approachesInRunway = approaches.Where(appoach => appoach.runwayIdentifier == r2.runwayIdentifier && appoach.approachType == "ILS").ToList();
            r2.hasIls = approachesInRunway.Count > 0;
        }

        foreach (RunwayDetails r2 in runways) {
            List<Approach> anyApproachesInRunway = approaches.Where(appoach => appoach.runwayIdentifier == r2.runwayIdentifier).ToList();
            r2.hasAnyProcedure = anyApproachesInRunway.Count > 0;
        }

        // sets has parallel based on 5-3-2-2-9 R
        foreach (RunwayDetails r1 in runways) {
            foreach (RunwayDetails r2 in runways) {
                if (r1 == r2) {
                    continue;
                }

                // Compares only the digits, so "27L" and "27R" match through "27", while the
                // reciprocal "09R" does not. One match is enough to set the flag, hence the break.
                string r1number = StringUtilities.ReturnNumbersInString(r1.runwayIdentifier, false);
                string r2number = StringUtilities.ReturnNumbersInString(r2.runwayIdentifier, false);
                if (r1number != r2number) {
                    continue; // not identical, so skip
                }

                r1.hasParallel = true;
                break;
            }
        }

        // sets runway end coords for those using same start location
        foreach (RunwayDetails r1 in runways) {
            foreach (RunwayDetails r2 in runways) {
                if (r1 == r2) {
                    continue;
                }

                // For two ends sharing a center, this end's far point is the other end's start
                // point, including its altitude.
                if (Mathf.Approximately((float)r1.longitudeCenter, (float)r2.longitudeCenter) && Mathf.Approximately((float)r1.latitudeCenter, (float)r2.latitudeCenter)) {
                    r1.latitudeEnd = r2.latitudeStart;
                    r1.longitudeEnd = r2.longitudeStart;
                    r1.altitudeEnd = r2.altitudeStart;
                    break;
                }
            }
        }

        // sets end runway coords where runway has no end
        foreach (RunwayDetails r2 in runways) {
            // A runway still without an end point but with a known length counts as single-ended.
            // The non-short-circuit & gives the same result here because both sides are plain
            // bools.
            if (r2.latitudeEnd == 0 && r2.longitudeEnd == 0 & r2.lengthFeet != 0) {
                r2.isSingleEnd = true;
                // Half the scaled length with no threshold added: 5000 ft gives 1524 m, 152.4
                // scaled, and a half of 76.2.
                float halfLengthOfRunway = (r2.lengthFeet * 0.3048f * 0.1f) / 2.0f;

                Vector3 centerCoord = TransformUtilities.TransformCoord(new WorldCoordinate(r2.latitudeCenter, r2.longitudeCenter), airportCoordinates);
                Vector3 returnDirection = ((TransformUtilities.TransformCoord(new WorldCoordinate(r2.latitudeStart, r2.longitudeStart), airportCoordinates) - centerCoord)).normalized;

                // The end is placed half a length past the center, on the side opposite the start.
                WorldCoordinate endCoord = TransformUtilities.InverseTransformCoord(centerCoord - halfLengthOfRunway * returnDirection, airportCoordinates);

                r2.latitudeEnd = endCoord.latitude;
                r2.longitudeEnd = endCoord.longitude;
                // The end altitude copies the start, so these runways get a slope of 0 below.
                r2.altitudeEnd = r2.altitudeStart;
            }
        }

        // fixes the ids of the runway that have a center runway but no left and no right.
        foreach (RunwayDetails r2 in runways) {
            if (!r2.hasParallel) {
                continue;
            }

            // Contains checks the whole identifier, so any L, R or C anywhere marks the runway as
            // already suffixed.
            if (r2.runwayIdentifier.Contains("L") || r2.runwayIdentifier.Contains("R") || r2.runwayIdentifier.Contains("C")) {
                continue;
            }

            string runwayNumber = StringUtilities.ReturnNumbersInString(r2.runwayIdentifier, false);
            bool foundLeft = false, foundRight = false;
            foreach (RunwayDetails r3 in runways) {
                string r3number = StringUtilities.ReturnNumbersInString(r3.runwayIdentifier, false);
                if (runwayNumber != r3number) {
                    continue;
                }

                if (r3.runwayIdentifier.Contains("L")) {
                    foundLeft = true;
                }

                if (r3.runwayIdentifier.Contains("R")) {
                    foundRight = true;
                }
            }

            // A middle runway is renamed only when both an L and an R runway exist with the same
            // number.
            if (!foundLeft || !foundRight) {
                continue; // no matches, so skip
            }

            r2.runwayIdentifier = runwayNumber + "C"; // this works for general aviation airports, will not work for anything else without L,C,R
            // The dictionary entry under the bare number moves to the new C key; if no such key
            // exists, the dictionary is left as it is.
            if (runwaysById.ContainsKey(runwayNumber)) {
                RunwayDetails r2a = runwaysById[runwayNumber];
                runwaysById.Remove(runwayNumber);
                runwaysById.Add(r2.runwayIdentifier, r2a);
            }
        }

        foreach (RunwayDetails runway in runways) {
            // A zero-length runway gets zero slope and extended length; this also keeps the slope
            // division below from dividing by zero.
            if (runway.lengthFeet == 0) {
                runway.slope = 0;
                runway.lengthFeetExtended = 0;
                continue;
            }

            if (runway.lengthFeetExtended == 0 && runway.thresholdLength == 0f) {
                runway.lengthFeetExtended = runway.lengthFeet;
            }

            // Threshold meters are converted back to feet: 300 m adds (int)(300 * 3.28084) = 984
            // ft.
            if (runway.lengthFeetExtended == 0 && runway.thresholdLength > 0f) {
                runway.lengthFeetExtended = runway.lengthFeet + (int)(runway.thresholdLength * 3.28084f);
            }

            float elevationChange = (float)(runway.altitudeEnd - runway.altitudeStart);
            // Rise over length: an end 50 higher than the start on a 5000 ft runway gives 50 /
            // 5000 = 0.01.
            runway.slope = elevationChange / runway.lengthFeet;
        }
    }

    /// <summary>
    /// Substring match in list order: the first comm whose value occurs inside commValue wins, so a
    /// longer text that contains "118.300" matches a comm valued "118.300". Returns Frequency.None
    /// when nothing matches.
    /// </summary>
    public Frequency ReturnFrequencyByComm(string commValue) {
        foreach (CommDetails comm in comms) {
            if (commValue.Contains(comm.commValue)) {
                return comm.frequency;
            }
        }

        return Frequency.None;
    }

    /// <summary>
    /// Three passes in order: a comm of this type scoped to the given runway (a null runwayIds list
    /// counts as covering every runway), then a preferred comm of the type, then any comm of the
    /// type. Returns null when the type is absent.
    /// </summary>
    public CommDetails ReturnCommDetailsByFrequency(Frequency frequency, string currentRunway = "") {
        if (!string.IsNullOrEmpty(currentRunway)) {
            foreach (CommDetails comm in comms) {
                if (comm.frequency != frequency) {
                    continue;
                }

                if (comm.runwayIds != null && !comm.runwayIds.Exists(aRunway => aRunway == currentRunway)) {
                    continue;
                }

                return comm;
            }
        }

        foreach (CommDetails comm in comms) {
            if (comm.frequency == frequency && comm.preferred) {
                return comm;
            }
        }

        foreach (CommDetails comm in comms) {
            if (comm.frequency == frequency) {
                return comm;
            }
        }

        return null;
    }

    /// <summary>
    /// Same substring rule as ReturnFrequencyByComm, but returns the whole comm entry, or null.
    /// </summary>
    public CommDetails ReturnCommDetailsByComm(string commValue) {
        foreach (CommDetails comm in comms) {
            if (commValue.Contains(comm.commValue)) {
                return comm;
            }
        }

        return null;
    }

    public bool RunwayHasSeperateDepartureApproachComms(string runwayId, CommonData commonData) {
        // Only airports flagged with both a specific approach and a specific departure frequency
        // can have separate ones; otherwise the answer is false without a lookup.
        if (!hasSpecificApproachFrequency || !hasSpecificDepartureFrequency) {
            return false;
        }

        string departureFrequency = ReturnFrequencyByType(Frequency.Departure, commonData, runwayId);
        string approachFrequency = ReturnFrequencyByType(Frequency.Approach, commonData, runwayId);
        // Compares the runway-scoped values as strings, so the result is true only when the two
        // lookups return different texts.
        return departureFrequency != approachFrequency;
    }

    public string GetActiveRunwaysString(CommDetails commDetails) {
        List<string> activeRunways = GetActiveRunwaysStringList(commDetails);
        if (activeRunways.Count <= 0) {
            return "";
        }

        // Gives a suffix such as " (27L, 27R)" for display after a frequency name, or an empty
        // string when no listed runway is active.
        return " (" + string.Join(", ", activeRunways) + ")";
    }

    /// <summary>
    /// Tower, Ground and ApproachDeparture are in both arrays, so for them both departure- and
    /// arrival-active runways count. The output follows the order of commDetails.runwayIds and
    /// keeps only ids that are currently active.
    /// </summary>
    public List<string> GetActiveRunwaysStringList(CommDetails commDetails) {
        if (commDetails.runwayIds == null || commDetails.runwayIds.Count == 0) {
            return new List<string>();
        }

        List<string> activeRunwayIds = new List<string>();
        List<RunwayDetails> activeRunways = new List<RunwayDetails>();
        Frequency[] departureFrequencies = { Frequency.Departure, Frequency.ApproachDeparture, Frequency.Ground, Frequency.Tower };
        Frequency[] arrivalFrequencies = { Frequency.Approach, Frequency.ApproachDeparture, Frequency.Ground, Frequency.Tower };
        if (departureFrequencies.Contains(commDetails.frequency)) {
            activeRunways.AddRange(runways.FindAll(aRunway => aRunway.isActiveDeparture));
        }

        if (arrivalFrequencies.Contains(commDetails.frequency)) {
            activeRunways.AddRange(runways.FindAll(aRunway => aRunway.isActiveArrival));
        }

        foreach (string runwayId in commDetails.runwayIds) {
            RunwayDetails activeRunway = activeRunways.Find(aRunway => aRunway.runwayIdentifier == runwayId);
            if (activeRunway != null) {
                activeRunwayIds.Add(activeRunway.runwayIdentifier);
            }
        }

        return activeRunwayIds;
    }

    /// <summary>
    /// With no operations-defined departure and no shared approach/departure frequency, departures
    /// are sent to the Approach type.
    /// </summary>
    public Frequency GetDepartureFrequencyType() {
        if (hasOperationsDefinedFrequencies && hasSpecificDepartureFrequency) {
            return Frequency.Departure;
        }

        if (hasApproachDepartureFrequency) {
            return Frequency.ApproachDeparture;
        }

        return Frequency.Approach;
    }

    /// <summary>
    /// Unlike the departure variant, the final fallback here is Frequency.None.
    /// </summary>
    public Frequency GetApproachFrequencyType() {
        if (hasOperationsDefinedFrequencies && hasSpecificApproachFrequency) {
            return Frequency.Approach;
        }

        if (hasApproachDepartureFrequency) {
            return Frequency.ApproachDeparture;
        }

        return Frequency.None;
    }

    /// <summary>
    /// Uses the same three-pass order as ReturnCommDetailsByFrequency but returns the frequency
    /// text, or an empty string when the type is absent.
    /// </summary>
    public string ReturnFrequencyByType(Frequency frequency, CommonData commonData, string currentRunway = "") {
        List<CommDetails> airportComms = comms;
        if (!string.IsNullOrEmpty(currentRunway)) {
            foreach (CommDetails comm in airportComms) {
                if (comm.frequency != frequency) {
                    continue;
                }

                if (comm.runwayIds != null && !comm.runwayIds.Exists(aRunway => aRunway == currentRunway)) {
                    continue;
                }

                return comm.commValue;
            }
        }

        foreach (CommDetails comm in airportComms) {
            if (comm.frequency == frequency && comm.preferred) {
                return comm.commValue;
            }
        }

        foreach (CommDetails comm in airportComms) {
            if (comm.frequency == frequency) {
                return comm.commValue;
            }
        }

        return string.Empty;
    }

    public bool ReturnHasFrequency(Frequency frequency) {
        foreach (CommDetails comm in comms) {
            if (comm.frequency == frequency) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collapses comms that share one frequency value. Then it records which types share each
    /// value, orders the list by type descending, drops Center entries, recomputes the has-flags,
    /// and removes UNICOM entries that duplicate a Tower value and approach/departure entries that
    /// equal the area Center frequency at this location.
    /// </summary>
    public void PruneDuplicateFrequencies() {
        // Every comm whose value appears more than once, grouped value by value and sorted by
        // frequency type.
        List<CommDetails> duplicates = comms
            .GroupBy(c => c.commValue)
            .Where(g => g.Skip(1).Any())
            .SelectMany(c => c)
            .OrderBy(c => c.frequency)
            .ToList();

        for (int index = 0; index < duplicates.Count; index++) {
            CommDetails duplicate = duplicates[index];
            // Counted against the live comms list, which shrinks as entries are removed. If this
            // entry is the only comm of its type, it is kept, and the other types sharing its
            // value are removed instead.
            if (ReturnCommsOfFreqType(duplicate.frequency) == 1) {
                foreach (CommDetails other in duplicates) {
                    if (other.commValue == duplicate.commValue && other.frequency != duplicate.frequency) {
                        RemoveComm(other);
                    }
                }

                // The index is moved back by the entries removed at or before it, so the next
                // remaining entry in the shrunken list is visited next.
                int removedUpToIndex = duplicates.Take(index + 1).Count(c => c.commValue == duplicate.commValue);
                // The whole value group is taken off the work list so that its survivor is not
                // visited again.
                duplicates.RemoveAll(c => c.commValue == duplicate.commValue);
                // Worked case: work list [A(v1), B(v1), C(v2), D(v2)] at index 1 for B; two v1
                // entries sit at or before it, both are dropped, index becomes -1, and the loop
                // increment visits C at 0.
                index -= removedUpToIndex;
            } else {
                // The type occurs more than once, so this entry is dropped from comms through
                // RemoveComm; the work list itself keeps it.
                RemoveComm(duplicate);
            }
        }

        // Each comm lists the types of every other comm with the same value; ReturnSharedIsLower
        // reads this list when the has-flags are computed.
        foreach (CommDetails comm in comms) {
            foreach (CommDetails other in comms) {
                if (!comm.Equals(other) && comm.commValue == other.commValue) {
                    comm.sharedFrequencies.Add(other.frequency);
                }
            }
        }

        // OrderBy followed by Reverse gives descending type order, and it also reverses the
        // original order among entries of the same type.
        comms = comms.OrderBy(t => t.frequency).Reverse().ToList();
        // Backward iteration keeps RemoveAt from shifting entries that have not been checked yet.
        for (int i = comms.Count - 1; i >= 0; i--) {
            if (comms[i].frequency == Frequency.Center) {
                comms.RemoveAt(i);
            }
        }

        DefineHasComms();
        // The area Center frequency at the airport position and zero altitude, trimmed to the comm
        // text format; it stays at the placeholder when no Center is found.
        FrequencyCenter frequencyCenter = AirspaceData.GetFrequencyCenter(WorldCoord, 0d);
        string centerFrequency = "0.000";
        if (!frequencyCenter.IsEmpty) {
            centerFrequency = StringUtilities.TrimFrequency(frequencyCenter.Frequency.ToString(CultureInfo.InvariantCulture));
        }

        for (int i = comms.Count - 1; i >= 0; i--) {
            // A UNICOM entry whose value also belongs to a Tower comm is removed, and the flags
            // are recomputed straight away.
            if (comms.Exists(aComm => aComm.commValue == comms[i].commValue && comms[i].frequency == Frequency.UNICOM && aComm.frequency == Frequency.Tower)) {
                comms.RemoveAt(i);
                DefineHasComms();
                continue;
            }

            // Approach, Departure or ApproachDeparture entries that equal the area Center
            // frequency are removed.
            if (new[] { Frequency.Departure, Frequency.Approach, Frequency.ApproachDeparture }.Contains(comms[i].frequency) && comms[i].commValue == centerFrequency) {
                comms.RemoveAt(i);
                DefineHasComms();
            }
        }
    }

    /// <summary>
    /// Keeps values in the range 118.000 to just under 137.000: 121.5 stays, while 137.000 and
    /// 117.975 are removed. A value that float.Parse cannot read throws a FormatException.
    /// </summary>
    public void PruneFrequenciesNotTunable() {
        for (int i = comms.Count - 1; i >= 0; i--) {
            if (!(float.Parse(comms[i].commValue, CultureInfo.InvariantCulture) < 137f) || !(float.Parse(comms[i].commValue, CultureInfo.InvariantCulture) >= 118f)) {
                comms.RemoveAt(i);
            }
        }
    }

    public void SetPreferredFrequencies() {
        // Single quotes in the ident are doubled so that they stay inside the SQL string literal.
        string query = "\r\n        SELECT frequency \r\n        FROM com\r\n        WHERE airport_ident = '" + (icaoId ?? string.Empty).Replace("'", "''") + "'\r\n        ORDER BY frequency";
        HashSet<string> preferredFrequencies = new HashSet<string>();
        using (DatabaseConnection connection = new DatabaseConnection()) {
            connection.ExecuteQuery(query, (IDataRecord record) => {
                preferredFrequencies.Add(record["frequency"].ToString());
            });
        }

        foreach (CommDetails comm in comms) {
            // Marks as preferred only comms whose text equals a value from the database exactly,
            // so "118.3" and "118.300" do not count as the same.
            comm.preferred = preferredFrequencies.Contains(comm.commValue);
        }
    }

    /// <summary>
    /// Player airport only. Without operations runway frequencies, every Departure and Approach
    /// comm is removed. Otherwise the ops tower, ground, departure and approach entries are merged
    /// in with their runway lists, and database comms of a type are dropped only when ops supplied
    /// new ones of that type.
    /// </summary>
    public void ApplyOpsFrequencies() {
        if (!isPlayerAirport) {
            return;
        }

        AirportOps.AirportOperations? ops = airportInstance.CommonData.AirportOps.ReturnOpsByIcao(icaoId);
        if (!ops.HasValue || ops.Value.runwayFrequencies == null || ops.Value.runwayFrequencies.Count == 0) {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Departure);
            hasSpecificDepartureFrequency = false;
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Approach);
            hasSpecificApproachFrequency = false;
            return;
        }

        bool addedTower = false;
        bool addedGround = false;
        bool addedDeparture = false;
        bool addedApproach = false;
        bool addedApproachDeparture = false;
        foreach (AirportOps.AirportOperationsFrequency opsFreq in ops.Value.runwayFrequencies) {
            if (!string.IsNullOrEmpty(opsFreq.towerComm.frequency)) {
                // Only comms already created from operations data are reused. The prefix test lets
                // "118.3" match a stored "118.300", and a repeat entry for another runway set just
                // appends its runway ids.
                CommDetails towerComm = comms.Find(aComm => aComm.frequency == Frequency.Tower && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.towerComm.frequency));
                if (towerComm == null) {
                    towerComm = new CommDetails(opsFreq.towerComm.frequency);
                    towerComm.frequency = Frequency.Tower;
                    towerComm.commName = opsFreq.towerComm.name.ToUpper();
                    towerComm.runwayIds = opsFreq.runwayid.ToList();
                    towerComm.fromOperations = true;
                    addedTower = true;
                    comms.Add(towerComm);
                } else {
                    towerComm.runwayIds.AddRange(opsFreq.runwayid.ToList());
                }
            }

            if (!string.IsNullOrEmpty(opsFreq.groundComm.frequency)) {
                CommDetails groundComm = comms.Find(aComm => aComm.frequency == Frequency.Ground && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.groundComm.frequency));
                if (groundComm == null) {
                    groundComm = new CommDetails(opsFreq.groundComm.frequency);
                    groundComm.frequency = Frequency.Ground;
                    groundComm.commName = opsFreq.groundComm.name.ToUpper();
                    groundComm.runwayIds = opsFreq.runwayid.ToList();
                    groundComm.fromOperations = true;
                    addedGround = true;
                    comms.Add(groundComm);
                } else {
                    groundComm.runwayIds.AddRange(opsFreq.runwayid.ToList());
                }
            }

            // Different departure and approach values give two separate comms. Equal values are
            // merged into the existing ApproachDeparture comm in the else branch.
            if (opsFreq.departureComm.frequency != opsFreq.approachComm.frequency) {
                if (!string.IsNullOrEmpty(opsFreq.departureComm.frequency)) {
                    CommDetails departureComm = comms.Find(aComm => aComm.frequency == Frequency.Departure && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.departureComm.frequency));
                    if (departureComm == null) {
                        departureComm = new CommDetails(opsFreq.departureComm.frequency);
                        departureComm.frequency = Frequency.Departure;
                        departureComm.commName = opsFreq.departureComm.name.ToUpper();
                        departureComm.runwayIds = opsFreq.runwayid.ToList();
                        departureComm.fromOperations = true;
                        addedDeparture = true;
                        comms.Add(departureComm);
                    } else {
                        departureComm.runwayIds.AddRange(opsFreq.runwayid.ToList());
                    }
                }

                if (!string.IsNullOrEmpty(opsFreq.approachComm.frequency)) {
                    CommDetails approachComm = comms.Find(aComm => aComm.frequency == Frequency.Approach && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.approachComm.frequency));
                    if (approachComm == null) {
                        approachComm = new CommDetails(opsFreq.approachComm.frequency);
                        approachComm.frequency = Frequency.Approach;
                        approachComm.commName = opsFreq.approachComm.name.ToUpper();
                        approachComm.runwayIds = opsFreq.runwayid.ToList();
                        approachComm.fromOperations = true;
                        addedApproach = true;
                        comms.Add(approachComm);
                    } else {
                        approachComm.runwayIds.AddRange(opsFreq.runwayid.ToList());
                    }
                }
            } else if (!string.IsNullOrEmpty(opsFreq.departureComm.frequency)) {
                // Prefers an ApproachDeparture comm already on that value, then any
                // ApproachDeparture comm. If none exists, nothing is created for this entry.
                CommDetails approachDepartureComm = comms.Find(aComm => aComm.frequency == Frequency.ApproachDeparture && aComm.commValue.StartsWith(opsFreq.departureComm.frequency));
                if (approachDepartureComm == null) {
                    approachDepartureComm = comms.Find(aComm => aComm.frequency == Frequency.ApproachDeparture);
                }

                if (approachDepartureComm != null) {
                    approachDepartureComm.commValue = opsFreq.departureComm.frequency;
                    approachDepartureComm.commName = opsFreq.departureComm.name.ToUpper();
                    approachDepartureComm.runwayIds = opsFreq.runwayid;
                    approachDepartureComm.fromOperations = true;
                    addedApproachDeparture = true;
                    comms.Add(approachDepartureComm);
                }
            }
        }

        // Set only when a new ops tower was created in this call, not when an existing one was
        // extended; database towers are removed only then.
        if (addedTower) {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Tower && !aComm.fromOperations);
            hasTowerFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Tower && aComm.fromOperations);
        }

        if (addedGround) {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Ground && !aComm.fromOperations);
            hasGroundFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Ground && aComm.fromOperations);
        }

        // Database approach and departure comms are replaced only when both a new departure and a
        // new approach were created, or an ApproachDeparture comm was updated.
        if ((addedDeparture && addedApproach) || addedApproachDeparture) {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.ApproachDeparture && !aComm.fromOperations);
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Approach && !aComm.fromOperations);
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Departure && !aComm.fromOperations);
            hasApproachDepartureFrequency = comms.Exists(aComm => aComm.frequency == Frequency.ApproachDeparture && aComm.fromOperations);
            hasSpecificDepartureFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Departure && aComm.fromOperations);
            hasSpecificApproachFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Approach && aComm.fromOperations);
        }

        // Recomputes every has-flag from the final list, so it overrides the flag values assigned
        // in the blocks above.
        DefineHasComms();
    }

    /// <summary>
    /// Resets all eight flags, then sets them again from the current comms. Tower, Ground and
    /// Clearance count only when ReturnSharedIsLower accepts the comm, so a type that shares its
    /// value with a higher-ranked type does not set its flag.
    /// </summary>
    public void DefineHasComms() {
        hasAtisFrequency = false;
        hasClearanceFrequency = false;
        hasSpecificApproachFrequency = false;
        hasSpecificDepartureFrequency = false;
        hasApproachDepartureFrequency = false;
        hasOperationsDefinedFrequencies = false;
        hasTowerFrequency = false;
        hasGroundFrequency = false;
        foreach (CommDetails comm in comms) {
            if (comm.frequency == Frequency.ATIS) {
                hasAtisFrequency = true;
            }

            if (comm.frequency == Frequency.ApproachDeparture) {
                hasApproachDepartureFrequency = true;
            }

            if (comm.frequency == Frequency.Approach) {
                hasSpecificApproachFrequency = true;
                hasOperationsDefinedFrequencies = true;
            }

            if (comm.frequency == Frequency.Departure) {
                hasSpecificDepartureFrequency = true;
                hasOperationsDefinedFrequencies = true;
            }

            if (comm.frequency == Frequency.Tower && ReturnSharedIsLower(comm)) {
                hasTowerFrequency = true;
            }

            if (comm.frequency == Frequency.Ground && ReturnSharedIsLower(comm)) {
                hasGroundFrequency = true;
            }

            if (comm.frequency == Frequency.Clearance && ReturnSharedIsLower(comm)) {
                hasClearanceFrequency = true;
            }
        }
    }

    /// <summary>
    /// True when no other type shares this comm's value, or when no shared type has a higher enum
    /// value. Tower ignores a shared UNICOM. The first higher shared type found gives false.
    /// </summary>
    private bool ReturnSharedIsLower(CommDetails commDetails) {
        if (commDetails.sharedFrequencies.Count == 0) {
            return true;
        }

        foreach (Frequency sharedFrequency in commDetails.sharedFrequencies) {
            if (commDetails.frequency == Frequency.Tower && sharedFrequency == Frequency.UNICOM) {
                continue;
            }

            if (commDetails.frequency < sharedFrequency) {
                return false;
            }
        }

        return true;
    }

    public void SetApproachType(ApproachType approachType) {
        this.approachType = approachType;
    }

    public void SetApproachConditions(ApproachType approachConditions) {
        this.approachConditions = approachConditions;
    }

    /// <summary>
    /// Parses ceiling, visibility and clear-sky words from the METAR and returns (approach type,
    /// approach conditions). The visibility fields are written before any early return, including
    /// the debug override and the unknown-runway case. The runway must exist in runwaysById.
    /// </summary>
    public (ApproachType, ApproachType) QueryApproachTypeFromMetar(string runwayId, CommonData commonData) {
        List<string> metarWords = StringUtilities.ReturnWordsInStringAsList(metar);
        visibilityMiles = -1;
        visibilityKms = -1;
        int ceilingFeet = 9999;
        bool isClearSky = false;
        foreach (string word in metarWords) {
            // A bare "BKN" word has no height, so it is skipped.
            if (word == "BKN") {
                continue;
            }

            // The digits of an OVC or BKN layer are read as hundreds of feet, and the lowest layer
            // becomes the ceiling: OVC008 gives 800 when the digits extracted are 008.
            if (word.Contains("OVC") || word.Contains("BKN")) {
                string layerNumbers = StringUtilities.ReturnNumbersInString(word, false);
                if (layerNumbers != "") {
                    int layerFeet = int.Parse(layerNumbers) * 100;
                    if (layerFeet < ceilingFeet) {
                        ceilingFeet = layerFeet;
                    }
                }
            }

            if (word.EndsWith("SM")) {
                // Fractional visibilities are skipped because their digits would run together, for
                // example 1/2SM into 12.
                if (word.Contains("1/4") || word.Contains("1/2") || word.Contains("3/4")) {
                    continue;
                }

                string milesNumbers = StringUtilities.ReturnNumbersInString(word, false);
                if (milesNumbers != "") {
                    visibilityMiles = int.Parse(milesNumbers);
                    continue;
                }
            }

            if (word.EndsWith("KM")) {
                string kmNumbers = StringUtilities.ReturnNumbersInString(word, false);
                if (kmNumbers != "") {
                    visibilityKms = int.Parse(kmNumbers);
                }
            }

            if (word.Equals("CAVOK")) {
                isClearSky = true;
            }

            if (word.Equals("NCD")) {
                isClearSky = true;
            }

            if (word.Equals("SKC")) {
                isClearSky = true;
            }

            if (word.Equals("CLR")) {
                isClearSky = true;
            }

            // "9999" is the METAR visibility group for 10 km or more, so it sets 10 km and counts
            // as clear.
            if (word.Equals("9999")) {
                visibilityKms = 10;
                isClearSky = true;
            }

            // Words starting with "is" act as flags: any containing "IFR" forces both visibilities
            // to 0, and "isVFR" marks clear sky.
            if (word.StartsWith("is")) {
                if (word.Contains("IFR")) {
                    visibilityMiles = 0;
                    visibilityKms = 0;
                }

                if (word.Contains("isVFR")) {
                    isClearSky = true;
                }
            }
        }

        // The debug override comes after parsing, so the visibility fields are still updated even
        // when a forced type is returned.
        if (commonData.DebugData.ForceApproachType != ApproachType.Undefined) {
            return (commonData.DebugData.ForceApproachType, commonData.DebugData.ForceApproachType);
        }

        if (string.IsNullOrEmpty(runwayId) || !runwaysById.ContainsKey(runwayId)) {
            EventLogger.Log("[METAR] Trying to assign approach type to runway " + runwayId + " but runway does not exist at " + icaoId + ".", true);
            return (ApproachType.Undefined, ApproachType.Undefined);
        }

        // Without weather, both items default to Procedure.
        if (string.IsNullOrEmpty(metar) || metar == "FAILED") {
            EventLogger.Log("[METAR] Trying to assign approach type to airport " + icaoId + ", but no metar data exists.", true);
            return (ApproachType.Procedure, ApproachType.Procedure);
        }

        bool isIcaoRegion = region == Phraseology.ICAO;
        // The parsed layer is already height above the field and is kept with a floor of 0. For
        // example, BKN030 gives 3000.
        ceilingFeet = Mathf.Max(ceilingFeet, 0);
        // Visual needs 8 or more miles or kilometers and a ceiling above 4000 ft, or a clear-sky
        // word. "10SM BKN050" gives Visual, while "10SM BKN040" gives Procedure because 4000 is
        // not above 4000.
        if (((visibilityMiles >= 8 || visibilityKms >= 8) && ceilingFeet > 4000) || isClearSky) {
            return (isIcaoRegion ? ApproachType.Procedure : ApproachType.Visual, ApproachType.Visual);
        }

        return (ApproachType.Procedure, ApproachType.Procedure);
    }

    /// <summary>
    /// Scores one runway for a departing aircraft. It rejects a runway with no path data or one
    /// shorter than the takeoff need, finds A* taxi routes to every entry point and hold-short,
    /// picks an entry favoring full length, and falls back to the nearest taxi point or an
    /// on-runway point. It returns (hold-short taxi cost plus busyness, entry point), or
    /// (float.MaxValue, zero) when the runway is unusable.
    /// </summary>
    public (float, Vector3) EvaluateRunwayDepartureCost(Aircraft aircraft, PlayerData playerData, RunwayDetails runway) {
        Pathing.AirportPathing pathing = airportInstance.Pathing;
        Vector3 startPosition = aircraft.WorldPosition.Position;
        string runwayId = runway.runwayIdentifier;
        Pathing.RunwayPath runwayPath = airportInstance.Pathing.ReturnRunwayPathById(runwayId);
        if (runwayPath == null) {
            return (float.MaxValue, Vector3.zero);
        }

        string callsign = aircraft.FlightPlan.planCallsign;
        // The takeoff minimum is converted to feet with 3.28084: 1800 gives (int)5905.5, which is
        // 5905 ft.
        int requiredTakeoffFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
        if (requiredTakeoffFeet > 0 && runway.lengthFeet < requiredTakeoffFeet) {
            EventLogger.Log($"[RunwaySelect] {callsign} {runwayId} REJECTED (TORA) runwayLen={runway.lengthFeet}ft req={requiredTakeoffFeet}ft", aircraft.IsPlayer);
            return (float.MaxValue, Vector3.zero);
        }

        List<Pathing.TaxiPoint> gateWalk = pathing.PathCalculator.WalkGateToJunction(startPosition, 50);
        // Searches start from the junction reached by walking out from the gate, but only when
        // that walk has at least two points; otherwise they start from the aircraft itself.
        Vector3 pathStartPosition = gateWalk != null && gateWalk.Count >= 2 ? gateWalk.Last().Position : startPosition;
        // Candidates are the runway's taxi entry points plus every hold-short point for this
        // runway.
        List<Vector3> entryPoints = runwayPath.ReturnAllTaxiEntryPoints(runwayId, startPosition);
        foreach (Pathing.TaxiPoint holdShort in pathing.PathCalculator.ReturnHoldShortsForRunway(runwayId)) {
            entryPoints.Add(holdShort.Position);
        }

        string configId = aircraft.AircraftPerformanceData.configId;
        bool preferFullLength = true;
        List<(Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet)> candidates = new List<(Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet)>();
        int validCount = 0;
        int toraRejectedCount = 0;
        for (int i = 0; i < entryPoints.Count; i++) {
            Vector3 entryPoint = entryPoints[i];
            TaxiReadback readback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPosition, entryPoint, runwayId, new List<string>(), Pathing.TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
            if (readback == null || readback.taxiPointPath.Count == 0) {
                continue;
            }

            if (!readback.targetRunwayHasHoldShort) {
                // An entry whose route does not reach a hold-short of this runway is removed from
                // the shared runway path data, so later evaluations no longer try it.
                runwayPath.RemoveInvalidEntryPoint(runwayId, entryPoint);
                continue;
            }

            int remainingFeet = runwayPath.CalculateRemainingFeetFromPoint(runwayId, entryPoint);
            // Remaining runway from the entry point must cover the takeoff need; too-short entries
            // are counted so a runway can be rejected when all of them fail.
            if (requiredTakeoffFeet > 0 && remainingFeet < requiredTakeoffFeet) {
                toraRejectedCount++;
                EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} ep#{i} TORA_REJECT remain={remainingFeet}ft req={requiredTakeoffFeet}ft", false);
                continue;
            }

            validCount++;
            float cost = readback.pathCost;
            Pathing.TaxiPoint finalHoldShort = readback.ReturnFinalHoldShortInPath(runwayId);
            int holdShortIndex = finalHoldShort != null ? readback.taxiPointPath.IndexOf(finalHoldShort) : -1;
            // Uses the accumulated g-cost at the last hold-short on the route, or the whole path
            // cost when that hold-short is missing or its index is out of range.
            float costAtHoldShort = holdShortIndex >= 0 && holdShortIndex < readback.pathNodeGCosts.Count ? readback.pathNodeGCosts[holdShortIndex] : readback.pathCost;
            // A zero or infinite cost still counts toward validCount, so if every valid entry ends
            // here, neither the pick nor the fallback runs and the method returns float.MaxValue.
            if (cost <= 0f || cost >= float.MaxValue) {
                continue;
            }

            EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} ep#{i} cost={cost:F0} costHs={costAtHoldShort:F0} remain={remainingFeet}ft profile={configId}", false);
            candidates.Add((entryPoint, cost, costAtHoldShort, remainingFeet));
        }

        // If entries were found but all of them were too short, the runway is rejected outright
        // and no fallback is tried.
        if (validCount == 0 && toraRejectedCount > 0) {
            EventLogger.Log($"[RunwaySelect] {callsign} {runwayId} REJECTED (TORA) req={requiredTakeoffFeet}ft all {toraRejectedCount} EPs rejected", aircraft.IsPlayer);
            return (float.MaxValue, Vector3.zero);
        }

        float bestCost = float.MaxValue;
        float bestCostAtHoldShort = float.MaxValue;
        Vector3 bestEntryPoint = Vector3.zero;
        string pickReason = "cheapest";
        if (candidates.Count > 0) {
            (Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet) cheapest = candidates[0];
            foreach ((Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet) candidate in candidates) {
                if (candidate.cost < cheapest.cost) {
                    cheapest = candidate;
                }
            }

            if (preferFullLength) {
                // Entries with at least 98% of the runway left form the preferred pool: 10000 ft
                // gives a cutoff of 9800 ft.
                int extendedThresholdFeet = (int)(runway.lengthFeet * 0.98f);
                List<int> pool = new List<int>();
                for (int i = 0; i < candidates.Count; i++) {
                    if (candidates[i].remainingFeet >= extendedThresholdFeet) {
                        pool.Add(i);
                    }
                }

                bool usedExtendedPool = pool.Count > 0;
                if (!usedExtendedPool) {
                    EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} EXT_THRESHOLD_POOL_EMPTY: no EP at or above {extendedThresholdFeet}ft (runway {runway.lengthFeet}ft) — falling back to full candidate pool", false);
                    for (int i = 0; i < candidates.Count; i++) {
                        pool.Add(i);
                    }
                }

                int maxRemainingFeet = 0;
                foreach (int index in pool) {
                    if (candidates[index].remainingFeet > maxRemainingFeet) {
                        maxRemainingFeet = candidates[index].remainingFeet;
                    }
                }

                float marginCostPerFoot = pathing.PathCalculator.CostAsset.RunwayMarginCostPerFoot;
                int bestIndex = -1;
                float bestScore = float.MaxValue;
                foreach (int index in pool) {
                    (Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet) candidate = candidates[index];
                    // Each foot of runway given up costs marginCostPerFoot. With a margin of 2,
                    // entry A (cost 500, 9900 ft left) scores 500 and entry B (cost 400, 9800 ft
                    // left) scores 400 + 100 * 2 = 600, so A wins.
                    float score = candidate.cost + (maxRemainingFeet - candidate.remainingFeet) * marginCostPerFoot;
                    if (bestIndex < 0 || score < bestScore) {
                        bestScore = score;
                        bestIndex = index;
                    }
                }

                (Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet) picked = candidates[bestIndex];
                bestCost = picked.cost;
                bestCostAtHoldShort = picked.costAtHoldShort;
                bestEntryPoint = picked.entryPoint;
                pickReason = $"farthest-cost-weighted (remain={picked.remainingFeet}ft of max {maxRemainingFeet}ft, score={bestScore:F0}, pool={(usedExtendedPool ? "ext-thr" : "all")})";
            } else {
                bestCost = cheapest.cost;
                bestCostAtHoldShort = cheapest.costAtHoldShort;
                bestEntryPoint = cheapest.entryPoint;
            }

            EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} PICK {pickReason} cost={bestCost:F0} costHs={bestCostAtHoldShort:F0}", false);
        }

        // Reached only when no entry was valid and none was rejected for length, so a
        // nearest-point route is tried instead.
        if (validCount == 0) {
            Vector3 fallbackPoint = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, startPosition);
            TaxiReadback fallbackReadback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPosition, fallbackPoint, runwayId, new List<string>(), Pathing.TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
            if (fallbackReadback != null && fallbackReadback.targetRunwayHasHoldShort) {
                Pathing.TaxiPoint finalHoldShort = fallbackReadback.ReturnFinalHoldShortInPath(runwayId);
                int holdShortIndex = finalHoldShort != null ? fallbackReadback.taxiPointPath.IndexOf(finalHoldShort) : -1;
                bestCostAtHoldShort = holdShortIndex >= 0 && holdShortIndex < fallbackReadback.pathNodeGCosts.Count ? fallbackReadback.pathNodeGCosts[holdShortIndex] : fallbackReadback.pathCost;
                bestCost = fallbackReadback.pathCost;
                bestEntryPoint = fallbackPoint;
                EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} FALLBACK cost={bestCost:F0} costHs={bestCostAtHoldShort:F0}", false);
            } else {
                Vector3 onRunwayTarget = runwayPath.ReturnClosestOnRunwayPointToThreshold(runwayId);
                // Vector3.zero means the path data has no on-runway point, and then no route is
                // tried.
                if (onRunwayTarget != Vector3.zero) {
                    TaxiReadback onRunwayReadback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPosition, onRunwayTarget, runwayId, new List<string>(), Pathing.TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
                    if (onRunwayReadback != null && onRunwayReadback.targetRunwayHasHoldShort) {
                        Pathing.TaxiPoint finalHoldShort = onRunwayReadback.ReturnFinalHoldShortInPath(runwayId);
                        int holdShortIndex = finalHoldShort != null ? onRunwayReadback.taxiPointPath.IndexOf(finalHoldShort) : -1;
                        bestCostAtHoldShort = holdShortIndex >= 0 && holdShortIndex < onRunwayReadback.pathNodeGCosts.Count ? onRunwayReadback.pathNodeGCosts[holdShortIndex] : onRunwayReadback.pathCost;
                        bestCost = onRunwayReadback.pathCost;
                        bestEntryPoint = onRunwayTarget;
                        EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} SECONDARY FALLBACK cost={bestCost:F0} costHs={bestCostAtHoldShort:F0}", false);
                    }
                }
            }
        }

        // No candidate, fallback or secondary route produced a cost, so the runway is unusable.
        if (bestCost >= float.MaxValue) {
            return (float.MaxValue, Vector3.zero);
        }

        // The taxi part of the score stops at the hold-short, so the runway roll to the entry
        // point is not counted.
        float taxiCost = bestCostAtHoldShort;
        int departingCount = airportInstance.RunwayController.ReturnAircraftDepartingFromRunwayCount(runwayId);
        float arrivalWeightedScore = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayWeightedScore(runwayId, WorldCoord);
        int arrivalCount = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayCount(runwayId);
        float busynessCostPerAircraft = pathing.PathCalculator.CostAsset.RunwayBusynessCostPerAircraft;
        // Departures count fully and arrivals by their weighted score: at 100 per aircraft, 2
        // departures and a weighted 1.5 give 350.
        float busynessCost = busynessCostPerAircraft * departingCount + busynessCostPerAircraft * arrivalWeightedScore;
        float totalCost = taxiCost + busynessCost;
        EventLogger.Log($"[RunwaySelect] {callsign} {runwayId} A*hs={taxiCost:F0} ep={bestEntryPoint != Vector3.zero} dep={departingCount} arr={arrivalCount}(wt={arrivalWeightedScore:F2}) busyness={busynessCost:F0} total={totalCost:F0}", aircraft.IsPlayer);
        return (totalCost, bestEntryPoint);
    }

    /// <summary>
    /// Coroutine version of EvaluateRunwayDepartureCost with the same rules. It yields one frame
    /// before each entry-point search and before each fallback search, and writes into result
    /// instead of returning. Read result only after the coroutine has finished; every early exit
    /// stores float.MaxValue and Vector3.zero.
    /// </summary>
    public IEnumerator EvaluateRunwayDepartureCostCoroutine(Aircraft aircraft, PlayerData playerData, RunwayDetails runway, RunwayCostResult result) {
        Pathing.AirportPathing pathing = airportInstance.Pathing;
        Vector3 startPosition = aircraft.WorldPosition.Position;
        string runwayId = runway.runwayIdentifier;
        Pathing.RunwayPath runwayPath = airportInstance.Pathing.ReturnRunwayPathById(runwayId);
        if (runwayPath == null) {
            result.Cost = float.MaxValue;
            result.EntryPoint = Vector3.zero;
            yield break;
        }

        string callsign = aircraft.FlightPlan.planCallsign;
        int requiredTakeoffFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
        if (requiredTakeoffFeet > 0 && runway.lengthFeet < requiredTakeoffFeet) {
            EventLogger.Log($"[RunwaySelect] {callsign} {runwayId} REJECTED (TORA) runwayLen={runway.lengthFeet}ft req={requiredTakeoffFeet}ft", aircraft.IsPlayer);
            result.Cost = float.MaxValue;
            result.EntryPoint = Vector3.zero;
            yield break;
        }

        List<Pathing.TaxiPoint> gateWalk = pathing.PathCalculator.WalkGateToJunction(startPosition, 50);
        Vector3 pathStartPosition = gateWalk != null && gateWalk.Count >= 2 ? gateWalk.Last().Position : startPosition;
        List<Vector3> entryPoints = runwayPath.ReturnAllTaxiEntryPoints(runwayId, startPosition);
        foreach (Pathing.TaxiPoint holdShort in pathing.PathCalculator.ReturnHoldShortsForRunway(runwayId)) {
            entryPoints.Add(holdShort.Position);
        }

        string configId = aircraft.AircraftPerformanceData.configId;
        bool preferFullLength = true;
        List<(Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet)> candidates = new List<(Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet)>();
        int validCount = 0;
        int toraRejectedCount = 0;
        for (int i = 0; i < entryPoints.Count; i++) {
            // One path search per frame keeps a runway with many entry points from stalling a
            // single frame.
            yield return null;
            Vector3 entryPoint = entryPoints[i];
            TaxiReadback readback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPosition, entryPoint, runwayId, new List<string>(), Pathing.TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
            if (readback == null || readback.taxiPointPath.Count == 0) {
                continue;
            }

            if (!readback.targetRunwayHasHoldShort) {
                runwayPath.RemoveInvalidEntryPoint(runwayId, entryPoint);
                continue;
            }

            int remainingFeet = runwayPath.CalculateRemainingFeetFromPoint(runwayId, entryPoint);
            if (requiredTakeoffFeet > 0 && remainingFeet < requiredTakeoffFeet) {
                toraRejectedCount++;
                EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} ep#{i} TORA_REJECT remain={remainingFeet}ft req={requiredTakeoffFeet}ft", false);
                continue;
            }

            validCount++;
            float cost = readback.pathCost;
            Pathing.TaxiPoint finalHoldShort = readback.ReturnFinalHoldShortInPath(runwayId);
            int holdShortIndex = finalHoldShort != null ? readback.taxiPointPath.IndexOf(finalHoldShort) : -1;
            float costAtHoldShort = holdShortIndex >= 0 && holdShortIndex < readback.pathNodeGCosts.Count ? readback.pathNodeGCosts[holdShortIndex] : readback.pathCost;
            if (cost <= 0f || cost >= float.MaxValue) {
                continue;
            }

            EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} ep#{i} cost={cost:F0} costHs={costAtHoldShort:F0} remain={remainingFeet}ft profile={configId}", false);
            candidates.Add((entryPoint, cost, costAtHoldShort, remainingFeet));
        }

        if (validCount == 0 && toraRejectedCount > 0) {
            EventLogger.Log($"[RunwaySelect] {callsign} {runwayId} REJECTED (TORA) req={requiredTakeoffFeet}ft all {toraRejectedCount} EPs rejected", aircraft.IsPlayer);
            result.Cost = float.MaxValue;
            result.EntryPoint = Vector3.zero;
            yield break;
        }

        float bestCost = float.MaxValue;
        float bestCostAtHoldShort = float.MaxValue;
        Vector3 bestEntryPoint = Vector3.zero;
        string pickReason = "cheapest";
        if (candidates.Count > 0) {
            (Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet) cheapest = candidates[0];
            foreach ((Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet) candidate in candidates) {
                if (candidate.cost < cheapest.cost) {
                    cheapest = candidate;
                }
            }

            if (preferFullLength) {
                int extendedThresholdFeet = (int)(runway.lengthFeet * 0.98f);
                List<int> pool = new List<int>();
                for (int i = 0; i < candidates.Count; i++) {
                    if (candidates[i].remainingFeet >= extendedThresholdFeet) {
                        pool.Add(i);
                    }
                }

                bool usedExtendedPool = pool.Count > 0;
                if (!usedExtendedPool) {
                    EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} EXT_THRESHOLD_POOL_EMPTY: no EP at or above {extendedThresholdFeet}ft (runway {runway.lengthFeet}ft) — falling back to full candidate pool", false);
                    for (int i = 0; i < candidates.Count; i++) {
                        pool.Add(i);
                    }
                }

                int maxRemainingFeet = 0;
                foreach (int index in pool) {
                    if (candidates[index].remainingFeet > maxRemainingFeet) {
                        maxRemainingFeet = candidates[index].remainingFeet;
                    }
                }

                float marginCostPerFoot = pathing.PathCalculator.CostAsset.RunwayMarginCostPerFoot;
                int bestIndex = -1;
                float bestScore = float.MaxValue;
                foreach (int index in pool) {
                    (Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet) candidate = candidates[index];
                    float score = candidate.cost + (maxRemainingFeet - candidate.remainingFeet) * marginCostPerFoot;
                    if (bestIndex < 0 || score < bestScore) {
                        bestScore = score;
                        bestIndex = index;
                    }
                }

                (Vector3 entryPoint, float cost, float costAtHoldShort, int remainingFeet) picked = candidates[bestIndex];
                bestCost = picked.cost;
                bestCostAtHoldShort = picked.costAtHoldShort;
                bestEntryPoint = picked.entryPoint;
                pickReason = $"farthest-cost-weighted (remain={picked.remainingFeet}ft of max {maxRemainingFeet}ft, score={bestScore:F0}, pool={(usedExtendedPool ? "ext-thr" : "all")})";
            } else {
                bestCost = cheapest.cost;
                bestCostAtHoldShort = cheapest.costAtHoldShort;
                bestEntryPoint = cheapest.entryPoint;
            }

            EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} PICK {pickReason} cost={bestCost:F0} costHs={bestCostAtHoldShort:F0}", false);
        }

        if (validCount == 0) {
            yield return null;
            Vector3 fallbackPoint = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, startPosition);
            TaxiReadback fallbackReadback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPosition, fallbackPoint, runwayId, new List<string>(), Pathing.TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
            if (fallbackReadback != null && fallbackReadback.targetRunwayHasHoldShort) {
                Pathing.TaxiPoint finalHoldShort = fallbackReadback.ReturnFinalHoldShortInPath(runwayId);
                int holdShortIndex = finalHoldShort != null ? fallbackReadback.taxiPointPath.IndexOf(finalHoldShort) : -1;
                bestCostAtHoldShort = holdShortIndex >= 0 && holdShortIndex < fallbackReadback.pathNodeGCosts.Count ? fallbackReadback.pathNodeGCosts[holdShortIndex] : fallbackReadback.pathCost;
                bestCost = fallbackReadback.pathCost;
                bestEntryPoint = fallbackPoint;
                EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} FALLBACK cost={bestCost:F0} costHs={bestCostAtHoldShort:F0}", false);
            } else {
                Vector3 onRunwayTarget = runwayPath.ReturnClosestOnRunwayPointToThreshold(runwayId);
                if (onRunwayTarget != Vector3.zero) {
                    yield return null;
                    TaxiReadback onRunwayReadback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPosition, onRunwayTarget, runwayId, new List<string>(), Pathing.TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
                    if (onRunwayReadback != null && onRunwayReadback.targetRunwayHasHoldShort) {
                        Pathing.TaxiPoint finalHoldShort = onRunwayReadback.ReturnFinalHoldShortInPath(runwayId);
                        int holdShortIndex = finalHoldShort != null ? onRunwayReadback.taxiPointPath.IndexOf(finalHoldShort) : -1;
                        bestCostAtHoldShort = holdShortIndex >= 0 && holdShortIndex < onRunwayReadback.pathNodeGCosts.Count ? onRunwayReadback.pathNodeGCosts[holdShortIndex] : onRunwayReadback.pathCost;
                        bestCost = onRunwayReadback.pathCost;
                        bestEntryPoint = onRunwayTarget;
                        EventLogger.Log($"[RunwaySelectEP] {callsign} {runwayId} SECONDARY FALLBACK cost={bestCost:F0} costHs={bestCostAtHoldShort:F0}", false);
                    }
                }
            }
        }

        if (bestCost >= float.MaxValue) {
            result.Cost = float.MaxValue;
            result.EntryPoint = Vector3.zero;
            yield break;
        }

        float taxiCost = bestCostAtHoldShort;
        int departingCount = airportInstance.RunwayController.ReturnAircraftDepartingFromRunwayCount(runwayId);
        float arrivalWeightedScore = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayWeightedScore(runwayId, WorldCoord);
        int arrivalCount = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayCount(runwayId);
        float busynessCostPerAircraft = pathing.PathCalculator.CostAsset.RunwayBusynessCostPerAircraft;
        float busynessCost = busynessCostPerAircraft * departingCount + busynessCostPerAircraft * arrivalWeightedScore;
        float totalCost = taxiCost + busynessCost;
        EventLogger.Log($"[RunwaySelect] {callsign} {runwayId} A*hs={taxiCost:F0} ep={bestEntryPoint != Vector3.zero} dep={departingCount} arr={arrivalCount}(wt={arrivalWeightedScore:F2}) busyness={busynessCost:F0} total={totalCost:F0}", aircraft.IsPlayer);
        result.Cost = totalCost;
        result.EntryPoint = bestEntryPoint;
    }

    /// <summary>
    /// Multiplier used to rank arrival runways: 1 plus 0.1 per assigned or departing aircraft, plus
    /// a proximity term from the closest assigned aircraft, clamped to 0.1..40 and mapped to
    /// 0..1.995. Three aircraft with the closest at 10 give 1 + 0.3 + 1.5 = 2.8. Other airports get
    /// a flat 1.
    /// </summary>
    public double ReturnRunwayPenaltyByUsage(string runwayId, WorldCoordinate aircraftCoord) {
        if (!isPlayerAirport) {
            return 1d;
        }

        int departingCount = airportInstance.RunwayController.ReturnAircraftDepartingFromRunwayCount(runwayId);
        int assignedCount = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayCount(runwayId);
        float closestDistance = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayClosestDistance(runwayId, aircraftCoord);
        int totalCount = assignedCount + departingCount;
        float proximityPenalty = (40f - Mathf.Clamp(closestDistance, 0.1f, 40f)) / 20f;
        return 1d + 0.1 * totalCount + proximityPenalty;
    }

    /// <summary>
    /// Picks active runways in stages: reset every flag; use the simbrief runway for other airports
    /// without weather; parse the wind; apply matching operations flows; apply low-wind runway
    /// lists or the simbrief direction; classify wind per runway and activate headwind,
    /// low-crosswind, crosswind and tailwind runways in that order; add runways long enough for the
    /// player's aircraft; and fall back to the simbrief identifier.
    /// </summary>
    public void DefineRunwaysFromMetar(CommonData commonData) {
        // Runways shorter than 1550 ft are left out of every stage except the no-weather simbrief
        // case and the final exact-identifier fallback.
        int runwayLengthCheck = 1550;
        foreach (RunwayDetails runway in runways) {
            runway.isActiveDeparture = false;
            runway.isActiveArrival = false;
            // Type constraints are reset to null, which the allocators treat as allowing every
            // aircraft type.
            runway.isActiveDepartureTypeContraints = null;
            runway.isActiveArrivalTypeContraints = null;
        }

        // A player airport without weather falls through with wind direction and speed of 0, and
        // GetRunwayStatus then classes every runway as Headwind.
        if (string.IsNullOrEmpty(metar) || metar == "FAILED") {
            if (!isPlayerAirport) {
                EventLogger.Log("[METAR] Trying to assign active runways to airport " + icaoId + ", but no metar data exists using simbrief data.", false);
                foreach (RunwayDetails runway in runways.Where(aRunway => aRunway.isPaved)) {
                    if (runway.hasAnyProcedure || !hasIfr) {
                        // Matches by digits, so a simbrief "27" activates 27L and 27R alike, both
                        // for departure and arrival.
                        runway.isActiveDeparture = StringUtilities.ReturnNumbersInString(runway.runwayIdentifier, false) == StringUtilities.ReturnNumbersInString(simbriefRunway, false);
                        runway.isActiveArrival = StringUtilities.ReturnNumbersInString(runway.runwayIdentifier, false) == StringUtilities.ReturnNumbersInString(simbriefRunway, false);
                    }
                }

                return;
            }
        }

        List<string> metarWords = StringUtilities.ReturnWordsInStringAsList(metar);
        string windDirectionText = "";
        string windSpeedText = "";
        bool isMetersPerSecond = false;
        foreach (string word in metarWords) {
            // Only wind groups ending in KT or MPS are considered; the station identifier is
            // skipped explicitly.
            if (word.Length < 3 || !(word.EndsWith("KT") || word.EndsWith("MPS")) || word == icaoId) {
                continue;
            }

            if (word.EndsWith("MPS")) {
                isMetersPerSecond = true;
            }

            string windNumbers = StringUtilities.ReturnNumbersInString(word, false);
            if (string.IsNullOrEmpty(windNumbers)) {
                continue;
            }

            // A variable wind such as VRB05KT takes its first two digits as speed, unless debug
            // values override it.
            if (word.Substring(0, 3) == "VRB") {
                if (windNumbers.Length < 2) {
                    continue;
                }

                windDirectionText = string.IsNullOrEmpty(commonData.DebugData.WindDirection) ? "VRB" : commonData.DebugData.WindDirection;
                windSpeedText = string.IsNullOrEmpty(commonData.DebugData.WindSpeed) ? windNumbers.Substring(0, 2) : commonData.DebugData.WindSpeed;
                break;
            }

            // "27015KT" has the digits "27015": direction 270, speed 15. A gust group such as
            // "27015G25KT" gives seven digits "2701525", so the offset moves to 5 and the gust
            // value 25 is used.
            if (windNumbers.Length >= 5) {
                windDirectionText = string.IsNullOrEmpty(commonData.DebugData.WindDirection) ? windNumbers.Substring(0, 3) : commonData.DebugData.WindDirection;
                int speedOffset = 3;
                if (windNumbers.Length == 7) {
                    speedOffset = 5;
                }

                windSpeedText = string.IsNullOrEmpty(commonData.DebugData.WindSpeed) ? windNumbers.Substring(speedOffset, 2) : commonData.DebugData.WindSpeed;
                break;
            }
        }

        int windDirection = 0;
        int windSpeed = 0;
        // For VRB the direction and speed both stay 0, since the speed text parsed above is not
        // converted.
        if (windDirectionText != "" && windDirectionText != "VRB") {
            windDirection = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(int.Parse(windDirectionText), magneticDeclination));
            windSpeed = int.Parse(windSpeedText);
            // Meters per second are converted to knots: 8 MPS gives (int)15.55, which is 15.
            windSpeed = isMetersPerSecond ? (int)(windSpeed * 1.9438444f) : windSpeed;
        }

        AirportOps.AirportOperations? ops = commonData.AirportOps.ReturnOpsByIcao(icaoId);
        // Throughout this method, an operations record whose icao is null means the airport has no
        // operations data.
        bool hasPrimaryDepartingRunways = ops.Value.primaryDepartingRunways != null && ops.Value.primaryDepartingRunways.Count > 0;
        bool hasPrimaryArrivalRunways = ops.Value.primaryArrivalRunways != null && ops.Value.primaryArrivalRunways.Count > 0;
        ForceGates = ops.Value.icao != null && ops.Value.forceGates;
        doNotGenerateApproachVectors = ops.Value.icao != null && ops.Value.noVectors;
        // Debug reporting applies only in the editor and only to the airport named by the debug
        // override ICAO.
        bool isDebugAirport = Application.isEditor && !string.IsNullOrEmpty(commonData.DebugData.OverideICAO) && icaoId == commonData.DebugData.OverideICAO;

        if (ops.Value.icao != null && ops.Value.runwayFlows != null && ops.Value.runwayFlows.Count() != 0) {
            int localSecondsOfDay = commonData.PlayerData.simLocalSecondsOfDay;
            int dayOfWeek = commonData.PlayerData.simDayOfWeekNum;
            List<string> activeFlows = new List<string>();
            foreach (AirportOps.AirportOperationsFlows flow in ops.Value.runwayFlows) {
                // A flow applies only if the wind speed lies in [min, max), the direction falls
                // within its range per IsBearingBetween, the local time fits its window, and the
                // current weekday is listed.
                if (!(flow.windSpeed.min <= windSpeed && windSpeed < flow.windSpeed.max && PositionUtilities.IsBearingBetween(windDirection, flow.windDir.min, flow.windDir.max) && IsTimeInRange(flow.timeRange.min, flow.timeRange.max, localSecondsOfDay) && flow.dayRange.Contains(dayOfWeek))) {
                    continue;
                }

                activeFlows.Add(flow.name);
                foreach (RunwayDetails runway in runways) {
                    if (runway.lengthFeet < runwayLengthCheck) {
                        continue;
                    }

                    // Activation is an OR across every matching flow, so a runway activated by one
                    // flow stays active.
                    if (!runway.isActiveDeparture) {
                        runway.isActiveDeparture = flow.departingRunways.Contains(runway.runwayIdentifier);
                    }

                    // Aircraft-type limits from all flows that use this runway are merged without
                    // duplicates.
                    if (flow.departingRunways.Contains(runway.runwayIdentifier) && flow.aircraftType.Count > 0) {
                        if (runway.isActiveDepartureTypeContraints == null) {
                            runway.isActiveDepartureTypeContraints = flow.aircraftType.ToList();
                        } else {
                            runway.isActiveDepartureTypeContraints.AddRange(flow.aircraftType.ToList());
                            runway.isActiveDepartureTypeContraints = runway.isActiveDepartureTypeContraints.Distinct().ToList();
                        }
                    }

                    if (!runway.isActiveArrival) {
                        runway.isActiveArrival = flow.arrivalRunways.Contains(runway.runwayIdentifier);
                    }

                    if (flow.arrivalRunways.Contains(runway.runwayIdentifier) && flow.aircraftType.Count > 0) {
                        if (runway.isActiveArrivalTypeContraints == null) {
                            runway.isActiveArrivalTypeContraints = flow.aircraftType.ToList();
                        } else {
                            runway.isActiveArrivalTypeContraints.AddRange(flow.aircraftType.ToList());
                            runway.isActiveArrivalTypeContraints = runway.isActiveArrivalTypeContraints.Distinct().ToList();
                        }
                    }
                }
            }

            EventLogger.Log("[AirportOps] " + icaoId + " complex flows operational: " + string.Join(", ", activeFlows), isPlayerAirport);
            if (isDebugAirport) {
                commonData.DebugData.SetCalculatedOps("Complex flows operational: " + string.Join(", ", activeFlows));
            }

            // Flows settle the matter only if they activated at least one runway; otherwise the
            // wind logic below runs.
            if (runways.Any(r => r.isActiveDeparture || r.isActiveArrival)) {
                return;
            }

            EventLogger.Log("[AirportOps] " + icaoId + " complex flows matched no runways, falling back to wind logic", isPlayerAirport);
        }

        if (ops.Value.icao != null && ops.Value.lowWindRunways != null && ops.Value.lowWindRunways.Count > 0) {
            // Low-wind lists apply at or below the configured low-wind speed or with variable
            // wind; both a departure and an arrival runway must result. If only one role does, the
            // flags set here stay, and later stages treat those runways as already active.
            if (windSpeed <= ops.Value.lowWindSpeed || windDirectionText == "VRB") {
                bool anyDeparture = false;
                bool anyArrival = false;
                foreach (RunwayDetails runway in runways) {
                    if (runway.lengthFeet < runwayLengthCheck) {
                        continue;
                    }

                    runway.isActiveDeparture = (ops.Value.primaryDepartingRunways.Count == 0 || ops.Value.primaryDepartingRunways.Contains(runway.runwayIdentifier)) && ops.Value.lowWindRunways.Contains(runway.runwayIdentifier);
                    runway.isActiveArrival = (ops.Value.primaryArrivalRunways.Count == 0 || ops.Value.primaryArrivalRunways.Contains(runway.runwayIdentifier)) && ops.Value.lowWindRunways.Contains(runway.runwayIdentifier);
                    anyDeparture = anyDeparture || runway.isActiveDeparture;
                    anyArrival = anyArrival || runway.isActiveArrival;
                }

                if (anyDeparture && anyArrival) {
                    EventLogger.Log("[AirportOps] " + icaoId + ": Low wind ops " + string.Join(", ", ops.Value.lowWindRunways), isPlayerAirport);
                    if (isDebugAirport) {
                        commonData.DebugData.SetCalculatedOps("Low wind ops " + string.Join(", ", ops.Value.lowWindRunways));
                    }

                    return;
                }
            }
        }

        // Operations data without a low-wind list, light or variable wind and a simbrief runway:
        // the simbrief direction by digits, narrowed to the primary lists when they are set.
        if (ops.Value.icao != null && (ops.Value.lowWindRunways == null || ops.Value.lowWindRunways.Count == 0) && (windSpeed <= 2 || windDirectionText == "VRB") && simbriefRunway != string.Empty) {
            string simbriefNumber = StringUtilities.ReturnNumbersInString(simbriefRunway, false);
            bool anyDeparture = false;
            bool anyArrival = false;
            foreach (RunwayDetails runway in runways) {
                if (runway.lengthFeet < runwayLengthCheck) {
                    continue;
                }

                bool matchesSimbrief = StringUtilities.ReturnNumbersInString(runway.runwayIdentifier, false) == simbriefNumber;
                runway.isActiveDeparture = matchesSimbrief && (!hasPrimaryDepartingRunways || ops.Value.primaryDepartingRunways.Contains(runway.runwayIdentifier));
                runway.isActiveArrival = matchesSimbrief && (!hasPrimaryArrivalRunways || ops.Value.primaryArrivalRunways.Contains(runway.runwayIdentifier));
                anyDeparture = anyDeparture || runway.isActiveDeparture;
                anyArrival = anyArrival || runway.isActiveArrival;
            }

            if (anyDeparture && anyArrival) {
                EventLogger.Log("[AirportOps] " + icaoId + ": Low wind ops using simbrief direction " + simbriefRunway + " filtered by primary runways", isPlayerAirport);
                if (isDebugAirport) {
                    commonData.DebugData.SetCalculatedOps("Low wind ops using simbrief direction " + simbriefRunway + " filtered by primary runways");
                }

                return;
            }
        }

        // No operations data: the same simbrief-by-digits choice, but only for wind strictly under
        // 2 knots or variable.
        if (ops.Value.icao == null && (windSpeed < 2 || windDirectionText == "VRB") && simbriefRunway != string.Empty) {
            bool anyDeparture = false;
            bool anyArrival = false;
            foreach (RunwayDetails runway in runways) {
                if (runway.lengthFeet < runwayLengthCheck) {
                    continue;
                }

                runway.isActiveDeparture = StringUtilities.ReturnNumbersInString(runway.runwayIdentifier, false) == StringUtilities.ReturnNumbersInString(simbriefRunway, false);
                runway.isActiveArrival = StringUtilities.ReturnNumbersInString(runway.runwayIdentifier, false) == StringUtilities.ReturnNumbersInString(simbriefRunway, false);
                anyDeparture = anyDeparture || runway.isActiveDeparture;
                anyArrival = anyArrival || runway.isActiveArrival;
            }

            if (anyDeparture && anyArrival) {
                EventLogger.Log("[AirportOps] " + icaoId + ": Low wind using simbrief " + simbriefRunway, isPlayerAirport);
                if (isDebugAirport) {
                    commonData.DebugData.SetCalculatedOps("Low wind using simbrief " + simbriefRunway);
                }

                return;
            }
        }

        Dictionary<string, RunwayWindStatus> runwayStatuses = new Dictionary<string, RunwayWindStatus>();
        Dictionary<string, RunwayWindStatusData> runwayDataStatuses = new Dictionary<string, RunwayWindStatusData>();
        foreach (RunwayDetails runway in runways) {
            RunwayWindStatusData statusData = GetRunwayStatus(runway, windSpeed, windDirection);
            // Duplicate identifiers keep the status of their first runway.
            if (!runwayStatuses.ContainsKey(runway.runwayIdentifier)) {
                runwayDataStatuses.Add(runway.runwayIdentifier, statusData);
                runwayStatuses.Add(runway.runwayIdentifier, statusData.windStatus);
            }
        }

        string statusSummary = string.Join(", ", runwayStatuses.Select(x => x.Key + " " + x.Value.ToString()).ToArray());
        EventLogger.Log("[AirportOps] " + icaoId + ": " + statusSummary, isPlayerAirport);
        if (isDebugAirport) {
            commonData.DebugData.SetCalculatedOps("Runway status: " + statusSummary);
        }

        List<RunwayDetails> longRunways = runways.Where(r => r.lengthFeet >= runwayLengthCheck).ToList();
        bool headwindDepartureActive = false;
        bool headwindArrivalActive = false;
        bool lowCrosswindDepartureActive = false;
        bool lowCrosswindArrivalActive = false;
        bool crosswindDepartureActive = false;
        bool crosswindArrivalActive = false;

        bool IsHeadwindOrLowCrosswind(RunwayDetails aRunway) {
            return runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.Headwind || runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.LowCrosswind;
        }

        // Low crosswind is allowed for departures only if some long runway (a primary one when
        // primaries exist) has headwind or low crosswind.
        bool departureCanUseLowCrosswind = hasPrimaryDepartingRunways
            ? longRunways.Any(aRunway => ops.Value.primaryDepartingRunways.Contains(aRunway.runwayIdentifier) && IsHeadwindOrLowCrosswind(aRunway))
            : longRunways.Any(aRunway => IsHeadwindOrLowCrosswind(aRunway));
        bool arrivalCanUseLowCrosswind = hasPrimaryArrivalRunways
            ? longRunways.Any(aRunway => ops.Value.primaryArrivalRunways.Contains(aRunway.runwayIdentifier) && IsHeadwindOrLowCrosswind(aRunway))
            : longRunways.Any(aRunway => IsHeadwindOrLowCrosswind(aRunway));

        // Runways already active from earlier stages are left untouched. A headwind runway is
        // activated unless its reciprocal already holds the same role, so at zero wind, where
        // every runway is Headwind, the earlier runway in list order wins over its reciprocal.
        foreach (RunwayDetails runway in longRunways) {
            if (runway.isActiveDeparture || runway.isActiveArrival) {
                continue;
            }

            if (runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.Headwind) {
                if (ops.Value.icao == null || ops.Value.primaryDepartingRunways.Contains(runway.runwayIdentifier)) {
                    runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                    if (runway.isActiveDeparture) {
                        headwindDepartureActive = true;
                    }
                }

                if (ops.Value.icao == null || ops.Value.primaryArrivalRunways.Contains(runway.runwayIdentifier)) {
                    // Arrivals at an IFR airport need a runway with at least one published
                    // approach.
                    if (!hasIfr || runway.hasAnyProcedure) {
                        runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                        if (runway.isActiveArrival) {
                            headwindArrivalActive = true;
                        }
                    }
                }
            }

            if (departureCanUseLowCrosswind && runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.LowCrosswind) {
                if (ops.Value.icao == null || ops.Value.primaryDepartingRunways.Contains(runway.runwayIdentifier)) {
                    runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                    if (runway.isActiveDeparture) {
                        lowCrosswindDepartureActive = true;
                    }
                }
            }

            if (arrivalCanUseLowCrosswind && runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.LowCrosswind) {
                if (ops.Value.icao == null || ops.Value.primaryArrivalRunways.Contains(runway.runwayIdentifier)) {
                    if (!hasIfr || runway.hasAnyProcedure) {
                        runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                        if (runway.isActiveArrival) {
                            lowCrosswindArrivalActive = true;
                        }
                    }
                }
            }
        }

        // With no headwind or low-crosswind departure runway, the crosswind runway with the
        // smallest head-plus-cross magnitude is chosen, along with every crosswind runway within 1
        // degree of its bearing, so parallel runways switch on together.
        if (!headwindDepartureActive && !lowCrosswindDepartureActive) {
            List<RunwayDetails> crosswindRunways = longRunways.Where(r =>
                runwayStatuses[r.runwayIdentifier] == RunwayWindStatus.Crosswind
                && !r.isActiveDeparture
                && (ops.Value.icao == null || ops.Value.primaryDepartingRunways.Contains(r.runwayIdentifier))
            ).ToList();
            if (crosswindRunways.Any()) {
                RunwayDetails leastWindRunway = crosswindRunways.OrderBy(r => {
                    RunwayWindStatusData statusData = runwayDataStatuses[r.runwayIdentifier];
                    // The score is the absolute head or tail part plus the crosswind: 5 head and
                    // 18 cross give 23.
                    return Math.Abs(statusData.headSpeed) + statusData.crossSpeed;
                }).First();
                foreach (RunwayDetails runway in crosswindRunways) {
                    if (leastWindRunway.magneticBearingDegrees + 1d >= runway.magneticBearingDegrees && runway.magneticBearingDegrees >= leastWindRunway.magneticBearingDegrees - 1d) {
                        runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                        if (runway.isActiveDeparture) {
                            crosswindDepartureActive = true;
                        }
                    }
                }
            }
        }

        if (!headwindArrivalActive && !lowCrosswindArrivalActive) {
            List<RunwayDetails> crosswindRunways = longRunways.Where(r =>
                runwayStatuses[r.runwayIdentifier] == RunwayWindStatus.Crosswind
                && !r.isActiveArrival
                && (ops.Value.icao == null || ops.Value.primaryArrivalRunways.Contains(r.runwayIdentifier))
                && (!hasIfr || r.hasAnyProcedure)
            ).ToList();
            if (crosswindRunways.Any()) {
                RunwayDetails leastWindRunway = crosswindRunways.OrderBy(r => {
                    RunwayWindStatusData statusData = runwayDataStatuses[r.runwayIdentifier];
                    return Math.Abs(statusData.headSpeed) + statusData.crossSpeed;
                }).First();
                foreach (RunwayDetails runway in crosswindRunways) {
                    if (leastWindRunway.magneticBearingDegrees + 1d >= runway.magneticBearingDegrees && runway.magneticBearingDegrees >= leastWindRunway.magneticBearingDegrees - 1d) {
                        runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                        if (runway.isActiveArrival) {
                            crosswindArrivalActive = true;
                        }
                    }
                }
            }
        }

        // Tailwind runways are the last wind-based option, and a runway is skipped if its
        // reciprocal is active in either role.
        if (!headwindDepartureActive && !lowCrosswindDepartureActive && !crosswindDepartureActive) {
            foreach (RunwayDetails runway in longRunways) {
                if (runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.Tailwind && !runway.isActiveDeparture) {
                    if (ops.Value.icao == null || ops.Value.primaryDepartingRunways.Contains(runway.runwayIdentifier)) {
                        runway.isActiveDeparture = !ReverseRunwayActiveFallback(runways, runway.reverseRunwayIdentifier);
                    }
                }
            }
        }

        if (!headwindArrivalActive && !lowCrosswindArrivalActive && !crosswindArrivalActive) {
            foreach (RunwayDetails runway in longRunways) {
                if (runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.Tailwind && !runway.isActiveArrival) {
                    if (ops.Value.icao == null || ops.Value.primaryArrivalRunways.Contains(runway.runwayIdentifier)) {
                        if (!hasIfr || runway.hasAnyProcedure) {
                            runway.isActiveArrival = !ReverseRunwayActiveFallback(runways, runway.reverseRunwayIdentifier);
                        }
                    }
                }
            }
        }

        // A second low-crosswind pass covers runways still inactive; it does not require the
        // can-use checks above.
        foreach (RunwayDetails runway in longRunways) {
            if (runway.isActiveDeparture || runway.isActiveArrival) {
                continue;
            }

            if (runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.LowCrosswind) {
                if (ops.Value.icao == null || ops.Value.primaryDepartingRunways.Contains(runway.runwayIdentifier)) {
                    runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                    if (runway.isActiveDeparture) {
                        crosswindDepartureActive = true;
                    }
                }
            }

            if (runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.LowCrosswind) {
                if (ops.Value.icao == null || ops.Value.primaryArrivalRunways.Contains(runway.runwayIdentifier)) {
                    if (!hasIfr || runway.hasAnyProcedure) {
                        runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                        if (runway.isActiveArrival) {
                            crosswindArrivalActive = true;
                        }
                    }
                }
            }
        }

        // When no active runway's extended length meets the player aircraft's takeoff or landing
        // minimum, long enough non-tailwind runways within any primary list are activated as well.
        if (isPlayerAirport && commonData.PlayerData.playerAircraft != null) {
            int playerMinDepartureFeet = (int)(commonData.PlayerData.playerAircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
            int playerMinArrivalFeet = (int)(commonData.PlayerData.playerAircraft.AircraftData.MinRunwayLengthLanding * 3.28084f);
            bool playerHasDepartureRunway = runways.Any(r => r.isActiveDeparture && r.lengthFeetExtended >= playerMinDepartureFeet);
            bool playerHasArrivalRunway = runways.Any(r => r.isActiveArrival && r.lengthFeetExtended >= playerMinArrivalFeet);
            if (!playerHasDepartureRunway) {
                List<RunwayDetails> supplementaryRunways = longRunways.Where(r =>
                    !r.isActiveDeparture
                    && r.lengthFeetExtended >= playerMinDepartureFeet
                    && runwayStatuses.ContainsKey(r.runwayIdentifier)
                    && runwayStatuses[r.runwayIdentifier] != RunwayWindStatus.Tailwind
                    && (ops.Value.icao == null || ops.Value.primaryDepartingRunways.Count == 0 || ops.Value.primaryDepartingRunways.Contains(r.runwayIdentifier))
                ).ToList();
                foreach (RunwayDetails runway in supplementaryRunways) {
                    runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                }

                if (supplementaryRunways.Any(r => r.isActiveDeparture)) {
                    EventLogger.Log("[AirportOps] " + icaoId + ": Activated supplementary departure runway(s) for player aircraft length requirement", isPlayerAirport);
                }
            }

            if (!playerHasArrivalRunway) {
                List<RunwayDetails> supplementaryRunways = longRunways.Where(r =>
                    !r.isActiveArrival
                    && r.lengthFeetExtended >= playerMinArrivalFeet
                    && runwayStatuses.ContainsKey(r.runwayIdentifier)
                    && runwayStatuses[r.runwayIdentifier] != RunwayWindStatus.Tailwind
                    && (ops.Value.icao == null || ops.Value.primaryArrivalRunways.Count == 0 || ops.Value.primaryArrivalRunways.Contains(r.runwayIdentifier))
                    && (!hasIfr || r.hasAnyProcedure)
                ).ToList();
                foreach (RunwayDetails runway in supplementaryRunways) {
                    runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                }

                if (supplementaryRunways.Any(r => r.isActiveArrival)) {
                    EventLogger.Log("[AirportOps] " + icaoId + ": Activated supplementary arrival runway(s) for player aircraft length requirement", isPlayerAirport);
                }
            }
        }

        // As a last resort, only a runway whose identifier equals the simbrief runway exactly is
        // activated; with no match, no runway stays active for that role.
        if (!runways.Any(r => r.isActiveDeparture)) {
            foreach (RunwayDetails runway in runways) {
                runway.isActiveDeparture = runway.runwayIdentifier == simbriefRunway;
            }
        }

        if (!runways.Any(r => r.isActiveArrival)) {
            foreach (RunwayDetails runway in runways) {
                runway.isActiveArrival = runway.runwayIdentifier == simbriefRunway;
            }
        }
    }

    /// <summary>
    /// Times are seconds of the day. A window of 0 to 0 always matches; min &lt; max is a plain
    /// window; otherwise it wraps past midnight: 79200 to 21600 includes 82800 but not 43200. Equal
    /// non-zero bounds take the wrap branch and match every time.
    /// </summary>
    private bool IsTimeInRange(int timeMin, int timeMax, int currentTime) {
        if (timeMin == 0 && timeMax == 0) {
            return true;
        }

        if (timeMin < timeMax) {
            return currentTime >= timeMin && currentTime < timeMax;
        }

        return currentTime >= timeMin || currentTime < timeMax;
    }

    /// <summary>
    /// True when the reciprocal runway already has the same role, active for departure or for
    /// arrival.
    /// </summary>
    private bool ReverseRunwayActive(List<RunwayDetails> runways, string reverseRunwayIdentifier, bool isDeparture) {
        return runways.Any(r => ((isDeparture && r.isActiveDeparture) || (!isDeparture && r.isActiveArrival)) && r.runwayIdentifier == reverseRunwayIdentifier);
    }

    /// <summary>
    /// Checks both roles at once, so a reciprocal active for either one blocks a tailwind runway.
    /// </summary>
    private bool ReverseRunwayActiveFallback(List<RunwayDetails> runways, string reverseRunwayIdentifier) {
        return runways.Any(r => (r.isActiveDeparture || r.isActiveArrival) && r.runwayIdentifier == reverseRunwayIdentifier);
    }

    /// <summary>
    /// Returns a departure runway identifier. Candidates are active runways filtered by extended
    /// length, a GA upper limit and type limits, relaxed step by step when empty. Then it takes the
    /// planned runway, the runway whose reciprocal was planned, the lowest taxi-plus-busyness cost
    /// (player airport, on ground), the first candidate, and finally the first runway. The chosen
    /// entry point is stored on the aircraft.
    /// </summary>
    public string GetDepartureRunwayForAircraft(Aircraft aircraft, PlayerData playerData, bool ignoreRunwayLength = false) {
        string planDepartRunway = aircraft.FlightPlan.planDepartRunway;
        if (!runways.Exists(aRunway => aRunway.runwayIdentifier == planDepartRunway)) {
            planDepartRunway = "";
        }

        List<RunwayDetails> validRunways = new List<RunwayDetails>();
        if (!ignoreRunwayLength) {
            int minRunwayLengthFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
            int maxRunwayLengthFeet = int.MaxValue;
            if (!aircraft.IsPlayer && aircraft.AircraftPerformanceData.isGA) {
                // The GA upper limit is 1.9 times the minimum, e.g. 2000 ft gives 3800 ft, and it
                // applies only when every active runway long enough for the aircraft already fits
                // under it.
                int gaMaxLength = (int)(minRunwayLengthFeet * 1.9);
                List<RunwayDetails> longEnoughRunways = runways.Where(aRunway => aRunway.isActiveDeparture && aRunway.lengthFeetExtended >= minRunwayLengthFeet).ToList();
                if (longEnoughRunways.Count > 0 && longEnoughRunways.All(r => r.lengthFeetExtended <= gaMaxLength)) {
                    maxRunwayLengthFeet = gaMaxLength;
                }
            }

            validRunways = runways.Where(aRunway =>
                aRunway.isActiveDeparture
                && aRunway.lengthFeetExtended >= minRunwayLengthFeet
                && aRunway.lengthFeetExtended <= maxRunwayLengthFeet
                && (aRunway.isActiveDepartureTypeContraints == null || aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))
            ).ToList();
            if (!validRunways.Any()) {
                validRunways = runways.Where(aRunway =>
                    aRunway.isActiveDeparture
                    && (aRunway.isActiveDepartureTypeContraints == null || aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))
                    && aRunway.lengthFeetExtended >= minRunwayLengthFeet
                ).ToList();
            }
        }

        // The relaxations drop the length test, then the type limits as well.
        if (!validRunways.Any()) {
            validRunways = runways.Where(aRunway => aRunway.isActiveDeparture && (aRunway.isActiveDepartureTypeContraints == null || aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))).ToList();
        }

        if (!validRunways.Any()) {
            validRunways = runways.Where(aRunway => aRunway.isActiveDeparture).ToList();
        }

        // GA traffic lists the shortest runway first and other aircraft the longest, which decides
        // the fallback pick.
        validRunways = aircraft.AircraftPerformanceData.isGA
            ? validRunways.OrderBy(aRunway => aRunway.lengthFeet).ToList()
            : validRunways.OrderByDescending(aRunway => aRunway.lengthFeet).ToList();
        string validRunwayIds = string.Join(",", validRunways.Select(r => r.runwayIdentifier));
        string callsign = aircraft.FlightPlan.planCallsign;

        if (validRunways.Any(aRunway => aRunway.runwayIdentifier == planDepartRunway)) {
            if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
                RunwayDetails plannedRunway = validRunways.First(aRunway => aRunway.runwayIdentifier == planDepartRunway);
                Vector3 entryPoint = EvaluateRunwayDepartureCost(aircraft, playerData, plannedRunway).Item2;
                if (entryPoint != Vector3.zero) {
                    aircraft.SetValidatedRunwayEntryPoint(entryPoint);
                }
            }

            if (isPlayerAirport) {
                EventLogger.Log($"[RunwayAlloc] {callsign} planned={planDepartRunway} validRunways=[{validRunwayIds}] branch=exactMatch result={planDepartRunway} cachedEP={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", aircraft.IsPlayer);
            }

            return planDepartRunway;
        }

        // Covers a plan that names the opposite end of an active runway, e.g. plan 09 while 27 is
        // active.
        RunwayDetails reverseRunway = validRunways.FirstOrDefault(aRunway => aRunway.reverseRunwayIdentifier == planDepartRunway);
        if (reverseRunway != null) {
            if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
                Vector3 entryPoint = EvaluateRunwayDepartureCost(aircraft, playerData, reverseRunway).Item2;
                if (entryPoint != Vector3.zero) {
                    aircraft.SetValidatedRunwayEntryPoint(entryPoint);
                }
            }

            if (isPlayerAirport) {
                EventLogger.Log($"[RunwayAlloc] {callsign} planned={planDepartRunway} validRunways=[{validRunwayIds}] branch=reverse result={reverseRunway.runwayIdentifier} cachedEP={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", aircraft.IsPlayer);
            }

            return reverseRunway.runwayIdentifier;
        }

        if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
            EventLogger.Log("[RunwayAlloc] " + callsign + " planned=" + planDepartRunway + " validRunways=[" + validRunwayIds + "] branch=distanceBusyness", aircraft.IsPlayer);
            float bestTotalCost = float.MaxValue;
            RunwayDetails bestRunway = null;
            Vector3 bestEntryPoint = Vector3.zero;
            foreach (RunwayDetails candidateRunway in validRunways) {
                (float cost, Vector3 entryPoint) = EvaluateRunwayDepartureCost(aircraft, playerData, candidateRunway);
                // A float.MaxValue cost never beats the starting float.MaxValue, so when every
                // runway is unusable bestRunway stays null and the fallback runs.
                if (!(cost >= bestTotalCost)) {
                    bestTotalCost = cost;
                    bestRunway = candidateRunway;
                    bestEntryPoint = entryPoint;
                }
            }

            if (bestRunway != null) {
                if (bestEntryPoint != Vector3.zero) {
                    aircraft.SetValidatedRunwayEntryPoint(bestEntryPoint);
                }

                EventLogger.Log($"[RunwayAlloc] {callsign} branch=distanceBusyness result={bestRunway.runwayIdentifier} cost={bestTotalCost:F0} cachedEP={bestEntryPoint != Vector3.zero}", aircraft.IsPlayer);
                return bestRunway.runwayIdentifier;
            }
        } else if (isPlayerAirport) {
            EventLogger.Log($"[RunwayAlloc] {callsign} planned={planDepartRunway} isOnGround={aircraft.AircraftData.IsOnGround} validRunways=[{validRunwayIds}] branch=fallback (distanceBusyness skipped)", aircraft.IsPlayer);
        }

        RunwayDetails fallbackRunway = validRunways.FirstOrDefault() ?? runways.FirstOrDefault(aRunway => aRunway.isActiveDeparture);
        if (fallbackRunway != null) {
            if (isPlayerAirport) {
                EventLogger.Log("[RunwayAlloc] " + callsign + " branch=fallback result=" + fallbackRunway.runwayIdentifier, aircraft.IsPlayer);
            }

            return fallbackRunway.runwayIdentifier;
        }

        if (isPlayerAirport) {
            EventLogger.Log("[RunwayAlloc] " + callsign + " branch=finalFallback result=" + runways.First().runwayIdentifier, aircraft.IsPlayer);
        }

        // Enumerable.First throws an InvalidOperationException when the runway list is empty.
        return runways.First().runwayIdentifier;
    }

    /// <summary>
    /// Coroutine form of GetDepartureRunwayForAircraft with the same candidate and priority rules.
    /// Each cost is computed by yielding the cost coroutine with a fresh RunwayCostResult, which
    /// Unity runs to completion before resuming, and the chosen identifier is passed to onComplete
    /// once before the coroutine ends.
    /// </summary>
    public IEnumerator GetDepartureRunwayForAircraftAsync(Aircraft aircraft, PlayerData playerData, Action<string> onComplete, bool ignoreRunwayLength = false) {
        string planDepartRunway = aircraft.FlightPlan.planDepartRunway;
        if (!runways.Exists(aRunway => aRunway.runwayIdentifier == planDepartRunway)) {
            planDepartRunway = "";
        }

        List<RunwayDetails> validRunways = new List<RunwayDetails>();
        if (!ignoreRunwayLength) {
            int minRunwayLengthFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
            int maxRunwayLengthFeet = int.MaxValue;
            if (!aircraft.IsPlayer && aircraft.AircraftPerformanceData.isGA) {
                int gaMaxLength = (int)(minRunwayLengthFeet * 1.9);
                List<RunwayDetails> longEnoughRunways = runways.Where(aRunway => aRunway.isActiveDeparture && aRunway.lengthFeetExtended >= minRunwayLengthFeet).ToList();
                if (longEnoughRunways.Count > 0 && longEnoughRunways.All(r => r.lengthFeetExtended <= gaMaxLength)) {
                    maxRunwayLengthFeet = gaMaxLength;
                }
            }

            validRunways = runways.Where(aRunway =>
                aRunway.isActiveDeparture
                && aRunway.lengthFeetExtended >= minRunwayLengthFeet
                && aRunway.lengthFeetExtended <= maxRunwayLengthFeet
                && (aRunway.isActiveDepartureTypeContraints == null || aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))
            ).ToList();
            if (!validRunways.Any()) {
                validRunways = runways.Where(aRunway =>
                    aRunway.isActiveDeparture
                    && (aRunway.isActiveDepartureTypeContraints == null || aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))
                    && aRunway.lengthFeetExtended >= minRunwayLengthFeet
                ).ToList();
            }
        }

        if (!validRunways.Any()) {
            validRunways = runways.Where(aRunway => aRunway.isActiveDeparture && (aRunway.isActiveDepartureTypeContraints == null || aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))).ToList();
        }

        if (!validRunways.Any()) {
            validRunways = runways.Where(aRunway => aRunway.isActiveDeparture).ToList();
        }

        validRunways = aircraft.AircraftPerformanceData.isGA
            ? validRunways.OrderBy(aRunway => aRunway.lengthFeet).ToList()
            : validRunways.OrderByDescending(aRunway => aRunway.lengthFeet).ToList();
        string validRunwayIds = string.Join(",", validRunways.Select(r => r.runwayIdentifier));
        string callsign = aircraft.FlightPlan.planCallsign;
        RunwayCostResult costResult;

        if (validRunways.Any(aRunway => aRunway.runwayIdentifier == planDepartRunway)) {
            if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
                RunwayDetails plannedRunway = validRunways.First(aRunway => aRunway.runwayIdentifier == planDepartRunway);
                costResult = new RunwayCostResult();
                yield return EvaluateRunwayDepartureCostCoroutine(aircraft, playerData, plannedRunway, costResult);
                if (costResult.EntryPoint != Vector3.zero) {
                    aircraft.SetValidatedRunwayEntryPoint(costResult.EntryPoint);
                }
            }

            if (isPlayerAirport) {
                EventLogger.Log($"[RunwayAlloc] {callsign} planned={planDepartRunway} validRunways=[{validRunwayIds}] branch=exactMatch result={planDepartRunway} cachedEP={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", aircraft.IsPlayer);
            }

            onComplete(planDepartRunway);
            yield break;
        }

        RunwayDetails reverseRunway = validRunways.FirstOrDefault(aRunway => aRunway.reverseRunwayIdentifier == planDepartRunway);
        if (reverseRunway != null) {
            if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
                costResult = new RunwayCostResult();
                yield return EvaluateRunwayDepartureCostCoroutine(aircraft, playerData, reverseRunway, costResult);
                if (costResult.EntryPoint != Vector3.zero) {
                    aircraft.SetValidatedRunwayEntryPoint(costResult.EntryPoint);
                }
            }

            if (isPlayerAirport) {
                EventLogger.Log($"[RunwayAlloc] {callsign} planned={planDepartRunway} validRunways=[{validRunwayIds}] branch=reverse result={reverseRunway.runwayIdentifier} cachedEP={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", aircraft.IsPlayer);
            }

            onComplete(reverseRunway.runwayIdentifier);
            yield break;
        }

        if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
            EventLogger.Log("[RunwayAlloc] " + callsign + " planned=" + planDepartRunway + " validRunways=[" + validRunwayIds + "] branch=distanceBusyness", aircraft.IsPlayer);
            float bestTotalCost = float.MaxValue;
            RunwayDetails bestRunway = null;
            Vector3 bestEntryPoint = Vector3.zero;
            foreach (RunwayDetails candidateRunway in validRunways) {
                costResult = new RunwayCostResult();
                yield return EvaluateRunwayDepartureCostCoroutine(aircraft, playerData, candidateRunway, costResult);
                if (!(costResult.Cost >= bestTotalCost)) {
                    bestTotalCost = costResult.Cost;
                    bestRunway = candidateRunway;
                    bestEntryPoint = costResult.EntryPoint;
                }
            }

            if (bestRunway != null) {
                if (bestEntryPoint != Vector3.zero) {
                    aircraft.SetValidatedRunwayEntryPoint(bestEntryPoint);
                }

                EventLogger.Log($"[RunwayAlloc] {callsign} branch=distanceBusyness result={bestRunway.runwayIdentifier} cost={bestTotalCost:F0} cachedEP={bestEntryPoint != Vector3.zero}", aircraft.IsPlayer);
                onComplete(bestRunway.runwayIdentifier);
                yield break;
            }
        } else if (isPlayerAirport) {
            EventLogger.Log($"[RunwayAlloc] {callsign} planned={planDepartRunway} isOnGround={aircraft.AircraftData.IsOnGround} validRunways=[{validRunwayIds}] branch=fallback (distanceBusyness skipped)", aircraft.IsPlayer);
        }

        RunwayDetails fallbackRunway = validRunways.FirstOrDefault() ?? runways.FirstOrDefault(aRunway => aRunway.isActiveDeparture);
        if (fallbackRunway != null) {
            if (isPlayerAirport) {
                EventLogger.Log("[RunwayAlloc] " + callsign + " branch=fallback result=" + fallbackRunway.runwayIdentifier, aircraft.IsPlayer);
            }

            onComplete(fallbackRunway.runwayIdentifier);
            yield break;
        }

        if (isPlayerAirport) {
            EventLogger.Log("[RunwayAlloc] " + callsign + " branch=finalFallback result=" + runways.First().runwayIdentifier, aircraft.IsPlayer);
        }

        onComplete(runways.First().runwayIdentifier);
    }

    /// <summary>
    /// Returns an arrival runway. An unknown planned destination runway is cleared on the flight
    /// plan itself. Candidates are active runways filtered by type limits, lengthFeet (not the
    /// extended length) and a GA upper limit. The order is: planned runway, the player's simbrief
    /// runway or its reciprocal, nearest usage-weighted runway preferring ILS then any procedure,
    /// then broader fallbacks.
    /// </summary>
    public string GetArrivalRunwayForAircraft(Aircraft aircraft) {
        if (!runways.Exists(aRunway => aRunway.runwayIdentifier == aircraft.FlightPlan.planDestRunway)) {
            aircraft.FlightPlan.planDestRunway = "";
        }

        bool lengthMatched = true;
        int minRunwayLengthFeet = (int)(aircraft.AircraftData.MinRunwayLengthLanding * 3.28084f);
        int maxRunwayLengthFeet = int.MaxValue;
        if (!aircraft.IsPlayer && aircraft.AircraftPerformanceData.isGA) {
            // GA limit of 1.8 times the landing minimum in feet: 600 gives (int)(600 * 1.8 *
            // 3.28084) = 3543 ft.
            int gaMaxLength = (int)(aircraft.AircraftData.MinRunwayLengthLanding * 1.8 * 3.28084f);
            List<RunwayDetails> longEnoughRunways = runways.FindAll(aRunway => aRunway.isActiveArrival && aRunway.lengthFeet >= minRunwayLengthFeet);
            if (longEnoughRunways.Count > 0 && longEnoughRunways.All(r => r.lengthFeet <= gaMaxLength)) {
                maxRunwayLengthFeet = gaMaxLength;
            }
        }

        List<RunwayDetails> validRunways = runways.FindAll(aRunway =>
            aRunway.isActiveArrival
            && (aRunway.isActiveArrivalTypeContraints == null || aRunway.isActiveArrivalTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))
            && aRunway.lengthFeet >= minRunwayLengthFeet
            && aRunway.lengthFeet <= maxRunwayLengthFeet
        );
        // When nothing passes the filters, the length test alone is tried, then any active arrival
        // runway; lengthMatched records the last case for the log lines.
        if (validRunways.Count == 0) {
            validRunways = runways.FindAll(aRunway => aRunway.isActiveArrival && aRunway.lengthFeet >= minRunwayLengthFeet);
            if (validRunways.Count == 0) {
                validRunways.AddRange(runways.FindAll(aRunway => aRunway.isActiveArrival));
                lengthMatched = false;
            }
        }

        validRunways = aircraft.AircraftPerformanceData.isGA
            ? validRunways.OrderBy(aRunway => aRunway.lengthFeet).ToList()
            : validRunways.OrderByDescending(aRunway => aRunway.lengthFeet).ToList();

        if (validRunways.Exists(aRunway => aRunway.runwayIdentifier == aircraft.FlightPlan.planDestRunway)) {
            EventLogger.Log("[AirportOps] " + icaoId + " arrival runway - rule 1 match - runway length match " + lengthMatched.ToString(), aircraft.IsPlayer);
            return aircraft.FlightPlan.planDestRunway;
        }

        if (aircraft.IsPlayer) {
            if (validRunways.Exists(aRunway => aRunway.runwayIdentifier == simbriefRunway)) {
                EventLogger.Log("[AirportOps] " + icaoId + " arrival runway - rule 2 match - runway length match " + lengthMatched.ToString(), aircraft.IsPlayer);
                return simbriefRunway;
            }

            if (validRunways.Exists(aRunway => aRunway.reverseRunwayIdentifier == simbriefRunway)) {
                EventLogger.Log("[AirportOps] " + icaoId + " arrival runway - rule 3 match - runway length match " + lengthMatched.ToString(), aircraft.IsPlayer);
                return validRunways.Find(aRunway => aRunway.reverseRunwayIdentifier == simbriefRunway).runwayIdentifier;
            }
        }

        if (validRunways.Count > 0) {
            // Distance is measured from the traffic descent position when one is set, otherwise
            // from the aircraft's current position.
            WorldCoordinate comparePosition = !aircraft.AircraftData.TrafficDescendPosition.Equals(WorldCoordinate.invalidCoord) ? aircraft.AircraftData.TrafficDescendPosition : aircraft.WorldPosition.worldCoord;
            EventLogger.Log("[AirportOps] " + icaoId + " arrival runway - rule 4 match - runway length match " + lengthMatched.ToString(), aircraft.IsPlayer);
            if (comparePosition.Equals(WorldCoordinate.invalidCoord)) {
                return validRunways.OrderBy(aRunway => ReturnRunwayPenaltyByUsage(aRunway.runwayIdentifier, aircraft.WorldPosition.worldCoord)).ToList().First().runwayIdentifier;
            }

            // The sort key is miles from the runway start times ReturnRunwayPenaltyByUsage, so a
            // runway twice as far but unused can still beat a busy one nearby.
            List<RunwayDetails> sortedRunways = validRunways.OrderBy(aRunway =>
                TransformUtilities.WorldCoordDistanceMiles(new WorldCoordinate(aRunway.latitudeStart, aRunway.longitudeStart), comparePosition) * ReturnRunwayPenaltyByUsage(aRunway.runwayIdentifier, aircraft.WorldPosition.worldCoord)
            ).ToList();
            RunwayDetails preferredRunway = sortedRunways.Find(aRunway => aRunway.hasIls);
            if (preferredRunway != null) {
                return preferredRunway.runwayIdentifier;
            }

            preferredRunway = sortedRunways.Find(aRunway => aRunway.hasAnyProcedure);
            if (preferredRunway != null) {
                return preferredRunway.runwayIdentifier;
            }

            if (sortedRunways.First() != null) {
                return sortedRunways.First().runwayIdentifier;
            }

            return validRunways.First().runwayIdentifier;
        }

        EventLogger.Log("[AirportOps] " + icaoId + " arrival runway - rule 5 match - runway length match " + lengthMatched.ToString(), aircraft.IsPlayer);
        // A player with a simbrief runway gets it even though it is not among the active arrival
        // runways.
        if (!string.IsNullOrEmpty(simbriefRunway) && aircraft.IsPlayer) {
            return simbriefRunway;
        }

        validRunways = runways.FindAll(aRunway => aRunway.isActiveArrival || aRunway.isActiveDeparture);
        if (validRunways.Count > 0) {
            return validRunways.First().runwayIdentifier;
        }

        EventLogger.Log("[AirportOps] " + icaoId + " arrival runway - rule 7 match - runway length match " + lengthMatched.ToString(), aircraft.IsPlayer);
        return runways.First().runwayIdentifier;
    }

    /// <summary>
    /// Splits the wind into along-runway and cross parts against the runway's reciprocal bearing:
    /// runway 270 with wind 270 at 10 gives a relative angle of 180, a tail part of -10, so
    /// Headwind with head 10 and cross 0. Zero wind always yields Headwind with zero parts.
    /// </summary>
    private RunwayWindStatusData GetRunwayStatus(RunwayDetails aRunway, int windSpeed, int windDirection) {
        if (windSpeed == 0) {
            return new RunwayWindStatusData { windStatus = RunwayWindStatus.Headwind, headSpeed = 0f, crossSpeed = 0f };
        }

        double reciprocalBearing = (aRunway.magneticBearingDegrees - 180d + 360d) % 360d;
        double relativeWindAngle = (windDirection - reciprocalBearing + 360d) % 360d;
        int tailComponent = Convert.ToInt32(windSpeed * Math.Cos(MathUtilities.ConvertDegToRad(relativeWindAngle)));
        int crossComponent = Convert.ToInt32(windSpeed * Math.Sin(MathUtilities.ConvertDegToRad(relativeWindAngle)));
        RunwayWindStatus status;
        // A wind exactly across the runway rounds its along-runway part to 0 and, because this
        // test is >= 0, is classed as Tailwind.
        if (tailComponent >= 0) {
            status = RunwayWindStatus.Tailwind;
        } else if (Math.Abs(tailComponent) >= Math.Abs(crossComponent)) {
            status = RunwayWindStatus.Headwind;
        } else if (Math.Abs(crossComponent) < 17) {
            status = RunwayWindStatus.LowCrosswind;
        } else {
            status = RunwayWindStatus.Crosswind;
        }

        // headSpeed is the negated tail part, so a headwind is positive; crossSpeed keeps only the
        // size.
        return new RunwayWindStatusData { windStatus = status, headSpeed = -1 * tailComponent, crossSpeed = Math.Abs(crossComponent) };
    }

    /// <summary>
    /// Counts comms of one type in the live list; PruneDuplicateFrequencies uses the count to
    /// decide which duplicate survives.
    /// </summary>
    private int ReturnCommsOfFreqType(Frequency frequency) {
        int count = 0;
        foreach (CommDetails comm in comms) {
            if (comm.frequency == frequency) {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Removes only the last entry matching both type and value, then recomputes the has-flags.
    /// </summary>
    private void RemoveComm(CommDetails comm) {
        for (int i = comms.Count - 1; i >= 0; i--) {
            if (comm.frequency == comms[i].frequency && comm.commValue == comms[i].commValue) {
                comms.RemoveAt(i);
                DefineHasComms();
                return;
            }
        }
    }

    /// <summary>
    /// Frees only the first gate whose internal name-number key matches.
    /// </summary>
    public void MarkGateAvailable(GateDetails aGate) {
        for (int i = 0; i < gates.Count; i++) {
            if (gates[i].GateNameNumberInternal == aGate.GateNameNumberInternal) {
                gates[i].ClearParkedAircraft();
                return;
            }
        }
    }

    /// <summary>
    /// Area code is the first two characters, uppercased; ICAO prefixes K, PH, PA, PG, TJ and TI
    /// choose FAA phraseology, and a Z prefix selects metric altitudes. An icaoId shorter than two
    /// characters makes Substring throw.
    /// </summary>
    public void SetAreaCodeAndRegion() {
        areaCode = icaoId.Substring(0, 2).ToUpper();
        region = areaCode.StartsWith("K") || areaCode.StartsWith("PH") || areaCode.StartsWith("PA") || areaCode.StartsWith("PG") || areaCode.StartsWith("TJ") || areaCode.StartsWith("TI")
            ? Phraseology.FAA
            : Phraseology.ICAO;
        usesMetricAltitude = areaCode.StartsWith("Z");
        ApplyRegionVfrDefaults();
    }

    /// <summary>
    /// Fills the VFR squawk block only while it still holds the 7000/7000 marker: FAA regions get
    /// 1200, areas starting with Y get 3000, and every other area uses the VfrSquawkLookup block
    /// for the ICAO code.
    /// </summary>
    private void ApplyRegionVfrDefaults() {
        if (vfrSquawkBlockMin != 7000 || vfrSquawkBlockMax != 7000) {
            return;
        }

        if (region == Phraseology.FAA) {
            vfrSquawkBlockMin = 1200;
            vfrSquawkBlockMax = 1200;
            return;
        }

        if (areaCode.StartsWith("Y")) {
            vfrSquawkBlockMin = 3000;
            vfrSquawkBlockMax = 3000;
            return;
        }

        VfrSquawkLookup.SquawkBlock squawkBlock = VfrSquawkLookup.GetBlock(icaoId);
        vfrSquawkBlockMin = squawkBlock.min;
        vfrSquawkBlockMax = squawkBlock.max;
    }

    /// <summary>
    /// Chooses ATIS notices once per airport and then reuses them, and rebuilds the ATIS and the
    /// formatted METAR from the current METAR, information index and time.
    /// </summary>
    public void GenerateAtis(CommonData commonData) {
        string airportId = icaoId;
        List<int> notices;
        if (AtisNoticesCached.ContainsKey(airportId)) {
            notices = AtisNoticesCached[airportId];
        } else {
            notices = new List<int>();
            List<int> availableNotices = new List<int> { 1, 2, 3, 4, 5, 6 };
            // Random.Range with int bounds excludes the maximum, so this is 0 or 1 and at most one
            // notice is chosen from 1 to 6.
            int noticeCount = UnityEngine.Random.Range(0, 2);
            for (int i = 0; i < noticeCount; i++) {
                int pick = UnityEngine.Random.Range(0, availableNotices.Count);
                notices.Add(availableNotices[pick]);
                availableNotices.RemoveAt(pick);
            }

            AtisNoticesCached.Add(airportId, notices);
        }

        (AirportATIS, LLMFormattedMetar) parsed = StringUtilities.ParseMetarToAtis(metar, atisInformationIndex, atisInformationTime, notices, this, commonData.PhoneticAlphabet, commonData);
        atis = parsed.Item1;
        llmMetarData = parsed.Item2;
    }

    public void GenerateStaticAircraft() {
        // Request text in the form ICAO:airline:GA, e.g. "{icao}:12:4" for 12 airline and 4 GA
        // parking spots.
        string request = $"{icaoId}:{AirlineParkingCount}:{GAParkingCount}";
        airportInstance.OnRequestStaticAIAircraft.Invoke(request);
    }

    public void GenerateGroundAircraft() {
        airportInstance.OnRequestGroundAIAircraft.Invoke(icaoId);
    }

    /// <summary>
    /// Wind classification for one runway: headSpeed is positive for headwind and negative for
    /// tailwind, and crossSpeed is the crosswind's size.
    /// </summary>
    public struct RunwayWindStatusData {
        public RunwayWindStatus windStatus;
        public float headSpeed;
        public float crossSpeed;

        public override string ToString() {
            return $"{windStatus} - head: {headSpeed}, cross: {crossSpeed}";
        }
    }

    /// <summary>
    /// A class rather than a struct, so values written by the cost coroutine reach the caller that
    /// holds the same object; the defaults mark the runway as unusable.
    /// </summary>
    public class RunwayCostResult {
        public float Cost = float.MaxValue;
        public Vector3 EntryPoint = Vector3.zero;
    }

    /// <summary>
    /// Undefined is returned for an unknown runway and also serves as the 'no override' value of
    /// the debug forced approach type.
    /// </summary>
    public enum ApproachType {
        Undefined = 0,
        Procedure = 1,
        Visual = 2,
    }

    /// <summary>
    /// Compared only for equality in this class; the numeric values are not used as a ranking.
    /// </summary>
    public enum RunwayWindStatus {
        Headwind = 0,
        Crosswind = 1,
        Tailwind = 2,
        LowCrosswind = 3,
    }
}
