using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tower task for IFR arrivals: the check-in on final gets the landing clearance; once down and
    /// slowing the aircraft is told to vacate, then handed to ground; a go-around is answered and handed back to approach.
    /// </summary>
    [CreateAssetMenu(menuName = "AITasks/IFR/Tower/Tower Landing Handler")]
    public class TowerLandingHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            foreach (AtcRequestBase request in atcAI.PendingRequests)
            {
                // Going around: the missed approach climb, then back to the approach controller below.
                if (request is TowerGoAroundRequest)
                {
                    atcAI.HandleRequest(request);
                    return (true, new GoAroundContextScript(request.Aircraft, atcAI, isProxy, true, true), request.Aircraft);
                }
                if (request is not GenericWithYou || !request.Aircraft.AircraftStateFlags.isLandingPhase) continue;
                request.Aircraft.AircraftStateFlags.hasLandingClearance = true;
                atcAI.AnnounceAircraft(request.Aircraft);
                atcAI.HandleRequest(request);
                return (true, new TowerLandingClearanceScript(request.Aircraft, atcAI, isProxy), request.Aircraft);
            }

            foreach (Aircraft aircraft in atcAI.IFR_ControlledAircraft)
            {
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                Airport destination = aircraft.ReturnDestAirport();
                if (flags.isGoingAround && !atcAI.ReturnAircraftHandedOff(aircraft) && destination.hasApproachFrequency)
                {
                    atcAI.HandoffAircraft(aircraft);
                    return (true, new ApproachHandoffScript(aircraft, atcAI, isProxy, destination, true), aircraft);
                }
                if (!atcAI.ReturnAircraftAnnouncedAndNotHandedOff(aircraft) || !flags.isLandingPhase || !aircraft.AircraftData.IsOnGround) continue;
                // The same speeds as the VFR tower's: vacate below 99 kt (50 kt for the player), hand to ground once slow.
                if (!flags.hasLanded && aircraft.AircraftData.GroundSpeedKnots < (aircraft.IsPlayer ? 50f : 99f))
                {
                    flags.hasLanded = true;
                    return (true, new VacateRunwayScript(aircraft, atcAI, isProxy), aircraft);
                }
                if (flags.hasLanded && aircraft.AircraftData.GroundSpeedKnots < 25f && atcAI.Airport.hasGroundFrequency)
                {
                    atcAI.HandoffAircraft(aircraft);
                    return (true, new TowerGroundHandoffScript(aircraft, atcAI, isProxy), aircraft);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// The check-in, offered to an airborne IFR arrival in its landing phase that has not called yet; once cleared to land, the go-around.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!flags.isIfr || !flags.isLandingPhase || aircraft.AircraftData.IsOnGround) return null;
            if (flags.hasLandingClearance) return flags.isGoingAround ? null : new List<PlayerAction> { new GoAroundRequestAction(aircraft, commonData) };
            if (atcAI.ReturnAircraftAnnounced(aircraft)) return null;
            return new List<PlayerAction> { new GenericWithYouAction(aircraft, commonData, false, string.Empty) };
        }
    }
}
