/*
 * Hands VFR aircraft off from the tower. For US controllers only, OnEvaluate first releases each
 * controlled aircraft that is airborne on a departure rather than circuits and has takeoff
 * clearance, once it is at least the handoff distance from the airport; this happens with no
 * reply. It then answers the first pending VFR_FrequencyChangeRequest with a region-specific
 * script. Both paths clear the aircraft's VFR flags, drop it from the circuit manager when one
 * exists, and hand it off. ReturnRequestActions offers the frequency change request to any
 * airborne, VFR-cleared aircraft at this airport.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Listener that monitors for frequency change request evaluation
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Frequency Change Handler Listener")]
    public class VFR_FrequencyChangeHandlerListener : AITaskBase
    {
        // Distance from the airport beyond which departing US VFR traffic is handed off automatically.
        private const float US_CLASS_D_AUTO_HANDOFF_MILES = 5f;

        /// <summary>
        /// The auto-handoff pass never returns, so the pending-request pass below still runs in the
        /// same evaluation.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Auto-handoff: departure departing Class D airspace (outside 5SM radius)
            if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US && atcAI.Airport != null)
            {
                WorldCoordinate airportWorldCoord = atcAI.Airport.WorldCoord;
                for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
                {
                    Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                    if (aircraft == null)
                        continue;
                    AircraftStateFlags flags = aircraft.AircraftStateFlags;
                    // Circuit traffic and aircraft still on the ground or without takeoff
                    // clearance are left alone, even when far from the airport.
                    if (!(flags.lookingForVFRDeparture && !flags.lookingForVFRCircuits &&
                        !aircraft.AircraftData.IsOnGround && flags.hasTakeoffClearance))
                        continue;
                    WorldCoordinate aircraftWorldCoord = aircraft.WorldPosition.worldCoord;
                    // Example: an aircraft 4.9 miles out is skipped; at 5.0 miles it is handed
                    // off, because only distances below the limit are skipped.
                    float distanceSM = TransformUtilities.WorldCoordDistanceMilesFloat(airportWorldCoord, aircraftWorldCoord);
                    if (distanceSM < US_CLASS_D_AUTO_HANDOFF_MILES)
                        continue;
                    // The handoff is silent: flags are cleared, the circuit registration is
                    // dropped, the controller hands off and refreshes actions, and the loop goes
                    // on so several aircraft can leave in one pass.
                    flags.ClearVFRForFrequencyChange();
                    if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                        atcAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(aircraft);
                    atcAI.HandoffAircraft(aircraft);
                    atcAI.TryRefreshActions(aircraft);
                }
            }
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;
                if (request is VFR_FrequencyChangeRequest)
                {
                    ScriptGenerator script = null;
                    switch (atcAI.VFRAIRegion)
                    {
                        case ControllerAI.AIRegion.US:
                            script = new US_VFR_RequestFrequencyChangeScript(aircraft, atcAI, isProxy, false);
                            break;
                        case ControllerAI.AIRegion.UK:
                            script = new UK_VFR_RequestFrequencyChangeScript(aircraft, atcAI, isProxy, false);
                            break;
                        case ControllerAI.AIRegion.AU:
                            script = new AU_VFR_RequestFrequencyChangeScript(aircraft, atcAI, isProxy, false);
                            break;
                        default:
                            EventLogger.Log("VFR_FrequencyChangeHandlerListener: Error.. unknown AI Region supplied", true);
                            break;
                    }

                    // The script is built before the flags are cleared and the handoff is made.
                    // Moving these calls above the switch would change the aircraft state the
                    // script constructor sees.
                    aircraft.AircraftStateFlags.ClearVFRForFrequencyChange();
                    if (atcAI.Airport?.airportInstance?.CircuitManager != null)
                        atcAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(aircraft);

                    atcAI.HandoffAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, script, aircraft);
                }
            }
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance) return null;

            // The airport name falls back to an empty string when the controller has no airport.
            return new List<PlayerAction> {
                new VFR_FrequencyChangeRequestAction(aircraft, commonData, atcAI.VFRAIRegion, atcAI.Airport?.name ?? "")
            };
        }
    }
}
