using System.Globalization;
using System.Text.RegularExpressions;

namespace ZensaVio.Dispatch;

/// <summary>
/// One validity period of a TAF: a forecast-change indicator (or nothing, for the initial prevailing
/// condition) with its valid times, optional PROB chance and the body decoded as a METAR.
/// </summary>
public sealed record TafPeriod(DateTime FromUtc, DateTime ToUtc, string Change, int? ProbPct, MetarReport Wx, DateTime? ChangeStartUtc = null)
{
    /// <summary>The prevailing condition rather than a temporary or probable change.</summary>
    public bool Prevailing => ProbPct is null && Change is "" or "FM" or "BECMG";

    /// <summary>When the change begins; without a separate start this is the period's own start.</summary>
    public DateTime ChangingFrom => ChangeStartUtc ?? FromUtc;
}

/// <summary>A decoded aerodrome terminal forecast with its validity and its periods.</summary>
public sealed record TafReport(string Raw, string Station, DateTime IssuedUtc, DateTime FromUtc, DateTime ToUtc,
    IReadOnlyList<TafPeriod> Periods, string StationName = "", double DistanceNm = 0)
{
    /// <summary>The last prevailing period that has begun at this instant.</summary>
    public TafPeriod? At(DateTime utc) =>
        Periods.LastOrDefault(p => p.Prevailing && p.FromUtc <= utc);

    /// <summary>The last temporary or probable change that is in force at this instant.</summary>
    public TafPeriod? PassingAt(DateTime utc) =>
        Periods.LastOrDefault(p => !p.Prevailing && p.FromUtc <= utc && utc < p.ToUtc);
}

/// <summary>
/// A TAF is a forecast, not an observation: the condition expected over its valid period, and where
/// the weather is expected to change within that period.
/// </summary>
public static class Taf
{
    static readonly Regex Issued = new(@"^(\d{2})(\d{2})(\d{2})Z$");
    static readonly Regex Valid = new(@"^(\d{2})(\d{2})/(\d{2})(\d{2})$");
    static readonly Regex From = new(@"^FM(\d{2})(\d{2})(\d{2})$");
    static readonly Regex Prob = new(@"^PROB(\d{2})$");

    public static TafReport? Decode(string raw, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The trailing '=' marks the end of the bulletin, and collapsing whitespace lets a
        // bulletin wrapped over several lines split into one group per token.
        var text = Regex.Replace(raw.Trim().TrimEnd('='), @"\s+", " ");
        var groups = text.Split(' ');

        string station = "";
        var issued = default(DateTime);
        var from = default(DateTime);
        var to = default(DateTime);
        int i = 0;
        for (; i < groups.Length; i++)
        {
            var g = groups[i];
            if (g is "TAF" or "AMD" or "COR" or "RTD") continue;
            // The first four-character group is taken as the station. "TAF", "AMD", "COR" and
            // "RTD" are skipped first, so "TAF" itself is never taken as the station.
            if (station.Length == 0 && Regex.IsMatch(g, "^[A-Z][A-Z0-9]{3}$")) { station = g; continue; }
            if (issued == default && Issued.Match(g) is { Success: true } iss)
            {
                issued = Stamp(int.Parse(iss.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(iss.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(iss.Groups[3].Value, CultureInfo.InvariantCulture), nowUtc);
                continue;
            }
            if (Valid.Match(g) is { Success: true } valid)
            {
                from = Stamp(int.Parse(valid.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(valid.Groups[2].Value, CultureInfo.InvariantCulture), 0, nowUtc);
                to = from == default ? default : Stamp(int.Parse(valid.Groups[3].Value, CultureInfo.InvariantCulture), int.Parse(valid.Groups[4].Value, CultureInfo.InvariantCulture), 0, from, after: true);
                // Step past the validity group before breaking, so the body loop starts at the
                // first forecast group.
                i++;
                break;
            }
        }
        // Stamp returns default for an out-of-range day, hour or minute, so a bad validity group
        // ends here as null rather than as a period in year one.
        if (station.Length == 0 || from == default || to <= from) return null;
        // A bulletin without an issue-time group is treated as issued at the start of its
        // validity.
        if (issued == default) issued = from;

        // Walk the body recording where each period (or sub-period) begins and the groups it carries,
        // closing a period when the next begins, then decode the run.
        var starts = new List<(string Change, int? Prob, DateTime At, DateTime Until, DateTime ChangeStart, List<string> Wx)>
        {
            ("", null, from, to, from, new()),
        };
        for (; i < groups.Length; i++)
        {
            var g = groups[i];
            // Everything after RMK is a remark and belongs to no period.
            if (g == "RMK") break;
            if (From.Match(g) is { Success: true } fm)
            {
                var at = Stamp(int.Parse(fm.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(fm.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(fm.Groups[3].Value, CultureInfo.InvariantCulture), from, after: true);
                // An FM period runs to the end of the validity. At picks the last one begun, so a
                // later FM ends it in effect.
                starts.Add(("FM", null, at, to, at, new()));
                continue;
            }
            int? probPct = null;
            if (Prob.Match(g) is { Success: true } pbm)
            {
                probPct = int.Parse(pbm.Groups[1].Value, CultureInfo.InvariantCulture);
                // Either "PROB30 TEMPO" or a bare "PROB30" becomes a probable TEMPO. The following
                // TEMPO or INTER group is consumed so that it does not open a second period.
                if (i + 1 < groups.Length && groups[i + 1] is "TEMPO" or "INTER") i++;
                g = "TEMPO";
            }
            if (g is "BECMG" or "TEMPO" or "INTER")
            {
                // A change indicator without a following validity group opens no period, and the
                // indicator itself is dropped.
                var span = i + 1 < groups.Length ? Valid.Match(groups[i + 1]) : Match.Empty;
                if (span.Success)
                {
                    i++;
                    var start = Stamp(int.Parse(span.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(span.Groups[2].Value, CultureInfo.InvariantCulture), 0, from, after: true);
                    var until = start == default ? default : Stamp(int.Parse(span.Groups[3].Value, CultureInfo.InvariantCulture), int.Parse(span.Groups[4].Value, CultureInfo.InvariantCulture), 0, start, after: true);
                    // BECMG carries its change between the start and the end of its valid period; a
                    // TEMPO runs through its stated times.
                    starts.Add((g == "BECMG" ? "BECMG" : "TEMPO", probPct, g == "BECMG" ? until : start, g == "BECMG" ? to : until, start, new()));
                }
            }
            else starts[^1].Wx.Add(g);
        }
        // BECMG adds only what is changing: wind, visibility, weather and cloud that it does not restate
        // are carried over from the prevailing period it follows, since that condition holds where
        // nothing is said.
        List<string>? before = null;
        for (int f = 0; f < starts.Count; f++)
        {
            var p = starts[f];
            // CarryOver returns a new list, so clearing this period's groups does not disturb the
            // carried-from list.
            if (p.Change == "BECMG" && before is not null && p.Wx.Count > 0)
            {
                var carried = CarryOver(before, p.Wx);
                p.Wx.Clear(); p.Wx.AddRange(carried);
            }
            // Only prevailing periods with groups become the base for the next BECMG. A TEMPO
            // never does, because it is not the condition that holds afterwards.
            if (p.Change is "" or "FM" or "BECMG" && p.Wx.Count > 0) before = p.Wx;
        }

        var periods = new List<TafPeriod>();
        foreach (var (change, p, at, until, changeStart, wx) in starts)
        {
            // A period with no groups is skipped, such as the initial one when the body opens
            // straight with FM.
            if (wx.Count == 0) continue;
            // The groups are wrapped as a METAR body with the station and the period's start, so
            // the METAR decoder can read them. For example, "EGLL 301200Z 24010KT 9999 SCT030".
            var body = $"{station} {at:ddHHmm}Z {string.Join(" ", wx)}";
            if (Metar.Decode(body) is { } m) periods.Add(new TafPeriod(at, until, change, p, m, changeStart));
        }
        if (periods.Count == 0) return null;

        // Order the periods by the time they take effect.
        periods.Sort((a, b) => a.FromUtc.CompareTo(b.FromUtc));
        return new TafReport(text, station, issued, from, to, periods);
    }

    enum Part { Wind, Vis, Wx, Cloud, Other }

    static Part PartOf(string t)
    {
        // This also matches a variable-direction group such as 180V240, so that group is carried
        // with the wind.
        if (Regex.IsMatch(t, @"^((\d{3}|VRB)\d{2,3}(G\d{2,3})?(KT|MPS|KMH)|\d{3}V\d{3})$")) return Part.Wind;
        if (Regex.IsMatch(t, @"^(\d{4}(NDV)?|[PM]?\d+(/\d+)?SM)$")) return Part.Vis;
        if (Regex.IsMatch(t, @"^((FEW|SCT|BKN|OVC|VV)(\d{3}|///)(CB|TCU)?|NSC|SKC|CLR|NCD)$")) return Part.Cloud;
        // The pattern also matches an empty string or a lone intensity sign. The length check
        // keeps those out of the weather part.
        var weather = Regex.IsMatch(t, @"^(NSW|(\+|-|VC)?(MI|BC|PR|DR|BL|SH|TS|FZ)?(DZ|RA|SN|SG|IC|PL|GR|GS|UP|BR|FG|FU|VA|DU|SA|HZ|PY|PO|SQ|FC|SS|DS)*)$")
                      && t.Length >= 2;
        return weather ? Part.Wx : Part.Other;
    }

    public static List<string> CarryOver(IReadOnlyList<string> before, IReadOnlyList<string> own)
    {
        static bool Has(IReadOnlyList<string> body, Part i) => body.Any(t => PartOf(t) == i);

        bool cavok = own.Contains("CAVOK"), clear = before.Contains("CAVOK");
        var merged = new List<string>();
        foreach (var p in new[] { Part.Wind, Part.Vis, Part.Wx, Part.Cloud })
        {
            // A CAVOK in the change replaces visibility, weather and cloud outright, so nothing of
            // those is carried from before.
            if (Has(own, p) || (cavok && p != Part.Wind)) merged.AddRange(own.Where(t => PartOf(t) == p));
            // NSW cancels the weather that went before, so it is not carried; a fresh weather group is.
            else if (p == Part.Wx) merged.AddRange(before.Where(t => PartOf(t) == p && t != "NSW"));
            // A CAVOK that went before stands for 10 km or more visibility and no significant cloud,
            // so an element the change does not restate is carried as those groups.
            else if (clear && p == Part.Vis) merged.Add("9999");
            else if (clear && p == Part.Cloud) merged.Add("NSC");
            else merged.AddRange(before.Where(t => PartOf(t) == p));
        }
        // CAVOK goes right after the wind.
        if (cavok) merged.Insert(merged.FindLastIndex(t => PartOf(t) == Part.Wind) + 1, "CAVOK");
        // Where only the wind is restated, the carried CAVOK stays a single CAVOK group.
        else if (clear && !Has(own, Part.Vis) && !Has(own, Part.Wx) && !Has(own, Part.Cloud))
        {
            merged.RemoveAll(t => t is "9999" or "NSC");
            merged.Insert(merged.FindLastIndex(t => PartOf(t) == Part.Wind) + 1, "CAVOK");
        }
        merged.AddRange(own.Where(t => PartOf(t) == Part.Other && t != "CAVOK"));
        return merged;
    }

    /// <summary>
    /// A bulletin's groups carry day and hour but not the month or year, which go unwritten and are the
    /// ones the receiver must supply. The reading is near present or just forecast, so among the
    /// adjacent months draw the stamp nearest them; for a closing change a day earlier than the period
    /// means it lands after it, so take the first instant at or after the period's start instead.
    /// </summary>
    static DateTime Stamp(int day, int hour, int minute, DateTime near, bool after = false)
    {
        // Hour 24 is allowed, because adding 24 hours to the day gives 00:00 of the next day.
        if (day is < 1 or > 31 || hour > 24 || minute > 59) return default;
        // hour 24 denotes 00:00 of the following day
        DateTime? Stamp(DateTime start)
        {
            // The day is tried in the month before, the month of and the month after the
            // reference. A day that the month lacks drops that candidate.
            if (day > DateTime.DaysInMonth(start.Year, start.Month)) return null;
            var t = start.AddDays(day - 1);
            t = t.AddHours(hour);
            return t.AddMinutes(minute);
        }
        var month = new DateTime(near.Year, near.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var candidates = new[] { Stamp(month.AddMonths(-1)), Stamp(month), Stamp(month.AddMonths(1)) }
            .Where(o => o is not null).Select(o => o!.Value).ToList();
        if (candidates.Count == 0) return default;
        const double slackHours = 1;
        // For a closing time, take the earliest candidate no more than an hour before the
        // reference. Otherwise take the candidate nearest it. For example, validity 3006/0106 read
        // on 30 January gives a start of 30 January 06:00. The end is then 1 February 06:00,
        // because the 1 December and 1 January candidates fall before the start.
        return DateTime.SpecifyKind(after && candidates.Any(o => o >= near.AddHours(-slackHours))
            ? candidates.Where(o => o >= near.AddHours(-slackHours)).Min()
            : candidates.OrderBy(o => Math.Abs((o - near).TotalDays)).First(), DateTimeKind.Utc);
    }
}
