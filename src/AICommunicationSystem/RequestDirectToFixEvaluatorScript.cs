using System;

namespace AICommunicationSystem
{
    /// <summary>
    /// Answers a pilot's request to fly direct to a fix.
    /// </summary>
    public class RequestDirectToFixEvaluatorScript : ScriptGenerator
    {
        private bool isCommand;
        private bool verifyCallsign;

        public RequestDirectToFixEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.verifyCallsign = verifyCallsign;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
