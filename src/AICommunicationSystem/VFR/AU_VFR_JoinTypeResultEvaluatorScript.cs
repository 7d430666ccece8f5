/*
 * Reacts to the pilot's reply to a join clearance by switching to the other join type when the
 * pilot asks for it. GenerateScript scans the transcribed words for 'straight' or 'downwind'. If
 * they name a join type other than the assigned one, it adds an evaluator communication that
 * pushes the matching clearance script. Otherwise it returns a script with nothing added.
 */
using System.Collections.Generic;
using UnityEngine;
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_JoinTypeResultEvaluatorScript : ScriptGenerator
    {
        private readonly VFRJoinType assignedJoinType;

        public AU_VFR_JoinTypeResultEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, VFRJoinType assignedJoinType)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.assignedJoinType = assignedJoinType;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script evalScript = new(OnScriptComplete);

            // When the current transcription holds no words, the previous words are used instead.
            List<string> actualWords = commonData.SpeechTranscription.Words;
            if (actualWords.Count == 0)
                actualWords = commonData.SpeechTranscription.LastWords;

            // Detect what join type the player requested
            bool requestedStraightIn = false;
            bool requestedDownwind = false;
            foreach (string word in actualWords)
            {
                // Matching is a lower-case substring test, so 'Straight-in' counts as straight. A
                // normal readback does not trigger a switch: 'Join … downwind' contains downwind,
                // but the assigned type is already Downwind.
                string w = word.ToLower();
                if (w.Contains("straight")) requestedStraightIn = true;
                if (w.Contains("downwind")) requestedDownwind = true;
            }

            // If player requested a different join type than what was assigned, override
            if (requestedStraightIn && assignedJoinType != VFRJoinType.StraightIn)
            {
                EvaluatorCommunication evaluatorCommunication = evalScript.NewEvaluatorCommunication();
                evaluatorCommunication.pushScriptOnStart = new AU_VFR_StraightInClearanceScript(
                    TargetAircraft, ControllerAI, IsProxy);
            }
            else if (requestedDownwind && assignedJoinType != VFRJoinType.Downwind)
            {
                EvaluatorCommunication evaluatorCommunication = evalScript.NewEvaluatorCommunication();
                evaluatorCommunication.pushScriptOnStart = new AU_VFR_JoinClearanceScript(
                    TargetAircraft, ControllerAI, IsProxy);
            }

            return evalScript;
        }
    }
}
