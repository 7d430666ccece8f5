/*
 * Turns text into spoken audio files through three interchangeable engines that share one
 * coroutine contract: wait for and take a shared file lock, write audio to the given path, then
 * release the lock and report problems through speechError and onDisplayError. The basic engine
 * hands text to a singleton synthesis service with signed rate and pitch strings. The local engine
 * drives a native library through a static bridge that keeps one global phonemizer configuration
 * and lazily loaded model handles. The premium engine posts a JSON payload to an HTTP relay and
 * saves the returned bytes. SelectVoice must run before conversion, since each engine reads voice
 * settings from fields it fills.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using System.Threading;
using System.Threading.Tasks;

namespace SpeechEngine
{
    /// <summary>
    /// Static wrapper around the native library; all state lives in static fields, so every
    /// SpeechEngineLocal instance and every thread shares one phonemizer configuration and one
    /// handle per model.
    /// </summary>
    public static class NativeLocalVoiceBridge
    {
        private const string DllName = "LocalVoice";
        /// <summary>
        /// Integer resource identifiers passed to the native library's embedded-resource loaders;
        /// model identifiers go to LocalVoice_LoadEmbeddedModel, dictionary and config identifiers
        /// go to LocalVoice_InitPhonemizerFromResource.
        /// </summary>
        public const int EN_US_MODEL = 1001;
        public const int EN_GB_MODEL = 1002;
        public const int PHONEME_DICT_US = 1003;
        public const int EN_US_CONFIG = 1004;
        public const int EN_GB_CONFIG = 1005;
        public const int PHONEME_DICT_GB = 1006;
        public const int ACCENTS_MODEL = 1007;
        public const int ACCENTS_CONFIG = 1008;
        /// <summary>
        /// Sample rate handed to the native library whenever a model is loaded.
        /// </summary>
        public const int SAMPLE_RATE = 22050;

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LocalVoice_InitPhonemizerFromResource(int dictResId, int configResId);

        /// <summary>
        /// CharSet.Ansi marshals both paths as narrow char* strings for the native side.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LocalVoice_InitPhonemizerFromFile(string dictPath, string configPath);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LocalVoice_TextToFile(IntPtr handle, string text, int sid, float noise, float length, float noiseW, string wavPath);

        /// <summary>
        /// The native side fills outIpa up to maxLen bytes; its return value is treated as a byte
        /// count, and a negative value means failure.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LocalVoice_TextToIPA(string text, [Out] byte[] outIpa, int maxLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LocalVoice_LoadEmbeddedModel(int resId, int sampleRate);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LocalVoice_UnloadModel(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LocalVoice_Shutdown();

        /// <summary>
        /// Converts forward slashes to backslashes so a Unity-style path such as "a/b.wav" reaches
        /// the native writer as "a\b.wav"; null and empty strings pass through unchanged.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) {
                return path;
            }
            return path.Replace('/', '\\');
        }

        // Handle storage — static and persistent
        private static IntPtr _usHandle = IntPtr.Zero;
        /// <summary>
        /// Handles are IntPtr.Zero until their model loads; a non-zero value is what the Load
        /// methods and the IsXModelLoaded properties test.
        /// </summary>
        private static IntPtr _gbHandle = IntPtr.Zero;
        private static IntPtr _accentsHandle = IntPtr.Zero;
        /// <summary>
        /// Set by any successful phonemizer init and cleared only by Shutdown; every Synthesize
        /// method refuses to run while it is false.
        /// </summary>
        private static bool _phonemizerInitialized = false;

        /// <summary>
        /// Holds "US", "GB" or "Accents" for the last successful init, so callers can tell whether
        /// the phonemizer must be reinitialized for a different voice.
        /// </summary>
        private static string _currentConfigType = null;

        /// <summary>
        /// Initializes the global phonemizer from the US dictionary and config resources; a native
        /// result of 0 means success, and any other value leaves the previous state untouched and
        /// returns false.
        /// </summary>
        public static bool InitializePhonemizerUS()
        {
            try
            {
                var res = LocalVoice_InitPhonemizerFromResource(PHONEME_DICT_US, EN_US_CONFIG);

                if (res != 0)
                {
                    Debug.LogError($"[NativeLocalVoiceBridge] Failed to init US phonemizer from resources: {res}");
                    return false;
                }

                _phonemizerInitialized = true;
                _currentConfigType = "US";
                return true;
            }

            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception initializing US phonemizer: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Same as the US init but with the GB dictionary and config; since the phonemizer is
        /// global, a successful call replaces whatever configuration was active before.
        /// </summary>
        public static bool InitializePhonemizerGB()
        {
            try
            {
                int res = LocalVoice_InitPhonemizerFromResource(PHONEME_DICT_GB, EN_GB_CONFIG);
                if (res != 0)
                {
                    Debug.LogError($"[NativeLocalVoiceBridge] Failed to init GB phonemizer from resources: {res}");
                    return false;
                }
                _phonemizerInitialized = true;
                _currentConfigType = "GB";
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception initializing GB phonemizer: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        public static bool InitializePhonemizerAccents()
        {
            try
            {
                // Uses the US dictionary and US config resources, so only CurrentConfigType tells
                // this apart from the US init.
                var res = LocalVoice_InitPhonemizerFromResource(PHONEME_DICT_US, EN_US_CONFIG);

                if (res != 0)
                {
                    Debug.LogError($"[NativeLocalVoiceBridge] Failed to init Accents phonemizer from resources: {res}");
                    return false;
                }

                _phonemizerInitialized = true;
                _currentConfigType = "Accents";
                return true;
            }

            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception initializing Accents phonemizer: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Null until a phonemizer init succeeds and again after Shutdown.
        /// </summary>
        public static string CurrentConfigType
        {
            get { return _currentConfigType; }
        }

        /// <summary>
        /// Idempotent: returns true at once if a handle is already stored, so repeated calls from
        /// SelectVoice or the Synthesize methods load the model at most once until Shutdown.
        /// </summary>
        public static bool LoadUSModel()
        {
            if (_usHandle != IntPtr.Zero) {
                return true;
            }

            try
            {
                // A zero handle from the native loader is stored as-is, so a failed load leaves
                // the field at zero and the next call tries again.
                _usHandle = LocalVoice_LoadEmbeddedModel(EN_US_MODEL, SAMPLE_RATE);
                if (_usHandle == IntPtr.Zero)
                {
                    Debug.LogError("[NativeLocalVoiceBridge] Failed to load US model");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception loading US model: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        // Separate method — does NOT touch _phonemizerInitialized or phoneme engine
        public static bool LoadGBModel()
        {
            if (_gbHandle != IntPtr.Zero) {
                return true;
            }

            try
            {
                _gbHandle = LocalVoice_LoadEmbeddedModel(EN_GB_MODEL, SAMPLE_RATE);

                if (_gbHandle == IntPtr.Zero)
                {
                    Debug.LogError("[NativeLocalVoiceBridge] Failed to load GB model");
                    return false;
                }

                return true;
            }

            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception loading GB model: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Loaded only on demand by SynthesizeTextAccents in the shown code; follows the same
        /// load-once rule as the US and GB loaders.
        /// </summary>
        public static bool LoadAccentsModel()
        {
            if (_accentsHandle != IntPtr.Zero){
                return true;
            }

            try
            {
                _accentsHandle = LocalVoice_LoadEmbeddedModel(ACCENTS_MODEL, SAMPLE_RATE);

                if (_accentsHandle == IntPtr.Zero)
                {
                    Debug.LogError("[NativeLocalVoiceBridge] Failed to load Accents model");
                    return false;
                }

                return true;
            }

            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception loading Accents model: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Return codes: -1 when no phonemizer is initialized, -2 when the model cannot be loaded,
        /// -100 when the managed call throws, otherwise the native result, which the local engine
        /// treats as success only when it is 0.
        /// </summary>
        public static int SynthesizeTextUS(string text, int speakerId, float lengthScale, string wavPath, float noise = 0.333f, float noiseW = 0.333f)
        {
            // Normalized before the init check so the native writer always receives backslash
            // separators.
            wavPath = NormalizePath(wavPath);
            if (!_phonemizerInitialized) {
                return -1;
            }

            // Loads the model lazily on first use, so a caller does not have to call LoadUSModel
            // first.
            if (_usHandle == IntPtr.Zero && !LoadUSModel()) {
                return -2;
            }

            try
            {
                return LocalVoice_TextToFile(_usHandle, text, speakerId, noise, lengthScale, noiseW, wavPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception in SynthesizeTextUS: " + ex.Message + "\n" + ex.StackTrace);
                return -100;
            }
        }

        /// <summary>
        /// Same flow and return codes as SynthesizeTextUS, using the GB model handle.
        /// </summary>
        public static int SynthesizeTextGB(string text, int speakerId, float lengthScale, string wavPath, float noise = 0.333f, float noiseW = 0.333f)
        {
            wavPath = NormalizePath(wavPath);
            if (!_phonemizerInitialized) {
                return -1;
            }

            if (_gbHandle == IntPtr.Zero && !LoadGBModel()) {
                return -2;
            }

            try
            {
                return LocalVoice_TextToFile(_gbHandle, text, speakerId, noise, lengthScale, noiseW, wavPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception in SynthesizeTextGB: " + ex.Message + "\n" + ex.StackTrace);
                return -100;
            }
        }

        /// <summary>
        /// Same flow and return codes as the US and GB versions, but with higher default noise
        /// values of 0.5 instead of 0.333.
        /// </summary>
        public static int SynthesizeTextAccents(string text, int speakerId, float lengthScale, string wavPath, float noise = 0.5f, float noiseW = 0.5f)
        {
            wavPath = NormalizePath(wavPath);
            if (!_phonemizerInitialized) {
                return -1;
            }

            if (_accentsHandle == IntPtr.Zero && !LoadAccentsModel()) {
                return -2;
            }

            try
            {
                return LocalVoice_TextToFile(_accentsHandle, text, speakerId, noise, lengthScale, noiseW, wavPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("[NativeLocalVoiceBridge] Exception in SynthesizeTextAccents: " + ex.Message + "\n" + ex.StackTrace);
                return -100;
            }
        }

        /// <summary>
        /// Returns null when no phonemizer is initialized or the native call reports a negative
        /// result; otherwise decodes the returned byte count as UTF-8.
        /// </summary>
        public static string GetIPA(string text)
        {
            if (!_phonemizerInitialized) {
                return null;
            }

            // Allocate buffer - adjust size as needed
            byte[] buffer = new byte[2048];
            int res = LocalVoice_TextToIPA(text, buffer, buffer.Length);

            // Negative results signal native failure; 0 is allowed and yields an empty string.
            if (res < 0) {
                return null;
            }

            // The C function should null-terminate; if not, we clamp here.
            return System.Text.Encoding.UTF8.GetString(buffer, 0, Math.Min(res, buffer.Length - 1));
        }

        /// <summary>
        /// Resets the bridge so the next use must reinitialize the phonemizer and reload models;
        /// exceptions from the native shutdown are swallowed so the managed fields are always
        /// cleared.
        /// </summary>
        public static void Shutdown()
        {
            try {
                LocalVoice_Shutdown();
            } catch (Exception) {
                // ignore shutdown errors
            }

            // Clearing the handles makes the Load methods and IsXModelLoaded treat every model as
            // unloaded afterwards.
            _usHandle = IntPtr.Zero;
            _gbHandle = IntPtr.Zero;
            _accentsHandle = IntPtr.Zero;
            _phonemizerInitialized = false;
            _currentConfigType = null;
        }

        public static bool IsInitialized => _phonemizerInitialized;
        public static bool IsUSModelLoaded => _usHandle != IntPtr.Zero;
        public static bool IsGBModelLoaded => _gbHandle != IntPtr.Zero;
        public static bool IsAccentsModelLoaded => _accentsHandle != IntPtr.Zero;
    }

    /// <summary>
    /// Base class for different speech engines.
    /// </summary>
    public abstract class SpeechEngine
    {
        // File Lock Timeout pattern
        private const float FILE_LOCK_TIMEOUT_SECONDS = 5.0f;

        // Abstract method to be implemented by derived classes
        public abstract void SelectVoice(ControllerVoices.ControllerCharacter character, CommonData commonData);
        
        /// <summary>
        /// Coroutine contract for every engine: write audio for inputSpeech to filePath, hold
        /// lockSpeechFile while doing so, and on failure set speechError and release the lock;
        /// speedBoost is interpreted differently by each engine and localIndex is used only as the
        /// local speaker id.
        /// </summary>
        public abstract IEnumerator ConvertTextToSpeechAsync(string inputSpeech, string filePath, ErrorEvent onDisplayError, BoolValue speechError, BoolValue lockSpeechFile, float speedBoost, int localIndex = 0);

        /// <summary>
        /// Waits frame by frame while the shared lock is held; after more than 5 seconds of
        /// Time.time it forces the lock off and returns, so a lock left set by a failed run cannot
        /// stall speech forever.
        /// </summary>
        protected IEnumerator WaitForFileLockWithTimeout(BoolValue lockSpeechFile)
        {
            float startTime = Time.time;
            while (lockSpeechFile.Value)
            {
                // Time.time follows scaled game time, so the 5-second limit is measured in game
                // seconds.
                if (Time.time - startTime > FILE_LOCK_TIMEOUT_SECONDS)
                {
                    EventLogger.Log("[SpeechEngine] File lock timeout - forcing unlock", debug: false);
                    lockSpeechFile.SetValue(false);
                    yield break;
                }
                yield return null;
            }
        }
    }

    // Derived class for Basic TTS engine
    /// <summary>
    /// Handles speech generation through the free Basic API.
    /// </summary>
    public class SpeechEngineBasic : SpeechEngine
    {
        private AudioSource audioSource;
        private string characterVoice;
        /// <summary>
        /// Stored as a whole-number percentage offset that is later rendered as a signed string
        /// such as "+10%".
        /// </summary>
        private int Rate;  // percentage
        private int Pitch; // Hertz
        public SpeechEngineBasic()
        {
        }

        /// <summary>
        /// Stores the audio source; synthesis itself goes through the singleton service and writes
        /// to a file.
        /// </summary>
        public void InitializeBasicTTS(AudioSource asource)
        {
            audioSource = asource;
        }

        // Implementation of the pure virtual function from the base class
        public override void SelectVoice(ControllerVoices.ControllerCharacter character, CommonData commonData)
        {
            // Picks the accented or plain voice key depending on the shared UseComplexAccents
            // setting, then copies the character's rate.
            characterVoice = commonData.UseComplexAccents.Value ? character.EdgeTTSVoiceKey : character.EdgeTTSNoAccentVoiceKey;
            Rate = character.Rate;
        }
        /// <summary>
        /// Races inner against a delay: if the delay finishes first a TimeoutException is thrown,
        /// otherwise inner is awaited so its own exception or completion is observed.
        /// </summary>
        private async Task WithTimeout(Task inner, TimeSpan timeout, string what)
        {
            var finished = await Task.WhenAny(inner, Task.Delay(timeout));
            if (finished != inner) {
                throw new TimeoutException(what + " timed out.");
            }

            await inner; // observe result; rethrows inner exception
        }
        public override IEnumerator ConvertTextToSpeechAsync(string inputSpeech, string filePath, ErrorEvent onDisplayError, BoolValue speechError, BoolValue lockSpeechFile, float speedBoost, int localIndex = 0)
        {
            // Every engine waits and then sets the lock itself, so concurrent conversions take
            // turns writing the speech file.
            yield return WaitForFileLockWithTimeout(lockSpeechFile);
            lockSpeechFile.SetValue(true);

            // Convert after speed boost
            int rate = (int)(Rate + speedBoost * 100);
            // speedBoost is scaled by 100 and added to Rate before this conversion, so Rate 10
            // with boost 0.05 gives 15 and becomes "+15%", while -20 becomes "-20%".
            string how = IntegerToPercentage(rate);
            string what = IntegerToPitchHertz(Pitch);
            // Runs on its own task; the loop below polls it once per frame so the coroutine never
            // blocks the main thread.
            Task speakTask = Singleton<EdgeReadAloudTTS>.main.RunSynthesisAsync(inputSpeech, filePath, characterVoice, what, how);

            while (!speakTask.IsCompleted)
                yield return null;
            
            // A canceled task has no Exception and is not faulted, so it falls through to the file
            // check below.
            if (speakTask.IsFaulted || speakTask.Exception != null)
            {
                EventLogger.Log("Basic speech engine failed: " + speakTask.Exception?.GetBaseException().Message, debug: true);
                onDisplayError.Invoke("An error occurred starting the basic speech engine.", false, false);
                speechError.SetValue(true);
                lockSpeechFile.SetValue(false);
                yield break;
            }
            
            // A missing or zero-length file counts as failure even when the task succeeded; in
            // this case speechError is set without showing an error message.
            if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
            {
                EventLogger.Log("Basic speech produced no audio (empty or missing file).", debug: true);
                speechError.SetValue(true);
                lockSpeechFile.SetValue(false);
                yield break;
            }
    
            lockSpeechFile.SetValue(false);
        }
        
        /// <summary>
        /// Always writes an explicit sign: 0 becomes "+0%", 7 becomes "+7%", -3 becomes "-3%".
        /// </summary>
        private string IntegerToPercentage(int v)
        {
            string result = "+";
            if (v < 0)
                result = "-";

            result = result + (Math.Abs(v).ToString()) + "%";

            return result;
        }

        /// <summary>
        /// Same sign rule as IntegerToPercentage with a "Hz" suffix, so 0 becomes "+0Hz".
        /// </summary>
        private string IntegerToPitchHertz(int v)
        {
            string result = "+";
            if (v < 0)
                result = "-";

            result = result + (Math.Abs(v).ToString()) + "Hz";

            return result;
        }
    }

    // Derived class for Local TTS engine
    public class SpeechEngineLocal : SpeechEngine
    {
        private AudioSource audioSource;

        /// <summary>
        /// Chooses the phonemizer config and the native model in ConvertTextToSpeechAsync; GB
        /// selects GB, Accents selects the accents model with the US config, anything else falls
        /// back to US.
        /// </summary>
        private ControllerVoices.LocalVoiceModelType modelType = ControllerVoices.LocalVoiceModelType.US;

        /// <summary>
        /// Base length scale from the selected character; larger values give slower speech, and the
        /// speed boost adjusts it per request.
        /// </summary>
        private float lengthScale = 1.0f;

        /// <summary>
        /// Always true here; when false, conversion returns at once without producing audio.
        /// </summary>
        private bool useNative = true;

        public SpeechEngineLocal()
        {
        }

        /// <summary>
        /// Prepares the bridge with the US phonemizer and US model; the US model load is attempted
        /// only if phonemizer init succeeded, and failures are logged rather than thrown.
        /// </summary>
        public void InitializeSpeechEngineLocal(AudioSource asource)
        {
            audioSource = asource;

            // Try to initialize native bridge
            if (useNative)
            {
                try
                {
                    if (NativeLocalVoiceBridge.InitializePhonemizerUS())
                    {
                        NativeLocalVoiceBridge.LoadUSModel();
                    }
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError("[SpeechEngineLocal] Native init failed: " + ex.Message);
                }
            }
        }

        // Implementation of the pure virtual function from the base class
        public override void SelectVoice(ControllerVoices.ControllerCharacter character, CommonData commonData)
        {
            // Only stores settings; the phonemizer config for the new model type is switched
            // lazily at conversion time.
            modelType = character.LocalVoiceModelType;
            lengthScale = character.length_scale;

            // Load the correct model for the new voice
            if (useNative)
            {
                // Both loaders return at once when their model is already loaded; the accents
                // model is not preloaded here and loads on first accents synthesis.
                NativeLocalVoiceBridge.LoadUSModel();
                NativeLocalVoiceBridge.LoadGBModel();
            }
        }

        public override IEnumerator ConvertTextToSpeechAsync(string inputSpeech, string filePath, ErrorEvent onDisplayError, BoolValue speechError, BoolValue lockSpeechFile, float speedBoost, int localIndex = 0)
        {
            yield return WaitForFileLockWithTimeout(lockSpeechFile);
            lockSpeechFile.SetValue(true);

            // Convert speed boost to length scale
            float neg = -1.0f * Mathf.Clamp(speedBoost, -0.1f, 0.1f);
            // The boost is clamped to [-0.1, 0.1] and negated, so with lengthScale 1.0 a boost of
            // 0.05 gives 0.95, a boost of 0.5 is clamped to give 0.9, and a boost of -0.2 gives
            // 1.1.
            float adjustedLengthScale = lengthScale + lengthScale * neg;

            // Hyphens become spaces before sentences are capitalized, so the text reaching the
            // phonemizer contains no hyphens.
            inputSpeech = StringUtilities.CapitalizeSentences(inputSpeech.Replace("-", " "));

            if (useNative)
            {
                // Check which model type we need
                string requiredConfig = modelType == ControllerVoices.LocalVoiceModelType.GB ? "GB" : "US";

                // Re-initialize only if config changed or not yet initialized
                if (!NativeLocalVoiceBridge.IsInitialized ||
                    NativeLocalVoiceBridge.CurrentConfigType != requiredConfig)
                {
                    // Accents maps to the US phonemizer here, and since CurrentConfigType
                    // "Accents" never equals "US" or "GB", any leftover accents configuration is
                    // replaced on the next conversion.
                    bool initSuccess = false;

                    if (modelType == ControllerVoices.LocalVoiceModelType.GB) {
                        initSuccess = NativeLocalVoiceBridge.InitializePhonemizerGB();
                    }
                    
                    else {
                        initSuccess = NativeLocalVoiceBridge.InitializePhonemizerUS();
                    }
                    
                    // On init failure the lock is released before returning so the next conversion
                    // is not held up by the timeout.
                    if (!initSuccess) {
                        speechError.SetValue(true);
                        onDisplayError.Invoke("Failed to initialize local voice engine.", false, false);
                        lockSpeechFile.SetValue(false);
                        yield break;
                    }
                }

                // Cleanup first
                if (File.Exists(filePath))
                {
                    // Deletion errors are ignored; deleting first means the size check after
                    // synthesis only sees a file written by this run, unless the delete failed.
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch
                    {
                    }
                }

                int result = -1;
                // Native synthesis runs on a thread-pool thread and the coroutine polls it once
                // per frame; the lambda captures modelType, so the value at this point decides
                // which model is used.
                var synthesisTask = Task.Run(() =>
                {
                    switch (modelType)
                    {
                        case ControllerVoices.LocalVoiceModelType.GB:
                            return NativeLocalVoiceBridge.SynthesizeTextGB(inputSpeech, localIndex, adjustedLengthScale, filePath);
                            
                        case ControllerVoices.LocalVoiceModelType.Accents:
                            return NativeLocalVoiceBridge.SynthesizeTextAccents(inputSpeech, localIndex, adjustedLengthScale, filePath);

                        default:
                            return NativeLocalVoiceBridge.SynthesizeTextUS(inputSpeech, localIndex, adjustedLengthScale, filePath);
                    }
                });
                while (!synthesisTask.IsCompleted)
                {
                    yield return null;
                }

                // Covers exceptions escaping the lambda; failures the bridge catches come back as
                // negative codes handled below.
                if (synthesisTask.IsFaulted)
                {
                    speechError.SetValue(true);
                    onDisplayError.Invoke("Local voice synthesis failed: " + synthesisTask.Exception?.InnerException?.Message, false, false);
                    lockSpeechFile.SetValue(false);
                    yield break;
                }
                result = synthesisTask.Result; // 0 == success
                
                // Any non-zero code, including the bridge's -1, -2 and -100, is shown to the user
                // with its number.
                if (result != 0)
                {
                    speechError.SetValue(true);
                    onDisplayError.Invoke($"Local voice synthesis failed (error {result}).", false, false);
                    lockSpeechFile.SetValue(false);
                    yield break;
                }
                
                // A zero code is still treated as failure if the expected file is missing or
                // empty.
                if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
                {
                    speechError.SetValue(true);
                    onDisplayError.Invoke("Local voice synthesis produced no audio.", false, false);
                    lockSpeechFile.SetValue(false);
                    yield break;
                }
            }
            else
            {
                yield break;
            }

            lockSpeechFile.SetValue(false);
        }

        /// <summary>
        /// Shuts down the shared static bridge, which affects every SpeechEngineLocal instance, not
        /// only this one.
        /// </summary>
        public void Shutdown()
        {
            if (useNative)
            {
                NativeLocalVoiceBridge.Shutdown();
            }
        }
    }
    /// <summary>
    /// Handles speech generation through API requests.
    /// </summary>
    public class SpeechEnginePremium : SpeechEngine
    {
        public static string RelayUrl = "https://workerv3.speech-relay.example/";
        /// <summary>
        /// Filled by SelectVoice and sent with each request; speed is the base value that the
        /// per-request boost is added to.
        /// </summary>
        private string voiceKey;
        private float clarity, stability, style, speed;
        private ElevenLabsModel model;

        // Implementation of the pure virtual function from the base class
        public override void SelectVoice(ControllerVoices.ControllerCharacter character, CommonData commonData)
        {
            voiceKey = character.ElevenLabsVoiceKey;
            clarity = character.Clarity;
            stability = character.Stability;
            style = character.Style;
            speed = character.Speed;
            model = character.ModelId;
        }

        /// <summary>
        /// Copies in 16 KB chunks until Read returns 0, so a 40,000-byte response is written as
        /// 16,384 + 16,384 + 7,232 bytes.
        /// </summary>
        private static void CopyTo(Stream input, Stream outputAudio)
        {
            byte[] buffer = new byte[16 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                outputAudio.Write(buffer, 0, read);
            }
        }
        public override IEnumerator ConvertTextToSpeechAsync(string inputSpeech, string filePath, ErrorEvent onDisplayError, BoolValue speechError, BoolValue lockSpeechFile, float speedBoost, int localIndex = 0)
        {
            // Waits for the shared lock like the other engines, then holds it for the whole
            // request and file write.
            yield return WaitForFileLockWithTimeout(lockSpeechFile);

            lockSpeechFile.SetValue(true);

            // Clamp the speed so it doesn't explode in case our boost is too enthusiastic.
            float clampedSpeed = Mathf.Clamp(speed + speedBoost, 0f, 1.2f);

            // Compose the JSON payload as the server expects it.
            ElevenLabsVoiceSettings voice_settings = new ElevenLabsVoiceSettings(stability, clarity, style, clampedSpeed);
            // Base speed plus boost is clamped to [0, 1.2] first, so speed 1.0 with boost 0.3 is
            // sent as 1.2 and a negative sum is sent as 0.
            ElevenLabsSpeechPayload payload = new ElevenLabsSpeechPayload(inputSpeech, voice_settings, model);
            ElevenLabsSpeechContainer container = new ElevenLabsSpeechContainer(voiceKey, payload);
            // The container holds the voice key and the payload, serialized with Newtonsoft.Json
            // into the request body.
            string json = JsonConvert.SerializeObject(container);

            // Send off the message to the server. Failure is met with an error plaque.
            string url = RelayUrl;
            var request = new UnityWebRequest(url, "POST");
            request.SetRequestHeader("Content-Type", "application/json");
            // Each request carries a token from MetarHandler.GetToken in the X-Auth header.
            request.SetRequestHeader("X-Auth", MetarHandler.GetToken());
            var uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
            request.uploadHandler = uploadHandler;
            request.downloadHandler = new DownloadHandlerBuffer();
            // UnityWebRequest.timeout is in seconds, so requests that take longer than 30 seconds
            // end as errors.
            request.timeout = 30;
            yield return request.SendWebRequest();
            // Keeps yielding frames while the request still reports InProgress after the send
            // operation is yielded.
            while (request.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }
            // Network, protocol and HTTP errors all end here: the error text is shown, speechError
            // is set and the lock is released.
            if (request.result != UnityWebRequest.Result.Success)
            {
                speechError.SetValue(true);
                onDisplayError.Invoke("An error occurred contacting the speech service (" + request.error + ").", false, false);
                lockSpeechFile.SetValue(false);
                yield break;
            }

            Stream stream;
            // The whole response body is buffered in memory and then written to disk without
            // checking its format.
            stream = new MemoryStream(request.downloadHandler.data);

            // Write the received audio file to the local application path.
            using (var file = File.Create(filePath))
            {
                // File.Create truncates any existing file at filePath, so old audio is overwritten
                // by the new response.
                CopyTo(stream, file);
                file.Flush();
            }
            lockSpeechFile.SetValue(false);
        }
    }
}
