/*
 * Answers a UK overhead-join aircraft's deadside report, and offers that report in the menu at the
 * right point of the join. OnEvaluate handles the first pending VFR_ReportDeadsideRequest with the
 * UK deadside script, whatever region the controller uses. ReturnRequestActions shows the action
 * only after the overhead report has been made and before the deadside report.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /* VFR_ReportDeadsideRequestListener — UK only
     * Fires when UK overhead join aircraft reports on the deadside. */

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/Report Deadside Request Listener")]
    public class VFR_ReportDeadsideRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(
            ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase atcRequestBase = atcAI.PendingRequests[i];
                Aircraft aircraft = atcRequestBase.Aircraft;

                // There is no AnnounceAircraft call here, and the menu gate below already requires
                // an announced aircraft.
                if (atcRequestBase is VFR_ReportDeadsideRequest)
                {
                    ScriptGenerator scriptGenerator = new UK_VFR_ReportDeadsideScript(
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
            // Every check must pass: airborne at this airport, cleared, announced, flying an
            // overhead join, overhead already reported, and deadside not yet reported.
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance) return null;
            if (!atcAI.ReturnAircraftAnnounced(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.isOverheadJoin) return null;
            if (!aircraft.AircraftStateFlags.hasReportedOverhead) return null;
            if (aircraft.AircraftStateFlags.hasReportedDeadside) return null;

            return new List<PlayerAction>
            {
                new VFR_ReportDeadsideAction(aircraft, commonData)
            };
        }
    }
}
