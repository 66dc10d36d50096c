using System.Security.Cryptography;
using System.Text;

namespace ZensaVio.Hangar;

// Mod Hangar's data and transactions: everything the sub-window shows comes from
// here.
public sealed partial class HangarService
{
    private readonly string _dir;
    private readonly Func<IReadOnlyList<SimInstall>> _findSims;
    private readonly Func<string> _runningSim;
    private readonly Func<string> _runningSimTick;
    private readonly Func<string, string?, string?, SimInstall> _chooseSim;
    private bool _loaded;
    private string? _loadNote;
    private bool _libOffline;   // the library is on a drive that isn't there
    private bool _scanning;
    private int _done, _total;
    private readonly string _starterList;
    private volatile bool _indexLoaded;
    private PlacesData _places = new(0, [], [], [], [], []);
    private bool _following;
    private bool _followWaitSaid;

    // ZENSAVIO's own package.
    public const string OwnPackage = "zensavio-insim";

    public const int MaxGroupDepth = 7;
    public const int MaxRules = 200;
    public const int SetNoteLimit = 200;
    public const int NoteLimit = 4000;
    private const int TrafficPackTypes = 3;

    public const string RemovedAsideName = "ZensaVio removed (safe to delete)";
    public const string MovedAsideName = "ZensaVio library (moved, safe to delete)";

    private System.Threading.Timer? _goneTimer;
    private bool _gonePending;
    private bool _saveHeld;
    private volatile bool _libMoving;
    private CancellationTokenSource? _libMoveStop;

    public event Action<string, string>? Log;

    // --- pictures ----------------------------------------------------------------------------
    // The player's own pictures for add-ons. Choose one and it shows in place of the
    // add-on's own; take it off and the add-on's own is back. The pictures themselves
    // are files in ZENSAVIO's profile folder, named so a package only ever finds its own.
    public const string FleetPrefix = "fleet:";

    private Dictionary<string, (string Path, string Stamp)>? _pictures;

    public string PicturesFolder => System.IO.Path.Combine(_dir, "pictures");

    public string FleetPicture(string key)
    {
        lock (_gate)
            return MyPicture(FleetPrefix + key)?.Stamp ?? "";
    }

    // The file name a picture lives under. "a/b" and "a_b" are different packages,
    // so a name that had to change, or would be unsafe as a file name, gets a hash of
    // the package's own name added; everything typed stays inside the folder.
    public static string PictureName(string name)
    {
        // Every character outside ASCII letters, digits, '-' and '_' becomes '_', and a '.' is
        // kept only when it is not first and the character before it was not a '.', so ".." can
        // never appear and the name cannot climb out of the pictures folder.
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ||
                      (c == '.' && (sb.Length == 0 || sb[^1] != '.')) ? c : '_');
        var s = sb.ToString().TrimEnd('.', ' ');
        // The reserved test uses the part before the first dot once leading dots are gone, so
        // "con.x" is caught as well as "con".
        bool reserved = Reserved.Contains(s.TrimStart('.').Split('.')[0]),
             risky    = s != name || s.Length is > 100 or 0 || s.StartsWith('.') || reserved;
        if (!risky) return s;
        // The hash is taken over the lower-cased name, and pictures are looked up ignoring case,
        // so "Foo" and "foo" share one picture. Ten hex characters are 40 bits of the digest.
        string hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant())))[..10].ToLowerInvariant();
        string stem = s.TrimStart('.');
        if (reserved) stem = "_" + stem;
        // The stem is cut to 80 characters; with "-" and ten hash characters the result is at most
        // 91.
        return (stem.Length > 80 ? stem[..80] : stem) + "-" + hash;
    }

    private Dictionary<string, (string Path, string Stamp)> Pictures()
    {
        // Remembered once found; changes made through this service update it.
        if (_pictures is not null) return _pictures;
        var found = new Dictionary<string, (string Path, string Stamp)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (System.IO.Directory.Exists(PicturesFolder))
                foreach (var f in System.IO.Directory.EnumerateFiles(PicturesFolder))
                    if (PictureExts.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
                        found[System.IO.Path.GetFileNameWithoutExtension(f)] = (f, PictureStamp(f));
        }
        catch (Exception e)
        { Say("warn", "hangar: the chosen pictures could not be read, so add-ons show their own: " +
                      e.GetType().Name + ": " + e.Message); }
        // When reading fails, the empty result is still cached, so add-ons keep showing their own
        // pictures until the service is made again.
        return _pictures = found;
    }

    // Size plus modification time is the change test, made without opening the file.
    private static string PictureStamp(string file)
    {
        try
        {
            var f = new System.IO.FileInfo(file);
            // Length and write ticks are XORed into one number, so a change to either one almost
            // always changes the stamp. A 2,048-byte file gives "u" plus the hex of 0x800 ^ ticks.
            return "u" + (f.Length ^ f.LastWriteTimeUtc.Ticks).ToString("x");
        }
        catch (System.IO.IOException)
        { return "u1"; }
    }

    private (string Path, string Stamp)? MyPicture(string name) =>
        Pictures().TryGetValue(PictureName(name), out var found) ? found : null;

    private (string Stamp, bool Custom, bool Embedded) ThumbOf(Package p)
    {
        bool embedded = p.Thumbnail is not null;
        // Custom is true only for the player's own picture. The embedded flag is reported either
        // way so the row can tell whether there is an add-on picture to fall back to.
        return MyPicture(p.Name) is { } f
            ? (f.Stamp, true, embedded) : (embedded ? p.ThumbStamp : "", false, embedded);
    }

    // An add-on's own record from the last scan: the library when it is in there,
    // else whatever the community list said about it.
    private Package? KnownPackage(string name) =>
        _library.GetValueOrDefault(name) is { } l ? l
        : _community.FirstOrDefault(e => e.Package is not null &&
            e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Package: { } p } ? p : null;

    // Keeps the picture and returns null, or returns what went wrong.
    public string? SetPicture(string name, byte[] bytes, string ext)
    {
        ext = ext.ToLowerInvariant();
        if (!PictureExts.Contains(ext)) return "Only a JPEG or PNG picture can be used.";
        if (bytes.Length == 0) return "That picture is empty.";
        string what;
        lock (_gate)
        {
            if (name.StartsWith(FleetPrefix, StringComparison.Ordinal))
                what = "Fleet's " + name[FleetPrefix.Length..];
            else if (KnownPackage(name) is { } p) what = p.Title;
            else return "That add-on isn't in your Add-ons any more. Scan now, then try again.";
            string stem = PictureName(name);
            try
            {
                System.IO.Directory.CreateDirectory(PicturesFolder);
                string file = System.IO.Path.Combine(PicturesFolder, stem + ext);
                // The picture is written to a temporary file and then moved over the old one, so a
                // failed write never leaves half a picture under the real name.
                string tmp = file + ".tmp";
                System.IO.File.WriteAllBytes(tmp, bytes);
                System.IO.File.Move(tmp, file, true);
                // Only one extension per stem may stay. Otherwise an older file with the other
                // extension could win the next folder scan.
                foreach (string other in PictureExts.Where(x => x != ext)
                                                    .Select(x => System.IO.Path.Combine(PicturesFolder, stem + x)))
                    if (System.IO.File.Exists(other)) System.IO.File.Delete(other);
                // The cache is only updated after the file is in place. On an IO failure it keeps
                // the previous picture.
                Pictures()[stem] = (file, PictureStamp(file));
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                Say("warn", $"hangar: a picture for {name} could not be kept: " +
                            $"{e.GetType().Name}: {e.Message}");
                return "The picture couldn't be saved in ZENSAVIO's folder: " + e.Message;
            }
        }
        Say("info", $"hangar: {what} has a picture of your own now ({bytes.Length / 1024:N0} KB)");
        Raise();
        return null;
    }

    // Back to the add-on's own picture.
    public string? ClearPicture(string name)
    {
        string stem;
        lock (_gate)
        {
            stem = PictureName(name);
            // If no picture is remembered, nothing is done and null is returned, so clearing twice
            // is not an error.
            if (!Pictures().ContainsKey(stem)) return null;
            try
            {
                foreach (string file in PictureExts.Select(x => System.IO.Path.Combine(PicturesFolder, stem + x)))
                    if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
                // The entry is removed only after every file has been deleted. If a delete fails,
                // the cache still points at the picture that is left.
                Pictures().Remove(stem);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                Say("warn", $"hangar: the picture for {name} could not be taken away: " +
                            $"{e.GetType().Name}: {e.Message}");
                return "Your picture couldn't be taken away: " + e.Message;
            }
        }
        Say("info", $"hangar: " + name + " shows its own picture again");
        Raise();
        return null;
    }

    // --- Crash finder ------------------------------------------------------------------------
    // Crash finder's switching, only in MSFS 2024 (its crash reports are MSFS 2024's).
    public const string FinderSim = "msfs2024";

    public FinderStart FinderInfo()
    {
        lock (_gate)
        {
            var sim = CurrentSim();
            var collectionOf = _s.Needs.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(),
                StringComparer.OrdinalIgnoreCase);
            int folders = _community.Count(e => e.Kind == Kind.Folder);
            var names = _library.Values.Where(p => _linked.ContainsKey(p.Name))
                .OrderBy(p => p.Title.Length > 0 ? p.Title : p.Name,
                         StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new FinderAddon(p.Name,
                                             p.Title.Length > 0 ? p.Title : p.Name, p.Kind))
                .ToList();
            // The checks run in order and the first one that applies is the reason shown. Waiting
            // changes block because Finder must start from exactly what the sim has.
            string? block =
                !_s.SetUp || _s.Library.Length == 0 ? "Set up Add-ons first: Crash finder switches the add-ons in your Library."
                : sim is null ? "No sim was found on this PC."
                : sim.Id != FinderSim ? "Crash finder works with MSFS 2024, whose crash reports Sim health reads. Pick MSFS 2024 at the top of Add-ons first."
                : _pending.Count > 0 || _soundPending.Count > 0 ? "Add-ons has changes waiting. Apply or undo them first, so Crash finder starts from what the sim really has."
                : names.Count == 0 ? "None of your library add-ons are on in MSFS 2024, so there's nothing to switch."
                : null;
            return new FinderStart(block, names, folders, collectionOf);
        }
    }

    // The names Crash finder's matching works from: the library, whether on or off.
    public List<(string Name, string Title)> LibraryNames()
    {
        lock (_gate)
            return _library.Values.Select(p => (p.Name, p.Title)).ToList();
    }

    // Switches the add-ons Finder decided on - both ways, in one pass - then writes
    // the sim the once.
    public ApplyResult FinderSwitch(IEnumerable<string> on, IEnumerable<string> off)
    {
        var gone = new List<string>();
        lock (_gate)
        {
            var sim = CurrentSim();
            if (sim is null || sim.Id != FinderSim)
                return new ApplyResult(0, 0, new[]
                    { "Add-ons isn't on MSFS 2024 any more. Pick MSFS 2024 at the top of Add-ons." });
            if (_libOffline)
                return new ApplyResult(0, 0, new[]
                    { "Your Library folder can't be reached (is its drive connected?), so no add-on can be switched. Reconnect it and Crash finder carries on." });
            // Names missing from the library are collected instead of being switched. They are
            // reported after Apply, and a name in both lists is reported once.
            foreach (var n in on)  if (_library.ContainsKey(n)) Want(n, true);  else gone.Add(n);
            foreach (var n in off) if (_library.ContainsKey(n)) Want(n, false); else gone.Add(n);
            Save();
        }
        Raise();
        // Apply runs outside the lock, after Raise, so the window shows the waiting switches
        // before the sim is written.
        var r = Apply(true);
        if (gone.Count == 0) return r;
        var failed = r.Failed.ToList();
        failed.AddRange(gone.Distinct(StringComparer.OrdinalIgnoreCase).Select(n =>
            n + " isn't in your Library any more, so it couldn't be switched"));
        return r with { Failed = failed };
    }

    // --- rules -------------------------------------------------------------------------------
    // Rules between add-ons in the library: one needs another, or two are never on
    // together.
    public string? AddRule(string kind, string a, string b)
    {
        lock (_gate)
        {
            if (kind is not ("needs" or "not")) return "That isn't a rule ZENSAVIO knows.";
            if (!_library.ContainsKey(a) || !_library.ContainsKey(b))
                return "Rules are for add-ons in your library. Choose two from the lists.";
            if (a.Equals(b, StringComparison.OrdinalIgnoreCase)) return "Choose two different add-ons.";
            // The stored names take the library's own spelling, so rules do not depend on the case
            // the caller typed.
            a = _library[a].Name;
            b = _library[b].Name;
            // MaxRules counts every needs link and every not-together pair; see RuleCount.
            if (RuleCount() >= MaxRules)
                return $"That's {MaxRules} rules, the most ZENSAVIO keeps. Remove one first.";
            string titleA = TitleOf(a), titleB = TitleOf(b);
            if (kind == "needs")
            {
                if (NeedsOf(a).Contains(b, StringComparer.OrdinalIgnoreCase))
                    return titleA + " already needs " + titleB + ".";
                if (NotTogether(a, b))
                    return titleA + " and " + titleB + " can't be on together, so one can't need the other. Remove that rule first.";
                if (!_s.Needs.TryGetValue(a, out var list)) _s.Needs[a] = list = new List<string>();
                list.Add(b);
            }
            else
            {
                if (NotTogether(a, b))
                    return titleA + " and " + titleB + " already can't be on together.";
                // The whole needs chain is checked, both ways, because a needs b and b needs c
                // still puts a and c on together.
                if (NeedsAll(a).Contains(b) || NeedsAll(b).Contains(a))
                    return $"One of {titleA} and {titleB} needs the other, so they can't be kept apart. Remove that rule first.";
                _s.NotTogether.Add(new List<string> { a, b });
            }
            Save();
        }
        Raise();
        return null;
    }

    public string? RemoveRule(string kind, string a, string b)
    {
        lock (_gate)
        {
            bool removed = kind == "needs"
                ? _s.Needs.TryGetValue(a, out var list) &&
                  list.RemoveAll(n => n.Equals(b, StringComparison.OrdinalIgnoreCase)) > 0
                : _s.NotTogether.RemoveAll(p => IsPair(p, a, b)) > 0;
            // An empty needs list is dropped, so _s.Needs.Count == 0 still means there are no
            // needs rules. RowRules and PlanRules return early on that.
            if (kind == "needs" && _s.Needs.TryGetValue(a, out var left) && left.Count == 0)
                _s.Needs.Remove(a);
            if (!removed) return "That rule is not there any more.";
            Save();
        }
        Raise();
        return null;
    }

    private List<RuleRow> RuleRows() =>
        _s.Needs.SelectMany(kv => kv.Value.Select(b => RuleRowOf("needs", kv.Key, b)))
            .OrderBy(r => r.ATitle, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.BTitle, StringComparer.CurrentCultureIgnoreCase)
            .Concat(_s.NotTogether.Where(p => p.Count == 2)
                .Select(p => RuleRowOf("not", p[0], p[1]))
                .OrderBy(r => r.ATitle, StringComparer.CurrentCultureIgnoreCase))
            .ToList();

    /// <summary>
    /// Pairs that do not have two entries still count towards MaxRules, even though RuleRows and
    /// NotWith skip them.
    /// </summary>
    private int RuleCount() => _s.Needs.Values.Sum(l => l.Count) + _s.NotTogether.Count;

    private string TitleOf(string name) =>
        _library.TryGetValue(name, out var p) && p.Title.Length > 0 ? p.Title : name;

    private static bool IsPair(List<string> p, string a, string b) =>
        p.Count == 2 && (p[0].Equals(a, StringComparison.OrdinalIgnoreCase) && p[1].Equals(b, StringComparison.OrdinalIgnoreCase)
                      || p[0].Equals(b, StringComparison.OrdinalIgnoreCase) && p[1].Equals(a, StringComparison.OrdinalIgnoreCase));

    private IReadOnlyList<string> NeedsOf(string name) =>
        _s.Needs.TryGetValue(name, out var l) ? l : Array.Empty<string>();

    // Everything name needs, through every link; closed (a needs b, b needs a) stops.
    private HashSet<string> NeedsAll(string name)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var q = new Queue<string>(NeedsOf(name));
        while (q.Count > 0)
        {
            var n = q.Dequeue();
            // Running into the starting add-on or an add-on already seen ends that branch, so
            // cycles such as a needs b, b needs a finish, and name is never in its own result.
            if (n.Equals(name, StringComparison.OrdinalIgnoreCase) || !seen.Add(n)) continue;
            foreach (var d in NeedsOf(n)) q.Enqueue(d);
        }
        return seen;
    }

    private IEnumerable<string> NotWith(string name) =>
        _s.NotTogether.Where(p => p.Count == 2)
            .Select(p => p[0].Equals(name, StringComparison.OrdinalIgnoreCase) ? p[1]
                       : p[1].Equals(name, StringComparison.OrdinalIgnoreCase) ? p[0] : null)
            .OfType<string>();

    private bool NotTogether(string a, string b) => _s.NotTogether.Any(p => IsPair(p, a, b));

    // The add-ons that are on and need name, through every link.
    private List<string> NeededByOn(string name) => _library.Keys
        .Where(n => !n.Equals(name, StringComparison.OrdinalIgnoreCase) && IsOn(n) && NeedsAll(n).Contains(name)).ToList();

    // Records a switch: dropped where it is already how the sim has it, and one the
    // plan made is now decided by hand.
    private void Want(string name, bool on)
    {
        // A switch that matches what the sim already has is removed from the waiting list rather
        // than kept as a no-op.
        if (on == _linked.ContainsKey(name)) _pending.Remove(name);   // already how it should be
        else _pending[name] = on;
        // Once a planned switch is decided by hand, it goes into _declined, so the planner does
        // not decide it again.
        if (_fromPlan.Remove(name)) _declined.Add(name);   // re-decided by hand
    }

    // Turns the add-ons that just came on into what their rules say: whatever they
    // need comes on with them (unless something blocks it), and whatever is never
    // together with any of them goes off.
    private void SettleOn(IEnumerable<string> switchedOn)
    {
        var staying = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in switchedOn.Where(n => _library.ContainsKey(n) && IsOn(n)))
        {
            staying.Add(n);
            foreach (var need in NeedsAll(n).Where(_library.ContainsKey))
            {
                staying.Add(need);
                // A requirement that cannot come on is still added to staying, so whatever it is
                // never together with is left alone.
                if (!IsOn(need) && !BlocksOn(need)) Want(need, true);
            }
        }
        // Turning things off comes after all requirements are gathered. Otherwise an add-on needed
        // by another one switching on could be turned off.
        foreach (var n in staying.ToList())
            foreach (var other in NotWith(n))
                if (_library.ContainsKey(other) && !staying.Contains(other) && IsOn(other))
                    Want(other, false);
    }

    private HashSet<string> WithNeeds(IEnumerable<string> names)
    {
        var all = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        foreach (var n in all.ToList()) all.UnionWith(NeedsAll(n));
        return all;
    }

    // Hand-made changes plus what the rules make of them: whatever is on needs its
    // requirements on too, and whatever is never together with an add-on coming on
    // goes off. Hand-made changes are left as they are.
    private void PlanRules(Dictionary<string, bool> changes, ICollection<string> handMade)
    {
        if (_s.Needs.Count == 0 && _s.NotTogether.Count == 0) return;
        var comingOn = changes.Where(c => c.Value).Select(c => c.Key).ToList();
        // Requirements are followed for everything that will be on, not just what is coming on, so
        // a change that breaks an existing need brings it back.
        foreach (var n in _library.Keys.Where(n => OnAfter(changes, n)).ToList())
            foreach (var need in NeedsAll(n).Where(_library.ContainsKey))
                if (!handMade.Contains(need) && !OnAfter(changes, need) && !BlocksOn(need))
                {
                    // If the sim already has the requirement on, removing the waiting "off" is
                    // enough; otherwise it is switched on.
                    if (_linked.ContainsKey(need)) changes.Remove(need);
                    else changes[need] = true;
                }
        var kept = new HashSet<string>(comingOn, StringComparer.OrdinalIgnoreCase);
        foreach (var n in comingOn) kept.UnionWith(NeedsAll(n));
        foreach (var n in kept.ToList())
            foreach (var other in NotWith(n))
                if (_library.ContainsKey(other) && !kept.Contains(other) && !handMade.Contains(other) &&
                    OnAfter(changes, other))
                {
                    // This mirrors the needs step: an add-on the sim has on gets switched off, and
                    // one that is only waiting to come on has that change dropped.
                    if (_linked.ContainsKey(other)) changes[other] = false;
                    else changes.Remove(other);
                }
    }

    // One add-on's rules, for the row's own card: what it needs, who needs it, what
    // it is never together with, and which of those needing it are on. "Since" names
    // the add-on whose rule made a waiting switch, so the row can say why.
    private (IReadOnlyList<string>? Needs, IReadOnlyList<string>? NeededBy, IReadOnlyList<string>? Not,
             IReadOnlyList<string>? NeededByOn, string Since) RowRules(string name)
    {
        if (_s.Needs.Count == 0 && _s.NotTogether.Count == 0) return (null, null, null, null, "");
        var needs = RuleList(NeedsOf(name));
        var neededBy = RuleList(_s.Needs.Where(kv => NamesIn(kv, name)).Select(kv => kv.Key));
        var not = RuleList(NotWith(name));
        // Which of the dependents are on is only worked out when something needs this add-on at
        // all.
        var neededByOn = neededBy is null ? null : RuleList(NeededByOn(name));
        string since = "";
        if (_pending.TryGetValue(name, out bool on))
        {
            // The first add-on whose rule explains the waiting switch is named, with a "needs:" or
            // "for:" prefix that tells the row which kind of rule it was.
            if (on && _library.Keys.FirstOrDefault(n => NeedsOnFor(n, name)) is { } by)
                since = "needs:" + TitleOf(by);
            else if (!on && NotWith(name).FirstOrDefault(n => OnAgainst(n, name)) is { } against)
                since = "for:" + TitleOf(against);
        }
        return (needs, neededBy, not, neededByOn, since);
    }

    /// <summary>The picture files a package may have of its own, as extensions.</summary>
    private static readonly string[] PictureExts = [".jpg", ".jpeg", ".png"];

    /// <summary>Names Windows keeps for devices, which no file may take.</summary>
    private static readonly HashSet<string> Reserved = new(
        new[] { "CON", "PRN", "AUX", "NUL" }.Concat(Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i })),
        StringComparer.OrdinalIgnoreCase);

    private RuleRow RuleRowOf(string kind, string a, string b) => new(kind, a, TitleOf(a), b, TitleOf(b));

    /// <summary>The names, each once, or null when there are none.</summary>
    private static IReadOnlyList<string>? RuleList(IEnumerable<string> names)
        => names.Distinct(StringComparer.OrdinalIgnoreCase).ToList() is { Count: > 0 } list ? list : null;

    private static bool NamesIn(KeyValuePair<string, List<string>> needs, string name)
        => needs.Value.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="n"/> is on and needs <paramref name="name"/>, through any link.</summary>
    private bool NeedsOnFor(string n, string name)
        => !n.Equals(name, StringComparison.OrdinalIgnoreCase) && IsOn(n) && NeedsAll(n).Contains(name);

    /// <summary>Whether <paramref name="n"/>, never on together with <paramref name="name"/>, is on.</summary>
    private bool OnAgainst(string n, string name) => IsOn(n) && NotTogether(n, name);

    /// <summary>Whether an add-on is on once <paramref name="changes"/> are made.</summary>
    private bool OnAfter(Dictionary<string, bool> changes, string name)
        => changes.TryGetValue(name, out var on) ? on : _linked.ContainsKey(name);
}
