/*
 * Answers a VFR aircraft's final report. When the assigned runway is in use the tower replies with
 * a continue call; otherwise the region's final script replies. OnEvaluate handles only the first
 * pending VFR_ReportFinalRequest. It settles the landing intention, checks whether the runway is
 * in use, and marks the request handled with the final and landing-phase flags set before choosing
 * the reply. ReturnRequestActions offers the report-final action during the circuit and hides it
 * once final is reported or while the aircraft is extending downwind or orbiting.
 */
using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    /* VFR_ReportFinalRequestListener
     * Fires when a VFR aircraft reports final.
     * If the runway is busy the tower answers with "continue", otherwise it
     * branches on AIRegion for region-specific final phrasing. */

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/Report Final Request Listener")]
    public class VFR_ReportFinalRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(
            ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase atcRequestBase = atcAI.PendingRequests[i];
                Aircraft aircraft = atcRequestBase.Aircraft;

                if (atcRequestBase is VFR_ReportFinalRequest)
                {
                    // Ensure landing intention is set (defaults to FullStop if not specified earlier)
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // The pilot's call may name the intention ("final, touch and go").
                    if (aircraft.IsPlayer) US_VFR_ReportDownwindScript.ParseIntention(aircraft, atcAI.CommonData.SpeechTranscription.Words);
                    // Parsing runs first so that an intention spoken in the call takes effect.
                    // Only when nothing has set an intention, earlier or now, do both the current
                    // and the last intention become a full-stop landing.
                    if (flags.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.None)
                    {
                        flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                        flags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                    }
                    string rwyId = flags.assignedRunway;
                    bool contactPhaseBusy = false;
                    // The busy check runs only when an assigned runway is known and the
                    // controller's airport is the player's airport. Otherwise contactPhaseBusy
                    // stays false and the regional final script answers.
                    if (!string.IsNullOrEmpty(rwyId) && atcAI.Airport.isPlayerAirport)
                    {
                        AirportRunwayController rwyCtrl = atcAI.Airport.airportInstance.RunwayController;
                        // The runway counts as busy when another aircraft is taking off from or
                        // landing on it, or when HasAircraftClearedToLand reports a landing
                        // clearance for it.
                        contactPhaseBusy =
                            rwyCtrl.ReturnHasAircraftTakingOffOrLanding(rwyId, aircraft) != null
                            || rwyCtrl.HasAircraftClearedToLand(rwyId, null);
                    }

                    // These flags are set before either reply. hasReportedFinal then hides the
                    // report-final action in ReturnRequestActions, even when the landing clearance
                    // is deferred.
                    atcAI.HandleRequest(atcRequestBase);
                    flags.hasReportedFinal = true;
                    flags.isLandingPhase = true;

                    if (contactPhaseBusy)
                    {
                        Debug.Log($"[VFR - Debug] ReportFinal: {aircraft.AircraftData.CallsignText}" +
                                  $" runway {rwyId} occupied — acknowledging with continue, deferring clearance");
                        // hasSpokenContinue records that only a continue call was given and that
                        // the landing clearance is still outstanding.
                        flags.hasSpokenContinue = true;
                        TowerLandingContinueScript continueScript = new TowerLandingContinueScript(
                            aircraft, atcAI, isProxy, false);
                        return (true, continueScript, aircraft);
                    }

                    // Runway clear: region-specific report final script.
                    ScriptGenerator scriptGenerator = null;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            scriptGenerator = new US_VFR_ReportFinalScript(aircraft, atcAI, isProxy);
                            break;
                        case ControllerAI.AIRegion.UK:
                            scriptGenerator = new UK_VFR_ReportFinalScript(aircraft, atcAI, isProxy);
                            break;
                        case ControllerAI.AIRegion.AU:
                            scriptGenerator = new AU_VFR_ReportFinalScript(aircraft, atcAI, isProxy);
                            break;
                        // For an unknown region the code logs the error, and the request is still
                        // returned as handled with a null script.
                        default:
                            EventLogger.Log(
                                "VFR_ReportFinalRequestListener: Error.. unknown AI Region supplied", true);
                            break;
                    }

                    return (true, scriptGenerator, aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(
            Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Pre-checks
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance) return null;
            if (!aircraft.AircraftStateFlags.hasReportedCircuitIntentions) return null;
            if (aircraft.AircraftStateFlags.hasReportedFinal) return null;
            if (aircraft.AircraftStateFlags.isExtendingDownwind) return null;
            if (aircraft.AircraftStateFlags.isOrbiting) return null;

            // Only the AU flag is passed to the action, so US and UK aircraft get the same form of
            // it.
            bool isAU = atcAI.VFRAIRegion == ControllerAI.AIRegion.AU;

            return new List<PlayerAction>
            {
                new VFR_ReportFinalAction(aircraft, commonData, isAU)
            };
        }
    }
}
