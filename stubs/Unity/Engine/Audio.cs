// Part of the stand-in for the Unity engine: audio sources, clips and mixers holding what is set on them (no sound is played).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }

    public enum AudioDataLoadState
    {
        Unloaded,
        Loading,
        Loaded,
        Failed
    }

    /// <summary>Holds samples; length follows the sample count and frequency.</summary>
    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        /// <summary>
        /// stream is ignored, and the clip always holds all its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>Plays for the clip's length on the loop's unscaled clock (until stopped when looping).</summary>
    public class AudioSource : Behaviour
    {
        private bool playing;
        private float startTime;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        /// <summary>
        /// No code here starts playback on awake, unlike Unity, which plays the clip when
        /// playOnAwake is set.
        /// </summary>
        public bool playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;

        public bool isPlaying => playing && clip && (loop || Played < clip.length);

        public float time
        {
            get => clip && clip.length > 0 ? Played % clip.length : 0f;
            set => startTime = Time.unscaledTime - value / Math.Max(Math.Abs(pitch), 1e-6f);
        }

        private float Played => (Time.unscaledTime - startTime) * Math.Abs(pitch);

        public void Play()
        {
            playing = true;
            startTime = Time.unscaledTime;
        }

        public void Stop() => playing = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        /// <summary>
        /// Accepts any name and always returns true, unlike Unity, which returns false for a
        /// parameter that is not exposed.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }
}
