using System;

namespace AICommunicationSystem
{
    /// <summary>
    /// How a controller's radio sounds: static level and transmission tone.
    /// </summary>
    [Serializable]
    public class RadioCommunicationProperties
    {
        public int staticIntensityIndex;
        public bool useAudioTone;

        public void InitializeRandom()
        {
            staticIntensityIndex = UnityEngine.Random.Range(0, 3);
            useAudioTone = UnityEngine.Random.Range(0, 2) == 0;
        }
    }
}
