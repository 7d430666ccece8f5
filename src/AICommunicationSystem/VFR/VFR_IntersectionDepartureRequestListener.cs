/*
 * Turns a pending intersection departure request into the ground controller's reply, and builds
 * the menu entries a ground aircraft sees for asking for one. OnEvaluate scans the pending
 * requests, handles only the first VFR_IntersectionDepartureRequest it finds and returns that
 * request's script. ReturnRequestActions picks which menu to show from the same aircraft flags.
 * Both methods share two things: the declared-intention test (VFR clearance, circuits or
 * departure) and the "PENDING" marker in requestedIntersectionIcao. The undeclared path writes
 * that marker, and the declared path treats it as an intersection still to be chosen.
 */
using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    /*
     * VFR Intersection Departure Request Listener
     * -------------------------------------------
     * Monitors for VFR_IntersectionDepartureRequest actions.
     * Fires when player (or AI) requests an intersection departure.
     *
     * If the aircraft already declared its intention, a resolved intersection
     * goes straight to taxi instructions, otherwise the intersection choice is
     * offered. Without a declared intention the region-specific taxi request
     * script is used.
     */

    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Ground/Intersection Departure Request Listener")]
    public class VFR_IntersectionDepartureRequestListener : AITaskBase
    {
        /// <summary>
        /// Returns (true, script, aircraft) for the first matching request and stops, so any later
        /// requests wait for another pass; returns (false, null, null) when nothing matches.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate
                (ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase atcRequestBase = atcAI.PendingRequests[i];
                Aircraft aircraft = atcRequestBase.Aircraft;

                if (atcRequestBase is VFR_IntersectionDepartureRequest intersectionRequest)
                {
                    // This is the same three-flag test that ReturnRequestActions uses. Any one of
                    // the flags means the aircraft has already stated what it wants, so the
                    // region-specific taxi request exchange is skipped.
                    bool usePreselected =
                        aircraft.AircraftStateFlags.hasVFRClearance
                        || aircraft.AircraftStateFlags.lookingForVFRCircuits
                        || aircraft.AircraftStateFlags.lookingForVFRDeparture;

                    ScriptGenerator scriptGenerator;

                    if (usePreselected)
                    {
                        // explicit named -> skip choice;
                        // only the generic "PENDING" placeholder is unresolved and gets
                        // routed to the player's intersection menu.
                        bool hasResolvedIntersection = aircraft.AircraftStateFlags.isIntersectionDeparture
                            && !string.IsNullOrEmpty(aircraft.AircraftStateFlags.requestedIntersectionIcao)
                            && aircraft.AircraftStateFlags.requestedIntersectionIcao != "PENDING";
                        // For example, isIntersectionDeparture set with a named point comes here.
                        // The flag set with "PENDING", null or an empty string goes to the choice
                        // script instead.
                        if (hasResolvedIntersection)
                        {
                            // The flag is set before the script is built, so ReturnRequestActions
                            // stops offering the intersection request as soon as the clearance is
                            // issued.
                            aircraft.AircraftStateFlags.hasTaxiInstructions = true;
                            scriptGenerator = new TaxiToRunwayInstructionScript(aircraft, atcAI, isProxy, true);
                        }
                        else
                        {
                            // The intersection list is looked up for the flight-plan departure
                            // runway. The null-conditional chain yields null when the airport has
                            // no instance or no intersection manager, and that value goes to the
                            // choice script as it is.
                            string deptRwy = aircraft.FlightPlan.planDepartRunway;
                            List<IntersectionDeparturePoint> availableIints =
                                atcAI.Airport.airportInstance?.IntersectionManager?.GetIntersectionsForAircraft(deptRwy, aircraft);
                                
                                scriptGenerator = new VFR_IntersectionChoiceScript(aircraft, atcAI, isProxy, availableIints);
                        }
                    }
                    else
                    {
                        // This marks an intersection departure whose point is still unknown. A
                        // later request that arrives with a declared intention sees the marker as
                        // unresolved and is sent to the intersection choice script.
                        aircraft.AircraftStateFlags.requestedIntersectionIcao = "PENDING";
                        switch (atcAI.VFRAIRegion)
                        {
                            case ControllerAI.AIRegion.US:
                                scriptGenerator = new US_VFR_RequestTaxiScript(aircraft, atcAI, isProxy);
                                break;
                            case ControllerAI.AIRegion.UK:
                                scriptGenerator = new UK_VFR_RequestTaxiScript(aircraft, atcAI, isProxy);
                                break;
                            case ControllerAI.AIRegion.AU:
                                scriptGenerator = new AU_VFR_RequestTaxiScript(aircraft, atcAI, isProxy);
                                break;
                            // For an unknown region the code only logs the error. The request is
                            // still handled below and returned as true with a null script.
                            default:
                                EventLogger.Log("VFR_IntersectionDepartureRequestListener: Error.. unknown AI Region supplied", true);
                                scriptGenerator = null;
                                break;
                        }
                    }

                    // Both calls run for every branch above, so each matched request is handled
                    // exactly once by this task.
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(atcRequestBase);
                    return (true, scriptGenerator, aircraft);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Returns null (no menu entries) unless every gate passes. When they all pass it returns
        /// one of three menus, chosen by showIntersectionIntentionSubMenu and the
        /// declared-intention test.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Must not have active descent instruction
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;

            // Must not be landing
            if (aircraft.AircraftStateFlags.isLandingPhase) return null;

            // Must be on ground
            if (!aircraft.AircraftData.IsOnGround) return null;

            // Must be at this airport
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;

            // Don't show if already has taxi instructions
            if (aircraft.AircraftStateFlags.hasTaxiInstructions) return null;

            // Don't show if an intersection departure is already set
            if (aircraft.AircraftStateFlags.isIntersectionDeparture) return null;

            // Without a planned departure runway there is nothing to look up, so the option stays
            // hidden.
            string deptRwy = aircraft.FlightPlan.planDepartRunway;
            if (string.IsNullOrEmpty(deptRwy)) return null;

            List<IntersectionDeparturePoint> intersections =
                atcAI.Airport.airportInstance?.IntersectionManager?.GetIntersectionsForAircraft(deptRwy, aircraft);
            // The option is hidden when no intersections are listed for this runway and aircraft,
            // or when there is no manager to ask.
            if (intersections == null || intersections.Count == 0) return null;

            bool usePreselected = aircraft.AircraftStateFlags.hasVFRClearance
                || aircraft.AircraftStateFlags.lookingForVFRCircuits
                || aircraft.AircraftStateFlags.lookingForVFRDeparture;

            // Show intersection sub-menu when user clicked an intersection option.
            if (aircraft.AircraftStateFlags.showIntersectionIntentionSubMenu)
            {
                // Preselected path: add intersection choice actions.
                if (usePreselected)
                {
                    // Builds one choice action per intersection, numbered in list order, with
                    // cancel appended last. For example, two intersections get sort orders 1 and
                    // 2, followed by the cancel entry.
                    var actions = new List<PlayerAction>();
                    int sortOrder = 1;
                    foreach (var interPoint in intersections)
                    {
                        actions.Add(new VFR_IntersectionDepartureChoiceAction(
                            aircraft, commonData, interPoint, sortOrder++
                        ));
                    }
                    actions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                    return actions;
                }

                // Fallback (not preselected): show the intention submenu.
                bool isUS = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;
                // US phrasing says closed traffic and every other region says circuits. The
                // readback text is separate from the menu label.
                string circuitWorkLabel = isUS ? "Intersection: Closed Traffic" : "Intersection: Circuits";
                string circuitWorkReadback = isUS ? "for closed traffic" : "for circuits";

                // Without a declared intention the player first picks circuits or departure.
                // Parking is not offered on this menu.
                return new List<PlayerAction>
                {
                    new VFR_IntersectionIntentionAction(
                        aircraft, commonData,
                        VFR_IntersectionIntentionAction.IntersectionIntention.Circuits,
                        circuitWorkLabel, 1, circuitWorkReadback),
                    new VFR_IntersectionIntentionAction(
                        aircraft, commonData,
                        VFR_IntersectionIntentionAction.IntersectionIntention.Departure,
                        "Intersection: Departure", 2, "for VFR departure"),
                    new VFR_CancelSubMenuAction(aircraft, commonData)
                };
            }

            // Normal state: show initial intersection request action.
            return new List<PlayerAction>
            {
                new VFR_IntersectionDepartureRequestAction(aircraft, commonData)
            };
        }
    }
}
