using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Hands an arrival over to the approach controller of its destination.
    /// </summary>
    public class ApproachHandoffScript : ScriptGenerator
    {
        private Airport destAirport;
        private bool isCommand;

        public ApproachHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Airport destAirport, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.destAirport = destAirport;
            this.isCommand = isCommand;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
