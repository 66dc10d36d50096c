/*
 * Keeps the overlay widget list, its named sets, the warning switches and the map view, and turns
 * them into the state object the webview page reads. The constructor wires sim instrument updates
 * into the shared memory under _gate, hooks the overlay bar's change and snap callbacks, starts a
 * 100 ms redraw timer and then loads settings. Start asks the sim for the instrument groups the
 * current widgets and warnings need. PageReady sets the _dirty flag, and Push posts State only
 * when the page is open and the flag was set. The static starter helpers build default sets and
 * add newer Race widgets to saved lists.
 */
using System.Text.RegularExpressions;
using System.Windows.Threading;
using ZensaVio.App.Config;
using ZensaVio.App.Diagnostics;
using ZensaVio.Sim;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Health;
using ZensaVio.Overlay;
using VoiceLink.Config;
using VoiceLink.Ptt;

namespace ZensaVio.App.Modules;

/// <summary>
/// List of things we can draw over the sim and the chooser the deck shows for them. Anything
/// added to <see cref="WidgetCatalog"/> shows up here without another page change.
/// </summary>
public sealed partial class WidgetsModule : IDisposable
{
    /// <summary>
    /// The atomic write pairs with the atomic exchange in Push, so each mark produces at most one
    /// post of the state.
    /// </summary>
    public void PageReady()
    {
        Interlocked.Exchange(ref _dirty, 1);
    }

    private const int SnapReach = 9;

    public const int MaxSets = 20;
    public const int MaxSetName = 30;
    // Capture names for the map's zoom keys; the leading control character keeps them apart from set names.
    public const string ZoomInName = "\u0001map:in";
    public const string ZoomOutName = "\u0001map:out";

    public const int CurrentVersion = 2;

    public const string RaceSetName = "Race";

    readonly string _dir;
    readonly Action<string, object> _post;
    readonly Action<string, string> _log;
    readonly SimService _sim;
    readonly Func<RecorderStatus> _recorder;
    readonly OverlayController _overlay;
    readonly Func<WidgetRoute?> _route;
    readonly Func<string> _fuelUnits;
    BriefUnits? _unitsNow;
    readonly Func<GroupState?> _groupState;
    readonly Dispatcher _ui;

    /// <summary>
    /// ToList hands the caller a snapshot rather than a live query over the sets; a null set list
    /// gives an empty sequence.
    /// </summary>
    public IEnumerable<(string Set, PttKey Key)> SetKeys() =>
        (_s.Sets ?? []).Select(s => (s.Name, s.Key)).ToList();

    public IEnumerable<(string Name, PttKey Key)> MapKeys() =>
    [
        ("the map's zoom in key", _s.MapZoomIn),
        ("the map's zoom out key", _s.MapZoomOut),
    ];

    static bool IsZoom(string name) => name == ZoomInName || name == ZoomOutName;

    /// <summary>The sets a fresh list starts with.</summary>
    public static List<WidgetSet> StarterSets() =>
    [
        Starter("Ground",
            ("taxi", "m"), ("flaps", "m"),
            ("gear", "l"), ("trim", "m")),
        Starter("Cruise",
            ("alt", "m"), ("gs", "m"),
            ("wind", "m"), ("dest", "m"),
            ("descent", "m"), ("fuel", "m")),
        Starter("GA",
            ("ias", "m"), ("alt", "m"), ("vs", "m"),
            ("hdg", "l"), ("att", "l")),
        RaceStarter(),
    ];

    /// <summary>
    /// Each (id, size) pair becomes one On entry, in the order given.
    /// </summary>
    static WidgetSet Starter(string name, params (string Id, string Size)[] widgets) =>
        new() { Name = name, Widgets = widgets.Select(w => new On { Id = w.Id, Size = w.Size }).ToList() };

    /// <summary>
    /// The master value is clamped before it is copied to every widget, so 130 becomes 100 and -5
    /// becomes 0; the set is also marked to show the bar.
    /// </summary>
    public static WidgetSet RaceStarter(int master = 0)
    {
        var set = Starter(RaceSetName,
            ("markradar", "l"),
            ("challenge", "l"));
        foreach (var w in set.Widgets) w.Transparency = Math.Clamp(master, 0, 100);
        set.Bar = true;
        return set;
    }

    /// <summary>A saved Race set that still lists an earlier starter's widgets gets the current
    /// ones; each starter is handed to a saved list once. Returns whether anything changed.</summary>
    public static bool GiveNewStarters(Saved s)
    {
        // The list must exist before the Contains check below can run against it.
        s.StartersGiven ??= [];
        var changed = false;
        var had = s.Sets?.FirstOrDefault(x => x.Name == RaceSetName);
        // A saved Race set is replaced only when its widget keys match one of the earlier starter
        // sequences exactly and in order, so a set the user edited keeps its widgets. Its old
        // positions are cleared, so the new widgets start without saved positions.
        if (had != null && EarlierRaceSets.Any(e =>
                had.Widgets.Select(w => w.Key).SequenceEqual(e)))
        {
            had.Widgets = RaceStarter(s.Master).Widgets;
            had.Positions = [];
            changed = true;
        }
        // The name is recorded as given even when the set cannot be added, so it is not offered
        // again. For example, a list that already holds 20 sets records "Race" and returns true
        // but adds nothing. The set is also not added when a set of the same name exists in any
        // letter case.
        foreach (var set in new[] { RaceStarter(s.Master) })
            if (!s.StartersGiven.Contains(set.Name, StringComparer.OrdinalIgnoreCase))
            {
                s.StartersGiven.Add(set.Name);
                changed = true;
                if (s.Sets is { Count: < MaxSets } list &&
                    !list.Any(x => x.Name.Equals(set.Name, StringComparison.OrdinalIgnoreCase)))
                    list.Add(set);
            }
        return changed;
    }

    public Func<ChallengeView?> ChallengeSource { get; set; }

    /// <summary>
    /// The sample warning stays up for four seconds from now, measured in UTC.
    /// </summary>
    public void ShowWarningSample() => _warnShowUntil = DateTime.UtcNow.AddSeconds(4);

    /// Everything while a widget is on or an observer frame is live; otherwise only what the warnings read.
    SimValues NeedInstruments => (_s.Widgets.Count > 0 || _obsUntil > DateTime.UtcNow
                                     ? SimValues.All
                                     : WarningValues(_s.Warnings))
                                 | (_obsMapUntil > DateTime.UtcNow ? SimValues.Flight | SimValues.Route : 0);

    /// <summary>What the warnings need from the sim; nothing when no warning is switched on.</summary>
    public static SimValues WarningValues(WarningSwitches? w)
    {
        // A null switch set and one with nothing switched on both give None.
        if (w is not { Any: true }) return SimValues.None;
        // The low-rate flag is requested only when none of the callout-style warnings is on. For
        // example, with only Fuel on the result is Flight | Fuel | Route | Slow, but adding Bank
        // drops Slow.
        var callouts = w.Sink || w.Gear || w.Bank || w.Callouts;
        // Flight (height, rates, on the ground) is always included once any warning is on; the
        // plan checks read the position, which comes with the route group.
        var v = SimValues.Flight
                | (w.Gear ? SimValues.Gear : 0)
                | (w.Mismatch ? SimValues.Route : 0)
                | (w.Fuel ? SimValues.Fuel | SimValues.Route : 0);
        return callouts ? v : v | SimValues.Slow;
    }

    public bool Showing => _visible;
    /// <summary>
    /// Like the other readers here, this takes _gate before it walks the widget list.
    /// </summary>
    public bool IsOn(string key) { lock (_gate) return _s.Widgets.Any(w => w.Key == key); }
    public int MasterTransparency { get { lock (_gate) return Math.Clamp(_s.Master, 0, 100); } }
    /// The stored map view, for the deck.
    public (string Up, double Zoom, bool Auto) MapViewForDeck
    { get { lock (_gate) return (View.Up, View.Zoom, View.Auto); } }

    /// <summary>
    /// The active set, whether it differs from its saved form, and the set names, for the deck.
    /// </summary>
    public (string Active, bool Changed, IReadOnlyList<string> Names) SetsForDeck()
    { lock (_gate) return (_s.ActiveSet ?? "", SetChanged(), SetNames().ToList()); }

    /// <summary>
    /// Returns null when the key does not parse. Landing and memory are read under _gate, and the
    /// recorder is asked outside the lock. The catalog model is then built from the last
    /// instruments, the cached route, fuel units, group, ATIS and challenge, and the map view with
    /// this aircraft's kind and type. The current units are applied to the result last.
    /// </summary>
    public WidgetModel? ModelFor(string key)
    {
        if (!OverlayKeys.TryParse(key, out var id, out _, out var size, out var look)) return null;
        var instr = _sim.LastInstruments;
        WidgetLanding landing; WidgetMemory memory;
        lock (_gate) { landing = _landing; memory = _memory; }
        var rec = _recorder();
        var times = new WidgetTimes(rec.Kind, rec.OffBlocks, rec.Takeoff, rec.Landed, rec.FlownNm);
        lock (_gate) return WidgetUnits.Apply(
            WidgetCatalog.Build(id, instr, memory, landing, times,
            size, DateTime.UtcNow, _routeNow, _fuelUnitsNow, _groupNow, look, null, _atisNow,
            MapViewNow with { Kind = OwnKind, Type = OwnType }, 3, _challengeNow),
            _unitsNow);
    }

    /// <summary>
    /// This is false when no warning switches are saved.
    /// </summary>
    public bool NeverByItself { get { var w = _s.Warnings; return w is { NeverByItself: true }; } }

    public bool Arranging { get; private set; }

    /// <summary>
    /// The settings file sits directly in the settings folder passed to the constructor.
    /// </summary>
    string SettingsPath => Path.Combine(_dir, "widgets.json");

    public Func<BriefUnits?> Units { get; set; } = () => null;

    string _fuelUnitsNow = "kg";

    string _capturingSet = "";
    string _captureText = "";

    readonly object _gate = new();
    readonly Dictionary<string, WidgetWindow> _windows = new(StringComparer.Ordinal);
    readonly WidgetMemory _memory = new();
    /// <summary>
    /// A fresh list already counts Race as given, so GiveNewStarters never adds a second Race set
    /// to the starter list.
    /// </summary>
    Saved _s = new() { Sets = StarterSets(), StartersGiven = ["Race"] };
    string _warnPlace = "top";

    public Func<string> WarningPlace { get; set; } = () => "top";
    /// <summary>
    /// The flag starts at 1, so the first Push with the page open posts the state without an
    /// earlier PageReady call.
    /// </summary>
    int _dirty = 1;

    readonly Dictionary<string, (ObsSetFrame Frame, DateTime At)> _obsKept = new(StringComparer.Ordinal);
    readonly Dictionary<string, (WidgetModel Model, int Pair)> _obsSeen = new(StringComparer.Ordinal);

    readonly Dictionary<string, AirportLayout?> _layouts = new(StringComparer.OrdinalIgnoreCase);
    (double Lat, double Lon, double Hdg) _pos = (double.NaN, double.NaN, double.NaN);
    Func<double, double, bool, string, WidgetAtis?> _atisFor = (_, _, _, _) => null;

    readonly Callouts _callouts = new();
    public string OwnKind { get; set; } = "";
    public string OwnType { get; set; } = "";
    bool _voiceOk = true;
    Func<PlanForChecks?> _planForChecks = () => null;
    Func<string> _flownType = () => "";
    Func<double, double, string?> _hereIcao = (_, _) => null;
    readonly MismatchOnce _mismatch = new();
    string _popupTone = "warn";

    string _warnText;

    string _warnTone = "warn";

    DateTime _fuelSaidAt = DateTime.MinValue;
    readonly Queue<(DateTime At, double Kg)> _fuelSeen = new();
    readonly HashSet<string> _landMiddle = new(StringComparer.Ordinal), _landFree = new(StringComparer.Ordinal);
    readonly Dictionary<string, (string Side, DateTime At)> _placed = new(StringComparer.Ordinal);
    double _mapRangeNow;

    (string set, List<On> widgets, Dictionary<string, OverlayPos> positions, bool bar,
        Dictionary<string, OverlayPos> barPos, bool overlays)? _beforeRace;
    string _flowWritten = "";

    string _held;
    KeyboardHook? _setHook, _setCapture;
    int _swallowSetUp;
    (string Set, PttKey Key)? _pendingSetKey;
    GroupState? _groupNow;
    ChallengeView? _challengeNow;
    DateTime _groupAt;

    WidgetRoute? _routeNow; DateTime _routeAt;

    readonly DispatcherTimer _redraw;
    ArrangeBannerWindow? _banner;
    ArrangeGuideWindow? _guides;
    WidgetLanding _landing;
    bool _visible;
    SimInstruments _lastInstr;
    WarningWindow? _warn;
    bool _warnSample;
    DateTime _warnShowUntil;
    DateTime _obsUntil, _obsMapUntil, _obsDataAt;
    Func<string, double, double, IReadOnlyList<MapRunway>>? _runwaysAt;
    WidgetAtis? _atisNow;
    DateTime _atisAt;
    (string Text, DateTime Until)? _popup;
    DateTime _fuelLookAt;
    DispatcherTimer? _raceTick;
    bool _mapByPanel;
    const string BgKey = "background";
    BackgroundWindow? _bg;
    RaceTickerWindow? _ticker;
    bool _tickerUp;

    /// <summary>
    /// Dispatcher.CurrentDispatcher belongs to the thread that runs the constructor. The optional
    /// route, fuel-unit and group sources fall back to delegates that return null, or "kg" for fuel
    /// units.
    /// </summary>
    public WidgetsModule(string settingsDir, Action<string, object> post, Action<string, string> log, SimService sim,
        Func<RecorderStatus> recorder, OverlayController overlay, Func<WidgetRoute?>? route = null,
        Func<string>? fuelUnits = null, Func<GroupState?>? group = null)
    {
        _groupState = group ?? (() => null);
        _ui = Dispatcher.CurrentDispatcher;
        _fuelUnits = fuelUnits ?? (() => "kg");
        _route = route ?? (() => null);
        _dir = settingsDir;
        _post = post;
        _log = log;
        _sim = sim;
        _recorder = recorder;
        _overlay = overlay;
        // At a 100 ms interval and Render priority, the timer runs Redraw about ten times a second
        // once it is started.
        _redraw = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(100) };
        _redraw.Tick += (_, _) => Redraw();
        _sim.Instruments += v =>
        {
            // Memory and the last instruments are updated together under _gate, so ModelFor never
            // sees one without the other.
            lock (_gate)
            {
                _memory.Note(v);
                _lastInstr = v;
            }
            DevLog.Gps(v.WpNext, v.GpsPlan, v.WpDist);
        };
        _overlay.Changed += BarChanged;
        _overlay.Snap = SnapBar;
        _overlay.SnapEnded = BarDragEnded;
        // Loading runs after all handlers are attached, so settings that show the bar or widgets
        // find the callbacks already in place.
        Load();
    }

    public void Start()
    {
        // NeedInstruments is read once here, so the demand registered under "widgets" reflects the
        // widgets and warnings as they stand when Start is called.
        _sim.WantInstruments("widgets", NeedInstruments);
        StartSetKeys();
    }

    public void Push(bool pageOpen)
    {
        // When the page is closed the exchange is skipped and the flag stays set, so the state is
        // posted once the page opens. When the page is open the flag is cleared, and nothing is
        // posted if it was already 0.
        if (!pageOpen || Interlocked.Exchange(ref _dirty, 0) == 0) return;
        _post("state", State());
    }

    /// The whole list and its chooser, as the webview page reads it.
    public object State()
    {
        // Looks are listed only for widgets that offer more than one look.
        var catalog = WidgetCatalog.All.Select(d => new { d.Id, d.Label, d.Group, d.Vars, d.Choices, d.LargeOnly });
        var looks = WidgetCatalog.All.Where(d => d.Looks is { Count: > 1 }).ToDictionary(d => d.Id, d => d.Looks!);
        // Places is clamped to 3–5. Only map widgets get the live computed zoom range, and every
        // other widget reports 0.
        var widgets = _s.Widgets.Select(w => new { w.Key, w.Id, w.Size, w.Pick, w.Look, w.Transparency,
            w.Accent, w.MapUp, MapRange = WidgetCatalog.MapRange(w.MapZoom), w.MapAuto,
            MapZoom = w.Id == "map" ? _mapRangeNow : 0.0, Places = Math.Clamp(w.Places, 3, 5) });
        var mapView = new { Up = View.Up, Zoom = WidgetCatalog.MapRange(View.Zoom), View.Auto, Computed = _mapRangeNow };
        // A key that is missing or has no virtual key code shows as an empty label.
        var zoomIn = _s.MapZoomIn; var zoomInLabel = zoomIn is { Vk: > 0 } ? zoomIn.ToString().ToUpperInvariant() : "";
        var zoomOut = _s.MapZoomOut; var zoomOutLabel = zoomOut is { Vk: > 0 } ? zoomOut.ToString().ToUpperInvariant() : "";
        var zoomKeys = new { ZoomIn = zoomInLabel, ZoomOut = zoomOutLabel };
        // When no snap settings are saved, the grid step is 0 and both options are off.
        var snap = new { Step = _s.Snap?.CleanGrid ?? 0, Others = _s.Snap?.ToOthers == true, ShowGrid = _s.Snap?.ShowGrid == true };
        // Gates, RaceSet and RaceTicker use "is not false", so a missing value counts as on. Every
        // other switch counts as on only when it is explicitly true.
        var values = new { Sink = _s.Warnings?.Sink == true, Gear = _s.Warnings?.Gear == true, Bank = _s.Warnings?.Bank == true,
            Callouts = _s.Warnings?.Callouts == true, VoiceOk = _voiceOk, Mismatch = _s.Warnings?.Mismatch == true,
            Fuel = _s.Warnings?.Fuel == true,
            Score = _s.Warnings?.Score == true, Gates = _s.Warnings?.Gates is not false,
            RaceSet = _s.Warnings?.RaceSet is not false,
            RaceTicker = _s.Warnings?.RaceTicker is not false,
            NeverByItself = _s.Warnings?.NeverByItself == true };
        var colorbox = new { Bg.On, Bg.Width, Bg.Height, Bg.Colour };
        var toggle = new { Flow.On, Flow.All, Flow.Overlays, Flow.Sets, Limit = 40, Used = FlowWritten };
        var race = RaceSetState();
        var changed = SetChanged();
        // Placed keeps entries younger than 60 seconds and reports their age in whole seconds, so
        // a widget placed 75 seconds ago is left out. Capturing turns the internal zoom capture
        // names into "map:in" or "map:out" for the page.
        return new
        {
            Catalog = catalog, Looks = looks, Widgets = widgets, MapView = mapView, ZoomKeys = zoomKeys, Snap = snap,
            Master = Math.Clamp(_s.Master, 0, 100), Values = values,
            Arranging, On = _visible,
            Placed = _placed.Where(p => (DateTime.UtcNow - p.Value.At).TotalSeconds < 60).ToDictionary(p => p.Key, p => new { Side = p.Value.Side, Age = (int)(DateTime.UtcNow - p.Value.At).TotalSeconds }),
            InFlight = _sim.InFlight,
            OverlayCards = new { On = _overlay.On, Available = _overlay.Available, Solo = _overlay.Solo },
            Toggle = toggle, Colorbox = colorbox,
            Sets = (_s.Sets ?? []).Select(x => new { x.Name,
                Widgets = x.Widgets.Select(w => w.Key), Keys = x.Widgets.Select(w => OverlayKeys.Name(w.Key)),
                Key = x.Key is { Vk: > 0 } ? x.Key.ToString().ToUpperInvariant() : "", Bar = x.Bar }),
            Capturing = _capturingSet == ZoomInName ? "map:in" : _capturingSet == ZoomOutName ? "map:out" : _capturingSet,
            Capture = _captureText, Active = _s.ActiveSet, Race = race, Changed = changed,
        };
    }
}
