using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft that the next unit has no frequency, naming that unit.
    /// </summary>
    public class GenericNoFrequencyScript : ScriptGenerator
    {
        private string frequencyName;

        public GenericNoFrequencyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string frequencyName) : base(targetAircraft, controllerAI, isProxy)
        {
            this.frequencyName = frequencyName;
        }

        public override Script GenerateScript() => throw new NotImplementedException("issue 8");
    }
}
