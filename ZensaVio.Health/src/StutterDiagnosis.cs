namespace ZensaVio.Health;

/// <summary>The raw measurements: system gauges, event ages, and the live snapshot.</summary>
public sealed record StutterFacts(double VideoGb, double VideoBudgetGb, double GpuPct,
    double PcUsedGb, double PcGb, long EnteredAgoMs, long NewAircraftAgoMs, long MovedAgoMs,
    long ViewAgoMs, int TrafficAdded, long DiskReadBytes, string AddonError, double FpsBefore,
    double FrameCap = double.NaN, double BusiestThreadPct = double.NaN,
    double SharedVideoGb = double.NaN, double PageFaultsPerSec = double.NaN,
    double NetMBps = double.NaN, double AltFt = double.NaN, double AglFt = double.NaN,
    double SpeedKt = double.NaN, double VsFpm = double.NaN, int Camera = -1, string Near = "",
    bool? NearAddon = null, long SlewAgoMs = -1,
    double SharedBaseGb = double.NaN);

/// <summary>One cause the engine found, with the evidence that proved it.</summary>
public sealed record StutterWhy(StutterCause Cause, string Tag, string Evidence);

/// <summary>The plain-English take-away for one cause. "Try" names the lever; NothingToChange
/// says leave it alone.</summary>
public sealed record Suggestion(StutterCause Cause, string Title, string Because, string Try,
    bool NothingToChange);
