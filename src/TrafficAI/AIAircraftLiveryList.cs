/*
 * Holds an editable list of livery names as a Unity asset, exposes a read-only view of it, and
 * picks one at random for spawned traffic.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace TrafficAI
{
    [CreateAssetMenu(menuName = "TorriLio/AI Aircraft Livery List Asset")]
    public class AIAircraftLiveryList : ScriptableObject
    {
        [SerializeField] private List<string> liveries = new List<string>();
        /// <summary>
        /// Each access wraps the live list in a new read-only view, so later changes to the list
        /// show through.
        /// </summary>
        public ReadOnlyCollection<string> Liveries => new ReadOnlyCollection<string>(liveries);

        public string ReturnRandomLivery()
        {
            // The int overload of Random.Range excludes the maximum, so the index is from 0 to
            // Count-1. With an empty list it returns 0, and the indexer throws.
            int randIndex = Random.Range(0, liveries.Count);
            return liveries[randIndex];
        }
    }
}
