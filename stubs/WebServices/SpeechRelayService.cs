// Stand-in for the premium speech relay: POST /speech-relay/ takes {voiceKey, payload: {text, model_id,
// voice_settings: {stability, similarity_boost, style, speed}}} and answers MP3 audio of the text, spoken by
// espeak-ng (SpeechAudio) at the payload's speed; 400 for a voice key the relay doesn't have.
using System;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    public static class SpeechRelayService
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/speech-relay/", async (HttpRequest request) =>
            {
                using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
                string key = body.RootElement.GetProperty("voiceKey").GetString();
                JsonElement payload = body.RootElement.GetProperty("payload");
                string espeakVoice = key == null ? null : SpeechAudio.Voice(key);
                if (espeakVoice == null)
                    return Results.BadRequest("unknown voice key " + key);
                float speed = payload.GetProperty("voice_settings").GetProperty("speed").GetSingle();
                byte[] mp3 = SpeechAudio.SpeakMp3(payload.GetProperty("text").GetString(), espeakVoice, (int)(175 * speed), 50);
                Console.WriteLine($"  [speech relay] voice {key} ({espeakVoice}), speed {speed:0.00}: {mp3.Length} bytes of MP3");
                return Results.Bytes(mp3, "audio/mpeg");
            });
        }
    }
}
