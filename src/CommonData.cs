/*
 * A ScriptableObject asset that gathers references to data assets, runtime sets, shared BoolValue
 * flags and event channels, so a component needs only one serialized field to reach them all. Each
 * property is serialized through its backing field and has a private setter. Nothing in the class
 * assigns them, so their values come from the asset as serialized. Because the same asset is
 * shared, every holder sees the same instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared hub of the program's data assets, settings values and event channels.
/// </summary>
public class CommonData : ScriptableObject
{
    /// <summary>
    /// Read by the language model context builders for the player's position, heading and player
    /// aircraft. The player aircraft may be null, and those builders check for that case.
    /// </summary>
    [field: SerializeField] public PlayerData PlayerData { get; private set; }
    /// <summary>
    /// Supplies ReturnAirportByIcao, which turns ICAO codes into airport names. Unknown codes are
    /// kept as they are.
    /// </summary>
    [field: SerializeField] public AirportData AirportData { get; private set; }
    [field: SerializeField] public DebugData DebugData { get; private set; }
    [field: SerializeField] public AirportOps AirportOps { get; private set; }
    [field: SerializeField] public AirportParking AirportParking { get; private set; }
    [field: SerializeField] public AirportTransLevels AirportTransLevels { get; private set; }
    [field: SerializeField] public RunwayThresholdLengths RunwayThresholdLengths { get; private set; }
    [field: SerializeField] public AircraftTypes AircraftTypes { get; private set; }
    [field: SerializeField] public AircraftPerformance AircraftPerformance { get; private set; }
    [field: SerializeField] public AirlineCodes AirlineCodes { get; private set; }
    [field: SerializeField] public CustomUserDataAsset CustomUserDataAsset { get; private set; }
    [field: SerializeField] public PhoneticAlphabet PhoneticAlphabet { get; private set; }
    [field: SerializeField] public VersionMaster VersionMaster { get; private set; }
    [field: SerializeField] public TrafficLandingProfile LandingProfile { get; private set; }
    [field: SerializeField] public VectorInstructions.TargetHeadingParameters TargetHeadingParameters { get; private set; }
    [field: SerializeField] public VectorInstructions.AircraftVectorCalculatorParemeters VectorCalculatorParemeters { get; private set; }
    [field: SerializeField] public VectorInstructions.WindEstimatorParameters WindEstimatorParameters { get; private set; }
    /// <summary>
    /// The traffic that the language model context lists, with the player's own entry left out by
    /// the reader.
    /// </summary>
    [field: SerializeField] public ActiveAircraftRuntimeSet ActiveAircraftRuntimeSet { get; private set; }
    [field: SerializeField] public PlayerActionStack ActionStack { get; private set; }
    [field: SerializeField] public ControllerVoices.AutoRespondCharacterSet AutoRespondCharacterSet { get; private set; }
    [field: SerializeField] public ControllerVoices.AirlineCharacterMaster AirlineCharacterMaster { get; private set; }
    [field: SerializeField] public ControllerVoices.RegistrationPrefixVoiceMap RegistrationPrefixVoiceMap { get; private set; }
    /// <summary>
    /// The pool of personality prompts for the language model controller.
    /// </summary>
    [field: SerializeField] public BatcLLM.LLMControllerPersonalityPromptPool LLMControllerPersonalityPromptPool { get; private set; }

    [field: SerializeField] public SpeechState SpeechState { get; private set; }
    [field: SerializeField] public SpeechTranscription SpeechTranscription { get; private set; }
    [field: SerializeField] public AnimationCurve RadioVolumeBias { get; private set; }

    /// <summary>
    /// Shared flag assets: a value changed through one reference is seen by every other holder of
    /// the same asset.
    /// </summary>
    [field: SerializeField] public BoolValue ApplicationReady { get; private set; }
    [field: SerializeField] public BoolValue AutoRespond { get; private set; }
    [field: SerializeField] public BoolValue AutoTuneRadio { get; private set; }
    [field: SerializeField] public BoolValue CockpitRadioControls { get; private set; }
    [field: SerializeField] public BoolValue PushToTalkDown { get; private set; }
    [field: SerializeField] public BoolValue GsxDepartureSetting { get; private set; }
    [field: SerializeField] public BoolValue GlobalMetarUpdating { get; private set; }
    [field: SerializeField] public BoolValue IsBatcLLMEnabled { get; private set; }
    [field: SerializeField] public BoolValue UseComplexAccents { get; private set; }
    [field: SerializeField] public BoolValue LockRunwayRegeneration { get; private set; }
    [field: SerializeField] public BoolValue LockMetarRegeneration { get; private set; }
    [field: SerializeField] public BoolValue LockSpeechFile { get; private set; }
    [field: SerializeField] public BoolValue SpeechPlayingIsPlayer { get; private set; }
    [field: SerializeField] public BoolValue SpeechTargetIsPlayer { get; private set; }
    [field: SerializeField] public BoolValue TrafficLoadingComplete { get; private set; }
    [field: SerializeField] public BoolValue TrafficReadyForSpawning { get; private set; }

    /// <summary>
    /// Event channel assets that components raise and subscribe to without referencing each other
    /// directly.
    /// </summary>
    [field: SerializeField] public ErrorEvent OnDisplayError { get; private set; }
    [field: SerializeField] public StringEvent OnDisplayWarning { get; private set; }
    [field: SerializeField] public StringEvent OnTryTuneRadio { get; private set; }
    [field: SerializeField] public VoidEvent OnNewPlayerTaxiReadback { get; private set; }
    /// <summary>
    /// Channels that frequency management uses to find a centre by coordinate, or a controller by
    /// radio.
    /// </summary>
    [field: SerializeField] public FrequencyManagement.ReturnCenterByCoordEvent OnReturnCenterByCoord { get; private set; }
    [field: SerializeField] public FrequencyManagement.ReturnControllerByCommEvent OnFrequencyRequestByComm { get; private set; }

    // Vector path builder: (type, start, end, bearing, legA, legB, legC, flag, flag) -> waypoints.
    public Func<string, Vector3, Vector3, int, float, float, float, bool, bool, List<Waypoint>> OnReturnVectorPath;
}
