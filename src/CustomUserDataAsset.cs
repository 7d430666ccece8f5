/*
 * Loads pronunciation data and procedure top altitudes from two CSV files whenever the asset wakes
 * or is edited, then answers lookups that turn procedure IDs, waypoint IDs and nouns into spoken
 * text. LoadAllUserData fills the dictionaries that every lookup reads. Procedures and waypoints
 * are kept as lists per ID because one ID can occur at several airports or places, nouns map one
 * to one, and top altitudes are grouped per airport. Pronunciation fields pass through Decrypt,
 * but the top-altitude file is read as plain text. ConvertFullStringNouns relies on the regex
 * pattern built from the noun keys at the end of loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Serialization;


[CreateAssetMenu(menuName = "BeyondATC/Data/Custom User Data Asset")]
public class CustomUserDataAsset : ScriptableObject
{
    /// <summary>
    /// Keyed by lower-cased procedure ID; each list holds one entry per airport row using that ID,
    /// in file order.
    /// </summary>
    [SerializeField]
    Dictionary<string, List<ProcedureData>> procedurePronunciationTable = new();

    /// <summary>
    /// Maps a lower-cased noun to its lower-cased spoken form; only the first row for a noun is
    /// kept.
    /// </summary>
    [SerializeField]
    Dictionary<string, string> nounPronunciationTable = new();

    [SerializeField]
    Dictionary<string, string> airlinePronunciationTable = new();

    /// <summary>
    /// Keyed by the airport field exactly as written in the top-altitude file, with no change of
    /// case.
    /// </summary>
    [SerializeField]
    Dictionary<string, TopAltitude> topAltitudeTable = new();

    /// <summary>
    /// Keyed by lower-cased waypoint ID; several entries share an ID when the same identifier
    /// exists at different coordinates.
    /// </summary>
    [SerializeField]
    Dictionary<string, List<WaypointData>> waypointPronunciationTable = new();

    /// <summary>
    /// Alternation of every noun key as a whole word; it stays empty until LoadAllUserData has run.
    /// </summary>
    string _nounRegexPattern = "";

    /// <summary>
    /// AES key for Decrypt. Aes accepts only 16, 24 or 32 bytes, so any change to this text must
    /// keep one of those lengths.
    /// </summary>
    readonly byte[] encryptionKey = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_32_BYTES_LONG___");

    [Serializable]
    struct WaypointData
    {
        /// <summary>
        /// Left at its default value, so comparing a selection with it shows whether any waypoint
        /// was chosen.
        /// </summary>
        public static WaypointData InvalidWaypointData;
        public string WaypointID;
        [FormerlySerializedAs("vorSpoken")] public string waypointSpoken;
        public WorldCoordinate worldCoord;
        public WAYPOINT_TYPE WaypointType;

        public enum WAYPOINT_TYPE
        {
            VOR,
            NDB,
            WAYPOINT
        }

        public WaypointData(WAYPOINT_TYPE waypointType,string waypointID, string waypointSpoken, double lat, double lon)
        {
            WaypointType = waypointType;
            WaypointID = waypointID;
            this.waypointSpoken = waypointSpoken;
            worldCoord = new WorldCoordinate(lat, lon);
        }
    }

    [Serializable]
    struct ProcedureData
    {
        /// <summary>
        /// Left at its default value; it stands for "no procedure selected" in
        /// ConvertProcedurePronunciation.
        /// </summary>
        public static ProcedureData InvalidProcedureData;
        public string ProcedureID;
        public string ProcedureSpoken;
        public string ICAO;

        public ProcedureData(string procedureID, string procedureSpoken, string icao)
        {
            ProcedureID = procedureID;
            ProcedureSpoken = procedureSpoken;
            ICAO = icao;
        }
    }

    [Serializable]
    struct TopAltitude
    {
        /// <summary>
        /// Maps a procedure key to its altitude; TryGetTopAltitude matches keys as substrings of a
        /// procedure ID.
        /// </summary>
        public Dictionary<string, int> procedureAltitude;
    }

    /// <summary>
    /// Returns the altitude of the first key, in dictionary order, that occurs inside procedureId,
    /// or 0 when the airport or any matching key is absent. For example, a key "ab" at 7000 and a
    /// procedure "xab2" give 7000.
    /// </summary>
    public int TryGetTopAltitude(string airportIcao, string procedureId)
    {
        if (!topAltitudeTable.ContainsKey(airportIcao)) return 0;

        var topalts = topAltitudeTable[airportIcao];

        foreach(string key in topalts.procedureAltitude.Keys)
        {
            if (procedureId.Contains(key))
            {
                return topalts.procedureAltitude[key];
            }
        }

        return 0;

    }

    public string ConvertProcedurePronunciation(string procedureID, CommonData commonData, string icao = "")
    {
        // Table keys are stored lower-cased and trimmed, so the input is normalised the same way.
        // An unknown ID comes back in that normalised form, not as it was passed in.
        procedureID = procedureID.ToLower().Trim();

        // Check if the procedure ID exists in the table
        if (!procedurePronunciationTable.ContainsKey(procedureID))
        {
            return procedureID; // Return the original ID if no entry is found
        }

        // Retrieve the list of procedures associated with the ID
        List<ProcedureData> procedures = procedurePronunciationTable[procedureID];

        // Filter or refine logic based on ICAO or other criteria
        ProcedureData selectedProcedure = default;

        if (procedures.Count == 1)
        {
            // If only one procedure is found, use it
            selectedProcedure = procedures[0];
        }
        else
        {
            // Logic for multiple procedures: e.g., prefer based on ICAO or other criteria
            foreach (var procedure in procedures)
            {
                // With an empty icao every entry passes and each one overwrites the previous, so
                // the last entry in the list is chosen. With an icao given, only a
                // case-insensitive match is taken, and the loop stops at the first one.
                if (icao == "" || string.Equals(icao, procedure.ICAO, StringComparison.OrdinalIgnoreCase))
                {
                    // Select the procedure matching the ICAO if provided
                    if (icao != "" && string.Equals(icao, procedure.ICAO, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedProcedure = procedure;
                        break;
                    }

                    // Otherwise, fallback to the first procedure
                    selectedProcedure = procedure;
                }
            }
        }

        // Return the spoken form of the selected procedure
        if (selectedProcedure.Equals(ProcedureData.InvalidProcedureData))
        {
            // This point is reached when icao is given but no entry for this ID belongs to that
            // airport, which leaves the default struct in place.
            return procedureID; // Fallback if no valid match was found
        }

        return selectedProcedure.ProcedureSpoken;
    }

    public string ConvertSingleNoun(string input)
    {
        // Lower-casing matches the stored keys. A key may also be stored wrapped in spaces, and
        // that form is tried when the bare word is missing.
        input = input.ToLower().Trim();

        if (!nounPronunciationTable.ContainsKey(input))
        {
            var inputWithWhiteSpaceWrap = " " + input + " ";
            if (!nounPronunciationTable.ContainsKey(inputWithWhiteSpaceWrap)) return input;
            else input = inputWithWhiteSpaceWrap;
        }

        // Once the word is known to be in the table, every key and its spoken form are passed in
        // turn to WordConverter.ReplaceWholeWord, each call working on the previous call's result.
        foreach (string key in nounPronunciationTable.Keys)
        {
            input = WordConverter.ReplaceWholeWord(input, key, nounPronunciationTable[key]);
        }

        return input;

    }

    /// <summary>
    /// Each case-insensitive whole-word match is looked up lower-cased, because the keys were
    /// stored that way, and the result is passed through WordConverter.MatchCase. A failed lookup
    /// is logged and the matched text is kept.
    /// </summary>
    public string ConvertFullStringNouns(string input)
    {
        return Regex.Replace(
            input, 
            _nounRegexPattern, 
            match =>
            {
                try
                {
                    string replacementTAG = nounPronunciationTable[match.Value.ToLower()];
                    return WordConverter.MatchCase(match.Value, replacementTAG);
                }
                catch(Exception e)
                {
                    EventLogger.Log($"ConvertFullStringNouns: Error when trying to match: {match.Value} against noun DB (Noun count: {nounPronunciationTable.Count})! Error: {e}", true);
                    return match.Value;
                }
            }, 
            RegexOptions.IgnoreCase
        );
    }

    /// <summary>
    /// Unknown IDs are returned lower-cased and trimmed. When several entries share the ID, the one
    /// nearest sampleCoord in miles wins, and because the test is &lt;=, a later entry at an equal
    /// distance replaces an earlier one.
    /// </summary>
    public string ConvertWaypointPronunciation(string waypointId, WorldCoordinate sampleCoord, bool addVORSpoken)
    {
        waypointId = waypointId.ToLower().Trim();

        if (!waypointPronunciationTable.ContainsKey(waypointId))
        {
            return waypointId;
        }

        // Get the list of all waypoints with the same ID
        List<WaypointData> waypoints = waypointPronunciationTable[waypointId];

        // Logic for multiple waypoints: choose the one closest to the sample coordinate
        WaypointData selectedWaypoint = default;

        if (waypoints.Count == 1)
        {
            // If there's only one, use it
            selectedWaypoint = waypoints[0];
        }
        else
        {

            double nearestDistance = double.MaxValue;

            foreach (var waypoint in waypoints)
            {
                double distance = TransformUtilities.WorldCoordDistanceMiles(waypoint.worldCoord, sampleCoord);
                if(distance <= nearestDistance)
                {
                    nearestDistance = distance;
                    selectedWaypoint = waypoint;
                }
            }
        }
        // Return the spoken form of the selected waypoint
        if (selectedWaypoint.Equals(WaypointData.InvalidWaypointData))
        {
            return waypointId; // Fallback if no match was found
        }

        // Random.Range with int arguments excludes the upper bound, so randomTarget is 0, 1 or 2.
        // When addVORSpoken is set, a VOR or NDB gets its spelled-out suffix in about two calls
        // out of three.
        int randomTarget = UnityEngine.Random.Range(0, 3);
        string suffix = "";
        if (selectedWaypoint.WaypointType == WaypointData.WAYPOINT_TYPE.VOR)
        {
            suffix = addVORSpoken && randomTarget != 0 ? " V O R" : string.Empty;
        }

        if (selectedWaypoint.WaypointType == WaypointData.WAYPOINT_TYPE.NDB)
        {
            suffix = addVORSpoken && randomTarget != 0 ? " N D B" : string.Empty;
        }

        return selectedWaypoint.waypointSpoken + suffix;
    }

    void LoadAllUserData()
    {
        string filepath;
        string[] lines;

        #region Table 1: Procedure Pronunciation Table
        // TABLE 1: PROCEDURE PRONUNCIATION TABLE
        procedurePronunciationTable.Clear();
        nounPronunciationTable.Clear();
        waypointPronunciationTable.Clear();

        filepath = Constants.pronunciationTablePath;
        lines = File.ReadAllLines(filepath, Encoding.GetEncoding("utf-8"));

        EventLogger.Log($"CSVReader reading file: {filepath}. There are {lines.Length} lines in the file");

        foreach (string line in lines)
        {
            string[] elements = line.Split(',');

            // The first field picks the table; rows of any type other than the five handled below
            // are skipped without a log entry.
            string tableType = Decrypt(elements[0]).ToLower();
            switch (tableType)
            {
                case "sid/star":

                    string icao = Decrypt(elements[1]).Trim().ToLower();
                    string procedureID = Decrypt(elements[2]).Trim().ToLower();
                    string spoken = Decrypt(elements[3]).Trim().ToLower();

                    ProcedureData procedureData = new(procedureID, spoken, icao);

                    // Rows that share a procedure ID are appended to one list in file order, so
                    // lookups can choose between airports.
                    if (procedurePronunciationTable.ContainsKey(procedureID))
                    {
                        procedurePronunciationTable[procedureID].Add(procedureData);
                    }
                    else
                    {
                        procedurePronunciationTable.Add(procedureID, new() { procedureData });
                    }

                    break;
                case "noun":

                    string idNoun = Decrypt(elements[1]).Trim().ToLower();
                    string spokenNoun = Decrypt(elements[2]).Trim().ToLower();

                    // A repeated noun keeps its first spoken form; continue moves straight to the
                    // next line.
                    if (nounPronunciationTable.ContainsKey(idNoun))
                    {
                        continue;
                    }

                    nounPronunciationTable.Add(idNoun.Trim(), spokenNoun.Trim());
                    break;
                case "waypoint":
                case "ndb":
                case "vor":

                    // The row type doubles as the waypoint type: Enum.TryParse with ignoreCase
                    // maps "waypoint", "ndb" and "vor" onto the enum names.
                    string type = Decrypt(elements[0]).Trim().ToLower();
                    string id = Decrypt(elements[1]).Trim().ToLower();
                    string spo = Decrypt(elements[2]).Trim().ToLower();
                    string lat = Decrypt(elements[3]).Trim().ToLower();
                    string lon = Decrypt(elements[4]).Trim().ToLower();

                    WaypointData.WAYPOINT_TYPE typeEnum = new();

                    try
                    {
                        Enum.TryParse(type, true, out typeEnum);
                    }
                    catch (Exception e)
                    {
                        EventLogger.Log($"Error when trying to parse waypoint: {elements}! Error: {e}", true);
                        continue;
                    }




                    // Coordinates are parsed with the invariant culture, so a dot is the decimal
                    // separator whatever the machine's locale.
                    WaypointData waypointData = new(
                        typeEnum,
                        id,
                        spo,
                        double.Parse(lat, CultureInfo.InvariantCulture),
                        double.Parse(lon, CultureInfo.InvariantCulture)
                    );

                    if (waypointPronunciationTable.ContainsKey(id))
                    {
                        waypointPronunciationTable[id].Add(waypointData);
                    }
                    else
                    {
                        waypointPronunciationTable.Add(id, new() { waypointData });
                    }

                    break;

            }
        }

        // Regular expression that matches any of the dictionary's keys as whole words
        _nounRegexPattern = string.Join("|", nounPronunciationTable.Keys.Select(k => $@"\b({Regex.Escape(k)})\b"));



        #endregion

        #region Table 2: Airport Top Altitude
        // TABLE 2: AIRPORT TOP ALTITUDE TABLE

        topAltitudeTable.Clear();

        filepath = Constants.topAltsTablePath;
        lines = File.ReadAllLines(filepath, Encoding.GetEncoding("utf-8"));

        EventLogger.Log($"CSVReader reading file: {filepath}. There are {lines.Length} lines in the file ");

        // Top-altitude lines are plain text: ICAO, procedure key, altitude. Only the first
        // altitude of a repeated procedure key for one airport is kept.
        foreach (string line in lines)
        {
            string[] elements = line.Split(',');

            // Rows with fewer than three fields or a non-numeric altitude are skipped, so a text
            // header line, if present, is skipped too.
            if (elements.Length < 3 || !int.TryParse(elements[2], out int altitude))
            {
                continue;
            }

            // The airport code is used as written, without trimming or lower-casing, and
            // TryGetTopAltitude compares it the same way.
            string icao = elements[0];
            if (topAltitudeTable.ContainsKey(icao))
            {
                if (!topAltitudeTable[icao].procedureAltitude.ContainsKey(elements[1]))
                {
                    topAltitudeTable[icao].procedureAltitude.Add(elements[1], altitude);
                }
            }
            else
            {
                var topAlts = new TopAltitude()
                {
                    procedureAltitude = new() { { elements[1], altitude } }
                };
                topAltitudeTable.Add(elements[0], topAlts);
            }
        }

        #endregion

        ValidateEntries();
    }

    /// <summary>
    /// Values shorter than 30 characters are returned unchanged, so the file can mix plain and
    /// encrypted fields. Longer ones are Base64-decoded, with the first 16 bytes used as the CBC IV
    /// and the rest as ciphertext; a 48-byte decoded value, for example, leaves 32 bytes of
    /// ciphertext.
    /// </summary>
    string Decrypt(string base64Encoded)
    {

        if (base64Encoded.Length < 30)
        {
            return base64Encoded;
        }

        var combined = Convert.FromBase64String(base64Encoded);

        // Extract the IV (first 16 bytes)
        var iv = new byte[16];
        System.Array.Copy(combined, 0, iv, 0, 16);

        // Extract the encrypted data
        var encryptedWithHint = new byte[combined.Length - 16];
        System.Array.Copy(combined, 16, encryptedWithHint, 0, encryptedWithHint.Length);

        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        aes.IV = iv;

        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var decryptor = aes.CreateDecryptor();
        var decryptedWithHint = decryptor.TransformFinalBlock(encryptedWithHint, 0, encryptedWithHint.Length);

        return Encoding.UTF8.GetString(RemovePkcs7Padding(decryptedWithHint));
    }

    /// <summary>
    /// Drops as many trailing bytes as the last byte's value: a 10-byte array ending in 3 yields
    /// its first 7 bytes. A last byte of 0, or one larger than the array length, throws.
    /// </summary>
    static byte[] RemovePkcs7Padding(byte[] padded)
    {
        if (padded == null || padded.Length == 0)
        {
            throw new CryptographicException("Invalid padded data.");
        }

        int padLength = padded[padded.Length - 1];

        if (padLength <= 0 || padLength > padded.Length)
        {
            throw new CryptographicException("Invalid padding length.");
        }

        var data = new byte[padded.Length - padLength];
        Buffer.BlockCopy(padded, 0, data, 0, data.Length);

        return data;
    }

    /// <summary>
    /// Only logs the table sizes. The procedure and waypoint counts are distinct IDs, not rows.
    /// </summary>
    void ValidateEntries()
    {
        EventLogger.Log($"Procedure Pronunciation Table Contains: {procedurePronunciationTable.Count} entries");
        EventLogger.Log($"Noun Pronunciation Table Contains: {nounPronunciationTable.Count} entries");
        EventLogger.Log($"Top Alt Table Contains: {topAltitudeTable.Count} primary entries");
        EventLogger.Log($"Waypoint Table Contains: {waypointPronunciationTable.Count} entries");
    }

    void Awake()
    {
        LoadAllUserData();
    }

    private void OnValidate()
    {
        LoadAllUserData();
    }
}
