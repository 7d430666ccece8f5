/// <summary>
/// Request body for ElevenLabs speech: text, model name taken from the enum via ToString, and voice
/// settings.
/// </summary>
public class ElevenLabsSpeechPayload
{
    public string text;
    public string model_id;
    public ElevenLabsVoiceSettings voice_settings;

    public ElevenLabsSpeechPayload(string text, ElevenLabsVoiceSettings voiceSettings, ElevenLabsModel model)
    {
        this.text = text;
        voice_settings = voiceSettings;
        model_id = model.ToString();
    }
}
