using System.Globalization;
using System.Text;

namespace ZensaVio.Health;

/// A report the <b>simulator</b> wrote when it stopped, a plain <c>KEY=VALUE</c> Asobo report:
/// where it was, how long it had run, what it was running.
public sealed class SimCrash
{
    /// The report file it was read from.
    public string File { get; init; } = "";

    /// When it stopped, in UTC (the file time when its clock line is missing).
    public DateTime At { get; init; }

    /// The simulator's build version.
    public string Build { get; init; } = "";

    /// A Store install rather than a Steam one.
    public bool Store { get; init; }

    /// The player asked the game to close; a crash is not asked to.
    public bool ExitApp { get; init; }

    /// Where in the simulator it stopped.
    public string Where { get; init; } = "";

    /// The code of the last known dump, lower-case and without its <c>0x</c>.
    public string Code { get; init; } = "";

    /// How many frames had been drawn when it stopped.
    public double Frames { get; init; } = double.NaN;

    /// How long it had been running when it stopped, in seconds.
    public double RunningS { get; init; } = double.NaN;

    /// Frames a second, over that whole run.
    public double AvgFps { get; init; } = double.NaN;

    /// The aircraft it was flying, by its title, not its folder.
    public string Aircraft { get; init; } = "";

    public double Lat { get; init; } = double.NaN;

    public double Lon { get; init; } = double.NaN;

    public double AltFt { get; init; } = double.NaN;

    public bool? OnGround { get; init; }

    public string GameMode { get; init; } = "";

    /// The states the sim had last been in, as it recorded them.
    public string LastStates { get; init; } = "";

    /// The name of the sim screen that was showing when the report was written.
    public string Scene { get; init; } = "";

    /// The airports on the flight plan, by their codes.
    public string Departure { get; init; } = "";
    public string Arrival { get; init; } = "";

    /// Memory, in GB: the machine's; the most the sim ever called for; what it was using
    /// then; the swap file it was using; video memory in use; and the budget it was given.
    public double SystemGb { get; init; } = double.NaN;
    public double PeakGb { get; init; } = double.NaN;
    public double InUseGb { get; init; } = double.NaN;
    public double PageFileGb { get; init; } = double.NaN;
    public double VideoGb { get; init; } = double.NaN;
    public double VideoBudgetGb { get; init; } = double.NaN;
    public int Packages { get; init; }

    public string Gpu { get; init; } = "";
    public string Cpu { get; init; } = "";
    public string Driver { get; init; } = "";
    public bool? Hags { get; init; }
    public bool Vr { get; init; }

    /// The screen's size in pixels, where the report has it. Empty when it does not.
    public string Screen { get; init; } = "";

    /// The simulator's detail settings at the moment it ran, in percent.
    public int TerrainLod { get; init; }
    public int ObjectsLod { get; init; }

    /// The WebAssembly modules it had loaded, by package and file.
    public IReadOnlyList<WasmModule> Wasm { get; init; } = Array.Empty<WasmModule>();

    /// Add-on packages from the community folder or the marketplace.
    public IReadOnlyList<string> Addons { get; init; } = Array.Empty<string>();

    /// Programs connected to it over SimConnect when it ran, by the name each
    /// gave itself.
    public IReadOnlyList<string> Connected { get; init; } = Array.Empty<string>();

    /// Its call stack at the moment it stopped, in the report's order.
    public IReadOnlyList<StackFrame> Stack { get; init; } = Array.Empty<StackFrame>();
    public StackFrame? Top => Stack.Count > 0 ? Stack[0] : null;
    /// <summary>
    /// The top frame's module without its folder or extension. It is empty when there is no stack.
    /// </summary>
    public string TopModule => Top is { } t ? Path.GetFileNameWithoutExtension(t.Module) : "";

    /// What it did, in the order it did it, with repeats folded together.
    public IReadOnlyList<SimStep> Steps { get; init; } = Array.Empty<SimStep>();

    /// The per-second counter rows that came after the last frames, the most recent first.
    public IReadOnlyList<IReadOnlyDictionary<string, double>> Seconds { get; init; }
        = Array.Empty<IReadOnlyDictionary<string, double>>();

    /// Whether the last frames all read the same - the counters had stopped moving.
    public bool FramesStopped { get; init; }

    /// What it was doing when it stopped; before it started when it never drew a frame
    /// nor counted any time.
    public CrashDoing Doing => Frames != 0 || RunningS != 0
        ? Classify(Where, ExitApp, LastStates, Scene, OnGround)
        : CrashDoing.BeforeStart;

    /// What the same crash is recognised by.
    public string Signature => SignatureWith(Code);

    public string SignatureWith(string code)
    {
        // With no stack, or no dump code, there is no signature, and such crashes are not grouped
        // together. The code only gates the signature; it is not part of it.
        if (Top is { } top && !string.IsNullOrEmpty(code))
            return $"msfs2024|{Build}|{(Store ? "store" : "steam")}|{TopModule}|{top.Hex}";
        return "";
    }

    /// How many frames of the stack are the simulator's own code.
    public int StepsInSim => Stack.Count(f => IsSimModule(f.Module));

    /// Whether a module is the simulator's own code.
    public static bool IsSimModule(string module)
    {
        // Matches on the start of the module string as stored. Frames read from a report hold the
        // module name as the report gives it.
        return module.StartsWith("KittyHawk", StringComparison.OrdinalIgnoreCase);
    }

    /// Whether a module is one of Windows' own.
    public static bool IsWindowsModule(string module)
    {
        string m = Path.GetFileNameWithoutExtension(module).ToLowerInvariant();
        return m is "ntdll" or "kernel32" or "kernelbase" or "ucrtbase"
            or "user32" or "win32u";
    }

    /// What the simulator was doing when it stopped, from where it stopped, whether it was
    /// asked to close, the states it recorded and the screen that was showing.
    public static CrashDoing Classify(
        string where, bool exitApp, string lastStates, string scene, bool? onGround)
    {
        string s = lastStates ?? "";
        // The order of these checks decides the answer. A freeze wins over everything else, and an
        // asked-for close wins over any state that is still being recorded. The flight states are
        // tested only after the loading and aircraft-choosing ones.
        if (where.Contains("HangDetector", StringComparison.OrdinalIgnoreCase))
            return CrashDoing.Froze;
        if (exitApp && s.Contains("SAVE_SAVE_GAME", StringComparison.Ordinal))
            return CrashDoing.SavingAsYouQuit;
        // An asked-for close with no save in its states falls here.
        if (exitApp || where.Contains("CloseProgram", StringComparison.OrdinalIgnoreCase))
            return CrashDoing.Closing;
        if (where.Contains("TryLaunchFlight", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("GAME_TELEPORT", StringComparison.Ordinal) ||
            s.Contains("WORLDMAP_TRANSITIONTOG", StringComparison.Ordinal))
            return CrashDoing.LoadingIntoFlight;
        if (s.Contains("SAVE_LOAD_GAME", StringComparison.Ordinal))
            return CrashDoing.Loading;
        if (s.Contains("AIRCRAFTCONFIGURATOR", StringComparison.Ordinal) ||
            scene.StartsWith("PlaneConfig", StringComparison.OrdinalIgnoreCase))
            return CrashDoing.ChoosingAircraft;
        if (s.Contains("GAME_PLAY", StringComparison.Ordinal) ||
            s.Contains("WORLDMAP_GAME", StringComparison.Ordinal))
            return onGround == false ? CrashDoing.InTheAir : CrashDoing.OnTheGround;
        // These broad matches come last, so that "SAVE_LOAD_GAME" and the flight states are not
        // swallowed by "LOADING" or "BOOT_".
        if (s.Contains("LOADING", StringComparison.Ordinal) ||
            s.Contains("BOOT_", StringComparison.Ordinal))
            return CrashDoing.Loading;
        if (s.Contains("WORLDMAP", StringComparison.Ordinal))
            return CrashDoing.WorldMap;
        return CrashDoing.Unknown;
    }

    /// What the simulator was doing, in words.
    public static string DoingText(CrashDoing d, bool? onGround)
    {
        return d switch
        {
            CrashDoing.Froze =>
                onGround == false ? "Froze in the air" : "Froze during a flight",
            CrashDoing.SavingAsYouQuit => "Saving as you quit",
            CrashDoing.Closing => "As the sim closed",
            CrashDoing.LoadingIntoFlight => "Loading into a flight",
            CrashDoing.LoadingSavedFlight => "Loading a saved flight",
            CrashDoing.ChoosingAircraft => "Choosing an aircraft",
            CrashDoing.InTheAir => "In the air",
            CrashDoing.OnTheGround => "On the ground in a flight",
            CrashDoing.WorldMap => "On the world map",
            CrashDoing.Loading => "Loading",
            CrashDoing.BeforeStart => "Before it started",
            _ => "Not said by the sim"
        };
    }

    /// The group a crash is counted in, by what it was doing.
    public static string Group(CrashDoing d)
    {
        return d switch
        {
            CrashDoing.SavingAsYouQuit or CrashDoing.Closing => "closing",
            CrashDoing.LoadingIntoFlight or CrashDoing.LoadingSavedFlight
                or CrashDoing.Loading =>
                    "loading",
            CrashDoing.ChoosingAircraft => "choosing",
            CrashDoing.InTheAir => "air",
            CrashDoing.Froze => "froze",
            CrashDoing.BeforeStart => "start",
            _ => "other",
        };
    }

    /// What one state the sim recorded means, in words - nothing for a state it does not name.
    public static string StateText(string state)
    {
        string s = state ?? "";
        // The first match in this order wins, so the longer names must stay ahead of any shorter
        // name they contain. For example, "WORLDMAP_GAME" has to be checked before
        // "WORLDMAP_MAIN", and "PAUSE_OPTIONS" is tested only after "GAME_PAUSE".
        foreach (var (name, text) in new (string, string)[]
        {
            ("SAVE_SAVE_GAME", "Saving the flight"),
            ("SAVE_LOAD_GAME", "Loading saved data"),
            ("GAME_TELEPORT", "Moving you into the aircraft"),
            ("WORLDMAP_TRANSITIONTOG", "Moving you into the aircraft"),
            ("AIRCRAFTCONFIGURATOR", "Choosing the aircraft"),
            ("WORLDMAP_HOMEPAGE", "Home page"),
            ("WORLDMAP_LOCATION", "Picking a place"),
            ("WORLDMAP_HQ", "Career"),
            ("GAME_PAUSE", "Paused"),
            ("PAUSE_OPTIONS", "Paused, in the options"),
            ("GAME_PLAY", "Flying"),
            ("WORLDMAP_GAME", "Flying"),
            ("WORLDMAP_MAIN", "World map"),
            ("ENDLEVEL", "Flight ended"),
            ("LOADING_", "Loading"),
            ("BOOT_", "Starting up"),
        })
        {
            if (s.Contains(name, StringComparison.Ordinal)) return text;
        }
        return "";
    }

    /// The states the sim recorded, in their numbered order, as steps: a state repeated at
    /// once is one step, and two states going back and forth are one step counted.
    public static List<SimStep> StepsFrom(
        IEnumerable<KeyValuePair<string, string>> states)
    {
        // Keys that are not whole numbers, and states StateText gives no words for, are dropped.
        // The rest are put in key order, not file order.
        var ordered = states
            .Select(kv => (n: long.TryParse(kv.Key, NumberStyles.Integer,
                                            CultureInfo.InvariantCulture, out long v)
                               ? v : -1L,
                           text: StateText(AsoboReport.Unquote(kv.Value))))
            .Where(x => x.n >= 0 && x.text.Length > 0)
            .OrderBy(x => x.n).Select(x => x.text).ToList();

        var runs = new List<string>();
        // Repeats that come one straight after another become a single run before any folding, so
        // A, A, B gives two runs.
        foreach (string state in ordered)
            if (runs.Count == 0 || runs[^1] != state) runs.Add(state);

        var steps = new List<SimStep>();
        int i = 0;
        while (i < runs.Count)
        {
            // Two runs alternating twice over (A, B, A, B) fold into one step counted twice. So A,
            // B, A, B, A, B, C gives "A, then b" counted 3, then C.
            if (i + 3 < runs.Count && runs[i] == runs[i + 2] && runs[i + 1] == runs[i + 3])
            {
                int times = 2;
                // Keeps counting while the next pair still repeats A then B. A lone trailing A
                // after the last full pair is left to become a step of its own.
                while (i + 2 * times + 1 < runs.Count
                       && runs[i + 2 * times] == runs[i]
                       && runs[i + 2 * times + 1] == runs[i + 1])
                    times++;
                steps.Add(new SimStep(runs[i] + ", then " + Lower(runs[i + 1]), times));
                // Skips every folded pair, so the next step starts just after the last matching B.
                i += 2 * times;
            }
            else
            {
                steps.Add(new SimStep(runs[i], 1));
                i++;
            }
        }
        return steps;
    }

    private static string Lower(string s)
    {
        // The second letter is upper-case in a name like "ZENSAVIO", so it is left as it stands.
        // Otherwise only the first letter is lowered, so "Flying" becomes "flying".
        if (s.Length == 0 || (s.Length > 1 && char.IsUpper(s[1]))) return s;
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    /// The airport code in a flight plan entry, upper-case - empty when it names none.
    public static string PlanIcao(string raw)
    {
        string[] fields = AsoboReport.Fields(raw);
        string first = fields.Length > 0 ? fields[0] : "";
        int at = first.IndexOf("AIRPORT", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return "";
        // The code is the part just after the first dot that follows "AIRPORT". It must be 3 to 5
        // letters or digits, or the entry gives nothing.
        string[] parts = first[at..].Split('.');
        if (parts.Length >= 2 && parts[1].Length is >= 3 and <= 5
            && parts[1].All(char.IsLetterOrDigit))
            return parts[1].ToUpperInvariant();
        return "";
    }

    /// A five-digit driver version written with its dot ("56631" is "566.31").
    public static string DriverText(string raw)
    {
        // Anything that is not exactly five digits is returned as it stands.
        if (raw.Length != 5 || !raw.All(char.IsDigit)) return raw;
        return raw[..3] + "." + raw[3..];
    }

    /// A connected program's name, as the one we know it by where we recognise it.
    public static string ProgramName(string raw)
    {
        string s = AsoboReport.Unquote(raw).Trim();
        // A leading "//42" marker is taken off before the name is matched.
        if (s.StartsWith("//42", StringComparison.Ordinal))
            s = s[4..].Trim();
        // The first fragment in KnownPrograms that matches wins, and the case of the letters does
        // not matter.
        foreach (var (frag, name) in KnownPrograms)
            if (s.Contains(frag, StringComparison.OrdinalIgnoreCase)) return name;
        // Names that are not recognised are cut to 40 characters.
        return s.Length <= 40 ? s : s[..40];
    }

    /// A WebAssembly module's name, as the add-on we know it by where we recognise it.
    public static string WasmName(WasmModule m)
    {
        string package = m.Package.ToLowerInvariant();
        string file = m.File.ToLowerInvariant();
        // These checks run in order, so a file with "payload" in a ChasePlane package is still
        // named ChasePlane.
        if (package.Contains("chaseplane") || file.Contains("chaseplane")) return "ChasePlane";
        if (package.Contains("flow-pro") || file.StartsWith("flowmodule")) return "Flow Pro";
        if (package.Contains("fcr") || file.StartsWith("fcr")) return "FCR";
        if (file.Contains("payload"))
            return (package.Contains("transall") ? "Transall"
                    : package.Contains("jaguar") ? "Jaguar" : "Aircraft") + " payload";
        if (package.Contains("navigraph"))
            return file.Contains("chart") ? "Navigraph Charts" : "Navigraph EFB";
        if (package.Contains("simbrief")) return "SimBrief EFB";
        if (package.Contains("gsx") || package.Contains("fsdreamteam")) return "GSX Pro";
        if (package.Contains("mobiflight")) return "MobiFlight";
        if (package.Contains("lorby")) return "Lorby LVar Hook";
        string name = Path.GetFileNameWithoutExtension(m.File)
            .Replace('_', ' ').Replace('-', ' ').Trim();
        // When the file name gives nothing to show, the package name is used instead.
        if (name.Length == 0) return m.Package;
        return char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// Reads a file the simulator may still have open.
    public static string ReadShared(string path, Encoding? encoding = null)
    {
        // The wide sharing lets the file be read while the simulator still has it open for writing
        // or deleting.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = encoding == null
            ? new StreamReader(stream, true)
            : new StreamReader(stream, encoding);
        return reader.ReadToEnd();
    }

    /// Reads one report - null when it cannot be read.
    public static SimCrash? Read(string path)
    {
        // A report that cannot be opened is logged and skipped, so one locked or deleted file does
        // not stop the rest from being read.
        string text;
        try
        {
            text = ReadShared(path);
        }
        catch (Exception e)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"health: a sim report could not be read: {path}: {e.GetType().Name}: {e.Message}");
            return null;
        }
        DateTime fileTime;
        try
        {
            // When the file time cannot be read, the time of reading stands in for it.
            fileTime = System.IO.File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            fileTime = DateTime.UtcNow;
        }
        return From(AsoboReport.Parse(text), path, fileTime);
    }

    public static SimCrash From(AsoboReport r, string path, DateTime fileTime)
    {
        // Converts bytes to GB, rounded to one place. For example, 17179869184 bytes gives 16.0.
        // Zero, negative and missing values become NaN.
        static double Gb(double bytes) =>
            double.IsFinite(bytes) && bytes > 0 ? Math.Round(bytes / 1073741824d, 1) : double.NaN;

        double runningMs = r.Number("Engine", "TimeSpentRunningMs");
        double frames = r.Number("Engine", "FrameCount");
        // A clock line that is missing or cannot be read falls back to the file time.
        DateTime at = DateTime.TryParse(r.Get("Engine", "TimeUTC"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime utc)
            ? utc : fileTime;
        string code = r.Get("LastKnownDump", "Code");
        if (code.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            code = code[2..];

        // Only rows whose fourth field is a whole number are kept. A key that is not a number
        // sorts after every numbered frame.
        var stack = r.Entries("RawCallstackWin64")
            .Select(kv => (n: int.TryParse(kv.Key, out int index) ? index : int.MaxValue,
                           fields: AsoboReport.Fields(kv.Value)))
            .Where(x => x.fields.Length >= 4
                && long.TryParse(x.fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .OrderBy(x => x.n)
            .Select(x => new StackFrame(x.fields[0],
                long.Parse(x.fields[3], CultureInfo.InvariantCulture)))
            .ToList();

        // The "Format" key is skipped, and rows with fewer than four fields are left out. A load
        // value that cannot be read becomes 0.
        var wasm = r.Entries("Wasm_Modules")
            .Where(kv => kv.Key != "Format")
            .Select(kv => AsoboReport.Fields(kv.Value))
            .Where(f => f.Length >= 4)
            .Select(f => new WasmModule(f[1], f[2], long.TryParse(f[3], out long loaded) ? loaded : 0L))
            .ToList();

        // Only packages whose last field is Community or Market count as add-ons. The package name
        // is the entry's key.
        var addons = r.Entries("FlightSimulator_Packages")
            .Where(kv => AsoboReport.Fields(kv.Value) is { Length: >= 2 } f
                && (f[^1].Equals("Community", StringComparison.OrdinalIgnoreCase)
                    || f[^1].Equals("Market", StringComparison.OrdinalIgnoreCase)))
            .Select(kv => kv.Key.Trim())
            .Where(n => n.Length > 0)
            .ToList();

        var connected = r.Entries("SimConnect_connection")
            .Select(kv => AsoboReport.Unquote(kv.Value).Trim())
            .Where(n => n.Length > 0)
            .ToList();

        string screen = "";
        // Only texture entry "0" is read for the screen size. A width of zero or less leaves
        // Screen empty.
        string? texture = r.Entries("Renderer_Textures").FirstOrDefault(kv => kv.Key == "0").Value;
        if (texture != null)
        {
            string[] f = AsoboReport.Fields(texture);
            if (f.Length >= 3 && int.TryParse(f[1], out int width)
                && int.TryParse(f[2], out int height) && width > 0)
                screen = $"{width} x {height}";
        }

        IReadOnlyList<string> header = r.FramesHeader;
        double lastFrames = r.Number("Frames", "LastFrames");
        // The count of last frames is never negative. A missing or non-finite count means no rows
        // are taken as last frames.
        int last = (int)Math.Max(0d, double.IsFinite(lastFrames) ? lastFrames : 0d);
        // Headers that are empty are dropped. A missing or unreadable cell becomes NaN rather than
        // ending the row.
        var rows = r.FramesRows
            .Select(row => (IReadOnlyDictionary<string, double>)header
                .Select((h, i) => (h, v: i < row.Length
                    && double.TryParse(row[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                                       out double value) ? value : double.NaN))
                .Where(x => x.h.Length > 0)
                .ToDictionary(x => x.h, x => x.v))
            .ToList();
        // The first rows are the last frames. Every row after them is a per-second row, and those
        // are reversed so the most recent comes first.
        var lastRows = rows.Take(Math.Min(last, rows.Count)).ToList();
        var seconds = rows.Skip(lastRows.Count).ToList();
        seconds.Reverse();
        // At least eight last frames are needed before the counters count as stopped. Fewer
        // identical rows are not taken as a stall.
        bool framesStopped = lastRows.Count >= 8 && lastRows
            .Select(x => string.Join(",", x.Values.Select(v => v.ToString(CultureInfo.InvariantCulture))))
            .Distinct().Count() == 1;

        double objectsLod = r.Number("FlightSimulator", "ObjectsLOD");
        double terrainLod = r.Number("FlightSimulator", "TerrainLOD");

        double packages;
        return new SimCrash
        {
            File = path,
            At = at,
            Build = r.Get("Engine", "BuildVersion"),
            Store = r.Bool("Engine", "IsMSIXVC") ?? false,
            ExitApp = r.Bool("Engine", "ExitApp") ?? false,
            Where = r.Get("LastKnownDump", "Where"),
            Code = code.ToLowerInvariant(),
            RunningS = double.IsFinite(runningMs) ? runningMs / 1000d : double.NaN,
            Frames = frames,
            AvgFps = double.IsFinite(runningMs) && runningMs > 1000d && double.IsFinite(frames)
                ? Math.Round(frames / (runningMs / 1000d)) : double.NaN,
            Aircraft = r.Get("FlightSimulator", "UserContainerTitle"),
            Lat = r.Number("FlightSimulator", "Latitude"),
            Lon = r.Number("FlightSimulator", "Longitude"),
            AltFt = r.Number("FlightSimulator", "Altitude"),
            OnGround = r.Bool("FlightSimulator", "IsOnGround"),
            GameMode = r.Get("FlightSimulator", "GameMode"),
            LastStates = r.Get("FlightSimulator", "LastStates"),
            Scene = r.Get("UI_Scene", "CurrentScene"),
            Departure = PlanIcao(r.Entries("FlightSimulator_FlightPlan")
                .FirstOrDefault(kv => kv.Key == "Departure").Value ?? ""),
            Arrival = PlanIcao(r.Entries("FlightSimulator_FlightPlan")
                .FirstOrDefault(kv => kv.Key == "Arrival").Value ?? ""),
            Packages = (int)(double.IsFinite(packages = r.Number("FlightSimulator", "NumRegisteredPackages"))
                ? packages : 0d),
            SystemGb = Gb(r.Number("MemoryTrace", "SystemMemory")),
            PeakGb = Gb(r.Number("MemoryTrace", "PeakAllocMem")),
            InUseGb = Gb(r.Number("MemoryTrace", "PhysicalMem")),
            PageFileGb = Gb(r.Number("MemoryTrace", "SwapFile")),
            VideoGb = Gb(r.Number("MemoryTrace", "GPUMem")),
            VideoBudgetGb = Gb(r.Number("Renderer", "VideoMemoryBudget")),
            Gpu = r.Get("Hardware", "GPUName"),
            Cpu = r.Get("Hardware", "Brand").Replace("(R)", "").Replace("(TM)", "")
                .Replace("12th Gen ", "").Trim(),
            Driver = DriverText(r.Get("Hardware", "DriverVersion")),
            Hags = r.Get("Hardware", "HWS_Enabled") switch
            {
                "1" => true,
                "0" => false,
                _ => null
            },
            Vr = !r.Get("Renderer", "VR_State").Equals("Inactive", StringComparison.OrdinalIgnoreCase)
                && r.Get("Renderer", "VR_State").Length > 0,
            Screen = screen,
            TerrainLod = double.IsFinite(terrainLod) ? (int)Math.Round(terrainLod * 100d) : 0,
            ObjectsLod = double.IsFinite(objectsLod) ? (int)Math.Round(objectsLod * 100d) : 0,
            Wasm = wasm,
            Addons = addons,
            Connected = connected,
            Stack = stack,
            Steps = StepsFrom(r.Entries("FlightSimulator_States")),
            Seconds = seconds,
            FramesStopped = framesStopped,
        };
    }

    private static readonly (string Fragment, string Name)[] KnownPrograms =
    {
        ("ChasePlane", "ChasePlane"),
        ("ZensaVio", "ZENSAVIO"),
        ("ZENSAVIO", "ZENSAVIO"),
        ("Active Sky", "Active Sky"),
        ("ActiveSky", "Active Sky"),
        ("Flow", "Flow"),
        ("FSRealistic", "FSRealistic Pro"),
        ("FCR", "FCR"),
        ("Navigraph", "Navigraph"),
        ("MobiFlight", "MobiFlight"),
        ("Couatl", "GSX"),
        ("GSX", "GSX"),
        ("Volanta", "Volanta"),
        ("LittleNavmap", "Little Navmap"),
        ("Little Navmap", "Little Navmap"),
        ("SayIntentions", "SayIntentions"),
        ("BeyondATC", "BeyondATC"),
        ("Lorby", "Lorby"),
        ("SimBrief", "SimBrief"),
        ("Fenix", "Fenix"),
        ("PMDG", "PMDG"),
        ("SimDashboard", "SimDashboard"),
        ("FSUIPC", "FSUIPC"),
        ("Spad", "SPAD.neXt"),
        ("SPAD", "SPAD.neXt"),
    };
}
