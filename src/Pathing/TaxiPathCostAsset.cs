using UnityEngine;

namespace Pathing
{
    /// <summary>
    /// Cost weights for taxi path and departure runway selection.
    /// </summary>
    [CreateAssetMenu(menuName = "Taxi Path Cost")]
    public class TaxiPathCostAsset : ScriptableObject
    {
        [field: SerializeField]
        public float RunwayMarginCostPerFoot { get; private set; }
        [field: SerializeField]
        public float RunwayBusynessCostPerAircraft { get; private set; }
    }
}
