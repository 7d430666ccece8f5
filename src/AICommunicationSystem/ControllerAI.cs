using BatcLLM;
using FrequencyManagement;
using Pathing;
using Speech;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Represents the use of an numerical approach to create an AI contoller
    /// </summary>
    public class ControllerAI : MonoBehaviour
    {
        public enum AIState
        {
            Evaluating,
            Communicating
        }

        public enum AIRegion
        {
            US,
            UK,
            AU
        }

        /// <summary>
        /// This is a per-task interval gate, paired with allActiveTasks by index.
        /// </summary>
        private class TaskScheduler
        {
            public float dutyCycle;
            public float startTime;

            public TaskScheduler(float dutyCycle)
            {
                this.dutyCycle = dutyCycle;
                startTime = Time.time;
            }

            public bool CanExecute()
            {
                // The first run happens one full dutyCycle after construction, not right away. For
                // example, a 5-second duty cycle created at t=10 first returns true at t>=15, and
                // then resets startTime to that moment.
                if (Time.time - startTime < dutyCycle) return false;

                startTime = Time.time;
                return true;
            }
        }

        public string AreaCode { get; private set; } = string.Empty;

        /// <summary>
        /// The current traffic region for this controller, which is used for VFR vehicle acceptance only.
        /// </summary>
        [SerializeField] public AIRegion VFRAIRegion = AIRegion.UK;

        /// <summary>
        /// Fallback when no per-airport region is supplied.
        /// </summary>
        public const AIRegion DefaultVFRRegion = AIRegion.UK;

        [SerializeField] public VoidEvent onStopAllSpeechAndReset;

        [SerializeField] internal string CPDLCLogonCode;

        private PlayerAction verifyMisunderstoodPlayerAction;
        private bool pathTreeCallbackSubscribed;
        internal PlayerAircraft playerAircraft;
        private FrequencyManagement.FrequencyManager frequencyManager;
        private float despawnStartTime;
        private bool hasRegisteredAircraft;
        private bool isPlayerRequestTempOff;
        private Task<string> llmAsyncTask;
        private float commsReadyCooldownStartTime;
        private const float despawnTime = 300f;
        private bool isWaitingForPlayerFollowUp;
        private float waitingForPlayerFollowUpStart;
        private const float WAITING_FOR_PLAYER_TIMEOUT = 15f;

        /// <summary>
        /// The airport where the controller's communicator will adopt the airports profile as the scriptContext and parser profile
        /// by default. The Airport serves as the primary means of determining the scriptContext and parser profiles.
        /// </summary>
        public Airport Airport { get; private set; }

        /// <summary>
        /// Contains the frequency details of the controller.
        /// </summary>
        [field: SerializeField] public CommDetails CommDetails { get; private set; }

        /// <summary>
        /// The region where the controllet takes off, which determines the region used for phraseology and ways of speaking.
        /// </summary>
        [field: SerializeField] public Phraseology Region { get; private set; }

        /// <summary>
        /// Direct WorldPosition provided by the AI controller vehicle since it is not inherited from Aircraft
        /// but rather a dummy character instance.
        /// </summary>
        [field: SerializeField] public WorldPosition WorldPos { get; private set; }

        [field: SerializeField] public RadioCommunicationProperties RadioProperties { get; private set; } = new();

        [field: SerializeField] public AIState State { get; private set; }

        [field: SerializeField] public bool IsCenter { get; private set; }

        [field: SerializeField] public bool IsUnicom { get; private set; }

        [field: SerializeField] public ControllerAICommunicator StateMachine { get; private set; }

        [Space]
        [SerializeField] private List<Aircraft> allControlledAircraft = new();

        [SerializeField] private List<Aircraft> vfr_ControlledAircraft = new();
        [SerializeField] private List<Aircraft> ifr_ControlledAircraft = new();

        [SerializeField] private HashSet<Aircraft> announcedAircraft = new();
        [SerializeField] private HashSet<Aircraft> handedOffAircraft = new();

        /// <summary>
        /// Regulate which Ai tasks and requisites are relevant based on frequency.
        /// </summary>
        [Space]
        [SerializeField] private List<TaskRequisite> taskRequisites = new();
        [SerializeField] private List<AITaskBase> aiTasks = new();
        [SerializeField] private List<ProxyGroup> proxyTaskGroups = new();
        private List<AtcRequestBase> pendingRequests = new();

        /// <summary>
        /// Acts as either an inclusion of ai tasks evaluated based on 
        /// controller frequencies or a non middle frequencies (app, dep, ctr, rth)
        /// </summary>
        private List<AITaskBase> allActiveTasks = new();
        private HashSet<AITaskBase> proxyTasks = new();
        private List<TaskScheduler> taskSchedules = new();

        private bool commsReady = true;
        private float commsReadyCooldownDuration = 1f;
        private List<CommDensity> commDensityTimestamps = new();

        [field: SerializeField] public CommonData CommonData { get; private set; }
        [field: SerializeField] public InfoBoxItemEvent OnUpdateInfoBoxItems { get; private set; }

        public ReadOnlyCollection<Aircraft> IFR_ControlledAircraft => ifr_ControlledAircraft.AsReadOnly();
        public ReadOnlyCollection<Aircraft> VFR_ControlledAircraft => vfr_ControlledAircraft.AsReadOnly();
        public ReadOnlyCollection<Aircraft> AllControlledAircraft => allControlledAircraft.AsReadOnly();
        public AtcRequestBase CurrentRequest { get; private set; }

        [field: SerializeField] public BoolValue SpeechError { get; private set; }
        [field: SerializeField] public BoolValue IsPlayerRequestSubmitted { get; private set; }

        public bool ResetActions { get; private set; }

        [field: SerializeField] public AudioSFXEvent OnSpeechRecognized { get; private set; }

        [field: SerializeField] public AudioSFXEvent OnAutoTuneRadio { get; private set; }

        [field: SerializeField] public VoidEvent OnTuneRadioAnimation { get; private set; }

        [field: SerializeField] public AtisSpeechEngine AtisSpeechEngine { get; private set; }

        [field: SerializeField] public ControllerVoiceRequestEvent OnControllerVoiceRequest { get; private set; }

        [field: SerializeField] public ControllerVoices.ControllerCharacter Character { get; private set; }
        [field: SerializeField] public int CharacterLocalIndex { get; private set; }
        public bool SpeaksTree { get; private set; }

        public int BackgroundChatterIndex { get; private set; }

        /// <summary>
        /// Returns the list from the controller that represents all pending requests
        /// authorized, awaiting, non authorized, commands, or actions. The request emmisions represent
        /// what the controller is waiting to speak about to the various aircraft.
        /// </summary>
        public List<AtcRequestBase> PendingRequests => pendingRequests;

        /// <summary>
        /// The player action kept when a player's response is misunderstood.
        /// </summary>
        public PlayerAction VerifyMisunderstoodPlayerAction => verifyMisunderstoodPlayerAction;

        public bool IsControllingAircraft => allControlledAircraft.Count > 0;

        public bool IsPlayerRegistered => playerAircraft != null;

        public BatcLLM.LLMControllerPersonalityPromptPool.LLMPersonalityPrompt PersonalityPrompt { get; private set; }

        public bool RadioCommsReady =>
            commsReady
            && !CommonData.PushToTalkDown.Value
            && (CommonData.SpeechState.State == SpeechInputState.Idle
                || CommonData.SpeechState.State == SpeechInputState.RequestSubmitted);

        /// <summary>
        /// Specifically for AI traffic, should handle a deteriminist way of using a shortened callsign,
        /// that corrolates with individual handoffs and airports aka Cessna 123 instead of Cessna True 123.
        /// </summary>
        private List<Aircraft> shortenCallsign = new();

        /// <summary>
        /// This is ignored without a player, so traffic can never pause evaluation through this
        /// path.
        /// </summary>
        public void SetWaitingForPlayerFollowUp()
        {
            if (!IsPlayerRegistered) return;

            isWaitingForPlayerFollowUp = true;
            waitingForPlayerFollowUpStart = Time.time;
        }

        public void ClearWaitingForPlayerFollowUp()
        {
            isWaitingForPlayerFollowUp = false;
        }

        /// <summary>
        /// The busy threshold (&gt;= 7) and the empty threshold (&lt;= 5) leave exactly 6 samples
        /// counting as neither busy nor empty.
        /// </summary>
        public bool AreCommsBusy() => isWaitingForPlayerFollowUp || commDensityTimestamps.Count >= 7;

        public bool AreCommsEmpty() => commDensityTimestamps.Count <= 5;

        /// <summary>
        /// Assigned by the casterscript providers when geneating a request or comes from the ControllerSpawner.cs which 
        /// retreieves the prefab and offloads the various relevant fetching assets such CommDetails, Phraseology, & Airport.
        /// 
        /// It additionally includes dep, app, ctr, rth communicators who then submit various tickets to other controllerAi/atc tower
        /// Aircraft as time goes on. Communication AI
        /// </summary>
        public void Initialize(
            CommDetails commDetail,
            Airport airport,
            WorldPosition worldPos,
            Phraseology region,
            FrequencyManagement.FrequencyManager frequencyManager,
            string areaCode)
        {
            //
            // Pass in various frequency community data such as referenced airports and the frequency data.
            //
            this.Airport = airport;
            AreaCode = areaCode ?? string.Empty;
            this.WorldPos = worldPos;
            this.Region = region;

            IsCenter = commDetail.frequency == Frequency.Center;
            IsUnicom = commDetail.frequency == Frequency.UNICOM;

            this.frequencyManager = frequencyManager;

            //
            // Modify the Communication Details
            // 
            CommDetails details = new(commDetail.commValue);
            details.frequency = commDetail.frequency;
            details.commName = WordConverter.ConvertFrequencyName(commDetail.commName, airport, commDetail, region, false);

            string activeRws = airport == null ? "" : airport.GetActiveRunwaysString(commDetail);
            details.commNameTitle = WordConverter.ConvertFrequencyName(commDetail.commName, airport, commDetail, region, true) + activeRws;

            CommDetails = details;

            var worldCoord = airport == null ? WorldPos.worldCoord : airport.WorldCoord;
            var worldCoordAirport = airport == null ? string.Empty : airport.icaoId;

            // Acquire a random defined voice profile that represents a unique voice character with local indices.
            Character = OnControllerVoiceRequest.Invoke(areaCode, worldCoord, worldCoordAirport);
            // Random.Range with int arguments excludes the max, so the index falls in [x, y-1].
            CharacterLocalIndex = Random.Range(Character.LocalVoiceIndexMinMax.x, Character.LocalVoiceIndexMinMax.y);

            // Re-refresh player pathtrees
            if (airport != null
                && airport.airportInstance != null
                && !airport.PathTreeReady)
            {
                // This is only subscribed when the path tree is not ready yet. The flag lets the
                // despawn path in Update unsubscribe exactly once.
                airport.airportInstance.Pathing.PathCalculator.OnPathTreeReady += TryRefreshActionsByRegistration;
                pathTreeCallbackSubscribed = true;
            }

            RadioProperties.InitializeRandom();
            //
            // Upon registration/initialized these relevant tasks appended to allControlledTasks which serves as 
            // the controlled behaviors.
            //
            DefineRelevantTasks();

            VFRAIRegion = DetermineVFRRegion(airport, areaCode);

            foreach (var aiTask in allActiveTasks)
            {
                // This must run after DefineRelevantTasks so that every active task, proxies
                // included, gets a scheduler at the same index that Update reads.
                taskSchedules.Add(new TaskScheduler(aiTask.DutyCycle));
            }

            // Random.Range(0, 2) returns 0 or 1, so this is a 50/50 choice. BackgroundChatterIndex
            // below falls in 0..3.
            SpeaksTree = Random.Range(0, 2) == 0;
            BackgroundChatterIndex = Random.Range(0, 4);
            PersonalityPrompt = CommonData.LLMControllerPersonalityPromptPool.ReturnRandomPersonalityPrompt();
        }

        /// <summary>
        /// Prefer the airport's area code, then a non-empty area code, then default.
        /// </summary>
        private AIRegion DetermineVFRRegion(Airport airport, string areaCode)
        {
            // The airport's code takes priority over the areaCode passed in. The airport's USA
            // phraseology region still wins over any code prefix once a non-empty code is found.
            string resolved = airport != null && !string.IsNullOrEmpty(airport.areaCode)
                ? airport.areaCode
                : areaCode;

            if (string.IsNullOrEmpty(resolved))
                return DefaultVFRRegion;

            if (airport != null && airport.region == Phraseology.FAA)
                return AIRegion.US;

            // These are prefix checks on the resolved code: K, C, PH, PA, PG, TJ and TI map to US.
            // Y maps to AU, and anything else maps to UK.
            if (resolved.StartsWith("K") ||
                resolved.StartsWith("C") ||
                resolved.StartsWith("PH") ||
                resolved.StartsWith("PA") ||
                resolved.StartsWith("PG") ||
                resolved.StartsWith("TJ") || resolved.StartsWith("TI"))
                return AIRegion.US;

            if (resolved.StartsWith("Y")) return AIRegion.AU;

            return AIRegion.UK;
        }

        /// <summary>
        /// Returns relevant requests from specified relating to the controller's active
        /// tasks, such as tower handling verification of a vehilce's name in movement for a taxi,
        /// ground handling taxi validation, etc. 
        /// </summary>
        /// <returns></returns>
        public List<PlayerAction> ReturnPlayerRequestFromTasks(Aircraft aircraft)
        {
            // No requests are generated until the airport's path tree is ready.
            if (Airport != null && !Airport.PathTreeReady) return null;

            List<PlayerAction> playerActions = new List<PlayerAction>();
            bool isIfr = aircraft != null && aircraft.AircraftStateFlags.isIfr;
            bool isVfr = aircraft != null && aircraft.AircraftStateFlags.isVfr;

            foreach (var aiTask in allActiveTasks)
            {
                List<PlayerAction> requestActions = aiTask.ReturnRequestActions(aircraft, this, CommonData);

                if (requestActions != null)
                {
                    // Untyped actions are always kept. IFR- or VFR-typed actions are kept only
                    // when the aircraft has the matching flag. A null aircraft keeps only untyped
                    // actions.
                    playerActions.AddRange(requestActions.Where(a =>
                        (isIfr && a is IFRPlayerAction)
                        || (isVfr && a is VFRPlayerAction)
                        || (!(a is IFRPlayerAction) && !(a is VFRPlayerAction))));
                }
            }

            // If any action is an exclusive sub-menu, all non-exclusive actions are dropped, so
            // the menu shows only that sub-menu.
            if (playerActions.Any(a => a.isExclusiveSubMenu))
            {
                playerActions = playerActions.Where(a => a.isExclusiveSubMenu).ToList();
            }

            return playerActions;
        }

        /// <summary>
        /// Try to return a player action by any specified type, such as
        /// IFRPlayerAction.cs or VFRPlayerAction.cs
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="aircraft"></param>
        /// <returns></returns>
        public PlayerAction TryReturnAction<T>(Aircraft aircraft) where T : PlayerAction
        {
            List<PlayerAction> playerActions = new List<PlayerAction>();

            foreach (var aiTask in allActiveTasks)
            {
                List<PlayerAction> requestActions = aiTask.ReturnRequestActions(aircraft, this, CommonData);

                if (requestActions != null) playerActions.AddRange(requestActions);
            }

            // The result is the first matching action in task order, or null when none match.
            return playerActions.Find(action => action is T);
        }

        public PlayerAction TryReturnAnnounceAction(Aircraft aircraft)
        {
            List<PlayerAction> playerActions = new List<PlayerAction>();

            foreach (var aiTask in allActiveTasks)
            {
                List<PlayerAction> requestActions = aiTask.ReturnRequestActions(aircraft, this, CommonData);

                if (requestActions != null) playerActions.AddRange(requestActions);
            }

            foreach (var pa in playerActions)
            {
                if (pa.autoRespondAnnounceAction)
                {

                    return pa;
                }
            }

            return null;
        }

        public bool ReturnIsAircraftAtThisAirport(Aircraft aircraft)
        {
            if (Airport == null) return false;

            // This assumes ReturnClosestAirport never returns null for the given aircraft.
            string airport = aircraft.ReturnClosestAirport().icaoId;
            string thisAirport = Airport.icaoId;

            return airport.Equals(thisAirport);
        }

        /// <summary>
        /// The announce and handoff is different than registry ticket. While frequency manager is about all current controllers
        /// in the simulated world as a whole, aircraft controller is the individual logic that the controller manages for the 
        /// given aircraft. Typically this isn't an issue though if aircraft controller deregisters themselves when being handed off
        /// however thats relatively uncommon in simulation such as departures.
        /// </summary>
        public void RegisterAircraft(Aircraft aircraft)
        {

            bool isIfr = aircraft.AircraftStateFlags.isIfr;
            bool isVfr = aircraft.AircraftStateFlags.isVfr;

            // The duplicate check only looks at the list matching the aircraft's current flags. An
            // aircraft with neither flag is never checked and can be added to
            // allControlledAircraft again.
            if (isIfr)
                if (ifr_ControlledAircraft.Contains(aircraft)) return;

            if (isVfr)
                if (vfr_ControlledAircraft.Contains(aircraft)) return;

            aircraft.AircraftStateFlags.lastAnnouncedFrequency = Frequency.None;
            // This arms the despawn timer in Update. A controller that never registered an
            // aircraft is never despawned.
            hasRegisteredAircraft = true;

            if (isIfr) ifr_ControlledAircraft.Add(aircraft);
            if (isVfr) vfr_ControlledAircraft.Add(aircraft);
            allControlledAircraft.Add(aircraft);

            if (aircraft is PlayerAircraft playerAircraft)
            {
                this.playerAircraft = playerAircraft;
                IsPlayerRequestSubmitted.SetValue(false);
                // Registering a player resets the communicator to Evaluating, which drops any
                // transmission in progress.
                ResetStateMachine();
            }

            // The ATIS is generated only while a player is registered. It uses Airport, so it
            // assumes a player controller has an airport.
            if (!IsPlayerRegistered) return;

            if (AtisSpeechEngine)
            {
                var worldCoord = Airport.WorldCoord;
                AtisSpeechEngine.GenerateAtis(Airport.icaoId, worldCoord, CommonData, true);
            }
        }

        public void UnregisterAircraft(Aircraft aircraft)
        {
            bool isIfr = aircraft.AircraftStateFlags.isIfr;
            bool isVfr = aircraft.AircraftStateFlags.isVfr;

            // The early returns mirror RegisterAircraft's flag-based lists. If an aircraft's
            // IFR/VFR flag changed since registration, it is not found and nothing is removed.
            if (isIfr)
                if (!ifr_ControlledAircraft.Contains(aircraft)) return;

            if (isVfr)
                if (!vfr_ControlledAircraft.Contains(aircraft)) return;

            if (isIfr) ifr_ControlledAircraft.Remove(aircraft);
            if (isVfr) vfr_ControlledAircraft.Remove(aircraft);
            allControlledAircraft.Remove(aircraft);

            if (handedOffAircraft.Contains(aircraft))
                handedOffAircraft.Remove(aircraft);

            if (announcedAircraft.Contains(aircraft))
                announcedAircraft.Remove(aircraft);

            // Despawn timing starts when the last aircraft leaves. Update then destroys the
            // controller after despawnTime (300 s) with no aircraft.
            if (allControlledAircraft.Count == 0)
            {
                despawnStartTime = Time.time;
            }

            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // checked yet.
            for (int i = pendingRequests.Count - 1; i >= 0; --i)
            {
                if (pendingRequests[i].Aircraft == aircraft)
                    pendingRequests.RemoveAt(i);
            }

            if (aircraft is PlayerAircraft playerAircraft)
            {
                this.playerAircraft = null;
                IsPlayerRequestSubmitted.SetValue(false);
                isPlayerRequestTempOff = false;
                ClearWaitingForPlayerFollowUp();
            }

            // Speech, transcription and ATIS are reset only when the player leaves, never for
            // traffic.
            if (!(aircraft is PlayerAircraft playerAircraft_)) return;

            onStopAllSpeechAndReset.Invoke();
            CommonData.SpeechTranscription.ClearTranscription();

            if (AtisSpeechEngine) AtisSpeechEngine.StopAtis();
        }

        public void AnnounceAircraft(Aircraft aircraft)
        {
            announcedAircraft.Add(aircraft);
        }

        public void HandoffAircraft(Aircraft aircraft)
        {
            // A handed-off aircraft stays in handedOffAircraft until it is unregistered.
            // Announcing it again afterwards does not make it handleable, because
            // ReturnAircraftCanBeHandled also requires it to not be handed off.
            handedOffAircraft.Add(aircraft);

            if (!announcedAircraft.Contains(aircraft)) return;
            announcedAircraft.Remove(aircraft);
        }

        public bool ReturnAircraftAnnounced(Aircraft aircraft) => announcedAircraft.Contains(aircraft);

        public bool ReturnAircraftHandedOff(Aircraft aircraft) => handedOffAircraft.Contains(aircraft);

        public bool ReturnAircraftRegistered(Aircraft aircraft, bool isIfr)
        {
            if (!isIfr) return vfr_ControlledAircraft.Contains(aircraft);
            // isIfr selects which list is searched, whatever the aircraft's own flags are.
            if (isIfr) return ifr_ControlledAircraft.Contains(aircraft);

            return false;
        }

        public bool ReturnAircraftCanBeHandled(Aircraft aircraft) =>
            ReturnAircraftAnnounced(aircraft) && !ReturnAircraftHandedOff(aircraft) && ReturnRequisitesSuccess(aircraft);

        public bool ReturnAircraftAnnouncedAndNotHandedOff(Aircraft aircraft) =>
            ReturnAircraftAnnounced(aircraft) && !ReturnAircraftHandedOff(aircraft);

        public List<AtcRequestBase> ReturnPendingRequestsForAircraft(Aircraft aircraft)
        {
            List<AtcRequestBase> aircraftRequests = new();

            for (int i = 0; i < pendingRequests.Count; ++i)
            {
                if (pendingRequests[i].Aircraft == aircraft)
                    aircraftRequests.Add(pendingRequests[i]);
            }

            // This returns null, not an empty list, when the aircraft has no pending requests.
            return aircraftRequests.Count > 0 ? aircraftRequests : null;
        }

        /// <summary>
        /// Adds a request to the pending requests list, and if its from the player, sets the request submitted state to true.
        /// Requests are what's added once they are returned from the player Aircraft.cs and then into the controllerAi.cs
        /// from this function. 
        /// </summary>
        public void AddRequest(AtcRequestBase request)
        {
            if (request == null) return;

            // This assumes request.Aircraft is non-null once the request itself is non-null.
            if (request.Aircraft.IsPlayer)
                ClearWaitingForPlayerFollowUp();

            pendingRequests.Add(request);
            // Each request adds a density sample. AreCommsBusy trips at 7 samples, and samples are
            // pruned after 320 s in Update.
            commDensityTimestamps.Add(new CommDensity());

            if (request.Aircraft.IsPlayer)
                IsPlayerRequestSubmitted.SetValue(true);
        }

        public void AddMisunderstoodPlayerAction(PlayerAction playerAction) => verifyMisunderstoodPlayerAction = playerAction;
        public void ClearMisunderstoodPlayerAction() => verifyMisunderstoodPlayerAction = null;

        /// <summary>
        /// Starts the process of parsing the LLM request immediately.
        /// </summary>
        public void StartParseLLMRequest()
        {
            // Only one evaluation is tracked. Calling this again replaces the reference, and the
            // earlier task's result is ignored.
            llmAsyncTask = EvaluateTranscriptionAsync(CommonData);
        }

        /// <summary>
        /// The assistant message is this actual controller and the user request
        /// is what the pilot submits through voice over, since its dependence on generating a new 
        /// context response. 
        /// </summary>
        /// <param name="assistantMessage"></param>
        /// <param name="userMessage"></param>
        public void AddLLMMessageHistory(string assistantMessage, string userMessage)
        {
            LlmMessageHistory.Add((assistantMessage, userMessage));
        }

        public List<(string, string)> LlmMessageHistory { get; private set; } = new();
        public void ClearLLMMessageHistory()
        {
            LlmMessageHistory.Clear();
        }

        private async Task<string> EvaluateTranscriptionAsync(CommonData commonData)
        {
            List<string> words = CommonData.SpeechTranscription.Words;

            if (words.Count == 0)
            {
                // If nothing is transcribed yet, the previous utterance is used instead, so the
                // model never receives an empty join unless both lists are empty.
                words = CommonData.SpeechTranscription.LastWords;
            }

            string utterance = string.Join(" ", words);

            // Priority should be on the reaction to the controller as the context.
            BatcLLM.BatcLLMUtilities.LLMContextResponse llmContextResponse = BatcLLM.BatcLLMUtilities.GetLlmCurrentContext(commonData, this);

            return await BatcLLM.BatcLLM.main.ProvideATCResponse(utterance, this, llmContextResponse);
        }

        /// <summary>
        /// Moves a pending request to the current request and, for the player, clears the submitted state.
        /// </summary>
        /// <param name="request"></param>
        public void HandleRequest(AtcRequestBase request)
        {
            // A request that is not pending is ignored, so CurrentRequest is only ever set here
            // from the pending list.
            if (!pendingRequests.Contains(request)) return;

            CurrentRequest = request;

            pendingRequests.Remove(request);

            if (request.Aircraft.IsPlayer)
                IsPlayerRequestSubmitted.SetValue(false);

        }

        public void AllowResetActions(Aircraft aircraft)
        {
            if (!aircraft.IsPlayer) return;

            ResetActions = true;
            IsPlayerRequestSubmitted.SetValue(false);
        }

        public void SetCurrentRequest(AtcRequestBase request)
        {
            CurrentRequest = request;
        }

        /// <summary>
        /// Direct mapping of ground and clearance that do not require player intervention.
        /// </summary>
        public void SubmitTrafficCommunication(
            Aircraft aircraft,
            ScriptGenerator scriptGen)
        {
            State = AIState.Communicating;
            commsReady = false;

            ControllerAICommunicator.CommunicationType communicationType =
                ReturnCommunicationTypeFromScript(aircraft);

            Script script = scriptGen.GenerateScript();

            StateMachine.Initialize(script, aircraft, communicationType, false);
        }

        /// <summary>
        /// Used specifically for tower runway tasks like Crossing and LAHSO since it needs explicit initilization.
        /// </summary>
        public void SubmitGenericCommunication(
            Aircraft aircraft,
            ScriptGenerator scriptGen)
        {
            State = AIState.Communicating;
            commsReady = false;

            ControllerAICommunicator.CommunicationType communicationType =
                ReturnCommunicationTypeFromScript(aircraft);

            Script script = scriptGen.GenerateScript();

            StateMachine.Initialize(script, aircraft, communicationType, false);
        }

        /// <summary>
        /// Submit a communication based on the player action and script generator provided if they meet communication criterias
        /// i.e. being on the correlated frequency and that position reports are scheduled to be made.
        /// </summary>
        public void SubmitPlayerActionCommunication(
            Aircraft aircraft,
            ScriptGenerator scriptGen,
            PlayerAction playerAction,
            bool doNotGenerateSpeech)
        {
            Script script = scriptGen.GenerateScript();

            if (State == AIState.Evaluating)
            {
                this.State = AIState.Communicating;
                commsReady = false;

                ControllerAICommunicator.CommunicationType communicationType =
                    ReturnCommunicationTypeFromScript(aircraft);

                StateMachine.Initialize(script, aircraft, communicationType, doNotGenerateSpeech);
                return;
            }

            if (playerAction != null)
            {
                Communication communication = script.communications.First();
                // If the state machine is already communicating, only the first communication of
                // the script is handed over, and only when a player action is given. Otherwise the
                // script is dropped.
                StateMachine.SubmitPlayerAction(aircraft, communication, playerAction, doNotGenerateSpeech);
            }
        }

        /// <summary>
        /// Communication complete work based on the state machine behavior. Relies on injection functionality via the StateMachine.cs
        /// which invokes the callback. Typically the communication as whole means the script, yet since holding and revealing happens
        /// on a per communication basis in the state machine the whole script is delegated if script is the only remaining
        /// communication available.
        /// </summary>
        public void CommunicationComplete(Script script, bool pushScriptComplete)
        {
            State = AIState.Evaluating;

            // This restores the submitted flag that GenerateAndRunScript temporarily cleared when
            // it interrupted a pending player request.
            if (isPlayerRequestTempOff)
            {
                IsPlayerRequestSubmitted.SetValue(true);
                isPlayerRequestTempOff = false;
            }

            bool isPlayerCommunicating =
                StateMachine.CommunicatingAircraft
                && StateMachine.CommunicatingAircraft.IsPlayer;

            // Respond actions in ActionStack.cs are automatically cleared if the player is communicating
            // and hence generic tasks that are then responsible for re-registering the response to player action
            // still will be able to successfully promote their relevant updates into the ActionsStack.
            if (IsPlayerRegistered && isPlayerCommunicating)
            {
                CommonData.ActionStack.ClearResponseActions();
            }
            else
                CurrentRequest = null;

            // When there is no current request, a deferred reset from AllowResetActions is applied
            // to the registered player.
            if (CurrentRequest == null)
            {
                if (ResetActions)
                {
                    if (playerAircraft != null)
                        playerAircraft.RefreshRequestActions(this);

                    ResetActions = false;
                }

                if (pushScriptComplete)
                    script.OnScriptComplete?.Invoke();

                return;
            }

            if (CurrentRequest.Aircraft != null && CurrentRequest.Aircraft is PlayerAircraft playerAircraft_)
            {
                playerAircraft_.RefreshRequestActions(this);
            }

            CurrentRequest = null;

            // OnScriptComplete is raised last, after all controller state is cleared, so its
            // handlers see the controller as Evaluating.
            if (pushScriptComplete)
                script.OnScriptComplete?.Invoke();
        }

        public void ResetSpeechHandler()
        {
            onStopAllSpeechAndReset.Invoke();
        }

        public bool ReturnRequisitesSuccess(Aircraft aircraft)
        {
            // With no requisites, every aircraft passes.
            if (taskRequisites.Count == 0) return true;

            foreach (var taskRequisite in taskRequisites)
            {
                if (!taskRequisite.ReturnRequisiteSuccess(aircraft))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Not intended for UI player action callback subscriptions; delegate to it on a recurrent basis
        /// such as explicitly refreshing the actions or via a variable switch.
        /// </summary>
        public void TryRefreshActionsByRegistration()
        {
            if (!IsPlayerRegistered) return;
            playerAircraft.RefreshRequestActions(this);
        }

        public void TryRefreshActions(Aircraft aircraft)
        {
            if (aircraft == null) return;
            if (playerAircraft == null) return;
            // The passed aircraft only gates the refresh. The refresh always goes to the
            // registered player.
            if (!(aircraft is PlayerAircraft playerAircraft_)) return;

            playerAircraft.RefreshRequestActions(this);
        }

        public void TryAutoTuneRadio(Aircraft aircraft, string comm)
        {
            // Traffic aircraft tune immediately without animation or the auto-tune setting. A null
            // aircraft takes this branch and is dereferenced.
            if (!(aircraft is PlayerAircraft))
            {
                aircraft.AILogicController.TryTuneFrequency(comm);
                return;
            }

            if (!CommonData.AutoTuneRadio.Value) return;

            if (string.IsNullOrEmpty(comm)) return;

            // Value has trailing zeroz not included i.e. 118.600->118.6
            if (StringUtilities.TrimFrequency(comm) == CommDetails.commValue) return;

            PlayerAircraft playerAircraft = aircraft as PlayerAircraft;

            StartCoroutine(TryAutoTuneRadioAsync(playerAircraft, comm));
        }

        private IEnumerator TryAutoTuneRadioAsync(PlayerAircraft playerAircraft, string comm)
        {
            OnTuneRadioAnimation.Invoke();

            // Allows the player to look down at their radio panel prior
            // to it being dynamically modified etc. Give the transition animation time
            // to go up and down with a buffer.
            if (!ServerCommunicator.main.IsSimConnected)
                yield return new WaitForSeconds(1.5f);

            comm = StringUtilities.TrimFrequency(comm);
            // This is set before tuning so the player announces on arrival at the new frequency.
            playerAircraft.SetAnnounceOnFrequencyChange(true);
            OnAutoTuneRadio.Invoke();

            if (ServerCommunicator.main.IsSimConnected)
                ServerCommunicator.main.SetCommFrequency(comm);
            else
                CommonData.OnTryTuneRadio.Invoke(comm);
        }

        public bool IsAircraftInShortenedCallsignList(Aircraft aircraft) =>
            shortenCallsign.Contains(aircraft);

        public void AddAircraftToShortenedCallsignList(Aircraft aircraft)
        {
            if (shortenCallsign.Contains(aircraft)) return;
            // Only VFR aircraft get shortened callsigns. IFR aircraft are silently ignored.
            if (!aircraft.AircraftStateFlags.isVfr) return;
            shortenCallsign.Add(aircraft);
        }

        public void RemoveAircraftFromShortenedCallsignList(Aircraft aircraft) =>
            shortenCallsign.Remove(aircraft);

        public void TransferShortenedCallsign(Aircraft aircraft, string targetCommValue)
        {
            if (!IsAircraftInShortenedCallsignList(aircraft)) return;

            // The target controller is looked up by comm value, and null is tolerated at each
            // step, so an unknown frequency transfers nothing.
            var controller = CommonData?.OnFrequencyRequestByComm?.Invoke(aircraft, targetCommValue);
            controller?.AddAircraftToShortenedCallsignList(aircraft);
        }

        /// <summary>
        /// The appending of tasks was previously in start, but will cause an ordering issue.
        /// Where the correspond task lists (all active tasks) is not appended before cast parser or caster engine script generation
        /// is used to find the ai task's asociation which then returns the first task frequency.
        /// In turn, the tower task is the behavior of tower aircraft controllers even if corresponding area are handed off to airport commchannels.
        /// Which would cause a false positive when the ai tasks are not appended prior to being referenced.
        /// </summary>
        private void DefineRelevantTasks()
        {
            // Add the regular ai behaviors, who's tasks correspond to the same validation logic as the proxy tasks with 
            // toggling frequency levels removed.
            allActiveTasks.AddRange(aiTasks);

            //
            // Center controllers and controllers without an airport do not generate proxy task groups.
            if (Airport == null) return;
            // Center controllers keep only their base aiTasks.
            if (IsCenter) return;

            // Proxy tasks are added for frequencies the airport does not have.
            foreach (var proxyGroup in proxyTaskGroups)
            {
                Frequency pf = proxyGroup.frequency;

                bool successful = false;

                // Frequencies not listed, such as Center or UNICOM, leave successful false, so
                // their proxy groups are never added.
                switch (pf)
                {
                    case Frequency.Clearance:
                        successful = !Airport.hasClearanceFrequency;
                        break;
                    case Frequency.Ground:
                        successful = !Airport.hasGroundFrequency;
                        break;
                    case Frequency.Tower:
                        successful = !Airport.hasTowerFrequency;
                        break;
                    case Frequency.Departure:
                        successful = !Airport.hasDepartureFrequency;
                        break;
                    case Frequency.Approach:
                        successful = !Airport.hasApproachFrequency;
                        break;
                    case Frequency.ApproachDeparture:
                        successful = !Airport.hasApproachDepartureFrequency;
                        break;
                }

                if (successful)
                {
                    foreach (var proxyTask in proxyGroup.proxyTasks)
                    {
                        allActiveTasks.Add(proxyTask);
                        // Proxy tasks are remembered separately so that Update can pass
                        // isProxyTask to OnEvaluate.
                        proxyTasks.Add(proxyTask);
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates the active ai tasks on their duty cycles and runs any scripts they generate.
        /// </summary>
        private void Update()
        {
            // The whole update, including despawn and LLM completion, is skipped on frames where
            // the budget is exhausted.
            if (Debugging.Performance.FrameBudget.Exhausted)
                return;

            using var _profile = Debugging.Performance.InjectionTelemetry.MarkerControllerUpdate.Auto();

            // Abort a stale LLM evaluation when the player is no longer registered.
            if (llmAsyncTask != null && !IsPlayerRegistered)
            {
                // Dropping the reference does not stop the task. Its result is simply never read.
                llmAsyncTask = null;
            }

            if (verifyMisunderstoodPlayerAction != null && !IsPlayerRegistered)
            {
                verifyMisunderstoodPlayerAction = null;
            }

            if (llmAsyncTask != null && llmAsyncTask.IsCompleted)
            {
                try
                {
                    if (llmAsyncTask.IsFaulted)
                    {
                        // Dump the fault data, as this is a MAJOR issue if it crashes.
                        EventLogger.Log($"[CommStateMachine] LLM task faulted: {llmAsyncTask.Exception?.InnerException?.Message}", true);
                        llmAsyncTask = null;
                    }
                    else if (llmAsyncTask.IsCanceled)
                    {
                        llmAsyncTask = null;
                    }
                    else
                    {
                        // Do on start of evaluation (doing on call isn't thread safe)
                        var result = llmAsyncTask.Result;
                        BatcLLM.BatcLLM.main.SetLlmResponse(result);

                        // The reply is applied as a request from the registered player, which is
                        // still set because of the check at the top of Update.
                        AddRequest(new LLMFalldownRequest(playerAircraft));
                        llmAsyncTask = null;
                    }
                }
                catch (System.Exception)
                {
                    llmAsyncTask = null;
                }
            }

            if (State == AIState.Communicating)
            {
                // While communicating, the cooldown timer keeps restarting, so the 1–2 s gap is
                // measured from the end of the transmission.
                commsReady = false;
                commsReadyCooldownStartTime = Time.time;
            }
            else if (Time.time - commsReadyCooldownStartTime > commsReadyCooldownDuration)
            {
                commsReady = true;
                // Each gap gets a new random length in [1, 2] seconds. Old density samples are
                // pruned only when the cooldown expires.
                commsReadyCooldownDuration = UnityEngine.Random.Range(1f, 2f);

                // Remove commDensityTimestamps older than 320 seconds
                for (int i = commDensityTimestamps.Count - 1; i >= 0; --i)
                {
                    // Samples count toward density for 320 s. For example, one added at t=100 is
                    // removed at the first cooldown expiry at or after t=420.
                    if (Time.time - commDensityTimestamps[i].timestamp >= 320.0f)
                    {
                        commDensityTimestamps.RemoveAt(i);
                    }
                }
            }

            // This uses the airport only when the subscription flag is set, and that flag was only
            // set when an airport instance existed.
            if (hasRegisteredAircraft && !IsControllingAircraft
                && Time.time - despawnStartTime > despawnTime)
            {
                if (pathTreeCallbackSubscribed)
                {
                    Airport.airportInstance.Pathing.PathCalculator.OnPathTreeReady -= TryRefreshActionsByRegistration;
                    pathTreeCallbackSubscribed = false;
                }

                // The controller unregisters from the frequency manager before being destroyed, so
                // no lookup returns a destroyed controller.
                frequencyManager.UnregisterController(this);
                Destroy(gameObject);
                return;
            }

            if (!IsReadyEvaluate()) return;


            // Cycle through all active tasks
            for (int i = 0; i < allActiveTasks.Count; ++i)
            {
                // taskSchedules is filled in the same order as allActiveTasks during Initialize,
                // so index i pairs each task with its own scheduler. CanExecute also restarts that
                // task's timer, so a task whose turn arrives while later steps bail out still
                // waits a full duty cycle.
                if (taskSchedules[i].CanExecute())
                {

                    var aiTask = allActiveTasks[i];

                    // Validate region for this controller's defined VFR traffic region
                    if (!aiTask.ValidateRegion(this, VFRAIRegion))
                        return;

                    bool isProxyTask = proxyTasks.Contains(aiTask);
                    (bool isScriptted, ScriptGenerator generator, Aircraft aircraft) = aiTask.OnEvaluate(this, isProxyTask);

                    if (isScriptted)
                    {

                        if (aircraft != null && aircraft.IsPlayer)
                        {
                            bool cpdlcFlowStarted = false;

                            // Check CPDLC to make sure the given script works with CPDLC.
                            if (generator.TryHandleAsCPDLC)
                            {
                                bool altAppropriate = Singleton<CPDLCSystem.CPDLC_Server>.main.IsAltitudeAppropriateForCPDLCMessage();

                                bool scriptApartOfCPDLC =
                                    generator.GetType() == typeof(RequestDirectToFixEvaluatorScript) ||
                                    generator.GetType() == typeof(RequestAltitudeChangeEvaluatorScript);

                                // This is just a safe-guard to make sure we are not spamming a two fold request.
                                bool pendingCpdlcRequest = Singleton<CPDLCSystem.CPDLC_Server>.main.PendingCPDLCRequestInSystem();

                                // All three conditions must hold: the player is logged in and this
                                // is a center controller, the altitude check passes, and the
                                // script either is not a direct-to or altitude request, or a CPDLC
                                // request is already pending.
                                if ((CPDLCSystem.CPDLC_Server.PlayerLoggedIntoCPDLC && IsCenter) && //Center Controllers only for CPDLC
                                    altAppropriate && //Ensure Aircraft is within the correct altitude for CPDLC
                                    (!scriptApartOfCPDLC || // Not apart of the CPDLC Script flow.
                                    pendingCpdlcRequest))
                                {
                                    cpdlcFlowStarted = true;
                                }
                                else
                                    EventLogger.Log($"[CPDLC] The following script ({generator.GetType()}) would be run via CPDLC however doesn't meet one or more of the following criteria:\n" +
                                        $"[CPDLC] : Player should be logged in to CPDLC - Is logged in: {CPDLCSystem.CPDLC_Server.PlayerLoggedIntoCPDLC}\n" +
                                        $"[CPDLC] : Current controller should be a center controller - Current Controller {CommDetails.commName} {CommDetails.commValue}, Is center controller: {IsCenter}\n" +
                                        $"[CPDLC] : Altitude should be appropriate for CPDLC - Current Alt {aircraft.AircraftData.Altitude} Region {Region} Is alt appropriate: {altAppropriate}\n" +
                                        $"[CPDLC] : If this script is apart of a CPDLC request, there should be a pending CPDLC request - Is this script apart of a CPDLC request: {scriptApartOfCPDLC}, if true, is there a pending CPDLC request in system the system: {pendingCpdlcRequest}", true);
                            }

                            if (cpdlcFlowStarted)
                            {

                                EventLogger.Log($"[CPDLC] Starting CPDLC Flow for Script: {generator.GetType()}", true);

                                string planCallsign = aircraft.FlightPlan.planCallsign;

                                CPDLCSystem.CPDLCScript cpdlcScript = null;
                                try
                                {
                                    cpdlcScript = generator.GenerateCpdlcScript();
                                }
                                catch (System.Exception ex)
                                {
                                    EventLogger.Log("[CPDLC] GenerateCpdlcScript failed: " + ex.Message, true);
                                }

                                if (cpdlcScript != null && cpdlcScript.CPDLCMessagesInScript.Count > 0)
                                {
                                    foreach (CPDLCSystem.CPDLCMessage.Message cpdlcScriptMessage in cpdlcScript.CPDLCMessagesInScript)
                                    {
                                        // Sender and receiver are overwritten on every message, so
                                        // whatever callsigns the generator put in are ignored.
                                        cpdlcScriptMessage.fromCallsign = CPDLCLogonCode;

                                        // Need to modify since the ATC Callsign changes per region, 
                                        // and due to how CPDLC is ordered, the callsigns are often in the wrong order
                                        // Ie a DEPARTURE should be [tail number] [receiver]
                                        // Ie a ARRIVAL should be [receiver] [tail number]
                                        cpdlcScriptMessage.toCallsign = planCallsign;

                                        CPDLCSystem.CPDLC_Server.main.SendNewCPDLCInstruction(cpdlcScriptMessage, generator);
                                    }

                                    // When CPDLC messages are sent, the voice script is skipped
                                    // entirely for this frame.
                                    return;
                                }
                                else
                                {
                                    // Only these two request evaluators get an UNABLE reply when
                                    // no CPDLC script could be built. Every other generator falls
                                    // through to the spoken script below.
                                    if (generator.GetType() == typeof(RequestDirectToFixEvaluatorScript) ||
                                        generator.GetType() == typeof(RequestAltitudeChangeEvaluatorScript))
                                    {
                                        CPDLCSystem.CPDLCMessage.Message rejectUMA =
                                            new CPDLCSystem.CPDLCMessage.Message(
                                                CPDLCLogonCode, planCallsign,
                                                CPDLCSystem.CPDLCMessage.MESSAGE_TYPE.CPDLC, "UNABLE",
                                                new CPDLCSystem.CPDLCHeader(string.Empty, CPDLCSystem.CPDLCHeader.ResponseRequired.NE));
                                        CPDLCSystem.CPDLC_Server.main.SendNewCPDLCInstruction(rejectUMA, generator);
                                    }
                                }
                            }
                        }

                        // Only one script is started per frame: a successful run returns, and
                        // GenerateAndRunScript re-checks readiness, so it fails once State is
                        // Communicating.
                        if (GenerateAndRunScript(generator, aircraft))
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Forces the controller to scan scripts based on existing parameters of the controller such as:
        /// Comm transmission in progress -> Hold action
        /// Current requests and their states -> Existing duplicates
        /// </summary>
        /// <returns></returns>
        private bool IsReadyEvaluate()
        {
            if (isWaitingForPlayerFollowUp)
            {
                // The wait for a player follow-up lasts 15 s. After that it clears itself and
                // evaluation continues in the same call.
                if (Time.time - waitingForPlayerFollowUpStart > WAITING_FOR_PLAYER_TIMEOUT)
                {
                    ClearWaitingForPlayerFollowUp();
                }
                else
                {
                    return false;
                }
            }

            // Do not evaluate traffic script injection also, when the player push-to talk button is held down.
            if (IsPlayerRegistered && CommonData.PushToTalkDown.Value) return false;

            // Do not evaluate traffic if request transcriptions is awaiting a request from player.
            if (IsPlayerRegistered && CommonData.SpeechState.State == SpeechInputState.AwaitingTranscription) return false;

            // Do not submit script if the controller is communicating.
            if (State == AIState.Communicating) return false;

            // Triggered by off and sound effects finishing, in order for this update method to work.
            if (!commsReady) return false;

            return true;
        }

        /// <summary>
        /// Generates a scriptgenerated event, throws the change of state for state machine, typically communication, and sets a flag
        /// determining whether or not the expected communication being delegated directly to this controller ai by state machine
        /// requires post notifications. Presently will be used for the traffic system getting a ticket alert.
        /// </summary>
        public bool GenerateAndRunScript(ScriptGenerator scriptGenerator, Aircraft aircraft)
        {
            if (!IsReadyEvaluate()) return false;

            Script script = scriptGenerator.GenerateScript();

            if (script == null) return false;

            EventLogger.Log($"[ControllerScript] {scriptGenerator.GetType()}", aircraft is PlayerAircraft);

            // Interrupting a submitted player request hides it until CommunicationComplete
            // restores it.
            if (aircraft is PlayerAircraft && IsPlayerRequestSubmitted.Value)
            {
                isPlayerRequestTempOff = true;
                IsPlayerRequestSubmitted.SetValue(false);
            }

            ControllerAICommunicator.CommunicationType communicationType =
                ReturnCommunicationTypeFromScript(aircraft);

            // Setting these flags before Initialize means a re-entrant evaluation during setup
            // sees the controller as busy.
            commsReady = false;
            State = AIState.Communicating;
            StateMachine.Initialize(script, aircraft, communicationType, false);
            return true;
        }

        private ControllerAICommunicator.CommunicationType ReturnCommunicationTypeFromScript(Aircraft aircraft)
        {
            // A null aircraft means a broadcast to everyone on frequency. Non-player aircraft get
            // traffic-style communication.
            if (aircraft == null)
                return ControllerAICommunicator.CommunicationType.AtcBroadcast;

            if (!(aircraft is PlayerAircraft))
                return ControllerAICommunicator.CommunicationType.Traffic;

            return ControllerAICommunicator.CommunicationType.Player;
        }

        private void ResetStateMachine()
        {
            State = AIState.Evaluating;
            StateMachine.ResetStateMachine();
        }


    }
}
