using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives an arrival checking in its approach, runway and altimeter.
    /// </summary>
    public class TraconApproachInstructionScript : ScriptGenerator
    {
        private bool isCommand;
        private bool? atisRecognized;

        public TraconApproachInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool? atisRecognized) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.atisRecognized = atisRecognized;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
