/*
 * Adds the US "Report Downwind" menu item, which opens a submenu instead of sending a call;
 * expanding it sets the flag that shows the circuit intention choices.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportDownwindAction : VFRPlayerAction
    {
        public US_VFR_ReportDownwindAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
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
