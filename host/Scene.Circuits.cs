using System;
using System.Globalization;
using UnityEngine;

namespace Host
{
    /// <summary>Issue 10: an IFR arrival on final, counted by the runway as the approach code counts one, to hold the circuit.</summary>
    public partial class Scene
    {
        partial void BuildCircuits();

        partial void BuildCircuits()
        {
            Commands["/arrival"] = ("CALLSIGN ICAO nm [PROFILE]: an IFR arrival cleared to land nm out on final to ICAO's arrival runway; 0 nm: it has landed and vacated", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Aircraft aircraft = AddIfrArrival(p[0], p[1], float.Parse(p[2], CultureInfo.InvariantCulture), p.Length > 3 ? p[3] : "JET_NARROW");
                Console.WriteLine($"[Traffic] {aircraft.AircraftData.CallsignText} {(aircraft.AircraftData.IsOnGround ? "vacated" : p[2] + " nm final")} runway {aircraft.AircraftStateFlags.assignedRunway}");
            });
        }

        public Aircraft AddIfrArrival(string callsign, string icao, float miles, string profile)
        {
            Airport airport = CommonData.AirportData.ReturnAirportByIcao(icao);
            if (!IfrTraffic.TryGetValue(callsign, out Aircraft aircraft))
            {
                aircraft = AddIfrTraffic(callsign, icao, icao, airport.WorldCoord.latitude, airport.WorldCoord.longitude, profile, 0f);
                aircraft.AircraftData.SetAirframeName(aircraft.AircraftPerformanceData.isGA ? "Cessna 172" : "Airbus A320");
            }
            string runwayId = aircraft.AircraftStateFlags.assignedRunway;
            if (string.IsNullOrEmpty(runwayId)) runwayId = aircraft.AircraftStateFlags.assignedRunway = airport.GetArrivalRunwayForAircraft(aircraft);
            AirportRunwayController runways = airport.airportInstance.RunwayController;
            if (miles <= 0f)
            {
                runways.TryRemoveAircraftApproaching(runwayId, aircraft);
                aircraft.AircraftData.SetIsOnGround(true);
                return aircraft;
            }

            RunwayDetails runway = airport.runwaysById[runwayId];
            float bearing = TransformUtilities.WorldCoordBearingBetween(runway.ReturnLandCoord(), runway.ReturnEndCoord());
            WorldCoordinate position = TransformUtilities.WorldCoordProjectionByBearingMeters(runway.ReturnLandCoord(), bearing + 180f, miles * 1852f);
            MoveIfrTraffic(aircraft, position.latitude, position.longitude, 140f);
            aircraft.AircraftData.SetIsOnGround(false);
            aircraft.AircraftData.SetAltitude(airport.elevationFeet + miles * 318f);
            aircraft.AircraftData.SetHeadingTrue(bearing);
            aircraft.AircraftStateFlags.isLandingPhase = aircraft.AircraftStateFlags.hasLandingClearance = true;
            runways.TryAddAircraftToApproaching(runwayId, aircraft);
            return aircraft;
        }
    }
}
