using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft to line up and wait.
    /// </summary>
    public class AircraftTakeoffLineupAndWaitScript : ScriptGenerator
    {
        private bool isCommand;

        public AircraftTakeoffLineupAndWaitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
