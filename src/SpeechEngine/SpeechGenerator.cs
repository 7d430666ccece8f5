/*
 * Turns speech requests into radio audio. InvokeSpeechAudio screens each request against the voice
 * settings and cancels any request still running, then starts a coroutine. That coroutine formats
 * the text, picks an engine by voice quality, has the engine write an audio file, loads the file
 * into playbackSource and optionally plays it between click sounds. The IsPlaying setter starts
 * and stops static, tone, ATC chatter and per-aircraft background sources in step with playback,
 * using currentTransmission. Shared flags (isLoading, stopRequested, myFileLocked) coordinate the
 * coroutines, and StopSpeechAudio resets all of them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System;
using UI;
using System.IO;
using UnityEngine.Audio;
using ControllerVoices;
using static WordData;
using UnityEngine.SocialPlatforms;

namespace SpeechEngine
{
    /// <summary>
    /// Each instance owns one playback chain and publishes its state through shared scriptable
    /// values.
    /// </summary>
    public class SpeechGenerator : MonoBehaviour
    {
        /// <summary>
        /// When true, OnEnable subscribes to no events and OnDestroy deletes nothing. The instance
        /// does not write speechPlaying or snapshot index, and writes awaitingSpeech only on the
        /// error path, so a proxy must be driven by direct calls.
        /// </summary>
        [SerializeField] bool isProxy;
        [Space]
        [SerializeField] AudioSource playbackSource;
        /// <summary>
        /// Its clip comes from staticClips by staticIntensityIndex, and its volume is set per
        /// request from the distance to the player.
        /// </summary>
        [SerializeField] AudioSource staticSource;
        /// <summary>
        /// Its inspector volume is captured in Start as toneMaxVolume and then overwritten per
        /// request with that value or 0.
        /// </summary>
        [SerializeField] AudioSource toneSource;
        /// <summary>
        /// Update writes the mixer's exposed "Comm1_Volume" parameter on it every frame.
        /// </summary>
        [SerializeField] AudioMixerGroup comm1Group;
        
        [Space]
        [SerializeField] AudioSource sfx_clickStart;
        [SerializeField] AudioSource sfx_clickEnd;
        [Space]
        [SerializeField] AudioBucket chatterBucket;
        /// <summary>
        /// This and the next two buckets supply engine background sounds, chosen by the speaking
        /// aircraft's background type.
        /// </summary>
        [SerializeField] AudioBucket lightPropBucket;
        [SerializeField] AudioBucket turboPropBucket;
        [SerializeField] AudioBucket jetBucket;
        [Space]
        [SerializeField] SpeechTransmissionEvent onGenerateSpeechRequest;
        [SerializeField] SessionInformationAsset sessionAsset;
        [Space]
        [SerializeField] CommonData commonData;
        [SerializeField] VoiceQualityValue controllerVoiceQuality;
        [SerializeField] VoiceQualityValue trafficVoiceQuality;
        [SerializeField] BoolValue voicesEnabledSetting;
        [SerializeField] BoolValue speechPlaying;
        [SerializeField] BoolValue speechPlayingIsPlayer;
        [SerializeField] BoolValue speechTargetIsPlayer;
        [SerializeField] TransmissionValue transmittionTarget;
        [SerializeField] BoolValue awaitingSpeech;
        [SerializeField] BoolValue speechError;
        [SerializeField] BoolValue lockSpeechFile;
        [SerializeField] IntEvent onSetSnapshotIndex;
        [SerializeField] IntValue characterCounter;
        [SerializeField] BoolValue radioDegredationSetting;
        [SerializeField] VoidEvent onSetHeadsetSnapshot;
        [SerializeField] PlayerData playerData;
        [SerializeField] VoidEvent onStopAllSpeechAndReset;
        [Space]
        [SerializeField] LogEvent onLogCommunication;
        [SerializeField] ErrorEvent onDisplayError;
        [Space]
        [SerializeField] List<AudioClip> staticClips = new List<AudioClip>();

        /// <summary>
        /// Off simulates a one-second transmission without audio. Local goes through the WAV path
        /// and is never downgraded; Premium falls back to Basic.
        /// </summary>
        public enum SpeechVoiceQuality
        {
            Off = 0,
            Basic = 1,
            Premium = 2,
            Local = 3,
        }

        // private variables
        static bool edgeInitialized = false;
        static bool localInitialized = false;
        /// <summary>
        /// Captured from toneSource in Start before any request overwrites toneSource.volume.
        /// </summary>
        private float toneMaxVolume = 0f;
        /// <summary>
        /// Set just before the engine writes the file and cleared only if the write succeeded. For
        /// a proxy, StopSpeechAudio reads it to release the shared speech-file lock.
        /// </summary>
        private bool myFileLocked = false;
        /// <summary>
        /// Set false when a request starts, and set true again only at the end of PlayAudioClip,
        /// after the Off branch's one-second wait, or by StopSpeechAudio.
        /// </summary>
        public bool IsReady { get; private set; } = true;
        /// <summary>
        /// Read by the IsPlaying setter to decide on chatter and aircraft background sounds. Set
        /// when generation starts and cleared on the Off, error and Premium-completion paths and by
        /// StopSpeechAudio.
        /// </summary>
        private SpeechTransmission currentTransmission;
        /// <summary>
        /// Kept so that a new request can stop the previous generation coroutine before starting
        /// its own.
        /// </summary>
        private Coroutine activeSpeechRoutine;
        /// <summary>
        /// True while LoadAudioClipCoroutine runs; PlayAudioClip waits each frame until it is
        /// false.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Set at the start of StopSpeechAudio and cleared at its end; LoadAudioClipCoroutine
        /// checks it to abandon loading.
        /// </summary>
        private bool stopRequested = false;
        /// <summary>
        /// Remembers the random background source first picked for each aircraft, so the same
        /// aircraft keeps the same engine sound on later transmissions. Entries are never removed.
        /// </summary>
        private Dictionary<Aircraft, AudioSource> backgroundSourceByAircraft = new Dictionary<Aircraft, AudioSource>();
        public bool IsPlaying
        {
            get
            {
                return isPlaying;
            }
            set
            {
                // check for off quality
                bool offVoiceQuality = ((currentTransmission != null && currentTransmission.transmissionType == SpeechTransmission.TransmissionType.Traffic) ?
                    trafficVoiceQuality.speechVoiceQuality : controllerVoiceQuality.speechVoiceQuality) == SpeechVoiceQuality.Off;

                // local setting
                isPlaying = value;

                // static audio
                if (!isProxy) { speechPlaying.SetValue(value);  }                
                // Setting true while static is already playing falls into the else branch and
                // stops it. Callers therefore set false before true, as PlayAudioClip does.
                if (value && !staticSource.isPlaying && !offVoiceQuality)
                {
                    staticSource.Play();
                }
                else
                {
                    staticSource.Stop();
                }

                // chatter
                bool isNearbyChatterTransmission = currentTransmission != null && currentTransmission.transmissionType == SpeechTransmission.TransmissionType.ATC;
                // Setting false, a non-ATC transmission or Off quality always stops the chatter.
                if (value && isNearbyChatterTransmission && !chatterBucket.IsPlaying && !offVoiceQuality)
                {
                    chatterBucket.Play(currentTransmission.backgroundChatterIndex);
                }
                else
                {
                    chatterBucket.Stop();
                }

                // tone
                if (value && !toneSource.isPlaying && !offVoiceQuality)
                {
                    toneSource.Play();
                }
                else
                {
                    toneSource.Stop();
                }

                // Static, chatter and tone above work without a transmission; only the aircraft
                // background below needs one.
                if (currentTransmission == null) { return; }

                // ai background sfx
                bool isNearbyPlaneTransmission = currentTransmission.transmissionType == SpeechTransmission.TransmissionType.Traffic && currentTransmission.targetAircraft != null;
                if (isNearbyPlaneTransmission)
                {
                    Aircraft speaker = currentTransmission.targetAircraft;
                    // When Off quality applies, even a cached aircraft goes to the else branch,
                    // and the branch's own Off check then keeps anything from playing.
                    if (backgroundSourceByAircraft.ContainsKey(currentTransmission?.targetAircraft) && !offVoiceQuality)
                    {
                        AudioSource source = backgroundSourceByAircraft[currentTransmission.targetAircraft];
                        // Aircraft on the ground get no background sound, and any sound already
                        // playing for them is stopped.
                        if (value && !source.isPlaying && !speaker.AircraftData.IsOnGround)
                        {
                            source.Play();
                        }
                        else
                        {
                            source.Stop();
                        }
                    }
                    else
                    {
                        // Reached only when the aircraft has no cached source, so the Add calls
                        // below cannot hit a duplicate key. Two aircraft may still end up sharing
                        // the same bucket source, because the pick is random.
                        if (value && !speaker.AircraftData.IsOnGround && !offVoiceQuality)
                        {
                            Aircraft.AircraftBackgroundType type = currentTransmission?.targetAircraft?.ReturnBackgroundSfxType() ?? Aircraft.AircraftBackgroundType.LightProp;

                            AudioSource playSource = null;
                            switch (type)
                            {
                                case Aircraft.AircraftBackgroundType.LightProp:
                                    playSource = lightPropBucket.ReturnRandomSource();
                                    backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, playSource);
                                    break;
                                case Aircraft.AircraftBackgroundType.TurboProp:
                                    playSource = turboPropBucket.ReturnRandomSource();
                                    backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, playSource);
                                    break;
                                case Aircraft.AircraftBackgroundType.Jet:
                                    playSource = jetBucket.ReturnRandomSource();
                                    backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, playSource);
                                    break;
                            }

                            if (playSource)
                            {
                                playSource.Play();
                            }
                        }
                    }
                }                
            }
        }
        bool isPlaying;
        /// <summary>
        /// True only between completed playback (or a stop) and the next request.
        /// </summary>
        public bool IsReadyAndNotPlaying { get { return this.IsReady && !this.IsPlaying; } }
        public bool IsRunningSpeechRoutine { get; private set; }
        public SpeechTransmission CurrentSpeechRequest { get; private set; }
        private SpeechEnginePremium enginePremium = new SpeechEnginePremium();
        private SpeechEngineBasic engineBasic = new SpeechEngineBasic();
        private SpeechEngineLocal engineLocal = new SpeechEngineLocal();
        public bool isControllerVoiceLocal
        {
            get{return controllerVoiceQuality.speechVoiceQuality == SpeechVoiceQuality.Local;}
        }
        /// <summary>
        /// Counts only characters sent by Premium requests, after formatting and lowercasing;
        /// characterCount is reset in Start.
        /// </summary>
        int characterCount = 0;
        int aiCharacterCount = 0;

        #region Public Methods

        /// <summary>
        /// Request speech audio be generated. Signal will pass through to the selected speech engine.
        /// Result will be saved to the generated speech path unless the request specifies an output path.
        /// </summary>
        /// <param name="speechRequest">SpeechTransmission, defines text to process as speech audio</param>
        public void InvokeSpeechAudio(SpeechTransmission speechRequest)
        {
            // With voices disabled, the request is logged only if it asks for a transcription.
            // doNotGenerateSpeech, by contrast, always logs.
            if (!voicesEnabledSetting.Value)
            {
                if(speechRequest.postAsTranscription) 
                {
                    LogCommunication(speechRequest);
                }
                return;
            }

            if (speechRequest.doNotGenerateSpeech)
            {
                LogCommunication(speechRequest);
                return;
            }

            // A request with an output path only writes the file; without one, the file goes to
            // the default path and is played.
            bool playSpeech = string.IsNullOrEmpty(speechRequest.outputFileToPath);

            // Stops the previous routine mid-flight and clears its playback and loading flags, so
            // its audio cannot overlap the new request.
            if (IsRunningSpeechRoutine && activeSpeechRoutine != null)
            {
                StopCoroutine(activeSpeechRoutine);
                playbackSource.Stop();
                IsPlaying = false;
                isLoading = false;

                if(!isProxy) { awaitingSpeech.SetValue(false); }                
                myFileLocked = false;
            }

            activeSpeechRoutine = StartCoroutine(InvokeSpeechAudioAsync(speechRequest, playSpeech, speechRequest.outputFileToPath));
        }

        /// <summary>
        /// Called from SpeechGenerator when speech is requested via SpeechTransmission.
        /// Generates Speech File utilizing the configured voice quality.
        /// Plays AudioSource.clip, when no path override has been specified.
        /// </summary>
        /// <param name="speechRequest">Request phrase and details for Speech Generator to process</param>
        /// <param name="playSpeech">Playback audio clip on file creation</param>
        /// <param name="overrideAudioPath">Where to generate audio file</param>
        /// <returns></returns>
        public IEnumerator InvokeSpeechAudioAsync(SpeechTransmission speechRequest, bool playSpeech = true, string overrideAudioPath = "")
        {
            #region Pre-Speech Tasks
            // These flags are public state other systems poll, so they are set before the first
            // yield.
            this.IsRunningSpeechRoutine = true;
            this.CurrentSpeechRequest = speechRequest;
            this.IsReady = false;
            this.IsPlaying = false;
            string audioPath = string.IsNullOrEmpty(overrideAudioPath) ? Constants.generatedSpeechPath : overrideAudioPath;
            #endregion

            #region Generate Speech File (Async)

            // Yielding the nested iterator runs it inside this coroutine, so stopping
            // activeSpeechRoutine also stops generation.
            yield return GenerateSpeechFileAsync(speechRequest, playSpeech, audioPath);

            #endregion

            #region Post-Speech Tasks
            // Runs after every exit of the inner routine, including its early yield breaks.
            this.CurrentSpeechRequest = null;
            this.IsRunningSpeechRoutine = false;
            #endregion
        }

        IEnumerator GenerateSpeechFileAsync(SpeechTransmission speechRequest, bool playFileOnCreation, string audioPath)
        {
            // Returns before currentTransmission or any flag is touched.
            if(string.IsNullOrEmpty(speechRequest.textSpeakPhrase.speak)) 
            {
                yield break;
            }

            currentTransmission = speechRequest;

            // transfer request variables
            string inputSpeech = speechRequest.textSpeakPhrase.speak;
            ControllerCharacter character = speechRequest.character;
            bool isPlayerRequest = speechRequest.transmissionType == SpeechTransmission.TransmissionType.Player;

            float speedBoost = speechRequest.speedBoost;
            speechPlayingIsPlayer.SetValue(isPlayerRequest);

            speechTargetIsPlayer.SetValue(speechRequest.isSpeakingToPlayer);

            // Everything that is not ATC, Player requests included, is published as Traffic.
            if (speechRequest.transmissionType == SpeechTransmission.TransmissionType.ATC)
            {
                transmittionTarget.SetValue(TransmissionValue.TransmissionType.Atc);
            }
            else
            {
                transmittionTarget.SetValue(TransmissionValue.TransmissionType.Traffic);
            }

            // Index 0 means no static at all.
            if (speechRequest.staticIntensityIndex == 0) 
            {
                staticSource.volume = 0f;
            }
            else
            {
                var pcdiD = playerData.PlayerWorldCoord;
                var oppd = speechRequest.worldCoord;

                if (radioDegredationSetting.Value)
                {
                    // Static grows with distance and caps at the radio range. For example, 5 miles
                    // with a range of 20 gives min(5,20)/20 = 0.25, and 30 miles gives 20/20 = 1.
                    float radioStrength = Mathf.Clamp01(Mathf.Min(TransformUtilities.WorldCoordDistanceMilesFloat(pcdiD, oppd), speechRequest.radioStrengthMiles) / speechRequest.radioStrengthMiles);
                    staticSource.volume = radioStrength;
                }
                else
                {
                    staticSource.volume = 0f;
                }

                // The clip is assigned even when degradation is off and the volume is 0, so a
                // later change of the setting only needs the volume.
                staticSource.clip = staticClips[speechRequest.staticIntensityIndex];
            }

            // Uses the inspector volume captured in Start as the full tone level.
            toneSource.volume = speechRequest.useAudioTone ? toneMaxVolume : 0f;

            // check for quality setting, downgrade premium if not available
            SpeechVoiceQuality useQuality = (speechRequest.transmissionType == SpeechTransmission.TransmissionType.Traffic) 
                ? trafficVoiceQuality.speechVoiceQuality : controllerVoiceQuality.speechVoiceQuality;
            // When the session has no time left, Premium and Basic both become Basic, Local stays
            // Local, and Off is left alone.
            if (useQuality != SpeechVoiceQuality.Off && sessionAsset.HasNoTimeRemaining)
            {
                useQuality = (useQuality == SpeechVoiceQuality.Local) ? SpeechVoiceQuality.Local : SpeechVoiceQuality.Basic;
            }

            #region Format Speech Phrase
            // word conversions
            inputSpeech = WordConverter.ConvertAirframeNamesToSpoken(inputSpeech, commonData);
            // Each conversion feeds the next, and lowercasing comes last so that the earlier steps
            // still see the original casing.
            inputSpeech = WordConverter.ConvertAirframeTypeToSpoken(inputSpeech);
            inputSpeech = WordConverter.ConvertNumericsToWords(inputSpeech, speechRequest.speaksTree);
            inputSpeech = WordConverter.ConvertFullStringNouns(inputSpeech, commonData);
            inputSpeech = WordConverter.RemovePunctuationAnomalies(inputSpeech, useQuality == SpeechVoiceQuality.Local);
            inputSpeech = WordConverter.RemoveNameAnomalies(inputSpeech);
            inputSpeech = WordConverter.ConvertAbbreviationsToPhonetic(inputSpeech);
            inputSpeech = inputSpeech.ToLower();
            #endregion

            // validate character
            if (useQuality == SpeechVoiceQuality.Premium && !character.HasPremium)
            {
                // voice character not available in premium
                useQuality = SpeechVoiceQuality.Basic;
            }

            // set speech quality
            SpeechEngine speechEngine = null;
            switch (useQuality)
            {
                // Off still runs a one-second IsPlaying cycle, so speechPlaying listeners see a
                // transmission. The setter sees Off and starts no sounds.
                case SpeechVoiceQuality.Off:
                    if (speechRequest.postAsTranscription)
                    {
                        LogCommunication(speechRequest);
                    }
                    IsPlaying = true;
                    IsReady = false;
                    yield return new WaitForSeconds(1.0f);
                    IsPlaying = false;
                    IsReady = true;
                    currentTransmission = null;
                    yield break;
                case SpeechVoiceQuality.Premium:
                    speechEngine = enginePremium;
                    break;
                case SpeechVoiceQuality.Basic:
                    if (!edgeInitialized)
                    {
                        InitializeSpeechEngineBasic();
                    }
                    speechEngine = engineBasic;
                    break;
                case SpeechVoiceQuality.Local:
                default:
                    if (!localInitialized)
                    {
                        InitializeSpeechEngineLocal();
                    }
                    speechEngine = engineLocal;
                    // The local engine writes WAV, so the extension changes here; the loader below
                    // uses AudioType.WAV to match.
                    audioPath = audioPath.Replace(".mp3", ".wav");
                    break;
            }

            // wait for speech engine to create voice
            if (!isProxy) { awaitingSpeech.SetValue(true); }

            // The voice is selected before conversion. The engine reports failure through
            // speechError and manages lockSpeechFile itself.
            speechEngine.SelectVoice(character, commonData);
            myFileLocked = true;
            yield return speechEngine.ConvertTextToSpeechAsync(inputSpeech, audioPath, onDisplayError, speechError, lockSpeechFile, speedBoost, speechRequest.characterLocalIndex);

            // On failure myFileLocked stays true, which lets StopSpeechAudio release the shared
            // lock.
            if (!speechError.Value)
            {
                myFileLocked = false;
            }

            // Transcription is logged whether or not generation failed.
            if (speechRequest.postAsTranscription) { LogCommunication(speechRequest); }

            // exit coroutine on speech error from service
            if (speechError.Value)
            {
                // clear lock and exit coroutine
                lockSpeechFile.SetValue(false);
                // Unlike the other writes, this one runs on proxies as well.
                awaitingSpeech.SetValue(false);
                currentTransmission = null;
                yield break;
            }

            // The audio type must match the file format written above, MPEG for the remote engines
            // and WAV for Local.
            yield return StartCoroutine(
                LoadAudioClipCoroutine(
                    audioPath,
                    useQuality == SpeechVoiceQuality.Local ? AudioType.WAV : AudioType.MPEG
                )
            );

            if(!isProxy) { awaitingSpeech.SetValue(false); }

            // set snapshot
            if (isPlayerRequest) { onSetHeadsetSnapshot.Invoke(); }
            else if (!isProxy)  { onSetSnapshotIndex.Invoke(speechRequest.snapshotIndex); }

            if (isPlayerRequest)
            {
                EventLogger.Log($"[VoiceName] Key: {character.name}, Snapshot: {speechRequest.snapshotIndex}", false);
            }

            // play file (optionally)
            if (playFileOnCreation)
            {
                // Waits for the clip to load, then plays it to the end.
                yield return PlayAudioClip();
            }
            
            // Reset after playback, or right after loading when the clip was only written.
            speechPlayingIsPlayer.SetValue(false);
            speechTargetIsPlayer.SetValue(false);

            // only non-local
            if (useQuality == SpeechVoiceQuality.Basic ||
                useQuality == SpeechVoiceQuality.Local)
            {
                // Only Premium requests reach the counters below.
                yield break;
            }

            // increment character counter
            if (isPlayerRequest)
            {
                // Counts the formatted text; for example, "climb to three thousand" adds 23.
                characterCount += inputSpeech.Length;
                EventLogger.Log($"Total characters sent to Service: {characterCount}", false);
            }
            else
            {
                aiCharacterCount += inputSpeech.Length;
                EventLogger.Log($"Total AI characters sent to Service: {aiCharacterCount}", false);
            }
            // The shared counter keeps adding across instances and requests.
            characterCounter.SetValue(characterCounter.Value + inputSpeech.Length);

            currentTransmission = null;
        }

        /// <summary>
        /// Stops voice audio playback in current running coroutine.
        /// </summary>
        public void StopSpeechAudio()
        {
            stopRequested = true;

            // A proxy that held the file lock, or any instance after an error, releases the shared
            // lock so that other generators can proceed.
            if ((isProxy && myFileLocked) || speechError.Value)
            {
                commonData.LockSpeechFile.SetValue(false);
            }

            // Stops every coroutine on this component, including generation, loading, playback and
            // the test loop.
            StopAllCoroutines();

            activeSpeechRoutine = null;

            playbackSource.Stop();

            // Runs while currentTransmission is still set, so the setter can find and stop the
            // speaking aircraft's background source before the transmission is cleared below.
            IsPlaying = false;
            IsReady = true;
            isLoading = false;
            myFileLocked = false;

            if(!isProxy) { awaitingSpeech.SetValue(false); }            

            speechPlayingIsPlayer.SetValue(false);
            speechTargetIsPlayer.SetValue(false);

            IsRunningSpeechRoutine = false;
            CurrentSpeechRequest = null;
            currentTransmission = null;

            stopRequested = false;
        }

        #endregion

        #region Private Methods

        private void LogCommunication(SpeechTransmission speechRequest)
        {
            // The transmission counts as the player's only when both aircraft are non-null and are
            // the same aircraft.
            bool isPlayer = speechRequest.targetAircraft != null &&
                        commonData.PlayerData.playerAircraft != null &&
                        commonData.PlayerData.playerAircraft == speechRequest.targetAircraft;

            onLogCommunication.Invoke(speechRequest.textSpeakPhrase.text, speechRequest.logType, isPlayer);
        }

        IEnumerator PlayAudioClip()
        {
            // Setting false first makes the later true start static, tone and chatter, because a
            // true while they are already playing would stop them.
            IsPlaying = false;

            // wait for clip loading
            while (isLoading){yield return null;}

            IsPlaying = true;

            sfx_clickStart.Play();
            playbackSource.Play();

            // Polls each frame; the loop also ends if playbackSource is stopped from outside.
            while (playbackSource.isPlaying){yield return null;}
            sfx_clickEnd.Play();

            IsPlaying = false;
            IsReady = true;
        }

        /// <summary>
        /// Coroutine: Load audio file from directory path to current audio source.
        /// </summary>
        /// <param name="audioPath">Path to audio file.</param>
        /// <param name="fType">File compression type, *must* be same as subject file.</param>
        /// <returns></returns>
        IEnumerator LoadAudioClipCoroutine(string audioPath, AudioType fType)

        {
            // PlayAudioClip waits on this flag, so every exit below clears it.
            isLoading = true;            
            // The using block disposes the request on every exit, including the yield breaks.
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(audioPath, fType))
            {
                yield return www.SendWebRequest();

                if (stopRequested)
                {
                    isLoading = false;
                    yield break;
                }

                // On failure playbackSource keeps its previous clip, and speechError is raised.
                if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    EventLogger.LogError("[SpeechGenerator] LoadAudioClip failed: " + www.error);
                    speechError.SetValue(true);
                    onDisplayError.Invoke("An error occurred contacting the speech service. BeyondATC may not work as expected.", false, false);
                    isLoading = false;
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(www);

                // wait with a timeout to avoid spinning forever when the clip never becomes ready
                float loadStart = Time.time;
                // Waits at most 5 seconds, measured with Time.time, before raising speechError.
                while (clip.loadState == AudioDataLoadState.Loading)
                {
                    // If a stop was requested while we're waiting, exit immediately so callers
                    // (such as forward/back navigation) don't busy-wait.
                    if (stopRequested)
                    {
                        isLoading = false;
                        yield break;
                    }

                    if (Time.time - loadStart > 5f)
                    {
                        EventLogger.LogError("[SpeechGenerator] AudioClip load timeout");
                        speechError.SetValue(true);
                        isLoading = false;
                        yield break;
                    }
                    yield return null;
                }

                if (clip != null)
                {
                    // Only a loaded clip replaces the current one.
                    playbackSource.clip = clip;
                }

                isLoading = false;
            }
        }

        /// <summary>
        /// Initialize the basic speech engine with the playback source.
        /// </summary>
        void InitializeSpeechEngineBasic()
        {
            // Basic output is tied to playbackSource; the static flag marks it done for all
            // instances.
            engineBasic.InitializeBasicTTS(playbackSource);            
            edgeInitialized = true;
        }

        void InitializeSpeechEngineLocal()
        {
            engineLocal.InitializeSpeechEngineLocal(playbackSource);
            localInitialized = true;
        }

        #endregion

        #region Monobehavior Methods

        private void Update()
        {
            #region VOLUME CONTROLS
            if (!commonData.CockpitRadioControls.Value)
            {
                // With cockpit radio controls disabled, the channel sits at a fixed 1 dB
                // regardless of the radio knobs.
                comm1Group.audioMixer.SetFloat("Comm1_Volume", 1f);
                return;
            }

            if (!playerData.comm1On)
            {
                // A switched-off radio is held at the bottom of the range, -50 dB.
                comm1Group.audioMixer.SetFloat("Comm1_Volume", -50f);
                return;
            }

            float v01 = Mathf.Clamp01(playerData.comm1Vol);              // throttle 0..1

            // apply your evaluation curve to that normalized value
            float biasedOutput = commonData.RadioVolumeBias.Evaluate(v01); // curve input assumed 0..1

            // after evaluating, map the curve output (0..1) into your audio dB range
            float mixerDb = Mathf.Lerp(-50f, 1f, biasedOutput);

            // apply to mixer
            comm1Group.audioMixer.SetFloat("Comm1_Volume", mixerDb);
            #endregion
        }

        void OnEnable()
        {
            // Proxies are never subscribed, so only direct calls drive them.
            if(isProxy) { return; }

            onGenerateSpeechRequest.OnEvent += InvokeSpeechAudio;
            onStopAllSpeechAndReset.OnEvent += StopSpeechAudio;
        }
        void OnDisable()
        {
            if (isProxy) { return; }

            onGenerateSpeechRequest.OnEvent -= InvokeSpeechAudio;
            onStopAllSpeechAndReset.OnEvent -= StopSpeechAudio;
        }

        void Start()
        {
            // Both engines are initialized up front, so the lazy checks later normally find them
            // ready.
            InitializeSpeechEngineBasic();
            InitializeSpeechEngineLocal();
            characterCount = 0;
            // Must run before any request, because GenerateSpeechFileAsync overwrites
            // toneSource.volume.
            toneMaxVolume = toneSource.volume;
        }

        void OnDestroy()
        {
            if(isProxy) { return; }

            // In builds the file is left in place; only in the editor is it deleted.
            if (!Application.isEditor)
            {
                return;
            }

            // Deletes only the default output path, not files written to request-specific paths.
            File.Delete(Constants.generatedSpeechPath);
        }

        #endregion

        #region Inpsector / tests

        [Multiline(3), SerializeField] string testString;
        [SerializeField] ControllerCharacter character;
        /// <summary>
        /// Chooses the static clip for tests; it must stay below the size of staticClips.
        /// </summary>
        [Range(0, 6), SerializeField] int staticIndex;
        [Range(0, 4), SerializeField] int snapshotIndex;
        [SerializeField] bool useAudioTone;
        [SerializeField] List<ControllerCharacter> testCharacters = new List<ControllerCharacter>();
        [SerializeField] SpeechTransmission.TransmissionType transmissionType;
        [SerializeField] WorldCoordinate worldCoord;
        [SerializeField] float radioStrengthMiles;

        /// <summary>
        /// Moves the test coordinate onto the player, so test static plays at zero distance.
        /// </summary>
        private void CopyPlayerWorldCoord()
        {
            worldCoord = playerData.PlayerWorldCoord;
        }

        private void TestAudio()
        {
            // Positional arguments follow the SpeechTransmission constructor order;
            // outputFileToPath is empty, so the test audio is played.
            SpeechTransmission transmission = new SpeechTransmission(
                new TextSpeakPhrase(testString),
                transmissionType,
                character,
                0,
                UI.TransmissionLogType.Player,
                snapshotIndex,
                worldCoord,
                radioStrengthMiles,
                true, null, false, true, "", 0, false, 0, false, 0f);
            // Assigned after construction to override whatever the constructor set.
            transmission.staticIntensityIndex = staticIndex;
            transmission.useAudioTone = useAudioTone;

            InvokeSpeechAudio(transmission);
        }

        void TestAllAudios()
        {
            StartCoroutine(TestAllAudiosAsync());
        }

        IEnumerator TestAllAudiosAsync()
        {
            // Each request is issued 2 seconds after the previous one, and InvokeSpeechAudio
            // cancels any request still generating or playing.
            for (int i = 0 ; i < testCharacters.Count; i++)
            {
                TextSpeakPhrase textPhrase = new TextSpeakPhrase(testString);

                var character = testCharacters[i];

                // Only characters with HasBasic are tested; each uses the low end of its local
                // voice index range.
                if (character.HasBasic)
                {
                    SpeechTransmission tran = new SpeechTransmission(
                        textPhrase,
                        transmissionType,
                        character,
                        character.LocalVoiceIndexMinMax.x,
                        UI.TransmissionLogType.Player,
                        snapshotIndex,
                        worldCoord,
                        radioStrengthMiles,
                        true, null, false, true, "", 0, false, 0, false, 0f);

                    tran.staticIntensityIndex = staticIndex;
                    tran.useAudioTone = useAudioTone;
                    InvokeSpeechAudio(tran);

                    yield return new WaitForSeconds(2f);
                }                
            }
        }


        #endregion
    }

    /// <summary>
    /// A set of interchangeable sources from which one is played at a time or handed out at random.
    /// </summary>
    [Serializable]
    public class AudioBucket
    {
        [SerializeField] List<AudioSource> sfxSources = new List<AudioSource>();

        AudioSource activeSource;
        public bool IsPlaying { get { return activeSource != null && activeSource.isPlaying; } }

        public void Play(int index)
        {
            // While the active source is still playing, the call is ignored, so a new index takes
            // effect only once the bucket is idle.
            if(activeSource != null) { if (activeSource.isPlaying) { return; } }            
            // The index must lie within sfxSources.
            activeSource = sfxSources[index];
            activeSource.Play();
        }

        public void Stop()
        {
            // Safe to call repeatedly; clearing activeSource lets the next Play pick a new index.
            if (activeSource == null) { return; }

            activeSource.Stop();
            activeSource = null;
        }

        public AudioSource ReturnRandomSource()
        {
            // The integer Random.Range excludes its upper bound, so every source can be chosen;
            // the list needs at least one entry.
            int index = UnityEngine.Random.Range(0, this.sfxSources.Count);
            return sfxSources[index];
        }
    }
}
