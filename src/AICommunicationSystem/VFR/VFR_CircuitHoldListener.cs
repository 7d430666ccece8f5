/*
 * Decides, for the player's airport only, whether the tower should put a VFR circuit aircraft into
 * a hold-type manoeuvre or release one already holding, and returns at most one region-specific
 * script per call. OnEvaluate runs two passes over VFR_ControlledAircraft. Pass A handles aircraft
 * already extending downwind or orbiting: it releases them with a call-base script, or on timeout
 * issues a breakout or busy advisory. Pass B is reached only when pass A returns nothing; it picks
 * extend, orbit or go-around by circuit leg when IFR or wake traffic threatens the assigned
 * runway. Three aircraft-keyed dictionaries carry hold and release times between calls and are
 * purged of dead aircraft on every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/Circuit Hold Listener")]

    public class VFR_CircuitHoldListener : AITaskBase
    {
        /// <summary>
        /// Time.time at which the current hold began. Pass A compares it against 120 s for
        /// extend-downwind and 180 s for orbits. The entry is removed on release or breakout and
        /// reset after a busy advisory.
        /// </summary>
        Dictionary<Aircraft, float> holdStartTimes = new Dictionary<Aircraft, float>();
        /// <summary>
        /// Time.time at which an orbit was released. Pass B skips the aircraft until
        /// OrbitClearCooldownSeconds have passed, so it is not put straight back into a hold.
        /// </summary>
        Dictionary<Aircraft, float> orbitClearTimes = new Dictionary<Aircraft, float>();
        /// <summary>
        /// Time.time at which an extend-downwind was released. It feeds the same pass B cooldown,
        /// using ExtendClearCooldownSeconds.
        /// </summary>
        Dictionary<Aircraft, float> extendClearTimes = new Dictionary<Aircraft, float>();
        /// <summary>
        /// Compared against Time.time differences. For example, with a release at t=100, pass B
        /// ignores the aircraft until t reaches 120.
        /// </summary>
        const float OrbitClearCooldownSeconds = 20f;
        const float ExtendClearCooldownSeconds = 20f;

        /// <summary>
        /// Returns (true, script, aircraft) for the first action found, scanning pass A and then
        /// pass B, or (false, null, null) when nothing applies.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // At any other airport the task never acts, and the dictionaries are left untouched.
            if (!atcAI.Airport.isPlayerAirport)
                return (false, null, null);

            // Purging runs before any lookup, so entries for destroyed aircraft do not build up
            // across calls.
            PurgeDeadEntries(holdStartTimes);
            PurgeDeadEntries(orbitClearTimes);
            PurgeDeadEntries(extendClearTimes);

            // Pass A: release held aircraft
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                if (aircraft == null) continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                string targetRunway = flags.assignedRunway;

                // Check for turn-away clearance: aircraft extending downwind but switched to Base.
                if (flags.isExtendingDownwind)
                {
                    // Any leg other than Downwind or None, such as Base, means the aircraft has
                    // left downwind on its own. The flags are cleared with no transmission, so
                    // pass B may consider the aircraft again on a later call.
                    if (flags.lastKnownCircuitLeg != CircuitLeg.Downwind &&
                        flags.lastKnownCircuitLeg != CircuitLeg.None)
                    {
                        // Aircraft turned to base — clear the extend flag
                        Debug.Log($"[VFR - Debug] CircuitHold PassA: {aircraft.AircraftData.CallsignText} extend auto-cleared (turned to {flags.lastKnownCircuitLeg})");
                        flags.isExtendingDownwind = false;
                        flags.hasCircuitHoldInstruction = false;
                        holdStartTimes.Remove(aircraft);
                        continue;
                    }

                    // The timer starts the first time the hold is seen here, unless pass B already
                    // set it when it issued the extend.
                    if (!holdStartTimes.ContainsKey(aircraft))
                        holdStartTimes[aircraft] = Time.time;

                    // Starts from the strict test: runway free, nothing landing, and no incoming
                    // aircraft within 3 NM. The two checks below can only turn it true; the wake
                    // check can then turn it back to false.
                    bool ifrClear = IsIfrCleared(atcAI, targetRunway);

                    // Also clear pattern when no incoming aircraft is within 5 NM.
                    if (!ifrClear)
                    {
                        // A closest aircraft at 4 NM keeps the hold, while one at 6 NM, or none at
                        // all, releases it.
                        var (queryClosest, queryDist) = atcAI.Airport.airportInstance.RunwayController
                            .ReturnClosestIncomingAircraft(targetRunway);
                        if (queryClosest == null || queryDist > 5f)
                            ifrClear = true;
                    }

                    // Runway-clear: time-independent release. If no one is cleared to land
                    // and the runway is currently clear, the aircraft is effectively clear to
                    // re-enter.
                    if (!ifrClear)
                    {
                        AirportRunwayController rwyCtrlPassA = atcAI.Airport.airportInstance.RunwayController;
                        // Releases only when both conditions hold: the runway controller reports
                        // no one taking off or landing, and no aircraft is cleared to land.
                        bool runwayOccupiedPassA = rwyCtrlPassA.ReturnHasAircraftTakingOffOrLanding(targetRunway, aircraft) != null;
                        bool anyClearedToLand = rwyCtrlPassA.HasAircraftClearedToLand(targetRunway);
                        if (!runwayOccupiedPassA && !anyClearedToLand)
                        {
                            Debug.Log($"[VFR - Debug] CircuitHold PassA: {aircraft.AircraftData.CallsignText} runway-clear release (no aircraft cleared to land, runway clear)");
                            ifrClear = true;
                        }
                    }

                    // Wake-clear: keep holding while the wake window is still active.
                    if (ifrClear)
                    {
                        // Even when the traffic is clear, an active wake window keeps the aircraft
                        // holding, and the 120 s timer keeps running.
                        var (wakeStillActive, _) = EvaluateWakeThreat(atcAI, targetRunway, aircraft);
                        if (wakeStillActive) ifrClear = false;
                    }

                    // TryGetValue succeeds here because the timer was set above. For example, a
                    // hold started at t=30 that is still not clear at t=151 (121 s later) gets a
                    // breakout.
                    if (!ifrClear && holdStartTimes.TryGetValue(aircraft, out float holdStartExtend) && Time.time - holdStartExtend > 120f)
                    {
                        // Timeout after 120 s — issue circuit breakout
                        Debug.Log($"[VFR - Debug] CircuitHold PassA: {aircraft.AircraftData.CallsignText} extend timeout — issuing circuit breakout");
                        // The timer is dropped so that any later hold starts timing from zero.
                        holdStartTimes.Remove(aircraft);

                        // The aircraft's own override direction takes precedence over the
                        // airport's published circuit direction for the runway.
                        string direction = aircraft.AircraftStateFlags.overrideCircuitDirection;
                        if (string.IsNullOrEmpty(direction))
                            direction = atcAI.Airport.GetCircuitDirection(targetRunway);
                        // The breakout goes opposite to the circuit: "left" gives "right", while
                        // "right" or any other value gives "left".
                        string breakoutDir = direction == "left" ? "right" : "left";

                        ScriptGenerator breakoutScript = CreateCircuitBreakoutScript(aircraft, atcAI, isProxy, breakoutDir);
                        return (true, breakoutScript, aircraft);
                    }
                    else if (ifrClear)
                    {
                        Debug.Log($"[VFR - Debug] CircuitHold PassA: {aircraft.AircraftData.CallsignText} releasing extend-downwind on {targetRunway}");
                        holdStartTimes.Remove(aircraft);
                        // Recording the release time arms pass B's 20 s cooldown for this
                        // aircraft.
                        extendClearTimes[aircraft] = Time.time;
                        flags.isExtendingDownwind = false;

                        // Check wake turbulence for release transmission
                        string wakeInfo = "";
                        // wakeInfo stays empty unless the wake check reports a threat; that text
                        // is passed into the call-base transmission.
                        var (wakeThreat, wakeDesc) = EvaluateWakeThreat(atcAI, targetRunway, aircraft);
                        if (wakeThreat)
                            wakeInfo = wakeDesc;

                        ScriptGenerator turnScript = CreateCallBaseScript(aircraft, atcAI, isProxy, wakeInfo);
                        return (true, turnScript, aircraft);
                    }
                }

                // Check for turn-away clearance: aircraft orbiting but switched leg.
                if (flags.isOrbiting)
                {
                    // While this flag is set, the orbit is neither timed nor released. The flag
                    // clears once the last known leg is no longer Downwind, and timing starts on a
                    // later call.
                    if (flags.orbitAwaitingLegDeparture)
                    {
                        if (flags.lastKnownCircuitLeg != CircuitLeg.Downwind)
                            flags.orbitAwaitingLegDeparture = false;
                    }
                    else
                    {
                        if (!holdStartTimes.ContainsKey(aircraft))
                            holdStartTimes[aircraft] = Time.time;

                        // The release tests match the extend-downwind branch: the strict 3 NM
                        // test, then the 5 NM closest-aircraft test, then the runway-clear test.
                        bool ifrClear = IsIfrCleared(atcAI, targetRunway);
                        if (!ifrClear)
                        {
                            var (queryClosest, queryDist) = atcAI.Airport.airportInstance.RunwayController
                                .ReturnClosestIncomingAircraft(targetRunway);
                            if (queryClosest == null || queryDist > 5f)
                                ifrClear = true;
                        }

                        // Runway-clear release for orbit. Same logic as extend-downwind:
                        // if no aircraft is cleared to land and the runway is clear, the
                        // orbiting aircraft can be released to turn base.
                        if (!ifrClear)
                        {
                            AirportRunwayController rwyCtrlPassA = atcAI.Airport.airportInstance.RunwayController;
                            bool runwayOccupiedPassA = rwyCtrlPassA.ReturnHasAircraftTakingOffOrLanding(targetRunway, aircraft) != null;
                            bool anyClearedToLand = rwyCtrlPassA.HasAircraftClearedToLand(targetRunway);
                            if (!runwayOccupiedPassA && !anyClearedToLand)
                            {
                                Debug.Log($"[VFR - Debug] CircuitHold PassA: {aircraft.AircraftData.CallsignText} orbit runway-clear release (no aircraft cleared to land, runway clear)");
                                ifrClear = true;
                            }
                        }

                        // Orbit wake-clear: same pattern as extend-downwind. If the wake
                        // window is still active, keep holding.
                        if (ifrClear)
                        {
                            var (wakeStillActive, _) = EvaluateWakeThreat(atcAI, targetRunway, aircraft);
                            if (wakeStillActive) ifrClear = false;
                        }

                        // The orbit timeout is 180 s, longer than the 120 s used for extend. A
                        // hold started at t=0 that is still blocked at t=181 triggers the
                        // advisory, and the aircraft keeps orbiting.
                        if (!ifrClear && holdStartTimes.TryGetValue(aircraft, out float holdStart) && Time.time - holdStart > 180f)
                        {
                            // Orbit timeout — notify airport is busy with traffic
                            Debug.Log($"[VFR - Debug] CircuitHold PassA: {aircraft.AircraftData.CallsignText} orbit timeout — issuing busy advisory");
                            holdStartTimes[aircraft] = Time.time; // reset timer so advisory repeats every 3 min

                            ScriptGenerator busyScript = CreateAirportBusyAdvisoryScript(aircraft, atcAI, isProxy);
                            return (true, busyScript, aircraft);
                        }
                        else if (ifrClear)
                        {
                            Debug.Log($"[VFR - Debug] CircuitHold PassA: {aircraft.AircraftData.CallsignText} orbit release (leg={flags.lastKnownCircuitLeg}), IFR cleared → turn base");

                            // Unlike the extend release, this sets hasCircuitHoldInstruction to
                            // true, which makes pass B skip the aircraft.
                            flags.isOrbiting = false;
                            flags.hasCircuitHoldInstruction = true;
                            holdStartTimes.Remove(aircraft);
                            // Recording the release time arms pass B's orbit cooldown.
                            orbitClearTimes[aircraft] = Time.time;

                            // Check wake turbulence for release transmission
                            string wakeInfo = "";
                            var (wakeThreat, wakeDesc) = EvaluateWakeThreat(atcAI, targetRunway, aircraft);
                            if (wakeThreat)
                                wakeInfo = wakeDesc;

                            ScriptGenerator turnScript = CreateCallBaseScript(aircraft, atcAI, isProxy, wakeInfo);
                            return (true, turnScript, aircraft);
                        }
                    }
                }
            }

            // Pass B: issue hold instruction
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                // Pass B is reached only when pass A returned no script for any aircraft.
                Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                if (aircraft == null) continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                if (aircraft.AircraftData.IsOnGround) continue;
                // Only airborne aircraft are considered, and only those with VFR clearance that
                // are looking for circuits and have reported their circuit intentions.
                if (!flags.hasVFRClearance || !flags.lookingForVFRCircuits || !flags.hasReportedCircuitIntentions)
                    continue;
                // Aircraft already under a hold instruction, or landing or cleared to land, are
                // left alone.
                if (flags.hasCircuitHoldInstruction || flags.isLandingPhase || flags.hasLandingClearance)
                    continue;

                // Respect exit cooldowns
                if (orbitClearTimes.TryGetValue(aircraft, out float orbitExitTime))
                {
                    // For example, an orbit released at t=50 blocks the aircraft until t=70. The
                    // entry is removed once the cooldown has expired.
                    if (Time.time - orbitExitTime < OrbitClearCooldownSeconds) continue;
                    orbitClearTimes.Remove(aircraft);
                }
                if (extendClearTimes.TryGetValue(aircraft, out float extendExitTime))
                {
                    if (Time.time - extendExitTime < ExtendClearCooldownSeconds) continue;
                    extendClearTimes.Remove(aircraft);
                }

                string targetRunway = flags.assignedRunway;
                // Without an assigned runway there is nothing to test traffic against.
                if (string.IsNullOrEmpty(targetRunway)) continue;

                // Evaluate all trigger conditions
                var (hasThreat, trafficInfo) = EvaluateIfrThreat(atcAI, targetRunway, aircraft);
                // The IFR threat is checked first. Only when there is none does a wake threat
                // count, and its description then replaces trafficInfo in the transmission.
                if (!hasThreat)
                {
                    var (hasWakeThreat, wakeInfo) = EvaluateWakeThreat(atcAI, targetRunway, aircraft);
                    if (hasWakeThreat)
                    {
                        hasThreat = true;
                        trafficInfo = wakeInfo;
                    }
                }

                if (hasThreat)
                {
                    // Only Downwind, Base, Final and Crosswind produce a script. Any other leg
                    // leaves script null, and the loop moves on to the next aircraft.
                    CircuitLeg leg = flags.lastKnownCircuitLeg;
                    ScriptGenerator script = null;

                    switch (leg)
                    {
                        case CircuitLeg.Downwind:
                            // Downwind aircraft have priority — they are closest to landing.

                            // Extend the downwind when an incoming aircraft is within 3 NM, or when
                            // the trigger is runway traffic and fewer than 2 departures are waiting.
                            AirportRunwayController ctrlSecondary = atcAI.Airport.airportInstance.RunwayController;
                            // Closest means an incoming aircraft in the range (0, 3] NM. For
                            // example, 2.5 NM selects extend, while 0 and 4 NM do not.
                            var (detClosestSecondary, detDistanceSecondary) = ctrlSecondary.ReturnClosestIncomingAircraft(targetRunway);
                            bool secondaryIsClosest = detClosestSecondary != null && detDistanceSecondary > 0 && detDistanceSecondary <= 3f;
                            // These strings must exactly match the descriptions returned by
                            // ScriptCommon.EvaluateIfrThreat; wake text never matches them.
                            bool isTakeoffTrigger = trafficInfo == "traffic on the runway" || trafficInfo == "traffic departing the runway";
                            if (!secondaryIsClosest && isTakeoffTrigger)
                            {
                                int waitingCountSecondary = ctrlSecondary.ReturnWaitingDepartureCount(targetRunway);
                                // For a runway-traffic trigger, one waiting departure chooses
                                // extend, while two or more fall through to the orbit test.
                                secondaryIsClosest = waitingCountSecondary < 2;
                            }

                            if (secondaryIsClosest)
                            {
                                script = CreateExtendDownwindScript(aircraft, atcAI, isProxy, trafficInfo);
                                // The timer starts when the instruction is issued, so pass A's 120
                                // s timeout counts from this moment.
                                holdStartTimes[aircraft] = Time.time;
                            }
                            else
                            {
                                // Orbit when queue depth >= 2, waiting departures >= 2, or UK region
                                int queueDepthDownwind = GetIfrQueueDepth(atcAI, targetRunway);
                                int waitingCountForPrimary = ctrlSecondary.ReturnWaitingDepartureCount(targetRunway);
                                // The orbit condition is queue depth of at least 2, or at least 2
                                // waiting departures, or the UK region. For example, depth 1 with
                                // 0 waiting in the US region extends, while the same traffic in
                                // the UK region orbits.
                                if (queueDepthDownwind >= 2 || waitingCountForPrimary >= 2 || atcAI.VFRAIRegion == ControllerAI.AIRegion.UK)
                                {
                                    // Orbit away from landing direction
                                    string originalDir = atcAI.Airport.GetCircuitDirection(targetRunway);
                                    // The orbit is turned opposite to the runway's published
                                    // circuit direction; the override direction is not consulted
                                    // here.
                                    string crossDir = originalDir == "left" ? "right" : "left";
                                    // No timer is set for an orbit here; pass A sets it the first
                                    // time it processes the aircraft as orbiting.
                                    script = CreateOrbitScript(aircraft, atcAI, isProxy, crossDir, trafficInfo);
                                }
                                else
                                {
                                    // Light density: extend downwind instead
                                    script = CreateExtendDownwindScript(aircraft, atcAI, isProxy, trafficInfo);
                                    holdStartTimes[aircraft] = Time.time;
                                }
                            }
                            break;

                        case CircuitLeg.Base:
                            // Only issue orbit if something is actually threatening: an incoming
                            // aircraft is close (<= 5 NM), an aircraft is landing, or there is a
                            // wake threat. If none, let the aircraft continue to final normally.
                            AirportRunwayController ctrlBase = atcAI.Airport.airportInstance.RunwayController;
                            var (closestBase, distanceBase) = ctrlBase.ReturnClosestIncomingAircraft(targetRunway);
                            // Unlike the downwind test, a distance of 0 counts as close.
                            bool ifrActuallyClose = closestBase != null && distanceBase <= 5f;
                            int landingCountBase = ctrlBase.ReturnAircraftLandingCount(targetRunway);
                            if (!ifrActuallyClose && landingCountBase == 0)
                            {
                                var (hasWakeThreat, _) = EvaluateWakeThreat(atcAI, targetRunway, aircraft);
                                // This continue leaves the switch and moves on to the next
                                // aircraft, so no script is issued for this one.
                                if (!hasWakeThreat) continue; // skip script — no pattern change
                            }
                            string dir = atcAI.Airport.GetCircuitDirection(targetRunway);
                            string crossDirBase = dir == "left" ? "right" : "left";
                            script = CreateOrbitScript(aircraft, atcAI, isProxy, crossDirBase, trafficInfo);
                            break;

                        case CircuitLeg.Final:
                            string actualDir = atcAI.Airport.GetCircuitDirection(targetRunway);
                            // On final the go-around keeps the published circuit direction rather
                            // than reversing it.
                            script = CreateGoAroundScript(aircraft, atcAI, isProxy, actualDir, trafficInfo);
                            break;

                        case CircuitLeg.Crosswind:
                            string dirCross = atcAI.Airport.GetCircuitDirection(targetRunway);
                            string crossDirCross = dirCross == "left" ? "right" : "left";
                            script = CreateOrbitScript(aircraft, atcAI, isProxy, crossDirCross, trafficInfo);
                            break;
                    }

                    if (script != null)
                    {
                        Debug.Log($"[VFR - Debug] CircuitHold PassB: {aircraft.AircraftData.CallsignText} threat on {targetRunway}, leg={leg}, info='{trafficInfo}'");
                        // scriptType is used only for logging; any script that is neither an orbit
                        // nor an extend is labelled as a go-around.
                        string scriptType = script is VFR_OrbitScriptBase ? "orbit" : script is VFR_ExtendDownwindScriptBase ? "extend" : "go-around";
                        Debug.Log($"[VFR - Debug] CircuitHold PassB: {aircraft.AircraftData.CallsignText} issuing {scriptType} on {leg}");
                        return (true, script, aircraft);
                    }
                }
            }

            // No aircraft needed a release or a hold on this evaluation.
            return (false, null, null);
        }

        (bool hasThreat, string trafficInfo) EvaluateIfrThreat(ControllerAI atcAI, string runwayId, Aircraft vfrAircraft)
        {
            // Delegates to the shared helper, using this airport's runway controller.
            return ScriptCommon.EvaluateIfrThreat(atcAI.Airport.airportInstance.RunwayController, runwayId, vfrAircraft);
        }

        /// <summary>
        /// Counts the number of IFR aircraft in the queue on a runway (runway occupant + arrivals).
        /// Used to determine whether to use extend-downwind (light) or orbit (congested).
        /// </summary>
        int GetIfrQueueDepth(ControllerAI atcAI, string runwayId)
        {
            // For example, one aircraft on the runway, one landing and two approaching give a
            // depth of 4.
            AirportRunwayController ctrl = atcAI.Airport.airportInstance.RunwayController;
            int depth = 0;

            // Landing in progress
            if (ctrl.ReturnHasAircraftTakingOffOrLanding(runwayId) != null) depth++;

            // Arrivals waiting/approaching
            depth += ctrl.ReturnAircraftLandingCount(runwayId);
            depth += ctrl.ReturnAircraftApproachingCount(runwayId);

            return depth;
        }

        /// <summary>
        /// Stricter than pass A's 5 NM test: it fails when the runway is occupied, when any
        /// aircraft is landing, or when an incoming aircraft is within 3 NM.
        /// </summary>
        bool IsIfrCleared(ControllerAI atcAI, string runwayId)
        {
            AirportRunwayController runwayController = atcAI.Airport.airportInstance.RunwayController;
            Aircraft landingAircraft = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId);
            if (landingAircraft != null) return false;
            if (runwayController.ReturnAircraftLandingCount(runwayId) > 0) return false;

            var (closest, distance) = runwayController.ReturnClosestIncomingAircraft(runwayId);
            if (closest != null && distance <= 3f) return false;

            return true;
        }

        (bool hasWake, string description) EvaluateWakeThreat(ControllerAI atcAI, string runwayId, Aircraft vfrAircraft)
        {
            // Reports a threat only when the runway has a recorded wake and the last wake class
            // has a higher enum value than the VFR airframe's class. Equal classes give no threat,
            // so the result depends on the enum's declaration order.
            AirportRunwayController runwayController = atcAI.Airport.airportInstance.RunwayController;
            if (!runwayController.ReturnWakeOnRunwayById(runwayId))
                return (false, "");

            AircraftData.WakeDesignation wakeClass = runwayController.ReturnLastWakeOnRunwayById(runwayId);
            AircraftData.WakeDesignation vfrAirframe = vfrAircraft.AircraftData.AirframeWakeType;

            if ((int)wakeClass > (int)vfrAirframe)
                return (true, $"caution wake turbulence");

            return (false, "");
        }

        ScriptGenerator CreateExtendDownwindScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, string trafficInfo)
        {
            // US and AU have their own script classes; every other region, including UK, gets the
            // UK script. The factories below follow the same mapping.
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_ExtendDownwindScript(aircraft, atcAI, isProxy, trafficInfo);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_ExtendDownwindScript(aircraft, atcAI, isProxy, trafficInfo);
                default:
                    return new UK_VFR_ExtendDownwindScript(aircraft, atcAI, isProxy, trafficInfo);
            }
        }

        /// <summary>
        /// The direction is passed through unchanged; the callers choose the side.
        /// </summary>
        ScriptGenerator CreateOrbitScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, string direction, string trafficInfo)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_OrbitScript(aircraft, atcAI, isProxy, direction, trafficInfo);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_OrbitScript(aircraft, atcAI, isProxy, direction, trafficInfo);
                default:
                    return new UK_VFR_OrbitScript(aircraft, atcAI, isProxy, direction, trafficInfo);
            }
        }

        /// <summary>
        /// trafficInfo carries the wake caution text, or is empty.
        /// </summary>
        ScriptGenerator CreateCallBaseScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, string trafficInfo)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_CallBaseTurnScript(aircraft, atcAI, isProxy, trafficInfo);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_CallBaseTurnScript(aircraft, atcAI, isProxy, trafficInfo);
                default:
                    return new UK_VFR_CallBaseTurnScript(aircraft, atcAI, isProxy, trafficInfo);
            }
        }

        /// <summary>
        /// Called only for aircraft on the Final leg.
        /// </summary>
        ScriptGenerator CreateGoAroundScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, string direction, string trafficInfo)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_GoAroundScript(aircraft, atcAI, isProxy, direction, trafficInfo);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_GoAroundScript(aircraft, atcAI, isProxy, direction, trafficInfo);
                default:
                    return new UK_VFR_GoAroundScript(aircraft, atcAI, isProxy, direction, trafficInfo);
            }
        }

        /// <summary>
        /// breakoutDirection is always the opposite of the circuit direction computed in pass A.
        /// </summary>
        ScriptGenerator CreateCircuitBreakoutScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, string breakoutDirection)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_CircuitBreakoutScript(aircraft, atcAI, isProxy, breakoutDirection);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_CircuitBreakoutScript(aircraft, atcAI, isProxy, breakoutDirection);
                default:
                    return new UK_VFR_CircuitBreakoutScript(aircraft, atcAI, isProxy, breakoutDirection);
            }
        }

        /// <summary>
        /// The advisory takes no traffic text; pass A reissues it every 180 s while the orbit stays
        /// blocked.
        /// </summary>
        ScriptGenerator CreateAirportBusyAdvisoryScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy)
        {
            switch (atcAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    return new US_VFR_AirportBusyAdvisoryScript(aircraft, atcAI, isProxy);
                case ControllerAI.AIRegion.AU:
                    return new AU_VFR_AirportBusyAdvisoryScript(aircraft, atcAI, isProxy);
                default:
                    return new UK_VFR_AirportBusyAdvisoryScript(aircraft, atcAI, isProxy);
            }
        }

        /// <summary>
        /// Dead keys are collected first and removed afterwards, because removing from a Dictionary
        /// while enumerating it throws.
        /// </summary>
        static void PurgeDeadEntries(Dictionary<Aircraft, float> dict)
        {
            if (dict.Count == 0) return;
            // The list is created lazily, so when no dead entries exist nothing is allocated.
            List<Aircraft> toRemove = null;
            foreach (var kvp in dict)
            {
                if (kvp.Key == null || kvp.Key.gameObject == null)
                {
                    if (toRemove == null) toRemove = new List<Aircraft>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove == null) return;
            for (int i = 0; i < toRemove.Count; i++)
                dict.Remove(toRemove[i]);
        }

        /// <summary>
        /// This task offers no player request actions.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
