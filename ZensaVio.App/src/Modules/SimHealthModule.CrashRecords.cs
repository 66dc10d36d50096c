using ZensaVio.Sim;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZensaVio.App.Modules;

public sealed partial class SimHealthModule : IDisposable
{
    /// <summary>What the pilot has said, and what it will do about it.</summary>
    public sealed partial record HealthState;

    /// <summary>One thing it has done, or seen.</summary>
    public sealed record EventRow(string At, string Kind, string App);

    /// <summary>One crash, in the terms the screen wants.</summary>
    public sealed record CrashRow(
        string Id,
        string At,
        string Doing,
        string DoingText,
        string Group,
        string Aircraft,
        string Icao,
        bool Near,
        string Build,
        bool Store,
        bool Windows,
        List<string> SameAs,
        double? PeakGb,
        double? SystemGb,
        List<string> Addons,
        string Module,
        bool InSim,
        string Signature
    );

    /// <summary>Everything the screen draws.</summary>
    public sealed record CrashesPayload(string LookedAt, string Folder, List<CrashRow> Crashes, List<EventRow> Events);
}
