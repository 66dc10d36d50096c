/*
 * Assembles one airport's facility data at a time, runs an extra "card" facility download that
 * only logs what it gets, and queues commands, variable writes, reads and cockpit-control requests
 * for the sim. Public calls normalise their input, push work onto `_factsWanted` (under `_gate`)
 * or `_out`, and set `_wake`. The woken loop then calls `SendFactsRequest` and `SendCardProbe`,
 * and the receive handlers claim replies by the request id at byte 12. A facts build fills group
 * by group until every group's end arrives or fifteen seconds pass. `FinishFacts` then raises
 * `AirportFactsReady` and wakes the loop for the next airport. Anything that will never be sent is
 * answered with null through `Fail`, and `ResetCommands` does the same for everything tied to a
 * lost link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZensaVio.Sim;

/// <summary>
/// Talks to the flight simulator over SimConnect: the aircraft's state, one
/// airport's facts at a time, and the commands, writes, and reads queued for
/// the sim on its own thread.
/// </summary>
public sealed partial class SimService : IDisposable
{
    /// <summary>
    /// One airport's facts arrived: its elevation and transition level, its
    /// parking counts, its frequencies with their names, its approaches, and
    /// its runways.
    /// </summary>
    public event Action<SimAirportFacts>? AirportFactsReady;

    /// <summary>
    /// Facility definition ids for the airport facts: group g is defined under FactsFirst + g,
    /// once, the first time `SendFactsRequest` needs it.
    /// </summary>
    private const uint FactsFirst = 7400; // one definition per group

    /// <summary>
    /// Start of the facts request ids; each generation takes a block of `FactsGroups.Length` ids,
    /// one per group.
    /// </summary>
    private const uint FactsReqFirst = 7500;

    // Each facility download gets a fresh request id from this window of
    // generations, so a late answer to an old ask carries an id with no asker
    // and is dropped, and two airports can never share an id at once.
    private const uint FactsGens = 8;
    /// <summary>
    /// Generation of the airport now being asked for, cycling 0..7; it is advanced before each
    /// airport's requests go out, and `OnFactsData` and `OnFactsEnd` compare replies against it.
    /// </summary>
    private uint _factsGen;

    // What is being assembled while its data comes back, and when the ask
    // went out — a sim that never answers is moved on from on a timer.
    private FactsBuild? _factsBuild;
    /// <summary>
    /// Compared with the current time in `SendFactsRequest` to give up on a build after fifteen
    /// seconds.
    /// </summary>
    private DateTime _factsSentAt;
    /// <summary>
    /// Set on the first send so the facility definitions are added only once; nothing in this part
    /// clears it.
    /// </summary>
    private bool _factsDefined;

    /// <summary>
    /// The card probe's facility definitions and requests both use CardProbeFirst + group index, so
    /// one id names both the group and its answer.
    /// </summary>
    private const uint CardProbeFirst = 7300;
    /// <summary>
    /// Single pending slot: a second `ProbeCard` before `SendCardProbe` runs replaces the first
    /// airport.
    /// </summary>
    private string? _cardProbe;
    private bool _cardProbeDefined;
    /// <summary>
    /// Set after the first DME ask; it is not cleared here, so only the first ILS ident with a
    /// non-empty name triggers that ask.
    /// </summary>
    private bool _cardProbeVorAsked;

    private const int RecvEnumerateInputEvents = 34;
    private const int RecvSubscribeInputEvent = 36;
    private const uint FirstEventId = 1000;
    private const uint FirstSetDefine = 1000;
    private const uint FirstReadDefine = 3000;
    private const uint InputEventsRequest = 63;
    /// <summary>
    /// 0 or 1, swapped with `Interlocked` so the queue-full warning is said once; `ResetCommands`
    /// sets it back to 0.
    /// </summary>
    private int _queueFullSaid;
    /// <summary>
    /// Makes `Outside` report only once; nothing here sets it back.
    /// </summary>
    private volatile bool _outsideSaid;
    /// <summary>
    /// A cockpit-control listing being collected: the callback, what has arrived so far, and when
    /// it started; `ResetCommands` answers it with null.
    /// </summary>
    private (Action<IReadOnlyList<SimInputEvent>> Done, List<SimInputEvent> Acc, DateTime Started)? _inputs;

    /// <summary>
    /// Only names with this prefix pass `SetUiVar` and `ReadUiVars`, which skip the in-aircraft
    /// check that the other writes make.
    /// </summary>
    public const string UiVarPrefix = "L:ZENSAVIO_UI_";

    // ------------------------------------------------------------------
    // SimConnect message ids we care about.
    // ------------------------------------------------------------------
    private const int RecvException = 1;
    private const int RecvOpen = 2;
    private const int RecvQuit = 3;
    private const int RecvEvent = 4;
    private const int RecvSimObjectData = 8;
    private const int RecvSystemState = 15;
    private const uint SimEvent = (uint)SysEvent.Sim;
    private const uint SimStateRequest = 20;
    private const uint PauseEvent = (uint)SysEvent.Pause;
    private const uint CrashedEvent = (uint)SysEvent.Crashed;

    private const int RecvAirportList = 18;

    private const int DataTypeFloat64 = SimConnectLibrary.DataTypeFloat64;

    private const int PeriodSecond = SimConnectLibrary.PeriodSecond;

    private const int FacilityListAirport = SimConnectLibrary.FacilityListAirport;

    // SimConnect's "no request" sentinel (SIMCONNECT_UNUSED).
    private const uint Unused = unchecked((uint)-1);

    // Object id of the pilot's own aircraft (SIMCONNECT_OBJECT_ID_USER).
    private const uint UserAircraft = 0;

    /// <summary>
    /// Define ids name data definitions and Request ids name requests; each state read has a pair,
    /// e.g. `PositionDefine` 1 with `PositionRequest` 1, and `GroundDefine` 2 with `GroundRequest`
    /// 3.
    /// </summary>
    private const uint PositionDefine = 1;
    private const uint PositionRequest = 1;
    private const uint AirportRequest = 2;
    private const uint GroundDefine = 2;
    private const uint GroundRequest = 3;
    private const uint TouchdownDefine = 3;
    private const uint TouchdownRequest = 4;
    private const uint FlightDefine = 4;
    private const uint FlightRequest = 5;
    private const uint AircraftDefine = 5;
    private const uint AircraftRequest = 6;
    private const uint KindDefine = 6;
    private const uint KindRequest = 7;
    private const uint SpeedsDefine = 58;
    private const uint SpeedsRequest = 85;
    private const uint CameraDefine = 7;
    private const uint CameraRequest = 8;
    private const uint AvatarDefine = 50;
    private const uint AvatarRequest = 80;
    private const uint ApproachDefine = 41;
    private const uint ApproachRequest = 61;
    private const uint IlsDefine = 51;
    private const uint IlsRequest = 81;
    private const uint TouchCondDefine = 52;
    private const uint TouchCondRequest = 82;

    private const int DataTypeString32 = SimConnectLibrary.DataTypeString32;
    private const int DataTypeString256 = SimConnectLibrary.DataTypeString256;
    private const int PeriodOnce = SimConnectLibrary.PeriodOnce;
    private const int PeriodSimFrame = SimConnectLibrary.PeriodFrame;
    private const uint FlagChanged = 1;

    private const uint GroundAskRequest = 60;

    private const int SOk = 0;
    /// <summary>
    /// The COM HRESULT E_FAIL, written as a signed int.
    /// </summary>
    private const int EFail = -2147467259; // 0x80004005

    private const int RetryMs = 3000;
    private const int WakeTimeoutMs = 1000;

    private Thread? _thread;
    private bool _disposed;
    private volatile bool _stuck;
    private SimConnectLibrary? _lib;
    private IntPtr _handle = IntPtr.Zero;
    private bool _airportsWanted;
    private bool _waitNoted;
    private int? _lastOpenFailure;

    // The link and the aircraft state, for other threads.
    private volatile bool _connected;
    private SimPosition? _last;
    private volatile bool _inFlight;
    private volatile bool _inFlightShown;
    private volatile bool _onFoot;

    private bool _nowhere;
    private volatile bool _paused;
    private volatile bool _replay;

    private const int RecvFlowEvent = 39;

    private bool _groundOk;

    private volatile bool _waterKind;

    private (string Icao, double Stops, double Lat, double Lon, string Class, bool Floats)? _kindRaw;
    public const int WaterSurface = 2;
    private bool _touchCondOk;
    private bool _aircraftOk;
    private bool _kindOk;
    private bool _speedsOk;

    private bool _learnWanted;
    private bool _learning;

    public const int IdleSnapshotMs = 3000;
    public const int HeldSnapshotMs = 15000;
    /// <summary>
    /// Static, so these process ids are shared by every SimService instance.
    /// </summary>
    private static int _pid2024;
    private static int _pid2020;
    private static int _pidDeck;
    private int _openPid;

    private static long _checkedAt;
    private static long _snapAt;

    /// <summary>
    /// A second library handle used for the write side; `CanSend` and the input-event checks ask
    /// it, not `_lib`, what it supports.
    /// </summary>
    private SimConnectLibrary? _sendLib;
    private IntPtr _sendHandle = IntPtr.Zero;

    private const double LastDescentMinFpm = 20;
    private const double LastDescentMaxAgeS = 8;
    private const double RealAirspeedKt = 40;
    private double _lastDescentFpm;

    private const int RecvEventFrame = 7;
    private const uint FrameEvent = (uint)SysEvent.Frame;
    private const int RecvEventObjectAddRemove = 5;
    private const int RecvEventFilename = 6;
    private const uint ObjectAddedEvent = (uint)SysEvent.ObjectAdded;
    private const uint FlightSavedEvent = (uint)SysEvent.FlightSaved;
    private const uint PositionChangedEvent = (uint)SysEvent.PositionChanged;
    private volatile bool _framesWanted;
    private bool _framesOn;
    private bool _framesRefusedSaid;

    private const uint IlsRunwayDefine = 54;
    private const uint IlsVorDefine = 55;
    /// <summary>
    /// ILS requests use 4200..4399, runway requests 4100..4163 and layout requests 2000..2063, so
    /// these windows do not overlap.
    /// </summary>
    private const uint IlsRequestFirst = 4200;
    private const uint IlsRequestCount = 200;
    private bool _ilsOk;
    private IlsBuild? _ilsBuild;
    private DateTime _ilsSentAt;
    private bool _ilsSizeSaid;

    private const uint InstrFlightDefine = 8;
    private const uint InstrBugsDefine = 9;
    private const uint InstrOutsideDefine = 10;
    private const uint InstrFlightRequest = 21;
    private const uint InstrBugsRequest = 22;
    private const uint InstrOutsideRequest = 23;
    private const uint InstrApproachDefine = 11;
    private const uint InstrRouteDefine = 12;
    private const uint InstrRadioDefine = 13;
    private const uint InstrWeatherDefine = 14;
    private const uint InstrNamesDefine = 15;
    private const uint InstrApproachRequest = 24;
    private const uint InstrRouteRequest = 25;
    private const uint InstrRadioRequest = 26;
    private const uint InstrWeatherRequest = 27;
    private const uint InstrNamesRequest = 28;
    private const int NameBytes = 32;
    private const int PeriodNever = SimConnectLibrary.PeriodNever;
    private const uint InstrFrameInterval = 5;
    public const int NavRadios = 4;
    public const int ApproachVarsEach = 6;
    private bool _instrFlightOk;
    private bool _instrBugsOk;
    private bool _instrOutsideOk;
    private bool _instrApproachOk;
    private bool _instrRouteOk;
    private bool _instrRadioOk;
    private bool _instrWeatherOk;
    private bool _instrNamesOk;
    private const int FuelGroupBit = 4;
    private int _instrVersion;

    private const int RecvFacilityData = 28;
    private const int RecvFacilityDataEnd = 29;

    private const uint LayoutDefine = 42;
    private const uint LayoutRequestFirst = 2000;
    private const uint LayoutRequestCount = 64;
    private bool _layoutOk;
    private DateTime _layoutSentAt;
    private LayoutBuild? _layoutBuild;

    public const int MailboxBytes = 1536;
    private const int MailboxSlots = 256;
    private const uint MailboxWriteDefine = 7300;
    private const uint MailboxWatchDefine = 7301;
    private const uint MailboxWatchRequest = 7004;
    private bool _mailboxDefined;
    private bool _mailboxWatchOk;
    private double _mailboxSeq;
    private bool _panelOpen;

    private const int RecvVorList = 19;
    private const int RecvNdbList = 20;
    private const int RecvWaypointList = 21;
    private const int FacilityListWaypoint = SimConnectLibrary.FacilityListWaypoint;
    private const int FacilityListNdb = SimConnectLibrary.FacilityListNdb;
    private const int FacilityListVor = SimConnectLibrary.FacilityListVor;
    private const uint VorRequest = 64;
    private const uint NdbRequest = 65;
    private const uint WaypointRequest = 66;
    private const int MaxFixes = 30_000;
    private const int MaxRadio = 20_000;

    /// <summary>
    /// Nearest fixes are kept within 250 nm, and a new download starts once the aircraft is 100 nm
    /// from `_navAskedFrom`.
    /// </summary>
    public const double KeepWithinNm = 250;
    public const double AskAgainAfterNm = 100;

    private volatile bool _navWanted;

    /// <summary>
    /// Where the nearest-fix download was last started from, so the next ask
    /// re-downloads once the aircraft has gone <see cref="AskAgainAfterNm"/>.
    /// Null until the first download.
    /// </summary>
    private (double Lat, double Lon)? _navAskedFrom;
    private int _navFixes;
    private int _navRadio;
    private int _navChanged;

    public const int MaxObjects = 40;

    private const int RecvAssignedObjectId = 12;
    private const int RecvObjectList = 38;
    private const uint ObjectListRequest = 7000;
    private const uint ObjectRemoveRequest = 7001;
    private const uint SpawnRequestFirst = 6000;
    private const uint ObjectMoveDefine = 7100;
    private const uint ObjectValuesDefineFirst = 7600;

    private const int RecvSimObjectDataByType = 9;
    private const uint ScanRequest = 7002;
    private const uint ScanDefine = 7200;
    private bool _scanDefined;
    private (Action<IReadOnlyList<SimNearbyObject>> Done, List<SimNearbyObject> Found, DateTime Sent)? _scanning;

    /// <summary>
    /// ThreadStatic, so each thread sees its own value of this flag.
    /// </summary>
    [ThreadStatic]
    private static bool _placeWasRefused;
    private bool _moveDefined;
    private (Action<IReadOnlyList<SimObjectTitle>> Done, List<SimObjectTitle> Found, DateTime Sent)? _listing;
    /// <summary>
    /// Changed with `Interlocked`; `Fail` takes one off for a create command that is dropped before
    /// it is sent.
    /// </summary>
    private int _objectCount;

    private const uint RunwaysDefine = 56;
    private const uint RunwaysRequestFirst = 4100;
    private const uint RunwaysRequestCount = 64;
    private bool _runwaysOk;
    private RunwaysBuild? _runwaysBuild;
    private DateTime _runwaysSentAt;
    private bool _runwaysSizeSaid;

    public void WantAirportFacts(string icao)
    {
        // Null becomes empty, and the code is trimmed and upper-cased, so " egll " and "EGLL" are
        // the same ask.
        icao = (icao ?? "").Trim().ToUpperInvariant();
        // Codes shorter than 3 or longer than 8 characters are ignored without an answer.
        if (icao.Length is < 3 or > 8) return;
        lock (_gate)
        {
            // `_factsAsked` keeps each code to one ask: a repeat returns here until a timed-out
            // build removes the code again.
            if (!_factsAsked.Add(icao)) return;
            _factsWanted.Enqueue(icao);
        }

        // The wake may come after disposal; the resulting `ObjectDisposedException` is swallowed
        // so a late call does not throw.
        try { _wake.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Sends the next wanted airport's facility download, or moves on
    /// from one the sim never finished.</summary>
    private void SendFactsRequest()
    {
        // Without an open link there is nothing to send to, and the queue is left as it is.
        if (_handle == IntPtr.Zero) return;

        if (_factsBuild != null)
        {
            if (DateTime.UtcNow - _factsSentAt < TimeSpan.FromSeconds(15))
                return; // still waiting

            // After fifteen seconds without every group's end, the build is given up on.
            Say("info", "the sim did not finish sending " + _factsBuild.Icao + "'s airport data; moving on");

            // When `Left` is still at least the group count, the code is removed from
            // `_factsAsked` so a later `WantAirportFacts` can queue it again, and no event is
            // raised; otherwise `FinishFacts` publishes the partial facts.
            if (_factsBuild.Left >= FactsGroups.Length)
            {
                lock (_gate) _factsAsked.Remove(_factsBuild.Icao);
                _factsBuild = null;
            }
            else
            {
                FinishFacts(); // whatever arrived is the facts
            }
        }

        string? icao;
        // Only one airport is in flight at a time: a new one is dequeued only when `_factsBuild`
        // is null.
        lock (_gate) if (!_factsWanted.TryDequeue(out icao)) return;

        if (!_factsDefined)
        {
            // Set before the fields are added, so a failing `Check` does not cause the fields to
            // be added twice.
            _factsDefined = true;
            for (uint g = 0; g < FactsGroups.Length; g++)
                foreach (var field in FactsGroups[g])
                    Check(_lib!.AddToFacilityDefinition(_handle, FactsFirst + g, field),
                        "airport data field " + field);
        }

        _factsBuild = new FactsBuild { Icao = icao };
        _factsSentAt = DateTime.UtcNow;
        // Example: if `FactsGroups` had 4 groups and the generation moved to 2, group 3 would be
        // asked with id 7500 + 2*4 + 3 = 7511.
        _factsGen = (_factsGen + 1) % FactsGens;
        for (uint g = 0; g < FactsGroups.Length; g++)
            Check(_lib!.RequestFacilityData(_handle, FactsFirst + g,
                FactsReqFirst + _factsGen * (uint)FactsGroups.Length + g, icao, ""), "airport data request");
    }

    /// <summary>Every reply in the generation being waited on is stored; a reply
    /// from an older generation is consumed and dropped. True when the id is ours.</summary>
    private bool OnFactsData(ReadOnlySpan<byte> buf)
    {
        // A reply shorter than the 40-byte header cannot carry data and is left for other
        // handlers.
        if (buf.Length < 40) return false;
        // The request id sits at byte offset 12 of the received message.
        uint assigned = U32(buf, 12);
        // Ids outside all eight generations' blocks belong to another download, so false lets
        // other handlers try them.
        if (assigned < FactsReqFirst ||
            assigned >= FactsReqFirst + FactsGens * (uint)FactsGroups.Length) return false;

        var b = _factsBuild;
        // The generation is the id's offset divided by the group count; a mismatch or no build
        // means a stale answer, swallowed so no other handler takes it.
        if (b == null || (assigned - FactsReqFirst) / (uint)FactsGroups.Length != _factsGen)
            return true; // a stale generation — consumed, not stored

        var d = buf[40..];
        // The remainder picks the group; each case decodes by the payload's exact length and skips
        // any other size.
        uint group = (assigned - FactsReqFirst) % (uint)FactsGroups.Length;
        switch (group)
        {
            case 0:
                if (d.Length == 20)
                {
                    // Group 0, 20 bytes: a double elevation at 0, a float transition level at 8,
                    // then two ints for stands and jetways.
                    b.ElevationM = BitConverter.ToDouble(d[..8]);
                    b.TransitionM = Float32At(d, 8);
                    b.Stands = I32(d, 12);
                    b.Jetways = I32(d, 16);
                }
                break;

            case 1:
                // Group 1, 72 bytes: an int at 0, a frequency int at 4 divided by 1e6, and a
                // 64-byte name.
                if (d.Length == 72)
                    b.Frequencies.Add(new AirportFrequency(I32(d, 0), I32(d, 4) / 1e6,
                        Cstr(d.Slice(8, 64)).Trim()));
                break;

            case 2:
                // Group 2, 12 bytes: only the first int is kept; duplicates are removed later in
                // `FinishFacts`.
                if (d.Length == 12)
                    b.Approaches.Add(I32(d, 0));
                break;

            case 3:
                // A 24-byte record starts a new runway, and the VASI and threshold counters
                // restart for it.
                if (d.Length == 24)
                {
                    b.Runways.Add(new AirportRunwayFacts(RunwayName(I32(d, 0), I32(d, 4)),
                        RunwayName(I32(d, 8), I32(d, 12)), Float32At(d, 16), Float32At(d, 20), 0, 0, 0, 0));
                    // Both counters restart here so the records that follow are counted from this
                    // runway.
                    b.Vasi = b.Threshold = 0;
                }
                else if (d.Length == 8 && b.Runways.Count > 0)
                {
                    // VASI records for the current runway are counted; a record with a non-zero
                    // first int fills the primary slot when its index is 0 or 1, and the secondary
                    // slot from index 2 on.
                    int vasi = b.Vasi++;
                    if (I32(d, 0) != 0)
                    {
                        var last = b.Runways[^1];
                        if (vasi >= 2)
                        {
                            // The negated test also treats NaN as unset; an already positive value
                            // is not overwritten.
                            if (!(last.PapiSecondary > 0))
                                last = last with { PapiSecondary = Float32At(d, 4) };
                        }
                        else if (!(last.PapiPrimary > 0))
                        {
                            last = last with { PapiPrimary = Float32At(d, 4) };
                        }
                        b.Runways[^1] = last;
                    }
                }
                else if (d.Length == 4 && b.Runways.Count > 0)
                {
                    var last = b.Runways[^1];
                    // The first 4-byte threshold record after a runway fills the primary value,
                    // and every later one overwrites the secondary value.
                    b.Runways[^1] = b.Threshold++ != 0
                        ? last with { ThresholdSecondaryM = Float32At(d, 0) }
                        : last with { ThresholdPrimaryM = Float32At(d, 0) };
                }
                break;
        }
        return true;
    }

    private bool OnFactsEnd(ReadOnlySpan<byte> buf)
    {
        // End messages need only the 16 bytes up to and including the request id.
        if (buf.Length < 16) return false;
        uint assigned = U32(buf, 12);
        if (assigned < FactsReqFirst ||
            assigned >= FactsReqFirst + FactsGens * (uint)FactsGroups.Length) return false;
        // A stale generation's end is consumed without counting it down.
        if ((assigned - FactsReqFirst) / (uint)FactsGroups.Length != _factsGen)
            return true;

        var b = _factsBuild;
        // Each current-generation end counts `Left` down once; at zero or below, the facts are
        // published.
        if (b != null && --b.Left <= 0) FinishFacts();
        return true;
    }

    /// <summary>Hands the assembled facts to the service and forgets the build.</summary>
    private void FinishFacts()
    {
        var b = _factsBuild;
        if (b == null) return;
        // Cleared before the event is raised, so a handler that asks for more facts finds no build
        // in the way.
        _factsBuild = null;
        var facts = new SimAirportFacts(b.Icao, b.ElevationM, b.TransitionM, b.Stands, b.Jetways,
            b.Frequencies, b.Approaches.Distinct().ToList(), b.Runways);
        // `Distinct` is applied to the approaches here, so repeated approach ids from group 2
        // appear once.
        Invoke(nameof(AirportFactsReady), () => AirportFactsReady?.Invoke(facts));

        // Wakes the loop so the next queued airport can be sent without waiting.
        try { _wake.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// One extra facility download, kept in its own definitions so it cannot
    /// affect the airport-facts ask.
    /// </summary>
    public void ProbeCard(string icao) => _cardProbe = icao;

    private void SendCardProbe()
    {
        var icao = _cardProbe;
        if (icao == null || _handle == IntPtr.Zero) return;
        // The slot is emptied before sending, so each probe request is sent once.
        _cardProbe = null;

        if (!_cardProbeDefined)
        {
            _cardProbeDefined = true;
            for (uint g = 0; g < CardProbeGroups.Length; g++)
                foreach (var field in CardProbeGroups[g].Sentence)
                    Check(_lib!.AddToFacilityDefinition(_handle, CardProbeFirst + g, field),
                        "card probe " + CardProbeGroups[g].Name + " " + field);
        }

        for (uint g = 0; g < CardProbeGroups.Length; g++)
        {
            // The "dme" group is skipped here; it is asked only after the ILS ident answers in
            // `OnCardProbeData`.
            if (CardProbeGroups[g].Name == "dme") continue;
            Check(_lib!.RequestFacilityData(_handle, CardProbeFirst + g,
                CardProbeFirst + g, icao, ""), "card probe ask " + CardProbeGroups[g].Name);
        }
    }

    private bool OnCardProbeData(ReadOnlySpan<byte> buf)
    {
        if (buf.Length < 40) return false;
        uint assigned = U32(buf, 12);
        // The id is widened to `ulong` for the comparison; ids outside the probe's groups return
        // false.
        if (assigned < CardProbeFirst || assigned >=
            (ulong)CardProbeFirst + (ulong)CardProbeGroups.Length) return false;

        var p = buf[40..];
        string group = CardProbeGroups[assigned - CardProbeFirst].Name;
        // Counts replies per id; after 14 for one id, later replies are consumed without logging.
        _cardProbeCount[assigned] = _cardProbeCount.GetValueOrDefault(assigned) + 1;
        if (_cardProbeCount[assigned] > 14) return true; // avoid periodic spam

        var ints = new List<string>();
        // Each 4-byte word is logged both as an int and as a float, e.g. "1065353216/1" for the
        // bytes of 1.0f; only the first 12 words are shown.
        for (int i = 0; i + 4 <= p.Length; i += 4)
        {
            int v = I32(p, i);
            float f = BitConverter.ToSingle(p.Slice(i, 4));
            ints.Add($"{v}/{f:0.###}");
        }
        // Runs of non-printable bytes become single spaces, leaving the readable text of the
        // payload.
        string text = System.Text.RegularExpressions.Regex
            .Replace(System.Text.Encoding.ASCII.GetString(p), "[^ -~]+", " ").Trim();
        Say("info", $"CARD {group} {p.Length} bytes: {string.Join(" ", ints.Take(12))} | {text}");

        // Once the ILS ident answers, ask for its navaid's data for the DME.
        if (group == "ilsid" && !_cardProbeVorAsked && p.Length >= 16)
        {
            // The first 8 bytes are read as the navaid's ident and the next 8 as its region.
            string vorIcao = Cstr(p[..8]).Trim();
            string vorRegion = Cstr(p[8..16]).Trim();
            if (vorIcao.Length > 0)
            {
                _cardProbeVorAsked = true;
                // The DME ask uses the last group's definition and id, so it relies on that group
                // being last in `CardProbeGroups`.
                uint rid = CardProbeFirst + (uint)(CardProbeGroups.Length - 1);
                Say("info", $"CARD asking {vorIcao} {vorRegion} for DME");
                Check(_lib!.RequestFacilityData(_handle, rid, rid, vorIcao, vorRegion), "card probe ask dme");
            }
        }
        return true;
    }

    // ------------------------------------------------------------------
    // The write side
    // ------------------------------------------------------------------

    public bool CanSend => _connected && (_sendLib?.HasEvents ?? false);

    /// <summary>
    /// Empty means sending is allowed; otherwise the text says why not.
    /// </summary>
    public string SendRefusal =>
        !_connected ? "ZENSAVIO has no sim link"
        : _inFlightShown ? ""
        : "you're not in the aircraft";

    public bool ProbeAnywhere { get; set; }

    /// <summary>True when the pilot is not in the aircraft, so nothing is sent;
    /// says so once.</summary>
    private bool Outside(string what)
    {
        // `ProbeAnywhere` lifts the in-aircraft rule for every write that goes through this check.
        if (_inFlightShown || ProbeAnywhere) return false;
        if (!_outsideSaid)
        {
            _outsideSaid = true;
            Say("info", "not in the aircraft (loading or in the menus), so the " + what +
                " was not sent; nothing goes to the sim until you are in it");
        }
        return true;
    }

    public static string EventName(string name)
    {
        string n = (name ?? "").Trim();
        // Names with a dot keep their case, and others are upper-cased, so "parking_brakes"
        // becomes "PARKING_BRAKES".
        return n.Contains('.') ? n : n.ToUpperInvariant();
    }

    public bool Send(string name, params uint[] data)
    {
        name = EventName(name);
        // Empty names and names over 64 characters are refused before the link or aircraft checks.
        if (name.Length == 0 || name.Length > 64 || !_connected) return false;
        if (Outside("sim command " + name)) return false;
        // At most five data values are sent; any beyond the fifth are dropped.
        if (data.Length > 5) data = data[..5];
        Queue(new SendEvent(name, data));
        return true;
    }

    public bool Set(string simvar, string unit, double value)
    {
        // NaN and infinities are refused, as are blank names.
        if (!_connected || string.IsNullOrWhiteSpace(simvar) || !double.IsFinite(value)) return false;
        if (Outside("set " + simvar.Trim())) return false;
        // A null unit defaults to "number".
        Queue(new SetVar(simvar.Trim(), unit ?? "number", value));
        return true;
    }

    public void ReadOnce(IReadOnlyList<(string Name, string Unit)> vars, Action<double[]?> done)
    {
        // Each refusal still calls `done` with null, through `SafeCall`, so the caller is always
        // answered on this path.
        if (!_connected || vars.Count == 0 || Outside("read-once"))
        {
            SafeCall(() => done(null));
            return;
        }
        // Object id 0 is the user's aircraft, the same value as `UserAircraft`.
        Queue(new ReadVars(vars.ToArray(), done, 0));
    }

    public bool SetUiVar(string name, double value)
    {
        if (!_connected || !name.StartsWith(UiVarPrefix, StringComparison.Ordinal) || !double.IsFinite(value))
            return false;
        Queue(new SetVar(name, "number", value));
        return true;
    }

    public void ReadUiVars(IReadOnlyList<string> names, Action<double[]?> done)
    {
        // If even one name lacks the prefix, the whole read is refused.
        if (!_connected || names.Count == 0 ||
            names.Any(n => !n.StartsWith(UiVarPrefix, StringComparison.Ordinal)))
        {
            SafeCall(() => done(null));
            return;
        }
        Queue(new ReadVars(names.Select(n => (n, "number")).ToArray(), done, 0));
    }

    public void ReadObjectOnce(uint objectId, IReadOnlyList<(string Name, string Unit)> vars, Action<double[]?> done)
    {
        if (!_connected || vars.Count == 0 || Outside("read-once"))
        {
            SafeCall(() => done(null));
            return;
        }
        Queue(new ReadVars(vars.ToArray(), done, objectId));
    }

    public void ListInputEvents(Action<IReadOnlyList<SimInputEvent>?> done)
    {
        if (!_connected || !(_sendLib?.HasInputEvents ?? false) || Outside("list of cockpit controls"))
        {
            SafeCall(() => done(null));
            return;
        }
        Queue(new ListInputs(done));
    }

    public bool CanWatchInputs => _connected && (_sendLib?.HasInputWatch ?? false);

    public event Action<ulong, double>? InputEventChanged;

    public Func<ulong, bool>? KeepWatching { get; set; }

    public bool WatchInputEvents(IEnumerable<SimInputEvent> events, bool on)
    {
        if (!CanWatchInputs) return false;
        // Hashes are de-duplicated, so the same control listed twice is watched once.
        Queue(new WatchInputs(events.Select(e => e.Hash).Distinct().ToArray(), on));
        return true;
    }

    public bool SetInputEvent(SimInputEvent e, double value)
    {
        if (!_connected || !(_sendLib?.HasInputEvents ?? false)) return false;
        if (Outside("cockpit control " + e.Name)) return false;
        Queue(new SetInput(e.Hash, value, e.Name));
        return true;
    }

    private void Queue(Outgoing o)
    {
        // Past 500 waiting items, new work is refused and answered with null instead of being
        // queued.
        if (_out.Count > 500)
        {
            // Only the first overflow is reported; `ResetCommands` re-arms the warning.
            if (Interlocked.Exchange(ref _queueFullSaid, 1) == 0)
                Say("warn", "too many things waiting to go to the sim; the " + o.What +
                    " and anything after it is dropped until it catches up");
            Fail(o);
            return;
        }
        _out.Enqueue(o);
        try { _wake.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Answers whoever waits on an item that will never be sent.</summary>
    private void Fail(Outgoing o)
    {
        if (o is ReadVars rv)
        {
            SafeCall(() => rv.Done(null));
            return;
        }
        if (o is ListInputs li)
        {
            SafeCall(() => li.Done(null));
            return;
        }
        if (o is CreateObjectCmd c)
        {
            // A create command that will never run gives back the object count it took.
            Interlocked.Decrement(ref _objectCount);
            DoneNull(c, false);
            return;
        }
        if (o is ListObjectsCmd lo)
        {
            SafeCall(() => lo.Done(null));
            return;
        }
        if (o is ScanObjectsCmd so)
            SafeCall(() => so.Done(null));
    }

    /// <summary>
    /// Exceptions from a waiter's callback are logged as warnings and do not reach the code that
    /// called `SafeCall`.
    /// </summary>
    private void SafeCall(Action a)
    {
        try
        {
            a();
        }
        catch (Exception e)
        {
            Say("warn", "something waiting on the sim failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>Forgets everything tied to the old link and answers whatever
    /// was still waiting on it.</summary>
    private void ResetCommands()
    {
        // Event, set and read ids belong to the old link and are rebuilt on the next one.
        _eventIds.Clear();
        _setDefines.Clear();
        _readUsed.Clear();
        foreach (var r in _reads.Values)
            SafeCall(() => r.Req.Done(null));
        _reads.Clear();
        // Read definitions start again from 3000 on the new link.
        _nextRead = FirstReadDefine;

        if (_inputs is { } inputs)
            SafeCall(() => inputs.Done(null!));
        _inputs = null;

        int dropped = 0;
        // Every queued item is answered as failed, not kept for the new link.
        while (_out.TryDequeue(out var o))
        {
            Fail(o);
            dropped++;
        }
        ResetObjects();
        if (dropped > 0)
            Say("info", $"{dropped} thing{(dropped == 1 ? "" : "s")} waiting to go to the sim " +
                $"{(dropped == 1 ? "was" : "were")} dropped with the old link");
        // After a reset, the next overflow will be reported again.
        Interlocked.Exchange(ref _queueFullSaid, 0);
    }
}
