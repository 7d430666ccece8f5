/*
 * Player menu entry that only opens a submenu. Expanding it sets showCircuitIntentionSubMenu,
 * which AU_VFR_ReportDownwindIntentionAction clears again once an intention is chosen.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ReportBaseAction : VFRPlayerAction
    {
        public AU_VFR_ReportBaseAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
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
