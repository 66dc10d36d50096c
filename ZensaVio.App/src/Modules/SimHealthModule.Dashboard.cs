using System;
using System.Collections.Generic;

namespace ZensaVio.App.Modules;

public sealed partial class SimHealthModule : IDisposable
{
    // ---------------------------------------------------- the log picture, per second

    public sealed record DashSnapshot(string At, List<double[]> Seconds, string LastAt, double PcGb, List<SessionEvent> Session);

    /// <summary>One row of the verdict strip: when, what, the line it came from.</summary>
    public sealed record SessionEvent(string At, string Kind, string Text, string Note, string Why = "", string Cause = "");
    /// <summary>
    /// One live reading of frame rate, its low figure and simulator memory, stamped with the time
    /// it was taken.
    /// </summary>
    private sealed record LiveSecond(string At, double Fps, double Low, double SimGb);

    /// <summary>
    /// A recorded stall in milliseconds; Freeze marks it as a freeze.
    /// </summary>
    public sealed record StallRow(string At, long Ms, bool Freeze);
}
