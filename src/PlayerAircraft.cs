/*
 * Drives the player's aircraft inside the radio and traffic system: it copies position, heading,
 * altitude and speed from PlayerData into the shared Aircraft structures, tunes the primary radio
 * to a controller, a broadcast or nothing, and tunes the secondary radio to a generated ATIS.
 * Player transmissions reach the tuned controller through event subscriptions, through a string
 * buffer drained each Update, or through lookups by action name. Each lookup checks the action
 * stack, where pending responses win over requests. A buffered submission waits in a coroutine
 * until the controller's radio is ready, and retuning to a controller cancels it. In the editor,
 * Update also moves the aircraft along a debug orbit, pushback, taxi, log replay or free-flight
 * path by writing back into PlayerData.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Pathing.RunwayExitDatabase;

public class PlayerAircraft : Aircraft
{
    [Header("Player Aircraft")]
    [SerializeField] private StringEvent onTryTuneFrequency;
    [SerializeField] private StringEvent onSetRadioTitle1;
    [SerializeField] private StringEvent onSetRadioTitle2;
    [SerializeField] private PlayerActionStack actionStack;
    [SerializeField] private CommDetailsValue tunedFrequencyValue;
    [SerializeField] private FrequencyManagement.ReturnControllerByCommEvent onFrequencyRequestByComm;
    [SerializeField] private PlayerActionEvent onPlayerActionSubmitted;
    [SerializeField] private StringEvent onPlayerTextActionSubmitted;
    [SerializeField] private AtisSpeechEngine atisProxyPrefab;
    [SerializeField] public VoidEvent onStopAllSpeechAndReset;
    [SerializeField] public BoolValue lockSpeechFile;
    [SerializeField] public BoolValue awaitingFrequencyClear;
    [SerializeField] private StringValue requestSubmitted;

    /// <summary>
    /// The ATIS instance playing on the secondary radio. Retuning that radio destroys it, and
    /// SetRadioTitle2Async reads it to tell whether it is still alive.
    /// </summary>
    private AtisSpeechEngine atisProxyInstance;
    /// <summary>
    /// Time.time of the last nearest-airport lookup. CacheAndReturnTransitionLevel compares it with
    /// the 30 second duty cycle to decide whether to search again.
    /// </summary>
    private float cachedTransLevelStartTime;
    /// <summary>
    /// A copy of the last request set pushed to the action stack. RefreshRequestActions compares it
    /// with a new set so an unchanged list is not pushed again.
    /// </summary>
    private List<AICommunicationSystem.PlayerAction> cachedActions = new List<AICommunicationSystem.PlayerAction>();
    /// <summary>
    /// Feet. 18000 is used until the first nearest-airport lookup succeeds, and again after a
    /// lookup finds no airport.
    /// </summary>
    private int cachedTransitionLevel = 18000;
    private const float cachedTransLevelDutyCycle = 30f;
    /// <summary>
    /// Holds at most one pending action name. Each call to the one-argument
    /// SubmitPlayerActionString overwrites it, so only the last name set before the next Update is
    /// processed.
    /// </summary>
    private string playerActionToolbarBuffer = string.Empty;
    /// <summary>
    /// Handle of the running SubmitPlayerActionAsync, kept so StopSubmitPlayerActionAsync can
    /// cancel it when the radio is retuned.
    /// </summary>
    private Coroutine playerRequestCoroutine;

    private int CachedTransitionLevel
    {
        // Each read can trigger a nearest-airport search, because the getter goes through the
        // duty-cycle check in CacheAndReturnTransitionLevel.
        get { return CacheAndReturnTransitionLevel(); }
    }
    
    /// <summary>
    /// Set from outside to ask for a self-announcement on the next controller tune. It is cleared
    /// on every exit of AnnounceSelfAsync and whenever auto-respond is off at tune time.
    /// </summary>
    private bool announceOnFrequencyChange = false;
    /// <summary>
    /// Stops TryTuneFrequency from starting a second AnnounceSelfAsync while one is still waiting
    /// for the radio.
    /// </summary>
    private bool announceSelfRunning;
    /// <summary>
    /// Stays true from the start of SubmitPlayerActionAsync until it ends or is stopped. While it
    /// is true, the one-argument SubmitPlayerAction ignores new actions.
    /// </summary>
    private bool isPlayerActionSubmitted;
    /// <summary>
    /// False until the first replay frame has picked the starting point nearest the player. It is
    /// reset when replay ends or is switched off.
    /// </summary>
    private bool logReplayInitialized;

    public override WorldPosition WorldPosition
    {
        get
        {
            // The base position is overwritten with the player's live coordinate on every read, so
            // callers never see a stale position.
            base.WorldPosition.worldCoord = commonData.PlayerData.PlayerWorldCoord;
            return base.WorldPosition;
        }
    }

    public override AircraftData AircraftData
    {
        get
        {
            // Every read refreshes the base data from PlayerData. A value that a debug routine has
            // just written to PlayerData is therefore visible on the next access in the same
            // frame.
            base.AircraftData.SetHeadingMagnetic(commonData.PlayerData.magneticHeading);
            base.AircraftData.SetHeadingTrue(commonData.PlayerData.trueHeading);
            base.AircraftData.SetIsOnGround(commonData.PlayerData.isOnGround);
            base.AircraftData.SetTransponderValue(commonData.PlayerData.transponderValue);
            // Above the transition level the reported altitude is pressure altitude, and at or
            // below it the altitude is indicated altitude. With a level of 18000 and 21000 ft,
            // pressure altitude is used. When the level call returns -1 because no airport was
            // found, any altitude of 0 or more selects pressure altitude.
            base.AircraftData.SetAltitude((CachedTransitionLevel < (int)commonData.PlayerData.altitude) ? commonData.PlayerData.pressureAltitude : commonData.PlayerData.altitude);
            base.AircraftData.SetAirSpeedKnots(commonData.PlayerData.airspeedKnots);
            base.AircraftData.SetGroundSpeedKnots(commonData.PlayerData.groundVelocity);
            return base.AircraftData;
        }
    }

    public override ControllerVoices.ControllerCharacter ReturnCharacter()
    {
        // The player's voice comes from the auto-respond character set. A local voice index is
        // picked at random within that character's min/max range on each call.
        ControllerVoices.ControllerCharacter currentCharacter = commonData.AutoRespondCharacterSet.CurrentAutoRespondCharacter;
        SetCharacterLocalIndex(Random.Range(currentCharacter.LocalVoiceIndexMinMax.x, currentCharacter.LocalVoiceIndexMinMax.y));
        return commonData.AutoRespondCharacterSet.CurrentAutoRespondCharacter;
    }

    public override void SetControllerAI(AICommunicationSystem.ControllerAI controllerAI)
    {
        // Setting the controller also rebuilds the request actions, so the toolbar matches the
        // newly tuned controller straight away.
        base.SetControllerAI(controllerAI);
        RefreshRequestActions(controllerAI);
    }

    public void RefreshRequestActions(AICommunicationSystem.ControllerAI controllerAI)
    {
        // The controller builds the player's possible requests from its current tasks. An empty or
        // null result clears the request half of the stack.
        List<AICommunicationSystem.PlayerAction> actions = controllerAI.ReturnPlayerRequestFromTasks(this);

        if(actions == null || actions.Count == 0)
        {
            actionStack.ClearRequestActions();
            return;
        }

        // The same action set is not pushed again while the stack still holds it.
        if (actionStack.HasRequestActions && ObjectUtilities.ListsAreEqualIgnoreOrder(cachedActions, actions)) { return; }

        // ToList keeps a separate copy of the list, so later changes to the controller's returned
        // list cannot make the next equality check pass by mistake.
        cachedActions = actions.ToList();
        actionStack.AddRequestActions(actions, true);
    }

    public void SetAnnounceOnFrequencyChange(bool state)
    {
        announceOnFrequencyChange = state;
    }

    public void TryTuneFrequency(string commValue)
    {
        // With cockpit radio controls on and COM1 switched off, the radio is treated as dead.
        // Nothing is tuned, both action lists are cleared and the aircraft leaves its controller's
        // registry.
        if (commonData.CockpitRadioControls.Value && !commonData.PlayerData.comm1On)
        {
            tunedFrequencyValue.SetValue(null);
            onSetRadioTitle1.Invoke(Constants.radio1Off);
            actionStack.ClearRequestActions();
            actionStack.ClearResponseActions();

            if(TunedControllerAI)
            {
                TunedControllerAI.UnregisterAircraft(this);
            }
            TunedControllerAI = null;
            return;
        }

        // The event handler maps the frequency string to a controller, or to null when no
        // controller answers on it.
        AICommunicationSystem.ControllerAI controllerAI = onFrequencyRequestByComm.Invoke(this, commValue);

        if (controllerAI == null)
        {
            actionStack.ClearRequestActions();
            actionStack.ClearResponseActions();

            if (TunedControllerAI)
            {
                TunedControllerAI.UnregisterAircraft(this);
            }

            TunedControllerAI = null;

            // With no controller, the trimmed frequency may still match a broadcast station. That
            // station gets a display-only CommDetails with Frequency.None, so no controller logic
            // is attached to it.
            string normalizedFrequency = StringUtilities.TrimFrequency(commValue);
            if (FrequencyManagement.BroadcastFrequencies.TryGetDisplayName(normalizedFrequency, out string broadcastName))
            {
                // Speech that is playing and the transcription are reset before showing the
                // broadcast, the same as when tuning a controller.
                onStopAllSpeechAndReset.Invoke();
                commonData.SpeechTranscription.ClearTranscription();
                lockSpeechFile.SetValue(false);
                CommDetails broadcastComm = new CommDetails(normalizedFrequency)
                {
                    frequency = Frequency.None,
                    commName = broadcastName,
                    commNameTitle = broadcastName
                };
                tunedFrequencyValue.SetValue(broadcastComm);
                onSetRadioTitle1.Invoke(broadcastComm.commNameTitle);
                return;
            }

            // An unknown frequency leaves the radio showing the "nothing tuned" title.
            tunedFrequencyValue.SetValue(null);
            onSetRadioTitle1.Invoke(Constants.nothingTuned);
        }
        else
        {
            onStopAllSpeechAndReset.Invoke();
            commonData.SpeechTranscription.ClearTranscription();
            lockSpeechFile.SetValue(false);
            tunedFrequencyValue.SetValue(controllerAI.CommDetails);
            onSetRadioTitle1.Invoke(controllerAI.CommDetails.commNameTitle);
            // A submission still waiting for the old controller is cancelled before the new
            // controller is set. Otherwise it would go to the new frequency once that radio became
            // ready.
            StopSubmitPlayerActionAsync();
            SetControllerAI(controllerAI);

            // Auto-respond off discards any pending announce request, so it does not fire on a
            // later tune after auto-respond is turned back on.
            if (!commonData.AutoRespond.Value)
            {
                announceOnFrequencyChange = false;
                return;
            }

            if (!announceOnFrequencyChange) { return; }
            if (announceSelfRunning) { return; }
            StartCoroutine(AnnounceSelfAsync());
        }


    }

    private int CacheAndReturnTransitionLevel()
    {
        //check airport database against player coordinates, save value in ram for duty cycle
        if(Time.time - cachedTransLevelStartTime > cachedTransLevelDutyCycle || cachedTransitionLevel == -1)
        {
            cachedTransLevelStartTime = Time.time;
            Airport closestAirport = ReturnClosestAirport();

            // With no airport nearby, this call returns -1 while 18000 is stored, so later calls
            // inside the same duty cycle return 18000.
            if (closestAirport == null)
            {
                cachedTransitionLevel = 18000;
                return -1;
            }

            cachedTransitionLevel = closestAirport.transitionLevel;
            
        }

        return cachedTransitionLevel;
        
    }

    /// <summary>
    /// Sends the announce transmission once for the newly tuned controller. Every exit clears both
    /// announceSelfRunning and announceOnFrequencyChange, so a later tune can start it again.
    /// </summary>
    private IEnumerator AnnounceSelfAsync()
    {
        announceSelfRunning = true;

        if (TunedControllerAI == null)
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;

        }

        // A null action means the controller offers no announce for this aircraft, so nothing is
        // sent.
        AICommunicationSystem.PlayerAction announceAction = TunedControllerAI.TryReturnAnnounceAction(this);

        if (announceAction == null)
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }

        //if we are using LLM, LLM needs to be ready before speaking
        if(TunedControllerAI.RadioCommsReady)
        {
            // When the radio is already ready, a one second pause comes before speaking. Otherwise
            // the loop below polls every frame until it is ready or the controller is gone.
            yield return new WaitForSeconds(1f);
        }
        while (TunedControllerAI != null && !TunedControllerAI.RadioCommsReady)
        {
            yield return null;
        }

        // Re-checked after waiting, because the aircraft may have been announced, or the radio
        // retuned to no controller, during the wait.
        if(TunedControllerAI == null || TunedControllerAI.ReturnAircraftAnnounced(this))
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }

        // The phrase is picked at random from the action's transmission and sent as a generic
        // communication, not through the player-action path.
        TextSpeakPhrase announcePhrase = announceAction.transmission.ReturnRandomPhrase();
        AICommunicationSystem.GenericPlayerAutoScript genericPlayerAutoscript = new AICommunicationSystem.GenericPlayerAutoScript(this, TunedControllerAI, false, announcePhrase);
        TunedControllerAI.SubmitGenericCommunication(this, genericPlayerAutoscript);

        announceOnFrequencyChange = false;
        announceSelfRunning = false;
    }

    /// <summary>
    /// Tunes the secondary radio to an ATIS. The frequency only counts when the departure or
    /// destination airport of the flight plan lists it as ATIS.
    /// </summary>
    public void TryTuneSecondaryAtis(string commValue)
    {

        if (commonData.CockpitRadioControls.Value && !commonData.PlayerData.comm2On)
        {
            onSetRadioTitle2.Invoke(Constants.radio2Off);
            return;
        }

        // Any ATIS already playing is stopped and its object destroyed before a new one is
        // considered, even when the new frequency turns out not to be ATIS.
        if (atisProxyInstance)
        {
            atisProxyInstance.StopAtis();
            Destroy(atisProxyInstance.gameObject);
            onSetRadioTitle2.Invoke(string.Empty);
        }

        string departureIcao = this.FlightPlan.planDepartureIcao;
        string destinationIcao = this.FlightPlan.planDestinationIcao;

        Dictionary<string, Airport> airportsByIcao = commonData.AirportData.AirportsByIcao;


        string[] destinationAirports = {departureIcao, destinationIcao};

        // Index 0 is the departure airport and index 1 the destination, in the same order as
        // destinationAirports. Airports missing from the database stay false.
        bool[] setAtis = new bool[2];
        for (int i = 0; i < 2; i++)
        {
            if (!airportsByIcao.ContainsKey(destinationAirports[i])) { continue; }

            if(airportsByIcao[destinationAirports[i]].ReturnFrequencyByComm(commValue) == Frequency.ATIS)
            {
                setAtis[i] = true;
            }
        }

        Airport useAirport;
        string airportIcao;

        // When both flight-plan airports use this frequency for ATIS, the nearest airport decides,
        // and it must also list the frequency as ATIS. A nearest airport that is not in the flight
        // plan can still qualify this way.
        if (setAtis[0] && setAtis[1])
        {
            Airport closestAirport = ReturnClosestAirport();

            if (closestAirport == null)
            {
                return;
            }

            if (closestAirport.ReturnFrequencyByComm(commValue) != Frequency.ATIS) { return; }

            useAirport = closestAirport;
            airportIcao = closestAirport.icaoId;
            
        }
        else if (setAtis[0])
        {
            useAirport = airportsByIcao[departureIcao];
            airportIcao = departureIcao;
        }
        else if (setAtis[1])
        {
            useAirport = airportsByIcao[destinationIcao];
            airportIcao = destinationIcao;
        }
        else
        {
            return;
        }

        // The title shows "(Generating ICAO ATIS)" until SetRadioTitle2Async sees the proxy
        // playing and switches it to "ICAO ATIS".
        atisProxyInstance = Instantiate(atisProxyPrefab);
        WorldCoordinate worldCoord = useAirport.WorldCoord;

        onSetRadioTitle2.Invoke("(Generating " + airportIcao + " ATIS)");

        atisProxyInstance.GenerateAtis(useAirport.icaoId, worldCoord, commonData, true);

        StartCoroutine(SetRadioTitle2Async(airportIcao));

    }

    /// <summary>
    /// Player speed comes from PlayerData, so speed requests from the traffic logic have no effect.
    /// </summary>
    public override void SetDesiredSpeed(float speed)
    {
        //no-op
    }

    public override float ReturnSpeedMetersPerSecond()
    {
        // Knots to meters per second. For example, 100 kt ground speed gives about 51.4 m/s.
        return this.AircraftData.GroundSpeedKnots * 0.5144444f;
    }

    /// <summary>
    /// Base and minimum speed both equal the current ground speed, because the player has no
    /// separate speed profile.
    /// </summary>
    public override float ReturnBaseSpeedMetersPerSecond()
    {
        return ReturnSpeedMetersPerSecond();
    }

    public override float ReturnMinSpeedMetersPerSecond()
    {
        return ReturnSpeedMetersPerSecond();
    }

    IEnumerator SetRadioTitle2Async(string airportIcao)
    {
        //just kick out if we closed the atis during the custom speech loading
        if (!atisProxyInstance) { yield break; }
        // Polls once per frame. The loop ends when the proxy starts playing or is destroyed by a
        // retune, and a destroyed proxy leaves the title unchanged.
        while (atisProxyInstance && !atisProxyInstance.IsPlayingAtis)
        {
            yield return null;
        }

        if (!atisProxyInstance) { yield break; }
        onSetRadioTitle2.Invoke(airportIcao + " ATIS");
    }

    public void SubmitPlayerActionString(string actionName)
    {
        //this allows a virtual toolbar to process queued actions with a single callable method in the inspector
        playerActionToolbarBuffer = actionName;
    }

    /// <summary>
    /// Looks up the named action and submits it right away. Only responses are searched when any
    /// exist, and only requests otherwise. generateVoice is inverted into the doNotGenerateSpeech
    /// flag, and the first match by name wins.
    /// </summary>
    public void SubmitPlayerActionString(string actionName, bool generateVoice)
    {
        EventLogger.Log("[PlayerAction] TEA SumbitPlayerActionString: " + actionName);
        //finds action by string and submits it
        if (actionStack.HasResponses)
        {
            for (int i = 0; i < actionStack.ResponseActions.Count; i++)
            {
                if (actionStack.ResponseActions[i].actionName == actionName)
                {
                    SubmitPlayerAction(actionStack.ResponseActions[i], !generateVoice);
                    return;
                }
            }
        }
        else
        {
            for (int i = 0; i < actionStack.RequestActions.Count; i++)
            {
                if (actionStack.RequestActions[i].actionName == actionName)
                {
                    SubmitPlayerAction(actionStack.RequestActions[i], !generateVoice);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Runs each Update once the application is ready. The buffer is emptied before the lookup, so
    /// a name that matches nothing is dropped and is not retried.
    /// </summary>
    public void ProcessPlayerActionStringFromBuffer()
    {
        if (string.IsNullOrEmpty(playerActionToolbarBuffer)) { return; }

        string submitString = playerActionToolbarBuffer;
        playerActionToolbarBuffer = string.Empty;
        
        // A match goes through the coroutine path, which waits for the radio and blocks
        // overlapping submissions. The two-argument overload does not.
        if (actionStack.HasResponses)
        {
            for (int i = 0; i < actionStack.ResponseActions.Count; i++)
            {
                if (actionStack.ResponseActions[i].actionName == submitString)
                {
                    SubmitPlayerAction(actionStack.ResponseActions[i]);
                    return;
                }
            }
        }
        else
        {
            for (int i = 0; i < actionStack.RequestActions.Count; i++)
            {
                if (actionStack.RequestActions[i].actionName == submitString)
                {
                    SubmitPlayerAction(actionStack.RequestActions[i]);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returns a new list each time, so the GUI can hold or change it without touching the action
    /// stack. Pending responses replace requests.
    /// </summary>
    public List<AICommunicationSystem.PlayerAction> ReturnActionsToolbar()
    {
        //primary entry point
        //this is the main interface for the GUI toolbar to get the requests and responses needed
        if (!actionStack.HasResponses)
        {
            return actionStack.RequestActions.ToList();
        }
        else
        {
            return actionStack.ResponseActions.ToList();
        }
    }

    private void SubmitPlayerAction(AICommunicationSystem.PlayerAction invokeAction)
    {
        // Ignored with no controller tuned, or while an earlier submission is still waiting for
        // the radio.
        if (TunedControllerAI == null) { return; }
        if (isPlayerActionSubmitted) { return; }
        // A submenu expander transmits nothing. It opens its submenu, and the request list is
        // rebuilt so the toolbar shows the submenu's entries.
        if (invokeAction.isSubMenuExpander)
        {
            invokeAction.OnSubMenuExpand();
            RefreshRequestActions(TunedControllerAI);
            return;
        }

        playerRequestCoroutine = StartCoroutine(SubmitPlayerActionAsync(invokeAction));
    }

    private IEnumerator SubmitPlayerActionAsync(AICommunicationSystem.PlayerAction invokeAction)
    {
        // The flags are set only after the controller check. An early exit leaves
        // awaitingFrequencyClear and isPlayerActionSubmitted unchanged.
        if(TunedControllerAI == null) { yield break; }

        isPlayerActionSubmitted = true;
        awaitingFrequencyClear.SetValue(true);
        requestSubmitted.SetValue(invokeAction.actionName);

        //wait until the requests wake up
        while(!ReturnCommsReady())
        {
            yield return null;
        }

        EventLogger.Log("[PlayerAction] " + invokeAction.actionName);
        // The action is regenerated before a phrase is picked, so the phrase reflects current data
        // rather than the data from when the action was listed.
        invokeAction.RegenerateAction();
        TextSpeakPhrase phrase = invokeAction.transmission.ReturnRandomPhrase();
        AICommunicationSystem.GenericPlayerAutoScript script = new AICommunicationSystem.GenericPlayerAutoScript(this, TunedControllerAI, false, phrase);

        // false means speech is generated for this transmission.
        TunedControllerAI.SubmitPlayerActionCommunication(this, script, invokeAction, false);

        if(invokeAction.cacheTranscription)
        {
            commonData.SpeechTranscription.CacheTranscription();
        }

        awaitingFrequencyClear.SetValue(false);
        isPlayerActionSubmitted = false;
    }

    /// <summary>
    /// Called when the radio is retuned to a controller. It stops the waiting coroutine and clears
    /// the two flags that the coroutine would have cleared at its end. requestSubmitted keeps its
    /// last value.
    /// </summary>
    private void StopSubmitPlayerActionAsync()
    {

        if(playerRequestCoroutine == null) { return; }
        StopCoroutine(playerRequestCoroutine);
        awaitingFrequencyClear.SetValue(false);
        isPlayerActionSubmitted = false;
    }

    /// <summary>
    /// Immediate submission used for lookups by name. It does not check isPlayerActionSubmitted,
    /// does not wait for ReturnCommsReady and does not expand submenus.
    /// </summary>
    private void SubmitPlayerAction(AICommunicationSystem.PlayerAction invokeAction, bool doNotGenerateSpeech)
    {
        EventLogger.Log("SubmitPlayerActionDebug: " + invokeAction.actionName);
        if(TunedControllerAI == null) { return; }
        invokeAction.RegenerateAction();
        TextSpeakPhrase phrase = invokeAction.transmission.ReturnRandomPhrase();
        AICommunicationSystem.GenericPlayerAutoScript script = new AICommunicationSystem.GenericPlayerAutoScript(this, TunedControllerAI, false, phrase);
        TunedControllerAI.SubmitPlayerActionCommunication(this, script, invokeAction, doNotGenerateSpeech);
        if (invokeAction.cacheTranscription)
        {
            commonData.SpeechTranscription.CacheTranscription();
        }
    }

    /// <summary>
    /// Free text from the player is parsed into a phrase for the controller's region. It is sent
    /// with a null action and with speech generation off.
    /// </summary>
    private void SubmitPlayerTextAction(string inputText)
    {
        if (TunedControllerAI == null) { return; }
        TextSpeakPhrase phrase = StringUtilities.ParseLLMResponse(inputText, false, TunedControllerAI.Region, commonData);
        AICommunicationSystem.GenericPlayerAutoScript script = new AICommunicationSystem.GenericPlayerAutoScript(this, TunedControllerAI, false, phrase);
        TunedControllerAI.SubmitPlayerActionCommunication(this, script, null, true);
    }

    /// <summary>
    /// Also true while the controller is communicating with the player's own aircraft. This lets
    /// the player answer in the middle of an exchange without waiting for the radio to become
    /// ready.
    /// </summary>
    private bool ReturnCommsReady()
    {
        if (TunedControllerAI == null) { return false; }
        return TunedControllerAI.RadioCommsReady || (TunedControllerAI.State == AICommunicationSystem.ControllerAI.AIState.Communicating && TunedControllerAI.StateMachine.CommunicatingAircraft && TunedControllerAI.StateMachine.CommunicatingAircraft.IsPlayer);
    }

    protected override void Start()
    {
        base.Start();
        tunedFrequencyValue.SetValue(null);

        // Outside the editor the debug model is destroyed. RunDebugFlight returns at once there,
        // so it never touches the missing model.
        if(!Application.isEditor)
        {
            Destroy(debugModel);
        }

        // Starting the duty-cycle clock here means the first transition-level read within 30
        // seconds returns the default 18000 without searching.
        cachedTransLevelStartTime = Time.time;
        commonData.PlayerData.RegisterPlayerAircraft(this);

        drawLivePath = true;
        drawTod = true;

        this.SpeaksTree = false;
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Each subscription added here is removed in OnDisable, so a disabled aircraft receives no
        // tune or submission events.
        onTryTuneFrequency.OnEvent += TryTuneFrequency;
        onPlayerActionSubmitted.OnEvent += SubmitPlayerAction;
        onPlayerTextActionSubmitted.OnEvent += SubmitPlayerTextAction;
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        onTryTuneFrequency.OnEvent -= TryTuneFrequency;
        onPlayerActionSubmitted.OnEvent -= SubmitPlayerAction;
        onPlayerTextActionSubmitted.OnEvent -= SubmitPlayerTextAction;
    }

    protected override void Update()
    {
        base.Update();

        // Until the application is ready, buffered action names stay in the buffer and the debug
        // motion does not run.
        if (!commonData.ApplicationReady.Value) { return; }
        ProcessPlayerActionStringFromBuffer();
        RunDebugFlight();
    }

    /// <summary>
    /// Editor-only debug motion. Modes are checked in a fixed order: circle, pushback, taxi, log
    /// replay, then free flight with auto climb and auto heading. Each active mode up to replay
    /// returns, so it overrides the ones after it.
    /// </summary>
    private void RunDebugFlight()
    {
        if (!Application.isEditor) { return; }

        float heading = AircraftData.HeadingTrue;
        float pitch = AircraftData.Pitch;
        float roll = AircraftData.Roll;

        Quaternion targetRotation = Quaternion.Euler(pitch, heading, roll);

        // The debug model follows the reported heading, pitch and roll. Its drawn position depends
        // only on the reported altitude.
        debugModel.transform.rotation = Quaternion.Slerp(debugModel.transform.localRotation, targetRotation, Time.deltaTime * 50f);
        Vector3 modelDrawPosition = GizmoUtilities.ReturnGizmoDrawPosition(Vector3.zero, AircraftData.Altitude);
        debugModel.transform.position = modelDrawPosition;

        PlayerData playerData = commonData.PlayerData;
        if (playerData.EnableDebugCircle)
        {
            // --- Circle orbit override for navigation review ---
            // Overrides heading, altitude, and speed each frame (similar to
            // EnableDebugPushback) so the pilot can inspect the display/GPS
            // position while the plane flies a constant orbit.
            playerData.trueHeading = NormalizeHeading(playerData.trueHeading + playerData.CircleTurnRate * Time.deltaTime);
            // Magnetic heading is set equal to true heading, so the orbit has no magnetic
            // variation.
            playerData.magneticHeading = playerData.trueHeading;
            playerData.altitude = playerData.CircleAltitudeFeet;
            playerData.pressureAltitude = playerData.CircleAltitudeFeet;
            playerData.airspeedKnots = playerData.CircleSpeedKnots;

            // Compute wind-adjusted ground speed (mirrors EnableDebugFlight path)
            playerData.playerAircraft.AircraftData.CalculateGroundSpeedDifferential(
                playerData.ambientWindDirection, playerData.ambientWindVelocity, playerData.altitude);
            // Ground speed is the orbit airspeed plus the wind differential. For example, 120 kt
            // with a -15 kt headwind differential gives 105 kt.
            playerData.groundVelocity = playerData.CircleSpeedKnots + playerData.playerAircraft.AircraftData.GroundSpeedDifferentialKnots;

            // Move forward using wind-adjusted ground speed
            Vector3 forward = Quaternion.Euler(0, playerData.trueHeading, 0) * Vector3.forward;
            // Knots converted to meters per second, then scaled by 0.1 and the frame time to get
            // this frame's displacement, which is converted back to latitude and longitude.
            float distancePerFrame = playerData.groundVelocity * 0.5144444f;
            WorldCoordinate newCoord = TransformUtilities.InverseTransformCoord(forward * distancePerFrame * 0.1f * Time.deltaTime, commonData.PlayerData);
            commonData.PlayerData.playerLatitude = newCoord.latitude;
            commonData.PlayerData.playerLongitude = newCoord.longitude;
            return;
        }

        if (playerData.EnableDebugPushback)
        {
            // Lazy-initialize: compute pushback path on first frame
            if (playerData.debugPushbackPositions == null)
            {
                List<Pathing.TaxiPoint> debugPath = TaxiReadback.taxiPointPath;
                if (debugPath == null || debugPath.Count < 2)
                {
                    playerData.EnableDebugPushback = false;
                }
                else
                {
                    List<WorldPosition> pushback = commonData.AirportData.Airports[0].airportInstance.Pathing.
                        PathCalculator.CalculatePushbackPath(debugPath, this);
                    if (pushback == null || pushback.Count < 2)
                    {
                        playerData.EnableDebugPushback = false;
                    }
                    else
                    {
                        playerData.debugPushbackPositions = pushback;
                        playerData.debugPushbackIndex = 0;
                    }
                }
            }

            if (playerData.debugPushbackPositions != null)
            {
                // Moving past the last pushback point ends the mode and clears the path, so the
                // next enable builds a fresh path.
                if (playerData.debugPushbackIndex >= playerData.debugPushbackPositions.Count)
                {
                    playerData.EnableDebugPushback = false;
                    playerData.debugPushbackPositions = null;
                    return;
                }
                else
                {
                    // Direction from aircraft to pushback point (tail of plane is at Zero)
                    Vector3 toPoint = playerData.debugPushbackPositions[playerData.debugPushbackIndex].Position;
                    float mag = toPoint.magnitude;
                    Vector3 flatToPoint = mag > 0.001f ? toPoint / mag : Vector3.forward;
                    float pushbackHeading = PositionUtilities.ReturnHeadingFromVector(flatToPoint);

                    // Pushback moves tail toward the point, so nose faces away
                    float noseHeading = (pushbackHeading + 180f) % 360f;
                    float headingDelta = Mathf.Abs(Mathf.DeltaAngle(playerData.trueHeading, noseHeading));

                    // Slow turn rate while backing (20 deg/s)
                    playerData.trueHeading = TurnTowardsHeading(playerData.trueHeading, noseHeading, 20f * Time.deltaTime);
                    playerData.magneticHeading = playerData.trueHeading;

                    // Towing creates low constant speed, slower when turning hard
                    int pushSpeed = headingDelta > 30f ? 3 : 5;
                    playerData.airspeedKnots = pushSpeed;
                    playerData.groundVelocity = pushSpeed;

                    // Forward-only motion (pushback always moves nose away from tail)
                    Vector3 forward = Quaternion.Euler(0, pushbackHeading, 0) * Vector3.forward;
                    float distanceThisFrame = pushSpeed * 0.5144444f;
                    WorldCoordinate newCoord = TransformUtilities.InverseTransformCoord(forward * distanceThisFrame * 0.1f * Time.deltaTime, playerData);
                    playerData.playerLatitude = newCoord.latitude;
                    playerData.playerLongitude = newCoord.longitude;

                    // Advance to next point when close enough
                    if (mag < 2.0f)
                    {
                        playerData.debugPushbackIndex++;
                    }
                    return;
                }
            }

        }

        if (playerData.EnableDebugTaxi)
        {
            // Reset to stopped + advance through taxi path points
            List<Pathing.TaxiPoint> debugPath = TaxiReadback.taxiPointPath;
            // A missing or empty path, or an index past its end, turns taxi off. The later modes
            // then run in the same frame.
            if (debugPath == null || debugPath.Count == 0 || playerData.debugTaxiPathIndex >= debugPath.Count)
            {
                playerData.EnableDebugTaxi = false;
            }
            else
            {
                // Unlike pushback, the offset here is measured from this object's transform
                // position.
                Vector3 toPoint = debugPath[playerData.debugTaxiPathIndex].Position - transform.position;
                float mag = toPoint.magnitude;
                Vector3 flatToPoint = mag > 0.001f ? toPoint / mag : Vector3.forward;
                float targetHeading = PositionUtilities.ReturnHeadingFromVector(flatToPoint);

                // Determine heading delta to apply turn penalty
                float headingDelta = Mathf.Abs(Mathf.DeltaAngle(playerData.trueHeading, targetHeading));

                // Turn toward target heading
                playerData.trueHeading = TurnTowardsHeading(playerData.trueHeading, targetHeading, 30f * Time.deltaTime);
                playerData.magneticHeading = playerData.trueHeading;

                // Apply turn speed penalty: slow down when heading delta is large
                int taxiSpeed = headingDelta > 45f ? 7 : 15;
                playerData.airspeedKnots = taxiSpeed;
                playerData.groundVelocity = taxiSpeed;

                // Forward-only motion (plane always moves nose-forward along the taxi path)
                Vector3 forward = Quaternion.Euler(0, playerData.trueHeading, 0) * Vector3.forward;
                float distanceThisFrame = taxiSpeed * 0.5144444f;
                WorldCoordinate newCoord = TransformUtilities.InverseTransformCoord(forward * distanceThisFrame * 0.1f * Time.deltaTime, playerData);
                playerData.playerLatitude = newCoord.latitude;
                playerData.playerLongitude = newCoord.longitude;

                // Advance to next taxi point when close enough
                if (mag < 2.0f)
                {
                    playerData.debugTaxiPathIndex++;
                    if (playerData.debugTaxiPathIndex >= debugPath.Count)
                    {
                        playerData.EnableDebugTaxi = false;
                    }
                }
                return;
            }
        }

        if (playerData.EnableLogReplay)
        {
            RunDebugLogReplay(playerData);
            return;
        }
        // Reset flag when not in replay
        if (logReplayInitialized)
        {
            logReplayInitialized = false;
        }

        if (playerData.EnableDebugFlight)
        {
            playerData.magneticHeading = playerData.trueHeading;
            
            // Ground speed is indicated airspeed plus the wind differential at the current
            // reported altitude. The aircraft then moves along the heading read back through
            // AircraftData.
            playerData.playerAircraft.AircraftData.CalculateGroundSpeedDifferential(playerData.ambientWindDirection, playerData.ambientWindVelocity, playerData.playerAircraft.AircraftData.Altitude);
            playerData.groundVelocity = playerData.airspeedKnots + playerData.playerAircraft.AircraftData.GroundSpeedDifferentialKnots;
            Vector3 forward = Quaternion.Euler(0, AircraftData.HeadingTrue, 0) * Vector3.forward;
            float distancePerFrame = playerData.groundVelocity * 0.5144444f;
            WorldCoordinate newCoord = TransformUtilities.InverseTransformCoord(forward * distancePerFrame * 0.1f * Time.deltaTime, commonData.PlayerData);
            commonData.PlayerData.playerLatitude = newCoord.latitude;
            commonData.PlayerData.playerLongitude = newCoord.longitude;
        }

        // The target altitude is chosen first, and the altitude then moves toward it by at most
        // one frame's worth of vertical speed.
        if(playerData.EnableDebugFlight && playerData.EnableAutoClimbDescend)
        {
            if(playerData.EnableVNav)
            {
                Waypoint currentWaypoint = WaypointPath.CurrentWaypoint;
                // With no valid waypoint, altitude is handed to ComplyAlititudeInstruction in
                // PlayerData.
                if (currentWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    playerData.ComplyAlititudeInstruction();
                }
                else
                {
                    // For AboveUpper or unrestricted waypoints the assigned altitude is followed
                    // until cruise is reached, and the waypoint's planned altitude after that. All
                    // other restriction types always use the planned altitude.
                    if (currentWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper || currentWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.NoRestriction)
                    {

                        if (!playerData.playerAircraft.AircraftStateFlags.hasReachedCruise)
                        {
                            playerData.SetClimbToAltitude(playerData.playerAircraft.AircraftStateFlags.assignedAltitude);
                        }
                        else
                        {
                            playerData.SetClimbToAltitude(WaypointPath.CurrentWaypoint.plannedAlt);
                        }

                    }
                    else
                    {
                        playerData.SetClimbToAltitude(WaypointPath.CurrentWaypoint.plannedAlt);
                    }
                }

            }
            else if(playerData.EnableAssignedAlt)
            {
                playerData.SetClimbToAltitude(playerData.playerAircraft.AircraftStateFlags.assignedAltitude);
            }

            float currentAltitude = playerData.altitude;
            // Feet per minute divided by 60 gives feet per second. For example, at 1500 fpm and a
            // 0.02 s frame, altitude moves at most 0.5 ft toward the target.
            currentAltitude = Mathf.MoveTowards(currentAltitude, playerData.ClimbToAltitude, Time.deltaTime * (playerData.VerticalSpeedFpm / 60));
            playerData.altitude = currentAltitude;
            playerData.pressureAltitude = currentAltitude;
        }

        if (playerData.EnableDebugFlight && playerData.EnableAutoHeading)
        {
            if(playerData.EnableLNav)
            {
                // With LNav on, the turn target points from this transform toward the current
                // waypoint, truncated to whole degrees.
                if (!WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    Vector3 headingVector = (WaypointPath.CurrentWaypoint.worldPos.Position - transform.position).normalized;
                    playerData.SetTurnToHeading((int)PositionUtilities.ReturnHeadingFromVector(headingVector));
                }
            }

            // Standard rate-of-turn formula in degrees per second, with airspeed in knots and a 60
            // kt floor. For example, a 25° bank at 120 kt gives 1091 × 0.466 / 120, about 4.2°/s.
            // At 40 kt the 60 kt floor gives about 8.5°/s.
            float planeSpeed = Mathf.Max(playerData.airspeedKnots, 60f);
            float turnRate = (1091f * Mathf.Tan(playerData.BankAngleDegrees * Mathf.Deg2Rad)) / (float)planeSpeed;
            playerData.trueHeading = TurnTowardsHeading(playerData.trueHeading, playerData.TurnToHeading, turnRate * Time.deltaTime);

        }
    }

    /// <summary>
    /// Finds the closest point on the replay path to the player's current position.
    /// Called on first frame of replay to initialize the index.
    /// </summary>
    private void InitializeLogReplayIndex(PlayerData playerData, List<DebugData.LogReplayPoint> replayPoints)
    {
        // Linear search over all points. With equal distances the earlier index is kept, and an
        // empty list would give 0, though the only caller rejects empty lists first.
        WorldCoordinate playerCoord = new WorldCoordinate(playerData.playerLatitude, playerData.playerLongitude);
        float minDistance = float.MaxValue;
        int closestIndex = 0;

        for (int i = 0; i < replayPoints.Count; i++)
        {
            WorldCoordinate pointCoord = new WorldCoordinate(replayPoints[i].lat, replayPoints[i].lon);
            float distance = TransformUtilities.WorldCoordDistanceMilesFloat(playerCoord, pointCoord);

            if (distance < minDistance)
            {
                minDistance = distance;
                closestIndex = i;
            }
        }

        playerData.LogReplayIndex = closestIndex;
        logReplayInitialized = true;
    }

    /// <summary>
    /// Interpolates between log replay points to smoothly move along the path.
    /// Sets position, heading, altitude, and speed for both display and communication.
    /// </summary>
    private void RunDebugLogReplay(PlayerData playerData)
    {
        List<DebugData.LogReplayPoint> replayPoints = commonData.DebugData.logReplayPoints;
        // Nothing happens without replay points, and replay stays enabled.
        if (replayPoints == null || replayPoints.Count == 0) return;

        // Find closest point if this is the first frame
        if (!logReplayInitialized)
        {
            InitializeLogReplayIndex(playerData, replayPoints);
        }

        int idx = playerData.LogReplayIndex;
        // An index at or past the end switches replay off. The last-point branch below sets the
        // index to Count on purpose to reach this state.
        if (idx >= replayPoints.Count)
        {
            playerData.EnableLogReplay = false;
            logReplayInitialized = false;
            return;
        }

        DebugData.LogReplayPoint currentPoint = replayPoints[idx];

        // Set speed directly from log (trust the log data)
        playerData.airspeedKnots = currentPoint.spd;
        // Ground speed comes from the log when it is positive, and falls back to logged airspeed
        // otherwise.
        playerData.groundVelocity = currentPoint.gs > 0 ? currentPoint.gs : currentPoint.spd;

        // Interpolate altitude between current and next point based on player's position progress
        if (idx < replayPoints.Count - 1)
        {
            DebugData.LogReplayPoint nextPoint = replayPoints[idx + 1];
            WorldCoordinate currentPos = new WorldCoordinate(playerData.playerLatitude, playerData.playerLongitude);
            WorldCoordinate pointA = new WorldCoordinate(currentPoint.lat, currentPoint.lon);
            WorldCoordinate pointB = new WorldCoordinate(nextPoint.lat, nextPoint.lon);

            float segmentDistance = TransformUtilities.WorldCoordDistanceMilesFloat(pointA, pointB);
            float playerDistance = TransformUtilities.WorldCoordDistanceMilesFloat(pointA, currentPos);
            // t is the player's distance from the current point as a fraction of the segment,
            // clamped to 0 to 1. For example, a 2 mile segment with the player 0.5 miles along
            // gives t = 0.25, so 4000 ft to 6000 ft becomes 4500 ft. Segments under 0.001 miles
            // use t = 0.
            float t = segmentDistance > 0.001f ? Mathf.Clamp01(playerDistance / segmentDistance) : 0f;

            float interpolatedAlt = Mathf.Lerp(currentPoint.alt, nextPoint.alt, t);
            playerData.altitude = interpolatedAlt;
            playerData.pressureAltitude = interpolatedAlt;
            playerData.SetClimbToAltitude((int)interpolatedAlt);
        }
        else
        {
            // Last point - use its altitude directly
            playerData.altitude = currentPoint.alt;
            playerData.pressureAltitude = currentPoint.alt;
            playerData.SetClimbToAltitude(currentPoint.alt);
        }

        // Calculate heading toward next point
        float targetHeading = currentPoint.hdg; // Default to current point's heading
        if (idx < replayPoints.Count - 1)
        {
            DebugData.LogReplayPoint nextPt = replayPoints[idx + 1];
            WorldCoordinate currentCoord = new WorldCoordinate(currentPoint.lat, currentPoint.lon);
            WorldCoordinate nextCoord = new WorldCoordinate(nextPt.lat, nextPt.lon);

            WorldPosition currentPos = new WorldPosition(currentCoord, commonData.PlayerData);
            WorldPosition nextPos = new WorldPosition(nextCoord, commonData.PlayerData);

            Vector3 direction = (nextPos.Position - currentPos.Position).normalized;
            if (direction.sqrMagnitude > 0.001f)
            {
                targetHeading = PositionUtilities.ReturnHeadingFromVector(direction);
            }
        }

        // Smoothly turn toward target heading
        float turnSpeed = 45f; // degrees per second
        // At most 45° per second, along the shorter way round. The result is also stored as the
        // turn target so auto heading does not pull against it.
        float newHeading = Mathf.MoveTowardsAngle(playerData.trueHeading, targetHeading, turnSpeed * Time.deltaTime);
        playerData.trueHeading = newHeading;
        playerData.magneticHeading = newHeading;
        playerData.SetTurnToHeading((int)newHeading);

        // Move forward along heading
        playerData.playerAircraft.AircraftData.CalculateGroundSpeedDifferential(
            playerData.ambientWindDirection, playerData.ambientWindVelocity, playerData.playerAircraft.AircraftData.Altitude);

        // AircraftData.HeadingTrue reads back the heading just written to PlayerData. Motion uses
        // ground speed from the log, and the wind differential computed above does not change
        // groundVelocity here.
        Vector3 forward = Quaternion.Euler(0, AircraftData.HeadingTrue, 0) * Vector3.forward;
        float distancePerFrame = playerData.groundVelocity * 0.5144444f;
        WorldCoordinate newCoord = TransformUtilities.InverseTransformCoord(
            forward * distancePerFrame * 0.1f * Time.deltaTime, commonData.PlayerData);
        commonData.PlayerData.playerLatitude = newCoord.latitude;
        commonData.PlayerData.playerLongitude = newCoord.longitude;

        // Advance to next point when close enough
        if (idx < replayPoints.Count - 1)
        {
            WorldCoordinate nextPointCoord = new WorldCoordinate(replayPoints[idx + 1].lat, replayPoints[idx + 1].lon);
            WorldCoordinate player = new WorldCoordinate(commonData.PlayerData.playerLatitude, commonData.PlayerData.playerLongitude);

            float distToNext = TransformUtilities.WorldCoordDistanceMilesFloat(player, nextPointCoord);

            // Advance when within 0.5 miles of next point
            if (distToNext < 0.5f)
            {
                playerData.LogReplayIndex = idx + 1;
            }
        }
        else
        {
            // Reached the end
            playerData.LogReplayIndex = replayPoints.Count;
        }
    }

    /// <summary>
    /// Turns by at most turnAmount along the shorter way round. For example, from 350° toward 10°
    /// with a turn of 5°, the difference is +20°, so the result is 355°. A remaining gap of 5° or
    /// less snaps straight onto the target.
    /// </summary>
    private float TurnTowardsHeading(float currentHeading, float targetHeading, float turnAmount)
    {
        // Normalize headings to 0-360 range
        currentHeading = NormalizeHeading(currentHeading);
        targetHeading = NormalizeHeading(targetHeading);

        // Calculate the shortest angular difference
        float diff = Mathf.DeltaAngle(currentHeading, targetHeading);

        // If the difference is smaller than our turn amount, we're close enough to just snap to the target
        if (Mathf.Abs(diff) <= turnAmount)
        {
            currentHeading = targetHeading;
        }
        else
        {
            // Move towards the target by the turn amount
            currentHeading += Mathf.Sign(diff) * turnAmount;
        }

        // Keep the result normalized
        return NormalizeHeading(currentHeading);
    }

    /// <summary>
    /// Wraps any angle into the 0 to 360 range, with 360 itself becoming 0. For example, -30
    /// becomes 330 and 725 becomes 5.
    /// </summary>
    private float NormalizeHeading(float heading)
    {
        heading %= 360f;
        if (heading < 0f)
        {
            heading += 360f;
        }
        return heading;
    }
}
