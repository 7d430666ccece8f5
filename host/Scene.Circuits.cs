using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Host
{
    /// <summary>An IFR arrival on final, in its approach phase and cleared to land as the program has one, for the circuit to hold for.</summary>
    public partial class Scene
    {
        readonly Dictionary<string, Aircraft> arrivals = new Dictionary<string, Aircraft>(StringComparer.OrdinalIgnoreCase);

        partial void BuildCircuits();

        partial void BuildCircuits()
        {
            Commands["/arrival"] = ("CALLSIGN ICAO nm [TYPE]: an IFR arrival (default an A320) on final nm out to ICAO's arrival runway, cleared to land by the tower; 0 nm: it has landed and gone", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 3 || CommonData.AirportData.ReturnAirportByIcao(p[1]) == null || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float miles))
                {
                    Console.WriteLine("Usage: /arrival CALLSIGN ICAO nm [TYPE], ICAO an airport loaded (by /import)");
                    return;
                }
                Aircraft aircraft = AddIfrArrival(p[0], p[1], miles, p.Length > 3 ? p[3] : "A320");
                Console.WriteLine(aircraft ? $"[Traffic] {p[0]} {p[2]} nm final runway {aircraft.AircraftStateFlags.assignedRunway}" : $"[Traffic] {p[0]} has landed");
            });
        }

        /// <summary>
        /// The arrival nm out on final, airborne at 140 kt on a 3-degree path. First placed, it is put in the approach
        /// phase the program gives an aircraft on final and checks in with the tower, which clears it to land; at 0 nm
        /// it is taken out of the world (and off the runway's lists).
        /// </summary>
        public Aircraft AddIfrArrival(string callsign, string icao, float miles, string type)
        {
            Airport airport = CommonData.AirportData.ReturnAirportByIcao(icao);
            bool placed = arrivals.TryGetValue(callsign, out Aircraft aircraft) && aircraft;
            if (!placed)
            {
                aircraft = UnityEngine.Object.Instantiate(AIAircraftPrefab).GetComponent<Aircraft>();
                AircraftTypes types = CommonData.AircraftTypes;
                aircraft.SetAircraftPerformanceData(CommonData.AircraftPerformance.AircraftPerformanceList.Find(a => a.configId == types.ReturnPerformanceProfile(type)));
                aircraft.AircraftData.SetIcaoType(type);
                aircraft.AircraftData.SetAirframeName(types.ReturnNameByIcao(type));
                aircraft.AircraftData.SetWakeTurbulenceDesignation(types.ReturnWakebyIcao(type));
                aircraft.AircraftData.SetCallsign(callsign, CommonData);
                aircraft.FlightPlan.planCallsign = callsign;
                aircraft.FlightPlan.planDepartureIcao = aircraft.FlightPlan.planDestinationIcao = icao;
                aircraft.FlightPlan.planDestRunway = airport.GetArrivalRunwayForAircraft(aircraft);
                aircraft.AircraftStateFlags.isIfr = true;
                arrivals[callsign] = aircraft;
            }
            if (miles <= 0f)
            {
                aircraft.Remove(true);
                return null;
            }

            RunwayDetails runway = airport.runwaysById[aircraft.FlightPlan.planDestRunway];
            float bearing = TransformUtilities.WorldCoordBearingBetween(runway.ReturnLandCoord(), runway.ReturnEndCoord());
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(
                TransformUtilities.WorldCoordProjectionByBearingMeters(runway.ReturnLandCoord(), bearing + 180f, miles * Constants.NmToMeters));
            aircraft.AircraftData.SetIsOnGround(false);
            aircraft.AircraftData.SetAltitude(airport.elevationFeet + miles * 318f);
            aircraft.AircraftData.SetHeadingTrue(bearing);
            aircraft.AircraftData.SetGroundSpeedKnots(140f);
            aircraft.AircraftData.SetAirSpeedKnots(140f);
            if (placed) return aircraft;
            FlightPlanningUtilities.SetFlightPhase(aircraft, 3, CommonData);
            aircraft.AILogicController.TryTuneFrequency(airport.ReturnCommDetailsByFrequency(Frequency.Tower, runway.runwayIdentifier)?.commValue);
            FlightPlanningUtilities.StartCoroutine(CheckIn(aircraft.AILogicController));
            return aircraft;
        }

        // The check-in the tower offers, made once the frequency is free.
        static System.Collections.IEnumerator CheckIn(TrafficAI.TrafficLogicController logic)
        {
            while (logic && !logic.TrySubmitRequestAction<AICommunicationSystem.IFR.GenericWithYouAction>(true)) yield return null;
        }
    }
}
