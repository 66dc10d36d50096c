/*
 * Runs the sound and picture features that sit beside a flight sim. One worker thread wakes on
 * Tick, on page messages, or once a second. On each pass it hands SimSound the sim's process, an
 * output device and a sound picked per aircraft. It also keeps ReShade preset keys written into
 * ReShade.ini and sends a key when the timed routine calls for a preset, and it writes colour
 * ramps and monitor brightness for the current look. A second thread posts meter levels about
 * sixty times a second while the page asks for them. Every setting lives in one AvSettings object
 * guarded by _gate and saved to audiovisual.json after each change. Anything that must be undone
 * (a muted output, the sim's moved output, the screens' first state) is saved before it is
 * changed, so Work can undo it at the next start.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ZensaVio.App.Config;
using ZensaVio.Sim;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

public sealed partial class AvModule : IDisposable
{
    /// <summary>
    /// Load compares AvSettings.Starters with this number. A file with a lower number has its
    /// sounds replaced by StarterSounds once, after a backup, and GiveStarters stamps this value so
    /// the swap is not repeated.
    /// </summary>
    public const int StarterVersion = 2;
    /// <summary>
    /// An Output value meaning "follow Windows' default playback device". SoundStep resolves it to
    /// a device each pass through DefaultNow, so the id itself is never stored.
    /// </summary>
    public const string WindowsDefault = "default";

    /// <summary>
    /// The curve a kind's sound starts from: the first preset of its group, and a flat one for "other".
    /// </summary>
    public static AvModule.Curve StartOf(string group) => group != "other" && Presets.TryGetValue(group, out var p) && p.Length > 0 ? new Curve { Gains = (double[])p[0].Gains.Clone(), Volume = p[0].Volume } : new();

    /// <summary>
    /// The order of this list is the order GiveStarters and MoveToSounds walk and the page shows.
    /// Whole drops any KindSound key that isn't one of these keys.
    /// </summary>
    public static readonly (string Key, string Name)[] Groups =
    [
        ("airliner", "Airliners"),
        ("turboprop", "Turboprops and propliners"),
        ("bizjet", "Business jets"),
        ("light", "Light aircraft"),
        ("heli", "Helicopters"),
        ("military", "Fast jets"),
        ("warbird", "Warbirds"),
        ("glider", "Gliders"),
        ("other", "Everything else"),
    ];

    /// <summary>
    /// Any kind not listed here, including "", falls to "other". For example, GroupOf("tiltrotor")
    /// is "heli", and a kind such as "balloon" is "other".
    /// </summary>
    public static string GroupOf(string kind) => kind switch
    {
        "jumbo" or "awacs" or "superjumbo" or "tailtrijet" or "widebody" or "airliner" or "concorde" or "reartwin" or "quadjet" or "outsize" or "trijet" => "airliner",
        "regional" or "quadprop" or "trimotor" or "dakota" or "quadregional" or "propliner" => "turboprop",
        "bizjet" or "bizjettri" or "bizjetlarge" or "personaljet" => "bizjet",
        "floatplane" or "flyingboat" or "overwing" or "twinboom" or "airplane" or "biplane" or "tandem" or "single" or "floats" or "canard" or "aerobatic" or "turbosingle" or "twin" => "light",
        "drone" or "helicopter" or "attackheli" or "multirotor" or "lightheli" or "tiltrotor" or "heli" => "heli",
        "delta" or "trainerjet" or "classicjet" or "flyingwing" or "twintail" or "stealth" or "attack" or "swingwing" or "blackbird" or "canarddelta" or "jet" => "military",
        "bomberprop" or "spitfire" or "warbird" or "warbirdtwin" => "warbird",
        "glider" => "glider",
        _ => "other",
    };

    /// <summary>
    /// The starting sounds in place of what there was, each group given the starter made for it.
    /// </summary>
    private static void GiveStarters(AvSettings s)
    {
        // The sounds are built in StarterSounds order, so index i in StarterSounds is index i in
        // s.Sounds. The group lookup below relies on that match.
        s.Sounds = [.. StarterSounds.Select(x => AvSounds.FromCurve(x.Name, x.Gains, x.Volume, x.Name))];
        s.KindSound = [];
        foreach (var (key, _) in Groups)
        {
            // Takes the first starter whose From is this group. For example, "heli" finds Rotor
            // thump at index 5, so KindSound["heli"] gets s.Sounds[5].Id. Starters with a null
            // From are added to Sounds but assigned to no group.
            var i = Array.FindIndex(StarterSounds, x => x.From == key);
            s.KindSound[key] = i < 0 ? "" : s.Sounds[i].Id;
        }
        // Per-aircraft picks and the fixed and outside sounds pointed at the replaced sounds' ids,
        // so they are cleared. Seen is left as it is.
        s.Own = [];
        s.FixedSound = s.OutsideSound = "";
        s.Starters = StarterVersion;
    }

    /// <summary>
    /// Set by Tick, Handle and several actions. Work waits on it with a one-second timeout, so a
    /// change is handled at once and otherwise a pass still runs every second.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly string _path;
    private readonly Action<string, object> _post;
    private readonly Action<string, string> _log;
    private readonly Action<string> _sendKey;
    private readonly Func<bool> _simInFront;
    private readonly Func<bool> _bringSim;
    private readonly Func<string, string?> _chooseFolder;
    private readonly Action<string> _open;
    /// <summary>
    /// Guards _s and the lists inside it. Handle's callers and the worker both read and change the
    /// settings, so every change to _s takes this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly SimSound _sound;
    private readonly Thread _worker;
    private AvSettings _s = new();
    private volatile bool _quit;
    /// <summary>
    /// The fields from here to _pictureTab are written by Tick and Handle and read by the worker,
    /// which is why they are volatile rather than locked.
    /// </summary>
    private volatile int _simPid;
    private volatile string _kind = "";
    private volatile string _title = "";
    private volatile string _key = "";            // the exact plane; it wins over the group's sound
    private volatile bool _outsideView;           // not in the cockpit
    private volatile int _simNight = -1;          // -1 lighting unknown, 0 day scenery, 1 night: whichever the sim reported
    private volatile bool _pageOpen;
    private volatile string? _editing;
    private volatile bool _shown;                 // the page is shown
    private volatile bool _barsWanted;            // and wants the live bars
    private volatile string _pictureTab = "";
    private SoundDef? _audition;                  // a sound tried before it is saved
    private DateTime _auditionAt;                 // and only for the few seconds after it is moved
    private List<(string Id, string Name)> _outputs = [];
    private DateTime _outputsAt;
    private List<(string Id, string Name)> _simOuts = [];
    private DateTime _simOutAt;
    private (string Id, string Name)? _simOut;
    private bool _movedNoted;                     // one log line, not one a second
    private DateTime _moveTriedAt;                // not every second when it won't take
    private int _folderPid;                       // the sim the folder was taken from, by number, so it is asked once
    private (string Id, string Name)? _defaultOut;        // Windows' default playback device, read every second or so
    private DateTime _defaultAt;                          // and not every pass
    private string _playing = "";                         // which sound _is_ playing: told, not guessed
    private string _playingWhy = "";                      // and why that one, for the page
    private string _soundWhy = "";
    private SoundDef? _playingDef;                        // the sound itself
    private string _mutedNow = "";                        // what ZENSAVIO muted for the sim's sound
    /// <summary>
    /// Ini paths BackUp has already copied during this run, compared case-insensitively. Each file
    /// is copied once per run, before its first edit.
    /// </summary>
    private readonly HashSet<string> _backedUp = new(StringComparer.OrdinalIgnoreCase);
    private bool _backAfterKey;                   // for a live preview: back to ZENSAVIO once the key is sent
    private string? _pendingKey;                  // a preset key not yet sent, and when to give up on it
    private DateTime _pendingUntil;
    private string _lastTarget = "";              // what was sent last, so a chosen thing isn't switched back every second
    private DateTime _keysCheckedAt;
    private double _grShown;
    private double _preShown;
    private DateTime _seenAt;
    private AvSounds.Shared? _importing;
    /// <summary>
    /// Sunrise and sunset for one day and place, so PictureRoutine.Sun runs at most once per day
    /// unless the place changes.
    /// </summary>
    private (DateTime Day, double Lat, double Lon, double? Rise, double? Set) _sunCache;
    /// <summary>
    /// Set when a look or preset is picked by hand. Only a "routineOn: true" message in Set clears
    /// it, and while it is set Active returns null.
    /// </summary>
    private bool _routinePaused;
    private DateTime _monitorsAt;
    private DateTime _reassertAt;
    private bool _limited;
    private DateTime _foundAt;
    private bool _found;
    /// <summary>
    /// Parsed effect files keyed by path, each with the file's last write time. A file is parsed
    /// again only when that time changes.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, ReShadeFiles.FxFile Fx)> _fxCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The host's Hangar list, cached for 30 seconds by HangarList. _pkgTitle and _pkg cache
    /// PkgNow's answer for one trimmed title.
    /// </summary>
    private IReadOnlyList<HangarAircraft> _hangarList = [];
    private DateTime _hangarAt = DateTime.MinValue;
    private string _pkgTitle = "", _pkg = "";

    /// <summary>
    /// Callbacks the host sets after construction. The defaults return nothing, so the module still
    /// runs when one is never set.
    /// </summary>
    public Func<string> Pilot { get; set; } = () => "";
    public Func<string, string?> SaveAs { get; set; } = _ => null;
    public Func<string?> OpenFile { get; set; } = () => null;
    public Func<string, (string Name, double Lat, double Lon)?> Airport { get; set; } = _ => null;
    public Func<IReadOnlyList<HangarAircraft>> Hangar { get; set; } = () => [];
    public string Version { get; set; } = "";
    public Action? BackToZensavio { get; set; }

    private IReadOnlyList<HangarAircraft> HangarList()
    {
        // On an exception the old list is kept, but the time is still stamped, so a failing Hangar
        // call is retried only 30 seconds later.
        if (DateTime.UtcNow - _hangarAt < TimeSpan.FromSeconds(30)) return _hangarList;
        _hangarAt = DateTime.UtcNow;
        // A change in the list's size sets _pkgTitle to a value no trimmed title equals, so the
        // next PkgNow looks the title up again.
        try { var before = _hangarList; _hangarList = Hangar(); if (_hangarList.Count != before.Count) _pkgTitle = "\0"; }
        catch (Exception e) { _log("warn", "av: the Hangar's aircraft: " + e.GetType().Name + ": " + e.Message); }
        return _hangarList;
    }

    /// <summary>
    /// Returns the package key of the current aircraft. A hangar search runs only when the trimmed
    /// title differs from the one last looked up.
    /// </summary>
    private string PkgNow()
    {
        var t = _title.Trim();
        if (t == _pkgTitle) return _pkg;
        _pkgTitle = t;
        _pkg = PkgOf(HangarList(), t);
        return _pkg;
    }

    /// <summary>
    /// Searches each hangar entry's Titles case-insensitively and returns the first match's Key. An
    /// empty title, or a title no entry lists, gives "".
    /// </summary>
    public static string PkgOf(IEnumerable<HangarAircraft> list, string title) => title.Length == 0 ? "" : list.FirstOrDefault(h => h.Titles.Contains(title, StringComparer.OrdinalIgnoreCase))?.Key ?? "";

    public string PlayingSound => _playing;

    private string _manualFrom = "";               // the change a look was picked during; a later change ends the pick

    private List<(ScreenLooks.Monitor Monitor, (int Brightness, int Contrast)? Own)> _monitors = [];   // each monitor and its own brightness and contrast
    private string _simMonitor = "";               // where the sim is

    /// <summary>
    /// The ramp signature last written per monitor id. An extra key of id + "!" marks that Windows'
    /// refusal for that monitor was already logged.
    /// </summary>
    private readonly Dictionary<string, string> _rampDone = [];
    /// <summary>
    /// The brightness and contrast last written per monitor id, so WriteOwn is called again only
    /// when the wanted pair changes.
    /// </summary>
    private readonly Dictionary<string, (int, int)> _ownDone = [];
    /// <summary>
    /// The id of the look now on the screens, or "" for none. ScreensStep sets it; Snapshot and
    /// PushPictureLive read it.
    /// </summary>
    private string _showing = "";

    /// <summary>
    /// Sends the page the slow-changing picture state (folder, presets with their keys, looks,
    /// routine and place), then the live part through PushPictureLive.
    /// </summary>
    public void PushPicture()
    {
        var folder = Folder();
        var setup = Setup();
        AvSettings s;
        lock (_gate) s = _s;
        // Maps each preset path to its ReShade key slot. Without a readable ReShade.ini the map is
        // empty and every preset shows no key.
        var slots = setup == null ? new Dictionary<string, int>() : ReShadeFiles.SlotsIn(setup);
        List<Look> looks; List<RoutineChange> changes;
        lock (_gate) { looks = [.. s.Looks]; changes = [.. s.Changes]; }
        _post("picture", new
        {
            folder,
            folderSet = s.ReShadeFolder.Length > 0,
            simFolder = s.SimFolder,
            found = setup != null,
            simRunning = _simPid != 0,
            current = setup?.CurrentPreset ?? "",
            presets = (setup?.Presets ?? []).Select(p => new { file = p, name = Path.GetFileNameWithoutExtension(p), on = SafeOn(p), key = slots.TryGetValue(p, out var slot) ? ReShadeFiles.KeyShown(slot) : "" }),
            waiting = s.ShortcutsWaiting,
            looks,
            looksOn = s.LooksOn,
            manualLook = s.ManualLook,
            routineOn = s.RoutineOn && !_routinePaused,
            paused = s.RoutineOn && _routinePaused,
            changes,
            place = new { icao = s.PlaceIcao, name = s.PlaceName, set = double.IsFinite(s.PlaceLat) },
            onlySim = s.OnlySim,
            simNight = s.SimNight,
        });
        // The live part goes out on every full push, so the page never shows the static state
        // without the current monitors and timing.
        PushPictureLive();
    }

    private void PushPictureLive()
    {
        AvSettings s;
        lock (_gate) s = _s;
        // Today places the routine's changes on today's clock and gives sunrise and sunset in
        // minutes. Both are null when no place is set.
        var monitors = Today(out var rise, out var set);
        var now = Active();
        _post("pictureLive", new
        {
            monitors = Monitors().Select(m => new { id = m.Monitor.Id, gdi = m.Monitor.Gdi, name = m.Monitor.Name, hdr = m.Monitor.Hdr, primary = m.Monitor.Primary, controllable = m.Own.HasValue, brightness = m.Own?.Brightness ?? -1, contrast = m.Own?.Contrast ?? -1 }),
            simMonitor = _simMonitor,
            rise,
            set,
            now = NowMinute(),
            planned = monitors.Select(p => new { m = Math.Round(p.Minute, 1), to = p.Change.To, fade = p.Change.Fade }),
            nowLook = now?.From.To ?? "",
            nextLook = now?.To.To ?? "",
            mix = now?.Through ?? 1,
            showing = _showing,
            limited = _limited,
            simNight = _simNight,
            looksOn = s.LooksOn,
        });
    }

    /// <summary>
    /// Load runs before either thread starts, so Work's first pass already sees the loaded settings
    /// and any leftover state to undo.
    /// </summary>
    public AvModule(string dir, Action<string, object> post, Action<string, string> log, Action<string> sendKey, Func<bool> simInFront, Func<bool> bringSim, Func<string, string?> chooseFolder, Action<string> open)
    {
        _path = Path.Combine(dir, "audiovisual.json");
        _post = post;
        _log = log;
        _sendKey = sendKey;
        _simInFront = simInFront;
        _bringSim = bringSim;
        _chooseFolder = chooseFolder;
        _open = open;
        _sound = new SimSound(log);
        Load();
        _worker = new Thread(Work) { IsBackground = true, Name = "AudioVisual" };
        _worker.SetApartmentState(ApartmentState.MTA);
        _worker.Start();
        // The bars thread is not kept in a field and is not joined by Dispose. It ends by itself
        // once _quit is set.
        var bars = new Thread(BarsWork) { IsBackground = true, Name = "AudioVisual bars" };
        bars.Start();
    }

    // About sixty frames a second while the page wants the bars.

    private void BarsWork()
    {
        var clock = Stopwatch.StartNew();
        while (!_quit)
        {
            // While the page is closed or doesn't want the bars, this loop only polls every 200
            // ms.
            if (!_barsWanted || !_pageOpen) { Thread.Sleep(200); continue; }
            var due = clock.ElapsedMilliseconds;
            try { PushBars(); }
            catch (Exception e) { _log("warn", "av: the live bars: " + e.GetType().Name + ": " + e.Message); Thread.Sleep(1000); }
            // Keeps a 16 ms period by taking off the time PushBars used. If it took 5 ms, the loop
            // sleeps 11 ms; if it took 20 ms, it doesn't sleep.
            var wait = 16 - (int)(clock.ElapsedMilliseconds - due);
            if (wait > 0) Thread.Sleep(wait);
        }
    }

    /// <summary>
    /// Returns a deep copy, made by a JSON round trip under the lock, so the caller can change it
    /// freely without touching _s.
    /// </summary>
    public AvSettings Snapshot()
    {
        AvSettings copy;
        lock (_gate) copy = JsonSerializer.Deserialize<AvSettings>(JsonSerializer.Serialize(_s, Json), Json)!;
        // Which look is on the screens isn't kept in the file, so it is marked on the copy.
        foreach (var l in copy.Looks) l.On = l.Id == _showing;
        return copy;
    }

    public static AvSettings Read(string text)
    {
        // Text that deserializes to null, such as "null", gives default settings. Whole then fills
        // the gaps just as Load does.
        var s = JsonSerializer.Deserialize<AvSettings>(text, Json) ?? new AvSettings();
        Whole(s);
        return s;
    }

    public static string Write(AvSettings s) => JsonSerializer.Serialize(s, Json);

    /// <summary>
    /// Reads audiovisual.json, falling back to defaults on any failure. It then runs the one-time
    /// starter upgrade or the normal clean-up.
    /// </summary>
    private void Load()
    {
        // A successful read clears _saveHeld. A missing file keeps the new AvSettings() the field
        // started with.
        try { if (File.Exists(_path)) _s = JsonSerializer.Deserialize<AvSettings>(SafeFile.ReadAllText(_path), Json) ?? new(); _saveHeld = false; }
        catch (Exception e) when (SafeFile.IsLocked(e))
        {
            // Because the file exists but is locked, Save is blocked for the whole run, so the
            // defaults in use never overwrite the user's real settings.
            _saveHeld = true;
            _log("warn", $"av: audiovisual.json was in use and couldn't be read ({e.GetType().Name}: {e.Message}); using the defaults for this run, and nothing is saved over the file");
            _s = new();
        }
        catch (Exception e)
        {
            _log("warn", $"av: audiovisual.json wouldn't read ({e.GetType().Name}: {e.Message}), set aside as audiovisual.json.unreadable");
            // If the unreadable file can't be moved aside either, saving is blocked so it isn't
            // overwritten.
            try { SafeFile.SetAside(_path); } catch (Exception e2) { _saveHeld = true; _log("warn", $"av: and it couldn't be set aside ({e2.GetType().Name}: {e2.Message}), so it is left as it is and not saved over this run"); }
            _s = new();
        }
        // The starter upgrade only applies to files older than StarterVersion, including a new
        // file, whose Starters is 0.
        if (_s.Starters < StarterVersion)
        {
            // The old file goes into backups first. If it can't be copied, the
            // sounds there are are kept and the starting sounds wait for the next start.
            if (_s.Sounds.Count > 0 && File.Exists(_path))
            {
                try
                {
                    // The backup goes into a backups folder beside audiovisual.json, named with
                    // StarterVersion and a local timestamp. It is made only when there are sounds
                    // to lose and a file to copy.
                    var dest = Path.Combine(Path.GetDirectoryName(_path)!, "backups");
                    Directory.CreateDirectory(dest);
                    File.Copy(_path, Path.Combine(dest, "audiovisual-before-starters" + StarterVersion + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"));
                }
                catch (Exception e)
                {
                    _log("warn", $"av: the sounds weren't copied ({e.GetType().Name}: {e.Message}), so the starting sounds are not given this time and the sounds you have are kept; it is tried again at the next start");
                    // Starters keeps its old value and nothing is saved, so the upgrade is tried
                    // again at the next start.
                    Whole(_s);
                    return;
                }
            }
            var was = _s.Sounds.Count;
            GiveStarters(_s);
            _log("info", $"av: the {StarterSounds.Length} starting sounds{(was > 0 ? $" in place of the {was} there were (kept in backups)" : "")}");
            Whole(_s);
            // Saving stamps StarterVersion into the file, so a later start doesn't replace the
            // sounds again.
            Save();
            return;
        }
        // When the file had no sounds, Whole builds them from the old per-group Curves through
        // MoveToSounds. The log line reports that conversion.
        var first = _s.Sounds.Count == 0;
        Whole(_s);
        if (first && _s.Sounds.Count > 0) _log("info", $"av: the curve for each kind of aircraft is now a sound of its own ({_s.Sounds.Count})");
    }

    /// <summary>
    /// Repairs settings in place so the rest of the code can rely on them. Lists are non-null,
    /// there are at most 40 sounds, every reference points to a sound that exists, and looks and
    /// routine changes are valid.
    /// </summary>
    private static void Whole(AvSettings s)
    {
        s.Loud = AvSounds.CleanLoud(s.Loud);
        s.Stereo = AvSounds.CleanStereo(s.Stereo);
        if (!AvSounds.ListenDevices.Contains(s.Listen)) s.Listen = "headphones";
        s.Sounds ??= [];
        s.KindSound ??= [];
        s.Own ??= [];
        s.Seen ??= [];
        s.Looks ??= [];
        s.Changes ??= [];
        s.Before ??= [];
        s.Curves ??= [];
        s.Presets ??= [];
        // Runs only when there are no sounds at all, which is the shape of a file written before
        // sounds existed.
        if (s.Sounds.Count == 0) MoveToSounds(s);
        // Null entries are dropped, only the first 40 sounds are kept, and any sound without an id
        // gets one before AvSounds.Clean.
        s.Sounds = [.. s.Sounds.Where(x => x != null).Take(40).Select(x => { if (x.Id.Length == 0) x.Id = AvSounds.NewId(); return AvSounds.Clean(x); })];
        var ids = s.Sounds.Select(x => x.Id).ToHashSet();
        // Every group ends up with an entry. A missing entry or an id of a sound that no longer
        // exists becomes "", which Pick treats as unset.
        foreach (var (group, _) in Groups) if (!s.KindSound.TryGetValue(group, out var id) || id.Length > 0 && !ids.Contains(id)) s.KindSound[group] = "";
        foreach (var gone in s.KindSound.Keys.Where(k => !Groups.Any(g => g.Key == k)).ToList()) s.KindSound.Remove(gone);
        // Drops per-aircraft picks with no key or a missing sound, and keeps the first entry per
        // key. OwnSet and ImportDo insert at the front, so the first is the latest pick.
        s.Own = [.. s.Own.Where(o => o.Key.Length > 0 && ids.Contains(o.Sound)).GroupBy(o => o.Key).Select(g => g.First())];
        // Keeps the most recent entry per aircraft, then the 40 most recently flown.
        s.Seen = [.. s.Seen.Where(o => o.Key.Length > 0).GroupBy(o => o.Key).Select(g => g.OrderByDescending(x => x.Last).First()).OrderByDescending(o => o.Last).Take(40)];
        if (s.FixedSound.Length > 0 && !ids.Contains(s.FixedSound)) s.FixedSound = "";
        if (s.OutsideSound.Length > 0 && !ids.Contains(s.OutsideSound)) s.OutsideSound = "";
        // A file with no looks gets StartingLooks. The default routine below depends on those
        // looks being there.
        if (s.Looks.Count == 0) s.Looks = StartingLooks();
        foreach (var l in s.Looks)
        {
            if (l.Id.Length == 0) l.Id = AvSounds.NewId();
            l.Name = AvSounds.CleanName(l.Name);
            // Empty monitor keys are dropped and each ScreenSet is cleaned. The "*" entry is
            // always ensured, because ScreensStep falls back to it for any monitor.
            l.Screens = (l.Screens ?? []).Where(kv => kv.Key.Length > 0).ToDictionary(kv => kv.Key, kv => ScreenSet.Clean(kv.Value));
            if (!l.Screens.ContainsKey("*")) l.Screens["*"] = new();
            if (!Regex.IsMatch(l.Colour ?? "", "^#[0-9a-fA-F]{6}$")) l.Colour = "#9fc6e8";
        }
        // With no routine and at least three looks, a default is made: the first look at sunrise,
        // the second at sunset and the third at 22:00, each fading over 20.
        if (s.Changes.Count == 0 && s.Looks.Count >= 3) s.Changes = [
            new() { When = "sunrise", To = "look:" + s.Looks[0].Id, Fade = 20 },
            new() { When = "sunset", To = "look:" + s.Looks[1].Id, Fade = 20 },
            new() { When = "time", Time = "22:00", To = "look:" + s.Looks[2].Id, Fade = 20 }];
        // Keeps at most 12 changes and passes each through Clean.
        s.Changes = [.. s.Changes.Take(12).Select(Clean)];
    }

    // The curve each kind of aircraft had before becomes a sound of its own, named after the preset it matches or after its group.

    private static void MoveToSounds(AvSettings s)
    {
        var taken = new List<string>();
        foreach (var (key, name) in Groups)
        {
            // An old curve counts only when it has exactly ten gains. Any other curve falls back
            // to the group's first preset.
            var c = s.Curves.TryGetValue(key, out var v) && v.Gains is { Length: 10 } ? v : StartOf(key);
            // A flat "other" curve (all gains and the volume zero) makes no sound, and that group
            // is left unset.
            if (key == "other" && c.Gains.All(x => x == 0) && c.Volume == 0) { s.KindSound[key] = ""; continue; }
            var match = Presets.TryGetValue(key, out var ps) ? ps.FirstOrDefault(p => p.Gains.SequenceEqual(c.Gains) && p.Volume == c.Volume)?.Name : null;
            var n = match ?? name;
            // Appends the group's display name in lower case. UniqueName then guards against any
            // remaining clash with names already taken.
            if (taken.Contains(n, StringComparer.OrdinalIgnoreCase)) n += ", " + name.ToLowerInvariant();
            var it = AvSounds.FromCurve(name, c.Gains, c.Volume, null);
            it.Name = AvSounds.UniqueName(n, taken);
            taken.Add(it.Name);
            s.Sounds.Add(it);
            s.KindSound[key] = it.Id;
        }
    }

    /// <summary>
    /// Four looks with fresh ids. Only the "*" screen set is filled, so each look applies the same
    /// way to every monitor.
    /// </summary>
    public static List<Look> StartingLooks() => [
        new() { Id = AvSounds.NewId(), Name = "Day", Colour = "#9fc6e8", Screens = new() { ["*"] = new() } },
        new() { Id = AvSounds.NewId(), Name = "Evening", Colour = "#d9a46a", Screens = new() { ["*"] = new() {
            Warmth = 4800, Brightness = 85, Contrast = -5 } } },
        new() { Id = AvSounds.NewId(), Name = "Night", Colour = "#5a5fb0", Screens = new() { ["*"] = new() {
            Warmth = 4000, Brightness = 70, Contrast = -5, Shadows = -5 } } },
        new() { Id = AvSounds.NewId(), Name = "Bright room", Colour = "#f2f1ee", Screens = new() { ["*"] = new() {
            Contrast = 8, Shadows = 6 } } },
    ];

    /// <summary>
    /// Normalizes one routine change. Any When other than sunrise or sunset becomes "time". Offset
    /// is held to ±180 and Fade to 0–120. A target longer than 400 characters is emptied.
    /// </summary>
    private static RoutineChange Clean(RoutineChange c) => new()
    {
        When = c.When is "sunrise" or "sunset" ? c.When : "time",
        Offset = Math.Clamp(c.Offset / 5 * 5, -180, 180),
        Time = PictureRoutine.ParseTime(c.Time) is { } m ? $"{(int)m / 60:00}:{(int)m % 60:00}" : "21:30",
        To = (c.To ?? "").Length > 400 ? "" : c.To ?? "",
        Fade = Math.Clamp(c.Fade, 0, 120),
    };

    /// <summary>
    /// Serializes under the lock but writes outside it, so a slow disk never holds up other threads
    /// waiting on _gate. A failed write is only logged.
    /// </summary>
    private void Save()
    {
        if (_saveHeld) return;
        string text;
        lock (_gate) text = JsonSerializer.Serialize(_s, Json);
        try { SafeFile.Write(_path, text); } catch (Exception e) { _log("warn", "av: audiovisual.json wasn't saved: " + e.GetType().Name + ": " + e.Message); }
    }

    private bool _saveHeld;   // one read failed as being locked, so the defaults are used and nothing is written over the file

    /// <summary>
    /// AllowNamedFloatingPointLiterals lets PlaceLat and PlaceLon keep their NaN default, meaning
    /// "no place". Without it System.Text.Json would refuse to write NaN.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// Called by the host with the sim's current state. It stores the state in volatile fields and
    /// wakes the worker only when something that changes the sound choice moves.
    /// </summary>
    public void Tick(int simPid, string kind, bool open, string? title = null, string? key = null, bool outside = false, bool? simNight = null)
    {
        // An explicit key wins. Otherwise the title makes the key: title "A320" with no key gives
        // "title:A320". With neither, the key is "".
        var k = !string.IsNullOrEmpty(key) ? key : !string.IsNullOrEmpty(title) ? "title:" + title : "";
        // The title text and sim night are not part of the test, so a change to only those waits
        // for the next one-second pass.
        var changed = simPid != _simPid || (kind ?? "") != _kind || k != _key || outside != _outsideView;
        _simPid = simPid;
        _kind = kind ?? "";
        _title = title ?? "";
        _key = k;
        _outsideView = outside;
        // null from the host means unknown and is stored as -1. true is stored as 1 and false as
        // 0.
        _simNight = simNight is { } night ? (night ? 1 : 0) : -1;
        _pageOpen = open;
        if (changed) _wake.Set();
    }

    /// <summary>
    /// Tells the host whether to report sim night at all. It is true only while the routine is on
    /// and the "follow the sim's night" option is chosen.
    /// </summary>
    public bool WantsSimNight
    {
        get { lock (_gate) return _s.RoutineOn && _s.SimNight; }
    }

    public void PageReady()
    {
        _pageOpen = true;
        _wake.Set();
        PushPicture();
    }

    /// <summary>
    /// Turns off bypass and the live bars when the page goes, so the sound isn't left bypassed with
    /// nobody watching.
    /// </summary>
    public void PageGone()
    {
        _pageOpen = false;
        _editing = null;
        _shown = false;
        _barsWanted = false;
        _sound.Bypass = false;
        _wake.Set();
    }

    /// <summary>
    /// Dispatches messages from the page by name. An unknown name is ignored. Most cases change _s
    /// under the lock, save, wake the worker and push fresh state back.
    /// </summary>
    public void Handle(string name, JsonElement m)
    {
        switch (name)
        {
            case "ready": PageReady(); break;
            case "set": Set(m); break;
            case "editing":
            {
                var sound = Str(m, "sound");
                // Only the id of a sound that exists is kept, so Pick's "shaping" case can't
                // select a deleted sound.
                var editing = sound.Length > 0 && Find(sound) != null ? sound : null;
                var shown = Bool(m, "shown");
                // Bars are wanted only while the page is also shown, and BarsWork checks both.
                var bars = shown && Bool(m, "bars");
                var tab = Str(m, "picture");
                var changed = editing != _editing || shown != _shown || bars != _barsWanted || tab != _pictureTab;
                _editing = editing;
                _shown = shown;
                _barsWanted = bars;
                _pictureTab = tab;
                if (changed) _wake.Set();
                break;
            }
            case "soundSave": SoundSave(m); break;
            case "soundNew": SoundNew(m); break;
            case "soundDelete": SoundDelete(Str(m, "id")); break;
            case "audition":
                // The tried sound is parsed and time-stamped. SoundStep plays it only within two
                // seconds of the latest audition message, after which the saved sound returns.
                if (m.TryGetProperty("sound", out var tried) && tried.ValueKind == JsonValueKind.Object) { _audition = Parse(tried); _auditionAt = DateTime.UtcNow; }
                else _audition = null;
                _wake.Set();
                break;
            case "bypass": _sound.Bypass = Bool(m, "on"); break;
            case "kindSound": KindSound(Str(m, "group"), Str(m, "sound")); break;
            case "ownSet": OwnSet(Str(m, "key"), Str(m, "sound")); break;
            case "export": Export(m); break;
            case "importPick": ImportPick(); break;
            case "importDo": ImportDo(m); break;
            case "importCancel":
                // Dropping _importing makes a later importDo do nothing, and the audition that
                // came with the import dialog is cleared.
                lock (_gate) _importing = null;
                _audition = null;
                break;
            // Opens Windows' per-app volume settings page through its ms-settings URI.
            case "openMixer": _open("ms-settings:apps-volume"); break;
            case "chooseFolder":
                if (_chooseFolder("Choose the sim's folder, where ReShade.ini is") is { } folder)
                {
                    lock (_gate) _s.ReShadeFolder = folder;
                    Save();
                    PushPicture();
                }
                break;
            case "useSimFolder":
                // An empty ReShadeFolder makes Folder fall back to the folder the sim's own
                // executable was found in.
                lock (_gate) _s.ReShadeFolder = "";
                Save();
                PushPicture();
                break;
            case "picture": PushPicture(); break;
            case "preset": PushPreset(Str(m, "file")); break;
            case "presetOn": EditPreset(Str(m, "file"), ini => ReShadeFiles.SetOn(ini, Str(m, "technique"), Str(m, "fx"), Bool(m, "on"))); break;
            case "presetValue": SetPresetValue(m); break;
            case "showInSim": ShowInSim(Str(m, "file")); break;
            case "presetLive":
                // A live preview is skipped silently while no sim is running, unlike "showInSim",
                // which tells the user.
                if (_simPid != 0) ShowInSim(Str(m, "file"), true);
                break;
            case "lookSave": LookSave(m); break;
            case "lookNew": LookNew(Str(m, "from")); break;
            case "lookDelete": LookDelete(Str(m, "id")); break;
            case "lookUse":
                // _manualFrom is taken before _routinePaused is set, because Active returns null
                // once paused, which would leave the key empty.
                lock (_gate)
                {
                    _s.ManualLook = Str(m, "id");
                    _s.LooksOn = true;
                    _manualFrom = CurrentChangeKey();
                    _routinePaused = true;
                }
                Save();
                _wake.Set();
                PushPicture();
                break;
            case "routineSave": RoutineSave(m); break;
            case "place": Place(Str(m, "icao")); break;
            case "screens":
                // Resets the monitor cache time so the next Monitors call enumerates the screens
                // again instead of waiting out its 30 seconds.
                _monitorsAt = DateTime.MinValue;
                _wake.Set();
                break;
        }
    }

    /// <summary>
    /// A missing property, or one of the wrong JSON type, gives "".
    /// </summary>
    private static string Str(JsonElement m, string n) => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Only JSON true counts. A missing property, false, or a string "true" gives false.
    /// </summary>
    private static bool Bool(JsonElement m, string n) => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns null when the property is missing or isn't a boolean, so Set changes only the fields
    /// the message actually carries.
    /// </summary>
    private static bool? OptBool(JsonElement m, string n) => m.TryGetProperty(n, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    private SoundDef? Find(string id)
    {
        lock (_gate) return _s.Sounds.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Returns null for JSON that doesn't fit a SoundDef. JSON null gives a new, cleaned SoundDef.
    /// </summary>
    private static SoundDef? Parse(JsonElement e)
    {
        try { return AvSounds.Clean(JsonSerializer.Deserialize<SoundDef>(e.GetRawText(), Json) ?? new SoundDef()); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Applies a partial update. Each field changes only if the message has it with the right type,
    /// and ids are checked against current sounds or outputs before they are kept.
    /// </summary>
    private void Set(JsonElement m)
    {
        lock (_gate)
        {
            if (OptBool(m, "on") is { } on) _s.SoundOn = on;
            var listen = Str(m, "listen");
            if (listen.Length > 0 && AvSounds.ListenDevices.Contains(listen)) _s.Listen = listen;
            try
            {
                // A bad loudness or stereo block is logged and ignored. The other fields in the
                // same message still apply.
                if (m.TryGetProperty("loud", out var loud) && loud.ValueKind == JsonValueKind.Object) _s.Loud = AvSounds.CleanLoud(JsonSerializer.Deserialize<LoudDef>(loud.GetRawText(), Json));
                if (m.TryGetProperty("stereo", out var stereo) && stereo.ValueKind == JsonValueKind.Object) _s.Stereo = AvSounds.CleanStereo(JsonSerializer.Deserialize<StereoDef>(stereo.GetRawText(), Json));
            }
            catch (JsonException e) { _log("info", "av: loudness or stereo that wasn't readable: " + e.Message); }
            if (OptBool(m, "muteSpare") is { } muteSpare) _s.MuteSpare = muteSpare;
            if (OptBool(m, "moveSim") is { } moveSim) _s.MoveSim = moveSim;
            if (OptBool(m, "follow") is { } follow) _s.SoundFollow = follow;
            if (OptBool(m, "outside") is { } outside) _s.Outside = outside;
            if (OptBool(m, "looksOn") is { } looksOn)
            {
                _s.LooksOn = looksOn;
                // Turning looks off also drops the hand-picked look, so turning them back on
                // follows the routine.
                if (!looksOn) _s.ManualLook = "";
            }
            if (OptBool(m, "routineOn") is { } routineOn)
            {
                _s.RoutineOn = routineOn;
                // Turning the routine on ends any pause and manual look. Clearing _lastTarget
                // makes PictureStep send the current preset again.
                if (routineOn) { _routinePaused = false; _s.ManualLook = ""; _lastTarget = ""; }
            }
            if (OptBool(m, "onlySim") is { } onlySim) _s.OnlySim = onlySim;
            if (OptBool(m, "simNight") is { } simNight) _s.SimNight = simNight;
            if (m.TryGetProperty("fixed", out var fx) && fx.ValueKind == JsonValueKind.String)
            {
                var id = fx.GetString() ?? "";
                // An unknown sound id becomes "", meaning no fixed sound.
                _s.FixedSound = _s.Sounds.Any(x => x.Id == id) ? id : "";
            }
            if (m.TryGetProperty("outsideSound", out var osd) && osd.ValueKind == JsonValueKind.String)
            {
                var id = osd.GetString() ?? "";
                _s.OutsideSound = _s.Sounds.Any(x => x.Id == id) ? id : "";
            }
            if (m.TryGetProperty("spare", out var sp) && sp.ValueKind == JsonValueKind.String)
            {
                var id = sp.GetString() ?? "";
                // The spare must be an output present right now. Otherwise it is cleared.
                _s.Spare = id.Length > 0 && SimSound.Outputs().Any(x => x.Item1 == id) ? id : "";
            }
            var output = Str(m, "output");
            if (output == WindowsDefault)
            {
                _s.Output = WindowsDefault;
                _s.OutputName = "";
                // Resetting _defaultAt makes DefaultNow read Windows' default at once rather than
                // within a second.
                _defaultAt = DateTime.MinValue;
            }
            else if (output.Length > 0)
            {
                // An output id not present right now leaves the previous choice in place. A tuple
                // with a null Item1 means no match was found.
                var found = SimSound.Outputs().FirstOrDefault(x => x.Item1 == output);
                if (found.Item1 != null) { _s.Output = found.Item1; _s.OutputName = found.Item2; }
            }
        }
        Save();
        _wake.Set();
        PushPicture();
    }

    /// <summary>
    /// Replaces a sound by id with the page's edited copy. An unknown id is ignored.
    /// </summary>
    private void SoundSave(JsonElement m)
    {
        if (!m.TryGetProperty("sound", out var e) || e.ValueKind != JsonValueKind.Object || Parse(e) is not { } s) return;
        lock (_gate)
        {
            var i = _s.Sounds.FindIndex(x => x.Id == s.Id);
            if (i < 0) return;
            // From is kept from the stored sound, so the page can't change it.
            s.From = _s.Sounds[i].From;
            // A name clash with another sound is resolved through UniqueName, checked against
            // every name except this sound's own.
            if (_s.Sounds.Any(x => x.Id != s.Id && x.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)))
                s.Name = AvSounds.UniqueName(s.Name, _s.Sounds.Where(x => x.Id != s.Id).Select(x => x.Name));
            _s.Sounds[i] = s;
        }
        Save();
        _wake.Set();
    }

    /// <summary>
    /// Adds a new or copied sound, capped at 40 to match Whole's limit, and tells the page its id
    /// so the page can open it.
    /// </summary>
    private void SoundNew(JsonElement m)
    {
        SoundDef made;
        lock (_gate)
        {
            if (_s.Sounds.Count >= 40)
            {
                _post("notice", new { title = "That's 40 sounds", text = "Delete one you don't use to make another." });
                return;
            }
            var from = _s.Sounds.FirstOrDefault(x => x.Id == Str(m, "from"));
            // Copying by JSON round trip gives a separate SoundDef with its own arrays, so editing
            // the copy leaves the source as it was.
            made = from == null ? new SoundDef { Name = "New sound" } : JsonSerializer.Deserialize<SoundDef>(JsonSerializer.Serialize(from, Json), Json)!;
            made.Id = AvSounds.NewId();
            made.From = "";
            made.Name = AvSounds.UniqueName(from != null ? from.Name + " copy" : made.Name, _s.Sounds.Select(x => x.Name));
            _s.Sounds.Add(AvSounds.Clean(made));
        }
        Save();
        _post("made", new { sound = made.Id });
        PushSound();
    }

    /// <summary>
    /// Removes a sound and every reference to it (group, per-aircraft, fixed and outside), so Pick
    /// never returns a missing id. An unknown id changes nothing.
    /// </summary>
    private void SoundDelete(string id)
    {
        lock (_gate)
        {
            if (_s.Sounds.RemoveAll(x => x.Id == id) == 0) return;
            foreach (var group in _s.KindSound.Keys.ToList())
                if (_s.KindSound[group] == id) _s.KindSound[group] = "";
            _s.Own.RemoveAll(o => o.Sound == id);
            if (_s.FixedSound == id) _s.FixedSound = "";
            if (_s.OutsideSound == id) _s.OutsideSound = "";
        }
        // If the deleted sound was being edited, Pick stops choosing it for "shaping".
        if (_editing == id) _editing = null;
        Save();
        _wake.Set();
        PushSound();
    }

    /// <summary>
    /// Sets a group's sound. An unknown group is ignored. An unknown sound id stores "", so the
    /// group falls back to "other" in Pick.
    /// </summary>
    private void KindSound(string group, string sound)
    {
        lock (_gate)
        {
            if (!Groups.Any(g => g.Key == group)) return;
            _s.KindSound[group] = _s.Sounds.Any(x => x.Id == sound) ? sound : "";
        }
        Save();
        _wake.Set();
        PushSound();
    }

    /// <summary>
    /// Gives one aircraft its own sound. An empty key means the current aircraft. The old entry is
    /// always removed first, so a sound id that doesn't exist simply clears the pick.
    /// </summary>
    private void OwnSet(string key, string sound)
    {
        lock (_gate)
        {
            if (key.Length == 0) key = _key;
            if (key.Length == 0) return;
            _s.Own.RemoveAll(o => o.Key == key);
            if (_s.Sounds.Any(x => x.Id == sound))
            {
                var seen = _s.Seen.FirstOrDefault(o => o.Key == key);
                // A "pkg:" key is looked up in the cached hangar list, so a package can be given a
                // sound before it has been flown.
                var pkg = key.StartsWith("pkg:", StringComparison.Ordinal) ? _hangarList.FirstOrDefault(h => h.Key == key) : null;
                // The title is taken from what was seen, then the hangar, then the current
                // aircraft. Without any title nothing is added, and the earlier removal stands.
                var title = seen?.Title ?? pkg?.Title ?? (key == _key ? _title : "");
                if (title.Length == 0) return;
                _s.Own.Insert(0, new AircraftSound
                {
                    Key = key,
                    Title = title,
                    Kind = seen?.Kind ?? pkg?.Kind ?? _kind,
                    Sound = sound,
                    Last = seen?.Last ?? (pkg != null ? DateTime.MinValue : DateTime.UtcNow),
                    Pkg = seen?.Pkg ?? "",
                });
            }
        }
        Save();
        _wake.Set();
        PushSound();
    }

    /// <summary>
    /// Chooses the sound id and a reason in a fixed order: the sound being edited, the fixed sound,
    /// the outside view, the exact aircraft, its package, its group, then "other". An empty id
    /// means no sound.
    /// </summary>
    public static (string Sound, string Why) Pick(AvSettings s, string? editing, string key, string kind, bool outside, string pkg = "")
    {
        if (!string.IsNullOrEmpty(editing) && s.Sounds.Any(x => x.Id == editing)) return (editing, "shaping");
        if (!s.SoundFollow) return (s.FixedSound, "fixed");
        if (outside && s.Outside && s.OutsideSound.Length > 0) return (s.OutsideSound, "outside");
        if (key.Length > 0 && s.Own.FirstOrDefault(o => o.Key == key) is { } own) return (own.Sound, "own");
        if (pkg.Length > 0 && s.Own.FirstOrDefault(o => o.Key == pkg) is { } ownPkg) return (ownPkg.Sound, "own");
        var group = GroupOf(kind);
        if (kind.Length > 0 && s.KindSound.TryGetValue(group, out var id) && id.Length > 0) return (id, "kind");
        var other = s.KindSound.TryGetValue("other", out var o) ? o : "";
        // For example, kind "jumbo" with no airliner sound gives ("other" sound, "other"). An
        // unlisted kind gives "kind", because its group is "other". An empty kind gives "none".
        return kind.Length > 0 ? (other, group == "other" ? "kind" : "other") : (other, "none");
    }

    /// <summary>
    /// Records the current aircraft in Seen and refreshes its per-aircraft entries, at most once a
    /// minute so the file isn't saved every pass.
    /// </summary>
    private void NoteSeen()
    {
        var key = _key;
        var title = _title;
        var kind = _kind;
        if (key.Length == 0 || title.Length == 0 || DateTime.UtcNow - _seenAt < TimeSpan.FromMinutes(1)) return;
        _seenAt = DateTime.UtcNow;
        lock (_gate)
        {
            var seen = _s.Seen.FirstOrDefault(o => o.Key == key);
            if (seen == null)
            {
                seen = new AircraftSound { Key = key };
                _s.Seen.Insert(0, seen);
            }
            seen.Title = title;
            seen.Kind = kind;
            seen.Last = DateTime.UtcNow;
            // _pkg was set by PkgNow earlier in the same SoundStep pass, so it belongs to this
            // title.
            seen.Pkg = _pkg;
            foreach (var own in _s.Own.Where(o => o.Key == key))
            {
                own.Last = DateTime.UtcNow;
                own.Title = title;
                own.Kind = kind;
                own.Pkg = _pkg;
            }
            // The package's own entry gets a fresh time too, so it stays listed as recently flown.
            if (_pkg.Length > 0)
                foreach (var own in _s.Own.Where(o => o.Key == _pkg)) own.Last = DateTime.UtcNow;
            // Seen is inserted at the front, so removing everything past 40 drops the least
            // recently added aircraft.
            if (_s.Seen.Count > 40) _s.Seen.RemoveRange(40, _s.Seen.Count - 40);
        }
        Save();
    }

    /// <summary>
    /// Shares sounds as a small text file, saved where the dialog says: the one sound the message
    /// names by id, or else every sound, with the kind of aircraft each is used for.
    /// </summary>
    private void Export(JsonElement m)
    {
        var id = Str(m, "id");
        List<SoundDef> sounds;
        var kinds = new Dictionary<string, string>();
        lock (_gate)
        {
            sounds = [.. _s.Sounds.Where(x => id.Length == 0 || x.Id == id)];
            // Kinds go by the sound's name, which is how ReadShared and ImportDo find them again.
            foreach (var (group, sound) in _s.KindSound)
                if (sounds.Count > 1 && sounds.FirstOrDefault(x => x.Id == sound) is { } used) kinds[group] = used.Name;
        }
        // Kinds are filled only when more than one sound goes out, so a single exported sound
        // carries no group assignments.
        if (sounds.Count == 0) return;
        var name = sounds.Count == 1 ? sounds[0].Name : "ZENSAVIO sounds";
        // Each character that Windows forbids in file names becomes '-'. For example, "Big/bass"
        // is offered as "Big-bass.zensavio-sound.json".
        var path = SaveAs(string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)) + ".zensavio-sound.json");
        if (path == null) return;
        // Only IO and access errors are reported to the page. Any other exception goes to the
        // caller.
        try { File.WriteAllText(path, AvSounds.Export(sounds, kinds, Pilot(), Version)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _post("notice", new { title = "Not exported", text = "That file couldn't be written: " + e.Message });
            return;
        }
        _log("info", $"av: exported {sounds.Count} sound{(sounds.Count == 1 ? "" : "s")} to {Path.GetFileName(path)}");
        _post("notice", new { title = "Exported", text = Path.GetFileName(path) + " is ready to share: Import in ZENSAVIO reads it." });
    }

    /// <summary>
    /// Reads and checks a shared sound file, then keeps it in _importing and asks the page what to
    /// do. The sounds are only added later by ImportDo.
    /// </summary>
    private void ImportPick()
    {
        var path = OpenFile();
        if (path == null) return;
        var file = Path.GetFileName(path);
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            _post("notice", new { title = "Not imported", text = "ZENSAVIO only imports sounds from a .json text file." });
            return;
        }
        byte[] bytes;
        try
        {
            // Files over 64 KB are refused before reading, so a large file is never loaded into
            // memory.
            if (new FileInfo(path).Length > 65536)
            {
                _post("notice", new { title = "Not imported", text = "That file is too big to be a sound file." });
                return;
            }
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _post("notice", new { title = "Not imported", text = "That file couldn't be read: " + e.Message });
            return;
        }
        // ReadShared reports a refusal reason instead of sounds when the content doesn't pass.
        // That reason is shown to the user as it is.
        var shared = AvSounds.ReadShared(bytes);
        if (shared.Sounds == null)
        {
            _log("warn", "av: " + file + " not imported: " + shared.Refusal);
            _post("notice", new { title = "Not imported", text = shared.Refusal });
            return;
        }
        // Held under the lock, because importDo and importCancel may arrive before or during other
        // work and both read and clear it.
        lock (_gate) _importing = shared;
        _post("importAsk", new
        {
            file,
            from = shared.From,
            kinds = shared.Kinds,
            sounds = shared.Sounds.Select(x => new { sound = x, summary = AvSounds.Summary(x) }),
            aircraft = _key.Length > 0 && _title.Length > 0 ? _title : "",
        });
    }

    /// <summary>
    /// Adds the pending import's sounds with fresh ids and unique names, up to the 40 cap. It can
    /// also assign them to a group, to the current aircraft, or back to the groups they were
    /// exported for.
    /// </summary>
    private void ImportDo(JsonElement m)
    {
        AvSounds.Shared? shared;
        // Taking and clearing _importing together means a repeated importDo finds nothing and adds
        // no duplicates.
        lock (_gate) { shared = _importing; _importing = null; }
        _audition = null;
        if (shared?.Sounds == null) return;
        var useFor = Str(m, "useFor");
        var added = new List<SoundDef>();
        lock (_gate)
        {
            foreach (var x in shared.Sounds)
            {
                if (_s.Sounds.Count >= 40) break;
                // The page's chosen name applies only when the file holds exactly one sound.
                var name = shared.Sounds.Count == 1 && Str(m, "name").Length > 0 ? Str(m, "name") : x.Name;
                x.Name = AvSounds.UniqueName(name, _s.Sounds.Select(s => s.Name));
                x.Id = AvSounds.NewId();
                _s.Sounds.Add(x);
                added.Add(x);
            }
            // useFor naming a group sets that group, and "aircraft" makes it the current
            // aircraft's own sound. Either applies only when exactly one sound was added.
            if (added.Count == 1 && Groups.Any(g => g.Key == useFor)) _s.KindSound[useFor] = added[0].Id;
            if (added.Count == 1 && useFor == "aircraft" && _key.Length > 0 && _title.Length > 0)
            {
                _s.Own.RemoveAll(o => o.Key == _key);
                _s.Own.Insert(0, new AircraftSound { Key = _key, Title = _title, Kind = _kind, Sound = added[0].Id, Last = DateTime.UtcNow });
            }
            // A group's exported name is matched to the first added sound whose name begins with
            // it. Sounds cut by the 40 cap match nothing.
            if (added.Count > 1 && Bool(m, "kinds"))
                foreach (var (group, kindName) in shared.Kinds)
                    if (added.FirstOrDefault(a => a.Name.StartsWith(kindName, StringComparison.Ordinal)) is { } hit) _s.KindSound[group] = hit.Id;
        }
        Save();
        _log("info", $"av: imported {added.Count} sound{(added.Count == 1 ? "" : "s")}{(shared.From.Length > 0 ? " from " + shared.From : "")}");
        _post("made", new { sound = added.FirstOrDefault()?.Id ?? "" });
        _wake.Set();
        PushSound();
    }

    /// <summary>
    /// The worker thread. It first undoes a mute or a screen change left by an earlier run, then
    /// runs the sound, picture and screen steps each pass, and undoes everything on the way out.
    /// </summary>
    private void Work()
    {
        string muted;
        // A non-empty MutedByUs means an earlier run muted an output and never unmuted it, so it
        // is unmuted here.
        lock (_gate) muted = _s.MutedByUs;
        if (muted.Length > 0)
        {
            SimSound.MuteOutput(muted, false);
            _log("info", "av: put back an output ZENSAVIO had muted for the sim's sound last time");
            lock (_gate) _s.MutedByUs = "";
            Save();
        }
        bool screensChanged;
        lock (_gate) screensChanged = _s.Before.Count > 0;
        if (screensChanged)
        {
            RestoreScreens();
            _log("info", "av: put the screens back as ZENSAVIO found them before it last stopped");
        }
        while (!_quit)
        {
            // Returns when woken or after one second. The _quit check right after lets Dispose end
            // the loop without one more pass.
            _wake.WaitOne(1000);
            if (_quit) break;
            // Each step has its own try, so a failure in one still lets the other two run on the
            // same pass.
            try { SoundStep(); } catch (Exception e) { _log("warn", "av: the sim's sound: " + e.GetType().Name + ": " + e.Message); }
            try { PictureStep(); } catch (Exception e) { _log("warn", "av: the picture: " + e.GetType().Name + ": " + e.Message); }
            try { ScreensStep(); } catch (Exception e) { _log("warn", "av: the screens: " + e.GetType().Name + ": " + e.Message); }
            // While the page is shown, the sound state goes out every pass, and the live picture
            // state goes out only while a picture tab is open.
            if (_pageOpen && _shown)
            {
                PushSound();
                if (_pictureTab.Length > 0) PushPictureLive();
            }
        }
        // The order on exit: stop the sound, unmute the spare, restore the sim's output, then the
        // screens. Each undo reads its own saved state.
        _sound.Stop();
        Unmute();
        PutSimBack(_simPid);
        RestoreScreens();
    }

    /// <summary>
    /// One pass of sound routing. It picks the sound, resolves the listening output, decides
    /// whether the sound can run, starts or restarts SimSound, mutes the spare, and leaves a
    /// message in _soundWhy for the page.
    /// </summary>
    private void SoundStep()
    {
        AvSettings s;
        lock (_gate) s = _s;
        var pid = _simPid;
        // PkgNow runs before NoteSeen so the package recorded with the aircraft matches this
        // pass's title.
        var pkg = pid != 0 ? PkgNow() : "";
        if (pid != 0 && _kind.Length > 0) NoteSeen();
        var trying = _audition != null && DateTime.UtcNow - _auditionAt < TimeSpan.FromSeconds(2) ? _audition : null;
        var (id, why) = Pick(s, _editing, _key, _kind, _outsideView, pkg);
        SoundDef? def;
        lock (_gate) def = trying ?? s.Sounds.FirstOrDefault(x => x.Id == id);
        // During an audition _playing is empty, because the tried sound has no saved id.
        // _playingWhy says "trying".
        _playing = trying == null ? def?.Id ?? "" : "";
        _playingWhy = trying != null ? "trying" : why;
        _playingDef = def;
        // The picked sound is combined with the user's loudness, stereo and listening device
        // before SimSound gets it. null means no sound.
        _sound.SetSound(def == null ? null : AvSounds.WithMine(def, s.Loud, s.Stereo, s.Listen));

        // For example, Output "default" gives whatever DefaultNow reports, a device id gives that
        // id with its saved name, and "" gives null.
        var listen = ListenOn(s.Output, s.OutputName, s.Output == WindowsDefault ? DefaultNow() : null);
        var outId = listen?.Id ?? "";
        var outName = listen?.Name ?? "";
        // Runs only with the feature on, a sim process known, and a listening output resolved.
        var on = s.SoundOn && pid != 0 && outId.Length > 0;
        // The sim's moved output is restored whenever the sound is off or moving isn't wanted.
        if (!on || !s.MoveSim) PutSimBack(pid);
        if (!on)
        {
            if (_sound.Running) _sound.Stop();
            Unmute();
            // Picks the message by the first missing condition. With the feature off the page
            // shows nothing.
            _soundWhy = !s.SoundOn ? ""
                : s.Output == WindowsDefault && outId.Length == 0 ? "Windows has no default output"
                : outId.Length == 0 ? "Choose your headset or speakers under Where you hear it."
                : "Waiting for the sim: start it and ZENSAVIO takes over its sound.";
            // Keeps the last known sim output while the sim runs, so the page can still name it.
            _simOut = pid != 0 ? _simOut : null;
            return;
        }
        // If Windows' default has become the spare, capturing would play to the spare, so the sim
        // is left to play there as it is.
        if (s.Output == WindowsDefault && outId == s.Spare)
        {
            if (_sound.Running) _sound.Stop();
            Unmute();
            _soundWhy = "Windows' default output is now " + outName + ", your spare, so the sim plays there as it is. Set Windows back to your headset, or choose another spare.";
            return;
        }
        // The sim's outputs are read again when the sound isn't running, the sim changed, or more
        // than three seconds have passed.
        if (!_sound.Running || DateTime.UtcNow - _simOutAt > TimeSpan.FromSeconds(3) || _sound.Pid != pid)
        {
            _simOuts = SimSound.SimOutputs(pid);
            _simOutAt = DateTime.UtcNow;
        }
        if (_simOuts.Count == 0)
        {
            if (_sound.Running) _sound.Stop();
            Unmute();
            _simOut = null;
            _soundWhy = "Waiting for the sim to make a sound: load a flight.";
            return;
        }
        // "straight" is one of the sim's outputs that is the listening device itself. Otherwise
        // the first output the sim plays on is used.
        var straight = _simOuts.Where(o => o.Id == outId).Select(o => ((string Id, string Name)?)o).FirstOrDefault();
        var simOn = straight ?? _simOuts[0];
        _simOut = simOn;
        // While the sim plays directly on the listening device, the processed sound isn't started.
        // The user is told to choose a spare or restart the sim, and a move to the spare may be
        // tried.
        if (straight != null)
        {
            if (_sound.Running) _sound.Stop();
            Unmute();
            _soundWhy = s.Spare.Length == 0
                ? "The sim still plays straight to " + simOn.Name + ", so your sound isn't on yet. Choose a spare output under Where you hear it, then restart the sim once."
                : "The sim still plays straight to " + simOn.Name + ", so your sound isn't on yet. Close the sim and start it again.";
            if (s.MoveSim) MoveSim(pid, s, outId, simOn.Name);
            return;
        }
        // SimSound is restarted only when it isn't running or its process or output differ.
        // Otherwise it keeps running across passes.
        if (!_sound.Running || _sound.Pid != pid || _sound.OutputId != outId)
        {
            using var device = SimSound.Device(outId);
            if (device == null)
            {
                _soundWhy = outName + " isn't plugged in. Plug it in, or choose another under Where you hear it.";
                return;
            }
            if (!_sound.Start(pid, device))
            {
                _soundWhy = _sound.Why;
                return;
            }
        }
        // Start can succeed and the sound still be down by this check, in which case SimSound's
        // own reason is shown.
        if (!_sound.Running)
        {
            _soundWhy = _sound.Why;
            return;
        }
        _soundWhy = "";

        (string Id, string Name)? mute = null;
        // The spare is muted only when that option is on, a valid spare exists, and the sim
        // actually plays on it.
        if (s.MuteSpare && PickSpare(SimSound.Outputs(), outId, s.Spare) is { } spare && _simOuts.Any(o => o.Id == spare.Id)) mute = spare;
        if (mute is { } toMute)
        {
            if (_mutedNow != toMute.Id)
            {
                Unmute();
                // The output counts as muted by ZENSAVIO only when MuteOutput returns false, that
                // is when it wasn't muted already; one the user had muted is left for them.
                if (SimSound.MuteOutput(toMute.Id, true) == false)
                {
                    _mutedNow = toMute.Id;
                    lock (_gate) _s.MutedByUs = toMute.Id;
                    Save();
                    _log("info", "av: muted " + toMute.Name + " while the sim's sound goes through ZENSAVIO");
                }
            }
        }
        else if (_mutedNow.Length > 0) Unmute();

        // Any other sim output that is neither the listening device nor the muted spare would play
        // the sim a second time.
        var also = _simOuts.FirstOrDefault(o => o.Id != outId && (mute == null || o.Id != mute.Value.Id));
        if (also.Id != null)
        {
            _soundWhy = s.MoveSim
                ? "The sim also plays on " + also.Name + ", so you may hear it twice. ZENSAVIO is moving it to your spare: if it carries on, restart the sim once."
                : "The sim also plays on " + also.Name + ", so you may hear it twice. Choose a spare output under Where you hear it.";
            if (s.MoveSim) MoveSim(pid, s, outId, also.Name);
        }
    }

    /// <summary>
    /// Resolves the saved output setting to the device to listen on, or null when nothing is chosen
    /// or Windows has no default.
    /// </summary>
    public static (string Id, string Name)? ListenOn(string output, string name, (string Id, string Name)? windowsDefault)
    {
        if (output == WindowsDefault) return windowsDefault;
        if (output.Length > 0) return (output, name);
        return null;
    }

    /// <summary>
    /// Reads Windows' default output at most once a second and logs only when its id changes.
    /// </summary>
    private (string Id, string Name)? DefaultNow()
    {
        if (DateTime.UtcNow - _defaultAt < TimeSpan.FromSeconds(1)) return _defaultOut;
        _defaultAt = DateTime.UtcNow;
        var now = SimSound.DefaultOutput();
        if (now?.Item1 != _defaultOut?.Id) _log("info", "av: Windows' default output is " + (now?.Item2 ?? "none"));
        _defaultOut = now;
        return _defaultOut;
    }

    /// <summary>
    /// Points the sim's own output at the spare through SimSound.AppOutput. The output it had
    /// before is saved once, tries are spaced 30 seconds apart, and _soundWhy explains what the
    /// user must do.
    /// </summary>
    private void MoveSim(int pid, AvSettings s, string headset, string simOn)
    {
        if (PickSpare(SimSound.Outputs(), headset, s.Spare) is not { } spare)
        {
            _soundWhy = s.Spare.Length == 0 ? "The sim still plays straight to " + simOn + ". Choose a spare output under Where you hear it."
                : SimSound.Outputs().All(o => o.Item1 != s.Spare) ? "Your spare output isn't plugged in, so the sim still plays straight to " + simOn + ". Plug it in, or choose another under Where you hear it."
                : "Your spare output is the one you listen on. Choose a different spare under Where you hear it.";
            return;
        }
        var now = "";
        try { now = SimSound.AppOutput.Available ? SimSound.AppOutput.Get(pid) ?? "" : ""; }
        catch (Exception e) { _log("info", "av: reading the sim's own output: " + e.GetType().Name + ": " + e.Message); }
        // The sim already reports the spare (as its id or within a longer id), so only a restart
        // of the sim is left to do.
        if (s.Moved && now.Length > 0 && (now == spare.Id || now.Contains(spare.Id, StringComparison.OrdinalIgnoreCase)))
        {
            _soundWhy = "Close the sim and start it again to finish. It's set to play on " + spare.Name + ", but the sim only switches when it starts. " + (_sound.Running ? "Until then you may hear it twice." : "Until then you hear it as normal, without your sound.");
            return;
        }
        // Within 30 seconds of a try, only the message is refreshed and no new call is made.
        if (s.Moved && DateTime.UtcNow - _moveTriedAt < TimeSpan.FromSeconds(30))
        {
            _soundWhy = _sound.Running
                ? "Moving the sim to " + spare.Name + ". If you still hear it twice, close the sim and start it again."
                : "Moving the sim to " + spare.Name + ". If you still hear the sim without your sound, close the sim and start it again.";
            return;
        }
        // Without an earlier move, this also limits failed first tries to one every 30 seconds.
        if (DateTime.UtcNow - _moveTriedAt < TimeSpan.FromSeconds(30)) return;
        _moveTriedAt = DateTime.UtcNow;
        var byHand = "Windows won't let ZENSAVIO move the sim on this PC. Do it yourself: Windows Settings, System, Sound, Volume mixer, pick the sim and set its Output device to " + spare.Name + ".";
        if (!SimSound.AppOutput.Available)
        {
            _soundWhy = byHand;
            return;
        }
        try
        {
            // MovedWas is written only on the first move, so repeated moves never record the spare
            // as the output to put back.
            if (!s.Moved)
            {
                var was = SimSound.AppOutput.Get(pid) ?? "";
                lock (_gate) { _s.Moved = true; _s.MovedWas = was; }
                Save();
            }
            SimSound.AppOutput.Set(pid, spare.Id);
            // Forces SoundStep to read the sim's outputs again on its next pass.
            _simOutAt = DateTime.MinValue;
            _soundWhy = "Moving the sim to " + spare.Name;
            _log("info", $"av: moved the sim's sound to {spare.Name} while this is on (it played to {simOn})");
        }
        catch (Exception e)
        {
            _soundWhy = byHand;
            _log("warn", "av: moving the sim's sound: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Restores the sim's own output saved by MoveSim. This is only possible while the sim runs, so
    /// a closed sim leaves Moved set for a later pass.
    /// </summary>
    private void PutSimBack(int pid)
    {
        bool moved;
        string was;
        lock (_gate) { moved = _s.Moved; was = _s.MovedWas; }
        if (!moved) return;
        // A closed sim can't be changed. The log line is written once until the sim is seen
        // running again.
        if (pid == 0)
        {
            if (!_movedNoted)
            {
                _movedNoted = true;
                _log("info", "av: the sim's output is still set to the spare and can't be put back while the sim is closed; ZENSAVIO puts it back when it next sees the sim running");
            }
            return;
        }
        _movedNoted = false;
        try
        {
            // An empty MovedWas passes null, which hands the choice back to Windows' default.
            SimSound.AppOutput.Set(pid, was.Length > 0 ? was : null);
            _log("info", "av: put the sim's own output back as it was");
        }
        catch (Exception e) { _log("warn", "av: putting the sim's output back: " + e.GetType().Name + ": " + e.Message); }
        lock (_gate) { _s.Moved = false; _s.MovedWas = ""; }
        _simOutAt = DateTime.MinValue;
        _moveTriedAt = DateTime.MinValue;
        Save();
    }

    /// <summary>
    /// Returns the chosen spare only when one is set, it isn't the headset, and it is in the
    /// outputs list. For example, chosen "B" with headset "A" and outputs A and B gives B; chosen
    /// "A" gives null.
    /// </summary>
    public static (string Id, string Name)? PickSpare(IReadOnlyList<(string Id, string Name)> outputs, string headset, string chosen)
    {
        if (chosen.Length == 0 || chosen == headset) return null;
        var spare = outputs.FirstOrDefault(o => o.Id == chosen);
        if (spare.Id == null) return null;
        return spare;
    }

    /// <summary>
    /// Unmutes only the output this module muted itself, then clears the saved record of it.
    /// </summary>
    private void Unmute()
    {
        if (_mutedNow.Length == 0) return;
        SimSound.MuteOutput(_mutedNow, false);
        _log("info", "av: put the sim's output back as it was");
        _mutedNow = "";
        lock (_gate) _s.MutedByUs = "";
        Save();
    }

    /// <summary>
    /// The full output list, read again after five seconds. WokeFromSleep forces the next read.
    /// </summary>
    private List<(string Id, string Name)> Outputs()
    {
        if (DateTime.UtcNow - _outputsAt > TimeSpan.FromSeconds(5))
        {
            _outputs = SimSound.Outputs();
            _outputsAt = DateTime.UtcNow;
        }
        return _outputs;
    }

    /// <summary>
    /// Levels are read only while SimSound runs. Meters are read even when it doesn't.
    /// </summary>
    private void PushBars()
    {
        var levels = _sound.Running ? _sound.Levels() : null;
        var (gr, pre) = _sound.Meters();
        // The first meter value is held as a peak that falls by 3.5% each frame. At about 60
        // frames a second, a peak of 10 falls to about 1.2 after one second unless a higher value
        // replaces it.
        _grShown = Math.Max(gr, _grShown * 0.965);
        _preShown = pre;
        _post("bars", new { levels = levels ?? Array.Empty<int>(), gr = Math.Round(_grShown, 1), pre = Math.Round(pre, 1), bypass = _sound.Bypass });
    }

    /// <summary>
    /// Sends the page everything the sound tab shows. The settings are copied under the lock, and
    /// cached lists and live state are read outside it.
    /// </summary>
    private void PushSound()
    {
        AvSettings s;
        lock (_gate) s = _s;
        var listen = ListenOn(s.Output, s.OutputName, s.Output == WindowsDefault ? DefaultNow() : null);
        List<SoundDef> sounds;
        Dictionary<string, string> kindSound;
        List<AircraftSound> own, seen;
        lock (_gate) { sounds = [.. s.Sounds]; kindSound = new(s.KindSound); own = [.. s.Own]; seen = [.. s.Seen]; }
        _post("sound", new
        {
            on = s.SoundOn,
            mine = new { loud = s.Loud, stereo = s.Stereo, listen = s.Listen },
            output = s.Output,
            listenId = listen?.Id ?? "",
            listenName = listen?.Name ?? "",
            windowsDefault = DefaultNow()?.Name ?? "",
            outputs = Outputs().Select(o => new { id = o.Id, name = o.Name }),
            muteSpare = s.MuteSpare,
            moveSim = s.MoveSim,
            spare = s.Spare,
            spareName = PickSpare(Outputs(), listen?.Id ?? "", s.Spare)?.Name ?? "",
            moved = s.Moved,
            simRunning = _simPid != 0,
            simOut = _simOut?.Name ?? "",
            running = _sound.Running,
            why = _soundWhy,
            level = Math.Round((double)_sound.Level, 3),
            group = GroupOf(_kind),
            kind = _kind,
            title = _key.Length > 0 ? _title : "",
            key = _key,
            outsideView = _outsideView,
            playing = _playing,
            playingWhy = _playingWhy,
            editing = _editing ?? "",
            sounds,
            kindSound,
            own = own.Select(o => new { key = o.Key, title = o.Title, kind = o.Kind, group = GroupOf(o.Kind), sound = o.Sound, last = o.Last == DateTime.MinValue ? (DateTime?)null : o.Last, pkg = o.Pkg }),
            seen = seen.Select(o => new { key = o.Key, title = o.Title, kind = o.Kind, group = GroupOf(o.Kind), last = o.Last, pkg = o.Pkg }),
            hangar = HangarList().Select(h => new { key = h.Key, title = h.Title, type = h.Type, kind = h.Kind, group = GroupOf(h.Kind) }),
            pkg = _simPid != 0 ? _pkg : "",
            follow = s.SoundFollow,
            @fixed = s.FixedSound,
            outside = s.Outside,
            outsideSound = s.OutsideSound,
            presets = Presets.ToDictionary(p => p.Key, p => p.Value.Select(x => new { name = x.Name, gains = x.Gains, volume = x.Volume, why = x.Why })),
            bands = SimSound.Bands,
            groups = Groups.Select(g => new { id = g.Key, name = g.Name }),
            pilot = Pilot(),
        });
    }

    /// <summary>
    /// A folder the user chose wins over the one learned from the sim's running executable.
    /// </summary>
    private string Folder()
    {
        lock (_gate) return _s.ReShadeFolder.Length > 0 ? _s.ReShadeFolder : _s.SimFolder;
    }

    /// <summary>
    /// One pass of ReShade work. It learns the sim's folder, writes preset keys while no sim runs,
    /// queues the key for the routine's preset, and sends a queued key once the sim is in front.
    /// </summary>
    private void PictureStep()
    {
        var pid = _simPid;
        // The executable's folder is read once per sim process. It is saved and pushed only when
        // it differs case-insensitively.
        if (pid != 0 && pid != _folderPid)
        {
            _folderPid = pid;
            if (SimProcess.ImagePath(pid) is { } exe && Path.GetDirectoryName(exe) is { } dir)
            {
                bool changed;
                lock (_gate)
                {
                    changed = !string.Equals(_s.SimFolder, dir, StringComparison.OrdinalIgnoreCase);
                    _s.SimFolder = dir;
                }
                if (changed)
                {
                    Save();
                    _log("info", "av: the sim runs from " + dir);
                    PushPicture();
                }
            }
        }
        bool waiting;
        lock (_gate) waiting = _s.ShortcutsWaiting;
        // ReShade.ini is written only while no sim is running, both by this process id and by
        // SimService. It is written when keys were asked for or the 30-second check finds presets
        // without keys.
        if (pid == 0 && (waiting || KeysOutOfDate()) && SimService.RunningSims().Length == 0) WriteShortcuts();
        // With no sim, the last target is forgotten, so the next sim start sends the routine's
        // current preset again.
        if (pid == 0) _lastTarget = "";
        else if (Active() is { } now && now.From.To.Length > 0 && !now.From.To.StartsWith("look:", StringComparison.Ordinal) && now.From.To != _lastTarget)
        {
            // Only preset targets are handled here; "look:" targets belong to ScreensStep.
            // _lastTarget stops the same preset being sent every second.
            _lastTarget = now.From.To;
            if (KeyFor(now.From.To) is { } key)
            {
                _pendingKey = key;
                // The routine's key waits up to ten minutes for the sim to come to the front.
                _pendingUntil = DateTime.UtcNow.AddMinutes(10);
                _log("info", "av: the routine changes ReShade to " + Path.GetFileNameWithoutExtension(now.From.To) + ", sent once the sim is in front");
            }
        }
        var pending = _pendingKey;
        if (pending == null) return;
        // A key not sent in time is dropped.
        if (DateTime.UtcNow > _pendingUntil)
        {
            _pendingKey = null;
            return;
        }
        // The key is held until the sim is in front, so the keypress reaches the sim and not
        // another window.
        if (!_simInFront()) return;
        _pendingKey = null;
        _sendKey(pending);
        _log("info", "av: sent ReShade's preset key " + pending);
        // After a live preview the user is returned to the app.
        if (_backAfterKey)
        {
            _backAfterKey = false;
            // A short wait before going back to ZENSAVIO after the key is sent.
            Thread.Sleep(250);
            BackToZensavio?.Invoke();
        }
    }

    /// <summary>
    /// The key name for a preset's slot in ReShade.ini. A missing ini, an unreadable ini, or a
    /// preset with no slot gives null.
    /// </summary>
    private string? KeyFor(string preset)
    {
        var ini = ReShadeFiles.IniIn(Folder());
        if (ini == null) return null;
        try { return ReShadeFiles.SlotsIn(ReShadeFiles.Read(ini)).TryGetValue(preset, out var slot) ? ReShadeFiles.KeyName(slot) : null; }
        catch (Exception e)
        {
            _log("warn", "av: ReShade.ini: " + e.GetType().Name + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// The distinct preset targets of the routine. Looks and empty targets are left out.
    /// </summary>
    private List<string> RoutinePresets()
    {
        lock (_gate) return [.. _s.Changes.Select(c => c.To).Where(t => t.Length > 0 && !t.StartsWith("look:", StringComparison.Ordinal)).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// The routine's presets come first, then the setup's, so with at most 12 keys the routine's
    /// presets are never the ones left out.
    /// </summary>
    private List<string> KeyedPresets(ReShadeFiles.Setup? setup) =>
        [.. RoutinePresets().Concat(setup?.Presets ?? new List<string>()).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(12)];

    /// <summary>
    /// At most once every 30 seconds, reports whether any preset that should have a key lacks a
    /// slot.
    /// </summary>
    private bool KeysOutOfDate()
    {
        if (DateTime.UtcNow - _keysCheckedAt < TimeSpan.FromSeconds(30)) return false;
        _keysCheckedAt = DateTime.UtcNow;
        var setup = Setup();
        if (setup == null) return false;
        var have = ReShadeFiles.SlotsIn(setup);
        return KeyedPresets(setup).Any(p => !have.ContainsKey(p));
    }

    /// <summary>
    /// Gives presets their keys in ReShade.ini after backing the file up. Without an ini the
    /// waiting flag is cleared, so no write is tried until something asks again.
    /// </summary>
    private void WriteShortcuts()
    {
        var path = ReShadeFiles.IniIn(Folder());
        if (path == null)
        {
            lock (_gate) _s.ShortcutsWaiting = false;
            Save();
            return;
        }
        try
        {
            // BackUp rethrows when the copy fails, so the catch below leaves ReShade.ini
            // unwritten.
            BackUp(path);
            var ini = ReShadeFiles.Ini.Load(path);
            var presets = KeyedPresets(Setup());
            ReShadeFiles.WriteShortcuts(ini, Path.GetDirectoryName(path), presets);
            ini.Save(path);
            lock (_gate) _s.ShortcutsWaiting = false;
            Save();
            _log("info", $"av: gave {presets.Count} ReShade presets their keys in ReShade.ini");
            PushPicture();
        }
        catch (Exception e) { _log("warn", "av: ReShade.ini wasn't written: " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Copies an ini into backups/reshade once per run before its first change. For each file name,
    /// the ten newest copies are kept.
    /// </summary>
    private void BackUp(string path)
    {
        if (_backedUp.Contains(path)) return;
        var dir = Path.Combine(Path.GetDirectoryName(_path)!, "backups", "reshade");
        try
        {
            Directory.CreateDirectory(dir);
            var stem = Path.GetFileNameWithoutExtension(path);
            File.Copy(path, Path.Combine(dir, $"{stem}-{DateTime.Now:yyyyMMdd-HHmmss}.ini"), true);
            _backedUp.Add(path);
            // The timestamp in each name makes ordinal name order match age, so skipping the first
            // ten names leaves only the older copies to delete.
            foreach (var old in new DirectoryInfo(dir).GetFiles(stem + "-*.ini").OrderByDescending(f => f.Name, StringComparer.Ordinal).Skip(10))
            {
                try { old.Delete(); }
                catch (Exception e) { _log("warn", "av: an old ReShade backup wasn't cleared: " + e.GetType().Name + ": " + e.Message); }
            }
        }
        catch (Exception e)
        {
            _log("warn", $"av: {Path.GetFileName(path)} wasn't backed up ({e.GetType().Name}: {e.Message}), so it is left unchanged");
            // Rethrown so the caller skips its edit. A file that couldn't be backed up is never
            // changed.
            throw;
        }
    }

    /// <summary>
    /// Reads ReShade.ini from Folder() into its preset list and settings. A missing or unreadable
    /// ini gives null.
    /// </summary>
    private ReShadeFiles.Setup? Setup()
    {
        var ini = ReShadeFiles.IniIn(Folder());
        if (ini == null) return null;
        try { return ReShadeFiles.Read(ini); }
        catch (Exception e)
        {
            _log("warn", "av: ReShade.ini wouldn't read: " + e.GetType().Name + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Matches a page-supplied file case-insensitively against the setup's presets and returns the
    /// stored path. Only listed presets can be shown or edited.
    /// </summary>
    private string? Known(string file) => Setup()?.Presets.FirstOrDefault(p => p.Equals(file, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// How many techniques a preset has turned on. An unreadable preset counts as 0.
    /// </summary>
    private static int SafeOn(string preset)
    {
        try { return ReShadeFiles.On(ReShadeFiles.Ini.Load(preset)).Count; }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Collects the effect files ReShade would search, parsing each through _fxCache. Files over
    /// 2,000,000 bytes and files with no techniques are left out.
    /// </summary>
    private List<ReShadeFiles.FxFile> Effects(ReShadeFiles.Setup setup)
    {
        var list = new List<ReShadeFiles.FxFile>();
        foreach (var file in ReShadeFiles.EffectFiles(setup.Folder, setup.SearchPaths))
        {
            try
            {
                var at = File.GetLastWriteTimeUtc(file);
                if (!_fxCache.TryGetValue(file, out var cached) || cached.At != at)
                {
                    // A large file is skipped before it is read. A file that fails to parse is
                    // only traced and doesn't stop the others.
                    if (new FileInfo(file).Length > 2_000_000) continue;
                    cached = (at, ReShadeFiles.ParseFx(file, File.ReadAllText(file)));
                    _fxCache[file] = cached;
                }
                if (cached.Fx.Techniques.Count > 0) list.Add(cached.Fx);
            }
            catch (Exception e) { Trace.TraceWarning($"av: an effect: {Path.GetFileName(file)}: {e.GetType().Name}: {e.Message}"); }
        }
        return list;
    }

    /// <summary>
    /// Sends one preset's effects, techniques and setting values. A value missing from the preset
    /// falls back to the effect's default.
    /// </summary>
    private void PushPreset(string file)
    {
        var setup = Setup();
        var path = setup?.Presets.FirstOrDefault(p => p.Equals(file, StringComparison.OrdinalIgnoreCase));
        if (setup == null || path == null) return;
        ReShadeFiles.Ini ini;
        try { ini = ReShadeFiles.Ini.Load(path); }
        catch (Exception e)
        {
            _post("presetError", new { file, error = e.Message });
            return;
        }
        var on = new HashSet<string>(ReShadeFiles.On(ini), StringComparer.OrdinalIgnoreCase);
        var effects = Effects(setup);
        // Techniques are identified as "name@file". An enabled technique whose pair isn't among
        // the found effects is listed as unknown.
        var known = new HashSet<string>(effects.SelectMany(f => f.Techniques.Select(t => t.Name + "@" + f.File)), StringComparer.OrdinalIgnoreCase);
        var slots = ReShadeFiles.SlotsIn(setup);
        _post("preset", new
        {
            file = path,
            name = Path.GetFileNameWithoutExtension(path),
            key = slots.TryGetValue(path, out var slot) ? ReShadeFiles.KeyShown(slot) : "",
            effects = effects.OrderBy(f => f.File, StringComparer.OrdinalIgnoreCase).Select(f => new
            {
                file = f.File,
                techniques = f.Techniques.Select(t => new { name = t.Name, label = t.Label, on = on.Contains(t.Name + "@" + f.File) }),
                settings = f.Settings.Select(x => new
                {
                    name = x.Name,
                    type = x.Type,
                    size = x.Size,
                    label = x.Label,
                    tooltip = x.Tooltip,
                    category = x.Category,
                    ui = x.UiType,
                    min = x.Min,
                    max = x.Max,
                    step = x.Step,
                    items = x.Items,
                    @default = x.Default,
                    value = ini.Get(f.File, x.Name) is { } v ? ReShadeFiles.ParseValues(v, x.Type, x.Size) : x.Default,
                }),
            }),
            unknown = on.Where(t => !known.Contains(t)).ToList(),
        });
    }

    /// <summary>
    /// Backs up, loads, changes and saves one known preset, then pushes it again. Any failure is
    /// logged and shown to the page, and nothing more is pushed.
    /// </summary>
    private void EditPreset(string file, Action<ReShadeFiles.Ini> change)
    {
        var path = Known(file);
        if (path == null) return;
        try
        {
            BackUp(path);
            var ini = ReShadeFiles.Ini.Load(path);
            change(ini);
            ini.Save(path);
        }
        catch (Exception e)
        {
            _log("warn", $"av: {Path.GetFileName(path)} wasn't saved: {e.GetType().Name}: {e.Message}");
            _post("presetError", new { file, error = e.Message });
            return;
        }
        PushPreset(path);
    }

    private void SetPresetValue(JsonElement m)
    {
        var fx = Str(m, "fx");
        var name = Str(m, "name");
        var type = Str(m, "vtype");
        // Accepts only the four value types the preset writer takes, and only with a non-empty
        // effect and setting name.
        if (fx.Length == 0 || name.Length == 0 || type is not ("float" or "int" or "uint" or "bool")) return;
        if (!m.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Array) return;
        // Keeps up to four finite numbers. Non-numbers, NaN and infinities are dropped, so an
        // empty result changes nothing.
        var values = value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.Number).Select(v => v.GetDouble()).Where(double.IsFinite).Take(4).ToArray();
        if (values.Length == 0) return;
        EditPreset(Str(m, "file"), ini => ReShadeFiles.SetValue(ini, fx, name, values, type));
    }

    /// <summary>
    /// Queues a preset's key for the sim, pauses the routine, and for a live preview returns the
    /// user to the app afterwards. PictureStep sends the key on the woken pass.
    /// </summary>
    private void ShowInSim(string file, bool live = false)
    {
        var path = Known(file);
        if (path == null) return;
        var key = KeyFor(path);
        if (key == null)
        {
            // A preset without a key asks for shortcuts to be written, which only happens while
            // the sim is closed.
            lock (_gate) _s.ShortcutsWaiting = true;
            Save();
            if (!live) _post("notice", new { title = "Restart the sim first", text = "This preset is new to ReShade. Close the sim and start it again, then Show it in the sim works." });
            return;
        }
        if (_simPid == 0)
        {
            _post("notice", new { title = "The sim isn't running", text = "Start it, then Show it in the sim." });
            return;
        }
        if (!_simInFront()) _bringSim();
        bool wasRunning;
        lock (_gate)
        {
            // Pausing here makes Active return null, so the routine won't switch the preset back.
            wasRunning = _s.RoutineOn && !_routinePaused;
            _routinePaused = true;
        }
        if (wasRunning) _log("info", "av: " + Path.GetFileNameWithoutExtension(path) + " picked by hand: the routine waits until it's turned on again");
        _lastTarget = path;
        _pendingKey = key;
        // A hand-picked key expires after five seconds, unlike the routine's ten minutes.
        _pendingUntil = DateTime.UtcNow.AddSeconds(5);
        _backAfterKey = live;
        _wake.Set();
    }

    /// <summary>
    /// Replaces a look by id with the page's copy after cleaning its name, screens and colour. An
    /// unknown id or unreadable JSON is ignored.
    /// </summary>
    private void LookSave(JsonElement m)
    {
        if (!m.TryGetProperty("look", out var e) || e.ValueKind != JsonValueKind.Object) return;
        Look? l;
        try { l = JsonSerializer.Deserialize<Look>(e.GetRawText(), Json); }
        catch (JsonException) { return; }
        if (l == null) return;
        lock (_gate)
        {
            var i = _s.Looks.FindIndex(x => x.Id == l.Id);
            if (i < 0) return;
            l.Name = AvSounds.CleanName(l.Name);
            if (_s.Looks.Any(x => x.Id != l.Id && x.Name.Equals(l.Name, StringComparison.OrdinalIgnoreCase)))
                l.Name = AvSounds.UniqueName(l.Name, _s.Looks.Where(x => x.Id != l.Id).Select(x => x.Name));
            // Monitor keys must be 1–399 characters, and at most 12 screen sets are kept.
            l.Screens = (l.Screens ?? []).Where(kv => kv.Key.Length is > 0 and < 400).Take(12).ToDictionary(kv => kv.Key, kv => ScreenSet.Clean(kv.Value));
            if (!l.Screens.ContainsKey("*")) l.Screens["*"] = new();
            // An invalid colour keeps the look's current colour rather than the default.
            if (!Regex.IsMatch(l.Colour ?? "", "^#[0-9a-fA-F]{6}$")) l.Colour = _s.Looks[i].Colour;
            _s.Looks[i] = l;
        }
        Save();
        _wake.Set();
    }

    /// <summary>
    /// Adds a new look or a copy, capped at 12, and tells the page its id.
    /// </summary>
    private void LookNew(string from)
    {
        Look made;
        lock (_gate)
        {
            if (_s.Looks.Count >= 12) return;
            var source = _s.Looks.FirstOrDefault(x => x.Id == from);
            made = source == null
                ? new Look { Name = "New look", Screens = new() { ["*"] = new() } }
                : JsonSerializer.Deserialize<Look>(JsonSerializer.Serialize(source, Json), Json)!;
            made.Id = AvSounds.NewId();
            made.Name = AvSounds.UniqueName(source != null ? source.Name + " copy" : "New look", _s.Looks.Select(x => x.Name));
            _s.Looks.Add(made);
        }
        Save();
        _post("made", new { look = made.Id });
        PushPicture();
    }

    /// <summary>
    /// The last remaining look can't be deleted. Routine changes and the manual pick that pointed
    /// at the deleted look are cleared.
    /// </summary>
    private void LookDelete(string id)
    {
        lock (_gate)
        {
            if (_s.Looks.Count <= 1 || _s.Looks.RemoveAll(x => x.Id == id) == 0) return;
            foreach (var change in _s.Changes.Where(x => x.To == "look:" + id)) change.To = "";
            if (_s.ManualLook == id) _s.ManualLook = "";
        }
        Save();
        _wake.Set();
        PushPicture();
    }

    /// <summary>
    /// Replaces the routine. Each change is cleaned, and a target must be an existing look or a
    /// preset ReShade lists; anything else is emptied.
    /// </summary>
    private void RoutineSave(JsonElement m)
    {
        if (!m.TryGetProperty("changes", out var e) || e.ValueKind != JsonValueKind.Array) return;
        List<RoutineChange> changes;
        try { changes = JsonSerializer.Deserialize<List<RoutineChange>>(e.GetRawText(), Json) ?? []; }
        catch (JsonException) { return; }
        var presets = Setup()?.Presets ?? new List<string>();
        lock (_gate)
        {
            var looks = _s.Looks.Select(l => "look:" + l.Id).ToHashSet();
            _s.Changes = [.. changes.Take(12).Select(Clean).Select(c =>
            {
                // A preset target is stored with the setup's own spelling of the path.
                if (c.To.Length > 0 && !looks.Contains(c.To)) c.To = presets.FirstOrDefault(p => p.Equals(c.To, StringComparison.OrdinalIgnoreCase)) ?? "";
                return c;
            })];
            // Any preset target asks for keys, so the next closed-sim pass writes them.
            _s.ShortcutsWaiting = _s.Changes.Any(c => c.To.Length > 0 && !c.To.StartsWith("look:", StringComparison.Ordinal));
        }
        Save();
        _wake.Set();
        PushPicture();
    }

    /// <summary>
    /// Sets the home airport used for sunrise and sunset. The code must be 3–4 characters after
    /// trimming and upper-casing, and the Airport callback must know it.
    /// </summary>
    private void Place(string icao)
    {
        icao = icao.Trim().ToUpperInvariant();
        if (icao.Length is < 3 or > 4 || Airport(icao) is not { } found)
        {
            _post("notice", new { title = "Airport not found", text = "ZENSAVIO doesn't know " + icao + ". Try the four-letter code of the airport nearest your home." });
            return;
        }
        lock (_gate)
        {
            _s.PlaceIcao = icao;
            _s.PlaceName = found.Name;
            _s.PlaceLat = found.Lat;
            _s.PlaceLon = found.Lon;
        }
        Save();
        _wake.Set();
        PushPicture();
    }

    /// <summary>
    /// Local time in minutes since midnight, with seconds as a fraction. For example, 21:30:30
    /// gives 1290.5.
    /// </summary>
    private static double NowMinute()
    {
        var now = DateTime.Now;
        return now.Hour * 60 + now.Minute + now.Second / 60.0;
    }

    /// <summary>
    /// Places today's non-empty changes on the clock. Sun-based changes get null times when no
    /// place is set.
    /// </summary>
    private List<PictureRoutine.Placed> Today(out double? rise, out double? set)
    {
        AvSettings s;
        lock (_gate) s = _s;
        rise = set = null;
        if (double.IsFinite(s.PlaceLat) && double.IsFinite(s.PlaceLon)) (rise, set) = SunToday(s.PlaceLat, s.PlaceLon);
        List<RoutineChange> changes;
        lock (_gate) changes = [.. s.Changes.Where(c => c.To.Length > 0)];
        return PictureRoutine.Place(changes, rise, set);
    }

    /// <summary>
    /// Sun times are rounded to a tenth of a minute and recomputed only when the day or place
    /// changes.
    /// </summary>
    private (double? Rise, double? Set) SunToday(double lat, double lon)
    {
        var today = DateTime.Now.Date;
        if (_sunCache.Day != today || _sunCache.Lat != lat || _sunCache.Lon != lon)
        {
            var (rise, set) = PictureRoutine.Sun(lat, lon, today, null);
            double? riseAt = rise is { } r ? Math.Round(r, 1) : null;
            double? setAt = set is { } t ? Math.Round(t, 1) : null;
            _sunCache = (today, lat, lon, riseAt, setAt);
        }
        return (_sunCache.Rise, _sunCache.Set);
    }

    /// <summary>
    /// The routine's current change, the next one, and how far along the fade is. It is null when
    /// the routine is off or paused, or when it runs only with the sim and none is running.
    /// </summary>
    private (RoutineChange From, RoutineChange To, double Through)? Active()
    {
        AvSettings s;
        lock (_gate) s = _s;
        if (!s.RoutineOn || _routinePaused) return null;
        if (s.OnlySim && _simPid == 0) return null;
        var today = Today(out _, out _);
        // When the sim reports night and that option is on, the change PictureRoutine.Night picks
        // is held fully, in place of the clock.
        if (s.SimNight && _simNight == 1 && PictureRoutine.Night(today) is { } night) return (night, night, 1);
        return PictureRoutine.At(today, NowMinute());
    }

    /// <summary>
    /// Joins the current change's fields into one key, so ScreensStep can tell when the routine has
    /// moved to a different change.
    /// </summary>
    private string CurrentChangeKey() => Active() is { } now ? now.From.When + now.From.Time + now.From.Offset + now.From.To : "";

    /// <summary>
    /// Whether ReShade.ini is found in Folder(), checked at most every 30 seconds.
    /// </summary>
    private bool ReShadeFound()
    {
        if (DateTime.UtcNow - _foundAt > TimeSpan.FromSeconds(30))
        {
            _foundAt = DateTime.UtcNow;
            _found = ReShadeFiles.IniIn(Folder()) != null;
        }
        return _found;
    }

    /// <summary>
    /// Monitors with their current own brightness and contrast, enumerated again after 30 seconds
    /// or once _monitorsAt is reset.
    /// </summary>
    private List<(ScreenLooks.Monitor Monitor, (int Brightness, int Contrast)? Own)> Monitors()
    {
        if (DateTime.UtcNow - _monitorsAt > TimeSpan.FromSeconds(30))
        {
            _monitorsAt = DateTime.UtcNow;
            _monitors = [.. ScreenLooks.Monitors().Select(m => (m, ScreenLooks.ReadOwn(m)))];
        }
        return _monitors;
    }

    /// <summary>
    /// Puts the chosen look on every monitor. It writes colour ramps to non-HDR screens and
    /// brightness and contrast to screens that report them, and restores the screens when no look
    /// applies.
    /// </summary>
    private void ScreensStep()
    {
        AvSettings s;
        lock (_gate) s = _s;
        // When ReShade.ini is found, the screen looks are not applied, and the screens are put
        // back.
        var reShade = s.LooksOn && ReShadeFound();
        Look? look = null, next = null;
        var through = 1.0;
        if (s.LooksOn && !reShade)
        {
            var active = Active();
            // A manual look stands while the routine is paused, or no change was active when it
            // was picked, or that change is still current. It also needs the sim running when
            // OnlySim is set.
            if (s.ManualLook.Length > 0 && (_routinePaused || _manualFrom == "" || _manualFrom == CurrentChangeKey()) && (!s.OnlySim || _simPid != 0))
                look = s.Looks.FirstOrDefault(l => l.Id == s.ManualLook);
            else
            {
                if (s.ManualLook.Length > 0)
                {
                    // A manual look whose moment has passed is cleared and saved, so the routine
                    // takes over.
                    lock (_gate) _s.ManualLook = "";
                    Save();
                }
                if (active is { } a)
                {
                    look = s.Looks.FirstOrDefault(l => "look:" + l.Id == a.From.To);
                    next = s.Looks.FirstOrDefault(l => "look:" + l.Id == a.To.To);
                    through = a.Through;
                }
            }
        }
        // _showing is set before the restore check, so "" tells the page no look is on.
        _showing = look?.Id ?? "";
        if (look == null)
        {
            RestoreScreens();
            return;
        }
        // Every 15 seconds all ramps are written again, even when unchanged.
        var reassert = DateTime.UtcNow - _reassertAt > TimeSpan.FromSeconds(15);
        if (reassert) _reassertAt = DateTime.UtcNow;
        var limited = false;
        foreach (var (m, own) in Monitors())
        {
            // With Same set, or no set for this monitor, the "*" set applies.
            ScreenSet Of(Look l) => !l.Same && l.Screens.TryGetValue(m.Id, out var one) ? one : l.Screens.GetValueOrDefault("*") ?? new ScreenSet();
            // While a fade is in progress (through below 1) the two looks' sets are blended. At
            // through 1 only the current look applies.
            var screen = next != null && through < 1 ? ScreenSet.Between(Of(next), Of(look), through) : Of(look);
            // The monitor's first state is saved before anything is written to it.
            Remember(m, own);
            // HDR monitors get no colour ramp; only their own brightness and contrast may change.
            if (!m.Hdr)
            {
                var ramp = ScreenLooks.Ramp(screen, out var clipped);
                limited |= clipped;
                // Every 17th ramp value is joined as a cheap signature, so an unchanged ramp isn't
                // written every pass.
                var sig = string.Join(",", ramp.Where((_, i) => i % 17 == 0));
                if (reassert || !_rampDone.TryGetValue(m.Id, out var done) || done != sig)
                {
                    if (ScreenLooks.WriteRamp(m.Gdi, ramp)) _rampDone[m.Id] = sig;
                    else if (!_rampDone.ContainsKey(m.Id + "!"))
                    {
                        _rampDone[m.Id + "!"] = "";
                        _log("warn", "av: Windows refused the colour for " + m.Name);
                    }
                }
            }
            // Only monitors that report their own controls are written, and only when the set asks
            // for a value of 0 or more.
            if (own.HasValue && (screen.OwnBrightness >= 0 || screen.OwnContrast >= 0))
            {
                var want = (screen.OwnBrightness, screen.OwnContrast);
                if (_ownDone.TryGetValue(m.Id, out var had) && had == want) continue;
                if (ScreenLooks.WriteOwn(m, screen.OwnBrightness, screen.OwnContrast)) _ownDone[m.Id] = want;
            }
        }
        _limited = limited;
    }

    /// <summary>
    /// Saves and persists a monitor's ramp and own settings the first time it is changed. After a
    /// crash, Work finds Before non-empty at the next start and restores it.
    /// </summary>
    private void Remember(ScreenLooks.Monitor m, (int Brightness, int Contrast)? own)
    {
        lock (_gate)
            if (_s.Before.ContainsKey(m.Id)) return;
        var before = new ScreenBefore
        {
            Gdi = m.Gdi,
            Ramp = ScreenLooks.ReadRamp(m.Gdi)?.Select(x => (int)x).ToArray(),
            OwnBrightness = own?.Brightness ?? -1,
            OwnContrast = own?.Contrast ?? -1,
        };
        lock (_gate) _s.Before[m.Id] = before;
        Save();
    }

    /// <summary>
    /// Writes back each saved monitor state, then clears the saved states and the write caches so a
    /// later look writes everything afresh.
    /// </summary>
    private void RestoreScreens()
    {
        Dictionary<string, ScreenBefore> before;
        lock (_gate)
        {
            if (_s.Before.Count == 0) return;
            before = new(_s.Before);
        }
        var monitors = ScreenLooks.Monitors();
        foreach (var (id, was) in before)
        {
            // Monitor ids are matched first. When a monitor's id has changed, its GDI name is
            // tried.
            var m = monitors.FirstOrDefault(x => x.Id == id) ?? monitors.FirstOrDefault(x => x.Gdi == was.Gdi);
            if (m == null) continue;
            // A saved ramp of exactly 768 values is written back. Any other saved ramp is replaced
            // by ScreenLooks.Plain().
            if (!m.Hdr) ScreenLooks.WriteRamp(m.Gdi, was.Ramp is { Length: 768 } ramp ? ramp.Select(x => (ushort)Math.Clamp(x, 0, 65535)).ToArray() : ScreenLooks.Plain());
            if (was.OwnBrightness >= 0 || was.OwnContrast >= 0) ScreenLooks.WriteOwn(m, was.OwnBrightness, was.OwnContrast);
        }
        _rampDone.Clear();
        _ownDone.Clear();
        _monitorsAt = DateTime.MinValue;
        lock (_gate) _s.Before.Clear();
        Save();
        _log("info", "av: put the screens back as ZENSAVIO found them");
    }

    /// <summary>
    /// After sleep, the next pass enumerates monitors and outputs again instead of trusting the
    /// caches.
    /// </summary>
    public void WokeFromSleep()
    {
        _monitorsAt = DateTime.MinValue;
        _outputsAt = DateTime.MinValue;
        _wake.Set();
    }

    public void SimMonitorIs(string gdi) => _simMonitor = gdi;

    /// <summary>
    /// Sets _quit and wakes the worker so it leaves at once, then waits up to three seconds for it
    /// to undo its changes before SimSound is disposed.
    /// </summary>
    public void Dispose()
    {
        _quit = true;
        _wake.Set();
        _worker.Join(3000);
        _sound.Dispose();
    }

    /// <summary>
    /// Each entry has ten gains, as MoveToSounds expects. A group key in From makes that starter
    /// the group's sound in GiveStarters; a null From adds it as an extra sound only.
    /// </summary>
    public static readonly (string Name, double[] Gains, double Volume, string? From)[] StarterSounds =
    [
        ("Airliner cabin", [3, 4, 3, 1, 0, 0, -2, -3, -2, -1], 0, "airliner"),
        ("Big engines", [7, 9, 7, 3, 1, 0, 0, -1, -2, -1], 3, null),
        ("Prop drone", [2, 5, 6, 3, 0, -1, -2, -2, -1, 0], 0, "turboprop"),
        ("Quiet jet", [2, 3, 3, 1, 0, -1, -2, -2.5, 0, 1], 0, "bizjet"),
        ("Piston punch", [3, 5, 6, 4, 1, 0, -1, -2, -1, 0], 0, "light"),
        ("Rotor thump", [5, 6, 3, 1, 1, -1.5, -3, -2, -1, 0], 0, "heli"),
        ("Blade slap", [8, 9, 5, 3, 4, 0, -3, -3, -1, 0], 3, null),
        ("Fighter roar", [6, 8, 6, 2, 0, -1, -2, -3, -2, -1], 0, "military"),
        ("Warbird growl", [3, 6, 7, 5, 4, 1, -1, -2, -1, 0], 0, "warbird"),
        ("Glider air", [-4, -3, -1, 0, 0, -2, -1, 1, 3, 2], 0, "glider"),
        ("Soft glide", [-4, -3, -2, -1, 0, -2, -2, -2, -1, -1], 0, null),
        ("Big bass", [9, 10, 8, 4, 1, 0, 0, 0, 0, 0], 4, null),
        ("Crisp and clear", [-2, -1, 0, -2, -1, 1, 2, 1.5, 3, 3], 0, null),
        ("Easy on the ears", [4, 4, 2.5, 1, 0, 0, -1.5, -3.5, -3, -2], 0, "other"),
    ];

    /// <summary>
    /// Suggested curves per group. StartOf and MoveToSounds use them, and PushSound sends them to
    /// the page with their reasons.
    /// </summary>
    public static readonly Dictionary<string, Preset[]> Presets = new() {
        ["airliner"] = [
            new("Flight deck", [0, 0, 1, 1, 0, -1, -2, -3, -1, 0], 0, "Keeps the rush of air, the main sound in cruise. Takes the hard edge off voices and warnings."),
            new("Cabin calm", [0, 1, 1, 0, -1, -2, -4, -4, -3, -2], 0, "Cuts the fans' whine and the sharp sounds that tire your ears first. For a long leg."),
            new("Engine roar", [0, 2, 2, 0, -1, 0, 2, 0, -2, -2], -2, "The jets' low roar and the buzz-saw of the fan at take-off power brought forward."),
        ],
        ["turboprop"] = [
            new("Prop beat", [0, 1, 3, 1, -1, -1, -2, -2, -1, 0], -3, "Lifts the propeller's beat and eases the sharp top end for long legs."),
            new("Quiet cabin", [0, -2, -4, -2, 0, 0, -1, -2, -1, 0], 0, "Takes the propeller's drone down: it's what tires turboprop passengers."),
            new("Turbine whine", [0, -1, -1, 0, 0, 0, 1, 2, 1, -1], -2, "Brings the turbine's whine forward over the prop."),
        ],
        ["bizjet"] = [
            new("Cabin hush", [0, 0, 0, 0, -1, -2, -3, -3, -2, -1], 0, "Gently cuts the fans' whine and the sharp sounds that tire your ears, like a quiet business jet cabin."),
            new("Fan whine", [0, 0, -1, -1, 0, 1, 2, 1, 0, -1], -2, "Lifts the fans' tone, for hearing the engines spool up."),
            new("Wind rush", [0, 1, 2, 2, 1, 0, -2, -3, -2, -1], -2, "Puts the rush of air over the skin first."),
        ],
        ["light"] = [
            new("Engine pulse", [0, 2, 2, 0, -1, -1, -2, -2, -1, 0], -2, "Lifts the thump of the engine and propeller."),
            new("Headset on", [-2, -4, -4, -2, 0, 1, 0, -1, -1, 0], 0, "Like a noise-cancelling headset: the deep engine roar that fills a piston cabin taken out."),
            new("Exhaust rasp", [0, 0, 0, 0, 1, 2, 1, 0, -1, -1], -2, "Brings up the exhaust's crackle over the engine's beat."),
        ],
        ["heli"] = [
            new("Rotor thump", [3, 2, 0, 0, -1, -2, -3, -3, -1, 0], -3, "Lifts the main rotor's beat and blade slap. Cuts the gearbox's whine."),
            new("Gearbox calm", [0, 0, 0, 0, -1, -3, -4, -3, -1, 0], 0, "Cuts the gearbox's whine: the part of a helicopter people mind most."),
            new("Turbine whine", [0, -1, -1, 0, 0, 0, 1, 3, 2, 0], -3, "Brings out the turbine and the tail rotor's buzz."),
        ],
        ["military"] = [
            new("Afterburner", [2, 3, 2, 0, -1, -1, -2, -2, 0, 0], -3, "A fighter's roar is low: this lifts it and leaves the top alone for the crackle."),
        ],
        ["warbird"] = [
            new("Merlin growl", [0, 1, 2, 2, 1, 0, -2, -3, -2, -1], -2, "Lifts a Merlin's growl and the beat of a big propeller."),
            new("Radial rumble", [0, 2, 1, 0, 2, 0, -2, -3, -2, -1], -2, "Lifts a big radial's rumble and its propeller's beat, as in a Corsair."),
        ],
        ["glider"] = [
            new("Soft wind", [0, 0, 0, 0, 0, -1, -2, -3, -3, -2], 0, "Takes the hiss off the air, the main sound in a glider."),
            new("Vario clear", [-2, -2, -1, 0, 1, 2, 1, -1, -2, -2], -2, "Pulls the variometer's beep out of the wind."),
            new("Rattle tamer", [-2, -3, -2, -1, 0, 0, -1, -1, 0, 0], 0, "Cuts the low thuds and rattles the sim's gliders are known for."),
        ],
        ["other"] = [
            new("Easy listening", [0, 0, 0, 0, 0, -1, -2, -3, -2, -1], 0, "Gently cuts the sharp sounds that tire your ears first."),
            new("Night flight", [-2, -1, 0, 0, 0, -1, -3, -4, -3, -2], -4, "Quieter and softer, for a long or late session."),
        ],
    };

    public sealed record Preset(string Name, double[] Gains, double Volume, string? Why);

    /// <summary>
    /// The per-group curve format that MoveToSounds turns into sounds. Gains defaults to one zero
    /// per SimSound band.
    /// </summary>
    public sealed class Curve
    {
        public double[] Gains { get; set; } = new double[SimSound.Bands.Length];
        public double Volume { get; set; }
    }

    /// <summary>
    /// One aircraft's record, used both for Seen (flown aircraft) and Own (aircraft with their own
    /// Sound). Key is the aircraft key or a "pkg:" package key.
    /// </summary>
    public sealed class AircraftSound
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Sound { get; set; } = "";
        public DateTime Last { get; set; }
        public string Pkg { get; set; } = "";
    }

    /// <summary>
    /// Everything stored in audiovisual.json. Whole repairs it after each read, and Save writes it
    /// whole.
    /// </summary>
    public sealed class AvSettings
    {
        public int Starters { get; set; }
        public bool SoundOn { get; set; }
        public string Listen { get; set; } = "headphones";
        public LoudDef Loud { get; set; } = new();
        public StereoDef Stereo { get; set; } = new();
        public string Output { get; set; } = "";
        public string OutputName { get; set; } = "";
        public bool MuteSpare { get; set; } = true;
        public string Spare { get; set; } = "";
        /// <summary>
        /// Stored under the JSON name "moveSimChosen".
        /// </summary>
        [JsonPropertyName("moveSimChosen")] public bool MoveSim { get; set; }
        /// <summary>
        /// Moved and MovedWas persist a move of the sim's output, so PutSimBack can undo it in a
        /// later run.
        /// </summary>
        public bool Moved { get; set; }
        public string MovedWas { get; set; } = "";
        public Dictionary<string, Curve> Curves { get; set; } = [];
        public string MutedByUs { get; set; } = "";
        public List<SoundDef> Sounds { get; set; } = [];
        public Dictionary<string, string> KindSound { get; set; } = [];
        public List<AircraftSound> Own { get; set; } = [];
        public List<AircraftSound> Seen { get; set; } = [];
        public bool SoundFollow { get; set; } = true;
        public string FixedSound { get; set; } = "";
        public bool Outside { get; set; }
        public string OutsideSound { get; set; } = "";
        public string ReShadeFolder { get; set; } = "";
        public string SimFolder { get; set; } = "";
        public bool Follow { get; set; } = true;
        public bool ShortcutsWaiting { get; set; }
        public Dictionary<string, string> Presets { get; set; } = [];
        public List<Look> Looks { get; set; } = [];
        public bool LooksOn { get; set; }
        public string ManualLook { get; set; } = "";
        public bool RoutineOn { get; set; }
        public List<RoutineChange> Changes { get; set; } = [];
        public string PlaceIcao { get; set; } = "";
        public string PlaceName { get; set; } = "";
        /// <summary>
        /// NaN means no place is set. Today then skips the sun times.
        /// </summary>
        public double PlaceLat { get; set; } = double.NaN;
        public double PlaceLon { get; set; } = double.NaN;
        public bool OnlySim { get; set; } = true;
        public bool SimNight { get; set; }
        /// <summary>
        /// The screens' states from before this module changed them, keyed by monitor id. A
        /// non-empty map at startup is restored by Work.
        /// </summary>
        public Dictionary<string, ScreenBefore> Before { get; set; } = [];
    }

    public sealed class ScreenBefore
    {
        public string Gdi { get; set; } = "";
        public int[]? Ramp { get; set; }
        /// <summary>
        /// -1 means the monitor reported no value of its own, and RestoreScreens leaves it alone.
        /// </summary>
        public int OwnBrightness { get; set; } = -1;
        public int OwnContrast { get; set; } = -1;
    }

    public sealed class Look
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Colour { get; set; } = "#9fc6e8";
        /// <summary>
        /// When true, every monitor uses the "*" set and monitor-specific sets are ignored.
        /// </summary>
        public bool Same { get; set; } = true;
        public Dictionary<string, ScreenSet> Screens { get; set; } = [];
        /// <summary>
        /// Whether this look is on the screens now; set on Snapshot's copy, never saved.
        /// </summary>
        [JsonIgnore] public bool On { get; set; }
    }

    /// <summary>
    /// Titles lists every sim title the aircraft is known by, and PkgOf matches against it.
    /// </summary>
    public sealed record HangarAircraft(string Key, string Title, string Type, string Kind, IReadOnlyList<string> Titles);
}
