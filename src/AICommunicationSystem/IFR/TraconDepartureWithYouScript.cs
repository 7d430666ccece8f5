/*
 * Answers a departure's check-in with "radar contact" and a climb to at least the filed cruise
 * level, and puts that climb in the info box. GenerateScript writes the new assigned and
 * last-spoken altitude into the aircraft's state flags while it builds the phrases, before any
 * readback. OnScriptComplete then marks radar contact as spoken and has the controller refresh its
 * actions.
 */
using UnityEngine;
using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers a departure checking in with radar contact and a climb.
    /// </summary>
    public class TraconDepartureWithYouScript : ScriptGenerator
    {
        /// <summary>
        /// When true, the facility name comes before "radar contact".
        /// </summary>
        private bool isCallIn;

        public TraconDepartureWithYouScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCallIn) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCallIn = isCallIn;
        }

        public override Script GenerateScript()
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            // The assignment never lowers an existing altitude. With a plan of "12000" and 8000
            // assigned it becomes 12000, and 15000 assigned stays 15000. int.Parse throws if the
            // plan field is not a plain integer.
            af.SetAssignedAltitude(Mathf.Max(int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet), af.assignedAltitude), useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            // This is set when the script is generated, not when it completes.
            af.lastSpokenAltitude = af.assignedAltitude;
            TextSpeakPhrase alt = ReturnAltitudePhrase(af.assignedAltitude);
            string climb = ClimbWords;
            string contact = isCallIn ? $"{ControllerAI.CommDetails.commName}, radar contact" : "radar contact";
            // The readback keyword is the altitude text, checked with NumericExact.
            Script script = NewInstruction(new TextSpeakPhrase($"{contact}, {climb} {alt.text}", $"{contact}, {climb} {alt.speak}"),
                new TextSpeakPhrase($"{StringUtilities.CapitalizeFirstInSentence(climb)} {alt.text}", $"{climb} {alt.speak}"), alt.text, KeywordParseRule.NumericExact);
            // The row label reuses the region's climb wording, capitalised.
            atcComm.infoBoxItemData.NewInfoBoxItem(StringUtilities.CapitalizeFirstInSentence(climb), alt.text);
            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.hasSpokenRadarContact = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
