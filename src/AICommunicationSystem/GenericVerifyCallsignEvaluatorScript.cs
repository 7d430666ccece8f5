using System;

namespace AICommunicationSystem
{
    /// <summary>
    /// Asks an unidentified caller for its callsign, then runs the script it interrupted.
    /// </summary>
    public class GenericVerifyCallsignEvaluatorScript : ScriptGenerator
    {
        private ScriptGenerator returnScript;
        private TextSpeakPhrase atcResponse;

        public GenericVerifyCallsignEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator returnScript, TextSpeakPhrase atcResponse) : base(targetAircraft, controllerAI, isProxy)
        {
            this.returnScript = returnScript;
            this.atcResponse = atcResponse;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 5");
    }
}
