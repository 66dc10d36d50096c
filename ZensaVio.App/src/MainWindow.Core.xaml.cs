using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using VoiceLink.Config;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Runtime.InteropServices;
using WForms = System.Windows.Forms;

namespace ZensaVio.App;

public partial class MainWindow : Window
{
    private readonly Dictionary<string, (bool Found, bool Flying, int Pilots, DateTime At)> _deckClubs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _deckPeeking = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _deckPeekAt = DateTime.MinValue;
    private DateTime _deckBookAt = DateTime.MinValue;
    private readonly object _cockpitLock = new();
    private (string, string)[] _cockpitWant = Array.Empty<(string, string)>();
    private readonly Dictionary<ulong, string> _cockpitWatched = new();
    private readonly Dictionary<string, double> _cockpitValues = new(StringComparer.Ordinal);
    private string _cockpitTitle = "";
    private DateTime _cockpitSyncAt = DateTime.MinValue;
    private string[] _cockpitLvars = Array.Empty<string>();
    private DateTime _cockpitLvarAt = DateTime.MinValue;
    private string _mkSharedCode = "";
    private string _mkSharedKey = "";
    private readonly Dictionary<string, bool> _liveryWritten = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string look, bool current)> _writtenCurrent = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _standingOwned = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _looksFetchedAt = DateTime.MinValue;
    private readonly Dictionary<string, (DateTime, List<UiClubFlight>)> _uiClubs = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<string, UiAirport> _uiApts = new Dictionary<string, UiAirport>();
    private readonly AppSettings _app = AppSettings.Load();
    private readonly HashSet<string> _introsSeen = new();
    private string _routeTakenFor = "";
    private readonly SimService _sim = new();
    private volatile string _ownKind = "";
    private string _installTag = "";
    private readonly Dictionary<string, object> _layouts = new(StringComparer.OrdinalIgnoreCase);
    private readonly MedalWatch _medalWatch = new();
    private string _medalIcao = "";
    private string _medalKey = "";
    private string _medalCode = "";
    private string _medalArmed = "";   // the arrival and set-up the watch is armed for (MedalKey's key)
    private readonly Dictionary<string, object> _ils = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _facts = new(StringComparer.OrdinalIgnoreCase);
    private readonly LocalApi _api = new();
    private string _flownType = "";
    private string _flownTitle = "";
    private readonly List<(string Title, object Evt)> _unseen = new();
    private int _groupDirty = 1;
    private IReadOnlyList<string> _migration = App.MigrationNotes;

    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private List<(string Icao, double Lat, double Lon, int Elev)> _obsAppApts = new();
    private string _lastPageMsg = "";
    private readonly Queue<string> _crumbs = new();
    private readonly List<long> _recoveries = new();
    private readonly object _inputsLock = new();
    private readonly Dictionary<string, DateTime> _tickFaultAt = new(StringComparer.Ordinal);
    private readonly GroupTime _gtime = new();
    private readonly DepartureSpacing _spacing = new();
    private readonly ArrivalSpacing _arrival = new();
    private string _spacingIcao = "", _spacingGroup = "";
    private DateTime _outOfAircraftSince = DateTime.MaxValue;
    private string _timeAskCode = "", _timeKeptFor = "";
    private readonly ZensaVio.Group.GroupArrivals _arrivals = new();
    private DateTime _lastPositionAt = DateTime.MinValue;
    /// <summary>When airport layouts were last wanted (at most once per 10 seconds).</summary>
    private DateTime _layoutLookAt = DateTime.MinValue;
    private readonly PauseAtDescent _pause = new();
    private readonly Dictionary<SimNavaid, double> _ilsTrue = new();
    private readonly Dictionary<string, (string json, long at)> _lastSent = new();
    private DateTime _saveFailToast = DateTime.MinValue;

    // The modules, made in StartModules (OnLoaded) and joined there; the page's parts on first use.
    private VoiceModule _voice = null!;
    private SpeechModule _speech = null!;
    private CardsKey _cardsKey = null!;
    private ZensaVio.Group.GroupService _group = null!;
    private DiscordPresence? _discord;
    private OverlayController _overlay = null!;
    private HangarModule _hangar = null!;
    private DispatchModule _dispatch = null!;
    private FlightExtras? _extras;
    private ScoreExceptions? _scoreEx;
    private DebriefModule _debrief = null!;
    private AirportFacts? _debriefFacts;
    private WidgetsModule _widgets = null!;
    private LauncherModule _launcher = null!;
    private ChallengeModule _challenge = null!;
    private TriggersModule _triggers = null!;
    private SimHealthModule _health = null!;
    private CrashFinder _finder = null!;
    private ZensaVio.App.Diagnostics.MemoryTrim? _trim;
    private ZensaVio.App.Diagnostics.DevWatch? _devWatch;
    private AvModule _av = null!;
    private FeedbackSender _feedback = null!;
    private ObsModule? _obs;
    private InSimModule? _inSim;
    private InSimUi? _insimUi;
    private ZensaVio.App.Services.Tray? _tray;
    private DeckModule? _deck;
    private TilePainter? _tiles;
    private ZensaVio.App.Diagnostics.PageProfiler? _profiler;
    private CoreWebView2? _profiled;
    private LiveryLibrary? _library;
    private LookSlots? _slots;
    private WebView2? Web, _nextWeb;

    // The window and its page.
    private long _ticks;
    private bool _opening, _gaveUp, _recovering, _inviteReady, _inTray, _quitting, _shutDown, _switchAfterQuit, _closingForUpdate;
    private string? _invite;
    private (string Action, string Code)? _showAt;
    private bool _powerWatching, _updatedSaid, _deckFetchOnReady;
    private static bool _fullScreen, _pageDrag;
    private static nint _maxMonitor;
    private bool _fullWasMax;
    private Rect _fullBounds;
    private nint _fullStyle;
    private Thickness _fullResize;
    private long _lastBeat, _lastPageMsgAt;
    private bool _beatStalled;

    // The sim, the aircraft's controls and the Deck's cockpit switches.
    private (string flown, string aircraft, Dictionary<string, ulong> events)? _aircraftInputs;
    private List<Action<string, IReadOnlyList<string>?>>? _inputWaiters;
    private int _launchWatch, _notingPlaces, _medalsOn, _ilsSign;
    private (double From, double Kt, DateTime At)? _simWind;
    private (double Lat, double Lon, double Agl, DateTime At)? _simAt;
    private CockpitLearning? _cockpitLearn;
    private object? _cockpitLearnShown;
    private DateTime _cockpitLearnShownUntil = DateTime.MinValue;
    private volatile bool _cockpitLvarReading;

    // The group's flight: time, spacing, medals, challenges and the clubs' traffic.
    private bool _timeAnswered, _timeAskPosted, _timeWaiting, _shareTurnedOn;
    private string? _spacingShown;
    private DateTime _spacingIcaoAt = DateTime.MinValue;
    private DateTime? _pauseHeldAt;
    private ZensaVio.Group.GroupState? _medalGs;
    private (System.Text.Json.Nodes.JsonObject Body, DateTime At)? _clubTraffic;
    private (double Lon, double Lat, double Zoom, double W, double H)? _obsAppView;

    // The sim's own screens: markers, looks and the link's card.
    private bool _mkWasFlying, _mkRaceCleaned, _liveryBusy, _slotBusy, _inSimInstalling, _insimUiBusy;
    private string? _liveryPackage;
    private DateTime _liveryPackageAt = DateTime.MinValue, _uiPushedAt = DateTime.MinValue,
        _uiClubsAskedAt = DateTime.MinValue, _uiAptsAt = DateTime.MinValue;
    private LiveryLibrary.Prepared? _picReady;

    // How near the sim's wind counts (nm), how old its report may be (s), and how high (ft above the ground).
    private const int SimWindNm = 10, SimWindAgeS = 10, SimWindAglFt = 2000;
    // How many looks are kept written in the sim.
    private const int LooksInSim = 12;
    // A cockpit switch is learnt within this many seconds, after the watch has settled this long.
    private const int CockpitGiveUpS = 30;
    private const double CockpitSettleS = 2;
    // The smallest window, in 96-DPI units (the XAML's MinWidth and MinHeight).
    private const int MinW = 800, MinH = 560;
    // The page's picture hosts: the hangar's thumbnails, the overlays' examples, the looks.
    private const string ThumbHost = "https://thumbs.zensavio/", OverlayPictureHost = "https://overlays.zensavio/",
        LiveryPictureHost = "https://liveries.zensavio/";

    public MainWindow()
    {
        InitializeComponent();
        Title = "ZENSAVIO";
        try
        {
            string icon = Path.Combine(AppContext.BaseDirectory, "resources", "zensavio.ico");
            if (File.Exists(icon)) Icon = new BitmapImage(new Uri(icon));
        }
        catch (Exception x) { Trace.TraceWarning("app: the window icon could not be loaded, so Windows' own is used: " + x.GetType().Name + ": " + x.Message); }
        RestorePlacement();
        // It starts hidden only when the terms are accepted and no invite link started the app,
        // because either case needs the window shown.
        if ((App.StartMinimised || _app.StartMinimised) && TermsOk && App.StartInvite == null)
        {
            ShowActivated = false;
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }
        SourceInitialized += (_, _) =>
        {
            RoundCorners();
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(KeepOffTaskbar);
        };
        Loaded += OnLoaded;
        Closing += OnClosing;
        System.Windows.Application.Current.SessionEnding += OnSessionEnding;
        StartPowerWatch();
        App.ShowRequested += ShowFromTray;
        _invite = App.StartInvite;
        App.InviteRequested += code =>
        {
            _invite = code;
            _voice.Say("info", "app: invite link to group " + code);
            PostInvite();
        };
        App.CloseForUpdate += CloseForUpdate;
        App.SwitchRequested += () => SwitchToSibling();
    }

    private PillState VoiceResting()
    {
        Settings vs = _voice.Settings;
        if (!vs.Overlay || !vs.SetUp) return PillState.Hidden;
        if (!_voice.Engine.Armed) return PillState.Idle;           // enabled, voice off
        return _voice.Engine.Listening ? PillState.Live : PillState.Armed;
    }

    /// <summary>Sends the group the route built from the leader's planned stops.</summary>
    private void SendRouteIfChanged(IReadOnlyList<string> plan)
    {
        // A route needs at least two stops, and the resolved route must also have two fixes, or
        // nothing is sent.
        if (plan.Count < 2) return;                               // no route to show
        IReadOnlyList<ZensaVio.Group.AirportFix>? way = _dispatch.RouteForGroup(plan);
        if (way is { Count: >= 2 }) _group.UpdateRoute(way);
    }

    private void OnTick()
    {
        _ticks++;
        bool open = Web != null;
        var gs = _group.Snapshot();
        bool inGroup = gs.Phase is "leaderLobby" or "lobby" or "flight";
        _overlay.SetAvailable(inGroup || _sim.Connected, inGroup);
        // The route is checked every fourth tick, about once a second, since the tick runs four
        // times a second.
        if (_ticks % 4 == 0) TickGuard("the Flight bar's route", () => { SendRouteIfChanged(gs.FlightPlan); SoloBarRoute(inGroup); });
        _overlay.Tick();
        TickGuard("the Stream Deck link", TickDeck);
        _widgets.Tick();
        TickGuard("the group's medals", () =>
        {
            _medalGs = gs;   // the group the watch and the medal facts read
            (string icao, string planType, int pax, int fuel, int crew, string key) = MedalKey(gs);
            bool replay = _sim.IsReplay;
            // A replay's facts must never fire a medal, and turning the sound off does the same,
            // so both restart the watch every tick.
            _medalWatch.Restart(replay || !_app.SoundOnMedal);   // showing a replay's facts must not fire it
            if (_medalIcao != icao || _medalArmed != key)
            {
                _medalIcao = icao; _medalArmed = key;
                _medalWatch.Arm(icao, key);                       // what it will say depends on this, not on the fuel gauge's jitter
            }
            MedalTick(gs, open);
        });
        if (_ticks % 2 == 0) TickGuard("the in-sim panel", () => { _api.Tick(_sim.Connected); _inSim?.Tick(); });
        if (_ticks % 4 == 0 && open) PushMarkers();
        // Work on a 120-tick cycle runs about every 30 seconds; the offsets 30, 45, 60 and 90
        // spread these jobs across different ticks.
        if (_ticks % 120 == 60) TickGuard("the Flow tiles", SeedCockpit);
        // On the leader only, every eighth tick offset by two, so it does not land on the same
        // tick as the marker sharing at offset four.
        if (_ticks % 8 == 2 && gs.IsLeader && gs.Code.Length > 0)
            TickGuard("the group's route", () =>
            {
                IReadOnlyList<ZensaVio.Group.AirportFix>? route = _dispatch.RouteForGroup(gs.FlightPlan);
                if (gs is { FlightPlan.Count: >= 2 } && route != null && route.Count >= 2) _group.UpdateRoute(route);
            });
        if (_ticks % 8 == 4) TickGuard("sharing the markers", ShareMarkersTick);
        if (_ticks % 120 == 30) TickGuard("the in-sim add-on", InSimPutInPlace);
        if (_ticks % 120 == 45) TickGuard("the card in the sim's screens", InSimUiPlace);
        if (_ticks % 8 == 6) TickGuard("the card in the sim's screens", InSimUiPush);
        if (_ticks % 120 == 90) TickGuard("the markers' looks", LookTick);
        if (open)
        {
            _voice.PushLevel();
            // The group's state is pushed only when something has dirtied it.
            if (Interlocked.Exchange(ref _groupDirty, 0) == 1)
            {
                Post("group.state", gs);
                if (gs.Toast != null) _group.ClearToast();
            }
        }
        _hangar.Push(open);
        _dispatch.Push(open);
        _debrief.Push(open);
        _launcher.Push(open);
        _triggers.Push(open);
        _widgets.Push(open);
        if (_ticks % 4 == 0) TickGuard("audio and visual", () =>
        {
            // The screen the sim is on ("" with no sim window), for the page's screens.
            _av.SimMonitorIs(GroupOverlayWindow.SimWindow() != 0 ? ScreenLooks.GdiOf(GroupOverlayWindow.SimMonitor()) : "");
            _av.Tick(SimService.RunningPid(), _ownKind, open, _flownTitle,
                outside: _sim.CameraKnown && !_sim.CameraInAircraft, simNight: _av.WantsSimNight ? SimNightNow() : null);
        });
        if (_ticks % 4 == 0) TickGuard("pause at top of descent", PauseCheck);
        if (_ticks % 4 == 0) TickGuard("the page's beat", CheckPageBeat);
        if (_ticks % 4 == 0) TickGuard("the memory line", () => _devWatch?.Memory(_profiler));
        if (_ticks % 4 == 0) TickGuard("the group's time and spacing", GroupFlightTick);
        if (_ticks % 4 == 0)
        {
            TickGuard("triggers", _triggers.Tick);
            TickGuard("the standing group's map", MapShareTick);
            bool simTake = _sim.Connected && _voice.Engine.Profiles.Current?.ViaSim == true;
            // Asking with 0 withdraws this consumer's request for the values, so the sim stops
            // sending them for voice when that is not needed.
            _sim.WantInstruments("voice", simTake ? SimValues.Route | SimValues.Fuel | SimValues.Flight | SimValues.Bugs | SimValues.Outside | SimValues.Names : 0);
            UpdateDiscord();
            _hangar.Service.Tick();
            _debrief.Recorder.RecordEverything = _app.RecordEveryFlight;
            _debrief.Tick();
            if (_sim.Connected && gs.Phase == "none")
            {
                IReadOnlyList<string> unknown = _hangar.Service.TakeUnknownIcaos();
                if (unknown is { Count: > 0 }) _sim.ResolveAirports(unknown);
            }
            if (_sim.Connected && _hangar.Service.WantsAirportList(_sim.SimVersion)) _sim.LearnAirports();
            bool wantInstruments = open && _app.MapHoverHeading && _app.Module == "map" && _sim.Connected && _sim.InFlight;
            _sim.WantInstruments("maphover", wantInstruments ? SimValues.Route | SimValues.Flight | SimValues.Outside : 0);
            if (open)
            {
                _voice.PushStatus();
                PushApp();
                SimInstruments? inst = wantInstruments && _sim.LastInstruments is { } i && (DateTime.UtcNow - i.At) < TimeSpan.FromSeconds(5) ? i : null;
                // The gap between true and magnetic heading, folded into -180..180: true 10 and
                // magnetic 350 give ((10-350) % 360 + 540) % 360 - 180 = 20. It stays NaN unless
                // fresh instruments were read within the last five seconds.
                double wind = inst == null ? double.NaN : ((inst.HdgTrue - inst.HdgMag) % 360 + 540) % 360 - 180;
                Post("sim.status", new
                {
                    connected = _sim.Connected, simVersion = _sim.SimVersion,
                    detectedSim = SimService.RunningSim(),
                    position = _sim.Last is { } p ? new { lat = p.Lat, lon = p.Lon, altFt = p.Alt, heading = p.Hdg, speedKt = p.Spd,
                        indicatedAltFt = double.IsFinite(p.IndAlt) ? Math.Round(p.IndAlt) : (double?)null, tasKt = inst?.Tas, windFrom = inst?.WindFrom, windKt = inst?.WindKt, hdgOffset = inst == null ? (double?)null : wind } : null,
                    ownKind = _ownKind,
                    simTitle = _sim.Connected ? _flownTitle : "", simType = _sim.Connected ? _flownType : "",
                });
            }
            _overlay.SetVoiceResting(VoiceResting(), _voice.Settings.OverlayIdleDot);
            UpdateTray();
        }
        // Keep the pills on top, so they never slip back behind the page.
        if (_ticks % 8 == 0) { _widgets.KeepOnTop(); _overlay.KeepOnTop(); }
    }

    private async Task OpenPage()
    {
        _gaveUp = false;
        if (Web != null || _opening) return;
        _opening = true;
        try { Web = await BuildWeb(hidden: false); }
        catch (Exception x) { _voice.Say("error", "app: could not open the window: " + x.Message); }
        finally { _opening = false; }
    }

    /// <summary>Builds a page, off to one side of the window when hidden: the
    /// caller reveals it once it is settled and ready. Returns null if the window
    /// closed while building, having disposed the page.</summary>
    private async Task<WebView2?> BuildWeb(bool hidden)
    {
        CoreWebView2EnvironmentOptions? opts = null;
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZensaVio", "WebView2"),
            opts);
        var web = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 8, 16, 28), Style = (Style)FindResource("WebStyle") };
        if (hidden) web.Margin = OffWindow();
        Host.Children.Add(web);
        await web.EnsureCoreWebView2Async(env);
        // EnsureCoreWebView2Async can finish after the window has closed; checking visibility here
        // stops a page that nobody will ever show from being wired up.
        if (!IsVisible)
        {
            // Closed while it was building: no web message or tick may reach a disposed page.
            Host.Children.Remove(web);
            web.Dispose();
            return null;
        }
        CoreWebView2 core = web.CoreWebView2!;
        string root = Path.Combine(AppContext.BaseDirectory, "resources");
        core.SetVirtualHostNameToFolderMapping("app", root, CoreWebView2HostResourceAccessKind.Allow);
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.ContextMenuRequested += OnContextMenu;
        core.Settings.IsStatusBarEnabled = false;
        core.WebMessageReceived += OnMessage;
        core.ProcessFailed += OnPageFailed;
        core.AddWebResourceRequestedFilter(ThumbHost + "*", CoreWebView2WebResourceContext.Image);
        core.WebResourceRequested += OnThumbnail;
        core.AddWebResourceRequestedFilter(OverlayPictureHost + "*", CoreWebView2WebResourceContext.Image);
        core.WebResourceRequested += OnOverlayPicture;
        core.AddWebResourceRequestedFilter("https://liveries.zensavio/*", CoreWebView2WebResourceContext.Image);
        core.WebResourceRequested += OnLiveryPicture;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.SL_ACCENT=" + JsonSerializer.Serialize(new { accent = _app.Accent, ink = _app.AccentInk }) + ";");
        //// Served over a virtual host so the page is a secure context (clipboard, fetch).
        core.Navigate("https://app/index.html");
        return web;
    }

    /// <summary>Swaps the page in without ever removing the one on screen: a new page is
    /// built off to one side, and only replaces the old one once it has said it has repainted.</summary>
    private async Task SwapPage()
    {
        // Only one build may run at a time. With no page yet, or when a plain open is all that is
        // possible, the page is closed and opened afresh instead of swapped.
        if (Web == null || _opening || _nextWeb != null)
        {
            if (_nextWeb == null && !_opening) { ClosePage(); if (IsVisible) await OpenPage(); }
            return;   // else: a build is already in flight, or one waits for the current page
        }
        _opening = true;
        try { _nextWeb = await BuildWeb(hidden: true); }
        catch (Exception x)
        {
            // A build that cannot finish off to one side still has to land somewhere:
            // the page currently on screen is still there, so only a fresh build replaces it.
            _voice.Say("warn", "app: the new page could not be built out of sight, so the window is built again: " + x.Message);
        }
        finally { _opening = false; }
        WebView2? next = _nextWeb;
        // A failed or abandoned build leaves nothing to swap in, so the window falls back to a
        // full close and reopen, and only while it is still shown.
        if (next == null) { ClosePage(); if (IsVisible) await OpenPage(); return; }
        //// The page arriving means it has repainted; this is its fallback if it never says.
        var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        wait.Tick += async (_, _) =>
        {
            wait.Stop();
            // Once the new page has been promoted or dropped, _nextWeb no longer points at it and
            // this late fallback does nothing.
            if (_nextWeb != next) return;   // it arrived, or the window closed
            _voice.Say("warn", "app: the new page never said it was ready, so the window is built again");
            ClosePage(); if (IsVisible) await OpenPage();
        };
        wait.Start();
    }

    /// <summary>Out past the window's own right edge, where the page still lays out and paints.</summary>
    private Thickness OffWindow()
    {
        // The offset is at least 450 pixels past the left, wide enough to clear the host even
        // before it has a measured width, while the page still lays out at full size.
        double width = Math.Max(Host.ActualWidth, 400) + 50;
        return new Thickness(-width, 0, width, 0);
    }

    /// <summary>Brings the freshly painted page in and takes the old one away once it is covered.</summary>
    private void PromoteNext()
    {
        WebView2? next = _nextWeb;
        _nextWeb = null;
        WebView2? old = Web;
        // Detaching the old page before the switch matters: its late "page.gone" or crash report
        // would otherwise be taken as coming from the new page and clear it.
        PageGone();
        if (old != null) Detach(old);   // else "page.gone" from a dying page clears the new one
        Web = next;
        // The 600 ms wait outlasts the page's 400 ms fade, so the new page has finished fading in
        // before it is moved into place; if another page has taken over by then, the old one is
        // only let go.
        After(600, () =>   // longer than the page's own 400 ms fade
        {
            // If Web is no longer this page, everything was closed or replaced meanwhile, so only
            // the old page is disposed.
            if (Web != next) { Let(old); return; }   // everything has gone without coming back
            next.ClearValue(MarginProperty);
            next.UpdateLayout();
            //// Keep the page being left painted over the one arriving, so the change never shows what is underneath.
            try
            {
                // HWND_TOP; no move, no size, no activation
                if (old != null && old.Handle != IntPtr.Zero) SetWindowPos(old.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0013);
            }
            catch (Exception dropped) { Trace.TraceWarning("app: the old page could not be kept on top for the swap: " + dropped.GetType().Name + ": " + dropped.Message); }
            // The old page is dropped 250 ms after being raised, once the new page has moved under
            // it and painted, so nothing behind them ever shows.
            After(250, () => Let(old));
        });
    }

    private void After(int ms, Action then)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); then(); };
        t.Start();
    }

    private void Let(WebView2? web)
    {
        if (web == null) return;
        Host.Children.Remove(web);
        // Disposing can throw InvalidOperationException when the control is already torn down; it
        // is ignored since the page is being dropped anyway.
        try { web.Dispose(); } catch (InvalidOperationException) { }
    }

    private void DropNext()
    {
        WebView2? next = _nextWeb;
        if (next == null) return;
        _nextWeb = null;
        Detach(next);
        Host.Children.Remove(next);
        try { next.Dispose(); } catch (InvalidOperationException) { }
    }

    /// <summary>Stops a page from raising or being told things once it is given up on:
    /// its messages are not acted on, and a crash in it is no longer reported.</summary>
    private void Detach(WebView2 web)
    {
        // Reading CoreWebView2 on a control that is already disposed can throw, so detaching is
        // made a no-op then.
        try
        {
            CoreWebView2? core = web.CoreWebView2;
            if (core != null)
            {
                core.WebMessageReceived -= OnMessage;
                core.ProcessFailed -= OnPageFailed;
            }
        }
        catch (InvalidOperationException) { }
    }


    /// <summary>Answers the page's requests for a hangar add-on's own thumbnail file (the `thumbs.zensavio` host).</summary>
    private async void OnThumbnail(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (sender is not CoreWebView2 core || !e.Request.Uri.StartsWith(ThumbHost, StringComparison.OrdinalIgnoreCase)) return;
        // The deferral must always be completed, which the finally does, or the page's image
        // request stays pending for good.
        CoreWebView2Deferral deferral = e.GetDeferral();   // the file is read without holding up the page
        try
        {
            string key;
            byte[]? png;
            try
            {
                key = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.Trim('/'));
                string? file = _hangar?.Service.ThumbnailFile(key);
                // A file over 8 MB is not served.
                png = file == null ? null : await Task.Run(() =>
                {
                    // Files over 8,000,000 bytes, or ones that cannot be read, are answered with
                    // 404 instead of being loaded into memory.
                    try { FileInfo size = new(file); return size.Exists && size.Length <= 8000000 ? System.IO.File.ReadAllBytes(file) : null; }
                    catch (Exception x) { Trace.TraceWarning($"hangar: an add-on's picture could not be read: {file}: {x.GetType().Name}: {x.Message}"); return null; }
                });
                e.Response = png == null
                    ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                    : core.Environment.CreateWebResourceResponse(new MemoryStream(png), 200, "OK",
                        $"Content-Type: {(file!.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg")}\r\nCache-Control: max-age=604800");
            }
            catch (Exception x) { _voice.Say("warn", "hangar: thumbnail: " + x.Message); }
        }
        finally { CompleteQuietly(deferral); }
    }

    /// <summary>Draws any widget's or overlay's picture, in the chosen transparency and palette, sized to the picture.</summary>
    private async void OnOverlayPicture(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (sender is not CoreWebView2 core || !e.Request.Uri.StartsWith(OverlayPictureHost, StringComparison.OrdinalIgnoreCase)) return;
        //// The drawing runs off the page's thread, so the page never waits on it.
        CoreWebView2Deferral deferral = e.GetDeferral();
        try
        {
            Uri uri = new(e.Request.Uri);
            string rest = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
            // The trailing ".png" is dropped before the key is cleaned, so "name.png" and "name"
            // ask for the same picture.
            if (rest.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) rest = rest[..^4];   // the file in the URL is only there for the image loader to find
            string? key = OverlayKeys.Clean(rest);
            NameValueCollection q = System.Web.HttpUtility.ParseQueryString(uri.Query);
            // The query value is rounded down to a multiple of 5 and held to 0..100, so t=37 draws
            // as 35 and t=250 as 100; a missing or non-numeric value draws as 0. This keeps the
            // number of distinct pictures small.
            int t = int.TryParse(q["t"], out int ts) ? Math.Clamp(ts / 5 * 5, 0, 100) : 0;   // in 5s, the same as the cards' own
            string accent = ZensaVio.Overlay.WidgetView.CleanAccent(q["a"]);
            _tiles ??= new TilePainter((level, text) => _voice.Say(level, "widgets: " + text));
            //// A name that is no known key comes back as not found.
            byte[]? png = rest.StartsWith("ui-", StringComparison.Ordinal)
                ? await _tiles.UiPng(rest)
                : key == null ? null : await _tiles.Png(key, t, accent);
            e.Response = png == null
                ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                : core.Environment.CreateWebResourceResponse(new MemoryStream(png), 200, "OK", "Content-Type: image/png\r\nCache-Control: no-cache");
        }
        catch (Exception) when (Web == null)
        {
            // The page has gone while the picture was being put together, which is no fault of the drawing.
            return;
        }
        catch (Exception x) { _voice.Say("warn", "widgets: an overlay's example picture could not be drawn: " + x.GetType().Name + ": " + x.Message); }
        finally { CompleteQuietly(deferral); }
    }

    /// <summary>
    /// Completing can throw once the page or its environment has gone; only those three kinds are
    /// ignored here, anything else still propagates.
    /// </summary>
    private static void CompleteQuietly(CoreWebView2Deferral deferral)
    {
        try { deferral.Complete(); }
        catch (Exception x) when (x is ObjectDisposedException or InvalidOperationException or COMException) { }
    }

    private void ArrangeAll(bool on)
    {
        _widgets.SetArranging(on);
        // Arranging is switched on for the overlay only when it is on and available; switching it
        // off is always allowed.
        if (_overlay.Arranging != on && (!on || _overlay.On && _overlay.Available)) _overlay.SetArranging(on);
        // The card sample is shown at once only when neither the widgets nor the overlay is being
        // arranged; otherwise null is passed.
        _overlay.CardSample(!_widgets.Arranging && !_overlay.Arranging ? (TimeSpan?)TimeSpan.Zero : null);
    }
}
