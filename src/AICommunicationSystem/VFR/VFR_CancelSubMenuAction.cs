/*
 * A Cancel entry that closes every VFR intention submenu at once when it is expanded.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_CancelSubMenuAction : VFRPlayerAction
    {
        public VFR_CancelSubMenuAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Cancel";
            priority = 99;
            isSubMenuExpander = true;
        }

        public override void OnSubMenuExpand()
        {
            // All eight submenu flags are cleared, not only the open one, so this works in
            // whichever menu it appears; any new submenu flag must also be cleared here.
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showStartupIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showTaxiIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showIntersectionIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showArrivalIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showChangeIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showJoinIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showRunwayChangeSubMenu = false;
        }
    }
}
