/*
 * Keeps the widgets module's saved state: it reads widgets.json into a Saved object, repairs and
 * bounds every list and value in it, moves version 1 files across to per-widget keys, and writes
 * it back through a temporary file. It also drives the optional background rectangle window, from
 * the messages that set its size, colour and on state to where it is placed, snapped and
 * remembered per monitor. The race ticker window is fed from TickerSource. Most edits end in Save,
 * so widgets.json follows the in-memory _s.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVio.App.Config;
using ZensaVio.Overlay;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

public sealed partial class WidgetsModule : IDisposable
{
    /// <summary>Turns on or off the set whose Flow-wheel tile carries this number.</summary>
    public void ToggleFlowSet(int id)
    {
        // A null Sets list is read as empty. Since each number comes from FlowWriter.SetId of a
        // set name, a tile made before a rename may match no set.
        var set = (_s.Sets ?? new List<WidgetSet>()).FirstOrDefault(x => FlowWriter.SetId(x.Name) == id);
        if (set == null)
        {
            _log("info", $"Flow wheel: no set has the number {id} (renamed or removed since its tile was added?)");
            return;
        }
        // Hands over the set's stored name, not the number.
        ToggleSetByKey(set.Name);
    }

    /// <summary>
    /// Builds a fresh FlowPicks. Overlay keys must clean to a non-empty key, parse, name a
    /// catalogue widget and appear once. Set names are matched to existing sets, ignoring case and
    /// surrounding spaces, and are replaced by the set's own spelling. For example, [" Race ",
    /// "race", "Gone"] with a set "Race" gives ["Race"].
    /// </summary>
    internal static FlowPicks CleanFlow(FlowPicks? f, List<WidgetSet>? sets)
    {
        f ??= new FlowPicks();
        var overlays = new List<string>();
        foreach (var raw in f.Overlays ?? new List<string>())
        {
            // A null entry becomes "" and is then dropped by the empty check.
            var key = OverlayKeys.Clean(raw ?? "");
            if (!string.IsNullOrEmpty(key)
                && OverlayKeys.TryParse(key, out var id, out _, out _, out _)
                && WidgetCatalog.Find(id) != null
                && !overlays.Contains(key))
                overlays.Add(key);
        }
        var names = new List<string>();
        foreach (var name in f.Sets ?? new List<string>())
        {
            var set = (sets ?? new List<WidgetSet>()).FirstOrDefault(x => x.Name.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (set != null && !names.Contains(set.Name, StringComparer.OrdinalIgnoreCase))
                names.Add(set.Name);
        }
        // Take(40) runs after filtering, so the first 40 valid, distinct keys are kept.
        return new FlowPicks { On = f.On, All = f.All, Overlays = overlays.Take(40).ToList(), Sets = names };
    }

    // ---------------- background ----------------

    private BackgroundSettings Bg => _s.Background ??= new BackgroundSettings();

    /// <summary>
    /// Copies into a new object: width is clamped to 100..7680, height to 100..4320, and any colour
    /// other than black or green becomes navy. For example, width 50 becomes 100.
    /// </summary>
    internal static BackgroundSettings CleanBackground(BackgroundSettings? b)
    {
        b ??= new BackgroundSettings();
        return new BackgroundSettings
        {
            On = b.On,
            Colour = BackgroundSettings.CleanColour(b.Colour),
            Width = Math.Clamp(b.Width, BackgroundSettings.Min, BackgroundSettings.MaxW),
            Height = Math.Clamp(b.Height, BackgroundSettings.Min, BackgroundSettings.MaxH),
        };
    }

    /// <summary>
    /// Applies only the properties present with the right JSON kind, so one message can change a
    /// single field. Width and height must be finite numbers, rounded and then clamped: 1919.6
    /// becomes 1920, and a height of 9000 becomes 4320. The change is saved even if nothing
    /// matched.
    /// </summary>
    private void SetBackground(JsonElement msg)
    {
        var bg = Bg;
        if (msg.TryGetProperty("on", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            bg.On = on.ValueKind == JsonValueKind.True;
            // Turning the background on also unhides the overlay.
            if (bg.On) _overlay.Unhide();
            _log("info", $"background {(bg.On ? "on" : "off")}: {bg.Width} x {bg.Height} px, {bg.Colour}");
        }
        if (msg.TryGetProperty("width", out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetDouble(out var width) && double.IsFinite(width))
            bg.Width = (int)Math.Clamp(Math.Round(width), BackgroundSettings.Min, BackgroundSettings.MaxW);
        if (msg.TryGetProperty("height", out var h) && h.ValueKind == JsonValueKind.Number && h.TryGetDouble(out var height) && double.IsFinite(height))
            bg.Height = (int)Math.Clamp(Math.Round(height), BackgroundSettings.Min, BackgroundSettings.MaxH);
        if (msg.TryGetProperty("colour", out var c) && c.ValueKind == JsonValueKind.String)
            bg.Colour = BackgroundSettings.CleanColour(c.GetString());
        Save();
        // The new background state may no longer allow arranging, and in that case arranging is
        // ended.
        if (Arranging && !CanArrange) SetArranging(false);
        Tick();
    }

    /// <summary>
    /// The window is wanted only when the background is on and either arranging or shown is true;
    /// otherwise an existing visible window is hidden and none is created. It is built once,
    /// lazily, and later calls only refresh its look and arranging state. Placement happens only on
    /// the call that makes it visible, so a window already showing stays where it was dragged.
    /// </summary>
    private void UpdateBackground(bool shown)
    {
        if (!(Bg.On && (Arranging || shown)))
        {
            if (_bg is { IsVisible: true }) _bg.Hide();
            return;
        }
        if (_bg == null)
        {
            _bg = new BackgroundWindow();
            _bg.Snap = SnapBackground;
            // After a drag, guides and the drag banner are cleared. The spot is stored under
            // "monitor|background" and also under "any|background", then saved, and the windows
            // are raised again.
            _bg.Moved += (x, y, monitor) =>
            {
                _guides?.Guides(Array.Empty<ArrangeGuide>(), null);
                _banner?.SetDragging(false);
                _s.Positions[monitor + "|background"] = new OverlayPos { X = x, Y = y };
                _s.Positions["any|background"] = new OverlayPos { X = x, Y = y };
                Save();
                KeepOnTop();
            };
            _bg.ResetRequested += ResetBackground;
        }
        _bg.SetLook(Bg.Width, Bg.Height, Bg.Colour);
        _bg.SetArranging(Arranging);
        if (_bg.IsVisible) return;
        _bg.ShowBackground();
        // A saved position wins; without one the window is centred on the sim's monitor.
        if (SavedAt(BgKey) is { } at) _bg.PlaceAt(at.Item1, at.Item2);
        else PlaceBackgroundMiddle();
        KeepOnTop();
    }

    /// <summary>
    /// Centres with integer maths on the monitor's work area: for area left 0, width 1920 and
    /// background width 1280, x = 0 + (1920 - 1280) / 2 = 320. Does nothing when there is no window
    /// or no work area.
    /// </summary>
    private void PlaceBackgroundMiddle()
    {
        var area = default(DeviceRect);
        double scale = 0;
        if (_bg == null || !WidgetLayout.WorkArea(GroupOverlayWindow.SimMonitor(), out area, out scale)) return;
        _bg.PlaceAt(area.Left + (area.Width - Bg.Width) / 2, area.Top + (area.Height - Bg.Height) / 2);
    }

    /// <summary>
    /// Removes every key ending "|background" (each monitor's and the "any" entry), saves, then
    /// recentres through _ui.Invoke.
    /// </summary>
    private void ResetBackground()
    {
        foreach (var key in _s.Positions.Keys.Where(k => k.EndsWith("|background", StringComparison.Ordinal)).ToList())
            _s.Positions.Remove(key);
        Save();
        _ui.Invoke(() =>
        {
            PlaceBackgroundMiddle();
            KeepOnTop();
        });
    }

    /// <summary>
    /// Runs while dragging with the wanted rectangle. The screen and scale are taken at the
    /// rectangle's centre and snapping tests only that screen. Only a grid of 4, 8 or 16 is used.
    /// The label ends "lined up" when any guide matched, else "on the grid" when the grid caught
    /// it.
    /// </summary>
    private (int, int) SnapBackground(DeviceRect want)
    {
        var screen = GroupOverlayWindow.ScreenAt(want.Left + want.Width / 2, want.Top + want.Height / 2);
        // When no screen holds the centre, there is nothing to snap to.
        var screens = screen is { } s ? new List<DeviceRect> { s } : new List<DeviceRect>();
        var scale = GroupOverlayWindow.ScaleAt(want.Left + want.Width / 2, want.Top + want.Height / 2);
        var (x, y, guides, onGrid) = SnapCard(want, screens, _s.Snap?.CleanGrid ?? 0, true, scale, 9, screen);
        _guides?.Guides(guides, new ArrangeDrag(x, y, want.Width, want.Height,
            $"x {x} · y {y} · {Bg.Width} x {Bg.Height} px" + (guides.Count > 0 ? " · lined up" : onGrid ? " · on the grid" : "")));
        _banner?.SetDragging(true);
        return (x, y);
    }

    // ---------------- widgets.json ----------------

    private void Load()
    {
        // Reads, migrates and cleans the whole file, then swaps it into _s. A missing file leaves
        // _s unchanged.
        try
        {
            if (!File.Exists(SettingsPath)) return;
            var text = File.ReadAllText(SettingsPath);
            // A file holding JSON null becomes an empty Saved.
            var s = JsonSerializer.Deserialize<Saved>(text, Json) ?? new Saved();
            using (var doc = JsonDocument.Parse(text))
            {
                // Saved.Version defaults to 2, so a file with no version key (in either casing)
                // would look current; it is set to 1 here so it gets moved across.
                if (!doc.RootElement.TryGetProperty("version", out _) && !doc.RootElement.TryGetProperty("Version", out _))
                    s.Version = 1;
            }
            // Taken before MoveAcross, which sets Version to 2.
            var movedAcross = s.Version < 2;
            if (movedAcross) MoveAcross(s);

            s.Widgets = Clean(s.Widgets);
            s.Sets ??= StarterSets();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null sets and blank names are dropped, the first set of each name (ignoring case and
            // spaces) wins, and at most MaxSets are kept, in file order.
            s.Sets = s.Sets
                .Where(x => x != null && (x.Name ?? "").Trim().Length > 0 && names.Add((x.Name ?? "").Trim()))
                .Take(MaxSets)
                .ToList();
            foreach (var set in s.Sets)
            {
                set.Name = set.Name.Trim();
                set.Widgets = Clean(set.Widgets);
                set.Positions ??= new Dictionary<string, OverlayPos>();
                // A key whose virtual-key code is outside 1..255 is dropped; a kept key always
                // gets a modifier list.
                if (set.Key != null && (set.Key.Vk <= 0 || set.Key.Vk > 255)) set.Key = null;
                if (set.Key != null) set.Key.Mods ??= new List<string>();
            }
            // The active set must name an existing set, ignoring case; it takes that set's stored
            // spelling, or "" when none matches.
            s.ActiveSet = s.Sets.FirstOrDefault(x => x.Name.Equals(s.ActiveSet ?? "", StringComparison.OrdinalIgnoreCase))?.Name ?? "";

            s.Positions ??= new Dictionary<string, OverlayPos>();
            s.MapView = CleanMapView(s.MapView, s.Widgets);
            s.BoardPlaces ??= new Dictionary<string, int>();
            // Null looks are dropped; transparency is clamped to 0..100 and the accent is cleaned.
            s.Looks = (s.Looks ?? new Dictionary<string, KeptLook>())
                .Where(kv => kv.Value != null)
                .ToDictionary(kv => kv.Key, kv => new KeptLook
                {
                    Transparency = Math.Clamp(kv.Value.Transparency, 0, 100),
                    Accent = WidgetView.CleanAccent(kv.Value.Accent),
                });
            // Runs after widgets and sets are cleaned, so it sees only catalogue widgets.
            // CleanFlow then matches against the trimmed, deduplicated set names.
            SeedBoardPlaces(s);
            s.Flow = CleanFlow(s.Flow, s.Sets);
            s.Background = CleanBackground(s.Background);
            var gaveStarters = GiveNewStarters(s);
            // Save serialises _s, so the cleaned object must be in place before either Save below.
            _s = s;
            KeepMapOns();
            // A move across already saves, so the starters case writes only when no move happened.
            if (gaveStarters && !movedAcross)
            {
                Save();
                _log("info", "widgets.json: the Race set added once (27 Oct)");
            }
            if (movedAcross)
            {
                Save();
                _log("info", $"widgets.json moved across to one overlay per value per size: {s.Widgets.Count} on, {s.Sets.Count} sets");
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading or cleaning sets the file aside, replacing an older
            // .unreadable file, and starts with the starter sets and no widgets. If the move
            // fails, the file stays and only a trace warning is written. The Race set is marked as
            // given so it is not added again.
            var aside = SettingsPath + ".unreadable";
            try { File.Move(SettingsPath, aside, true); }
            catch (Exception moveEx)
            {
                Trace.TraceWarning("widgets: widgets.json could not be set aside, so it is left where it is: " + moveEx.GetType().Name + ": " + moveEx.Message);
            }
            _log("warn", "widgets.json could not be read (" + ex.Message + "); moved to widgets.json.unreadable and starting with no widgets");
            _s = new Saved { Sets = StarterSets(), StartersGiven = new List<string> { RaceSetName } };
        }
    }

    internal static void SeedBoardPlaces(Saved s)
    {
        // For each large widget, top-level or in a set, whose Places differs from 5, stores Places
        // clamped to 3..5 under its key unless one is there already; the first one found wins.
        // Places 8 is stored as 5, while Places 5 is never stored.
        s.BoardPlaces ??= new Dictionary<string, int>();
        var all = (s.Widgets ?? new List<On>())
            .Concat((s.Sets ?? new List<WidgetSet>()).SelectMany(x => x?.Widgets ?? new List<On>()));
        foreach (var w in all)
        {
            if (w != null && w.Size == "l" && w.Places != On.DefaultPlaces && !s.BoardPlaces.ContainsKey(w.Key))
                s.BoardPlaces[w.Key] = Math.Clamp(w.Places, 3, 5);
        }
    }

    public static MapViewSettings CleanMapView(MapViewSettings? v, List<On> widgets)
    {
        // With no saved view, the first widget with id "map" supplies the values, else defaults
        // apply. Any Up other than "track" becomes "north", and the zoom goes through MapRange.
        if (v == null)
        {
            var map = widgets.FirstOrDefault(w => w.Id == "map");
            v = map != null
                ? new MapViewSettings { Up = map.MapUp, Zoom = map.MapZoom, Auto = map.MapAuto }
                : new MapViewSettings();
        }
        return new MapViewSettings { Up = v.Up == "track" ? "track" : "north", Zoom = WidgetCatalog.MapRange(v.Zoom), Auto = v.Auto };
    }

    private static List<On> Clean(List<On>? list)
    {
        // Cleans the entries in place, dropping nulls and widgets not in the catalogue. Pick is
        // clamped, or forced to 0 for large widgets or single-choice ones; Look and Transparency
        // are clamped as well. Key is read only after this, so entries that differed only by an
        // out-of-range pick collapse into one. For example, pick 7 with 3 choices becomes 2.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<On>();
        foreach (var w in list ?? new List<On>())
        {
            if (w == null) continue;
            var def = WidgetCatalog.Find(w.Id);
            if (def == null) continue;
            w.Size = WidgetSizes.Clean(w.Size);
            w.Pick = w.Size != "l" && def.Choices.Count > 1 ? Math.Clamp(w.Pick, 0, def.Choices.Count - 1) : 0;
            var looks = def.Looks;
            w.Look = looks != null && looks.Count > 1 ? Math.Clamp(w.Look, 0, looks.Count - 1) : 0;
            w.Transparency = Math.Clamp(w.Transparency, 0, 100);
            w.Accent = WidgetView.CleanAccent(w.Accent);
            if (seen.Add(w.Key)) result.Add(w);
        }
        return result;
    }

    /// <summary>Moves a version 1 file across to one overlay per value per size, keeping a copy
    /// of the old file in the backups folder first.</summary>
    internal void MoveAcross(Saved s)
    {
        try
        {
            // The copy is made once, and an existing copy is never overwritten. A failure is only
            // logged; the move across still goes ahead.
            var root = Backups.RootOf(_dir);
            Directory.CreateDirectory(root);
            var copy = Path.Combine(root, "widgets-before-0.2.2.json");
            if (!File.Exists(copy)) File.Copy(SettingsPath, copy);
        }
        catch (Exception ex)
        {
            _log("warn", "widgets.json could not be copied to the backups folder before moving it across: " + ex.Message);
        }
        // Top-level positions and each set's positions are rekeyed with their own widgets.
        RekeyPositions(s.Widgets, s.Positions);
        foreach (var set in s.Sets ?? new List<WidgetSet>())
            if (set != null) RekeyPositions(set.Widgets, set.Positions);
        s.Version = 2;
    }

    private void Save()
    {
        try
        {
            // The whole text goes to a .tmp file first, and the old file is replaced only after
            // that write succeeds. A failure is logged and the in-memory state is kept.
            var json = JsonSerializer.Serialize(_s, Json);
            File.WriteAllText(SettingsPath + ".tmp", json);
            File.Move(SettingsPath + ".tmp", SettingsPath, true);
        }
        catch (Exception ex)
        {
            _log("warn", "widgets.json could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// True only for a JSON true; a missing, false or non-boolean value gives false.
    /// </summary>
    private static bool Bool(JsonElement m, string n)
        => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    private static string Str(JsonElement m, string n)
    {
        // A missing or non-string value gives "".
        if (!m.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    public string Summary()
    {
        if (_s.Widgets.Count == 0) return "none on";
        return string.Join(", ", _s.Widgets.Select(w => w.Key)) + "; " + (_visible ? "showing" : "not showing") + (Arranging ? ", arranging" : "");
    }

    public void Dispose()
    {
        // Hooks are disposed and nulled, timers stopped and every window closed; the sim is then
        // told instruments are no longer wanted.
        _setHook?.Dispose();
        _setHook = null;
        _setCapture?.Dispose();
        _setCapture = null;
        _redraw.Stop();
        _raceTick?.Stop();
        foreach (var w in _windows.Values) w.Close();
        _windows.Clear();
        _banner?.Close();
        _bg?.Close();
        _warn?.Close();
        _ticker?.Close();
        _sim.WantInstruments(false);
    }

    // ---------------- race ticker ----------------

    public Func<RaceTickerFeed>? TickerSource { get; set; }

    private void UpdateTicker()
    {
        // The feed is read only when warnings are missing or RaceTicker is on, and a throwing
        // source counts as no feed.
        RaceTickerFeed? feed = null;
        var warnings = _s.Warnings;
        if (warnings == null || warnings.RaceTicker)
        {
            try { feed = TickerSource?.Invoke(); }
            catch (Exception ex)
            {
                Trace.TraceWarning("widgets: the race ticker could not be read: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        // _tickerUp holds the last state, so "up" and "down" are logged only when it changes, not
        // on every update.
        if ((feed != null) != _tickerUp)
        {
            _tickerUp = feed != null;
            _log("info", feed != null
                ? $"race ticker up: {feed.Entries.Count} pilot{(feed.Entries.Count == 1 ? "" : "s")} in {feed.Title}"
                : "race ticker down");
        }
        if (feed == null)
        {
            // With no feed, an existing window is given null; no window is created until a feed
            // arrives.
            _ticker?.Set(null, IntPtr.Zero);
            return;
        }
        _ticker ??= new RaceTickerWindow();
        _ticker.Set(feed, GroupOverlayWindow.SimMonitor());
    }

    private static readonly string[][] EarlierRaceSets =
    [
        ["l:formation:0", "l:race"],
        ["l:race", "l:markradar", "l:challenge"],
    ];

    /// <summary>
    /// Writes indented camelCase names with nulls included, and reads names in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static readonly string[] RaceItems = ["race", "markradar", "challenge", "map"];

    /// <summary>Version 1 kept positions under "monitor|id"; they now go under the widget's full key.</summary>
    internal static void RekeyPositions(List<On>? widgets, Dictionary<string, OverlayPos>? positions)
    {
        // Sizes are cleaned and large picks reset before Key is read. Every position key ending
        // "|" plus the id moves to the same prefix plus the full key: for id "race", "1|race"
        // becomes "1|" + w.Key. The keys are listed first because entries are removed and added
        // inside the loop.
        if (widgets == null) return;
        foreach (var w in widgets)
        {
            if (w == null) continue;
            w.Size = WidgetSizes.Clean(w.Size);
            if (w.Size == "l") w.Pick = 0;
            if (positions == null) continue;
            foreach (var key in positions.Keys.Where(k => k.EndsWith("|" + w.Id, StringComparison.Ordinal)).ToList())
            {
                var pos = positions[key];
                positions.Remove(key);
                positions[key.Substring(0, key.Length - w.Id.Length) + w.Key] = pos;
            }
        }
    }

    // ---------------- saved shapes ----------------

    public sealed class Saved
    {
        public List<WidgetSet>? Sets { get; set; }
        public int Master { get; set; }
        public PttKey? MapZoomIn { get; set; }
        public PttKey? MapZoomOut { get; set; }
        public MapViewSettings? MapView { get; set; }
        public List<string>? StartersGiven { get; set; }
        /// <summary>
        /// New objects count as current; Load lowers this to 1 when the file has no version.
        /// </summary>
        public int Version { get; set; } = 2;
        public List<On> Widgets { get; set; } = new();
        public Dictionary<string, OverlayPos> Positions { get; set; } = new();
        public string ActiveSet { get; set; } = "";
        public WarningSwitches Warnings { get; set; } = new();
        public SnapSettings Snap { get; set; } = new();
        public Dictionary<string, int> BoardPlaces { get; set; } = new();
        public Dictionary<string, KeptLook> Looks { get; set; } = new();
        public FlowPicks Flow { get; set; } = new();
        public BackgroundSettings Background { get; set; } = new();
    }

    public sealed class FlowPicks
    {
        public bool On { get; set; }
        public bool All { get; set; }
        public List<string> Overlays { get; set; } = new();
        public List<string> Sets { get; set; } = new();
    }

    public sealed class BackgroundSettings
    {
        /// <summary>
        /// Width and height limits that CleanBackground and SetBackground clamp to.
        /// </summary>
        public const int Min = 100;
        public const int MaxW = 7680;
        public const int MaxH = 4320;

        public bool On { get; set; }

        public static string CleanColour(string? c) => c is "black" or "green" ? c : "navy";

        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 720;
        public string Colour { get; set; } = "navy";
    }

    public sealed class KeptLook
    {
        public int Transparency { get; set; }
        public string Accent { get; set; } = "teal";
    }

    public sealed class MapViewSettings
    {
        public string Up { get; set; } = "north";
        /// <summary>
        /// Defaults used when no map widget supplies values.
        /// </summary>
        public double Zoom { get; set; } = 20;
        public bool Auto { get; set; } = true;
    }

    public sealed class WidgetSet
    {
        public PttKey? Key { get; set; }
        public bool? Bar { get; set; }
        public Dictionary<string, OverlayPos>? BarPositions { get; set; }
        public string Name { get; set; } = "";
        public List<On> Widgets { get; set; } = new();
        public Dictionary<string, OverlayPos> Positions { get; set; } = new();
    }

    public sealed class SnapSettings
    {
        public int Grid { get; set; }
        public bool ToOthers { get; set; }
        public bool ShowGrid { get; set; }

        /// <summary>
        /// Any grid other than 4, 8 or 16 reads as 0, meaning no grid; the value is derived and not
        /// saved.
        /// </summary>
        [JsonIgnore]
        public int CleanGrid => Grid is 4 or 8 or 16 ? Grid : 0;
    }

    public sealed partial class On
    {
        /// <summary>
        /// Places equal to this is never copied into BoardPlaces.
        /// </summary>
        public const int DefaultPlaces = 5;

        public int Pick { get; set; }
        public int Look { get; set; }
        public int Transparency { get; set; }

        /// <summary>
        /// Derived from Id, Size, Pick and Look and never stored, so those four must be cleaned
        /// before keys are compared.
        /// </summary>
        [JsonIgnore]
        public string Key => OverlayKeys.Of(Id, Size, Pick, Look);
    }
}
