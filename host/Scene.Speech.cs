/*
 * Builds the speech side of the scene: the shared event and setting assets, the voice catalogue, a
 * main speech generator on COM1, an ATIS reader prefab with its own proxy generator, and a debug
 * outputter whose SpeechConsole records what was spoken. BuildSpeech creates the assets first
 * because BuildVoices and BuildSpeechGenerator copy those same references into every component. As
 * a result, all generators share one request event and one set of playing, awaiting and error
 * flags. Each generator is assembled inactive, with silent placeholder audio sources routed to its
 * own Comm1 mixer group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ControllerVoices;
using SpeechEngine;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace Host
{
    public partial class Scene
    {
        /// <summary>
        /// Everything below is assigned once, in BuildSpeech or BuildVoices. The private setters
        /// stop other code from swapping out instances that components already hold.
        /// </summary>
        public SpeechGenerator SpeechGenerator { get; private set; }
        public SpeechTransmissionEvent OnGenerateSpeechRequest { get; private set; }
        public VoidEvent OnStopAllSpeechAndReset { get; private set; }
        public LogEvent OnLogCommunication { get; private set; }
        public ControllerVoiceRequestEvent OnControllerVoiceRequest { get; private set; }
        public ControllerCharacterManager CharacterManager { get; private set; }
        public VoiceQualityValue ControllerVoiceQuality { get; private set; }
        public VoiceQualityValue TrafficVoiceQuality { get; private set; }
        public SessionInformationAsset Session { get; private set; }
        public BoolValue VoicesEnabled { get; private set; }
        public BoolValue SpeechPlaying { get; private set; }
        public BoolValue AwaitingSpeech { get; private set; }
        public BoolValue SpeechError { get; private set; }
        public AtisSpeechEngine AtisSpeechEngine { get; private set; }
        /// <summary>The mixer of the speech generator's COM1 channel.</summary>
        public AudioMixer RadioMixer { get; private set; }
        /// <summary>Characters sent to the premium speech service.</summary>
        public IntValue CharacterCounter { get; private set; }
        /// <summary>The user's choice among the auto-respond (player's) voices.</summary>
        public IntValue AutoRespondCharacterIndex { get; private set; }
        /// <summary>The speech request last handled, with the file its audio went to and that audio's length (0 when Off).</summary>
        public SpeechConsole SpeechConsole { get; private set; }

        partial void BuildSpeech()
        {
            // Both endpoints are static and share the web services root. They are set before any
            // speech component exists.
            EdgeReadAloudTTS.ServiceUrl = WebServicesUrl + "/readaloud/synthesize";
            SpeechEnginePremium.RelayUrl = WebServicesUrl + "/speech-relay/";

            // These assets must exist before BuildVoices and BuildSpeechGenerator run, because
            // both store these exact references in fields. Created later, the components would
            // hold null instead.
            OnGenerateSpeechRequest = EngineHost.CreateAsset<SpeechTransmissionEvent>();
            OnStopAllSpeechAndReset = EngineHost.CreateAsset<VoidEvent>();
            OnLogCommunication = EngineHost.CreateAsset<LogEvent>();
            OnControllerVoiceRequest = EngineHost.CreateAsset<ControllerVoiceRequestEvent>();
            ControllerVoiceQuality = EngineHost.CreateAsset<VoiceQualityValue>();
            TrafficVoiceQuality = EngineHost.CreateAsset<VoiceQualityValue>();
            Session = EngineHost.CreateAsset<SessionInformationAsset>();
            // Voices start enabled; the other flag assets are created without an initial value.
            VoicesEnabled = EngineHost.CreateAsset<BoolValue>(v => EngineHost.SetField(v, "Value", true));
            SpeechPlaying = EngineHost.CreateAsset<BoolValue>();
            AwaitingSpeech = EngineHost.CreateAsset<BoolValue>();
            SpeechError = EngineHost.CreateAsset<BoolValue>();
            CharacterCounter = EngineHost.CreateAsset<IntValue>();
            CommonData.UseComplexAccents.SetValue(true);
            // Two keyframes at (0,0) and (1,1) with unit tangents make a straight line, so an
            // input of 0.5 maps to 0.5.
            EngineHost.SetField(CommonData, "RadioVolumeBias", new AnimationCurve(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f)));

            // This runs after the assets above because it hands ControllerVoiceQuality,
            // TrafficVoiceQuality and OnControllerVoiceRequest to the voice sets and to the
            // character manager.
            BuildVoices();

            var tts = new GameObject("EdgeReadAloudTTS");
            tts.AddComponent<EdgeReadAloudTTS>();

            SpeechGenerator = BuildSpeechGenerator(new GameObject("SpeechGenerator"), false);
            // GetComponent returns the first AudioSource, which is the playback source added first
            // in BuildSpeechGenerator. Every source there outputs to the same Comm1 group, so this
            // is the main generator's own RadioMixer.
            RadioMixer = SpeechGenerator.GetComponent<AudioSource>().outputAudioMixerGroup.audioMixer;

            // The ATIS reader, a prefab with its own proxy speech generator: the ATIS controllers read through
            // the scene's copy (COM1), the player aircraft makes one of its own for COM2.
            GameObject atisPrefab = EngineHost.CreatePrefab("ATIS");
            // isProxy true marks this as the ATIS copy, yet it still receives every scene asset
            // the main generator does.
            SpeechGenerator atisGenerator = BuildSpeechGenerator(atisPrefab, true);
            AtisSpeechEngine atisReader = atisPrefab.AddComponent<AtisSpeechEngine>();
            EngineHost.SetField(atisReader, "speechGenerator", atisGenerator);
            EngineHost.SetField(atisReader, "onControllerVoiceRequest", OnControllerVoiceRequest);
            // With a null request event and the "ATIS" label, this console watches only the proxy
            // generator.
            atisPrefab.AddComponent<SpeechConsole>().Watch(null, atisGenerator, ControllerVoiceQuality, TrafficVoiceQuality, "ATIS");
            // Instantiating a component clones its whole prefab object and returns the clone's
            // reader, which becomes the scene's ATIS reader. The prefab's own reader stays behind
            // as the template.
            AtisSpeechEngine = UnityEngine.Object.Instantiate(atisReader);
            EngineHost.SetField(PlayerAircraft, "atisProxyPrefab", atisReader);
            var radioTitle2 = EngineHost.CreateAsset<StringEvent>();
            // COM2 station titles are only printed to the console.
            radioTitle2.OnEvent += title => Console.WriteLine("[Radio] COM2: " + title);
            EngineHost.SetField(PlayerAircraft, "onSetRadioTitle2", radioTitle2);

            var debug = new GameObject("DebugSpeechOutputter");
            // The object stays inactive while the outputter's event and TextMeshProUGUI text box
            // are injected, so it starts with both set.
            debug.SetActive(false);
            EngineHost.SetField(debug.AddComponent<DebugSpeechOutputter>(), "onGenerateSpeechRequest", OnGenerateSpeechRequest);
            EngineHost.SetField(debug.GetComponent<DebugSpeechOutputter>(), "textBox", debug.AddComponent<TextMeshProUGUI>());
            SpeechConsole = debug.AddComponent<SpeechConsole>();
            // Unlike the ATIS console, this one watches the request event as well as the main
            // generator, and it has no label.
            SpeechConsole.Watch(OnGenerateSpeechRequest, SpeechGenerator, ControllerVoiceQuality, TrafficVoiceQuality, null);
            debug.SetActive(true);

            Commands["/voice"] = ("speech quality of controllers and traffic: off|basic|premium|local", arg =>
            {
                // Parsing ignores case and sets both qualities to the same value. An unrecognised
                // word changes nothing, and the controller quality is printed either way.
                // Enum.TryParse also accepts a member's numeric value.
                if (Enum.TryParse(arg, true, out SpeechGenerator.SpeechVoiceQuality quality))
                    ControllerVoiceQuality.speechVoiceQuality = TrafficVoiceQuality.speechVoiceQuality = quality;
                Console.WriteLine("Voice quality: " + ControllerVoiceQuality.speechVoiceQuality);
            });
            Commands["/say"] = ("ICAO text: that airport's controller speaks the text", arg =>
            {
                // The argument splits at the first space only: "/say egll Cleared to land" speaks
                // "Cleared to land" at EGLL. A lone word gives one part and is ignored without a
                // message.
                string[] parts = arg.Split(' ', 2);
                if (parts.Length == 2)
                    Say(parts[0].ToUpperInvariant(), parts[1]);
            });
        }

        /// <summary>A controller of the airport speaks, in the voice the airport's rules give, as a controller's transmission does.</summary>
        public void Say(string airportIcao, string text)
        {
            // The ICAO is passed both as the requested airport and as the third argument. The
            // character returned comes from the same event that BuildVoices handed to the
            // ControllerCharacterManager.
            ControllerCharacter character = OnControllerVoiceRequest.Invoke(airportIcao, CommonData.PlayerData.PlayerWorldCoord, airportIcao);
            // Unity's integer Random.Range excludes its maximum. For US Controller 1's range 0 to
            // 4, the speaker is 0, 1, 2 or 3, and a range with equal ends always yields that
            // value.
            int speaker = UnityEngine.Random.Range(character.LocalVoiceIndexMinMax.x, character.LocalVoiceIndexMinMax.y);
            // This goes out on the same request event the main generator and the debug outputter
            // hold. It is positioned at the player and logged as ATC.
            OnGenerateSpeechRequest.Invoke(new SpeechTransmission(new TextSpeakPhrase(text), SpeechTransmission.TransmissionType.ATC, character, speaker,
                UI.TransmissionLogType.ATC, 0, CommonData.PlayerData.PlayerWorldCoord, 50f, true, null, false, true, "", 1, true, 0, false, 0f));
        }

        /// <summary>
        /// Assembles a generator on the given object while it is inactive, so the generator's
        /// startup runs only after every field below is set; the object is reactivated last. Each
        /// call makes its own Comm1 group and mixer, so the main and ATIS generators never share a
        /// mixer.
        /// </summary>
        SpeechGenerator BuildSpeechGenerator(GameObject go, bool isProxy)
        {
            go.SetActive(false);
            SpeechGenerator generator = go.AddComponent<SpeechGenerator>();
            var comm1 = new AudioMixerGroup { name = "Comm1", audioMixer = new AudioMixer { name = "RadioMixer" } };
            // Adds one AudioSource routed to this generator's Comm1 group, with play on awake off.
            // A positive length gets a silent mono clip at 22050 Hz, so 2 s is 44100 samples and
            // 0.1 s is 2205. Zero leaves the source without a clip.
            AudioSource Source(float seconds, bool loop)
            {
                AudioSource source = go.AddComponent<AudioSource>();
                source.clip = seconds > 0 ? AudioClip.Create("placeholder", (int)(seconds * 22050), 1, 22050, false) : null;
                source.loop = loop;
                source.playOnAwake = false;
                source.outputAudioMixerGroup = comm1;
                return source;
            }
            // A bucket's sfxSources list holds count looping two-second placeholder sources.
            AudioBucket Bucket(int count)
            {
                var bucket = new AudioBucket();
                var sources = new List<AudioSource>();
                for (int i = 0; i < count; i++)
                    sources.Add(Source(2f, true));
                EngineHost.SetField(bucket, "sfxSources", sources);
                return bucket;
            }

            EngineHost.SetField(generator, "isProxy", isProxy);
            EngineHost.SetField(generator, "playbackSource", Source(0f, false));
            EngineHost.SetField(generator, "staticSource", Source(2f, true));
            // Only the tone source is lowered, to 0.3; every other source keeps its default
            // volume.
            AudioSource tone = Source(2f, true);
            tone.volume = 0.3f;
            EngineHost.SetField(generator, "toneSource", tone);
            EngineHost.SetField(generator, "comm1Group", comm1);
            EngineHost.SetField(generator, "sfx_clickStart", Source(0.1f, false));
            EngineHost.SetField(generator, "sfx_clickEnd", Source(0.1f, false));
            EngineHost.SetField(generator, "chatterBucket", Bucket(4));
            EngineHost.SetField(generator, "lightPropBucket", Bucket(2));
            EngineHost.SetField(generator, "turboPropBucket", Bucket(2));
            EngineHost.SetField(generator, "jetBucket", Bucket(2));
            var statics = new List<AudioClip>();
            // Seven two-second placeholder static clips, each 44100 samples at 22050 Hz.
            for (int i = 0; i < 7; i++)
                statics.Add(AudioClip.Create("static" + i, 44100, 1, 22050, false));
            EngineHost.SetField(generator, "staticClips", statics);

            // From here on the generator receives the scene-wide assets, so every generator shares
            // the same events, flags, quality settings and character counter.
            EngineHost.SetField(generator, "onGenerateSpeechRequest", OnGenerateSpeechRequest);
            EngineHost.SetField(generator, "sessionAsset", Session);
            EngineHost.SetField(generator, "commonData", CommonData);
            EngineHost.SetField(generator, "controllerVoiceQuality", ControllerVoiceQuality);
            EngineHost.SetField(generator, "trafficVoiceQuality", TrafficVoiceQuality);
            EngineHost.SetField(generator, "voicesEnabledSetting", VoicesEnabled);
            EngineHost.SetField(generator, "speechPlaying", SpeechPlaying);
            EngineHost.SetField(generator, "speechPlayingIsPlayer", CommonData.SpeechPlayingIsPlayer);
            EngineHost.SetField(generator, "speechTargetIsPlayer", CommonData.SpeechTargetIsPlayer);
            EngineHost.SetField(generator, "awaitingSpeech", AwaitingSpeech);
            EngineHost.SetField(generator, "speechError", SpeechError);
            EngineHost.SetField(generator, "lockSpeechFile", CommonData.LockSpeechFile);
            EngineHost.SetField(generator, "playerData", CommonData.PlayerData);
            EngineHost.SetField(generator, "onStopAllSpeechAndReset", OnStopAllSpeechAndReset);
            EngineHost.SetField(generator, "onLogCommunication", OnLogCommunication);
            EngineHost.SetField(generator, "onDisplayError", CommonData.OnDisplayError);
            EngineHost.SetField(generator, "characterCounter", CharacterCounter);
            FillAssets(generator);
            go.SetActive(true);
            return generator;
        }

        /// <summary>The voice sets: controllers by airport, area code and accent map; pilots by airline and registration prefix; the auto-respond voices.</summary>
        void BuildVoices()
        {
            // Each Voice call supplies a name, a region, two read-aloud voice keys, an optional
            // premium key (null where none) and a local model with a speaker range. The ranges are
            // half-open and never overlap within a model: US 0–4, 4–8 and 8–12; GB 0–2, 2–4 and
            // 4–6; Accents 0–2 and 2–4.
            ControllerCharacter usMale = Voice("US Controller 1", Region.USA, "en-US-GuyNeural", "en-US-GuyNeural", "relay-us-1", LocalVoiceModelType.US, 0, 4);
            ControllerCharacter usFemale = Voice("US Controller 2", Region.USA, "en-US-JennyNeural", "en-US-JennyNeural", "relay-us-2", LocalVoiceModelType.US, 4, 8);
            ControllerCharacter ukMale = Voice("UK Controller 1", Region.UK, "en-GB-RyanNeural", "en-GB-RyanNeural", "relay-uk-1", LocalVoiceModelType.GB, 0, 2);
            ControllerCharacter ukFemale = Voice("UK Controller 2", Region.UK, "en-GB-SoniaNeural", "en-GB-SoniaNeural", null, LocalVoiceModelType.GB, 2, 4);
            ControllerCharacter irish = Voice("Irish Controller", Region.Europe, "en-IE-ConnorNeural", "en-GB-RyanNeural", null, LocalVoiceModelType.Accents, 0, 2);
            ControllerCharacter australian = Voice("Australian Voice", Region.Australia, "en-AU-WilliamNeural", "en-GB-RyanNeural", "relay-au-1", LocalVoiceModelType.Accents, 2, 4);
            ControllerCharacter usPilot = Voice("US Pilot", Region.USA, "en-US-AndrewNeural", "en-US-AndrewNeural", null, LocalVoiceModelType.US, 8, 12);
            ControllerCharacter ukPilot = Voice("UK Pilot", Region.UK, "en-GB-ThomasNeural", "en-GB-ThomasNeural", null, LocalVoiceModelType.GB, 4, 6);

            // Controller sets take an accent index that matches an AccentLookup area below, plus a
            // list of area codes. Pilot sets use indices 10 to 12, no area codes and the traffic
            // quality setting.
            ControllerCharacterSet usVoices = Set("US", ControllerVoiceQuality, 0, new[] { "K", "C", "P" }, usMale, usFemale);
            ControllerCharacterSet ukVoices = Set("UK", ControllerVoiceQuality, 1, new[] { "EG" }, ukMale, ukFemale);
            ControllerCharacterSet irishVoices = Set("Ireland", ControllerVoiceQuality, 2, new[] { "EI" }, irish);
            ControllerCharacterSet australianVoices = Set("Australia", ControllerVoiceQuality, 3, new[] { "Y" }, australian);
            ControllerCharacterSet usPilots = Set("US Pilots", TrafficVoiceQuality, 10, new string[0], usPilot);
            ControllerCharacterSet ukPilots = Set("UK Pilots", TrafficVoiceQuality, 11, new string[0], ukPilot);
            // The Australian character serves as both the Australian controller and the Australian
            // pilot voice.
            ControllerCharacterSet australianPilots = Set("Australian Pilots", TrafficVoiceQuality, 12, new string[0], australian);

            // These are latitude and longitude boxes, one per controller accent index. The Irish
            // box is listed before the UK box, and the two overlap from 8.2°W to 5.4°W and 51.4°N
            // to 55.5°N, so a point such as 54°N 6°W lies in both.
            var accentLookup = EngineHost.CreateAsset<AccentLookup>(a => EngineHost.SetField(a, "areas", new List<AccentLookup.AccentArea>
            {
                new AccentLookup.AccentArea { accentIndex = 0, minLatitude = 24, maxLatitude = 72, minLongitude = -170, maxLongitude = -52 },
                new AccentLookup.AccentArea { accentIndex = 2, minLatitude = 51.4, maxLatitude = 55.5, minLongitude = -10.7, maxLongitude = -5.4 },
                new AccentLookup.AccentArea { accentIndex = 1, minLatitude = 49.8, maxLatitude = 61, minLongitude = -8.2, maxLongitude = 2 },
                new AccentLookup.AccentArea { accentIndex = 3, minLatitude = -45, maxLatitude = -10, minLongitude = 112, maxLongitude = 154 },
            }));

            // Southampton's controllers speak with an Irish accent, whatever its area code says.
            Type byAirport = typeof(ControllerCharacterManager).GetNestedType("ControllerSetByAirport", BindingFlags.NonPublic);
            // ControllerSetByAirport is a private nested type, so the list is built by reflection
            // as a List of that exact type and filled through IList. This lets it be assigned
            // where a list of that type is expected.
            var airportSets = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(byAirport));
            object entry = Activator.CreateInstance(byAirport);
            EngineHost.SetField(entry, "airportIcao", "EGHI");
            EngineHost.SetField(entry, "controllerSet", irishVoices);
            airportSets.Add(entry);

            var go = new GameObject("ControllerCharacterManager");
            go.SetActive(false);
            CharacterManager = go.AddComponent<ControllerCharacterManager>();
            EngineHost.SetField(CharacterManager, "accentLookup", accentLookup);
            EngineHost.SetField(CharacterManager, "onControllerVoiceRequest", OnControllerVoiceRequest);
            EngineHost.SetField(CharacterManager, "characterSetsByAirport", airportSets);
            // Only the four controller sets are registered here; the pilot sets go to CommonData's
            // maps below.
            EngineHost.SetField(CharacterManager, "characterSets", new List<ControllerCharacterSet> { usVoices, ukVoices, irishVoices, australianVoices });
            go.SetActive(true);

            // Builds an airline set from a default flag, its voice set, and the airline codes
            // stored as delimiters.
            AirlineCharacterSet Airline(bool isDefault, ControllerCharacterSet set, params string[] delimiters) => EngineHost.CreateAsset<AirlineCharacterSet>(a =>
            {
                a.IsDefault = isDefault;
                EngineHost.SetField(a, "ControllersSet", set);
                EngineHost.SetField(a, "Delimiters", new List<string>(delimiters));
            });
            // The US pilots form the default set, and with no delimiters they are also the first
            // entry of AccentSets.
            AirlineCharacterSet defaultPilots = Airline(true, usPilots);
            EngineHost.SetField(CommonData, "AirlineCharacterMaster", EngineHost.CreateAsset<AirlineCharacterMaster>(m =>
            {
                EngineHost.SetField(m, "Defaultset", defaultPilots);
                EngineHost.SetField(m, "AccentSets", new List<AirlineCharacterSet> { defaultPilots, Airline(false, ukPilots, "BAW", "EZY", "SHT"), Airline(false, australianPilots, "QFA", "VOZ") });
            }));
            // Registration prefixes map onto the same pilot sets: N to US, G- and EI- to UK, VH-
            // to Australian.
            EngineHost.SetField(CommonData, "RegistrationPrefixVoiceMap", EngineHost.CreateAsset<RegistrationPrefixVoiceMap>(m => EngineHost.SetField(m, "PrefixEntries", new List<RegistrationPrefixVoiceMap.RegistrationPrefixEntry>
            {
                new RegistrationPrefixVoiceMap.RegistrationPrefixEntry { ControllersSet = usPilots, Prefixes = new List<string> { "N" } },
                new RegistrationPrefixVoiceMap.RegistrationPrefixEntry { ControllersSet = ukPilots, Prefixes = new List<string> { "G-", "EI-" } },
                new RegistrationPrefixVoiceMap.RegistrationPrefixEntry { ControllersSet = australianPilots, Prefixes = new List<string> { "VH-" } },
            })));

            // This index asset is shared with the auto-respond set: 0 picks the US pilot and 1 the
            // UK pilot, in list order.
            AutoRespondCharacterIndex = EngineHost.CreateAsset<IntValue>();
            EngineHost.SetField(CommonData, "AutoRespondCharacterSet", EngineHost.CreateAsset<AutoRespondCharacterSet>(s =>
            {
                EngineHost.SetField(s, "autoRespondCharacterIndex", AutoRespondCharacterIndex);
                EngineHost.SetField(s, "AutoRespondCharacters", new List<AutoRespondCharacterSet.AutoRespondCharacter>
                {
                    new AutoRespondCharacterSet.AutoRespondCharacter { displayTitle = "US pilot", character = usPilot },
                    new AutoRespondCharacterSet.AutoRespondCharacter { displayTitle = "UK pilot", character = ukPilot },
                });
            }));
        }

        /// <summary>
        /// Creates a ControllerCharacter asset with all its fields set, then names it. The last two
        /// arguments become LocalVoiceIndexMinMax, whose upper end Say passes to Random.Range as
        /// the exclusive maximum.
        /// </summary>
        static ControllerCharacter Voice(string name, Region region, string edgeVoice, string edgeNoAccentVoice, string premiumVoice, LocalVoiceModelType localModel, int firstSpeaker, int lastSpeaker)
        {
            ControllerCharacter character = EngineHost.CreateAsset<ControllerCharacter>(c =>
            {
                EngineHost.SetField(c, "Region", region);
                EngineHost.SetField(c, "EdgeTTSVoiceKey", edgeVoice);
                EngineHost.SetField(c, "EdgeTTSNoAccentVoiceKey", edgeNoAccentVoice);
                EngineHost.SetField(c, "ElevenLabsVoiceKey", premiumVoice);
                EngineHost.SetField(c, "LocalVoiceModelType", localModel);
                EngineHost.SetField(c, "LocalVoiceIndexMinMax", new Vector2Int(firstSpeaker, lastSpeaker));
            });
            character.name = name;
            return character;
        }

        /// <summary>
        /// Creates a named ControllerCharacterSet that holds new lists copied from the given area
        /// codes and characters, so later changes to the caller's arrays do not reach it.
        /// </summary>
        static ControllerCharacterSet Set(string name, VoiceQualityValue quality, int accentIndex, string[] areaCodes, params ControllerCharacter[] characters)
        {
            ControllerCharacterSet set = EngineHost.CreateAsset<ControllerCharacterSet>(s =>
            {
                EngineHost.SetField(s, "AccentIndex", accentIndex);
                EngineHost.SetField(s, "AccentAreaCodes", new List<string>(areaCodes));
                EngineHost.SetField(s, "applicationVoiceQualitySetting", quality);
                EngineHost.SetField(s, "Controllers", new List<ControllerCharacter>(characters));
            });
            set.name = name;
            return set;
        }
    }
}
