using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BatcLLM;
using System;

/// <summary>
/// Turns a transcription into a request for the tuned controller AI: keyword best fit first, then
/// the LLM command match, then an LLM question or a "Did Not Copy" falldown.
/// </summary>
public class PlayerActionController : MonoBehaviour
{
    [SerializeField] PlayerAircraft playerAircraft;
    [SerializeField] PlayerActionStack actionStack;
    [SerializeField] StringEvent onNewSpeechTranscription;
    [SerializeField] StringValue requestSubmitted;

    [SerializeField] SpeechTranscription speechTranscription;

    [SerializeField] AudioSFXEvent onSpeechRecognized;

    [SerializeField] CommonData commonData;

    bool IsBatcLLMEnabled => commonData.IsBatcLLMEnabled.Value;

    const string somethingElseNotInThisList = "Something else not in this list";
    const string acknowledgementOrSignoff = "Acknowledgement/thank you/cheers/appreciation/signoff";

    /// <summary>
    /// async void because it is an event handler; exceptions after the await are not observed by
    /// the caller.
    /// </summary>
    private async void NewSpeechTranscription(string transcription) // Trigger on event called from SpeechToText on speech transcribed
    {
        if (string.IsNullOrEmpty(transcription))
        {
            speechTranscription.ClearTranscription(); // Clear the transcription if it's empty
            return;
        }

        // Transcriptions are ignored while any response action is pending.
        if (actionStack.HasResponses)
        {
            return;
        }

        if (IsBatcLLMEnabled)
        {
            if (StringUtilities.ReturnIsLLMQuestion(transcription))
            {
                if (playerAircraft.TunedControllerAI == null)
                {
                    speechTranscription.ClearTranscription(); // Clear the transcription if there is no tuned controller AI
                    return;
                }
                requestSubmitted.SetValue("Pilot Request");
                playerAircraft.TunedControllerAI.StartParseLLMRequest(); // Ask LLM question, dont go through best fit parsing
                return;
            }
        }

        BestFitParser bestFitParser = new BestFitParser();

        Dictionary<string, AICommunicationSystem.PlayerAction> requestNameToAction = new Dictionary<string, AICommunicationSystem.PlayerAction>();

        // Bestfit parser contains all the actions names and their possible keyword alternatives
        // Parse evaluators contains the keywords that need to be replaced with the possible alternatives
        // Run the transcription through the best fit parser to find the best match

        foreach (AICommunicationSystem.PlayerAction action in actionStack.RequestActions)
        {
            // Actions sharing a name are registered once; the first in priority order wins.
            if (!requestNameToAction.ContainsKey(action.actionName))
            {
                requestNameToAction.Add(action.actionName, action);

                foreach (AICommunicationSystem.ParseEvaluator evaluator in action.parseEntry.parseEvaluators)
                {
                    List<string> keywords = new List<string>();
                    foreach (string keywordString in evaluator.ReturnKeywordsStrings() )
                    {
                        keywords.Add(keywordString);

                        // Multi-word keywords also get a form without punctuation and spaces, so
                        // run-together transcriptions can still match.
                        if (StringUtilities.CountWordsInString(keywordString) > 1)
                        {
                            keywords.Add(StringUtilities.RemovePunctuationAndSpaces(keywordString));
                        }
                    }

                    bestFitParser.AddKeywordAlternatives(action.actionName, keywords, evaluator.isRequired);
                }
            }
        }

        BestFitResult bestMatch = new BestFitResult(string.Empty, 0);
        bool bestMatchFound = false;
        List<BestFitResult> allBestMatches = bestFitParser.GetAllPossibleForText(transcription);

        // Start from the end of the results to find the first match that passes if any evaluators are found
        for (int i = allBestMatches.Count - 1; i >= 0; i--)
        {
            BestFitResult bestPossibleMatch = allBestMatches[i];
            if (requestNameToAction.ContainsKey(bestPossibleMatch.ParserName) && requestNameToAction[bestPossibleMatch.ParserName].passIfAnyEvaluatorsFound)
            {
                bestMatchFound = true;
                bestMatch.ParserName = bestPossibleMatch.ParserName;
                break;
            }
        }

        if (!bestMatchFound)
        {
            bestMatch = bestFitParser.GetBestFitForText(transcription);
            bestMatchFound = true;
            // GetBestFitForText may return null when nothing fits; the name must also belong to a
            // current request action.
            if (bestMatch == null)
            {
                bestMatchFound = false;
            }
            if (bestMatchFound)
            {
                if (!requestNameToAction.ContainsKey(bestMatch.ParserName))
                {
                    bestMatchFound = false;
                }
            }
        }

        if (bestMatchFound)
        {
            SubmitPlayerAction(requestNameToAction[bestMatch.ParserName]); // Submit the action to the tunedControllerAI
            return;
        }
        else if (!bestMatchFound)
        {
            if (playerAircraft.TunedControllerAI == null)
            {
                speechTranscription.ClearTranscription(); // Clear the transcription if there is no tuned controller AI
                return;
            }
            requestSubmitted.SetValue("Processing Response");
        }

        // Only visible, non say-again actions are offered to the LLM; GroupBy keeps one per name
        // so ToDictionary cannot throw on duplicates.
        Dictionary<string, AICommunicationSystem.PlayerAction> llmNameToAction = actionStack.RequestActions
            .Where(action =>  action.showAction && action.sayAgainAction == false)
            .GroupBy(action => action.actionName)
            .ToDictionary(group => group.Key, group => group.First());

        // Two synthetic entries let the LLM report an off-list topic or a sign-off instead of
        // forcing a real command; Add throws if a real action already uses either name.
        llmNameToAction.Add(somethingElseNotInThisList, new AICommunicationSystem.PlayerAction(null, commonData) { actionLlmHint = "This request is a topic unrelated to any of the other entries in the command list." });
        llmNameToAction.Add(acknowledgementOrSignoff, new AICommunicationSystem.PlayerAction(null, commonData) { actionLlmHint = "This is a sign off, thank you, appreication of the controller's work, or general goodbye. Select this if no other follow up action is needed to conclude the communication." });

        LLMTypes.ClosestCommandMatchResult match = await Singleton<BatcLLM.BatcLLM>.main.ClosestCommandMatch(llmNameToAction, transcription);
        if (match != null)
        {
            EventLogger.Log("PlayerActionController: Closest Command Match: " + match.closestMatch + " Confidence: " + match.confidence + ", Is a question: " + match.isAQuestionConfidence, false);
            llmNameToAction.TryGetValue(match.closestMatch, out AICommunicationSystem.PlayerAction closestMatch);

            // A sign-off is dropped silently unless it looks like a question.
            if (match.closestMatch == acknowledgementOrSignoff && match.isAQuestionConfidence < 0.7f)
            {
                speechTranscription.ClearTranscription(); // Clear the transcription if it's an acknowledgement or sign off, no action needed
                return;
            }

            // Questions (question confidence 0.8 or more) skip direct submission and fall through
            // to the LLM question path.
            if (closestMatch != null && match.closestMatch != somethingElseNotInThisList && match.closestMatch != acknowledgementOrSignoff && match.isAQuestionConfidence < 0.8f)
            {
                if (match.confidence >= 0.7f)
                {
                    SubmitPlayerAction(closestMatch); // Submit the action to the tunedControllerAI
                    return;
                }
                // Confidence above 0.45 and below 0.7 asks the pilot to confirm instead of acting;
                // 0.45 or less falls through.
                if (match.confidence > 0.45f && match.confidence < 0.7f)
                {
                    requestSubmitted.SetValue("Confirm " + closestMatch.actionName);
                    playerAircraft.TunedControllerAI.AddMisunderstoodPlayerAction(closestMatch); // Add the action to the misunderstood list
                    return;
                }
            }

            // Match was not valid, now ask the LLM Question
            if (!IsBatcLLMEnabled)
            {
                if (playerAircraft.TunedControllerAI == null)
                {
                    speechTranscription.ClearTranscription(); // Clear the transcription if there is no tuned controller AI
                    return;
                }
                requestSubmitted.SetValue("Did Not Copy");
                playerAircraft.TunedControllerAI.AddRequest(new AICommunicationSystem.LLMFalldownRequest(playerAircraft));
                return;
            }
            else
            {
                // TunedControllerAI is not null-checked on this path.
                requestSubmitted.SetValue("Pilot Request");
                playerAircraft.TunedControllerAI.StartParseLLMRequest(); // Ask LLM question, couldnt match to command
                return;
            }
        }
        else
        {
            // LLM Command Matching Exhausted, Falldown
            if (playerAircraft.TunedControllerAI == null)
            {
                requestSubmitted.SetValue(string.Empty);
                speechTranscription.ClearTranscription(); // Clear the transcription if there is no tuned controller AI
                return;
            }
            requestSubmitted.SetValue("Did Not Copy");
            playerAircraft.TunedControllerAI.AddRequest(new AICommunicationSystem.LLMFalldownRequest(playerAircraft));
        }
    }

    private void SubmitPlayerAction(AICommunicationSystem.PlayerAction selectedAction)
    {
        if (playerAircraft.TunedControllerAI == null)
        {
            requestSubmitted.SetValue(string.Empty);
            speechTranscription.ClearTranscription(); // Clear the transcription if there is no tuned controller AI
            return;
        }

        onSpeechRecognized.Invoke(); // Trigger the event to play the speech recognized sound effect

        // A null request means the action produced nothing to send; the display and transcription
        // are left unchanged.
        AICommunicationSystem.AtcRequestBase request = selectedAction.ReturnRequest(); // Create the request from the selected action
        if (request == null)
        {
            return; // If the request is null, return early
        }

        requestSubmitted.SetValue(selectedAction.actionName);

        playerAircraft.TunedControllerAI.AddRequest(request); // Add the request to the tunedControllerAI
    }

    /// <summary>
    /// Subscribing in OnEnable and removing in OnDisable keeps a disabled controller from handling
    /// transcriptions.
    /// </summary>
    protected void OnEnable()
    {
        onNewSpeechTranscription.OnEvent += NewSpeechTranscription;
    }

    protected void OnDisable()
    {
        onNewSpeechTranscription.OnEvent -= NewSpeechTranscription;
    }
}
