/*
 * Answers first contact on the approach or departure frequency. Pending GenericWithYou check-ins
 * are handled first. Each one is answered with a no-flight-plan script or the result of
 * HandleAircraft, then marked handled and the aircraft announced. Next comes a sweep of announced
 * airborne aircraft that are ready for, but not yet given, radar contact. HandleAircraft picks one
 * of three replies: go-around, arrival, or departure. For arrivals it sets the approach flags,
 * validates the runway and regenerates the approach if needed. When the pilot's transcription is
 * available, it also checks whether the pilot mentioned the current ATIS.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tracon/Approach Departure With You")]
    public class ApproachDepartureWithYouListener : AITaskBase
    {
        /// <summary>
        /// Goal: handle contrlolled aircraft that are within range to handle
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];

                if (request is GenericWithYou)
                {
                    Aircraft aircraft = request.Aircraft;

                    // A check-in without a flight plan is consumed with its own reply, and
                    // HandleAircraft is not called.
                    if (!aircraft.AircraftStateFlags.hasFlightPlan)
                    {
                        NoFlightPlanScript script = new NoFlightPlanScript(aircraft, atcAI, isProxy);
                        atcAI.HandleRequest(request);
                        return (true, script, request.Aircraft);
                    }

                    (bool takenAc, ScriptGenerator generator) fnAircraftResult = HandleAircraft(request.Aircraft, atcAI, isProxy, true, request.submittedTranscription);

                    // Every branch of HandleAircraft returns true, so a check-in with a flight
                    // plan is always consumed here.
                    if (fnAircraftResult.takenAc)
                    {
                        atcAI.HandleRequest(request);
                        atcAI.AnnounceAircraft(aircraft);

                        return (true, fnAircraftResult.generator, aircraft);
                    }
                }
            }

            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];

                // Aircraft that have not been announced, are still on the ground, or already have
                // radar contact are skipped. This pass passes no transcription, so the ATIS
                // recognition stays null.
                if (atcAI.ReturnAircraftAnnounced(aircraft)
                    && aircraft.AircraftStateFlags.hasFlightPlan
                    && aircraft.AircraftStateFlags.readyForRadarContact
                    && !aircraft.AircraftStateFlags.givenRadarContact
                    && !aircraft.AircraftData.IsOnGround)
                {
                    (bool takenAc, ScriptGenerator generator) fnAircraftResult = HandleAircraft(aircraft, atcAI, isProxy, false, null);

                    if (fnAircraftResult.takenAc)
                    {
                        return (true, fnAircraftResult.generator, aircraft);
                    }
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Going-around is tested first, so a descent instruction does not matter for an aircraft
        /// that is going around.
        /// </summary>
        private (bool takenAc, ScriptGenerator generator) HandleAircraft
            (Aircraft aircraft, ControllerAI atcAI, bool isProxy, bool isCallIn, string submittedTranscription)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            if (flags.isGoingAround)
            {
                //Tell aircraft to go around
                flags.givenRadarContact = true;

                var goAroundScript = new TraconGoAroundWithYouScript(aircraft, atcAI, isProxy, false);
                return (true, goAroundScript);
            }
            else if (flags.hasDescentInstruction)
            {
                // The approach flags and radar contact are set before the runway is validated.
                flags.isOnApproach = true;
                flags.hasApproachInstruction = true;
                flags.givenRadarContact = true;

                //Give them an instruction to land
                Airport destAirportData = aircraft.ReturnDestAirport();

                var regeneated = false;

                // The validated runway overwrites assignedRunway. regeneated reports whether the
                // approach must be rebuilt for the destination airport.
                flags.assignedRunway = aircraft.FlightPlan
                    .GetAndValidateDestRunway(aircraft,atcAI.CommonData, out regeneated);
                
                if (regeneated)
                {
                    Singleton<FlightPlanningUtilities>.main
                        .RegenerateApproach(destAirportData, aircraft, atcAI.CommonData, false);   
                }

                // This stays null when there is no transcription, no controller airport, no ATIS
                // frequency or an empty ATIS letter. Otherwise it is true or false.
                bool? atisRecognizedFromTranscription = null;

                if (!string.IsNullOrEmpty(submittedTranscription) && atcAI.Airport != null && atcAI.Airport.hasAtisFrequency)
                {
                    string atisLetter = atcAI.Airport.atisInformationLetter ?? string.Empty;
                    string atisPhonetic = atcAI.Airport.atisInformationPhonetic ?? string.Empty;

                    if (!string.IsNullOrEmpty(atisLetter))
                    {
                        // Matching is a lowercase substring search. For example, with letter B and
                        // phonetic Bravo, "we have bravo" or "information b" match, and "the
                        // weather" matches regardless of letter.
                        string transcriptionLower = submittedTranscription.ToLower();
                        string atisLetterLower = atisLetter.ToLower();
                        string atisPhoneticLower = atisPhonetic.ToLower();

                        atisRecognizedFromTranscription =
                            transcriptionLower.Contains("information " + atisLetterLower) ||
                            transcriptionLower.Contains("information " + atisPhoneticLower) ||
                            transcriptionLower.Contains("with " + atisPhoneticLower) ||
                            transcriptionLower.Contains("we have " + atisPhoneticLower) ||
                            transcriptionLower.Contains("the numbers") ||
                            transcriptionLower.Contains("the weather");
                    }
                }

                var approachScript = new TraconApproachInstructionScript(aircraft, atcAI, isProxy, false, atisRecognizedFromTranscription);

                return (true, approachScript);
            }
            else
            {
                //Give them an instruction to climb / further departure instruction
                flags.givenRadarContact = true;
                // isCallIn is passed through, so a pilot check-in and a controller-initiated
                // contact can phrase differently.
                var departureScript = new TraconDepartureWithYouScript(aircraft, atcAI, isProxy, isCallIn);
                return (true, departureScript);
            }
        }

        /// <summary>
        /// Offers the check-in action only for aircraft not yet announced, with a flight plan, and
        /// airborne.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (atcAI.ReturnAircraftAnnounced(aircraft))
            {
                return null;
            }
            else if (!aircraft.AircraftStateFlags.hasFlightPlan)
            {
                return null;
            }
            else if (aircraft.AircraftData.IsOnGround)
            {
                return null;
            }

            // The ATIS letter is included only for arrivals that are not going around, at a
            // controller airport with an ATIS frequency. Otherwise an empty string is passed.
            bool hasAtis = atcAI.Airport != null && atcAI.Airport.hasAtisFrequency
                && aircraft.AircraftStateFlags.hasDescentInstruction
                && !aircraft.AircraftStateFlags.isGoingAround;
            string atisInformationLetter = hasAtis
                ? atcAI.Airport.atisInformationLetter
                : string.Empty;

            return new List<PlayerAction>()
            {
                new GenericWithYouAction(aircraft, commonData, hasAtis, atisInformationLetter)
            };
        }
    }
}
