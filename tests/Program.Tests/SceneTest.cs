using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Host;
using UnityEngine;

namespace Program.Tests
{
    /// <summary>A test class's scene, built as the host builds it: the console captured in log, what is said on frequency in said.</summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly Scene scene = Scene.Build();
        protected readonly List<string> said = new List<string>();
        protected readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;

        protected SceneTest()
        {
            Console.SetOut(log);
            scene.OnGenerateSpeechRequest.OnEvent += t => said.Add($"{t.transmissionType}: {t.textSpeakPhrase.text}");
        }

        public virtual void Dispose()
        {
            Console.SetOut(console);
            EngineHost.Reset();
        }

        // Frames of 0.1 s; web requests answer between frames.
        protected static void Run(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.1f)
            {
                EngineHost.Step(0.1f);
                Thread.Sleep(2);
            }
        }

        // Steps the loop until done or a minute has passed.
        protected static void RunUntil(Func<bool> done)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromMinutes(1) && !done();)
                Run(0.1f);
        }

        protected void RunUntilImported() => RunUntil(() => log.ToString().Contains("FLIGHT INFORMATION END"));

        // The airport loaded from the nav data, the player placed at it.
        protected Airport Load(string icao)
        {
            scene.OnLoadAirport.Invoke(icao, false, "", false, false);
            Airport airport = scene.CommonData.AirportData.ReturnAirportByIcao(icao);
            scene.CommonData.PlayerData.playerLatitude = airport.latitude;
            scene.CommonData.PlayerData.playerLongitude = airport.longitude;
            return airport;
        }

        // A scheduled flight handed to the program's traffic manager as the traffic feeder hands one: parked at the
        // stand nearest its origin coordinates, or spawned on its departure runway; returned once parked or lining up.
        protected Aircraft Spawn(TrafficAI.TrafficFlightDB flight, bool parked)
        {
            scene.TrafficManager.OnInjectAircraftFromTrafficFlight(flight, new TrafficAI.Livery { title = "FSLTL A320 EZY easyJet" }, 0, isParked: parked, isDeparting: !parked);
            TrafficAI.FlightState state = parked ? TrafficAI.FlightState.Parked : TrafficAI.FlightState.Takeoff;
            RunUntil(() => Traffic(flight.Callsign)?.AILogicController.CurrentFlightState == state);
            return Traffic(flight.Callsign);
        }

        protected static Aircraft Traffic(string callsign) =>
            UnityEngine.Object.FindObjectsOfType<Aircraft>().FirstOrDefault(a => a.HasLogicController && a.FlightPlan.planCallsign == callsign);

        protected void Call(string line, float seconds = 6f)
        {
            scene.Input.Handle(line);
            Run(seconds);
        }
    }
}
