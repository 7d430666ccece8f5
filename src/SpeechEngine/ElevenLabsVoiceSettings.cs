/// <summary>
/// Voice settings for an ElevenLabs speech request; the constructor copies each camelCase argument
/// into its snake_case field unchanged.
/// </summary>
public class ElevenLabsVoiceSettings
{
    public float stability;
    public float similarity_boost;
    public float style;
    public float speed;

    public ElevenLabsVoiceSettings(float stability, float similarityBoost, float style, float speed)
    {
        this.stability = stability;
        similarity_boost = similarityBoost;
        this.style = style;
        this.speed = speed;
    }
}
