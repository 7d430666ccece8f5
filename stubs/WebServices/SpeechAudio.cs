// Shared by the speech stand-ins: speaks text with espeak-ng in the voice Data/speech-voices.csv maps a
// service's voice name to (name,espeak-voice a line), and encodes it as MP3 with lame.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WebServices
{
    public static class SpeechAudio
    {
        public static string VoicesFile = Path.Combine(WebServicesHost.DataPath, "speech-voices.csv");

        /// <summary>The espeak-ng voice for a service's voice name, or null when the service has no such voice.</summary>
        public static string Voice(string name) => File.ReadLines(VoicesFile).Select(l => l.Trim().Split(','))
            .FirstOrDefault(f => f.Length == 2 && f[0] == name)?[1];

        /// <summary>MP3 audio (24 kHz mono) of the text; words a minute 175 and pitch 50 (0-99) are espeak-ng's defaults.</summary>
        public static byte[] SpeakMp3(string text, string voice, int wordsPerMinute, int pitch)
        {
            string wav = Path.GetTempFileName();
            string mp3 = wav + ".mp3";
            try
            {
                Run("espeak-ng", "-v", voice, "-s", Math.Clamp(wordsPerMinute, 80, 450).ToString(), "-p", Math.Clamp(pitch, 0, 99).ToString(), "-w", wav, text);
                Run("lame", "--quiet", "-m", "m", "-b", "48", "--resample", "24", wav, mp3);
                return File.ReadAllBytes(mp3);
            }
            finally
            {
                File.Delete(wav);
                File.Delete(mp3);
            }
        }

        static void Run(string program, params string[] arguments)
        {
            var start = new ProcessStartInfo(program) { RedirectStandardError = true };
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            using Process process = Process.Start(start);
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{program} failed: {error}");
        }
    }
}
