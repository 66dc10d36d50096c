/*
 * Keeps the widgets' sim values current, fetches airport taxi layouts, and exchanges messages with
 * the sim panel. Wanters say which value groups they need; SyncInstruments turns that into one
 * request period per group, and OnInstruments decodes each answer into the shared _instr record
 * under _gate, raising Instruments only when the flight group lands. Airport layouts are asked one
 * at a time: OnFacilityData collects the pieces of the airport in flight by their size, and
 * OnFacilityDataEnd turns local metre offsets into latitude and longitude before publishing. Panel
 * text goes out packed six bytes to a double-valued variable, and panel commands are watched
 * through another definition. The Define*, WatchPanel and ForgetInstrumentRequests steps must run
 * on each new connection before syncing or sending, because the sim keeps no definitions or
 * requests across connections.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZensaVio.Sim;

public sealed partial class SimService : IDisposable
{
    /// <summary>The widgets' newest values, on the service's own thread, each time the flight group arrives.</summary>
    public event Action<SimInstruments>? Instruments;

    /// <summary>An airport's taxiways and parking spots from the sim, on the service's own thread.</summary>
    public event Action<AirportLayout>? AirportLayout;

    /// <summary>A command the sim panel sent: its number and its argument.</summary>
    public event Action<int, int>? PanelCommand;

    /// <summary>The sim panel opened or closed.</summary>
    public event Action<bool>? PanelOpenChanged;

    /// <summary>Length of the facility-data answer's header, before its data.</summary>
    const int FacilityDataHeaderBytes = 40;

    /// <summary>Finish an airport's ILS lookup: log what it found, ordered by key, and hand it to the AirportIls event on
    /// the service's own thread with the ICAO it was asked about.</summary>
    void Finish(IlsBuild b)
    {
        // Cleared before the wake so the woken loop already sees no ILS lookup in flight.
        _ilsBuild = null;
        try { _wake.Set(); } catch (ObjectDisposedException) { } // Close() may already have disposed the wake event.
        // Sorting by key gives a stable order whatever order the answers arrived in, so the log
        // line and the event list match from run to run.
        var specs = b.Found.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
        Say("info", specs.Count == 0 ? $"the sim has no ILS for {b.Icao}"
            : $"{b.Icao}'s ILS from the sim: {string.Join(", ", specs.Select(x => $"{x.Runway} {x.Ident} {x.FreqMhz:0.00} {x.CourseMag:000}"))}");
        Invoke("AirportIls", () => AirportIls?.Invoke(b.Icao, specs));
    }

    /// <summary>A runway's name from the sim's number and designator: "09L", "27", "NE".</summary>
    public static string RunwayName(int number, int designator)
    {
        // 1 to 36 become two digits, and 37 to 44 become compass points (37 gives "N", 38 "NE", 44
        // "NW"); anything else, such as 0 or 45, is printed as is. For example, RunwayName(9, 1)
        // gives "09L".
        var name = number is >= 1 and <= 36 ? number.ToString("00")
            : number is >= 37 and <= 44 ? new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" }[number - 37]
            : number.ToString();
        // Designators outside 1 to 6, 0 included, add no letter.
        var side = designator switch
        {
            1 => "L",
            2 => "R",
            3 => "C",
            4 => "W",
            5 => "A",
            6 => "B",
            _ => "",
        };
        return name + side;
    }

    /// <summary>
    /// Infinities become NaN as well, so callers only have one "no value" to test for.
    /// </summary>
    static double F(double d) => double.IsFinite(d) ? d : double.NaN;

    /// <summary>
    /// Finite values are held to -1..1, and anything else becomes NaN.
    /// </summary>
    static double Clamp1(double d) => double.IsFinite(d) ? Math.Clamp(d, -1.0, 1.0) : double.NaN;

    /// <summary>The first nav receiver that has a localizer, or the first one when none has.</summary>
    public static int ApproachReceiver(Func<int, double> value)
    {
        // Each receiver owns six values of the approach group, and its third value (n*6+2) is the
        // localizer flag that ApproachFrom reads as HasLoc. If receivers 0 and 1 lack a localizer
        // and receiver 2 has one, value(14) >= 0.5 and the result is 2.
        for (var n = 0; n < 4; n++)
            if (value(n * 6 + 2) >= 0.5) return n;
        return 0;
    }

    /// <summary>A waypoint or station ident: its letters and digits, upper case, or "" when not 2 to 8 long.</summary>
    internal static string Ident(string raw)
    {
        // Letters and digits are kept only after trimming, so " K-L.A " becomes "KLA". The length
        // test comes after this filter, so a one-character result gives "".
        var s = new string(raw.Trim().Where(char.IsLetterOrDigit).ToArray());
        if (s.Length < 2 || s.Length > 8) return "";
        return s.ToUpperInvariant();
    }

    /// <summary>The newest values, or null before any arrived.</summary>
    public SimInstruments? LastInstruments
    {
        get
        {
            // Within this file, At is set only by the flight group, so this stays null until a
            // flight answer arrives, even if other groups came first.
            lock (_gate) return _instr.At == default ? null : _instr;
        }
    }

    /// <summary>
    /// Uses the fixed wanter name "widgets", so all callers of this overload share one entry.
    /// </summary>
    public void WantInstruments(bool on) => WantInstruments("widgets", on);

    /// <summary>
    /// True asks for the full mask of groups. False passes 0, which removes the wanter.
    /// </summary>
    public void WantInstruments(string who, bool on) => WantInstruments(who, on ? (SimValues)0xFFFFFF : 0);

    /// <summary>Say which value groups one wanter needs; none drops the wanter.</summary>
    public void WantInstruments(string who, SimValues values)
    {
        // The dictionary is its own lock. The version is bumped only on a real change, so repeated
        // identical calls cost SyncInstruments nothing.
        lock (_instrWanters)
        {
            var had = _instrWanters.TryGetValue(who, out var was);
            if (values == 0)
            {
                if (!had) return;
                _instrWanters.Remove(who);
            }
            else
            {
                if (had && was == values) return;
                _instrWanters[who] = values;
            }
            // SyncInstruments compares this against _instrSynced to decide whether any period
            // needs to be sent again.
            _instrVersion++;
        }
        // The wake is set outside the lock. Close() may already have disposed it, so that
        // exception is ignored.
        try { _wake.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>How often a group is wanted: 0 never, 1 once a second, 2 fast.</summary>
    public static int PeriodFor(SimValues group, bool fast, IEnumerable<SimValues> wants)
    {
        // The result is the highest period any wanter asks for. For example, with wanters
        // Flight|Slow and Bugs, the flight group with fast set gets 1 from the first wanter (Slow)
        // and 2 from the second, so 2. Any nonzero wanter keeps the flight group running.
        var period = 0;
        foreach (var want in wants)
        {
            if (want == 0) continue;
            if ((want & group) != 0 || group == SimValues.Flight)
                period = Math.Max(period, fast && (want & SimValues.Slow) == 0 ? 2 : 1);
        }
        return period;
    }

    /// <summary>
    /// Each tuple holds the log name, definition id, request id, whether the group may run fast,
    /// whether the sim accepted its definition, and its bit. Control groups take their Bit shifted
    /// left by 8 so they sit above the fixed groups.
    /// </summary>
    IEnumerable<(string What, uint Define, uint Request, bool Fast, bool Ok, SimValues Bit)> InstrGroups()
    {
        yield return ("instruments request", 8u, InstrFlightRequest, true, _instrFlightOk, SimValues.Flight);
        yield return ("autopilot bugs request", 9u, InstrBugsRequest, false, _instrBugsOk, SimValues.Bugs);
        yield return ("outside values request", InstrOutsideDefine, InstrOutsideRequest, false, _instrOutsideOk, SimValues.Outside);
        yield return ("approach needles request", InstrApproachDefine, InstrApproachRequest, true, _instrApproachOk, SimValues.Approach);
        yield return ("GPS route request", InstrRouteDefine, InstrRouteRequest, false, _instrRouteOk, SimValues.Route);
        yield return ("radios request", InstrRadioDefine, InstrRadioRequest, false, _instrRadioOk, SimValues.Radios);
        yield return ("weather request", InstrWeatherDefine, InstrWeatherRequest, false, _instrWeatherOk, SimValues.Weather);
        yield return ("waypoint and station names request", InstrNamesDefine, InstrNamesRequest, false, _instrNamesOk, SimValues.Names);
        foreach (var g in ControlGroups)
            yield return (g.Name + " request", g.Define, g.Request, g.Fast, _controlOk.Contains(g.Request), (SimValues)(g.Bit << 8));
    }

    /// <summary>Bring each value group's request period in line with what the wanters now ask for.</summary>
    void SyncInstruments()
    {
        // With no connection there is nothing to ask. The version is left unsynced, so the work
        // happens after connecting.
        if (_handle == 0 || _lib == null) return;
        SimValues[] want;
        string names;
        lock (_instrWanters)
        {
            // The version is taken and the wanters are copied under the lock, so the requests
            // below go out without holding it.
            if (_instrSynced == _instrVersion) return;
            _instrSynced = _instrVersion;
            want = _instrWanters.Values.ToArray();
            names = string.Join(", ", _instrWanters.Keys.Order(StringComparer.Ordinal));
        }
        int slow = 0, on = 0, fast = 0;
        foreach (var (what, define, request, isFast, ok, bit) in InstrGroups())
        {
            if (!ok) continue; // the sim refused the shape of this group.
            var p = PeriodFor(bit, isFast, want);
            if (p > 0) on++;
            if (p == 2) fast++;
            // _instrPeriod remembers the period last sent per request, so only groups whose period
            // changed reach the sim. slow counts those changes.
            var cur = _instrPeriod.TryGetValue(request, out var v) ? v : 0;
            if (p == cur) continue;
            _instrPeriod[request] = p;
            slow++;
            // Period 2 asks every sim frame with 5 passed as the interval, 1 asks once a second,
            // and 0 stops the recurring request.
            Check(_lib.RequestDataOnSimObject(_handle, request, define, 0, p == 2 ? Period.Sim_Frame : p == 1 ? Period.Second : Period.Never, 0, 0, (uint)(p == 2 ? 5 : 0), 0), what);
        }
        // Nothing is logged when no period changed.
        if (slow == 0) return;
        if (on == 0) Say("info", "nothing wants the sim's values now: widget values stopped");
        else Say("info", $"sim values for {names}: {on} groups, {fast} of them ten times a second");
    }

    /// <summary>Define every value group again on a brand-new connection, and back off any group's sim value so the job below asks afresh.</summary>
    void DefineInstruments(SimConnectLibrary lib, nint handle)
    {
        // Each flag records whether the sim accepted the whole group. SyncInstruments skips groups
        // whose flag is false, and the flight and bugs groups use the literal definition ids 8 and
        // 9.
        _instrFlightOk = DefineGroup(lib, handle, 8u, InstrFlightVars);
        _instrBugsOk = DefineGroup(lib, handle, 9u, InstrBugsVars);
        _instrOutsideOk = DefineGroup(lib, handle, InstrOutsideDefine, InstrOutsideVars);
        _instrApproachOk = DefineGroup(lib, handle, InstrApproachDefine, InstrApproachVars);
        _instrRouteOk = DefineGroup(lib, handle, InstrRouteDefine, InstrRouteVars);
        _instrRadioOk = DefineGroup(lib, handle, InstrRadioDefine, InstrRadioVars);
        _instrWeatherOk = DefineGroup(lib, handle, InstrWeatherDefine, InstrWeatherVars);
        // Rebuilt from scratch so a control group the sim now refuses is no longer requested.
        _controlOk.Clear();
        foreach (var g in ControlGroups)
            if (DefineGroup(lib, handle, g.Define, g.Vars)) _controlOk.Add(g.Request);
        // Names are defined as String32 with no units. All stops at the first refused name,
        // leaving the rest undefined and the flag false.
        _instrNamesOk = InstrNameVars.All(n => Check(lib.AddToDataDefinition(handle, InstrNamesDefine, n, null, DatumType.String32, 0, Unused), n));
        // With periods forgotten and the short-answer warnings cleared, the next sync re-asks
        // every wanted group, and a short answer can be warned about once more on this connection.
        ForgetInstrumentRequests();
        _instrShortSaid.Clear();
    }

    /// <summary>SimConnect drops its recurring requests with the connection; back off what we asked so the sync below re-asks.</summary>
    void ForgetInstrumentRequests()
    {
        // After the clear every current period reads as 0, and -1 differs from the version, so the
        // next sync sends each group that is wanted.
        _instrPeriod.Clear();
        lock (_instrWanters) _instrSynced = -1;
    }
    /// <summary>Add a group's variables to its definition; on the first one the sim refuses, say which.</summary>
    bool DefineGroup(SimConnectLibrary lib, nint handle, uint define,
        (string Var, string Units)[] vars)
    {
        // Stops at the first variable the sim refuses, so later variables of that group are never
        // added.
        foreach (var (v, units) in vars)
            if (!Check(lib.AddToDataDefinition(handle, define, v, units, DatumType.Float64, 0, Unused), v))
                return false;
        return true;
    }

    /// <summary>Take in one value group's answer; false when the request is none of ours.</summary>
    bool OnInstruments(ReadOnlySpan<byte> buf, int dataAt)
    {
        // The request id sits at byte 12 of the answer.
        var request = U32(buf, 12);
        var group = ControlGroups.FirstOrDefault(g => g.Request == request);
        // The names group holds strings, not doubles, so its count is 0. An id that is neither a
        // fixed group nor a control group gives -1, and the method returns false so other handlers
        // can take it.
        var count = request switch
        {
            InstrFlightRequest => InstrFlightVars.Length,
            InstrBugsRequest => InstrBugsVars.Length,
            InstrOutsideRequest => InstrOutsideVars.Length,
            InstrApproachRequest => InstrApproachVars.Length,
            InstrRouteRequest => InstrRouteVars.Length,
            InstrRadioRequest => InstrRadioVars.Length,
            InstrWeatherRequest => InstrWeatherVars.Length,
            InstrNamesRequest => 0,
            _ => group?.Vars.Length ?? -1,
        };
        if (count < 0) return false;

        if (request == InstrNamesRequest)
        {
            // The answer needs one NameBytes field for the next waypoint and four more for the nav
            // receivers. A short answer is warned about once per request per connection and still
            // counts as handled.
            if (buf.Length < dataAt + InstrNameVars.Length * NameBytes)
            {
                if (_instrShortSaid.Add(request))
                    Say("warn", "the sim sent the waypoint and station names short; those show dashes");
                return true;
            }
            // While _camera >= 0 and _inFlight is false, the answer is counted as handled but
            // dropped.
            if (_camera >= 0 && !_inFlight) return true;
            var wpNext = Ident(Cstr(buf.Slice(dataAt, NameBytes)));
            var navs = new string[4];
            for (var n = 0; n < 4; n++)
                navs[n] = Ident(Cstr(buf.Slice(dataAt + (n + 1) * NameBytes, NameBytes)));
            lock (_gate)
                _instr = _instr with { WpNext = wpNext, NavIdents = navs, NavIdent = navs[Math.Clamp(_instr.NavIndex - 1, 0, 3)] };
            return true;
        }

        // Each value is an 8-byte double, so count values need count*8 bytes after dataAt.
        if (buf.Length < dataAt + count * 8)
        {
            if (_instrShortSaid.Add(request))
                Say("warn", $"the sim sent fewer widget values than asked for (request {request}); those widgets show dashes");
            return true;
        }
        if (_camera >= 0 && !_inFlight) return true;
        var vals = new double[count];
        for (var i = 0; i < count; i++) vals[i] = F64(buf, dataAt + i * 8);
        // Wrapped as a local function so it can be passed as the Func that ApproachReceiver and
        // ApproachFrom take.
        double V(int i) => vals[i];

        SimInstruments next;
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // A control group marks its bit as seen, applies its values, and returns without
            // raising Instruments. Its values reach listeners with the next flight answer.
            if (group != null)
            {
                _instr = _instr with { ControlGroupsSeen = _instr.ControlGroupsSeen | group.Bit };
                _instr = group.Apply(_instr, V);
                // Bit 4's group feeds the burn tracker. The last argument is true only off the
                // ground with a vertical speed under 300 in magnitude.
                if (group.Bit == 4)
                {
                    _burn.Note(_instr.FuelLb, _instr.FuelFlowPph, _instr.SimRate, now, !_instr.OnGround && Math.Abs(_instr.Vs) < 300);
                    _instr = _instr with { BurnPph = _burn.Pph, CruisePph = _burn.CruisePph };
                }
                return true;
            }
            // Pitch and bank are negated, and the ball is scaled by 1/127 and clamped to -1..1.
            // Only the flight branch stamps At. The default branch can only be the outside group,
            // because unknown, names and control requests have already returned.
            next = request switch
            {
                InstrFlightRequest => _instr with
                {
                    Ias = F(V(0)), Gs = F(V(1)), Tas = F(V(2)), Mach = F(V(3)), Vs = F(V(4)), Alt = F(V(5)), Agl = F(V(6)),
                    Ground = F(V(7)), HdgMag = Deg(V(8)), HdgTrue = Deg(V(9)), Track = Deg(V(10)), Pitch = -F(V(11)),
                    Bank = -F(V(12)), TurnRate = F(V(13)), Ball = Math.Clamp(F(V(14)) / 127, -1.0, 1.0), G = F(V(15)),
                    OnGround = V(16) >= 0.5, At = now,
                },
                InstrBugsRequest => _instr with { SpeedBug = F(V(0)), VsBug = F(V(1)), AltBug = F(V(2)), HdgBug = Deg(V(3)), Qnh = F(V(4)) },
                InstrApproachRequest => ApproachFrom(_instr, ApproachReceiver(V), V),
                InstrRouteRequest => _instr with
                {
                    WpDist = F(V(0)), WpEte = F(V(1)), WpDtk = Deg(V(2)), GpsEte = F(V(3)), GpsPlan = V(4) >= 0.5,
                    Lat = F(V(5)), Lon = F(V(6)), WpBrg = Deg(V(7)),
                },
                InstrRadioRequest => _instr with { Com1 = F(V(0)), Com2 = F(V(1)), Nav1 = F(V(2)), Squawk = F(V(3)) },
                InstrWeatherRequest => _instr with { Oat = F(V(0)), SeaLevelHpa = F(V(1)), VisibilityM = F(V(2)), Precip = F(V(3)) },
                _ => _instr with { WindFrom = Deg(V(0)), WindKt = F(V(1)), LocalSec = F(V(2)), SimRate = F(V(3)) }, // the outside group.
            };
            _instr = next;
        }
        // Only the flight group raises the event, and it does so after the lock is released, with
        // the snapshot it just stored. The other groups only update _instr.
        if (request == InstrFlightRequest) Invoke("Instruments", () => Instruments?.Invoke(next));
        return true;
    }

    /// <summary>Needles and flags of nav receiver n, six values each.</summary>
    static SimInstruments ApproachFrom(SimInstruments was, int n, Func<int, double> value)
    {
        // Receiver n reads values n*6 to n*6+5; for n = 2 that is 12 to 17. The needles are scaled
        // by 1/127 and 1/119 and clamped. NavIdent comes from the names group, or "" before it has
        // arrived.
        var at = n * 6;
        double V(int i) => value(at + i);
        return was with
        {
            NavIndex = n + 1,
            NavIdent = was.NavIdents.Length > n ? was.NavIdents[n] : "",
            Cdi = Math.Clamp(F(V(0)) / 127, -1.0, 1.0),
            Gsi = Math.Clamp(F(V(1)) / 119, -1.0, 1.0),
            HasLoc = V(2) >= 0.5,
            HasGs = V(3) >= 0.5,
            HasDme = V(4) >= 0.5,
            Dme = F(V(5)),
        };
    }

    /// <summary>Degrees brought into 0–360, NaN when not finite.</summary>
    internal static double Deg(double d) => double.IsFinite(d) ? (d % 360 + 360) % 360 : double.NaN;

    /// <summary>The next layout request number, cycling through 64.</summary>
    public static uint NextLayoutRequest(uint now) => LayoutRequestFirst + (now - LayoutRequestFirst + 1) % 64;

    /// <summary>Ask for an airport's taxiways once; its runways are queued as well.</summary>
    public void WantAirportLayout(string icao)
    {
        // Null becomes "". After trimming and upper-casing, idents shorter than 3 or longer than 8
        // characters are ignored.
        icao = (icao ?? "").Trim().ToUpperInvariant();
        if (icao.Length < 3 || icao.Length > 8) return;
        lock (_gate)
        {
            // QueueRunways runs before the duplicate check, so it runs on every call.
            QueueRunways(icao);
            // Each airport is asked once per connection, because DefineLayout empties this set.
            if (_layoutAsked.Contains(icao)) return;
            _layoutAsked.Add(icao);
            _layoutWanted.Enqueue(icao);
        }
        try { _wake.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Define the airport facility fields on a brand-new connection and forget what was asked before.</summary>
    void DefineLayout(SimConnectLibrary lib, nint handle)
    {
        // Reset first so any early return or refused field leaves layouts off.
        _layoutOk = false;
        if (!lib.HasFacilityData)
        {
            Say("info", "this SimConnect has no facility data, so no taxiways from the sim");
            return;
        }
        // The order decides each piece's shape, and OnFacilityData tells the pieces apart by size
        // alone: airport three doubles (24 bytes), taxi point int and two floats (12), parking
        // seven fields (28), path five (20), name one string (32). Adding or moving a field
        // changes these sizes.
        string[] fields =
        {
            "OPEN AIRPORT", "LATITUDE", "LONGITUDE", "ALTITUDE",
            "OPEN TAXI_POINT", "TYPE", "BIAS_X", "BIAS_Z", "CLOSE TAXI_POINT",
            "OPEN TAXI_PARKING", "TYPE", "NAME", "NUMBER", "HEADING", "RADIUS", "BIAS_X", "BIAS_Z", "CLOSE TAXI_PARKING",
            "OPEN TAXI_PATH", "TYPE", "WIDTH", "START", "END", "NAME_INDEX", "CLOSE TAXI_PATH",
            "OPEN TAXI_NAME", "NAME", "CLOSE TAXI_NAME",
            "CLOSE AIRPORT",
        };
        var ok = true;
        // Once a field fails, && stops calling the sim for the rest.
        foreach (var f in fields)
            ok = ok && Check(lib.AddToFacilityDefinition(handle, LayoutDefine, f), "facility field " + f);
        _layoutOk = ok;
        // A half-built airport from the old connection is dropped, and the asked set is cleared so
        // every airport can be asked again.
        _layoutBuild = null;
        lock (_gate)
        {
            _layoutAsked.Clear();
            _layoutWanted.Clear();
        }
    }

    /// <summary>Ask for the next wanted airport once the one in flight is done or has taken too long.</summary>
    void SendLayoutRequest()
    {
        // Needs a connection and an accepted field definition.
        if (_handle == 0 || !_layoutOk) return;
        var build = _layoutBuild;
        if (build != null)
        {
            // Only one airport is in flight at a time. A later one waits until it ends or 15
            // seconds pass.
            if (DateTime.UtcNow - _layoutSentAt < TimeSpan.FromSeconds(15)) return;
            Say("info", $"the sim did not finish sending {build.Icao}'s taxiways; moving on");
            _layoutBuild = null;
        }
        string icao;
        lock (_gate)
        {
            if (!_layoutWanted.TryDequeue(out icao!)) return;
        }
        _layoutBuild = new LayoutBuild { Icao = icao };
        _layoutSentAt = DateTime.UtcNow;
        // A fresh number per airport means late pieces of an abandoned airport fail the request
        // check in OnFacilityData and are ignored.
        _layoutRequest = NextLayoutRequest(_layoutRequest);
        if (Check(_lib!.RequestFacilityData(_handle, LayoutDefine, _layoutRequest, icao, ""), "airport layout request"))
            Say("info", $"asked the sim for {icao}'s taxiways");
    }

    /// <summary>One piece of the airport in flight, told apart by its size.</summary>
    void OnFacilityData(ReadOnlySpan<byte> buf)
    {
        // Card-probe and facts answers share this message, so their handlers are tried first.
        if (OnCardProbeData(buf) || OnFactsData(buf)) return;
        // Pieces with another request number or no airport in flight are ignored.
        if (buf.Length < FacilityDataHeaderBytes || U32(buf, 12) != _layoutRequest || _layoutBuild is not { } b) return;
        var size = buf.Length - FacilityDataHeaderBytes;
        var d = buf[FacilityDataHeaderBytes..];
        switch (size)
        {
            // Airport latitude and longitude. The third double, altitude, is not read.
            case 24:
                b.Lat = F64(d, 0);
                b.Lon = F64(d, 8);
                return;
            case 12:
                // A taxi point: type, then the x and z offsets from the airport in metres.
                b.Points.Add((I32(d, 0), F32(d, 4), F32(d, 8)));
                return;
            case 28:
                // Parking, in field order: type, name, number, heading, radius, x offset, z
                // offset.
                b.Parking.Add((I32(d, 0), I32(d, 4), I32(d, 8), F32(d, 12), F32(d, 16), F32(d, 20), F32(d, 24)));
                return;
            case 20:
                // A path: type, width, start index, end index, name index.
                b.Paths.Add((I32(d, 0), F32(d, 4), I32(d, 8), I32(d, 12), I32(d, 16)));
                return;
            case 32:
                b.Names.Add(Cstr(d.Slice(0, NameBytes)).Trim());
                return;
            default:
                // Unknown sizes are all counted but warned about once per airport.
                if (b.Unknown++ == 0)
                    Say("warn", $"airport layout: an answer of {size} bytes that ZENSAVIO does not know (type {U32(buf, 24)}); it is skipped");
                return;
        }
    }

    /// <summary>The airport in flight is complete: turn its points into taxi stretches and parking spots and publish them.</summary>
    void OnFacilityDataEnd(ReadOnlySpan<byte> buf)
    {
        if (OnFactsEnd(buf)) return;
        // 16 bytes are enough to reach the request id at byte 12.
        if (buf.Length < 16 || U32(buf, 12) != _layoutRequest || _layoutBuild is not { } b) return;
        // The slot is freed and the loop woken so the next wanted airport can be asked at once
        // instead of after the timeout.
        _layoutBuild = null;
        try { _wake.Set(); } catch (ObjectDisposedException) { }
        // Without an origin or any points nothing is published, and no event is raised.
        if (!double.IsFinite(b.Lat) || !double.IsFinite(b.Lon) || b.Points.Count == 0)
        {
            Say("info", $"the sim sent no taxiways for {b.Icao}");
            return;
        }
        const double MetersPerDegree = 111320;
        // Flat-earth conversion: z is metres north and x metres east, with east shrunk by the
        // cosine of the latitude. At 60° k is 0.5, so x = 100 adds about 0.0018° of longitude and
        // z = 100 adds about 0.0009° of latitude.
        var k = Math.Cos(b.Lat * Math.PI / 180);
        (double Lat, double Lon) At(double x, double z) => (b.Lat + z / MetersPerDegree, b.Lon + x / (MetersPerDegree * k));

        var paths = new List<TaxiPath>();
        foreach (var (type, width, start, end, nameIndex) in b.Paths)
        {
            // Types 2 and 5 to 8 are skipped, and start must index a taxi point. For type 3, end
            // indexes a parking spot instead of a point.
            if (type is 2 or (>= 5 and <= 8) || start < 0 || start >= b.Points.Count) continue;
            var from = At(b.Points[start].Item2, b.Points[start].Item3);
            (double Lat, double Lon) to;
            if (type == 3)
            {
                if (end < 0 || end >= b.Parking.Count) continue;
                to = At(b.Parking[end].Item6, b.Parking[end].Item7);
            }
            else
            {
                if (end < 0 || end >= b.Points.Count) continue;
                to = At(b.Points[end].Item2, b.Points[end].Item3);
            }
            // An out-of-range name index gives an unnamed stretch.
            var name = nameIndex >= 0 && nameIndex < b.Names.Count ? b.Names[nameIndex] : "";
            // Positions are rounded to 7 decimals. A width that is not finite becomes 20.
            paths.Add(new TaxiPath(Math.Round(from.Lat, 7), Math.Round(from.Lon, 7), Math.Round(to.Lat, 7), Math.Round(to.Lon, 7),
                double.IsFinite(width) ? Math.Round(width, 1) : 20, name, type));
        }
        var parking = b.Parking.Select(p =>
        {
            var (lat, lon) = At(p.Item6, p.Item7);
            // The constructor takes heading, radius, number, type, name, which is not the tuple's
            // order.
            return new TaxiParking(Math.Round(lat, 7), Math.Round(lon, 7), p.Item4, p.Item5, p.Item3, p.Item1, p.Item2);
        }).ToList();
        // For the log, parking spots are grouped by their name code, most common first, with at
        // most eight codes and one sample label each.
        var parkingNames = string.Join(", ", parking.GroupBy(q => q.Name).OrderByDescending(g => g.Count()).Take(8)
            .Select(g => $"code {g.Key} x{g.Count()} (e.g. {g.First().Label})"));
        Say("info", $"{b.Icao}'s taxiways from the sim: {paths.Count} stretches, {b.Names.Count(nm => nm.Length > 0)} names, {parking.Count} parking spots"
            + (parkingNames.Length > 0 ? "; parking names " + parkingNames : "")
            + (b.Unknown > 0 ? $", {b.Unknown} answers skipped" : ""));
        var layout = new AirportLayout(b.Icao, b.Lat, b.Lon, paths, parking, DateTime.UtcNow);
        Invoke("AirportLayout", () => AirportLayout?.Invoke(layout));
    }

    static int I32(ReadOnlySpan<byte> b, int at) => BitConverter.ToInt32(b.Slice(at, 4));

    static double F32(ReadOnlySpan<byte> b, int at) => BitConverter.ToSingle(b.Slice(at, 4));

    public bool PanelOpen => _panelOpen;

    /// <summary>Send a text message to the sim panel; false when it cannot go.</summary>
    public bool WritePanel(string message)
    {
        // Needs a live connection and a send library that can set data.
        if (!_connected || !(_sendLib?.HasSetData ?? false)) return false;
        var bytes = Encoding.UTF8.GetBytes(message ?? "");
        // The limit is in UTF-8 bytes, not characters, so a two-byte letter counts twice.
        if (bytes.Length > MailboxBytes)
        {
            Say("warn", $"the panel message was {bytes.Length} bytes, over {MailboxBytes}; not sent");
            return false;
        }
        if (Outside("panel message")) return false;
        // Only queued here. DoMailboxWrite does the write and sets the sequence slot.
        Queue(new MailboxWriteCmd(PackMailbox(bytes)));
        return true;
    }

    /// <summary>Pack bytes six to a slot after the sequence and length slots.</summary>
    public static double[] PackMailbox(byte[] bytes)
    {
        // Slot 0 is the sequence, filled at write time, slot 1 the length, and slots 2 on the
        // data. Byte i+j lands in bits 8j, first byte lowest, so bytes {1, 2} give 2<<8|1 = 513.
        // Six bytes stay under 2^48, which a double holds exactly.
        var slots = new double[258];
        slots[1] = bytes.Length;
        // Bytes past MailboxBytes are not packed, though slot 1 still holds the full length.
        for (var i = 0; i < bytes.Length && i < MailboxBytes; i += 6)
        {
            long v = 0;
            for (var j = 5; j >= 0; j--)
                v = v << 8 | (i + j < bytes.Length ? bytes[i + j] : 0L);
            slots[2 + i / 6] = v;
        }
        return slots;
    }

    /// <summary>Unpack bytes six to a slot.</summary>
    public static byte[] UnpackMailbox(IReadOnlyList<double> slots, int length)
    {
        // A negative length gives an empty array. slots[0] is read as the first data slot, so
        // callers pass data slots without PackMailbox's two leading slots.
        var bytes = new byte[Math.Max(0, length)];
        for (var i = 0; i < bytes.Length; i++)
        {
            var v = (long)slots[i / 6];
            // Reverses the packing: for 513, byte 0 is 1 and byte 1 is 513 >> 8 = 2.
            bytes[i] = (byte)(v >> 8 * (i % 6) & 0xFF);
        }
        return bytes;
    }

    /// <summary>Write one packed message into the panel's variables, defining them on first use.</summary>
    void DoMailboxWrite(MailboxWriteCmd m)
    {
        var lib = _lib!;
        // Definition 7300 is built once per connection (WatchPanel resets the flag) in the order
        // SEQ, LEN, then the data slots, matching the packed array. If any variable is refused,
        // the message is not sent.
        if (!_mailboxDefined)
        {
            if (!Check(lib.AddToDataDefinition(_handle, 7300, "L:ZENSAVIO_SEQ", "number", DatumType.Float64, 0, Unused), "panel message SEQ")
                || !Check(lib.AddToDataDefinition(_handle, 7300, "L:ZENSAVIO_LEN", "number", DatumType.Float64, 0, Unused), "panel message LEN"))
                return;
            for (var i = 0; i < MailboxSlots; i++)
                if (!Check(lib.AddToDataDefinition(_handle, 7300, "L:ZENSAVIO_D" + i, "number", DatumType.Float64, 0, Unused), "panel message D" + i))
                    return;
            _mailboxDefined = true;
        }
        // Changes on every write and stays within 1 to 1e9, wrapping to 1 rather than 0.
        _mailboxSeq = _mailboxSeq >= 1e9 ? 1 : _mailboxSeq + 1;
        m.Values[0] = _mailboxSeq;
        // Sequence, length and data go in one call, so the panel sees them together.
        Check(lib.SetDataOnObject(_handle, 7300, 0, m.Values), m.What);
    }

    /// <summary>Watch the panel's command and open variables whenever they change.</summary>
    void WatchPanel(SimConnectLibrary lib, nint handle)
    {
        // On a new connection the mailbox must be defined again, and NaN makes the first command
        // seen compare as new.
        _mailboxDefined = false;
        _lastCmd = double.NaN;
        // The && chain stops at the first refused variable, and the watch request goes out only
        // when all four were accepted. It is sent every sim frame with flag 1 as passed.
        _mailboxWatchOk = Check(lib.AddToDataDefinition(handle, MailboxWatchDefine, "L:ZENSAVIO_CMD", "number", DatumType.Float64, 0, Unused), "panel CMD")
            && Check(lib.AddToDataDefinition(handle, MailboxWatchDefine, "L:ZENSAVIO_CMD_ID", "number", DatumType.Float64, 0, Unused), "panel CMD_ID")
            && Check(lib.AddToDataDefinition(handle, MailboxWatchDefine, "L:ZENSAVIO_CMD_ARG", "number", DatumType.Float64, 0, Unused), "panel CMD_ARG")
            && Check(lib.AddToDataDefinition(handle, MailboxWatchDefine, "L:ZENSAVIO_OPEN", "number", DatumType.Float64, 0, Unused), "panel OPEN")
            && Check(lib.RequestDataOnSimObject(handle, MailboxWatchRequest, MailboxWatchDefine, 0, Period.Sim_Frame, 1), "panel watch");
    }
}
