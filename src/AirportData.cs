using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The airports loaded in this session, by list and by ICAO identifier.
/// </summary>
[CreateAssetMenu(menuName = "Data/Airport Data")]
public class AirportData : ScriptableObject
{
    public List<Airport> Airports { get; private set; } = new List<Airport>();
    public Dictionary<string, Airport> AirportsByIcao { get; private set; } = new Dictionary<string, Airport>();

    public Airport ReturnAirportByIcao(string icao)
    {
        if (string.IsNullOrEmpty(icao))
        {
            return null;
        }

        AirportsByIcao.TryGetValue(icao, out Airport airport);
        return airport;
    }

    public bool ReturnHasAirportLoaded(string icao)
    {
        return ReturnAirportByIcao(icao) != null;
    }

    /// <summary>
    /// Clears the player-airport flag of every airport but the listed ones (the flight's own).
    /// </summary>
    public void RemovePlayerAirports(List<string> icaos)
    {
        foreach (Airport airport in Airports)
        {
            if (!icaos.Contains(airport.icaoId))
            {
                airport.isPlayerAirport = false;
            }
        }
    }
}
