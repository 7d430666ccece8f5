/*
 * Player menu entry that opens the change-intention submenu. Expanding it sets
 * showChangeIntentionSubMenu, which US_VFR_ChangeCircuitIntentionAction clears again once an
 * intention is chosen.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ChangeIntentionExpanderAction : VFRPlayerAction
    {
        public US_VFR_ChangeIntentionExpanderAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Change Intention";
            isSubMenuExpander = true;
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showChangeIntentionSubMenu = true;
        }
    }
}
