using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics ;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using VoiceLink.Speech;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;
using ZensaVio.Sim;
using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

#pragma warning disable WPF0001
public sealed partial class WidgetsModule : IDisposable
{
    /// <summary>The live airport, if you are on one: the lit runway beside.</summary>
    private AirportView? AirportNow(SimInstruments? v)
    {
        (double Lat, double Lon, double Hdg) p;
        AirportLayout? l;
        lock (_gate)
        {
            p = _pos;
            // A NaN latitude means no position is known yet, so no airport is chosen. The nearest
            // layout is read under the lock together with the position, so both come from the same
            // moment.
            l = !double.IsFinite(p.Item1)
                ? null
                : _layouts.Values.MinBy(r => AirportWeather.Nm(p.Item1, p.Item2, r.Lat, r.Lon));
        }
        // The nearest airport counts only within 6 nm. Farther out there is no live airport, even
        // though one is nearest.
        if (l is null || !double.IsFinite(p.Item1)
            || AirportWeather.Nm(p.Item1, p.Item2, l.Lat, l.Lon) > 6) return null;

        // This is a flat-earth projection that holds only for the short distances kept below. One
        // degree of latitude is about 111,320 m. A degree of longitude shrinks by cos(lat); at 60°
        // it is about 55,660 m.
        double cos = Math.Cos(p.Item1 * Math.PI / 180) * 111320, m = 111320;
        (double X, double Y) Rel(double lat, double lon) => ((lon - p.Item2) * cos, (lat - p.Item1) * m);

        var segs = new List<WidgetSeg>();
        // A taxiway is named only when the plane is within 40 m of its edge. The width is halved
        // because the distance is measured to the centre line.
        string taxi = ""; double taxiD = 40;          // the nearest piece of taxiway
        foreach (TaxiPath pa in l.Paths)
        {
            (double X1, double Y1) = Rel(pa.Lat1, pa.Lon1);
            (double X2, double Y2) = Rel(pa.Lat2, pa.Lon2);
            // A taxiway is kept if either end lies within 700 m. A long segment whose ends are
            // both farther away is dropped, even if it passes close to the plane.
            if (Math.Min(Math.Sqrt(X1 * X1 + Y1 * Y1), Math.Sqrt(X2 * X2 + Y2 * Y2)) > 700) continue;
            segs.Add(new WidgetSeg(Math.Round(X1, 1), Math.Round(Y1, 1), Math.Round(X2, 1), Math.Round(Y2, 1),
                pa.WidthM, pa.Name, Runway: false, false));
            if (pa.Name.Length > 0)
            {
                double d = SegDistance(X1, Y1, X2, Y2) - pa.WidthM / 2;
                if (d < taxiD) { taxiD = d; taxi = pa.Name; }
            }
        }
        // The ramp's hangars and aprons, named where the chart names them.
        foreach (TaxiParking pk in l.Parking)
        {
            (double X, double Y) = Rel(pk.Lat, pk.Lon);
            if (Math.Sqrt(X * X + Y * Y) > 700) continue;
            segs.Add(new WidgetSeg(Math.Round(X, 1), Math.Round(Y, 1), Math.Round(X, 1), Math.Round(Y, 1),
                pk.RadiusM, pk.Label, Runway: false, Parking: true));
        }
        // The runways, and the head the wind is down, which is the runway to be on.
        string on = ""; double onKt = double.NegativeInfinity;
        IReadOnlyList<MapRunway> shapes = _runwaysAt?.Invoke(l.Icao, l.Lat, l.Lon) ?? [];
        foreach (MapRunway r in shapes)
        {
            if (!r.Real) continue;                                       // the one a flat square stood in
            (double X1, double Y1) = Rel(r.Lat1, r.Lon1);
            (double X2, double Y2) = Rel(r.Lat2, r.Lon2);
            // Runways go to the front of the list, so everything added later, taxiways and
            // parking, comes after them.
            segs.Insert(0, new WidgetSeg(Math.Round(X1, 1), Math.Round(Y1, 1), Math.Round(X2, 1), Math.Round(Y2, 1),
                45, r.End1 + "|" + r.End2, Runway: true, false));

            // Below 2 kt, or with no wind reading, no runway is picked, and the runway name stays
            // empty.
            if (v is null || !double.IsFinite(v.WindFrom) || !double.IsFinite(v.WindKt) || v.WindKt < 2) continue;
            double baseT = Debrief.Geo.Bearing(r.Lat1, r.Lon1, r.Lat2, r.Lon2);       // from end 1, towards end 2
            foreach ((string End, double Hdg) in new[] { (r.End1, baseT), (r.End2, (baseT + 180) % 360) })
            {
                // What flies down THIS way is the wind along it, whoever is on the stick.
                double head = v.WindKt * Math.Cos((v.WindFrom - Hdg) * Math.PI / 180);
                // A new end wins only if it beats the current best by more than 0.5 kt. Near-equal
                // ends keep the first one found.
                if (head > onKt + 0.5) { onKt = head; on = End; }
            }
        }

        // The plane counts as flying only above 150 ft AGL and off the ground. A NaN AGL counts as
        // not flying.
        bool flying = v is not null && !v.OnGround && double.IsFinite(v.Agl) && v.Agl > 150;
        return new AirportView(l.Icao, segs, taxi, on, p.Item3, flying);
    }

    /// <summary>How close a point is to a segment; zero off the end of it.</summary>
    private static double SegDistance(double x1, double y1, double x2, double y2)
    {
        // Points here are relative to the plane, so the plane is the origin (0,0) and only the
        // segment's ends are passed in.
        double dx = x2 - x1, dy = y2 - y1, len = dx * dx + dy * dy;
        // This projects the origin, which is the plane, onto the segment. t is clamped to 0..1, so
        // past either end the distance is taken to the nearer end point. A segment shorter than
        // about a millimetre counts as a point.
        double t = len < 1e-6 ? 0 : Math.Clamp(-(x1 * dx + y1 * dy) / len, 0, 1);
        double ex = x1 + t * dx, ey = y1 + t * dy;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>The Speech module, which owns the calling voices for ZensaVio.</summary>
    public SpeechModule? Speech { get; set; }

    /// <summary>Callouts: a voice on a timetable, at a height, as the instruments change.</summary>
    private void SayCallout()
    {
        WarningSwitches? s = _s.Warnings;
        if (s is null || !s.Callouts) return;

        SimInstruments? v;
        lock (_gate) v = _lastInstr;

        string? words = _callouts.Next(v, DateTime.UtcNow);
        if (words is null) return;

        // _voiceOk is set back elsewhere. Here it only makes sure the missing voice is logged once
        // per loss and not on every pulse.
        if (Speech?.Speaker is not { Available: true })
        {
            // Named once, and only when it could have spoken: a flight with callouts off
            // should not be warned about what it was never asked to do. This is the
            // pilot's own Windows voice box, gone quiet or never turned on; speaking
            // "no voice" is not possible, so the trouble shows in the panel instead.
            if (_voiceOk)
            {
                _log("warn", "callouts are on, but Windows has no voice to speak them with");
                // This marks the panel for a redraw, so the missing voice shows there.
                Interlocked.Exchange(ref _dirty, 1);
            }
            _voiceOk = false;
            return;
        }

        if (Speech.Say(words, SpeechSource.CalloutZensaVio))
            _log("info", "callout: " + words);
    }

    /// <summary>The plan, the type you flew and where you are over, as the mismatch check needs them.</summary>
    public void PlanChecksFrom(Func<PlanForChecks?> plan, Func<string> flownType, Func<double, double, string> hereIcao)
    {
        _planForChecks = plan;
        _flownType = flownType;
        _hereIcao = hereIcao;
    }

    /// <summary>You got into the aircraft or out of it: the mismatch check is told, and arranging ends.</summary>
    public void InFlightChanged(bool inAircraft)
    {
        DateTime now = DateTime.UtcNow;
        Interlocked.Exchange(ref _dirty, 1);
        // The warning lives on the UI dispatcher; so does the mismatch check.
        _ui.BeginInvoke(() =>
        {
            if (inAircraft) _mismatch.Entered(now); else _mismatch.Left();
            if (inAircraft && Arranging)
            {
                _log("info", "arranging ended: you're in the aircraft");
                SetArranging(false);
            }
        });
    }

    /// <summary>
    /// A note for the pilot, on the warning place, a few seconds: said when something
    /// happens that is worth a word and is not an action, like a landing being judged.
    /// It goes where the warnings go, so one place means one thing.
    /// </summary>
    public void Note(string text, int seconds = 15)
        => _ui.BeginInvoke(() => Popup(text, seconds, "note"));

    /// <summary>
    /// A warning kept on the warning place while the sim is paused, until it is unpaused.
    /// </summary>
    public void Hold(string text) => _ui.BeginInvoke(() =>
    {
        _held = text;
        _log("info", "warning pop-up held until the sim is unpaused: " + text);
    });

    /// <summary>Let go of a held warning: the sim is unpaused.</summary>
    public void Release() => _ui.BeginInvoke(() =>
    {
        if (_held is null) return;
        _held = null;
        _log("info", "warning pop-up let go: the sim is unpaused");
    });

    /// <summary>
    /// The gate you have just passed the plane over, on the warning place for a few seconds.
    /// </summary>
    public void GateNotice(string text, string tone)
    {
        WarningSwitches? s = _s.Warnings;
        if (s is not null && !s.Gates) return;
        // A race has its own card; the notice would cover it.
        if (RaceClockSource?.Invoke() is not null) return;
        // The race's own notice in the middle of a gate reads the same, but it is this one
        // coming again a second later, after the sim's: do not let it stand over the finish.
        if (_popup is var p and not null && DateTime.UtcNow < p.Value.Until
            && p.Value.Text.StartsWith("FINISH ARCH", StringComparison.Ordinal)) return;
        Popup(text, 6, tone);
    }

    /// <summary>
    /// A thing worth putting on the warning place: for a few seconds, and never to be read
    /// unless someone has chosen it, because the place is also a picture of the sim.
    /// </summary>
    private void Popup(string text, int seconds = 15, string tone = "warn")
    {
        _popupTone = tone;
        // A card's own hold time, when it has one, replaces the one asked for.
        seconds = PopupCard.HoldSeconds(text) ?? seconds;
        // A new one is said, and a change of value is not: /300, /301, /302 is one thing said
        // every 30 metres, and to say each would be to read them all.
        static string Shape(string s) => new(s.Where(e => !char.IsDigit(e)).ToArray());
        // Digits are stripped before comparing, so a warning that only changes its numbers is
        // logged once. "GEAR 300" and then "GEAR 301" share the shape "GEAR ".
        if (_popup is var old && (old is null || Shape(old.Value.Text) != Shape(text)))
            _log("info", "warning pop-up: " + text);
        _popup = (text, DateTime.UtcNow.AddSeconds(seconds));
    }

    /// <summary>
    /// The plan against the aircraft, and against the fuel it carries, judged and put on the
    /// warning place. Called on every pulse; asks its own questions no more often than that.
    /// </summary>
    private void PlanWarnings(SimInstruments? v, DateTime now)
    {
        WarningSwitches? s = _s.Warnings;
        if (s is null || (!s.Mismatch && !s.Fuel)) return;

        // Instruments older than 3 s are stale, and the mismatch check does not run on them.
        bool fresh = v is not null && now - v.At < TimeSpan.FromSeconds(3);

        if (s.Mismatch && fresh) _mismatch.Note(v.OnGround);

        // Due decides how often the plan is actually asked for, so this per-pulse call stays
        // cheap.
        if (s.Mismatch && fresh && double.IsFinite(v.Lat) && _mismatch.Due(now, v.Lat, v.Lon, v.OnGround, _flownType()))
        {
            try
            {
                PlanForChecks? plan = _planForChecks();
                if (plan is not null)
                {
                    string? findings = PlanChecks.Mismatch(plan, _flownType(), v.Lat, v.Lon, _hereIcao(v.Lat, v.Lon));
                    if (findings is not null) Popup(findings, 20, "warn");
                }
            }
            catch (Exception e) { Trace.TraceWarning("widgets: the plan mismatch could not be checked: {0}: {1}", e.GetType().Name, e.Message); }
        }

        // Fuel, against the plan, in the air: looked at every ten seconds, and said no more
        // often than every twenty minutes.
        if (!s.Fuel || v is null || v.OnGround || now - _fuelLookAt < TimeSpan.FromSeconds(10)) return;
        _fuelLookAt = now;
        if (!double.IsFinite(v.FuelLb) || !double.IsFinite(v.Lat)) return;
        lock (_fuelSeen)
        {
            _fuelSeen.Enqueue((now, v.FuelLb));
            while (_fuelSeen.Count > 0 && now - _fuelSeen.Peek().At > TimeSpan.FromMinutes(12)) _fuelSeen.Dequeue();
            (DateTime At, double Lb) first = _fuelSeen.Peek();
            // After 10 minutes with under 1 lb used, the fuel is taken as not burning, and the
            // check stops here.
            if (now - first.At >= TimeSpan.FromMinutes(10) && Math.Abs(first.Lb - v.FuelLb) < 1) return;   // the fuel is not being burnt
        }
        // This is checked after the burn sample is recorded, so the history keeps building through
        // the 20-minute quiet time.
        if (now - _fuelSaidAt < TimeSpan.FromMinutes(20)) return;
        try
        {
            PlanForChecks? plan = _planForChecks();
            // The fuel check waits until the plane is more than 30 nm from the plan's departure
            // point.
            if (plan is { FromLat: double pf, FromLon: double pl } && Debrief.Geo.Nm(v.Lat, v.Lon, pf, pl) > 30
                && PlanChecks.FuelShort(plan, v.FuelLb, v.Lat, v.Lon) is { } words)
            {
                _fuelSaidAt = now;
                Popup(words, 15, "warn");
            }
        }
        catch (Exception e) { Trace.TraceWarning("widgets: fuel against the plan could not be checked: {0}: {1}", e.GetType().Name, e.Message); }
    }

    /// <summary>A landing's words, said through the pilot's own voice.</summary>
    public void SayLanding(double fpm, int? score) => SayWords(PlanChecks.SpokenLanding(fpm, score));

    /// <summary>A bounce, and its score.</summary>
    public void SayBounce(int score) => SayWords("Bounce, score " + PlanChecks.SpokenLanding(score, null));

    /// <summary>The mark at a finish.</summary>
    public void SayScore(int score) => SayWords("Score " + PlanChecks.SpokenLanding(score, null));

    private void SayWords(string words)
    {
        WarningSwitches? s = _s.Warnings;
        if (s is null || !s.Score) return;
        if (Speech?.Speaker is not { Available: true })
        {
            _log("warn", "the spoken landing score is on, but Windows has no voice to speak it with");
            return;
        }
        _log("info", (Speech.Say(words, SpeechSource.ScoreZensaVio) ? "said: " : "not said (the voice is off, or too much is waiting): ") + words);
    }

    /// <summary>
    /// The warning pop-up: whatever should be said, in the sim, for this second.
    /// </summary>
    private void UpdateWarning()
    {
        SayCallout();

        string? words = null;
        SimInstruments? v;
        lock (_gate) v = _lastInstr;
        DateTime now = DateTime.UtcNow;

        if (_s.Warnings?.Any == true)
        {
            // A warning the pilot has switched off is never shown, so the landing and
            // assist messages that follow it are not held behind one they cannot see.
            WarningSwitches? s = _s.Warnings;
            // When sink, gear and bank are all switched off, the approach check is skipped, so a
            // hidden warning cannot hold back the notes and pop-ups below it.
            words = s is not null && !s.Sink && !s.Gear && !s.Bank ? null : ApproachWarnings.Check(v, _s.Warnings, now);
            PlanWarnings(v, now);   // the plan, against the aircraft and against the fuel aboard
        }
        bool danger = words is not null;
        // A held warning takes the place of an expired or absent pop-up, but an approach warning
        // still comes before it.
        if (words is null && _held is not null) words = _held;     // put aside, not gone: the sim is paused
        else if (words is null && _popup is { } p)
        {
            if (now < p.Until) words = p.Text;
            else _popup = null;
        }

        // The race clock, if there is one: itself during a race, a sample during arranging.
        ChallengeTracker.RaceClock? race = null;
        try { race = RaceClockSource?.Invoke(); }
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning("widgets: the race clock could not be read: {0}: {1}", e.GetType().Name, e.Message); }

        // The treasure hunt's, in a race's place; the warning place is one card at a time.
        ChallengeTracker.HuntClockNow? hunt = null;
        if (race is null)
        {
            try { hunt = HuntClockSource?.Invoke(); }
            catch (Exception e) { System.Diagnostics.Trace.TraceWarning("widgets: the treasure hunt's clock could not be read: {0}: {1}", e.GetType().Name, e.Message); }
        }

        // The sample card shows only while arranging or during a show window, and only when
        // nothing real is on the place.
        bool sample = words is null && race is null && hunt is null && (Arranging || now < _warnShowUntil);
        string? place = WarningPlace.Invoke();

        PopupCard? next =
            sample ? WarningWindow.Sample
            : danger ? ApproachCard(words!, v)
            : words is not null
                // A pop-up keeps its own tone; anything else shown here is a note.
                ? RaceArrow(PopupCard.From(words, words == _popup?.Text ? _popupTone : "note").WithGates(race?.Gates), race, v)
            : race is { Rally: { } rally }
                ? PopupCard.Rally(rally.Next, rally.Of, rally.OffS, rally.NeedKt, race.Gates, ArrowTo(rally.Lat, rally.Lon, v))
            : race is not null
                ? PopupCard.Race((long)(now - race.Start).TotalMilliseconds, race.Gates, RaceNextNow()?.Name, ArrowTo(RaceNextNow(), v))
            : hunt is not null
                ? PopupCard.Hunt((long)(hunt.Ends - now).TotalMilliseconds, hunt.Found, hunt.Of, hunt.Marks, ArrowTo(RaceNextNow(), v))
            : null;

        // A race or a hunt ticks faster than the pulse: its clock and its arrow are read
        // every tenth of a second.
        _raceTick ??= new DispatcherTimer(DispatcherPriority.Render, _ui) { Interval = TimeSpan.FromMilliseconds(100) };
        bool live = race is not null || hunt is not null;
        if (live && !_raceTick.IsEnabled)
            { _raceTick.Tick -= RaceTick; _raceTick.Tick += RaceTick; _raceTick.Start(); }
        else if (!live && _raceTick.IsEnabled)
            _raceTick.Stop();

        // Nothing has changed and no clock is running: nothing to redraw.
        string tone = next?.Tone ?? "";
        // While a race or hunt is live, the redraw is never skipped, because the clock text
        // changes on every tick.
        if (words == _warnText && sample == _warnSample && place == _warnPlace
            && tone == _warnTone && !live) return;
        _warnText = words; _warnSample = sample; _warnPlace = place; _warnTone = tone;
        // The approach warning is logged only when it is new text, not a pop-up or held warning
        // already logged.
        if (danger && !sample && words != (_popup?.Text) && words != _held) _log("info", "approach warning: " + words);

        // One card at a time, on the sim's monitor.
        _warn ??= new WarningWindow();
        // A null card is shown on no monitor, which clears the place.
        _warn.Set(next, next is not null ? GroupOverlayWindow.SimMonitor() : IntPtr.Zero, place, sample);
    }

    private void RaceTick(object? sender, EventArgs e) => UpdateWarning();

    /// <summary>The race's clock, if a race is running.</summary>
    public Func<ChallengeTracker.RaceClock?>? RaceClockSource { get; set; }

    /// <summary>The next gate of the race you are in, as the race knows it; the group's copy
    /// stands in when the race cannot say.</summary>
    public Func<ZensaVio.Group.RaceGate?>? RaceNextSource { get; set; }

    private ZensaVio.Group.RaceGate? RaceNextNow()
    {
        // If the race's own source throws or has no gate, the group's copy of the next gate is
        // used.
        try { return RaceNextSource?.Invoke() ?? _groupNow?.RaceNext; }
        catch (Exception) { return _groupNow?.RaceNext; }
    }

    /// <summary>The treasure hunt's countdown, in a race's place.</summary>
    public Func<ChallengeTracker.HuntClockNow?>? HuntClockSource { get; set; }

    /// <summary>A warning, written as a number on its own and the word under it: the tone colours it.</summary>
    private static PopupCard ApproachCard(string words, SimInstruments? v)
    {
        static string N(double x) => Math.Round(Math.Abs(x)).ToString("N0", CultureInfo.InvariantCulture);
        // The line names a warning first, then what it is about: the figure by itself is enough.
        string label = words.Split("  ·  ", StringSplitOptions.None)[0];
        return label switch
        {
            "SINK RATE"  when v is not null && double.IsFinite(v.Vs)    => PopupCard.Warning(label, "−" + N(v.Vs), " FPM"),
            "GEAR"       when v is not null && double.IsFinite(v.Agl)   => PopupCard.Warning(label, N(v.Agl), " FT"),
            "BANK ANGLE" when v is not null && double.IsFinite(v.Bank)  => PopupCard.Warning(label, N(v.Bank) + "°", ""),
            _ => PopupCard.Warning(label, "", ""),
        };
    }

    /// <summary>
    /// During a race, a card about the gates carries an arrow to the next one.
    /// </summary>
    private PopupCard RaceArrow(PopupCard card, ChallengeTracker.RaceClock? race, SimInstruments? v)
        => race is not null && card.Disc == "gates" && ArrowTo(RaceNextNow(), v) is { } a
            ? card with { Arrow = a }
            : card;

    /// <summary>Which way a gate is from the plane's nose, in degrees: minus for left, plus for right.</summary>
    private static double? ArrowTo(ZensaVio.Group.RaceGate? gate, SimInstruments? v)
        => gate is null ? null : ArrowTo(gate.Lat, gate.Lon, v);

    /// <summary>
    /// The bearing minus the heading is wrapped into −180..180. Example: bearing 10 with heading
    /// 350 gives ((−340 % 360) + 540) % 360 − 180 = 20, which is 20° right.
    /// </summary>
    private static double? ArrowTo(double lat, double lon, SimInstruments? v)
        => v is null || !double.IsFinite(lat) || !double.IsFinite(lon)
           || !double.IsFinite(v.Lat) || !double.IsFinite(v.Lon) || !double.IsFinite(v.HdgTrue) ? null
           : ((ZensaVio.Group.LandingTargetMath.Bearing(v.Lat, v.Lon, lat, lon) - v.HdgTrue) % 360 + 540) % 360 - 180;

    /// <summary>A landing just happened: the window that says "good landing" cites it.</summary>
    public void Landed(double fpm, double g, double kias, string icao, DateTime at, int? score = null)
    {
        lock (_gate) _landing = new WidgetLanding(fpm, g, kias, icao, at) { Score = score };
    }

    /// <summary>The landing has been judged, after it was noted: its score is added.</summary>
    public void Scored(int score)
    {
        // A score that arrives with no landing noted is dropped.
        lock (_gate) { if (_landing is not null) _landing = _landing with { Score = score }; }
    }

    private void SetSnap(JsonElement msg)
    {
        _s.Snap ??= new SnapSettings();
        if (msg.TryGetProperty("grid", out JsonElement g) && g.TryGetInt32(out int n))
            _s.Snap.Grid = n is 4 or 8 or 16 ? n : 0;
        if (msg.TryGetProperty("toOthers", out JsonElement t)
            && t.ValueKind is JsonValueKind.True or JsonValueKind.False)
            _s.Snap!.ToOthers = t.GetBoolean();
        if (msg.TryGetProperty("showGrid", out JsonElement sg)
            && sg.ValueKind is JsonValueKind.True or JsonValueKind.False)
            _s.Snap!.ShowGrid = sg.GetBoolean();
        Save();
        if (Arranging) ShowGuides();          // the grid may have just shown or hidden
    }

    /// <summary>
    /// Snap a dragged widget: its window is bigger than the card by the outline room, so
    /// the card is snapped and the window follows it.
    /// </summary>
    private (int X, int Y) SnapDrag(WidgetWindow win, DeviceRect want)
    {
        // The window is larger than the card by the outline room on every side. The card's own
        // rectangle is snapped, and that room is then added back.
        int room = OverlayMath.ToDevice(WidgetWindow.OutlineRoom, win.Scale);
        var card = new DeviceRect(want.Left + room, want.Top + room, want.Right - room, want.Bottom - room);
        (int x, int y) = SnapShown(card, win.Scale, win);
        return (x - room, y - room);
    }

    /// <summary>
    /// Where the bar may <i>appear</i> to sit while it is dragged: the same snapping as a
    /// card, and the same guides.
    /// </summary>
    public (int X, int Y) SnapBar(DeviceRect bar, double scale) => SnapShown(bar, scale, null);

    /// <summary>One drag is over, whoever's it was: the guides go with it.</summary>
    public void BarDragEnded()
    {
        _guides?.Guides(Array.Empty<ArrangeGuide>(), null);
        _banner?.SetDragging(false);
    }

    /// <summary>
    /// A <i>shown</i> card, where it appears to sit (its shadow room left out):
    /// snapped, and the guides shown for it.
    /// </summary>
    private (int X, int Y) SnapShown(DeviceRect card, double scale, WidgetWindow? self)
    {
        SnapSettings? s = _s.Snap;
        var others = new List<DeviceRect>();
        if (s?.ToOthers == true)
        {
            foreach (WidgetWindow o in _windows.Values)
                if (!ReferenceEquals(o, self) && o.IsVisible && o.Rect(out DeviceRect r))
                {
                    // Other windows are also reduced to their card rectangles, so cards line up
                    // edge to edge and not by their outlines.
                    int room = OverlayMath.ToDevice(WidgetWindow.OutlineRoom, o.Scale);
                    others.Add(new DeviceRect(r.Left + room, r.Top + room,
                        r.Right - room, r.Bottom - room));
                }
            // The bar is a snap target only for a card. When the bar itself is dragged, self is
            // null, so it never snaps to itself.
            if (self is not null && _overlay.BarRect() is { } br) others.Add(br);
            if (_bg is not null && _bg.Rect(out DeviceRect fc)) others.Add(fc);
        }
        // The screen the card's middle is on: the card can be centred on it.
        var screen = GroupOverlayWindow.ScreenAt(card.Left + card.Width / 2, card.Top + card.Height / 2);
        (int x, int y, List<ArrangeGuide> lines, bool grid) =
            SnapCard(card, others, s?.CleanGrid ?? 0, s?.ToOthers ?? false, scale, screen: screen);

        // What it is at, on top of its guides: the gap is the thing worth holding to.
        string note = $"x {OverlayMath.ToLogical(x, scale):0} · y {OverlayMath.ToLogical(y, scale):0}"
                      + (lines.Count > 0 ? " · lined up" : grid ? " · on the grid" : "");
        _guides?.Guides(lines, new ArrangeDrag(x, y, card.Right - card.Left, card.Bottom - card.Top, note));
        _banner?.SetDragging(true);
        return (x, y);
    }

    /// <summary>
    /// Snap a card as it is placed: to screen centring, to other cards, and to the clean
    /// grid. Guides name each line they line up with, centring included: what is lined up
    /// can always say what with.
    /// </summary>
    /// <param name="toOthers">Whether this card lines up with the others' edges.</param>
    public static (int X, int Y, List<ArrangeGuide> Lines, bool Grid) SnapCard(
        DeviceRect card, IReadOnlyList<DeviceRect> others, int grid, bool toOthers,
        double scale, int reach = 9, DeviceRect? screen = null)
    {
        int GapTo(bool vertical, int at)
        {
            int best = int.MaxValue;
            foreach (DeviceRect o in others)
            {
                int d = vertical ? Math.Min(Math.Abs(at - o.Left), Math.Abs(at - o.Right))
                                 : Math.Min(Math.Abs(at - o.Top), Math.Abs(at - o.Bottom));
                best = Math.Min(best, d);
            }
            // With no other cards the gap reads as 0 rather than int.MaxValue, so a guide never
            // shows a huge number.
            return best == int.MaxValue ? 0 : best;
        }

        int x = card.Left, y = card.Top;
        var lines = new List<ArrangeGuide>();
        bool centeredX = false, centeredY = false, onGrid = false;

        if (screen is { } s)
        {
            int cx = s.Left + s.Width / 2, cy = s.Top + s.Height / 2;
            // The card snaps when its middle is within reach pixels of the screen's middle. The
            // guide carries -1 as its gap because centring lines up with the screen, not with
            // another card.
            if (Math.Abs(x + card.Width / 2 - cx) <= reach)
            { x = cx - card.Width / 2; centeredX = true; lines.Add(new ArrangeGuide(true, cx, -1)); }
            if (Math.Abs(y + card.Height / 2 - cy) <= reach)
            { y = cy - card.Height / 2; centeredY = true; lines.Add(new ArrangeGuide(false, cy, -1)); }
        }

        // When both axes are already centred on the screen, edge snapping has nothing left to
        // move. A centred axis is never pulled off centre by another card's edge.
        if (toOthers && others.Count > 0 && !(centeredX && centeredY))
        {
            (int sx, int sy, int? vx, int? hy) = OverlayMath.SnapToOthers(card, others, reach);
            if (!centeredX)
            {
                x = sx;
                if (vx is { } vxv) lines.Add(new ArrangeGuide(true, vxv, GapTo(true, vxv)));
            }
            if (!centeredY)
            {
                y = sy;
                if (hy is { } hyv) lines.Add(new ArrangeGuide(false, hyv, GapTo(false, hyv)));
            }
        }

        if (grid > 0)
        {
            // The grid is set in logical units and scaled to device pixels. The result is at least
            // 1, so the division below can never be by zero.
            int g = Math.Max(1, (int)Math.Round(grid * scale));
            // A line on the grid is on it already; the grid moves only what no line reaches.
            if (lines.All(g2 => !g2.Vertical)) { x = (int)Math.Round(x / (double)g) * g; onGrid = true; }
            // Vertical guides fix X and horizontal guides fix Y, so an axis already held by a
            // guide is left off the grid. With no guides at all, both axes round to the grid.
            // Example: grid 8 at scale 1.25 gives g = 10, and y = 137 becomes 140.
            if (lines.All(g2 => g2.Vertical)) { y = (int)Math.Round(y / (double)g) * g; onGrid = true; }
        }
        return (x, y, lines, onGrid);
    }
}
#pragma warning restore WPF0001
