using System.Globalization;
using System.Text.RegularExpressions;

namespace ZensaVio.Dispatch;

/// <summary>
/// Reads a METAR, or a TAF period wrapped as one (<c>ICAO ddHHmmZ groups...</c>), into a
/// <see cref="MetarReport"/>: wind, visibility, weather, cloud, temperature and pressure, with the
/// ceiling, the flight rules category and a one-line summary worked out from them.
/// </summary>
public static class Metar
{
    static readonly Regex Station = new(@"^[A-Z][A-Z0-9]{3}$");
    static readonly Regex TimeGroup = new(@"^\d{6}Z$");
    static readonly Regex Wind = new(@"^(\d{3}|VRB)P?(\d{2,3})(?:GP?(\d{2,3}))?(KT|MPS|KMH)$");
    static readonly Regex Varying = new(@"^(\d{3})V(\d{3})$");
    static readonly Regex Metres = new(@"^(\d{4})(NDV)?$");
    static readonly Regex Miles = new(@"^([PM])?(?:(\d+)/(\d+)|(\d+))SM$");
    static readonly Regex Cloud = new(@"^(FEW|SCT|BKN|OVC|VV)(\d{3}|///)(CB|TCU|///)?$");
    static readonly Regex Weather = new(@"^(\+|-|VC)?(MI|BC|PR|DR|BL|SH|TS|FZ)?((?:DZ|RA|SN|SG|IC|PL|GR|GS|UP|BR|FG|FU|VA|DU|SA|HZ|PY|PO|SQ|FC|SS|DS)*)$");
    static readonly Regex Temps = new(@"^(M?\d{2})/(M?\d{2})?$");
    static readonly Regex Pressure = new(@"^([QA])(\d{4})$");

    const double MetresPerMile = 1609.344;

    public static MetarReport? Decode(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = Regex.Replace(raw.Trim().TrimEnd('='), @"\s+", " ");
        var groups = text.Split(' ');
        int i = 0;
        // The report type and its modifiers may stand before the station.
        while (i < groups.Length && groups[i] is "METAR" or "SPECI" or "COR") i++;
        if (i >= groups.Length || !Station.IsMatch(groups[i])) return null;
        var station = groups[i++];

        string time = "", visibility = "";
        int? windDir = null, gust = null, varFrom = null, varTo = null, visM = null, temp = null, dew = null, qnh = null;
        int windKt = 0;
        bool variable = false, cavok = false, wind = false;
        var clouds = new List<CloudLayer>();
        var weather = new List<string>();
        for (; i < groups.Length; i++)
        {
            var g = groups[i];
            // A trend or the remarks describe what may come, not what is reported.
            if (g is "RMK" or "NOSIG" or "TEMPO" or "BECMG") break;
            if (time.Length == 0 && TimeGroup.IsMatch(g)) { time = g; continue; }
            if (Wind.Match(g) is { Success: true } w)
            {
                // Speeds in metres per second or kilometres per hour are turned into knots.
                double Kt(string v) => double.Parse(v, CultureInfo.InvariantCulture) * (w.Groups[4].Value switch { "MPS" => 1.943844, "KMH" => 1 / 1.852, _ => 1 });
                windKt = (int)Math.Round(Kt(w.Groups[2].Value));
                gust = w.Groups[3].Success ? (int)Math.Round(Kt(w.Groups[3].Value)) : null;
                variable = w.Groups[1].Value == "VRB";
                wind = true;
                // A calm wind and a variable one have no direction; north is 360, as WithWind gives it.
                var dir = variable ? 0 : int.Parse(w.Groups[1].Value, CultureInfo.InvariantCulture);
                windDir = variable || windKt == 0 ? null : dir == 0 ? 360 : dir;
                continue;
            }
            if (Varying.Match(g) is { Success: true } v)
            {
                varFrom = int.Parse(v.Groups[1].Value, CultureInfo.InvariantCulture);
                varTo = int.Parse(v.Groups[2].Value, CultureInfo.InvariantCulture);
                continue;
            }
            if (g == "CAVOK") { cavok = true; visM = 10000; visibility = "10 km or more"; continue; }
            // Only the first visibility counts: a second one is the lowest in one direction.
            if (visibility.Length == 0 && Metres.Match(g) is { Success: true } m)
            {
                var metres = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // 9999 stands for 10 km or more.
                visM = metres == 9999 ? 10000 : metres;
                visibility = metres == 9999 ? "10 km or more" : metres >= 5000 ? $"{metres / 1000} km" : $"{metres} m";
                continue;
            }
            if (visibility.Length == 0 && Miles.Match(g) is { Success: true } sm)
            {
                double miles = sm.Groups[4].Success ? int.Parse(sm.Groups[4].Value, CultureInfo.InvariantCulture)
                    : (double)int.Parse(sm.Groups[2].Value, CultureInfo.InvariantCulture) / Math.Max(1, int.Parse(sm.Groups[3].Value, CultureInfo.InvariantCulture));
                var shown = g[..^2].TrimStart('P', 'M');
                // A whole mile written before a fraction ("1 1/2SM") is the same visibility.
                if (sm.Groups[2].Success && i > 0 && Regex.IsMatch(groups[i - 1], @"^\d$"))
                {
                    miles += int.Parse(groups[i - 1], CultureInfo.InvariantCulture);
                    shown = groups[i - 1] + " " + shown;
                }
                visM = (int)Math.Round(miles * MetresPerMile);
                visibility = sm.Groups[1].Value switch { "P" => $"more than {shown} SM", "M" => $"less than {shown} SM", _ => $"{shown} SM" };
                continue;
            }
            if (Cloud.Match(g) is { Success: true } c)
            {
                int? baseFt = c.Groups[2].Value == "///" ? null : int.Parse(c.Groups[2].Value, CultureInfo.InvariantCulture) * 100;
                clouds.Add(new CloudLayer(c.Groups[1].Value, baseFt, c.Groups[3].Value is "CB" or "TCU" ? c.Groups[3].Value : null));
                continue;
            }
            // No significant, no detected or no cloud at all: a layer with its cover alone.
            if (g is "NSC" or "SKC" or "CLR" or "NCD") { clouds.Add(new CloudLayer(g, null, null)); continue; }
            if (Temps.Match(g) is { Success: true } t)
            {
                temp = Degrees(t.Groups[1].Value);
                dew = t.Groups[2].Success ? Degrees(t.Groups[2].Value) : null;
                continue;
            }
            if (Pressure.Match(g) is { Success: true } p)
            {
                var n = int.Parse(p.Groups[2].Value, CultureInfo.InvariantCulture);
                // An A group is in hundredths of an inch of mercury.
                qnh = p.Groups[1].Value == "Q" ? n : (int)Math.Round(n / 100.0 * 33.8639);
                continue;
            }
            // NSW says that no significant weather is expected, so it adds none.
            if (g.Length >= 2 && Weather.Match(g) is { Success: true } x && (x.Groups[2].Success || x.Groups[3].Length > 0))
                weather.Add(g);
        }

        // The ceiling is the lowest layer that covers more than half the sky, or the vertical visibility.
        int? ceiling = clouds.Where(l => l.Cover is "BKN" or "OVC" or "VV" && l.BaseFt is not null).Select(l => l.BaseFt).Min();
        var category = Category(visM, ceiling, cavok || clouds.Count > 0);
        var condition = weather.Count > 0 ? Capital(string.Join(", ", weather.Select(Words)))
            : cavok ? "Clear"
            : clouds.Count == 0 ? ""
            : clouds.Max(l => Array.IndexOf(Covers, l.Cover)) is var most && most > 0 ? Sky[most] : "Clear";

        var parts = new List<string>();
        parts.Add(windDir is { } d ? $"wind {d:000}° {windKt} kt" : variable ? $"wind variable {windKt} kt" : wind ? "wind calm" : "");
        if (gust is { } gu && parts[0].Length > 0) parts[0] += $" gusting {gu}";
        if (varFrom is { } vf && varTo is { } vt && parts[0].Length > 0) parts[0] += $", varying {vf:000}°-{vt:000}°";
        parts.Add(visibility.Length > 0 ? "visibility " + visibility : "");
        parts.Add(weather.Count > 0 ? condition.ToLowerInvariant() : "");
        parts.Add(cavok ? "no cloud below 5,000 ft" : string.Join(", ", clouds.Select(LayerText)));
        parts.Add(temp is { } tc ? FormattableString.Invariant($"{tc}°C") + (dew is { } dc ? FormattableString.Invariant($", dew point {dc}°C") : "") : "");
        parts.Add(qnh is { } q ? $"QNH {q}" : "");
        var summary = Capital(string.Join(", ", parts.Where(s => s.Length > 0)));
        if (category.Length > 0) summary += (summary.Length > 0 ? " - " : "") + category;

        return new MetarReport(text, station, time, windDir, variable, windKt, gust, varFrom, varTo, visM, visibility,
            clouds, weather, temp, dew, qnh, cavok, ceiling, condition, category, summary);
    }

    /// <summary>
    /// The wind on a planned runway: its ident read as a magnetic heading ("27L" is 270), made true
    /// with the variation (true minus magnetic). <c>null</c> with no report or no runway number.
    /// </summary>
    public static RunwayWind? OnRunway(MetarReport? m, string runway, double variation)
    {
        if (m is null || Regex.Match((runway ?? "").Trim().ToUpperInvariant(), @"^(?:RW)?(\d{1,2})[LRC]?$") is not { Success: true } r) return null;
        var number = int.Parse(r.Groups[1].Value, CultureInfo.InvariantCulture);
        if (number is < 1 or > 36) return null;
        var heading = (int)Math.Round(((number * 10 + variation) % 360 + 360) % 360);
        // A variable wind has no direction to split into head and cross components.
        return AirportWeather.OnHeading(m.WindDir is null ? m with { WindKt = 0, GustKt = null } : m, runway!.Trim().ToUpperInvariant(), heading % 360);
    }

    static readonly string[] Covers = ["", "FEW", "SCT", "BKN", "OVC", "VV"];
    static readonly string[] Sky = ["Clear", "Few clouds", "Scattered cloud", "Broken cloud", "Overcast", "Sky obscured"];

    /// <summary>
    /// US flight rules categories: LIFR below 500 ft or 1 SM, IFR below 1,000 ft or 3 SM, MVFR up
    /// to 3,000 ft or 5 SM, else VFR. Empty when neither visibility nor sky is reported.
    /// </summary>
    static string Category(int? visM, int? ceilingFt, bool skyKnown)
    {
        if (visM is null && !skyKnown) return "";
        double vis = visM ?? double.MaxValue;
        int ceil = ceilingFt ?? int.MaxValue;
        if (ceil < 500 || vis < 1 * MetresPerMile) return "LIFR";
        if (ceil < 1000 || vis < 3 * MetresPerMile) return "IFR";
        if (ceil <= 3000 || vis <= 5 * MetresPerMile) return "MVFR";
        return "VFR";
    }

    static int Degrees(string s) => s[0] == 'M' ? -int.Parse(s[1..], CultureInfo.InvariantCulture) : int.Parse(s, CultureInfo.InvariantCulture);

    static string LayerText(CloudLayer l) => l.Cover switch
    {
        "NSC" => "no significant cloud",
        "SKC" or "CLR" => "sky clear",
        "NCD" => "no cloud detected",
        _ => l.Cover switch { "FEW" => "few", "SCT" => "scattered", "BKN" => "broken", "OVC" => "overcast", _ => "vertical visibility" }
             + (l.BaseFt is { } b ? " " + b.ToString("#,0", CultureInfo.InvariantCulture) + " ft" : "")
             + (l.Kind is { } k ? " " + k : ""),
    };

    static readonly Dictionary<string, string> Said = new()
    {
        ["MI"] = "shallow", ["BC"] = "patches of", ["PR"] = "partial", ["DR"] = "low drifting", ["BL"] = "blowing",
        ["SH"] = "showers of", ["TS"] = "thunderstorm with", ["FZ"] = "freezing",
        ["DZ"] = "drizzle", ["RA"] = "rain", ["SN"] = "snow", ["SG"] = "snow grains", ["IC"] = "ice crystals",
        ["PL"] = "ice pellets", ["GR"] = "hail", ["GS"] = "small hail", ["UP"] = "unknown precipitation",
        ["BR"] = "mist", ["FG"] = "fog", ["FU"] = "smoke", ["VA"] = "volcanic ash", ["DU"] = "dust", ["SA"] = "sand",
        ["HZ"] = "haze", ["PY"] = "spray", ["PO"] = "dust whirls", ["SQ"] = "squalls", ["FC"] = "funnel cloud",
        ["SS"] = "sandstorm", ["DS"] = "duststorm",
    };

    /// <summary>A weather group in words: "-SHRA" is "light showers of rain", "VCTS" "thunderstorm nearby".</summary>
    static string Words(string g)
    {
        var x = Weather.Match(g);
        var what = Enumerable.Range(0, x.Groups[3].Length / 2).Select(k => Said[x.Groups[3].Value.Substring(k * 2, 2)]).ToList();
        var desc = x.Groups[2].Success ? Said[x.Groups[2].Value] : "";
        // A descriptor standing alone says only its own name: "TS" is a thunderstorm, "SH" showers.
        if (what.Count == 0) desc = desc.Replace(" with", "").Replace(" of", "");
        var words = string.Join(" ", new[] { desc, string.Join(" and ", what) }.Where(s => s.Length > 0));
        return x.Groups[1].Value switch { "-" => "light " + words, "+" => "heavy " + words, "VC" => words + " nearby", _ => words };
    }

    static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
