/*
 * Asks a VFR pilot for their position and interprets the reply. The first script sends a
 * region-worded request and offers four circuit-leg replies, each of which caches its
 * transcription. It ends with an evaluator step that pushes the evaluation script. That script
 * reads the pilot's words and either pushes the region's report script when the expected leg word
 * is heard, or tells the pilot to report downwind.
 */
using System;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // Asks the pilot to confirm their position and accepts a circuit leg reply.
    // VFR_ConfirmPositionEvalScript then evaluates the reply.
    public class VFR_ConfirmPositionScript : ScriptGenerator
    {
        private ControllerAI.AIRegion region;

        public VFR_ConfirmPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ControllerAI.AIRegion region)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.region = region;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);
            // The US wording is "say position"; every other region gets "confirm your position".
            if (region == ControllerAI.AIRegion.US)
                atcComm.transmission.NewPhrase($"{callsignText}, say position.", $"{callsignSpoken}, say position.");
            else
                atcComm.transmission.NewPhrase($"{callsignText}, confirm your position.", $"{callsignSpoken}, confirm your position.");

            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;

            action = pilotComm.NewAction(TargetAircraft, commonData, "Downwind", true,
                $"Downwind, {callsignText}.", $"Downwind, {callsignSpoken}.");
            // Each of the four leg actions caches its transcription; the evaluation script reads
            // Words, or LastWords, from the common speech transcription.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Turning Base", true,
                $"Turning base, {callsignText}.", $"Turning base, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Crosswind", true,
                $"Crosswind, {callsignText}.", $"Crosswind, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Upwind", true,
                $"Upwind, {callsignText}.", $"Upwind, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // The evaluator step comes after all four leg actions, and the pushed script gets the
            // same region, so the reply is judged by the same regional rules as the request.
            var evalComm = script.NewEvaluatorCommunication(true);
            evalComm.pushScriptOnStart = new VFR_ConfirmPositionEvalScript(TargetAircraft, ControllerAI, IsProxy, region);

            return script;
        }
    }

    // Evaluator script run after VFR_ConfirmPositionScript.
    // If the pilot's reply contains the expected leg word, pushes the region's report script.
    // Otherwise tells the pilot to report downwind.
    public class VFR_ConfirmPositionEvalScript : ScriptGenerator
    {
        private ControllerAI.AIRegion region;

        public VFR_ConfirmPositionEvalScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ControllerAI.AIRegion region)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.region = region;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            var words = commonData.SpeechTranscription.Words;
            // Falls back to the previous transcription when the current word list is empty.
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;

            bool saidBase = false;
            // AU accepts a reply containing "base"; every other region, US and UK included,
            // accepts one containing "downwind". For example, a US reply "Turning base" is not
            // accepted and gets the report-downwind answer.
            if (region == ControllerAI.AIRegion.AU)
            {
                saidBase = ContainsWord(words, "base");
            }
            else
            {
                saidBase = ContainsWord(words, "downwind");
            }

            if (saidBase)
            {
                // Set before the report script is pushed, so the aircraft counts as having
                // reported its circuit intentions.
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;

                var baseEval = script.NewEvaluatorCommunication(true);
                // Regions other than US, UK and AU leave this evaluator communication with no
                // pushed script, and no ATC reply is built.
                switch (region)
                {
                    case ControllerAI.AIRegion.US:
                        baseEval.pushScriptOnStart = new US_VFR_ReportDownwindScript(TargetAircraft, ControllerAI, IsProxy, true, false);
                        break;
                    case ControllerAI.AIRegion.UK:
                        baseEval.pushScriptOnStart = new UK_VFR_ReportIntentionsScript(TargetAircraft, ControllerAI, IsProxy, true, false);
                        break;
                    case ControllerAI.AIRegion.AU:
                        baseEval.pushScriptOnStart = new AU_VFR_ReportBaseScript(TargetAircraft, ControllerAI, IsProxy, true, false);
                        break;
                }
            }
            else
            {
                // The fallback uses the same "report downwind" wording in every region.
                string clearToReportText = "report downwind";
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, roger, {clearToReportText}.",
                    $"{callsignSpoken}, roger, {clearToReportText}.");
            }

            return script;
        }

        /// <summary>
        /// Matches substrings after lowercasing each word, so "Downwind," and "downwinds" both
        /// match "downwind"; an empty list returns false.
        /// </summary>
        private static bool ContainsWord(System.Collections.Generic.List<string> words, string target)
        {
            foreach (var w in words)
                if (w.ToLower().Contains(target)) return true;
            return false;
        }
    }
}
