using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Asks for the pilot's intentions after join. Once the pilot answers, the cached words are
    /// checked: a known intention leads to the join choice, otherwise the call is repeated as "say
    /// again".
    /// </summary>
    public abstract class VFR_SayJoinIntentionsScriptBase : ScriptGenerator
    {
        protected bool failureToUnderstand;

        protected abstract void BuildSayIntentionsCommunication(Script script, CommonData commonData);
        protected abstract ScriptGenerator CreateJoinTypeChoiceScript();

        protected VFR_SayJoinIntentionsScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.failureToUnderstand = failureToUnderstand;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            BuildSayIntentionsCommunication(script, ControllerAI.CommonData);

            EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(true);
            evaluatorCommunication.pushScriptOnStart = new IntentionCheck(this);
            return script;
        }

        /// <summary>
        /// Circuit or touch-and-go words set circuits, landing words a full stop; the first match
        /// wins.
        /// </summary>
        private static bool ValidateIntention(Aircraft aircraft, List<string> words)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            foreach (string word in words)
            {
                string w = word.ToLower();
                if (w.Contains("circuit") || w.Contains("touch"))
                {
                    flags.SetLookingForVFRCircuits(true);
                    return true;
                }
                if (w.Contains("landing") || w.Contains("full") || w.Contains("stop"))
                {
                    flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                    flags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs after the pilot's answer, so the join choice is made from the state at that time.
        /// </summary>
        private class IntentionCheck : ScriptGenerator
        {
            private VFR_SayJoinIntentionsScriptBase owner;

            public IntentionCheck(VFR_SayJoinIntentionsScriptBase owner)
                : base(owner.TargetAircraft, owner.ControllerAI, owner.IsProxy)
            {
                this.owner = owner;
            }

            public override Script GenerateScript()
            {
                Script script = new Script(OnScriptComplete);
                List<string> words = ControllerAI.CommonData.SpeechTranscription.Words;
                if (words.Count == 0)
                    words = ControllerAI.CommonData.SpeechTranscription.LastWords;

                EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(false);
                if (ValidateIntention(TargetAircraft, words))
                {
                    evaluatorCommunication.pushScriptOnStart = owner.CreateJoinTypeChoiceScript();
                }
                else
                {
                    owner.failureToUnderstand = true;
                    evaluatorCommunication.pushScriptOnStart = owner;
                }
                return script;
            }
        }
    }
}
