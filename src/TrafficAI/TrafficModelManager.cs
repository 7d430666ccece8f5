using System;
using System.Collections.Generic;
using Simulator;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Finds the installed traffic models (FSLTL, AIG, JF, BravoATG) and matches a livery to a flight.
    /// </summary>
    public class TrafficModelManager : MonoBehaviour
    {
        public enum BravoATGProbeStatus
        {
            NotStarted,
            Probing,
            Done
        }

        private readonly List<Livery> liveries = new List<Livery>();
        private readonly List<SimObject.Model> models = new List<SimObject.Model>();

        public BravoATGProbeStatus BravoATGStatus { get; private set; } = BravoATGProbeStatus.NotStarted;

        /// <summary>
        /// Reads the simulator's installed AI models; on 2024 the BravoATG models are among them, so the probe settles here.
        /// </summary>
        public void MatchingInitialize(bool isSimconnectEnabled, bool simIs2024, CommonData commonData)
        {
            liveries.Clear();
            models.Clear();
            foreach (SimObject.Model model in Singleton<ServerCommunicator>.main.simConnectBindingWrapper.EnumerateTrafficModels())
            {
                if (!Enum.TryParse(model.Author, out ModelAuthor author) || (author == ModelAuthor.BravoATG && !simIs2024)) continue;
                models.Add(model);
                liveries.Add(new Livery { title = model.Title, modelAuthor = author, livery2024 = simIs2024 ? model.Title : null, taxiUsesLandingLight = author == ModelAuthor.AIG });
            }
            BravoATGStatus = simIs2024 ? BravoATGProbeStatus.Done : BravoATGProbeStatus.NotStarted;
        }

        /// <summary>
        /// The operator's own livery of the type, else the type's unbranded model; null when the type is not installed.
        /// </summary>
        public Livery MatchLiveries(string airlineOperator, string aircraftType, string registration, string flightNumber, bool isCargo, CommonData commonData)
        {
            int match = models.FindIndex(m => m.Type == aircraftType && m.Airline == airlineOperator);
            if (match < 0) match = models.FindIndex(m => m.Type == aircraftType && m.Airline.Length == 0);
            return match < 0 ? null : liveries[match];
        }

        public int CountLiveriesOfType(ModelAuthor author) => liveries.FindAll(livery => livery.modelAuthor == author).Count;
    }
}
