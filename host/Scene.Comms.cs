/*
 * Builds the radio side of the scene. It creates one controller prefab per frequency, each with
 * its task assets and the shared events and values, and hands the prefabs to a frequency manager.
 * It then wires the player's action controller and sets the handler that turns a typed line into a
 * transcription. Task assets are created once and shared across frequencies. The manager and the
 * action controller are wired on inactive objects and then activated. /menu lists the toolbar's
 * calls for the tuned controller or picks one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using AICommunicationSystem.VFR;
using FrequencyManagement;
using UnityEngine;

namespace Host
{
    /// <summary>The frequency manager with a controller prefab per frequency, their tasks, and the pilot's side of the radio.</summary>
    public partial class Scene
    {
        /// <summary>
        /// Assigned in BuildComms, so they are null until Scene.Build has called it.
        /// </summary>
        public FrequencyManager FrequencyManager { get; private set; }
        public PlayerActionController PlayerActionController { get; private set; }
        public StringEvent OnNewSpeechTranscription { get; private set; }
        public StringValue RequestSubmitted { get; private set; }
        public InfoBoxItemEvent OnUpdateInfoBoxItems { get; private set; }

        partial void BuildComms()
        {
            OnNewSpeechTranscription = EngineHost.CreateAsset<StringEvent>();
            RequestSubmitted = EngineHost.CreateAsset<StringValue>();
            OnUpdateInfoBoxItems = EngineHost.CreateAsset<InfoBoxItemEvent>();
            // One conversion table serves every communicator and the typed-line parser in
            // OnTransmission, so both correct transcriptions the same way.
            var transcriptionErrors = EngineHost.CreateAsset<SpeechConversionTable>();
            // These four are shared by every controller prefab; onSpeechRecognized also goes to
            // the player's action controller.
            var requestSubmittedFlag = EngineHost.CreateAsset<BoolValue>();
            var onSpeechRecognized = EngineHost.CreateAsset<AudioSFXEvent>();
            var onAutoTuneRadio = EngineHost.CreateAsset<AudioSFXEvent>();
            var onTuneRadioAnimation = EngineHost.CreateAsset<VoidEvent>();

            // One asset per task, shared by the prefabs that run it.
            T Task<T>() where T : AITaskBase => EngineHost.CreateAsset<T>();
            // Each Task call makes a new asset. Tasks kept in variables are the ones shared by
            // several frequencies, while those created inline belong to one list only.
            var falldown = Task<LLMFalldownListener>();
            var atisUpdate = Task<AtisUpdateHandler>();
            var flightChange = Task<FlightChangeRequestListener>();
            var pushback = Task<GroundPushbackRequestHandlerListener>();
            var crossing = Task<GroundRunwayCrossingClerance>();
            var path = Task<AircraftPathHandler>();
            var speed = Task<AircraftSpeedHandler>();
            var offCourse = Task<AircraftOffCourseHandlerListener>();
            var descent = Task<AircraftDescentHandlerListener>();
            var vectoring = Task<AircraftVectoringHandler>();
            var approach = Task<AircraftApproachHandler>();
            var goAround = Task<AircraftGoAroundHandler>();
            var withYou = Task<ApproachDepartureWithYouListener>();
            var centerHandoff = Task<ApproachDepartureCenterHandoff>();
            var clearanceTasks = new List<AITaskBase> { falldown, atisUpdate, flightChange, pushback };
            // Ground takes clearance's four tasks plus crossings, taxi requests and the handoffs
            // to tower.
            var groundTasks = new List<AITaskBase> { falldown, atisUpdate, flightChange, pushback, crossing, Task<GroundTaxiRequestListener>(), Task<GroundToTowerHandoff>(),
                Task<VFR_TaxiRequestListener>(), Task<VFR_ArrivalTaxiRequestListener>(), Task<VFR_IntersectionDepartureRequestListener>(), Task<VFR_GroundToTowerHandoff>() };
            var towerTasks = new List<AITaskBase> { falldown, atisUpdate, crossing, vectoring, Task<TowerDepartureRequestListener>(), Task<TowerLandingHandlerListener>(),
                Task<VFR_DepartureRequestListener>(), Task<VFR_RequestJoinRequestListener>(), Task<VFR_ReportCircuitIntentionsHandlerListener>(),
                Task<VFR_ChangeCircuitIntentionHandlerListener>(), Task<VFR_CircuitDirectionChangeRequestListener>(), Task<VFR_CircuitHoldListener>(),
                Task<VFR_ReportOverheadRequestListener>(), Task<VFR_ReportDeadsideRequestListener>(), Task<VFR_ReportFinalRequestListener>(),
                Task<VFR_ReportTrafficInSightListener>(), Task<VFR_TowerLandingHandlerListener>(), Task<VFR_GoAroundRequestListener>(),
                Task<VFR_FrequencyChangeHandlerListener>() };
            // The same list serves Departure, Approach and ApproachDeparture.
            var traconTasks = new List<AITaskBase> { falldown, atisUpdate, flightChange, withYou, centerHandoff, approach, goAround, vectoring, path, speed, offCourse, descent };
            var centerTasks = new List<AITaskBase> { falldown, flightChange, withYou, path, speed, offCourse, descent, vectoring };

            // Where the airport lacks a frequency, the next one down takes its tasks.
            var proxyGround = new ProxyGroup { frequency = Frequency.Ground, proxyTasks = groundTasks.Except(towerTasks).ToList() };
            // Tower's proxies take only tasks it does not run itself. Here traconTasks minus
            // tower's falldown, atisUpdate and vectoring, and minus ground's flightChange, leaves
            // withYou, centerHandoff, approach, goAround, path, speed, offCourse and descent.
            // proxyGround likewise keeps ground's tasks other than falldown, atisUpdate and
            // crossing.
            var proxyApproach = new ProxyGroup { frequency = Frequency.Approach, proxyTasks = traconTasks.Except(towerTasks).Except(groundTasks).ToList() };

            // Collected by Prefab, in call order, and given to the frequency manager below.
            var prefabs = new List<FrequencyManager.ControllerFrequency>();
            // Builds one controller per frequency from a ControllerAI and its communicator,
            // setting their serialized fields by name as a prefab file would.
            void Prefab(Frequency frequency, List<AITaskBase> tasks, params ProxyGroup[] proxies)
            {
                GameObject go = EngineHost.CreatePrefab("ControllerAI_" + frequency);
                ControllerAI controller = go.AddComponent<ControllerAI>();
                ControllerAICommunicator communicator = go.AddComponent<ControllerAICommunicator>();
                // The communicator and the controller point at each other: here, and through
                // StateMachine below.
                EngineHost.SetField(communicator, "controllerAI", controller);
                EngineHost.SetField(communicator, "commonData", CommonData);
                EngineHost.SetField(communicator, "onGenerateSpeechRequest", OnGenerateSpeechRequest);
                EngineHost.SetField(communicator, "onNewSpeechTranscription", OnNewSpeechTranscription);
                EngineHost.SetField(communicator, "speechPlaying", SpeechPlaying);
                EngineHost.SetField(communicator, "awaitingSpeech", AwaitingSpeech);
                EngineHost.SetField(communicator, "transcriptionErrorConverter", transcriptionErrors);

                EngineHost.SetField(controller, "StateMachine", communicator);
                EngineHost.SetField(controller, "aiTasks", tasks);
                // With no proxies this is an empty list, not null.
                EngineHost.SetField(controller, "proxyTaskGroups", proxies.ToList());
                EngineHost.SetField(controller, "onStopAllSpeechAndReset", OnStopAllSpeechAndReset);
                EngineHost.SetField(controller, "CommonData", CommonData);
                EngineHost.SetField(controller, "OnUpdateInfoBoxItems", OnUpdateInfoBoxItems);
                EngineHost.SetField(controller, "SpeechError", SpeechError);
                EngineHost.SetField(controller, "IsPlayerRequestSubmitted", requestSubmittedFlag);
                EngineHost.SetField(controller, "OnSpeechRecognized", onSpeechRecognized);
                EngineHost.SetField(controller, "OnAutoTuneRadio", onAutoTuneRadio);
                EngineHost.SetField(controller, "OnTuneRadioAnimation", onTuneRadioAnimation);
                // The ATIS controller reads its airport's ATIS to the player registered with it.
                if (frequency == Frequency.ATIS) EngineHost.SetField(controller, "AtisSpeechEngine", AtisSpeechEngine);
                EngineHost.SetField(controller, "OnControllerVoiceRequest", OnControllerVoiceRequest);
                prefabs.Add(new FrequencyManager.ControllerFrequency(frequency, controller));
            }
            // ATIS runs no tasks; it reads the airport's ATIS through AtisSpeechEngine.
            Prefab(Frequency.ATIS, new List<AITaskBase>());
            Prefab(Frequency.Clearance, clearanceTasks);
            Prefab(Frequency.Ground, groundTasks);
            // Only the tower takes proxy tasks, for the ground and approach frequencies.
            Prefab(Frequency.Tower, towerTasks, proxyGround, proxyApproach);
            Prefab(Frequency.Departure, traconTasks);
            Prefab(Frequency.Approach, traconTasks);
            Prefab(Frequency.ApproachDeparture, traconTasks);
            Prefab(Frequency.Center, centerTasks);

            var manager = new GameObject("FrequencyManager");
            // Unity runs Awake and OnEnable on activation, so the manager's fields are in place
            // before it starts.
            manager.SetActive(false);
            FrequencyManager = manager.AddComponent<FrequencyManager>();
            EngineHost.SetField(FrequencyManager, "controllerAIs", prefabs);
            EngineHost.SetField(FrequencyManager, "commonData", CommonData);
            EngineHost.SetField(FrequencyManager, "onFrequencyRequestByComm", CommonData.OnFrequencyRequestByComm);
            EngineHost.SetField(FrequencyManager, "onReturnCenterByCoord", CommonData.OnReturnCenterByCoord);
            // A fresh event that nothing else in this code raises.
            EngineHost.SetField(FrequencyManager, "onRestoreAllDefaults", EngineHost.CreateAsset<VoidEvent>());
            manager.SetActive(true);

            // The player aircraft shares the radio's events and values with the controllers.
            EngineHost.SetField(PlayerAircraft, "onStopAllSpeechAndReset", OnStopAllSpeechAndReset);
            // The same RequestSubmitted value is given to the player's action controller below, so
            // both read one flag.
            EngineHost.SetField(PlayerAircraft, "requestSubmitted", RequestSubmitted);

            var actions = new GameObject("PlayerActionController");
            // Kept inactive until wired, as with the frequency manager.
            actions.SetActive(false);
            PlayerActionController = actions.AddComponent<PlayerActionController>();
            EngineHost.SetField(PlayerActionController, "playerAircraft", PlayerAircraft);
            EngineHost.SetField(PlayerActionController, "actionStack", CommonData.ActionStack);
            EngineHost.SetField(PlayerActionController, "onNewSpeechTranscription", OnNewSpeechTranscription);
            EngineHost.SetField(PlayerActionController, "requestSubmitted", RequestSubmitted);
            // This is the value OnTransmission sets for each typed line.
            EngineHost.SetField(PlayerActionController, "speechTranscription", CommonData.SpeechTranscription);
            EngineHost.SetField(PlayerActionController, "onSpeechRecognized", onSpeechRecognized);
            EngineHost.SetField(PlayerActionController, "commonData", CommonData);
            actions.SetActive(true);

            // The simulator's radio tunes the program's from now on.
            EngineHost.SetField(ServerCommunicator, "onTryTuneFrequency", CommonData.OnTryTuneRadio);

            // A typed line stands in for the speech recogniser's transcription.
            OnTransmission = line =>
            {
                // What the pilot said is logged as the recogniser's transcription is, before anything answers it.
                OnLogCommunication.Invoke(line, UI.TransmissionLogType.Player, true);
                // Typed text passes through the same conversion table a recognised transcription
                // does.
                string parsed = StringUtilities.ParseSpeechTranscription(line, transcriptionErrors);
                // Stored before the event fires, so anything reading
                // CommonData.SpeechTranscription during the event sees this line.
                CommonData.SpeechTranscription.SetTranscription(parsed);
                OnNewSpeechTranscription.Invoke(parsed);
            };

            // Stands in for the toolbar. With no argument it lists the calls; with a name it acts
            // as a click on that call.
            Commands["/menu"] = ("[name]: the calls the toolbar offers; with a name, pick that call", arg =>
            {
                if (arg.Length > 0)
                {
                    // A sub-menu expander opens as a toolbar click does.
                    PlayerAction expander = PlayerAircraft.ReturnActionsToolbar().Find(a => a.actionName == arg && a.isSubMenuExpander);
                    // Any name that is not a sub-menu expander, including one not on the toolbar,
                    // is submitted as a call by that name.
                    if (expander == null)
                        PlayerAircraft.SubmitPlayerActionString(arg, true);
                    else
                    {
                        expander.OnSubMenuExpand();
                        // Expanding changes which actions apply, so the request actions are
                        // rebuilt against the tuned controller.
                        PlayerAircraft.RefreshRequestActions(PlayerAircraft.TunedControllerAI);
                    }
                    return;
                }
                ControllerAI tuned = PlayerAircraft.TunedControllerAI;
                // A Unity object tests false when null or destroyed, so an untuned radio prints
                // the fallback.
                Console.WriteLine(tuned ? $"{tuned.CommDetails.commNameTitle} ({tuned.CommDetails.commValue})" : "No controller tuned.");
                // Hidden actions are left out. An action with no phrase prints empty quotes, since
                // the null text interpolates as nothing.
                foreach (PlayerAction action in PlayerAircraft.ReturnActionsToolbar().Where(a => a.showAction))
                    Console.WriteLine($"  {action.actionName}: \"{action.transmission.ReturnRandomPhrase()?.text}\"");
            });
        }
    }
}
