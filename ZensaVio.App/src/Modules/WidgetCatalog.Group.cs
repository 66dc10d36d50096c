/*
 * Turns sim instrument readings, group-flight state and stored landing and ATIS records into
 * WidgetModel values for de-ice, weight and balance, last landing, ATIS, distance to another pilot
 * and formation keeping. Each builder returns a dash-filled placeholder when its source is
 * missing. Otherwise it formats its strings once and reuses them across Value, Unit, Sub, Tone,
 * Rows or Bars, Shown and Choices, so every face of a widget agrees. Formation is the only builder
 * here that touches state: on each call it passes the current distance, or NaN when there is none,
 * to a WidgetMemory and reads ClosingKt back. AtisNow and AtisRunway share the AtisLines parser.
 */
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Launcher;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

public static partial class WidgetCatalog
{
    /// <summary>De-ice today: which switches are on, whether conditions ask for it.</summary>
    static WidgetModel IceNow(SimInstruments? v)
    {
        var b = Seen(v, AntiIceGroup);
        // With no anti-ice group, all six lamps still appear, off and dashed, so the widget keeps
        // the same layout as when data exists.
        if (b == null)
        {
            return new WidgetModel
            {
                Kind = "state",
                Corner = "Lights",
                Value = Dash,
                Lamps = new[] { "PITOT", "ENG A/I", "WING A/I", "WINDOW", "ICE", "OAT" }
                    .Select(k => Off(k, Dash)).ToList(),
                Shown = new WidgetShown("ICE", "Ice", Dash, "", "", "")
            };
        }

        // Icing is worked out once so Switch can use it: a switch that is off is marked "warn"
        // only while icing conditions hold, so pitot heat left off in warm dry air stays neutral.
        bool icing = IcingConditions(b);
        WidgetLamp Switch(string key, bool on) =>
            on ? new WidgetLamp(key, "On", "on") : new WidgetLamp(key, "Off", icing ? "warn" : "");

        // Cold means an OAT at or below 5 °C. A NaN or infinite OAT is never cold.
        bool cold = double.IsFinite(b.Oat) && b.Oat <= 5;
        // The ice amount comes from the lights group, not the anti-ice group. When that group is
        // not seen, ice is NaN and the ICE lamp, the value and the tone all fall back to dash or
        // empty.
        double ice = Seen(v, LightsGroup)?.Ice ?? double.NaN;
        // Ice is a fraction shown as a percentage, e.g. 0.123 gives "12%".
        string icePct = double.IsFinite(ice) ? Math.Round(ice * 100).ToString(Inv) + "%" : Dash;
        // The ASCII hyphen is swapped for the typographic minus sign, so an OAT of -3 reads "−3°".
        string oat = double.IsFinite(b.Oat) ? Whole(b.Oat).Replace("-", "−") + "°" : Dash;
        var lamps = new List<WidgetLamp>
        {
            Switch("PITOT", b.PitotHeat),
            Switch("ENG A/I", b.EngineAntiIce),
            Switch("WING A/I", b.WingDeice),
            Switch("WINDOW", b.WindowDeice),
            !double.IsFinite(ice) ? Off("ICE", Dash)
                : ice > 0.05 ? new WidgetLamp("ICE", icePct, "warn") : new WidgetLamp("ICE", icePct, "good"),
            oat == Dash ? Off("OAT", Dash) : cold ? new WidgetLamp("OAT", oat, "warn") : Off("OAT", oat)
        };
        // 0.05 is the threshold. At or below it the value reads "None", even though the ICE lamp
        // still shows the percentage, e.g. 0.04 gives "None" here but "4%" on the lamp.
        string value = !double.IsFinite(ice) ? Dash : ice > 0.05 ? icePct : "None";
        string tone = !double.IsFinite(ice) ? "" : ice > 0.05 ? "warn" : "good";
        // The degree sign is trimmed and " °C" appended, giving e.g. "OAT −3 °C, icing
        // conditions".
        string sub = oat == Dash ? "" : "OAT " + oat.TrimEnd('°') + " °C" + (icing ? ", icing conditions" : "");
        return new WidgetModel
        {
            Kind = "state",
            Corner = "Lights",
            Value = value,
            Tone = tone,
            Sub = sub,
            Lamps = lamps,
            Shown = new WidgetShown("ICE", "Ice", value, "", sub, tone)
        };
    }

    /// <summary>Gross weight, not payload: payload alone does not say whether
    /// a pilot is over gross, which is the point of the gauge.</summary>
    static WidgetModel WeightAndBalance(SimInstruments? v, string units)
    {
        var d = Seen(v, WeightGroup);
        // Weights arrive in pounds. Any units value other than "lb" converts to kilograms with the
        // exact international pound factor.
        double k = units == "lb" ? 1 : 0.45359237;
        string unit = units == "lb" ? "lb" : "kg";
        string gross = Thousands(d?.WeightLb * k);
        // A max weight of zero or less, or no weight group at all, is treated as unknown: the max
        // shows a dash and the sub line stays empty.
        string max = d is { MaxWeightLb: > 0 } ? Thousands(d.MaxWeightLb * k) : Dash;
        // Cg is a fraction of MAC shown as a whole percentage, e.g. 0.254 gives "25". The CG bar
        // below is filled with that raw fraction.
        string cg = d != null && double.IsFinite(d.Cg) ? Math.Round(d.Cg * 100).ToString(Inv) : Dash;
        // Only a weight strictly above a known max is "bad". Sitting exactly at max stays neutral.
        string tone = d is { MaxWeightLb: > 0 } && d.WeightLb > d.MaxWeightLb ? "bad" : "";
        string sub = max == Dash ? "" : $"Max {max} {unit}";
        // The gross bar fills by weight over max, e.g. 5,000 of 6,000 lb gives 0.83. The fill is 0
        // when max is unknown.
        return new WidgetModel
        {
            Kind = "bars",
            Corner = "Bars",
            Value = gross,
            Unit = gross == Dash ? "" : unit,
            Sub = sub,
            Tone = tone,
            Bars = new WidgetBar[]
            {
                new("Gross weight", gross == Dash ? Dash : $"{gross} {unit}",
                    d is { MaxWeightLb: > 0 } ? d.WeightLb / d.MaxWeightLb : 0,
                    tone, false),
                new("Centre of gravity", cg == Dash ? Dash : $"{cg}% MAC",
                    d?.Cg ?? 0, "plain", false),
            },
            Shown = new WidgetShown("WEIGHT", "Gross weight", gross,
                gross == Dash ? "" : unit, sub, tone),
            Choices = new[]
            {
                C("WEIGHT", gross, unit, tone, ""),
                C("CG", cg, "% MAC", "", ""),
                C("MAX", max, unit, "", "")
            }
        };
    }

    /// <summary>Up to 300 fpm is kind, 301 to 500 a warning, past that it is
    /// firm enough to mark as a bad landing.</summary>
    public static string LandingTone(double fpm) =>
        fpm <= 300 ? "good" : fpm <= 500 ? "warn" : "bad";

    /// <summary>75 and over is what the package counts as a decent landing.</summary>
    public static string ScoreTone(int score) =>
        score >= 75 ? "good" : score >= 60 ? "warn" : "bad";

    /// <summary>The last landing, in full. "How hard did I land?" A number
    /// that closes the loop after every touchdown.</summary>
    static WidgetModel Landing(WidgetLanding? l)
    {
        // With no landing recorded, the placeholder keeps the same four rows and five choices as a
        // real landing.
        if (l == null)
        {
            return new WidgetModel
            {
                Kind = "text",
                Corner = "ZENSAVIO",
                Value = Dash,
                Unit = "fpm",
                Sub = "No landing yet",
                Rows = new[]
                {
                    new WidgetRow("G at touchdown", Dash), new WidgetRow("Speed", Dash),
                    new WidgetRow("Where", Dash), new WidgetRow("Score", Dash)
                },
                Shown = new WidgetShown("LANDED", "Last landing", Dash, "fpm", "No landing yet", ""),
                Choices = new[]
                {
                    C("LANDED", Dash, "fpm", "", ""), C("TOUCHDOWN G", Dash, "G", "", ""),
                    C("SPEED", Dash, "kt", "", ""), C("WHERE", Dash, "", "", ""),
                    C("SCORE", Dash, "", "", "")
                }
            };
        }

        // The rate is always shown as a descent with a leading minus, whatever sign Fpm carries:
        // both -412.6 and 412.6 give "−413".
        string fpm = "−" + Math.Round(Math.Abs(l.Fpm)).ToString("#,0", Inv);
        // A G or speed of zero or less counts as not recorded and shows a dash.
        string g = l.G > 0 ? l.G.ToString("0.00", Inv) : Dash;
        string kias = l.Kias > 0 ? Whole(l.Kias) : Dash;
        // An empty Icao reads "Not at an airport" in the row, but the WHERE choice gets a plain
        // dash.
        string where = l.Icao.Length > 0 ? l.Icao : "Not at an airport";
        // The tone uses the absolute rate, e.g. 413 fpm falls between 300 and 500 and gives
        // "warn".
        string tone = LandingTone(Math.Abs(l.Fpm));
        // Score is optional. When it is absent, both the score text and its tone stay blank.
        string score = l.Score is int s ? s.ToString(Inv) : Dash;
        string scoreTone = l.Score is int t ? ScoreTone(t) : "";
        return new WidgetModel
        {
            Kind = "text",
            Corner = "ZENSAVIO",
            Value = fpm,
            Unit = "fpm",
            Tone = tone,
            Sub = "G at touchdown " + g,
            Rows = new[]
            {
                new WidgetRow("G at touchdown", g),
                new WidgetRow("Speed", kias == Dash ? Dash : kias + " kt"),
                new WidgetRow("Where", where),
                new WidgetRow("Score", score == Dash ? Dash : score + " of 100")
            },
            Shown = new WidgetShown("LANDED", "Last landing", fpm, "fpm", "G at touchdown " + g, tone),
            Choices = new[]
            {
                C("LANDED", fpm, "fpm", tone, ""),
                C("TOUCHDOWN G", g, "G", "", ""),
                C("SPEED", kias, "kt", "", ""),
                C("WHERE", l.Icao.Length > 0 ? l.Icao : Dash, "", "", ""),
                C("SCORE", score, score == Dash ? "" : "of 100", scoreTone, "")
            }
        };
    }

    /// <summary>
    /// Builds the ATIS widget from a written-down record. now is used only to say how long ago the
    /// record was filled.
    /// </summary>
    static WidgetModel AtisNow(WidgetAtis? a, DateTime now)
    {
        if (a == null)
        {
            return new WidgetModel
            {
                Kind = "text",
                Corner = "ZENSAVIO",
                Value = Dash,
                Sub = "No ATIS written down",
                Rows = new[] { new WidgetRow("Wind", Dash), new WidgetRow("QNH", Dash), new WidgetRow("Runway", Dash) },
                Shown = new WidgetShown("ATIS", "ATIS", Dash, "", "No ATIS written down", ""),
                Choices = new[]
                {
                    C("ATIS", Dash, "", "", ""), C("RWY", Dash, "", "", ""),
                    C("WIND", Dash, "", "", ""), C("QNH", Dash, "", "", "")
                }
            };
        }

        // The body is parsed once. Field returns the value of the first line whose key matches
        // case-insensitively, or null when none does.
        var lines = AtisLines(a.Text);
        string? Field(string key) =>
            lines.FirstOrDefault(l => l.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

        // The runway is parsed separately because it is limited to a short token starting with a
        // digit, not the whole RWY line.
        string runway = AtisRunway(a.Text);
        string wind = Field("WIND") ?? Dash;
        string qnh = Field("QNH") ?? Dash;
        // An empty letter shows a dash, which then becomes the big value.
        string letter = a.Letter.Length > 0 ? a.Letter : Dash;
        // A time in the future gives no "Filled" text, which keeps Ago from receiving a negative
        // span.
        string filled = a.At is DateTime at && now >= at ? "Filled " + Ago(now - at) : "";
        // The first non-blank line of the notes wins. With no notes, the filled age is used
        // instead, and that can be empty.
        string sub = a.Notes.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? filled;
        // RWY is left out of the rows because it already appears in the unit. WIND and QNH come
        // first; OrderBy is stable, so other keys keep their order in the text. Keys pass through
        // Title, so "wind" becomes "Wind" and "qnh" becomes "QNH".
        var rows = lines
            .Where(l => !l.Key.Equals("RWY", StringComparison.OrdinalIgnoreCase))
            .OrderBy(l => l.Key.ToUpperInvariant() switch { "WIND" => 0, "QNH" => 1, _ => 2 })
            .Select(l => new WidgetRow(Title(l.Key), l.Value))
            .ToList();
        // e.g. "EGLL · RWY 27L", or just the ICAO code when no runway was found.
        string unit = a.Icao + (runway.Length > 0 ? " · RWY " + runway : "");
        return new WidgetModel
        {
            Kind = "text",
            Corner = "ZENSAVIO",
            Value = letter,
            Unit = unit,
            Sub = sub,
            Rows = rows.Count > 0 ? rows : new List<WidgetRow> { new("Wind", Dash), new("QNH", Dash) },
            Shown = new WidgetShown("ATIS", "ATIS " + a.Icao, letter, "", sub, ""),
            Choices = new[]
            {
                C("ATIS", letter, "", "", a.Icao),
                C("RWY", runway.Length > 0 ? runway : Dash, "", "", ""),
                C("WIND", wind, "", "", ""),
                C("QNH", qnh, "", "", "")
            }
        };
    }

    /// <summary>Each non-empty line of an ATIS body as its first word and the
    /// rest; lines with nothing after the first word are dropped.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> AtisLines(string text)
    {
        // Each line becomes a key/value pair split at its first space.
        var pairs = new List<KeyValuePair<string, string>>();
        // Carriage returns are removed before splitting so CRLF text does not leave a stray '\r'
        // on each value.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var l = raw.Trim();
            if (l.Length == 0) continue;
            int sp = l.IndexOf(' ');
            // A line with no space is added with an empty value and then dropped by the final
            // filter, e.g. "CAVOK" disappears while "WIND 270 12KT" gives ("WIND", "270 12KT").
            if (sp <= 0) { pairs.Add(new(l, "")); continue; }
            pairs.Add(new(l[..sp], l[(sp + 1)..].Trim()));
        }
        return pairs.Where(kv => kv.Value.Length > 0).ToList();
    }

    /// <summary>The ATIS active runway: two or three characters starting with
    /// a digit, or empty when the body does not say one.</summary>
    public static string AtisRunway(string text)
    {
        // Takes the first word of the first RWY line, e.g. "RWY 27L IN USE" gives "27L". The
        // result is empty when there is no RWY line.
        string first = (AtisLines(text).FirstOrDefault(l => l.Key.Equals("RWY", StringComparison.OrdinalIgnoreCase)).Value ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // Only two or three characters beginning with a digit are kept, uppercased: "09r" gives
        // "09R", while "ILS" and "5" give "".
        return first.Length is >= 2 and <= 3 && char.IsDigit(first[0]) ? first.ToUpperInvariant() : "";
    }

    /// <summary>Title-case the long words and shout the short ones.</summary>
    static string Title(string word) =>
        word.Length > 3 ? char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()
                        : word.ToUpperInvariant();

    /// <summary>Elapsed, coarsely: just now, in minutes, or in hours.</summary>
    static string Ago(TimeSpan t) =>
        t.TotalMinutes < 1 ? "just now"
        : t.TotalMinutes < 60 ? $"{(int)t.TotalMinutes} min ago"
        : $"{(int)t.TotalHours} h ago";

    /// <summary>
    /// Being in a group needs a non-empty code and one of the three phases listed. A null state is
    /// never in a group.
    /// </summary>
    public static bool InGroup(GroupState? g) =>
        g is { Code.Length: > 0 } && g.Phase is "lobby" or "leaderLobby" or "flight";

    /// <summary>"Where is my leader." Distance to whoever this pilot is
    /// following: the leader, or the nearest pilot where they lead alone.
    /// Bearing under it so they can turn towards him now.</summary>
    static WidgetModel GroupNow(GroupState? g)
    {
        if (!InGroup(g))
        {
            return new WidgetModel
            {
                Kind = "text",
                Corner = "ZENSAVIO",
                Value = Dash,
                Sub = "Not in a flight",
                Rows = new[] { new WidgetRow("Bearing", Dash), new WidgetRow("Leader height", Dash), new WidgetRow("Pilots", Dash) },
                Shown = new WidgetShown("TO LEADER", "Distance to leader", Dash, "", "Not in a flight", ""),
                Choices = new[]
                {
                    C("TO LEADER", Dash, "", "", ""), C("BEARING", Dash, "", "", ""),
                    C("PILOTS", Dash, "", "", ""), C("THEIR ALT", Dash, "", "", "")
                }
            };
        }

        // An explicit follow target overrides everything. A leader without one follows the nearest
        // pilot, and everyone else follows the leader.
        string who = g!.FollowTarget ?? (g.IsLeader ? "Nearest" : "Leader");
        string whom = g.FollowTarget ?? (g.IsLeader ? "nearest pilot" : "leader");
        // This relies on Nav being set whenever InGroup holds.
        var nav = g.Nav!;
        string distTxt = nav.HasData ? Nm(nav.Dist) : Dash;
        string brgTxt = nav.HasData ? Heading(nav.Brg) : Dash;
        // Below 18,000 ft the height is shown in feet. At or above it, as a flight level: 23,500
        // ft gives 235, shown as "FL235".
        string alt = nav.HasData && nav.TargetAlt is { } a
            ? (a < 18000 ? Thousands(a) + " ft"
                : "FL" + Math.Round(a / 1000 * 10).ToString("000", Inv))
            : Dash;
        int pilots = g.Pilots.Count;
        string gSumm = pilots + " in " + g.Code;
        // The bearing appears once positions exist. A leader alone in the group is told so, and
        // anyone else waits for positions.
        string summ = nav.HasData
            ? $"Bearing {brgTxt}°"
            : g.IsLeader && pilots <= 1 ? "You lead, nobody else is here yet"
            : "Waiting for positions";
        // The Shown label follows the same choice as who: FOLLOWING, NEAREST or TO LEADER. The
        // THEIR ALT choice moves " ft" into its unit, while flight levels keep an empty unit.
        return new WidgetModel
        {
            Kind = "text",
            Corner = "ZENSAVIO",
            Value = distTxt,
            Unit = distTxt == Dash ? "" : "nm",
            Sub = summ,
            Rows = new[]
            {
                new WidgetRow("Bearing", brgTxt == Dash ? Dash : brgTxt + "°"),
                new WidgetRow(who + " height", alt),
                new WidgetRow("Pilots", gSumm)
            },
            Shown = new WidgetShown(g.FollowTarget != null ? "FOLLOWING" : g.IsLeader ? "NEAREST" : "TO LEADER",
                "Distance to " + whom, distTxt, distTxt == Dash ? "" : "nm", summ, ""),
            Choices = new[]
            {
                C("TO LEADER", distTxt, "nm", "", ""),
                C("BEARING", brgTxt, brgTxt == Dash ? "" : "°", "", ""),
                C("PILOTS", pilots.ToString(Inv), "", "", ""),
                C("THEIR ALT", alt.EndsWith(" ft") ? alt[..^3] : alt, alt.EndsWith(" ft") ? "ft" : "", "", "")
            }
        };
    }

    static WidgetModel Formation(GroupState? g, SimInstruments? v, WidgetMemory memory, int look)
    {
        // look picks the face: 2 is the slot view, 0 the radar, and any other value plain text.
        string look2 = look switch { 2 => "slot", 0 => "radar", _ => "text" };
        if (!InGroup(g) || g!.Nav is not { HasData: true })
        {
            // The memory is sent NaN even when there is no position, so each call records a
            // sample.
            memory.NoteDistance(double.NaN, DateTime.UtcNow);
            return new WidgetModel
            {
                Kind = look2,
                Corner = "ZENSAVIO",
                Value = Dash,
                Sub = InGroup(g) ? "Waiting for positions" : "Not in a flight",
                SmallDraw = "radar",
                Rows = new[] { new WidgetRow("Closing", Dash), new WidgetRow("Height", Dash),
                               new WidgetRow("Speed", Dash) },
                Shown = new WidgetShown("FORM", "Formation", Dash, "", InGroup(g) ? "Waiting for positions" : "Not in a flight", ""),
                Choices = new[] { C("DIST", Dash, "", "", ""), C("CLOSING", Dash, "", "", ""),
                                  C("ALT DIFF", Dash, "", "", ""), C("SPEED", Dash, "", "", ""),
                                  C("SLOT", Dash, "", "", InGroup(g) ? "Waiting for positions" : "Not in a flight") }
            };
        }

        var n = g.Nav!;
        // The distance is noted before ClosingKt is read, so the closing rate includes this
        // sample.
        memory.NoteDistance(n.Dist, DateTime.UtcNow);
        double closing = memory.ClosingKt;
        string target = g.FollowTarget ?? (g.IsLeader ? "the nearest" : "the leader");
        // Wraps the arrow angle into -180 to 180, e.g. 350 gives -10 and -370 also gives -10.
        // Beyond ±90 the target counts as behind.
        double dRel = ((n.ArrowAngle % 360) + 540) % 360 - 180;
        // Under 1 nm, two decimals are shown.
        string dNm = n.Dist < 1 ? n.Dist.ToString("0.00", Inv) : Nm(n.Dist);
        string cl = double.IsFinite(closing)
            ? (closing >= 0 ? "+" : "−") + Math.Round(Math.Abs(closing)).ToString("0", Inv)
            : Dash;
        double alt = n.AltDiff;
        // Positive AltDiff is labelled "above" in the text rows.
        string ad = (alt >= 0 ? "+" : "−") + Math.Round(Math.Abs(alt)).ToString("#,0", Inv);
        string pos = ClockPosition(dRel);

        // Splits the distance along the nose and across it, e.g. 0.3 nm at 20° gives about 0.282
        // nm ahead and 0.103 nm to the side.
        double back = n.Dist * Math.Cos(dRel * Math.PI / 180);
        double onLine = n.Dist * Math.Sin(dRel * Math.PI / 180);
        // dBack is positive when farther back than the slot. A positive dHeight is labelled
        // "high".
        double dBack = back - SlotBackNm;
        double dHeight = SlotLowFt - alt;
        // Under 0.1 nm is always "bad". The slot view is "good" only within 0.1 nm fore-aft, 0.06
        // nm sideways and 80 ft, and "warn" otherwise. Other views are "good" when closing faster
        // than 1 kt and "warn" when opening faster than 1 kt.
        string tone2 = n.Dist < 0.1 ? "bad" : look == 2
            ? Math.Abs(dBack) < 0.1 && Math.Abs(onLine) < 0.06 && Math.Abs(dHeight) < 80
                ? "good" : "warn"
            : double.IsFinite(closing) && closing > 1 ? "good"
            : double.IsFinite(closing) && closing < -1 ? "warn" : "";
        string gsNow = v != null && double.IsFinite(v.Gs) ? Math.Round(v.Gs).ToString("0", Inv) : Dash;
        string spdTarget = double.IsFinite(n.TargetSpd) && n.TargetSpd > 0
            ? Math.Round(n.TargetSpd).ToString("0", Inv) : Dash;
        // The slot tone is worked out for every look because the SLOT choice shows it even outside
        // the slot view.
        string dTone = n.Dist < 0.1 ? "bad" : Math.Abs(dBack) < 0.1 && Math.Abs(onLine) < 0.06
            && Math.Abs(dHeight) < 80 ? "good" : "warn";
        // Within 20 ft of slot height reads "level".
        string hd = Math.Abs(dHeight) < 20 ? "level" : Math.Round(Math.Abs(dHeight)).ToString("#,0", Inv) + (dHeight > 0 ? " high" : " low");
        string who = g.FollowTarget ?? (g.IsLeader ? "Nearest" : "Leader");
        // Radar sub text priority: a target behind first, then closing or opening at 1 kt or more
        // (e.g. 12.4 gives "closing 12 kt"), else the clock position.
        string sub = Math.Abs(dRel) > 90 ? who + " behind you"
            : double.IsFinite(closing) && Math.Abs(closing) >= 1
                ? (closing > 0 ? "closing " : "opening ") + Math.Round(Math.Abs(closing)).ToString("0", Inv) + " kt"
                : pos;

        // The slot view calls within 0.06 nm "In the slot". The radar range is 1.6 times the
        // distance, clamped to 0.6–4 nm, so 0.3 nm gives 0.6. A lateral offset of ±0.25 nm and a
        // height error of ±300 ft map to full deflection, ±1.
        return new WidgetModel
        {
            Kind = look2,
            Corner = look == 2 ? "SLOT" : "ZENSAVIO",
            Value = dNm,
            Unit = "nm",
            Tone = tone2,
            Sub = look == 2 ? (Math.Abs(dBack) < 0.06 ? "In the slot" : (dBack > 0 ? SlotNm(Math.Abs(dBack)) + " nm back" : SlotNm(Math.Abs(dBack)) + " nm close")) : look == 0 ? sub : target + " · " + pos + (double.IsFinite(closing) ? " · closing " + cl + " kt" : ""),
            Rows = look == 2
                ? new WidgetRow[]
                {
                    new("Back", (dBack >= 0 ? "" : "−") + SlotNm(Math.Abs(dBack)) + " nm"),
                    new("Off the line", SlotNm(Math.Abs(onLine)) + (onLine >= 0 ? " L" : " R")),
                    new("Height", hd)
                }
                : new WidgetRow[]
                {
                    new("Closing", cl == Dash ? Dash : cl + " kt"),
                    new("Height", ad + " ft " + (alt >= 0 ? "above" : "below")),
                    new("Speed", spdTarget + " · you " + gsNow + " kt")
                },
            SmallDraw = "radar",
            Tag = $"{who.ToUpperInvariant()} {ad}",
            Shown = new WidgetShown(who.ToUpperInvariant(), "To " + who, dNm, "nm",
                sub, n.Dist < 0.1 ? "bad" : double.IsFinite(closing) && closing > 1
                    ? "good" : double.IsFinite(closing) && closing < -1 ? "warn" : ""),
            Choices = new[]
            {
                C("DIST", dNm, "nm", tone2, ""),
                C("CLOSING", cl, cl == Dash ? "" : "kt", "", ""),
                C("ALT DIFF", ad, "ft", "", ""),
                C("SPEED", spdTarget, spdTarget == Dash ? "" : "kt", "", ""),
                C("SLOT", SlotNm(Math.Abs(dBack)), dBack >= 0 ? "back" : "close",
                  dTone, "nm " + (dBack >= 0 ? "back" : "close") + " · " + hd)
            },
            Num = n.Dist,
            Max = Math.Max(0.6, Math.Min(4, n.Dist * 1.6)),
            Pointer = dRel,
            Loc = Math.Max(-1, Math.Min(1, -onLine / 0.25)),
            Gs = Math.Max(-1, Math.Min(1, -dHeight / 300)),
            Rate = double.IsFinite(closing) ? closing : double.NaN,
            Bug = dBack
        };

        // Slot offsets under 1 nm get two decimals. Larger ones go through Nm.
        static string SlotNm(double by) => by < 1 ? by.ToString("0.00", Inv) : Nm(by);
    }

    public static string ClockPosition(double relativeDeg)
    {
        // Each clock hour is 30°, after wrapping into 0–360. Math.Round rounds halves to even, so
        // 45° gives 2 o'clock and -10° (350°) gives 12.
        int o = (int)Math.Round(((relativeDeg % 360) + 360) % 360 / 30.0);
        // A bearing near dead ahead rounds to 0 and is shown as 12, while 360/30 already gives 12.
        if (o == 0) o = 12;
        return o + " o'clock";
    }

    /// <summary>1st, 2nd, 3rd and the rest th, with 11 to 13 taking th.</summary>
    public static string Ordinal(int n) =>
        n + (n % 100 is >= 11 and <= 13 ? "th"
            : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" });
}
