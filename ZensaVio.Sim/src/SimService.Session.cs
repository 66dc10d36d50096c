/*
 * Opens a SimConnect session against whichever supported sim is running, then reads its messages
 * and tracks whether the user is in the aircraft. TryOpen registers data definitions and requests
 * in groups. A refused group switches off only the flag for its feature, except the position
 * group, which closes the connection. Check records the packet id of every accepted call, so a
 * later exception message from the sim can be tied back to the call that caused it. Drain sends
 * each incoming message to a handler by the message id at offset 8. Drop and ShowInFlight reset
 * the state that TryOpen, SetInFlight and the handlers build up.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace ZensaVio.Sim;

public sealed partial class SimService : IDisposable
{
    private void TryOpen()
    {
        // An empty name means no sim process was found; _waitNoted makes the waiting line appear
        // once per wait rather than on every scan.
        string running = RunningSim();
        if (running.Length == 0)
        {
            if (!_waitNoted) { Say("info", "Waiting for MSFS 2024 or MSFS 2020 to start"); _waitNoted = true; }
            return;
        }
        _waitNoted = false;

        // Any running name other than "MSFS 2020" selects the msfs2024 copy of the library.
        string folder = running == "MSFS 2020" ? "msfs2020" : "msfs2024";
        // Different internal versions decide what the sim accepts, so each build carries its own copy.
        int major = running == "MSFS 2020" ? 6 : 9;
        string path = Path.Combine(AppContext.BaseDirectory, "native", folder, "SimConnect.dll");
        SimConnectLibrary lib;
        // _lastLoadError keeps the last load message, so the same failure is logged once and not
        // on every scan; success clears it, so a later recurrence is logged again.
        try { lib = SimConnectLibrary.Load(path, running, major); _lastLoadError = ""; }
        catch (Exception e)
        {
            if (_lastLoadError != e.Message) { Say("error", "Cannot load " + path + ": " + e.Message); _lastLoadError = e.Message; }
            return;
        }
        // A sim that started after us holds its SimConnect service down until its window is up.
        // Before that the call fails and the next scan tries again. Adding to the definition
        // happens only once the connection is open.
        IntPtr h;
        // The wake event handle is given to the library so that it can signal the event when
        // messages are waiting.
        int hr = lib.Open(out h, "ZensaVio", _wake.SafeWaitHandle!.DangerousGetHandle());
        if (hr != 0 || h == IntPtr.Zero)
        {
            // _lastOpenFailure is nullable: the first failure and every change of HRESULT are
            // logged, and repeats of the same code stay quiet until a successful open resets it to
            // null.
            if (_lastOpenFailure != hr)
            {
                Say("info", $"{running} is running but SimConnect is not accepting connections yet (0x{hr:X8}); retrying every 3 s");
                _lastOpenFailure = hr;
            }
            return;
        }

        _lastOpenFailure = null;
        // _openPid is assigned under RunningGate, the lock that other code reading it must take as
        // well.
        lock (RunningGate) _openPid = running == "MSFS 2020" ? _pid2020 : _pid2024;
        _openExe = running == "MSFS 2020" ? "FlightSimulator.exe" : "FlightSimulator2024.exe";
        // Check calls NotePacket, which reads _sendLib and _sendHandle through LastPacket; if
        // these were still unset, none of the additions would have its packet id recorded.
        _sendLib = lib; _sendHandle = h;   // before the additions below
        // Packet ids belong to one connection, so names noted for an earlier session must not
        // label exceptions in this one.
        lock (_packets) { _packets.Clear(); _packetOrder.Clear(); }
        ResetCommands();
        // && short-circuits, so the first refused field stops the rest of the position group
        // (definition 1) and leaves ok false.
        bool ok =
            Check(lib.AddToDataDefinition(h, 1, "PLANE LATITUDE",  "degrees",     SimConnectLibrary.DataTypeFloat64, 0.0001f, Unused), "PLANE LATITUDE") &&
            Check(lib.AddToDataDefinition(h, 1, "PLANE LONGITUDE", "degrees",     SimConnectLibrary.DataTypeFloat64, 0.0001f, Unused), "PLANE LONGITUDE") &&
            Check(lib.AddToDataDefinition(h, 1, "PLANE ALTITUDE",  "feet",        SimConnectLibrary.DataTypeFloat64, 1.0f,    Unused), "PLANE ALTITUDE") &&
            Check(lib.AddToDataDefinition(h, 1, "PLANE HEADING DEGREES TRUE", "degrees", SimConnectLibrary.DataTypeFloat64, 0.1f, Unused), "PLANE HEADING DEGREES TRUE") &&
            Check(lib.AddToDataDefinition(h, 1, "AIRSPEED INDICATED", "knots", SimConnectLibrary.DataTypeFloat64, 0.5f, Unused), "AIRSPEED INDICATED") &&
            Check(lib.AddToDataDefinition(h, 1, "PLANE ALT ABOVE GROUND", "feet", SimConnectLibrary.DataTypeFloat64, 1.0f, Unused), "PLANE ALT ABOVE GROUND");
        // INDICATED ALTITUDE is optional: its refusal is logged by Check but does not change ok.
        if (ok) Check(lib.AddToDataDefinition(h, 1, "INDICATED ALTITUDE", "feet", SimConnectLibrary.DataTypeFloat64, 1.0f, Unused), "INDICATED ALTITUDE");
        // Position is the one required group: without it the handle is closed and the sending
        // state cleared, _handle stays zero, and the session counts as unopened.
        if (!ok || !Check(lib.RequestDataOnSimObject(h, 1, 1, 0, SimConnectLibrary.PeriodSecond, 0), "position request"))
        {
            lib.Close(h); _sendLib = null; _sendHandle = 0; return;
        }

        // Definition 3 is requested as request 3, once per frame, with flag 1, which in SimConnect
        // sends data only when it changes. Definition 2 holds SIM ON GROUND alone and is used by
        // AskGround.
        bool onGround =
            Check(lib.AddToDataDefinition(h, 2, "SIM ON GROUND",              "bool",            SimConnectLibrary.DataTypeFloat64, 0.5f, Unused), "SIM ON GROUND") &&
            Check(lib.AddToDataDefinition(h, 3, "PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "PLANE TOUCHDOWN NORMAL VELOCITY") &&
            Check(lib.AddToDataDefinition(h, 3, "G FORCE", "gforce", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "G FORCE") &&
            Check(lib.AddToDataDefinition(h, 3, "AIRSPEED INDICATED", "knots", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "AIRSPEED INDICATED") &&
            Check(lib.AddToDataDefinition(h, 3, "PLANE LATITUDE", "degrees", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "PLANE LATITUDE") &&
            Check(lib.AddToDataDefinition(h, 3, "PLANE LONGITUDE", "degrees", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "PLANE LONGITUDE") &&
            Check(lib.AddToDataDefinition(h, 3, "VERTICAL SPEED", "feet per minute", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "VERTICAL SPEED") &&
            Check(lib.RequestDataOnSimObject(h, 3, 2, 0, SimConnectLibrary.PeriodFrame, 1), "on-ground request");
        // The three extra touchdown fields are added only when the group succeeded, and their
        // refusal leaves _groundOk true.
        if (onGround &&
            Check(lib.AddToDataDefinition(h, 3, "PLANE PITCH DEGREES", "degrees", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "PLANE PITCH DEGREES") &&
            Check(lib.AddToDataDefinition(h, 3, "SURFACE TYPE", "enum", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "SURFACE TYPE"))
            Check(lib.AddToDataDefinition(h, 3, "IS GEAR FLOATS", "bool", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "IS GEAR FLOATS");
        // _groundOk gates AskGround for the rest of this session.
        _groundOk = onGround;
        if (!onGround)
            Say("warn", "landing rates are off for this session: the sim refused the touchdown values");

        bool camOk =
            Check(lib.AddToDataDefinition(h, 7, "CAMERA STATE", "number", SimConnectLibrary.DataTypeFloat64, 0.5f, Unused), "CAMERA STATE") &&
            Check(lib.RequestDataOnSimObject(h, 8, 7, 0, SimConnectLibrary.PeriodFrame, 1), "camera request");

        WatchPanel(lib, h);
        _touch.Reset();
        // Definition 4 is requested as request 5 each second; a refusal here only warns, and the
        // session carries on.
        bool xwind =
            Check(lib.AddToDataDefinition(h, 4, "VERTICAL SPEED", "feet per minute",     SimConnectLibrary.DataTypeFloat64, 0f, Unused), "VERTICAL SPEED") &&
            Check(lib.AddToDataDefinition(h, 4, "GROUND VELOCITY", "knots",              SimConnectLibrary.DataTypeFloat64, 0f, Unused), "GROUND VELOCITY") &&
            Check(lib.AddToDataDefinition(h, 4, "FUEL TOTAL QUANTITY WEIGHT", "pounds",  SimConnectLibrary.DataTypeFloat64, 0f, Unused), "FUEL TOTAL QUANTITY WEIGHT") &&
            Check(lib.AddToDataDefinition(h, 4, "AMBIENT WIND DIRECTION", "degrees",     SimConnectLibrary.DataTypeFloat64, 0f, Unused), "AMBIENT WIND DIRECTION") &&
            Check(lib.AddToDataDefinition(h, 4, "AMBIENT WIND VELOCITY",  "knots",       SimConnectLibrary.DataTypeFloat64, 0f, Unused), "AMBIENT WIND VELOCITY") &&
            Check(lib.AddToDataDefinition(h, 4, "SIM ON GROUND", "bool", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "SIM ON GROUND");
        if (xwind) Check(lib.AddToDataDefinition(h, 4, "TOTAL WEIGHT", "pounds", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "TOTAL WEIGHT");
        if (!xwind || !Check(lib.RequestDataOnSimObject(h, 5, 4, 0, SimConnectLibrary.PeriodSecond, 0), "flight values request"))
            Say("warn", "Debrief records no speeds or fuel this session: the sim refused those values");

        bool appOk =
            Check(lib.AddToDataDefinition(h, ApproachDefine, "AIRSPEED INDICATED", "knots",     SimConnectLibrary.DataTypeFloat64, 0f, Unused), "AIRSPEED INDICATED") &&
            Check(lib.AddToDataDefinition(h, ApproachDefine, "GEAR HANDLE POSITION", "bool",   SimConnectLibrary.DataTypeFloat64, 0f, Unused), "GEAR HANDLE POSITION") &&
            Check(lib.AddToDataDefinition(h, ApproachDefine, "FLAPS HANDLE INDEX", "number",   SimConnectLibrary.DataTypeFloat64, 0f, Unused), "FLAPS HANDLE INDEX") &&
            Check(lib.AddToDataDefinition(h, ApproachDefine, "PLANE BANK DEGREES", "degrees",   SimConnectLibrary.DataTypeFloat64, 0f, Unused), "PLANE BANK DEGREES") &&
            Check(lib.AddToDataDefinition(h, ApproachDefine, "GPS GROUND TRUE TRACK", "degrees",SimConnectLibrary.DataTypeFloat64, 0f, Unused), "GPS GROUND TRUE TRACK");
        if (appOk) Check(lib.AddToDataDefinition(h, ApproachDefine, "IS GEAR RETRACTABLE", "bool", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "IS GEAR RETRACTABLE");
        bool appRq = appOk && Check(lib.RequestDataOnSimObject(h, ApproachRequest, ApproachDefine, 0, SimConnectLibrary.PeriodSecond, 0), "approach values request");

        bool ilsOk = true;
        // One block of four fields is added for each nav radio from 1 to 4; the loop ends at the
        // first refused field, so ilsOk stays false and no request is made.
        for (int ix = 1; ix <= 4 && ilsOk; ix++)
        {
            ilsOk = Check(lib.AddToDataDefinition(h, IlsDefine, $"NAV HAS LOCALIZER:{ix}", "bool", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "NAV HAS LOCALIZER")
                 && Check(lib.AddToDataDefinition(h, IlsDefine, $"NAV HAS GLIDE SLOPE:{ix}", "bool", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "NAV HAS GLIDE SLOPE")
                 && Check(lib.AddToDataDefinition(h, IlsDefine, $"NAV CDI:{ix}", "number", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "NAV CDI")
                 && Check(lib.AddToDataDefinition(h, IlsDefine, $"NAV GSI:{ix}", "number", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "NAV GSI");
        }
        // The raw glide-slope fields come after all four blocks, so definition IlsDefine lists
        // four blocks of four values followed by four raw values.
        if (ilsOk)
            for (int ix = 1; ix <= 4; ix++)
                Check(lib.AddToDataDefinition(h, IlsDefine, $"NAV RAW GLIDE SLOPE:{ix}", "degrees", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "NAV RAW GLIDE SLOPE");
        if (ilsOk) Check(lib.RequestDataOnSimObject(h, IlsRequest, IlsDefine, 0, SimConnectLibrary.PeriodSecond, 0), "ILS values request");

        _touchCondOk =
            Check(lib.AddToDataDefinition(h, TouchCondDefine, "ZULU YEAR", "number", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "ZULU YEAR") &&
            Check(lib.AddToDataDefinition(h, TouchCondDefine, "ZULU DAY OF YEAR", "number", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "ZULU DAY OF YEAR") &&
            Check(lib.AddToDataDefinition(h, TouchCondDefine, "ZULU TIME", "seconds", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "ZULU TIME") &&
            Check(lib.AddToDataDefinition(h, TouchCondDefine, "AMBIENT VISIBILITY", "meters", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "AMBIENT VISIBILITY") ;
        // SURFACE CONDITION is optional and does not affect _touchCondOk.
        if (_touchCondOk) Check(lib.AddToDataDefinition(h, TouchCondDefine, "SURFACE CONDITION", "enum", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "SURFACE CONDITION");
        DefineLayout(lib, h);
        DefineIls(lib, h);
        DefineRunways(lib, h);

        // Who is flying: the title and the ATC id ride the same request.
        _aircraftOk =
            Check(lib.AddToDataDefinition(h, 5, "TITLE", null, 9, 0f, Unused), "TITLE") &&
            Check(lib.AddToDataDefinition(h, 5, "ATC ID", null, SimConnectLibrary.DataTypeString32, 0f, Unused), "ATC ID") &&
            Check(lib.RequestDataOnSimObject(h, 6, 5, 0, SimConnectLibrary.PeriodOnce, 0), "aircraft request");
        _kindOk =
            Check(lib.AddToDataDefinition(h, 6, "CATEGORY", null, SimConnectLibrary.DataTypeString32, 0f, Unused), "CATEGORY") &&
            Check(lib.AddToDataDefinition(h, 6, "ENGINE TYPE", "enum", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "ENGINE TYPE") &&
            Check(lib.AddToDataDefinition(h, 6, "NUMBER OF ENGINES", "number", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "NUMBER OF ENGINES") &&
            Check(lib.AddToDataDefinition(h, 6, "MAX GROSS WEIGHT", "pounds", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "MAX GROSS WEIGHT") &&
            Check(lib.AddToDataDefinition(h, 6, "ATC MODEL", null, SimConnectLibrary.DataTypeString32, 0f, Unused), "ATC MODEL") &&
            Check(lib.AddToDataDefinition(h, 6, "IS GEAR FLOATS", "bool", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "IS GEAR FLOATS") &&
            Check(lib.RequestDataOnSimObject(h, 7, 6, 0, SimConnectLibrary.PeriodOnce, 0), "aircraft kind request");
        _speedsOk =
            Check(lib.AddToDataDefinition(h, SpeedsDefine, "DESIGN SPEED VC", "knots", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "DESIGN SPEED VC") &&
            Check(lib.AddToDataDefinition(h, SpeedsDefine, "AIRSPEED BARBER POLE", "knots", SimConnectLibrary.DataTypeFloat64, 0f, Unused), "AIRSPEED BARBER POLE") &&
            Check(lib.RequestDataOnSimObject(h, SpeedsRequest, SpeedsDefine, 0, SimConnectLibrary.PeriodOnce, 0), "aircraft speeds request");
        DefineInstruments(lib, h);

        // Event ids 1, 2 and 3 are the ids Drain checks at offset 16 of a case-4 message: 1 drives
        // SetInFlight, 2 OnPause and 3 the Crashed event.
        if (!Check(lib.SubscribeToSystemEvent(h, 1, "Sim"), "Sim system event") ||
            !Check(lib.RequestSystemState(h, SimStateRequest, "Sim"), "Sim system state"))
            Say("warn", "ZENSAVIO cannot tell when you are in the aircraft this session: the sim refused the Sim event");
        Check(lib.SubscribeToSystemEvent(h, 2, "Pause"), "Pause system event");
        Check(lib.SubscribeToSystemEvent(h, 3, "Crashed"), "Crashed system event");
        if (lib.HasFlowEvents)
            Check(lib.SubscribeToFlowEvent(h), "flow events");
        // _lib and _handle are assigned last; Drain reads _lib without a null check, and
        // SendPendingRequests returns while _handle is zero.
        _lib = lib;
        _handle = h;
        Say("info", "SimConnect opened against " + running + "; waiting for the sim to answer");
    }

    /// <summary>A refused call says so and returns false; the connection stays up either way.</summary>
    private bool Check(int hr, string what)
    {
        // Only accepted calls get a packet id recorded; for a refused call the HRESULT has already
        // been logged.
        if (hr == 0) { NotePacket(what); return true; }
        Say("error", $"SimConnect refused the {what} (0x{hr:X8})");
        return false;
    }

    /// <summary>The packet the call just made carries, read from the installed library; 0
    /// while no runtime library is installed.</summary>
    private uint LastPacket()
    {
        // Returns 0 without a session; 0 is the value NotePacket treats as "no id".
        if (_sendLib is null || _sendHandle == IntPtr.Zero) return 0;
        try { return _sendLib.LastSentPacketId(_sendHandle); }
        // A runtime library that predates the export.
        catch (EntryPointNotFoundException) { return 0; }
    }

    private void NotePacket(string what)
    {
        // An id of 0 is never stored, so with an older runtime library packet names stay empty and
        // exceptions read as "an unrecorded call".
        uint id = LastPacket();
        if (id == 0) return;
        lock (_packets)
        {
            // Noting an id again replaces its text but does not enqueue it a second time, so it
            // keeps its first place in the queue. Once 513 distinct ids have been noted, the
            // oldest one is evicted.
            if (!_packets.ContainsKey(id)) _packetOrder.Enqueue(id);
            _packets[id] = what;
            while (_packetOrder.Count > 512) _packets.Remove(_packetOrder.Dequeue());
        }
    }

    private string PacketWhat(uint id)
    {
        // An unknown or evicted id yields "", which OnException reports as an unrecorded call and
        // which ExpectedRefusal cannot match.
        lock (_packets) return _packets.TryGetValue(id, out string? what) ? what : "";
    }

    /// <summary>
    /// The refusal expected while no user aircraft exists yet (the loading screen and the
    /// hangar lists) or while the camera is not in the aircraft; such a request is asked again
    /// on entering the aircraft.
    /// </summary>
    public static bool ExpectedRefusal(string what, uint code, uint index, int camera)
        => code == 3
           && index == 3
           && AskedOnEntering.Contains(what)
           && (camera < 0 || !AircraftView(camera));

    private unsafe bool Drain()
    {
        SimConnectLibrary lib = _lib!;
        while (true)
        {
            // EFail means the queue is empty for now; any other non-zero result or a null pointer
            // returns false.
            int hr = lib.GetNextDispatch(_handle, out byte* ptr, out uint size);
            if (hr == EFail) return true;             // nothing left to read right now
            if (hr != 0 || ptr == null) return false;
            // The message id is read from offset 8, so anything shorter than 12 bytes is skipped.
            if (size < 12) continue;
            var buf = new ReadOnlySpan<byte>(ptr, (int)size);
            switch (U32(buf, 8))
            {
                case 2: OnOpen(buf); break;
                // A quit message drops the session and ends the drain with true.
                case 3: Drop("the simulator closed"); return true;
                case 1: OnException(buf); break;
                case 8: OnSimObjectData(buf); break;
                case 9: OnObjectScan(buf); break;
                case 18: OnAirportList(buf, lib.AirportIdentLength); break;
                // Each list handler returns whether the message belongs to it, so they are tried
                // in a fixed order and the facility handler gets whatever is left.
                case 28:
                    if (OnIlsData(buf)) break;      // the ILS list's entry
                    if (OnRunwaysData(buf)) break;  // else the runway list's
                    OnFacilityData(buf);            // else the facility's own
                    break;
                case 29:
                    if (OnIlsDataEnd(buf)) break;   // the ILS list's end
                    if (OnRunwaysDataEnd(buf)) break;// else the runway list's
                    OnFacilityDataEnd(buf);         // else the facility's own
                    break;
                case 34: OnInputEvents(buf); break;
                case 36: OnInputEventChanged(buf); break;
                case 12: OnObjectAssigned(buf); break;
                case 38: OnObjectList(buf); break;
                case 39: OnFlowEvent(buf); break;
                case 19:
                case 20:
                case 21:
                    OnNavaidList(buf);
                    break;
                case 7:
                    OnFrame(buf);
                    break;
                // Event messages carry their event id at offset 16, so at least 20 bytes are
                // needed; events that carry data read it at offset 20, which needs 24.
                case 5: if (buf.Length >= 20 && U32(buf, 16) == 5) RaiseMoment("traffic"); break;
                case 6: if (buf.Length >= 20 && U32(buf, 16) == 6) RaiseMoment("saved"); break;
                case 4:
                    if (buf.Length >= 20 && U32(buf, 16) == 7) { RaiseMoment("moved"); break; }
                    // Sim events change presence only while _camera < 0, meaning no camera reading
                    // has been taken yet.
                    if (buf.Length >= 24 && U32(buf, 16) == 1)
                    { if (_camera < 0) SetInFlight(U32(buf, 20) != 0); break; }
                    if (buf.Length >= 24 && U32(buf, 16) == 2)
                    { OnPause(U32(buf, 20) != 0); break; }
                    if (buf.Length >= 20 && U32(buf, 16) == 3)
                    { Say("warn", "the sim says the aircraft crashed"); Invoke("Crashed", () => Crashed?.Invoke()); break; }
                    break;
                case 15:
                    // A system-state answer carries its request id at offset 12 and its integer at
                    // offset 16; only the answer to SimStateRequest is used.
                    if (buf.Length >= 20 && U32(buf, 12) == SimStateRequest && _camera < 0)
                        SetInFlight(U32(buf, 16) != 0);
                    break;
            }
        }
    }

    /// <summary>
    /// Sends the airport list request when one is wanted or a learning pass is due; a pass
    /// already running covers a plain request.
    /// </summary>
    private void SendPendingRequests()
    {
        if (_handle == IntPtr.Zero) return;
        bool airports, learn;
        lock (_gate)
        {
            airports = _airportsWanted;
            _airportsWanted = false;
            // A learning pass starts only when none is running, and it begins a fresh _learnt
            // list.
            learn = _learnWanted && !_learning;
            if (learn)
            {
                _learnWanted = false;
                _learning = true;
                _learnt = new List<SimAirport>();
            }
            // A plain airport request made while an earlier pass is running is dropped, since that
            // pass's list will answer it.
            if (airports && _learning && !learn) airports = false;
        }
        if (!airports && !learn) return;
        int hr = _lib!.RequestFacilitiesList(_handle, 0, 2);
        if (hr != 0)
        {
            Say("warn", $"SimConnect refused the airport list request (0x{hr:X8})");
            // Clearing _learning on refusal lets a later learn request start a new pass.
            lock (_gate) _learning = false;
        }
        else NotePacket("airport list request");
    }

    private void Drop(string? reason)
    {
        if (_handle != IntPtr.Zero)
        {
            // A failed Close is logged, and the handle is cleared anyway.
            try { _lib!.Close(_handle); } catch (Exception e) { Say("warn", "SimConnect_Close failed: " + e.Message); }
            _handle = IntPtr.Zero;
        }
        _sendLib = null; _sendHandle = 0;
        _openPid = 0;
        // was records whether OnOpen had reported a connection; the warning and the Connection
        // event fire only in that case.
        bool was = _connected;
        _connected = false;
        _simVersion = "";
        _camera = -1;
        _onFoot = false;
        _paused = false; _nowhere = false; _replay = false;
        ForgetFrames();
        ForgetInstrumentRequests();
        _layoutBuild = null;
        ResetCommands();
        _inFlight = false;   // ShowInFlight does not clear it
        // _presence.Drop returns a value only when the shown presence has to change, and
        // ShowInFlight then reports it.
        bool? held = _presence.Drop();
        if (held != null) ShowInFlight(held.Value);
        // The instruments and the burn tracker are replaced under _gate, the lock that other users
        // of them take.
        lock (_gate) { _instr = new SimInstruments(); _burn.Reset(); }
        lock (_gate) { _pending.Clear(); _airportsWanted = false; _learning = false; _learnt = new List<SimAirport>(); }
        if (reason is not null && was) Say("warn", "Disconnected: " + reason);
        if (was) this.Raise(Connection, false, "");
    }

    private void SetInFlight(bool on)
    {
        long now = Environment.TickCount64;
        // Measured before the counter is taken.
        long gapMs = _presence.OutForMs(now);
        // A null returned means the visible presence did not change.
        bool? returned = _presence.Set(on, now);
        // Leaving and re-entering the aircraft resets _inFlight, so each entry asks the aircraft
        // and ground questions again.
        if (_inFlight != on)
        {
            _inFlight = on;
            if (on) { AskAircraft(); AskGround(); }
            // A non-zero gap with no visible change means a short absence was absorbed and not
            // reported as leaving.
            if (on && returned is null && gapMs > 0)
                Say("info", $"back in the aircraft after {gapMs} ms out of it: not counted as leaving it");
        }
        if (returned != null) ShowInFlight(returned.Value);
    }

    /// <summary>
    /// The "a flight is running" line and the menu state, on a presence change only.
    /// </summary>
    private void ShowInFlight(bool on)
    {
        _inFlightShown = on;
        Say("info", on ? "a flight is running (in the aircraft)" : "no flight running (in the menus)");
        // Leaving drops any landing still being measured.
        if (!on) _touch.Reset();   // a landing still open leaves nothing behind
        if (on)
        {
            // Entering the aircraft starts new instrument and fuel-burn state under _gate.
            lock (_gate)
            {
                _instr = new SimInstruments();
                _burn.Reset();
            }
            _outsideSaid = false;
            // Resetting _navAskedAt to DateTime.MinValue clears the record of the last nav ask.
            _navAskedFrom = null; _navAskedAt = DateTime.MinValue;
        }
        Invoke("InFlightChanged", () => InFlightChanged?.Invoke(on));
    }

    /// <summary>
    /// Re-asks the user-aircraft identity at every flight start.
    /// </summary>
    private void AskAircraft()
    {
        if (_lib is null || _handle == IntPtr.Zero) return;
        _aircraftAskedMs = Environment.TickCount64;
        _kindRaw = null;
        // Each group is asked again only if its definition was accepted in TryOpen.
        if (_aircraftOk) Check(_lib.RequestDataOnSimObject(_handle, 6, 5, 0, SimConnectLibrary.PeriodOnce, 0), "aircraft request");
        if (_kindOk) Check(_lib.RequestDataOnSimObject(_handle, 7, 6, 0, SimConnectLibrary.PeriodOnce, 0), "aircraft kind request");
        if (_speedsOk) Check(_lib.RequestDataOnSimObject(_handle, SpeedsRequest, SpeedsDefine, 0, SimConnectLibrary.PeriodOnce, 0), "aircraft speeds request");
    }

    /// <summary>
    /// Asks the on-ground values once at every flight start, beside the aircraft question.
    /// </summary>
    private void AskGround()
    {
        if (_lib is null || _handle == IntPtr.Zero || !_groundOk) return;
        // Asks the single SIM ON GROUND value once, on request GroundAskRequest, without waiting
        // for the frame-by-frame data of definition 3.
        Check(_lib.RequestDataOnSimObject(_handle, GroundAskRequest, 2, 0, SimConnectLibrary.PeriodOnce, 0), "on-ground ask");
    }

    // The one 'Connected to' line says which simulator answered: MSFS 2020 opens as
    // 'KittyHawk'. A string that is not there reads as empty.

    // ---- receive handling ------------------------------------------------------------------

    private void OnOpen(ReadOnlySpan<byte> buf)
    {
        // The application name is 256 bytes from offset 12, so 268 bytes are needed. The build is
        // four 32-bit values at 268 to 280, which needs 284. A short message gives an empty name,
        // which is then treated as MSFS 2024.
        string application = buf.Length >= 268 ? Cstr(buf.Slice(12, 256)) : "";
        string name = application.Contains("KittyHawk", StringComparison.OrdinalIgnoreCase) ? "MSFS 2020" : "MSFS 2024";
        string build = buf.Length >= 268 + 16 ? $" {U32(buf, 268)}.{U32(buf, 272)}.{U32(buf, 276)}.{U32(buf, 280)}" : "";
        _simVersion = name;
        _connected = true;
        // The walk-around value is defined only once the open answer has identified MSFS 2024.
        if (name == "MSFS 2024" && _lib is { } lib && _handle != IntPtr.Zero)
        {
            // Walk-around, asked on MSFS 2024 only.
            if (Check(lib.AddToDataDefinition(_handle, AvatarDefine, "IS AVATAR", "bool", SimConnectLibrary.DataTypeFloat64, 0.5f, Unused), "IS AVATAR"))
                Check(lib.RequestDataOnSimObject(_handle, AvatarRequest, AvatarDefine, 0, SimConnectLibrary.PeriodFrame, 1), "walk-around request");
        }
        Say("info", $"Connected to {name} ({application}{build})");
        this.Raise(Connection, true, name);
    }

    private void OnException(ReadOnlySpan<byte> buf)
    {
        // The exception code is at offset 12, the packet id at 16 and the parameter index at 20,
        // so 24 bytes are needed.
        if (buf.Length < 24) return;
        uint max = U32(buf, 12), idx = U32(buf, 20);
        // A code past the end of the table is shown as "#" followed by its number.
        string name = max < (uint)ExceptionNames.Length ? ExceptionNames[(int)max] : $"#{max}";
        uint word = U32(buf, 16);
        string what = PacketWhat(word);
        CreateRefused(word);
        // A refusal that is expected before entering the aircraft is logged as info rather than as
        // a warning.
        if (ExpectedRefusal(what, max, idx, _camera))
        {
            Say("info", "no user aircraft yet (loading or in the menus), so the " + what
                        + " was refused; it is asked again on entering the aircraft");
            return;
        }
        string level = "warn";
        Say(level, $"SimConnect reported {name} for {(what.Length > 0 ? "the " + what : "an unrecorded call")} (packet {word}, parameter {idx})");
    }
}
