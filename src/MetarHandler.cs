/// <summary>
/// Fetches airport METARs from the weather web service, and holds the service token.
/// </summary>
public static class MetarHandler
{
    /// <summary>The session's token for the web services; none until a session sets it.</summary>
    public static string Token = "";

    public static string GetToken()
    {
        return Token;
    }
}
