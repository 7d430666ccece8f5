/*
 * Picks up the first pending request to change the circuit landing intention and turns it into a
 * spoken controller reply. For a player aircraft it first tries to update the landing intention
 * from the speech transcription. It then builds a reply script for the controller's VFR region,
 * marks the request handled and returns the script. ReturnRequestActions builds the player's menu
 * for this request: nothing, a single expander entry, or the list of intentions. Which one appears
 * depends on the aircraft's state flags and the region.
 */
using System.Collections.Generic;
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "BeyondATC/AITasks/VFR/Tower/Change Circuit Intention Handler Listener")]
    public class VFR_ChangeCircuitIntentionHandlerListener : AITaskBase
    {
        /// <summary>
        /// Handles at most one request per call: the loop returns on the first matching request.
        /// Later matches wait for a later evaluation. The tuple is (handled, script, aircraft), and
        /// it is (false, null, null) when nothing matched.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;

                // Requests of other types are left in PendingRequests untouched for their own
                // listeners.
                if (request is not VFR_ChangeCircuitIntentionRequest) continue;

                // Only player aircraft are parsed from voice; AI aircraft keep whatever intention
                // their flags already hold.
                if (aircraft.IsPlayer)
                    TryParseIntentionFromVoice(aircraft, atcAI.CommonData);

                Debug.Log($"[VFR - Debug] ChangeIntention: {aircraft.AircraftData.CallsignText} changing to {aircraft.AircraftStateFlags.vfrLandingIntention}");

                ScriptGenerator script;
                // Any region other than UK or AU, including unexpected values, gets the US script.
                switch (atcAI.VFRAIRegion)
                {
                    case ControllerAI.AIRegion.US:
                        script = new US_VFR_ChangeIntentionScript(aircraft, atcAI, isProxy);
                        break;
                    case ControllerAI.AIRegion.UK:
                        script = new UK_VFR_ChangeIntentionScript(aircraft, atcAI, isProxy);
                        break;
                    case ControllerAI.AIRegion.AU:
                        script = new AU_VFR_ChangeIntentionScript(aircraft, atcAI, isProxy);
                        break;
                    default:
                        script = new US_VFR_ChangeIntentionScript(aircraft, atcAI, isProxy);
                        break;
                }

                // The request is marked handled only after its script has been built, and just
                // before returning.
                atcAI.HandleRequest(request);
                return (true, script, aircraft);
            }

            return (false, null, null);
        }

        /// <summary>
        /// Best-effort: scan the last spoken transcription for an intention keyword
        /// and update flags before the script runs. Falls back to whatever flags already hold.
        /// </summary>
        private void TryParseIntentionFromVoice(Aircraft aircraft, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            List<string> words = commonData.SpeechTranscription.Words;
            // If the current transcription is empty, the flags are left unchanged: the previous one
            // belongs to an earlier call.
            if (words.Count == 0) return;

            // Lower-casing the joined text lets multi-word phrases match whatever the
            // transcription's casing.
            string joined = string.Join(" ", words).ToLower();

            // "stop and go" spans several words, so check the joined text first
            if (joined.Contains("stop and go") || joined.Contains("stop go"))
            {
                flags.vfrLandingIntention = VFRLandingIntention.StopAndGo;
                flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                return;
            }

            // Keywords are checked word by word in a fixed order (touch, low, full/land, option),
            // and the first word matching any of them wins. For "low approach then full stop" the
            // word "low" comes first, so the result is LowApproach. Matching is by substring, so
            // "landing" counts as a full stop.
            foreach (string raw in words)
            {
                string word = raw.ToLower();

                if (word.Contains("touch"))
                {
                    flags.vfrLandingIntention = VFRLandingIntention.TouchAndGo;
                    flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                    return;
                }
                if (word.Contains("low"))
                {
                    flags.vfrLandingIntention = VFRLandingIntention.LowApproach;
                    flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                    return;
                }
                if (word.Contains("full") || word.Contains("land"))
                {
                    flags.vfrLandingIntention = VFRLandingIntention.FullStopLanding;
                    flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                    return;
                }
                if (word.Contains("option"))
                {
                    flags.vfrLandingIntention = VFRLandingIntention.TheOption;
                    flags.lastVfrLandingIntention = flags.vfrLandingIntention;
                    // Only the option intention also re-enables the looking-for-circuits flag.
                    flags.SetLookingForVFRCircuits(true);
                    return;
                }
            }
        }

        /// <summary>
        /// Returning null hides the entry: it is offered only after circuit intentions were
        /// reported, before final is reported, while airborne and while the aircraft is looking for
        /// circuits.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Only show "change intention" when aircraft has already reported circuit intentions
            if (!aircraft.AircraftStateFlags.hasReportedCircuitIntentions) return null;
            if (aircraft.AircraftStateFlags.hasReportedFinal) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits) return null;

            // When the sub-menu flag is false, only the expander entry is offered.
            if (aircraft.AircraftStateFlags.showChangeIntentionSubMenu)
            {
                List<PlayerAction> playerActions = new List<PlayerAction>
                {
                    new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, VFRLandingIntention.TouchAndGo, "Request: Touch & Go", 1),
                    new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, VFRLandingIntention.FullStopLanding, "Request: Full Stop", 2),
                    new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, VFRLandingIntention.LowApproach, "Request: Low Approach", 3)
                };
                // The fixed indices stay with their entries even when some are left out. A UK list
                // holds 1, 2, 3 and cancel. AU adds Stop & Go as 4. Only US also gets The Option
                // as 5.
                if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK)
                    playerActions.Add(new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, VFRLandingIntention.StopAndGo, "Request: Stop & Go", 4));
                if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US)
                    playerActions.Add(new US_VFR_ChangeCircuitIntentionAction(aircraft, commonData, VFRLandingIntention.TheOption, "Request: The Option", 5));
                playerActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return playerActions;
            }
            else
            {
                return new List<PlayerAction>
                {
                    new US_VFR_ChangeIntentionExpanderAction(aircraft, commonData)
                };
            }

        }
    }
}
