/*
 * US change-intention reply: only "roger" is passed, and the inherited ClearanceText is kept,
 * unlike the UK version.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ChangeIntentionScript : VFR_ChangeIntentionScriptBase
    {
        public US_VFR_ChangeIntentionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, "roger")
        {
        }
    }
}
