using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZensaVio.App.Diagnostics;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;
using ZensaVio.Shared;

namespace ZensaVio.App.Modules;

public sealed partial class DispatchModule
{
    // The ATIS the crew typed into the page, by airport, picked for where the aircraft is.
    public WidgetAtis? AtisFor(double lat, double lon, bool onGround, string? dest,
        Func<string, (double lat, double lon)?>? place)
    {
        List<AtisPad> pads;
        lock (_gate)
        {
            // A copy is taken under the lock so the ranking below runs without holding _gate, and
            // a concurrent SetAtis cannot change the list mid-query.
            pads = _s.Atis.ToList();
        }
        if (pads.Count == 0)
        {
            return null;
        }

        // On the ground the nearest pad of an airport close to the aircraft comes first.
        // In the air the pad of the plan's destination is the answer, and the newest of
        // all is the last resort either way.
        AtisPad? pick = null;
        // A non-finite position, as NaN or infinity would be, skips the distance search, and the
        // pick falls to the newest pad.
        if (onGround && double.IsFinite(lat) && double.IsFinite(lon))
        {
            // Only pads whose airport place can resolve are ranked; any that come back null are
            // skipped. Pads more than 60 km from the aircraft never count as the airport it sits
            // at.
            pick = pads
                .Select(p => (pad: p, at: place?.Invoke(p.Icao)))
                .Where(x => x.at is not null)
                .Select(x => (x.pad, km: new ReportCoords(lat, lon).Fly(x.at!.Value.lat, x.at!.Value.lon).Km))
                .Where(x => x.km <= 60.0)
                .OrderBy(x => x.km)
                .Select(x => x.pad)
                .FirstOrDefault();
        }
        if (pick is null && !onGround && dest is { Length: > 0 })
        {
            pick = pads.FirstOrDefault(p => string.Equals(p.Icao, dest, StringComparison.OrdinalIgnoreCase));
        }
        // Nothing placed: the newest pad of all.
        pick ??= pads.MaxBy(p => p.Edited)!;
        return new WidgetAtis(pick.Icao, pick.Letter, pick.Text, pick.Notes, pick.At);
    }

    private void SetAtis(JsonElement m)
    {
        var icao = Str(m, "icao").Trim().ToUpperInvariant();
        if (icao.Length is < 3 or > 4 || !icao.All(char.IsLetterOrDigit))
        {
            _log("warn", $"atis: the page sent a scratchpad for \"{icao}\", which is not an airport code");
            return;
        }
        var letter = Str(m, "letter").Trim().ToUpperInvariant();
        if (letter.Length != 1 || letter[0] is < 'A' or > 'Z')
        {
            // Anything other than one letter A-Z is stored as no letter rather than refusing the
            // whole pad.
            letter = "";
        }
        var text = Clip(Str(m, "text"), 1000);
        var notes = Clip(Str(m, "notes"), 500);
        // A missing or unparsable time leaves the pad without one. A parsed time is held as UTC,
        // with a value lacking an offset taken to be UTC already.
        DateTime? at = DateTime.TryParse(Str(m, "at"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t : null;
        // An empty scratchpad for an airport forgets it (the crew clearing the pad is
        // meant to have that effect, not to send a blank ATIS).
        lock (_gate)
        {
            // Any earlier pad of the same airport is removed first, so the list keeps at most one
            // pad per code. Codes are upper-cased above, so an ordinal compare is enough.
            _s.Atis.RemoveAll(p => p.Icao == icao);
            if (letter.Length > 0 || text.Trim().Length > 0 || notes.Trim().Length > 0)
            {
                _s.Atis.Add(new AtisPad(icao, letter, text, notes, at, DateTime.UtcNow));
                // The list is capped at 20 pads; adding a 21st drops the one edited longest ago.
                if (_s.Atis.Count > 20)
                {
                    _s.Atis.Remove(_s.Atis.MinBy(p => p.Edited)!);
                }
            }
        }
        Save();
    }

    private static string Clip(string s, int max)
        => (s = s.Replace("\r", "")).Length > max ? s[..max] : s;

    /// <summary>
    /// The crew picked another flight. Everything carried over from the old one is
    /// dropped: the plan, the draft, the loaded .pln and the ATIS scratchpads.
    /// </summary>
    public void ForgetPlan()
    {
        lock (_gate)
        {
            _briefing = null;
            _s.PlanSource = "";
            _s.Draft = null;
            _s.Pln = null;
            _s.Atis.Clear();
        }
        // The OFP SimBrief wrote for the old flight is removed, so it cannot be read
        // as the new flight's.
        try
        {
            // The delete takes _saveGate so it cannot overlap a save that is writing the OFP file.
            lock (_saveGate)
            {
                File.Delete(OfpPath);
            }
        }
        catch (Exception ex)
        {
            _log("warn", "dispatch: the old SimBrief OFP could not be removed, so it is kept (only read with a SimBrief plan): " + ex.GetType().Name + ": " + ex.Message);
        }
        Save();
    }

    private async Task RefreshTypes()
    {
        try
        {
            var json = await _http.GetStringAsync("https://www.simbrief.com/api/inputs.list.json");
            var got = AircraftTypes.ParseSimBrief(json);
            // An empty or broken list must not replace a good one; the last one on
            // disk keeps working.
            if (got.Count < 20)
            {
                _log("warn", "SimBrief's aircraft type list came back nearly empty; kept the last one");
                return;
            }
            _simbriefTypes = got;
            // The list is written to a .tmp file and then moved over the real one, so a failure
            // mid-write never leaves a truncated types file.
            File.WriteAllText(TypesPath + ".tmp", json);
            File.Move(TypesPath + ".tmp", TypesPath, overwrite: true);
            _log("info", $"SimBrief plans {got.Count} aircraft types");
            // The page is sent the new list on the next push.
            Interlocked.Exchange(ref _aircraftDirty, 1);
        }
        catch (Exception ex)
        {
            // No network, no SimBrief that day: Dispatch works on with what it has,
            // and the page can still be told aircraft types by hand.
            _log("info", "SimBrief's aircraft type list could not be fetched (" + ex.GetType().Name + "); using the last one");
        }
    }

    /// <summary>
    /// The page says it is ready: its state and the aircraft list are sent again in full.
    /// </summary>
    public void PageReady()
    {
        Interlocked.Exchange(ref _dirty, 1);
        Interlocked.Exchange(ref _aircraftDirty, 1);
        // Clearing the key forces the aircraft list out on this push even when nothing in it
        // changed, since a freshly loaded page has none.
        _aircraftKey = "";
        Push(pageOpen: true);
    }

    /// <summary>
    /// While the Dispatch page is open, whatever is marked dirty is sent to it. While
    /// it is not, nothing moves and the dirty marks are kept, so coming back shows it.
    /// </summary>
    public void Push(bool pageOpen)
    {
        if (!pageOpen)
        {
            return;
        }
        // Exchange reads and clears the mark in one step. A mark set after this point survives for
        // the next push instead of being lost.
        if (Interlocked.Exchange(ref _dirty, 0) == 1)
        {
            // Every field the page can see is read under one lock, so a save that
            // lands in the middle cannot hand Push a half-written set.
            Briefing? plan;
            string busy;
            string name;
            JsonElement? draft;
            LoadedPln? gotPln;
            Dictionary<string, BriefUnits> units;
            List<AtisPad> atisPads;
            lock (_gate)
            {
                plan = _briefing;
                busy = _busy;
                name = _s.Username;
                draft = _s.Draft;
                gotPln = _s.Pln;
                units = new Dictionary<string, BriefUnits>(_s.Units);
                atisPads = _s.Atis.ToList();
            }
            // The mounted packages, read off disk again on every push, so a package
            // that lands while Dispatch is open appears without waiting on a restart.
            var gtnNames = GtnFolders().Select(g => g.Folder).Distinct().ToList();
            _post("state", new { username = name, draft, busy, plan, gotPln, units, atisPads, gtnNames });
        }
        // The Aircraft tab's picture: every type the hangar knows, the types that can
        // be packaged and what SimBrief can plan as - sent when it changes, not on
        // every push.
        if (Interlocked.Exchange(ref _aircraftDirty, 0) == 1)
        {
            var types = _hangar.Service.Aircraft();
            // The package count is part of the key, so a package that lands resends
            // the list.
            var simbriefTypes = _simbriefTypes;
            // The key covers each type, its name and package count, and the SimBrief list size. A
            // change to any of these resends the list; changes elsewhere do not.
            var key = string.Join("|", types.Select(a => a.Type + a.Name + a.Packages.Count)) + "#" + simbriefTypes.Count;
            if (key != _aircraftKey)
            {
                _aircraftKey = key;
                _post("aircraft", new
                {
                    types,
                    packageable = AircraftTypes.Msfs,
                    simbriefTypes,
                });
            }
        }
    }

    /// <summary>
    /// A message from the Dispatch page.
    /// </summary>
    public void Handle(string name, JsonElement msg)
    {
        switch (name)
        {
            case "setDraft":
                // A draft that is not a JSON object or is over 32000 chars of raw text is dropped
                // without a save. The break leaves the switch with no effect.
                if (!msg.TryGetProperty("draft", out var draft)
                    || draft.ValueKind != JsonValueKind.Object
                    || draft.GetRawText().Length > 32000)
                {
                    break;
                }
                lock (_gate)
                {
                    // Clone detaches the element from the message's JsonDocument, so the stored
                    // draft stays readable after that document goes away.
                    _s.Draft = draft.Clone();
                }
                Save();
                return;
            case "openSimBrief":
                OpenSimBrief(msg);
                return;
            case "fetch":
                Fetch(Str(msg, "username"));
                return;
            case "loadFile":
                LoadFile();
                return;
            case "loadPln":
                LoadPln();
                return;
            case "tour":
                Tour(msg);
                return;
            case "restop":
                Restop(msg);
                return;
            case "flyAgain":
                FlyAgain(msg);
                return;
            case "plnForWing":
                PlnForWing();
                return;
            case "setUnits":
                SetUnits(msg);
                return;
            case "atis":
                SetAtis(msg);
                return;
            case "clearPln":
                lock (_gate)
                {
                    _s.Pln = null;
                }
                Save();
                Changed();
                return;
            case "clearBriefing":
                lock (_gate)
                {
                    _briefing = null;
                    _s.PlanSource = "";
                }
                try
                {
                    lock (_saveGate)
                    {
                        File.Delete(OfpPath);
                    }
                }
                catch (Exception ex)
                {
                    _log("warn", "dispatch: the old SimBrief OFP could not be removed, so it is kept (only read with a SimBrief plan): " + ex.GetType().Name + ": " + ex.Message);
                }
                Save();
                Changed();
                return;
            case "lookup":
                Lookup(msg);
                return;
            case "raceEnds":
                RaceEnds(msg);
                return;
            case "liveFlight":
                LiveFlight(Str(msg, "text"));
                return;
            case "savePln":
                SavePln(Str(msg, "what"), msg);
                return;
            case "saveGtn":
                SaveToGtn(Str(msg, "what"), msg);
                return;
            case "toHangar":
                ToHangar(Str(msg, "what"), msg);
                return;
            case "scenery":
                Scenery(msg);
                return;
            case "sceneryPreview":
                SceneryPreview(msg);
                return;
            case "rough":
                Rough(msg);
                return;
            case "airportWeather":
                AirportWx(Str(msg, "icao").Trim().ToUpperInvariant(),
                    msg.TryGetProperty("force", out var force) && force.ValueKind == JsonValueKind.True);
                return;
            case "loadAircraft":
                LoadIntoAircraft(null);
                return;
            case "weatherLayer":
                WeatherLayerNow(Str(msg, "have"));
                return;
            case "randomAirport":
                RandomAirport(msg);
                return;
            case "randomFlight":
                RandomFlight(msg);
                break;
        }
    }

    private void OpenSimBrief(JsonElement m)
    {
        var (url, error) = SimBrief.DispatchUrl(new DispatchRequest(
            Str(m, "from"), Str(m, "to"), Str(m, "aircraft"), Str(m, "airline"), Str(m, "flight"),
            Str(m, "reg"), Str(m, "pax"), Str(m, "cargo"), Str(m, "cruise"), Str(m, "altn"), Str(m, "departs")));
        if (url is null)
        {
            Notice("SimBrief", error, "warn");
            return;
        }
        _log("info", "opening SimBrief for " + SimBrief.Code(Str(m, "from")) + " to " + SimBrief.Code(Str(m, "to")));
        _openUrl(url);
    }

    private void Fetch(string username)
    {
        lock (_gate)
        {
            // Only one fetch runs at a time; a second request while _busy is set is ignored rather
            // than queued.
            if (_busy.Length > 0)
            {
                return;
            }
            _busy = "fetching";
        }
        Changed();
        _ = Task.Run(async () =>
        {
            try
            {
                var (plan, error, raw) = await SimBrief.FetchAsync(_http, username, default);
                if (plan is null)
                {
                    Notice("SimBrief", error ?? "No plan came back.", "warn");
                    return;
                }
                Briefing? had;
                lock (_gate)
                {
                    // The username is stored only once a plan has come back, so a name that fails
                    // to fetch does not replace the last good one.
                    _s.Username = username.Trim();
                    had = _briefing;
                }
                // A plan matching the one already loaded is not applied again. The page is told it
                // was the same, and the current briefing stays untouched.
                if (SamePlan(had, plan))
                {
                    _log("info", $"SimBrief sent back the plan already here ({plan.Origin.Icao} to {plan.Destination.Icao}), so it is kept as it was");
                    Save();
                    _post("briefingLoaded", new { same = true, from = plan.Origin.Icao, to = plan.Destination.Icao });
                    return;
                }
                Use(plan, raw, "SimBrief account");
            }
            catch (TaskCanceledException)
            {
                Notice("SimBrief", "SimBrief did not answer in time. Try again in a moment.", "warn");
            }
            catch (HttpRequestException)
            {
                Notice("SimBrief", "SimBrief could not be reached. Check you are online, or load the XML file instead.", "warn");
            }
            catch (Exception ex)
            {
                CrashLog.Record("dispatch.fetch", ex);
                Notice("SimBrief", "The plan could not be read.", "bad");
            }
            finally
            {
                // _busy is cleared on every path, early returns and errors included, so a failed
                // fetch never blocks the next one.
                lock (_gate)
                {
                    _busy = "";
                }
                Changed();
            }
        });
    }

    private List<object> FlightsOf(RealRoutes routes, string from, string to)
    {
        var airlines = Airlines();
        return routes.Flights(from, to)
            .Where(cs => cs.Length > 3)
            .Select(cs =>
            {
                var iata = airlines?.IataOf(cs[..3]);
                // The airline part is shown by its 2-letter IATA code when one is known, otherwise
                // by the 3-char code as given. So with an IATA code of two letters, a callsign
                // "ABC123" shows as those two letters followed by "123".
                var shown = (iata is { Length: 2 } ? iata : cs[..3]) + cs[3..];
                return (object)new
                {
                    callsign = cs,
                    flight = shown,
                    airline = cs[..3],
                    number = cs[3..],
                    name = airlines?.NameOf(cs[..3]) ?? "",
                };
            })
            .ToList();
    }

    private static (double minNm, double maxNm) RandomReach(JsonElement m)
    {
        static double Num(JsonElement e, string key, double fallback)
        {
            if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number)
            {
                return fallback;
            }
            // Each bound is clamped to 0..11000 nm; a missing or non-numeric value takes the
            // default of 50 or 500.
            return Math.Clamp(v.GetDouble(), 0, 11000);
        }
        var min = Num(m, "minNm", 50);
        var max = Num(m, "maxNm", 500);
        // Bounds sent in the wrong order are swapped rather than rejected.
        return min <= max ? (min, max) : (max, min);
    }

    private static string ReachWords(double minNm, double maxNm)
    {
        // A maximum of 11000 nm or more counts as no upper limit, so only the minimum is worded;
        // with a zero minimum the phrase is empty.
        if (maxNm >= 11000)
        {
            return minNm > 0 ? $" over {minNm:0} nm" : "";
        }
        return minNm > 0 ? $" between {minNm:0} and {maxNm:0} nm" : $" within {maxNm:0} nm";
    }

    private AirlineCodes? Airlines()
    {
        if (_airlines is not null)
        {
            return _airlines;
        }
        try
        {
            // A loaded table is kept for later calls. A failed load is not cached, so the next
            // call tries the file again.
            return _airlines = AirlineCodes.Load(Path.Combine(AppContext.BaseDirectory, "resources", "airlines.txt"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("warn", "dispatch: airlines.txt could not be read, so flight numbers stay as typed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private void LiveFlight(string text)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var (flight, error) = await LiveFlights.LookAsync(_http, text, Airlines());
                _log("info", flight is null
                    ? "live flight: " + error
                    : $"live flight {flight.Callsign}: {flight.Type} {flight.Reg} {flight.From}-{flight.To} (route checked: {flight.RouteChecked})");
                _post("liveFlight", new { flight, error });
            }
            catch (Exception ex)
            {
                CrashLog.Record("dispatch.liveFlight", ex);
                _post("liveFlight", new { flight = (object?)null, error = "The flight could not be looked up." });
            }
        });
    }

    /// <summary>
    /// Whether a cached weather report is still fresh enough to answer from without
    /// asking the providers again. "force" (the Refresh button) uses a short window, so
    /// a double-click does not send two requests. Otherwise nothing older than WxFresh
    /// is fresh.
    /// </summary>
    public static bool WxStillFresh(DateTime fetchedAt, LiveMetar? m, DateTime now, bool force)
    {
        var age = now - fetchedAt;
        if (force)
        {
            // A forced refresh ignores WxFresh and the observation age; only a fetch under 30
            // seconds old is reused, so a repeated press within that time sends one request.
            return age < TimeSpan.FromSeconds(30);
        }
        if (age >= WxFresh)
        {
            return false;
        }
        // Inside WxFresh, an observation 50 minutes old or more is likely superseded by a newer
        // METAR, so the cache answers for only 2 minutes after its fetch instead of the whole
        // window. A cached "no report" (null) stays fresh for all of WxFresh.
        return m is null
            || now - m.ObservedUtc < TimeSpan.FromMinutes(50)
            || age < TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Runs a fetch with a cancellation token that fires after the given wait.
    /// </summary>
    private static async Task<T> Within<T>(TimeSpan wait, Func<CancellationToken, Task<T>> fetch)
    {
        // The token source is disposed only after the awaited fetch ends, so its timer stays live
        // for the whole fetch.
        using var cts = new CancellationTokenSource(wait);
        return await fetch(cts.Token);
    }

    /// <summary>
    /// The TAF as the renderer reads it: each period's METAR-style summary, its rules
    /// category and, where it declares a wind, where that wind would land among the
    /// airport's own runway ends. The renderer draws a heading; it does not decode.
    /// </summary>
    private static object? Forecast(TafReport? t, IReadOnlyList<RunwayEnd> ends)
        => t is null ? null : new
        {
            t.Station, t.StationName, t.DistanceNm,
            raw = t.Raw, t.IssuedUtc, t.FromUtc, t.ToUtc,
            periods = t.Periods.Select(p => new
            {
                p.FromUtc, p.ToUtc, change = p.Change,
                probPct = p.ProbPct,
                p.Prevailing, p.ChangingFrom,
                wind = p.Wx.WindDir, windKt = p.Wx.WindKt, gustKt = p.Wx.GustKt,
                p.Wx.Variable,
                condition = p.Wx.Condition,
                category = p.Wx.Category, p.Wx.Visibility, visM = p.Wx.VisibilityM, p.Wx.Clouds,
                cavok = p.Wx.Cavok,
                summary = p.Wx.Summary,
                headwind = AirportWeather.IntoWind(p.Wx, ends),
            }),
        };

    /// Waits for an airport's forecast and hands it over. When it is still in flight a
    /// null goes first, and the forecast follows only if one came back.
    private async Task WithForecast(string icao, IReadOnlyList<RunwayEnd> ends,
        Action<object?> post, Task started)
    {
        // A started task that is not a Task<TafReport?> falls back to a fresh Taf(icao) fetch
        // rather than failing.
        var tafTask = started as Task<TafReport?> ?? Taf(icao);
        if (tafTask.IsCompleted)
        {
            post(Forecast(await tafTask, ends));
            return;
        }
        // The page is told at once that the forecast is pending. If the fetch then yields nothing,
        // no second post follows, so the null stands as the answer.
        post(null);
        var taf = await tafTask;
        if (taf is not null)
        {
            post(Forecast(taf, ends));
        }
    }

    /// <summary>
    /// The weather card for an airport: its live report (the nearest station's within 30 nm when it has none),
    /// decoded, the runway into the wind among the airport's own runway ends, and into the sim's wind where the sim
    /// gives one there. Its forecast follows.
    /// </summary>
    private void AirportWx(string icao, bool force)
    {
        if (!AirportCode.Is(icao)) return;
        var taf = Taf(icao);
        _ = Task.Run(async () =>
        {
            var ends = EndsFor(icao);
            try
            {
                var live = await LiveWx(icao, force);
                var wx = live is null ? null : Metar.Decode(live.Raw);
                var sim = wx is not null && SimWindAt?.Invoke(icao) is (var dir, var kt) ? WithWind(wx, dir, kt) : null;
                _post("airportWeather", new
                {
                    icao, ok = true, name = _hangar.Service.Index.Name(icao), live, wx,
                    favoured = wx is null ? null : AirportWeather.IntoWind(wx, ends),
                    sim = sim is null ? null : new { wind = sim.WindDir, windKt = sim.WindKt, favoured = AirportWeather.IntoWind(sim, ends) },
                    runways = AirportWeather.Runways(ends),
                });
            }
            catch (Exception ex)
            {
                _log("warn", $"the weather at {icao} could not be fetched: {ex.GetType().Name}: {ex.Message}");
                _post("airportWeather", new { icao, ok = false, error = "The weather service could not be reached. Try again in a moment." });
            }
            await WithForecast(icao, ends, forecast => _post("airportForecast", new { icao, forecast }), taf);
        });
    }

    /// <summary>
    /// An airport's live report: the kept one while it is fresh, else asked for (once more, waiting longer, when the
    /// first ask goes unanswered) and kept, a "no report" too.
    /// </summary>
    private async Task<LiveMetar?> LiveWx(string icao, bool force)
    {
        (DateTime At, LiveMetar? Wx) kept = default;
        lock (_wxCache) if (_wxCache.TryGetValue(icao, out var k)) kept = k;
        if (kept.At != default && WxStillFresh(kept.At, kept.Wx, DateTime.UtcNow, force)) return kept.Wx;
        double? lat = null, lon = null;
        if (_hangar.Service.Index.TryPlace(icao, out var la, out var lo)) (lat, lon) = (la, lo);
        LiveMetar? live;
        try { live = await Within(WxWait, ct => AirportWeather.FetchAsync(_http, icao, lat, lon, ct)); }
        catch (TaskCanceledException) { live = await Within(WxWaitAgain, ct => AirportWeather.FetchAsync(_http, icao, lat, lon, ct)); }
        lock (_wxCache) _wxCache[icao] = (DateTime.UtcNow, live!);
        return live;
    }

    /// <summary>
    /// An airport's forecast: the kept one while it is fresh, else asked for and kept. A forecast that could not be
    /// fetched is asked for again after a minute.
    /// </summary>
    private async Task<TafReport?> Taf(string icao)
    {
        lock (_tafCache)
            if (_tafCache.TryGetValue(icao, out var kept) && DateTime.UtcNow - kept.Item1 < TafFresh) return kept.Item2;
        var at = DateTime.UtcNow;
        TafReport? taf = null;
        try
        {
            double? lat = null, lon = null;
            if (_hangar.Service.Index.TryPlace(icao, out var la, out var lo)) (lat, lon) = (la, lo);
            taf = await Within(TafWait, ct => AirportWeather.FetchTafAsync(_http, icao, lat, lon, DateTime.UtcNow, ct));
        }
        catch (Exception ex)
        {
            _log("info", $"the forecast for {icao} could not be fetched: {ex.GetType().Name}: {ex.Message}");
            at = at - TafFresh + TafFailedFor;
        }
        lock (_tafCache) _tafCache[icao] = (at, taf!);
        return taf;
    }

    /// <summary>An airport's runway ends, from the runway table; empty when it holds none.</summary>
    public List<RunwayEnd> EndsFor(string icao)
    {
        lock (_gate) _runways ??= AirportWeather.Shared(Path.Combine(AppContext.BaseDirectory, "resources", "runways.txt"));
        return AirportWeather.EndsFor(_runways, icao) ?? [];
    }

    /// <summary>
    /// Rough figures for the drafted flight before any plan exists: each leg's distance (along the loaded .pln where
    /// it flies these stops, else direct), time and cruise level, and the fuel the draft's aircraft type burns.
    /// </summary>
    private void Rough(JsonElement m)
    {
        JsonElement? d;
        lock (_gate) d = _s.Draft;
        var codes = d is { ValueKind: JsonValueKind.Object } draft ? Strings(draft, "stops") : [];
        var type = d is { ValueKind: JsonValueKind.Object } dt ? SimBrief.Code(Str(dt, "type")) : "";
        if (codes.Count < 2) { _post("rough", new { ok = false, error = "Enter where you are flying from and to." }); return; }
        var legs = PlnFor(codes) is { } pln ? LegsAlong(pln.Fixes, codes) : null;
        if (legs is null)
        {
            var at = new List<(double Lat, double Lon)>();
            foreach (var code in codes)
                if (_hangar.Service.Index.TryPlace(code, out var la, out var lo)) at.Add((la, lo));
                else { _post("rough", new { ok = false, error = code + " is not an airport ZENSAVIO knows." }); return; }
            legs = [.. at.Zip(at.Skip(1), (a, b) => ZensaVio.Debrief.Geo.Nm(a.Lat, a.Lon, b.Lat, b.Lon))];
        }
        _post("rough", new { ok = true, brief = Aircraft.Build([.. legs.Select((nm, i) => (codes[i], codes[i + 1], nm))], type) });
    }


    /// <summary>
    /// The report with its wind replaced by the given direction and speed; calm when
    /// the speed is zero.
    /// </summary>
    public static MetarReport WithWind(MetarReport m, int dir, int kt)
    {
        return m with
        {
            WindDir = kt == 0 ? null : dir % 360 < 0 ? dir % 360 + 360 : dir % 360 == 0 ? 360 : dir % 360,
            WindKt = kt,
            Variable = false,
            GustKt = null,
            VarFrom = null,
            VarTo = null,
        };
    }
}
