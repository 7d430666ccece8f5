/*
 * Transfers IFR aircraft to a center controller. It takes the first handled aircraft that has a
 * real assigned altitude, no descent instruction, no go-around and no do-not-transfer flag. That
 * aircraft must also be within the 3000 ft window of its assigned altitude, and a center
 * controller must be found for its position. The chosen aircraft is marked handedOffCenter, handed
 * off, and given a center handoff script flagged to try CPDLC. At most one aircraft is transferred
 * per call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tracon/Approach Departure Center Handoff")]
    public class ApproachDepartureCenterHandoff : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];

                if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                    continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                // The altitude is rounded to whole units so it can be compared as an int.
                int acftAlt = Mathf.RoundToInt(aircraft.AircraftData.Altitude);

                //Acft currently has a departure clearance; do not handoff yet
                if (flags.assignedAltitude == -1)
                {
                    continue;
                }

                //Acft will require a descent instruction; not for handoff yet
                if (flags.hasDescentInstruction)
                {
                    continue;
                }

                if (flags.isGoingAround)
                {
                    continue;
                }

                if (aircraft.FlightPlan.doNotTransferToCenter)
                {
                    continue;
                }

                //Check if acft is within handoff altitude (assigned - 3000)
                if (!AltitudeUtilities.ReturnWithinAltitude(acftAlt, flags.assignedAltitude, 3000))
                {
                    continue;
                }

                //Ensure we can get a controller for the acft position
                if (atcAI.CommonData.OnReturnCenterByCoord.Invoke(aircraft) == null)
                {
                    continue;
                }

                // The flag is set and the controller handoff done before the script is built and
                // returned.
                flags.handedOffCenter = true;
                atcAI.HandoffAircraft(aircraft);
                var handOffCenterScript = new CenterHandoffScript(aircraft,atcAI, isProxy);
                handOffCenterScript.SetTryHandleAsCPDLC();
                return (true, handOffCenterScript, aircraft);

            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
