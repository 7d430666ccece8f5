
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Acknowledges an aircraft reporting established on the approach.
    /// </summary>
    public class TraconAcknowledgeEstablishedScript : ScriptGenerator
    {
        public TraconAcknowledgeEstablishedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript() => NewInstruction(new TextSpeakPhrase("roger"), null);
    }
}
