/*
 * Reads the pilot's transcribed words, checks whether they state a circuit, touch-and-go or
 * full-stop intention, and records that intention on the aircraft's state flags. The generated
 * script holds one evaluator communication whose pushScriptOnStart carries the next script. If no
 * intention is found, that next script asks the pilot to say their join intentions again.
 * Otherwise the best join type for the closest airport is chosen and the UK join clearance with
 * alternatives is queued.
 */
using System.Collections.Generic;
namespace AICommunicationSystem.VFR;

public class UK_VFR_IntentionEvaluatorScript : ScriptGenerator
{
    
    public UK_VFR_IntentionEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
        : base(targetAircraft, controllerAI, isProxy) { }

    public override Script GenerateScript()
    {
        CommonData commonData = ControllerAI.CommonData;

        Script script = new(OnScriptComplete);

        // The current transcription is used unless it is empty, in which case the previous one
        // (LastWords) is checked instead.
        var cachedWords = commonData.SpeechTranscription.Words;
        if (cachedWords.Count == 0) 
            cachedWords = commonData.SpeechTranscription.LastWords;
        
        // ValidateIntention writes to the aircraft's flags as a side effect, so a valid intention
        // is already recorded before the join type is worked out below.
        var intentionValid = ValidateIntention(TargetAircraft, cachedWords);
        
        if (!intentionValid)
        {
            var incorrect = script.NewEvaluatorCommunication(false);
            incorrect.pushScriptOnStart =
                new UK_VFR_SayJoinIntentionsScript(TargetAircraft, ControllerAI, IsProxy, false);
            return script;
        }
        
        Airport currentAirport = TargetAircraft.ReturnClosestAirport();
        // The join type is fixed here and passed into the clearance script, which builds its
        // phrases around it.
        var joinType = VFR_RequestJoinScriptBase.DetermineBestJoinType(TargetAircraft, currentAirport, ControllerAI);

        var straightEvaluation = script.NewEvaluatorCommunication(false);
        straightEvaluation.pushScriptOnStart = new UK_VFR_JoinClearanceWithAlternativesScript(TargetAircraft, 
            ControllerAI, IsProxy, joinType);
        
        return script;
    }
    
    /// <summary>
    /// Words are scanned in order and the first word matching any keyword decides the result.
    /// Within one word, "circuit" is tested before "touch", and "touch" before landing/full/stop.
    /// Matching is on lowercase substrings, so "landings" also counts. For words
    /// ["touch","and","go"], "touch" sets TouchAndGo plus the circuits flag and returns true.
    /// "circuit" sets only the circuits flag and leaves the landing intention unchanged. An empty
    /// list, or no match, returns false.
    /// </summary>
    private static bool ValidateIntention(Aircraft aircraft, List<string> cachedWords)
    {
        if (cachedWords.Count == 0) return false;
        
        foreach (var word in cachedWords)
        {
            var lower = word.ToLower();
            if (lower.Contains("circuit"))
            {
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                return true;
            }
            
            if (lower.Contains("touch"))
            {
                aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                return true;
            }
            
            if (lower.Contains("landing") || lower.Contains("full") || 
                lower.Contains("stop"))
            {
                aircraft.AircraftStateFlags.vfrLandingIntention = 
                    AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                aircraft.AircraftStateFlags.lastVfrLandingIntention = 
                    AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                return true;
            }
        }

        return false;
    }
}
