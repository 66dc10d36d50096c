namespace ZensaVio.Overlay;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using static System.Globalization.CultureInfo;

/// <summary>
/// The closed dictionary behind the overlay: each simulator sentence maps to a
/// <see cref="PopupCard"/> (a clock figure, a length of time, a code or a
/// colour). Pure, so it can be unit-tested. Sentences that are not recognised
/// fall back to a generic card built from the sentence itself.
/// </summary>
public sealed record PopupCard(
    string Title,
    string Figure,
    string Unit,
    string Tone,
    string Disc,
    IReadOnlyList<int>? Gates = null,
    double? Arrow = null)
{
    static readonly Regex GateLine = new(@"^GATE (\d+) OF (\d+)(?:\s+·\s+(.+))?$", RegexOptions.CultureInvariant);
    static readonly Regex RallyLine = new(@"^CHECKPOINT (\d+) OF \d+\s+·\s+([^·]+?)(?:\s+·\s+−(\d+) points?)?$", RegexOptions.CultureInvariant);
    static readonly Regex RallyMiss = new(@"^MISSED CHECKPOINT (\d+) OF \d+(?:\s+·\s+−(\d+) points?)?$", RegexOptions.CultureInvariant);
    static readonly Regex MissLine = new(@"^([+-][^·]+?)\s+·\s+Missed (?:gate (\d+) of \d+|the (start|finish) arch)", RegexOptions.CultureInvariant);
    static readonly Regex Cost = new(@"^([+-])\s*(\d+(?::\d\d)?)\s*(s|min|points?|point)?$", RegexOptions.CultureInvariant);
    static readonly Regex Time = new(@"\b\d{1,2}:\d\d(?::\d\d)?(?:\.\d+)?Z?\b", RegexOptions.CultureInvariant);
    static readonly Regex NumUnit = new(@"([+\-−]?\d[\d,]*(?:\.\d+)?)\s*(fpm|ft|nm|kt|m|lb|kg|min|pts|points?|%)(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Code = new(@"\b[A-Z][A-Z0-9]{2,4}\b", RegexOptions.CultureInvariant);
    static readonly Regex Version = new(@"\b\d+\.\d+(?:\.\d+)*(?:-[a-z]+(?:\.\d+)?)?\b", RegexOptions.CultureInvariant);

    /// <summary>The gate strip: one entry per gate, non-zero once that gate is passed.</summary>
    public IReadOnlyList<int>? Gates { get; init; } = Gates;

    /// <summary>Bearing in degrees for the arrow, or null when there is none.</summary>
    public double? Arrow { get; init; } = Arrow;

    /// <summary>Gate progress as the disc can hold it ("4/7"). Empty when there is no gate strip.</summary>
    public string GateCount
    {
        get
        {
            var gates = Gates;
            if (gates is not { Count: > 0 })
            {
                return "";
            }
            // Counts passed gates against all gates: the strip {1,0,3,0} reads "2/4".
            return $"{gates.Count(x => x != 0)}/{gates.Count}";
        }
    }

    /// <summary>A copy carrying the flown-gate numbers into the course disc.</summary>
    public PopupCard WithGates(IReadOnlyList<int>? gates)
    {
        // Only course discs take a strip; an "info" card is promoted to "gates" so the strip has a
        // disc to draw on, while warn, tick and clock cards come back unchanged.
        if (gates is not { Count: > 0 } || Disc is not ("gates" or "finish" or "info" or "balloon"))
        {
            return this;
        }
        return this with { Gates = gates, Disc = Disc == "info" ? "gates" : Disc };
    }

    /// <summary>A race's running clock in tenths, titled with the next target
    /// (or RACE), with the bearing as the arrow and the gate strip.</summary>
    public static PopupCard Race(long ms, IReadOnlyList<int>? gates, string? next, double? arrow) =>
        new(
            string.IsNullOrWhiteSpace(next) ? "RACE" : next.ToUpperInvariant(),
            Clock(ms, false),
            "",
            "info",
            "gates",
            gates,
            arrow);

    /// <summary>A hunt countdown: <c>3:10 LEFT</c>, with the found marks as the
    /// gate strip. Turns red in the last minute.</summary>
    public static PopupCard Hunt(long msLeft, int found, int of, IReadOnlyList<int>? marks, double? arrow = null)
    {
        // Rounds up to whole seconds, so 1 ms left shows 0:01 and the clock reads 0:00 only at
        // zero; 59,001 ms shows 1:00 and is already red because s <= 60.
        var s = (Math.Max(0, msLeft) + 999) / 1000;
        var clock = s >= 3_600
            ? $"{s / 3_600}:{s / 60 % 60:00}:{s % 60:00}"
            : $"{s / 60}:{s % 60:00}";
        return new PopupCard($"{found} OF {of} FOUND", clock, " LEFT", s <= 60 ? "bad" : "info", "balloon", marks, arrow);
    }

    /// <summary>A rally checkpoint: the next number, how far off schedule it is
    /// (ON TIME, or seconds EARLY/LATE), the speed needed to make it, the bearing
    /// as the arrow and the gate strip.</summary>
    public static PopupCard Rally(int next, int of, double? offS, double? needKt, IReadOnlyList<int>? marks, double? arrow)
    {
        // "ON TIME" or "n S EARLY"/"n S LATE", else a dash, and the speed to fly.
        var on = offS is { } o && !double.IsNaN(o) && !double.IsInfinity(o)
            ? Math.Abs(o) < 0.5 ? "ON TIME" : $"{Math.Round(Math.Abs(o)).ToString("0", InvariantCulture)} S {(o < 0 ? "EARLY" : "LATE")}"
            : "–";
        // A speed outside (0, 2000) kt, or not finite, leaves the unit blank instead of printing a
        // figure the aircraft cannot fly.
        var eta = needKt is { } k && !double.IsNaN(k) && !double.IsInfinity(k) && k > 0 && k < 2000
            ? $"  FLY {Math.Round(k).ToString("0", InvariantCulture)} KT" : "";
        // Same finite check as the figure above; within 2 s is good, within 10 s info, beyond that
        // bad. Negative offsets are early and count the same as late.
        var tone = offS is { } o2 && !double.IsNaN(o2) && !double.IsInfinity(o2)
            ? Math.Abs(o2) <= 2 ? "good" : Math.Abs(o2) <= 10 ? "info" : "bad"
            : "info";
        return new PopupCard($"CP {next} OF {of}", on, eta, tone, "gates", marks, arrow);
    }

    /// <summary>A racing clock figure, with thousandths or with tenths.</summary>
    public static string Clock(long ms, bool thousandths)
    {
        // Negative input is clamped, so a clock that has not started yet reads "0:00.0" instead of
        // a minus figure.
        ms = Math.Max(0, ms);
        var h = ms / 3_600_000;
        var min = ms / 60_000 % 60;
        var sec = ms / 1000 % 60;
        // With tenths the last digit is truncated, not rounded: 1,999 ms gives "0:01.9", and with
        // thousandths "0:01.999".
        var tail = thousandths ? "." + (ms % 1000).ToString("000", InvariantCulture) : "." + (ms % 1000 / 100).ToString(InvariantCulture);
        // Hours appear only from an hour up, when minutes become two digits: 3,725,400 ms gives
        // "1:02:05.4", 125,400 ms gives "2:05.4".
        return h > 0 ? $"{h}:{min:00}:{sec:00}{tail}" : $"{min}:{sec:00}{tail}";
    }

    /// <summary>How long this card should hold the strip, in seconds, for the
    /// short-lived course sentences. Null means the usual hold time.</summary>
    public static int? HoldSeconds(string text) =>
        GateLine.IsMatch(text) || RallyLine.IsMatch(text) ? 2 :
        RallyMiss.IsMatch(text) ? 3 :
        text.StartsWith("START ARCH  ·  the clock is running", StringComparison.Ordinal) ? 2 :
        MissLine.IsMatch(text) ? 3 :
        text.StartsWith("TREASURE FOUND  ·  ", StringComparison.Ordinal) ? 3 :
        null;

    public static PopupCard? From(string text, string tone = "note")
    {
        // A null sentence becomes empty, so the matches below never see null; an empty text falls
        // through to a generic card with an empty title.
        text = (text ?? "").Trim();
        // The title comes from the part before the first separator; several branches test this
        // upper-cased title, others the raw text, so case matters per branch.
        var (first, rest) = Split(text);
        var title = first.ToUpperInvariant();

        // A gate crossed.
        var gate = GateLine.Match(text);
        // GateLine is checked before MissLine and the rest, since the branches are tried in order
        // and the first match wins.
        if (gate is { Success: true })
        {
            // The third field, when present, is shown as the figure; otherwise
            // the figure stays empty.
            return new PopupCard($"GATE {gate.Groups[1].Value}",
                gate.Groups[3].Success ? Short(gate.Groups[3].Value.Trim()) : "",
                "",
                "good",
                "gates");
        }

        // A gate or arch missed, with what it cost.
        var miss = MissLine.Match(text);
        // MissLine must come before the Cost test further down: its leading "+…" part would
        // otherwise match Cost on its own and lose the gate number.
        if (miss is { Success: true })
        {
            var (figure, unit) = CostFigure(miss.Groups[1].Value.Trim());
            return new PopupCard(
                miss.Groups[2].Success ? $"MISSED GATE {miss.Groups[2].Value}" : $"MISSED {miss.Groups[3].Value.ToUpperInvariant()}",
                figure,
                unit,
                "bad",
                "gates");
        }

        // The start arch: the clock is running.
        if (text.StartsWith("START ARCH  ·  the clock is running", StringComparison.Ordinal))
        {
            return new PopupCard("START ARCH", "GO", "", "good", "gates");
        }

        // A rally checkpoint: the number gone through, its code and any points lost.
        var rally = RallyLine.Match(text);
        if (rally is { Success: true })
        {
            var lost = rally.Groups[3].Success;
            return new PopupCard(
                $"CP {rally.Groups[1].Value}",
                rally.Groups[2].Value.Trim().ToUpperInvariant(),
                lost ? $"  −{rally.Groups[3].Value} PTS" : "",
                lost ? "bad" : "good",
                "gates");
        }
        var rallyMiss = RallyMiss.Match(text);
        if (rallyMiss is { Success: true })
        {
            return new PopupCard(
                $"MISSED CP {rallyMiss.Groups[1].Value}",
                rallyMiss.Groups[2].Success ? $"−{rallyMiss.Groups[2].Value}" : "",
                rallyMiss.Groups[2].Success ? " PTS" : "",
                "bad",
                "gates");
        }
        if (text.StartsWith("RALLY START", StringComparison.Ordinal))
        {
            return new PopupCard("RALLY", "GO", "", "good", "gates");
        }
        // Without a "you…" part this falls through to the reason pattern below, which also accepts
        // RALLY OVER.
        if (text.StartsWith("RALLY OVER", StringComparison.Ordinal))
        {
            var came = Came(rest);
            if (came != null)
            {
                return new PopupCard("RALLY OVER", came, "", "info", "finish");
            }
        }
        // A rally end with a reason: the points, when named, become the figure.
        var rallyReason = System.Text.RegularExpressions.Regex.Match(text, @"^RALLY (DONE|CLOSED|OVER)\s+·\s+(.+)$");
        if (rallyReason is { Success: true })
        {
            // Takes the first points phrase in the reason; "12 points" becomes "12 PTS". POINTS is
            // replaced before POINT so the plural is not left as "PTS" plus "S".
            var points = System.Text.RegularExpressions.Regex.Match(rallyReason.Groups[2].Value, @"\d+ (?:pts?|points?)");
            return new PopupCard(
                $"RALLY {rallyReason.Groups[1].Value}",
                points is { Success: true } ? points.Value.ToUpperInvariant().Replace("POINTS", "PTS").Replace("POINT", "PT") : "",
                "",
                "info",
                "finish");
        }
        if (title.StartsWith("RALLY ON", StringComparison.Ordinal))
        {
            return new PopupCard("RALLY ON", "GO", "", "info", "info");
        }

        // A relay's baton changing hands, or the team waiting on a baton.
        if (text.StartsWith("BATON  ·  ", StringComparison.Ordinal))
        {
            return new PopupCard("BATON", "GO", "", "good", "gates");
        }
        if (text.StartsWith("RELAY  ·  wait", StringComparison.Ordinal))
        {
            return new PopupCard("RELAY", "WAIT", "", "info", "clock");
        }
        // "RELAY RACE ON · Team N · …": the team number becomes the figure.
        if (title.StartsWith("RELAY RACE ON", StringComparison.Ordinal))
        {
            var team = System.Text.RegularExpressions.Regex.Match(rest, @"\bTeam \d+", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return new PopupCard("RELAY ON",
                team is { Success: true } ? team.Value.ToUpperInvariant() : "GO",
                "", "info", "info");
        }
        if (title.StartsWith("RELAY RACE OVER", StringComparison.Ordinal))
        {
            // A time stands in when no "you…" part is found; if neither is present the figure is
            // empty.
            return new PopupCard("RELAY OVER", Came(rest) ?? FirstTime(rest), "", "info", "finish");
        }

        // A start or finish arch flown the wrong way.
        var archMiss = System.Text.RegularExpressions.Regex.Match(text, @"^(START|FINISH) ARCH MISSED");
        if (archMiss is { Success: true })
        {
            return new PopupCard(archMiss.Groups[1].Value + " ARCH", "GO ROUND", "", "bad", "warn");
        }

        // The finish arch.
        if (text.StartsWith("FINISH ARCH", StringComparison.Ordinal))
        {
            return new PopupCard("FINISH", FirstTime(rest), "", "good", "finish");
        }

        // The race is over: how the crew came, if the sentence says so.
        if (title.StartsWith("RACE OVER", StringComparison.Ordinal))
        {
            return new PopupCard("RACE OVER", Came(rest) ?? "", "", "info", "finish");
        }
        // A HUNT OVER without a "you…" part is not handled here and drops through to the later
        // tests and the generic card.
        if (title.StartsWith("HUNT OVER", StringComparison.Ordinal))
        {
            var came = Came(rest);
            if (came != null)
            {
                return new PopupCard("HUNT OVER", came, "", "info", "finish");
            }
        }

        // The go-cue of a race.
        if (title.StartsWith("RACE ON", StringComparison.Ordinal))
        {
            return new PopupCard("RACE ON", "GO", "", "info", "info");
        }

        // A missed gate without a cost.
        var missed = System.Text.RegularExpressions.Regex.Match(text, @"^Missed gate (\d+) of \d+");
        if (missed is { Success: true })
        {
            return new PopupCard($"MISSED GATE {missed.Groups[1].Value}", "", "", "bad", "gates");
        }

        // Which arch or gate comes next.
        var next = System.Text.RegularExpressions.Regex.Match(text, @"^(Start arch|Finish arch|Gate \d+ of \d+) next$");
        if (next is { Success: true })
        {
            return new PopupCard(
                next.Groups[1].Value.ToUpperInvariant().Replace(" OF ", "/"),
                "NEXT",
                "",
                "good",
                "gates");
        }
        if (text.StartsWith("Through the finish arch", StringComparison.Ordinal))
        {
            return new PopupCard("FINISH", "", "", "good", "finish");
        }

        // A leg counted.
        var leg = System.Text.RegularExpressions.Regex.Match(title, @"^LEG (\d+) COUNTED");
        if (leg is { Success: true })
        {
            // The leg number is read from the upper-cased title, so only the sentence's first part
            // is searched.
            return new PopupCard($"LEG {leg.Groups[1].Value}", ShortValue(rest).Item1, ShortValue(rest).Item2, "good", "tick");
        }

        // Touchdown: the points earned.
        var land = System.Text.RegularExpressions.Regex.Match(text, @"^([+-]\d+) points?  ·  Landing ([\d,]+) fpm");
        if (land is { Success: true })
        {
            return new PopupCard("LANDING",
                land.Groups[1].Value.Replace("-", "−"),
                " PTS",
                land.Groups[1].Value.StartsWith('-') ? "bad" : "good",
                "tick");
        }
        // Out of the challenge: the reason as the figure.
        if (title.StartsWith("OUT OF THE CHALLENGE", StringComparison.Ordinal))
        {
            return new PopupCard("OUT", OutReason(rest), "", "bad", "warn");
        }
        // A penalty reads as its cost, not as the whole sentence.
        if (Cost.IsMatch(first))
        {
            var (cost, unit) = CostFigure(first);
            return new PopupCard(TitleOf(rest), cost, unit, "bad", "warn");
        }
        // Back in the challenge.
        if (title.StartsWith("BACK IN", StringComparison.Ordinal))
        {
            return new PopupCard("BACK IN", "", "", "good", "tick");
        }
        // A crash.
        if (title.StartsWith("A CRASH", StringComparison.Ordinal))
        {
            return new PopupCard("CRASH", "", "", "bad", "warn");
        }
        // Distance from the landing target.
        var moth = System.Text.RegularExpressions.Regex.Match(text, @"^(\d+) m from the landing target");
        if (moth is { Success: true })
        {
            // Only a caller's "bad" tone turns this red; any other tone shows as good.
            return new PopupCard("TARGET", moth.Groups[1].Value, " M", tone == "bad" ? "bad" : "good", "tick");
        }
        if (text.Contains("landing target", StringComparison.OrdinalIgnoreCase))
        {
            var (fig, unit) = ShortValue(text);
            return new PopupCard("TARGET", fig, unit, tone is "good" or "bad" ? tone : "info", "info");
        }

        // These three read the token from the upper-cased title, so the figure is always upper
        // case.
        var out2 = System.Text.RegularExpressions.Regex.Match(title, @"^OUT OF GROUP (\S+)");
        if (out2 is { Success: true })
        {
            return new PopupCard("OUT OF GROUP", out2.Groups[1].Value, "", "warn", "warn");
        }
        var moved = System.Text.RegularExpressions.Regex.Match(title, @"^MOVED TO (\S+)");
        if (moved is { Success: true })
        {
            return new PopupCard("MOVED TO", moved.Groups[1].Value, "", "info", "info");
        }
        var now = System.Text.RegularExpressions.Regex.Match(title, @"^THIS FLIGHT IS NOW (\S+)");
        if (now is { Success: true })
        {
            return new PopupCard("FLIGHT NOW", now.Groups[1].Value, "", "info", "info");
        }
        if (title.StartsWith("TIME SET TO THE LEADER", StringComparison.Ordinal))
        {
            return new PopupCard("LEADER'S TIME", FirstTime(rest), "", "info", "clock");
        }
        if (title.StartsWith("UPDATE ZENSAVIO", StringComparison.Ordinal))
        {
            var version = Version.Match(rest);
            return new PopupCard("UPDATE", version.Success ? version.Value.ToUpperInvariant() : "", "", "warn", "warn");
        }
        if (title.StartsWith("SHARE MY LANDINGS IS ", StringComparison.Ordinal))
        {
            return new PopupCard("SHARE LANDINGS", title.Contains(" IS ON") ? "ON" : "OFF", "", "info", "info");
        }
        if (title.StartsWith("PAUSED AT TOP OF DESCENT", StringComparison.Ordinal))
        {
            return new PopupCard("PAUSED", "T/D", "", "info", "clock");
        }

        // Everything else: the first part as the title, a value from the rest as the figure.
        var (fig2, unit2) = ShortValue(rest.Length > 0 ? rest : text);
        // Unknown tones such as the default "note" become info; the disc follows the tone: warn to
        // warn, good to tick, else info.
        var fg = tone is "good" or "bad" or "warn" ? tone : "info";
        return new PopupCard(TitleOf(first), fig2, unit2, fg, fg == "warn" ? "warn" : fg == "good" ? "tick" : "info");
    }

    public static PopupCard Warning(string title, string figure, string unit) =>
        new(title, figure, unit, "warn", "warn");

    static string TitleOf(string s)
    {
        s = s.Trim();
        var colon = s.IndexOf(':');
        // Cuts at a colon only when it is not part of a time, so "Leg: 3" keeps "LEG" while
        // "12:30" stays whole; a colon at position 0 is ignored.
        if (colon > 0 && !char.IsDigit(s[colon - 1]))
        {
            s = s[..colon];
        }
        return s.ToUpperInvariant();
    }

    static (string, string) Split(string text)
    {
        // The wide separator is tried first; testing the narrow one first would find it inside the
        // wide one and leave stray spaces, which Trim removes anyway, but the order keeps the
        // split point exact.
        foreach (var sep in new[] { "  ·  ", " · " })
        {
            var i = text.IndexOf(sep, StringComparison.Ordinal);
            // i > 0 so a separator at the very start never yields an empty first part.
            if (i > 0)
            {
                return (text[..i].Trim(), text[(i + sep.Length)..].Trim());
            }
        }
        return (text, "");
    }

    /// <summary>How a finished run says the crew came: the part after "you" or
    /// "your team", upper-cased, or shortened when it is a time. Null when the
    /// sentence has no such part.</summary>
    static string? Came(string s)
    {
        // Splits only on the wide separator, unlike Split, so a narrow one stays inside a part.
        foreach (var part in s.Split("  ·  "))
        {
            // "your?" accepts both "you" and "your"; "your team came 2nd" and "you came 2nd" both
            // give "CAME 2ND" style text after the prefix.
            var match = System.Text.RegularExpressions.Regex.Match(part.Trim(), @"^your? (?:team )?(.+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (match is { Success: true })
            {
                var rest = match.Groups[1].Value.Trim();
                if (rest == "didn't finish")
                {
                    return "DNF";
                }
                if (!Time.IsMatch(rest))
                {
                    return rest.ToUpperInvariant();
                }
                return Short(rest);
            }
        }
        return null;
    }

    static string FirstTime(string s)
    {
        var match = Time.Match(s);
        return match is { Success: true } ? Short(match.Value) : "";
    }

    static string Short(string t)
    {
        // Drops a leading zero hour and one zero of the minutes: "0:01:23.4" becomes "1:23.4",
        // "0:12:05.1" becomes "12:05.1"; anything else, including times without a fraction, is
        // returned unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(t, @"^0:0?(\d+:\d\d\.\d+)$");
        return m is { Success: true } ? m.Groups[1].Value : t;
    }

    static (string, string) ShortValue(string s)
    {
        // A time wins over any number with a unit in the same text.
        var time = Time.Match(s);
        if (time is { Success: true })
        {
            return (time.Value, "");
        }

        var nu = NumUnit.Match(s);
        if (nu is { Success: true })
        {
            var unit = nu.Groups[2].Value.ToLowerInvariant() switch
            {
                "points" or "point" or "pts" => "PTS",
                var u => u.ToUpperInvariant(),
            };
            // Hyphen minus becomes the typographic minus sign; percent sits tight against the
            // figure, other units get a leading space.
            return (nu.Groups[1].Value.Replace("-", "−"), unit == "%" ? "%" : " " + unit);
        }

        var code = Code.Match(s);
        // The fallback picks the first 3 to 5 character upper-case code, or leaves the figure
        // empty.
        return code is { Success: true } ? (code.Value, "") : ("", "");
    }

    /// <summary>"+2 min" → "+2:00 ADDED"; a penalty's cost taken apart into figure
    /// and unit; anything else printed as it was written, upper-cased.</summary>
    static (string figure, string unit) CostFigure(string cost)
    {
        cost = cost.Trim();
        // Only a plus with seconds, minutes or m:ss reads as time added; "+90 s" gives "+90 S
        // ADDED", "+2 min" gives "+2:00 ADDED".
        var seconds = System.Text.RegularExpressions.Regex.Match(cost, @"^\+\s*(\d+)\s*s$");
        if (seconds is { Success: true })
        {
            return ($"+{seconds.Groups[1].Value} S", " ADDED");
        }
        var minutes = System.Text.RegularExpressions.Regex.Match(cost, @"^\+\s*(\d+)\s*min$");
        if (minutes is { Success: true })
        {
            return ($"+{minutes.Groups[1].Value}:00", " ADDED");
        }
        var clock = System.Text.RegularExpressions.Regex.Match(cost, @"^\+\s*(\d+:\d\d)$");
        if (clock is { Success: true })
        {
            return ($"+{clock.Groups[1].Value}", " ADDED");
        }
        // Only a minus with points reads as points lost; other shapes, such as "+5 points", are
        // shown upper-cased as written.
        var points = System.Text.RegularExpressions.Regex.Match(cost, @"^-\s*(\d+)\s*points?$");
        if (points is { Success: true })
        {
            return ($"−{points.Groups[1].Value}", " PTS");
        }
        return (cost.ToUpperInvariant(), "");
    }

    /// <summary>
    /// The reason a run went out of the challenge, as a short word
    /// (SLEW, CRASH, SIM RATE, …), or blank when it is not recognised.
    /// </summary>
    public static string OutReason(string why)
    {
        // Checks run in order and the first hit wins, so a reason naming both a crash and a gate
        // reads CRASH, and "start arch" is tested before the bare "gate".
        var w = why.ToLowerInvariant();
        if (w.Contains("slew"))
        {
            return "SLEW";
        }
        if (w.Contains("crash"))
        {
            return "CRASH";
        }
        if (w.Contains("sim rate"))
        {
            return "SIM RATE";
        }
        if (w.Contains("before the race closed"))
        {
            return "CLOSED";
        }
        if (w.Contains("start arch"))
        {
            return "NO START";
        }
        if (w.Contains("finish arch"))
        {
            return "NO FINISH";
        }
        if (w.Contains("gate"))
        {
            return "GATE";
        }
        if (w.Contains("reload") || w.Contains("closing"))
        {
            return "RELOAD";
        }
        if (w.Contains("pause"))
        {
            return "PAUSE";
        }
        return "";
    }
}
