/*
 * A ground controller task that hands IFR departures nearing their runway to the tower. Each
 * evaluation walks IFR_ControlledAircraft in order and returns at the first aircraft that
 * qualifies, together with a tower handoff script. In proxy mode it only marks qualifying aircraft
 * ready for departure and keeps scanning, then returns nothing. The task offers no player request
 * actions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Ground task: hands an IFR departure nearing its runway over to the tower, as
    /// VFR_GroundToTowerHandoff does for VFR aircraft.
    /// </summary>
    [CreateAssetMenu(menuName = "AITasks/IFR/Ground/Ground to Tower Handoff")]
    public class GroundToTowerHandoff : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];
                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                if (!atcAI.ReturnAircraftCanBeHandled(aircraft) || !atcAI.ReturnIsAircraftAtThisAirport(aircraft)) continue;
                // Skips aircraft that are airborne, have no taxi instructions, are landing, or are
                // already ready for departure. The last test means each aircraft is handed off at
                // most once.
                if (!aircraft.AircraftData.IsOnGround || !flags.hasTaxiInstructions || flags.isReadyForDeparture || flags.isLandingPhase) continue;
                if (!atcAI.Airport.hasTowerFrequency || flags.finalTaxiPoint == null) continue;
                // Outstanding runway hold-shorts in the taxi readback hold back the handoff until
                // that list is empty.
                if (aircraft.TaxiReadback != null && aircraft.TaxiReadback.runwayHoldShorts.Count > 0) continue;
                // The aircraft must be within 300 metres of its final taxi point, e.g. one at 250
                // m qualifies and one at 350 m is skipped on this pass.
                if (!PositionUtilities.DistanceWithinMeters(300f, aircraft.WorldPosition.Position, flags.finalTaxiPoint.Position)) continue;

                // The flag is set before the proxy check, so a proxy pass marks the aircraft too,
                // and a later non-proxy pass then skips it at the isReadyForDeparture test.
                flags.isReadyForDeparture = true;
                if (isProxy) continue;

                // Player aircraft are not flagged here; for them handedOffTower is set when the
                // handoff script completes.
                if (!aircraft.IsPlayer) flags.handedOffTower = true;
                atcAI.HandoffAircraft(aircraft);
                return (true, new GenericTowerHandoffScript(aircraft, atcAI, isProxy, false), aircraft);
            }
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData) => null;
    }
}
