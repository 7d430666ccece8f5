using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Tuning of traffic ground movement: TOGA spool-up and the slow-down into the gate.
    /// </summary>
    [CreateAssetMenu(menuName = "Traffic/Taxi Profile")]
    public class TaxiProfile : ScriptableObject
    {
        [SerializeField] private float togaPowerDuration = 6f;
        [SerializeField] private AnimationCurve togaPowerUpCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [SerializeField] private float minSpeedModifierIntoGateByDistance = 0.2f;

        public float TogaPowerDuration => togaPowerDuration;
        public AnimationCurve TogaPowerUpCurve => togaPowerUpCurve;
        public float MinSpeedModifierIntoGateByDistance => minSpeedModifierIntoGateByDistance;
    }
}
