/*
 * Answers a pilot's altitude request from the live speech transcription. The altitude is read as a
 * flight level or a feet value, checked against a floor and the plan's ceiling, then granted with
 * a climb or descend instruction or refused with "unable". Both voice and CPDLC generators
 * re-parse the transcription through TryGrant, which sets requestedAltitude. OnScriptComplete
 * assigns that altitude only if the grant succeeded.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Answers a pilot's request for a different altitude.
    /// </summary>
    public class RequestAltitudeChangeEvaluatorScript : ScriptGenerator
    {
        public RequestAltitudeChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        /// <summary>
        /// -1 means no valid request; only positive values are ever assigned.
        /// </summary>
        private int requestedAltitude = -1;

        public override Script GenerateScript()
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            // Each generator call re-reads the current transcription, so the result follows
            // whatever was last heard.
            if (!TryGrant())
            {
                // On refusal, the assigned altitude is restated, or the current altitude rounded
                // if none is assigned, and no keyword is passed.
                TextSpeakPhrase current = ReturnAltitudePhrase(af.HasAssignedAlt ? af.assignedAltitude : Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude));
                return NewInstruction(new TextSpeakPhrase("unable, maintain " + current.text, "unable, maintain " + current.speak), new TextSpeakPhrase("Maintain " + current.text, "maintain " + current.speak));
            }
            TextSpeakPhrase instruction = ReturnInstruction();
            // The readback keyword is the granted altitude's text, matched with NumericExact.
            return NewInstruction(instruction, new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(instruction.text), instruction.speak), ReturnAltitudePhrase(requestedAltitude).text, KeywordParseRule.NumericExact);
        }

        public override CPDLCSystem.CPDLCScript GenerateCpdlcScript()
        {
            // Null means no datalink reply when the request cannot be granted.
            if (!TryGrant()) return null;
            CPDLCSystem.CPDLCScript script = new CPDLCSystem.CPDLCScript();
            script.CPDLCMessagesInScript.Add(new CPDLCSystem.CPDLCMessage.Message(string.Empty, string.Empty, CPDLCSystem.CPDLCMessage.MESSAGE_TYPE.CPDLC,
                ReturnInstruction().text.ToUpper(), new CPDLCSystem.CPDLCHeader(string.Empty, CPDLCSystem.CPDLCHeader.ResponseRequired.WU)));
            return script;
        }

        public override void OnScriptComplete()
        {
            // This guard stops a refused request, left at -1, from being written as an assignment.
            if (requestedAltitude <= 0) return;
            TargetAircraft.AircraftStateFlags.SetAssignedAltitude(requestedAltitude, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            TargetAircraft.AircraftStateFlags.lastSpokenAltitude = requestedAltitude;
        }

        // The altitude the pilot named: "flight level 240" or "8000 feet".
        private bool TryGrant()
        {
            // Words are joined and lowercased, number words become digits, and spaces inside
            // numbers are removed, so spoken numbers reach the regexes as digits.
            string heard = StringUtilities.RemoveSpacesBetweenNumbers(StringUtilities.WordsToNumbers(string.Join(" ", ControllerAI.CommonData.SpeechTranscription.Words).ToLower()));
            // "fl 240" or "flight level 240" captures 240, which becomes 24000.
            Match level = Regex.Match(heard, @"(?:flight level|fl)\s*(\d{2,3})\b");
            // A standalone 4 or 5 digit number is taken as feet, for example "8000". A flight
            // level match takes precedence.
            Match feet = Regex.Match(heard, @"\b(\d{4,5})\b");
            requestedAltitude = level.Success ? int.Parse(level.Groups[1].Value) * 100 : feet.Success ? int.Parse(feet.Groups[1].Value) : -1;
            // With no positive ceiling on the plan, 45000 is the limit.
            int ceiling = TargetAircraft.FlightPlan.planMaxCeilingFeet > 0 ? TargetAircraft.FlightPlan.planMaxCeilingFeet : 45000;
            // Valid values are 1000 to the ceiling inclusive. "fl 500" gives 50000, which exceeds
            // 45000 and becomes -1.
            if (requestedAltitude < 1000 || requestedAltitude > ceiling) requestedAltitude = -1;
            return requestedAltitude > 0;
        }

        private TextSpeakPhrase ReturnInstruction()
        {
            // Equal to the current altitude counts as climb. FAA says "and maintain"; other
            // regions say "to".
            string verb = (requestedAltitude < TargetAircraft.AircraftData.Altitude ? "descend" : "climb") + (ControllerAI.Region == Phraseology.FAA ? " and maintain " : " to ");
            TextSpeakPhrase alt = ReturnAltitudePhrase(requestedAltitude);
            return new TextSpeakPhrase(verb + alt.text, verb + alt.speak);
        }
    }
}
