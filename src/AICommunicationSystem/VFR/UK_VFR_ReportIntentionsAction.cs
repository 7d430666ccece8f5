/*
 * Player menu entry that only opens a submenu. Expanding it sets showCircuitIntentionSubMenu,
 * which UK_VFR_ReportIntentionAction clears once an intention is picked.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportIntentionsAction : VFRPlayerAction
    {
        public UK_VFR_ReportIntentionsAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Downwind";
            isSubMenuExpander = true;
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = true;
        }
    }
}
