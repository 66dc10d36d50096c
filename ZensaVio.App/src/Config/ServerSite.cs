namespace ZensaVio.App.Config;

/// <summary>The service site the app talks to.</summary>
public static class ServerSite
{
    /// <summary>
    /// Every address below is built from this; the host callers pass has no effect.
    /// </summary>
    public const string Host = "flightdesk.example";

    /// <summary>The production site, whatever host is passed - kept so callers don't change.</summary>
    public static string Known(string host) => Host;

    /// <summary>The relay address: wss on the production site.</summary>
    public static string RelayUrl(string host) => "wss://" + Known(host);

    /// <summary>The web address: https on the production site.</summary>
    public static string Base(string host) => "https://" + Known(host);
}
