using System.Text.Json;
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>Challenges ride the group : the lobby, the join, the score.</summary>
public sealed partial class ChallengeModule
{
    /// <summary>
    /// Every pilot as one strip entry, plus the gate the gaps are measured at. First come the pilots
    /// who reached that gate, in order, each with his gap to you there; then the rest of the board.
    /// Nothing fetched, nothing new on the wire.
    /// </summary>
    public static (IReadOnlyList<TickerEntry> Entries, int Boundary) TickerGaps(
        ChallengeView v, IReadOnlyList<ChallengeScore> raw, DateTime? myStart)
    {
        var board = TickerEntries(v, raw, myStart);
        var me = v.Rows.FirstOrDefault(r => r.IsYou);
        // Gaps are measured only while you are flying and have passed at least one gate; otherwise
        // the plain board is returned with boundary 0.
        int gate = me is { State: "flying", Splits: { } splits } ? LastGate(splits) : 0;
        if (gate == 0) return (board, 0);
        // Pairs each row with its board entry by index, which relies on TickerEntries adding one
        // entry per row, in row order, before any watcher.
        var rows = v.Rows.Select((r, i) => (r, e: board[i])).ToList();
        // Gate numbers count from 1, so a split at gate 3 is read from index 2; a pilot with no
        // split there gets 0 and is filtered out as not having reached it.
        var at = rows.Select(x => (x.r, x.e, g: (int)(SplitAt(x.r, gate) ?? 0)))
            .Where(x => x.g > 0).ToList();
        // Balanced ordering is used only if every pilot at the gate has a positive par; one
        // missing par sends the whole group back to ordering by raw split.
        bool balanced = v.Def.Balanced && at.All(x => x.r.ParKt is > 0);
        var entries = new List<TickerEntry>();
        foreach (var (r, e, g) in at.OrderBy(x => balanced ? x.r.Points ?? 0 : (double)x.g)
                                    .ThenBy(x => x.r.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (r.IsYou) { entries.Add(e); continue; }
            // Splits are in milliseconds, so a pilot at 61 500 against your 60 200 gives a gap of
            // 1.3, meaning he is 1.3 s behind.
            double gap = (g - (SplitAt(me!, gate) ?? 0)) / 1000.0;
            // Anything under five hundredths either way counts as level, so a gap that would round
            // to 0.0 is never shown as ahead or behind.
            string side = Math.Abs(gap) < 0.05 ? "level" : gap > 0 ? "behind" : "ahead";
            entries.Add(new TickerEntry(r.Place, r.Name,
                side == "level" ? "LEVEL" : side.ToUpperInvariant() + " " + Gap(Math.Abs(gap)), side));
        }
        // When nobody reached the gate the whole board follows unchanged; otherwise only the rows
        // not already placed above, matched by reference, keep their board order.
        entries.AddRange(at.Count == 0 ? rows.Select(x => x.e) : rows.Where(x => !at.Any(y => y.r == x.r)).Select(x => x.e));
        // Entries past the row count are the pilots who are out while watching, and they always
        // trail the strip.
        entries.AddRange(board.Skip(v.Rows.Count));
        return (entries, gate);
    }

    /// <summary>
    /// A gap in seconds, never 0:34 : less than a minute is seconds and tenths, from a minute it is
    /// minutes and seconds.
    /// </summary>
    public static string Gap(double s)
    {
        // Rounding comes first, so 59.96 becomes 60.0 and takes the minutes form as 1:00.0 rather
        // than 60.0.
        s = Math.Round(s, 1);
        var C = System.Globalization.CultureInfo.InvariantCulture;
        // From a minute on, 75.3 reads as 1:15.3; the seconds are padded to two digits.
        return s < 60 ? s.ToString("0.0", C) : $"{(int)(s / 60)}:{(s % 60).ToString("00.0", C)}";
    }

    /// <summary>Where a pilot was at a boundary, by his own finished splits.</summary>
    private static long? SplitAt(ChallengeRow r, int gate) =>
        r.Splits is { } s && gate >= 1 && gate <= s.Count ? s[gate - 1] : null;

    /// <summary>Where the whole pack is, one entry per pilot: the board's order, then the ones outside it.</summary>
    public static IReadOnlyList<TickerEntry> TickerEntries(
        ChallengeView v, IReadOnlyList<ChallengeScore> raw, DateTime? myStart)
    {
        var entries = new List<TickerEntry>();
        foreach (var r in v.Rows)
            entries.Add(TickerEntryOf(v.Def, r, raw, myStart));
        foreach (var r in v.Watching.Where(w => w.State == "out"))
            entries.Add(TickerEntryOf(v.Def, r, raw, myStart));
        return entries;
    }

    private static TickerEntry TickerEntryOf(
        ChallengeDef c, ChallengeRow r, IReadOnlyList<ChallengeScore> raw, DateTime? myStart)
    {
        string Points(int? u) => u is { } p ? $"{p} PTS" : "";
        bool byTime = c.How == "time";
        switch (r.State)
        {
            case "final":
            case "landed":
                return new TickerEntry(r.Place, r.Name,
                    byTime ? (r.Ms ?? r.Bms) is { } ms ? PopupCard.Clock(ms, true) : "" : Points(r.Points), "final", r.IsYou);
            case "out":
                string why = PopupCard.OutReason(r.Why);
                // Place 0 marks an out pilot as unranked.
                return new TickerEntry(0, r.Name,
                    why.Length > 0 ? "OUT · " + why : "OUT", "out", r.IsYou);
            case "flying":
                if (!byTime) return new TickerEntry(r.Place, r.Name, Points(r.Points), "flying", r.IsYou); // ordered, not timed
                // your own start is known; anyone else's is worked back from his last score
                var rec = r.IsYou ? myStart
                    : raw.LastOrDefault(s => s.Name == r.Name) is { State: "flying", FlownS: > 0 and var f } s
                        ? s.Got.AddSeconds(-f) : null;
                return rec is { } t
                    ? new TickerEntry(r.Place, r.Name, "", "flying", r.IsYou, t) // the card counts up live
                    : new TickerEntry(r.Place, r.Name, "TO START", "start", r.IsYou);
            default:
                return new TickerEntry(r.Place, r.Name, "TO START", "start", r.IsYou);
        }
    }

    public static readonly TimeSpan FirstSendAfter = TimeSpan.FromSeconds(3);

    internal static string PointsText(ChallengeRow r) => r.Points is { } u ? u + (u == 1 ? " pt" : " pts") : "";
    internal static string TimeText(ChallengeRow r) => r.Ms is { } ms ? Challenges.Clock(ms, true) : "";
    /// <summary>
    /// Race identity : the definition with its id, name, start, finish, number and author blanked,
    /// plus the route's hash, so the same race matches however it was named.
    /// </summary>
    internal static string RaceKey(ChallengeDef d, IReadOnlyList<ChallengePoint> p) =>
        JsonSerializer.Serialize<object>(Challenges.Payload(d with
            { Id = "x", Name = "", Start = "", Finish = "", Number = "", By = "" }))
        + ChallengeStore.RouteHash(p);

    internal static string PointsLabel(ChallengeRow r)
    {
        if (r.Points is not { } u) return "";
        return u + (u == 1 ? " pt" : " pts");
    }

    internal static string OffText(ChallengeRow r) => r.OffS is { } off ? off + " s off" : "";

    public sealed class SoloRun(
        string code, long flight, ChallengeDef def, IReadOnlyList<string> route, DateTime until)
    {
        public IReadOnlyList<ChallengeDef> Legs { get; init; } = Array.Empty<ChallengeDef>();
        internal HashSet<string> LegsSent { get; } = new(StringComparer.Ordinal);
        public string Code { get; } = code;
        public long Flight { get; } = flight;
        public ChallengeDef Def { get; } = def;
        public IReadOnlyList<string> Route { get; } = route;
        public DateTime Until { get; } = until;
        public bool Done { get; internal set; }
        public SeriesTag? Series { get; init; }
    }

    /// <summary>The challenge name the ticker shows: the race's own, or Race.</summary>
    public static string TickerTitle(ChallengeDef c) => c.Name.Length > 0 ? c.Name : "Race";

    /// <summary>Latest gate with a split, counted from 1; 0 before the first.</summary>
    public static int LastGate(IReadOnlyList<long?> splits)
    {
        // Scans from the end because earlier gates can have empty splits; the latest filled one
        // counts.
        for (int i = splits.Count - 1; i >= 0; i--)
            if (splits[i] is not null) return i + 1;
        return 0;
    }

    /// <summary>
    /// Whether the ticker shows : from the first lit mark until a minute after the race is done,
    /// longer while the running view is shown.
    /// </summary>
    public sealed class TickerWatch
    {
        public const double AfterS = 60;
        private string _id = "";
        private bool _started, _over;
        private DateTime? _doneAt;

        public bool Update(string? raceId, string? arches, string? state, bool showRunning, DateTime now)
        {
            // no race any more : quiet again
            if (raceId == null)
            {
                _id = "";
                _over = _started = false;
                _doneAt = null;
                return false;
            }
            // A new race id resets the watch, so the minute after one race never carries over to
            // the next.
            if (raceId != _id) { _id = raceId; _over = _started = false; _doneAt = null; }
            if (_over) return false;

            if (arches == "running" || arches == "done") _started = true;
            if (!_started) return false; // no mark lit yet

            bool done = arches == "done" || state is "final" or "landed" or "out";
            if (!done) { _doneAt = null; return true; }
            // The done time is set only once, so the minute counts from the first done update; a
            // later update that is not done clears it again.
            _doneAt ??= now;
            // While the running view is shown the strip stays up past the minute; once it is over
            // it stays down until the race id changes.
            if ((now - _doneAt.Value).TotalSeconds >= AfterS && !showRunning) { _over = true; return false; }
            return true;
        }
    }
}
