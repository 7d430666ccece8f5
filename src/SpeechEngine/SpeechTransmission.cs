/*
 * Holds every setting of one spoken radio transmission as public fields, filled once by a single
 * constructor. Callers such as the ATIS reader build one per utterance and pass it to the speech
 * generator or raise it through a SpeechTransmissionEvent. No field is validated or defaulted
 * here, so null text, a null character or an empty path pass straight through to whatever consumes
 * them.
 */
using ControllerVoices;

/// <summary>
/// One request to the speech generator: what to say, who says it and how it sounds on the radio.
/// </summary>
public class SpeechTransmission
{
    /// <summary>
    /// Kind of speaker on the radio; the ATIS reader always sends ATC together with the ATC log
    /// type.
    /// </summary>
    public enum TransmissionType
    {
        ATC,
        Traffic,
        Player
    }

    public TextSpeakPhrase textSpeakPhrase;
    public TransmissionType transmissionType;
    public ControllerCharacter character;
    /// <summary>
    /// Picks one of the character's voices; the ATIS reader draws it from the character's
    /// LocalVoiceIndexMinMax range.
    /// </summary>
    public int characterLocalIndex;
    public UI.TransmissionLogType logType;
    public int snapshotIndex;
    public WorldCoordinate worldCoord;
    public float radioStrengthMiles;
    public bool postAsTranscription;
    public Aircraft targetAircraft;
    public bool doNotGenerateSpeech;
    public bool isSpeakingToPlayer;
    public string outputFileToPath;
    public int staticIntensityIndex;
    public bool useAudioTone;
    public int backgroundChatterIndex;
    public bool speaksTree;
    public float speedBoost;

    /// <summary>
    /// All eighteen arguments are positional and many share a type (five bools, four ints, two
    /// floats), so a swapped pair still compiles; keep call sites in exactly this order.
    /// </summary>
    public SpeechTransmission(TextSpeakPhrase textSpeakPhrase, TransmissionType transmissionType, ControllerCharacter character,
        int characterLocalIndex, UI.TransmissionLogType logType, int snapshotIndex, WorldCoordinate worldCoord, float radioStrengthMiles,
        bool postAsTranscription, Aircraft targetAircraft, bool doNotGenerateSpeech, bool isSpeakingToPlayer, string outputFileToPath,
        int staticIntensityIndex, bool useAudioTone, int backgroundChatterIndex, bool speaksTree, float speedBoost)
    {
        this.textSpeakPhrase = textSpeakPhrase;
        this.transmissionType = transmissionType;
        this.character = character;
        this.characterLocalIndex = characterLocalIndex;
        this.logType = logType;
        this.snapshotIndex = snapshotIndex;
        this.worldCoord = worldCoord;
        this.radioStrengthMiles = radioStrengthMiles;
        this.postAsTranscription = postAsTranscription;
        this.targetAircraft = targetAircraft;
        this.doNotGenerateSpeech = doNotGenerateSpeech;
        this.isSpeakingToPlayer = isSpeakingToPlayer;
        this.outputFileToPath = outputFileToPath;
        this.staticIntensityIndex = staticIntensityIndex;
        this.useAudioTone = useAudioTone;
        this.backgroundChatterIndex = backgroundChatterIndex;
        this.speaksTree = speaksTree;
        this.speedBoost = speedBoost;
    }
}
