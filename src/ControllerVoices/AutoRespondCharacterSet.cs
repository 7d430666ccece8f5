/*
 * Holds auto-respond characters and exposes the one selected by a shared integer value asset. The
 * index is read on every access, so changing that value switches the current character at once,
 * and a value outside the list's range throws. Each entry bundles a character with its display and
 * promotion data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
[CreateAssetMenu(menuName = "TorriLio/Auto Respond Charatcter Set")]
public class AutoRespondCharacterSet : ScriptableObject
{
    [SerializeField]
    private IntValue autoRespondCharacterIndex;

    [field: SerializeField]
    public List<AutoRespondCharacter> AutoRespondCharacters { get; private set; } = new List<AutoRespondCharacter>();

    public ControllerCharacter CurrentAutoRespondCharacter
    {
        get
        {
            return AutoRespondCharacters[autoRespondCharacterIndex.Value].character;
        }
    }

	public AutoRespondCharacter CurrentAutoRespondCharacterData => AutoRespondCharacters[autoRespondCharacterIndex.Value];

	[Serializable]
    public class AutoRespondCharacter
    {
        public string displayTitle;
        public ControllerCharacter character;
        public Sprite promoImage;
        public AudioClip voiceSample;
        public string channelLink;
        public bool isYoutubeLink;

        /// <summary>
        /// True only when the promo image, the voice sample and the channel link are all set.
        /// </summary>
        public bool IsGuestVoice
        {
            get { return promoImage != null && voiceSample != null && !string.IsNullOrEmpty(channelLink); }
        }
    }
}
}
