/*
 * Echoes speech requests to the console, then reports the audio file and clip length the speech
 * generator produced for each one. A request arrives either through the subscribed request event
 * or, when no event is set, by polling the generator's current request each frame. Update then
 * reads the generator's private playback source by reflection and waits for a new clip while a
 * request is pending. It prints one audio line per request and clears the pending request, so
 * later clip changes print nothing until another request comes in.
 */
using System;
using System.IO;
using SpeechEngine;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Prints each spoken phrase, and the audio file the speech generator made of it with the clip's length.
    /// A proxy generator (the ATIS reader's), which takes no requests by event, is watched for what it reads.
    /// </summary>
    public class SpeechConsole : MonoBehaviour
    {
        [SerializeField] SpeechTransmissionEvent onGenerateSpeechRequest;
        [SerializeField] SpeechGenerator generator;
        [SerializeField] VoiceQualityValue controllerQuality;
        [SerializeField] VoiceQualityValue trafficQuality;
        [SerializeField] string label;
        AudioSource playbackSource;
        AudioClip lastClip;
        SpeechTransmission pending;

        public SpeechTransmission LastRequest { get; private set; }
        public string LastAudioPath { get; private set; }
        public float LastAudioSeconds { get; private set; }

        /// <summary>
        /// Call this before the component is enabled, because OnEnable subscribes only to the event
        /// stored here; with a null event, requests are found by polling instead.
        /// </summary>
        public void Watch(SpeechTransmissionEvent requests, SpeechGenerator generator, VoiceQualityValue controllerQuality, VoiceQualityValue trafficQuality, string label)
        {
            onGenerateSpeechRequest = requests;
            this.generator = generator;
            this.controllerQuality = controllerQuality;
            this.trafficQuality = trafficQuality;
            this.label = label;
        }

        void Print(SpeechTransmission request)
        {
            // Storing the request as pending arms Update to report the next new clip, and clearing
            // the last path and seconds keeps values from the previous request from showing.
            pending = LastRequest = request;
            LastAudioPath = null;
            LastAudioSeconds = 0f;
            Console.WriteLine($"{label ?? request.transmissionType.ToString()}: {request.textSpeakPhrase.text}" + (request.character ? $"  [voice: {request.character.name}]" : ""));
        }

        void Update()
        {
            // With no event to listen to, a request counts as new only when it differs from the
            // last one printed, so each request is printed once.
            if (onGenerateSpeechRequest == null && generator.CurrentSpeechRequest != null && generator.CurrentSpeechRequest != LastRequest)
                Print(generator.CurrentSpeechRequest);
            // The field is looked up once and kept; later frames reuse it.
            playbackSource ??= (AudioSource)typeof(SpeechGenerator).GetField("playbackSource", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(generator);
            // A clip counts only when it differs from the last reported one, so a clip still
            // loaded from an earlier request is not reported again.
            if (pending == null || playbackSource.clip == lastClip || playbackSource.clip == null)
                return;
            lastClip = playbackSource.clip;
            VoiceQualityValue quality = pending.transmissionType == SpeechTransmission.TransmissionType.Traffic ? trafficQuality : controllerQuality;
            string path = string.IsNullOrEmpty(pending.outputFileToPath) ? Constants.generatedSpeechPath : pending.outputFileToPath;
            // For Local voice quality, the reported path has ".mp3" replaced by ".wav".
            LastAudioPath = quality.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Local ? path.Replace(".mp3", ".wav") : path;
            LastAudioSeconds = lastClip.length;
            pending = null;
            Console.WriteLine($"  audio: {LastAudioPath} ({LastAudioSeconds:0.00} s, {new FileInfo(LastAudioPath).Length} bytes)");
        }

        void OnEnable()
        {
            if (onGenerateSpeechRequest != null) onGenerateSpeechRequest.OnEvent += Print;
        }

        void OnDisable()
        {
            if (onGenerateSpeechRequest != null) onGenerateSpeechRequest.OnEvent -= Print;
        }
    }
}
