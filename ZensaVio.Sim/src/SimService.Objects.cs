using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZensaVio.Sim;

public sealed partial class SimService : IDisposable
{
    // The panel's watch packet: a command counter with two arguments, and whether the
    // panel is open. A new counter value means a new command.
    bool OnPanelData(ReadOnlySpan<byte> buf, int dataAt)
    {
        if (U32(buf, 12) != MailboxWatchRequest || buf.Length < dataAt + 32) return false;
        var cmd = F64(buf, dataAt); var param = F64(buf, dataAt + 8);
        var pid = F64(buf, dataAt + 16); var active = F64(buf, dataAt + 24);

        // _lastCmd starts as NaN, so the first packet after connecting only records the counter; a
        // command already pending then is not replayed.
        if (!double.IsNaN(_lastCmd) && cmd != _lastCmd)
        {
            // Both arguments arrive as doubles and are truncated to int, so 3.9 becomes 3.
            int c = (int)param, a = (int)pid;
            Invoke("PanelCommand", () => PanelCommand?.Invoke(c, a));
        }
        _lastCmd = cmd;

        // The open flag is read with a 0.5 threshold rather than an exact 1.0.
        bool open = active >= 0.5;
        // PanelOpenChanged fires only on a change of state, never for a repeated value.
        if (open != _panelOpen) { _panelOpen = open; Invoke("PanelOpenChanged", () => PanelOpenChanged?.Invoke(open)); }
        return true;
    }

    public event Action<IReadOnlyList<SimNavaid>>? Navaids;

    /// <summary>Everything the sim has sent us this session that is still near enough.</summary>
    public IReadOnlyList<SimNavaid> KnownNavaids
    {
        get { lock (_navaids) return _navaids.Values.ToList(); }
    }

    /// <summary>
    /// Wants the navaid inventory or not. Asked as the map comes on screen, answered
    /// as fast as the sim can be polled, then left alone - a VOR placed an hour ago
    /// has not moved.
    /// </summary>
    public void WantNavaids(bool on)
    {
        if (_navWanted == on) return;
        _navWanted = on;
        try { _wake.Set(); } catch (ObjectDisposedException) { }
    }

    // Great-circle distance in nautical miles. Used to work out when to ask again and
    // which entries have drifted out of range.
    public static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        // Degrees to radians; the haversine formula below needs radians.
        static double Rad(double d) => d * (Math.PI / 180.0);
        double a = Rad(lat2 - lat1), b = Rad(lon2 - lon1);
        double h = Math.Sin(a / 2) * Math.Sin(a / 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(b / 2) * Math.Sin(b / 2);
        // 3440.065 is the Earth's radius in nautical miles. Rounding can push sqrt(h) just above
        // 1, where Asin gives NaN, hence the Min. Example: one degree of latitude along a meridian
        // is about 60.04 nm.
        return 2 * 3440.065 * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
    }

    // A localizer course, given in magnetic, turned to true. The variation is tried both
    // added and subtracted; a runway heading within 12 degrees of either one wins, and is
    // returned with the sign that matched (0 when the variation is too small to tell).
    // Without a matching runway the hint picks the convention and the sign is 0.
    public static (double TrueBearing, int Sign) IlsCourseTrue(
        double courseMag, double magVar, IEnumerable<int> runwaysTrue, int signHint = 0)
    {
        // This wraps any angle into 0 to 360, so -10 becomes 350 and 370 becomes 10.
        static double Norm(double deg) => ((deg % 360) + 360) % 360;
        // This is the smallest angle between two bearings, so 350 and 10 are 20 apart, not 340.
        static double Off(double a, double b) { double d = Math.Abs(Norm(a) - Norm(b)); return d > 180 ? 360 - d : d; }
        // A non-finite course has no true bearing; callers get NaN and sign 0.
        if (!double.IsFinite(courseMag)) return (double.NaN, 0);
        // A missing variation is treated as 0, so both conventions give the same bearing.
        double var = double.IsFinite(magVar) ? magVar : 0;
        double up = Norm(courseMag + var);
        double reverse = Norm(courseMag - var);
        // Closer of the two conventions that borrows a runway's course, and how far off it sits.
        int sign = -1; int runwaySign = 0;        // -1 nothing within 12 degrees has claimed this yet
        // The limit is just above 12, so a runway exactly 12 degrees off still matches. The
        // comparisons are strict, so on a tie the earlier runway wins, and within one runway "up"
        // wins.
        double err = 12.0001;
        foreach (var runway in runwaysTrue ?? Array.Empty<int>())
        {
            double fromUp = Off(runway, up), fromReverse = Off(runway, reverse);
            if (fromUp < err) { err = fromUp; sign = runway; runwaySign = 1; }
            if (fromReverse < err) { err = fromReverse; sign = runway; runwaySign = -1; }
        }
        // A match returns the runway's own heading, not the computed course. Example: course 100,
        // variation 10, runways {110} gives up = 110, off by 0, so the result is (110, 1). Below 2
        // degrees of variation the two conventions sit too close to tell apart, so the sign is 0.
        return sign >= 0
            ? (Norm(sign), Math.Abs(var) < 2.0 ? 0 : runwaySign)
            : (signHint < 0 ? reverse : up, 0);
    }

    /// <summary>Whether the inventory should be asked for again - pure, and worth naming.</summary>
    public static bool NavaidsDue((double Lat, double Lon)? askedFrom, double lat, double lon, TimeSpan sinceAsked)
        => sinceAsked >= TimeSpan.FromMinutes(2)
           && (askedFrom is not { } from || Nm(from.Lat, from.Lon, lat, lon) > AskAgainAfterNm);

    // One facilities-list request per kind, once enough time has passed and the plane
    // has moved far enough from where it last asked.
    void SendNavaidRequests()
    {
        // A handle of 0 means no open connection. Without a position or with the map not wanting
        // navaids, nothing is asked.
        if (_handle == 0 || _lib is null || !_navWanted || !_inFlight) return;

        // The position is copied under the lock, so the checks below work on a single consistent
        // fix.
        SimPosition pos; lock (_gate) { if (_last is not { } p) return; pos = p; }
        if (!NavaidsDue(_navAskedFrom, pos.Lat, pos.Lon, DateTime.UtcNow - _navAskedAt)) return;
        // The time and place are recorded before sending, so a failed request still waits out the
        // two minutes instead of retrying on every poll.
        _navAskedAt = DateTime.UtcNow;
        _navAskedFrom = (pos.Lat, pos.Lon);

        // The request id passed here selects the entry layout in OnNavaidList's Stride. A new list
        // kind needs its own case there, or its packets are ignored.
        Check(_lib.RequestFacilitiesList(_handle, Facility.ListVor, 64), "VOR list request");
        Check(_lib.RequestFacilitiesList(_handle, Facility.ListNdb, NdbRequest), "NDB list request");
        Check(_lib.RequestFacilitiesList(_handle, Facility.ListWaypoint, WaypointRequest), "waypoint list request");
    }

    void OnNavaidList(ReadOnlySpan<byte> buf)
    {
        if (buf.Length < 28 || _lib is null) return;
        uint requestId = U32(buf, 12);
        int ident = _lib.AirportIdentLength;

        // Ident, region and location (three doubles) come first in every entry, then
        // whatever the list type adds.
        int common = ident + 3 + 24;
        // Each list kind has its own entry size; an unknown request id gives 0 and the packet is
        // dropped.
        int Stride() => requestId switch
        {
            66 => common + 4,
            65 => common + 8,
            64 => common + 8 + 36,
            _ => 0,
        };
        int entry = Stride();
        if (entry == 0) return;

        int count = (int)U32(buf, 16);
        uint entryNumber = U32(buf, 20);
        uint outOf = U32(buf, 24);
        // Count is clamped to the entries that actually fit in the buffer, so a short packet can
        // never be read past its end.
        int room = (buf.Length - 28) / entry;
        if (count > room) count = room;

        SimPosition? now;
        lock (_gate) now = _last;

        int added = 0, dropped = 0;
        lock (_navaids)
        {
            for (int i = 0; i < count; i++)
            {
                int at = 28 + i * entry;
                int at2 = at + ident + 3; // skip the ident and the region
                double lat = F64(buf, at2), lon = F64(buf, at2 + 8);
                // 0,0 is taken as "no position" rather than a real spot in the ocean.
                if (!double.IsFinite(lat) || !double.IsFinite(lon) || (lat == 0 && lon == 0)) continue;

                // Until the aircraft's own position is known, nothing is filtered by distance.
                if (now is { } n && Nm(n.Lat, n.Lon, lat, lon) > KeepWithinNm) continue;
                string ident0 = Cstr(buf.Slice(at, ident)).Trim().ToUpperInvariant();
                if (ident0.Length == 0) continue;

                string kind = "fix"; double mhz = double.NaN, course = double.NaN, magVar = double.NaN;
                if (requestId == WaypointRequest)
                {
                    // Waypoints are many; keep their count bounded.
                    if (_navFixes >= MaxFixes) continue;
                }
                else
                {
                    // Radio aids and waypoints have separate caps, so a flood of waypoints cannot
                    // crowd out the beacons.
                    if (_navRadio >= MaxRadio) continue;
                    // Frequencies come in Hz: an NDB's is kept in kHz, a VOR's in MHz.
                    uint freq = U32(buf, at2 + 28);
                    if (requestId == NdbRequest) { kind = "ndb"; mhz = Math.Round(freq / 1000.0, 1); }
                    else
                    {
                        uint altType = U32(buf, at2 + 32);
                        mhz = Math.Round(freq / 1e6, 2);
                        bool isVor = (altType & 1) != 0, isLoc = (altType & 2) != 0;
                        bool isGs = (altType & 4) != 0, isDme = (altType & 8) != 0;
                        // A localizer with a glideslope counts as ils, and DME alone counts as
                        // dme. Anything unflagged is shown as a vor.
                        kind = isLoc ? (isGs ? "ils" : "loc") : isVor ? (isDme ? "vordme" : "vor") : isDme ? "dme" : "vor";
                        if (isLoc)
                        {
                            float loc = BitConverter.ToSingle(buf.Slice(at2 + 36, 4));
                            course = double.IsFinite(loc) ? Math.Round(loc, 1) : double.NaN;
                            float mv = BitConverter.ToSingle(buf.Slice(at2 + 24, 4));
                            magVar = double.IsFinite(mv) ? Math.Round(mv, 1) : double.NaN;
                        }
                    }
                }

                // Coordinates in the key are rounded to 3 decimals, so the same aid sent again in
                // a later list is recognised and not counted twice.
                string key = $"{kind}|{ident0}|{lat:0.###},{lon:0.###}";
                if (_navaids.ContainsKey(key)) continue;
                _navaids[key] = new SimNavaid(ident0, kind, Math.Round(lat, 6), Math.Round(lon, 6), mhz, course, magVar);
                // These counters must move in step with the dictionary, here and on removal, or
                // the caps drift.
                if (kind == "fix") _navFixes++; else _navRadio++;
                added++;
            }

            // Once the whole list is in, drop what is now out of range.
            if (entryNumber + 1 >= outOf && now is { } here)
                foreach (var (key, n) in _navaids.Where(kv => Nm(here.Lat, here.Lon, kv.Value.Lat, kv.Value.Lon) > KeepWithinNm).ToList())
                {
                    _navaids.Remove(key);
                    if (n.Kind == "fix") _navFixes--; else _navRadio--;
                    dropped++;
                }
        }
        // Changes accumulate across packets, so the event still fires at the end of the list even
        // if only an early packet changed anything.
        if (added > 0 || dropped > 0) _navChanged++;

        // The whole of the list only once it has all arrived, however long that takes.
        if (entryNumber + 1 >= outOf && _navChanged > 0)
        {
            _navChanged = 0;
            // This is a copied snapshot taken under the lock, handed to listeners on another
            // thread.
            var all = KnownNavaids;
            Say("info", $"navaids from the sim: {all.Count} within {KeepWithinNm:0} nm ({all.Count(n => n.Kind == "fix")} waypoints)");
            Invoke("Navaids", () => Navaids?.Invoke(all));
        }
    }

    /// <summary>
    /// The things around the user, answered once the sim has sent its last reply to
    /// the request. The radius is clamped so a scan cannot ask for the whole world in
    /// one breath. done() gets null at once if the loaded build cannot scan.
    /// </summary>
    public void ScanObjects(int kind, uint radiusMetres, Action<IReadOnlyList<SimNearbyObject>?> done)
    {
        if (!_connected || _sendLib?.HasObjectScan != true)
        {
            SafeCall(() => done(null)); return;
        }
        // The radius is capped at 200 km.
        Queue(new ScanObjectsCmd(kind, Math.Min(radiusMetres, 200_000), done));
    }

    bool OnObjectScan(ReadOnlySpan<byte> buf)
    {
        if (buf.Length < 40 || U32(buf, 12) != ScanRequest || _scanning is not { } scan) return false;
        uint objectId = U32(buf, 16), entryNumber = U32(buf, 28), outOf = U32(buf, 32);
        // An entry shorter than 320 bytes is skipped but still counts toward completion. Below 576
        // bytes the ATC id is left empty.
        if (buf.Length >= 320) scan.Found.Add(new SimNearbyObject(objectId,
            Cstr(buf.Slice(40, 256)).Trim(), F64(buf, 296), F64(buf, 304), F64(buf, 312),
            buf.Length >= 576 ? Cstr(buf.Slice(320, 256)).Trim() : ""));
        // Clearing _scanning first lets a new scan be queued from inside done().
        if (entryNumber >= outOf)
        {
            _scanning = null;
            SafeCall(() => scan.Done(scan.Found));
        }
        return true;
    }

    /// <summary>Hold a placed object still in the sky, or let it be moved again.</summary>
    public bool FreezeObject(uint id, bool on)
    {
        if (!CanPlaceObjects) return false;
        foreach (var name in new[] { "FREEZE_LATITUDE_LONGITUDE_SET", "FREEZE_ALTITUDE_SET", "FREEZE_ATTITUDE_SET" })
            Queue(new ObjectEventCmd(id, name, on ? 1u : 0u));
        return true;
    }

    // Whether the placement whose done() is running right now was refused by the sim,
    // rather than lost. Read it from inside done().
    public bool PlaceWasRefused { get; private set; }

    void DoneNull(CreateObjectCmd c, bool refused)
    {
        // The flag holds only while done() runs; finally resets it even if done() throws.
        PlaceWasRefused = refused;
        try { SafeCall(() => c.Done(null)); }
        finally { PlaceWasRefused = false; }
    }

    /// <summary>Whether this SimConnect version can put a model in the world, and how many we've done so.</summary>
    public bool CanPlaceObjects => _connected && (_sendLib?.HasObjects ?? false);
    public int ObjectCount => Volatile.Read(ref _objectCount);

    /// <summary>
    /// Put a model in the world for the sim to draw - its AI-without-an-AI-pilot kind, which
    /// accepts control events, so it can be moved afterwards. done() is called from the
    /// worker thread with the id, or null if the sim refuses. Returns false right away if
    /// the load hasn't the call, the model is unnamed, or the numbers aren't finite.
    /// </summary>
    public bool PlaceObject(string title, string livery, double lat, double lon, double altFt,
        double heading, bool onGround, Action<uint?> done)
    {
        if (!CanPlaceObjects || string.IsNullOrWhiteSpace(title) || !double.IsFinite(lat)
            || !double.IsFinite(lon) || !double.IsFinite(altFt)) return false;
        if (Outside("object " + title.Trim())) return false;
        if (!TakeObjectSlot(title)) return false;
        var place = new SimConnectLibrary.InitPosition
        {
            Latitude = lat, Longitude = lon, AltitudeFt = altFt,
            Heading = double.IsFinite(heading) ? heading : 0
            , OnGround = onGround ? 1u : 0
        };
        Queue(new CreateObjectCmd(title.Trim(), livery?.Trim() ?? "", place, done, null));
        return true;
    }

    // More placements than the sim will hold are no count we keep - decide it on the
    // caller's thread, on a number that comes straight back down when the sim refuses.
    bool TakeObjectSlot(string title)
    {
        // The increment comes first, so two threads cannot both slip under the cap. An overflow
        // undoes its own increment.
        if (Interlocked.Increment(ref _objectCount) <= ObjectCap) return true;
        Interlocked.Decrement(ref _objectCount);
        Say("info", $"{ObjectCap} objects are already in the world; {title.Trim()} was not placed");
        return false;
    }

    /// <summary>
    /// Whether this SimConnect version can put its own aircraft model in the world at all.
    /// </summary>
    public bool CanPlaceAircraft => _connected && (_sendLib?.HasNonAtcAircraft ?? false);

    /// <summary>
    /// Put an aircraft model in the sky, with a tail number, attitude and airspeed.
    /// Everything else - control events, moving, removing - works exactly as for
    /// PlaceObject's object; done() gets the id.
    /// </summary>
    public bool PlaceAircraft(string title, string livery, string tail, double lat, double lon,
        double altFt, double heading, double pitch, double bank, bool onGround, double kt,
        Action<uint?> done)
    {
        static double F(double v) => double.IsFinite(v) ? v : 0;
        if (!CanPlaceAircraft || string.IsNullOrWhiteSpace(title) || !double.IsFinite(lat)
            || !double.IsFinite(lon) || !double.IsFinite(altFt)) return false;
        if (Outside("aircraft " + title.Trim())) return false;
        if (!TakeObjectSlot(title)) return false;
        var place = new SimConnectLibrary.InitPosition
        {
            Latitude = lat, Longitude = lon, AltitudeFt = altFt,
            Heading = F(heading), Pitch = F(pitch), Bank = F(bank),
            OnGround = onGround ? 1u : 0, AirspeedKt = (uint)Math.Clamp(F(kt), 0, 2000)
        };
        Queue(new CreateObjectCmd(title.Trim(), livery?.Trim() ?? "", place, done, tail ?? ""));
        return true;
    }

    /// <summary>
    /// Set named sim variables on a placed object. `vars` pairs each variable with its units;
    /// the definition is built once per distinct list and reused, so calling it every frame
    /// costs a packet, not a registration. Values and variables must be the same length.
    /// </summary>
    public bool SetObjectValues(uint id, string key, IReadOnlyList<(string Name, string Units)> vars, double[] values)
    {
        // Every value must be finite, or nothing at all is sent.
        if (!CanPlaceObjects || vars.Count == 0 || vars.Count != values.Length || values.Any(v => !double.IsFinite(v))) return false;
        Queue(new SetObjectValuesCmd(id, key, vars.ToArray(), values));
        return true;
    }

    /// <summary>
    /// Trigger a named event on one placed object - an airport light's ON_USER_1 to light it,
    /// OFF_USER_1 to put it out. Each distinct name is mapped to an event id on first use.
    /// </summary>
    public bool SendObjectEvent(uint id, string name, uint data = 0)
    {
        if (!CanPlaceObjects || string.IsNullOrWhiteSpace(name)) return false;
        Queue(new ObjectEventCmd(id, name.Trim(), data));
        return true;
    }

    /// <summary>
    /// Move a placed object - latitude, longitude, altitude in feet, heading true. The sim has
    /// no single call for that, so it's written to the object's position input in one packet.
    /// </summary>
    public bool MoveObject(uint id, double lat, double lon, double altFt, double heading)
    {
        if (!CanPlaceObjects || !double.IsFinite(lat) || !double.IsFinite(lon) || !double.IsFinite(altFt)) return false;
        Queue(new MoveObjectCmd(id, lat, lon, altFt, double.IsFinite(heading) ? heading : 0));
        return true;
    }

    /// <summary>Take a placed object back out of the sky.</summary>
    public bool RemoveObject(uint id)
    {
        if (!CanPlaceObjects) return false;
        Queue(new RemoveObjectCmd(id));
        return true;
    }

    public void ListObjects(int kind, Action<IReadOnlyList<SimObjectTitle>?> done)
    {
        if (!_connected || _sendLib?.HasObjectList != true) { SafeCall(() => done(null)); return; }
        Queue(new ListObjectsCmd(kind, done));
    }

    // ---- everything below runs on the worker thread, the only one SimConnect tolerates.

    unsafe void DoObject(Outgoing o)
    {
        var lib = _lib!;
        switch (o)
        {
            case CreateObjectCmd c:
            {
                uint sendId = _nextSpawn;
                // Request ids cycle through the spawn band and wrap back to its first id.
                _nextSpawn = _nextSpawn >= SpawnRequestLast ? SpawnRequestFirst : _nextSpawn + 1;
                // An id still awaiting an answer is not reused. That placement fails instead, so
                // two commands never share one reply.
                int hr = _creating.ContainsKey(sendId) ? -1
                    : c.Tail is null ? lib.CreateObject(_handle, c.Title, c.Livery, c.At, sendId)
                    : lib.CreateNonAtcAircraft(_handle, c.Title, c.Livery, c.Tail, c.At, sendId);
                // A failed send hands the slot straight back, and done() gets null.
                if (_creating.ContainsKey(sendId) || !Check(hr, c.What))
                { Interlocked.Decrement(ref _objectCount); DoneNull(c, false); return; }
                _abandoned.Remove(sendId);  // a recycled identifier belongs to this command now
                // The packet token is kept so CreateRefused can match a refusal to this placement.
                _creating[sendId] = (c, DateTime.UtcNow, LastPacket());
                break;
            }
            case MoveObjectCmd m:
            {
                if (!_objects.Contains(m.Id)) break;   // out of the sky already - no packet to waste
                if (!_moveDefined)
                {
                    foreach (var (name, units) in new[] { ("PLANE LATITUDE", "degrees"),
                        ("PLANE LONGITUDE", "degrees"), ("PLANE ALTITUDE", "feet"),
                        ("PLANE HEADING DEGREES TRUE", "degrees") })
                        if (!Check(lib.AddToDataDefinition(_handle, ObjectMoveDefine, name, units, DataType.Float64, 0, NA), $"object move {name}")) return;
                    _moveDefined = true;
                }
                // The values must be in the same order as the four variables in the definition.
                Span<double> v = stackalloc double[] { m.Lat, m.Lon, m.AltFt, m.Heading };
                Check(lib.SetDataOnObject(_handle, ObjectMoveDefine, m.Id, v), m.What);
                break;
            }
            case SetObjectValuesCmd v:
            {
                if (!_objects.Contains(v.Id)) break;
                if (!_valueDefines.TryGetValue(v.Key, out var def))
                {
                    if (_valueDefines.Count >= 100)   // the 7600–7699 band is all ours
                    { Say("warn", $"too many kinds of object values; {v.Key} is not set"); break; }
                    // Define ids come from the count; keys are never removed, so each key keeps a
                    // unique id within the band.
                    def = ((uint)(ObjectValuesDefineFirst + _valueDefines.Count), v.Vars.Length);
                    foreach (var (name, units) in v.Vars)
                        if (!Check(lib.AddToDataDefinition(_handle, def.Define, name, units, DataType.Float64, 0, NA), $"object values {v.Key}: {name}")) return;
                    _valueDefines[v.Key] = def;
                }
                if (def.Count != v.Values.Length) break;   // a key reused for a different list
                Check(lib.SetDataOnObject(_handle, def.Define, v.Id, v.Values), v.What);
                break;
            }
            case RemoveObjectCmd rm:
            {
                // The count is decremented only for ids still in _objects, so a double remove
                // cannot push it below the real number.
                if (!_objects.Remove(rm.Id)) break;         // not placed by us, or already removed
                Interlocked.Decrement(ref _objectCount);
                Check(lib.RemoveObject(_handle, rm.Id, ObjectRemoveRequest), rm.What);
                break;
            }
            case ObjectEventCmd ev:
            {
                if (!_objects.Contains(ev.Id)) break;
                if (!_eventIds.TryGetValue(ev.Name, out var evId))
                {
                    // Event ids are assigned in first-use order from SendIdBase and never reused
                    // for another name.
                    evId = SendIdBase + (uint)_eventIds.Count;   // far from the requests and scans
                    if (!Check(lib.MapClientEventToSimEvent(_handle, evId, ev.Name), ev.What)) return;
                    _eventIds[ev.Name] = evId;
                }
                Check(lib.TransmitClientEventTo(_handle, ev.Id, evId, ev.Data), ev.What);
                break;
            }
            case ScanObjectsCmd sc:
            {
                // A second scan while one is running gets null straight away; it is not queued
                // behind the first.
                if (_scanning is not null) { SafeCall(() => sc.Done(null)); break; }  // one at a time
                if (!_scanDefined)
                {
                    // TITLE and ATC ID are read as 256-byte strings.
                    if (!Check(lib.AddToDataDefinition(_handle, ScanDefine, "TITLE", null, DataType.String256, 0, NA), "scan TITLE")) { SafeCall(() => sc.Done(null)); break; }
                    foreach (var (name, units) in new[] { ("PLANE LATITUDE", "degrees"), ("PLANE LONGITUDE", "degrees"), ("PLANE ALTITUDE", "feet") })
                        if (!Check(lib.AddToDataDefinition(_handle, ScanDefine, name, units, DataType.Float64, 0, NA), $"scan {name}")) { SafeCall(() => sc.Done(null)); return; }
                    if (!Check(lib.AddToDataDefinition(_handle, ScanDefine, AtcIdVariable, null, DataType.String256, 0, NA), "scan ATC ID")) { SafeCall(() => sc.Done(null)); return; }
                    _scanDefined = true;
                }
                if (Check(lib.RequestDataOnObjectType(_handle, ScanRequest, ScanDefine, sc.RadiusMetres, sc.Kind), sc.What))
                    _scanning = (sc.Done, new List<SimNearbyObject>(), DateTime.UtcNow);
                else SafeCall(() => sc.Done(null));
                break;
            }
            case ListObjectsCmd li:
            {
                if (_listing is not null) { SafeCall(() => li.Done(null)); break; }  // one at a time
                if (Check(lib.ListObjects(_handle, ObjectListRequest, li.Kind), li.What))
                    _listing = (li.Done, new List<SimObjectTitle>(), DateTime.UtcNow);
                else SafeCall(() => li.Done(null));
                break;
            }
        }
    }

    // A placement, scan or listing the sim never finishes still has to come back, so the
    // caller gets its done() either way.
    void ExpireObjects(DateTime now)
    {
        // A placement the sim went quiet on frees its slot; its request id is remembered
        // as abandoned so a late answer is not taken for a new placement.
        foreach (var (sendId, item) in _creating.Where(kv => now - kv.Value.Sent > TimeSpan.FromSeconds(10)).ToList())
        {
            _creating.Remove(sendId);
            // The abandoned set is bounded by clearing it whole once it reaches 256.
            if (_abandoned.Count >= 256) _abandoned.Clear();
            _abandoned.Add(sendId);
            Interlocked.Decrement(ref _objectCount);
            Say("info", $"the sim never answered placing {item.Command.Title}");
            DoneNull(item.Command, false);
        }
        if (_scanning is { } scan && now - scan.Sent > TimeSpan.FromSeconds(10))
        { _scanning = null; SafeCall(() => scan.Done(scan.Found)); }
        if (_listing is { } list && now - list.Sent > TimeSpan.FromSeconds(15))
        { _listing = null; SafeCall(() => list.Done(list.Found.Count > 0 ? list.Found : null)); }
    }

    // The sim refused the packet that carried a placement: that placement will not be answered.
    bool CreateRefused(uint sendId)
    {
        // Removing inside the foreach is only sound because the loop returns straight after.
        foreach (var (id, item) in _creating)
            if (item.Token == sendId && sendId != 0)
            {
                _creating.Remove(id);   // the sim will not answer - hand the slot back
                Interlocked.Decrement(ref _objectCount);
                DoneNull(item.Command, true);
                return true;
            }
        return false;
    }
}
