using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using ZensaVio.Hangar;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>
///  ZENSAVIO's card in the sim's own screens. The package that ships with the app is copied
///  under LocalAppData and linked into MSFS 2024's Community folder by a junction.
///
///  While the sim is connected, the card is told whether the camera is in the aircraft and gets
///  a data file it reads; what the card has to say comes back through L: variables, a short
///  packed message at a time, which is acknowledged and then logged or kept for the state tile.
/// </summary>
public sealed class InSimUi
{
    public const string PackageName = "zensavio-ui";
    public const int DataSize = 65536;
    public const bool Quiet = true;
    private const int Slots = 32, SlotBytes = 6;

    /// <summary>What the card reported in one sim session: stalls keyed by where they happened,
    /// errors by their source.</summary>
    private sealed class Seen
    {
        public readonly Dictionary<string, Stalls> Stalls = new(StringComparer.Ordinal);
        public readonly Dictionary<string, Errors> Errors = new(StringComparer.Ordinal);
        public DateTime First = DateTime.MaxValue;
        public DateTime Last;
    }

    public sealed record Stalls(string Where, int Over250, int Over2s, int LongestMs, DateTime Last);
    public sealed record Errors(string From, int Count, string Last, DateTime At);

    private readonly Func<SimService> _sim;
    private readonly Action<string, string> _log;
    private readonly Action<string, object> _post;

    public static string Shipped  => Path.Combine(AppContext.BaseDirectory, "insim", PackageName);
    public static string Home     => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZensaVio", "insim");
    public static string Copy     => Path.Combine(Home, PackageName);
    public static string DataFile => Path.Combine(Copy, "html_ui", "ZensaVioUI", "data.json");

    private readonly object _gate = new();
    private string _lastBody = "";
    private long _seq;
    private string _session = "";
    private readonly Dictionary<string, Seen> _seen = new(StringComparer.Ordinal);

    private long _applySeq;
    private DateTime _applyAt;
    private UiPlan? _applyPlan;

    private bool _wasConnected;
    private bool _flyingSent;
    private DateTime _flyingAt, _writtenAt;
    private bool _flyingWas;
    private double _lastOut;
    private double _lastBeat = double.NaN;
    private DateTime _beatMovedAt;
    private DateTime _heardAt;                      // when the card last sent something that was read
    private bool _reading;
    private int _badSums;
    private (bool ok, string m, DateTime at)? _planResult;
    private static string? _said;

    /// <summary>The shipped package's identity, computed once per run.</summary>
    private static string? _shipNow;

    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private static readonly string[] Beat = ["L:ZENSAVIO_UI_HB", "L:ZENSAVIO_UI_OUT"];
    private static readonly string[] Letter = new[] { "OUT", "LEN", "SUM" }
        .Concat(Enumerable.Range(0, Slots).Select(i => "D" + i))
        .Select(n => "L:ZENSAVIO_UI_" + n)
        .ToArray();

    public InSimUi(Func<SimService> sim, Action<string, string> log, Action<string, object> post)
    {
        _sim = sim; _log = log; _post = post;
    }

    // -- the copy in the sim's install ----------------------------------------

    /// <summary>The copy's identity: SHA-256 over every shipped file's relative, lowercased path
    /// and its contents. A timestamp would change on every publish and every build restamp without
    /// the card changing at all.</summary>
    private static string ShipId(string dir)
    {
        using var h = System.Security.Cryptography.SHA256.Create();
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                                   .Where(Shipping).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // Paths are lowercased so the identity is the same whatever the case of the folder
            // names on disk.
            var rel = Encoding.UTF8.GetBytes(Path.GetRelativePath(dir, f).ToLowerInvariant());
            h.TransformBlock(rel, 0, rel.Length, null, 0);
            var body = File.ReadAllBytes(f);
            h.TransformBlock(body, 0, body.Length, null, 0);
        }
        h.TransformFinalBlock([], 0, 0);
        // Only the first 16 hex characters, 64 bits of the hash, are kept as the identity.
        return Convert.ToHexString(h.Hash!)[..16];
    }

    /// <summary>The files that are part of the card; layout.json, data.json and ship.txt are
    /// written into the copy.</summary>
    private static bool Shipping(string f)
    {
        var n = Path.GetFileName(f);
        return n is not ("layout.json" or "data.json" or "ship.txt");
    }

    /// <summary>
    ///  Makes sure the copy is linked into the sim's Community folder when on, and that our link
    ///  is gone when off. Returns what it did, or null; does nothing at all while the sim runs.
    /// </summary>
    public static string? Ensure(IEnumerable<Hangar.SimInstall> sims, bool simRunning, bool on)
    {
        var target = sims.FirstOrDefault(s => s.Id is "msfs2024" && s.Community.Length > 0 && Directory.Exists(s.Community));
        // Never touches Community while the sim runs, since the sim may hold the package's files
        // open.
        if (target == null || simRunning) return null;
        var link = Path.Combine(target.Community, PackageName);

        // Link target and copy compared as full paths, a trailing separator trimmed.
        var here = Junction.IsLink(link) && Junction.Target(link) is { } t0
            && string.Equals(Path.GetFullPath(t0).TrimEnd(Path.DirectorySeparatorChar),
                             Path.GetFullPath(Copy).TrimEnd(Path.DirectorySeparatorChar),
                             StringComparison.OrdinalIgnoreCase);

        if (!on)
        {
            // Only our own junction is removed; anything else under that name is left alone.
            if (!here) return null;
            Junction.Remove(link);
            return $"ZENSAVIO's card in the sim's screens: its link taken out of Community ({link}); the files stay in {Copy}";
        }
        if (!Directory.Exists(Shipped)) return null;    // nothing shipped to copy from
        string? said = null;

        // Compared by content, not by date: a rebuild that restamps files without changing
        // them copies nothing.
        var want = ShipId(Shipped);
        var have = File.Exists(Path.Combine(Copy, "ship.txt")) ? File.ReadAllText(Path.Combine(Copy, "ship.txt")).Trim() : "";
        // A copy missing its layout.json is rebuilt even when the identity matches.
        if (have != want || !File.Exists(Path.Combine(Copy, "layout.json")))
        {
            // Built beside the copy and moved into place, so the sim never reads a half-finished card.
            Directory.CreateDirectory(Home);
            var grow = Copy + ".new";
            var old  = Copy + ".old";
            // A leftover from an interrupted build is discarded before starting again.
            if (Directory.Exists(grow)) Directory.Delete(grow, true);
            CopyTree(Shipped, grow);
            // The data file is created at its full fixed size here, since Tick only ever writes
            // into a file that exists.
            WriteData(Path.Combine(grow, "html_ui", "ZensaVioUI", "data.json"), "{\"seq\":0}");
            // Written after the data file so the layout lists data.json with its size and date.
            WriteLayout(grow);
            // ship.txt is written last, so a build that fails partway leaves no identity claiming
            // it is complete.
            File.WriteAllText(Path.Combine(grow, "ship.txt"), want);
            if (Directory.Exists(Copy))
            {
                // The old copy is moved aside rather than deleted first, so the copy's path is
                // empty only between the two moves.
                if (Directory.Exists(old)) Directory.Delete(old, true);
                Directory.Move(Copy, old);
            }
            Directory.Move(grow, Copy);
            if (Directory.Exists(old)) Directory.Delete(old, true);
            said = $"ZENSAVIO's card in the sim's screens: version {want} copied into {Copy}";
        }
        if (here) return said;
        // Anything else already in Community under the package name is left untouched, and the
        // notice is only reported once in a row.
        if (Directory.Exists(link) || File.Exists(link))
            return Once($"Community already has a {PackageName} that isn't ZENSAVIO's link: left as it is");
        Junction.Create(link, Copy);
        return (said is null ? "" : said + "; ") + $"linked into MSFS 2024's Community ({link})";
    }

    /// Returns the text only the first time in a row it is given.
    private static string? Once(string text)
    {
        // Only compares with the last text given, so alternating texts are each returned every
        // time.
        if (_said == text) return null;
        _said = text;
        return text;
    }

    /// <summary>
    ///  True while the copy in place differs from the package shipped with this build, as told
    ///  by the identity recorded in ship.txt.
    /// </summary>
    public static bool Waiting()
    {
        try
        {
            if (!Directory.Exists(Shipped)) return false;
            // Hashing every shipped file is done once per run; the result is cached for later
            // calls.
            _shipNow ??= ShipId(Shipped);
            var have = File.Exists(Path.Combine(Copy, "ship.txt")) ? File.ReadAllText(Path.Combine(Copy, "ship.txt")).Trim() : "";
            // A missing or empty ship.txt means there is no copy yet, which doesn't count as
            // waiting.
            return have.Length > 0 && have != _shipNow;
        }
        catch (IOException) { return false; }
    }

    /// <summary>Whether Community holds ZENSAVIO's link — not whether the files exist.</summary>
    public static bool Linked(IEnumerable<Hangar.SimInstall> sims)
    {
        // Unlike Ensure, this doesn't check that the Community folder exists.
        var t = sims.FirstOrDefault(s => s.Id == "msfs2024" && s.Community.Length > 0);
        return t != null && Junction.IsLink(Path.Combine(t.Community, PackageName));
    }

    /// <summary>Only what the card is made of, never the files written into the copy.</summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from).Where(Shipping))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(from))
            CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>
    ///  The copy's own layout.json, listing each file actually there with its path, size and date.
    /// </summary>
    private static void WriteLayout(string pkg)
    {
        var files = Directory.EnumerateFiles(pkg, "*", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f) is not ("layout.json" or "manifest.json" or "ship.txt"))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Select(f => new FileInfo(f))
            .Select(i => new { path = Path.GetRelativePath(pkg, i.FullName).Replace('\\', '/'), size = i.Length,
                date = i.LastWriteTimeUtc.ToFileTimeUtc() })
            .ToList();
        File.WriteAllText(Path.Combine(pkg, "layout.json"),
            JsonSerializer.Serialize(new { content = files }, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
    }

    private static bool WriteData(string file, string json)
    {
        var b = Encoding.UTF8.GetBytes(json);
        // A document over 64 KiB is refused rather than cut short.
        if (b.Length > DataSize) return false;      // no truncated JSON: the card keeps what it had
        var block = new byte[DataSize];
        Array.Fill(block, (byte)0x20);
        b.CopyTo(block, 0);
        // padded with spaces to a fixed size: a new document shorter than the last keeps none of its tail
        using var fs = new FileStream(file, File.Exists(file) ? FileMode.Open : FileMode.Create,
            FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        fs.Write(block, 0, block.Length);
        // Keeps the file at exactly DataSize bytes, whatever its length was before.
        fs.SetLength(DataSize);
        return true;
    }

    // -- the plan, both ways ---------------------------------------------------

    public string Apply(UiPlan plan) => "Setting up the world map isn't in this build.";

    // -- the tick: outbound body, inbound mailbox ------------------------------

    /// <summary>
    ///  Once a tick while connected: tells the card whether the camera is in the aircraft,
    ///  rewrites its data file when the body changed or every two minutes, and reads its mailbox.
    /// </summary>
    public void Tick(UiFeed feed, bool connected)
    {
        var sim = _sim();

        if (!connected) { _wasConnected = false; return; }
        if (!_wasConnected)
        {
            _wasConnected = true;
            // A new session id on every connect, so reports from an earlier sim session can be
            // told apart from this one.
            _session = DateTime.UtcNow.Ticks.ToString("x");
            // Clearing the last body forces the data file to be written on the first tick after a
            // connect.
            _lastBody = "";
            _flyingSent = false;
        }
        if (!sim.CameraKnown) return;
        // Once the player is in the aircraft, a camera leaving it doesn't by itself turn flying
        // off; only leaving the flight does.
        var ingame = sim.InFlight && sim.CameraKnown && (sim.CameraInAircraft || _flyingWas);

        // Said on change and again every 20 s, so a card that missed it catches up.
        if (!_flyingSent || ingame != _flyingWas || DateTime.UtcNow - _flyingAt > TimeSpan.FromSeconds(20))
        {
            sim.SetUiVar("L:ZENSAVIO_UI_FLYING", ingame ? 1 : 0);
            _flyingSent = true;
            _flyingWas = ingame;
            _flyingAt = DateTime.UtcNow;
        }

        string body;
        lock (_gate) { body = Body(feed, ingame); }
        if (body != _lastBody || DateTime.UtcNow - _writtenAt > TimeSpan.FromMinutes(2))
        {
            var seq = Interlocked.Increment(ref _seq);
            // The sequence and time are spliced in ahead of the body's own fields, so each write
            // is a new document even when the body repeats.
            var json = "{\"seq\":" + seq + ",\"at\":\"" + DateTime.UtcNow.ToString("o") + "\","
                     + body[1..];                       // the body opens with { too
            try
            {
                // Only into a copy that Ensure has made.
                if (File.Exists(DataFile) && WriteData(DataFile, json))
                {
                    _lastBody = body;
                    _writtenAt = DateTime.UtcNow;
                    // The card is told the new sequence only after the file is fully written.
                    sim.SetUiVar("L:ZENSAVIO_UI_SEQ", seq);
                }
                else if (File.Exists(DataFile))
                    _log("warn", $"in the sim's screens: the card's file would be {Encoding.UTF8.GetByteCount(json):N0} bytes, over {DataSize:N0}: not written");
            }
            catch (IOException e) { _log("warn", "in the sim's screens: the card's file couldn't be written: " + e.Message); }
        }

        ReadMailbox(sim);
    }

    private string Body(UiFeed f, bool flying)
    {
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["session"] = _session,
            ["flying"]  = flying,
            ["quiet"]   = true,
        }, Camel);
    }

    private void ReadMailbox(SimService sim)
    {
        // Only one read is in flight at a time; every path out of both callbacks clears the flag,
        // or the mailbox would never be read again.
        if (_reading) return;
        _reading = true;
        sim.ReadUiVars(Beat, a =>
        {
            if (a is not { Length: 2 }) { _reading = false; return; }
            // The beat time moves only when the value changes and isn't zero; State and Dirty use
            // it to tell whether the card is alive.
            lock (_gate) if (!a[0].Equals(_lastBeat) && a[0] != 0) { _lastBeat = a[0]; _beatMovedAt = DateTime.UtcNow; }
            // A zero OUT, or the same OUT as last taken, means there is no new message, so the
            // longer read of all 35 variables is skipped.
            if (a[1] == 0 || a[1].Equals(_lastOut)) { _reading = false; return; }

            // OUT, LEN, SUM then D0..D31 — six bytes a slot, since a double holds 53 bits exactly.
            sim.ReadUiVars(Letter, m =>
            {
                try { Open(sim, m); }
                finally { _reading = false; }
            });
        });
    }

    public static string? Decode(double[] m)
    {
        if (m is not { Length: >= 3 + Slots } || m[0] == 0) return null;
        var len = (int)m[1];
        // The length must fit the 32 slots of six bytes, at most 192 bytes; zero, negative or
        // larger lengths are dropped as unreadable.
        if (len is <= 0 or > Slots * SlotBytes) return null;
        var bytes = new byte[Slots * SlotBytes];
        long ck = 0;
        for (var s = 0; s < Slots; s++)
        {
            // Six bytes a slot, lowest first, with a position-weighted sum over all of them.
            var p = m[3 + s];
            // A slot carries six bytes, so only values below 2^48 are taken; anything else,
            // including a negative or NaN read, counts as zero bytes and will usually fail the sum
            // below.
            var w = p is > 0 and < 281474976710656d ? checked((ulong)(long)p) : 0UL;
            for (var k = 0; k < SlotBytes; k++)
            {
                var idx = s * SlotBytes + k;
                bytes[idx] = (byte)(w & 0xFF);
                w >>= 8;
                // Each byte is weighted by its position plus one and the total kept modulo 65521,
                // so a reordered or partly updated message gives a different sum. For example,
                // bytes 0x41 and 0x42 in the first two positions add 65 + 132 = 197.
                ck = (ck + bytes[idx] * (idx + 1)) % 65521;
            }
        }
        if (ck != (long)m[2]) return null;      // a message half-written: the card sends it again
        // Bytes past the stated length are covered by the sum but not decoded; invalid UTF-8
        // throws here and the message is treated as not whole.
        try { return new UTF8Encoding(false, true).GetString(bytes, 0, len); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>A message read from the card: acknowledged once whole, then taken as JSON.</summary>
    private void Open(SimService sim, double[] m)
    {
        // A message whose OUT value matches the last one acknowledged has already been taken, so a
        // repeated read changes nothing.
        if (m is not { Length: > 3 } || m[0] == 0 || m[0].Equals(_lastOut)) return;
        var text = Decode(m);
        if (text == null)
        {
            // Counts every failed read but logs the first and then every tenth, so a card that
            // keeps resending doesn't flood the log.
            if (++_badSums % 10 == 1)
                _log("info", "in the sim's screens: a message wasn't whole (read as it was written); the card sends it again");
            return;
        }
        // Acknowledged only after the sum and UTF-8 check pass, so a half-written message is never
        // acknowledged and the card keeps resending it; a message that fails JSON parsing is still
        // acknowledged.
        _lastOut = m[0];
        sim.SetUiVar("L:ZENSAVIO_UI_ACK", m[0]);
        try
        {
            using var doc = JsonDocument.Parse(text);
            Take(doc.RootElement);
        }
        catch (JsonException)
        {
            _log("info", "in the sim's screens: a message that isn't JSON: " + text[..Math.Min(80, text.Length)]);
        }
    }

    // -- the report lands here --------------------------------------------------

    /// <summary>A JSON string, or empty when it is missing or not a string.</summary>
    private static string S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static int I(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)
            ? (int)Math.Clamp(d, 0, int.MaxValue) : 0;

    /// <summary>When the card says it wrote the message, or now when it didn't say.</summary>
    private static DateTime T(JsonElement e) =>
        I(e, "t") is > 0 and var t ? DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime : DateTime.UtcNow;

    private void Take(JsonElement m)
    {
        lock (_gate)
        {
            _heardAt = DateTime.UtcNow;

            // Kept per sim session, the four most recent.
            var ss = Clip(S(m, "ss"), 24);
            // A report tagged with a different session than the current one is logged as coming
            // from an earlier session.
            var since = ss.Length > 0 && ss != _session ? " (an earlier sim session, sent once the sim was back)" : "";
            if (!_seen.TryGetValue(ss, out var b))
            {
                // At most four sessions are kept; the one whose latest report is oldest is dropped
                // first.
                if (_seen.Count >= 4)
                    _seen.Remove(_seen.OrderBy(kv => kv.Value.Last).First().Key);
                _seen[ss] = b = new Seen();
            }

            var at = T(m);
            if (at < b.First) b.First = at;
            if (at > b.Last)  b.Last  = at;

            switch (S(m, "k"))
            {
                case "s":
                {
                    var st = new Stalls(Clip(S(m, "w"), 20), I(m, "a"), I(m, "b"), I(m, "x"), at);

                    // Logged only when the count grows.
                    var was = b.Stalls.TryGetValue(st.Where, out var prev) ? prev.Over250 : 0;
                    // Counts are running totals from the card, so only the increase since the last
                    // report is logged.
                    if (st.Over250 > was)
                        _log("info", $"in the sim's screens: {st.Over250 - was} more stutter(s) " +
                            $"{st.Where.ToLowerInvariant()}, longest {st.LongestMs} ms so far{since}");
                    b.Stalls[st.Where] = st;
                    break;
                }
                case "e":
                {
                    var e = new Errors(Clip(S(m, "g"), 40), I(m, "n"), Clip(S(m, "m"), 100), at);
                    // Only the first error from each source is logged; later ones update the count
                    // and the latest message silently.
                    if (!b.Errors.ContainsKey(e.From))
                        _log("info", $"in the sim's screens: errors from {e.From}: {e.Last}{since}");
                    b.Errors[e.From] = e;
                    break;
                }
                case "w":   // where the card says the player is
                    _log("info", $"in the sim's screens: the card says {(I(m, "f") == 1 ? "in the aircraft" : "back in the menus")} at {at.ToLocalTime():HH:mm:ss}{since}");
                    break;
                case "d":   // the sim's current flight, as the card reads it
                    _log("info", "in the sim's screens: the sim's current flight, as the card reads it: " + Clip(S(m, "m"), 150));
                    break;
                case "p":   // a plan's result
                    // The plan result is stamped with the time received, not the card's own time.
                    _planResult = (I(m, "ok") == 1, Clip(S(m, "m"), 120), DateTime.UtcNow);
                    _log(_planResult.Value.ok ? "info" : "warn", "in the sim's screens: " + _planResult.Value.m);
                    _post("toast", new { y = _planResult.Value.ok ? "Set up in the sim" : "Not set up in the sim",
                                         msg = _planResult.Value.m, tone = _planResult.Value.ok ? "good" : "warn" });
                    break;
            }

            _dirty = true;
        }
    }

    /// <summary>The source of an error the card reported within five seconds of the given moment,
    /// leaving out the sim's own, ZENSAVIO's and script or promise noise; empty if none.</summary>
    public string ErrorNear(DateTime atUtc)
    {
        lock (_gate)
        {
            // When several errors are within five seconds, the most recent one wins.
            return _seen.Values.SelectMany(b => b.Errors.Values)
                .Where(e => Math.Abs((e.At - atUtc).TotalSeconds) <= 5
                    && !e.From.StartsWith("The sim", StringComparison.Ordinal)
                    && e.From != "ZENSAVIO" && !e.From.StartsWith("A script", StringComparison.Ordinal)
                    && !e.From.StartsWith("A promise", StringComparison.Ordinal))
                .OrderByDescending(e => e.At)
                .Select(e => e.From)
                .FirstOrDefault() ?? "";
        }
    }

    private static string Clip(string s, int n)
    {
        // Control characters are removed before clipping, so a line break from the card can't
        // split a log entry.
        s = new string(s.Where(c => !char.IsControl(c)).ToArray());
        return s.Length <= n ? s : s[..n];
    }

    /// <summary>The sim-card tile's inputs, snapshot-consistent, no SDK calls.</summary>
    public object State(bool on, bool linked, bool simRunning, bool newerWaiting = false)
    {
        lock (_gate)
        {
            _dirty = false;
            // The card counts as connected only if its beat changed within the last ten seconds.
            var alive = DateTime.UtcNow - _beatMovedAt < TimeSpan.FromSeconds(10);
            var prev = _seen.GetValueOrDefault(_session);
            // The most recent other session that reported anything is shown beside the current
            // one.
            var last = _seen.Where(kv => kv.Key != _session && (kv.Value.Stalls.Count > 0 || kv.Value.Errors.Count > 0))
                            .OrderByDescending(kv => kv.Value.Last).Select(kv => kv.Value).FirstOrDefault();
            return new
            {
                available = true,
                quiet = Quiet,
                wantOn = on,
                linked,
                simRunning,
                connected = alive,
                inAircraft = _sim().InFlight,
                newerWaiting,                       // a build ships a copy the sim doesn't have yet, and it runs — guidance says wait
                beatAt = _beatMovedAt == default ? "" : _beatMovedAt.ToString("o"),
                stalls = Rows(prev),
                errors = Rows(prev, false),
                last = last == null ? null : new
                {
                    first = last.First.ToString("o"), last = last.Last.ToString("o"),
                    stalls = Rows(last), errors = Rows(last, false),
                },
                result = _planResult is { } r ? new { ok = r.ok, m = r.m, at = r.at.ToString("o") } : null,
            };
        }
    }

    private static IEnumerable<object> Rows(Seen? b) => b == null ? [] :
        b.Stalls.Values.OrderBy(s => s.Where).Select(s => (object)new {
            where = s.Where, over250 = s.Over250, over2s = s.Over2s,
            longestMs = s.LongestMs, last = s.Last.ToString("o") }).ToList();

    private static IEnumerable<object> Rows(Seen? b, bool _) => b == null ? [] :
        b.Errors.Values.OrderByDescending(e => e.Count).Take(20).Select(e => (object)new {
            from = e.From, count = e.Count, last = e.Last, at = e.At.ToString("o") }).ToList();

    /// <summary>The plan as the page shows it.</summary>
    internal static object? PlanCard(UiPlan? p) => p == null ? null
        : new { from = p.From, to = p.To, name = p.Name, source = p.Source, stops = p.Stops };

    /// <summary>
    ///  True after anything new was taken, and while the beat stopped between 10 and 13 seconds
    ///  ago, so the tile notices the card going quiet.
    /// </summary>
    public bool Dirty { get { lock (_gate) return _dirty || ((DateTime.UtcNow - _beatMovedAt).TotalSeconds is > 10 and < 13); } }

    /// <summary>
    /// Starts true so the tile is drawn once before anything is heard.
    /// </summary>
    private bool _dirty = true;
}
