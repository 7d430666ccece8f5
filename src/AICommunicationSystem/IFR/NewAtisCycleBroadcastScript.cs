using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Broadcasts to all aircraft that a new ATIS is current.
    /// </summary>
    public class NewAtisCycleBroadcastScript : ScriptGenerator
    {
        public NewAtisCycleBroadcastScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
