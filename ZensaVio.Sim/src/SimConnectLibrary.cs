/*
 * Binds one SimConnect client DLL at run time. Load checks that the file exists, loads it with
 * NativeLibrary and builds the instance. The private constructor looks up each export as
 * "SimConnect_" plus its name and stores it as an unmanaged function pointer, or as null when the
 * export is absent. Load then requires eight core exports, whose wrappers call them without a null
 * check, and frees the module if any is missing. The other wrappers test their pointer and return
 * E_NOTIMPL; the Has* properties let callers check this before calling. Strings are passed as
 * pinned NUL-terminated UTF-8, and every call except Open takes the handle that Open wrote.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZensaVio.Sim;

/// <summary>
/// One simulator's SimConnect client library, loaded from the path SimService names and bound
/// export by export. Every call returns the library's HRESULT (0 = OK). An export that an older
/// library lacks leaves its Has* flag false, and calling it returns E_NOTIMPL.
/// </summary>
public sealed unsafe class SimConnectLibrary
{
    // SIMCONNECT_DATATYPE
    public const int DataTypeFloat64 = 4;
    public const int DataTypeString32 = 6;
    public const int DataTypeString256 = 9;

    // SIMCONNECT_PERIOD
    public const int PeriodNever = 0;
    public const int PeriodOnce = 1;
    public const int PeriodFrame = 3;
    public const int PeriodSecond = 4;

    // SIMCONNECT_FACILITY_LIST_TYPE
    public const int FacilityListAirport = 0;
    public const int FacilityListWaypoint = 1;
    public const int FacilityListNdb = 2;
    public const int FacilityListVor = 3;

    /// <summary>
    /// Object id 0 addresses the user aircraft in SetDataOnSimObject, TransmitClientEvent and
    /// TransmitClientEventEx1.
    /// </summary>
    private const uint UserObject = 0;
    // Events to the user aircraft go at the highest priority, the group id naming the priority.
    private const uint PriorityHighest = 1;
    private const uint GroupIdIsPriority = 0x10;
    private const int ENotImpl = unchecked((int)0x80004001);

    /// <summary>Where a placed object starts (SIMCONNECT_DATA_INITPOSITION).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InitPosition
    {
        /// <summary>
        /// With Pack = 1 the struct is 6 × 8 + 2 × 4 = 56 bytes in exactly this field order. It is
        /// passed by value to both create exports, so reordering or retyping a field changes what
        /// the library reads.
        /// </summary>
        public double Latitude, Longitude, AltitudeFt, Pitch, Bank, Heading;
        public uint OnGround, AirspeedKt;
    }

    /// <summary>The length of a facility list's ident: 9 characters from MSFS 2024's library on, 6 before.</summary>
    public int AirportIdentLength { get; }

    /// <summary>
    /// Both exports are needed because a client event id is first bound with
    /// MapClientEventToSimEvent and only then sent with TransmitClientEvent.
    /// </summary>
    public bool HasEvents => _map != null && _transmit != null;
    public bool HasSetData => _setData != null;
    public bool HasInputEvents => _enumInputs != null && _setInput != null;
    public bool HasInputWatch => _subscribeInput != null && _unsubscribeInput != null;
    public bool HasClearDefinition => _clearDefinition != null;
    public bool HasFacilityData => _addFacilityField != null && _requestFacility != null;
    public bool HasFlowEvents => _subscribeFlow != null;
    /// <summary>
    /// Placing objects also needs the SetDataOnSimObject export, which SetDataOnObject uses to move
    /// them.
    /// </summary>
    public bool HasObjects => _createObject != null && _removeObject != null && _setData != null;
    /// <summary>
    /// Builds on HasObjects, so spawning an aircraft also implies that removing it and setting its
    /// data are available.
    /// </summary>
    public bool HasNonAtcAircraft => _createAircraft != null && HasObjects;
    public bool HasObjectScan => _requestByType != null;
    public bool HasObjectList => _listObjects != null;
    public bool HasUnsubscribeSystemEvent => _unsubscribeSystem != null;

    /// <summary>
    /// Each pointer is null when its export is missing. Each signature must match the native export
    /// argument by argument, because a call through a function pointer is not checked.
    /// </summary>
    private readonly delegate* unmanaged<nint*, byte*, nint, uint, nint, uint, int> _open;
    private readonly delegate* unmanaged<nint, int> _close;
    private readonly delegate* unmanaged<nint, byte**, uint*, int> _next;
    private readonly delegate* unmanaged<nint, uint, byte*, byte*, int, float, uint, int> _addData;
    private readonly delegate* unmanaged<nint, uint, int> _clearDefinition;
    private readonly delegate* unmanaged<nint, uint, uint, uint, int, uint, uint, uint, uint, int> _requestData;
    private readonly delegate* unmanaged<nint, uint, uint, uint, int, int> _requestByType;
    private readonly delegate* unmanaged<nint, uint, uint, uint, uint, uint, void*, int> _setData;
    private readonly delegate* unmanaged<nint, uint, byte*, int> _map;
    private readonly delegate* unmanaged<nint, uint, uint, uint, uint, uint, int> _transmit;
    private readonly delegate* unmanaged<nint, uint, uint, uint, uint, uint, uint, uint, uint, uint, int> _transmitEx1;
    private readonly delegate* unmanaged<nint, uint, byte*, int> _subscribeSystem;
    private readonly delegate* unmanaged<nint, uint, int> _unsubscribeSystem;
    private readonly delegate* unmanaged<nint, uint, byte*, int> _systemState;
    private readonly delegate* unmanaged<nint, int> _subscribeFlow;
    private readonly delegate* unmanaged<nint, int, uint, int> _facilitiesList;
    private readonly delegate* unmanaged<nint, uint, byte*, int> _addFacilityField;
    private readonly delegate* unmanaged<nint, uint, uint, byte*, byte*, int> _requestFacility;
    private readonly delegate* unmanaged<nint, uint, int> _enumInputs;
    private readonly delegate* unmanaged<nint, ulong, uint, void*, int> _setInput;
    private readonly delegate* unmanaged<nint, ulong, int> _subscribeInput;
    private readonly delegate* unmanaged<nint, ulong, int> _unsubscribeInput;
    private readonly delegate* unmanaged<nint, byte*, byte*, InitPosition, uint, int> _createObject;
    private readonly delegate* unmanaged<nint, byte*, byte*, byte*, InitPosition, uint, int> _createAircraft;
    private readonly delegate* unmanaged<nint, uint, uint, int> _removeObject;
    private readonly delegate* unmanaged<nint, uint, int, int> _listObjects;
    private readonly delegate* unmanaged<nint, uint*, int> _lastPacket;

    private SimConnectLibrary(nint module, int major)
    {
        // A missing export yields 0, which the casts below turn into a null function pointer.
        nint Export(string name) => NativeLibrary.TryGetExport(module, "SimConnect_" + name, out var at) ? at : 0;
        // For example, a major version of 9 or above gives 9-character idents, and a major version
        // of 8 gives 6.
        AirportIdentLength = major >= 9 ? 9 : 6;
        _open = (delegate* unmanaged<nint*, byte*, nint, uint, nint, uint, int>)Export("Open");
        _close = (delegate* unmanaged<nint, int>)Export("Close");
        _next = (delegate* unmanaged<nint, byte**, uint*, int>)Export("GetNextDispatch");
        _addData = (delegate* unmanaged<nint, uint, byte*, byte*, int, float, uint, int>)Export("AddToDataDefinition");
        _clearDefinition = (delegate* unmanaged<nint, uint, int>)Export("ClearDataDefinition");
        _requestData = (delegate* unmanaged<nint, uint, uint, uint, int, uint, uint, uint, uint, int>)Export("RequestDataOnSimObject");
        _requestByType = (delegate* unmanaged<nint, uint, uint, uint, int, int>)Export("RequestDataOnSimObjectType");
        _setData = (delegate* unmanaged<nint, uint, uint, uint, uint, uint, void*, int>)Export("SetDataOnSimObject");
        _map = (delegate* unmanaged<nint, uint, byte*, int>)Export("MapClientEventToSimEvent");
        _transmit = (delegate* unmanaged<nint, uint, uint, uint, uint, uint, int>)Export("TransmitClientEvent");
        _transmitEx1 = (delegate* unmanaged<nint, uint, uint, uint, uint, uint, uint, uint, uint, uint, int>)Export("TransmitClientEvent_EX1");
        _subscribeSystem = (delegate* unmanaged<nint, uint, byte*, int>)Export("SubscribeToSystemEvent");
        _unsubscribeSystem = (delegate* unmanaged<nint, uint, int>)Export("UnsubscribeFromSystemEvent");
        _systemState = (delegate* unmanaged<nint, uint, byte*, int>)Export("RequestSystemState");
        _subscribeFlow = (delegate* unmanaged<nint, int>)Export("SubscribeToFlowEvent");
        _facilitiesList = (delegate* unmanaged<nint, int, uint, int>)Export("RequestFacilitiesList");
        _addFacilityField = (delegate* unmanaged<nint, uint, byte*, int>)Export("AddToFacilityDefinition");
        _requestFacility = (delegate* unmanaged<nint, uint, uint, byte*, byte*, int>)Export("RequestFacilityData");
        _enumInputs = (delegate* unmanaged<nint, uint, int>)Export("EnumerateInputEvents");
        _setInput = (delegate* unmanaged<nint, ulong, uint, void*, int>)Export("SetInputEvent");
        _subscribeInput = (delegate* unmanaged<nint, ulong, int>)Export("SubscribeInputEvent");
        _unsubscribeInput = (delegate* unmanaged<nint, ulong, int>)Export("UnsubscribeInputEvent");
        _createObject = (delegate* unmanaged<nint, byte*, byte*, InitPosition, uint, int>)Export("AICreateSimulatedObject_EX1");
        _createAircraft = (delegate* unmanaged<nint, byte*, byte*, byte*, InitPosition, uint, int>)Export("AICreateNonATCAircraft_EX1");
        _removeObject = (delegate* unmanaged<nint, uint, uint, int>)Export("AIRemoveObject");
        _listObjects = (delegate* unmanaged<nint, uint, int, int>)Export("EnumerateSimObjectsAndLiveries");
        _lastPacket = (delegate* unmanaged<nint, uint*, int>)Export("GetLastSentPacketID");
    }

    /// <summary>
    /// Loads the library at <paramref name="path"/> for the sim named <paramref name="running"/>,
    /// whose SimConnect major version is <paramref name="major"/>. Throws when the file cannot be
    /// loaded or lacks a call the link cannot do without.
    /// </summary>
    public static SimConnectLibrary Load(string path, string running, int major)
    {
        // Checking first gives a FileNotFoundException that names the sim and the path, instead of
        // whatever NativeLibrary.Load would throw.
        if (!File.Exists(path)) throw new FileNotFoundException($"no SimConnect library for {running} at {path}", path);
        nint module = NativeLibrary.Load(path);
        var lib = new SimConnectLibrary(module, major);
        // These are the exports whose wrappers call straight through without testing for null, so
        // a library missing any of them is refused here.
        if (lib._open == null || lib._close == null || lib._next == null || lib._addData == null || lib._requestData == null
            || lib._subscribeSystem == null || lib._systemState == null || lib._facilitiesList == null)
        {
            // No instance keeps the module handle on this path, so it is released before throwing.
            NativeLibrary.Free(module);
            throw new EntryPointNotFoundException($"the SimConnect library for {running} lacks a call the link needs");
        }
        return lib;
    }

    // A NUL-terminated string for the library; null stays a null pointer.
    private static byte[]? Z(string? s) => s is null ? null : Encoding.UTF8.GetBytes(s + "\0");

    public int Open(out nint handle, string name, nint hEvent)
    {
        nint h = 0;
        int hr;
        // No window handle, message id or config index is given, so the library signals only
        // through hEvent. The handle goes through a local because the address of an out parameter
        // cannot be taken directly.
        fixed (byte* n = Z(name)) hr = _open(&h, n, 0, 0, hEvent, 0);
        handle = h;
        return hr;
    }

    public int Close(nint h) => _close(h);

    /// <summary>The next message, valid until the next call; E_FAIL when none is waiting.</summary>
    public int GetNextDispatch(nint h, out byte* data, out uint size)
    {
        byte* p = null;
        uint n = 0;
        int hr = _next(h, &p, &n);
        data = p;
        size = n;
        return hr;
    }

    public int AddToDataDefinition(nint h, uint define, string name, string? units, int type, float epsilon, uint datumId)
    {
        // Both strings stay pinned until _addData returns; a null units argument reaches the
        // library as a null pointer.
        fixed (byte* n = Z(name)) fixed (byte* u = Z(units))
            return _addData(h, define, n, u, type, epsilon, datumId);
    }

    public int ClearDataDefinition(nint h, uint define) => _clearDefinition == null ? ENotImpl : _clearDefinition(h, define);

    /// <summary>
    /// Optional arguments default to 0. The period argument is one of the Period* constants, for
    /// example PeriodSecond, which is 4.
    /// </summary>
    public int RequestDataOnSimObject(nint h, uint request, uint define, uint objectId, int period,
        uint flags = 0, uint origin = 0, uint interval = 0, uint limit = 0)
        => _requestData(h, request, define, objectId, period, flags, origin, interval, limit);

    public int RequestDataOnObjectType(nint h, uint request, uint define, uint radiusMetres, int kind)
        => _requestByType == null ? ENotImpl : _requestByType(h, request, define, radiusMetres, kind);

    /// <summary>Sets a one-value definition on the user aircraft.</summary>
    public int SetDataOnSimObject(nint h, uint define, double value)
        => _setData == null ? ENotImpl : _setData(h, define, UserObject, 0, 1, sizeof(double), &value);

    /// <summary>Sets a whole definition, one value per datum in its order, on one object.</summary>
    public int SetDataOnObject(nint h, uint define, uint objectId, ReadOnlySpan<double> values)
    {
        if (_setData == null) return ENotImpl;
        // The whole span goes as one element of values.Length × 8 bytes; for example, three
        // doubles send 24 bytes with a count of 1.
        fixed (double* v = values) return _setData(h, define, objectId, 0, 1, (uint)(values.Length * sizeof(double)), v);
    }

    public int MapClientEventToSimEvent(nint h, uint eventId, string name)
    {
        if (_map == null) return ENotImpl;
        // The returned HRESULT says only whether the mapping was accepted. The eventId bound here
        // is what the transmit wrappers later send.
        fixed (byte* n = Z(name)) return _map(h, eventId, n);
    }

    /// <summary>
    /// This always targets the user aircraft; placed objects are addressed through
    /// TransmitClientEventTo with the id the sim gave them.
    /// </summary>
    public int TransmitClientEvent(nint h, uint eventId, uint data) => TransmitClientEventTo(h, UserObject, eventId, data);

    /// <summary>
    /// The group argument is PriorityHighest and the flags argument is GroupIdIsPriority, so the
    /// group value is read as a priority.
    /// </summary>
    public int TransmitClientEventTo(nint h, uint objectId, uint eventId, uint data)
        => _transmit == null ? ENotImpl : _transmit(h, objectId, eventId, data, PriorityHighest, GroupIdIsPriority);

    /// <summary>
    /// Unlike _transmit, the _EX1 export takes the priority and flags before its five data words,
    /// so the argument order differs from TransmitClientEventTo.
    /// </summary>
    public int TransmitClientEventEx1(nint h, uint eventId, uint d0, uint d1, uint d2, uint d3, uint d4)
        => _transmitEx1 == null ? ENotImpl : _transmitEx1(h, UserObject, eventId, PriorityHighest, GroupIdIsPriority, d0, d1, d2, d3, d4);

    public int SubscribeToSystemEvent(nint h, uint eventId, string name)
    {
        // This export is one of the core exports that Load requires, so there is no null check
        // here.
        fixed (byte* n = Z(name)) return _subscribeSystem(h, eventId, n);
    }

    public int UnsubscribeFromSystemEvent(nint h, uint eventId)
        => _unsubscribeSystem == null ? ENotImpl : _unsubscribeSystem(h, eventId);

    public int RequestSystemState(nint h, uint request, string state)
    {
        fixed (byte* s = Z(state)) return _systemState(h, request, s);
    }

    public int SubscribeToFlowEvent(nint h) => _subscribeFlow == null ? ENotImpl : _subscribeFlow(h);

    /// <summary>
    /// The type is one of the FacilityList* constants, for example FacilityListVor, which is 3; it
    /// is cast to the int that the export takes.
    /// </summary>
    public int RequestFacilitiesList(nint h, uint type, uint request) => _facilitiesList(h, (int)type, request);

    public int AddToFacilityDefinition(nint h, uint define, string field)
    {
        if (_addFacilityField == null) return ENotImpl;
        fixed (byte* f = Z(field)) return _addFacilityField(h, define, f);
    }

    public int RequestFacilityData(nint h, uint define, uint request, string icao, string region)
    {
        if (_requestFacility == null) return ENotImpl;
        // A null region is sent as an empty string, whereas a null icao would pass a null pointer
        // through Z.
        fixed (byte* i = Z(icao)) fixed (byte* r = Z(region ?? "")) return _requestFacility(h, define, request, i, r);
    }

    public int EnumerateInputEvents(nint h, uint request) => _enumInputs == null ? ENotImpl : _enumInputs(h, request);

    /// <summary>
    /// The value is passed by address together with its size of 8 bytes, as a single double.
    /// </summary>
    public int SetInputEvent(nint h, ulong hash, double value)
        => _setInput == null ? ENotImpl : _setInput(h, hash, sizeof(double), &value);

    /// <summary>
    /// Both the subscribe and the unsubscribe exports must exist, even though only one of them is
    /// called depending on on.
    /// </summary>
    public int WatchInputEvent(nint h, ulong hash, bool on)
        => !HasInputWatch ? ENotImpl : on ? _subscribeInput(h, hash) : _unsubscribeInput(h, hash);

    public int CreateObject(nint h, string title, string livery, InitPosition at, uint request)
    {
        if (_createObject == null) return ENotImpl;
        // The request id comes back in the sim's answer, which is how the caller matches the
        // object id it receives to this placement.
        fixed (byte* t = Z(title)) fixed (byte* l = Z(livery)) return _createObject(h, t, l, at, request);
    }

    public int CreateNonAtcAircraft(nint h, string title, string livery, string tail, InitPosition at, uint request)
    {
        if (_createAircraft == null) return ENotImpl;
        // All three strings stay pinned for the duration of the call; the start position is copied
        // in by value.
        fixed (byte* t = Z(title)) fixed (byte* l = Z(livery)) fixed (byte* n = Z(tail))
            return _createAircraft(h, t, l, n, at, request);
    }

    public int RemoveObject(nint h, uint objectId, uint request)
        => _removeObject == null ? ENotImpl : _removeObject(h, objectId, request);

    public int ListObjects(nint h, uint request, int kind) => _listObjects == null ? ENotImpl : _listObjects(h, request, kind);

    /// <summary>The id of the packet the last call sent, which an exception names.</summary>
    public uint LastSentPacketId(nint h)
    {
        // This throws instead of returning E_NOTIMPL because the result is a packet id, not an
        // HRESULT.
        if (_lastPacket == null) throw new EntryPointNotFoundException("SimConnect_GetLastSentPacketID");
        uint id = 0;
        // A failed call returns 0, so a result of 0 means the id could not be read.
        return _lastPacket(h, &id) == 0 ? id : 0;
    }
}
