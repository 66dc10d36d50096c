using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ZensaVio.Debrief;
using ZensaVio.Hangar;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

/// <summary>
/// Checks the maintainer has recorded for airports, and the place to record one.
/// </summary>
/// <remarks>
/// The checks left out at each runway of an airport live on the server. The
/// list is asked for an airport at most once a run, kept for a week, and kept
/// on disk for the next run to start from before it has been heard.
///
/// A check can be reported as wrong, and that report is kept with the list.
/// </remarks>
public sealed class ScoreExceptions
{
    public event Action<string>? Changed;

    private readonly string? _base;
    private readonly string _cachePath;
    private readonly bool _dev;
    private readonly string _build;
    private readonly Func<string> _install;
    private readonly Action<string, string> _log;
    private readonly HttpClient _http = Places.Client();
    private readonly object _gate = new();
    private readonly object _saveGate = new();
    private Cache _cache = new();
    private readonly HashSet<string> _askedThisRun = new(StringComparer.Ordinal);

    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public ScoreExceptions(string? serverBase, string settingsDir, string build, Func<string> installTag,
        Action<string, string> log)
    {
        _base = serverBase;
        _cachePath = Path.Combine(settingsDir, "score-exceptions-cache.json");
        _build = build;
        // Any non-empty build string marks a dev build, and that build is sent along with each
        // request.
        _dev = build.Length > 0;
        _install = installTag;
        _log = log;
        try
        {
            if (File.Exists(_cachePath))
                _cache = JsonSerializer.Deserialize<Cache>(File.ReadAllText(_cachePath), Json) ?? _cache;
        }
        catch (Exception ex)
        {
            _log("warn", $"score exceptions: the list kept from before could not be read, so it is asked for again: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>How a runway is looked up, so "04" and "4" are the same runway.</summary>
    public static string RunwayKey(string runway)
    {
        var n = (runway ?? "").Trim().ToUpperInvariant();
        if (n.StartsWith("RWY")) n = n[3..].Trim();
        // A single leading digit is padded, so "4L" becomes "04L" and "RWY 4" becomes "04". Empty
        // input stays empty.
        return n.Length >= 1 && char.IsDigit(n[0]) && (n.Length == 1 || !char.IsDigit(n[1]))
            ? "0" + n : n;
    }

    sealed record Airport(DateTime At, List<string> Out);

    /// <summary>The checks the list keeps being left out, with their runway's key.</summary>
    /// <remarks>
    /// "{runway}|{check}" the way the list carries it, so the ones that belong to the
    /// runway being flown are the ones whose runway key leads.
    /// </remarks>
    public IReadOnlyCollection<string> LeftOutAt(string icao, string runway)
    {
        var code = icao.Trim().ToUpperInvariant();
        var rw = RunwayKey(runway) + "|";
        lock (_gate)
            return _cache.Airports.TryGetValue(code, out var a)
                ? a.Out.Where(x => x.StartsWith(rw, StringComparison.Ordinal)).Select(x => x[rw.Length..]).ToArray()
                : Array.Empty<string>();
    }

    /// <summary>The checks left out where a flight landed, for its landing score; null when none are.</summary>
    /// <remarks>The airport's list is asked for when this run hasn't had it.</remarks>
    public LeftOutChecks? LeftOut(FlightLog f)
    {
        if (f.Landing is not { Icao.Length: > 0 } l) return null;
        Want(l.Icao);
        var ids = LeftOutAt(l.Icao, l.Runway);
        return ids.Count == 0 ? null : new LeftOutChecks($"{l.Icao.Trim().ToUpperInvariant()} {RunwayKey(l.Runway)}".Trim(), ids);
    }

    /// <summary>
    /// Whether a check at this runway has already been reported.
    /// </summary>
    public bool Reported(string icao, string runway, string check)
    {
        lock (_gate)
            return _cache.Reported.Contains($"{icao.Trim().ToUpperInvariant()}|{RunwayKey(runway)}|{check}");
    }

    /// <summary>Asks for the entry for an airport, unless one has been asked for this run.</summary>
    /// <remarks>
    /// Asked for an airport not in the list, and for an airport whose entry is older than a
    /// week, or always when <paramref name="fresh"/> is set. Fire and forget, and never asked
    /// twice for the same airport in one run.
    /// </remarks>
    public void Want(string icao, bool fresh = false)
    {
        var code = (icao ?? "").Trim().ToUpperInvariant();
        // Codes outside 3-8 ASCII letters or digits are never sent. No server base means nothing
        // is asked for.
        if (_base is null || code.Length < 3 || code.Length > 8 || !code.All(char.IsAsciiLetterOrDigit)) return;
        lock (_gate)
        {
            // Entries are timestamped in UTC, so a change of clock zone does not change their age.
            if (!fresh && _cache.Airports.TryGetValue(code, out var a) && DateTime.UtcNow - a.At < TimeSpan.FromDays(7))
                return;
            // Added under the same lock as the age check, so two callers cannot both start a
            // request. A request that fails is not retried this run.
            if (!_askedThisRun.Add(code)) return;
        }
        _ = RefreshAsync(code);
    }

    /// <summary>Asks for an airport's entry and keeps it.</summary>
    async Task RefreshAsync(string icao)
    {
        try
        {
            var q = _dev ? $"?dev=1&build={_build}" : "";
            var get = new HttpRequestMessage(HttpMethod.Get, _base + "/" + Uri.EscapeDataString(icao) + q);
            get.Headers.TryAddWithoutValidation(Places.InstallIdHeader, _install());
            using var r = await _http.SendAsync(get);
            // An unknown airport is not an error: there are far more airports than the
            // ones the maintainer has got round to.
            if (!r.IsSuccessStatusCode) return;
            var body = await r.Content.ReadFromJsonAsync<Answer>();
            if (body is null) return;
            lock (_gate)
            {
                // Only known approach checks on runways of 2-3 characters are kept. They are
                // stored sorted and deduplicated as "runway|check" with the runway normalised.
                _cache.Airports[icao] = new Airport(DateTime.UtcNow, body.Out
                    .Where(o => LandingScore.ApproachIds.Contains(o.Check) && o.Runway.Length is >= 2 and <= 3)
                    .Select(o => $"{RunwayKey(o.Runway)}|{o.Check}").Distinct().OrderBy(x => x).ToList());
            }
            // Save and Changed run outside _gate. Save takes _gate again only to serialise.
            Save();
            _log("info", $"score exceptions: list loaded for {icao}");
            Changed?.Invoke(icao);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // An unreachable server leaves everything judged as written.
            _log("info", $"score exceptions: {icao} not refreshed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Reports a check as wrong.</summary>
    /// <remarks>
    /// Once the server has taken the report, it is kept with the list so the check
    /// shows as reported at once.
    /// </remarks>
    public async Task<bool> ReportAsync(string icao, string runway, string check)
    {
        var code = icao.Trim().ToUpperInvariant();
        var key = $"{code}|{RunwayKey(runway)}|{check}";
        try
        {
            var q = $"?kind=mark&check={Uri.EscapeDataString(check)}";
            var b = JsonContent.Create(new { runway });
            // The raw runway goes in the body. The key kept locally is normalised, so "4" and "04"
            // count as one report.
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_base}/{Uri.EscapeDataString(code)}{q}") { Content = b };
            req.Headers.TryAddWithoutValidation(Places.InstallIdHeader, _install());
            var r = await _http.SendAsync(req);
            if (!r.IsSuccessStatusCode) return false;
            lock (_gate)
                _cache.Reported.Add(key);
            Save();
            Changed?.Invoke(code);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log("info", $"score exceptions: could not record the mark for {icao}/{check}: {ex.GetType().Name}");
            return false;
        }
    }

    void Save()
    {
        try
        {
            // _saveGate keeps file writes from overlapping. The snapshot under _gate keeps
            // serialisation consistent with concurrent updates.
            lock (_saveGate)
            {
                string json;
                lock (_gate) json = JsonSerializer.Serialize(_cache, Json);
                SafeFile.Write(_cachePath, json);
            }
        }
        catch (Exception ex)
        {
            _log("warn", $"score exceptions: the list could not be kept for next time: {ex.GetType().Name}: {ex.Message}");
        }
    }

    sealed class Cache
    {
        public Dictionary<string, Airport> Airports { get; set; } = new(StringComparer.Ordinal);
        public HashSet<string> Reported { get; set; } = new(StringComparer.Ordinal);
    }

    sealed class Answer
    {
        public List<Row> Out { get; set; } = new();
    }

    sealed class Row
    {
        public string Runway { get; set; } = "";
        public string Check { get; set; } = "";
    }
}
