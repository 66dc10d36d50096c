using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZensaVio.Debrief;
using ZensaVio.Sim;
using VoiceLink.Config;

namespace ZensaVio.App.Modules
{
    /// <summary>The Flight Report — put everything about your flights in one place.</summary>
    public sealed class DebriefModule
    {
        readonly Action<string, object>? _post;
        readonly Action<string, string> _log;
        readonly Func<string> _pilotName;
        readonly Window _owner;
        readonly Func<string, Task<string>> _printPdf;
        readonly Func<double, double, double, Task<byte[]>> _snapPage;
        readonly Func<FlightLog, object>? _extras;
        readonly Func<string, IReadOnlyCollection<string>, object>? _fleetInfo;
        /// <summary>Which runway a flight did land on (debrief scoring) — computed once, when the
        /// recording becomes the flight, by whoever knows the airport files. Null when it couldn't
        /// be worked out; the flight keeps none.</summary>
        readonly Func<FlightLog, string?>? _landedRunway;
        /// <summary>The picture kept for a Fleet aircraft, by its key. Empty = no picture.</summary>
        public Func<string, string>? FleetPicture { get; set; }
        /// <summary>The pilot's own names for their Fleet aircraft.
        /// Missing = no names kept yet.</summary>
        public Func<IReadOnlyDictionary<string, string>?>? FleetNames { get; set; }
        /// <summary>Hands a Fleet nickname to the whole app, so the Aircraft page
        /// and the flight badges show the same name. Empty string = back to the sim's name.</summary>
        public Action<string, string>? RenameFleet { get; set; }
        /// <summary>The Fleet types the pilot has merged together ("A20N" added into "A339").
        /// Missing = nothing has been merged.</summary>
        public Func<IReadOnlyDictionary<string, string>?>? FleetMerges { get; set; }
        /// <summary>Records a merge: the first type is now shown and counted as the second.
        /// An empty value un-merges it.</summary>
        public Action<string, string>? MergeFleet { get; set; }

        /// <summary>Where a type's chain of merges lands — "A380" → "A388" → "A339" becomes "A339".
        /// Stops a step early rather than run forever if someone sent the app in a circle.</summary>
        public static string ResolveMerge(string typeKey, IReadOnlyDictionary<string, string>? merges)
        {
            // With no merges recorded, the key comes back as given.
            if (merges is null) return typeKey;
            // At most five steps are followed. For "A380" → "A388" → "A339", two steps give
            // "A339". A circle such as "A" → "B" → "A" ends on whichever key the fifth step
            // reaches instead of looping. An empty target or a self-target ends the chain, so an
            // empty value works as an un-merge.
            for (var i = 0; i < 5 && merges.TryGetValue(typeKey, out var target) && target.Length > 0 && target != typeKey; i++)
                typeKey = target;
            return typeKey;
        }

        /// <summary>The key a logged flight counts under: its type (or title when the type's
        /// blank), merges followed, and — when tracking one tail number — that too.</summary>
        public static string FleetKey(FlightSummary r, bool tail, IReadOnlyDictionary<string, string>? merges = null)
        {
            // Type keys are upper-cased. A flight with no type falls back to its lower-cased title
            // behind "t:", so a title can never collide with a type code.
            var type = ResolveMerge(r.AircraftType.Length > 0 ? r.AircraftType.ToUpperInvariant() : "t:" + r.AircraftTitle.ToLowerInvariant(), merges);
            // The tail form is "TYPE|REG", for example "A20N|X-ABC". This is why "fleetMerge"
            // refuses keys that contain '|'.
            return tail ? type + "|" + r.Reg.Trim().ToUpperInvariant() : type;
        }

        /// <summary>
        /// Builds the pilot's own name and picture for each Fleet key the logbook uses, in both the
        /// type form and the tail form. Keys that have neither are left out, so the page only gets
        /// entries with something to show.
        /// </summary>
        Dictionary<string, object> FleetOwn(IReadOnlyList<FlightSummary> rows)
        {
            var names = FleetNames?.Invoke() ?? new Dictionary<string, string>();
            var merges = FleetMerges?.Invoke();
            var own = new Dictionary<string, object>(StringComparer.Ordinal);
            // Sample flights, and flights with neither a type nor a title, never produce a key.
            foreach (var key in rows.Where(r => !r.Sample && (r.AircraftType.Length > 0 || r.AircraftTitle.Length > 0))
                                    .SelectMany(r => new[] { FleetKey(r, false, merges), FleetKey(r, true, merges) }).Distinct(StringComparer.Ordinal))
            {
                var imageUrl = "";
                // A failing picture lookup is logged and costs only that key's picture; the other
                // keys still get theirs.
                try { imageUrl = FleetPicture?.Invoke(key) ?? ""; } catch (Exception ex) { _log("warn", $"debrief: Fleet's picture for {key} could not be looked up: {ex.GetType().Name}: {ex.Message}"); }
                var nick = names.TryGetValue(key, out var n) ? n : "";
                if (imageUrl.Length > 0 || nick.Length > 0) own[key] = new { nick, imageUrl };
            }
            return own;
        }

        /// <summary>The countries list, read on first use — it is a file, and not something to
        /// read while the first flight is still being written down.</summary>
        Countries? _countries;
        /// <summary>
        /// Loaded on first use and kept. Every later call, from any thread, uses the same list.
        /// </summary>
        Countries Countries => _countries ??= Countries.Load(Path.Combine(AppContext.BaseDirectory, "resources", "countries.txt"));
        /// <summary>The country an airport is in.</summary>
        public string CountryOf(string icao) => Countries.Of(icao);
        /// <summary>Every flight country and its name, for the page that edits them.</summary>
        public Dictionary<string, string> CountryNames() =>
            Countries.Codes.ToDictionary(c => c, c => Countries.Name(c));

        public Logbook Book { get; }
        public FlightRecorder Recorder { get; }
        /// <summary>
        /// Set to 1 whenever the page's list must be rebuilt. Push swaps it back to 0 atomically,
        /// so a change that lands during a push is picked up by the next one rather than lost.
        /// </summary>
        int _dirty = 1; // push on first poll
        string _statusKey = "";
        IReadOnlyList<Badge> _badges = Array.Empty<Badge>();
        readonly object _padGate = new object();
        /// <summary>Flight and scratch-pad saves run one at a time, in the order they happen — a
        /// save can be slow (it writes the track and checks the airports), and it must not hold
        /// up the simulator's thread the event fires on, and two saves must not write the
        /// logbook's record at once.</summary>
        readonly object _writeGate = new object();
        /// <summary>
        /// The tail of the write queue. Every Write chains onto it, so each piece of work starts
        /// only after the one before it has finished.
        /// </summary>
        Task _writes = Task.CompletedTask;
        /// <summary>A notice from the recorder may come before the page has asked for it, so the
        /// latest is remembered here too.</summary>
        readonly object _noticeGate = new object();
        /// <summary>Guards the kept medals and their file.</summary>
        readonly object _medalGate = new object();
        /// <summary>A medal the pilot has won, kept locally.</summary>
        public sealed class WonMedal
        {
            public string Id { get; set; } = "";
            public string Code { get; set; } = "";
            public string Icao { get; set; } = "";
            public DateTime Day { get; set; }
            public bool SoFar { get; set; }
        }
        readonly string _medalsPath;
        List<WonMedal>? _medals;
        // A flight removed from the logbook can be put straight back within a minute;
        // a second removal simply overtakes it.
        const double UndoS = 60;
        readonly object _undoGate = new object();
        /// <summary>
        /// Keyed by flight id and compared without regard to case. A second removal of the same id
        /// replaces the held copy and restarts its minute.
        /// </summary>
        readonly Dictionary<string, (FlightLog Log, DateTime At)> _undo = new(StringComparer.OrdinalIgnoreCase);

        public DebriefModule(string settingsDir, Action<string, object>? post, Action<string, string> log,
                              Func<RecorderGroup?> group, Func<double, double, PlanSnapshot?> planFrom,
                              Func<double, double, PlanSnapshot?> planTo,
                              Func<double, double, double, Place?> nearest,
                              Func<string> pilotName, Window owner,
                              Func<string, Task<string>> printPdf,
                              Func<double, double, double, Task<byte[]>> snapPage,
                              IAirportFacts? facts = null,
                              Func<FlightLog, object>? extras = null,
                              Func<FlightLog, string?>? landedRunway = null,
                              Func<string, IReadOnlyCollection<string>, object>? fleetInfo = null)
        {
            _extras = extras;
            _fleetInfo = fleetInfo;
            _landedRunway = landedRunway;
            _facts = facts ?? new NoAirportFacts();
            _snapPage = snapPage;
            _owner = owner;
            _printPdf = printPdf;
            _post = post;
            _log = log;
            _pilotName = pilotName;
            Book = new Logbook(Path.Combine(settingsDir, "flights"));
            _medalsPath = Path.Combine(settingsDir, "flights", "winglink-medals.json");
            _padPath = Path.Combine(settingsDir, "scratchpad.txt");
            Recorder = new FlightRecorder(group, planFrom, nearest, log, planTo);
            Passport = new VisitNotes(Recorder);
            Places = new PageList(FleetChanged);
            Info = new InstrumentFeed(Recorder);
            // Fires on the recorder's thread. All the work is queued so the simulator is never
            // kept waiting on the disk.
            Recorder.Saved += flight =>
            {
                Write(() =>
                {
                    try
                    {
                        // The runway is worked out where the airport's files are — read once,
                        // off this thread, and given to the flight before it is written.
                        var landing = flight.Landing;
                        // The runway is only set when the helper names one; null or empty leaves
                        // the landing as it was.
                        if (landing is not null)
                        {
                            var rw = _landedRunway?.Invoke(flight);
                            if (rw is not null && rw.Length > 0) landing.Runway = rw;
                        }
                    }
                    catch (Exception e)
                    {
                        _log("warn", "the runway the flight landed on could not be worked out: " + e.Message);
                    }

                    // The scratch pad: whatever the pilot was jotting down is filed with the flight,
                    // and only cleared once that is truly done. Losing the pilot's own words would be
                    // worse than losing the pad box. Read under the pad's own lock so nothing typed in
                    // this moment is lost between reading it and saving it.
                    var pad = "";
                    // The pad is attached before the save, so a flight that is saved always
                    // carries the words read here.
                    try { lock (_padGate) pad = ReadPad(); flight.Pad = pad; }
                    catch (Exception e) { _log("warn", "scratch pad: it could not be attached to the flight: " + e.GetType().Name + ": " + e.Message); }

                    // The save is tried up to three times with a growing pause: a failed first
                    // attempt is often a file that lets go a moment later.
                    Exception? failure = null;
                    // Three tries, pausing 300 ms and then 600 ms, so a locked file gets about a
                    // second to be released before the flight is kept aside.
                    for (var attempt = 1; attempt <= 3; attempt++)
                    {
                        try { Book.Save(flight); failure = null; break; }
                        catch (Exception e)
                        {
                            failure = e;
                            if (attempt < 3) Thread.Sleep(300 * attempt);
                        }
                    }
                    // The pad is cleared only after a successful save. On failure the words stay
                    // both in the pad file and in the flight kept aside.
                    if (failure is null)
                    {
                        // The recording is no longer the only copy of this flight.
                        _keepPartial = false;
                        try
                        {
                            Changed();
                            if (pad.Length > 0) ClearPad(pad);
                        }
                        catch (Exception e)
                        {
                            _log("warn", "the flight was saved but the page could not be told: " + e.GetType().Name + ": " + e.Message);
                        }
                    }
                    else
                    {
                        _log("error", "the flight could not be saved: " + failure.GetType().Name + ": " + failure.Message);
                        try
                        {
                            // SaveUnsaved keeps the flight out of the logbook. Start brings it
                            // back through ImportUnsaved.
                            Book.SaveUnsaved(flight);
                            _log("warn", "the flight is kept aside and goes into the logbook at the next start");
                            _post?.Invoke("notice", new { text = "Your flight could not be saved to the logbook (is the disk full?). It's kept safe and will be added the next time ZENSAVIO starts." });
                        }
                        catch (Exception e)
                        {
                            // Nowhere to put it now: leave the recording on the disk so the next
                            // start has it.
                            _keepPartial = true;
                            _log("error", "the flight could not be kept aside either, so its recording is left on disk to be taken back at the next start: " + e.GetType().Name + ": " + e.Message);
                            _post?.Invoke("notice", new { text = "Your flight could not be saved to the logbook (is the disk full?). Its recording is kept and will be tried again the next time ZENSAVIO starts." });
                        }
                    }
                });
            };
            Recorder.Notice += text =>
            {
                lock (_noticeGate) _lastNotice = (DateTime.UtcNow, text);
                _post?.Invoke("notice", new { text });
            };
            // The argument true marks the leg as fresh, just as it happened.
            Recorder.LeftOutChanged += () => PostLeftOut(true);
            // Progress goes through the same queue as the final save. A partial write therefore
            // can never land after the save of the same flight and bring it back.
            Recorder.Progress += snap => Write(() =>
            {
                try
                {
                    // A null snapshot means the recording ended. The partial file is removed
                    // unless it is the only copy of a flight whose save failed.
                    if (snap is null) { if (_keepPartial) _log("warn", "the flight's recording is kept: its save failed, so it is the only copy"); else Book.ClearPartial(); }
                    else
                    {
                        // A new recording has started, so the old partial file is overwritten. A
                        // flight waiting to be recovered is lost at this point.
                        if (_keepPartial) _log("warn", "a new flight is recording while an unsaved one waits; the unsaved recording is replaced");
                        _keepPartial = false;
                        Book.SavePartial(snap);
                    }
                }
                catch (Exception e) { _log("warn", "the flight in progress could not be kept against a crash: " + e.Message); }
            });
        }

        readonly string _padPath;
        /// <summary>The scratch pad, on the pilot's disk — words for the trip disappearing
        /// because something else crashed would be a small, quite personal loss, and nothing
        /// else keeps them.</summary>
        string PadPath => _padPath;
        string ReadPad()
        {
            try { return File.Exists(PadPath) ? File.ReadAllText(PadPath) : ""; }
            catch (Exception e) { _log("warn", "scratch pad: could not be read: " + e.GetType().Name + ": " + e.Message); return ""; }
        }
        /// <summary>A limit above anything a pilot would type into it — and below what would
        /// turn one fat-fingered keystroke into a write the size of a novel on every pause.</summary>
        public const int MaxPad = 20_000;

        void SetPad(string text)
        {
            // Anything beyond MaxPad characters is cut off before it reaches the disk.
            if (text.Length > MaxPad) text = text[..MaxPad];
            lock (_padGate)
            {
                // An empty pad removes the file instead of writing an empty one; ReadPad treats a
                // missing file as "".
                try { if (text.Length == 0) { if (File.Exists(PadPath)) File.Delete(PadPath); } else SafeFile.Write(PadPath, text); }
                catch (Exception e) { _log("warn", "scratch pad: could not be kept: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        void ClearPad(string saved)
        {
            // The pad is left empty only when what is in it is what was just filed with the
            // flight — a pilot who typed more while the flight was being finished keeps
            // their words.
            lock (_padGate) { if (ReadPad() != saved) return; }
            SetPad("");
            // clear = true tells the page to empty its box. "padGet" sends false, because that
            // only shows what is there.
            _post?.Invoke("pad", new { text = "", clear = true });
        }

        /// <summary>Queues the work after everything queued before it, off the thread that
        /// asked for it.</summary>
        void Write(Action work)
        {
            // ContinueWith runs whether the previous work succeeded or failed, so one failed save
            // never stops the ones queued after it. The lock keeps two callers from chaining onto
            // the same tail.
            lock (_writeGate)
                _writes = _writes.ContinueWith(_ => work(), TaskScheduler.Default);
        }

        /// <summary>Puts flights kept aside after a failed save into the logbook, takes back a
        /// recording left from a crash, then loads the logbook.</summary>
        public void Start()
        {
            // Kept off the calling thread. Flights kept aside go into the logbook first, then a
            // crash recording is handed back, and only then is the logbook loaded, so the first
            // load already includes the recovered flights.
            _ = Task.Run(() =>
            {
                try
                {
                    var back = Book.ImportUnsaved(_log);
                    if (back > 0) _log("info", $"{back} flight{(back == 1 ? "" : "s")} kept aside after a failed save {(back == 1 ? "is" : "are")} in the logbook now");
                    var partial = Book.LoadPartial(_log);
                    if (partial is not null) Recorder.Restore(partial, DateTime.UtcNow);
                }
                catch (Exception e) { ZensaVio.App.Diagnostics.CrashLog.Record("debrief.restore", e); }
                try
                {
                    var n = Book.Load(_log);
                    _log("info", $"{n} flight{(n == 1 ? "" : "s")} in the logbook");
                }
                catch (Exception e) { ZensaVio.App.Diagnostics.CrashLog.Record("debrief.load", e); }
                // Marks the list dirty even when loading failed, so the page still gets a list,
                // empty or not.
                Changed();
            });
        }

        public void Stop()
        {
            // Called before the queue is read, so any work it queues is part of what is waited on.
            Recorder.KeepNow(DateTime.UtcNow);
            Task writes;
            lock (_writeGate) writes = _writes;
            // Waits at most three seconds. A save still running after that is abandoned with the
            // program.
            try { writes.Wait(TimeSpan.FromSeconds(3)); } catch { /* the program is closing */ }
        }

        /// <summary>The Flight Report page is ready: a recent notice and a leg that was left out
        /// are shown again.</summary>
        public void PageReady()
        {
            Changed();
            // Cleared so the next Push sends the recorder's state to the new page even if nothing
            // has changed.
            _statusKey = "";
            (DateTime At, string Text)? notice;
            // The notice is taken and cleared under the lock, so it is shown once. Only notices
            // less than ten minutes old are repeated.
            lock (_noticeGate) { notice = _lastNotice; _lastNotice = null; }
            if (notice is { } n && (DateTime.UtcNow - n.At).TotalMinutes < 10)
                _post?.Invoke("notice", new { text = n.Text });

            if (Recorder.LeftOut() is { } leftOut)
                PostLeftOut((DateTime.UtcNow - leftOut.At).TotalMinutes < 10);
        }

        void PostLeftOut(bool fresh)
        {
            // When nothing is left out, an all-empty message tells the page to hide the prompt.
            if (Recorder.LeftOut() is { } l)
                _post?.Invoke("leftOut", new { icao = l.From, to = l.To, since = l.At.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), fresh });
            else
                _post?.Invoke("leftOut", new { icao = "", to = "", since = "", fresh = false });
        }

        public void Tick() => Recorder.Tick(DateTime.UtcNow);

        /// <summary>Keeps a medal if it is new, and updates it when the reason for it changes
        /// (flying on while it is earned).</summary>
        public void NoteMedal(string code, string icao, string id, bool soFar)
        {
            // A medal without a code or an id, or with an id this build does not know, is ignored.
            if (code.Length == 0 || id.Length == 0 || !Medals.ById.ContainsKey(id)) return;
            lock (_medalGate)
            {
                var won = MedalsLoaded();
                var day = DateTime.UtcNow.Date;
                // There is one entry per code, airport and UTC day. Winning again on the same day
                // updates that entry instead of adding a second one.
                var m = won.FirstOrDefault(x => x.Code == code && x.Icao == icao && x.Day == day);
                // If nothing changed, neither the file nor the page is touched.
                if (m is not null && m.Id == id && m.SoFar == soFar) return;
                if (m is null) { m = new WonMedal { Code = code, Icao = icao, Day = day }; won.Add(m); }
                m.Id = id; m.SoFar = soFar;
                try { SafeFile.Write(_medalsPath, JsonSerializer.Serialize(won)); }
                catch (Exception e) { _log("warn", "debrief: the WingLink medals could not be kept: " + e.GetType().Name + ": " + e.Message); }
            }
            // Set outside the medal lock, so the next push carries the medals list.
            Interlocked.Exchange(ref _dirty, 1);
        }

        List<WonMedal> MedalsLoaded()
        {
            // Read from the file once and then kept in memory. Callers hold _medalGate.
            if (_medals is not null) return _medals;
            try
            {
                _medals = File.Exists(_medalsPath)
                    ? JsonSerializer.Deserialize<List<WonMedal>>(File.ReadAllText(_medalsPath)) ?? new List<WonMedal>()
                    : new List<WonMedal>();
            }
            catch (Exception e)
            {
                // An unreadable file is replaced by an empty list, and the next medal overwrites
                // it.
                _log("warn", "debrief: winglink-medals.json could not be read, so it starts again: " + e.GetType().Name + ": " + e.Message);
                _medals = new List<WonMedal>();
            }
            // Only the medals this build knows — a retired one must not haunt the page.
            _medals.RemoveAll(m => !Medals.ById.ContainsKey(m.Id));
            return _medals;
        }

        /// <summary>The medals kept so far, grouped by medal: how many times won, the latest
        /// where and when, and whether only the flight-to-date reason is held.</summary>
        object[] MedalsForPage()
        {
            // Indexing Medals.ById cannot fail here, because MedalsLoaded has already removed
            // every id it does not know.
            lock (_medalGate) return MedalsLoaded()
                .GroupBy(m => m.Id)
                .Select(g =>
                {
                    var meta = Medals.ById[g.Key];
                    // The latest day decides which code, airport and "so far" flag are shown. When
                    // days tie, the first entry in the kept order wins.
                    var last = g.OrderByDescending(x => x.Day).First();
                    return (object)new { id = meta.Id, name = meta.Name, detail = meta.Detail, group = meta.Group, count = g.Count(), code = last.Code, icao = last.Icao, day = last.Day.ToString("yyyy-MM-dd"), soFar = last.SoFar };
                })
                .ToArray();
        }

        /// <summary>Pushes the page only what changed: the logbook list when it was marked
        /// changed, and the recorder's state when the parts the page shows differ.</summary>
        public void Push(bool pageOpen)
        {
            // With the page closed, nothing is sent and _dirty stays set, so the list goes out
            // when the page opens.
            if (!pageOpen) return;
            if (Interlocked.Exchange(ref _dirty, 0) == 1)
            {
                // Read before the rows are taken. A load that finishes during this push counts as
                // loaded only from the next push onward.
                var wasLoaded = Book.Loaded;
                var rows = Book.Rows();
                // Kept so the badges before and after this push can be compared.
                var previous = _badges;
                _badges = Badges.Compute(rows, Countries, _facts, DateTime.UtcNow);
                // Which aircraft the pilot flies, with what the Hangar knows about each.
                var fleet = rows.Where(r => !r.Sample && r.AircraftType.Length is >= 2 and <= 4)
                    .GroupBy(r => r.AircraftType.ToUpperInvariant())
                    .ToDictionary(g => g.Key, g =>
                    {
                        // Only types of two to four characters make it into this list, grouped by
                        // their upper-cased code. Samples are left out.
                        object? info = null;
                        // Every name this type was logged under, so the Hangar's add-ons can match
                        // a product the pilot marked only by the aircraft's own title.
                        var titles = g.Select(r => r.AircraftTitle).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        // A failing Hangar lookup leaves info null for that type only.
                        try { info = _fleetInfo?.Invoke(g.Key, titles); } catch (Exception ex) { _log("warn", $"debrief: the Hangar's add-on for {g.Key} could not be looked up: {ex.GetType().Name}: {ex.Message}"); }
                        return new { kind = AircraftKinds.FromModel(g.Key), info };
                    });
                _post?.Invoke("list", new
                {
                    loaded = Book.Loaded,
                    flights = rows,
                    stats = Book.Stats(DateTime.UtcNow),
                    passport = ZensaVio.Debrief.Passport.Compute(rows, Countries, _passportDepartures),
                    countries = Countries.Codes.ToDictionary(c => c, c => Countries.Name(c)),
                    badges = _badges,
                    fleet,
                    fleetOwn = FleetOwn(rows),
                    fleetMerges = FleetMerges?.Invoke() ?? new Dictionary<string, string>(),
                    medals = MedalsForPage()
                });
                // A badge that just turned up — gained, or climbed a tier — is worth the log
                // and a word to the page; a book that's still on its first load isn't, so a
                // badge it already holds isn't logged as earned afterwards.
                if (_badgesFromBook)
                {
                    // Skipped until a push has already run with a loaded book. Badges that come
                    // with the loaded logbook are never announced as earned.
                    var won = Badges.NewlyEarned(previous, _badges);
                    if (won is { Count: > 0 })
                    {
                        foreach (var b in won) _log("info", "badge earned: " + b.Name + (b.Tier.Length > 0 ? " (" + b.Tier + ")" : ""));
                        _post?.Invoke("badgesWon", new { badges = won });
                    }
                }
                // Becomes true only after a push that began with the logbook loaded, and never
                // turns false again.
                _badgesFromBook |= wasLoaded;
            }

            // Keyed on the parts the page shows — the flight-to-date time counts in minutes only.
            var r = Recorder.Status();
            // The page is sent a new state only when one of these fields changes.
            var key = $"{r.Connected}|{r.Stage}|{r.Kind}|{r.From}|{r.Held}|{r.To}|{(r.AirS / 60)}|{r.AircraftType}|{r.Fpm}";
            if (key != _statusKey) { _statusKey = key; _post?.Invoke("state", r); }
        }

        /// <summary>One message from the page.</summary>
        public void Handle(string name, JsonElement msg)
        {
            switch (name)
            {
                case "open": Open(Str(msg, "id")); break;
                case "pad": SetPad(Str(msg, "text")); break;
                case "padGet": string padNow; lock (_padGate) padNow = ReadPad(); _post?.Invoke("pad", new { text = padNow, clear = false }); break;
                case "keepLeftOut":
                    if (!Recorder.KeepLeftOut()) PostLeftOut(false);
                    break;
                case "dropLeftOut": Recorder.DropLeftOut(); break;
                case "scoreReport":
                {
                    // Missing fields arrive as "". With no report target set, the request is
                    // dropped without a reply.
                    var id = Str(msg, "id"); var icao = Str(msg, "icao"); var runway = Str(msg, "runway"); var check = Str(msg, "check");
                    var ex = ScoreExceptions;
                    if (ex is null) break;
                    // The report is awaited off this thread. The reply carries the same fields
                    // back so the page can match it.
                    _ = Task.Run(async () =>
                    {
                        var ok = await ex.ReportAsync(icao, runway, check);
                        _post?.Invoke("scoreReported", new { id, icao, runway, check, ok });
                    });
                    break;
                }
                case "delete":
                {
                    // The recorder forgets the id first.
                    Recorder.Forget(Str(msg, "id"));
                    FlightLog? held = null;
                    // The flight is read before it is deleted. After Delete there is nothing left
                    // to hold for Undo.
                    try { held = Book.Open(Str(msg, "id")); }
                    catch (Exception e) { _log("warn", "debrief: a flight being removed could not be read first, so it can't be undone: " + e.GetType().Name + ": " + e.Message); }
                    if (Book.Delete(Str(msg, "id"), out var err))
                    {
                        _log("info", "a flight was deleted from the logbook");
                        // Held — under the same lock the Undo is read under — so a
                        // re-deletion can't race the put-back of the one before it.
                        if (held is not null)
                            lock (_undoGate)
                            {
                                // Expired entries are pruned on each delete, so the map holds only
                                // flights deleted in the last minute.
                                _undo[held.Id] = (held, DateTime.UtcNow);
                                foreach (var stale in _undo.Where(u => (DateTime.UtcNow - u.Value.At).TotalSeconds > UndoS).Select(u => u.Key).ToList())
                                    _undo.Remove(stale);
                            }
                        Changed();
                    }
                    // A failure is reported to the page even when Delete returned true. Otherwise
                    // the page is told the flight is gone.
                    if (err is not null)
                    {
                        _log("warn", "a flight could not be deleted: " + err);
                        _post?.Invoke("deleteFailed", new { id = Str(msg, "id"), detail = err });
                    }
                    else _post?.Invoke("deleted", new { id = Str(msg, "id") });
                }   break;
                case "undoDelete":
                {
                    var back = 0;
                    // At most 50 ids are taken. Each one is removed from the map even when it is
                    // found too late, so it can be put back only once.
                    foreach (var id in Strs(msg, "ids"))
                    {
                        FlightLog? held = null;
                        lock (_undoGate)
                            if (_undo.Remove(id, out var u) && (DateTime.UtcNow - u.At).TotalSeconds <= UndoS)
                                held = u.Log;
                        if (held is null) continue;
                        // A flight that fails to save again is logged and skipped; the rest are
                        // still put back.
                        try { Book.Save(held); back++; }
                        catch (Exception e) { _log("error", "debrief: a removed flight could not be put back: " + e.GetType().Name + ": " + e.Message); }
                    }
                    if (back > 0) { _log("info", $"debrief: {back} removed flight{(back == 1 ? "" : "s")} put back (Undo)"); Changed(); }
                }   break;
                case "showExported":
                    // Only the folder of the last successful export is opened, and only if it
                    // still exists.
                    if (_lastExport is { } shown)
                    {
                        var folder = Path.GetDirectoryName(shown);
                        if (folder is { Length: > 0 } && Directory.Exists(folder))
                            OpenFolder?.Invoke(folder);
                    }
                    break;
                case "addSamples":
                    _ = Task.Run(() =>
                    {
                        try { var n = Book.AddSamples(DateTime.UtcNow, _pilotName()); _log("info", $"{n} sample flights added to the logbook"); }
                        catch (Exception e) { ZensaVio.App.Diagnostics.CrashLog.Record("debrief.addSamples", e); }
                        Changed();
                    });
                    break;
                case "fleetName":
                {
                    var key = Str(msg, "key"); var nick = Str(msg, "name").Trim();
                    // Keys must be 1 to 200 characters. Names are cut to 40, and an empty name
                    // hands the aircraft back to the sim's name.
                    if (key.Length is 0 or > 200) break;
                    if (nick.Length > 40) nick = nick[..40];
                    RenameFleet?.Invoke(key, nick);
                    _log("info", nick.Length > 0 ? "debrief: a Fleet aircraft renamed in the app" : "debrief: a Fleet aircraft has its own name again");
                    Changed();
                }   break;
                case "fleetMerge":
                {
                    var from = Str(msg, "from"); var into = Str(msg, "to");
                    // '|' is refused because it separates type and tail in FleetKey. An empty "to"
                    // un-merges.
                    if (from.Length is 0 or > 200 || into.Length > 200 || from.Contains('|') || into.Contains('|')) break;
                    // Never a circle, and never into itself.
                    var existing = FleetMerges?.Invoke();
                    // If "to" already resolves to "from" through the recorded chain, merging would
                    // close a circle, so the merge is refused.
                    if (into.Length > 0 && (into == from || ResolveMerge(into, existing) == from)) break;
                    MergeFleet?.Invoke(from, into);
                    _log("info", into.Length > 0 ? "debrief: a Fleet aircraft merged into another" : "debrief: a merged Fleet aircraft is separate again");
                    Changed();
                }   break;
                case "exportPdf": _ = ExportPdf(Str(msg, "name")); break;
                // The page's width divided by its device pixel ratio (a ratio of at most 1 counts
                // as 1) gives the width in layout units.
                case "sharePng": _ = SharePng(Str(msg, "name"), Num(msg, "w"), Num(msg, "h"), Num(msg, "width") / Math.Max(1, Num(msg, "dpr")), Bool(msg, "copy")); break;
                case "exportTrack": ExportTrack(Str(msg, "id"), Str(msg, "format"), Str(msg, "name")); break;
                case "exportTripCsv": ExportTripCsv(Str(msg, "trip"), Str(msg, "name")); break;
                case "exportCsv":
                    ExportCsv(Bool(msg, "flights"), Bool(msg, "landings"), Bool(msg, "samples"), Str(msg, "range"));
                    break;
                case "removeSamples":
                    _ = Task.Run(() =>
                    {
                        try { var n = Book.RemoveSamples(); _log("info", $"{n} sample flights removed from the logbook"); }
                        catch (Exception e) { ZensaVio.App.Diagnostics.CrashLog.Record("debrief.removeSamples", e); }
                        Changed();
                    });
                    break;
            }
        }

        /// <summary>
        /// Reading, scoring, phases and extras all run on a background thread. A flight that cannot
        /// be read is still answered, with log null.
        /// </summary>
        void Open(string id) => _ = Task.Run(() =>
        {
            FlightLog? log = null;
            try { log = Book.Open(id); }
            catch (Exception e) { _log("warn", "flight " + id + " could not be read: " + e.Message); }
            // The records set is worked out here, on the background thread, with everything
            // after it — not on the window thread, which is repainting the page.
            IReadOnlyList<string>? recs = null;
            FlightPhases? phases = null;
            object? extras = null;
            if (log is not null)
            {
                // Records and phases share one try, so a failure leaves both null. The extras are
                // tried on their own.
                try { recs = FlightRecords.For(log, Book.Rows()); phases = FlightPhases.From(log); }
                catch (Exception e) { _log("warn", "the records for flight " + id + " could not be worked out: " + e.Message); }
                try { extras = _extras?.Invoke(log); }
                catch (Exception e) { _log("warn", "the extras for flight " + id + " could not be worked out: " + e.Message); }
            }
            _post?.Invoke("flight", new { id, log, records = recs, phases, extras });
        });

        /// <summary>Chooses a file and gives back its path, or null when the pilot cancels.
        /// The dialog is owned by the window.</summary>
        string? SaveAs(string name, string ext, string filter, string title)
        {
            var dlg = new SaveFileDialog
            {
                FileName = FileName(name) + ext, DefaultExt = ext, Filter = filter, Title = title,
                AddExtension = true
            };
            // The dialog is modal to the owner window, so it has to be called on that window's
            // thread.
            return dlg.ShowDialog(_owner) == true ? dlg.FileName : null;
        }

        /// <summary>A flight name turned into a safe file name: no // : * ? " < > | or control
        /// characters, no leading or trailing dots or spaces, and a sane length.</summary>
        public static string FileName(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            // Invalid characters become spaces, then the edges are trimmed of spaces and dots.
            // Null is treated as "".
            var s = new string((name ?? "").Select(c => bad.Contains(c) ? ' ' : c).ToArray()).Trim().Trim('.');
            // Cut to 80 characters and trimmed again. If nothing is left, "ZENSAVIO" is used.
            if (s.Length > 80) s = s[..80].Trim();
            return s.Length == 0 ? "ZENSAVIO" : s;
        }

        /// <summary>Opens the folder of an exported file — the app sets it,
        /// so this module doesn't start a process for it.</summary>
        public Action<string>? OpenFolder { get; set; }

        void Done(string what, string? path, string? problem, object? extra = null)
        {
            // A null path means the pilot cancelled, and the page is told so.
            if (path is null) { _post?.Invoke("exported", new { kind = what, done = false, cancelled = true }); return; }
            // Remembered only when the file was written, so "showExported" never opens the folder
            // of a failed export.
            if (problem is null) _lastExport = path;
            if (problem is null) _log("info", "exported " + what + ": " + Path.GetFileName(path));
            else _log("error", $"the {what} export could not be written to {Path.GetFileName(path)}: {problem}");
            _post?.Invoke("exported", new { kind = what, done = problem is null, file = Path.GetFileName(path), problem, extra });
        }

        async Task ExportPdf(string name)
        {
            _post?.Invoke("asking", new { });
            var path = SaveAs(name, ".pdf", "PDF (*.pdf)|*.pdf", "Save the flight sheet");
            if (path is null) { Done("pdf", null, null); return; }
            _post?.Invoke("saving", new { });
            string? problem;
            try { problem = await _printPdf(path); }
            catch (Exception e) { problem = e.Message; }
            Done("pdf", path, problem);
        }

        async Task SharePng(string name, double w, double h, double width, bool copy = false)
        {
            byte[] png;
            try
            {
                // Sizes of 10 or less, or 4000 or more, count as no size. "captured" is still sent
                // on this path.
                if (w <= 10 || h <= 10 || w >= 4000 || h >= 4000) throw new ArgumentException("the page gave no size");
                // The scale is the wanted width over the page width, kept between 0.1 and 4. For
                // example, a width of 1600 over w = 800 gives a scale of 2.
                png = await _snapPage(w, h, Math.Clamp(width / w, 0.1, 4.0));
            }
            catch (Exception e) { _post?.Invoke("captured", new { }); _log("error", "the share card could not be captured: " + e.Message); _post?.Invoke("exported", new { kind = "png", done = false, problem = e.Message }); return; }
            _post?.Invoke("captured", new { });

            if (copy)
            {
                // Straight onto the clipboard, for showing a passenger on the spot —
                // no file, no dialog. The clipboard has to be opened by the thread
                // that owns the window, so it runs there.
                var problem = CopyPicture(png);
                if (problem is null) _log("info", "the picture was copied to the clipboard");
                else _log("warn", "debrief: the picture could not be copied to the clipboard: " + problem);
                // cancelled = true here means no file was saved, even when the copy succeeded.
                _post?.Invoke("exported", new { kind = "png", done = problem is null, cancelled = true, problem });
                return;
            }

            var path = SaveAs(name, ".png", "PNG picture (*.png)|*.png", "Save the picture");
            if (path is null) { Done("png", null, null); return; }
            string? err = null;
            try { File.WriteAllBytes(path, png); }
            catch (Exception e) { err = e.Message; }
            Done("png", path, err);
        }

        /// <summary>The share picture on the clipboard — as a bitmap, and as PNG bytes so it
        /// pastes with its transparency where that format is known. The clipboard sometimes
        /// won't open — another program has it — so it's asked a few times, paced.</summary>
        string? CopyPicture(byte[] png)
        {
            // Runs on the window's thread and blocks the caller until the copy is done.
            return _owner.Dispatcher.Invoke(() =>
            {
                string? last = null;
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        // Decoded fully while the stream is open, then frozen.
                        var img = new BitmapImage();
                        using (var ms = new MemoryStream(png))
                        {
                            img.BeginInit();
                            // OnLoad decodes the image before the stream is disposed. Freeze lets
                            // the image be used after that.
                            img.CacheOption = BitmapCacheOption.OnLoad;
                            img.StreamSource = ms;
                            img.EndInit();
                        }
                        img.Freeze();
                        var data = new DataObject();
                        data.SetImage(img);                          // the bitmap, for apps that don't know PNG
                        data.SetData("PNG", new MemoryStream(png));  // native PNG, with the alpha
                        Clipboard.SetDataObject(data, true);        // "flush" — it stays after the app goes away
                        return null;
                    }
                    catch (System.Runtime.InteropServices.COMException e) { last = e.Message; Thread.Sleep(80); }
                    catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
                }
                return last ?? "the clipboard was busy";
            });
        }

        void ExportTrack(string id, string format, string name)
        {
            // Any format other than "kml" is written as GPX.
            var kml = format == "kml";
            var what = kml ? "kml" : "gpx";
            FlightLog? log = null;
            try { log = Book.Open(id); }
            catch (Exception e) { _log("warn", "flight " + id + " could not be read for its track: " + e.Message); }
            // A track needs at least two points.
            if (log is null || log.Track.Count < 2)
            {
                _post?.Invoke("exported", new { kind = what, done = false, problem = log is null ? "the flight could not be read" : "the flight has no track to save" });
                return;
            }
            var path = SaveAs(name, kml ? ".kml" : ".gpx",
                kml ? "Google Earth (*.kml)|*.kml" : "GPX track (*.gpx)|*.gpx", "Save the track");
            if (path is null) { Done(what, null, null); return; }
            string? err = null;
            // Written as UTF-8 with no byte order mark.
            try { File.WriteAllText(path, kml ? TrackFiles.Kml(log, _pilotName()) : TrackFiles.Gpx(log, _pilotName()), new System.Text.UTF8Encoding(false)); }
            catch (Exception e) { err = e.Message; }
            Done(what, path, err);
        }

        void ExportCsv(bool flights, bool landings, bool samples, string range)
        {
            // If neither file is asked for, nothing happens and no reply is sent.
            if (!flights && !landings) return;
            // The range is filtered with summaries — the flight records — before any
            // flight file is opened, so a logbook thousands long costs nothing extra.
            var rows = LogbookCsv.Pick(Book.Rows(), samples, range, DateTime.UtcNow);
            // The file name uses the local date, in the yyyy-MM-dd form whatever the culture.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var path = SaveAs(
                (flights ? "ZENSAVIO logbook " : "ZENSAVIO group landings ") + stamp, ".csv",
                "CSV (*.csv)|*.csv", flights ? "Save your logbook" : "Save the group landings");
            if (path is null) { Done("csv", null, null); return; }
            // Opening the logs off the window thread — the save dialog returned on it, and a
            // logbook thousands long shouldn't make the window wait to find out the outcome.
            _ = Task.Run(() =>
            {
                string? err = null;
                string? alsoLandings = null;
                int total = 0;
                try
                {
                    // A summary whose log won't open (a deleted or damaged file) is counted
                    // and left out, rather than silently looking like the flight never happened.
                    var skipped = 0;
                    var logs = rows.Select(r =>
                    {
                        // A failed open becomes null and is filtered out below. The count uses
                        // Interlocked, so it would stay correct if the query ran in parallel.
                        try { return Book.Open(r.Id); }
                        catch (Exception e) { System.Threading.Interlocked.Increment(ref skipped); _log("warn", $"debrief: a flight was left out of the CSV because it would not open: {r.Id}: {e.GetType().Name}: {e.Message}"); return null; }
                    }).Where(f => f is not null).Select(f => f!).ToList();
                    if (skipped > 0) _log("warn", $"debrief: the CSV has {logs.Count} flights; {skipped} would not open and are left out");
                    total = logs.Count;
                    if (flights) File.WriteAllBytes(path, LogbookCsv.Bytes(LogbookCsv.Flights(logs)));
                    if (landings)
                    {
                        // When both files are asked for, the landings file goes beside the chosen
                        // one under a name not yet taken. Otherwise it takes the chosen path.
                        var lpath = flights ? Beside(path, " - group landings") : path;
                        File.WriteAllBytes(lpath, LogbookCsv.Bytes(LogbookCsv.GroupLandings(logs)));
                        if (flights) alsoLandings = Path.GetFileName(lpath);
                    }
                }
                catch (Exception e) { err = e.Message; }
                // count is the number of flights that opened, not the number picked.
                Done("csv", path, err, new { count = total, alsoLandings });
            });
        }

        // The flights of one group trip, as a CSV.
        void ExportTripCsv(string trip, string name)
        {
            // Flights with no trip are never matched, even when the trip asked for is "".
            var rows = Book.Rows().Where(r => r.Trip.Length > 0 && r.Trip == trip).ToList();
            // When the trip has no flights, the page is answered as if the pilot had cancelled.
            if (rows.Count == 0) { Done("tripcsv", null, null); return; }
            var path = SaveAs(name.Length > 0 ? name : "ZENSAVIO group flight",
                ".csv", "CSV (*.csv)|*.csv", "Save the group flight");
            if (path is null) { Done("tripcsv", null, null); return; }
            string? err = null;
            try { File.WriteAllBytes(path, LogbookCsv.Bytes(LogbookCsv.Trip(rows))); }
            catch (Exception e) { err = e.Message; }
            Done("tripcsv", path, err, new { count = rows.Count });
        }

        /// <summary>The same file name with " - suffix" before the extension, numbered when
        /// that name is already taken.</summary>
        public static string Beside(string path, string suffix)
        {
            var dir = Path.GetDirectoryName(path) ?? "";
            var stem = Path.GetFileNameWithoutExtension(path);
            var beside = Path.Combine(dir, stem + suffix + ".csv");
            var n = 2;
            // Numbering starts at 2. For example, "log - group landings.csv" is taken, so the next
            // is "log - group landings (2).csv", then "(3)".
            while (File.Exists(beside)) { beside = Path.Combine(dir, $"{stem}{suffix} ({n}).csv"); n++; }
            return beside;
        }

        /// <summary>One line about the logbook and the recorder for the status bar.</summary>
        public string Summary()
        {
            var r = Recorder.Status();
            var n = Book.Rows().Count;
            return $"{n} flight{(n == 1 ? "" : "s")} in the logbook; recorder {r.Stage}" +
                   (r.Kind.Length > 0 ? " (" + r.Kind + ")" : "");
        }

        void Changed() => Interlocked.Exchange(ref _dirty, 1);

        /// <summary>Where the pilot's report of a doubtful landing score goes; nothing is
        /// reported without it.</summary>
        public ScoreExceptions? ScoreExceptions { get; set; }

        /// <summary>Frees a flight's scores so the next listing fetch re-scores it — a mapping the
        /// site corrected arrived, and a flight already kept would otherwise keep its old read.</summary>
        public void Rescore(string icao)
        {
            _ = Task.Run(() =>
            {
                // The page is marked changed only when at least one flight was freed.
                try { if (Book.Rescore(icao) > 0) Changed(); }
                catch (Exception e) { _log("warn", $"debrief: flights at {icao} could not be scored again: {e.GetType().Name}: {e.Message}"); }
            });
        }

        /// <summary>A rename, a merge or a changed picture — the pages that earn the Fleet their
        /// badges need a nudge to look again, since nothing in the logbook itself moved.</summary>
        public void FleetChanged() => Changed();

        /// <summary>The points of interest the Hangar marks visited, noted in the flight being recorded.</summary>
        public VisitNotes Passport { get; }
        /// <summary>The page's list, sent again when a picture it shows has changed.</summary>
        public PageList Places { get; }
        /// <summary>The instruments, read into the recorder.</summary>
        public InstrumentFeed Info { get; }

        public sealed class VisitNotes(FlightRecorder recorder)
        {
            /// <summary>Notes the place in the flight being recorded, off the caller's thread.</summary>
            public Task NoteVisit(ZensaVio.Hangar.PlacePoi poi) => Task.Run(() => recorder.Visited(poi.Name, DateTime.UtcNow));
        }

        public sealed class PageList(Action changed)
        {
            public void Invalidate() => changed();
        }

        public sealed class InstrumentFeed(FlightRecorder recorder)
        {
            /// <summary>The vertical and ground speeds, the fuel, the wind, the ground and the weight, as the sim reads them.</summary>
            public void Read(SimInstruments i) =>
                recorder.Flight(i.Vs, i.Gs, i.FuelLb, i.WindFrom, i.WindKt, i.OnGround, DateTime.UtcNow, i.WeightLb);
        }

        /// <summary>A break in what the page is told (a program started): the kept recorder notice is not shown again,
        /// and a title or text given is the notice now.</summary>
        public void NoticeBreak(string title, string text)
        {
            lock (_noticeGate) _lastNotice = null;
            if (title.Length > 0 || text.Length > 0) _post?.Invoke("notice", new { title, text });
        }

        /// <summary>The flight has ended: the page asks whether to go to the Hangar, knowing whether the aircraft's
        /// edition is one the Hangar holds.</summary>
        public void AskHangarAfterFlight(bool known) => _post?.Invoke("askHangar", new { known });

        /// <summary>
        /// Volatile because it is read by Push and set from other threads.
        /// </summary>
        volatile bool _passportDepartures;

        /// <summary>Whether the pilot's Passport counts departures too — re-evaluated on the
        /// next push.</summary>
        public bool PassportDepartures
        {
            get => _passportDepartures;
            // Setting the same value again does not trigger a new push.
            set { if (_passportDepartures == value) return; _passportDepartures = value; Changed(); }
        }

        static IEnumerable<string> Strs(JsonElement m, string n)
        {
            if (!m.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Array) return new List<string>();
            // Entries that are not strings are skipped, and at most 50 are returned.
            return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Take(50).ToList();
        }
        static bool Bool(JsonElement m, string n)
            => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        static double Num(JsonElement m, string n)
            => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        static string Str(JsonElement m, string n)
            => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

        readonly IAirportFacts _facts;
        /// <summary>Set once the logbook has loaded, so badges it already held aren't announced
        /// as newly earned.</summary>
        bool _badgesFromBook;
        string? _lastExport;
        /// <summary>The current partial recording was left out of a failed final save: no partial
        /// file is written or removed until a new flight replaces it.</summary>
        bool _keepPartial;
        /// <summary>The most recent recorder notice, kept beyond its toast's lifetime: a flight
        /// that could not be saved has to still be shown when the Flight Report page opens.</summary>
        (DateTime At, string Text)? _lastNotice;
    }
}
