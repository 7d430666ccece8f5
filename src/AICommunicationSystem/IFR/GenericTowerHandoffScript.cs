using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Hands an aircraft over to the tower.
    /// </summary>
    public class GenericTowerHandoffScript : ScriptGenerator
    {
        private bool isArrival;

        public GenericTowerHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isArrival) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isArrival = isArrival;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
