using System.Text.Json.Serialization;

namespace ZensaVio.Health;

public sealed class HuntRound
{
    public int Round { get; set; }
    public int On { get; set; }
    public int Off { get; set; }
    public bool Crashed { get; set; }
    public string At { get; set; } = "";
}

/// <summary>
///     State of a hunt for the add-ons behind a crash: the suspects are halved round by round, launching with part of them switched off
/// </summary>
public sealed class CrashHunt
{
    /// <summary>
    ///     Seconds the automatic hunt waits
    /// </summary>
    public const int AutoWaitS = 20;

    public int Version { get; set; } = 1;
    public string Sim { get; set; } = "msfs2024";
    public string Started { get; set; } = "";
    public string CrashId { get; set; } = "";
    public string CrashAt { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public string Place { get; set; } = "";
    public List<string> WasOn { get; set; } = [];
    public bool Auto { get; set; }
    public int Round { get; set; }
    public Dictionary<string, string> Titles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Kept { get; set; } = [];
    public List<List<string>> Suspects { get; set; } = [];
    public List<List<string>> Testing { get; set; } = [];
    public string Step { get; set; } = "switching";
    public List<string> LeaveOff { get; set; } = [];
    public string RoundStarted { get; set; } = "";
    public string CrashSeen { get; set; } = "";
    public bool Restoring { get; set; }
    public string Problem { get; set; } = "";
    public List<HuntRound> Rounds { get; set; } = [];
    public List<string> Found { get; set; } = [];
    public string Result { get; set; } = "";
    public string Ended { get; set; } = "";

    [JsonIgnore] public bool Active => Step != "done";

    private List<List<string>> _units0 = [];

    /// <summary>
    ///     The switched-on items grouped into units that go on and off together: an item joins what it needs, as far as that is on too. Units come in the order they are first seen
    /// </summary>
    public static List<List<string>> Units(IReadOnlyList<string> on, Func<string, IEnumerable<string>> needs)
    {
        var pos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < on.Count; i++)
            pos.TryAdd(on[i], i);
        // Union-find over positions in on; each root is the lowest index of its group, so the
        // first-seen item leads.
        var parent = Enumerable.Range(0, on.Count).ToArray();

        int Find(int x)
        {
            while (parent[x] != x)
                x = parent[x] = parent[parent[x]];
            return x;
        }

        foreach (var name in on)
            foreach (var neighbour in needs(name))
                if (pos.TryGetValue(neighbour, out _))
                {
                    var a = Find(pos[name]);
                    var b = Find(pos[neighbour]);
                    // The lower index always becomes the root, which keeps units in first-seen
                    // order.
                    if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
                }

        var groups = new Dictionary<int, List<string>>();
        var order = new List<int>();
        for (var i = 0; i < on.Count; i++)
            if (pos[on[i]] == i)
            {
                var r = Find(i);
                if (!groups.TryGetValue(r, out var g))
                {
                    groups[r] = g = [];
                    order.Add(r);
                }

                g.Add(on[i]);
            }

        return order.Select(r => groups[r]).ToList();
    }

    public static CrashHunt Begin(IEnumerable<string> wasOn, List<List<string>> units, IEnumerable<string> kept, DateTime now) =>
        new()
        {
            Started = now.ToString("o"),
            WasOn = wasOn.ToList(),
            Suspects = units,
            Kept = kept.ToList(),
            Round = 0,
            Testing = [],
            StartUnits = units.Select(u => u.ToList()).ToList()
        };

    [JsonIgnore] public int SuspectCount => Suspects.Sum(u => u.Count);

    /// <summary>
    ///     The suspects switched off this round: all that are not being tested
    /// </summary>
    public List<string> OffNow()
    {
        var on = new HashSet<string>(Testing.SelectMany(u => u), StringComparer.OrdinalIgnoreCase);
        return Suspects.SelectMany(u => u).Where(n => !on.Contains(n)).ToList();
    }

    public List<string> OnNow()
    {
        var off = new HashSet<string>(OffNow(), StringComparer.OrdinalIgnoreCase);
        return WasOn.Where(n => !off.Contains(n)).ToList();
    }

    /// <summary>
    ///     Launches still to go: none once there is a result, otherwise the halvings left for the suspects, plus one while the first round is pending
    /// </summary>
    public int LaunchesLeft() =>
        Result.Length > 0 ? 0 : (Round == 0 ? 1 : 0) + (Suspects.Count <= 1 ? 0 : (int)Math.Ceiling(Math.Log2(Suspects.Count)));

    public static int LaunchesFor(int units) => units <= 0 ? 0 : 1 + (units <= 1 ? 0 : (int)Math.Ceiling(Math.Log2(units)));

    /// <summary>
    ///     The next round takes about half the suspects, in order, and always leaves at least one unit out
    /// </summary>
    private void PickHalf()
    {
        // Rounds up: 5 items give half = 3.
        var half = (SuspectCount + 1) / 2;
        var got = 0;
        Testing = [];
        foreach (var u in Suspects)
        {
            // The first unit is always taken, even one bigger than half, so Testing is never
            // empty.
            if (Testing.Count > 0 && got + u.Count > half) break;
            // Stops one short of all units, so a crash or no crash always narrows the suspects.
            if (Testing.Count == Suspects.Count - 1) break;
            Testing.Add(u);
            got += u.Count;
        }
    }

    /// <summary>
    ///     The pilot's answer: did the simulator crash this round? Returns the result when there is one
    /// </summary>
    public string Answer(bool crashed, DateTime now)
    {
        if (Result.Length > 0) return Result;
        var off = OffNow().Count;
        Rounds.Add(new HuntRound { Round = Round, On = WasOn.Count - off, Off = off, Crashed = crashed, At = now.ToString("o") });
        CrashSeen = "";
        RoundStarted = "";
        if (Round == 0)
        {
            // A crash with every suspect off clears all of them; the hunt ends with nothing found.
            if (crashed) return Result = "notThese";
        }
        else
        {
            var tested = new HashSet<string>(Testing.Select(Key), StringComparer.OrdinalIgnoreCase);
            // Units are matched by their joined names, so Testing must hold the same units as
            // Suspects.
            Suspects = crashed
                ? Suspects.Where(u => tested.Contains(Key(u))).ToList()
                : Suspects.Where(u => !tested.Contains(Key(u))).ToList();
        }

        // Reached straight from round 0 too, when there were at most one unit to begin with.
        if (Suspects.Count <= 1)
        {
            // No suspects left gives an empty Found and the "notThese" result.
            Found = Suspects.FirstOrDefault() ?? [];
            Testing = [];
            return Result = Found.Count > 0 ? "found" : "notThese";
        }

        Round++;
        PickHalf();
        return "";
    }

    private static string Key(List<string> unit) => string.Join("|", unit);

    /// <summary>
    ///     The suspect units as they stood when the hunt began, so the hunt can be replayed from its start. A hunt saved without them has the current suspects stand in
    /// </summary>
    public List<List<string>> StartUnits
    {
        get => _units0;
        set => _units0 = value ?? [];
    }

    private static List<List<string>> Units0(CrashHunt h) =>
        h._units0.Count > 0 ? h._units0.Select(u => u.ToList()).ToList() : h.Suspects.Select(u => u.ToList()).ToList();

    /// <summary>
    ///     The hunt rebuilt from its start with the first <paramref name="answers" /> recorded answers given again, keeping their recorded times
    /// </summary>
    public static CrashHunt Replay(CrashHunt h, int answers)
    {
        // Only the start time is reparsed; the recorded Started text is copied back just below.
        var start = DateTime.TryParse(h.Started, out var s) ? s : DateTime.UtcNow;
        var next = Begin(h.WasOn, Units0(h), h.Kept, start);
        next.Started = h.Started;
        next.CrashId = h.CrashId;
        next.CrashAt = h.CrashAt;
        next.Aircraft = h.Aircraft;
        next.Place = h.Place;
        next.Titles = h.Titles;
        foreach (var r in h.Rounds.Take(answers))
            next.Answer(r.Crashed, DateTime.TryParse(r.At, out var at) ? at : DateTime.UtcNow);
        // Restores the recorded At text exactly, since reparsing in Answer can change its form.
        for (var i = 0; i < next.Rounds.Count && i < h.Rounds.Count; i++)
            next.Rounds[i].At = h.Rounds[i].At;
        return next;
    }
}
