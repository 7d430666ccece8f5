// Stand-in for the online read-aloud speech service: POST /readaloud/synthesize takes SSML (voice name,
// prosody rate "+N%" and pitch "+NHz") and answers MP3 audio of its text, spoken by espeak-ng (SpeechAudio);
// 400 for a voice the service doesn't have.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    public static class ReadAloudService
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/readaloud/synthesize", async (HttpRequest request) =>
            {
                XDocument ssml = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                XElement voice = ssml.Descendants().First(e => e.Name.LocalName == "voice");
                XElement prosody = voice.Descendants().FirstOrDefault(e => e.Name.LocalName == "prosody");
                string name = (string)voice.Attribute("name");
                string espeakVoice = SpeechAudio.Voice(name);
                if (espeakVoice == null)
                    return Results.BadRequest("unknown voice " + name);
                int rate = Offset((string)prosody?.Attribute("rate"), "%");
                int pitch = Offset((string)prosody?.Attribute("pitch"), "Hz");
                byte[] mp3 = SpeechAudio.SpeakMp3(voice.Value, espeakVoice, 175 * (100 + rate) / 100, 50 + pitch / 4);
                Console.WriteLine($"  [read-aloud service] voice {name} ({espeakVoice}), rate {rate:+0;-0}%: {mp3.Length} bytes of MP3");
                return Results.Bytes(mp3, "audio/mpeg");
            });
        }

        static int Offset(string value, string unit) =>
            int.TryParse(value?.Replace(unit, ""), out int offset) ? offset : 0;
    }
}
