using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives an arrival its taxi route to the gate.
    /// </summary>
    public class TaxiToGateInstructionFinal : ScriptGenerator
    {
        private bool isCommand;

        public TaxiToGateInstructionFinal(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
