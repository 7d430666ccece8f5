using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    /*
     * VFR Taxi Request Listener
     * -------------------------
     * Monitors for VFR_TaxiRequest actions.
     * Fires when player (or AI) requests taxi instructions from the Ground AI.
     *
     * AI Region Handling:
     * Without a declared intention the appropriate VFR_RequestTaxiScript is
     * selected based on the airport's VFRAIRegion:
     *
     * - US: US_VFR_RequestTaxiScript
     * - UK: UK_VFR_RequestTaxiScript
     * - AU: AU_VFR_RequestTaxiScript
     */

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Ground/Taxi Request Listener")]
    public class VFR_TaxiRequestListener : AITaskBase
    {
        /// <summary>
        /// Handles the first pending VFR_TaxiRequest and leaves all other requests in place.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate
                (ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase atcRequestBase = atcAI.PendingRequests[i];
                Aircraft aircraft = atcRequestBase.Aircraft;

                ScriptGenerator scriptGenerator = null;

                // Check if this is a VFR_TaxiRequest
                if (atcRequestBase is VFR_TaxiRequest taxiRequest)
                {
                    // Only handle if aircraft has declared its VFR intention
                    if ((aircraft.AircraftStateFlags.hasVFRClearance
                         || aircraft.AircraftStateFlags.lookingForVFRCircuits
                         || aircraft.AircraftStateFlags.lookingForVFRDeparture) && !aircraft.AircraftStateFlags.hasTaxiInstructions)
                    {
                        // Check if player/AI is taxiing to a specific named intersection:
                        // current transcription words first, then fall back to the last words.
                        List<string> words = atcAI.CommonData.SpeechTranscription.Words;
                        // An empty current transcription falls back to the previous utterance, so
                        // a request sent from a menu can still pick up a spoken intersection name.
                        if (words.Count == 0)
                            words = atcAI.CommonData.SpeechTranscription.LastWords;
                        // This parse may set isIntersectionDeparture or change
                        // requestedIntersectionIcao, so the check that follows must come after it.
                        VFR_RequestTaxiScriptBase.TryParseIntersectionRequest(aircraft, atcAI, words);

                        // A menu is shown only when the state is still the PENDING placeholder. A
                        // null id means a full runway departure and goes straight to taxi.
                        if (!aircraft.AircraftStateFlags.isIntersectionDeparture
                            && aircraft.AircraftStateFlags.requestedIntersectionIcao == "PENDING")
                        {
                            // No intersection chosen by player — show the intersection choice menu.
                            // Clear PENDING so re-entrant menu logic works correctly.
                            aircraft.AircraftStateFlags.requestedIntersectionIcao = null;
                            string deptRunwayId = aircraft.FlightPlan.planDepartRunway;
                            var availableIints = atcAI.Airport.airportInstance?.IntersectionManager
                                ?.GetIntersectionsForAircraft(deptRunwayId, aircraft);
                            scriptGenerator = new VFR_IntersectionChoiceScript(aircraft, atcAI, isProxy, availableIints);
                        }
                        else
                        {
                            // Either a named intersection was requested, or full runway —
                            // go directly to taxi instructions.
                            // Set guard flag BEFORE spawning — prevents the next evaluate tick
                            // from re-entering this branch if the aircraft hasn't started taxiing yet.
                            aircraft.AircraftStateFlags.hasTaxiInstructions = true;
                            scriptGenerator = new TaxiToRunwayInstructionScript(aircraft, atcAI, isProxy, true);
                        }
                    }
                    else
                    {
                        // Select VFR taxi request script based on AI region
                        switch (atcAI.VFRAIRegion)
                        {
                            case ControllerAI.AIRegion.US:
                                scriptGenerator = new US_VFR_RequestTaxiScript(aircraft, atcAI, isProxy);
                                break;
                            case ControllerAI.AIRegion.UK:
                                scriptGenerator = new UK_VFR_RequestTaxiScript(aircraft, atcAI, isProxy);
                                break;
                            case ControllerAI.AIRegion.AU:
                                scriptGenerator = new AU_VFR_RequestTaxiScript(aircraft, atcAI, isProxy);
                                break;
                            // An unknown region logs and returns true with a null script; the
                            // request is still consumed.
                            default:
                                EventLogger.Log("VFR_TaxiRequestListener: Error.. unknown AI Region supplied", true);
                                break;
                        }
                    }

                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(atcRequestBase);
                    return (true, scriptGenerator, aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Must not have active descent instruction
            if (aircraft.AircraftStateFlags.hasDescentInstruction)
                return null;

            // Must not be landing
            if (aircraft.AircraftStateFlags.isLandingPhase)
                return null;

            // Must be on ground
            if (!aircraft.AircraftData.IsOnGround)
                return null;

            // Must be at this airport
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft))
                return null;

            // Don't show if already has taxi instructions (already requested)
            if (aircraft.AircraftStateFlags.hasTaxiInstructions)
                return null;

            // All three flags count as intent. With any of them set, the intention sub-menu is
            // skipped and the request action is told that intent exists.
            bool hasCircuitsIntent = aircraft.AircraftStateFlags.hasVFRClearance ||
                                     aircraft.AircraftStateFlags.lookingForVFRCircuits ||
                                     aircraft.AircraftStateFlags.lookingForVFRDeparture;

            // Show Taxi Intention sub-menu when user clicked a Taxi Intention option
            // but hasn't yet confirmed their request.
            if (!hasCircuitsIntent && aircraft.AircraftStateFlags.showTaxiIntentionSubMenu)
            {
                bool isUS = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;
                string circuitWorkLabel = isUS ? "Taxi: Closed Traffic" : "Taxi: Circuits";
                string circuitWorkReadback = isUS ? "for closed traffic" : "for circuits";

                return new List<PlayerAction>
                {
                    new VFR_TaxiIntentionAction(
                        aircraft, commonData,
                        VFR_TaxiIntentionAction.TaxiIntention.Circuits,
                        circuitWorkLabel, 1, circuitWorkReadback),
                    new VFR_TaxiIntentionAction(
                        aircraft, commonData,
                        VFR_TaxiIntentionAction.TaxiIntention.Departure,
                        "Taxi: Departure", 2, "for VFR departure"),
                    new VFR_CancelSubMenuAction(aircraft, commonData)
                };
            }

            // Normal state: show taxi request action
            return new List<PlayerAction>
            {
                new VFR_TaxiRequestAction(aircraft, commonData, hasCircuitsIntent)
            };
        }
    }
}
