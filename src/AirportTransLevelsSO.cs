/*
 * Stores a transition altitude and a transition level for each airport as an asset, filled from a
 * JSON file and queried by ICAO code. Loading clears the list, parses each record's numeric
 * strings and appends one entry per record, and the two lookup methods search that list linearly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "BeyondATC/Airport Trans Levels")]
public class AirportTransLevels : ScriptableObject
{
    [field: SerializeField]
    public List<AirportTransAlt> AirportTransitionLevels { get; private set; } = new List<AirportTransAlt>();

    [Serializable]
    public struct AirportTransAlt
    {
        public string icao;
        public int transitionAltitude;
        public int transitionLevel;
    }

    /// <summary>
    /// The input is upper-cased but stored codes are compared as they are, so only upper-case
    /// entries match. When nothing matches, Find returns a default struct and the result is 0.
    /// </summary>
    public int ReturnTransAltByIcao(string icao)
    {
        if (icao == "") return 0;

        icao = icao.ToUpper();

        return AirportTransitionLevels.Find(x => x.icao == icao).transitionAltitude;
    }

    public int ReturnTransLevelByIcao(string icao)
    {
        if (icao == "") return 0;

        icao = icao.ToUpper();

        return AirportTransitionLevels.Find(x => x.icao == icao).transitionLevel;
    }

    private void LoadAirportTransAltsDB()
    {
        AirportTransitionLevels.Clear();

        string allInfo = File.ReadAllText(Constants.rawAirportsTransAltsPath);
        var output = JsonConvert.DeserializeObject<List<AirportTransAltJSON>>(allInfo);

        foreach (var airportData in output)
        {
            AirportTransAlt newData = new AirportTransAlt();
            newData.icao = airportData.airport_identifier;

            // Altitude and level arrive as strings. A null or empty one leaves the field at 0,
            // while a non-numeric one makes int.Parse throw.
            if (!string.IsNullOrEmpty(airportData.transition_altitude))
            {
                newData.transitionAltitude = int.Parse(airportData.transition_altitude);
            }
                        
            if (!string.IsNullOrEmpty(airportData.transition_level))
            {
                newData.transitionLevel = int.Parse(airportData.transition_level);
            }

            AirportTransitionLevels.Add(newData);
        }
    }

    private void ClearAirportTransAlts()
    {
        AirportTransitionLevels.Clear();
    }
}

[Serializable]
public struct AirportTransAltJSON
{
    public string airport_identifier { get; set; }
    public string transition_altitude { get; set; }
    public string transition_level { get; set; }
}
