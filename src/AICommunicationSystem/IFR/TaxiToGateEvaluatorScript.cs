using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Asks an arrival for its parking and gives the taxi route to it.
    /// </summary>
    public class TaxiToGateEvaluatorScript : ScriptGenerator
    {
        private bool isCommand;
        private bool verifyCallsign;

        public TaxiToGateEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.verifyCallsign = verifyCallsign;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
