/*
 * Answers a pilot's request to fly direct to a fix. The request is granted only if a waypoint
 * ahead on the aircraft's path is heard by name in the transcription. TryGrant sets the fix field
 * for both the voice and CPDLC generators. OnScriptComplete moves the path index to that fix and
 * records it as the cleared direct waypoint.
 */
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Answers a pilot's request to fly direct to a fix.
    /// </summary>
    public class RequestDirectToFixEvaluatorScript : ScriptGenerator
    {
        private bool isCommand;
        private bool verifyCallsign;

        public RequestDirectToFixEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.verifyCallsign = verifyCallsign;
        }

        /// <summary>
        /// invalidWaypoint means no fix was found.
        /// </summary>
        private Waypoint fix = Waypoint.invalidWaypoint;

        public override Script GenerateScript()
        {
            // When no fix matches, the pilot is told to continue as filed, with no keyword.
            if (!TryGrant())
            {
                return NewInstruction(new TextSpeakPhrase("unable direct, continue as filed"), new TextSpeakPhrase("Continue as filed"));
            }
            // The readback keyword is the fix's identifier.
            return NewInstruction(new TextSpeakPhrase($"proceed direct {fix.nameId}", $"proceed direct {fix.nameSpoken}"), new TextSpeakPhrase($"Direct {fix.nameId}", $"direct {fix.nameSpoken}"), fix.nameId);
        }

        public override CPDLCSystem.CPDLCScript GenerateCpdlcScript()
        {
            // Null means no datalink reply when no fix matches.
            if (!TryGrant()) return null;
            CPDLCSystem.CPDLCScript script = new CPDLCSystem.CPDLCScript();
            script.CPDLCMessagesInScript.Add(new CPDLCSystem.CPDLCMessage.Message(string.Empty, string.Empty, CPDLCSystem.CPDLCMessage.MESSAGE_TYPE.CPDLC,
                $"PROCEED DIRECT TO {fix.nameId}", new CPDLCSystem.CPDLCHeader(string.Empty, CPDLCSystem.CPDLCHeader.ResponseRequired.WU)));
            return script;
        }

        public override void OnScriptComplete()
        {
            // The path and flags are changed only for a granted fix.
            if (fix.Equals(Waypoint.invalidWaypoint)) return;
            // The path index moves to the fix, and its id is stored as the cleared direct
            // waypoint.
            TargetAircraft.WaypointPath.SetIndexFromSampleId(fix.nameId);
            TargetAircraft.AircraftStateFlags.clearedDirectWaypointId = fix.nameId;
        }

        // The fix the pilot named, ahead on the aircraft's path.
        private bool TryGrant()
        {
            // The padding spaces force whole-word matches, so "DIRECT ALPHA" matches fix ALPHA but
            // not ALPHAB.
            string heard = " " + string.Join(" ", ControllerAI.CommonData.SpeechTranscription.Words).ToUpper() + " ";
            WaypointPath path = TargetAircraft.WaypointPath;
            // The search starts at the current index, clamped to 0, so fixes already passed are
            // skipped. The earliest match in path order wins, not the first name spoken.
            fix = path.Waypoints.Skip(Mathf.Max(path.WaypointIndex, 0)).FirstOrDefault(w => !string.IsNullOrEmpty(w.nameId) && heard.Contains(" " + w.nameId.ToUpper() + " "));
            // A result with no nameId is replaced by invalidWaypoint, so callers only compare
            // against that.
            if (fix.nameId == null) fix = Waypoint.invalidWaypoint;
            return !fix.Equals(Waypoint.invalidWaypoint);
        }
    }
}
