/*
 * Runs a WebSocket server on its own thread that keeps toolbar clients in sync with the player's
 * radio and ATC state, and turns their text commands into actions in the simulation. Game-side
 * calls and the speech and queued-action events become "Key: value" text lines that go to every
 * connected client. Each new connection gets a full state snapshot through InitialData. Incoming
 * commands are parsed by the nested Echo behavior and passed back to the singleton instance. The
 * running flag, the shared client list and the static message log link the server thread, the
 * socket callbacks and the game-side callers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Speech;
using AICommunicationSystem;
using Unity.Mathematics;
using UnityEngine;
using WebSocketSharp;
using WebSocketSharp.Server;

public class ToolbarServer : Singleton<ToolbarServer>
{
    [SerializeField] private CommonData commonData;
    [SerializeField] private BoolEvent onSetAutoRespondToggle;
    [SerializeField] private BoolEvent onSetAutoTuneRadioToggle;
    [SerializeField] private BoolValue awaitingFrequencyClear;
    [SerializeField] private StringValue requestSubmitted;
    
    [Serializable] public class ATCLogMessage //custom class for Server methods, all private methods do not require definition
    {
        public string From;
        public string Message;
        
        public ATCLogMessage(string from, string msg)
        {
            From = from;
            Message = msg;
        }
    }
    
    /// <summary>
    /// Every log entry since the type was loaded is kept here, so a client that sends "atc_log" can
    /// replay the whole history.
    /// </summary>
    public static List<ATCLogMessage> messages = new List<ATCLogMessage>();
    
    public static int Port = 41716;
    public bool IsToolbarServerRunning { get; private set; }
    private WebSocketServer wss;
    private Thread serverThread;
    private CancellationTokenSource cancellationTokenSource; //for thread cancellation
    /// <summary>
    /// Holds the open Echo sessions that broadcasts go to; Echo adds and removes itself under
    /// clientsLock.
    /// </summary>
    public static List<Echo> clients = new List<Echo>();

    // Lock object for synchronizing access to the clients list.
    private static readonly object clientsLock = new object();

    /// <summary>
    /// Action text last submitted from the toolbar. It is consumed and cleared when the
    /// queued-action flag changes.
    /// </summary>
    private string lastToolbarAction = string.Empty;
    
    //method to add to message log, call as .AddLogMessage
    public void AddLogMessage(string from, string msg, bool toPlayer)
    {
        // Renames the sender only for traffic not aimed at the player, so ("ATC", "Climb", false)
        // is stored as "ATCTraffic: Climb" while a call to the player keeps "ATC". The entry is
        // always logged, even while the server is down.
        if (!toPlayer && from == "ATC") from = "ATCTraffic";
        ATCLogMessage newMsg = new ATCLogMessage(from, msg); // new message for list and sending
        messages.Add(newMsg);
        
        if(IsToolbarServerRunning) SendMessageToAllClients(newMsg.From + ": " + newMsg.Message);
    }

    /// <summary>
    /// Sends the full state snapshot in a fixed order: facility, CPDLC code, both toggles, actions,
    /// D-ATIS block, then the queued action. It broadcasts to every client, not only the one that
    /// just connected.
    /// </summary>
    public void InitialData()
    {
        ControllerAI cont = commonData.PlayerData.playerAircraft.TunedControllerAI;
        if (cont != null)
        {
            SendMessageToAllClients("Facility: " + cont.CommDetails.commName);
            SendMessageToAllClients("CPDLCCode: " + cont.CPDLCLogonCode);
        }
        else
        {
            SendMessageToAllClients("Facility: Nothing Tuned");
            SendMessageToAllClients("CPDLCCode: ");
        }
        SendMessageToAllClients($"AutoTune: {commonData.AutoTuneRadio.Value.ToString().ToLower()}");
        SendMessageToAllClients($"AutoRespond: {commonData.AutoRespond.Value.ToString().ToLower()}");
        UpdateActions(commonData.PlayerData.playerAircraft.ReturnActionsToolbar());
        SendDATIS();
        if (awaitingFrequencyClear.Value) SendMessageToAllClients($"QueuedAction: {requestSubmitted.Value}");
        else SendMessageToAllClients("QueuedAction: ");
    }

    public void UpdateFacilityInitial()
    {
        ControllerAI facility = commonData.PlayerData.playerAircraft.TunedControllerAI;

        if (IsToolbarServerRunning && facility != null)
        {
            SendMessageToAllClients("Facility: " + facility.CommDetails.commName);
            SendMessageToAllClients("CPDLCCode: " + facility.CPDLCLogonCode);
        }
    }
    
    public void UpdateFacility(string facility)
    {
        if (IsToolbarServerRunning) SendMessageToAllClients($"Facility: {facility}");
    }

    public void UpdateActions(List<PlayerAction> actions)
    {
        // Walks the list, appends each visible name with a trailing comma, then drops the last
        // one. Shown A, hidden B and shown C gives "[A,C,]", which becomes "Actions: [A,C]". With
        // nothing visible it sends "Actions: []".
        if (!IsToolbarServerRunning) return;
        string stringToSend = "[";
        foreach (var action in actions)
        {
            if (action.showAction) stringToSend += action.actionName + ",";
        }
        stringToSend += "]";
        stringToSend = stringToSend.Replace(",]", "]");
        SendMessageToAllClients($"Actions: {stringToSend}");
    }
    
    public Aircraft GetPlayerAircraft()
    {
        return commonData.PlayerData.playerAircraft;
    }

    public void SetFrequency(string frequency)
    {
        // The frequency is only forwarded while the sim link reports a connection; otherwise the
        // request is silently dropped.
        if (Singleton<ServerCommunicator>.main.IsSimConnected) Singleton<ServerCommunicator>.main.SetCommFrequency(frequency);
    }
    
    public void SetAction(string action)
    {
        // Stored before the submission so the queued-action handler can report the toolbar's own
        // text rather than requestSubmitted.
        lastToolbarAction = action;
        commonData.PlayerData.playerAircraft.SubmitPlayerActionString(action);
    }

    public void SendAutoTune(bool value)
    {
        if(IsToolbarServerRunning) SendMessageToAllClients($"AutoTune: {value.ToString().ToLower()}"); //to lower is because lua is case sensitive
    }
    
    public void SendAutoRespond(bool value)
    {
        if(IsToolbarServerRunning) SendMessageToAllClients($"AutoRespond: {value.ToString().ToLower()}");
    }

    //these don't change single player, but they are in the case of multiplayer
    public void SetAutoTune(bool value)
    {
        // These only raise the bound events; the toggle's new value reaches clients through
        // SendAutoTune or SendAutoRespond when something calls them.
        onSetAutoTuneRadioToggle.Invoke(value);
    }
    
    public void SetAutoRespond(bool value)
    {
        onSetAutoRespondToggle.Invoke(value);
    }

    private void SetActionDisableState(SpeechInputState speechState)
    {
        if (!IsToolbarServerRunning) return;
        //all these flags are separate but are needed for disabling the toolbar actions
        if(speechState != SpeechInputState.NonPlayerSpeaking && speechState != SpeechInputState.AwaitingSpeech) return;
        if(!commonData.SpeechTargetIsPlayer.Value && !commonData.SpeechPlayingIsPlayer.Value) return; //this is flag means playing speech, other flag is target
        SendMessageToAllClients($"HideActions: {(speechState != SpeechInputState.None).ToString().ToLower()}");
    }
    
    public void SendDonut()
    {
        if (IsToolbarServerRunning)
            SendMessageToAllClients($"Donut:");
    }

    public void SendDATIS()
    {
        if (!IsToolbarServerRunning) return;
        
        // Only airports flagged as the player's are reported. With none found, nothing is sent,
        // not even the end marker.
        List<Airport> airportList = commonData.AirportData.Airports.FindAll(x => x.isPlayerAirport);
        if (airportList.Count == 0) return;

        foreach (var airport in airportList)
        {
            string text = airport.atis.text ?? "";   // avoids sending NULL and instead sends blank
            string infoLetter = airport.atisInformationLetter ?? "";
            string icao = airport.icaoId ?? "";
            // One line per airport, with fields split by '|', e.g. "DATIS: ABCD|C|wind calm".
            // Clients should collect these lines until DATIS_END arrives.
            SendMessageToAllClients($"DATIS: {icao}|{infoLetter}|{text}");
        }
            
        SendMessageToAllClients($"DATIS_END:");
    }

    private void OnAwaitingFrequencyClearChanged(bool value)
    {
        if (!IsToolbarServerRunning) return;
        if (value)
        {
            // When the flag turns on, text from a toolbar submission wins and requestSubmitted is
            // the fallback. Clearing it right after means a later request made elsewhere is not
            // reported under the old toolbar text.
            string sentAction = string.IsNullOrEmpty(lastToolbarAction) ? (requestSubmitted.Value ?? "") : lastToolbarAction; // prevents sending NULL and instead sends blank
            lastToolbarAction = string.Empty;
            SendMessageToAllClients($"QueuedAction: {sentAction}");
            return;
        }
        lastToolbarAction = string.Empty;
        SendMessageToAllClients("QueuedAction: ");
    }

    public void StartServer()
    {
        cancellationTokenSource = new CancellationTokenSource();
        // Creates a new token source on each start, so the retry check in RestartServerWithDelay
        // always reads the token of the latest attempt.
        serverThread = new Thread(() =>
        {
            StartWebSocketServer(cancellationTokenSource.Token);
        });
        serverThread.Start();
    }

    public void StopServer()
    {
        // The flag is cleared first so broadcasts stop and a pending retry sees the server as
        // down. Cancelling then lets the polling loop exit within about 100 ms, so Join does not
        // block for long.
        IsToolbarServerRunning = false;
        cancellationTokenSource?.Cancel();
        if (serverThread != null && serverThread.IsAlive)
        {
            serverThread.Join(); // Wait for the thread to exit gracefully.
        }
        // Covers the case where the thread already ended without stopping the socket; both paths
        // null wss, so a second Stop is skipped.
        if (wss != null)
        {
            wss.Stop();
            wss = null;
        }
    }

    private static void SendMessageToAllClients(string message)
    {
        // The lock is held for the whole send loop, so connects and disconnects wait until a
        // broadcast finishes.
        lock(clientsLock)
        {
            // Iterate over a copy of the list to avoid collection-modified exceptions.
            foreach (var client in new List<Echo>(clients))
            {
                if (client != null && client.Context?.WebSocket != null && client.Context.WebSocket.IsAlive)
                {
                    try
                    {
                        client.Context.WebSocket.Send(message);
                    }
                    catch (WebSocketException ex)
                    {
                        EventLogger.Log("Error sending to client: " + ex.Message, false);
                        // Removing from the live list is allowed here because the loop walks a
                        // copy; a client whose send fails stops getting later broadcasts.
                        clients.Remove(client);
                    }
                }
            }
        }
    }

    private void StartWebSocketServer(CancellationToken token)
    {
        try
        {
            wss = new WebSocketServer(Port);
            wss.AddWebSocketService<Echo>("/"); // Updated method to mount the service.
            wss.Start();
            // The running flag reflects whether the socket is actually listening, not just whether
            // Start returned.
            IsToolbarServerRunning = wss.IsListening;
            EventLogger.Log("WebSocket server started on ws://127.0.0.1:41716/", false);
        }
        catch (Exception e)
        {
            EventLogger.Log("Failed to start Toolbar WebSocket server: " + e.Message, true);
            // The failed attempt's thread ends here with the running flag still false, and that
            // flag is what the delayed retry checks.
            RestartServerWithDelay();
            return;
        }

        // Loop until a cancellation is requested.
        while (!token.IsCancellationRequested)
        {
            // Polls the token instead of blocking on it; 100 ms is the longest StopServer waits in
            // Join.
            Thread.Sleep(100);
        }

        // Cancellation has been requested: stop the server.
        if (wss != null)
        {
            wss.Stop();
            wss = null;
        }
    }

    /// <summary>
    /// The retry fires on a thread-pool task and starts again only if the server is still not
    /// running and was not stopped meanwhile, so a start that already succeeded is not doubled.
    /// </summary>
    private void RestartServerWithDelay()
    {
        EventLogger.Log("Restarting WebSocket server in 5 seconds...", false);
        Task.Delay(5000).ContinueWith(_ =>
        {
            // A StopServer call during the five-second wait cancels the token, which stops this
            // retry.
            if (!IsToolbarServerRunning && !cancellationTokenSource.IsCancellationRequested) StartServer();
        });
    }

    private void OnDestroy()
    {
        StopServer();
        serverThread = null;
        EventLogger.Log("WebSocket server stopped", false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Subscriptions are paired with OnDisable so a disabled component gets no speech or queue
        // updates.
        commonData.SpeechState.OnSpeechStateChange += SetActionDisableState;
        awaitingFrequencyClear.OnValueChanged += OnAwaitingFrequencyClearChanged;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        commonData.SpeechState.OnSpeechStateChange -= SetActionDisableState;
        awaitingFrequencyClear.OnValueChanged -= OnAwaitingFrequencyClearChanged;
    }

    /// <summary>
    /// WebSocketSharp makes one instance per connection, and each instance reaches the game state
    /// through the singleton.
    /// </summary>
    public class Echo : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            lock (clientsLock)
            {
                clients.Add(this);
            }
            EventLogger.Log("Toolbar client connected", false);
            // Runs after the client joins the list, so the new client gets the snapshot too.
            Singleton<ToolbarServer>.main.InitialData();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (clientsLock)
            {
                clients.Remove(this);
            }
            EventLogger.Log("Toolbar client disconnected", false);
        }

        protected override void OnError(ErrorEventArgs e)
        {
            EventLogger.Log("Toolbar client error: " + e.Message, false);
            // Check if the error is a WebSocketException
            if (e.Exception is WebSocketSharp.WebSocketException wsEx)
            {
                // A WebSocketException is logged a second time with its own message, after the
                // general error line.
                EventLogger.Log("WebSocketException in Echo: " + wsEx.Message, false);
            }
            base.OnError(e);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.Data == "atc_log")
            {
                foreach (var message in messages) //loop through messages and send them to the client
                {
                    // Replies only to the requesting session, in stored order, using the same
                    // "From: Message" format as live broadcasts.
                    Send($"{message.From}: {message.Message}");
                }
            }
            else if (e.Data.StartsWith("set_frequency:"))
            {
                // A limit of two keeps any later colons in the value, e.g. "set_frequency:118.300"
                // gives "118.300".
                var parts = e.Data.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    string frequency = parts[1].Trim();
                    Singleton<ToolbarServer>.main.SetFrequency(frequency);
                }
            }
            else if (e.Data.StartsWith("set_action:"))
            {
                var parts = e.Data.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    string action = parts[1].Trim();
                    Singleton<ToolbarServer>.main.SetAction(action);
                }
            }
            else if (e.Data.StartsWith("set_autorespond:"))
            {
                var parts = e.Data.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    // Matching ignores case and spaces, so " TRUE " turns the option on, while any
                    // other text, such as "yes", turns it off.
                    bool value = parts[1].Trim().ToLower() == "true";
                    Singleton<ToolbarServer>.main.SetAutoRespond(value);
                }
            }
            else if (e.Data.StartsWith("set_autotune:"))
            {
                var parts = e.Data.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    bool value = parts[1].Trim().ToLower() == "true";
                    Singleton<ToolbarServer>.main.SetAutoTune(value);
                }
            }
            else if (e.Data == "frequencies") // returns Freqencies List<ToolbarFrequencyEntry<string, string, string>> and/or Center ToolbarCenterEntry<string, string, string> values freq, facility name, 'Center' as JSON serializable lists
            {
                Aircraft aircraft = Singleton<ToolbarServer>.main.GetPlayerAircraft();
                Airport airport = aircraft.ReturnClosestAirport(); //used to grab facility frequencies
                // With no nearby airport the request gets no reply at all.
                if (airport == null) return;
                
                //build first pass
                string stringToSend = $"Frequencies: [";
                foreach(var comm in airport.comms)
                {
                    Frequency freq = comm.frequency;
                    // Center entries are skipped here because the center comes from the airspace
                    // lookup below.
                    if (freq == Frequency.Center) continue;
                    
                    ToolbarFrequencyEntry<string, string, string> message = new ToolbarFrequencyEntry<string, string, string>(comm.commValue, comm.commName, freq.ToString());
                    stringToSend += JsonConvert.SerializeObject(message) + ",";
                }
                
                //add on center
                FrequencyCenter center = AirspaceData.GetFrequencyCenter(aircraft.WorldPosition.worldCoord, 0d);
                // An empty result leaves no center entry. The trailing comma from the loop is then
                // removed by TrimEnd, giving "Frequencies: [{...}]", or "Frequencies: []" when
                // nothing was added.
                if (!center.IsEmpty)
                {
                    ToolbarCenterEntry<string, string, string, string> cent = new ToolbarCenterEntry<string, string, string, string>(center.Frequency.ToString(), center.RemoteName, "Center", (center.CpdlcLogonCode ?? ""));
                    stringToSend += JsonConvert.SerializeObject(cent);
                }
                
                //send data
                Send(stringToSend.TrimEnd(',') + "]");
            }
            else if (e.Data == "datis")
            {
                // The reply is broadcast to every client, not only the one that asked.
                Singleton<ToolbarServer>.main.SendDATIS();
            }
        }
    }
    
}
