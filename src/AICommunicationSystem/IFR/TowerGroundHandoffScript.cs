using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Hands a landed aircraft over to ground.
    /// </summary>
    public class TowerGroundHandoffScript : ScriptGenerator
    {
        public TowerGroundHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 7");
    }
}
