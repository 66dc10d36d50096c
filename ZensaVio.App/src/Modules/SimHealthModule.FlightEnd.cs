using System;
using System.Collections.Generic;

namespace ZensaVio.App.Modules;

public sealed partial class SimHealthModule : IDisposable
{
    /// <summary>One helped thing: what you did, and the speed it ran at, then and now.</summary>
    public sealed partial record HelpedRow;

    /// <summary>What the last advice showed, kept on the page after you close it so you can still read it.</summary>
    public sealed record AdviceRow(int Total, List<AdviceItem> Items, HelpedRow? Helped, string Waiting, bool SettingsRead, EndedRow? Ended = null);

    /// <summary>One stutter written down when the flight ended.</summary>
    public sealed record EndedStutter(string At, long Ms, bool Freeze, string Why);

    /// <summary>The last reading written down when the flight ended, what the page will not show now.</summary>
    public sealed record EndedLast(double Fps, double Gpu, double VideoGb, double VideoBudgetGb, double SharedGb, double BusiestPct, double PcUsedGb, double PcGb, double SimGb);

    /// <summary>The receipt for the last flight, written down when it ends and shown where nothing else can change it.</summary>
    public sealed record EndedRow(string At, string Aircraft, string Place, string Why, int Stutters, List<EndedStutter> Before, EndedLast Last, List<AdviceItem> Try);

    /// <summary>
    /// What this program knows about the health check, between one run and
    /// the next.
    /// </summary>
    /// <param name="Accepted">You took the quicker way to get ready.</param>
    public sealed partial record HealthState(
        bool Accepted,
        bool AskAgain,
        int Wording,
        bool Compare,
        bool Watch,
        string Folder,
        bool FolderChosen,
        string UsualFolder,
        bool Store,
        bool Server,
        string LastFlight = "none",
        // Whether ZensaVio is following the simulator, held by the page.
        bool Watching = false,
        // Whether the recommendation text names the add-ons or talks about
        // them in general terms, kept here so it survives a restart.
        bool AddonNames = true);
}
