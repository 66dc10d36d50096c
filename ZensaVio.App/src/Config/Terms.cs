namespace ZensaVio.App.Config;

/// <summary>
/// The number of the agreed terms the software was built against, and where the terms and
/// privacy pages are.
/// </summary>
public static class Terms
{
    /// <summary>
    /// The agreed terms number; bumping it is what makes an installed copy ask again rather
    /// than take silence as agreement.
    /// </summary>
    public const int Current = 3;

    /// <summary>
    /// Follows Base, so it always points at Host whatever host is passed.
    /// </summary>
    public static string TermsUrl(string host) => ServerSite.Base(host) + "/terms";
    public static string PrivacyUrl(string host) => ServerSite.Base(host) + "/privacy";
}
