/*
 * Answers a UK overhead-join aircraft's overhead report with the UK overhead script, whatever
 * region the controller uses, and offers that report in the menu. OnEvaluate handles only the
 * first pending VFR_ReportOverheadRequest. ReturnRequestActions shows the action to an airborne,
 * cleared, announced overhead-join aircraft at this airport until it reports overhead; after that,
 * the deadside listener's gate starts to pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /* VFR_ReportOverheadRequestListener — UK only
     * Fires when UK overhead join aircraft reports overhead. */

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/Report Overhead Request Listener")]
    public class VFR_ReportOverheadRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(
            ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase atcRequestBase = atcAI.PendingRequests[i];
                Aircraft aircraft = atcRequestBase.Aircraft;

                // The request is marked handled before the script is returned. Any further
                // requests wait for a later evaluate pass.
                if (atcRequestBase is VFR_ReportOverheadRequest)
                {
                    ScriptGenerator scriptGenerator = new UK_VFR_ReportOverheadScript(
                        aircraft, atcAI, isProxy);

                    atcAI.HandleRequest(atcRequestBase);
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
            if (!atcAI.ReturnAircraftAnnounced(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.isOverheadJoin) return null;
            if (aircraft.AircraftStateFlags.hasReportedOverhead) return null;

            return new List<PlayerAction>
            {
                new VFR_ReportOverheadAction (aircraft, commonData)
            };
        }
    }
}
