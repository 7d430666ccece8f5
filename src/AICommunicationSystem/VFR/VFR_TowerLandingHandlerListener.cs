/*
 * Drives each VFR-controlled aircraft that has reported final through a staged landing sequence,
 * using its AircraftStateFlags as the only state between evaluations. Stage 0 issues a deferred
 * landing clearance once the runway is free. Stage 1 blocks the runway within 1 mile of the
 * landing point. A go-around is ordered if the runway is occupied within 0.5 miles. Touch-and-go
 * style intentions then release the runway and reset for circuit re-entry. A full stop waits for a
 * low ground speed to issue a vacate instruction, and once off the runway resets the flags and
 * hands off to ground if the airport has a ground frequency. The loop returns at the first
 * aircraft that needs a spoken script; aircraft whose flags only change let the loop continue.
 * ReturnRequestActions offers no player actions.
 */
using System.Collections.Generic;
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/VFR Tower Landing Handler")]
    public class VFR_TowerLandingHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                // Skips aircraft that are handed off, have not reported final, have no intention,
                // are already going around, or are not in the landing phase.
                if (atcAI.ReturnAircraftHandedOff(aircraft)) continue;
                if (!flags.hasReportedFinal) continue;
                if (flags.vfrLandingIntention == VFRLandingIntention.None) continue;
                if (flags.isVfrGoAround) continue;
                if (!flags.isLandingPhase) continue;

                string assignedRunway = flags.assignedRunway;
                // Without an assigned runway that the airport knows, the aircraft is skipped on
                // this evaluation.
                if (string.IsNullOrEmpty(assignedRunway)) continue;
                if (!atcAI.Airport.runwaysById.TryGetValue(assignedRunway, out var runway) || runway == null) continue;

                // The landing coordinate is the reference for the 1 mile and 0.5 mile distance
                // checks below.
                WorldCoordinate landCoord = runway.ReturnLandCoord();
                WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;

                // Stage 0: No clearance yet — issue deferred clearance when runway is clear
                if (!flags.hasLandingClearance)
                {
                    // Runway occupancy is checked only at the player airport; elsewhere the
                    // clearance is issued at once.
                    if (atcAI.Airport.isPlayerAirport)
                    {
                        AirportRunwayController stage0Rc = atcAI.Airport.airportInstance.RunwayController;
                        // Any aircraft on the runway or any landing clearance already given for it
                        // defers this aircraft to a later evaluation.
                        if (stage0Rc.ReturnAllAircraftOnRunwayById(assignedRunway, aircraft).Count > 0 ||
                            stage0Rc.HasAircraftClearedToLand(assignedRunway))
                            continue;
                    }

                    Debug.Log($"[VFR - Debug] LandingHandler Stage0: {aircraft.AircraftData.CallsignText} runway {assignedRunway} now clear — issuing deferred clearance");
                    ScriptGenerator clearanceScript;
                    // Any region other than US or AU gets the UK script here.
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            clearanceScript = new US_VFR_ReportFinalScript(aircraft, atcAI, isProxy, skipCallsignCheck: true);
                            break;
                        case ControllerAI.AIRegion.AU:
                            clearanceScript = new AU_VFR_ReportFinalScript(aircraft, atcAI, isProxy, skipCallsignCheck: true);
                            break;
                        default:
                            clearanceScript = new UK_VFR_ReportFinalScript(aircraft, atcAI, isProxy, skipCallsignCheck: true);
                            break;
                    }
                    // This method does not set hasLandingClearance itself, so Stage 0 is reached
                    // again on later evaluations until that flag is set.
                    return (true, clearanceScript, aircraft);
                }

                // Stage 1: Block the runway once the aircraft is on short final
                if (!flags.blockedRunwayOnLanding)
                {
                    // Beyond 1 mile nothing else is evaluated for this aircraft on this pass.
                    if (TransformUtilities.WorldCoordDistanceMilesFloat(landCoord, aircraftCoord) > 1f) continue;

                    // A player aircraft flying the circuit can pass within 1 mile on upwind,
                    // crosswind or downwind. It does not block the runway until it leaves those
                    // legs.
                    if (aircraft.IsPlayer && flags.lookingForVFRCircuits)
                    {
                        CircuitManager stage1Cm = atcAI.Airport?.airportInstance?.CircuitManager;
                        if (stage1Cm != null)
                        {
                            CircuitLeg stage1Leg = stage1Cm.GetCircuitLeg(aircraft, assignedRunway);
                            if (stage1Leg == CircuitLeg.Downwind || stage1Leg == CircuitLeg.Crosswind || stage1Leg == CircuitLeg.Upwind)
                                continue;
                        }
                    }

                    if (atcAI.Airport.isPlayerAirport)
                        atcAI.Airport.airportInstance.RunwayController.AddAircraftToTakeoffLandings(assignedRunway, aircraft);

                    // The flag is set at every airport, so this stage runs once per approach even
                    // where no runway controller entry is added.
                    flags.blockedRunwayOnLanding = true;
                    Debug.Log($"[VFR - Debug] LandingHandler Stage1: {aircraft.AircraftData.CallsignText} blocked runway {assignedRunway} (short final)");
                }

                // Stage 0.5: Short final go-around — runway was not clear at 0.5nm
                if (flags.blockedRunwayOnLanding && flags.hasLandingClearance && !flags.hasLanded &&
                    TransformUtilities.WorldCoordDistanceMilesFloat(landCoord, aircraftCoord) <= 0.5f)
                {
                    // The condition's clearance check always holds here, because Stage 0 either
                    // continued or returned. Without a runway controller, no go-around check is
                    // made.
                    AirportRunwayController stage05Rc = atcAI.Airport?.airportInstance?.RunwayController;
                    if (stage05Rc != null)
                    {
                        List<Aircraft> blockingAircraft = stage05Rc.ReturnAllAircraftOnRunwayById(assignedRunway, aircraft);
                        if (blockingAircraft.Count > 0)
                        {
                            // Only the first aircraft found on the runway is named in the log.
                            Aircraft blocker = blockingAircraft[0];
                            Debug.Log($"[VFR - Debug] LandingHandler Stage0.5: {aircraft.AircraftData.CallsignText} go-around at 0.5nm — runway {assignedRunway} not clear ({blocker.AircraftData.CallsignText} on runway)");

                            // The approaching and assigned entries are dropped before the
                            // go-around script is returned.
                            stage05Rc.TryRemoveAircraftApproaching(assignedRunway, aircraft);
                            stage05Rc.TryRemoveAircraftAssigned(assignedRunway, aircraft);

                            // The go-around uses the airport's circuit direction for the runway.
                            string stage05CircuitDirection = atcAI.Airport.GetCircuitDirection(assignedRunway);
                            string stage05Reason = "traffic on the runway";
                            ScriptGenerator goAroundScript;
                            switch (atcAI.VFRAIRegion)
                            {
                                case ControllerAI.AIRegion.US:
                                    goAroundScript = new US_VFR_GoAroundScript(aircraft, atcAI, isProxy, stage05CircuitDirection, stage05Reason);
                                    break;
                                case ControllerAI.AIRegion.AU:
                                    goAroundScript = new AU_VFR_GoAroundScript(aircraft, atcAI, isProxy, stage05CircuitDirection, stage05Reason);
                                    break;
                                default:
                                    goAroundScript = new UK_VFR_GoAroundScript(aircraft, atcAI, isProxy, stage05CircuitDirection, stage05Reason);
                                    break;
                            }
                            return (true, goAroundScript, aircraft);
                        }
                    }
                }

                // For T&G / Low Approach / Stop & Go / The Option, reset after the pass — they re-enter the circuit.
                // For Full Stop, do NOT reset here — wait until aircraft has slowed down (ground speed check in Stage 3).
                if (flags.vfrLandingIntention == VFRLandingIntention.TouchAndGo ||
                    flags.vfrLandingIntention == VFRLandingIntention.LowApproach ||
                    flags.vfrLandingIntention == VFRLandingIntention.StopAndGo ||
                    flags.vfrLandingIntention == VFRLandingIntention.TheOption)
                {
                    // For these intentions nothing happens until the runway has been blocked. Low
                    // Approach never marks a touchdown and goes straight to the threshold check.
                    if (flags.blockedRunwayOnLanding)
                    {
                        // First on-ground frame: mark touchdown and release the runway.
                        if (flags.vfrLandingIntention != VFRLandingIntention.LowApproach && aircraft.AircraftData.IsOnGround && !flags.hasLanded)
                        {
                            Debug.Log($"[VFR - Debug] LandingHandler Stage1.5: {aircraft.AircraftData.CallsignText} touchdown detected ({flags.vfrLandingIntention})");
                            flags.hasLanded = true;
                            if (atcAI.Airport.isPlayerAirport)
                            {
                                atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftApproaching(assignedRunway, aircraft);
                                atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftAssigned(assignedRunway, aircraft);
                                atcAI.Airport.airportInstance.RunwayController.AddWakeFromAircraft(assignedRunway, aircraft);
                            }
                        }
                        // Once aircraft passes threshold and is above 50ft AGL again, assume the pass is complete.
                        else if (IsAircraftPastRunwayThreshold(aircraft, runway, atcAI.CommonData.PlayerData))
                        {
                            // AGL is altitude minus field elevation, with 0 used when there is no
                            // airport. For example, 1,260 ft over a 1,200 ft field is 60 ft, so
                            // the pass counts as complete.
                            int stage15AirportElevation = atcAI.Airport?.elevationFeet ?? 0;
                            float stage15AglFeet = aircraft.AircraftData.Altitude - stage15AirportElevation;
                            if (stage15AglFeet >= 50f)
                            {
                                // Touchdown not seen on the ground (hasLanded still false) — only accept it on upwind/crosswind/downwind
                                bool isFirstTouchdown = flags.vfrLandingIntention != VFRLandingIntention.LowApproach && !flags.hasLanded;

                                // A touchdown that was never seen on the ground is accepted only
                                // once the aircraft is back on upwind, crosswind or downwind. A
                                // null leg, for example with no circuit manager, also waits.
                                if (isFirstTouchdown)
                                {
                                    CircuitLeg? tdLeg = atcAI.Airport.airportInstance?.CircuitManager?.GetCircuitLeg(aircraft, assignedRunway);
                                    if (tdLeg != CircuitLeg.Upwind && tdLeg != CircuitLeg.Downwind && tdLeg != CircuitLeg.Crosswind)
                                        continue;
                                    Debug.Log($"[VFR - Debug] LandingHandler Stage1.5: {aircraft.AircraftData.CallsignText} T&G fallback — {tdLeg} + {stage15AglFeet:F0}ft AGL, assuming pass complete ({flags.vfrLandingIntention})");
                                    if (atcAI.Airport.isPlayerAirport)
                                    {
                                        atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftApproaching(assignedRunway, aircraft);
                                        atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftAssigned(assignedRunway, aircraft);
                                        atcAI.Airport.airportInstance.RunwayController.AddWakeFromAircraft(assignedRunway, aircraft);
                                    }
                                }
                                // Takeoff/landing and on-runway entries are cleared at the player
                                // airport for every completed pass, Low Approach included.
                                if (atcAI.Airport.isPlayerAirport)
                                {
                                    var rc = atcAI.Airport.airportInstance.RunwayController;
                                    rc.TryRemoveAircraftFromTakeoffLandings(assignedRunway, aircraft);
                                    rc.TryRemoveAircraftFromOnRunway(assignedRunway, aircraft);
                                }
                                Debug.Log($"[VFR - Debug] LandingHandler Stage1.5: {aircraft.AircraftData.CallsignText} pass complete ({flags.vfrLandingIntention}), re-entering circuit, AGL={stage15AglFeet:F0}ft");
                                // After the reset, TryRefreshActions is asked to rebuild this
                                // aircraft's actions from the new flags.
                                flags.ResetForCircuitReEntry();
                                atcAI.TryRefreshActions(aircraft);
                            }
                        }
                    }
                    // These intentions never reach the full-stop stages, and this branch never
                    // returns a script.
                    continue;
                }

                // Stage 3 & 4: Full Stop landing — wait for touchdown + ground speed drop
                if (aircraft.AircraftData.IsOnGround)
                {
                    // Full-stop handling: until slow enough, the approaching and assigned entries
                    // are removed again on each on-ground evaluation.
                    if (!flags.hasLanded)
                    {
                        if (atcAI.Airport.isPlayerAirport)
                        {
                            atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftApproaching(assignedRunway, aircraft);
                            atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftAssigned(assignedRunway, aircraft);
                        }

                        // The player must slow below 50 kt, an AI aircraft below 99 kt. At 80 kt
                        // an AI aircraft gets the vacate call while the player does not. Negative
                        // speeds are ignored.
                        int stage3GsThreshold = aircraft.IsPlayer ? 50 : 99;
                        if (aircraft.AircraftData.GroundSpeedKnots < stage3GsThreshold && aircraft.AircraftData.GroundSpeedKnots >= 0)
                        {
                            Debug.Log($"[VFR - Debug] LandingHandler Stage3: {aircraft.AircraftData.CallsignText} landed on {assignedRunway}, gs={aircraft.AircraftData.GroundSpeedKnots}kts, issuing vacate");
                            // Setting hasLanded before returning the vacate script moves later
                            // evaluations to the clear-of-runway check.
                            flags.hasLanded = true;
                            if (atcAI.Airport.isPlayerAirport)
                                atcAI.Airport.airportInstance.RunwayController.AddWakeFromAircraft(assignedRunway, aircraft);
                            return (true, new IFR.VacateRunwayScript(aircraft, atcAI, isProxy), aircraft);
                        }
                    }
                    else if (!AirportRunwayController.ReturnIsAircraftOnRunway(aircraft, runway, atcAI.CommonData.PlayerData, 30f))
                    {
                        // Reached once the runway controller's check reports the aircraft off the
                        // runway after landing.
                        Debug.Log($"[VFR - Debug] LandingHandler Stage4: {aircraft.AircraftData.CallsignText} clear of {assignedRunway}, resetting VFR state" + (atcAI.Airport.hasGroundFrequency ? ", handing off to ground" : ", no ground freq"));
                        flags.ResetForVFRGroundArrival(true);

                        // The aircraft is removed from the circuit manager only when one exists.
                        if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                            atcAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(aircraft);

                        // Without a ground frequency the flags are still reset, but no script is
                        // returned and the loop continues.
                        if (atcAI.Airport.hasGroundFrequency)
                        {
                            atcAI.HandoffAircraft(aircraft);
                            return (true, new IFR.TowerGroundHandoffScript(aircraft, atcAI, isProxy), aircraft);
                        }
                    }
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// This task only reacts to flags; it never adds player menu entries.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }

        /// <summary>
        /// Returns true when aircraft is on the departure side (past the threshold end) — i.e. it has touched down and is downrunway.
        /// </summary>
        private static bool IsAircraftPastRunwayThreshold(Aircraft aircraft, RunwayDetails runway, PlayerData playerData)
        {
            // Compares the direction from the landing position to the aircraft with the runway
            // direction. A positive dot product means the aircraft is ahead of that point along
            // the runway heading. With direction (0,0,1), an aircraft 500 units beyond gives a
            // positive z and true; one 1,000 units short on final gives false. A zero offset
            // normalizes to zero and gives false.
            Vector3 threshold = runway.ReturnLandPos(playerData);
            Vector3 fromThreshold = (aircraft.WorldPosition.Position - threshold).normalized;
            float dot = Vector3.Dot(runway.ReturnRunwayDir(playerData), fromThreshold);
            return dot > 0f;
        }
    }
}
