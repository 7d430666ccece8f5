/*
 * Handles the first pending circuit-direction change request. It takes "left" or "right" from the
 * player's spoken words. If neither word is found, it flips the direction currently in force. The
 * new direction is stored in the aircraft's overrideCircuitDirection flag, a region-specific
 * script is built, and the aircraft is announced before the request is marked handled.
 * ReturnRequestActions offers the change action only to a VFR-cleared circuit aircraft at this
 * airport. That aircraft must have no descent instruction or landing clearance; on the ground, it
 * must be ready for departure and not yet cleared for takeoff.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/Circuit Direction Change Request Listener")]
    public class VFR_CircuitDirectionChangeRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;

                if (request is not VFR_CircuitDirectionChangeRequest) continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                string newDirection = ParseDirectionFromVoice(atcAI.CommonData);
                if (string.IsNullOrEmpty(newDirection))
                {
                    // The circuit runway is preferred over the assigned runway when looking up the
                    // current direction.
                    string runway = !string.IsNullOrEmpty(flags.vfrCircuitRunway) ? flags.vfrCircuitRunway : flags.assignedRunway;
                    // An existing override counts as the current direction. Failing that, the
                    // airport's direction for the runway is used, and "left" when there is no
                    // airport.
                    string currentDirection = string.IsNullOrEmpty(flags.overrideCircuitDirection)
                        ? (atcAI.Airport?.GetCircuitDirection(runway) ?? "left")
                        : flags.overrideCircuitDirection;
                    // Anything other than "right" flips to "right". For example, with no override
                    // and an airport direction of "left", the new direction is "right".
                    newDirection = currentDirection == "right" ? "left" : "right";
                }

                // The override is written before the region switch, so it stays set even when the
                // default branch discards the request.
                flags.overrideCircuitDirection = newDirection;
                Debug.Log($"[VFR - Debug] CircuitDirectionChange: {aircraft.AircraftData.CallsignText} → {newDirection}");

                ScriptGenerator script;
                switch (atcAI.VFRAIRegion)
                {
                    case ControllerAI.AIRegion.US:
                        script = new US_VFR_CircuitDirectionChangeScript(aircraft, atcAI, isProxy, newDirection);
                        break;
                    case ControllerAI.AIRegion.UK:
                        script = new UK_VFR_CircuitDirectionChangeScript(aircraft, atcAI, isProxy, newDirection);
                        break;
                    case ControllerAI.AIRegion.AU:
                        script = new AU_VFR_CircuitDirectionChangeScript(aircraft, atcAI, isProxy, newDirection);
                        break;
                    default:
                        EventLogger.Log("VFR_CircuitDirectionChangeRequestListener: Error.. unknown AI Region supplied", true);
                        atcAI.HandleRequest(request);
                        // For an unknown region the request is still marked handled, so it is
                        // dropped, and the loop moves on to the next index without returning a
                        // script.
                        continue;
                }

                // Announcement happens before HandleRequest, and only when a script was built.
                atcAI.AnnounceAircraft(aircraft);
                atcAI.HandleRequest(request);
                return (true, script, aircraft);
            }

            return (false, null, null);
        }

        /// <summary>
        /// Pull "left" or "right" out of the player's last spoken words.
        /// Returns null if neither keyword present — caller falls back to toggle.
        /// </summary>
        private static string ParseDirectionFromVoice(CommonData commonData)
        {
            List<string> words = commonData.SpeechTranscription.Words;
            // Falls back to the previous transcription when the current one is empty.
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;

            foreach (string raw in words)
            {
                // Trailing punctuation is stripped so "right," or "left." match. Comparison is
                // exact, so words that merely contain "left" or "right" do not count.
                string word = raw.ToLower().TrimEnd(',', '.', '!', '?');
                // The first matching word wins: "right then left" gives "right".
                if (word == "right") return "right";
                if (word == "left")  return "left";
            }
            return null;
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (!aircraft.AircraftStateFlags.hasVFRClearance) return null;
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits) return null;
            if (aircraft.AircraftStateFlags.hasLandingClearance) return null;
            // An aircraft on the ground may change direction only while it is ready for departure
            // and not yet cleared for takeoff.
            if (aircraft.AircraftData.IsOnGround)
            {
                if (!aircraft.AircraftStateFlags.isReadyForDeparture) return null;
                if (aircraft.AircraftStateFlags.hasTakeoffClearance) return null;
            }

            return new List<PlayerAction>
            {
                new VFR_CircuitDirectionChangeAction(aircraft, commonData, atcAI)
            };
        }
    }
}
