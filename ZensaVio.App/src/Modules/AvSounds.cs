using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.App.Modules;

/// <summary>
/// SOUNDS - saved sound shapes: cleaning them up, fitting them to the listening
/// device, describing them and sharing them as small text files.
/// </summary>
public static class AvSounds
{
    public static readonly string[] BandTypes = ["lowcut", "lowshelf", "bell", "narrow", "highshelf", "highcut"];
    public static readonly string[] Listens = ["quiet", "normal", "loud"];
    public static readonly string[] ListenDevices = ["headphones", "tv", "tvsub", "speakers"];
    public static readonly Dictionary<string, double[]> DeviceCurves = new()
    {
        ["headphones"] = [0, 0, 0, 0, 0, 0, -1, -2, -1, 0],
        ["tv"] = [-5, -2, 3, 2, 0, 0, 0, 0, 1, 0],            // tv: bass slim, voice a shade forward
        ["tvsub"] = [0, 0, 3, 2, 0, 0, 0, 0, 1, 0],          // with a sub: keep the bass, voice forward
        ["speakers"] = [-4, -1, 2, 0, -1, 0, 0, 0, 0, 0]
    };
    public const int MaxBands = 10, MaxSounds = 40, MaxShareBytes = 65536, MaxName = 40;

    private static readonly JsonSerializerOptions Out = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
    };

    private static double R(double v, double lo, double hi, double step)
    {
        // NaN or infinity becomes 0, clamped into range, so a range that excludes zero (such as 20
        // to 20000) ends at its lower bound.
        if (!double.IsFinite(v)) return Math.Clamp(0, lo, hi);
        // The value is rounded to the step first and clamped second, so the result always lies
        // within lo and hi. Example: 12.3 with step 0.5 becomes 12.5, then clamps to 12.
        return Math.Clamp(Math.Round(v / step) * step, lo, hi);
    }

    public static bool IsCut(string type) => type is "lowcut" or "highcut";

    /// <summary>Clean a sound up before keeping it. Old values, odd bands, empty names.</summary>
    public static SoundDef Clean(SoundDef s)
    {
        s.Name = CleanName(s.Name);
        s.From = (s.From ?? "").Trim();
        if (s.From.Length > 30) s.From = s.From[..30];
        var simple = new double[SimSound.Bands.Length];
        // Missing or extra sliders are handled here: the array always ends up with one entry per
        // SimSound band, and missing ones are 0.
        for (var i = 0; i < simple.Length && s.Simple != null && i < s.Simple.Length; i++) simple[i] = R(s.Simple[i], -12, 12, 0.5);
        s.Simple = simple;
        s.Bands = (s.Bands ?? []).Where(b => b != null).Take(MaxBands).Select(b => new BandDef
        {
            Type = BandTypes.Contains(b.Type) ? b.Type : "bell",
            Freq = R(b.Freq, 20, 20000, 1),
            // A cut band has nothing to raise or lower, so its gain stays at 0.
            Gain = IsCut(b.Type) ? 0 : R(b.Gain, -18, 18, 0.5),
            Width = R(b.Width, 0.05, 4, 0.05),
            On = b.On
        }).ToList();
        s.Loud = CleanLoud(s.Loud);
        s.Stereo = CleanStereo(s.Stereo);
        s.Volume = R(s.Volume, -24, 12, 0.5);
        return s;
    }

    public static LoudDef CleanLoud(LoudDef? l)
    {
        l ??= new LoudDef();
        return new LoudDef
        {
            Even = l.Even,
            Threshold = R(l.Threshold, -40, 0, 1),
            Ratio = R(l.Ratio, 1, 8, 0.5),
            Attack = R(l.Attack, 1, 100, 1),
            Release = R(l.Release, 20, 1000, 10),
            Makeup = R(l.Makeup, 0, 12, 0.5),
            Ceiling = l.Ceiling,
            CeilingDb = R(l.CeilingDb, -12, 0, 0.5),
            Fuller = l.Fuller,
            Listen = Listens.Contains(l.Listen) ? l.Listen : "quiet"
        };
    }

    public static StereoDef CleanStereo(StereoDef? st)
    {
        st ??= new StereoDef();
        return new StereoDef
        {
            Balance = R(st.Balance, -100, 100, 1),
            Width = R(st.Width, 0, 200, 5),
            Blend = st.Blend,
            BlendAmount = R(st.BlendAmount, 0, 100, 5),
            Mono = st.Mono,
            Swap = st.Swap
        };
    }

    /// <summary>
    /// The sound the module plays: a copy of the shape with this pilot's own
    /// loudness and stereo, and the listen device's own curve. Never mutates the
    /// saved sound. On a tv the low lifts are moved up out of the deep bass.
    /// </summary>
    public static SoundDef WithMine(SoundDef s, LoudDef? loud, StereoDef? stereo, string listen = "")
    {
        // The bands are copied one by one so that MoveLowLifts can change gains without touching
        // the saved sound. Loud and stereo are taken from the arguments and not cleaned here.
        var copy = new SoundDef
        {
            Id = s.Id, Name = s.Name, From = s.From, Detailed = s.Detailed, Simple = (double[])s.Simple.Clone(),
            Bands = s.Bands.Select(b => new BandDef { Type = b.Type, Freq = b.Freq, Gain = b.Gain, Width = b.Width, On = b.On }).ToList(),
            Volume = s.Volume, Loud = loud, Stereo = stereo, Device = DeviceBands(listen)
        };
        // The lifts are moved after the copy is made, so only the copy is changed.
        if (listen == "tv") MoveLowLifts(copy);
        return copy;
    }

    /// <summary>Low lifts move up towards the speech band, at a reduced depth.</summary>
    public static void MoveLowLifts(SoundDef s)
    {
        if (!s.Detailed)
        {
            var simple = s.Simple;
            // With fewer than three sliders there is nowhere to move a lift to, so the shape is
            // left as it is.
            if (simple.Length < 3) return;
            // the moved lift never rises above the shape's own peak
            var peak = simple.Max();
            // Half of a positive first slider and a quarter of a positive second slider go into
            // the lift. Example: sliders 6, 4 give a lift of 3 + 1 = 4 dB. Cuts (negative values)
            // are left where they are.
            var lift = Math.Max(0, simple[0]) * 0.5 + Math.Max(0, simple[1]) * 0.25;
            if (simple[0] > 0) simple[0] = 0;
            if (simple[1] > 0) simple[1] *= 0.5;
            // The third slider is only ever raised, never lowered, even when it already sits above
            // the peak.
            if (lift > 0) simple[2] = Math.Max(simple[2], Math.Min(peak, simple[2] + lift));
            return;
        }
        var top = s.Bands.Where(b => b.On && !IsCut(b.Type)).Select(b => b.Gain).DefaultIfEmpty(0).Max();
        var moved = 0d;
        foreach (var band in s.Bands.Where(b => b.On && !IsCut(b.Type) && b.Gain > 0 && b.Freq < 90))
        {
            // Bands under 45 Hz lose all their gain; bands from 45 up to 90 Hz keep half.
            var keep = band.Freq < 45 ? 0 : 0.5;
            // Only half of the removed gain is carried up, and it is pooled over all moved bands.
            // Example: a +6 dB band at 60 Hz keeps 3 dB and adds 1.5 dB to the pool; a +4 dB band
            // at 30 Hz keeps 0 and adds 2 dB.
            moved += band.Gain * (1 - keep) * 0.5;
            band.Gain *= keep;
        }
        // The new 125 Hz bell is capped at the loudest gain the shape had before the move, and at
        // 0 when every gain was at or below zero, so the move never adds a new peak.
        if (moved > 0) s.Bands.Add(new BandDef { Type = "bell", Freq = 125, Gain = Math.Min(Math.Max(top, 0), moved), Width = 1, On = true });
    }

    /// <summary>The listen device's own curve as bands; empty for an unknown device.</summary>
    public static List<BandDef> DeviceBands(string listen)
        => DeviceCurves.TryGetValue(listen ?? "", out var c) ? FromSimple(c) : [];

    public static string CleanName(string? name)
    {
        var n = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Trim runs again after cutting, so the name does not end in a space left by the cut.
        if (n.Length > MaxName) n = n[..MaxName].Trim();
        return n.Length == 0 ? "My sound" : n;
    }

    /// <summary>
    /// The simple shape as bands - one bell per slider, at its own Hz. Sliders at
    /// (nearly) zero give no band.
    /// </summary>
    public static List<BandDef> FromSimple(IReadOnlyList<double> gains)
        => SimSound.Bands.Select((f, i) => new BandDef { Type = "bell", Freq = f, Gain = i < gains.Count ? gains[i] : 0d, Width = 1d, On = true })
            .Where(b => Math.Abs(b.Gain) >= 0.05).ToList();

    /// <summary>
    /// The bands a sound is played with - its simple shape as bands, or its own
    /// bands that are switched on.
    /// </summary>
    public static List<BandDef> Playing(SoundDef s)
        => s.Detailed ? s.Bands.Where(b => b.On).ToList() : FromSimple(s.Simple);

    /// <summary>
    /// FULLER - a low and a high shelf, raised most for quiet listening and least
    /// for loud.
    /// </summary>
    public static List<BandDef> Fuller(LoudDef l) => l.Fuller ? l.Listen switch
    {
        "loud" => [new BandDef { Type = "lowshelf", Freq = 100, Gain = 1.5, Width = 2 }, new BandDef { Type = "highshelf", Freq = 8000, Gain = 0.5, Width = 2 }],
        "normal" => [new BandDef { Type = "lowshelf", Freq = 100, Gain = 3, Width = 2 }, new BandDef { Type = "highshelf", Freq = 8000, Gain = 1.5, Width = 2 }],
        _ => [new BandDef { Type = "lowshelf", Freq = 100, Gain = 6, Width = 2 }, new BandDef { Type = "highshelf", Freq = 8000, Gain = 3, Width = 2 }]
    } : [];

    /// <summary>
    /// The first ten hex characters of a GUID are used.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    public static string UniqueName(string name, IEnumerable<string> taken)
    {
        var names = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        name = CleanName(name);
        if (!names.Contains(name)) return name;
        // The loop always ends, because taken is finite and so some numbered name must be free.
        // The comparison ignores case, so "Bass" clashes with "bass".
        for (var n = 2; ; n++)
        {
            var candidate = $"{name} ({n})";
            if (!names.Contains(candidate)) return candidate;
        }
    }

    public static SoundDef FromCurve(string kindName, double[] gains, double volume, string? shape)
        => Clean(new SoundDef { Id = NewId(), Name = shape ?? kindName, Simple = (double[])gains.Clone(), Volume = volume });

    /// <summary>
    /// A plain-English description of what a sound does - shape, level handling,
    /// stereo.
    /// </summary>
    public static string Summary(SoundDef s)
    {
        var bands = Playing(s);
        // low end sits under 300 Hz, top from 4 kHz up
        var lows = bands.Where(x => x.Freq < 300 && !IsCut(x.Type)).Sum(x => x.Gain);
        var highs = bands.Where(x => x.Freq >= 4000 && !IsCut(x.Type)).Sum(x => x.Gain);
        var wiggles = new List<string>();
        if (lows >= 1) wiggles.Add("more low end"); else if (lows <= -1) wiggles.Add("less low end");
        if (highs >= 1) wiggles.Add("more top"); else if (highs <= -1) wiggles.Add("less top");
        var bits = new List<string>
        {
            bands.Count == 0 ? "No shape" : $"{bands.Count} band{(bands.Count == 1 ? "" : "s")}" + (wiggles.Count > 0 ? ", " + string.Join(" and ", wiggles) : "") + "."
        };
        if (s.Loud.Even) bits.Add("Evening out on.");
        if (s.Loud.Fuller) bits.Add("Fuller when quiet.");
        if (s.Stereo.Blend) bits.Add("Blended for headphones.");
        if (s.Stereo.Mono) bits.Add("Both ears the same.");
        return string.Join(" ", bits);
    }

    public static string Export(IReadOnlyList<SoundDef> sounds, IReadOnlyDictionary<string, string> kinds, string pilot, string version, bool shape = true, bool loud = true, bool stereo = true)
    {
        // Each sound's loudness, stereo, Id and From are never written to the file; only the shape
        // fields are sent.
        var sent = sounds.Select(s => new Dictionary<string, object?>
        {
            ["name"] = s.Name,
            ["detailed"] = shape && s.Detailed,
            ["simple"] = shape ? s.Simple : new double[SimSound.Bands.Length],
            // sent empty instead of absent when the shape is left out
            ["bands"] = shape ? s.Bands.Select(b => new Dictionary<string, object?> { ["type"] = b.Type, ["freq"] = b.Freq, ["gain"] = b.Gain, ["width"] = b.Width, ["on"] = b.On }).ToList() : new List<Dictionary<string, object?>>(),
            ["volume"] = shape ? s.Volume : 0d
        }).ToList();
        // ReadShared only checks that the marker is present, not what its value is.
        var doc = new Dictionary<string, object?> { ["zensavioSound"] = 1, ["app"] = $"ZENSAVIO {version}" };
        if (pilot.Trim().Length > 0) doc["from"] = pilot.Trim();
        doc["sounds"] = sent;
        if (kinds is { Count: > 0 }) doc["kinds"] = kinds;
        // WhenWritingDefault drops fields that are false or zero, such as a detailed flag of
        // false.
        return JsonSerializer.Serialize(doc, Out);
    }

    /// <summary>What a file tried to send. Sounds null means it is no good: Refusal says why.</summary>
    public sealed record Shared(List<SoundDef>? Sounds, Dictionary<string, string> Kinds, string From, string Refusal);

    public static Shared ReadShared(byte[] bytes)
    {
        // Every refusal comes back with null Sounds; callers test Sounds, not Refusal, to tell a
        // good file from a bad one.
        Shared No(string why) => new(null!, [], "", why);
        if (bytes.Length > MaxShareBytes) return No("That file is too big to be a sound file. A shared sound is a small text file.");
        // a program or an archive would decode to text too
        if (bytes.Length >= 2 && ((bytes[0] == 0x4D && bytes[1] == 0x5A) || (bytes[0] == 0x50 && bytes[1] == 0x4B))) return No("That's a program or a zip, not a sound file. ZENSAVIO only imports plain text.");
        string text;
        // The encoder is set to throw on invalid bytes instead of putting in replacement
        // characters, so a binary file is refused rather than read as garbled text.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return No("That file isn't plain text, so it isn't a sound file."); }
        // A leading byte-order mark is removed here so that it does not reach the JSON parser.
        text = text.TrimStart('\uFEFF');
        // Only tab, line feed and carriage return may appear as control characters; any other one
        // means the file is not text.
        if (text.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')) return No("That file has bytes in it that aren't text, so it isn't a sound file.");
        JsonDocument doc;
        // A low nesting limit stops a deeply nested file before any of its contents are read.
        try { doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 12 }); }
        catch (JsonException) { return No("That isn't a ZENSAVIO sound file."); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("zensavioSound", out _) || !root.TryGetProperty("sounds", out var raw) || raw.ValueKind != JsonValueKind.Array) return No("That isn't a ZENSAVIO sound file.");
            var from = Str(root, "from"); if (from.Length > 30) from = from[..30];
            var sounds = new List<SoundDef>();
            // Items that are not objects still count towards the MaxSounds limit, because Take
            // runs before they are skipped.
            foreach (var e in raw.EnumerateArray().Take(MaxSounds))
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                var s = new SoundDef { Id = NewId(), Name = Str(e, "name"), From = from, Detailed = Bool(e, "detailed"), Volume = Num(e, "volume") };
                if (e.TryGetProperty("simple", out var sim) && sim.ValueKind == JsonValueKind.Array) s.Simple = sim.EnumerateArray().Take(SimSound.Bands.Length).Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0).ToArray();
                // A band counts as on unless it says false, so a band with no "on" field is
                // switched on.
                if (e.TryGetProperty("bands", out var bds) && bds.ValueKind == JsonValueKind.Array) s.Bands = bds.EnumerateArray().Where(b => b.ValueKind == JsonValueKind.Object).Take(MaxBands).Select(b => new BandDef { Type = Str(b, "type"), Freq = Num(b, "freq"), Gain = Num(b, "gain"), Width = Num(b, "width", 1), On = !(b.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.False) }).ToList();
                // When a field is missing, these defaults are used; Clean then brings every value
                // into its range.
                if (e.TryGetProperty("loud", out var lo) && lo.ValueKind == JsonValueKind.Object) s.Loud = new LoudDef { Even = Bool(lo, "even"), Threshold = Num(lo, "threshold", -24), Ratio = Num(lo, "ratio", 3), Attack = Num(lo, "attack", 10), Release = Num(lo, "release", 200), Makeup = Num(lo, "makeup", 4), Ceiling = !(lo.TryGetProperty("ceiling", out var c) && c.ValueKind == JsonValueKind.False), CeilingDb = Num(lo, "ceilingDb", -1), Fuller = Bool(lo, "fuller"), Listen = Str(lo, "listen") };
                if (e.TryGetProperty("stereo", out var st) && st.ValueKind == JsonValueKind.Object) s.Stereo = new StereoDef { Balance = Num(st, "balance"), Width = Num(st, "width", 100), Blend = Bool(st, "blend"), BlendAmount = Num(st, "blendAmount", 30), Mono = Bool(st, "mono"), Swap = Bool(st, "swap") };
                // Every imported sound goes through Clean, so out-of-range numbers, unknown band
                // types and empty names never get past this point.
                sounds.Add(Clean(s));
            }
            // A file with only broken or non-object entries is refused, the same as one with an
            // empty list.
            if (sounds.Count == 0) return No("That sound file has no sounds in it.");
            // kinds may point at sounds this file didn't send - keep only what lands somewhere
            var kinds = new Dictionary<string, string>();
            if (root.TryGetProperty("kinds", out var k) && k.ValueKind == JsonValueKind.Object)
                foreach (var p in k.EnumerateObject())
                    if (AvModule.Groups.Any(g => g.Item1 == p.Name) && p.Value.ValueKind == JsonValueKind.String && sounds.Any(s => s.Name == p.Value.GetString()))
                        kinds[p.Name] = p.Value.GetString()!;
            return new Shared(sounds, kinds, from, "");
        }
    }

    private static string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static bool Bool(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    private static double Num(JsonElement e, string n, double def = 0) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && double.IsFinite(v.GetDouble()) ? v.GetDouble() : def;
}
