/*
 * Publishes the AI traffic picture every two seconds in two ways: as aircraft-update JSON to
 * browser map clients on a loopback WebSocket server, and as a telemetry.traffic emit to Simlink
 * over Socket.IO. StartMapServerUpdater starts the server and two coroutines. SendDataLoop reads
 * aircraft fields on the main thread, serializes off-thread and broadcasts, while
 * SimlinkConnectionLoop finds Simlink through mDNS or a localhost port probe and connects whenever
 * socketAvailable is false. Browser sessions run on WebSocketSharp threads and share the static
 * client list under clientsLock. Their remove-aircraft requests are queued in pendingRemovals and
 * applied by the send loop on the main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Makaretu.Dns;
using Newtonsoft.Json;
using SocketIOClient;
using SocketIOClient.Common;
using TrafficAI;
using UnityEngine;
using WebSocketSharp;
using WebSocketSharp.Server;

public class TrafficMapHandler : MonoBehaviour
{
    [SerializeField] private CommonData commonData;
    [SerializeField] private AIAircraftManager aircraftManager;

    // Coroutine loop timing
    private WaitForSeconds sendInterval;
    /// <summary>
    /// Created once in Awake so the loops reuse the same yield objects; pingInterval is how long
    /// the connection loop idles between checks while connected.
    /// </summary>
    private WaitForSeconds pingInterval;
    private WaitForSeconds discoveryRetryInterval;
    /// <summary>
    /// Set true by the Socket.IO connect handler and false on disconnect, emit failure or disposal;
    /// the connection loop rediscovers only while it is false, and the send loop emits only while
    /// it is true.
    /// </summary>
    private bool socketAvailable;

    // WebSocket server state — Unity acts as the server, browser is the client
    public static int TrafficMapPort = 41717;
    private WebSocketSharp.Server.WebSocketServer wsServer;
    private static readonly object clientsLock = new();
    /// <summary>
    /// Static because WebSocketSharp creates the TrafficMapClient sessions itself, and they reach
    /// the list only through these statics; every access holds clientsLock.
    /// </summary>
    private static readonly List<TrafficMapClient> wsClients = new();
    /// <summary>
    /// Filled by session threads and drained on the main thread, locked on the list itself rather
    /// than on clientsLock.
    /// </summary>
    private static readonly List<string> pendingRemovals = new();
    private string lastPayloadJson; // cached for new connections

    private const string SimlinkNamespace = "/v1/source";

    // Fallback ports to ping when mDNS has not discovered an instance yet.
    public static int[] SimlinkFallbackPorts = { 5917, 5918, 5919 };
    // Network interfaces the mDNS search uses (null: all of them).
    public static Func<IEnumerable<NetworkInterface>, IEnumerable<NetworkInterface>> MdnsInterfaces;

    // Simlink v2 socket connection
    private SocketIO client;

    // mDNS discovery
    private MulticastService mdns;
    private ServiceDiscovery serviceDiscovery;
    /// <summary>
    /// Set in OnEnable so sessions, which hold no reference to the handler, can call
    /// SendInitialState.
    /// </summary>
    private static TrafficMapHandler s_instance;

    // Written by the mDNS event handler and read by the discovery loop.
    private string mdnsDiscoveredHost;
    private int mdnsDiscoveredPort;

    private void Awake()
    {
        // Send every 2 s, idle-check every 10 s while connected, and wait 5 s after a failed
        // discovery or connect.
        sendInterval = new WaitForSeconds(2f);
        pingInterval = new WaitForSeconds(10f);
        discoveryRetryInterval = new WaitForSeconds(5f);
    }

    public void StartMapServerUpdater()
    {
        // Stopping first makes a repeated call restart the loops rather than run duplicates, and
        // StartTrafficMapServer likewise stops any running server before binding the port again.
        StopAllCoroutines();
        StartTrafficMapServer();
        StartCoroutine(SendDataLoop());
        StartCoroutine(SimlinkConnectionLoop());
    }

    public void DeleteAllDataFromApiSync()
    {
        // Sends clear-all to every connected browser at once, without waiting for the send loop.
        BroadcastToClients(JsonConvert.SerializeObject(new { type = "clear-all" }));
    }

    public void DeleteDataFromApiSync(string aircraftToDelete)
    {
        // Only the browsers are told; the aircraft itself stays with the manager.
        BroadcastToClients(JsonConvert.SerializeObject(new { type = "aircraft-remove", callsign = aircraftToDelete }));
    }

    private void StartTrafficMapServer()
    {
        StopTrafficMapServer();
        try
        {
            // Binding to loopback admits connections from this machine only; any exception is
            // logged and not rethrown, so the Simlink loops still run while the map server is
            // down.
            wsServer = new WebSocketSharp.Server.WebSocketServer(System.Net.IPAddress.Loopback, TrafficMapPort);
            wsServer.AddWebSocketService<TrafficMapClient>("/");
            wsServer.Start();
            EventLogger.Log($"[TrafficMapHandler] Traffic map WebSocket server started on ws://127.0.0.1:{TrafficMapPort}/");
        }
        catch (Exception ex)
        {
            EventLogger.Log($"[TrafficMapHandler] Failed to start traffic map WebSocket server: {ex.Message}", true);
        }
    }

    private void StopTrafficMapServer()
    {
        if (wsServer == null) return;
        try { wsServer.Stop(); }
        catch (Exception ex) { EventLogger.Log($"[TrafficMapHandler] Error stopping traffic map server: {ex.Message}", true); }
        finally
        {
            // Cleared in finally so a failed Stop still drops the server reference and the stale
            // sessions.
            wsServer = null;
            lock (clientsLock) { wsClients.Clear(); }
        }
    }

    private void BroadcastToClients(string message)
    {
        lock (clientsLock)
        {
            // Walks backwards so RemoveAt on a session whose Send threw does not shift entries not
            // yet visited; holding the lock keeps OnOpen and OnClose from changing the list
            // meanwhile.
            for (int i = wsClients.Count - 1; i >= 0; i--)
            {
                try
                {
                    wsClients[i].Context.WebSocket.Send(message);
                }
                catch
                {
                    wsClients.RemoveAt(i);
                }
            }
        }
    }

    // Called by TrafficMapClient.OnOpen so a newly connected browser receives
    // the current payload immediately instead of waiting for the next 2-second cycle.
    internal void SendInitialState(TrafficMapClient clientSession)
    {
        // Runs on a session thread, so it reads the cached string into a local once; before the
        // first broadcast it is null and the new client waits for the next cycle.
        string payload = lastPayloadJson;
        if (string.IsNullOrEmpty(payload)) return;
        try { clientSession.Context.WebSocket.Send(payload); }
        catch (Exception ex) { EventLogger.Log($"[TrafficMapHandler] Failed to send initial state: {ex.Message}"); }
    }

    // Must run on the Unity main thread to safely call Destroy() on MonoBehaviours.
    private void ProcessPendingRemovals()
    {
        // The queue is copied and cleared under its lock, and the Unity work runs outside it, so
        // session threads adding requests do not wait on RemoveAircraft.
        List<string> callsigns;
        lock (pendingRemovals)
        {
            if (pendingRemovals.Count == 0) return;
            callsigns = new List<string>(pendingRemovals);
            pendingRemovals.Clear();
        }

        foreach (var callsign in callsigns)
        {
            // Matches by flight-plan callsign and takes the first hit, so one request removes at
            // most one aircraft; an unknown callsign does nothing.
            var ac = aircraftManager.ActiveAircraft.FirstOrDefault(a => a.FlightPlan.planCallsign == callsign);
            if (ac != null)
            {
                aircraftManager.RemoveAircraft(ac, true, true);
                EventLogger.Log($"[TrafficMap] Deleted {ac.FlightPlan.planCallsign} via map button");
            }
        }
    }

    /// <summary>
    /// Owns the Simlink symbol streaming lifecycle.
    /// Discovery is re-run on every disconnect so the task recovers automatically
    /// when Simlink restarts. While socketAvailable is true the loop only waits.
    /// </summary>
    private IEnumerator SimlinkConnectionLoop()
    {
        // The listener starts once for the loop's lifetime; DiscoverSimlinkAsync only sends
        // queries through it.
        StartMdnsListener();

        while (true)
        {
            // While connected the loop only waits; a disconnect or a failed emit clears the flag
            // and the next pass rediscovers.
            if (socketAvailable)
            {
                yield return pingInterval;
                continue;
            }

            // A coroutine cannot await, so the task is polled once per frame; Result does not
            // block once IsCompleted is true.
            var discoveryTask = DiscoverSimlinkAsync();
            while (!discoveryTask.IsCompleted) yield return null;

            var (host, port) = discoveryTask.Result;
            if (host == null)
            {
                yield return discoveryRetryInterval;
                continue;
            }

            EventLogger.Log($"[TrafficMapHandler] Simlink discovered at {host}:{port}");
            var connectTask = ConnectSimlinkAsync(host, port);
            while (!connectTask.IsCompleted) yield return null;

            // A successful connect loops straight back, where socketAvailable, set by the
            // OnConnected handler, makes the loop idle.
            if (!connectTask.Result)
            {
                EventLogger.Log("[TrafficMapHandler] Simlink connection failed. Retrying in 5s.");
                yield return discoveryRetryInterval;
            }
        }
    }

    // ------------------------------------------------------------------
    // mDNS listener
    // ------------------------------------------------------------------

    private void StartMdnsListener()
    {
        StopMdnsListener();
        try
        {
            mdns = new MulticastService(MdnsInterfaces);
            serviceDiscovery = new ServiceDiscovery(mdns);
            serviceDiscovery.ServiceInstanceDiscovered += OnSimlinkInstanceDiscovered;
            mdns.Start();
        }
        catch (Exception ex)
        {
            EventLogger.Log($"[TrafficMapHandler] mDNS listener failed to start: {ex.Message}");
            // Clears any half-built objects so serviceDiscovery stays null and
            // DiscoverSimlinkAsync goes straight to the port probe.
            StopMdnsListener();
        }
    }

    private void StopMdnsListener()
    {
        if (serviceDiscovery != null)
        {
            // Unsubscribed before disposal so a late answer no longer reaches the handler.
            serviceDiscovery.ServiceInstanceDiscovered -= OnSimlinkInstanceDiscovered;
            serviceDiscovery.Dispose();
            serviceDiscovery = null;
        }
        if (mdns != null)
        {
            mdns.Stop();
            mdns = null;
        }
    }

    private void OnSimlinkInstanceDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
    {
        // The handler sees every announced service instance; only names containing ._simlink._tcp.
        // go on, e.g. an instance named Foo._simlink._tcp.local.
        if (e.ServiceInstanceName == null
            || e.ServiceInstanceName.ToString().IndexOf("._simlink._tcp.", StringComparison.OrdinalIgnoreCase) < 0)
            return;

        // The instance's SRV record supplies the target name and port; it is sought in the answers
        // first, then in the additional records, and without one the event is dropped.
        var srv = e.Message.Answers.OfType<SRVRecord>().FirstOrDefault(r => r.Name.Equals(e.ServiceInstanceName))
               ?? e.Message.AdditionalRecords.OfType<SRVRecord>().FirstOrDefault(r => r.Name.Equals(e.ServiceInstanceName));
        if (srv == null) return;

        // Prefers an A record's address for the SRV target, else uses the target name without its
        // trailing dot, e.g. box.local. becomes box.local.
        string host = e.Message.AdditionalRecords.OfType<ARecord>().FirstOrDefault(a => a.Name.Equals(srv.Target))?.Address.ToString()
                   ?? srv.Target.ToString().TrimEnd('.');

        // Written on the mDNS receive thread and read by DiscoverSimlinkAsync's polling loop; the
        // last matching answer wins.
        mdnsDiscoveredHost = host;
        mdnsDiscoveredPort = srv.Port;
        EventLogger.Log($"[TrafficMapHandler] mDNS discovered Simlink: {host}:{srv.Port}");
    }

    // ------------------------------------------------------------------
    // Simlink v2 connection
    // ------------------------------------------------------------------

    /// <summary>
    /// Actively probes for a Simlink instance.
    /// First issues an mDNS query and waits up to 3 s for the service-instance
    /// event handler to capture the host and port.  If mDNS produced nothing,
    /// falls back to probing the known Simlink ports directly via TCP.
    /// Returns a non-null host on success, or null if nothing is reachable.
    /// </summary>
    private async Task<(string host, int port)> DiscoverSimlinkAsync()
    {
        // Cleared first so an answer from an earlier round is not taken for this one.
        mdnsDiscoveredHost = null;
        mdnsDiscoveredPort = 0;

        // --- mDNS probe ---
        if (serviceDiscovery != null)
        {
            try { serviceDiscovery.QueryServiceInstances("_simlink._tcp"); }
            catch (Exception ex) { EventLogger.Log($"[TrafficMapHandler] mDNS query error: {ex.Message}"); }

            // Polls every 100 ms for up to 3 s and stops as soon as the handler sets a host.
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (mdnsDiscoveredHost == null && DateTime.UtcNow < deadline)
                await Task.Delay(100);

            if (mdnsDiscoveredHost != null)
                return (mdnsDiscoveredHost, mdnsDiscoveredPort);
        }

        // --- Port-scan fallback ---
        foreach (int port in SimlinkFallbackPorts)
        {
            if (await ServicePingAsync("localhost", port))
                return ("localhost", port);
        }

        return (null, 0);
    }

    private async Task<bool> ConnectSimlinkAsync(string host, int port)
    {
        // Any earlier socket is torn down first, so only one Socket.IO client and one set of
        // handlers exist.
        DisconnectAndDisposeSocket();

        var uri = new Uri($"http://{host}:{port}{SimlinkNamespace}");
        // Reconnection is off so reconnecting is left to SimlinkConnectionLoop; the Auth object
        // goes with the handshake and subscribes only to telemetry.traffic.
        client = new SocketIO(uri, new SocketIOOptions
        {
            Transport = TransportProtocol.WebSocket,
            Reconnection = false,
            Auth = new
            {
                appName = "torrilio",
                appLongName = "TorriLio",
                subscriptions = new
                {
                    include = new[] { "telemetry.traffic" },
                    exclude = Array.Empty<string>()
                },
                simConnection = true
            }
        });

        // These handlers run on the Socket.IO client's threads and only touch socketAvailable and
        // the log.
        client.OnConnected += (sender, e) =>
        {
            socketAvailable = true;
            EventLogger.Log("[TrafficMapHandler] Simlink v2 connected.");
        };
        client.OnDisconnected += (sender, e) =>
        {
            socketAvailable = false;
            EventLogger.Log("[TrafficMapHandler] Simlink v2 disconnected. Will re-discover.");
        };
        client.OnError += (sender, e) =>
        {
            EventLogger.Log($"[TrafficMapHandler] Simlink v2 error: {e}.");
        };

        try
        {
            // True once ConnectAsync completes; any exception it throws is logged and gives false,
            // which the loop answers with a 5 s wait.
            await client.ConnectAsync();
            return true;
        }
        catch (Exception ex)
        {
            EventLogger.Log($"[TrafficMapHandler] Simlink v2 connect error: {ex.Message}");
            return false;
        }
    }

    private IEnumerator SendDataLoop()
    {
        while (true)
        {
            // Waits first, so the first send comes 2 s after the loop starts.
            yield return sendInterval;

            // Removals are applied before the snapshot, so an aircraft deleted from the map is not
            // sent again this cycle.
            ProcessPendingRemovals();

            // ToList takes a snapshot because the loop yields below and the manager's collection
            // may change between frames.
            List<Aircraft> activeAircraft = aircraftManager.ActiveAircraft.ToList();

            // Collect fields on the Unity main thread before offloading serialization
            var mapPayload = new List<TrafficMapData>(activeAircraft.Count + 1);
            var simlinkPayload = new List<SimlinkTrafficPosition>(activeAircraft.Count);
            int counter = 0;
            foreach (var ac in activeAircraft)
            {
                mapPayload.Add(BuildTrafficMapData(ac, false));
                simlinkPayload.Add(BuildSimlinkTrafficPosition(ac));
                // Yields one frame every 10 aircraft: 25 aircraft are read over three frames,
                // pausing after the 10th and 20th.
                if (++counter % 10 == 0) yield return null; // spread field reads across frames
            }

            // The player goes only into the map payload, flagged isPlayer; Simlink receives AI
            // traffic only.
            if (commonData.PlayerData.playerAircraft != null)
            {
                mapPayload.Add(BuildTrafficMapData(commonData.PlayerData.playerAircraft, true));
            }

            bool wsHasClients;
            // Only the count is read under the lock; with no browser connected, serialization is
            // skipped and lastPayloadJson keeps its older value.
            lock (clientsLock) { wsHasClients = wsClients.Count > 0; }

            if (wsHasClients)
            {
                var player = commonData.PlayerData.playerAircraft;
                string depIcao = player != null ? player.FlightPlan.planDepartureIcao : string.Empty;
                string arrIcao = player != null ? player.FlightPlan.planDestinationIcao : string.Empty;

                // Offload JSON serialization to a background thread
                var serializeTask = Task.Run(() =>
                    JsonConvert.SerializeObject(new { type = "aircraft-update", aircraft = mapPayload, icao_from = depIcao, icao_to = arrIcao }));

                // The coroutine checks each frame until the background serialization of mapPayload
                // finishes.
                yield return new WaitUntil(() => serializeTask.IsCompleted);

                string msgJson = serializeTask.Result;
                // Cached before the broadcast so a browser opening afterwards receives this
                // payload through SendInitialState.
                lastPayloadJson = msgJson;
                BroadcastToClients(msgJson);
            }

            if (socketAvailable)
            {
                // Not awaited; a failure shows up only as socketAvailable turning false inside
                // EmitTrafficAsync.
                EmitTrafficAsync(simlinkPayload);
            }
        }
    }

    /// <summary>
    /// For the player, state is Player, livery, timeTo, SID and STAR are empty, and timeFrom is the
    /// sim day name plus Zulu time, e.g. 45000 seconds gives 12:30Z; AI rows use their departure
    /// and arrival times.
    /// </summary>
    private TrafficMapData BuildTrafficMapData(Aircraft ac, bool isPlayer)
    {
        // Narrows values: latitude and longitude become float, heading and altitude are truncated
        // to whole numbers, e.g. 271.8 degrees becomes 271.
        var data = new TrafficMapData
        {
            callsign = ac.FlightPlan.planCallsign,
            lat = (float)ac.WorldPosition.worldCoord.latitude,
            lon = (float)ac.WorldPosition.worldCoord.longitude,
            heading = (int)ac.AircraftData.HeadingTrue,
            alt = (int)ac.AircraftData.Altitude,
            speed = ac.AircraftData.AirSpeedKnots,
            groundspeed = ac.AircraftData.GroundSpeedKnots,
            type = ac.AircraftData.IcaoType,
            state = isPlayer ? "Player" : ac.AILogicController.CurrentFlightState.ToString(),
            inSim = ac.AircraftData.InSim,
            onGround = ac.AircraftData.IsOnGround,
            isPlayer = isPlayer,
            icaoFrom = ac.FlightPlan.planDepartureIcao,
            icaoTo = ac.FlightPlan.planDestinationIcao,
            livery = isPlayer ? string.Empty : ac.AircraftData.TrafficTitle,
            timeFrom = isPlayer
                ? $"{(PlayerData.SimDaysWeek)commonData.PlayerData.simDayOfWeekNum} {TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay):hh\\:mm}Z"
                : StringUtilities.ZuluSecondsToTimeString(ac.AircraftData.zuluDepartTimeSeconds),
            timeTo = isPlayer
                ? string.Empty
                : StringUtilities.ZuluSecondsToTimeString(ac.AircraftData.zuluArrivalTimeSeconds),
            tailNumber = ac.AircraftData.TailNumber,
            sid = isPlayer ? string.Empty : ac.FlightPlan.assignedSid?.ProcedureName.text ?? string.Empty,
            star = isPlayer ? string.Empty : ac.FlightPlan.assignedStar?.ProcedureName.text ?? string.Empty,
            depRunway = ac.FlightPlan.planDepartRunway,
            arrRunway = ac.FlightPlan.planDestRunway,
            category = GetAircraftCategory(ac),
            lengthMeters = ac.AircraftData.AircraftLengthMeters
        };
        return data;
    }

    private static string GetAircraftCategory(Aircraft ac)
    {
        // Suffixes are tested in order: super_jet or heavy_jet give 4jet, any other _jet 2jet,
        // _turboprop 2prop and _prop 1prop; turboprop comes first because _turboprop also ends in
        // _prop.
        string configId = ac.AircraftPerformanceData.configId;
        // An empty configId, or one matching none of the suffixes, falls through to the wake-type
        // switch below.
        if (!string.IsNullOrEmpty(configId))
        {
            if (configId == "super_jet" || configId == "heavy_jet") return "4jet";
            if (configId.EndsWith("_jet")) return "2jet";
            if (configId.EndsWith("_turboprop")) return "2prop";
            if (configId.EndsWith("_prop")) return "1prop";
        }
        // Fallback: derive from wake turbulence category
        return ac.AircraftData.AirframeWakeType switch
        {
            AircraftData.WakeDesignation.Medium => "2jet",
            AircraftData.WakeDesignation.Large or AircraftData.WakeDesignation.Heavy => "4jet",
            _ => "1prop"
        };
    }

    private SimlinkTrafficPosition BuildSimlinkTrafficPosition(Aircraft ac)
    {
        // squawk stays 0 when the value is empty or not an integer, and 0 becomes a null
        // Transponder that is omitted, e.g. 7000 sends 7000 while an empty value or abc sends
        // nothing.
        int squawk = 0;
        if (!string.IsNullOrEmpty(ac.AircraftData.TransponderValue))
            int.TryParse(ac.AircraftData.TransponderValue, out squawk);

        // Position and speeds keep full double precision here, unlike the float map payload;
        // Attitude is an empty object because bank and pitch are never set.
        return new SimlinkTrafficPosition
        {
            Key = ac.AircraftData.TrafficExternalId,
            Aircraft = new SimlinkTrafficAircraftData
            {
                Callsign = ac.FlightPlan.planCallsign,
                Type = ac.AircraftData.IcaoType,
                Position = new SimlinkPosition
                {
                    Latitude = ac.WorldPosition.worldCoord.latitude,
                    Longitude = ac.WorldPosition.worldCoord.longitude
                },
                Altitude = new SimlinkAltitude { True = ac.AircraftData.Altitude },
                Speed = new SimlinkSpeed { Gs = ac.AircraftData.GroundSpeedKnots, Ias = ac.AircraftData.AirSpeedKnots },
                Heading = new SimlinkHeading { True = ac.AircraftData.HeadingTrue },
                Attitude = new SimlinkAttitude(),
                Transponder = squawk > 0 ? squawk : (int?)null
            }
        };
    }

    private async void EmitTrafficAsync(List<SimlinkTrafficPosition> payload)
    {
        try
        {
            // The list is wrapped in an object array so it goes as the single event argument.
            await client.EmitAsync("telemetry.traffic", new object[] { payload });
        }
        catch (Exception ex)
        {
            // Socket is dead — mark unavailable so the loop re-discovers immediately
            EventLogger.Log($"[TrafficMapHandler] Simlink v2 emit failed, marking disconnected: {ex.Message}");
            socketAvailable = false;
        }
    }

    /// <summary>
    /// Returns true if a TCP connection to <paramref name="address"/>:<paramref name="port"/>
    /// succeeds within 2 seconds — used to detect a listening Simlink instance.
    /// </summary>
    private async Task<bool> ServicePingAsync(string address, int port)
    {
        try
        {
            // The using disposes the client on every return, including when the timeout wins while
            // the connect is still pending.
            using var clientTcp = new TcpClient();
            Task connectTask = clientTcp.ConnectAsync(address, port);

            Task timeoutTask = Task.Delay(2000);

            // True only when the connect task finishes first and the socket reports connected; a
            // refused connection can finish first yet leaves Connected false.
            return await Task.WhenAny(connectTask, timeoutTask) == connectTask && clientTcp.Connected;
        }
        catch
        {
            return false;
        }
    }

    private void DisconnectAndDisposeSocket()
    {
        if (client == null) return;
        // The disconnect is started without awaiting; finally clears socketAvailable, disposes the
        // client and nulls it even if that call throws.
        try { client.DisconnectAsync(); }
        catch (Exception ex) { EventLogger.Log($"[TrafficMapHandler] Error disconnecting socket: {ex.Message}", true); }
        finally
        {
            socketAvailable = false;
            client.Dispose();
            client = null;
        }
    }

    private void OnApplicationQuit()
    {
        StopAllCoroutines();
        // Sent while the server still runs so open maps receive clear-all before their sessions
        // close.
        BroadcastToClients(JsonConvert.SerializeObject(new { type = "clear-all" }));
        StopTrafficMapServer();
        StopMdnsListener();
        DisconnectAndDisposeSocket();
    }

    private void OnDisable()
    {
        // Same teardown without the clear-all; after re-enabling, StartMapServerUpdater must be
        // called again, since OnEnable only sets s_instance.
        StopAllCoroutines();
        StopTrafficMapServer();
        StopMdnsListener();
        DisconnectAndDisposeSocket();
    }

    private void OnEnable()
    {
        s_instance = this;
    }

    /// <summary>WebSocket session for browser-based traffic map clients (served on port <see cref="TrafficMapPort"/>).</summary>
    public class TrafficMapClient : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            // Runs on a WebSocketSharp thread: the session is registered under the lock, then gets
            // the cached payload if a handler instance exists.
            lock (clientsLock) { wsClients.Add(this); }
            EventLogger.Log("[TrafficMapHandler] Traffic map client connected.");
            s_instance?.SendInitialState(this);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // Remove does nothing if the session was already dropped by a failed broadcast or by
            // StopTrafficMapServer.
            lock (clientsLock) { wsClients.Remove(this); }
            EventLogger.Log("[TrafficMapHandler] Traffic map client disconnected.");
        }

        protected override void OnError(ErrorEventArgs e)
        {
            EventLogger.Log($"[TrafficMapHandler] Traffic map client error: {e.Message}");
        }

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            try
            {
                // Only remove-aircraft with a non-empty callsign is queued; other types are
                // ignored and malformed JSON is swallowed by the empty catch.
                var msg = JsonConvert.DeserializeObject<TrafficMapMessage>(e.Data);
                if (msg?.type == "remove-aircraft" && !string.IsNullOrEmpty(msg.callsign))
                {
                    lock (pendingRemovals) { pendingRemovals.Add(msg.callsign); }
                }
            }
            catch { }
        }
    }

    [Serializable]
    private class TrafficMapMessage
    {
        public string type;
        public string callsign;
    }

    /// <summary>
    /// Serialized by Newtonsoft with the public field names as JSON keys; heading and alt are
    /// floats but always receive truncated whole numbers.
    /// </summary>
    public class TrafficMapData
    {
        public string callsign;
        public float lat;
        public float lon;
        public float heading;
        public float alt;
        public float speed;
        public float groundspeed;
        public string type;
        public string state;
        public string icaoFrom;
        public string icaoTo;
        public string timeFrom;
        public string timeTo;
        public string livery;
        public string tailNumber;
        public bool inSim;
        public bool onGround;
        public bool isPlayer;
        public string sid;
        public string star;
        public string depRunway;
        public string arrRunway;
        public string category;
        public float lengthMeters;
    }
}
