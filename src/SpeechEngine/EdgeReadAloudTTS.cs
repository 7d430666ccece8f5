using System;
using System.Threading.Tasks;

/// <summary>
/// Client of the online read-aloud speech service used by the basic speech engine.
/// </summary>
public class EdgeReadAloudTTS : Singleton<EdgeReadAloudTTS>
{
    public Task RunSynthesisAsync(string text, string outputPath, string voice, string pitch, string rate)
    {
        return Task.FromException(new NotImplementedException("issue 12"));
    }
}
