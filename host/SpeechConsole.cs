using System;
using System.IO;
using SpeechEngine;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Prints each spoken phrase, and the audio file the speech generator made of it with the clip's length.
    /// </summary>
    public class SpeechConsole : MonoBehaviour
    {
        SpeechTransmissionEvent onGenerateSpeechRequest;
        AudioSource playbackSource;
        AudioClip lastClip;
        VoiceQualityValue controllerQuality;
        VoiceQualityValue trafficQuality;
        SpeechTransmission pending;

        public SpeechTransmission LastRequest { get; private set; }
        public string LastAudioPath { get; private set; }
        public float LastAudioSeconds { get; private set; }

        public void Watch(SpeechTransmissionEvent requests, SpeechGenerator generator, VoiceQualityValue controllerQuality, VoiceQualityValue trafficQuality)
        {
            onGenerateSpeechRequest = requests;
            playbackSource = (AudioSource)typeof(SpeechGenerator).GetField("playbackSource", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(generator);
            this.controllerQuality = controllerQuality;
            this.trafficQuality = trafficQuality;
        }

        void Print(SpeechTransmission request)
        {
            pending = LastRequest = request;
            LastAudioPath = null;
            LastAudioSeconds = 0f;
            Console.WriteLine($"{request.transmissionType}: {request.textSpeakPhrase.text}" + (request.character ? $"  [voice: {request.character.name}]" : ""));
        }

        void Update()
        {
            if (pending == null || playbackSource.clip == lastClip || playbackSource.clip == null)
                return;
            lastClip = playbackSource.clip;
            VoiceQualityValue quality = pending.transmissionType == SpeechTransmission.TransmissionType.Traffic ? trafficQuality : controllerQuality;
            string path = string.IsNullOrEmpty(pending.outputFileToPath) ? Constants.generatedSpeechPath : pending.outputFileToPath;
            LastAudioPath = quality.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Local ? path.Replace(".mp3", ".wav") : path;
            LastAudioSeconds = lastClip.length;
            pending = null;
            Console.WriteLine($"  audio: {LastAudioPath} ({LastAudioSeconds:0.00} s, {new FileInfo(LastAudioPath).Length} bytes)");
        }

        void OnEnable()
        {
            onGenerateSpeechRequest.OnEvent += Print;
        }

        void OnDisable()
        {
            onGenerateSpeechRequest.OnEvent -= Print;
        }
    }
}
