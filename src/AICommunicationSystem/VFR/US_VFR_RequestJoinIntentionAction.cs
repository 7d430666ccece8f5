/*
 * Submenu entry for the US inbound call, for either landing or pattern work. The base class gets
 * "inbound for" and the matching words. Choosing the entry hides the submenu, sets whether the
 * aircraft is looking for circuits, and returns a join request.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_RequestJoinIntentionAction : VFR_IntentionActionBase
    {
        public enum JoinIntention
        {
            Landing,
            PatternWork
        }

        private JoinIntention intention;

        public US_VFR_RequestJoinIntentionAction(Aircraft aircraft, CommonData commonData, JoinIntention intention, string actionName, int priority)
            : base(aircraft, commonData, actionName, priority, "inbound for", intention == JoinIntention.PatternWork ? "pattern work" : "landing")
        {
            this.intention = intention;
        }

        public override AtcRequestBase ReturnRequest()
        {
            aircraft.AircraftStateFlags.showJoinIntentionSubMenu = false;
            // Only PatternWork marks the aircraft as looking for circuits; Landing clears the
            // flag.
            aircraft.AircraftStateFlags.SetLookingForVFRCircuits(intention == JoinIntention.PatternWork);
            return new VFR_RequestJoinRequest(aircraft);
        }
    }
}
