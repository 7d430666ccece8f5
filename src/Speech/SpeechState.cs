/*
 * Shared asset holding the current speech input stage. It starts Idle, and every SetState call
 * raises OnSpeechStateChange, even when the stage has not changed.
 */
using Speech;
using UnityEngine;

[CreateAssetMenu(menuName = "Data/Speech State")]
public class SpeechState : ScriptableObject
{
    public delegate void SpeechStateChangeHandler(SpeechInputState state);
    public event SpeechStateChangeHandler OnSpeechStateChange;

    public SpeechInputState State { get; private set; } = SpeechInputState.Idle;

    public void SetState(SpeechInputState state)
    {
        State = state;
        OnSpeechStateChange?.Invoke(state);
    }
}
