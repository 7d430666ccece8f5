using System;
using System.Collections.Generic;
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

        public BravoATGProbeStatus BravoATGStatus { get; private set; } = BravoATGProbeStatus.NotStarted;

        public void MatchingInitialize(bool isSimconnectEnabled, bool simIs2024, CommonData commonData)
        {
            throw new NotImplementedException("issue 11");
        }

        public Livery MatchLiveries(string airlineOperator, string aircraftType, string registration, string flightNumber, bool isCargo, CommonData commonData)
        {
            throw new NotImplementedException("issue 11");
        }

        public int CountLiveriesOfType(ModelAuthor author) => liveries.FindAll(livery => livery.modelAuthor == author).Count;
    }
}
