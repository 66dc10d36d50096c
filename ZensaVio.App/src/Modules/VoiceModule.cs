/*
 * Runs the voice-commands side of the app: the page sends typed JSON messages to Handle, which
 * edits the settings, the profile set or the active profile's phrase list and then hands the
 * change to the Engine. The engine's events come back to the page as messages through the post
 * callback, and as pill flashes through the owner window's dispatcher. Start must run once after
 * construction: it wires the engine events, backs up user files, migrates and loads the phrase
 * list, and only then starts the engine. Most edits of the phrase list end in CommitRecord, which
 * refuses to write over a list that failed to load, saves, reloads the engine and re-sends
 * everything with PushAll. Push-to-talk key, shortcut and controller-button captures, phrase
 * checks and the setup level meter run beside this and report back through the dispatcher.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ZensaVio.Overlay;
using VoiceLink;
using VoiceLink.Audio;
using VoiceLink.Config;
using VoiceLink.Ptt;
using VoiceLink.Speech;

namespace ZensaVio.App.Modules;

/// <summary>
/// ZENSAVIO's voice commands module. Hosts the VoiceLink engine behind the Voice tab and
/// bridges the page's messages to it.
/// </summary>
public sealed class VoiceModule : IDisposable
{
    /// <summary>
    /// Used only for its Dispatcher, which every callback from a hook, a background task or an
    /// engine event is queued onto before it touches the module's state or the pill.
    /// </summary>
    private readonly Window _owner;
    /// <summary>
    /// Sends one message to the page: a type name such as "status" or "commands" and an object
    /// payload built here.
    /// </summary>
    private readonly Action<string, object> _post;

    /// <summary>When the record would not load it is set to the path it came from and never saved:
    /// writing a fresh file in its place would make things worse, not better.</summary>
    private string? _recordUnsafe;
    /// <summary>
    /// Live only while a push-to-talk key is being captured; disposed either when that capture ends
    /// or by CancelCaptures.
    /// </summary>
    private KeyboardHook? _capture;
    /// <summary>
    /// Live only while a command's keystroke is being captured; cleared when the capture reports
    /// its result or is cancelled.
    /// </summary>
    private ShortcutCapture? _shortcut;
    /// <summary>
    /// The handler subscribed to the shared joystick input during a button capture. Its identity
    /// lets a queued press tell whether its capture is still the current one.
    /// </summary>
    private Action<JoyButtonEvent>? _buttonCapture;
    /// <summary>
    /// A captured key that drew a single-key warning, held until the page answers with keepKey or
    /// dropKey; those two cases do nothing while it is null.
    /// </summary>
    private PttKey? _pendingPtt;
    /// <summary>
    /// Set while CheckAll runs: a second checkAll is ignored until it is cleared, and checkAllStop
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _checkAll;
    /// <summary>
    /// SaveCommand refuses a steps array longer than this: nine steps come back as a "saved"
    /// message with ok false and nothing is written.
    /// </summary>
    public const int MaxSequenceSteps = 8;
    /// <summary>
    /// The reason from the engine's last NotSent event. The next OnEngineExecuted reads it and
    /// clears it, so each reason is shown for one command only.
    /// </summary>
    private string? _notSentWhy;
    /// <summary>
    /// Level meter opened during setup, separate from the engine's own capture; PushLevel prefers
    /// it while it exists.
    /// </summary>
    private MicLevel? _setup;
    /// <summary>
    /// Deadline for the setup meter; each setupListen message pushes it five seconds past that
    /// moment.
    /// </summary>
    private DateTime _setupUntil;
    /// <summary>
    /// Created once on the first setup listen and reused; each tick checks the deadline.
    /// </summary>
    private DispatcherTimer? _setupTimer;

    private Dispatcher Dispatcher => _owner.Dispatcher;

    /// <summary>
    /// Set by BeginUsing and sent to the page with the settings.
    /// </summary>
    public bool Begun { get; set; }

    /// <summary>
    /// Pill updates as (state, text, keys); raised only through RaiseFlash, which keeps a failing
    /// handler from reaching the caller.
    /// </summary>
    public event Action<PillState, string?, string?>? Flash;
    public event Action? StatusChanged;

    /// <summary>Asks the sim for the loaded aircraft's title and the controls it lists.</summary>
    public Action<Action<string, IReadOnlyList<string>?>>? ListAircraftControls { get; set; }

    /// <summary>
    /// The single-file phrase list used when no profile is current; MigrateAndLoadRecord splits it
    /// into profiles and renames it.
    /// </summary>
    private static string LegacyRecordPath => Path.Combine(Settings.Dir, "commands.json");
    /// <summary>
    /// The shipped phrase list beside the executable, split into profiles at each load and used by
    /// ResetRecord.
    /// </summary>
    internal static string SeedPath => Path.Combine(AppContext.BaseDirectory, "resources", "seed-commands.json");

    /// <summary>
    /// Worked out on every read from the active profile, so changing _profiles.Active moves it at
    /// once; CommitRecord compares it with _recordUnsafe for that reason.
    /// </summary>
    private string RecordPath
    {
        get
        {
            var cur = _profiles.Current;
            return cur is null ? LegacyRecordPath : _profiles.PathOf(cur);
        }
    }

    /// <summary>
    /// Created with the module and registered in Owners by the constructor.
    /// </summary>
    public Engine Engine { get; } = new();
    /// <summary>
    /// Loaded when the module is built; ApplySettings replaces the whole object instead of editing
    /// it.
    /// </summary>
    public Settings Settings { get; private set; } = Settings.Load();
    /// <summary>
    /// Reloaded from disk by RestoreBackup and replaced by the engine's own set whenever the engine
    /// switches profile.
    /// </summary>
    private ProfileSet _profiles = ProfileSet.Load();
    /// <summary>
    /// The active profile's phrase list; empty until MigrateAndLoadRecord runs, and empty after a
    /// failed load.
    /// </summary>
    private CommandSet _record = new();

    /// <summary>
    /// Text of the last recognition, shown in the pill when the command it fired reports as
    /// executed.
    /// </summary>
    private string _lastHeard = "";
    /// <summary>The version the app was upgraded from at this start, if any.</summary>
    public string UpgradedFrom { get; private set; } = "";
    /// <summary>
    /// The microphone the setup meter was opened for; a repeated ask for the same name only extends
    /// the deadline.
    /// </summary>
    private string _setupMic = "";

    /// <summary>The module each engine belongs to, for those handed only the engine.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Engine, VoiceModule> Owners = new();

    /// <summary>
    /// The post callback is kept as given; nothing is sent until Start or a page message runs.
    /// </summary>
    public VoiceModule(Window owner, Action<string, object> post)
    {
        _owner = owner;
        _post = post;
        // AddOrUpdate lets a second module built for the same engine replace the earlier entry
        // instead of throwing.
        Owners.AddOrUpdate(Engine, this);
    }

    /// <summary>The module an engine belongs to, or none.</summary>
    internal static VoiceModule? Of(Engine? engine) =>
        engine is not null && Owners.TryGetValue(engine, out var module) ? module : null;

    /// <summary>Whether voice commands are armed: null until they are set up.</summary>
    public bool? Heard => Settings.SetUp ? Engine.Armed : null;

    public void Start()
    {
        // The handlers below are attached before any file work, so messages the engine says during
        // start-up already reach the page.
        Engine.Heard += OnEngineHeard;
        Engine.Executed += OnEngineExecuted;
        // Only remembers the reason; OnEngineExecuted consumes it.
        Engine.NotSent += (_, why) => _notSentWhy = why;
        // The notice is queued on the dispatcher before it is posted.
        Engine.SilentHolds += text => Dispatcher.BeginInvoke(() =>
            _post("notice", new
            {
                title = "No sound from your microphone",
                text,
                level = "warn",
            }));
        Engine.PressedWhileMuted += () => Dispatcher.BeginInvoke(() =>
            RaiseFlash(PillState.Muted, "Voice commands muted", null));
        Engine.TestProgress += OnTestProgress;
        // Each engine status change is re-posted from the dispatcher as a full snapshot.
        Engine.StatusChanged += () => Dispatcher.BeginInvoke(PushStatus);
        // The engine can switch profile on its own (following the sim in front): the page has to follow.
        Engine.ProfileChanged += () => Dispatcher.BeginInvoke(() =>
        {
            // Adopts the engine's list and profile set as the module's own, so later edits here
            // act on the profile the engine moved to.
            _record = Engine.Record;
            _profiles = Engine.Profiles;
            // The profile switched to may go through SimConnect and still lack sim commands.
            CatchUpSimCommands();
            PushAll();
        });
        // Posted straight from the event, without going through the dispatcher.
        Engine.Practised += h => _post("practised", new
        {
            raw = h.Text,
            confidence = h.Confidence,
            commandId = h.CommandId,
            outcome = h.Outcome,
            loose = h.Loose,
        });

        ProtectUserFiles();   // before anything below can write one
        // Runs after the backup and before StartEngine, so the engine gets the migrated list and a
        // failed load is already marked.
        MigrateAndLoadRecord();
        // Without setup the engine is not started; the page gets only the hint.
        if (Settings.SetUp)
            StartEngine();
        else
            Engine.Say("info", "voice is not set up yet - choose a microphone and a key on the VoiceLink tab");

        // Runs whether or not setup is done, since it edits only the phrase list.
        CatchUpSimCommands();
    }

    /// <summary>
    /// A profile that goes through SimConnect gets the sim commands its phrases don't have yet.
    /// Never while the record would not load.
    /// </summary>
    private void CatchUpSimCommands()
    {
        // Only the current profile is touched, and only while its list loaded; addPhrases false
        // fills in missing sim commands without adding new entries.
        var cur = _profiles.Current;
        if (cur is { ViaSim: true } && _recordUnsafe is null)
            GiveSimDefaults(cur, addPhrases: false);
    }

    public void Say(string level, string text) => Engine.Say(level, text);

    /// <summary>
    /// Back up what ZENSAVIO edits and tell the user about anything that would not load. The
    /// backup comes before anything below can write one of these files.
    /// </summary>
    private void ProtectUserFiles()
    {
        // Load notes from the settings and the profile set reach the user before anything else is
        // said.
        if (Settings.LoadNote is { } s)
            Engine.Say("warn", s);
        if (ProfileSet.LoadNote is { } p)
            Engine.Say("warn", p);
        try
        {
            // LastVersion is empty on a first run, which counts as no upgrade. Example: was "1.2",
            // now "1.3" gives the label "upgrade-1.2-to-1.3" with HostFiles added; was "" gives
            // "start" and only the voice files.
            var was = Settings.LastVersion;
            var now = Engine.Version;
            var upgraded = was.Length > 0 && was != now;
            // An upgrade also backs up ZENSAVIO's own files.
            var taken = Backups.Take(upgraded ? $"upgrade-{was}-to-{now}" : "start", null, upgraded ? HostFiles : null);
            if (upgraded)
                UpgradedFrom = was;
            if (upgraded)
                Engine.Say("info", $"upgraded from {was} to {now} - your profiles, phrase lists" +
                    $" and ZENSAVIO settings were backed up first ({taken})");
            // Saved whenever the version differs, first run included, so the next start with the
            // same version is not taken for an upgrade again.
            if (was != now)
            {
                Settings.LastVersion = now;
                Settings.Save();
            }
        }
        catch (Exception ex)
        {
            // A failed backup is only reported; start-up goes on to load the list regardless.
            Engine.Say("error", $"could not back up your profiles and phrase lists: {ex.Message}");
        }
    }

    /// <summary>
    /// Move the phrase list to the new file layout, or build it, the first time. Runs before the
    /// engine starts, so the list it loads is the right one.
    /// </summary>
    private void MigrateAndLoadRecord()
    {
        try
        {
            Directory.CreateDirectory(Settings.Dir);
            // The legacy file is split only when no profile has a file of its own yet, so a later
            // stray legacy file is left alone.
            if (!_profiles.Profiles.Any(p => File.Exists(_profiles.PathOf(p))) && File.Exists(LegacyRecordPath))
            {
                // -> a copy is kept so nothing done here is irreversible.
                var made = SeedSplitter.Split(UserLists.Load(LegacyRecordPath,
                    (l, t) => Engine.Say(l, t)), _profiles);
                if (made.Count > 0)
                    Engine.Say("info", $"split your phrase list into profiles - {string.Join(", ", made)}");
                // Renamed rather than deleted, overwriting any earlier copy under that name.
                File.Move(LegacyRecordPath, LegacyRecordPath + ".before-profiles", true);
            }
            // The shipped list is split into the profiles it has a list for.
            if (File.Exists(SeedPath))
            {
                // Runs on every load, and also after a restore, since RestoreBackup calls this
                // method.
                var made = SeedSplitter.Split(CommandSet.Load(SeedPath), _profiles);
                if (made.Count > 0)
                    Engine.Say("info", "loaded the shipped list for " + string.Join(", ", made));
            }
            _profiles.Save();
            // When the active profile has no file, the first profile that does becomes active; if
            // none has one, the active id stays as it was.
            if (_profiles.Current is null || !File.Exists(RecordPath))
            {
                var first = _profiles.Profiles.FirstOrDefault(p => File.Exists(_profiles.PathOf(p)));
                if (first is not null)
                    _profiles.Active = first.Id;
            }
            _record = UserLists.Load(RecordPath, (l, t) => Engine.Say(l, t));
            // A good load clears the mark, which lets CommitRecord save again.
            _recordUnsafe = null;
        }
        catch (Exception ex)
        {
            Engine.Say("error", $"could not load the phrase list: {ex.Message}");
            // When the file is there it is marked unsafe so CommitRecord will not put this empty
            // list over it; when it is absent nothing is marked, and a save will create it.
            _record = new CommandSet();
            // -> the file that did not load is never saved over.
            _recordUnsafe = File.Exists(RecordPath) ? RecordPath : null;
        }
    }

    /// <summary>Find the speech model: a models/vosk-model-* folder beside the app or above it, preferring the one settings name.</summary>
    private string ModelPath()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Looks in the app folder and up to seven folders above it, stopping at the drive root.
        for (int i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            var models = Path.Combine(dir.FullName, "models");
            if (!Directory.Exists(models)) continue;
            var matches = Directory.GetDirectories(models, "vosk-model-*");
            // Within one models folder, a name containing Settings.Model (any case) is preferred,
            // else the first match; the nearest models folder with any match wins even if one
            // further up holds the preferred name.
            var preferred = matches.FirstOrDefault(d =>
                Path.GetFileName(d).Contains(Settings.Model, StringComparison.OrdinalIgnoreCase))
                ?? matches.FirstOrDefault();
            if (preferred is not null) return preferred;
        }
        // An empty path makes StartEngine report the missing model instead of starting.
        return "";
    }

    /// <summary>
    /// Also used as a restart after settings, push-to-talk or restore changes; it hands the engine
    /// the current settings, profiles and list.
    /// </summary>
    private void StartEngine()
    {
        var model = ModelPath();
        if (model.Length == 0)
            Engine.Say("error", "no speech model found - expected models/vosk-model-* beside the app");
        else
            Engine.Start(Settings, _profiles, _record, model);
    }

    public void Handle(string type, JsonElement msg)
    {
        // Missing or non-string properties read as "", so a handler never sees null.
        string Str(string name) => msg.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // Only a JSON true counts; false, a missing property or the string "true" all read as
        // false.
        bool Bool(string name) => msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        // Unknown types, and guarded cases whose property or pending key is missing, fall out of
        // the switch without any reply.
        switch (type)
        {
            case "arm":
                Engine.SetArmed(Bool("on"));
                break;

            case "setSettings" when msg.TryGetProperty("settings", out var s):
                ApplySettings(s);
                break;

            case "beginUsing":
                // The setup meter is closed before the engine may open the microphone for itself.
                StopSetupListen();
                BeginUsing(Str("mic"), Str("profile"));
                break;

            case "setupListen":
                SetupListen(Str("mic"));
                break;

            case "useProfile":
                UseProfile(Str("id"));
                break;

            case "saveProfile" when msg.TryGetProperty("profile", out var p):
                SaveProfile(p);
                break;

            case "deleteProfile":
                DeleteProfile(Str("id"));
                break;

            case "setVia":
                SetVia(Str("id"), Str("via"));
                break;

            case "updateFromAircraft":
                UpdateFromAircraft();
                break;
            case "setAutoSwitch":
                // Saved at once; the engine reads AutoSwitch from the profile set it holds.
                _profiles.AutoSwitch = Bool("on");
                _profiles.Save();
                Engine.Say("info", _profiles.AutoSwitch
                    ? "following the sim that is in front" : "staying on the profile you pick");
                PushAll();
                break;

            case "captureKey":
                CaptureKey();
                break;

            case "keepKey" when _pendingPtt is { } kept:
                _pendingPtt = null;
                UsePtt(kept);
                break;

            case "dropKey" when _pendingPtt is not null:
                _pendingPtt = null;
                Engine.Say("info", "push-to-talk left as it was");
                break;

            case "captureButton":
                CaptureButton();
                break;

            case "clearButton":
                ClearButton();
                break;

            case "captureShortcut":
                CaptureShortcut();
                break;

            case "cancelCapture":
                CancelCaptures();
                break;

            case "testCommand":
                Engine.TestCommand(Str("id"));
                break;

            case "checkPhrase":
                CheckPhrase(Str("phrase"), Str("id"));
                break;

            case "checkAll":
                CheckAll();
                break;

            case "checkAllStop":
                // Only signals the token; the running check stops before its next phrase and still
                // posts its final result.
                _checkAll?.Cancel();
                break;

            case "setEnabled":
                SetEnabled(Str("id"), Bool("on"));
                break;

            case "setGroupEnabled":
                SetGroupEnabled(Str("group"), Bool("on"));
                break;

            case "saveCommand" when msg.TryGetProperty("entry", out var e):
                SaveCommand(e);
                break;

            case "deleteCommand":
                DeleteCommand(Str("id"));
                break;

            case "resetRecord":
                ResetRecord();
                break;

            case "practice":
                Engine.Practice = Bool("on");
                Engine.Say("info", Engine.Practice
                    ? "practice mode - read the list aloud; nothing is sent to any sim"
                    : "practice mode off - keystrokes go to the sim again");
                PushStatus();
                break;

            case "reviewAdd":
                ReviewAdd(Str("text"), Str("id"));
                break;

            case "reviewDismiss":
                // Drops the unheard phrase from the review list for the active profile without
                // adding it anywhere.
                Engine.Review.Resolve(Str("text"), _profiles.Active);
                Engine.Review.SaveIfDirty();
                PushAll();
                break;

            case "releaseModifiers":
                // Sends key-ups for any modifiers the sender still holds down.
                VoiceLink.Input.KeySender.ReleaseAll();
                Engine.Say("info", "released any held modifiers");
                break;

            case "restart":
                StartEngine();
                break;

            case "openFolder":
                OpenFolder(Settings.Dir);
                break;

            case "restoreBackup":
                RestoreBackup(Str("name"));
                break;

            case "openBackups":
                // Created first so the shell has a folder to open even before any backup exists.
                Directory.CreateDirectory(Backups.Root);
                OpenFolder(Backups.Root);
                break;
        }
    }

    private void BeginUsing(string mic, string profileId)
    {
        // A first setup always counts as a change, so the engine is started.
        var changed = !Settings.SetUp;

        if (mic.Length > 0 && mic != Settings.Mic)
        {
            Settings.Mic = mic;
            changed = true;
        }

        // An id that is empty, already active or not among the profiles is ignored.
        if (profileId.Length > 0 && profileId != _profiles.Active
            && _profiles.Profiles.Any(p => p.Id == profileId))
        {
            _profiles.Active = profileId;
            _profiles.Save();
            try
            {
                _record = UserLists.Load(RecordPath, (l, t) => Engine.Say(l, t)); _recordUnsafe = null;
            }
            catch (Exception ex)
            {
                Engine.Say("error", $"could not load that profile: {ex.Message}");
                _record = new CommandSet();
                // Here no File.Exists check is made: the path is marked whether or not a file is
                // there.
                _recordUnsafe = RecordPath;   // the same rule at every place a profile is switched
            }
            changed = true;
        }
        Settings.SetUp = true;
        Begun = true;
        Settings.Save();
        // Example: already set up with the same mic and profile, and the engine holds 120 phrases,
        // so no restart, only PushAll; with 0 phrases it starts anyway.
        if (changed || Engine.Snapshot().Phrases == 0)
            StartEngine();
        PushAll();
    }

    /// <summary>
    /// Returns null when the change was made, or a message for the user otherwise.
    /// </summary>
    public string? FromTrigger(string action, string? profileId)
    {
        if (!Settings.SetUp)
            return "Voice commands aren't set up yet";
        switch (action)
        {
            case "mute":
                Engine.SetArmed(false);
                return null;
            case "unmute":
                Engine.SetArmed(true);
                return null;
            case "profile":
                {
                    var p = _profiles.Profiles.FirstOrDefault(x => x.Id == profileId);
                    if (p is null)
                        return "that voice profile isn't there any more";
                    UseProfile(profileId!);
                    PushAll();
                    // Success is judged by whether the active id ended up as the requested one.
                    return _profiles.Active == profileId ? null
                        : $"the {p.Name} profile could not be loaded";
                }
            default:
                return "a voice commands change ZENSAVIO doesn't know";
        }
    }

    /// <summary>The profiles right now, by id and name.</summary>
    public IReadOnlyList<(string Id, string Name)> ProfileList() =>
        _profiles.Profiles.Select(p => (p.Id, p.Name)).ToList();

    /// <summary>
    /// The engine is asked to switch first; only when it declines does this module switch and load
    /// the file itself.
    /// </summary>
    private void UseProfile(string id)
    {
        if (Engine.UseProfile(id, true))
        {
            // The engine's list is adopted and the unsafe mark dropped, since the engine loaded
            // it.
            _record = Engine.Record;
            _recordUnsafe = null;
        }
        else
        {
            var p = _profiles.Profiles.FirstOrDefault(x => x.Id == id);
            // An unknown id returns before PushAll, so the page is not refreshed.
            if (p is null)
                return;
            // The active id is saved before the load, so the switch stands even when the list
            // fails to load.
            _profiles.Active = id;
            _profiles.Save();
            try
            {
                _record = UserLists.Load(RecordPath, (l, t) => Engine.Say(l, t));
                _recordUnsafe = null;
            }
            catch (Exception ex)
            {
                _record = new CommandSet();
                _recordUnsafe = RecordPath;
                var kept = "";
                try
                {
                    if (File.Exists(RecordPath))
                    {
                        // The copy overwrites any earlier .unreadable copy of the same list.
                        File.Copy(RecordPath, RecordPath + ".unreadable", true);
                        kept = " A copy is kept as " + Path.GetFileName(RecordPath) + ".unreadable.";
                    }
                }
                catch (Exception copyEx)
                {
                    // A failed copy is folded into the one error message below instead of being
                    // said on its own.
                    kept = $" It could not be copied aside either ({copyEx.GetType().Name}: {copyEx.Message}).";
                }
                Engine.Say("error", $"voice: the phrase list for {p.Name} would not load, so it shows empty and nothing will be saved over it: {Path.GetFileName(RecordPath)}: {ex.GetType().Name}: {ex.Message}.{kept}");
            }
        }
        PushAll();
    }

    private void SaveProfile(JsonElement p)
    {
        // Unlike Handle's helper, this one gives null for a missing or non-string property.
        string? Str(string n) => p.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        var id = Str("id") ?? "";
        var name = (Str("name") ?? "").Trim();
        if (name.Length == 0)
        {
            Engine.Say("warn", "a profile needs a name");
            return;
        }
        // Names are trimmed, blanks dropped and duplicates removed ignoring case: [" sim.exe",
        // "SIM.EXE", ""] gives ["sim.exe"].
        var processes = p.TryGetProperty("processes", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(x => (x.GetString() ?? "").Trim()).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        // A missing or unknown id makes a new profile; a known one is renamed and given the new
        // process list in place.
        var existing = _profiles.Profiles.FirstOrDefault(x => x.Id == id);
        if (existing is not null)
        {
            existing.Name = name;
            existing.Processes = processes;
            Engine.Say("info", "saved profile " + name);
        }
        else
        {
            id = _profiles.NewId(name);
            var profile = new Profile { Id = id, Name = name, Processes = processes, File = "commands-" + id + ".json" };
            _profiles.Profiles.Add(profile);
            // A re-added id is taken off the removed list so it counts as present again.
            _profiles.Removed.Remove(id);
            // The new profile's file gets one example entry bound to f24, filed under the new
            // profile's id.
            var starter = new CommandSet
            {
                Format = "voicelink-commands-1",
                KeyConvention = "sim-side",
                Commands = new List<Command>
                {
                    new Command
                    {
                        Id = "user.example",
                        Group = "Custom",
                        Sim = id,
                        Source = "user",
                        Phrases = new List<string> { "hello" },
                        Say = "hello",
                        Action = new ActionSpec { Type = "keys", Keys = "f24" },
                        Note = "An example so the list is not empty. Edit it or delete it.",
                    },
                },
            };
            try
            {
                starter.Save(_profiles.PathOf(profile));
            }
            catch (Exception ex)
            {
                // The profile is still added and saved below even when its file could not be
                // written.
                Engine.Say("error", "could not create that profile: " + ex.Message);
            }
            Engine.Say("info", "added profile " + name + " - its phrase list starts empty");
        }
        try
        {
            // At most one automatic backup per twenty minutes; a failure here does not stop the
            // save.
            Backups.TakeIfDue("auto", TimeSpan.FromMinutes(20), null);
        }
        catch (Exception ex)
        {
            Engine.Say("warn", "voice: the 20-minute backup could not be taken: " + ex.GetType().Name + ": " + ex.Message);
        }
        // Saving a profile does not switch to it; the active profile stays as it was.
        _profiles.Save();
        PushAll();
    }

    private void DeleteProfile(string id)
    {
        var p = _profiles.Profiles.FirstOrDefault(x => x.Id == id);
        if (p is null)
            return;
        // The last profile cannot be deleted.
        if (_profiles.Profiles.Count <= 1)
        {
            Engine.Say("warn", "there has to be one profile");
            return;
        }
        try
        {
            // Deleting is refused outright when the backup before it fails.
            Backups.Take("before-delete-" + p.Id, null, null);
        }
        catch (Exception ex)
        {
            Engine.Say("error", "not deleted - could not back it up first: " + ex.Message);
            return;
        }
        _profiles.Profiles.Remove(p);
        // A built-in profile is listed as removed, since it could otherwise come back.
        if (p.BuiltIn && !_profiles.Removed.Contains(p.Id))
            _profiles.Removed.Add(p.Id);
        if (_profiles.Active == id)
            _profiles.Active = _profiles.Profiles[0].Id;
        _profiles.Save();
        Engine.Say("warn", "removed profile " + p.Name + " - its phrase list is still in " + p.File);
        // UseProfile loads the new active list and refreshes the page.
        UseProfile(_profiles.Active);
    }

    private void ApplySettings(JsonElement s)
    {
        string? Str(string n) => s.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Only JSON true or false set a flag; any other value leaves the setting unchanged.
        bool? Flag(string n) => s.TryGetProperty(n, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

        // A copy made by a JSON round trip, so the live Settings stay as they were until the
        // engine has taken the new ones.
        var next = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(Settings))!;
        // Carried over explicitly onto the copy so the version check in ProtectUserFiles keeps its
        // value.
        next.LastVersion = Settings.LastVersion;
        if (Str("mic") is { } mic)
            next.Mic = mic;
        // Any mode other than "hold" or "toggle" becomes "hold".
        if (Str("mode") is { } mode)
            next.Mode = mode is "hold" or "toggle" ? mode : "hold";
        if (Str("model") is { } model)
            next.Model = model;
        if (Str("modifierSwap") is { } swap)
            next.ModifierSwap = swap;
        if (s.TryGetProperty("acceptAt", out var acceptAt) && acceptAt.ValueKind == JsonValueKind.Number)
        {
            next.AcceptAt = (float)acceptAt.GetDouble();
            // Keeps UnsureAt at least 0.05 below AcceptAt and ExactAt no higher. Example: AcceptAt
            // 0.6 with UnsureAt 0.7 and ExactAt 0.9 gives UnsureAt 0.55 and ExactAt 0.6.
            next.UnsureAt = Math.Min(next.UnsureAt, next.AcceptAt - 0.05f);
            next.ExactAt = Math.Min(next.ExactAt, next.AcceptAt);
        }
        if (s.TryGetProperty("tailMs", out var tail) && tail.ValueKind == JsonValueKind.Number)
            next.TailMs = tail.GetInt32();
        if (Flag("micOnlyWhileHeld") is { } micOnly)
            next.MicOnlyWhileHeld = micOnly;
        if (Flag("enforceForeground") is { } foreground)
            next.EnforceForeground = foreground;
        if (Flag("readBack") is { } readBack)
            next.ReadBack = readBack;
        if (Flag("overlay") is { } overlay)
            next.Overlay = overlay;
        if (Flag("overlayIdleDot") is { } idleDot)
            next.OverlayIdleDot = idleDot;

        // The engine applies the settings and reports whether it needs a restart; a restart
        // happens only once voice is set up.
        var restart = Engine.ApplySettings(next);
        Settings = next;
        Settings.Save();
        if (restart && Settings.SetUp)
            StartEngine();
        PushAll();
        StatusChanged?.Invoke();
    }

    private void RestoreBackup(string name)
    {
        try
        {
            // Profiles are reloaded from disk and the list goes through the full migrate-and-load
            // path, so a restored list that will not load gets marked unsafe the same way.
            var count = Backups.Restore(name, null);
            _profiles = ProfileSet.Load();
            MigrateAndLoadRecord();
            if (Settings.SetUp)
                StartEngine();
            Engine.Say("info", $"restored {count} files from backup {name} - what was there before is backed up as well");
        }
        catch (Exception ex)
        {
            Engine.Say("error", "could not restore that backup: " + ex.Message);
        }
        // The page is refreshed whether or not the restore worked.
        PushAll();
    }

    private void OpenFolder(string path)
    {
        try
        {
            // Shell execution opens the folder with the system's default handler.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Engine.Say("error", "could not open " + path + ": " + ex.Message);
        }
    }

    private void CaptureKey()
    {
        // Any other capture is stopped first, so only one listens at a time.
        CancelCaptures();
        Engine.Say("info", "press the key or combination you want for push-to-talk... (Esc to cancel)");
        var learn = new PttCapture();
        _capture = new KeyboardHook();
        _capture.OnKey = ev =>
        {
            // Each key is fed together with the modifiers held at that moment.
            var step = learn.Feed(ev, ModifierState.Held());
            if (step is PttCapture.Step.Waiting or PttCapture.Step.Pending)
            {
                var progress = learn.Progress;
                if (progress is not null)
                    Dispatcher.BeginInvoke(() => _post("pttCapturing", new { text = progress }));
                // While the capture is still waiting or pending it shows progress and returns
                // false to the hook for that key.
                return false;
            }
            // Read on the hook's callback; everything that follows is queued to the dispatcher,
            // where the hook is disposed.
            var key = learn.Result;
            Dispatcher.BeginInvoke(() =>
            {
                _capture?.Dispose();
                _capture = null;
                // A null result means the capture ended without a key, such as on Esc.
                if (key is null)
                {
                    Engine.Say("info", "push-to-talk left as it was");
                    PushAll();
                    return;
                }
                if (key.Mods.Count > 0)
                    key.Display = Engine.AsPressed(key.Spec);
                var warning = PttKey.SingleKeyWarning(key, "push-to-talk");
                if (warning is not null)
                {
                    // A key that warrants a warning is not used yet: the page is asked, and
                    // keepKey or dropKey settles it.
                    _pendingPtt = key;
                    _post("keyCheck", new { key = key.Named, warning });
                    PushAll();
                    return;
                }
                UsePtt(key);
            });
            // Once finished, the hook is told the capture's own swallow decision for the last key.
            return learn.Swallow;
        };
        try
        {
            _capture.Start();
        }
        catch (Exception ex)
        {
            Engine.Say("error", "could not listen for a key: " + ex.Message);
        }
    }

    private void UsePtt(PttKey key)
    {
        // Saved at once and the engine restarted when set up, so the new key takes effect
        // immediately.
        Settings.Ptt = key;
        Settings.Save();
        Engine.Say("info", "push-to-talk is now " + key.Display);
        if (Settings.SetUp)
            StartEngine();
        PushAll();
    }

    private void CaptureShortcut()
    {
        CancelCaptures();
        Engine.Say("info", "press the combination... (Esc to cancel)");
        _shortcut = new ShortcutCapture();
        // Progress and the result both come back through the dispatcher.
        _shortcut.Progress = p => Dispatcher.BeginInvoke(() => _post("capturing", new { text = p }));
        _shortcut.Captured = spec => Dispatcher.BeginInvoke(() =>
        {
            _shortcut = null;
            _post("capturedShortcut", new { spec });
            // A null spec means the capture was cancelled; the page gets capturedShortcut in both
            // cases.
            Engine.Say("info", spec is null ? "keystroke capture cancelled" : "captured " + spec);
        });
        try
        {
            _shortcut.Start();
        }
        catch (Exception ex)
        {
            Engine.Say("error", "could not listen for a keystroke: " + ex.Message);
        }
    }

    private void CaptureButton()
    {
        CancelCaptures();
        Action<JoyButtonEvent>? handler = null;
        // The handler refers to itself so it can unsubscribe on the first press.
        handler = ev =>
        {
            // Releases are ignored; only a press picks the button.
            if (!ev.Down)
                return;
            JoystickInput.Shared.Button -= handler;
            Dispatcher.BeginInvoke(() =>
            {
                // A capture cancelled or replaced between the press and this queued call does
                // nothing.
                if (_buttonCapture != handler)
                    return;
                _buttonCapture = null;
                // The device is stored by name, path and vendor and product ids together with the
                // button number.
                Settings.PttButton = new JoyButton
                {
                    Device = ev.Device.Name,
                    Path = ev.Device.Path,
                    Vid = ev.Device.Vid,
                    Pid = ev.Device.Pid,
                    Button = ev.Button,
                };
                Settings.Save();
                Engine.Say("info", "push-to-talk button is now " + Settings.PttButton.Display);
                if (Settings.SetUp)
                    StartEngine();
                PushAll();
            });
        };
        _buttonCapture = handler;
        try
        {
            JoystickInput.Shared.Button += handler;
            JoystickInput.Shared.Start();
            var connected = JoystickInput.Connected();
            // With no controller found the handler stays subscribed until the capture is cancelled
            // or a controller's button is pressed.
            if (connected.Count == 0)
            {
                Engine.Say("warn", "no joystick, HOTAS or gamepad is connected");
                _post("pttButtonCapturing", new { text = "no controller found" });
            }
            else
            {
                Engine.Say("info", "press the button you want for push-to-talk... (Esc to cancel) - found "
                    + string.Join(", ", connected.Select(d => $"{d.Name} ({d.Buttons} buttons)")));
            }
        }
        catch (Exception ex)
        {
            // Unsubscribes the handler, so a failed start leaves no capture running.
            CancelCaptures();
            Engine.Say("error", "could not read controllers: " + ex.Message);
            PushAll();
        }
    }

    private void ClearButton()
    {
        // Cancels any running capture even when there is no button to clear.
        CancelCaptures();
        if (Settings.PttButton is null)
            return;
        Settings.PttButton = null;
        Settings.Save();
        Engine.Say("info", "push-to-talk button cleared");
        if (Settings.SetUp)
            StartEngine();
        PushAll();
    }

    /// <summary>
    /// Does nothing for a capture that is not running; called before each new capture and on
    /// Dispose.
    /// </summary>
    public void CancelCaptures()
    {
        _capture?.Dispose();
        _capture = null;
        _shortcut?.Cancel();
        _shortcut = null;
        if (_buttonCapture is not null)
        {
            JoystickInput.Shared.Button -= _buttonCapture;
            _buttonCapture = null;
        }
    }

    private void CheckPhrase(string phrase, string id)
    {
        // The model path and the list are read here, before the task, so the check uses the list
        // as it was when asked.
        var model = ModelPath();
        var record = _record;
        Task.Run(() =>
        {
            try
            {
                // A tester is made and disposed for each check.
                using var tester = new PhraseTester(model);
                var r = tester.Check(record, phrase, id);
                Dispatcher.BeginInvoke(() =>
                {
                    _post("phraseCheck", new
                    {
                        phrase = r.Phrase,
                        verdict = r.Verdict.ToString().ToLowerInvariant(),
                        confidence = r.Confidence,
                        heardAs = r.HeardAs,
                        message = r.Message,
                    });
                    // The same verdict goes to the page and the log, at warn level when the phrase
                    // is not usable.
                    Engine.Say(r.Usable ? "info" : "warn", "\"" + phrase + "\": " + r.Message);
                });
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(() => Engine.Say("error", "phrase check failed: " + ex.Message));
            }
        });
    }

    /// <summary>Checks up to ten newly saved phrases and warns about any that may not be heard.</summary>
    private void CheckSaved(List<string> phrases, string id)
    {
        // Same snapshot as CheckPhrase; only the first ten phrases are checked.
        var model = ModelPath();
        var record = _record;
        Task.Run(() =>
        {
            try
            {
                using var tester = new PhraseTester(model);
                var bad = phrases.Take(10).Select(p => tester.Check(record, p, id)).Where(r => !r.Usable).ToList();
                // When every phrase is usable nothing is said at all.
                if (bad.Count == 0)
                    return;
                Dispatcher.BeginInvoke(() =>
                {
                    foreach (var r in bad)
                        Engine.Say("warn", "saved, but \"" + r.Phrase + "\" may not be heard: " + r.Message);
                    _post("notice", new
                    {
                        title = bad.Count == 1 ? "Saved, but it may not hear that" : "Saved, but it may not hear these",
                        text = string.Join(" ", bad.Select(r => "\"" + r.Phrase + "\": " + r.Message)),
                        level = "warn",
                    });
                });
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(() =>
                    Engine.Say("warn", "voice: the saved phrases could not be checked: " + ex.GetType().Name + ": " + ex.Message));
            }
        });
    }

    private void CheckAll()
    {
        if (_checkAll is not null)
            return;
        var model = ModelPath();
        var record = _record;
        // Only enabled commands and non-blank phrases are checked, as (id, phrase) pairs. Example:
        // enabled commands with 3 and 2 phrases and one disabled command give a total of 5.
        var todo = record.Commands.Where(c => c.Enabled)
            .SelectMany(c => c.Phrases.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => (c.Id, p)))
            .ToList();
        // Set before the task starts, so a second checkAll arriving meanwhile is ignored.
        var cts = _checkAll = new CancellationTokenSource();
        Engine.Say("info", $"checking all {todo.Count} phrases that are on");
        _post("checkAll", new { running = true, done = 0, total = todo.Count });
        Task.Run(() =>
        {
            var weak = new List<object>();
            var done = 0;
            try
            {
                using var tester = new PhraseTester(model);
                foreach (var (id, phrase) in todo)
                {
                    // Cancellation is checked before each phrase, not during one.
                    if (cts.IsCancellationRequested)
                        break;
                    var r = tester.Check(record, phrase, id);
                    done++;
                    if (!r.Usable)
                        weak.Add(new
                        {
                            id,
                            phrase = r.Phrase,
                            verdict = r.Verdict.ToString().ToLowerInvariant(),
                            confidence = r.Confidence,
                            heardAs = r.HeardAs,
                            message = r.Message,
                        });
                    var sofar = done;
                    // Progress goes out after every fifth phrase (5, 10, 15 ...); the final
                    // message below carries the exact count.
                    if (sofar % 5 == 0)
                        Dispatcher.BeginInvoke(() => _post("checkAll", new { running = true, done = sofar, total = todo.Count }));
                }
            }
            catch (Exception ex)
            {
                // After a failure the final message below is still sent with what was done so far.
                Dispatcher.BeginInvoke(() => Engine.Say("error", "checking all phrases failed: " + ex.Message));
            }
            // Read once, after the loop, so the final message and its wording agree.
            var stopped = cts.IsCancellationRequested;
            Dispatcher.BeginInvoke(() =>
            {
                // Cleared on the dispatcher, so a new run can start only after this one's result
                // is posted.
                _checkAll = null;
                Engine.Say(weak.Count == 0 ? "info" : "warn",
                    $"checked {done} of {todo.Count} phrases{(stopped ? " (stopped)" : "")}: {weak.Count} not heard clearly");
                _post("checkAll", new { running = false, done, total = todo.Count, stopped, weak });
            });
        });
    }

    private void SetVia(string id, string via)
    {
        var p = _profiles.Profiles.FirstOrDefault(x => x.Id == id);
        // Any value other than "keys" or "sim", or an unknown id, is ignored.
        if (p is null || via is not ("keys" or "sim"))
            return;
        if (via == "sim" && !p.IsMsfs)
        {
            Engine.Say("warn", p.Name + " is not a Flight Simulator profile, so it stays on keys");
            return;
        }
        // Choosing the current route again changes nothing and says nothing.
        if (p.Via == via)
            return;
        p.Via = via;
        _profiles.Save();
        // Switching the active, loaded profile to sim fills in sim commands and adds sim-only
        // phrases, which commits; any other change to the active profile just reloads the engine
        // with the current list.
        if (via == "sim" && p.Id == _profiles.Active && _recordUnsafe is null)
            GiveSimDefaults(p, true);
        else if (p.Id == _profiles.Active)
            Engine.ReloadRecord(_record, false);
        Engine.Say("info", p.Name + ": phrases go " + (via == "sim" ? "through SimConnect" : "as keys"));
        PushAll();
    }

    /// <summary>
    /// Gives the phrases without a sim command of their own the shipped one, by id or by phrase, and
    /// with <paramref name="addPhrases"/> also adds the shipped sim-only phrases that don't clash.
    /// </summary>
    private void GiveSimDefaults(Profile p, bool addPhrases = true)
    {
        var given = 0;
        var added = 0;
        foreach (var c in _record.Commands)
        {
            // Commands that already have a sim event, or whose sim command the user set, are never
            // changed.
            if (c.SimEvent is not null || c.SimMine)
                continue;
            // Matched by id first; failing that, by phrase, which also gives a value.
            if (SimCommands.Defaults.TryGetValue(c.Id, out var ev))
            {
                c.SimEvent = ev;
                given++;
            }
            else if (SimCommands.ForPhrases(c.Phrases) is { } found)
            {
                c.SimEvent = found.Item1;
                c.SimValue = found.Item2;
                given++;
            }
        }
        // In catch-up mode the list is saved only when something was filled in.
        if (!addPhrases)
        {
            if (given > 0)
            {
                Engine.Say("info", $"{p.Name}: {given} more phrases have their sim command");
                CommitRecord();
            }
            return;
        }
        // Each shipped sim-only entry is added unless its id is already in the list or its phrase
        // clashes with any existing phrase.
        foreach (var (sid, group, phrase, simEvent) in SimCommands.Added)
        {
            if (_record.Commands.Any(c => c.Id == sid))
                continue;
            if (SimCommands.Clashes(phrase, _record.Commands.SelectMany(c => c.Phrases)))
                continue;
            _record.Commands.Add(new Command
            {
                Id = sid,
                Group = group,
                Sim = p.Id,
                Source = "sim",
                Phrases = new List<string> { phrase },
                Say = phrase,
                SimEvent = simEvent,
            });
            added++;
        }
        if (given + added > 0)
            Engine.Say("info", $"{p.Name} now goes through SimConnect: {given} phrases have their sim command, {added} added");
        // Committed even when nothing was given or added.
        CommitRecord();
    }

    private void UpdateFromAircraft()
    {
        var list = ListAircraftControls;
        if (list is null)
        {
            _post("aircraftUpdated", new { ok = false, error = "ZENSAVIO has no sim link" });
            return;
        }
        // The answer may arrive later; it is queued to the dispatcher before the list is touched.
        list((title, names) => Dispatcher.BeginInvoke(() =>
        {
            // An empty title means no aircraft is loaded; null names mean the sim did not list its
            // controls.
            if (names is null || title.Length == 0)
            {
                _post("aircraftUpdated", new
                {
                    ok = false,
                    error = title.Length == 0
                        ? "Load into an aircraft in MSFS 2024 first"
                        : "The sim didn't list this aircraft's controls (MSFS 2024 only)",
                });
                return;
            }
            // ownLeft counts the commands whose sim command the user set and which matching leaves
            // alone.
            var changes = AircraftMatch.Match(_record.Commands, names, out var ownLeft);
            var key = AircraftMatch.KeyOf(names);
            foreach (var ch in changes)
            {
                var cmd = _record.Commands.FirstOrDefault(c => c.Id == ch.Id);
                if (cmd is null)
                    continue;
                // A new dictionary is built so the command's existing one is not changed in place.
                var byAircraft = cmd.Aircraft is null
                    ? new Dictionary<string, AircraftControl>()
                    : new Dictionary<string, AircraftControl>(cmd.Aircraft);
                // An entry stored under the aircraft title is dropped; the new one is keyed by the
                // control list, with the title kept for display.
                byAircraft.Remove(title);
                byAircraft[key] = new AircraftControl { Input = ch.Input, Value = ch.Value, Title = title };
                cmd.Aircraft = byAircraft;
            }
            // Only saved when at least one phrase matched.
            if (changes.Count > 0)
                CommitRecord();
            Engine.Say("info", $"Update from this aircraft ({title}): {changes.Count} phrases matched out of {names.Count} controls it lists"
                + (ownLeft > 0 ? $", {ownLeft} you set yourself left alone" : ""));
            _post("aircraftUpdated", new
            {
                ok = true,
                title,
                controls = names.Count,
                ownLeft,
                changes = changes.Select(h => new { id = h.Id, phrase = h.Phrase, input = h.Input, value = h.Value }).ToArray(),
            });
            PushAll();
        }));
    }

    private void SetEnabled(string id, bool on)
    {
        var c = _record.Commands.FirstOrDefault(x => x.Id == id);
        // An unknown id is ignored.
        if (c is null)
            return;
        c.Enabled = on;
        CommitRecord();
    }

    private void SetGroupEnabled(string group, bool on)
    {
        var count = 0;
        foreach (var c in _record.Commands.Where(x => x.Group == group))
        {
            c.Enabled = on;
            count++;
        }
        Engine.Say("info", $"{(on ? "enabled" : "disabled")} {count} entries in {group}");
        // Committed even when no entry is in that group.
        CommitRecord();
    }

    private void SaveCommand(JsonElement e)
    {
        string? Str(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        var id = Str("id") ?? "";
        // Blank phrases are dropped, but the rest are kept as sent, untrimmed.
        var phrases = e.TryGetProperty("phrases", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Trim().Length > 0).ToList()
            : new List<string>();
        var old = _record.Commands.FirstOrDefault(c => c.Id == id);
        var isNew = old is null;
        // A missing or unknown id makes a new entry, its id made from the first phrase or "entry".
        if (isNew)
            id = _record.NewId(phrases.FirstOrDefault() ?? "entry");

        var group = Str("group");
        // Enabled unless the page sends a JSON false.
        var enabled = !(e.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False);
        var note = Str("note");
        var say = Str("say");
        // Fields the page does not send (action, sim event and value, aircraft controls, routine
        // flag) are carried over from the old entry.
        var cmd = new Command
        {
            Id = id,
            Group = string.IsNullOrWhiteSpace(group) ? old?.Group ?? "Custom" : group.Trim(),
            Sim = old?.Sim ?? _profiles.Active,
            Source = old?.Source ?? "user",
            Enabled = enabled,
            Phrases = phrases,
            Note = string.IsNullOrWhiteSpace(note) ? old?.Note : note.Trim(),
            Say = string.IsNullOrWhiteSpace(say) ? phrases.FirstOrDefault() : say.Trim(),
            Action = old?.Action ?? new ActionSpec(),
            SimEvent = old?.SimEvent,
            SimValue = old?.SimValue,
            SimMine = old?.SimMine ?? false,
            Aircraft = old?.Aircraft,
            Routine = old?.Routine ?? false,
        };

        var simEvent = Str("simEvent");
        if (simEvent is not null)
        {
            // Upper-cased, with only letters, digits and underscores kept, then cut to 64
            // characters: " axis_flaps-set " becomes "AXIS_FLAPSSET".
            simEvent = new string(simEvent.Trim().ToUpperInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
            if (simEvent.Length > 64)
                simEvent = simEvent[..64];
            // An empty result clears the sim command.
            var wanted = simEvent.Length > 0 ? simEvent : null;
            if (wanted != cmd.SimEvent)
            {
                // a sim command the user set is theirs: no value, no per-aircraft controls
                cmd.SimEvent = wanted;
                cmd.SimValue = null;
                cmd.SimMine = true;
                cmd.Aircraft = null;
            }
        }

        // A steps array replaces the action: fewer than two steps make a plain keys action, two or
        // more a sequence.
        if (e.TryGetProperty("steps", out var stepsEl) && stepsEl.ValueKind == JsonValueKind.Array)
        {
            var steps = stepsEl.EnumerateArray()
                .Select(x => x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "").Trim().ToLowerInvariant() : "")
                .ToList();
            // Checked before anything is stored, so an over-long sequence leaves the list
            // untouched.
            if (steps.Count > MaxSequenceSteps)
            {
                _post("saved", new { ok = false, id, error = $"a sequence has {MaxSequenceSteps} steps at most" });
                return;
            }
            // An empty array gives a keys action with no keys; a sequence keeps the old gap only
            // when the old entry was already a sequence, else 150 ms.
            cmd.Action = steps.Count < 2
                ? new ActionSpec { Type = "keys", Keys = steps.FirstOrDefault() ?? "", GapMs = 15, HoldMs = 40 }
                : new ActionSpec
                {
                    Type = "sequence",
                    GapMs = old?.Action.Steps is { Count: > 0 } ? old.Action.GapMs : 150,
                    Steps = steps.Select(k => new ActionSpec { Type = "keys", Keys = k }).ToList(),
                };
        }
        else if (cmd.Action.Steps is null or { Count: 0 })
        {
            cmd.Action = new ActionSpec
            {
                Type = "keys",
                Keys = (Str("keys") ?? "").Trim().ToLowerInvariant(),
                GapMs = old?.Action.GapMs ?? 15,
                HoldMs = old?.Action.HoldMs ?? 40,
            };
        }

        // The old phrases are trimmed here so the comparison below can find the new ones.
        var before = old?.Phrases.Select(p => p.Trim()).ToList() ?? new List<string>();
        if (!_record.Upsert(cmd, out var why))
        {
            _post("saved", new { ok = false, id, error = why });
            Engine.Say("warn", "not saved - " + why);
            return;
        }
        // When writing fails the list in memory already holds the change, but the page is told it
        // was not saved.
        if (!CommitRecord())
        {
            _post("saved", new { ok = false, id, error = "could not write the record" });
            return;
        }
        _post("saved", new { ok = true, id, error = default(string) });
        // Phrases not among the old ones, ignoring case. Example: old ["gear up"], new ["gear up",
        // "Wheels Up"] gives ["Wheels Up"], which is then checked in the background.
        var fresh = cmd.Phrases.Where(p => !before.Any(q => string.Equals(q, p, StringComparison.OrdinalIgnoreCase))).ToList();
        if (fresh.Count > 0)
            CheckSaved(fresh, id);
        Engine.Say("info", $"{(isNew ? "added" : "saved")} {id}: "
            + $"\"{string.Join("\", \"", cmd.Phrases)}\" -> {string.Join(" then ", cmd.AllKeys)}");
    }

    /// <summary>
    /// Adds a phrase that only starts routines and sends nothing to the sim, or finds the one there is.
    /// Returns its id, or an empty id and why not.
    /// </summary>
    public (string Id, string? Error) AddRoutinePhrase(string text)
    {
        // Stored lower-case and trimmed; the match below also ignores case.
        text = (text ?? "").Trim().ToLowerInvariant();
        if (text.Length == 0)
            return ("", "say what the phrase is");
        var existing = _record.Commands.FirstOrDefault(c =>
            c.Phrases.Any(p => string.Equals(p, text, StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
        {
            // A phrase already used by a non-routine entry is refused rather than shared.
            if (!existing.Routine)
                return ("", "\"" + text + "\" is already a phrase in Voice commands that does something else. Pick it from the list instead");
            return (existing.Id, null);
        }
        var cmd = new Command
        {
            Id = _record.NewId(text),
            Group = "Routines",
            Sim = _profiles.Active,
            Source = "user",
            Enabled = true,
            Phrases = new List<string> { text },
            Say = text,
            Action = new ActionSpec(),
            Routine = true,
            Note = "Starts routines only: it sends nothing to the sim.",
        };
        if (!_record.Upsert(cmd, out var why))
            return ("", why ?? "it couldn't be saved");
        if (!CommitRecord())
        {
            // Taken out of the list in memory again so it matches what is on disk.
            _record.Remove(cmd.Id);
            return ("", "the phrase list couldn't be written");
        }
        Engine.Say("info", $"added {cmd.Id}: \"{text}\" for routines only");
        return (cmd.Id, null);
    }

    private void ReviewAdd(string text, string id)
    {
        // Lower-cased and trimmed the same way as routine phrases.
        text = (text ?? "").Trim().ToLowerInvariant();
        var target = _record.Commands.FirstOrDefault(c => c.Id == id);
        if (target is null || text.Length == 0)
        {
            Engine.Say("warn", "nothing to add that to");
            return;
        }
        // A copy of the target with the phrase appended, duplicates removed ignoring case, so
        // Upsert sees a whole entry.
        var cmd = new Command
        {
            Id = target.Id,
            Group = target.Group,
            Sim = target.Sim,
            Source = target.Source,
            Enabled = target.Enabled,
            Phrases = target.Phrases.Concat(new[] { text }).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Action = target.Action,
            Note = target.Note,
            Say = target.Say,
            SimEvent = target.SimEvent,
            SimValue = target.SimValue,
            SimMine = target.SimMine,
            Aircraft = target.Aircraft,
            Routine = target.Routine,
        };
        if (!_record.Upsert(cmd, out var why))
        {
            Engine.Say("warn", "could not add \"" + text + "\" - " + why);
            return;
        }
        // The review entry is settled only after Upsert accepted the phrase.
        Engine.Review.Resolve(text, _profiles.Active);
        Engine.Review.SaveIfDirty();
        Engine.Say("info", "\"" + text + "\" now fires " + target.Id);
        CommitRecord();
    }

    private void DeleteCommand(string id)
    {
        // An unknown id is ignored, with no message.
        if (!_record.Remove(id))
            return;
        Engine.Say("info", "deleted " + id);
        CommitRecord();
    }

    private void ResetRecord()
    {
        var cur = _profiles.Current;
        if (cur is null)
            return;
        // Only built-in profiles have a shipped list to go back to.
        if (!cur.BuiltIn)
        {
            Engine.Say("warn", cur.Name + " is your own profile - there is no shipped list for it");
            return;
        }
        try
        {
            if (!File.Exists(SeedPath))
            {
                Engine.Say("error", "the shipped list is missing");
                return;
            }
            // The seed is loaded before the backup and the delete, so an unreadable seed stops the
            // reset before anything is removed.
            var seed = CommandSet.Load(SeedPath);
            Backups.Take("before-reset-" + cur.Id, null, null);
            // The file is deleted so the split writes this profile's list again from the seed.
            File.Delete(RecordPath);
            SeedSplitter.Split(seed, _profiles);
            _record = UserLists.Load(RecordPath, (l, t) => Engine.Say(l, t));
            _recordUnsafe = null;
            Engine.Say("warn", $"{cur.Name} reset to the shipped {_record.Commands.Count} entries - the list it replaced is in Settings, VoiceLink, Backups");
            // A profile that goes through SimConnect gets its sim commands back at once, which
            // also commits.
            if (cur.ViaSim)
                GiveSimDefaults(cur, true);
            // The engine gets the reset list even when GiveSimDefaults did not commit.
            Engine.ReloadRecord(_record, false);
            PushAll();
        }
        catch (Exception ex)
        {
            Engine.Say("error", "could not reset the list: " + ex.Message);
        }
    }

    /// <summary>Saves the phrase list and hands it to the engine; never over a list that would not load.</summary>
    private bool CommitRecord()
    {
        // The mark blocks saves only while it names the current record path; a good load clears
        // it.
        if (_recordUnsafe == RecordPath)
        {
            Engine.Say("error", "voice: not saving the phrase list: " + Path.GetFileName(RecordPath)
                + " would not load and saving now would put an empty list over it. Restore it from Voice commands' ... menu, Restore a backup, or fix the file, then switch profile and back.");
            _post("notice", new
            {
                title = "Phrase list not saved",
                text = "This list would not load, so ZENSAVIO will not save over it. Restore it from Voice commands' ... menu, Restore a backup.",
                level = "bad",
            });
            return false;
        }
        try
        {
            // A failed automatic backup is reported but does not stop the save.
            Backups.TakeIfDue("auto", TimeSpan.FromMinutes(20), null);
        }
        catch (Exception ex)
        {
            Engine.Say("warn", "voice: the 20-minute backup could not be taken: " + ex.GetType().Name + ": " + ex.Message);
        }
        try
        {
            _record.Save(RecordPath);
        }
        catch (Exception ex)
        {
            Engine.Say("error", "could not save the phrase list: " + ex.Message);
            // On a failed write the engine is not reloaded and the page not refreshed.
            return false;
        }
        Engine.ReloadRecord(_record, false);
        PushAll();
        return true;
    }

    private void OnEngineHeard(Heard h)
    {
        _lastHeard = h.Text;
        // The post below goes out on the thread that raised the event; only the pill update is
        // queued on the dispatcher.
        var mic = Engine.Snapshot().Mic;
        _post("heard", new
        {
            raw = h.Text,
            confidence = h.Confidence,
            commandId = h.CommandId,
            outcome = h.Outcome,
            loose = h.Loose,
            silent = h.Silent,
            peak = h.Peak,
            mic,
        });
        Dispatcher.BeginInvoke(() =>
        {
            if (h.Outcome == "accepted")
            {
                // An accepted phrase flashes here only in practice mode; otherwise the executed
                // event shows it.
                if (Engine.Practice)
                    RaiseFlash(PillState.Practice, h.Text, null);
            }
            else
            {
                // A rejected hold with no sound gets text about the mic's level; other rejections
                // flash with no text.
                RaiseFlash(PillState.Rejected, h.Silent ? HoldAudio.RejectedWords(h.Peak, h.Text, ShortMic(mic)) : null, null);
            }
        });
    }

    /// <summary>
    /// Names over 24 characters become their first 23 followed by an ellipsis, 24 in all.
    /// </summary>
    private static string ShortMic(string mic) => mic.Length > 24 ? mic.Substring(0, 23) + "…" : mic;

    private void OnEngineExecuted(string id, string keys, bool ok)
    {
        // A failed send shows the engine's last NotSent reason, or "not sent" when none came.
        var why = ok ? "" : _notSentWhy ?? "not sent";
        _notSentWhy = null;
        _post("executed", new { id, keys, ok, why });
        // The heard text is read before queuing, so the flash shows what was heard at execution
        // time.
        var text = _lastHeard;
        Dispatcher.BeginInvoke(() =>
            RaiseFlash(ok ? PillState.Sent : PillState.Muted, ok ? text : why, ok ? keys : null));
    }

    private void OnTestProgress(string id, string state, int seconds)
    {
        _post("testing", new { id, state, seconds });
        // Every stage goes to the page; only the "sent" stage flashes the pill.
        if (state != "sent")
            return;
        Dispatcher.BeginInvoke(() =>
        {
            // The pill shows the entry's first phrase, or its id when it has none or is gone.
            var said = _record.Commands.FirstOrDefault(c => c.Id == id)?.Phrases.FirstOrDefault() ?? id;
            RaiseFlash(PillState.Sent, "test: " + said, null);
        });
    }

    private void RaiseFlash(PillState s, string? text, string? keys)
    {
        try
        {
            Flash?.Invoke(s, text, keys);
        }
        catch (Exception ex)
        {
            // A failing pill handler is only traced, so voice handling goes on.
            Trace.TraceWarning($"voice: the pill could not be updated: {s}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void PushStatus()
    {
        _post("status", Engine.Snapshot());
        try
        {
            StatusChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("voice: the pill's status could not be updated: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// While the setup meter is open its level is reported; otherwise the engine's.
    /// </summary>
    public void PushLevel() => _post("level", new { level = _setup?.Level ?? Engine.Level });

    /// <summary>Listens to a microphone for its level only while setup asks for it, for five seconds after each ask.</summary>
    private void SetupListen(string mic)
    {
        // The deadline moves first, so a repeated ask for the same mic keeps the meter open
        // without reopening it.
        _setupUntil = DateTime.UtcNow.AddSeconds(5);
        if (_setup is not null && string.Equals(mic, _setupMic, StringComparison.Ordinal))
            return;
        // A meter for another mic is closed quietly before the new one opens.
        StopSetupListen(true);
        _setupMic = mic;
        var index = mic.Length > 0 ? Engine.MicIndex(mic) : -1;
        // An unknown or empty mic name falls back to device 0 when any device exists; with no
        // devices nothing is opened.
        if (index < 0 && MicCapture.Devices().Any())
            index = 0;
        if (index < 0)
            return;
        try
        {
            _setup = new MicLevel(index);
            Engine.Say("info", "setup: listening to " + _setup.DeviceName + " for its level only");
        }
        catch (Exception ex)
        {
            Engine.Say("warn", $"setup: {mic} could not be listened to: {ex.GetType().Name}: {ex.Message}");
            return;
        }
        if (_setupTimer is null)
        {
            _setupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Ticks once a second. Example: asks at 0 s and 3 s set the deadline to 8 s, so the
            // meter closes on the first tick after that.
            _setupTimer.Tick += (_, _) =>
            {
                if (DateTime.UtcNow > _setupUntil)
                    StopSetupListen();
            };
        }
        _setupTimer.Start();
    }

    private void StopSetupListen(bool quiet = false)
    {
        // The timer stops even when no meter is open.
        _setupTimer?.Stop();
        var setup = _setup;
        if (setup is null)
            return;
        _setup = null;
        setup.Dispose();
        // quiet skips the message, as when switching mics or disposing.
        if (!quiet)
            Engine.Say("info", "setup: stopped listening for the level");
    }

    public void PushAll()
    {
        // One message per area: settings, profiles, mics, commands, review, backups, then status.
        _post("settings", new
        {
            mic = Settings.Mic,
            model = Settings.Model,
            mode = Settings.Mode,
            ptt = new { vk = Settings.Ptt.Vk, display = Settings.Ptt.Display },
            pttButton = Settings.PttButton is null ? null : new { display = Settings.PttButton.Display },
            acceptAt = Settings.AcceptAt,
            tailMs = Settings.TailMs,
            micOnlyWhileHeld = Settings.MicOnlyWhileHeld,
            modifierSwap = Settings.ModifierSwap,
            remapNote = Engine.RemapNote,
            enforceForeground = Settings.EnforceForeground,
            readBack = Settings.ReadBack,
            overlay = Settings.Overlay,
            overlayIdleDot = Settings.OverlayIdleDot,
            setUp = Settings.SetUp,
            begun = Begun,
            practice = Engine.Practice,
            donateUrl = Settings.DonateUrl,
            version = Engine.Version,
        });
        _post("profiles", new
        {
            active = _profiles.Active,
            autoSwitch = _profiles.AutoSwitch,
            profiles = _profiles.Profiles.Select(p => new
            {
                id = p.Id,
                name = p.Name,
                processes = p.Processes,
                builtIn = p.BuiltIn,
                phrases = CountPhrases(p),
                via = p.ViaSim ? "sim" : "keys",
                isMsfs = p.IsMsfs,
            }).ToArray(),
        });
        _post("mics", MicCapture.Devices().Select(d => new { index = d.Item1, name = d.Item2 }).ToArray());
        _post("commands", _record.Commands.Select(c => new
        {
            id = c.Id,
            group = c.Group,
            sim = c.Sim,
            source = c.Source,
            enabled = c.Enabled,
            phrases = c.Phrases,
            keys = string.Join(" then ", c.AllKeys),
            sequence = c.Action.Steps is { Count: > 0 },
            note = c.Note,
            say = c.Say,
            simEvent = c.SimEvent ?? "",
            simMine = c.SimMine,
            aircraft = c.Aircraft?.Select(kv => kv.Value.Title ?? kv.Key).Distinct().ToArray() ?? Array.Empty<string>(),
        }).ToArray());
        _post("review", Engine.Review.Outstanding(_profiles.Active).Select(r => new
        {
            text = r.Text,
            count = r.Count,
            lastSeen = r.LastSeen.ToString("HH:mm dd MMM"),
        }).ToArray());
        // Only the first 15 entries that Backups.List returns are sent.
        _post("backups", Backups.List(null).Take(15).Select(b => new
        {
            name = b.Name,
            when = b.When.ToString("ddd d MMM, HH:mm"),
            reason = Backups.Describe(b.Reason),
        }).ToArray());
        PushStatus();
    }

    private int CountPhrases(Profile p)
    {
        // The active profile is counted from memory, so unsaved changes show at once.
        if (p.Id == _profiles.Active)
            return _record.PhraseCount;
        try
        {
            var path = _profiles.PathOf(p);
            // Other profiles are parsed from disk; a missing file counts as 0.
            return File.Exists(path) ? CommandSet.ParseUsable(File.ReadAllText(path), out _).PhraseCount : 0;
        }
        catch (Exception ex)
        {
            // A list that cannot be read is traced and counted as 0 instead of failing the push.
            Trace.TraceWarning($"voice: a profile's phrase list could not be counted: {p.Name}: {ex.GetType().Name}: {ex.Message}");
            return 0;
        }
    }

    public void Dispose()
    {
        // Captures and the setup meter are stopped before the engine is disposed.
        CancelCaptures();
        StopSetupListen(true);
        Engine.Dispose();
    }

    /// <summary>ZENSAVIO's own files, backed up along with the voice files on an upgrade.</summary>
    public static readonly string[] HostFiles =
    {
        "zensavio.json", "widgets.json", "hangar.json", "launcher.json", "dispatch.json", "triggers.json", "challenges.json",
    };
}
