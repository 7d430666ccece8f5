using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    /*
     * VFR Arrival Taxi Request Listener
     * ----------------------------------
     * Offers the landed aircraft the "Taxi to Parking" action, or the arrival
     * intention sub-menu (parking, circuits / closed traffic, VFR departure).
     *
     * Before the intentions are validated the AI asks the region-specific
     * arrival taxi script. Once validated:
     *   - Circuits / departure: reset for circuit re-entry and taxi to the runway.
     *   - Gate already assigned: issue the final taxi-to-gate instruction.
     *   - Otherwise: run the taxi-to-gate evaluator.
     */

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Ground/VFR Arrival Taxi Request Listener")]
    public class VFR_ArrivalTaxiRequestListener : AITaskBase
    {
        /// <summary>
        /// Scans pending requests in list order and handles only the first VFR_ArrivalTaxiRequest
        /// found, so at most one aircraft is answered per evaluate pass; other request types are
        /// left in the list for their own listeners.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate
                (ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase atcRequestBase = atcAI.PendingRequests[i];
                Aircraft aircraft = atcRequestBase.Aircraft;
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                ScriptGenerator scriptGenerator = null;

                if (atcRequestBase is VFR_ArrivalTaxiRequest arrivalTaxiRequest)
                {
                    if (arrivalTaxiRequest.IntentionsValidated)
                    {
                        // ── Touch-and-go / circuits re-entry ─────────────────
                        // VFR aircraft declared circuit work: skip gate logic,
                        // issue taxi-to-runway fresh so they depart normally.
                        if (flags.lookingForVFRDeparture || flags.lookingForVFRCircuits)
                        {
                            // Circuits and VFR departure reuse the ground flow, so any gate state
                            // left from the landing is cleared here before the runway taxi is
                            // issued.
                            flags.ResetForCircuitReEntry();
                            flags.hasTaxiInstructions = true;
                            flags.gateAssignmentComplete = false;
                            flags.assignedGate = null;

                            // The flight plan runway may be empty or may name a runway this
                            // airport does not have, for example one kept from another field; in
                            // either case a departure runway is picked again before the taxi
                            // script reads it.
                            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway)
                                || !atcAI.Airport.runways.Exists(r => r.runwayIdentifier == aircraft.FlightPlan.planDepartRunway))
                            {
                                aircraft.FlightPlan.planDepartRunway =
                                    atcAI.Airport.GetDepartureRunwayForAircraft(aircraft, atcAI.CommonData.PlayerData);
                            }
                            scriptGenerator = new TaxiToRunwayInstructionScript(aircraft, atcAI, isProxy, false);
                        }
                        // ── Gate assignment ──────────────────────────────────
                        // Gate already chosen: issue the taxi clearance to the gate now.
                        else if (flags.gateAssignmentComplete)
                        {
                            flags.hasTaxiInstructions = true;
                            scriptGenerator = new TaxiToGateInstructionFinal(aircraft, atcAI, isProxy, false);
                        }
                        // Gate not yet assigned: run the taxi-to-gate evaluator.
                        else
                        {
                            // hasTaxiInstructions is set in every validated branch, so
                            // ReturnRequestActions stops offering arrival taxi actions after this
                            // pass.
                            flags.hasTaxiInstructions = true;
                            scriptGenerator = new TaxiToGateEvaluatorScript(aircraft, atcAI, isProxy, true, true);
                        }
                    }
                    else
                    {
                        // Intentions NOT yet validated — AI asks player before responding.
                        switch (atcAI.VFRAIRegion)
                        {
                            case ControllerAI.AIRegion.US:
                                scriptGenerator = new US_VFR_ArrivalRequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            case ControllerAI.AIRegion.UK:
                                scriptGenerator = new UK_VFR_ArrivalRequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            case ControllerAI.AIRegion.AU:
                                scriptGenerator = new AU_VFR_ArrivalRequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            // An unknown region logs and leaves scriptGenerator null, yet the
                            // request is still consumed and true is returned with no script.
                            default:
                                EventLogger.Log("VFR_ArrivalTaxiRequestListener: Error.. unknown AI Region supplied", true);
                                break;
                        }
                    }

                    // The aircraft is announced and the request removed through HandleRequest
                    // before returning, so the same request does not fire again on the next pass.
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(atcRequestBase);
                    return (true, scriptGenerator, aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Must be landing phase, landed, on ground
            if (!aircraft.AircraftStateFlags.isLandingPhase) return null;
            // All four checks must hold: the aircraft has landed, is on the ground and is at this
            // airport. A flight still in its landing phase but airborne gets no arrival taxi
            // actions.
            if (!aircraft.AircraftStateFlags.hasLanded) return null;
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;

            // Don't show if already has taxi instructions (already requested)
            if (aircraft.AircraftStateFlags.hasTaxiInstructions) return null;

            // Intention sub-menu phase
            if (aircraft.AircraftStateFlags.showArrivalIntentionSubMenu)
            {
                // US phrasing uses "closed traffic" and UK and AU use "circuits". Only the label
                // and readback of the circuits option change between regions.
                bool isUS = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;
                string circuitWorkLabel = isUS ? "Closed Traffic" : "Circuits";
                string circuitWorkReadback = isUS ? "for closed traffic" : "for circuits";

                // The sort orders 1 to 3 fix the menu order. The cancel action closes the sub-menu
                // and returns to the single request action.
                return new List<PlayerAction>
                {
                    new VFR_ArrivalIntentionAction(aircraft, commonData,
                        VFR_ArrivalIntentionAction.ArrivalIntention.Parking,
                        "Taxi to Parking", 1, "to parking"),
                    new VFR_ArrivalIntentionAction(aircraft, commonData,
                        VFR_ArrivalIntentionAction.ArrivalIntention.Circuits,
                        circuitWorkLabel, 2, circuitWorkReadback),
                    new VFR_ArrivalIntentionAction(aircraft, commonData,
                        VFR_ArrivalIntentionAction.ArrivalIntention.Departure,
                        "VFR Departure", 3, "for VFR departure"),
                    new VFR_CancelSubMenuAction(aircraft, commonData)
                };
            }

            // Normal state — offer the direct "Taxi to Parking" action
            return new List<PlayerAction>
            {
                new VFR_ArrivalTaxiRequestAction(aircraft, commonData)
            };
        }
    }
}
