/*
 * Speech input stages, from None and Idle through awaiting speech or transcription to other
 * speakers.
 */
namespace Speech
{
    public enum SpeechInputState
    {
        None,
        Idle,
        AwaitingSpeech,
        AwaitingTranscription,
        WaitingCallback,
        RequestSubmitted,
        NonPlayerSpeaking
    }
}
