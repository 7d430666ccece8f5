/*
 * Builds the airport prefab and an airport loader. The prefab's instance, pathing, taxi-path
 * calculator and gate controller components are wired to one another. The loader holds the shared
 * data, the load-airport event and that prefab's instance component, from which it makes one copy
 * per loaded airport.
 */
using Pathing;
using UnityEngine;

namespace Host
{
    /// <summary>The airport loader and the airport prefab it instantiates for each loaded airport.</summary>
    public partial class Scene
    {
        public GameObject AirportPrefab { get; private set; }
        public AirportLoader AirportLoader { get; private set; }

        partial void BuildAirports()
        {
            AirportPrefab = EngineHost.CreatePrefab("AirportInstance");
            var instance = AirportPrefab.AddComponent<AirportInstance>();
            var pathing = AirportPrefab.AddComponent<AirportPathing>();
            var calculator = AirportPrefab.AddComponent<TaxiPathCalculator>();
            var gates = AirportPrefab.AddComponent<AirportGateController>();
            // The calculator's cost asset gets its two runway weights, 0.2 per foot of margin and
            // 500 per aircraft, before it is attached.
            EngineHost.SetField(calculator, "costAsset", EngineHost.CreateAsset<TaxiPathCostAsset>(a =>
            {
                EngineHost.SetField(a, "RunwayMarginCostPerFoot", 0.2f);
                EngineHost.SetField(a, "RunwayBusynessCostPerAircraft", 500f);
            }));
            EngineHost.SetField(pathing, "pathCalculator", calculator);
            EngineHost.SetField(gates, "airportPathing", pathing);
            EngineHost.SetField(instance, "pathing", pathing);
            EngineHost.SetField(instance, "gateController", gates);
            FillAssets(instance);
            FillAssets(gates);

            var loader = new GameObject("AirportLoader");
            // The loader stays inactive until its three fields are set, so activation finds them
            // in place.
            loader.SetActive(false);
            AirportLoader = loader.AddComponent<AirportLoader>();
            EngineHost.SetField(AirportLoader, "commonData", CommonData);
            EngineHost.SetField(AirportLoader, "onLoadAirport", OnLoadAirport);
            EngineHost.SetField(AirportLoader, "airportInstancePrefab", instance);
            loader.SetActive(true);
        }
    }
}
