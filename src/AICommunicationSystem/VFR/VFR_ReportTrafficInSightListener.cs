/*
 * Answers a pending VFR_ReportTrafficInSightRequest with a region script, and lets the player send
 * that report only while the aircraft is flagged as awaiting it. OnEvaluate handles the first such
 * request, consumes it and clears awaitingTrafficInSightReport. Clearing that flag also removes
 * the button that ReturnRequestActions offers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Listener that monitors for traffic in sight request evaluation
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Report Traffic In Sight Listener")]
    public class VFR_ReportTrafficInSightListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;
                if (request is VFR_ReportTrafficInSightRequest)
                {
                    ScriptGenerator script;
                    // A US aircraft sequenced and awaiting clearance gets the script variant that
                    // includes the clearance. Regions other than US and AU use the UK wording.
                    if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US && aircraft.AircraftStateFlags.sequencedAwaitingClearance)
                        script = new US_VFR_TrafficInSightWithClearanceScript(aircraft, atcAI, isProxy);
                    else
                        script = atcAI.VFRAIRegion switch
                        {
                            ControllerAI.AIRegion.US => new US_VFR_TrafficInSightScript(aircraft, atcAI, isProxy),
                            ControllerAI.AIRegion.AU => new AU_VFR_TrafficInSightScript(aircraft, atcAI, isProxy),
                            _ => new UK_VFR_TrafficInSightScript(aircraft, atcAI, isProxy)
                        };
                    atcAI.HandleRequest(request);
                    // Clearing the flag after consuming the request stops both a repeat reply and
                    // the player button until something flags the aircraft again.
                    aircraft.AircraftStateFlags.awaitingTrafficInSightReport = false;
                    return (true, script, aircraft);
                }
            }
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // The button needs an airborne, VFR-cleared aircraft flagged as awaiting the report;
            // otherwise null is returned rather than an empty list.
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance) return null;
            if (!aircraft.AircraftStateFlags.awaitingTrafficInSightReport) return null;
            
            return new List<PlayerAction> { new VFR_ReportTrafficInSightAction(aircraft, commonData) };
        }
    }
}
