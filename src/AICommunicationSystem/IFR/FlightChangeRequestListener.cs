/*
 * OnEvaluate turns the first pending altitude, direct-to-fix, runway, departure-runway or approach
 * request into its evaluator script. It hands that request to HandleRequest and returns the script
 * with the requesting aircraft. ReturnRequestActions builds the request menu for the player only.
 * On the ground before takeoff it offers a departure runway change on clearance or ground
 * frequency. Airborne, off the clearance frequency and once handled and announced, it offers
 * direct-to-fix, altitude, arrival runway and approach changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/IFR/General/Flight Change Request Listener")]
    public class FlightChangeRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft)
            OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Requests are checked in list order and the first one of a known type wins; requests
            // of other types are skipped and stay pending.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                if (request is AltitudeChangeRequest)
                {
                    var requestScript = new RequestAltitudeChangeEvaluatorScript(
                        request.Aircraft, atcAI, isProxy);
                    // Only altitude and direct-to-fix requests try to go out over CPDLC.
                    requestScript.SetTryHandleAsCPDLC();
                    atcAI.HandleRequest(request);
                    return (true, requestScript, request.Aircraft);
                }

                if (request is DirectToFixRequest)
                {
                    var requestScript = new RequestDirectToFixEvaluatorScript(
                        request.Aircraft, atcAI, isProxy, false, false);
                    requestScript.SetTryHandleAsCPDLC();
                    atcAI.HandleRequest(request);
                    return (true, requestScript, request.Aircraft);
                }
                
                if (request is RunwayChangeRequest)
                {
                    var requestScript = new RequestRunwayChangeEvaluatorScript(
                        request.Aircraft, atcAI, isProxy, false, false);
                    atcAI.HandleRequest(request);
                    return (true, requestScript, request.Aircraft);
                }

                if (request is DifferentDepartureRunwayRequest)
                {
                    // A different departure runway request reuses the runway change evaluator with
                    // the same arguments.
                    var requestScript = new RequestRunwayChangeEvaluatorScript(
                        request.Aircraft, atcAI, isProxy, false, false);
                    atcAI.HandleRequest(request);
                    return (true, requestScript, request.Aircraft);
                }

                if (request is ApproachChangeRequest)
                {
                    var requestScript = new RequestApproachChangeEvaluatorScript(
                        request.Aircraft, atcAI, isProxy, false, false);
                    atcAI.HandleRequest(request);
                    return (true, requestScript, request.Aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            // Non-player aircraft get null. A player can still get an empty list when no branch
            // adds anything.
            if (!aircraft.IsPlayer)
            {
                return null;
            }

            var flags = aircraft.AircraftStateFlags;
            
            var requestList = new List<PlayerAction>();

            // A departure runway change is only offered before takeoff clearance, line-up-and-wait
            // or the landing phase, and only on clearance or ground frequency.
            if (aircraft.AircraftData.IsOnGround && !flags.hasTakeoffClearance && !flags.lineupAndWaitInstruction && !flags.isLandingPhase)
            {
                if (atcAI.CommDetails.frequency == Frequency.Clearance || atcAI.CommDetails.frequency == Frequency.Ground)
                {
                    requestList.Add(new RequestDepartureRunwayChangeAction(aircraft, commonData, atcAI));
                }
            } else if (!aircraft.AircraftData.IsOnGround && atcAI.CommDetails.frequency != Frequency.Clearance)
            {
                // Either failed check returns null rather than an empty list.
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) return null;
                
                if(!atcAI.ReturnAircraftAnnounced(aircraft)) return null;
                
                requestList.Add(new DirectToFixRequestAction(aircraft, commonData));
                requestList.Add(new ChangeAltitudeRequestAction(aircraft, commonData));
                requestList.Add(new RequestArrivalRunwayChangeAction(aircraft, commonData));
                requestList.Add(new RequestApproachChange(aircraft, commonData));
            }

            // Empty when the player is on the ground with a blocking clearance or flag, or on a
            // frequency that offers nothing.
            return requestList;
        }
    }
}
