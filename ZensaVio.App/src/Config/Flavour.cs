namespace ZensaVio.App.Config;

/// <summary>This build's identity, decided at COMPILE time.</summary>
public static class Flavour
{
#pragma warning disable CS0162
    /// <summary>
    /// Compile-time constants, so branches on them are dropped from the build; CS0162 is silenced
    /// for that unreachable code.
    /// </summary>
    public const bool Dev = false;
    public const bool Next = false;
#pragma warning restore CS0162

    public const string Name = "ZensaVio";
    public const string Instance = "ZensaVio";
    public const string Exe = "ZensaVio";
    public const string Shown = "ZENSAVIO";
    public const string Icon = "zensavio.ico";

    /// <summary>What this build sends every relay link as.</summary>
    public const string RelayVersion = "";

    /// <summary>The name a sibling build is best known by in menus. Empty for
    /// a build with no sibling.</summary>
    public const string SiblingShown = "";

    /// <summary>This build's own folder.</summary>
    public const string InstallFolder = "ZensaVio";

    /// <summary>The URL scheme <c>zensavio://</c>.</summary>
    public const string Scheme = "zensavio";

    /// <summary>
    /// Sibling is the folder name SiblingPath falls back to under Programs when no uninstall entry
    /// is recorded.
    /// </summary>
    public const string Sibling = "ZensaVio";

    /// <summary>The version this build reports to the relay.</summary>
    public static string ForRelay(string assemblyVersion) => assemblyVersion;
}
