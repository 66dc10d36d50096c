/*
 * Turns the sim's raw replies into typed events, and keeps the flight state that decides which
 * later replies still count. OnSimObjectData reads the request id at byte 12 and the payload from
 * byte 40, then hands each reply to one handler. OnCamera, OnAvatar, the nowhere check and the
 * touchdown watcher update _camera, _inFlight, _nowhere and _onFoot, and those fields gate the
 * approach, ILS, ground and position replies that follow. Frame and moment events are wanted from
 * any thread through WantFrames, and the sim thread applies that wish in SyncFrames. An airport
 * ILS scan runs as WantAirportIls, SendIlsRequest, OnIlsData, then OnIlsDataEnd. Every subscriber
 * exception is caught and logged.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZensaVio.Sim;

public sealed partial class SimService : IDisposable
{
    /// <summary>
    /// Order matters: the read-once, panel and instrument handlers get the first look and claim a
    /// reply by returning true. Each later branch checks the request id and a minimum length before
    /// reading, because U32 and F64 slice the span and would throw past its end.
    /// </summary>
    private void OnSimObjectData(ReadOnlySpan<byte> buf)
    {
        if (OnReadOnce(buf, 40))
        {
            return;
        }

        if (OnPanelData(buf, 40))
        {
            return;
        }

        if (OnInstruments(buf, 40))
        {
            return;
        }

        // Request 8 carries the camera state as one double.
        if (buf.Length >= 48 && U32(buf, 12) == 8u)
        {
            OnCamera(F64(buf, 40));
            return;
        }

        if (buf.Length >= 48 && U32(buf, 12) == AvatarRequest)
        {
            OnAvatar(F64(buf, 40) >= 0.5);
            return;
        }
        // Both request ids carry the on-ground flag as a double, read as true at 0.5 or more.
        if (buf.Length >= 48 && U32(buf, 12) is 3u or GroundAskRequest)
        {
            OnGround(F64(buf, 40) >= 0.5);
            return;
        }

        // The touchdown record needs 48 payload bytes (88 − 40) for OnTouchdown's fixed reads up
        // to dataAt + 40; its later fields are read only when present.
        if (buf.Length >= 88 && U32(buf, 12) == 4u)
        {
            OnTouchdown(buf, 40);
            return;
        }
        // Once a camera state is known and the aircraft is not in a flight view, flight and
        // approach replies are dropped, so menus don't feed the monitors.
        if (_camera >= 0 && !_inFlight && U32(buf, 12) is 5u or ApproachRequest)
        {
            return;
        }
        if (buf.Length >= 72 && U32(buf, 12) == TouchCondRequest)
        {
            OnTouchConditions(buf, 40);
            return;
        }
        if (_camera >= 0 && !_inFlight && U32(buf, 12) == IlsRequest)
        {
            return;
        }
        // 168 bytes give (168 − 40) / 8 = 16 doubles, the least IlsFrom accepts; integer division
        // leaves out any trailing part of a double.
        if (buf.Length >= 168 && U32(buf, 12) == IlsRequest)
        {
            int n = (buf.Length - 40) / 8;
            var v = new double[n];
            for (int i = 0; i < n; i++)
            {
                v[i] = F64(buf, 40 + (i * 8));
            }
            SimApproachIls? x = IlsFrom(v);
            if (x is { } ils)
            {
                Invoke(nameof(ApproachIls), () => ApproachIls?.Invoke(ils));
            }
            return;
        }
        if (buf.Length >= 80 && U32(buf, 12) == ApproachRequest)
        {
            // The last flag exists only in 88-byte replies and is true when its value is below
            // 0.5; shorter replies give false.
            var app = new SimApproach(
                F64(buf, 40),
                F64(buf, 48) >= 0.5,
                F64(buf, 56),
                Math.Abs(F64(buf, 64)),
                F64(buf, 72),
                buf.Length >= 88 && F64(buf, 80) < 0.5);
            Invoke(nameof(Approach), () => Approach?.Invoke(app));
            return;
        }
        if (buf.Length >= 88 && U32(buf, 12) == 5u)
        {
            var f = new SimFlight(
                F64(buf, 40),
                F64(buf, 48),
                F64(buf, 56),
                F64(buf, 64),
                F64(buf, 72),
                F64(buf, 80) >= 0.5,
                // Older feeds carry no flaps. Unknown is its own answer, not a default.
                buf.Length >= 96 ? F64(buf, 88) : double.NaN);
            // Keeps the latest airborne descent of at least LastDescentMinFpm (stored as a
            // positive rate) with its tick, for RateOrLastDescent when the touchdown reports zero.
            if (!f.OnGround && double.IsFinite(f.VsFpm) && f.VsFpm <= -LastDescentMinFpm)
            {
                _lastDescentFpm = Math.Abs(f.VsFpm);
                _lastDescentTick = Environment.TickCount64;
            }
            Invoke(nameof(Flight), () => Flight?.Invoke(f));
            return;
        }
        // A speed that is not finite, or is zero or negative, is stored as null and logged as
        // "none".
        if (buf.Length >= 56 && U32(buf, 12) == SpeedsRequest)
        {
            double vc = F64(buf, 40), mo = F64(buf, 48);
            DesignSpeeds = (double.IsFinite(vc) && vc > 0 ? vc : null,
                            double.IsFinite(mo) && mo > 0 ? mo : null);
            Say("info", "Aircraft speeds: design cruise " + (DesignSpeeds.Item1 is { } cruise ? $"{cruise:0} kt" : "none")
                        + ", maximum " + (DesignSpeeds.Item2 is { } max ? $"{max:0} kt" : "none"));
            return;
        }
        // The aircraft's kind and mass.
        if (buf.Length >= 128 && U32(buf, 12) == 7u)
        {
            // Two NameBytes-wide text fields at 40 and 96, three doubles at 72, 80 and 88 between
            // them, and an optional skids flag at 128.
            string title = Cstr(buf.Slice(40, NameBytes)).Trim();
            string atc = Cstr(buf.Slice(96, NameBytes)).Trim();
            bool skids = buf.Length >= 136 && F64(buf, 128) >= 0.5;
            _kindRaw = (title, F64(buf, 72), F64(buf, 80), F64(buf, 88), atc, skids);
            PublishKind();
            return;
        }
        // Request 6 carries a 256-byte title; the ATC name follows only in replies of 328 bytes or
        // more.
        if (buf.Length >= 296 && U32(buf, 12) == 6u)
        {
            string title = Cstr(buf.Slice(40, 256)).Trim();
            string atc = buf.Length >= 328 ? Cstr(buf.Slice(296, NameBytes)).Trim() : "";
            Say("info", "Aircraft: " + title + (atc.Length > 0 ? " (" + atc + ")" : ""));
            Invoke(nameof(Aircraft), () => Aircraft?.Invoke(title, atc));
            // A new title republishes the kind, but only once request 7's data has arrived to pair
            // it with.
            if (title != _kindTitle)
            {
                _kindTitle = title;
                if (_kindRaw is not null)
                {
                    PublishKind();
                }
            }
            return;
        }
        // Whatever reaches this point is a candidate position reply.
        if (buf.Length < 80)
        {
            return;
        }
        // Only the position request's own reply is a position.
        if (U32(buf, 12) != 1u || U32(buf, 20) != 1u)
        {
            return;
        }
        // The last two fields are optional, and become NaN in shorter replies.
        var p = new SimPosition(
            F64(buf, 40),
            F64(buf, 48),
            F64(buf, 56),
            F64(buf, 64),
            F64(buf, 72),
            buf.Length >= 88 ? F64(buf, 80) : double.NaN,
            buf.Length >= 96 ? F64(buf, 88) : double.NaN);
        // A nowhere position: the showroom or a loading screen. It is told once.
        bool nowhere = SimService.Nowhere(p.Lat, p.Lon);
        // Only a change of the nowhere state is logged and acted on, so a run of 0,0 positions
        // gives one message.
        if (nowhere != _nowhere)
        {
            _nowhere = nowhere;
            Say("info", nowhere
                ? "the aircraft is at 0,0 (the sim's showroom or a loading screen): not a flight"
                : "the aircraft is somewhere again");
            // With a known camera state, being in flight needs both an aircraft view and a real
            // position; losing either resets the touchdown watcher first.
            if (_camera >= 0)
            {
                bool now = AircraftView(_camera) && !nowhere;
                if (!now)
                {
                    _touch.LeftAircraft();
                }

                SetInFlight(now);
            }
        }
        if (nowhere)
        {
            return;
        }

        // Not a flight yet: don't fill the monitors with the menus.
        if (_camera >= 0 && !_inFlight)
        {
            return;
        }

        // _last is written under _gate.
        lock (_gate)
        {
            _last = p;
        }

        Raise(Position, p);
    }

    /// <summary>
    /// Only a change raises OnFootChanged, so repeated readings of the same state stay silent.
    /// </summary>
    private void OnAvatar(bool onFoot)
    {
        if (_onFoot == onFoot)
        {
            return;
        }

        _onFoot = onFoot;
        Say("info", onFoot ? "on foot: the walk-around" : "back in the seat");
        Invoke(nameof(OnFootChanged), () => OnFootChanged?.Invoke(onFoot));
    }
    /// <summary>
    /// The camera value is rounded to a whole state, e.g. 2.4 gives 2. Elsewhere a replies gate
    /// acts only when _camera &gt;= 0, so until a state arrives those gates stay open.
    /// </summary>
    private void OnCamera(double value)
    {
        // Not finite: no camera state. Unknown is its own answer.
        if (!double.IsFinite(value))
        {
            return;
        }

        int state = (int)Math.Round(value);
        int before = _camera;
        _camera = state;
        // A change between two aircraft states is a switch between views of the one
        // aircraft.
        if (before >= 0 && before != state && AircraftView(before) && AircraftView(state))
        {
            RaiseMoment("view");
        }
        Say("info", $"camera state {state}");
        bool now = AircraftView(state) && !_nowhere;
        // Leaving the aircraft view mid-landing must not leave the next view's first
        // transition looking like a second touchdown.
        if (!now)
        {
            _touch.LeftAircraft();
        }
        SetInFlight(now);
    }
    /// <summary>
    /// _touch.Ground reports three things: whether the ground state changed, an onset that may
    /// prompt a fresh aircraft query, and a touchdown. Only a touchdown sends the one-shot requests
    /// for the touchdown record (request 4) and, when they are available, its conditions.
    /// </summary>
    private void OnGround(bool onGround)
    {
        if (_camera >= 0 && !_inFlight)
        {
            return;
        }
        (bool changed, bool onset, bool touched) = _touch.Ground(onGround, Environment.TickCount64);
        if (changed)
        {
            Invoke(nameof(GroundChanged), () => GroundChanged?.Invoke(onGround));
        }

        if (onset && TouchdownWatch.AskAircraftAgain(_aircraftAskedMs, Environment.TickCount64))
        {
            AskAircraft();
        }
        if (!touched)
        {
            return;
        }

        Check(_lib.RequestDataOnSimObject(_handle, 4u, 3u, 0, SimConnectLibrary.PeriodOnce, 0), "touchdown request");
        if (_touchCondOk)
        {
            Check(_lib.RequestDataOnSimObject(_handle, TouchCondRequest, TouchCondDefine, 0, SimConnectLibrary.PeriodOnce, 0), "touchdown conditions request");
        }
    }
    /// <summary>
    /// Holds on to the last descent only when the reported rate rounds to zero and the aircraft was
    /// still flying. Example: fpm 0.4, kias at or above RealAirspeedKt, a last descent of 450 fpm
    /// (at least LastDescentMinFpm) taken 3 s ago returns (450, true); the same descent 9 s ago
    /// returns (0.4, false). A NaN fpm is never held and is returned as it came.
    /// </summary>
    public static (double Fpm, bool HeldDescent) RateOrLastDescent(
        double fpm, double kias, double lastDescentFpm, double lastDescentAgeS)
    {
        if (!(double.IsFinite(fpm) && Math.Round(fpm) == 0)
            || !(kias >= RealAirspeedKt && lastDescentFpm >= LastDescentMinFpm
                 && lastDescentAgeS >= 0 && lastDescentAgeS <= 8))
        {
            return (fpm, false);
        }

        return (lastDescentFpm, true);
    }
    /// <summary>
    /// Payload layout: vertical speed per second at +0, G at +8, airspeed at +16, two values at +24
    /// and +32, a rate in fpm at +40, then optional pitch, surface and water-capability fields.
    /// </summary>
    private void OnTouchdown(ReadOnlySpan<byte> buf, int dataAt)
    {
        double tdVs = Math.Abs(F64(buf, dataAt)) * 60.0;      // per-second: ×60 → fpm
        double tdAct = Math.Abs(F64(buf, dataAt + 40));       // already fpm
        // The per-second value is preferred: 2.5 gives 150 fpm. When it is zero or not finite, the
        // fpm value at +40 is used instead.
        double fpm = double.IsFinite(tdVs) && tdVs > 0 ? tdVs : tdAct;
        if (!double.IsFinite(fpm))
        {
            return;                            // no rate at all
        }

        // A touchdown reported at zero while the aircraft was still descending the
        // instant before: use the descent rate seen going in, if it's fresh.
        double nowMs = Environment.TickCount64;
        (double heldFpm, bool heldDescent) = RateOrLastDescent(
            fpm, Math.Abs(F64(buf, dataAt + 16)), _lastDescentFpm, (nowMs - _lastDescentTick) / 1000.0);
        if (heldDescent)
        {
            Say("info", $"the sim's touchdown value and vertical speed read 0 at {Math.Abs(F64(buf, dataAt + 16)):0} kt; using the last descent before touchdown, {heldFpm:0} fpm");
            fpm = heldFpm;
        }
        // The airspeed test is written negated so that a NaN airspeed also counts as no airspeed.
        if (Math.Round(fpm) == 0 && !(Math.Abs(F64(buf, dataAt + 16)) >= 1.0))
        {
            // A rate of zero at no airspeed isn't a landing; it's the menus, or a loading
            // screen while the aircraft sits in the world.
            Say("info", "a touchdown with no descent and no airspeed was not a landing (the menus or a loading screen)");
            return;
        }
        var landing = new SimLanding(
            Math.Round(fpm),
            Math.Round(F64(buf, dataAt + 8), 2),
            Math.Round(F64(buf, dataAt + 16)),
            F64(buf, dataAt + 24),
            F64(buf, dataAt + 32),
            DateTime.UtcNow)
        {
            // The sim's pitch is negated here.
            PitchDeg = buf.Length >= dataAt + 56 && double.IsFinite(F64(buf, dataAt + 48))
                ? Math.Round(-F64(buf, dataAt + 48), 1) : double.NaN,
            AirborneS = Math.Round(_touch.LastAirborneMs / 1000.0),
        };
        // Unknown surface is its own answer.
        landing = landing with { Surface = buf.Length >= dataAt + 64 && double.IsFinite(F64(buf, dataAt + 56))
                               && F64(buf, dataAt + 56) is >= 0 and < 1000
            ? (int)Math.Round(F64(buf, dataAt + 56)) : -1 };
        // The water flag is true when the aircraft kind already says so, or when the optional
        // field at +64 is 0.5 or more.
        landing = landing with { CanLandOnWater = _waterKind
                               || buf.Length >= dataAt + 72 && F64(buf, dataAt + 64) >= 0.5 };
        Say("info", $"Landed at {landing.Fpm:0} fpm, {landing.G:0.00} G, {landing.Kias:0} kt, surface {(landing.Surface < 0 ? "not sent" : landing.Surface.ToString())}{(landing.CanLandOnWater ? ", can land on water" : "")}");
        Raise(Landed, landing);
    }

    /// <summary>
    /// Expects four 4-double blocks (a flag, a second flag, then two raw deflections) and,
    /// optionally, four more values at 16 to 19. The first block whose flag reads 0.5 or more wins,
    /// and its 1-based index is returned; NaN flags fail that test.
    /// </summary>
    public static SimApproachIls? IlsFrom(IReadOnlyList<double> v)
    {
        if (v.Count < 16)
        {
            return null;
        }

        for (int i = 0; i < 4; i++)
        {
            int b = i * 4;
            if (!(v[b] >= 0.5))
            {
                continue;
            }

            // Scaled to ±2: raw 63.5 / 127 = 0.5, times 2 gives 1.0; raw 300 clamps to 1, giving
            // 2.0. A NaN raw value stays NaN.
            double cdi = double.IsFinite(v[b + 2]) ? Math.Clamp(v[b + 2] / 127.0, -1, 1) * 2.0 : double.NaN;
            double loc = double.IsFinite(v[b + 3]) ? Math.Clamp(v[b + 3] / 119.0, -1, 1) * 2.0 : double.NaN;
            // The absolute value is kept only between 1.5 and 8.0; anything else, or an absent
            // value, becomes NaN.
            double bear = v.Count >= 20 && double.IsFinite(v[16 + i])
                ? Math.Abs(v[16 + i])
                : double.NaN;
            return new SimApproachIls(
                true, v[b + 1] >= 0.5,
                Math.Round(cdi, 2), Math.Round(loc, 2),
                bear is >= 1.5 and <= 8.0 ? Math.Round(bear, 2) : double.NaN,
                i + 1);
        }

        return null;
    }
    /// <summary>
    /// The first double is used as the year (1900 to 2200), the second as the day of the year
    /// (floored, 1 to 366) and the third as seconds into the day. A time is built only when all
    /// three are finite and in range; day 1 adds no days.
    /// </summary>
    private void OnTouchConditions(ReadOnlySpan<byte> buf, int dataAt)
    {
        double zHours = F64(buf, dataAt), zDoy = F64(buf, dataAt + 8), zSod = F64(buf, dataAt + 16);
        double visibility = F64(buf, dataAt + 24);
        DateTime? simTime = null;
        if (double.IsFinite(zHours) && double.IsFinite(zDoy) && double.IsFinite(zSod)
            && zHours is >= 1900 and <= 2200 && zDoy is >= 1 and <= 366 && zSod is >= 0 and < 86401)
        {
            simTime = new DateTime((int)zHours, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddDays(Math.Floor(zDoy) - 1).AddSeconds(zSod);
        }

        // Surface is kept only in the range 0 to 3, otherwise it is -1 ("not sent"). A visibility
        // that is negative or not finite becomes NaN.
        int surface = buf.Length >= dataAt + 40 && F64(buf, dataAt + 32) is >= 0 and <= 3
            ? (int)Math.Round(F64(buf, dataAt + 32)) : -1;
        var cond = new SimLandingConditions(
            surface,
            double.IsFinite(visibility) && visibility >= 0 ? Math.Round(visibility) : double.NaN,
            simTime);
        Say("info", $"touchdown conditions: surface {(surface < 0 ? "not sent" : surface.ToString())}, visibility {(double.IsFinite(cond.VisibilityM) ? $"{cond.VisibilityM:0} m" : "not sent")}, sim time {(simTime is { } st ? st.ToString("yyyy-MM-dd HH:mm") + "Z" : "not sent")}");
        Invoke(nameof(LandingConditions), () => LandingConditions?.Invoke(cond));
    }
    /// <summary>
    /// Header of 28 bytes, then records of identLen + 3 + 24 bytes each; with identLen 6 a record
    /// is 33 bytes. The declared count is capped at the whole records the buffer holds, so a short
    /// reply can't be read past its end.
    /// </summary>
    private void OnAirportList(ReadOnlySpan<byte> buf, int identLen)
    {
        if (buf.Length < 28)
        {
            return;
        }

        if (U32(buf, 12) != 2u)
        {
            return;
        }

        int arrayCount = (int)U32(buf, 16);
        uint entryNumber = U32(buf, 20);
        uint outOf = U32(buf, 24);
        int recordLen = identLen + 3 + 24;
        int n = (buf.Length - 28) / recordLen;
        if (arrayCount > n)
        {
            arrayCount = n;
        }

        List<SimAirport>? found = null;
        List<SimAirport>? harvested = null;
        lock (_gate)
        {
            // When no names are waiting and no learning pass is running, the reply is ignored.
            if (_pending.Count == 0 && !_learning)
            {
                return;
            }

            for (int i = 0; i < arrayCount; i++)
            {
                int rec = 28 + (i * recordLen);
                // An ident is trimmed and upper-cased before matching; after it come 3 bytes, then
                // latitude and longitude doubles.
                string icao = Cstr(buf.Slice(rec, identLen)).Trim().ToUpperInvariant();
                if (icao.Length == 0)
                {
                    continue;                                       // an unfilled entry
                }

                int after = rec + identLen + 3;
                if (_learning)
                {
                    _learnt.Add(new SimAirport(icao, F64(buf, after), F64(buf, after + 8)));
                }

                // Remove clears a pending name on its first match, so a duplicate later in the
                // list resolves nothing again.
                if (_pending.Remove(icao))
                {
                    (found ??= new List<SimAirport>()).Add(
                        new SimAirport(icao, F64(buf, after), F64(buf, after + 8)));
                }
            }

            // The learning list grows over the pages of the reply and is handed over on the last
            // page (entryNumber + 1 >= outOf); it is swapped for a fresh list under the lock.
            if (_learning && entryNumber + 1 >= outOf)
            {
                harvested = _learnt;
                _learnt = new List<SimAirport>();
                _learning = false;
            }
        }

        // Events fire after the lock is released, so subscribers run without holding _gate.
        if (found is not null)
        {
            Say("info", $"Resolved {found.Count} airport(s) from the sim's database");
            Raise(AirportsResolved, found);
        }

        if (harvested is not null)
        {
            Say("info", $"Received {harvested.Count} airports from {_simVersion}'s database");
            try
            {
                AirportListLearned?.Invoke(_simVersion, harvested);
            }
            catch (Exception ex)
            {
                Say("warn", "An AirportListLearned subscriber threw: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Both readers are little-endian and throw when the slice runs past the span, which is why
    /// callers check lengths first.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> buf, int at) => BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(at, 4));

    private static double F64(ReadOnlySpan<byte> buf, int at) => BinaryPrimitives.ReadDoubleLittleEndian(buf.Slice(at, 8));

    /// <summary>
    /// Text runs up to the first NUL byte, or fills the whole field when there is none.
    /// </summary>
    private static string Cstr(ReadOnlySpan<byte> field)
    {
        int nul = field.IndexOf((byte)0);
        return Encoding.ASCII.GetString(nul < 0 ? field : field[..nul]);
    }

    private void Say(string level, string text) => Raise(Log, level, text);

    /// <summary>
    /// Each Raise overload calls its handler and turns a subscriber exception into a warning, so
    /// one bad listener can't break reply handling.
    /// </summary>
    private void Raise(Action<SimPosition>? handler, SimPosition arg)
    {
        try
        {
            handler?.Invoke(arg);
        }
        catch (Exception ex)
        {
            Say("warn", "A Position subscriber threw: " + ex.Message);
        }
    }

    private void Raise(Action<SimLanding>? handler, SimLanding arg)
    {
        try
        {
            handler?.Invoke(arg);
        }
        catch (Exception ex)
        {
            Say("warn", "A Landed subscriber threw: " + ex.Message);
        }
    }

    private void Raise(Action<bool, string>? handler, bool a, string b)
    {
        try
        {
            handler?.Invoke(a, b);
        }
        catch (Exception ex)
        {
            Say("warn", "A Connection subscriber threw: " + ex.Message);
        }
    }

    private void Raise(Action<IReadOnlyList<SimAirport>>? handler, IReadOnlyList<SimAirport> arg)
    {
        try
        {
            handler?.Invoke(arg);
        }
        catch (Exception ex)
        {
            Say("warn", "An AirportsResolved subscriber threw: " + ex.Message);
        }
    }

    private void Invoke(string name, Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception ex)
        {
            Say("warn", $"A {name} subscriber threw: " + ex.Message);
        }
    }

    /// <summary>
    /// The log handler reports its own failures through Trace rather than Say, because Say goes
    /// through this method and would loop.
    /// </summary>
    private static void Raise(Action<string, string>? handler, string a, string b)
    {
        try
        {
            handler?.Invoke(a, b);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("sim: something listening to the sim link failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Send timestamp of the latest SimConnect command.</summary>
    public long LastCommandAt => Interlocked.Read(ref _lastCommandAt);
    /// <summary>
    /// Interlocked keeps this 64-bit tick whole for readers on other threads.
    /// </summary>
    private void CommandSent() => Interlocked.Exchange(ref _lastCommandAt, Environment.TickCount64);

    /// <summary>One event frame: two floats read from the frame event.</summary>
    public event Action<float, float>? Frame;

    /// <summary>A turning point the sim reports as it happens, such as "view" for a switch
    /// between aircraft views. Fires only while frames are wanted.</summary>
    public event Action<string>? Moment;
    /// <summary>
    /// The handler is copied to a local so an unsubscribe between the null check and the call can't
    /// null it.
    /// </summary>
    private void RaiseMoment(string kind)
    {
        if (!_framesWanted)
        {
            return;                              // the events aren't watched, nothing heard them
        }

        var raise = Moment;
        if (raise is null)
        {
            return;
        }

        try
        {
            raise(kind);
        }
        catch (Exception ex)
        {
            Say("warn", "moments: a listener failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Toggle the Frame event.</summary>
    public void WantFrames(bool on)
    {
        if (_framesWanted == on)
        {
            return;
        }

        _framesWanted = on;

        // A disposed wait handle refuses the wake.
        try
        {
            _wake.Set();
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Sim-thread: bring the subscription in line with the wanted state.</summary>
    private void SyncFrames()
    {
        var lib = _lib;
        if (lib is null || _handle == 0 || _framesWanted == _framesOn)
        {
            return;
        }

        if (_framesWanted)
        {
            if (!Check(lib.SubscribeToSystemEvent(_handle, (uint)SysEvent.Frame, "Frame"), "Frame system event"))
            {
                if (!_framesRefusedSaid)
                {
                    _framesRefusedSaid = true;
                    Say("warn", "the sim refused its Frame event, so Sim health has no frame rate this session");
                    _framesWanted = false;
                }
                return;
            }
            _framesOn = true;
            Say("info", "frame rate: watching every frame for Sim health");

            // The moments heard about: the aircraft being added to the world, the flight
            // being saved, and the position being changed.
            foreach (var (ev, name) in new[]
            {
                (SysEvent.ObjectAdded, "ObjectAdded"),
                (SysEvent.FlightSaved, "FlightSaved"),
                (SysEvent.PositionChanged, "PositionChanged"),
            })
            {
                Check(lib.SubscribeToSystemEvent(_handle, (uint)ev, name), name + " system event");
            }
        }
        else
        {
            // A host without the Unsubscribe binding skips the call.
            if (lib.HasUnsubscribeSystemEvent)
            {
                Check(lib.UnsubscribeFromSystemEvent(_handle, (uint)SysEvent.Frame), "Frame system event off");
                foreach (SysEvent ev in new[] { SysEvent.ObjectAdded, SysEvent.FlightSaved, SysEvent.PositionChanged })
                {
                    Check(lib.UnsubscribeFromSystemEvent(_handle, (uint)ev), "moment event off");
                }
            }
            // _framesOn is cleared even when no unsubscribe binding exists, so a later wish
            // subscribes again.
            _framesOn = false;
            Say("info", "frame rate: stopped watching");
        }
    }

    /// <summary>
    /// Reads two floats at 24 and 28. A non-finite first value drops the frame; the second value is
    /// not checked.
    /// </summary>
    private void OnFrame(ReadOnlySpan<byte> buf)
    {
        if (!_framesWanted || buf.Length < 32)
        {
            return;
        }

        float dt = BitConverter.ToSingle(buf.Slice(24, 4));
        float rt = BitConverter.ToSingle(buf.Slice(28, 4));
        if (!float.IsFinite(dt))
        {
            return;
        }

        var handler = Frame;
        if (handler is null)
        {
            return;
        }

        try
        {
            handler(dt, rt);
        }
        catch (Exception ex)
        {
            Say("warn", "frame rate: a listener failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Sim-thread: after a reconnect the sim holds no event subscriptions of
    /// ours, so the next SyncFrames must subscribe afresh.</summary>
    private void ForgetFrames() => _framesOn = false;

    /// <summary>Fires with an airport's runway ends that have an ILS, as the sim reports
    /// them. The first argument is the airport.</summary>
    public event Action<string, IReadOnlyList<RunwayIls>>? AirportIls;

    /// <summary>Queue an airport for an ILS scan; each airport is asked once.</summary>
    public void WantAirportIls(string icao)
    {
        // A null ident becomes empty and is rejected by the 3-to-8 length rule.
        icao = (icao ?? "").Trim().ToUpperInvariant();
        if (icao.Length is < 3 or > 8)
        {
            return;
        }

        lock (_gate)
        {
            // _ilsAsked stops a repeat scan of the same airport until DefineIls clears it for a
            // new connection.
            if (!_ilsAsked.Add(icao))
            {
                return;
            }

            _ilsWanted.Enqueue(icao);
        }

        try
        {
            _wake.Set();
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Sim-thread: define the runway and ILS facility queries afresh for a new
    /// connection, forgetting what the previous one was asked.</summary>
    private void DefineIls(SimConnectLibrary lib, IntPtr handle)
    {
        _ilsOk = false;
        _ilsBuild = null;
        lock (_gate)
        {
            _ilsAsked.Clear();
            _factsAsked.Clear();
            _factsWanted.Clear();
            _factsBuild = null;
            _factsDefined = false;
            _ilsWanted.Clear();
        }

        if (!lib.HasFacilityData)
        {
            return;
        }

        string[] runwayFields =
        {
            "OPEN AIRPORT", "LATITUDE", "LONGITUDE", "OPEN RUNWAY",
            "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR",
            "PRIMARY_ILS_ICAO", "PRIMARY_ILS_REGION", "SECONDARY_ILS_ICAO", "SECONDARY_ILS_REGION",
            "CLOSE RUNWAY", "CLOSE AIRPORT",
        };
        string[] vorFields =
        {
            "OPEN VOR", "FREQUENCY", "LOCALIZER", "MAGVAR", "GLIDE_SLOPE", "HAS_GLIDE_SLOPE", "NAME", "CLOSE VOR",
        };
        // The && chain stops adding fields after the first refusal; the OPEN and CLOSE entries
        // bracket nested facility records.
        bool ok = true;
        foreach (string field in runwayFields)
        {
            ok = ok && Check(lib.AddToFacilityDefinition(handle, IlsRunwayDefine, field), "ILS facility field " + field);
        }

        foreach (string field in vorFields)
        {
            ok = ok && Check(lib.AddToFacilityDefinition(handle, IlsVorDefine, field), "ILS facility field " + field);
        }

        _ilsOk = ok;
        if (!ok)
        {
            Say("info", "the sim refused a field ZENSAVIO asks for an airport's ILS, so airport cards show no ILS from the sim");
        }
    }

    /// <summary>
    /// Request ids cycle through IlsRequestCount values starting at IlsRequestFirst; with a count
    /// of 4 the sequence is first, first+1, first+2, first+3, then first again.
    /// </summary>
    private uint NextIlsRequest() =>
        _ilsRequest = IlsRequestFirst + ((_ilsRequest - IlsRequestFirst + 1) % IlsRequestCount);

    /// <summary>Sim-thread: start the next airport's ILS scan, giving up on one the sim
    /// has not finished within 15 seconds.</summary>
    private void SendIlsRequest()
    {
        // One scan runs at a time. A scan still busy after 15 s since its last request is given
        // up, and whatever ILS it already found is still published through Finish.
        if (_handle == 0 || !_ilsOk)
        {
            return;
        }

        var build = _ilsBuild;
        if (build is not null)
        {
            if (DateTime.UtcNow - _ilsSentAt < TimeSpan.FromSeconds(15))
            {
                return;
            }

            Say("info", "the sim did not finish sending " + build.Icao + "'s ILS; moving on");
            if (build.Found.Count > 0)
            {
                Finish(build);
            }

            _ilsBuild = null;
        }

        string? icao;
        lock (_gate)
        {
            if (!_ilsWanted.TryDequeue(out icao))
            {
                return;
            }
        }

        var next = new IlsBuild { Icao = icao, RunwaysRequest = NextIlsRequest() };
        _ilsBuild = next;
        _ilsSentAt = DateTime.UtcNow;
        Check(_lib.RequestFacilityData(_handle, IlsRunwayDefine, next.RunwaysRequest, icao, ""), "airport ILS request");
    }

    /// <summary>Sim-thread: one facility data answer of the running ILS scan. Returns
    /// whether the answer belonged to it.</summary>
    private bool OnIlsData(ReadOnlySpan<byte> buf)
    {
        // A runway answer of 48 bytes holds four ints (number and designator for each end) and
        // four 8-byte text fields (ILS ident and region for each end). Only an end with an ILS
        // ident is kept. 16-byte answers are passed over quietly.
        var build = _ilsBuild;
        if (buf.Length < 40 || build is null)
        {
            return false;
        }

        uint request = U32(buf, 12);
        ReadOnlySpan<byte> data = buf[40..];
        if (request == build.RunwaysRequest)
        {
            if (data.Length == 48)
            {
                int primaryNumber = I32(data, 0);
                int primaryDesignator = I32(data, 4);
                int secondaryNumber = I32(data, 8);
                int secondaryDesignator = I32(data, 12);
                string primaryIls = Cstr(data.Slice(16, 8)).Trim();
                string primaryRegion = Cstr(data.Slice(24, 8)).Trim();
                string secondaryIls = Cstr(data.Slice(32, 8)).Trim();
                string secondaryRegion = Cstr(data.Slice(40, 8)).Trim();
                if (primaryIls.Length > 0)
                {
                    build.Ends.Add((RunwayName(primaryNumber, primaryDesignator), primaryNumber, primaryIls, primaryRegion));
                }

                if (secondaryIls.Length > 0)
                {
                    build.Ends.Add((RunwayName(secondaryNumber, secondaryDesignator), secondaryNumber, secondaryIls, secondaryRegion));
                }
            }
            else if (data.Length != 16 && !_ilsSizeSaid)
            {
                _ilsSizeSaid = true;
                Say("warn", $"airport ILS: a runway answer of {data.Length} bytes that ZENSAVIO does not know; skipped");
            }

            return true;
        }

        // An ILS answer of 84 bytes gives the frequency in Hz, e.g. 110300000 becomes 110.3 MHz;
        // it is kept only between 100 and 120 MHz with a finite localizer. Results are stored by
        // runway-end index in Found.
        if (build.VorFor.TryGetValue(request, out int end))
        {
            if (data.Length == 84 && end >= 0 && end < build.Ends.Count)
            {
                var runwayEnd = build.Ends[end];
                double frequency = I32(data, 0) / 1e6;
                double localizer = F32(data, 4);
                double magvar = F32(data, 8);
                double glideSlope = F32(data, 12);
                bool hasGlideSlope = I32(data, 16) != 0;
                if (frequency > 100 && frequency < 120 && double.IsFinite(localizer))
                {
                    build.Found[end] = new RunwayIls(
                        runwayEnd.Item1, runwayEnd.Item3, Math.Round(frequency, 2), localizer, magvar,
                        hasGlideSlope && double.IsFinite(glideSlope) ? Math.Round(glideSlope, 1) : double.NaN,
                        runwayEnd.Item2);
                }
            }
            else if (!_ilsSizeSaid)
            {
                _ilsSizeSaid = true;
                Say("warn", $"airport ILS: an ILS answer of {data.Length} bytes that ZENSAVIO does not know; skipped");
            }

            return true;
        }

        return false;
    }

    /// <summary>Sim-thread: the end of one facility answer of the running ILS scan. The
    /// runway answer's end asks for each ILS; the last ILS answer's end finishes the scan.</summary>
    private bool OnIlsDataEnd(ReadOnlySpan<byte> buf)
    {
        // When the runway answer ends, one ILS request is sent for each collected end, with a
        // fresh id mapped to that end's index, and the 15 s timer restarts. When no end was found
        // the scan finishes at once. The end of each ILS answer counts down VorsLeft, and reaching
        // zero finishes the scan.
        var build = _ilsBuild;
        if (buf.Length < 16 || build is null)
        {
            return false;
        }

        uint request = U32(buf, 12);
        if (request == build.RunwaysRequest)
        {
            build.RunwaysDone = true;
            if (build.Ends.Count == 0)
            {
                Finish(build);
                return true;
            }

            for (int i = 0; i < build.Ends.Count; i++)
            {
                uint vorRequest = NextIlsRequest();
                build.VorFor[vorRequest] = i;
                build.VorsLeft++;
                Check(_lib.RequestFacilityData(_handle, IlsVorDefine, vorRequest, build.Ends[i].Item3, build.Ends[i].Item4), "ILS request");
            }

            _ilsSentAt = DateTime.UtcNow;
            return true;
        }

        if (build.VorFor.ContainsKey(request))
        {
            if (--build.VorsLeft <= 0)
            {
                Finish(build);
            }

            return true;
        }

        return false;
    }
}
