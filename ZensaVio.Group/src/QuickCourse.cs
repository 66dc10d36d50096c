/*
 * Builds and describes a timed rally flown over a laid-out circuit. QuickCourse holds the course
 * geometry helpers and the records for a circuit and for its built points. QuickRally turns a list
 * of course points into a challenge definition, its timed checkpoints through RallyClock, a JSON
 * wire payload with the speed added as a rule, and the text players read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZensaVio.Group;

public static partial class QuickCourse
{
    /// <summary>The start at (0,0), then the corners scaled by k, then a short stub back past the start.</summary>
    static List<(double, double)> Track(double k, (double, double)[] corners) =>
        [(0, 0), .. corners.Select(c => (c.Item1 * k, c.Item2 * k)), (-1.2, -2.4), (-1.2, 0)];

    /// <summary>
    /// Reads property k as a number and returns NaN when it is missing, not a JSON number, or not
    /// finite, so callers can test the result with double.IsFinite.
    /// </summary>
    static double NumGetS(string k, JsonElement x) => x.TryGetProperty(k, out var q) && q.ValueKind == JsonValueKind.Number && q.TryGetDouble(out var d) && double.IsFinite(d) ? d : double.NaN;
    static double NumGetSt(string k, JsonElement x) => x.TryGetProperty(k, out var q) && q.ValueKind == JsonValueKind.Number && q.TryGetDouble(out var d) && double.IsFinite(d) ? d : double.NaN;

    /// <summary>
    /// Z part of the cross product of (q−p) and (r−p): positive when r is left of the line p→q,
    /// negative when right, zero when collinear; p=(0,0), q=(1,0), r=(0,1) gives 1·1−0·0=1.
    /// </summary>
    internal static double Cross((double, double) p, (double, double) q, (double, double) r) => (q.Item1 - p.Item1) * (r.Item2 - p.Item2) - (q.Item2 - p.Item2) * (r.Item1 - p.Item1);

    public sealed record Circuit(string Name, double Hdg, (double, double)[] Gates, (double, double)[] Outline);

    public sealed record Point(double Lat, double Lon);

    public sealed record Built(IReadOnlyList<Point> Points, double Nm, int Gates, string Shape, bool RightHand, IReadOnlyList<Point>? Line = null)
    {
        /// <summary>
        /// True only when a Line was supplied; it defaults to null.
        /// </summary>
        public bool RealCircuit => Line != null;
    }
}

public static class QuickRally
{
    public const string Name = "Circuit rally";
    public const string SpeedRule = "rallykt"; public const int LookAhead = 2;

    public static IReadOnlyList<Challenges.Rule> Rules()
    {
        // Carries LookAhead, the same value HowLine quotes as the seconds of slack before points
        // are lost.
        return [new Challenges.Rule("ontime", "nomore", LookAhead, "air", "past")];
    }

    /// <summary>
    /// A kt that RallyClock.ValidKt rejects falls back to 120.
    /// </summary>
    public static ChallengeDef Def(string id, IReadOnlyList<QuickCourse.Point> course, int kt, long untilMs) =>
        new(id, Name, "points", "rally", "", "", Rules(), "", RallyKt: RallyClock.ValidKt(kt) ? kt : 120, Course: course, Until: untilMs);

    /// <summary>A course is required: a rally defined without gates cannot be flown, so this
    /// answers no.</summary>
    public static bool IsWire(string how, string from, IReadOnlyList<QuickCourse.Point>? course) =>
        how == "time" && from == "rally" && course != null;

    public static List<RallyClock.Checkpoint> Checkpoints(ChallengeDef c)
    {
        var pts = c.Course
            ; if (pts == null || pts.Count < 2 || c.RallyKt <= 0) return [];
        return RallyClock.Checkpoints(pts.Select(p => new RallyClock.Point(p.Lat, p.Lon)).ToList(), c.RallyKt);
    }

    /// <summary>The rally's wire: the quick row plus speed as a rule. rallyKt and base are
    /// dropped from the payload.</summary>
    public static object Wire(ChallengeDef c)
    {
        // Anything not both quick and a rally goes out as the plain payload.
        if (!c.IsQuick || !c.IsRally) return Challenges.Payload(c);
        // Serialized to a node so its fields can be rewritten and removed.
        JsonObject o = JsonSerializer.SerializeToNode(Challenges.Payload(c))!.AsObject();
        o["how"] = "time"; o["from"] = "rally"; o["balanced"] = false;
        o.Remove("rallyKt"); o.Remove("base");
        // A missing or non-array rules field starts a fresh array, which the assignment below
        // attaches.
        JsonArray rs = o["rules"] as JsonArray ?? [];
        // Speed travels as this rule, with n set to RallyKt, in place of the rallyKt field removed
        // above.
        rs.Add(new JsonObject { ["what"] = SpeedRule, ["is"] = "is", ["n"] = c.RallyKt, ["when"] = "air", ["cost"] = "none", ["step"] = 0 });
        o["rules"] = rs;
        return o;
    }

    public static string HowLine(IReadOnlyList<QuickCourse.Point> c, int kt, long untilMs)
    {
        // Empty when there is no deadline, which drops the closing sentence.
        string until = untilMs <= 0 ? "" : DateTimeOffset.FromUnixTimeMilliseconds(untilMs).ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        double nm = QuickCourse.LapNm(c);
        // Max guards against a zero or negative kt; 30 nm at 120 kt gives 30/120·60 = 15 minutes.
        int mins = (int)Math.Round(nm / Math.Max(1, kt) * 60);
        return $"One lap of the circuit ZENSAVIO laid out, {Math.Round(nm):0} nm, at {kt} kt ground speed: about {mins} minutes. " +
               $"The clock starts at the start arch and every gate after it is a checkpoint with a time to be there. " +
               $"Pass beside each one, within half a mile: you needn't fly through. " +
               $"Every second early or late beyond {LookAhead} s costs a point and a missed checkpoint costs {10}. " +
               $"The most points wins, then the fewest seconds off. Nobody needs to be fast." +
               (until.Length > 0 ? " It's open until " + until + "." : "");
    }

    /// <summary>Late or early for one checkpoint, in words: "2 s late", "on time", "8 s early".
    /// Comes back empty for a miss, which has no time of its own to be off by.</summary>
    public static string OffWords(double offS)
    {
        if (!double.IsFinite(offS)) return "";
        // Under half a second reads as on time; −7.6 rounds to "8 s early" and 0.6 to "1 s late".
        if (Math.Abs(offS) < 0.5) return "on time";
        return offS < 0 ? $"{Math.Round(-offS):0} s early" : $"{Math.Round(offS):0} s late";
    }
}
