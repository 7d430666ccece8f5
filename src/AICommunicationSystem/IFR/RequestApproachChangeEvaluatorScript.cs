using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers a pilot's request for a different approach.
    /// </summary>
    public class RequestApproachChangeEvaluatorScript : ScriptGenerator
    {
        private bool isCommand;
        private bool verifyCallsign;

        public RequestApproachChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.verifyCallsign = verifyCallsign;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
