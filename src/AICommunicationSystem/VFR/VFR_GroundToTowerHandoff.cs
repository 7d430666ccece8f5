using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    /*
     * VFR Ground to Tower Handoff Task
     * ---------------------------------
     * Fires after a VFR circuit or departure aircraft has completed its ground
     * taxi phase and is near its assigned runway at an airport with a tower.
     *
     *  - Sets isReadyForDeparture so the take-off listener can proceed.
     *  - Outside proxy mode: issues GenericTowerHandoffScript and calls
     *    HandoffAircraft().
     *  - In proxy mode: only marks the aircraft ready and refreshes its actions.
     */

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Ground/Ground to Tower Handoff")]
    public class VFR_GroundToTowerHandoff : AITaskBase
    {
        /// <summary>
        /// Unlike the request listeners, this task is driven by aircraft state rather than by a
        /// pending request. It walks every controlled VFR aircraft and fires for the first one that
        /// passes every gate.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(
            ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.VFR_ControlledAircraft[i];
                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                // ── Eligibility gate ──────────────────────────────────────────────
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) continue;
                if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) continue;
                if (!aircraft.AircraftData.IsOnGround) continue;

                // Must have taxi instructions (ground exchange complete).
                // Once isReadyForDeparture is already set we are done — skip to
                // prevent re-issuing the handoff on every subsequent evaluate pass.
                if (!flags.hasTaxiInstructions) continue;
                // isReadyForDeparture is set on both branches below, so each aircraft is handed
                // off at most once.
                if (flags.isReadyForDeparture) continue;
                // A landed circuit aircraft still in its landing phase is excluded, so the handoff
                // waits until that phase has ended.
                if (flags.isLandingPhase) continue;

                // ── VFR type gate ─────────────────────────────────────────────────
                // Only circuit aircraft and departure-intent aircraft follow this path.
                bool isCircuitAircraft   = flags.lookingForVFRCircuits;
                bool isDepartureAircraft = flags.lookingForVFRDeparture;
                // Aircraft taxiing to parking have neither flag set and never reach the tower
                // here.
                if (!isCircuitAircraft && !isDepartureAircraft) continue;

                // ── Tower gate ────────────────────────────────────────────────────
                // Only process aircraft at airports where a tower frequency exists.
                bool hasTower = atcAI.Airport == null || atcAI.Airport.hasTowerFrequency;
                if (!hasTower) continue;

                // ── Runway proximity gate ─────────────────────────────────────────
                // The aircraft must be close to its assigned departure position
                // before the tower handoff fires.
                // Also skip if there are outstanding hold shorts.
                if (aircraft.TaxiReadback != null && aircraft.TaxiReadback.runwayHoldShorts.Count > 0)
                    continue;

                string departRunwayId = aircraft.FlightPlan.planDepartRunway;
                if (string.IsNullOrEmpty(departRunwayId)) continue;
                // An unknown runway id skips the aircraft quietly. It is checked again on every
                // pass, and the handoff never fires unless the runway id resolves.
                if (!atcAI.Airport.runwaysById.TryGetValue(departRunwayId, out RunwayDetails runway))
                    continue;

                Vector3 aircraftPos = aircraft.WorldPosition.Position;
                Vector3 taxiPoint;
                // A finalTaxiPoint marks an intersection departure. The proximity check then uses
                // that point in place of the runway threshold.
                if (flags.finalTaxiPoint != null)
                {
                    // Intersection departure: aircraft must be within 300 m of the intersection.
                    taxiPoint = flags.finalTaxiPoint.Position;
                    if (!PositionUtilities.DistanceWithinMeters(300f, aircraftPos, taxiPoint))
                        continue;
                }
                else
                {
                    // Full runway departure: aircraft must be within 250 m of the runway
                    // start and close to the runway centreline.
                    Vector3 startPos = runway.ReturnStartPos(atcAI.CommonData.PlayerData, flags.assignedExtendedThreshold);
                    Vector3 endPos   = runway.ReturnEndPos(atcAI.CommonData.PlayerData);
                    Vector3 closestPoint = TransformUtilities.PointAlongPath(startPos, endPos, aircraftPos);

                    bool nearStart = PositionUtilities.DistanceWithinMeters(250f, aircraftPos, startPos);
                    // Both checks must pass: within 250 m of the start, and within the runway
                    // width of the nearest centreline point, with a 200 ft value also passed.
                    bool nearEnd   = PositionUtilities.DistanceWithinFeet(runway.widthFeet, aircraftPos, closestPoint, 200f);
                    if (!nearStart || !nearEnd) continue;
                }

                // ── Assign departure runway ───────────────────────────────────────
                if (string.IsNullOrEmpty(flags.assignedRunway))
                    flags.assignedRunway = departRunwayId;

                // In proxy mode nothing is spoken and the loop goes on, so several aircraft can be
                // marked ready in the same pass.
                if (isProxy)
                {
                    // Proxy: mark ready and refresh the action menu, no handoff script.
                    flags.isReadyForDeparture = true;
                    atcAI.TryRefreshActions(aircraft);
                }
                else
                {
                    ScriptGenerator handoffScript = new AICommunicationSystem.IFR.GenericTowerHandoffScript(
                        aircraft, atcAI, isProxy, false);

                    // AI aircraft: mark handedOffTower so it won't loop.
                    if (!aircraft.IsPlayer)
                        flags.handedOffTower = true;

                    flags.isReadyForDeparture = true;
                    atcAI.HandoffAircraft(aircraft);
                    return (true, handoffScript, aircraft);
                }
            }
            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(
            Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
