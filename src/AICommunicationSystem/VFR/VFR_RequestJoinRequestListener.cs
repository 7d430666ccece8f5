/*
 * Answers a VFR aircraft's request to join the circuit, and offers the join or inbound call to
 * aircraft not yet in contact with this tower. OnEvaluate takes the first pending
 * VFR_RequestJoinRequest and rejects it when the aircraft is too far out. Otherwise it assigns an
 * arrival runway, picks the region's join script and announces the aircraft. ReturnRequestActions
 * gives US aircraft a report-inbound action with a landing or pattern-work sub-menu, and gives
 * aircraft in any other region a single join request.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /* VFR_RequestJoinRequestListener
     * Fires when a VFR aircraft requests to join the circuit.
     * Aircraft too far from the airport get a rejection.
     * Branches on AIRegion:
     *   US: US_VFR_RequestJoinScript
     *   UK: UK_VFR_RequestJoinScript
     *   AU: AU_VFR_RequestJoinScript */

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/Request Join Request Listener")]
    public class VFR_RequestJoinRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(
            ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase atcRequestBase = atcAI.PendingRequests[i];
                Aircraft aircraft = atcRequestBase.Aircraft;

                if (atcRequestBase is VFR_RequestJoinRequest)
                {
                    // Distance gate: if the aircraft is more than 50 miles
                    // from the airport, the tower replies with a rejection.
                    const float JoinRequestAcceptMiles = 50f;
                    // Distance is measured between the airport's world coordinate and the
                    // aircraft's. Only a value strictly above the limit is rejected, so 50.0 miles
                    // is accepted and 50.1 is not.
                    float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                        atcAI.Airport.WorldCoord, aircraft.WorldPosition.worldCoord);

                    if (distanceMiles > JoinRequestAcceptMiles)
                    {
                        // On the rejection path only HandleRequest runs. The aircraft is not
                        // announced and no runway is assigned before the rejection script is
                        // returned.
                        atcAI.HandleRequest(atcRequestBase);
                        ScriptGenerator declinedScript =
                            new VFR_RequestJoinRejectionScript(aircraft, atcAI, isProxy);
                        return (true, declinedScript, aircraft);
                    }

                    // Assign runway for announcement — use the airport's arrival runway.
                    string rwyId = atcAI.Airport.GetArrivalRunwayForAircraft(aircraft);
                    // An empty result leaves any runway assigned earlier in place instead of
                    // clearing it.
                    if (!string.IsNullOrEmpty(rwyId))
                        aircraft.AircraftStateFlags.assignedRunway = rwyId;

                    // Select script by AIRegion.
                    ScriptGenerator scriptGenerator = null;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            scriptGenerator = new US_VFR_RequestJoinScript(aircraft, atcAI, isProxy);
                            break;
                        case ControllerAI.AIRegion.UK:
                            scriptGenerator = new UK_VFR_RequestJoinScript(aircraft, atcAI, isProxy);
                            break;
                        case ControllerAI.AIRegion.AU:
                            scriptGenerator = new AU_VFR_RequestJoinScript(aircraft, atcAI, isProxy);
                            break;
                        // For an unknown region the code only logs the error. The aircraft is
                        // still announced, the request handled, and a null script returned.
                        default:
                            EventLogger.Log(
                                "VFR_RequestJoinRequestListener: Error.. unknown AI Region supplied", true);
                            break;
                    }

                    // The aircraft is announced only on the accepted path. ReturnRequestActions
                    // checks ReturnAircraftAnnounced to decide whether to offer the join at all.
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(atcRequestBase);
                    return (true, scriptGenerator, aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(
            Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Pre-checks: on ground, announced, cleared
            if (aircraft.AircraftData.IsOnGround) return null;
            // These gates are the reverse of the other tower listeners'. The aircraft must be
            // airborne, not yet announced and not yet cleared, and must not be returning for
            // circuits.
            if (atcAI.ReturnAircraftAnnounced(aircraft)) return null;
            if (aircraft.AircraftStateFlags.hasVFRClearance) return null;
            // Return-to-circuits uses circuit re-entry, not join request.
            if (aircraft.AircraftStateFlags.lookingForVFRCircuits) return null;

            bool isUS = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;

            if (isUS)
            {
                // When this sub-menu flag is set, the single inbound action is replaced by a
                // choice of landing or pattern work, sorted 1 and 2, with cancel appended.
                bool showInboundIntentSubmenu = aircraft.AircraftStateFlags.showJoinIntentionSubMenu;

                if (showInboundIntentSubmenu)
                {
                    return new List<PlayerAction>
                    {
                        new US_VFR_RequestJoinIntentionAction(
                            aircraft, commonData,
                            US_VFR_RequestJoinIntentionAction.JoinIntention.Landing,
                            "Inbound: Landing",
                            1),
                        new US_VFR_RequestJoinIntentionAction(
                            aircraft, commonData,
                            US_VFR_RequestJoinIntentionAction.JoinIntention.PatternWork,
                            "Inbound: Pattern Work",
                            2),
                        new VFR_CancelSubMenuAction(aircraft, commonData)
                    };
                }

                // Single Report Inbound action.
                return new List<PlayerAction>
                {
                    new US_VFR_ReportInboundAction(aircraft, commonData)
                };
            }
            else
            {
                // UK / AU: Show join request action
                return new List<PlayerAction>
                {
                    new VFR_RequestJoinAction(aircraft, commonData)
                };
            }
        }
    }
}
