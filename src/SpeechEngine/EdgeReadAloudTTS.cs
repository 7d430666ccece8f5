using System;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Client of the online read-aloud speech service used by the basic speech engine: posts the text as SSML
/// and writes the MP3 audio it answers with.
/// </summary>
public class EdgeReadAloudTTS : Singleton<EdgeReadAloudTTS>
{
    public static string ServiceUrl = "https://readaloud.speech-service.example/synthesize";

    private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public async Task RunSynthesisAsync(string text, string outputPath, string voice, string pitch, string rate)
    {
        string locale = voice.Length >= 5 ? voice.Substring(0, 5) : "en-US";
        string ssml = $"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{locale}'><voice name='{voice}'>" +
            $"<prosody pitch='{pitch}' rate='{rate}' volume='+0%'>{SecurityElement.Escape(text)}</prosody></voice></speak>";
        using var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl) { Content = new StringContent(ssml, Encoding.UTF8, "application/ssml+xml") };
        request.Headers.Add("X-Microsoft-OutputFormat", "audio-24khz-48kbitrate-mono-mp3");
        using HttpResponseMessage response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        await File.WriteAllBytesAsync(outputPath, await response.Content.ReadAsByteArrayAsync());
    }
}
