/*
 * UK change-intention reply: "roger, report final" is passed to the base.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ChangeIntentionScript : VFR_ChangeIntentionScriptBase
    {
        public UK_VFR_ChangeIntentionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, "roger, report final")
        {
        }

        /// <summary>
        /// ClearanceText prefixes "cleared " to the stored vfrLandingClearanceText, so a stored
        /// text X reads "cleared X".
        /// </summary>
        protected override string ClearanceText()
        {
            return "cleared " + TargetAircraft.AircraftStateFlags.vfrLandingClearanceText;
        }
    }
}
