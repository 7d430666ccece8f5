/*
 * Turns the aircraft's pending vector into controller wording. The order is heading, altitude with
 * an optional crossing restriction, speed, then ILS clearance. BuildParts fills a shared list of
 * parts. GenerateScript joins the parts into one voice instruction, and GenerateCpdlcScript sends
 * each part as its own uppercase datalink message. SetCrossingRestriction must be called before
 * either generator for the restriction to appear. OnScriptComplete records the assigned altitude
 * and speed as last spoken and refreshes the controller's actions.
 */
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives a heading, altitude or speed instruction, with an optional crossing restriction.
    /// </summary>
    public class VectorInstructionScript : ScriptGenerator
    {
        /// <summary>
        /// These three flags choose which parts to say. When all are false, the vector's own Has*
        /// flags decide instead.
        /// </summary>
        private bool heading;
        private bool altitude;
        private bool speed;
        /// <summary>
        /// Adds "vectors for the approach", but only after a heading part.
        /// </summary>
        private bool vectorWaypoint;
        /// <summary>
        /// Chooses "no speed restrictions" over "resume normal speed" when no speed is assigned.
        /// </summary>
        private bool isClearedForApproachFix;
        /// <summary>
        /// invalidWaypoint means no crossing restriction.
        /// </summary>
        private Waypoint crossingRestriction = Waypoint.invalidWaypoint;

        public VectorInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool heading, bool altitude, bool speed, bool vectorWaypoint, bool isClearedForApproachFix) : base(targetAircraft, controllerAI, isProxy)
        {
            this.heading = heading;
            this.altitude = altitude;
            this.speed = speed;
            this.vectorWaypoint = vectorWaypoint;
            this.isClearedForApproachFix = isClearedForApproachFix;
        }

        /// <summary>
        /// Adds "cross FIX at or above ALT" to the altitude instruction.
        /// </summary>
        public void SetCrossingRestriction(Waypoint waypoint)
        {
            // The restriction is only output inside the altitude part; without an altitude part it
            // is silently dropped.
            crossingRestriction = waypoint;
        }

        /// <summary>
        /// Both generators share this list, and each rebuilds it through BuildParts.
        /// </summary>
        private readonly System.Collections.Generic.List<TextSpeakPhrase> parts = new System.Collections.Generic.List<TextSpeakPhrase>();

        public override Script GenerateScript()
        {
            BuildParts();
            // Parts are joined with ", " in text and speech alike, so parts A and B become "A, B".
            TextSpeakPhrase instruction = new TextSpeakPhrase(string.Join(", ", parts.Select(p => p.text)), string.Join(", ", parts.Select(p => p.speak)));
            // No keyword or parse rule is passed here, unlike the single-item TRACON scripts.
            return NewInstruction(instruction, new TextSpeakPhrase(StringUtilities.CapitalizeFirstInSentence(instruction.text), instruction.speak));
        }

        public override CPDLCSystem.CPDLCScript GenerateCpdlcScript()
        {
            // Each part becomes a separate CPDLC message in uppercase with WU response, so two
            // parts give two messages.
            BuildParts();
            CPDLCSystem.CPDLCScript script = new CPDLCSystem.CPDLCScript();
            foreach (TextSpeakPhrase part in parts)
                script.CPDLCMessagesInScript.Add(new CPDLCSystem.CPDLCMessage.Message(string.Empty, string.Empty, CPDLCSystem.CPDLCMessage.MESSAGE_TYPE.CPDLC,
                    part.text.ToUpper(), new CPDLCSystem.CPDLCHeader(string.Empty, CPDLCSystem.CPDLCHeader.ResponseRequired.WU)));
            return script;
        }

        public override void OnScriptComplete()
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            // The last-spoken values are copied only on completion, so an abandoned exchange
            // leaves them unchanged.
            af.lastSpokenAltitude = af.assignedAltitude;
            af.lastSpokenSpeed = af.assignedSpeed;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }

        // Without a part named by the caller, the vector's own pending instructions are said.
        private void BuildParts()
        {
            // Clearing is required because both generators call this method. Without it, a second
            // call would repeat every part.
            parts.Clear();
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            VectorInstructions.VectorInstruction vector = af.currentVectorInstruction;
            // If the caller named any item, only the named ones are said; otherwise the vector's
            // pending items are said.
            bool named = heading || altitude || speed;
            // A VectorHeading of -1 suppresses the heading part even when a heading was requested.
            if ((named ? heading : vector.HasVectorInstruction) && vector.VectorHeading != -1)
            {
                // A direction of neither Left nor Right gives "fly heading ...".
                string turn = vector.VectorLR == PositionUtilities.LeftRight.Left ? "turn left " : vector.VectorLR == PositionUtilities.LeftRight.Right ? "turn right " : "fly ";
                TextSpeakPhrase h = ReturnHeadingPhrase(vector.VectorHeading);
                parts.Add(new TextSpeakPhrase(turn + h.text, turn + h.speak));
                if (vectorWaypoint) parts.Add(new TextSpeakPhrase("vectors for the approach"));
            }
            if ((named ? altitude : vector.HasAltInstruction) && af.HasAssignedAlt)
            {
                // Assigned below the current altitude means descend; equal or above means climb.
                // Assigned 5000 at 8000 gives "descend".
                bool descend = af.assignedAltitude < TargetAircraft.AircraftData.Altitude;
                // FAA phrasing is "descend and maintain 5000"; other regions say "descend to
                // 5000".
                string verb = (descend ? "descend" : "climb") + (ControllerAI.Region == Phraseology.FAA ? " and maintain " : " to ");
                TextSpeakPhrase alt = ReturnAltitudePhrase(af.assignedAltitude);
                parts.Add(new TextSpeakPhrase(verb + alt.text, verb + alt.speak));
                if (!crossingRestriction.Equals(Waypoint.invalidWaypoint))
                {
                    // The crossing altitude is the waypoint's lower restriction, so it is spoken
                    // as "at or above".
                    TextSpeakPhrase at = ReturnAltitudePhrase(crossingRestriction.altRestrictionLower);
                    parts.Add(new TextSpeakPhrase($"cross {crossingRestriction.nameId} at or above {at.text}", $"cross {crossingRestriction.nameSpoken} at or above {at.speak}"));
                }
            }
            if (named ? speed : vector.HasSpeedInstruction)
            {
                // An assigned speed of 210 gives "maintain 210 knots" in text and the number in
                // words in speech.
                parts.Add(af.HasAssignedSpeed ? new TextSpeakPhrase($"maintain {af.assignedSpeed} knots", $"maintain {StringUtilities.NumberToWords(af.assignedSpeed)} knots")
                    : new TextSpeakPhrase(isClearedForApproachFix ? "no speed restrictions" : "resume normal speed"));
            }
            // The ILS check ignores the heading, altitude and speed flags and runs on every
            // BuildParts call.
            if (vector.ReturnAndConsumeLocalizerInstruction())
            {
                TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(af.assignedRunway, ControllerAI.Region);
                parts.Add(new TextSpeakPhrase($"cleared ILS approach runway {runway.text}", $"cleared ILS approach runway {runway.speak}"));
            }
            // The fallback keeps the instruction from being empty. With no assigned altitude and
            // the aircraft at 4987.6 ft, it says maintain 4988.
            if (parts.Count == 0)
            {
                TextSpeakPhrase alt = ReturnAltitudePhrase(af.HasAssignedAlt ? af.assignedAltitude : Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude));
                parts.Add(new TextSpeakPhrase("maintain " + alt.text, "maintain " + alt.speak));
            }
        }
    }
}
