using System.Linq;
using System.Reflection;
using TrafficAI;
using UnityEngine;

namespace Host
{
    /// <summary>The toolbar's WebSocket server and the traffic map's server with its Simlink feed.</summary>
    public partial class Scene
    {
        public ToolbarServer ToolbarServer { get; private set; }
        public TrafficMapHandler TrafficMap { get; private set; }
        public AIAircraftManager AircraftManager { get; private set; }

        partial void BuildServers()
        {
            var onSetAutoRespond = EngineHost.CreateAsset<BoolEvent>();
            var onSetAutoTune = EngineHost.CreateAsset<BoolEvent>();

            var toolbarObject = new GameObject("ToolbarServer");
            toolbarObject.SetActive(false);
            ToolbarServer = toolbarObject.AddComponent<ToolbarServer>();
            EngineHost.SetField(ToolbarServer, "commonData", CommonData);
            EngineHost.SetField(ToolbarServer, "onSetAutoRespondToggle", onSetAutoRespond);
            EngineHost.SetField(ToolbarServer, "onSetAutoTuneRadioToggle", onSetAutoTune);
            EngineHost.SetField(ToolbarServer, "awaitingFrequencyClear", PlayerAircraft.awaitingFrequencyClear);
            EngineHost.SetField(ToolbarServer, "requestSubmitted", typeof(PlayerAircraft).GetField("requestSubmitted", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PlayerAircraft));
            FillAssets(ToolbarServer);
            toolbarObject.SetActive(true);

            // The settings panel's toggles: they follow the toolbar's toggle events and report their value back to it.
            onSetAutoRespond.OnEvent += CommonData.AutoRespond.SetValue;
            onSetAutoTune.OnEvent += CommonData.AutoTuneRadio.SetValue;
            CommonData.AutoRespond.OnValueChanged += ToolbarServer.SendAutoRespond;
            CommonData.AutoTuneRadio.OnValueChanged += ToolbarServer.SendAutoTune;
            // The transmission log feeds the toolbar's ATC log.
            OnLogCommunication.OnEvent += (text, logType, toPlayer) => ToolbarServer.AddLogMessage(logType.ToString(), text, toPlayer);
            // COM1's title shows the tuned facility, and the toolbar's call list follows the player's action stack.
            OnSetRadioTitle1.OnEvent += ToolbarServer.UpdateFacility;
            CommonData.ActionStack.OnActionsUpdated += () => ToolbarServer.UpdateActions(PlayerAircraft.ReturnActionsToolbar());
            ToolbarServer.StartServer();

            // The Simlink search by mDNS stays on this machine.
            TrafficMapHandler.MdnsInterfaces = nics => nics.Where(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            var mapObject = new GameObject("TrafficMapHandler");
            mapObject.SetActive(false);
            TrafficMap = mapObject.AddComponent<TrafficMapHandler>();
            AircraftManager = Object.FindObjectOfType<AIAircraftManager>();
            EngineHost.SetField(AircraftManager, "trafficMapHandler", TrafficMap);
            EngineHost.SetField(TrafficMap, "commonData", CommonData);
            EngineHost.SetField(TrafficMap, "aircraftManager", AircraftManager);
            mapObject.SetActive(true);
        }
    }
}
