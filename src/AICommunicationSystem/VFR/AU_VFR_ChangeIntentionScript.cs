/*
 * The Australian form of the change-of-intention reply, which hands "roger" to the base class.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ChangeIntentionScript : VFR_ChangeIntentionScriptBase
    {
        public AU_VFR_ChangeIntentionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, "roger")
        {
        }
    }
}
