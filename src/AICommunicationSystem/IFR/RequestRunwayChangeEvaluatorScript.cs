using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers a pilot's request for a different arrival or departure runway.
    /// </summary>
    public class RequestRunwayChangeEvaluatorScript : ScriptGenerator
    {
        private bool isCommand;
        private bool verifyCallsign;

        public RequestRunwayChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.verifyCallsign = verifyCallsign;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
