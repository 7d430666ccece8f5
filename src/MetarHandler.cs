using System;

/// <summary>
/// Fetches airport METARs from the weather web service, and holds the service token.
/// </summary>
public static class MetarHandler
{
    public static string GetToken()
    {
        throw new NotImplementedException("issue 12");
    }
}
