using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.Health;

/// <summary>
/// The stutters of each sim session, kept in stutters.json from one run to the next: when the
/// session ran, with which settings, add-ons and aircraft, each stutter with the facts around it,
/// and what was measured at the end when the sim stopped without a crash report.
/// </summary>
public sealed class StutterHistory
{
    /// <summary>Sessions that began longer ago than this many days are dropped by <see cref="Prune"/>.</summary>
    public const int KeepDays = 30;

    public List<Session> Sessions { get; set; } = [];

    /// <summary>One run of the sim, from its process starting to it going away. Times are ISO text.</summary>
    public sealed class Session
    {
        public string Start { get; set; } = "";
        public string Last { get; set; } = "";
        public Dictionary<string, string> Settings { get; set; } = new(StringComparer.Ordinal);
        /// <summary>The settings' fingerprint (<see cref="SimSettings.Print"/>), or empty when they could not be read.</summary>
        public string Print { get; set; } = "";
        public List<string> Addons { get; set; } = [];
        /// <summary>The aircraft flown, in the order they were flown.</summary>
        public List<string> Aircraft { get; set; } = [];
        /// <summary>The stutters and freezes seen while flying.</summary>
        public List<StutterRecord> List { get; set; } = [];
        public double FlyingS { get; set; }
        /// <summary>Set when the sim stopped while being flown and left no crash report.</summary>
        public Ended? EndedBadly { get; set; }
    }

    /// <summary>One reading of the sim's counters. NaN is a measure that was not made.</summary>
    public sealed record Reading(double Fps, double GpuPct, double VideoGb, double VideoBudgetGb, double SharedGb,
        double BusiestPct, double PcUsedGb, double PcGb, double SimGb, double NetMBps);

    /// <summary>One stall, with the cause found for it and the facts it was found from.</summary>
    public sealed record StutterRecord(string At, long Ms, bool Freeze, string Cause, StutterFacts Facts);

    /// <summary>How a session ended when the sim stopped with no report: the last readings and the stutters before.</summary>
    public sealed record Ended(string At, string Aircraft, string Place, string Cause, string Why,
        List<Reading> Last, List<StutterRecord> Before);

    /// <summary>
    /// The history in the file, or an empty one when there is no file or it will not read: a lost
    /// history only costs the stutters seen so far, and the sim health page still opens.
    /// </summary>
    public static StutterHistory Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<StutterHistory>(File.ReadAllText(path), Json) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>Writes the history, through a side file so a failed write leaves the last one whole. I/O errors reach the caller.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Drops the sessions that began more than <see cref="KeepDays"/> days ago, or whose start cannot be read.</summary>
    public void Prune()
    {
        var cutoff = DateTime.UtcNow.AddDays(-KeepDays);
        Sessions.RemoveAll(s => !(Time(s.Start) is { } start && start.ToUniversalTime() >= cutoff));
    }

    /// <summary>
    /// The local days with a stutter on them, or on which a session ended badly, newest first: the
    /// days the sim health page lists.
    /// </summary>
    public IEnumerable<DateTime> StutterDays() =>
        Sessions.SelectMany(s => s.List.Select(r => r.At).Append(s.EndedBadly?.At ?? ""))
            .Select(Time).OfType<DateTime>()
            .Select(t => t.ToLocalTime().Date).Distinct().OrderDescending().ToList();

    /// <summary>An ISO time as written by <c>ToString("o")</c>, or nothing when it does not read as one.</summary>
    static DateTime? Time(string at) =>
        DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : null;

    /// <summary>Readings and facts hold NaN for what was not measured, which plain JSON numbers cannot carry.</summary>
    static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
}
