using System;

/// <summary>
/// A phrase as displayed (text) and as read by the speech engine (speak).
/// </summary>
[Serializable]
public class TextSpeakPhrase
{
    public string text;
    public string speak;

    public TextSpeakPhrase()
    {
    }

    /// <summary>
    /// The same string is shown and spoken.
    /// </summary>
    public TextSpeakPhrase(string textSpeak)
    {
        text = textSpeak;
        speak = textSpeak;
    }

    public TextSpeakPhrase(string text, string speak)
    {
        this.text = text;
        this.speak = speak;
    }
}
