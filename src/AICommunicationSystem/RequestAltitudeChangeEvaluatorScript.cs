using System;

namespace AICommunicationSystem
{
    /// <summary>
    /// Answers a pilot's request for a different altitude.
    /// </summary>
    public class RequestAltitudeChangeEvaluatorScript : ScriptGenerator
    {
        public RequestAltitudeChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
