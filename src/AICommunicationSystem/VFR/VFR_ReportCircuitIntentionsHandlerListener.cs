/*
 * Manages VFR circuit reports at a tower. OnEvaluate works in three passes, and the first two stop
 * at their first reply. The first pass transfers circuit traffic to the tower frequency of its
 * runway when that differs from this controller's. The second answers pending intentions, downwind
 * or base reports with a region script, first asking a player to confirm position when the circuit
 * manager puts them on another leg. The third queues report requests for AI traffic that has
 * reached the reporting leg, for a later evaluation to answer. ReturnRequestActions builds the
 * player's report buttons, including a submenu of landing intentions and a quick repeat of the
 * last one; hasReportedCircuitIntentions marks a report as made or queued.
 */
using AICommunicationSystem.IFR;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Report Intentions Request Handler Listener")]
    public class VFR_ReportCircuitIntentionsHandlerListener : AITaskBase
    {
        /// <summary>
        /// Returns (true, script, aircraft) for a handoff or an answered report. Queuing
        /// auto-prompts returns (false, null, null) because nothing is spoken yet.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Circuit handoff: hand the aircraft to the tower frequency of its assigned runway
            if (atcAI.CommDetails.frequency == Frequency.Tower && atcAI.Airport != null)
            {
                for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
                {
                    Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                    // Only airborne, VFR-cleared circuit aircraft not yet handed off are
                    // considered. The handed-off check keeps the same aircraft from being
                    // transferred again on the next pass.
                    if (aircraft == null || aircraft.AircraftData.IsOnGround ||
                        !aircraft.AircraftStateFlags.hasVFRClearance ||
                        !aircraft.AircraftStateFlags.lookingForVFRCircuits ||
                        atcAI.ReturnAircraftHandedOff(aircraft))
                        continue;

                    string assignedRunway = aircraft.AircraftStateFlags.assignedRunway;
                    if (string.IsNullOrEmpty(assignedRunway)) continue;

                    // Looks up the tower frequency for the aircraft's runway. No transfer happens
                    // when none exists or when it matches the frequency this controller is on.
                    // Example: the controller is on A and the runway's tower is on B, so the
                    // aircraft moves to B.
                    string approachFrequency = atcAI.Airport.ReturnFrequencyByType(Frequency.Tower, atcAI.CommonData, assignedRunway);
                    if (string.IsNullOrEmpty(approachFrequency) || approachFrequency == atcAI.CommDetails.commValue) continue;

                    Debug.Log($"[VFR - Debug] ReportIntentions: {aircraft.AircraftData.CallsignText} circuit handoff {atcAI.CommDetails.commValue} → {approachFrequency} (runway {assignedRunway})");
                    // The shortened callsign moves to the new frequency before the handoff. The
                    // receiving controller, found through the OnFrequencyRequestByComm callback,
                    // is then told about the aircraft unless it already has it announced.
                    atcAI.TransferShortenedCallsign(aircraft, approachFrequency);
                    atcAI.HandoffAircraft(aircraft);
                    // If CommonData or the callback is missing, receiver is null and the announce
                    // is skipped, but the handoff and reply still go ahead.
                    var receiver = atcAI.CommonData?.OnFrequencyRequestByComm?.Invoke(aircraft, approachFrequency);
                    if (receiver != null && !receiver.ReturnAircraftAnnounced(aircraft))
                        receiver.AnnounceAircraft(aircraft);
                    var handoffScript = new VFR_CircuitTowerHandoffScript(aircraft, atcAI, isProxy);
                    return (true, handoffScript, aircraft);
                }
            }

            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;

                // Any of the three report request kinds is accepted regardless of the controller's
                // region; the reply script below is still chosen by region.
                if (!(request is UK_VFR_ReportIntentionsRequest ||
                    request is VFR_ReportDownwindRequest ||
                    request is AU_VFR_ReportBaseRequest))
                    continue;

                // Player position confirm: check discrete circuit board position before report
                if (aircraft.IsPlayer)
                {
                    string pendingRunway = aircraft.AircraftStateFlags.assignedRunway;
                    var expectedLeg = GetReportLegForRegion(atcAI.VFRAIRegion);
                    // Players only: the circuit manager's leg for the assigned runway is compared
                    // with the reporting leg. Any other known leg gets a confirm-position reply,
                    // which consumes the request without marking the report as made.
                    // CircuitLeg.None counts as unknown and does not block the report.
                    var actualLeg = atcAI.Airport.airportInstance.CircuitManager.GetCircuitLeg(aircraft, pendingRunway);
                    if (actualLeg != expectedLeg && actualLeg != CircuitLeg.None)
                    {
                        Debug.Log($"[VFR - Debug] ReportIntentions: Player position mismatch, expected={expectedLeg} actual={actualLeg}, confirming position");
                        var confirmScript = new VFR_ConfirmPositionScript(aircraft, atcAI, isProxy, atcAI.VFRAIRegion);
                        atcAI.HandleRequest(request);
                        return (true, confirmScript, aircraft);
                    }
                }

                // Each region has its own report script. The aircraft stays the same and only the
                // wording and form of the reply change.
                ScriptGenerator script = null;
                switch (atcAI.VFRAIRegion)
                {
                    case ControllerAI.AIRegion.US:
                        script = new US_VFR_ReportDownwindScript(aircraft, atcAI, isProxy, false, false);
                        break;
                    case ControllerAI.AIRegion.UK:
                        script = new UK_VFR_ReportIntentionsScript(aircraft, atcAI, isProxy, false, false);
                        break;
                    case ControllerAI.AIRegion.AU:
                        script = new AU_VFR_ReportBaseScript(aircraft, atcAI, isProxy, false, false);
                        break;
                }

                Debug.Log($"[VFR - Debug] ReportIntentions: {aircraft.AircraftData.CallsignText} reporting ({atcAI.VFRAIRegion}), isGoAround={aircraft.AircraftStateFlags.isVfrGoAround}");

                atcAI.HandleRequest(request);
                // Marking the report as made hides the player's report button and stops the
                // auto-prompt pass from queuing another request for this aircraft.
                aircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                // The go-around flag is still set while the script above is constructed. It is
                // cleared afterwards, so later reports see false.
                aircraft.AircraftStateFlags.isVfrGoAround = false; // consume the flag
                return (true, script, aircraft);
            }

            // Auto-prompt VFR circuit aircraft when arriving at their reporting point.
            var reportLeg = GetReportLegForRegion(atcAI.VFRAIRegion);

            // AI circuit aircraft whose last known leg equals the reporting leg get a request
            // queued and are marked as reported at once, so later passes skip them. The queued
            // request is answered by the pending-request pass on a following evaluation.
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft ai = atcAI.VFR_ControlledAircraft[i];
                if (ai == null || ai.IsPlayer || ai.AircraftData.IsOnGround) continue;
                if (!ai.AircraftStateFlags.hasVFRClearance) continue;
                if (ai.AircraftStateFlags.hasReportedCircuitIntentions) continue;
                if (!ai.AircraftStateFlags.lookingForVFRCircuits) continue;

                var circuitLeg = ai.AircraftStateFlags.lastKnownCircuitLeg;
                if (circuitLeg != reportLeg) continue;

                Debug.Log($"[VFR - Debug] ReportIntentions: AI {ai.AircraftData.CallsignText} auto-prompted on {circuitLeg}");

                // The region picks the request type, and any region other than UK and AU queues a
                // downwind report.
                AtcRequestBase autoRequest = atcAI.VFRAIRegion switch
                {
                    ControllerAI.AIRegion.UK => new UK_VFR_ReportIntentionsRequest(ai),
                    ControllerAI.AIRegion.AU => new AU_VFR_ReportBaseRequest(ai),
                    _ => new VFR_ReportDownwindRequest(ai),
                };
                atcAI.AddRequest(autoRequest);
                ai.AircraftStateFlags.hasReportedCircuitIntentions = true;
            }

            return (false, null, null);
        }

        /// <summary>
        /// The report button needs an airborne, VFR-cleared circuit aircraft at this airport that
        /// has not reported yet. On an overhead join it also waits for the deadside report.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance) return null;
            if (aircraft.AircraftStateFlags.isOverheadJoin && !aircraft.AircraftStateFlags.hasReportedDeadside) return null;

            // Short circuit periods (StopAndGo/TouchAndGo/Option/LowApproach) are
            // entered very low. Hold back the report-intentions button until the
            // aircraft is at least 100ft above the airfield elevation.
            var choice = aircraft.AircraftStateFlags.lastVfrLandingIntention;
            if (choice == AircraftStateFlags.VFRLandingIntention.StopAndGo ||
                choice == AircraftStateFlags.VFRLandingIntention.TouchAndGo ||
                choice == AircraftStateFlags.VFRLandingIntention.TheOption ||
                choice == AircraftStateFlags.VFRLandingIntention.LowApproach)
            {
                // Example: airport at 500 ft, aircraft at 580 ft after a touch and go, which is 80
                // ft above and below 100, so no button; at 600 ft the checks continue. A missing
                // airport counts as elevation 0.
                int elevationFt = atcAI.Airport?.elevationFeet ?? 0;
                if (aircraft.AircraftData.Altitude - elevationFt < 100f) return null;
            }
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits) return null;
            if (aircraft.AircraftStateFlags.hasReportedCircuitIntentions) return null;

            // The submenu offers each landing intention except the one last chosen, numbered in
            // order through p, followed by a cancel entry. US offers up to five, UK three and AU
            // four. Example: US with last TouchAndGo gives Full Stop 1, Low Approach 2, Stop & Go
            // 3, The Option 4. Any other region gets only the cancel entry.
            if (aircraft.AircraftStateFlags.showCircuitIntentionSubMenu)
            {
                var lastIntention = aircraft.AircraftStateFlags.lastVfrLandingIntention;
                string prefix = "Downwind";
                var region = atcAI.VFRAIRegion;
                var subMenuActions = new List<PlayerAction>();
                int p = 1;

                switch (region)
                {
                    case ControllerAI.AIRegion.US:
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.TouchAndGo)
                            subMenuActions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.TouchAndGo, $"{prefix}: Touch & Go", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.FullStopLanding)
                            subMenuActions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.FullStopLanding, $"{prefix}: Full Stop", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.LowApproach)
                            subMenuActions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.LowApproach, $"{prefix}: Low Approach", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.StopAndGo)
                            subMenuActions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.StopAndGo, $"{prefix}: Stop & Go", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.TheOption)
                            subMenuActions.Add(new US_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.TheOption, $"{prefix}: The Option", p++));
                        break;
                    case ControllerAI.AIRegion.UK:
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.TouchAndGo)
                            subMenuActions.Add(new UK_VFR_ReportIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.TouchAndGo, $"{prefix}: Touch & Go", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.FullStopLanding)
                            subMenuActions.Add(new UK_VFR_ReportIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.FullStopLanding, $"{prefix}: Full Stop", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.LowApproach)
                            subMenuActions.Add(new UK_VFR_ReportIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.LowApproach, $"{prefix}: Low Approach", p++));
                        break;
                    case ControllerAI.AIRegion.AU:
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.TouchAndGo)
                            subMenuActions.Add(new AU_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.TouchAndGo, $"{prefix}: Touch & Go", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.FullStopLanding)
                            subMenuActions.Add(new AU_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.FullStopLanding, $"{prefix}: Full Stop", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.LowApproach)
                            subMenuActions.Add(new AU_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.LowApproach, $"{prefix}: Low Approach", p++));
                        if (lastIntention != AircraftStateFlags.VFRLandingIntention.StopAndGo)
                            subMenuActions.Add(new AU_VFR_ReportDownwindIntentionAction(aircraft, commonData,
                                AircraftStateFlags.VFRLandingIntention.StopAndGo, $"{prefix}: Stop & Go", p++));
                        break;
                }

                subMenuActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return subMenuActions;
            }

            // When a previous intention exists, the player gets a quick action that repeats it and
            // a priority-2 "Downwind: Other" action that opens the regular region report. The
            // label reads Downwind in every region.
            if (aircraft.AircraftStateFlags.lastVfrLandingIntention != AircraftStateFlags.VFRLandingIntention.None)
            {
                var quickActions = new List<PlayerAction>();
                var repeatAction = new VFR_ReportDownwindQuickAction(aircraft, commonData);
                PlayerAction otherAction = atcAI.VFRAIRegion switch
                {
                    ControllerAI.AIRegion.US => new US_VFR_ReportDownwindAction(aircraft, commonData),
                    ControllerAI.AIRegion.UK => new UK_VFR_ReportIntentionsAction(aircraft, commonData),
                    ControllerAI.AIRegion.AU => new AU_VFR_ReportBaseAction(aircraft, commonData),
                    _ => new UK_VFR_ReportIntentionsAction(aircraft, commonData),
                };
                string prefix = "Downwind";
                otherAction.actionName = $"{prefix}: Other";
                otherAction.priority = 2;
                quickActions.Add(repeatAction);
                quickActions.Add(otherAction);
                return quickActions;
            }

            // With no previous intention, a single region report action is offered; unknown
            // regions get the UK action.
            PlayerAction action = atcAI.VFRAIRegion switch
            {
                ControllerAI.AIRegion.US => new US_VFR_ReportDownwindAction(aircraft, commonData),
                ControllerAI.AIRegion.UK => new UK_VFR_ReportIntentionsAction(aircraft, commonData),
                ControllerAI.AIRegion.AU => new AU_VFR_ReportBaseAction(aircraft, commonData),
                _ => new UK_VFR_ReportIntentionsAction(aircraft, commonData),
            };
            return new List<PlayerAction> { action };
        }

        /// <summary>
        /// Returns Downwind for every region, so the player position check and the AI auto-prompt
        /// both key off the downwind leg.
        /// </summary>
        private static CircuitLeg GetReportLegForRegion(ControllerAI.AIRegion region)
        {
            return CircuitLeg.Downwind;
        }
    }
}
