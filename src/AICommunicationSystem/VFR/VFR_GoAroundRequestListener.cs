/*
 * Turns a pending VFR go-around request into a region-specific go-around script, and offers the
 * go-around action to the player for airborne circuit aircraft in their landing phase. OnEvaluate
 * handles at most one VFR_GoAroundRequest per call: it resolves the runway and circuit direction,
 * announces the aircraft, passes the request to HandleRequest, and returns the script.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/Go Around Request Listener")]

    public class VFR_GoAroundRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;

                // Requests of other types are left for other tasks.
                if (!(request is VFR_GoAroundRequest))
                    continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                // The circuit runway takes precedence over the assigned runway when it is set.
                string targetRunway = !string.IsNullOrEmpty(flags.vfrCircuitRunway) ? flags.vfrCircuitRunway : flags.assignedRunway;
                // The aircraft's override direction wins; otherwise the airport's direction is
                // used, and "left" when Airport is null.
                string circuitDirection = string.IsNullOrEmpty(flags.overrideCircuitDirection)
                    ? (atcAI.Airport?.GetCircuitDirection(targetRunway) ?? "left")
                    : flags.overrideCircuitDirection;

                Debug.Log($"[VFR - Debug] GoAroundRequest: {aircraft.AircraftData.CallsignText} initiating go-around, runway={targetRunway}, direction={circuitDirection}");

                ScriptGenerator goAroundScript;
                // Here UK is matched explicitly, and any unlisted region falls back to the US
                // script.
                switch (atcAI.VFRAIRegion)
                {
                    case ControllerAI.AIRegion.US:
                        goAroundScript = new US_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, circuitDirection, targetRunway);
                        break;
                    case ControllerAI.AIRegion.UK:
                        goAroundScript = new UK_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, circuitDirection, targetRunway);
                        break;
                    case ControllerAI.AIRegion.AU:
                        goAroundScript = new AU_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, circuitDirection, targetRunway);
                        break;
                    default:
                        goAroundScript = new US_VFR_PlayerGoAroundScript(aircraft, atcAI, isProxy, circuitDirection, targetRunway);
                        break;
                }

                atcAI.AnnounceAircraft(aircraft);
                atcAI.HandleRequest(request);

                // Returning ends the loop, so any further matching requests wait for a later call.
                return (true, goAroundScript, aircraft);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // The action is offered only to airborne aircraft that are in the landing phase,
            // flying circuits and not already going around.
            if (!aircraft.AircraftStateFlags.isLandingPhase) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits) return null;
            if (aircraft.AircraftStateFlags.isVfrGoAround) return null;

            return new List<PlayerAction> { new VFR_GoAroundRequestAction(aircraft, commonData) };
        }
    }
}
