/// <summary>
/// What the speech relay receives: the voice to use and the request it forwards.
/// </summary>
public class ElevenLabsSpeechContainer
{
    public string voiceKey;
    public ElevenLabsSpeechPayload payload;

    public ElevenLabsSpeechContainer(string voiceKey, ElevenLabsSpeechPayload payload)
    {
        this.voiceKey = voiceKey;
        this.payload = payload;
    }
}
