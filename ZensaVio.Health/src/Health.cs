using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace ZensaVio.Health;

/// <summary>A program found, from what its file names say, in the process the sim ran in.</summary>
public sealed record LoadedProgram(string Name, string File, bool Hook, string Why);

/// <summary>
/// A crash as Windows recorded it, which is the record that isn't the sim's own: it wasn't written
/// by something that was in the middle of dying. The facts in it are the occurrence's own, and
/// nothing rounds or renames them.
/// </summary>
public sealed class WindowsCrash
{
    public string Folder { get; init; } = "";
    public DateTime At { get; init; }
    public string App { get; init; } = "";
    public string Version { get; init; } = "";
    public string FaultModule { get; init; } = "";
    public string Code { get; init; } = "";
    public string Offset { get; init; } = "";
    public string Bucket { get; init; } = "";
    public string AppPath { get; init; } = "";
    public int ModuleCount { get; init; }
    /// <summary>What Windows had loaded into the sim's process, exactly as Windows named it.</summary>
    public IReadOnlyList<string> Modules { get; init; } = [];
    public int OsBuild { get; init; }
    public int OsUbr { get; init; }

    /// <summary>The known programs among the listed modules.</summary>
    public IReadOnlyList<LoadedProgram> Programs => KnownCode.Programs(Modules);

    /// <summary>
    /// Only the file name is compared, so a full path works; null counts as no name and never
    /// matches.
    /// </summary>
    public static bool IsSim2024(string app) => Path.GetFileName(app ?? "").StartsWith("FlightSimulator2024", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where Windows keeps its own record of an abnormal ending.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER", "ReportArchive");

    public static List<WindowsCrash> ReadAll(string? root = null)
    {
        var r = new List<WindowsCrash>();
        root ??= DefaultRoot;
        IEnumerable<string> dirs;
        // The listing is materialised inside the try so that errors raised while enumerating are
        // caught here too. A missing root yields no reports, not an error.
        try { dirs = Directory.Exists(root) ? Directory.EnumerateDirectories(root, "AppCrash_FlightSimulator*").ToList() : []; }
        catch (Exception e) { Trace.TraceWarning($"health: Windows' crash reports could not be listed: {root}: {e.GetType().Name}: {e.Message}"); return r; }
        foreach (string d in dirs)
        {
            string f = Path.Combine(d, "Report.wer");
            try
            {
                // A crash folder without a Report.wer is skipped quietly; any other failure skips
                // only that one folder.
                if (!File.Exists(f)) continue;
                // The report is read as UTF-16 little-endian text.
                var c = Parse(SimCrash.ReadShared(f, Encoding.Unicode), d);
                if (c != null) r.Add(c);
            }
            catch (Exception e) { Trace.TraceWarning($"health: a Windows crash report could not be read: {f}: {e.GetType().Name}: {e.Message}"); }
        }
        // Newest first. This order also decides which report wins a tie in For.
        return r.OrderByDescending(w => w.At).ToList();
    }

    /// <summary>
    /// Windows' report of a crash. Each entry on its own line: <c>Name=Value</c>, the module list
    /// <c>LoadedModule[n]</c>. Null when the crash was not the sim's.
    /// </summary>
    public static WindowsCrash? Parse(string text, string folder = "")
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var mods = new SortedDictionary<int, string>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            int i = raw.IndexOf('=');
            // Lines with no '=' or with '=' first have no name and are skipped.
            if (i <= 0) continue;
            // The split is at the first '=', so a value may itself contain '='.
            string k = raw[..i].Trim(), v = raw[(i + 1)..].Trim();
            // 13 is the length of "LoadedModule[", so "LoadedModule[7]" leaves "7]", trims to "7"
            // and files the value under index 7. The sorted dictionary keeps modules in index
            // order, not line order. A repeated index keeps the last value.
            if (k.StartsWith("LoadedModule[", StringComparison.OrdinalIgnoreCase) && int.TryParse(k[13..].TrimEnd(']'), out int o)) mods[o] = v;
            else d[k] = v;
        }
        // What Windows knew about itself, in pairs: the name of a fact then its value.
        // The build number is one of them.
        var os = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only OsInfo pairs 0 to 31 are read. An index with its Key or its Value missing is
        // dropped.
        for (int n = 0; n < 32; n++)
            if (d.TryGetValue($"OsInfo[{n}].Key", out string? k) && d.TryGetValue($"OsInfo[{n}].Value", out string? v)) os[k] = v;
        // The report's signature: what each part names and what it carried, in the same pairs.
        var sig = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only Sig pairs 0 to 15 are read, and only when both Name and Value are present.
        for (int n = 0; n < 16; n++)
            if (d.TryGetValue($"Sig[{n}].Name", out string? k) && d.TryGetValue($"Sig[{n}].Value", out string? v)) sig[k] = v;
        // AppName wins. The signature's "Application Name" is used only when AppName is absent.
        string app = d.GetValueOrDefault("AppName") ?? sig.GetValueOrDefault("Application Name") ?? "";
        if (!IsSim2024(app)) return null;                              // another program's crash, not the sim's
        // EventTime is Windows' file-time: units of 100 nanoseconds since 1 Jan 1601, UTC.
        DateTime at = long.TryParse(d.GetValueOrDefault("EventTime"), out long ft) && ft > 0 ? DateTime.FromFileTimeUtc(ft) : default;
        string offset = sig.GetValueOrDefault("Exception Offset") ?? "";
        // The "0x" prefix is stripped before parsing because the hex number style does not accept
        // it.
        string hex = offset.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? offset[2..] : offset;
        // Offsets are rewritten as upper-case hex with no leading zeros: "0x00001a2B" becomes
        // "0x1A2B". An offset that does not parse is kept exactly as written.
        if (long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long ov)) offset = "0x" + ov.ToString("X", CultureInfo.InvariantCulture);
        return new WindowsCrash
        {
            Folder = folder, At = at,
            App = app, Version = sig.GetValueOrDefault("Application Version") ?? "",
            FaultModule = sig.GetValueOrDefault("Fault Module Name") ?? "",
            Code = (sig.GetValueOrDefault("Exception Code") ?? "").ToLowerInvariant(),
            Offset = offset,
            Bucket = d.GetValueOrDefault("Response.BucketId") ?? "",
            AppPath = d.GetValueOrDefault("AppPath") ?? "",
            ModuleCount = mods.Count, Modules = mods.Values.ToList(),
            OsBuild = int.TryParse(os.GetValueOrDefault("verbld"), out int b) ? b : 0,
            OsUbr = int.TryParse(os.GetValueOrDefault("ubr"), out int u) ? u : 0,
        };
    }

    /// <summary>The record that is about this crash: Windows files every crash it sees, and only one of them is this one.</summary>
    public static WindowsCrash? For(SimCrash c, IEnumerable<WindowsCrash> all) => all
        .Where(w => Math.Abs((w.At - c.At).TotalSeconds) <= 120)
        .OrderBy(w => Math.Abs((w.At - c.At).TotalSeconds)).FirstOrDefault();
}

/// <summary>
/// What programs the sim had loaded, and what is known about them — by the names of their files,
/// which is what is known: not by opening them, not by running anything.
///
/// A file name is no proof of what code is in the file — it is proof of what the file *says* it
/// is, which is the same thing the report gives: what Windows was told the program was.
/// </summary>
public static class KnownCode
{
    /// <summary>Programs recognised by a part of their file names; the hooks go into what the sim draws.</summary>
    static readonly (string Match, string Group, bool Hook, string Why)[] Known =
    [
        ("rtsshooks", "RivaTuner", true, "draws its frame counter over the sim"),
        ("gameoverlayrenderer", "Steam overlay", true, "draws Steam's overlay over the sim"),
        ("discordhook", "Discord overlay", true, "draws Discord's overlay over the sim"),
        ("nvcamera", "NVIDIA overlay", true, "draws NVIDIA's overlay over the sim"),
        ("nvspcap", "NVIDIA overlay", true, "records or draws NVIDIA's overlay over the sim"),
        ("gfexperience", "NVIDIA overlay", true, "draws NVIDIA's overlay over the sim"),
        ("rtssvkhooks", "RivaTuner", true, "draws its frame counter over the sim"),
        ("obs-vulkan", "OBS", true, "captures the sim for streaming"),
        ("graphics-hook", "OBS", true, "captures the sim for streaming"),
        ("reshade", "ReShade", true, "changes how the sim draws"),
        ("dxgi.dll", "ReShade or another graphics mod", true, "sits between the sim and the graphics driver"),
        ("medalhook", "Medal", true, "captures the sim for clips"),
        ("overwolf", "Overwolf", true, "draws its overlay over the sim"),
        ("xsplit", "XSplit", true, "captures the sim for streaming"),
        ("\\cp.dll", "ChasePlane", true, "runs its camera code inside the sim"),
        // Programs that are loaded but don't go into what the sim draws — named so the
        // list is the whole truth, and so they aren't mistaken for the ones that are blamed.
        ("nvtelemetry", "NVIDIA telemetry", false, "NVIDIA's usage reporting"),
        ("bitdefender", "Bitdefender", false, "your antivirus, scanning what the sim does"),
        ("antimalware_provider", "Antivirus", false, "your antivirus, scanning what the sim does"),
        ("avast", "Avast", false, "your antivirus, scanning what the sim does"),
        ("avg", "AVG", false, "your antivirus, scanning what the sim does"),
        ("filesyncshell", "OneDrive", false, "adds itself to Windows' file boxes"),
        ("coresync", "Adobe Creative Cloud", false, "adds itself to Windows' file boxes"),
        ("mdnsnsp", "Bonjour", false, "Apple's network finder"),
        ("logitech", "Logitech", false, "Logitech's software"),
        ("razer", "Razer", false, "Razer's software"),
        ("corsair", "Corsair iCUE", false, "Corsair's software"),
        ("fsuipc", "FSUIPC", false, "a sim tool"),
    ];

    /// <summary>What each exception code Windows records means, in plain words.</summary>
    static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["c0000005"] = "an access violation: the sim tried to use memory it had no right to",
        ["c0000194"] = "a possible deadlock: part of the sim was left waiting on something that never came",
        ["c0000409"] = "a fail-fast: the sim found something wrong with itself and stopped at once",
        ["c00000fd"] = "a stack overflow: the sim ran out of room for what it was working through",
        ["c0000374"] = "heap corruption: the sim found its memory bookkeeping damaged",
        ["c000001d"] = "an illegal instruction: the processor was asked to do something it can't",
        ["c0000602"] = "a fail-fast report from inside the sim",
        ["e06d7363"] = "an error raised by code running in the sim, its own or an add-on's, that nothing handled",
        ["80000003"] = "a breakpoint: code running in the sim reached a stop written into it",
        ["c0000142"] = "a code library (DLL) the sim loads failed to start",
    };

    /// <summary>
    /// The "0x" is removed anywhere in the string, so "0xC0000005" and "c0000005" both find the
    /// entry. Unknown or null codes give an empty string.
    /// </summary>
    public static string Code(string code) => Codes.GetValueOrDefault((code ?? "").Replace("0x", "", StringComparison.OrdinalIgnoreCase)) ?? "";

    /// <summary>The known programs in a list of loaded file names, hooks first, then by name.</summary>
    public static List<LoadedProgram> Programs(IEnumerable<string> modules)
    {
        var found = new Dictionary<string, LoadedProgram>(StringComparer.OrdinalIgnoreCase);
        foreach (string m in modules)
        {
            // All patterns are lower case, and Contains is ordinal, so the module name is lowered
            // to match.
            string low = m.ToLowerInvariant();
            foreach (var (match, group, hook, why) in Known)
            {
                // Each group is reported once, from the first module that matches it. A second
                // NVIDIA file adds nothing.
                if (!low.Contains(match) || found.ContainsKey(group)) continue;
                // dxgi.dll is loaded by everything that draws. A bare "dxgi.dll" with no folder
                // named, or the one in Windows' own folder, is not one to say anything about.
                if (match == "dxgi.dll" && (!low.Contains('\\') || low.Contains(@"\windows\"))) break;
                found[group] = new LoadedProgram(group, Path.GetFileName(m), hook, why);
                // One module maps to at most one program; the earliest matching entry in Known
                // takes it.
                break;
            }
        }
        // Ordering by the bool descending puts true first, so hooks come before the rest; names
        // break ties regardless of case.
        return found.Values.OrderByDescending(p => p.Hook).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Which known program a single loaded file belongs to, when this code is known at all.</summary>
    public static string Owner(string module)
    {
        // Only the bare file name, lowered and without extension, is compared, so folders never
        // affect the answer.
        string n = Path.GetFileNameWithoutExtension(module ?? "").ToLowerInvariant();
        // The sim's own files are checked first. A file named by a later prefix that also starts
        // this way is still the sim's.
        if (n.StartsWith("kittyhawk") || n.StartsWith("flightsimulator")) return "MSFS itself";
        if (n is "ntdll" or "kernel32" or "ucrtbase" or "msvcp140" or "kernelbase" or "user32" or "win32u" or "combase" or "vcruntime140") return "Windows";
        if (n.StartsWith("nvwgf") || n.StartsWith("nvlddmkm") || n.StartsWith("nvoglv") || n.StartsWith("nvapi")) return "the NVIDIA graphics driver";
        if (n.StartsWith("amdxx") || n.StartsWith("atidx") || n.StartsWith("amdx")) return "the AMD graphics driver";
        if (n.StartsWith("igd") || n.StartsWith("igxel")) return "the Intel graphics driver";
        // Any name starting "dxgi" lands here, including a third-party dxgi.dll, because only the
        // file name is looked at.
        if (n.StartsWith("d3d12") || n.StartsWith("dxgi")) return "DirectX";
        // An empty string means the owner is not known.
        return "";
    }
}

/// <summary>
/// What the sim was doing in the seconds before it ended.
/// </summary>
public enum CrashDoing
{
    Froze, SavingAsYouQuit, Closing,
    /// <summary>Started into a flight: the runway drawn and nothing else.</summary>
    LoadingIntoFlight,
    /// <summary>Loaded a saved flight back in: everything already drawn and moving, with a load on top.</summary>
    LoadingSavedFlight,
    ChoosingAircraft, InTheAir, OnTheGround, WorldMap, Loading, Unknown,
    /// <summary>The programs were still loading: there was no sim here yet.</summary>
    BeforeStart,
}

/// <summary>
/// What a stutter is put down to.
/// </summary>
public enum StutterCause
{
    None,
    /// <summary>The world keeps arriving as you move: scenery, traffic, frame reaching the graphics card.</summary>
    LoadIn,
    /// <summary>The aircraft already in the air changes for one drawn.</summary>
    NewAircraft,
    /// <summary>You move through the flight itself: physics and what camera sees.</summary>
    Moved,
    /// <summary>The view out of the aircraft changes: what is worked out and placed.</summary>
    ViewChange,
    /// <summary>A program is going in and changing what is drawn, each change calling back into it.</summary>
    AddonError,
    /// <summary>Too many large pictures held by the graphics card for it to hand back at once.</summary>
    VideoMemory,
    /// <summary>The same, but in the memory the processor and the graphics card are given together.</summary>
    PcMemory,
    /// <summary>A frame takes longer than the drawer's whole budget, by it or within it.</summary>
    GraphicsCard,
    /// <summary>What is on the roads and in the air around you is being drawn.</summary>
    Traffic,
    /// <summary>Work done on the processor, not in what is drawn.</summary>
    Processor,
    /// <summary>The programs and pictures read off the disk.</summary>
    Disk,
    /// <summary>The game's data being pulled in; sim-side, not the disk or the card.</summary>
    Streaming,
}
