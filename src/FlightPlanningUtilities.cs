/*
 * Builds and maintains aircraft flight plans. It sets and repairs planned altitudes across the
 * SID, route, STAR, approach and go-around segments, and it creates vector waypoints that join
 * those segments: departure vectors, cruise tracking points, visual and ILS joins, and go-around
 * legs. It also prunes fixes that sit close to airports, and moves an aircraft's active
 * WaypointPath from one segment to the next. The regeneration methods work on a plan from
 * FlightPlan.CopyProceduresFromFlightPlan and run prune, approach generation,
 * ConnectDestAirportToLastFixInRoute, ValidateApproachWaypoints and the altitude and flag passes
 * in a fixed order. They copy selected fields back to the aircraft's plan only after every early
 * return has been passed. Instance methods read the serialized commonData, static helpers take
 * CommonData as an argument, and SetFlightPhase reaches instance methods through Singleton main.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using System.Text;

/// <summary>
/// A singleton component. Static members can be called without an instance, while instance methods
/// depend on the commonData assigned in the inspector. SetFlightPhase relies on
/// Singleton&lt;FlightPlanningUtilities&gt;.main being set when it calls the departure and altitude
/// methods.
/// </summary>
public class FlightPlanningUtilities : Singleton<FlightPlanningUtilities>
{
    /// <summary>
    /// Shared game data that instance methods read for PlayerData transforms, airport lookups, the
    /// OnReturnVectorPath callback and the lock flags. Static methods receive a CommonData argument
    /// instead of using this field.
    /// </summary>
    [SerializeField]
    private CommonData commonData;

    [SerializeField]
    private ErrorEvent onDisplayError;

    /// <summary>
    /// Squawk codes already issued by ReturnSquawkCode. The list is static, so every aircraft
    /// shares it, and this class never removes entries, so a code stays taken once it is given out.
    /// The fixed code 1000 is returned without being added here.
    /// </summary>
    private static List<string> usedSquawkCodes = new List<string>();
    /// <summary>
    /// Two-letter ICAO prefixes. A flight whose departure and destination both start with one of
    /// these, with ICAO phraseology at both ends, gets squawk 1000 instead of a random code.
    /// </summary>
    private static readonly List<string> icaoThousandCodes = new List<string> { "EH", "EB", "EL", "ED", "ET", "EP", "LS", "LF", "LI", "LJ", "LO", "LH", "LK" };

    #region Constant Parameters

    /// <summary>
    /// Height above field elevation given to the first departure vector and used as the SID start
    /// altitude in CalculateSidAltitudes. For example, a 430 ft field gives 1930 ft.
    /// </summary>
    private const float TakeoffExtraPointAltFeet = 1500f;
    /// <summary>
    /// Distance past the departure runway end, along its magnetic bearing, of the reference point
    /// that CalculateSidAltitudes passes to the climb calculation when the runway is known.
    /// </summary>
    private const float TakeoffExtraPointDistNm = 0.85f;

    #endregion

    #region Methods

    /// <summary>
    /// Returns "1000" without recording it when both ends use ICAO phraseology and both ICAO codes
    /// start with a listed prefix. Otherwise it draws random codes until one is not 0000, not 1234
    /// and not already used, records that code and returns it. In the ICAO case both strings need
    /// at least two characters, because Substring(0, 2) throws on shorter ones.
    /// </summary>
    public static string ReturnSquawkCode(string departIcao, string destIcao, Phraseology departPhraseology, Phraseology destPhraseology)
    {
        if (departPhraseology == Phraseology.ICAO && destPhraseology == Phraseology.ICAO)
        {
            string departString = departIcao.Substring(0, 2);
            string destString = destIcao.Substring(0, 2);
            if (icaoThousandCodes.Contains(departString) && icaoThousandCodes.Contains(destString))
                return "1000";
        }

        string squawkFinal = "0000";
        // The loop starts from the rejected value 0000, so at least one draw always happens before
        // a code can be returned.
        while (squawkFinal == "0000" || squawkFinal == "1234" || usedSquawkCodes.Contains(squawkFinal))
        {
            int[] range1 = new int[] { 1, 2, 3, 4, 5, 6, 7 };
            int[] range2 = new int[] { 0, 1, 2, 3, 4, 5, 6, 7 };
            int[] range3 = new int[] { 1, 2, 3, 4, 5, 6, 7 };
            int[] range4 = new int[] { 1, 2, 3, 4, 5, 6, 7 };

            // Random.Range with int bounds excludes the upper bound, so each call returns an index
            // into its array, and that index itself becomes the digit. The first, third and fourth
            // digits therefore fall in 0–6 and the second in 0–7. Indices 3, 0, 5 and 2 give
            // "3052".
            int value1 = UnityEngine.Random.Range(0, range1.Length);
            int value2 = UnityEngine.Random.Range(0, range2.Length);
            int value3 = UnityEngine.Random.Range(0, range3.Length);
            int value4 = UnityEngine.Random.Range(0, range4.Length);

            squawkFinal = $"{value1}{value2}{value3}{value4}";
        }

        // Recording the code here is what stops later calls from giving the same code to another
        // aircraft.
        usedSquawkCodes.Add(squawkFinal);

        return squawkFinal;
    }

    /// <summary>
    /// Returns a new list and leaves the input unchanged. A waypoint is kept only if no waypoint
    /// already kept has the same nameId, so the first occurrence wins. It must also have neither
    /// latitude nor longitude exactly -1 or 0. For example, A, B at latitude 0, then A again gives
    /// just the first A.
    /// </summary>
    public static List<Waypoint> RemoveBadWaypoints(List<Waypoint> inputList)
    {
        List<Waypoint> tempList = new List<Waypoint>();
        foreach (Waypoint aWaypoint in inputList)
        {
            // The duplicate test scans the kept list for every input waypoint, so the cost grows
            // with the square of the list length.
            if (tempList.Any(c => c.nameId == aWaypoint.nameId) == false)
            {
                // The non-short-circuit & compares both coordinates every time. A waypoint with
                // either value equal to -1 here, or equal to 0 in the inner test, is dropped.
                if (aWaypoint.worldPos.worldCoord.longitude != -1 & aWaypoint.worldPos.worldCoord.latitude != -1)
                {
                    if (aWaypoint.worldPos.worldCoord.longitude != 0 & aWaypoint.worldPos.worldCoord.latitude != 0)
                    {
                        tempList.Add(aWaypoint);
                    }
                }
            }
        }
        return tempList;
    }

    /// <summary>
    /// Converts the approach transition from SimBrief format (e.g. I02R, R35L, V419) 
    /// into a TextSpeakPhrase with proper display text and speech pronunciation.
    /// Checks the waypoint type first and falls back to pattern-based detection.
    /// </summary>
    public static TextSpeakPhrase ResolveApproachTransitionSpeech(
        FlightPlan plan,
        CommonData commonData,
        WorldCoordinate airportCoord = default)
    {
        // A missing plan or an empty transition string returns the default TextSpeakPhrase without
        // looking at the approach.
        if (plan == null || string.IsNullOrEmpty(plan.plannedApproachX))
            return default;

        string raw = plan.plannedApproachX;

        // Find the first procedure waypoint in the approach
        Waypoint matchedWaypoint = new();
        // hasWaypointMatch is needed because matchedWaypoint stays a default Waypoint until a
        // procedure waypoint is found, and its fields mean nothing before that.
        bool hasWaypointMatch = false;
        // Only the first procedure waypoint of the approach is examined. With no assigned
        // approach, the null-conditional leaves approachWpts null and the decision rests on the
        // text pattern alone.
        var approachWpts = plan.assignedApproach?.Waypoints;

        if (approachWpts != null)
        {
            for (int i = 0; i < approachWpts.Count; i++)
            {
                if (approachWpts[i].isProcedure)
                {
                    matchedWaypoint = approachWpts[i];
                    hasWaypointMatch = true;
                    break;
                }
            }
        }

        // Check if there are both letters and digits (e.g. I02R, R35L, V419)
        bool hasLetter = false, hasDigit = false;
        // Characters that are neither letters nor digits, such as spaces or dashes, set neither
        // flag.
        for (int i = 0; i < raw.Length; i++)
        {
            if (char.IsLetter(raw[i])) hasLetter = true;
            else if (char.IsDigit(raw[i])) hasDigit = true;
        }

        // Mixed letters/digits or a waypoint with fixType "V" are spelled out
        if ((hasLetter && hasDigit) || (hasWaypointMatch && matchedWaypoint.fixType == "V"))
            return new TextSpeakPhrase(raw, SpellPhoneticWithDigits(raw));

        // VOR transition via Waypoint.isVor
        if (hasWaypointMatch && matchedWaypoint.isVor)
        {
            // The custom pronunciation is used only when it differs from the raw text, ignoring
            // case. An unchanged result falls through to phonetic spelling of the identifier.
            string pron = commonData.CustomUserDataAsset
                .ConvertWaypointPronunciation(raw, matchedWaypoint.worldPos.worldCoord, false);

            if (!string.Equals(pron, raw, StringComparison.OrdinalIgnoreCase))
                return new TextSpeakPhrase(raw, pron);

            return new TextSpeakPhrase(raw, SpellPhoneticWithDigits(raw));
        }

        // Last case, all else, this is a procedure transition or a named fix, so use the procedure pronunciation
        string resolved = commonData.CustomUserDataAsset
            .ConvertProcedurePronunciation(raw, commonData);

        // The display text stays the raw transition, and only the spoken part comes from the
        // procedure pronunciation.
        return new TextSpeakPhrase(raw, resolved);
    }

    /// <summary> Spells each letter phonetically and each digit as a spoken number.</summary>
    private static string SpellPhoneticWithDigits(string input)
    {
        // Produces space-separated words. "R35L" becomes the phonetic word for R, the spoken forms
        // of 3 and 5, then the phonetic word for L.
        var sb = new StringBuilder();

        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            // skip anything that's not a letter or digit
            if (!char.IsLetterOrDigit(c)) continue;

            // The separator is added only before a kept character and only once text exists, so
            // skipped punctuation never leaves double or leading spaces.
            if (sb.Length > 0) sb.Append(' ');

            if (char.IsDigit(c))
                sb.Append(StringUtilities.ToSpokenNumber(c));
            else
                sb.Append(StringUtilities.ConvertToPhonetic(c));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns true when the approach has an IF, or after promoting its first IAF to IF. It returns
    /// false only when it finds neither and some approach waypoint is marked isInFlightPlan. An
    /// approach with no IF, no IAF and no flight-plan waypoint passes, and so does an empty one.
    /// The promotion changes plan.assignedApproach, so calling this on a plan edits it.
    /// </summary>
    public bool ValidateApproachWaypoints(FlightPlan plan)
    {
        // Check if there's at least one valid approach fix connected to the STAR/ROUTE/SID
        bool foundConnectedFix = false;
        bool foundActualIF = false;

        foreach (Waypoint waypoint in plan.assignedApproach.Waypoints)
        {
            // When an IF is found the loop stops early. foundConnectedFix is then incomplete, but
            // it is not used on that path.
            if (waypoint.isInFlightPlan) foundConnectedFix = true;
            if (waypoint.isIF)
            {
                foundActualIF = true;
                break;
            }
        }

        // If we have an IF, we're done
        if (foundActualIF) return true;

        // Promote first IAF if found
        for (int i = 0; i < plan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint waypoint = plan.assignedApproach.Waypoints[i];
            // Only the first IAF is promoted. Later IAFs keep their flags, and the remaining
            // waypoints are not examined.
            if (waypoint.isIAF)
            {
                waypoint.isIF = true;
                plan.assignedApproach.Waypoints[i] = waypoint;

                return true;
            }
        }

        // If there's a valid fix but no IAF/IF, that's a problem
        if (foundConnectedFix) return false;

        return true;
    }

    /// <summary>
    /// Every runway waypoint in the approach, not just the last one, gets the airport elevation as
    /// its planned altitude. Non-runway waypoints keep their values.
    /// </summary>
    public void SetAltitudeOnArrivalRunway(Airport airport, FlightPlan flightPlan)
    {
        for (int i = 0; i < flightPlan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint waypoint = flightPlan.assignedApproach.Waypoints[i];
            if (waypoint.isRunway)
            {
                waypoint.plannedAlt = airport.elevationFeet;
                flightPlan.assignedApproach.Waypoints[i] = waypoint;
            }
        }
    }

    /// <summary>
    /// Makes the joint fix between two segments carry the procedure's altitude restriction type and
    /// limits. The STAR-to-route copy runs whenever both segments exist and the names match. The
    /// SID-to-route copy runs only when the route is a single fix. For the player, a positive STAR
    /// start altitude also reruns the route altitude calculation and calls InvalidateCompletePath.
    /// </summary>
    public void TryCopyAltsFromStartToEndFixes(FlightPlan flightPlan, bool isPlayer)
    {
        // Copy altitude constraints from STAR start to ROUTE end
        if (flightPlan.planHasStar && flightPlan.planHasRoute)
        {
            Waypoint endOfStarWaypoint = flightPlan.assignedStar.ReturnFirstWaypointInProcedure();
            Waypoint endOfRouteWaypoint = flightPlan.route.ReturnLastWaypointInPath();

            // The match is by nameId only, so two fixes with the same identifier but different
            // positions still count as the same joint fix.
            if (endOfStarWaypoint.nameId == endOfRouteWaypoint.nameId) // Overrides the altitude constraints of the route end waypoint if it's the same as the STAR start waypoint
            {
                endOfRouteWaypoint.altitudeRestrictionType = endOfStarWaypoint.altitudeRestrictionType;
                endOfRouteWaypoint.altRestrictionUpper = endOfStarWaypoint.altRestrictionUpper;
                endOfRouteWaypoint.altRestrictionLower = endOfStarWaypoint.altRestrictionLower;
                flightPlan.route.Waypoints[^1] = endOfRouteWaypoint;
            }

            if (isPlayer && endOfStarWaypoint.plannedAlt > 0)
            {
                // This runs only for the player. Other aircraft keep the route altitudes set by
                // earlier passes such as TrySetAltsAcrossAllFlightSegments.
                flightPlan.route.CalculateAltitudesOnPath(endOfStarWaypoint.plannedAlt, int.Parse(flightPlan.planCruiseLevelFeet), -1, false);
                flightPlan.InvalidateCompletePath();
            }
        }

        // Copy altitude constraints from SID end to ROUTE start (but only if the ROUTE is a single fix)
        if (flightPlan.planHasSid && flightPlan.planHasRoute && flightPlan.route.Waypoints.Count == 1)
        {
            Waypoint endOfSidWaypoint = flightPlan.assignedSid.ReturnLastWaypointInProcedure();
            Waypoint startOfRouteWaypoint = flightPlan.route.ReturnFirstWaypointInPath(false);

            // This joint can only hold when the lone route fix is also where the SID ends, which
            // the check above already limited to single-fix routes.
            if (endOfSidWaypoint.nameId == startOfRouteWaypoint.nameId) // Overrides the altitude constraints of the route start waypoint if it's the same as the SID end waypoint
            {
                startOfRouteWaypoint.altitudeRestrictionType = endOfSidWaypoint.altitudeRestrictionType;
                startOfRouteWaypoint.altRestrictionUpper = endOfSidWaypoint.altRestrictionUpper;
                startOfRouteWaypoint.altRestrictionLower = endOfSidWaypoint.altRestrictionLower;
                flightPlan.route.Waypoints[0] = startOfRouteWaypoint;
            }
        }
    }

    /// <summary>
    /// Needs a non-empty approach, because the STAR calculation and the fallback route calculation
    /// start from the approach's first waypoint altitude. Afterwards the cruise level is raised to
    /// the highest planned altitude in the approach or STAR, capped by planMaxCeilingFeet when that
    /// is positive. Cruise 10000, highest 12000 and ceiling 11000 give 11000. With no ceiling, the
    /// result is 12000. The cruise level is only ever raised here.
    /// </summary>
    public void TrySetAltsAcrossAllFlightSegments(FlightPlan flightPlan, bool isPlayer)
    {
        if (flightPlan.assignedApproach.Waypoints.Count == 0) return;

        // int.Parse throws if planCruiseLevelFeet is not a plain integer string. Every
        // cruise-level parse in this class has the same requirement.
        int cruiseLevel = int.Parse(flightPlan.planCruiseLevelFeet);

        // STAR
        if (flightPlan.planHasStar)
        {
            // STAR altitudes are computed with the first approach waypoint's planned altitude as
            // the starting value, so approach altitudes must already be in place.
            flightPlan.assignedStar.Path.CalculateAltitudesOnPath(flightPlan.assignedApproach.ReturnFirstWaypointInPath(false).plannedAlt, cruiseLevel, -1, false);
        }

        // ROUTE
        if (flightPlan.planHasRoute)
        {
            // A lone route fix with no SID simply takes the cruise level. With a SID, or with more
            // fixes, the route is computed from the altitude of the fix that follows it: the
            // STAR's first procedure fix, or else the approach's first waypoint.
            if (flightPlan.route.Waypoints.Count() == 1 && !flightPlan.planHasSid)
            {
                Waypoint t = flightPlan.route.Waypoints.FirstOrDefault();
                t.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet);
                flightPlan.route.Waypoints[0] = t;
            }
            else
            {
                Waypoint lastProcedureWaypoint = flightPlan.planHasStar ? flightPlan.assignedStar.ReturnFirstWaypointInProcedure() : flightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
                int initialAlt = lastProcedureWaypoint.plannedAlt;
                flightPlan.route.CalculateAltitudesOnPath(initialAlt, cruiseLevel, -1, false);
            }
        }

        // Cruise level may need to be adjusted if any STARs/Approaches/Routes have a higher altitude
        int highestAlt = Math.Max(flightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, false), flightPlan.assignedStar.Path.ReturnHighestPlannedAltInPath(0, false));
        if (highestAlt > int.Parse(flightPlan.planCruiseLevelFeet))
        {
            if (flightPlan.planMaxCeilingFeet > 0)
                flightPlan.planCruiseLevelFeet = Math.Min(highestAlt, flightPlan.planMaxCeilingFeet).ToString();
            else
                flightPlan.planCruiseLevelFeet = highestAlt.ToString();
        }

        flightPlan.InvalidateCompletePath();
    }

    /// <summary>
    /// Appends the traffic-tracking cruise waypoints TOC, MID and TOD to the end of the route, plus
    /// EXT when there is no STAR, and marks the plan as having a route. It returns at once if a
    /// TOC, TOD or MID already exists, so repeated calls do not stack them.
    /// AdjustTODWaypointRouteWaypoints is the second step, which later moves TOD to a computed
    /// position.
    /// </summary>
    public void CreateTrafficRouteWaypoints(FlightPlan flightPlan, WorldCoordinate defaultClimb, WorldCoordinate defaultDescend, Airport desinationAirport) //GENERATE TOC 1/2
    {
        if (flightPlan.route.Waypoints.Exists(aWaypoint => aWaypoint.nameId == "TOC" || aWaypoint.nameId == "TOD" || aWaypoint.nameId == "MID")) return; // Proceed if not found

        // invalidWaypoint marks a missing SID or STAR. The Equals checks below then switch to the
        // caller's default climb or descent coordinate.
        Waypoint lastPlanSid = Waypoint.invalidWaypoint, lastPlanStar = Waypoint.invalidWaypoint;

        if (flightPlan.planHasSid)
            lastPlanSid = flightPlan.assignedSid.ReturnLastWaypointInProcedure();

        if (flightPlan.planHasStar)
            lastPlanStar = flightPlan.assignedStar.Path.ReturnFirstWaypointInPath(false);

        WorldCoordinate endSidCoord = lastPlanSid.Equals(Waypoint.invalidWaypoint) ? defaultClimb : lastPlanSid.worldPos.worldCoord;
        WorldCoordinate beginStarCoord = lastPlanStar.Equals(Waypoint.invalidWaypoint) ? defaultDescend : lastPlanStar.worldPos.worldCoord;

        // Get bearing and opposite
        float bearingToStar = TransformUtilities.WorldCoordBearingBetween(endSidCoord, beginStarCoord);
        // The reverse bearing points from the STAR start back toward the SID end. For example, 70°
        // becomes 250° and 300° becomes 120°.
        float oppositeBearing = (bearingToStar + 180f) % 360f;

        // Distance between SID and STAR (km)
        double distNm = TransformUtilities.WorldCoordDistanceKilometers(endSidCoord, beginStarCoord);

        // Projection distance
        float asMs = 250000f; //meters

        //Adjustment
        asMs = distNm < 500 ? 100000f : asMs;
        // distNm holds kilometres from WorldCoordDistanceKilometers, so the steps compare
        // kilometres. An 800 km leg projects 250 km, 350 km projects 100 km and 150 km projects 20
        // km. The second test overrides the first for the shortest legs.
        asMs = distNm < 200 ? 20000f : asMs;

        // TOC / TOD positions
        WorldCoordinate tocCoord = TransformUtilities.WorldCoordProjectionByBearingMeters(endSidCoord, bearingToStar, asMs);
        // TOC lies asMs from the SID end toward the STAR, and TOD lies asMs from the STAR start
        // back toward the SID. On a 150 km leg each sits 20 km in from its end.
        WorldCoordinate todCoord = TransformUtilities.WorldCoordProjectionByBearingMeters(beginStarCoord, oppositeBearing, asMs);

        // TOC is the projected point only when there is a SID; without one it sits on defaultClimb
        // itself. TOD likewise sits on defaultDescend when there is no STAR.
        WorldPosition wpToc = flightPlan.planHasSid
            ? new WorldPosition(tocCoord, commonData.PlayerData)
            : new WorldPosition(defaultClimb, commonData.PlayerData);

        WorldPosition wpTod = flightPlan.planHasStar
            ? new WorldPosition(todCoord, commonData.PlayerData)
            : new WorldPosition(defaultDescend, commonData.PlayerData);

        // Middle traffic waypoint
        WorldPosition wpMiddle = new WorldPosition(
            TransformUtilities.LerpWorldCoords(wpToc.worldCoord, wpTod.worldCoord, 0.5f),
            commonData.PlayerData);

        // --- TOC
        Waypoint waypointToc = new Waypoint(wpToc, true);
        waypointToc.isInFlightPlan = true;
        waypointToc.isRoute = true;
        // All cruise tracking points take the parsed cruise level after RoundToNearestThousand, so
        // they share one altitude.
        waypointToc.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        waypointToc.SetName("TOC", "Top of Climb", commonData);
        waypointToc.isTrafficTrackingWaypoint = true;
        // Add appends, so these points follow whatever the route already holds, in the order TOC,
        // MID, TOD and then EXT.
        flightPlan.route.Waypoints.Add(waypointToc);

        // --- MIDDLE
        Waypoint waypointMiddle = new Waypoint(wpMiddle, true);
        waypointMiddle.isInFlightPlan = true;
        waypointMiddle.isRoute = true;
        waypointMiddle.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        waypointMiddle.SetName("MID", "Mid Traffic Cruise", commonData);
        waypointMiddle.isTrafficTrackingWaypoint = true;
        flightPlan.route.Waypoints.Add(waypointMiddle);

        // --- TOD
        Waypoint waypointTod = new Waypoint(wpTod, true);
        waypointTod.isInFlightPlan = true;
        waypointTod.isRoute = true;
        waypointTod.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        waypointTod.SetName("TOD", "Top of Descent", commonData);
        waypointTod.isTrafficTrackingWaypoint = true;
        flightPlan.route.Waypoints.Add(waypointTod);

        // If no STAR, add extension waypoint
        if (!flightPlan.planHasStar)
        {
            // EXT comes from ReturnPositionOffsetFromPointByRadius, using the destination
            // position, the TOD position and a 5 nm radius. It is appended after TOD.
            WorldPosition destinationCoord = new WorldPosition(desinationAirport.WorldCoord, commonData.PlayerData);

            Vector3 extensionPos = TransformUtilities.ReturnPositionOffsetFromPointByRadius(destinationCoord.Position, wpTod.Position, 5 * Constants.NmToMeters);

            Waypoint waypointExtension = new Waypoint(new WorldPosition(extensionPos, commonData.PlayerData), true);
            waypointExtension.isInFlightPlan = true;
            waypointExtension.isRoute = true;
            waypointExtension.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
            waypointExtension.SetName("EXT", "Extension for Traffic", commonData);
            waypointExtension.isTrafficTrackingWaypoint = true;
            flightPlan.route.Waypoints.Add(waypointExtension);
        }

        // Set even if the route was empty before, because it now holds at least three waypoints.
        flightPlan.planHasRoute = true;
    }

    /// <summary>
    /// Moves the first waypoint named TOD to calculatedTOD and resets its altitude from the current
    /// cruise level. It does nothing if no TOD exists, so it only has an effect after
    /// CreateTrafficRouteWaypoints.
    /// </summary>
    public void AdjustTODWaypointRouteWaypoints(FlightPlan flightPlan, WorldPosition calculatedTOD) // 2/2
    {
        if (!flightPlan.route.Waypoints.Exists(aWaypoint => aWaypoint.nameId == "TOD")) return; // Proceed if found

        int todIndex = flightPlan.route.Waypoints.FindIndex(aWaypoint => aWaypoint.nameId == "TOD");
        Waypoint waypointTod = flightPlan.route.Waypoints[todIndex];
        waypointTod.worldPos = calculatedTOD;
        waypointTod.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();
        flightPlan.route.Waypoints[todIndex] = waypointTod;
    }

    /// <summary>
    /// Works out the SID climb. The start altitude is field elevation plus 1500 ft. The ceiling is
    /// the planned altitude of the fix after the SID: the route's first fix, else the STAR's first
    /// fix, else the cruise level. CalculateClimbAltitudesOnPath then fills the SID path. Nothing
    /// happens without a SID or with an empty SID path.
    /// </summary>
    public void CalculateSidAltitudes(FlightPlan flightPlan, Airport departureAirport, AircraftPerformance.AircraftPerformanceData performanceData)
    {
        if (!flightPlan.planHasSid) return;

        if (flightPlan.assignedSid.Path.Waypoints.Count == 0) return;

        // Local variables
        WorldCoordinate departureRunwayCoord = departureAirport.WorldCoord;

        // Resolve best initial altitude
        int startAlt = departureAirport.elevationFeet + (int)TakeoffExtraPointAltFeet;

        // With a known departure runway, the reference point is 0.85 nm beyond the runway end
        // along its magnetic bearing. Otherwise it stays the airport coordinate.
        if (!string.IsNullOrEmpty(flightPlan.planDepartRunway) &&
            departureAirport.runwaysById.TryGetValue(flightPlan.planDepartRunway, out RunwayDetails runwayDetails))
        {
            // is there a valid depature runway?
            WorldCoordinate threshold = runwayDetails.ReturnEndCoord();
            // At the 1852 m per nm given elsewhere in this class, 0.85 nm is about 1574 m.
            float meters = TakeoffExtraPointDistNm * Constants.NmToMeters;
            departureRunwayCoord = TransformUtilities.WorldCoordProjectionByBearingMeters(threshold, (float)runwayDetails.magneticBearingDegrees, meters);
        }

        int maxAlt;

        if (flightPlan.planHasRoute && flightPlan.route.Waypoints.Count > 0)
        {
            maxAlt = flightPlan.route.ReturnFirstWaypointInPath(false).plannedAlt;
        }
        else if (flightPlan.planHasStar && flightPlan.assignedStar.Path.Waypoints.Count > 0)
        {
            maxAlt = flightPlan.assignedStar.ReturnFirstWaypointInProcedure().plannedAlt;
        }
        else
        {
            maxAlt = int.Parse(flightPlan.planCruiseLevelFeet);
        }

        // Safety clamp
        if (maxAlt <= startAlt)
            maxAlt = int.Parse(flightPlan.planCruiseLevelFeet);

        // When the next fix is not above the start altitude, the cruise level is used instead. For
        // example, elevation 500 gives a start of 2000, and a route fix planned at 1800 is
        // replaced by the cruise level.
        flightPlan.assignedSid.Path.CalculateClimbAltitudesOnPath(startAlt, maxAlt, performanceData, departureRunwayCoord);
    }

    /// <summary>
    /// Fills SID altitudes that are zero. First, if the last SID fix is exactly 0, it takes the
    /// first route fix's altitude, or else the cruise level. Then, walking backward from the
    /// second-to-last waypoint, each waypoint at 0 or below copies the one after it. [0, 0, 5000]
    /// becomes [5000, 5000, 5000]. [0, 3000, 0] with a route starting at 6000 becomes [3000, 3000,
    /// 6000].
    /// </summary>
    public void FixZeroAltsInSIDS(FlightPlan flightPlan)
    {
        if (!flightPlan.planHasSid) return;

        Waypoint lastSidFix = flightPlan.assignedSid.ReturnLastWaypointInProcedure();
        if (lastSidFix.plannedAlt == 0)
        {
            if (flightPlan.planHasRoute)
            {
                lastSidFix.plannedAlt = flightPlan.route.ReturnFirstWaypointInPath(false).plannedAlt;
                flightPlan.assignedSid.Path.Waypoints[^1] = lastSidFix;
            }
            else
            {
                lastSidFix.plannedAlt = int.Parse(flightPlan.planCruiseLevelFeet);
                flightPlan.assignedSid.Path.Waypoints[^1] = lastSidFix;
            }
        }

        // Backfill 0 alts at start
        for (int i = flightPlan.assignedSid.Path.Waypoints.Count - 2; i >= 0; i--)
        {
            // Walking backward lets a run of zeros inherit, in one pass, from the first positive
            // fix after it. A SID with a single waypoint skips this loop.
            Waypoint p = flightPlan.assignedSid.Path.Waypoints[i];
            if (p.plannedAlt <= 0)
            {
                p.plannedAlt = flightPlan.assignedSid.Path.Waypoints[i + 1].plannedAlt;
                flightPlan.assignedSid.Path.Waypoints[i] = p;
            }
        }
    }

    #endregion

    #region Updating Flight Paths

    /// <summary>
    /// Reloads the aircraft's active path from the current plan segment after that segment changed,
    /// keeping its progress. The segment is chosen by the current waypoint's flags in the order
    /// SID, route, STAR, approach. If none is set, nothing is reloaded, but the index restore still
    /// runs. Nothing happens when the path is missing or already complete.
    /// </summary>
    public void UpdateFlightPath(Aircraft aircraft)
    {
        if (aircraft.WaypointPath == null || aircraft.WaypointPath.PathComplete) return;

        // Preserve progress
        WaypointPath oldWaypointPath = aircraft.WaypointPath;
        Waypoint currentWaypoint = oldWaypointPath.CurrentWaypoint;
        int waypointIndex = oldWaypointPath.WaypointIndex;
        // The instance id is read before PopulatePath replaces the waypoints, so
        // RestoreWaypointIndex can look for the same waypoint in the new list, with the old index
        // passed alongside.
        Guid currentInstanceId = oldWaypointPath.ReturnWaypointAtIndex(waypointIndex).instanceId;

        // Rebuild the correct segment
        if (currentWaypoint.isSid)
        {
            oldWaypointPath.PopulatePath(aircraft.FlightPlan.assignedSid.Path.Waypoints, true);
        }
        else if (currentWaypoint.isRoute)
        {
            oldWaypointPath.PopulatePath(aircraft.FlightPlan.route.Waypoints, true);
        }
        else if (currentWaypoint.isStar)
        {
            oldWaypointPath.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints, true);
        }
        else if (currentWaypoint.isApproach)
        {
            oldWaypointPath.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
        }

        // Restore progress
        oldWaypointPath.RestoreWaypointIndex(currentInstanceId, waypointIndex);

        // Re-append whole plan to keep UI and tracking in sync
        aircraft.FlightPlan.ReturnCompletePath(true, false, true, true);
    }

    /// <summary>
    /// Moves the path onto the next segment and returns true, or returns false if there is nowhere
    /// to go. From a SID it tries route, STAR, then approach. From a route it tries STAR, then
    /// approach. From a STAR it tries the approach. A segment qualifies only with at least two
    /// waypoints, so a one-fix route is skipped. An approach waypoint as current always gives
    /// false.
    /// </summary>
    public bool AdvanceFlightPath(WaypointPath path, Aircraft aircraft, Airport destinationAirport, CommonData commonData)
    {
        Waypoint currentWaypoint = path.CurrentWaypoint;

        // If a SID waypoint finds no usable next segment, control falls through to the route and
        // STAR checks below. Those only match if the same waypoint also carries those flags.
        if (currentWaypoint.isSid)
        {
            if (aircraft.FlightPlan.planHasRoute && aircraft.FlightPlan.route.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.route.Waypoints, true);
                ProgressAircraftPath(aircraft, commonData);

                return true;
            }
            else if (aircraft.FlightPlan.planHasStar && aircraft.FlightPlan.assignedStar.Path.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints, true);
                ProgressAircraftPath(aircraft, commonData);

                return true;
            }
            else if (aircraft.FlightPlan.assignedApproach.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
                ProgressAircraftPath(aircraft, commonData);

                return true;
            }
        }

        if (currentWaypoint.isRoute)
        {
            if (aircraft.FlightPlan.planHasStar && aircraft.FlightPlan.assignedStar.Path.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints, true);
                ProgressAircraftPath(aircraft, commonData);

                return true;
            }
            else if (aircraft.FlightPlan.assignedApproach.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
                ProgressAircraftPath(aircraft, commonData);

                return true;
            }
        }

        if (currentWaypoint.isStar)
        {
            if (aircraft.FlightPlan.assignedApproach.HasAtLeastTwoWaypoints)
            {
                path.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
                // The approach is loaded and progressed before the check below, so the flags are
                // changed on the path the aircraft is already following.
                ProgressAircraftPath(aircraft, commonData);

                // no procedure approach here means this was direct to the airport
                if (!ReturnIsProcedureApproach(aircraft, destinationAirport) && !aircraft.FlightPlan.lastInFpIsFirstInApproach)
                {
                    // set the approach waypoints to not be in the FP, because they are vectors now
                    for (int i = 0; i < path.Waypoints.Count; i++)
                    {
                        Waypoint aWaypoint = path.Waypoints[i];
                        aWaypoint.isInFlightPlan = false;
                        path.Waypoints[i] = aWaypoint;
                    }
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the last flight-plan fix is also the approach's first fix. Otherwise it is true
    /// only when the airport is non-null and the aircraft reports a Procedure approach type for the
    /// destination runway. A null airport with no joint fix gives false.
    /// </summary>
    public bool ReturnIsProcedureApproach(Aircraft aircraft, Airport airport)
    {
        bool output = aircraft.FlightPlan.lastInFpIsFirstInApproach;
        if (!output) output = airport != null ? aircraft.ReturnApproachType(airport, aircraft.FlightPlan.planDestRunway) == Airport.ApproachType.Procedure : false;
        return output;
    }

    /// <summary>
    /// Passes the aircraft's scene position, its altitude and the shared player data to the path's
    /// ProgressPath.
    /// </summary>
    private void ProgressAircraftPath(Aircraft aircraft, CommonData commonData)
    {
        aircraft.WaypointPath.ProgressPath(aircraft, aircraft.WorldPosition.Position, aircraft.AircraftData.Altitude, commonData.PlayerData);
    }


    #endregion

    #region Departure Route Vectors

    /// <summary>
    /// Inserts departure vectors at the start of the route when there is no SID: a runway waypoint,
    /// the best departure vector past the runway end and an intermediate vector towards the first fix of the plan.
    /// </summary>
    /// <param name="flightPlan"></param>
    /// <param name="departureAirport"></param>
    public void TryBuildDepartureVectors(FlightPlan flightPlan, Airport departureAirport, CommonData commonData, bool extendedThreshold, AircraftPerformance.AircraftPerformanceData aircraftPerformanceData)
    {
        if (flightPlan.planHasSid) return; // Do not generate any of this if we have a SID

        bool isRouteArrival = flightPlan.planHasRoute;
        bool isStarArrival = flightPlan.planHasStar;
        bool isApprovalArrival = flightPlan.planHasApproach;

        Waypoint firstPlanWaypoint;
        // The first fix to aim for is the route's first fix when the route has waypoints, else the
        // STAR's first procedure fix, else the approach's first waypoint. A plan with none of
        // these logs a message and leaves the route unchanged.
        if (isRouteArrival && flightPlan.route.HasWaypoints)
        {
            firstPlanWaypoint = flightPlan.route.ReturnFirstWaypointInPath(false);
        }
        else if (isStarArrival)
        {
            firstPlanWaypoint = flightPlan.assignedStar.ReturnFirstWaypointInProcedure();
        }
        else if (isApprovalArrival)
        {
            firstPlanWaypoint = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
        }
        else
        {
            EventLogger.Log("Failed to generate departure waypoints because no ROUTE/STAR/APPROACH can be found!", false);
            return;
        }

        List<Waypoint> waypoints = new List<Waypoint>();
        string departureRunway = flightPlan.planDepartRunway;

        PlayerData playerData = commonData.PlayerData;
        // An unknown departure runway logs a message and returns before anything is added to the
        // route.
        if (!departureAirport.runwaysById.TryGetValue(departureRunway, out RunwayDetails runwayDetails))
        {
            {
                EventLogger.Log("Failed to generate departure waypoints because runway " + departureRunway + " not found!", false);
                return;
            }
        }

        Vector3 startPos = runwayDetails.ReturnStartPos(playerData, extendedThreshold);
        Vector3 endPos = runwayDetails.ReturnEndPos(playerData);
        Vector3 dirFromRunway = runwayDetails.ReturnRunwayDir(playerData);
        // The search for the first vector starts 1.5 nm past the runway end on the runway heading,
        // not at the threshold.
        Vector3 farTargetPos = endPos + (dirFromRunway * TransformUtilities.NauticalMilesToMeters(1.5f));
        int vectorCounter = 0;

        // Runway Waypoint

        WorldPosition runwayWorldPosition = new WorldPosition(startPos, commonData.PlayerData);

        // The runway waypoint is excluded from the AI traffic spline, gets field elevation as its
        // planned altitude, and is flagged as runway, departure vector and route.
        Waypoint runwayWaypoint = new Waypoint(runwayWorldPosition, false);
        runwayWaypoint.SetName("RunwayDepart", "RunwayDepart", commonData);
        runwayWaypoint.isRunway = true;
        runwayWaypoint.isDepartureVector = true;
        runwayWaypoint.isRoute = true;
        runwayWaypoint.excludeFromAITrafficSpline = true;
        // Ground elevation is stored so that CheckFlightPlanForAnyTerrainCollisions can compare
        // each planned altitude against it.
        runwayWaypoint.groundElevation = TerrainWrapper.GetElevation(runwayWorldPosition.worldCoord);
        runwayWaypoint.plannedAlt = departureAirport.elevationFeet;
        waypoints.Add(runwayWaypoint);

        // Best Vector

        WorldPosition newCoord = FindBestDepartureVector(farTargetPos, dirFromRunway, firstPlanWaypoint, playerData);

        // --- Vector 1 -- Starting from runway
        Waypoint waypointVector1 = new Waypoint(newCoord, false);
        // vectorCounter numbers the two departure vectors 1 and 2 in creation order.
        waypointVector1.SetVectorName("Departure", ++vectorCounter);
        waypointVector1.isDepartureVector = true;
        waypointVector1.isRoute = true;
        waypointVector1.groundElevation = TerrainWrapper.GetElevation(newCoord.worldCoord);
        waypointVector1.plannedAlt = departureAirport.elevationFeet + (int)TakeoffExtraPointAltFeet;
        waypoints.Add(waypointVector1);

        // --- Vector 2 --- Point at the FIX

        Vector3 firstPathPos = firstPlanWaypoint.worldPos.Position;

        float distMiles = TransformUtilities.WorldCoordDistanceMilesFloat(waypointVector1.worldPos.worldCoord, firstPlanWaypoint.worldPos.worldCoord);
        // Vector 2 sits part of the way from vector 1 to the first fix, at most 10 miles out and
        // at most a quarter of the leg. An 80-mile leg gives 10/80 = 0.125, so 10 miles. A 20-mile
        // leg gives 0.5, capped to 0.25, so 5 miles. A leg of 0.01 miles or less uses 0.25, which
        // avoids dividing by almost zero.
        float fraction = distMiles > 0.01f ? Mathf.Min(0.25f, 10f / distMiles) : 0.25f;

        WorldPosition worldPosInBetween = new WorldPosition(
                                        Vector3.Lerp(newCoord.Position, firstPathPos, fraction),
                                        commonData.PlayerData);

        Waypoint insertedWaypoint = new Waypoint(worldPosInBetween, false);

        float distMilesToFirstFix = TransformUtilities.WorldCoordDistanceMilesFloat(waypointVector1.worldPos.worldCoord, insertedWaypoint.worldPos.worldCoord);
        // The climb altitude assumes a climb from vector 1's planned altitude over the distance to
        // vector 2, using the aircraft performance data.
        int calculatedClimbAlt = (int)AltitudeUtilities.ReturnAltForClimbMiles(waypointVector1.plannedAlt, distMilesToFirstFix, aircraftPerformanceData);

        insertedWaypoint.SetVectorName("Departure", ++vectorCounter);
        insertedWaypoint.isDepartureVector = true;
        insertedWaypoint.isRoute = true;
        insertedWaypoint.groundElevation = TerrainWrapper.GetElevation(worldPosInBetween.worldCoord);
        // When the first fix carries isRoute, the climb is capped at that fix's planned altitude.
        // Otherwise vector 2 takes the parsed cruise level.
        insertedWaypoint.plannedAlt = firstPlanWaypoint.isRoute ? Mathf.Min(calculatedClimbAlt, firstPlanWaypoint.plannedAlt) : int.Parse(flightPlan.planCruiseLevelFeet); // Make sure we don't climb too high for a lower star/approach
        waypoints.Add(insertedWaypoint);

        flightPlan.planHasRoute = true;

        // Directly insert waypoints into flight plan's route
        flightPlan.route.Waypoints.Insert(0, insertedWaypoint);
        flightPlan.route.Waypoints.Insert(0, waypointVector1);
        flightPlan.route.Waypoints.Insert(0, runwayWaypoint);
    }

    #endregion

    #region Departure Vector Search

    /// <summary>
    /// Tests points along the runway heading and picks the one with the lowest terrain between it and the target waypoint,
    /// if terrain higher than the target is found along the way.
    /// </summary>
    /// <param name="startPos">Position past the runway end where the search starts</param>
    /// <param name="dirFromRunway">The forward direction from the runway in world space.</param>
    /// <param name="targetWaypoint">The waypoint we're testing</param>
    /// <param name="playerData">World player datum</param>
    /// <returns>A new position for the departure fix.</returns>
    public static WorldPosition FindBestDepartureVector(Vector3 startPos, Vector3 dirFromRunway, Waypoint targetWaypoint, PlayerData playerData)
    {
        WorldCoordinate endWorldCoord = targetWaypoint.worldPos.worldCoord;
        // Eight candidates are tried at 0.25 nm steps, from 0.25 to 2 nm from startPos. With the
        // caller's startPos 1.5 nm past the runway end, that is 1.75 to 3.5 nm past the runway
        // end.
        float stepMeters = TransformUtilities.NauticalMilesToMeters(0.25f);
        int elevAlongOrig = TerrainWrapper.GetElevation(targetWaypoint.worldPos.worldCoord);
        int bestReading = 0;
        bool foundHill = false;
        WorldCoordinate bestCoords = WorldCoordinate.invalidCoord;

        for (int i = 1; i <= 8; i++)
        {
            Vector3 testWorld = startPos + dirFromRunway * (stepMeters * i);
            WorldCoordinate testCoord = TransformUtilities.InverseTransformCoord(testWorld, playerData);

            // For each candidate, the highest terrain between it and the target is measured. The
            // lowest such maximum wins. On a tie the earlier, closer candidate stays, because the
            // comparison is strict.
            int maxReading = TerrainWrapper.GetMaxElevationBetweenWorldCoords(testCoord, endWorldCoord);

            if (i == 1 || bestReading > maxReading)
            {
                bestReading = maxReading;
                bestCoords = testCoord;
            }

            // foundHill is set when any candidate's line crosses terrain higher than the elevation
            // at the target waypoint itself.
            if (maxReading > elevAlongOrig)
                foundHill = true;
        }

        // A searched candidate is used only when terrain rises above the target somewhere.
        // Otherwise the point goes straight out 3.5 nm from startPos, which is 5 nm past the
        // runway end for the caller's input. The & always evaluates both sides.
        if (!bestCoords.Equals(WorldCoordinate.invalidCoord) & foundHill)
            return new WorldPosition(bestCoords, playerData);

        // fallback: straight out 3.5nm
        Vector3 fallback = startPos + dirFromRunway * TransformUtilities.NauticalMilesToMeters(3.5f);

        return new WorldPosition(TransformUtilities.InverseTransformCoord(fallback, playerData), playerData);
    }

    #endregion

    #region Setting Waypoint Information
    /// <summary>
    /// Marks the approach from its first IF to the end, including any runway waypoint, as final.
    /// Those waypoints are also marked localizer-aligned exactly when the destination runway has an
    /// ILS. Without an IF or a known destination runway nothing changes. The flags are set to
    /// values that depend only on these inputs, so calling it twice gives the same result.
    /// </summary>
    public void AssignLocalizerAlignedWaypoints(FlightPlan plan, Airport targetAirport)
    {
        // First locate the starting IF point
        int startingPoint = -1;

        for (int i = 0; i < plan.assignedApproach.Waypoints.Count; i++)
        {
            if (plan.assignedApproach.Waypoints[i].isIF)
            {
                startingPoint = i;
                break;
            }
        }

        if (startingPoint == -1) return;

        // Check whether the runway has a localizer
        string planDestRunway = plan.planDestRunway;
        if (!targetAirport.runwaysById.TryGetValue(planDestRunway, out RunwayDetails runway)) return;

        bool isLocalizerApproach = runway.hasIls;

        // Then set everything from the IF onward, and include the runway waypoint
        for (int i = startingPoint; i < plan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint waypoint = plan.assignedApproach.Waypoints[i];
            waypoint.isAlignedToLocalizer = isLocalizerApproach;
            waypoint.isFinal = true;
            plan.assignedApproach.Waypoints[i] = waypoint;
        }
    }

    /// <summary>
    /// Flags waypoints that come after the first IF or IAF, first in the STAR and then, with fresh
    /// state, in the approach. A waypoint that is neither IF nor IAF gets isPastIfOrIaf once such a
    /// fix has been seen, and also isPastIF once an IF has been seen. For A(IAF), B, C(IF), D: B
    /// gets only isPastIfOrIaf, C is skipped, and D gets both. Flags are only ever set, never
    /// cleared.
    /// </summary>
    public void AssignWaypointsPastIfOrIaf(FlightPlan plan)
    {
        bool found = false;
        bool foundIf = false;

        if (plan.planHasStar)
        {
            for (int i = 0; i < plan.assignedStar.Path.Waypoints.Count; i++)
            {
                Waypoint waypoint = plan.assignedStar.Path.Waypoints[i];
                if (waypoint.isIF || waypoint.isIAF)
                {
                    found = true;
                    if (waypoint.isIF) foundIf = true;
                }
                else if (found)
                {
                    waypoint.isPastIfOrIaf = true;
                    if (foundIf) waypoint.isPastIF = true;

                    plan.assignedStar.Path.Waypoints[i] = waypoint;
                }
            }
        }

        // Resetting here means an IF in the STAR does not mark approach waypoints. Each segment is
        // judged only on its own fixes.
        found = false;
        foundIf = false;

        for (int i = 0; i < plan.assignedApproach.Waypoints.Count; i++)
        {
            Waypoint waypoint = plan.assignedApproach.Waypoints[i];
            if (waypoint.isIF || waypoint.isIAF)
            {
                found = true;
                if (waypoint.isIF) foundIf = true;
            }
            else if (found)
            {
                waypoint.isPastIfOrIaf = true;
                if (foundIf) waypoint.isPastIF = true;
                plan.assignedApproach.Waypoints[i] = waypoint;
            }
        }
    }

    #endregion

    #region Error Checking

    /// <summary>
    /// Returns true if any waypoint in the flightplan is below it's groundElevation anywhere, the plan is considered invalid.
    /// </summary>
    /// <param name="plan"></param>
    /// <returns></returns>
    public bool CheckFlightPlanForAnyTerrainCollisions(FlightPlan plan)
    {
        // A waypoint fails only when its planned altitude is positive and below its stored
        // groundElevation, so unset altitudes of 0 never fail the check.
        if (plan.planHasRoute)
        {
            if (plan.route.Waypoints.Exists(aWaypoint => aWaypoint.plannedAlt > 0 && aWaypoint.plannedAlt < aWaypoint.groundElevation)) // Proceed IF ANY are found.
                return true;
        }

        if (plan.planHasSid)
        {
            if (plan.assignedSid.Path.Waypoints.Exists(aWaypoint => aWaypoint.plannedAlt > 0 && aWaypoint.plannedAlt < aWaypoint.groundElevation)) // Proceed IF ANY are found.
                return true;
        }

        if (plan.planHasStar)
        {
            if (plan.assignedStar.Path.Waypoints.Exists(aWaypoint => aWaypoint.plannedAlt > 0 && aWaypoint.plannedAlt < aWaypoint.groundElevation)) // Proceed IF ANY are found.
                return true;
        }

        // The approach is checked when it is flagged or when it holds any waypoints. Runway
        // waypoints are exempt, since SetAltitudeOnArrivalRunway plans them at field elevation
        // rather than against sampled terrain.
        if (plan.planHasApproach || plan.assignedApproach.Waypoints.Count > 0)
        {
            if (plan.assignedApproach.Waypoints.Exists(aWaypoint => !aWaypoint.isRunway && aWaypoint.plannedAlt > 0 && aWaypoint.plannedAlt < aWaypoint.groundElevation)) // Proceed IF ANY are found.
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds plan.goAround. It starts with a climb-out point 1 nm past the runway end and another
    /// 5 nm farther on, then a third point 6 nm to one side of the second. Vectors then lead back
    /// to the approach IF or the runway threshold. For non-visual procedure approaches, the
    /// approach fixes from the IF onward follow. The level is the highest approach altitude when
    /// terrain stays under 4000 ft and a procedure IF exists; otherwise it is the terrain maximum
    /// plus 4000 ft. The destination runway must be in runwaysById.
    /// </summary>
    public void GenerateGoAroundPath(FlightPlan plan, Airport arrivalAirport, bool extendedThreshold)
    {
        string runwayNameCoordsKey = plan.planDestRunway;
        RunwayDetails assignedRunway = arrivalAirport.runwaysById[runwayNameCoordsKey];

        Vector3 endPos = assignedRunway.ReturnEndPos(commonData.PlayerData);
        Vector3 runwayDir = assignedRunway.ReturnRunwayDir(commonData.PlayerData);

        endPos += runwayDir * TransformUtilities.NauticalMilesToMeters(1f);

        // point1 lies 1 nm beyond the runway end, because endPos was already moved, and point2
        // lies 6 nm beyond it.
        WorldCoordinate point1Coord = TransformUtilities.InverseTransformCoord(endPos, commonData.PlayerData);
        WorldCoordinate point2Coord = TransformUtilities.InverseTransformCoord(endPos + (runwayDir * TransformUtilities.NauticalMilesToMeters(5f)), commonData.PlayerData);

        int distAlongRunway = 8;
        int distOverFix = 6;
        int distBack = 6;

        // Each point is rebuilt from its projected latitude and longitude into a new WorldPosition
        // before becoming a go-around waypoint.
        Waypoint point1 = new Waypoint(new WorldPosition(new WorldCoordinate(point1Coord.latitude, point1Coord.longitude), commonData.PlayerData), true);
        point1.isGoAround = true;

        Waypoint point2 = new Waypoint(new WorldPosition(new WorldCoordinate(point2Coord.latitude, point2Coord.longitude), commonData.PlayerData), true);
        point2.isGoAround = true;

        // Turn side follows the runway designator
        int turnDir = runwayNameCoordsKey.Contains("R") ? 1 : -1;
        Vector3 runwayDirection = (point2.worldPos.Position - point1.worldPos.Position).normalized;
        // In Unity's left-handed axes, Cross(up, forward) points to the right. A key containing
        // the letter R therefore places the third point to the right of the climb-out, and any
        // other key places it to the left.
        Vector3 turnAxis = Vector3.Cross(Vector3.up, runwayDirection) * turnDir;

        // Backward position
        WorldPosition backPos = new WorldPosition(TransformUtilities.InverseTransformCoord(point2.worldPos.Position + (turnAxis * TransformUtilities.NauticalMilesToMeters(distBack)), commonData.PlayerData), commonData.PlayerData);
        Waypoint leg3 = new Waypoint(backPos, true);
        leg3.isGoAround = true;

        // STEP 1 - CALCULATE MAX TERRAIN IN 7 MILE RADIUS
        WorldCoordinate aircraftPredictedPos = point1.worldPos.worldCoord;

        // Terrain at or above this height within the sampled radius makes the existing go-around
        // path count as not clear.
        int minimumRadarAltitude = 4000;

        // Find the procedure IF in the approach
        int i = -1;
        bool goAroundForPlanNeeded = false;
        // i ends on the index of the first procedure IF. When there is none, i ends on the last
        // index and goAroundForPlanNeeded stays false, so i is only used together with that flag.
        foreach (Waypoint aWaypoint in plan.assignedApproach.Waypoints)
        {
            i++;
            if (aWaypoint.isProcedure && aWaypoint.isIF)
            {
                goAroundForPlanNeeded = true;
                break;
            }
        }

        // The radius sample is centred on point1, 1 nm past the runway end, so the 4000 ft test
        // concerns terrain around the start of the climb-out.
        int maxElevationForGoAround = TerrainWrapper.GetMaxElevationInRadius(aircraftPredictedPos, 7);
        EventLogger.Log($"Here is the highest point found: {maxElevationForGoAround}", false);
        // An empty existing go-around also counts as clear, so the first build of a plan always
        // lays down the three fixed points.
        bool isGoAroundPathClear = maxElevationForGoAround < minimumRadarAltitude || plan.goAround.Waypoints.Count < 1;

        plan.isGoAroundPathClear = isGoAroundPathClear;

        //The path to go around didn't have any terrain found at 7 miles, so we can use the approach altitudes
        int goAroundMaxElevation = (isGoAroundPathClear && goAroundForPlanNeeded) ? plan.assignedApproach.ReturnHighestPlannedAltInPath(0, true) :
                                                         (maxElevationForGoAround + 4000).RoundToNearestHundred();

        // The three fixed points replace the go-around when the path is clear or holds fewer than
        // two waypoints. Otherwise the earlier go-around waypoints stay and the vectors below are
        // added to them. As an example level, a terrain maximum of 2320 ft gives 6320 before
        // RoundToNearestHundred.
        if (isGoAroundPathClear || plan.goAround.Waypoints.Count < 2)
        {
            point1.plannedAlt = goAroundMaxElevation;
            point1.isInFlightPlan = true;
            point1.SetName($"Go Around {1}", string.Empty, commonData);
            point2.plannedAlt = goAroundMaxElevation;
            point2.isInFlightPlan = true;
            point2.SetName($"Go Around {2}", string.Empty, commonData);
            leg3.plannedAlt = goAroundMaxElevation;
            // The third point is planned at the go-around level but left out of the flight plan,
            // unlike the first two.
            leg3.isInFlightPlan = false;
            leg3.SetName($"Go Around {3}", string.Empty, commonData);
            plan.goAround.PopulatePath(new List<Waypoint> { point1, point2, leg3 }, true);
        }

        Vector3 runwayPos, runwayDestination;
        int finalBearing;
        int finalAlt;

        // With a procedure IF that has a following waypoint, the vectors lead to the IF on the
        // bearing from the next fix toward the IF, with no leg along the runway, and end at the
        // IF's planned altitude. Otherwise they lead to the runway threshold on the reverse runway
        // heading, end at the runway's FAF altitude, and use the default 8 and 6 nm legs.
        if (goAroundForPlanNeeded && i + 1 < plan.assignedApproach.Waypoints.Count)
        {
            Waypoint afterWaypoint = plan.assignedApproach.Waypoints[i];
            Vector3 pos1 = afterWaypoint.worldPos.Position;
            Vector3 pos2 = plan.assignedApproach.Waypoints[i + 1].worldPos.Position;
            runwayPos = pos1;
            runwayDirection = pos1 - pos2;
            finalBearing = (int)PositionUtilities.ReturnHeadingFromVector(runwayDirection.normalized, 0);
            distAlongRunway = 0;
            distOverFix = 6;
            finalAlt = afterWaypoint.plannedAlt;
        }
        else
        {
            string runwayNameCoordsKey2 = plan.planDestRunway;
            RunwayDetails assignedRunway2 = arrivalAirport.runwaysById[runwayNameCoordsKey2];
            runwayPos = assignedRunway2.ReturnStartPos(commonData.PlayerData, extendedThreshold);
            finalBearing = (int)PositionUtilities.ReturnHeadingFromVector(-runwayDir, 0);

            finalAlt = assignedRunway2.fafAltitude;
        }

        // The vectors start from whatever waypoint is currently last in the go-around path, which
        // is the third point when it was just rebuilt.
        Vector3 departurePos = plan.goAround.Waypoints[plan.goAround.Waypoints.Count - 1].worldPos.Position;

        List<Waypoint> wpsOrbox = commonData.OnReturnVectorPath.Invoke("GoAround", departurePos, runwayPos, finalBearing, distAlongRunway, distOverFix, distBack, false, false);
        for (int i2 = 0; i2 < wpsOrbox.Count; i2++)
        {
            Waypoint waypoint = wpsOrbox[i2];
            waypoint.isGoAround = true;
            waypoint.isIF = false;
            waypoint.isFinal = false;
            wpsOrbox[i2] = waypoint;
        }
        // The list from OnReturnVectorPath is reversed before use, as BuildApproach also does with
        // the vector lists it receives.
        wpsOrbox.Reverse();

        // Remove generated vectors that lie within a mile of the existing go around waypoints
        for (int j = 0; j < plan.goAround.Waypoints.Count; j++)
        {
            // Walking the generated list backward lets RemoveAt drop elements without skipping the
            // one that shifts into the freed slot.
            for (int j2 = wpsOrbox.Count - 1; j2 >= 0; j2--)
            {
                Waypoint waypoint = plan.goAround.Waypoints[j];
                if (TransformUtilities.WorldCoordDistanceMilesFloat(wpsOrbox[j2].worldPos.worldCoord, waypoint.worldPos.worldCoord) <= 1)
                {
                    wpsOrbox.RemoveAt(j2);
                }
            }
        }
        plan.goAround.AddWaypointsToPath(wpsOrbox, true);
        // lastInRouteIsFirstInApproach is true when the arrival counts as visual, either forced or
        // from the airport's approach type, and the plan does not end on the approach's first fix.
        // A selected approach overrides it with its own isVisual.
        bool lastInRouteIsFirstInApproach = (plan.forceVisualArrival ? Airport.ApproachType.Visual : arrivalAirport.approachType) == Airport.ApproachType.Visual && !plan.lastInFpIsFirstInApproach;
        if (plan.hasSelectedApproach) lastInRouteIsFirstInApproach = plan.selectedApproach.isVisual;

        // For a non-visual planned approach, the go-around runs back into the approach. Altitudes
        // are set from finalAlt up to the go-around level, one waypoint is dropped, and the
        // approach's procedure fixes from the IF are appended. Visual or approach-less plans keep
        // only the vector path with altitudes.
        if (plan.planHasApproach && !lastInRouteIsFirstInApproach)
        {
            plan.goAround.CalculateAltitudesOnPath(finalAlt, goAroundMaxElevation, finalAlt, true);
            plan.goAround.Waypoints.RemoveAt(plan.goAround.Waypoints.Count - 1); // Remove last because it conflicts with the first in the approach

            bool foundIF = false;

            // Procedure waypoints before the IF are skipped. From the IF on, each procedure
            // waypoint is appended with isGoAround set, and non-procedure waypoints never are.
            foreach (Waypoint aWaypoint in plan.assignedApproach.Waypoints)
            {
                if (aWaypoint.isProcedure)
                {
                    if (aWaypoint.isIF) foundIF = true;
                    if (foundIF)
                    {
                        Waypoint waypoint = aWaypoint;
                        waypoint.isGoAround = true;
                        plan.goAround.AddWaypointToPath(waypoint, true);
                    }
                }
            }
        }
        else
        {
            plan.goAround.CalculateAltitudesOnPath(finalAlt, goAroundMaxElevation, finalAlt, true);
        }
    }

    /// <summary>
    /// Sets plan.assignedApproach to a path that joins the end of the plan to the approach or the
    /// runway. It returns false if any exception is thrown and true otherwise. Without an approach,
    /// it vectors to the runway. With one, it first trims up to five trailing STAR fixes, or route
    /// fixes when there is no STAR, whose last leg points against the joining path. It then builds
    /// the join from the STAR, route, SID or runway, in that order.
    /// </summary>
    public bool ConnectDestAirportToLastFixInRoute(Aircraft aircraft, Airport destAirport, FlightPlan flightPlan, bool useAircaftAltforMax = false)
    {
        try
        {
            if (!flightPlan.planHasApproach)
            {
                flightPlan.assignedApproach = ReturnVectorsFromRunwayToStarRouteSid(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                return true;
            }
            else
            {
                if (flightPlan.lastInFpIsFirstInApproach) return true; // Do not generate any of this if we have a runway in the plan, but not a DCT like MILEN RW28L

                if (flightPlan.planHasStar)
                {
                    // Backwards
                    int cullIterationsStar = 0;
                    // The joining path is rebuilt on every pass, because removing the STAR's last
                    // fix changes where that path begins.
                    while (flightPlan.assignedStar.Path.Waypoints.Count > 1)
                    {
                        int starCount = flightPlan.assignedStar.Path.Waypoints.Count;
                        if (starCount < 2) break;

                        Waypoint starEnd = flightPlan.assignedStar.Path.Waypoints[starCount - 1];
                        Waypoint starPrevious = flightPlan.assignedStar.Path.Waypoints[starCount - 2];
                        Vector3 starEndDir = (starEnd.worldPos.Position - starPrevious.worldPos.Position).normalized;

                        WaypointPath path = ReturnVectorsToApproachFromStar(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                        if (path.Waypoints.Count <= 1)
                        {
                            // Culling decisions and the reason for stopping are logged only for
                            // the player aircraft.
                            if (aircraft.IsPlayer) EventLogger.Log($"[StarCull] callsign={flightPlan.planCallsign}|iter={cullIterationsStar}|pathWpCount={path.Waypoints.Count}|action=break(pathTooShort)", true);
                            break;
                        }
                        Waypoint pathFirst = path.Waypoints[0];
                        Waypoint pathSecond = path.Waypoints[1];
                        Vector3 pathFirstDir = (pathSecond.worldPos.Position - pathFirst.worldPos.Position).normalized;

                        // A positive dot product means the last STAR leg and the start of the
                        // joining path point within 90° of each other, so the STAR end is kept.
                        // Otherwise the last fix is removed. A STAR ending eastbound with a join
                        // starting westbound gives about -1 and loses its end fix.
                        float dot = Vector3.Dot(starEndDir, pathFirstDir);

                        if (aircraft.IsPlayer) EventLogger.Log($"[StarCull] callsign={flightPlan.planCallsign}|iter={cullIterationsStar}|starEnd={starEnd.nameId}|starPrev={starPrevious.nameId}|pathWp0={pathFirst.nameId}|pathWp1={pathSecond.nameId}|dot={dot:F3}|action={(dot > 0f ? "break" : "cullStarEnd")}", true);

                        if (dot > 0) break;

                        flightPlan.assignedStar.Path.Waypoints.Remove(starEnd);
                        cullIterationsStar++;

                        // At most five fixes are removed, so the loop stops even if every rebuilt
                        // join still points backward.
                        if (cullIterationsStar >= 5)
                        {
                            if (aircraft.IsPlayer) EventLogger.Log($"[StarCull] callsign={flightPlan.planCallsign}|iter={cullIterationsStar}|action=break(maxIterations)", true);
                            break;
                        }
                    }
                }
                else if (flightPlan.planHasRoute)
                {
                    int cullIterationsRoute = 0;
                    // Same trimming as the STAR branch, applied to the route's trailing fixes when
                    // the plan has no STAR.
                    while (flightPlan.route.Waypoints.Count > 1)
                    {
                        int routeCount = flightPlan.route.Waypoints.Count;
                        if (routeCount < 2) break;

                        Waypoint routeEnd = flightPlan.route.Waypoints[routeCount - 1];
                        Waypoint routePrevious = flightPlan.route.Waypoints[routeCount - 2];
                        Vector3 routeEndDir = (routeEnd.worldPos.Position - routePrevious.worldPos.Position).normalized;

                        WaypointPath path = ReturnVectorsFromApproachToRoute(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                        if (path.Waypoints.Count <= 1)
                        {
                            if (aircraft.IsPlayer) EventLogger.Log($"[RouteCull] callsign={flightPlan.planCallsign}|iter={cullIterationsRoute}|pathWpCount={path.Waypoints.Count}|action=break(pathTooShort)", true);
                            break;
                        }
                        Waypoint pathFirst = path.Waypoints[0];
                        Waypoint pathSecond = path.Waypoints[1];
                        Vector3 pathFirstDir = (pathSecond.worldPos.Position - pathFirst.worldPos.Position).normalized;

                        float dot = Vector3.Dot(routeEndDir, pathFirstDir);

                        if (aircraft.IsPlayer) EventLogger.Log($"[RouteCull] callsign={flightPlan.planCallsign}|iter={cullIterationsRoute}|routeEnd={routeEnd.nameId}|routePrev={routePrevious.nameId}|pathWp0={pathFirst.nameId}|pathWp1={pathSecond.nameId}|dot={dot:F3}|action={(dot > 0f ? "break" : "cullRouteEnd")}", true);

                        if (dot > 0) break;

                        flightPlan.route.Waypoints.Remove(routeEnd);
                        cullIterationsRoute++;

                        if (cullIterationsRoute >= 5)
                        {
                            if (aircraft.IsPlayer) EventLogger.Log($"[RouteCull] callsign={flightPlan.planCallsign}|iter={cullIterationsRoute}|action=break(maxIterations)", true);
                            break;
                        }
                    }
                }

                // Forwards
                if (flightPlan.planHasStar)
                {
                    // The final join is built from the trimmed plan, and it is this path that
                    // becomes the assigned approach.
                    flightPlan.assignedApproach = ReturnVectorsToApproachFromStar(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                }
                else if (flightPlan.planHasRoute)
                {
                    flightPlan.assignedApproach = ReturnVectorsFromApproachToRoute(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                }
                else if (flightPlan.planHasSid)
                {
                    flightPlan.assignedApproach = ReturnVectorsToApproachFromSid(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                }
                else
                {
                    flightPlan.assignedApproach = ReturnVectorsFromRunwayToStarRouteSid(aircraft, destAirport, flightPlan, useAircaftAltforMax);
                }
                return true;
            }
        }
        catch
        {
            // Any exception from lookups or vector building is reported only as false. A caller
            // that ignores the result continues with whatever approach the plan held before the
            // failure.
            return false;
        }
    }

    /// <summary>
    /// Removes fixes that lie close to the departure or destination airport. Route fixes within 8
    /// of either airport go, as do leading SID fixes within 4, trailing STAR fixes within 5 of the
    /// destination, and the first approach waypoint within 3 when the second is not. Distances are
    /// in the miles returned by WorldCoordDistanceMiles. The four segment flags are then recomputed
    /// from what remains, so a fully pruned segment is switched off.
    /// </summary>
    public void PruneErroneousWaypoints(FlightPlan plan, CommonData commonData)
    {
        // This prunes waypoints in a route that are found near airports - indicating that the route may have have been lazily/accidentally generated near a waypoint.
        // If the waypoint is too close to an airport it can cause odd route generation with Connect the Dots plans.

        // If we have only one fix in the route and it's the same as the first star fix, remove the route
        if (plan.planHasRoute && plan.planHasStar && plan.route.Waypoints.Count == 1)
        {
            // A single route fix equal to the STAR's first fix is cleared together with the route
            // flag, before the proximity pruning runs.
            if (plan.route.Waypoints[0].nameId == plan.assignedStar.ReturnFirstWaypointInProcedure().nameId)
            {
                plan.route.ClearPath();
                plan.planHasRoute = false;
            }
        }

        PruneRouteWaypointsOnAirports(plan, plan.planDepartureIcao, commonData, 8f);
        PruneRouteWaypointsOnAirports(plan, plan.planDestinationIcao, commonData, 8f);

        PruneSidWaypointsOnAirports(plan, plan.planDepartureIcao, commonData, 4f);
        PruneSidWaypointsOnAirports(plan, plan.planDestinationIcao, commonData, 4f);

        PruneStarWaypointsOnAirports(plan, plan.planDestinationIcao, commonData, 5f);

        PruneApproachFirstWaypointOnAirport(plan, plan.planDestinationIcao, commonData, 3f);

        // Recomputed at the end so the route clear and every helper's removals are reflected,
        // including helpers that returned early.
        plan.planHasRoute = plan.route.Waypoints.Count > 0;
        plan.planHasSid = plan.assignedSid.Path.Waypoints.Count > 0;
        plan.planHasStar = plan.assignedStar.Path.Waypoints.Count > 0;
        plan.planHasApproach = plan.assignedApproach.Waypoints.Count > 0;
    }

    /// <summary>
    /// Removes every route fix within pruneRange of the airport, wherever it sits in the route,
    /// then updates planHasRoute and isRouteSingleFix. Nothing happens when the route is off or the
    /// ICAO is not in AirportsByIcao. Removal goes through a second list, because a List cannot be
    /// changed while foreach enumerates it.
    /// </summary>
    private static void PruneRouteWaypointsOnAirports(FlightPlan plan, string airportIcao, CommonData commonData, float pruneRange)
    {
        // Prune waypoints that are suspiciously close to the airport
        if (plan.planHasRoute && commonData.AirportData.AirportsByIcao.ContainsKey(airportIcao))
        {
            Airport destinationAirport = commonData.AirportData.AirportsByIcao[airportIcao];
            List<Waypoint> toRemove = new List<Waypoint>();
            foreach (Waypoint aWaypoint in plan.route.Waypoints)
            {
                if (TransformUtilities.WorldCoordDistanceMiles(aWaypoint.worldPos.worldCoord, destinationAirport.WorldCoord) < pruneRange)
                {
                    toRemove.Add(aWaypoint);
                }
            }

            if (toRemove.Count > 0)
            {
                foreach (Waypoint aWaypoint in toRemove)
                {
                    plan.route.Waypoints.Remove(aWaypoint);
                }
            }

            plan.planHasRoute = plan.route.Waypoints.Count > 0;

            plan.isRouteSingleFix = plan.route.Waypoints.Count == 1;
        }
    }

    /// <summary>
    /// Walks the STAR backward and removes fixes within pruneRange of the airport until it meets
    /// one outside the range, so only a run of close fixes at the end is cut. Distances 20, 3, 12,
    /// 2, 1 with range 5 become 20, 3, 12. The fix at 3 survives because it is not at the end.
    /// </summary>
    private static void PruneStarWaypointsOnAirports(FlightPlan plan, string airportIcao, CommonData commonData, float pruneRange = 2f)
    {
        // Prune waypoints that are suspiciously close to the airport
        if (plan.planHasStar && commonData.AirportData.AirportsByIcao.ContainsKey(airportIcao))
        {
            Airport destinationAirport = commonData.AirportData.AirportsByIcao[airportIcao];

            for (int i = plan.assignedStar.Path.Waypoints.Count - 1; i >= 0; i--)
            {
                Waypoint waypoint = plan.assignedStar.Path.Waypoints[i];
                if (TransformUtilities.WorldCoordDistanceMiles(waypoint.worldPos.worldCoord, destinationAirport.WorldCoord) < pruneRange)
                {
                    plan.assignedStar.Path.Waypoints.Remove(waypoint);
                    continue;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Removes the leading run of SID fixes within pruneRange of the airport, stopping at the first
    /// non-manual fix outside it. Manual legs are neither removed nor stop the scan, so close fixes
    /// after a manual leg can still go. List.Remove deletes the first element equal to each
    /// collected waypoint.
    /// </summary>
    private static void PruneSidWaypointsOnAirports(FlightPlan plan, string airportIcao, CommonData commonData, float pruneRange = 5f)
    {
        // Prune waypoints that are suspiciously close to the airport
        if (plan.planHasSid && commonData.AirportData.AirportsByIcao.ContainsKey(airportIcao))
        {
            Airport destinationAirport = commonData.AirportData.AirportsByIcao[airportIcao];

            Waypoint firstWaypoint = plan.assignedSid.ReturnFirstWaypointInProcedure();
            Waypoint lastWaypoint = plan.assignedSid.ReturnLastWaypointInProcedure();

            List<Waypoint> toRemove = new List<Waypoint>();

            bool isFinished = false;
            foreach (Waypoint aWaypoint in plan.assignedSid.Path.Waypoints)
            {
                if (isFinished) break;

                if (!aWaypoint.isManualLeg)
                {
                    if (TransformUtilities.WorldCoordDistanceMiles(aWaypoint.worldPos.worldCoord, destinationAirport.WorldCoord) < pruneRange)
                    {
                        toRemove.Add(aWaypoint);
                    }
                    else
                    {
                        isFinished = true;
                    }
                }
            }

            if (toRemove.Count > 0)
            {
                foreach (Waypoint aWaypoint in toRemove)
                {
                    plan.assignedSid.Path.Waypoints.Remove(aWaypoint);
                }
            }
        }
    }

    /// <summary>
    /// Drops only the approach's first waypoint, and only when it is inside pruneRange while the
    /// second is not. First at 2 and second at 4, with range 3, removes the first. Both at 2
    /// removes nothing. It needs at least two approach waypoints and a known airport.
    /// </summary>
    private static void PruneApproachFirstWaypointOnAirport(FlightPlan plan, string airportIcao, CommonData commonData, float pruneRange = 3f)
    {
        // Safety check
        if (!plan.planHasApproach || plan.assignedApproach.Waypoints.Count < 2)
            return;

        if (!commonData.AirportData.AirportsByIcao.ContainsKey(airportIcao))
            return;

        Airport destinationAirport = commonData.AirportData.AirportsByIcao[airportIcao];

        Waypoint firstWaypoint = plan.assignedApproach.Waypoints[0];
        Waypoint secondWaypoint = plan.assignedApproach.Waypoints[1];

        double firstDistanceMiles = TransformUtilities.WorldCoordDistanceMiles(
            firstWaypoint.worldPos.worldCoord, destinationAirport.WorldCoord);

        double secondDistanceMiles = TransformUtilities.WorldCoordDistanceMiles(
            secondWaypoint.worldPos.worldCoord, destinationAirport.WorldCoord);

        // Condition check
        if (firstDistanceMiles < pruneRange && secondDistanceMiles >= pruneRange)
        {
            plan.assignedApproach.Waypoints.RemoveAt(0);
        }
    }

    /// <summary>
    /// Builds right-angle vectors between two waypoints with stepped planned altitudes, or returns
    /// null if the path builder fails. The first leg length is the climb or descent distance needed
    /// between the two altitudes, in scene units. A manual-leg start keeps its leaving heading.
    /// Each point's altitude moves on from the previous point's by climbing or descending over the
    /// leg just covered. The last point gets the end altitude unless it was culled.
    /// </summary>
    public List<Waypoint> ReturnVectorsBetweenWaypoints(Waypoint startWaypoint, Waypoint endWaypoint, AircraftPerformance.AircraftPerformanceData performanceData, bool cullFirstWp, bool cullLastWp)
    {
        Vector3 pos1 = startWaypoint.worldPos.Position;
        Vector3 pos2 = endWaypoint.worldPos.Position;
        int alt1 = startWaypoint.plannedAlt;
        int alt2 = endWaypoint.plannedAlt;

        Vector3 delta = (pos2 - pos1).normalized;

        float calculatedDist = float.MaxValue;
        // Equal altitudes count as climbing, so the climb performance branch handles level legs.
        bool isClimbing = alt2 >= alt1;

        // Need at least some miles to descend/climb
        if (isClimbing)
        {
            // Mathf.Max with a single value returns that value, so this is the climb distance from
            // the performance data. The descent branch uses ReturnMilesForDescent with 3 and
            // clamps negative results to 0.
            calculatedDist = Mathf.Max(AltitudeUtilities.ReturnMilesForClimb(alt1, alt2, performanceData));
        }
        else
        {
            calculatedDist = Mathf.Max(AltitudeUtilities.ReturnMilesForDescent(alt1 - alt2, 3f), 0); // We clamp so it's not a negative distance
        }
        // With the 1852 m per nm stated here, 10 nm becomes 18520 m, and the 0.1 scale makes that
        // 1852 scene units.
        float initalDist = calculatedDist * Constants.NmToMeters * 0.1f; // 1852 meters per nm * 0.1f to convert to matching unity distance

        // Manual legs keep their leaving heading
        int? startHeading;
        if (startWaypoint.isManualLeg)
            startHeading = startWaypoint.leavingHeading;
        else
            startHeading = null;

        Vector3 startPos = startWaypoint.worldPos.Position;
        Vector3 endPos = endWaypoint.worldPos.Position;
        // A failed build is logged and reported as null, so callers have to check the result
        // before using it.
        if (!PositionUtilities.TryBuildOrthogonalPathXZ(startPos, endPos, initalDist, out List<Vector3> generatedPath, initialHeadingDeg: startHeading, rightTurnDeg: 90f, spacingDistMult: 1f, cullFirstPoint: cullFirstWp, cullLastPoint: cullLastWp))
        {
            EventLogger.Log($"Failed to build orthogonal path between {startWaypoint.nameId} and {endWaypoint.nameId}!", true);
            return null;
        }

        List<Waypoint> returnList = new List<Waypoint>();
        int pointsCount = generatedPath.Count;
        int currentAlt = alt1;

        for (int i = 0; i < pointsCount; i++)
        {
            Vector3 vectorPos = generatedPath[i];

            // Without culling, point 0 is the start itself and keeps alt1. With culling, point 0
            // is a generated point, so its altitude is stepped from startPos.
            if (i > 0 || cullFirstWp) // The first wp of the generated list is measured from the start waypoint when it was culled
            {
                Vector3 lastPos = i == 0 ? startPos : generatedPath[i - 1];
                // Scene distance is turned back into nautical miles by undoing the 0.1 scale and
                // dividing by metres per nm, so 1852 scene units become 10 nm.
                float distMiles = Vector3.Distance(lastPos, vectorPos) / 0.1f / Constants.NmToMeters; // Unity conversion * convert to miles

                if (isClimbing)
                {
                    // Each step starts from the previous rounded altitude, so rounding carries
                    // over from point to point.
                    currentAlt = ((int)AltitudeUtilities.ReturnAltForClimbMiles(currentAlt, distMiles, performanceData)).RoundToNearestHundred();
                }
                else // Descending
                {
                    currentAlt = ((int)AltitudeUtilities.ReturnAltForDescentMiles(currentAlt, distMiles)).RoundToNearestHundred();
                }
            }

            // The coordinate transform uses the instance commonData, so this method needs the
            // serialized field to be set.
            WorldPosition pointPos = new(TransformUtilities.InverseTransformCoord(vectorPos, commonData.PlayerData), commonData.PlayerData);

            Waypoint wp = new(pointPos, false);
            wp.SetVectorName("Dynamic_", i + 1);

            wp.plannedAlt = (i == pointsCount - 1 && !cullLastWp) ? alt2 : currentAlt;
            returnList.Add(wp);
        }

        return returnList;
    }


    /// <summary>
    /// Builds the join from the route's last fix to the approach. If the approach starts at that
    /// same fix by nameId, the approach is returned unchanged. Otherwise the bearing runs from the
    /// approach's second point, or from the runway start when there is only one approach waypoint,
    /// toward its first point. BuildApproach then joins the route end to the first approach
    /// waypoint. At least one approach waypoint is needed, since index 0 is read first.
    /// </summary>
    public WaypointPath ReturnVectorsFromApproachToRoute(Aircraft aircraft, Airport airport, FlightPlan flightPlan, bool useAircaftAltforMax)
    {
        WaypointPath path = new WaypointPath();

        Waypoint firstWaypoint = flightPlan.assignedApproach.Waypoints[0];

        if (firstWaypoint.nameId == flightPlan.route.ReturnLastWaypointInPath().nameId)
        {
            path.PopulatePath(flightPlan.assignedApproach.Waypoints, true);
            return path; // A lazy implementation
        }

        Vector3 firstWaypointPos = firstWaypoint.worldPos.Position;
        Vector3 secondPoint = (!flightPlan.planHasApproach || flightPlan.assignedApproach.Waypoints.Count <= 1) ? airport.runwaysById[flightPlan.planDestRunway].ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold) : flightPlan.assignedApproach.Waypoints[1].worldPos.Position;

        // The vector from the second point to the first points outward along the approach's
        // opening leg, and its heading is passed to BuildApproach as the bearing at the end.
        int bearing = (int)PositionUtilities.ReturnHeadingFromVector((firstWaypointPos - secondPoint).normalized, 0);

        if (aircraft.IsPlayer)
        {
            WorldCoordinate firstWaypointCoord = firstWaypoint.worldPos.worldCoord;
            WorldCoordinate secondPointCoord = TransformUtilities.InverseTransformCoord(secondPoint, commonData.PlayerData);
            WorldCoordinate routeEndCoord = flightPlan.route.ReturnLastWaypointInPath().worldPos.worldCoord;
            WorldCoordinate acCoord = aircraft.WorldPosition.worldCoord;
            string secondPointName = flightPlan.assignedApproach.Waypoints.Count > 1 ? flightPlan.assignedApproach.Waypoints[1].nameId : "RWY" + flightPlan.planDestRunway + "_START";
            EventLogger.Log($"[VectorGen] callsign={flightPlan.planCallsign}|src=Route|rwy={flightPlan.planDestRunway}|approach={flightPlan.approachName.text}|bearing={bearing}|appWpCount={flightPlan.assignedApproach.Waypoints.Count}|wp0={firstWaypoint.nameId}({firstWaypointCoord.latitude:F4},{firstWaypointCoord.longitude:F4})|wp1={secondPointName}({secondPointCoord.latitude:F4},{secondPointCoord.longitude:F4})|routeEnd=({routeEndCoord.latitude:F4},{routeEndCoord.longitude:F4})|ac=({acCoord.latitude:F4},{acCoord.longitude:F4},{(int)aircraft.AircraftData.Altitude}ft)|lastInRoute1stInApp={flightPlan.lastInRouteIsFirstInApproach}|extThr={aircraft.AircraftStateFlags.assignedExtendedThreshold}", true);
        }

        // Route last waypoint

        Waypoint lastWaypoint = flightPlan.route.ReturnLastWaypointInPath();

        Vector3 lastWaypointPos = lastWaypoint.worldPos.Position;
        Vector3 firstAppPos = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false).worldPos.Position;
        float appToFpDist = Vector3.Distance(lastWaypointPos, firstAppPos) / 0.1f / Constants.NmToMeters;

        int routeFinalAlt = firstWaypoint.plannedAlt;
        // maxAlt starts as the route's lowest planned altitude and falls back to cruise when it is
        // 0. The aircraft altitude replaces it when requested. The second 0 check covers an
        // aircraft reporting 0 ft.
        int maxAlt = flightPlan.route.ReturnLowestPlannedAltInPath(true, true);

        if (maxAlt == 0) maxAlt = int.Parse(flightPlan.planCruiseLevelFeet);
        if (useAircaftAltforMax) maxAlt = (int)aircraft.AircraftData.Altitude;

        if (maxAlt == 0) maxAlt = int.Parse(flightPlan.planCruiseLevelFeet);

        // This route-end-to-approach distance decides in BuildApproach whether a single join point
        // is enough, which needs under 6 miles.
        float distMiles = TransformUtilities.WorldCoordDistanceMilesFloat(lastWaypoint.worldPos.worldCoord, firstWaypoint.worldPos.worldCoord);

        BuildApproach(flightPlan, airport, aircraft, routeFinalAlt, maxAlt, lastWaypoint, lastWaypointPos, firstAppPos, distMiles, 0, bearing, ref path);

        return path;
    }

    /// <summary>
    /// Builds a runway-anchored join from the plan's last fix: the STAR's last procedure fix, else
    /// the route's last fix, else the SID's last fix. The end bearing is the runway direction.
    /// Passing float.MaxValue as the distance makes BuildApproach always build full vectors rather
    /// than one join point. The final waypoint is then tagged as a runway waypoint.
    /// </summary>
    public WaypointPath ReturnVectorsFromRunwayToStarRouteSid(Aircraft aircraft, Airport airport, FlightPlan flightPlan, bool useAircaftAltforMax)
    {
        WaypointPath path = new WaypointPath();

        int departureAlt = airport.elevationFeet;
        int maxAlt = airport.elevationFeet;
        Vector3 lastWaypointPos;
        Waypoint lastWaypoint;

        if (flightPlan.planHasStar && flightPlan.assignedStar.Path.Waypoints.Count > 0)
        {
            lastWaypoint = flightPlan.assignedStar.ReturnLastWaypointInProcedure();
            if (lastWaypoint.plannedAlt > 0)
            {
                maxAlt = lastWaypoint.plannedAlt;
            }
            else
            {
                WorldCoordinate initalVectorStartPos = TransformUtilities.InverseTransformCoord(airport.runwaysById[flightPlan.planDestRunway].ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold), commonData.PlayerData);
                // A STAR end with no planned altitude gets field elevation plus the descent height
                // for its distance to the runway start. Following the 3 miles per 1000 ft noted
                // here, 15 miles from a 200 ft field gives 5200 ft.
                maxAlt = (int)AltitudeUtilities.ReturnAltitudeDeltaForDescentMiles(TransformUtilities.WorldCoordDistanceMilesFloat(lastWaypoint.worldPos.worldCoord, initalVectorStartPos), 3f) + departureAlt; // 3 miles per 1000 feet
            }
        }
        else if (flightPlan.planHasRoute)
        {
            lastWaypoint = flightPlan.route.ReturnLastWaypointInPath();
            maxAlt = lastWaypoint.plannedAlt;
        }
        else
        {
            lastWaypoint = flightPlan.assignedSid.ReturnLastWaypointInProcedure();
            maxAlt = lastWaypoint.plannedAlt;
        }

        if (useAircaftAltforMax) maxAlt = (int)aircraft.AircraftData.Altitude; // We use the actual aircraft alt for emergency diversions

        lastWaypointPos = lastWaypoint.worldPos.Position;
        string destinationRunway = flightPlan.planDestRunway;
        RunwayDetails runwayAcross5Nm = airport.runwaysById[destinationRunway];
        Vector3 runwayPos = runwayAcross5Nm.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);

        int finalBearing = (int)PositionUtilities.ReturnHeadingFromVector(runwayAcross5Nm.ReturnRunwayDir(commonData.PlayerData), 0);

        if (aircraft.IsPlayer)
        {
            WorldCoordinate finalFixCoord = lastWaypoint.worldPos.worldCoord;
            WorldCoordinate runwayStartCoord = TransformUtilities.InverseTransformCoord(runwayPos, commonData.PlayerData);
            WorldCoordinate acCoord = aircraft.WorldPosition.worldCoord;
            EventLogger.Log($"[VectorGen] callsign={flightPlan.planCallsign}|src=RwyToFp|rwy={flightPlan.planDestRunway}|approach={flightPlan.approachName.text}|bearing={finalBearing}(rwyDir)|finalFix={lastWaypoint.nameId}({finalFixCoord.latitude:F4},{finalFixCoord.longitude:F4})|rwyStart=({runwayStartCoord.latitude:F4},{runwayStartCoord.longitude:F4})|ac=({acCoord.latitude:F4},{acCoord.longitude:F4},{(int)aircraft.AircraftData.Altitude}ft)|extThr={aircraft.AircraftStateFlags.assignedExtendedThreshold}", true);
        }

        BuildApproach(flightPlan, airport, aircraft, departureAlt, maxAlt, lastWaypoint, lastWaypointPos, runwayPos, float.MaxValue, 0f, finalBearing, ref path);

        // The last element is read without a count check, so BuildApproach has to leave at least
        // one waypoint in the path.
        Waypoint lastPathWaypoint = path.Waypoints[path.Waypoints.Count - 1];
        lastPathWaypoint.isRunway = true;
        path.Waypoints[path.Waypoints.Count - 1] = lastPathWaypoint;

        return path;
    }

    /// <summary>
    /// Same as ReturnVectorsFromRunwayToStarRouteSid, except that it starts from the aircraft's
    /// current position and altitude and hands its current waypoint to BuildApproach as the end
    /// fix.
    /// </summary>
    public WaypointPath ReturnVectorsFromRunwayToAircraft(Aircraft aircraft, Airport airport, FlightPlan flightPlan)
    {
        WaypointPath path = new WaypointPath();

        int departureAlt = airport.elevationFeet;
        int maxAlt = airport.elevationFeet;
        Vector3 lastWaypointPos;

        maxAlt = (int)aircraft.AircraftData.Altitude;
        lastWaypointPos = aircraft.WorldPosition.Position;

        string destinationRunway = flightPlan.planDestRunway;
        RunwayDetails runwayAcross5Nm = airport.runwaysById[destinationRunway];
        Vector3 runwayPos = runwayAcross5Nm.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);

        int finalBearing = (int)PositionUtilities.ReturnHeadingFromVector(runwayAcross5Nm.ReturnRunwayDir(commonData.PlayerData), 0);

        BuildApproach(flightPlan, airport, aircraft, departureAlt, maxAlt, aircraft.WaypointPath.CurrentWaypoint, lastWaypointPos, runwayPos, float.MaxValue, 0f, finalBearing, ref path);

        Waypoint lastPathWaypoint = path.Waypoints[path.Waypoints.Count - 1];
        lastPathWaypoint.isRunway = true;
        path.Waypoints[path.Waypoints.Count - 1] = lastPathWaypoint;

        return path;
    }

    /// <summary>
    /// With an approach, joins the aircraft's current position to the approach's first waypoint.
    /// The bearing runs from the runway start toward that waypoint, and its planned altitude is the
    /// low end. Without an approach, it joins straight to the runway start on the runway heading
    /// from field elevation. The last waypoint of the result is tagged as a runway waypoint.
    /// </summary>
    public WaypointPath ReturnVectorsFromApproachToAircraft(Aircraft aircraft, Airport airport, FlightPlan flightPlan)
    {
        WaypointPath path = new WaypointPath();

        Vector3 lastWaypointPos = aircraft.WorldPosition.Position;

        int maxAlt = (int)aircraft.AircraftData.Altitude;
        int departureAlt = airport.elevationFeet;

        string destinationRunway = flightPlan.planDestRunway;
        RunwayDetails runwayAcross5Nm = airport.runwaysById[destinationRunway];
        Vector3 firstPoint;
        int finalBearing = 0;
        // MILEN DCT RW28L aircraft holding at MILEN when created
        if (flightPlan.planHasApproach)
        {
            Waypoint firstAppWaypoint = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
            firstPoint = firstAppWaypoint.worldPos.Position;
            finalBearing = (int)PositionUtilities.ReturnHeadingFromVector(firstPoint - runwayAcross5Nm.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold), 0);
            // The low altitude becomes the first approach waypoint's planned altitude, so the
            // generated vectors descend toward that fix rather than to the field.
            departureAlt = firstAppWaypoint.plannedAlt;
        }
        else
        {
            firstPoint = runwayAcross5Nm.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
            finalBearing = (int)PositionUtilities.ReturnHeadingFromVector(runwayAcross5Nm.ReturnRunwayDir(commonData.PlayerData), 0);
        }

        if (aircraft.IsPlayer)
        {
            WorldCoordinate firstApproachCoord = TransformUtilities.InverseTransformCoord(firstPoint, commonData.PlayerData);
            WorldCoordinate aircraftPosCoord = TransformUtilities.InverseTransformCoord(lastWaypointPos, commonData.PlayerData);
            WorldCoordinate runwayStartCoord = TransformUtilities.InverseTransformCoord(runwayAcross5Nm.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold), commonData.PlayerData);
            WorldCoordinate acCoord = aircraft.WorldPosition.worldCoord;
            EventLogger.Log($"[VectorGen] callsign={flightPlan.planCallsign}|src=AppToAircraft|rwy={flightPlan.planDestRunway}|approach={flightPlan.approachName.text}|bearing={finalBearing}|appWpCount={flightPlan.assignedApproach.Waypoints.Count}|planHasApp={flightPlan.planHasApproach}|firstAppWp=({firstApproachCoord.latitude:F4},{firstApproachCoord.longitude:F4})|aircraftPos=({aircraftPosCoord.latitude:F4},{aircraftPosCoord.longitude:F4})|rwyStart=({runwayStartCoord.latitude:F4},{runwayStartCoord.longitude:F4})|ac=({acCoord.latitude:F4},{acCoord.longitude:F4},{(int)aircraft.AircraftData.Altitude}ft)|extThr={aircraft.AircraftStateFlags.assignedExtendedThreshold}", true);
        }
        BuildApproach(flightPlan, airport, aircraft, departureAlt, maxAlt, aircraft.WaypointPath.CurrentWaypoint, lastWaypointPos, firstPoint, float.MaxValue, 0f, finalBearing, ref path);

        Waypoint lastPathWaypoint = path.Waypoints[path.Waypoints.Count - 1];
        lastPathWaypoint.isRunway = true;
        path.Waypoints[path.Waypoints.Count - 1] = lastPathWaypoint;

        return path;
    }


    /// <summary>
    /// Builds the join from the STAR's last procedure fix to the approach start. The low altitude
    /// is the first approach waypoint's altitude. The high altitude is the STAR's lowest planned
    /// altitude, tightened by the STAR end's restriction, replaced by the aircraft altitude when
    /// requested, and set to the rounded cruise level if still 0 or less. The span from the
    /// approach's first to last waypoint is passed on to shorten the final leg.
    /// </summary>
    public WaypointPath ReturnVectorsToApproachFromStar(Aircraft aircraft, Airport airport, FlightPlan flightPlan, bool useAircaftAltforMax)
    {
        WaypointPath path = new WaypointPath();

        Waypoint firstWaypoint = flightPlan.assignedApproach.Waypoints[0];

        Vector3 firstWaypointPos = firstWaypoint.worldPos.Position;
        Vector3 secondPoint = (!flightPlan.planHasApproach || flightPlan.assignedApproach.Waypoints.Count <= 1) ? airport.runwaysById[flightPlan.planDestRunway].ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold) : flightPlan.assignedApproach.Waypoints[1].worldPos.Position;

        int bearing = (int)PositionUtilities.ReturnHeadingFromVector((firstWaypointPos - secondPoint).normalized, 0);

        if (aircraft.IsPlayer)
        {
            WorldCoordinate firstWaypointCoord = firstWaypoint.worldPos.worldCoord;
            WorldCoordinate secondPointCoord = TransformUtilities.InverseTransformCoord(secondPoint, commonData.PlayerData);
            WorldCoordinate starEndCoord = flightPlan.assignedStar.ReturnLastWaypointInProcedure().worldPos.worldCoord;
            WorldCoordinate acCoord = aircraft.WorldPosition.worldCoord;
            string secondPointName = flightPlan.assignedApproach.Waypoints.Count > 1 ? flightPlan.assignedApproach.Waypoints[1].nameId : "RWY" + flightPlan.planDestRunway + "_START";
            EventLogger.Log($"[VectorGen] callsign={flightPlan.planCallsign}|src=Star|rwy={flightPlan.planDestRunway}|approach={flightPlan.approachName.text}|bearing={bearing}|appWpCount={flightPlan.assignedApproach.Waypoints.Count}|wp0={firstWaypoint.nameId}({firstWaypointCoord.latitude:F4},{firstWaypointCoord.longitude:F4})|wp1={secondPointName}({secondPointCoord.latitude:F4},{secondPointCoord.longitude:F4})|starEnd=({starEndCoord.latitude:F4},{starEndCoord.longitude:F4})|ac=({acCoord.latitude:F4},{acCoord.longitude:F4},{(int)aircraft.AircraftData.Altitude}ft)|lastInStar1stInApp={flightPlan.lastInStarIsFirstInApproach}|extThr={aircraft.AircraftStateFlags.assignedExtendedThreshold}", true);
        }

        // STAR last waypoint

        Waypoint lastWaypoint = flightPlan.assignedStar.ReturnLastWaypointInProcedure();

        // APP first waypoint

        Waypoint firstAppWaypoint = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
        Waypoint lastAppWaypoint = flightPlan.assignedApproach.ReturnLastWaypointInPath();

        float starToApp1stDist = TransformUtilities.WorldCoordDistanceMilesFloat(lastWaypoint.worldPos.worldCoord, firstAppWaypoint.worldPos.worldCoord);
        float app1stToAppLastDist = TransformUtilities.WorldCoordDistanceMilesFloat(firstAppWaypoint.worldPos.worldCoord, lastAppWaypoint.worldPos.worldCoord);

        Vector3 starLastWplocalized = flightPlan.assignedStar.ReturnLastWaypointInProcedure().worldPos.Position;
        Vector3 appFirstWplocalized = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false).worldPos.Position;
        int starInitAlt = firstAppWaypoint.plannedAlt;

        int maxAlt = flightPlan.assignedStar.ReturnLowestPlannedAlt();

        // Handle restrictions
        if (lastWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower || lastWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
            maxAlt = (maxAlt == -1) ? lastWaypoint.altRestrictionLower : Mathf.Min(maxAlt, lastWaypoint.altRestrictionLower);

        // A lowest altitude of -1 is replaced by the restriction value instead of being compared.
        // Lowest 9000 with an AtLower limit of 7000 gives 7000. Lowest -1 with a window of
        // 5000–8000 gives 8000.
        if (lastWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower)
            maxAlt = (maxAlt == -1) ? lastWaypoint.altRestrictionUpper : Mathf.Min(maxAlt, lastWaypoint.altRestrictionUpper);

        // An "at" restriction ignores the results above and uses the first approach waypoint's
        // altitude.
        if (lastWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.at)
            maxAlt = starInitAlt;

        if (useAircaftAltforMax) maxAlt = (int)aircraft.AircraftData.Altitude;

        // Zero or negative values, including a -1 left with no restriction, end up at the cruise
        // level after RoundToNearestThousand.
        if (maxAlt <= 0) maxAlt = int.Parse(flightPlan.planCruiseLevelFeet).RoundToNearestThousand();

        BuildApproach(flightPlan, airport, aircraft, starInitAlt, maxAlt, lastWaypoint, starLastWplocalized, appFirstWplocalized, starToApp1stDist, app1stToAppLastDist, bearing, ref path);

        return path;
    }

    /// <summary>
    /// SID version of the STAR join. The high altitude is the SID's highest planned altitude, or
    /// the aircraft altitude when requested. When that is 0 or less it falls back to the first
    /// approach waypoint's altitude, which makes the join level.
    /// </summary>
    public WaypointPath ReturnVectorsToApproachFromSid(Aircraft aircraft, Airport airport, FlightPlan flightPlan, bool useAircaftAltforMax)
    {
        WaypointPath path = new WaypointPath();

        Waypoint firstWaypoint = flightPlan.assignedApproach.Waypoints[0];

        Vector3 firstWaypointPos = firstWaypoint.worldPos.Position;
        Vector3 secondPoint = (!flightPlan.planHasApproach || flightPlan.assignedApproach.Waypoints.Count <= 1) ? airport.runwaysById[flightPlan.planDestRunway].ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold) : flightPlan.assignedApproach.Waypoints[1].worldPos.Position;

        int bearing = (int)PositionUtilities.ReturnHeadingFromVector((firstWaypointPos - secondPoint).normalized, 0);

        if (aircraft.IsPlayer)
        {
            WorldCoordinate firstWaypointCoord = firstWaypoint.worldPos.worldCoord;
            WorldCoordinate secondPointCoord = TransformUtilities.InverseTransformCoord(secondPoint, commonData.PlayerData);
            WorldCoordinate sidEndCoord = flightPlan.assignedSid.ReturnLastWaypointInProcedure().worldPos.worldCoord;
            WorldCoordinate acCoord = aircraft.WorldPosition.worldCoord;
            string secondPointName = flightPlan.assignedApproach.Waypoints.Count > 1 ? flightPlan.assignedApproach.Waypoints[1].nameId : "RWY" + flightPlan.planDestRunway + "_START";
            EventLogger.Log($"[VectorGen] callsign={flightPlan.planCallsign}|src=Sid|rwy={flightPlan.planDestRunway}|approach={flightPlan.approachName.text}|bearing={bearing}|appWpCount={flightPlan.assignedApproach.Waypoints.Count}|wp0={firstWaypoint.nameId}({firstWaypointCoord.latitude:F4},{firstWaypointCoord.longitude:F4})|wp1={secondPointName}({secondPointCoord.latitude:F4},{secondPointCoord.longitude:F4})|sidEnd=({sidEndCoord.latitude:F4},{sidEndCoord.longitude:F4})|ac=({acCoord.latitude:F4},{acCoord.longitude:F4},{(int)aircraft.AircraftData.Altitude}ft)|lastInSid1stInApp={flightPlan.lastInSidIsFirstInApproach}|extThr={aircraft.AircraftStateFlags.assignedExtendedThreshold}", true);
        }

        // SID last waypoint

        Waypoint lastWaypoint = flightPlan.assignedSid.ReturnLastWaypointInProcedure();

        // APP first waypoint

        Waypoint firstAppWaypoint = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
        Waypoint lastAppWaypoint = flightPlan.assignedApproach.ReturnLastWaypointInPath();

        float sidToApp1stDist = TransformUtilities.WorldCoordDistanceMilesFloat(lastWaypoint.worldPos.worldCoord, firstAppWaypoint.worldPos.worldCoord);
        float app1stToAppLastDist = TransformUtilities.WorldCoordDistanceMilesFloat(firstAppWaypoint.worldPos.worldCoord, lastAppWaypoint.worldPos.worldCoord);

        Vector3 sidLastWplocalized = flightPlan.assignedSid.ReturnLastWaypointInProcedure().worldPos.Position;
        Vector3 appFirstWplocalized = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false).worldPos.Position;
        int sidInitAlt = firstWaypoint.plannedAlt;

        int maxAlt = flightPlan.assignedSid.ReturnHighestPlannedAlt();

        if (useAircaftAltforMax) maxAlt = (int)aircraft.AircraftData.Altitude;
        if (maxAlt <= 0) maxAlt = sidInitAlt;

        BuildApproach(flightPlan, airport, aircraft, sidInitAlt, maxAlt, lastWaypoint, sidLastWplocalized, appFirstWplocalized, sidToApp1stDist, app1stToAppLastDist, bearing, ref path);

        return path;
    }


    /// <summary>
    /// This transitions from the last fix of the plan to the first waypoint in the approach or to the runway for visual approaches.
    /// </summary>
    private void BuildApproach(FlightPlan flightPlan, Airport airport, Aircraft aircraft, int startAlt, int maxAlt, Waypoint sidRouteStarFinal, Vector3 startPos, Vector3 endPos, float dist, float distAdjustment, int bearingAtEnd, ref WaypointPath returnPath)
    {
        // The approach is visual when the aircraft's approach type for the runway is Visual, or
        // when a visual arrival is forced and the plan does not end on the approach's first fix. A
        // selected approach overrides both with its own isVisual.
        bool isVisualApproach = aircraft.ReturnApproachType(airport, aircraft.FlightPlan.planDestRunway) == Airport.ApproachType.Visual || (flightPlan.forceVisualArrival && !flightPlan.lastInFpIsFirstInApproach);
        if (flightPlan.hasSelectedApproach) isVisualApproach = flightPlan.selectedApproach.isVisual;

        if (isVisualApproach) startAlt = airport.elevationFeet.RoundToNearestHundred(); // Visual approaches benefit from starting our base altitude at the airport elevation

        // Is the approach reachable with the current altitude and distance? If so, just connect to it.
        if (dist < 6f && maxAlt - startAlt < (int)(dist * 300f))
        {
            // The short join applies when the end fix is under 6 miles away and the height to
            // cover is less than 300 ft per mile of that distance. At 5 miles that allows 1500 ft,
            // so 3000 to 4000 ft qualifies but 3000 to 5000 ft does not. Callers passing
            // float.MaxValue never take it.
            if (isVisualApproach)
            {
                List<Waypoint> newApproachPath = CalculateVisualApproachVectors(flightPlan, startPos, aircraft, airport, startAlt, maxAlt);
                // Visual vectors are built from the runway outward, so they are reversed to run
                // from the last fix to the runway before loading.
                newApproachPath.Reverse();
                returnPath.PopulatePath(newApproachPath, true);
                returnPath.CalculateAltitudesOnPath(startAlt, maxAlt);
            }
            else
            {
                // Use a waypoint we can tag as a join point between the ends of the routes
                // We specifically don't want to use the Waypoint stars/approach/sid because these are fixes that might need clamping
                WorldPosition newPosition = new WorldPosition(sidRouteStarFinal.worldPos.worldCoord, commonData.PlayerData);

                // The join point is a new waypoint at the end fix's coordinate, tagged as a TOD
                // clamp and planned at maxAlt, rather than the end fix itself.
                Waypoint todClampPoint = new Waypoint(newPosition, false);
                todClampPoint.SetVectorName("ApproachConnect", 1);
                todClampPoint.isTodClamp = true;
                todClampPoint.plannedAlt = maxAlt;
                List<Waypoint> pathList = new List<Waypoint> { todClampPoint };
                returnPath.PopulatePath(pathList, true);
            }
        }
        else
        {
            List<Waypoint> newApproachPath = isVisualApproach ? CalculateVisualApproachVectors(flightPlan, startPos, aircraft, airport, startAlt, maxAlt) :
                                                                   CalculateILSApproachVectors(aircraft, startPos, endPos, startAlt, maxAlt, bearingAtEnd, distAdjustment, commonData);
            newApproachPath.Reverse();
            returnPath.PopulatePath(newApproachPath, true);
            returnPath.CalculateAltitudesOnPath(startAlt, maxAlt);
            // For ILS joins, the last loaded vector is removed so the path hands over to the
            // approach waypoints appended next.
            if (!isVisualApproach) returnPath.Waypoints.RemoveAt(newApproachPath.Count - 1);
        }
        // Visual paths already end at the runway, so approach waypoints are appended only for
        // non-visual joins, after either the short join or the full vectors.
        if (!isVisualApproach) returnPath.AddWaypointsToPath(flightPlan.assignedApproach.Waypoints, true);
    }

    /// <summary>
    /// Asks the CommonData vector callback for an ILS intercept path, with the final leg shortened
    /// by distInApproach. A 10 nm performance final leg with distInApproach 4 gives 6 nm, and with
    /// 12 it gives 0. It may then insert a buffer waypoint, and tags every waypoint except the last
    /// as a TOD clamp and as not part of the approach.
    /// </summary>
    private List<Waypoint> CalculateILSApproachVectors(Aircraft aircraft, Vector3 startPos, Vector3 endPos, int endAlt, int maxAlt, int bearing, float distInApproach, CommonData commonData, bool forceQuadrant4 = false)
    {
        float nmFinalLeg = Mathf.Max(aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance - distInApproach, 0f);
        float nmBaseLeg = aircraft.AircraftPerformanceData.arrivalLegs.baseLegDistance;
        // The value 2 goes in the argument slot where GenerateGoAroundPath passes distOverFix. The
        // "ILS" name and the final true distinguish this call from the go-around one.
        List<Waypoint> oobWaypoints = commonData.OnReturnVectorPath.Invoke("ILS", startPos, endPos, bearing, nmFinalLeg, 2, nmBaseLeg, forceQuadrant4, true);

        // Log full generated path for diagnostics
        if (aircraft.IsPlayer)
        {
            float perfFinalLeg = aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance;
            var runwayStart = TransformUtilities.InverseTransformCoord(startPos, commonData.PlayerData);
            var faf = TransformUtilities.InverseTransformCoord(endPos, commonData.PlayerData);
            var pathSb = new System.Text.StringBuilder();
            for (int p = 0; p < oobWaypoints.Count; p++)
            {
                var wpCoord = oobWaypoints[p].worldPos.worldCoord;
                pathSb.Append($"[{p}]({wpCoord.latitude:F4},{wpCoord.longitude:F4}) ");
            }
            // Diagnostics are logged only for the player aircraft, listing every generated
            // coordinate in order.
            EventLogger.Log($"[ILSVectorCalc] callsign={aircraft.FlightPlan.planCallsign}|bearing={bearing}|perfFinalLeg={perfFinalLeg:F1}|distInApproach={distInApproach:F1}|finalLegDist={nmFinalLeg:F1}|baseLegDist={nmBaseLeg:F1}|maxAlt={maxAlt}|endAlt={endAlt}|start=({runwayStart.latitude:F4},{runwayStart.longitude:F4})|end=({faf.latitude:F4},{faf.longitude:F4})|vecCount={oobWaypoints.Count}|generated={pathSb}", true);
        }

        // When the second-to-last vector is more than 5 miles from startPos, a buffer waypoint is
        // inserted before the last element, 10% of the way from that vector toward startPos. At 20
        // miles it sits 2 miles from the vector.
        if (oobWaypoints.Count > 1)
        {
            WorldPosition runwayWp = new(TransformUtilities.InverseTransformCoord(startPos, commonData.PlayerData), commonData.PlayerData);
            WorldCoordinate lastVectorCoord = oobWaypoints[^2].worldPos.worldCoord;

            float distToLastWp = TransformUtilities.WorldCoordDistanceMilesFloat(runwayWp.worldCoord, lastVectorCoord);
            if (distToLastWp > 5f)
            {
                WorldPosition lerpCoord = new(TransformUtilities.LerpWorldCoords(lastVectorCoord, runwayWp.worldCoord, 0.1f), commonData.PlayerData);

                Waypoint bufferVecWp = new(lerpCoord, false);
                bufferVecWp.SetVectorName("ILS_BUFFER", oobWaypoints.Count - 1);
                oobWaypoints.Insert(oobWaypoints.Count - 1, bufferVecWp);
            }
        }

        // Clamp so it doesn't change altitudes on the first waypoint of the procedure
        for (int i = 0; i < oobWaypoints.Count - 1; i++)
        {
            Waypoint oob = oobWaypoints[i];
            oob.isTodClamp = true;
            oob.isApproach = false;
            oobWaypoints[i] = oob;
        }

        return oobWaypoints;
    }

    /// <summary>
    /// Builds a visual pattern as a list from the runway outward: landing point, a point 1.5 nm out
    /// on final, the final-leg start, an optional base-leg point, an optional buffer, then the last
    /// fix. Callers reverse it. If these legs do not use up the descent distance needed between the
    /// two altitudes, it rebuilds with the final leg 1 nm longer, up to 11 extra nm, and returns
    /// the last list built.
    /// </summary>
    public List<Waypoint> CalculateVisualApproachVectors(FlightPlan flightPlan, Vector3 lastFixPos, Aircraft aircraft, Airport airport, int startAlt, int maxAlt, int attempts = 0)
    {
        List<Waypoint> newApproach = new();

        float finalNm = aircraft.AircraftPerformanceData.arrivalLegs.finalLegDistance + attempts; // Each attempt pushes the final leg further out
        float nmBaseLeg = aircraft.AircraftPerformanceData.arrivalLegs.baseLegDistance;
        string destinationRunway = flightPlan.planDestRunway;
        RunwayDetails runway = airport.runwaysById[destinationRunway];
        Vector3 landPos = runway.ReturnLandPos(commonData.PlayerData);
        Vector3 endPos = runway.ReturnEndPos(commonData.PlayerData);
        Vector3 runwayDir = (endPos - landPos).normalized;
        Vector3 reverseRunwayDir = (landPos - endPos).normalized;

        // Add a vector on final 1.5 nm out from the runway
        float perfectMileAway = 1.5f;
        WorldCoordinate lastFixCoord = TransformUtilities.InverseTransformCoord(lastFixPos, commonData.PlayerData);
        // This point lies 1.5 nm back from the landing point along the reverse runway direction,
        // which puts it out on final.
        Vector3 runwayVectorPos = landPos + (reverseRunwayDir * TransformUtilities.NauticalMilesToMeters(perfectMileAway));

        // tenMileOut is finalNm from the landing point on the same line. A 6 nm performance final
        // leg on the second attempt puts it 7 nm out.
        Vector3 tenMileOut = landPos + (reverseRunwayDir * TransformUtilities.NauticalMilesToMeters(finalNm));

        // The descent distance, in miles, for dropping from maxAlt to startAlt, using 3 as the
        // ratio elsewhere in this class. Each leg's length is subtracted from it below, and
        // anything left positive at the end triggers a retry.
        float distUntilClimb = Mathf.Max(AltitudeUtilities.ReturnMilesForDescent(maxAlt - startAlt, 3f), 0);

        // If the last fix lies ahead of the final leg start, a base leg is needed
        Vector3 vecLast2 = (lastFixPos - tenMileOut).normalized;
        // 0.259 is about cos 75°. The base leg is added when the last fix lies within about 75° of
        // the runway direction as seen from the final-leg start, which puts it ahead of that point
        // in the landing direction.
        bool doesLastFixAndRunwayAngleClear = Vector3.Dot(runwayDir, vecLast2) > 0.259f;

        #region Code to setup initial waypoints

        int vectorCounter = 0;

        // Runway start

        WorldPosition runwayWorldPosition = new WorldPosition(TransformUtilities.InverseTransformCoord(landPos, commonData.PlayerData), commonData.PlayerData);

        Waypoint runwayWaypoint = new Waypoint(runwayWorldPosition, false);
        runwayWaypoint.isRunway = true;
        runwayWaypoint.isFinal = true;
        runwayWaypoint.SetName("RunwayArrival", "RunwayArrival", commonData);
        runwayWaypoint.isTodClamp = true;
        newApproach.Add(runwayWaypoint);

        // Part 1, straight line 1.5 nm out from runway

        WorldPosition runwayVectorPosition = new WorldPosition(TransformUtilities.InverseTransformCoord(runwayVectorPos, commonData.PlayerData), commonData.PlayerData);
        Waypoint runwayVectorWaypoint = new Waypoint(runwayVectorPosition, false);
        runwayVectorWaypoint.isFinal = true;
        runwayVectorWaypoint.SetVectorName("Visual", ++vectorCounter);
        runwayVectorWaypoint.isTodClamp = true;
        newApproach.Add(runwayVectorWaypoint);

        // Part 2, subtract 1.5nm this
        distUntilClimb -= TransformUtilities.WorldCoordDistanceMilesFloat(runwayVectorWaypoint.worldPos.worldCoord, runwayWaypoint.worldPos.worldCoord);

        // Part 3, final leg distance out from runway start 
        WorldPosition tenMileVectorPosition = new WorldPosition(TransformUtilities.InverseTransformCoord(tenMileOut, commonData.PlayerData), commonData.PlayerData);
        Waypoint tenMileVectorWaypoint = new Waypoint(tenMileVectorPosition, false);
        tenMileVectorWaypoint.isFinal = true;
        tenMileVectorWaypoint.SetVectorName("Visual", ++vectorCounter);
        tenMileVectorWaypoint.isTodClamp = true;
        newApproach.Add(tenMileVectorWaypoint);

        // Part 4, subtract the final leg this
        distUntilClimb -= TransformUtilities.WorldCoordDistanceMilesFloat(tenMileVectorWaypoint.worldPos.worldCoord, runwayVectorWaypoint.worldPos.worldCoord);
        WorldCoordinate lastVectorCoord = tenMileVectorPosition.worldCoord;

        // Part 5, Angle fix to last fix if needed
        if (doesLastFixAndRunwayAngleClear)
        {
            // The base-leg direction is the runway direction turned 120° in the horizontal plane.
            // The sign of the turn depends on which side of the runway direction the last fix
            // lies. The point sits nmBaseLeg from the final-leg start.
            int rightWp = PositionUtilities.ReturnLeftRightFromVectors(runwayDir, vecLast2) == PositionUtilities.LeftRight.Right ? -1 : 1;

            float t = Mathf.Deg2Rad * 120f;
            float angle = t * rightWp;
            Vector3 v3 = new(runwayDir.x, 0, runwayDir.z);
            v3 = v3.normalized;
            float x = Mathf.Cos(angle) * v3.x - Mathf.Sin(angle) * v3.z;
            float z = Mathf.Sin(angle) * v3.x + Mathf.Cos(angle) * v3.z;
            Vector3 nmBaseLegPos = new(x, 0, z);
            nmBaseLegPos = nmBaseLegPos.normalized;

            WorldCoordinate vectorCoord = TransformUtilities.InverseTransformCoord(tenMileOut + (nmBaseLegPos * TransformUtilities.NauticalMilesToMeters(nmBaseLeg)), commonData.PlayerData);
            WorldPosition nmBaseLegWp = new WorldPosition(vectorCoord, commonData.PlayerData);
            Waypoint nmBaseLegWaypoint = new Waypoint(nmBaseLegWp, false);
            nmBaseLegWaypoint.SetVectorName("Visual", ++vectorCounter);
            nmBaseLegWaypoint.isTodClamp = true;
            newApproach.Add(nmBaseLegWaypoint);
            lastVectorCoord = vectorCoord;

            // Part 6, subtract nmBaseLeg this
            distUntilClimb -= TransformUtilities.WorldCoordDistanceMilesFloat(nmBaseLegWaypoint.worldPos.worldCoord, tenMileVectorWaypoint.worldPos.worldCoord);
        }

        // Part 7, lastPos
        WorldPosition lastPositionVector = new WorldPosition(TransformUtilities.InverseTransformCoord(lastFixPos, commonData.PlayerData), commonData.PlayerData);
        // The distance is measured from the final-leg start, or from the base point when one was
        // added.
        float distanceToLast = TransformUtilities.WorldCoordDistanceMilesFloat(lastPositionVector.worldCoord, lastVectorCoord);
        bool appendLastWaypoint = false;
        // A buffer is added when the last fix is over 5 miles from the previous vector and the
        // remaining descent distance is positive but shorter than that leg. It sits at
        // remaining/leg of the way, clamped to 0.25–0.75. Remaining 3 over 20 miles gives 0.15,
        // raised to 0.25, so 5 miles out.
        if (distanceToLast > 5 && distUntilClimb > 0 && distUntilClimb < distanceToLast)
        {
            float range = Mathf.Clamp(distUntilClimb / distanceToLast, 0.25f, 0.75f);

            WorldPosition lerpCoord = new(TransformUtilities.LerpWorldCoords(lastVectorCoord, lastPositionVector.worldCoord, range), commonData.PlayerData);

            Waypoint bufferVecWp = new(lerpCoord, false);
            bufferVecWp.SetVectorName("Visual", ++vectorCounter);
            bufferVecWp.isTodClamp = true;
            newApproach.Add(bufferVecWp);

            appendLastWaypoint = true;
        }

        // Part 7, lastPos
        Waypoint lastWaypoint = new Waypoint(lastPositionVector, false);
        lastWaypoint.SetVectorName("Visual", ++vectorCounter);
        // The last fix is a TOD clamp only when no buffer comes before it.
        lastWaypoint.isTodClamp = !appendLastWaypoint;
        lastWaypoint.isRoute = true;
        newApproach.Add(lastWaypoint);

        // Part 8, subtract last1 this
        distUntilClimb -= TransformUtilities.WorldCoordDistanceMilesFloat(lastWaypoint.worldPos.worldCoord, lastVectorCoord);
        distUntilClimb -= TransformUtilities.WorldCoordDistanceMilesFloat(lastFixCoord, lastWaypoint.worldPos.worldCoord);

        // Each retry rebuilds the whole list with the final leg 1 nm longer. A remaining distance
        // of 0 or less, or the attempt limit, ends the recursion.
        if (distUntilClimb > 0 && attempts <= 10) // Limit the number of retries
        {
            return CalculateVisualApproachVectors(flightPlan, lastFixPos, aircraft, airport, startAlt, maxAlt, attempts + 1);
        }

        #endregion

        return newApproach;
    }

    #endregion

    /// <summary>
    /// Rebuilds the destination side of the aircraft's plan on a copy. It runs STAR generation,
    /// pruning, approach generation, the join, validation, the altitude and flag passes, and the
    /// go-around, then copies the arrival fields back. It returns false at the first failure,
    /// before any field is copied back or the airport's approach type changes. It returns true when
    /// the runway, STAR or approach name differs, or always when the runway assignment is locked.
    /// </summary>
    public bool RegenerateDestinationPlan(Airport airport, Aircraft aircraft, CommonData commonData)
    {
        FlightPlan plan = aircraft.FlightPlan;
        // CopyProceduresFromFlightPlan supplies the working plan that every later step changes,
        // and the live plan is only assigned to at the end.
        FlightPlan newPlan = FlightPlan.CopyProceduresFromFlightPlan(plan, commonData);

        (Airport.ApproachType newApproachType, Airport.ApproachType newApproachConditions) = airport.QueryApproachTypeFromMetar(newPlan.planDestRunway, commonData);

        bool isValid = true; // This is set to true because even if your plan is BEFORE the approach, it still counts as valid. The only way for it to be invalid
                             // is if you're at the approach already and direct to an enroute transition (which would undo the approach). Since plans can only be made
                             // in pre-approach phases, this means they will always be "valid".
        string errorCode = string.Empty;
        if (newPlan.planHasStar)
        {
            (isValid, errorCode) = ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(newPlan, commonData, aircraft.IsPlayer);
        }

        if (!isValid) return false;

        PruneErroneousWaypoints(newPlan, commonData);

        // The destination runway must exist in the airport before its FAF altitude can be read as
        // the shelf altitude.
        if (!airport.runwaysById.ContainsKey(newPlan.planDestRunway)) return false;

        newPlan.shelfAltitide = airport.runwaysById[newPlan.planDestRunway].fafAltitude;

        // An approach is generated for procedure airports and for any plan with a STAR or route.
        // Otherwise the join below works with the approach state of the copied plan.
        if (airport.approachType == Airport.ApproachType.Procedure || newPlan.planHasStar || newPlan.planHasRoute)
        {
            // Generate the actual approach
            (isValid, errorCode) = ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(newPlan.planDestRunway, newPlan, airport, commonData);
            if (!isValid) return false;

            // Align the STAR/ROUTE end with the approach start
            if (newPlan.lastInStarIsFirstInApproach)
            {
                Waypoint lastStarWpt = newPlan.assignedStar.ReturnLastWaypointInProcedure();
                Waypoint firstAppWpt = newPlan.assignedApproach.ReturnFirstWaypointInPath(false);
                if (lastStarWpt.nameId == firstAppWpt.nameId)
                {
                    // The STAR's joint fix takes the first approach altitude, so both segments
                    // plan the same height at the handover.
                    newPlan.assignedStar.UpdatePlannedAltWaypoint(lastStarWpt.nameId, firstAppWpt.plannedAlt);
                }
            }
        }


        // Connect the end of the plan to the approach

        ConnectDestAirportToLastFixInRoute(aircraft, airport, newPlan);


        // The join's result is not checked here. ValidateApproachWaypoints decides instead, and it
        // may promote an IAF to IF in newPlan.
        if (!ValidateApproachWaypoints(newPlan))
        {
            return false;
        }

        // This sequence is the same as in RegenerateApproach. AssignLocalizerAlignedWaypoints runs
        // before and after the altitude passes and sets the same flags both times from the same
        // inputs.
        AssignLocalizerAlignedWaypoints(newPlan, airport);
        TrySetAltsAcrossAllFlightSegments(newPlan, aircraft.IsPlayer);
        TryCopyAltsFromStartToEndFixes(newPlan, aircraft.IsPlayer);
        SetAltitudeOnArrivalRunway(airport, newPlan);
        AssignLocalizerAlignedWaypoints(newPlan, airport);
        AssignWaypointsPastIfOrIaf(newPlan);
        newPlan.DefineJointFixes();

        // The go-around is built after the altitude and flag passes, because it reads the
        // approach's IF and planned altitudes.
        GenerateGoAroundPath(newPlan, airport, aircraft.AircraftStateFlags.assignedExtendedThreshold);

        // The airport's approach type and conditions from the METAR query are applied only after
        // every check has passed.
        airport.SetApproachType(newApproachType);
        airport.SetApproachConditions(newApproachConditions);

        // Players are compared against the SimBrief STAR. A locked runway assignment makes
        // isIdentical false, so the method reports a change.
        string currentStar = aircraft.IsPlayer ? plan.simbriefPlannedStar : plan.plannedStar;
        bool isIdentical = plan.planDestRunway == newPlan.planDestRunway
                       && currentStar == newPlan.plannedStar
                       && plan.approachNameRaw == newPlan.approachNameRaw
                       && !plan.lockRunwayAssignment;

        // Update plan
        plan.planDestRunway = newPlan.planDestRunway;
        // Only arrival fields are copied back. The live plan's departure, SID and route fields
        // stay as they were, even though pruning may have changed them on the copy.
        plan.assignedApproach = newPlan.assignedApproach;
        plan.assignedStar = newPlan.assignedStar;
        plan.plannedStar = newPlan.plannedStar;
        plan.plannedStarX = newPlan.plannedStarX;
        plan.planHasStar = newPlan.planHasStar;
        plan.goAround = newPlan.goAround;
        plan.shelfAltitide = newPlan.shelfAltitide;
        plan.approachNameRaw = newPlan.approachNameRaw;
        plan.approachName = newPlan.approachName;
        plan.plannedApproachX = newPlan.plannedApproachX;
        plan.plannedApproachTransitionCount = newPlan.plannedApproachTransitionCount;
        plan.lastInRouteIsFirstInStar = newPlan.lastInRouteIsFirstInStar;
        plan.lastInRouteIsFirstInApproach = newPlan.lastInRouteIsFirstInApproach;
        plan.lastInSidIsFirstInApproach = newPlan.lastInSidIsFirstInApproach;
        plan.lastInStarIsFirstInApproach = newPlan.lastInStarIsFirstInApproach;

        return !isIdentical;
    }

    /// <summary>
    /// Regenerates only the approach. It prunes a copy and generates the approach for the
    /// destination runway. It joins from the aircraft's position when its current waypoint is on
    /// the approach or when forced; otherwise it joins from the end of the plan using the
    /// aircraft's altitude. It then validates, runs the altitude and flag passes, and copies the
    /// approach fields back. Unlike RegenerateDestinationPlan, it builds no go-around and returns
    /// true on every success.
    /// </summary>
    public bool RegenerateApproach(Airport airport, Aircraft aircraft, CommonData commonData, bool forceToAircraftPosiiton = false)
    {
        FlightPlan plan = aircraft.FlightPlan;
        FlightPlan newPlan = FlightPlan.CopyProceduresFromFlightPlan(plan, commonData);

        (Airport.ApproachType newApproachType, Airport.ApproachType newApproachConditions) = airport.QueryApproachTypeFromMetar(newPlan.planDestRunway, commonData);

        bool isValid = true; // This is set to true because even if your plan is BEFORE the approach, it still counts as valid. The only way for it to be invalid
                             // is if you're at the approach already and direct to an enroute transition (which would undo the approach). Since plans can only be made
                             // in pre-approach phases, this means they will always be "valid".
        string errorCode = string.Empty;
        // Pruning runs before the approach is generated, so the approach and the joint-fix checks
        // see the trimmed segments.
        PruneErroneousWaypoints(newPlan, commonData);

        (isValid, errorCode) = ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(newPlan.planDestRunway, newPlan, airport, commonData);
        if (!isValid) return false;

        if (newPlan.lastInStarIsFirstInApproach)
        {
            Waypoint lastStarWpt = newPlan.assignedStar.ReturnLastWaypointInProcedure();
            Waypoint firstAppWpt = newPlan.assignedApproach.ReturnFirstWaypointInPath(false);
            if (lastStarWpt.nameId == firstAppWpt.nameId)
            {
                // The STAR/approach joint fix takes the regenerated aircraft's current altitude.
                newPlan.assignedStar.UpdatePlannedAltWaypoint(lastStarWpt.nameId, (int)aircraft.AircraftData.Altitude);
            }
        }

        // If the aircraft's current waypoint is an approach waypoint we rebuild the new approach from the aircraft position, otherwise we connect to the plan.

        Waypoint currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
        // An invalid current waypoint counts as not being on the approach, so the plan-end join is
        // used.
        bool shouldConnectAircraftPositionToApproach = !currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.isApproach;

        if (shouldConnectAircraftPositionToApproach || forceToAircraftPosiiton)
        {
            newPlan.assignedApproach = ReturnVectorsFromApproachToAircraft(aircraft, airport, newPlan);
        }
        else
        {
            // Passing true makes the join use the aircraft's current altitude as its upper
            // altitude.
            ConnectDestAirportToLastFixInRoute(aircraft, airport, newPlan, true);
        }

        if (!ValidateApproachWaypoints(newPlan))
        {
            return false;
        }

        AssignLocalizerAlignedWaypoints(newPlan, airport);
        TrySetAltsAcrossAllFlightSegments(newPlan, aircraft.IsPlayer);
        TryCopyAltsFromStartToEndFixes(newPlan, aircraft.IsPlayer);
        SetAltitudeOnArrivalRunway(airport, newPlan);
        AssignLocalizerAlignedWaypoints(newPlan, airport);
        AssignWaypointsPastIfOrIaf(newPlan);
        newPlan.DefineJointFixes();

        airport.SetApproachType(newApproachType);
        airport.SetApproachConditions(newApproachConditions);

        // Update plan
        plan.assignedApproach = newPlan.assignedApproach;
        plan.approachNameRaw = newPlan.approachNameRaw;
        plan.approachName = newPlan.approachName;
        plan.plannedApproachX = newPlan.plannedApproachX;
        plan.plannedApproachTransitionCount = newPlan.plannedApproachTransitionCount;
        plan.lastInRouteIsFirstInStar = newPlan.lastInRouteIsFirstInStar;
        plan.lastInRouteIsFirstInApproach = newPlan.lastInRouteIsFirstInApproach;
        plan.lastInSidIsFirstInApproach = newPlan.lastInSidIsFirstInApproach;
        plan.lastInStarIsFirstInApproach = newPlan.lastInStarIsFirstInApproach;

        AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

        // Restore path to current FPL waypoint
        if (shouldConnectAircraftPositionToApproach)
        {
            // The live path is reloaded with the new approach only when the aircraft was already
            // on the approach. A forced rebuild alone does not reload it.
            aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
            stateFlags.hasApproachChanged = true;
        }

        // Reset the IATC part for the aircraft for recleared approaches
        stateFlags.hasSpokenVectorsForApproach = false;
        stateFlags.hasApproachInstruction = false;
        stateFlags.wasInVectorInstruction = false;
        stateFlags.hasSpokenVectorsAirport = false;
        stateFlags.isClearedIaf = false;
        stateFlags.isClearedIf = false;
        stateFlags.calledEstablished = false;
        stateFlags.waitingCallFieldInSight = false;
        stateFlags.calledFieldInSight = false;
        stateFlags.needsSpeakLeavingStar = false;
        stateFlags.hasSpokenLeavingStar = false;
        // -1 is the value this flag is reset to along with the other leaving-STAR flags.
        stateFlags.leavingStarInstructionTime = -1f;
        stateFlags.hasEnteredManualTurnLeg = false;
        stateFlags.currentVectorInstruction.ResetInstruction();
        stateFlags.lastVectorInstruction.ResetInstruction();
        stateFlags.customVectorInstruction.ResetInstruction();

        return true;
    }

    /// <summary>
    /// Picks a departure runway unless told to skip, then regenerates the SID on a copy, prunes it,
    /// copies joint altitudes, computes SID climb altitudes and copies the departure fields, route
    /// and approach back. It returns false when the chosen runway equals the current one, with
    /// nothing changed, or when SID generation fails, and true otherwise. With skipRunwayUpdate the
    /// current runway is kept and the rest still runs.
    /// </summary>
    public bool RegenerateDeparturePlan(Airport airport, Aircraft aircraft, CommonData commonData, bool skipRunwayUpdate = false, bool ignoreRunwayLength = false)
    {
        FlightPlan newPlan = FlightPlan.CopyProceduresFromFlightPlan(aircraft.FlightPlan, commonData);

        if (!skipRunwayUpdate)
        {
            newPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData, ignoreRunwayLength);
            if (newPlan.planDepartRunway == aircraft.FlightPlan.planDepartRunway)
            {
                return false;
            }
            else
            {
                // Reaching here means the selected runway differs from the planned one, and the
                // change is logged before regeneration continues.
                EventLogger.Log("[AirportOps] Planned departure runway is not active, updated to closest active " + newPlan.planDepartRunway, false);
            }
        }

        (Airport.ApproachType newApproachType, Airport.ApproachType newApproachConditions) = airport.QueryApproachTypeFromMetar(newPlan.planDepartRunway, commonData);

        bool isValid = true;
        string errorCode = string.Empty;

        if (newPlan.planHasSid)
        {
            (isValid, errorCode) = ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(newPlan, commonData, aircraft.AircraftPerformanceData, aircraft.IsPlayer);
        }

        if (!isValid) return false;

        PruneErroneousWaypoints(newPlan, commonData);
        TryCopyAltsFromStartToEndFixes(newPlan, aircraft.IsPlayer);
        CalculateSidAltitudes(newPlan, airport, aircraft.AircraftPerformanceData);
        newPlan.DefineJointFixes();

        airport.SetApproachType(newApproachType);
        airport.SetApproachConditions(newApproachConditions);

        // The route and approach are copied back as well, because pruning and
        // TryCopyAltsFromStartToEndFixes may have changed them on the copy.
        aircraft.FlightPlan.planDepartRunway = newPlan.planDepartRunway;
        aircraft.FlightPlan.assignedApproach = newPlan.assignedApproach;
        aircraft.FlightPlan.assignedSid = newPlan.assignedSid;
        aircraft.FlightPlan.plannedSid = newPlan.plannedSid;
        aircraft.FlightPlan.plannedSidX = newPlan.plannedSidX;
        aircraft.FlightPlan.planHasSid = newPlan.planHasSid;
        aircraft.FlightPlan.route = newPlan.route;
        aircraft.FlightPlan.planHasRoute = newPlan.planHasRoute;
        aircraft.FlightPlan.lastInSidIsFirstInRoute = newPlan.lastInSidIsFirstInRoute;
        aircraft.FlightPlan.lastInSidIsFirstInApproach = newPlan.lastInSidIsFirstInApproach;

        return true;
    }

    /// <summary>
    /// Loads the aircraft's WaypointPath with the first segment that has at least two waypoints:
    /// SID, then route, then STAR. It falls back to the whole plan from ReturnCompletePath. An
    /// existing path is left alone unless forced, and nothing happens while the aircraft is cleared
    /// direct to the airport.
    /// </summary>
    public static void TryAssignAircraftFlightPath(Aircraft aircraft, bool forceUpdate = false)
    {
        if (aircraft.WaypointPath.HasWaypoints && !forceUpdate) return;

        if (aircraft.AircraftStateFlags.isInClearedDirectToAirportSegment) return;

        List<Waypoint> waypointList = new List<Waypoint>();

        // These local flags require at least two waypoints, unlike the plan's own planHas flags,
        // so a one-fix segment is skipped.
        bool planHasSid = aircraft.FlightPlan.assignedSid.Path.HasAtLeastTwoWaypoints;
        bool planHasRoute = aircraft.FlightPlan.route.HasAtLeastTwoWaypoints;
        bool planHasStar = aircraft.FlightPlan.assignedStar.Path.HasAtLeastTwoWaypoints;

        if (planHasSid)
        {
            waypointList.AddRange(aircraft.FlightPlan.assignedSid.Path.Waypoints);
        }
        else if (planHasRoute)
        {
            waypointList.AddRange(aircraft.FlightPlan.route.Waypoints);
        }
        else if (planHasStar)
        {
            waypointList.AddRange(aircraft.FlightPlan.assignedStar.Path.Waypoints);
        }
        else
        {
            waypointList.AddRange(aircraft.FlightPlan.ReturnCompletePath(false, false, false, false).Waypoints);
        }

        // A forced update clears first, so the new list replaces the old path instead of following
        // it.
        if (forceUpdate) aircraft.WaypointPath.ClearPath();
        aircraft.WaypointPath.AddWaypointsToPath(waypointList, true);
    }

    /// <summary>
    /// Sets an aircraft's flight phase state from the perspective of the player.
    /// </summary>
    /// <param name="aircraft"></param>
    /// <param name="phase"></param>
    /// <returns></returns>
    public static bool SetFlightPhase(Aircraft aircraft, int phase, CommonData commonData)
    {
        AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
        string departureIcao = aircraft.FlightPlan.planDepartureIcao;

        // Granted before the phase switch, so every phase, including the default branch, starts
        // with an IFR clearance.
        stateFlags.hasIfrClearance = true; // We can assume the aircraft has an IFR clearance in pretty much all cases

        bool hasAtLeastOneVector = aircraft.FlightPlan.assignedApproach.Waypoints.Any(w => w.isVectorBetweenLegs); // This is used to determine if the aircraft can skip leaving STAR instruction 

        // hasDescentApproachTransition is set when a transition is named, the plan counts more
        // than one transition, and the approach contains a vector between legs. It is never
        // cleared here.
        if (!string.IsNullOrEmpty(aircraft.FlightPlan.plannedApproachX)
            && aircraft.FlightPlan.plannedApproachTransitionCount > 1
            && hasAtLeastOneVector)
            aircraft.AircraftStateFlags.hasDescentApproachTransition = true;

        // Any value other than 1, 2 or 3 regenerates the departure plan and vectors, and returns
        // false only when the departure ICAO is unknown.
        switch (phase)
        {
            // Liftoff
            case 1:

                stateFlags.hasTakeoffClearance = true;

                bool regenFlag = false;
                // An aircraft already above its planned cruise level raises the cruise level to
                // its own altitude after RoundToNearestThousand, and the segment altitudes are
                // recomputed to match.
                if ((int)aircraft.AircraftData.Altitude > int.Parse(aircraft.FlightPlan.planCruiseLevelFeet))
                {
                    int roundNum = ((int)aircraft.AircraftData.Altitude).RoundToNearestThousand();
                    aircraft.FlightPlan.planCruiseLevelFeet = roundNum.ToString();
                    regenFlag = true;
                }

                aircraft.AircraftStateFlags.SetAssignedAltitude(int.Parse(aircraft.FlightPlan.planCruiseLevelFeet), false);

                // TrySetAltsAcrossAllFlightSegments returns early when the approach is empty, in
                // which case only the cruise level changes.
                if (regenFlag) Singleton<FlightPlanningUtilities>.main.TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);

                if (aircraft.FlightPlan.planHasRoute)
                {
                    aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.route.Waypoints, true);
                }


                break;

            // Cruise level
            case 2:
                string destinationIcao = aircraft.FlightPlan.planDestinationIcao;

                // Update whether TRACON handles approach exclusively
                if (commonData.AirportData.AirportsByIcao.ContainsKey(destinationIcao))
                {
                    Airport destinationAirport = commonData.AirportData.AirportsByIcao[destinationIcao];
                    // Reached only when the destination is in AirportsByIcao. An unknown
                    // destination keeps the previous traconHandlesApproach value.
                    stateFlags.traconHandlesApproach = destinationAirport.hasApproachFrequency;
                }

                // Clear any pending clearance flags
                if (stateFlags.hasTakeoffClearance)
                {
                    stateFlags.hasTakeoffClearance = false;
                }

                stateFlags.waitingCallReadyDescent = true;
                stateFlags.hasDescentInstruction = true;
                stateFlags.hasReachedCruise = true;

                FlightPlan flightPlan = aircraft.FlightPlan; // just to clean things up a bit
                if (!stateFlags.enteredGoAroundState)
                {
                    // routeIsOnlyFixInRoute is true when the STAR holds at most one waypoint and
                    // that STAR end is also the approach's first fix. Such a plan loads the
                    // approach directly.
                    bool routeIsOnlyFixInRoute = flightPlan.planHasStar && flightPlan.lastInStarIsFirstInApproach && flightPlan.assignedStar.Path.Waypoints.Count <= 1;
                    if (flightPlan.planHasStar && !routeIsOnlyFixInRoute)
                    {
                        // Skip star if appropriate
                        bool skipStar = false;
                        if (flightPlan.planHasApproach)
                        {
                            List<Waypoint> waypointsFromStarToApp = new List<Waypoint>(flightPlan.assignedStar.Path.Waypoints);
                            waypointsFromStarToApp.AddRange(flightPlan.assignedApproach.Waypoints);
                            // The waypoint that ReturnCurrentWaypointFromPath picks from the STAR
                            // followed by the approach, for the aircraft's scene position, decides
                            // whether the STAR is skipped. If it is an approach waypoint, the path
                            // goes straight to the approach.
                            Waypoint currentWaypoint = WaypointPath.ReturnCurrentWaypointFromPath(waypointsFromStarToApp, aircraft.transform.position);

                            if (!currentWaypoint.Equals(Waypoint.invalidWaypoint) && currentWaypoint.isApproach)
                            {
                                skipStar = true;
                            }
                        }

                        if (skipStar)
                            aircraft.WaypointPath.PopulatePath(flightPlan.assignedApproach.Waypoints, true);
                        else
                            aircraft.WaypointPath.PopulatePath(flightPlan.assignedStar.Path.Waypoints, true);
                    }
                    else if (routeIsOnlyFixInRoute && flightPlan.planHasApproach)
                    {
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
                    }
                    else if (flightPlan.planHasRoute)
                    {
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.route.Waypoints, true);
                    }
                }

                // Force re-evaluate assigned runway for player aircraft when they reach cruise
                bool preempted;
                string validated = aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, commonData, out preempted);
                // The runway is re-validated on reaching cruise, and the validated result becomes
                // the assigned runway.
                stateFlags.assignedRunway = validated;
                break;

            // Approach
            case 3:
                destinationIcao = aircraft.FlightPlan.planDestinationIcao;

                stateFlags.assignedRunway = aircraft.FlightPlan.planDestRunway;

                // Clear any pending clearance flags
                if (stateFlags.hasTakeoffClearance)
                {
                    stateFlags.hasTakeoffClearance = false;
                }

                if (commonData.AirportData.AirportsByIcao.ContainsKey(destinationIcao))
                {
                    Airport destinationAirport = commonData.AirportData.AirportsByIcao[destinationIcao];
                    stateFlags.traconHandlesApproach = destinationAirport.hasApproachFrequency;

                    // Only airborne aircraft bound for the player's airport are added to that
                    // runway's approaching list.
                    if (destinationAirport.isPlayerAirport && !aircraft.AircraftData.IsOnGround)
                    {
                        destinationAirport.airportInstance.RunwayController.TryAddAircraftToApproaching(stateFlags.assignedRunway, aircraft);
                    }
                }

                // After a go-around, these approach setup flags and the approach path are left
                // untouched.
                if (!stateFlags.enteredGoAroundState)
                {
                    // Setup approach flags
                    stateFlags.isOnApproach = true;
                    stateFlags.isClearedIf = true;
                    stateFlags.isClearedIaf = true;
                    stateFlags.waitingCallFieldInSight = true;
                    stateFlags.calledFieldInSight = true;
                    stateFlags.waitingCallReadyDescent = true;
                    stateFlags.hasDescentInstruction = true;
                    stateFlags.hasReachedCruise = true;
                    stateFlags.isLandingPhase = true;
                    stateFlags.hasLandingClearance = false;
                    stateFlags.hasSpokenContinue = false;

                    // Set the waypoint path to just the approach
                    aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
                }
                break;

            // Backup handling
            default:
                // The departure airport must be in AirportsByIcao before either regeneration step
                // can run.
                if (!commonData.AirportData.AirportsByIcao.ContainsKey(departureIcao))
                    return false;

                Airport departureAirport = commonData.AirportData.AirportsByIcao[departureIcao];

                // Force regeneration of FPLs with new criteria (regen SIDs at the minimum)
                Singleton<FlightPlanningUtilities>.main.RegenerateDeparturePlan(departureAirport, aircraft, commonData);

                // Force regeneration of departure movement waypoints (So they work with the new flight rules that go along with the flight phases)
                Singleton<FlightPlanningUtilities>.main.TryBuildDepartureVectors(aircraft.FlightPlan, departureAirport, commonData, aircraft.AircraftStateFlags.assignedExtendedThreshold, aircraft.AircraftPerformanceData);
                break;
        }

        // Snap waypoint path to current position
        if (!aircraft.IsPlayer && !aircraft.AircraftData.IsOnGround && aircraft.WaypointPath.HasAtLeastTwoWaypoints)
        {
            // Non-player airborne aircraft move their path index to match their current position
            // after the segment change above.
            aircraft.WaypointPath.SnapIndexToPosition(aircraft.transform.position);
        }

        return true; // Success!
    }

    /// <summary>
    /// While the player has locked runway regeneration the runway stays; the departure path is
    /// still built (the takeoff clearance takes its heading from it).
    /// </summary>
    public void SetupDepartureRegeneration(Airport airport, Aircraft aircraft, bool skipRunwayUpdate = false, bool ignoreRunwayLength = false)
    {
        // A player runway lock forces the runway to stay, whatever the caller passed.
        skipRunwayUpdate |= aircraft.CommonData.LockRunwayRegeneration.Value;

        // The result is ignored, so altitudes, departure vectors and the path are rebuilt even
        // when the runway was unchanged and no regeneration took place.
        RegenerateDeparturePlan(airport, aircraft, commonData, skipRunwayUpdate, ignoreRunwayLength);

        TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);
        TryBuildDepartureVectors(aircraft.FlightPlan, airport, commonData, aircraft.AircraftStateFlags.assignedExtendedThreshold, aircraft.AircraftPerformanceData);
        // Forced, so the path is replaced even if the aircraft already had waypoints.
        TryAssignAircraftFlightPath(aircraft, true);

        if (airport.isPlayerAirport)
        {
            airport.airportInstance.RunwayController.TryAddAircraftToDeparting(aircraft.FlightPlan.planDepartRunway, aircraft);
        }

        // After a grounded player aircraft is set up, the runway is locked, so later calls keep it
        // until TryUnlockRunwayRegeneration.
        if (aircraft.AircraftData.IsOnGround && aircraft.IsPlayer)
        {
            Singleton<FlightPlanningUtilities>.main.TryLockRunwayRegeneration(aircraft);
        }
    }

    /// <summary>
    /// Lists the destination airport's approaches for the plan's runway. If none match, it lists
    /// those whose runway identifier matches no runway at the airport. The list is sorted by each
    /// approachType's position in Constants.ApproachOrder; types not listed get -1 and sort first.
    /// List.Sort is not stable, so equal ranks can come back in any order.
    /// </summary>
    public List<Approach> ReturnApproachesForAircraft(Aircraft aircraft)
    {
        string destinationIcao = aircraft.FlightPlan.planDestinationIcao;
        string destRunway = aircraft.FlightPlan.planDestRunway;
        Airport currentAirport = commonData.AirportData.ReturnAirportByIcao(destinationIcao);

        List<Approach> returnList = currentAirport.approaches.FindAll(x => x.runwayIdentifier == destRunway);

        if (returnList.Count == 0) // Fringe case, fill with the approaches not tied to any runway of the airport
        {
            // Approaches for runways not matching any in the airport.
            returnList = currentAirport.approaches.FindAll(anApproach =>
            {
                return !currentAirport.runways.Any(r => r.runwayIdentifier == anApproach.runwayIdentifier);
            });
        }

        returnList.Sort((a, b) =>
        {
            int indexA = System.Array.IndexOf(Constants.ApproachOrder, a.approachType);
            int indexB = System.Array.IndexOf(Constants.ApproachOrder, b.approachType);

            // Return the comparison of their indices
            return indexA.CompareTo(indexB);
        });

        // A Visual entry for the runway is always appended after sorting, so it comes last and the
        // list is never empty.
        returnList.Add(new Approach() { isVisual = true, approachType = "Visual", approachSuffix = string.Empty, runwayIdentifier = destRunway });
        return returnList;
    }

    #region PLAYER LOCKING

    /// <summary>
    /// The lock and unlock methods act only for the player aircraft and set flags in the shared
    /// CommonData, so they affect every regeneration that reads those flags.
    /// </summary>
    public void TryLockMetarRegeneration(Aircraft aircraft)
    {
        if (!aircraft.IsPlayer) return;

        commonData.LockMetarRegeneration.SetValue(true);
    }

    public void TryUnlockMetarRegeneration(Aircraft aircraft)
    {
        if (!aircraft.IsPlayer) return;

        commonData.LockMetarRegeneration.SetValue(false);
    }

    public void TryLockRunwayRegeneration(Aircraft aircraft)
    {
        if (!aircraft.IsPlayer) return;

        commonData.LockRunwayRegeneration.SetValue(true);
    }

    public void TryUnlockRunwayRegeneration(Aircraft aircraft)
    {
        if (!aircraft.IsPlayer) return;

        commonData.LockRunwayRegeneration.SetValue(false);
    }

    #endregion
}
