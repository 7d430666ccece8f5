/// <summary>
/// Premium speech models; each name is the model id the service expects.
/// </summary>
public enum ElevenLabsModel
{
    eleven_multilingual_v2,
    eleven_turbo_v2_5,
    eleven_flash_v2_5
}
