/*
 * Adds the US "Report Inbound" menu item, which opens a submenu instead of sending a call;
 * expanding it sets the flag that shows the join intention choices.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ReportInboundAction : VFRPlayerAction
    {
        public US_VFR_ReportInboundAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Inbound";
            isSubMenuExpander = true;
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showJoinIntentionSubMenu = true;
        }
    }
}
