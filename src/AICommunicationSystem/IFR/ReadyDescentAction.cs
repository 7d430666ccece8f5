/*
 * Builds the player's "ready for descent" radio call for an IFR aircraft. The constructor names
 * the action and fills it at once. RegenerateAction rebuilds both the phrases the aircraft can say
 * and the keywords that typed or spoken input is matched against. When the tuned controller is
 * missing or reports busy comms, only the short phrase is offered; otherwise three variants are.
 * ReturnRequest turns a chosen action into a ReadyDescentRequest for the controller to process.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class ReadyDescentAction : IFRPlayerAction
    {
        public ReadyDescentAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Call Ready for Descent";
            // Called here so a newly built action already holds a transmission and parse keywords
            // before it is shown.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // A null controller counts the same as busy comms, so an aircraft tuned to no
            // controller still gets the single short phrase.
            bool atCapacity = aircraft.TunedControllerAI == null || aircraft.TunedControllerAI.AreCommsBusy();

            // A new Transmission replaces the previous one on each call, so regenerating does not
            // add to phrases from an earlier call.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>();

            if (!atCapacity)
            {
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, ready for descent.", 
                    $"{aircraft.AircraftData.CallsignSpoken}, ready for descent."));
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, approaching our top of descent, ready for descent.", 
                    $"{aircraft.AircraftData.CallsignSpoken}, approaching our top of descent, ready for descent."));
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, approaching our top of descent, ready for lower.", 
                    $"{aircraft.AircraftData.CallsignSpoken}, approaching our top of descent, ready for lower."));
            }
            else
            {
                transmission.textSpeakPhrases.Add(new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, ready for descent.", 
                    $"{aircraft.AircraftData.CallsignSpoken}, ready for descent."));
            }

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            // Every keyword uses Exact matching. The list covers common wordings and misspellings
            // such as "ready 4 descent" and "requesting descend", so any of them selects this
            // action.
            mainEvaluator.keywords.Add(new ParseKeyword("ready for descent", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("ready 4 descent", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("ready descent", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("ready to descend", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("ready to descent", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("ready for lower", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("requesting descent", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("requesting descend", KeywordParseRule.Exact, "", ""));
            // Registers the evaluator with the inherited parse entry, which holds what player
            // input is checked against.
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new ReadyDescentRequest(aircraft);
        }
    }
}
