/*
 * Holds a list of airport parking records as a Unity asset, built by reading a JSON array from
 * Constants.rawAirportParkingPath and converting each record into an AirportParkingData entry. The
 * load clears the list first, so running it again replaces the data instead of appending to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

[CreateAssetMenu(menuName = "BeyondATC/Airport Parking Asset")]
public class AirportParking : ScriptableObject
{
    [field: SerializeField]
    public List<AirportParkingData> AirportParkingList { get; private set; } = new List<AirportParkingData>();

    private void Awake()
    {
    }
    private void OnValidate()
    {
    }

    [Serializable]
    public struct AirportParkingData
    {
        public string airportICAO;
        public string aircraftOpeartor;
        public string aircraftType;
        public bool isDomestic;
        public WorldCoordinate parkingPosition;
    }

    /// <summary>
    /// Each JSON record maps one to one onto a list entry: latitude and longitude are combined into
    /// a WorldCoordinate, and the domestic flag is copied to isDomestic.
    /// </summary>
    private void LoadAiportParking()
    {
        AirportParkingList.Clear();

        string allInfo = File.ReadAllText(Constants.rawAirportParkingPath);
        var output = JsonConvert.DeserializeObject<List<AircraftParkingJson>>(allInfo);


        foreach (var airportData in output)
        {
            AirportParkingData newData = new()
            {
                airportICAO = airportData.airportICAO,
                aircraftOpeartor = airportData.aircraftOperator,
                aircraftType = airportData.aircraftType,
                isDomestic = airportData.domestic,
                parkingPosition = new WorldCoordinate(airportData.lat, airportData.lon)
            };
            AirportParkingList.Add(newData);
        }


    }

    private void ClearAirportParking()
    {

        AirportParkingList.Clear();
    }
}

/// <summary>
/// Shape of one element of the parking JSON array; Newtonsoft fills these properties from the JSON
/// keys of the same names.
/// </summary>
[Serializable]
public class AircraftParkingJson
{
    public string airportICAO { get; set; }
    public string aircraftOperator { get; set; }
    public string aircraftType { get; set; }
    public double lat { get; set; }
    public double lon { get; set; }
    public bool domestic { get; set; }
}
