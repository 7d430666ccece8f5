/*
 * Holds shared constants: a unit conversion, fixed status texts, the approach preference order and
 * the paths of data files. The paths are properties, built again on every read. Bundled tables and
 * the navigation database sit under Unity's streaming-assets folder. The generated speech file
 * goes to the writable persistent-data folder.
 */
using System.IO;
using UnityEngine;

public static class Constants
{
    /// <summary>
    /// Meters in one nautical mile, so 2.5 NM times this gives 4630 m.
    /// </summary>
    public const float NmToMeters = 1852f;

    public const string nothingTuned = "Nothing Tuned";
    public const string radio1Off = "COM1 Off";
    public const string radio2Off = "COM2 Off";

    // Approach types in order of preference.
    public static readonly string[] ApproachOrder = { "ILS", "GLS", "RNP", "RNAV", "LOC", "VOR", "NDB" };

    public static string rawAirportParkingPath => Path.Combine(Application.streamingAssetsPath, "AirportParking.json");
    public static string rawAirportsTransAltsPath => Path.Combine(Application.streamingAssetsPath, "AirportTransAlts.json");
    public static string rawRunwayThresholdLengthsPath => Path.Combine(Application.streamingAssetsPath, "RunwayThresholdLengths.json");
    public static string pronunciationTablePath => Path.Combine(Application.streamingAssetsPath, "PronunciationTable.csv");
    public static string topAltsTablePath => Path.Combine(Application.streamingAssetsPath, "TopAltitudes.csv");
    public static string navDatabasePath => Path.Combine(Application.streamingAssetsPath, "NavData.sqlite");
    public static string generatedSpeechPath => Path.Combine(Application.persistentDataPath, "GeneratedSpeech.mp3");
}
