using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;
using ZensaVio.Shared;

namespace ZensaVio.App.Modules;

/// <summary>
/// The dispatch module: dispatch, debrief, and the GTN flight plans. A plan can be written into a
/// PMS50 GTN's `fpl.pln`.
/// </summary>
public sealed partial class DispatchModule
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Write the pilot's plan into the GTN's fpl folder, as fpl.pln, which is what the GTN reads
    /// when the pilot loads it in the sim. It is written to a file beside it and then moved over
    /// it, so a GTN that reads the folder while the move is under way never catches the file half
    /// written.
    /// </summary>
    private void SaveToGtn(string what, JsonElement m)
    {
        var (text, earth, error) = BuildPln(what, m);
        if (text is null)
        {
            Notice("Flight plan", error!, "warn");
            return;
        }

        var dests = GtnFolders();
        if (dests.Count == 0)
        {
            Notice(
                "Flight plan",
                "No PMS50 GTN with its fpl folder is switched on in your sim's Community folder.",
                "warn"
            );
            return;
        }
        var saved = new List<string>();
        foreach (var (name, fpl) in dests)
        {
            // A failure for one GTN is reported and skipped, so the other installed GTN still gets
            // the plan.
            try
            {
                var file = Path.Combine(fpl, "fpl.pln");
                var tmp = file + ".zensavio-tmp";
                // UTF-8 without a byte order mark, so the plan file starts straight with its text.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // File.Move with overwrite replaces fpl.pln in one step, so the GTN never sees a
                // half-written file; the temp file sits in the same folder, which keeps the move
                // on one volume.
                File.Move(tmp, file, overwrite: true);
                saved.Add(name);
            }
            catch (Exception ex)
            {
                Notice("Flight plan", $"It could not be saved for the {name}: {ex.Message}", "bad");
                _log(
                    "warn",
                    $"dispatch: fpl.pln for the {name} could not be written: {ex.GetType().Name}: {ex.Message}"
                );
            }
        }
        // Success is announced only for the GTNs that were written; if every write failed, only
        // the failure notices appear.
        if (saved.Count > 0)
            Notice(
                "Flight plan saved for the GTN",
                $"fpl.pln is in the {string.Join(" and ", saved)}'s fpl folder. Load it from the GTN's flight plan menu.",
                "good"
            );
    }

    // How long a weather report counts as current, and how long to wait for one.
    private static readonly TimeSpan WxFresh = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan WxWait = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan WxWaitAgain = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan TafWait = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan TafFresh = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan TafFailedFor = TimeSpan.FromMinutes(1);

    // The PMS50 GTN packages looked for in the sim's Community folder.
    internal static readonly string[] GtnPackages = ["pms50-instrument-gtn750", "pms50-instrument-gtn650"];

    private void ToHangar(string what, JsonElement m)
    {
        if (PlanFor(what, m, say: true) is not { } plan)
            return;
        _hangar.UseDispatchPlan(plan.Title, plan.Codes, plan.Fixes);
    }

    // The plan that the scenery panel shows, and the codes and fixes that the hangar then applies.
    private (string Title, List<(string, double?, double?)> Codes, List<double[]> Fixes)? PlanFor(
        string what,
        JsonElement m,
        bool say
    )
    {
        if (what == "briefing")
        {
            Briefing? b;
            lock (_gate)
                b = _briefing;
            if (b is null)
                return null;
            // A briefing always gives exactly two codes, origin then destination, and its fixes
            // come from the briefing rather than from the codes.
            var pts = new List<(string, double?, double?)> { (b.Origin.Icao, b.Origin.Lat, b.Origin.Lon), (b.Destination.Icao, b.Destination.Lat, b.Destination.Lon) };
            return (b.Origin.Icao + " to " + b.Destination.Icao, pts, b.Fixes.Select(f => new[] { f.Lat, f.Lon }).ToList());
        }
        var index = _hangar.Service.Index;
        var given = Strings(m, "codes");
        // Codes the index cannot place are kept with null coordinates, so they still count toward
        // the two needed and still appear in the title.
        var placed = given
            .Select(c => index.TryPlace(c, out var la, out var lo) ? (c, (double?)la, (double?)lo) : (c, (double?)null, (double?)null))
            .ToList();
        // Fewer than two valid codes means there is no origin and destination, so there is no
        // plan.
        if (placed.Count < 2)
        {
            if (say)
                Notice("Plan a flight", "Enter where you are flying from and to.", "warn");
            return null;
        }
        var fpl = PlnFor(given);
        // Without a loaded plan for these codes, the route falls back to straight legs between the
        // codes that could be placed, and unplaced ones are left out.
        var fixes = fpl!=null ? fpl.Fixes.Select(f => new[] { f.Lat, f.Lon }).ToList()
            : placed.Where(p => p.Item2 is not null && p.Item3 is not null)
                .Select(p => new[] { p.Item2.Value, p.Item3.Value }).ToList();
        // The title runs from the first code to the last, so with codes like EGLL, LFPG, LIRF it
        // reads "EGLL to LIRF".
        return (placed[0].Item1 + " to " + placed[^1].Item1, [.. placed], fixes);
    }

    // Make the preview for the plan the dispatcher is looking at and send it back, with nothing
    // applied to the sim.
    private void SceneryPreview(JsonElement m)
    {
        var what = Str(m, "what");
        // say is false here, so a preview of an unfinished plan asks the panel to show nothing,
        // with no warning notice.
        if (PlanFor(what, m, say: false) is not { } plan)
        {
            _post("sceneryPreview", new { has = false });
            return;
        }
        var preview = _hangar.Service.Preview(plan.Title, plan.Codes, plan.Fixes);
        _post(
            "sceneryPreview",
            new
            {
                has = true,
                what,
                title = preview.Title,
                rows = preview.Rows,
                pins = preview.Pins,
                route = preview.Route,
            }
        );
    }

    // The pilot choosing how the scenery follows the plan, and applying it.
    private void Scenery(JsonElement m)
    {
        var error = _hangar.Service.SetPlanMode(
            Str(m, "mode"),
            m.TryGetProperty("corridorNm", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0
        );
        // When the mode is rejected, the plan is neither handed to the hangar nor applied.
        if (error is not null)
        {
            Notice("Scenery", error, "warn");
            return;
        }
        ToHangar(Str(m, "what"), m);
        // Mode "none" still hands the plan to the hangar, but nothing is applied to the sim.
        if (Str(m, "mode") != "none")
            _hangar.ApplyNow();
    }

    /// <summary>
    /// This only marks the settings as changed; writing them is left to Save.
    /// </summary>
    private void Changed() => System.Threading.Interlocked.Exchange(ref _dirty, 1);

    private void Save()
    {
        // One at a time, so two writers fighting over the file do not lose a change.
        try
        {
            // _saveGate is taken before _gate, and _gate is held only while serializing, so file
            // I/O never blocks readers of the settings.
            lock (_saveGate)
            {
                string text;
                lock (_gate)
                    text = JsonSerializer.Serialize(_s, Json);
                File.WriteAllText(SettingsPath + ".tmp", text);
                // The move replaces dispatch.json in one step, so a crash mid-write leaves the old
                // file intact.
                File.Move(SettingsPath + ".tmp", SettingsPath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            _log("warn", "dispatch.json could not be saved: " + ex.Message);
        }
    }

    private void Notice(string title, string text, string tone) =>
        _post("notice", new { title, text, tone });

    /// <summary>
    /// Returns "" for a missing, null or non-string property, so callers never have to check for
    /// null.
    /// </summary>
    private static string Str(JsonElement m, string n) =>
        m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static List<string> Strings(JsonElement m, string n) =>
        m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
            ? [
                .. v.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => SimBrief.Code(x.GetString()))
                    .Where(AirportCode.Is),
            ]
            : [];

    // A string property of a sidecar, or "" when it has none.
    private static string SidecarString(JsonElement d, string n) =>
        d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // Add an airport code once, when it is one.
    private static void AddCode(List<string> codes, string c)
    {
        c = SimBrief.Code(c);
        // Duplicates are checked ignoring case.
        if (AirportCode.Is(c) && !codes.Contains(c, StringComparer.OrdinalIgnoreCase))
            codes.Add(c);
    }

    internal static DateTime? SnapTime(long? unix) =>
        unix is { } s ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : null;

    internal static Place SnapAirport(BriefAirport a) =>
        new() { Icao = a.Icao, Name = a.Name, Lat = a.Lat, Lon = a.Lon };

    private static object? Pl(ITerrainIndex index, string? code)
    {
        // Returns null for a null code or a code the index cannot place, so callers can post a
        // missing place.
        if (code is null || !index.TryPlace(code, out var la, out var lo))
            return null;
        return new { icao = code, name = index.Name(code), lat = la, lon = lo };
    }

    /// <summary>The real airline routes, read from resources/routes.txt on first use; null when it cannot be read.</summary>
    private RealRoutes? Routes()
    {
        lock (_gate)
        {
            if (_routesTried) return _routes;
            _routesTried = true;
            try { _routes = RealRoutes.Load(Path.Combine(AppContext.BaseDirectory, "resources", "routes.txt")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log("warn", "dispatch: routes.txt could not be read, so random flights keep to any airports: " + ex.GetType().Name + ": " + ex.Message);
            }
            return _routes;
        }
    }

    /// <summary>The nearest airport the index knows within <paramref name="metres"/>, with its name; empty when none is.</summary>
    public (string code, string name) NearestAirport(double lat, double lon, double metres)
    {
        var index = _hangar.Service.Index;
        return index.Nearest(lat, lon, metres / 1852) is { } code ? (code, index.Name(code)) : ("", "");
    }

    public sealed class Saved
    {
        public string Username { get; set; } = "";
        public Dictionary<string, BriefUnits> Units { get; set; } = new();

        public List<AtisPad> Atis { get; set; } = new();

        // A half-written draft, so a restart and the dispatcher can go on from where they stopped.
        public JsonElement? Draft { get; set; }
        public DateTime PlanLoadedAt { get; set; }

        public string PlanSource { get; set; } = "";

        // The plan the pilot has loaded, kept so a restart does not lose it.
        public LoadedPln? Pln { get; set; }
    }

    public sealed record AtisPad(
        string Icao,
        string Letter,
        string Text,
        string Notes,
        DateTime? At,
        DateTime Edited);

    // A flight plan that has been loaded, kept together with the plans it was made from.
    public sealed record LoadedPln(
        string File,
        string Title,
        IReadOnlyList<string> Codes,
        IReadOnlyList<PlnFix> Fixes,
        int CruiseFt,
        DateTime LoadedAt
    )
    {
        public LoadedPln? Base { get; init; }
        public LoadedPln? Original { get; init; }
    }
}
