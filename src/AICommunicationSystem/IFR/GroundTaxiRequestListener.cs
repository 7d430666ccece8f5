using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Ground task: answers an IFR aircraft's taxi request with its taxi clearance to the
    /// departure runway, or a landed arrival's with its route to the gate.
    /// </summary>
    [CreateAssetMenu(menuName = "AITasks/IFR/Ground/Taxi Request Listener")]
    public class GroundTaxiRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            foreach (AtcRequestBase request in atcAI.PendingRequests)
            {
                if (request is not TaxiToRunwayRequest) continue;

                Aircraft aircraft = request.Aircraft;
                ScriptGenerator script;
                if (aircraft.AircraftStateFlags.isLandingPhase)
                {
                    // A landed arrival asks for its gate, as VFR_ArrivalTaxiRequestListener answers.
                    aircraft.AircraftStateFlags.hasTaxiInstructions = true;
                    script = aircraft.AircraftStateFlags.assignedGate != null
                        ? new TaxiToGateInstructionFinal(aircraft, atcAI, isProxy, false)
                        : new TaxiToGateEvaluatorScript(aircraft, atcAI, isProxy, true, true);
                }
                else if (!aircraft.AircraftStateFlags.hasFlightPlan || string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
                {
                    script = new NoFlightPlanScript(aircraft, atcAI, isProxy);
                }
                else
                {
                    aircraft.AircraftStateFlags.hasTaxiInstructions = true;
                    script = new TaxiToRunwayInstructionScript(aircraft, atcAI, isProxy, false);
                }

                atcAI.AnnounceAircraft(aircraft);
                atcAI.HandleRequest(request);
                return (true, script, aircraft);
            }

            return (false, null, null);
        }

        /// <summary>
        /// Offered on the ground at this airport before any taxi clearance: to an arrival once landed; to a
        /// departure that is not GA once it has its pushback or startup.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.hasTaxiInstructions || !aircraft.AircraftData.IsOnGround || !atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (flags.isLandingPhase ? !flags.hasLanded : flags.hasDescentInstruction || !aircraft.AircraftPerformanceData.isGA && !flags.hasPushbackClearance) return null;

            return new List<PlayerAction> { new TaxiToRunwayRequestAction(aircraft, commonData) };
        }
    }
}
