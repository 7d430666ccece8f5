using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft at the runway to hold short, with its place in the queue.
    /// </summary>
    public class AircraftTakeoffHoldPositionScript : ScriptGenerator
    {
        private Aircraft occupyingAircraft;
        private int queuePosition;
        private bool isCommand;

        public AircraftTakeoffHoldPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft occupyingAircraft, int queuePosition, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.occupyingAircraft = occupyingAircraft;
            this.queuePosition = queuePosition;
            this.isCommand = isCommand;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
