/*
 * Turns live group, challenge, sim and timer data into widget models: a bests board, a race-gate
 * readout, a route-marker radar, challenge standings and a flight timer, plus the number
 * formatters they share. Each builder first checks for a reason it cannot show data, such as no
 * flight or no sim, and returns a placeholder carrying that reason. Otherwise it fills the
 * headline value, unit and sub line, the rows, the default Shown readout and the alternative
 * Choices, built through C. The formatters return Dash for null, non-finite or out-of-range input,
 * so missing figures show as a dash rather than failing.
 */
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>Pure mapping from live data to <see cref="WidgetModel"/>, no I/O, no shared state.</summary>
public static partial class WidgetCatalog
{
    // --- Live-group widgets: bests boards, route markers, challenges ---

    private static WidgetModel Board(GroupState? g, bool latest, bool byScore, int places)
    {
        // Keeps the ranks list between three and five entries, so a request for 8 gives 5 and a
        // request for 1 gives 3.
        places = Math.Clamp(places, 3, 5);
        // latest picks the current-airport boards and otherwise the whole-flight boards; byScore
        // picks score order over descent-rate order. A null group yields null here.
        var board = latest
            ? byScore ? g?.AirportByScore : g?.AirportByRate
            : byScore ? g?.BoardByScore : g?.BoardByRate;
        // A missing board becomes empty, so the Count check below needs no null test.
        board ??= [];
        // The airport only matters for the latest-airport board; with no airport the titles fall
        // back to "Latest airport".
        var airport = latest ? g?.Airport ?? "" : "";
        var unit = byScore ? "score" : "fpm";
        var title = latest
            ? airport == "" ? "Latest airport" : $"Best at {airport}"
            : "Best landings";
        // For example, airport "EGLL" on a rate board gives the tag "EGLL · fpm".
        var tag = (latest ? airport == "" ? "Latest airport" : airport : "Best landings") + " · " + unit;
        if (!InGroup(g) || board.Count == 0)
        {
            // Reasons are checked in order: no flight, then an empty whole-flight board, then an
            // empty airport board. When a leader is named and the pilot is not the leader, the
            // text says it is waiting for that leader.
            var empty = !InGroup(g)
                ? "Not in a flight"
                : !latest
                    ? "No landings in the flight yet"
                    : g!.LeaderName is { Length: > 0 } leader && !g.IsLeader
                        ? $"Waiting for {leader} to land"
                        : "No landings at an airport yet";
            // The placeholder keeps the filled model's shape, with three rows and the same five
            // choice names, all showing Dash.
            return new WidgetModel
            {
                Kind = "board", Tag = tag, Value = Dash, Unit = byScore ? "" : "fpm", Sub = empty,
                Rows = [new WidgetRow("Softest", Dash), new WidgetRow("Then", Dash), new WidgetRow("Then", Dash)],
                Shown = new("BEST", title, Dash, byScore ? "" : "fpm", empty, ""),
                Choices = [
                    C("BEST", Dash, byScore ? "" : "fpm"),
                    C("YOUR BEST", Dash, byScore ? "" : "fpm"),
                    C("YOUR PLACE", Dash, ""),
                    C("2ND", Dash, byScore ? "" : "fpm"),
                    C("3RD", Dash, byScore ? "" : "fpm"),
                ],
            };
        }
        // Safe to index: an empty board returned above.
        var leaderRow = board[0];
        // Null when the pilot has no row on this board.
        var you = board.FirstOrDefault(r => r.IsYou);
        var tone = BestTone(leaderRow);
        // The top three rows; the pilot's own row is labelled "You" instead of by name.
        var list = board.Take(3).Select(r => new WidgetRow(r.IsYou ? "You" : r.Name, KindValue(r), KindUnit(r))).ToList();
        var ranks = board.Take(places).Select(r => new WidgetRank(r.Rank, r.Name, KindValue(r), RankUnit(r), BestTone(r), r.IsYou)).ToList();
        // A pilot ranked below the cut replaces the last rank. With places 3 and the pilot 7th,
        // the ranks read 1, 2, 7.
        if (you is not null && you.Rank > places)
        {
            ranks[^1] = new WidgetRank(you.Rank, you.Name, KindValue(you), RankUnit(you), BestTone(you), true);
        }
        // The leader's label and figure, followed by " · you" and the pilot's ordinal when the
        // pilot is on the board but not leading.
        var sub = (leaderRow.IsYou ? "You" : leaderRow.Name) + " " + KindValue(leaderRow)
            + (you is null || leaderRow.IsYou ? "" : $" · you {Ordinal(you.Rank)}");
        // second and third are null on boards with fewer rows, and their choices then show Dash
        // with an fpm unit.
        var second = board.Count > 1 ? board[1] : null;
        var third = board.Count > 2 ? board[2] : null;
        string prefix = latest ? airport == "" ? "Latest airport" : $"Best at {airport}" : "Best landings";
        return new WidgetModel
        {
            Kind = "board", Tag = tag, Value = KindValue(leaderRow), Unit = KindUnit(leaderRow), Tone = tone, Sub = sub,
            Rows = list, Ranks = ranks,
            Shown = new("BEST", prefix, KindValue(leaderRow), KindUnit(leaderRow), sub, tone),
            Choices = [
                C("BEST", KindValue(leaderRow), KindUnit(leaderRow), tone),
                C("YOUR BEST", you is null ? Dash : KindValue(you), you is null ? "fpm" : KindUnit(you), you is null ? "" : BestTone(you)),
                C("YOUR PLACE", you is null ? Dash : Ordinal(you.Rank), you is null ? "" : $"of {board.Count}"),
                C("2ND", second is null ? Dash : KindValue(second), second is null ? "fpm" : KindUnit(second), "", second is null ? "" : second.IsYou ? "You" : second.Name),
                C("3RD", third is null ? Dash : KindValue(third), third is null ? "fpm" : KindUnit(third), "", third is null ? "" : third.IsYou ? "You" : third.Name),
            ],
        };

        // A row's figure: its score on a score board once it has one, else its rate of descent.
        bool Scored(BoardRow r) => byScore && r.Score is not null;
        // On a score board, a row without a score yet falls back to its descent rate, so one board
        // can mix scores and fpm. The unit and tone are therefore worked out per row.
        string KindValue(BoardRow r) => Scored(r) ? r.Score!.Value.ToString(Inv) : MinusFeet(r.Fpm);
        string KindUnit(BoardRow r) => Scored(r) ? "" : "fpm";
        string RankUnit(BoardRow r) => KindUnit(r);
        // The landing tone takes the rate's magnitude, so the sign of Fpm does not matter.
        string BestTone(BoardRow r) => Scored(r) ? ScoreTone(r.Score!.Value) : LandingTone(Math.Abs(r.Fpm));
    }

    /// <summary>The next gate from the tracker's own note (RaceNext): distance, time and bearing live.</summary>
    private static WidgetModel RaceNow(SimInstruments? v, GroupState? g, ChallengeView? c)
    {
        // A null reason means the group, a gate and sim data are all present; every later step
        // keys on gate being non-null.
        var why = !InGroup(g) ? "Not in a flight" : g!.RaceNext == null ? "No race course ahead" : v == null ? "Waiting for the sim" : null;
        var gate = why == null ? g!.RaceNext : null;
        // With no gate, distance and bearing are NaN, and Nm then turns the distance into Dash.
        var dist = gate == null ? double.NaN : Debrief.Geo.Nm(v!.Lat, v.Lon, gate.Lat, gate.Lon);
        var bearing = gate == null ? double.NaN : Debrief.Geo.Bearing(v!.Lat, v.Lon, gate.Lat, gate.Lon);
        // The relative pointer is left as NaN when the true heading is not finite.
        var rel = gate == null || !double.IsFinite(v!.HdgTrue) ? double.NaN : Relative(bearing, v.HdgTrue);
        // Ground speed is used as nm per hour, and 20 or below gives no time. For example, 12 nm
        // at 240 gives 180 s, which RaceClock shows as "3:00".
        var secs = gate == null || !double.IsFinite(v!.Gs) || v.Gs <= 20 ? double.NaN : dist / v.Gs * 3600;
        var gateName = gate?.Name ?? Dash;
        var value = Nm(dist);
        var clock = RaceClock(secs);
        // Race time only appears for "time" challenges where the pilot has a row. A finished time
        // in ms is preferred; otherwise seconds flown are converted to ms.
        var now = c?.Def.How == "time" && c.Me is { } me
            ? me.Ms is long ms ? ZensaVio.Group.Challenges.Clock(ms, true)
                : me.FlownS is double flown ? ZensaVio.Group.Challenges.Clock((long)(flown * 1000), false) : Dash
            : Dash;
        // The reason wins; otherwise the text is "3:00 to go", or "Next gate" when no time is
        // known.
        var headline = why ?? (clock == Dash ? "Next gate" : $"{clock} to go");
        // "Gate 3 of 8" shortens to "3 of 8"; other names lose " arch", so "Bridge arch" becomes
        // "Bridge".
        var gateShort = gate == null ? Dash : gateName.StartsWith("Gate ", StringComparison.Ordinal)
            ? gateName[5..] : gateName.Replace(" arch", "", StringComparison.Ordinal);
        // The Shown short name turns "Gate 3 of 8" into "GATE 3/8" and upper-cases any other gate
        // name.
        return new WidgetModel
        {
            Kind = "race", Tag = gateName, Value = value, Unit = value == Dash ? "" : "nm", Sub = headline, Pointer = rel,
            Rows = [new WidgetRow("Distance", value == Dash ? Dash : $"{value} nm"), new WidgetRow("Time to it", clock), new WidgetRow("Race time", now)],
            Shown = new(gate == null ? "NEXT GATE" : gateName.StartsWith("Gate ", StringComparison.Ordinal) ? $"GATE {gateShort.Replace(" of ", "/")}" : gateShort.ToUpperInvariant(), gate == null ? "Next gate" : gateName, value, value == Dash ? "" : "nm", headline, ""),
            Choices = [
                C("GATE DIST", value, value == Dash ? "" : "nm", "", why ?? ""),
                C("NEXT GATE", gateShort, "", "", why ?? ""),
                C("GATE TIME", clock, "", "", why ?? ""),
                C("RACE TIME", now, "", "", why ?? ""),
            ],
        };
    }

    /// <summary>The route's own next marker (RaceNext ?? NextPoint) as a small radar that carries its own distance, time and bearing: it never looks at the traffic, only the sim and the group's note of where next.</summary>
    private static WidgetModel MarkersRadar(SimInstruments? v, GroupState? g)
    {
        // A route counts as ahead when either a race gate or a next point exists.
        var why = !InGroup(g) ? "Not in a flight" : g!.RaceNext == null && g.NextPoint == null ? "No route ahead" : v == null ? "Waiting for the sim" : null;
        if (why != null)
        {
            return new WidgetModel
            {
                Kind = "radar", Corner = "ZENSAVIO", Value = Dash, Sub = why, SmallDraw = "radar",
                Rows = [new WidgetRow("Next", Dash), new WidgetRow("Time to it", Dash), new WidgetRow("Bearing", Dash)],
                Shown = new("NEXT", "Next point", Dash, "", why, ""),
                Choices = [
                    C("NEXT", Dash, "", "", why), C("DIST", Dash, "", "", why), C("TIME", Dash, "", "", why),
                ],
            };
        }
        // A race gate takes precedence over the plain next point; the reason check above
        // guarantees at least one exists.
        var gate = g!.RaceNext ?? g.NextPoint!;
        var dist = Debrief.Geo.Nm(v!.Lat, v.Lon, gate.Lat, gate.Lon);
        var bearing = Debrief.Geo.Bearing(v.Lat, v.Lon, gate.Lat, gate.Lon);
        var rel = double.IsFinite(v.HdgTrue) ? Relative(bearing, v.HdgTrue) : double.NaN;
        var secs = double.IsFinite(v.Gs) && v.Gs > 20 ? dist / v.Gs * 3600 : double.NaN;
        // Under 1 nm the distance gets two decimals, so 0.437 shows as "0.44"; from 1 nm up it
        // goes through Nm.
        var value = dist < 1 ? dist.ToString("0.00", Inv) : Nm(dist);
        var clock = RaceClock(secs);
        // More than 90° off the nose reads "<name> behind you"; otherwise ClockPosition describes
        // it. An unknown heading leaves the text empty.
        var between = !double.IsFinite(rel) ? "" : Math.Abs(rel) > 90 ? $"{gate.Name} behind you" : ClockPosition(rel);
        // A NaN rel fails the <= 90 test, so an unknown heading never shows "to go".
        var dotTime = clock != Dash && Math.Abs(rel) <= 90 ? clock + " to go" : between;
        // The radar range is 1.6 times the distance, clamped to 1–20: 5 nm gives 8, 0.3 gives 1
        // and 30 gives 20.
        return new WidgetModel
        {
            Kind = "radar", Corner = "ZENSAVIO", Value = value, Unit = "nm",
            Sub = dotTime, SmallDraw = "radar", Tag = gate.Name,
            Rows = [new WidgetRow("Next", gate.Name), new WidgetRow("Time to it", clock), new WidgetRow("Bearing", $"{Heading(bearing)}° true")],
            Shown = new(gate.Name.ToUpperInvariant(), "To " + gate.Name, value, "nm", dotTime, ""),
            Choices = [C("NEXT", gate.Name, ""), C("DIST", value, "nm"), C("TIME", clock, "")],
            Num = dist, Max = Math.Max(1, Math.Min(20, dist * 1.6)), Pointer = rel,
        };
    }

    /// <summary>Time to a gate: M:SS under an hour, H:MM:SS beyond it.</summary>
    public static string RaceClock(double s)
    {
        if (!double.IsFinite(s) || s < 0) return Dash;
        var t = (long)Math.Round(s);
        // Rounds to whole seconds: 754 gives "12:34" and 3725 gives "1:02:05".
        return t < 3600 ? $"{t / 60}:{t % 60:00}" : $"{t / 3600}:{t / 60 % 60:00}:{t % 60:00}";
    }

    /// <summary>
    /// Shows the pilot's standing in the flight's challenge, with top-five ranks and the current
    /// winner.
    /// </summary>
    private static WidgetModel ChallengeNow(GroupState? g, ChallengeView? c)
    {
        if (!InGroup(g) || c is null)
        {
            var why = !InGroup(g) ? "Not in a flight" : "No challenge on this flight";
            return new WidgetModel
            {
                Kind = "board", Tag = "Challenge", Value = Dash, Sub = why,
                Shown = new("CHALLENGE", "Challenge", Dash, "", why, ""),
                Choices = [C("CHALLENGE", Dash, "", "", why), C("PLACE", Dash, "", "", why), C("1ST PLACE", Dash, "", "", why)],
            };
        }
        // "time" challenges are races ranked by time; all others show points.
        var race = c.Def.How == "time";
        // Copied into a list so the later IndexOf and Count walk it only once.
        var rows = c.Rows.ToList();
        var count = rows.Count;
        // Place 1 gets the "good" tone and place 0 gets "muted".
        var list = rows.Take(5).Select(r => new WidgetRank(r.Place, r.Name, ChallValue(r), ChallUnit(r), r.Place == 1 ? "good" : r.Place == 0 ? "muted" : "", r.IsYou)).ToList();
        var you = rows.FirstOrDefault(r => r.IsYou);
        // Unlike Board, this tests the list position rather than the place. A pilot sixth or lower
        // takes the fifth slot.
        if (you is not null && rows.IndexOf(you) >= 5)
        {
            list[^1] = new WidgetRank(you.Place, you.Name, ChallValue(you), ChallUnit(you), you.Place == 1 ? "good" : you.Place == 0 ? "muted" : "", true);
        }
        // A pilot who is not among the ranked rows can still appear in the watching list.
        var watching = c.Watching.FirstOrDefault(r => r.IsYou);
        var mine = you ?? watching;
        var main = mine is null ? Dash : ChallValue(mine);
        var unit = mine is null ? "" : ChallUnit(mine);
        var sub = ChallSub(you ?? watching);
        // Only a first-placed ranked pilot gets the "good" tone; watching never does.
        var tone = you?.Place == 1 ? "good" : "";
        // Null until someone holds place 1, and then the choice reads "Nobody yet".
        var first = rows.FirstOrDefault(r => r.Place == 1);
        var shortName = race ? "RACE" : "CHALLENGE";
        return new WidgetModel
        {
            Kind = "board", Tag = c.Def.Name, Value = main, Unit = unit, Tone = tone, Sub = sub,
            Ranks = list, Rows = rows.Take(3).Select(r => new WidgetRow(r.IsYou ? "You" : r.Name, ChallValue(r), ChallUnit(r))).ToArray(),
            Shown = new(shortName, c.Def.Name, main, unit, sub, tone),
            Choices = [
                C(shortName, main, unit, tone, sub),
                C("PLACE", you is null || you.Place <= 0 ? sub : Ordinal(you.Place), "", tone, you is null || you.Place <= 0 ? "" : $"of {count}"),
                C("1ST PLACE", first is null ? Dash : ChallValue(first), first is null ? "" : ChallUnit(first), "good", first is null ? "Nobody yet" : first.IsYou ? "You" : first.Name),
            ],
        };

        // A row's figure: a race's time, or the distance left while still flying; else its points.
        string ChallValue(ChallengeRow r) => race
            ? r.Ms is long ms ? ZensaVio.Group.Challenges.Clock(ms, true) : r.LeftNm is double left ? Nm(left) : Dash
            : r.Points is int p ? p.ToString(Inv) : Dash;
        // The "nm" unit applies only while a racer has distance left and no time; points read "pt"
        // for exactly 1.
        string ChallUnit(ChallengeRow r) => race
            ? r.Ms is null && r.LeftNm is not null ? "nm" : ""
            : r.Points is int p ? p == 1 ? "pt" : "pts" : "";
        // Where the pilot stands: finished, still flying, out and why, or watching.
        string ChallSub(ChallengeRow? r) => r is null ? "Not in this challenge" : r.State switch
        {
            "final" or "done" or "landed" => "Finished",
            "flying" => r.LeftNm is double left ? Nm(left) + " nm to go" : "Flying",
            "watching" => "Watching",
            "out" => r.Why is { Length: > 0 } why ? "Out: " + why : "Out",
            _ => r.Why is { Length: > 0 } why ? why : "Not started",
        };
    }

    private static WidgetModel Timer(WidgetTimes t, DateTime now)
    {
        // Block time always runs to now, even after landing, while airborne time stops at the
        // landing.
        var block = t.OffBlocks is DateTime off ? Hm(now - off) : Dash;
        // Airborne time runs from take-off to landing, or to now while still flying.
        var air = t.Takeoff is DateTime up ? Hm((t.Landed ?? now) - up) : Dash;
        var offAt = t.OffBlocks is DateTime offTime ? offTime.ToString("HH:mm", Inv) : Dash;
        // Any kind other than the three listed, including null, reads as not recording.
        var recording = t.Kind switch
        {
            "dispatch" => "Your plan",
            "group" => "Group flight",
            "both" => "Plan and group",
            _ => "Not recording",
        };
        var flown = Nm(t.FlownNm);
        // A shorter form of the same mapping, used by the REC choice.
        var rec = t.Kind switch
        {
            "dispatch" => "Plan",
            "group" => "Group",
            "both" => "Both",
            _ => "Off",
        };
        // The FLOWN choice's sub line says which span the distance covers, based on which of
        // take-off and landing are set.
        return new WidgetModel
        {
            Kind = "text", Corner = "ZENSAVIO", Value = block, Unit = "", Sub = "Airborne " + air,
            Rows = [
                new WidgetRow("Airborne", flown == Dash ? air : $"{air} · {flown} nm"),
                new WidgetRow("Off blocks", offAt == Dash ? Dash : offAt + "Z"),
                new WidgetRow("Recording", recording),
            ],
            Shown = new("BLOCK", "Block time", block, "", "Airborne " + air, ""),
            Choices = [
                C("BLOCK", block, ""),
                C("AIR", air, ""),
                C("OFF", offAt, offAt == Dash ? "" : "Z"),
                C("REC", rec, ""),
                C("FLOWN", flown, flown == Dash ? "" : "nm", "", t.Takeoff == null ? "Not taken off" : t.Landed == null ? "Since take-off" : "Take-off to landing"),
            ],
        };
    }

    // --- Small formatters ---

    public static string Nm(double? d)
    {
        // Below 9.95 there is one decimal, since a larger value would round to "10.0". From there
        // it rounds to whole miles with separators: 9.94 gives "9.9" and 1234.4 gives "1,234".
        if (!Ok(d) || d!.Value < 0) return Dash;
        return d.Value < 9.95 ? d.Value.ToString("0.0", Inv) : Math.Round(d.Value).ToString("#,0", Inv);
    }

    private static string Minutes(double? s)
    {
        if (!Ok(s) || s!.Value < 0) return Dash;
        // Under a minute gives "<1"; an hour or more goes through Hm, so 5400 gives "1:30";
        // otherwise whole minutes, so 170 gives "3".
        if (s.Value < 60) return "<1";
        return s.Value >= 3600 ? Hm(TimeSpan.FromSeconds(s.Value)) : Math.Round(s.Value / 60).ToString(Inv);
    }

    public static string Freq(double? mhz, int places)
    {
        // Only values above 100 are accepted. places sets the decimals, so 118.25 with 3 gives
        // "118.250".
        if (!Ok(mhz) || !(mhz!.Value > 100)) return Dash;
        return mhz.Value.ToString("0." + new string('0', places), Inv);
    }

    public static string Squawk(double? bcd)
    {
        // The value is printed as four hex digits, and a code is accepted only if every digit is
        // 0–7. For example, 0x1200 gives "1200", while 0x1280 gives Dash.
        if (!Ok(bcd) || bcd!.Value < 0 || bcd.Value > 30583) return Dash;
        var code = ((int)Math.Round(bcd.Value)).ToString("X4", Inv);
        return code.All(ch => ch >= '0' && ch <= '7') ? code : Dash;
    }

    /// <summary>
    /// Choices have an empty long title, and the parameter order puts tone before sub, unlike the
    /// WidgetShown constructor.
    /// </summary>
    private static WidgetShown C(string shortName, string value, string unit = "", string tone = "", string sub = "")
        => new(shortName, "", value, unit, sub, tone);

    /// <summary>
    /// Rejects null, NaN and both infinities.
    /// </summary>
    private static bool Ok(double? d) => d is double x && double.IsFinite(x);

    /// <summary>
    /// Signless turns a rounded negative zero into plain zero, so -0.3 prints "0" rather than "-0".
    /// </summary>
    public static string Whole(double? d)
        => !Ok(d) ? Dash : Signless(Math.Round(d!.Value)).ToString("0", Inv);

    public static string Thousands(double? d)
    {
        if (!Ok(d)) return Dash;
        var r = Math.Round(d!.Value);
        // Negatives use the Unicode minus sign before the grouped magnitude, so -1234.6 gives
        // "−1,235".
        return (r < 0 ? "−" : "") + Math.Abs(r).ToString("#,0", Inv);
    }

    private static string Fixed(double? d, int places)
    {
        if (!Ok(d)) return Dash;
        // The sign is taken from the unrounded value, and places sets the decimals: -1.5 with 1
        // gives "−1.5".
        return (d!.Value < 0 ? "−" : "") + Math.Abs(d.Value).ToString("0." + new string('0', places), Inv);
    }

    private static string Signed(double d)
    {
        if (!double.IsFinite(d)) return Dash;
        // Anything that rounds to zero prints a bare "0"; otherwise 3.6 gives "+4" and -2.2 gives
        // "−2".
        if (Math.Round(d) == 0) return "0";
        return (d < 0 ? "−" : "+") + Math.Abs(Math.Round(d)).ToString("0", Inv);
    }

    public static string Heading(double? d)
    {
        if (!Ok(d)) return Dash;
        // Wraps into 0–359 and then shows north as 360: -5 gives "355", 720 gives "360" and 7
        // gives "007".
        var deg = ((int)Math.Round(d!.Value) % 360 + 360) % 360;
        return (deg == 0 ? 360 : deg).ToString("000", Inv);
    }

    private static double Signless(double d) => d != 0 ? d : 0;

    /// <summary>
    /// Gives NaN for missing, zero or negative input, so callers can treat all three alike.
    /// </summary>
    private static double Positive(double? d) => !Ok(d) || !(d!.Value > 0) ? double.NaN : d.Value;

    private static string Bug(double? d, Func<double, string> format, bool zeroIsNone = true)
    {
        // Empty when the value is missing, or when zeroIsNone is set and the magnitude is at most
        // 0.5.
        if (!Ok(d) || zeroIsNone && !(Math.Abs(d!.Value) > 0.5)) return "";
        return "Bug " + format(d!.Value);
    }

    public static string Clock(double? seconds)
    {
        if (!Ok(seconds)) return Dash;
        // Floors and wraps into one day, so 90061 gives "01:01" and -60 gives "23:59".
        var s = ((int)Math.Floor(seconds!.Value) % 86400 + 86400) % 86400;
        return (s / 3600).ToString("00", Inv) + ":" + (s / 60 % 60).ToString("00", Inv);
    }

    public static string Hm(TimeSpan t)
    {
        // Negative spans clamp to zero; hours are not wrapped, so 26 h 5 min gives "26:05".
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return ((int)t.TotalHours).ToString(Inv) + ":" + t.Minutes.ToString("00", Inv);
    }
}
