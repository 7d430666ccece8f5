/*
 * Plays a controller Script as a coroutine. The coroutine walks the script's parts by index and
 * speaks each one by raising a speech request, then waits until the playing and awaiting flags
 * clear. For the player's pilot parts it offers readback actions and waits for one of three
 * things: a menu pick through SubmitPlayerAction, a transcription through the subscribed event, or
 * the player leaving. It checks the readback, speaks any corrections, then repeats the part or
 * swaps in a pushed script. The run ends in Complete, which clears state, tells the controller AI,
 * and can publish the player's auto-said call as a transcription.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using KeywordParser;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Plays a controller's Script: speaks the ATC parts, waits for and checks the pilot's readback.
    /// </summary>
    public class ControllerAICommunicator : MonoBehaviour
    {
        public enum CommunicationType
        {
            AtcBroadcast,
            Traffic,
            Player
        }

        [SerializeField] private ControllerAI controllerAI;
        [SerializeField] private CommonData commonData;
        [SerializeField] private SpeechTransmissionEvent onGenerateSpeechRequest;
        [SerializeField] private StringEvent onNewSpeechTranscription;
        [SerializeField] private BoolValue speechPlaying;
        [SerializeField] private BoolValue awaitingSpeech;
        [SerializeField] private SpeechConversionTable transcriptionErrorConverter;

        public Aircraft CommunicatingAircraft { get; private set; }

        private Script script;
        private CommunicationType communicationType;
        private bool doNotGenerateSpeech;
        private Coroutine routine;
        private PilotCommunication awaitedReadback;
        private string readbackTranscription;
        private PlayerAction readbackAction;
        private string playerRequestTranscription;

        /// <summary>
        /// Any running script is stopped first, so one communicator plays one script at a time.
        /// </summary>
        public void Initialize(Script script, Aircraft aircraft, CommunicationType communicationType, bool doNotGenerateSpeech)
        {
            if (routine != null) StopCoroutine(routine);
            this.script = script;
            this.communicationType = communicationType;
            this.doNotGenerateSpeech = doNotGenerateSpeech;
            CommunicatingAircraft = aircraft;
            // Traffic follows its exchanges through its flags: started now, complete at the end.
            if (aircraft && !aircraft.IsPlayer)
            {
                aircraft.AircraftStateFlags.trafficCommunicationStarted = true;
                aircraft.AircraftStateFlags.trafficCommunicationComplete = false;
            }
            routine = StartCoroutine(RunScript());
        }

        /// <summary>
        /// The player picked one of the offered readbacks: it is said, taken as read back, and its
        /// words are what the pilot said.
        /// </summary>
        public void SubmitPlayerAction(Aircraft aircraft, Communication communication, PlayerAction playerAction, bool doNotGenerateSpeech)
        {
            // The pick is taken only while a readback is awaited, for the aircraft in this
            // exchange, and only if the action is one of those offered; anything else is ignored.
            if (awaitedReadback == null || aircraft != CommunicatingAircraft || !awaitedReadback.actions.Contains(playerAction)) return;

            if (communication is PlayerAutoCommunication auto)
            {
                TextSpeakPhrase phrase = auto.transmission.ReturnRandomPhrase();
                Speak(phrase, SpeechTransmission.TransmissionType.Player, doNotGenerateSpeech);
                // The said phrase is parsed and stored as the current transcription, as if the
                // player had spoken it.
                if (phrase != null) commonData.SpeechTranscription.SetTranscription(StringUtilities.ParseSpeechTranscription(phrase.text, transcriptionErrorConverter));
            }
            // A non-null action ends the wait loop in AwaitReadback on its next frame.
            readbackAction = playerAction;
        }

        /// <summary>
        /// Stops the script without calling Complete, so the controller AI is not told, and
        /// response actions are cleared only if a readback was pending.
        /// </summary>
        public void ResetStateMachine()
        {
            if (routine != null) StopCoroutine(routine);
            if (awaitedReadback != null) commonData.ActionStack.ClearResponseActions();
            routine = null;
            script = null;
            awaitedReadback = null;
            CommunicatingAircraft = null;
        }

        private IEnumerator RunScript()
        {
            // The loop runs on an index so parts can move it: index is raised as each part is
            // taken, index-- replays the current part, 0 restarts on a pushed script, and Count
            // ends the script.
            int index = 0;
            while (index < script.communications.Count)
            {
                Communication communication = script.communications[index++];
                switch (communication)
                {
                    case AtcCommunication atc:
                        // Info box items are shown only in the player's exchanges, and only when
                        // there are some.
                        if (communicationType == CommunicationType.Player && atc.infoBoxItemData.infoBoxData.Count > 0)
                            controllerAI.OnUpdateInfoBoxItems.Invoke(atc.infoBoxItemData);
                        yield return SpeakAndWait(atc.transmission.ReturnRandomPhrase(), SpeechTransmission.TransmissionType.ATC);
                        // Jumping the index to the end skips the remaining parts, but the script
                        // still completes normally.
                        if (atc.terminateScriptOnAtcExit) index = script.communications.Count;
                        break;

                    case PlayerAutoCommunication auto:
                        TextSpeakPhrase phrase = auto.transmission.ReturnRandomPhrase();
                        // The call is voiced as the player only when the aircraft is a
                        // PlayerAircraft; otherwise it is voiced as traffic.
                        yield return SpeakAndWait(phrase, CommunicatingAircraft is PlayerAircraft ? SpeechTransmission.TransmissionType.Player : SpeechTransmission.TransmissionType.Traffic);
                        // The player's own call, said for them, is heard as their transmission.
                        if (communicationType == CommunicationType.Player && phrase != null) playerRequestTranscription = phrase.text;
                        if (auto.terminateScriptOnAtcExit) index = script.communications.Count;
                        break;

                    case TrafficCommunication traffic:
                        yield return SpeakAndWait(traffic.transmission.ReturnRandomPhrase(), SpeechTransmission.TransmissionType.Traffic);
                        break;

                    case PilotCommunication pilot:
                        // A pilot part with no actions is skipped.
                        if (pilot.actions.Count == 0) break;
                        // In non-player exchanges the first action is said automatically, unless
                        // that is suppressed, and no readback is checked.
                        if (communicationType != CommunicationType.Player)
                        {
                            if (!pilot.suppressAutoRespond)
                                yield return SpeakAndWait(pilot.actions[0].transmission.ReturnRandomPhrase(), SpeechTransmission.TransmissionType.Traffic);
                            break;
                        }

                        // AwaitReadback reports null when nothing was read back, and an empty list
                        // when the readback passed.
                        List<ParseEvaluator> failed = null;
                        yield return AwaitReadback(pilot, result => failed = result);
                        if (failed == null)
                        {
                            // The player left the frequency: the exchange ends unfinished.
                            Complete(false);
                            yield break;
                        }
                        if (failed.Count == 0) break;

                        yield return SpeakCorrections(failed);
                        // The first failed evaluator that carries a script wins, and its script
                        // replaces the rest of this one.
                        ScriptGenerator onFailure = failed.Select(e => e.pushScriptOnFailure).FirstOrDefault(s => s != null);
                        if (onFailure != null)
                        {
                            PushScript(onFailure);
                            index = 0;
                        }
                        else
                        {
                            // The readback is asked for again.
                            pilot.isRepeat = true;
                            // The index was already raised when this part was taken, so lowering
                            // it plays the part again; for example, a pilot part at 2 leaves index
                            // at 3, and 3 becomes 2.
                            index--;
                        }
                        break;

                    case EvaluatorCommunication evaluatorComm:
                        // The last transcription is cached before the evaluators run.
                        if (evaluatorComm.pushLastTranscriptionToCachedOnStart) commonData.SpeechTranscription.CacheTranscription();

                        // Every evaluator checks the last transcription, using the current words
                        // or, if there are none, the previous ones.
                        List<ParseEvaluator> failures = evaluatorComm.parseEvaluators.Where(e => e.Evaluate(LastTranscription(), commonData.PhoneticAlphabet) == EvaluatorResult.Fail).ToList();
                        if (failures.Count > 0)
                        {
                            yield return SpeakCorrections(failures);
                            ScriptGenerator pushOnFailure = failures.Select(e => e.pushScriptOnFailure).FirstOrDefault(s => s != null);
                            if (pushOnFailure != null)
                            {
                                PushScript(pushOnFailure);
                                index = 0;
                            }
                            // Failures with no script to push just move on to the next part once
                            // they are corrected.
                            break;
                        }

                        // The start script is pushed only when no evaluator failed.
                        if (evaluatorComm.pushScriptOnStart != null)
                        {
                            PushScript(evaluatorComm.pushScriptOnStart);
                            index = 0;
                        }
                        break;
                }
            }

            // Reached when the index passes the end, by running through the parts or by a
            // terminate flag.
            Complete(true);
        }

        // A pushed script takes the place of the rest of the running one and of its completion (an
        // alternative clearance replaces the one offered); a pushed script with nothing to say (an
        // evaluator that found nothing to change) leaves the completion to the one it came from.
        private void PushScript(ScriptGenerator generator)
        {
            // When the generator returns null, an empty Script with no completion is used.
            Script pushed = generator.GenerateScript() ?? new Script(null);
            // Reads the running script's completion, so this is only valid while a script is
            // running.
            if (pushed.communications.Count == 0) pushed.SetOnScriptComplete(script.OnScriptComplete);
            script = pushed;
        }

        private void Complete(bool pushScriptComplete)
        {
            // The script and the heard text are copied and the fields cleared before the
            // controller AI is told, so the communicator is already idle when it is notified.
            Script finished = script;
            string heard = playerRequestTranscription;
            routine = null;
            script = null;
            playerRequestTranscription = null;
            if (CommunicatingAircraft && !CommunicatingAircraft.IsPlayer) CommunicatingAircraft.AircraftStateFlags.trafficCommunicationComplete = true;
            controllerAI.CommunicationComplete(finished, pushScriptComplete);

            // Only an auto-said player call from this script is published, after completion, as a
            // new transcription.
            if (heard == null) return;
            string parsed = StringUtilities.ParseSpeechTranscription(heard, transcriptionErrorConverter);
            commonData.SpeechTranscription.SetTranscription(parsed);
            onNewSpeechTranscription.Invoke(parsed);
        }

        private IEnumerator AwaitReadback(PilotCommunication pilot, System.Action<List<ParseEvaluator>> result)
        {
            // Both results are cleared so that a pick or transcription from an earlier wait is not
            // counted.
            readbackTranscription = null;
            readbackAction = null;

            // Auto-respond says the first action in the player's voice and counts it as picked.
            if (commonData.AutoRespond.Value && !pilot.suppressAutoRespond)
            {
                readbackAction = pilot.actions[0];
                yield return SpeakAndWait(readbackAction.transmission.ReturnRandomPhrase(), SpeechTransmission.TransmissionType.Player);
            }
            else
            {
                // Setting awaitedReadback is what lets SubmitPlayerAction and HeardTranscription
                // deliver results, and the loop checks once per frame until a pick, a
                // transcription, or the player unregistering.
                commonData.ActionStack.AddResponseActions(pilot.actions, true);
                awaitedReadback = pilot;
                while (readbackAction == null && readbackTranscription == null && controllerAI.IsPlayerRegistered)
                    yield return null;
                awaitedReadback = null;
            }

            commonData.ActionStack.ClearResponseActions();
            // Neither result means the wait ended because the player unregistered.
            if (readbackAction == null && readbackTranscription == null)
            {
                result(null);
                yield break;
            }
            // A menu pick takes precedence over a transcription, which is matched to the
            // best-fitting action.
            PlayerAction action = readbackAction ?? ReturnBestFitAction(pilot.actions, readbackTranscription);
            if (action.cacheTranscription) commonData.SpeechTranscription.CacheTranscription();

            // A readback picked from the menu is the right one.
            result(readbackAction != null
                ? new List<ParseEvaluator>()
                : action.parseEntry.parseEvaluators.Where(e => e.Evaluate(readbackTranscription, commonData.PhoneticAlphabet) == EvaluatorResult.Fail).ToList());
        }

        private static PlayerAction ReturnBestFitAction(List<PlayerAction> actions, string transcription)
        {
            // With a single action there is nothing to choose, so no parsing is done.
            if (actions.Count == 1) return actions[0];

            BestFitParser parser = new BestFitParser();
            foreach (PlayerAction action in actions)
                foreach (ParseEvaluator evaluator in action.parseEntry.parseEvaluators)
                    parser.AddKeywordAlternatives(action.actionName, evaluator.ReturnKeywordsStrings(), evaluator.isRequired);

            // If the parser finds no best fit, or its name matches no action, the first action is
            // used.
            BestFitResult best = parser.GetBestFitForText(transcription);
            return actions.FirstOrDefault(a => a.actionName == best?.ParserName) ?? actions[0];
        }

        /// <summary>
        /// Joined corrections are said in one reply after the callsign; standalone ones on their own.
        /// </summary>
        private IEnumerator SpeakCorrections(List<ParseEvaluator> failed)
        {
            // Only Join-rule evaluators go into the combined reply, and those whose response has
            // no phrase are dropped.
            List<TextSpeakPhrase> joined = failed.Where(e => e.elementAppendRule == ElementAppendRule.Join)
                .Select(e => e.atcResponse.ReturnRandomPhrase()).Where(p => p != null).ToList();
            if (joined.Count > 0)
            {
                // For example, callsign text "ABC" with joined texts "X" and "Y" gives the single
                // reply "ABC, X, Y.".
                AircraftData data = CommunicatingAircraft.AircraftData;
                yield return SpeakAndWait(new TextSpeakPhrase(
                    $"{data.CallsignText}, {string.Join(", ", joined.Select(p => p.text))}.",
                    $"{data.CallsignSpoken}, {string.Join(", ", joined.Select(p => p.speak))}."), SpeechTransmission.TransmissionType.ATC);
            }

            // Standalone corrections are spoken one by one after the joined reply, and evaluators
            // with any other append rule say nothing.
            foreach (ParseEvaluator evaluator in failed.Where(e => e.elementAppendRule == ElementAppendRule.Standalone))
                yield return SpeakAndWait(evaluator.atcResponse.ReturnRandomPhrase(), SpeechTransmission.TransmissionType.ATC);
        }

        private IEnumerator SpeakAndWait(TextSpeakPhrase phrase, SpeechTransmission.TransmissionType type)
        {
            // Nothing was spoken, so there is nothing to wait for.
            if (!Speak(phrase, type, doNotGenerateSpeech)) yield break;

            // Checking starts a frame after the request, so the flags have a frame to be raised
            // before the wait can end.
            yield return null;
            while (speechPlaying.Value || awaitingSpeech.Value)
                yield return null;
        }

        private bool Speak(TextSpeakPhrase phrase, SpeechTransmission.TransmissionType type, bool noSpeech)
        {
            // A null phrase or empty text sends no request, and the caller is told it did not
            // speak.
            if (phrase == null || string.IsNullOrEmpty(phrase.text)) return false;

            // A failed transmission's speech error is cleared here, so it holds back no later one.
            controllerAI.SpeechError.SetValue(false);
            bool isAtc = type == SpeechTransmission.TransmissionType.ATC;
            Aircraft speaker = CommunicatingAircraft;
            // ATC uses the controller's character and position; every other type speaks as the
            // communicating aircraft.
            ControllerVoices.ControllerCharacter character = isAtc ? controllerAI.Character : speaker.ReturnCharacter();
            WorldCoordinate origin = isAtc ? controllerAI.WorldPos.worldCoord : speaker.WorldPosition.worldCoord;

            // The transmission type is cast straight to the log type, so the two enums must keep
            // matching values, and the last argument is 0.1 while controller comms are busy,
            // otherwise 0.
            onGenerateSpeechRequest.Invoke(new SpeechTransmission(phrase, type, character,
                isAtc ? controllerAI.CharacterLocalIndex : speaker.CharacterLocalIndex,
                (UI.TransmissionLogType)type, isAtc ? 0 : 1, origin, 100f, true, speaker, noSpeech,
                communicationType == CommunicationType.Player, string.Empty,
                controllerAI.RadioProperties.staticIntensityIndex, controllerAI.RadioProperties.useAudioTone,
                controllerAI.BackgroundChatterIndex, isAtc ? controllerAI.SpeaksTree : speaker.SpeaksTree,
                controllerAI.AreCommsBusy() ? 0.1f : 0f));
            return true;
        }

        private string LastTranscription()
        {
            // Falls back to the previous words when no current words are held.
            List<string> words = commonData.SpeechTranscription.Words;
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;
            return string.Join(" ", words);
        }

        private void HeardTranscription(string transcription)
        {
            // Transcriptions count only while a readback is awaited, and blank ones are ignored.
            if (awaitedReadback != null && !string.IsNullOrWhiteSpace(transcription))
                readbackTranscription = transcription;
        }

        private void OnEnable()
        {
            onNewSpeechTranscription.OnEvent += HeardTranscription;
        }

        private void OnDisable()
        {
            onNewSpeechTranscription.OnEvent -= HeardTranscription;
        }
    }
}
