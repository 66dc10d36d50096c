using System.Globalization;
using System.Text.RegularExpressions;
using ZensaVio.Dispatch;
using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

/// <summary>
/// The widget's readout in the pilot's units: the altitudes, distances, wind speeds, temperatures,
/// pressures and fuel quantities the sim sends are converted where the pilot chose other units.
/// </summary>
public static class WidgetUnits
{
    /// <summary>The painted minus the sim uses for a descent.</summary>
    private const string Minus = "−";
    private const double FtToM = 0.3048, NmToKm = 1.852, KtToMs = 0.514444, KtToKmh = 1.852,
        HpaToInHg = 0.02953, LbToKg = 0.45359237;

    /// <summary>True when the widget stays as the sim sent it.</summary>
    public static bool IsPlain(BriefUnits? u) =>
        u is null || (u.Alt != "m" && u.Dist != "km" && u.Speed == "kt" && u.Temp != "F"
                      && u.Press != "inHg" && u.FuelAs == "weight");

    /// <summary>Returns the same widget carrying the pilot's units; input untouched.</summary>
    public static WidgetModel Apply(WidgetModel m, BriefUnits u)
    {
        // IsPlain is true for a null unit set, so a null u returns the widget untouched before any
        // member of u is read.
        if (IsPlain(u)) return m;
        bool winds = m.Id == "wind";
        string Text(string s, bool windLine) => Convert(s, u, winds || windLine, m.Id == "fuel");
        (string v, string un) Num(string value, string unit, bool windLine) =>
            Value(value, unit, u, winds || windLine, m.Id == "fuel");
        // A with-expression copies the record, so the caller's widget keeps its values.
        var m2 = m with
        {
            Value = Num(m.Value, m.Unit, false).v, Unit = Num(m.Value, m.Unit, false).un, Sub = Text(m.Sub, false),
            Shown = m.Shown is { } h ? Shown(h, u, winds, m.Id == "fuel") : m.Shown,
            Choices = m.Choices?.Select(c => Shown(c, u, winds, m.Id == "fuel")).ToArray(),
            Rows = m.Rows.Select(x => x with { Value = Text(x.Value, IsWind(x.Key)) }).ToArray(),
            Bars = m.Bars.Select(x => x with { Value = Text(x.Value, IsWind(x.Key)) }).ToArray()
        };
        // The tape in metres: a 50 m step, with the pixel scale converted to metres.
        if (m.Kind == "tape" && m.Unit == "ft" && u.Alt == "m")
            m2 = m2 with { Num = m.Num * FtToM, Bug = m.Bug * FtToM, TapeStep = 50, TapePx = m.TapePx / FtToM };
        return m2;
    }

    /// <summary>One chooser option.</summary>
    private static WidgetShown Shown(WidgetShown s, BriefUnits u, bool winds, bool fuel)
    {
        var (v, un) = Value(s.Value, s.Unit, u, winds || IsWind(s.Short) || IsWind(s.Label), fuel);
        return s with { Value = v, Unit = un, Sub = Convert(s.Sub, u, winds, fuel) };
    }

    /// <summary>Whether a label names a wind figure.</summary>
    private static bool IsWind(string key) =>
        key.Contains("wind", StringComparison.OrdinalIgnoreCase)
        || key.Contains("gust", StringComparison.OrdinalIgnoreCase)
        || key.Contains("x-wind", StringComparison.OrdinalIgnoreCase)
        || key.Contains("headw", StringComparison.OrdinalIgnoreCase);

    /// <summary>One figure and its unit in the pilot's terms; left alone where it is not a number
    /// (a flight level among them) or no conversion applies.</summary>
    public static (string v, string u) Value(string value, string unit, BriefUnits u, bool winds, bool fuel)
    {
        // A value that does not parse, a flight level among them, comes back unchanged with its
        // unit, so the caller sees no conversion.
        if (!TryNumber(value, out double n, out bool signed)) return (value, unit);
        switch (unit)
        {
            case "ft" when u.Alt == "m": return (Whole(n * FtToM, signed), "m");
            case "nm" when u.Dist == "km": return (Dist(n * NmToKm), "km");
            // Knots convert only for wind figures; an airspeed in knots stays in knots whatever
            // speed unit the pilot chose.
            case "kt" when winds && u.Speed == "ms": return (Whole(n * KtToMs, signed), "m/s");
            case "kt" when winds && u.Speed == "kmh": return (Whole(n * KtToKmh, signed), "km/h");
            // "°C" and a bare "C" both count as Celsius.
            case "°C" or "C" when u.Temp == "F": return (Whole(n * 9.0 / 5.0 + 32, signed), "°F");
            case "hPa" when u.Press == "inHg": return ((n * HpaToInHg).ToString("0.00", Inv), "inHg");
            // Fuel weight to volume through the fuel's density (0.72 kg/L for avgas, 0.8 otherwise).
            case "kg" or "lb" or "kg/h" or "lb/h" when fuel && u.FuelAs != "weight":
                // The unit's prefix and suffix pick the input: for example 100 lb/h is 45.36 kg/h,
                // and at 0.8 kg/L that is 56.7 L/h, shown as "57 L/h".
                bool perHour = unit.EndsWith("/h"), lb = unit.StartsWith("lb");
                double kg = lb ? n * LbToKg : n, den = u.FuelType == "avgas" ? 0.72 : 0.8,
                    l = kg / den, outVal = u.FuelAs == "gal" ? l / 3.785411784 : l; // US gallon
                return (Whole(outVal, signed), (u.FuelAs == "gal" ? "gal" : "L") + (perHour ? "/h" : ""));
        }
        return (value, unit);
    }

    /// <summary>One text with ft, nm, kt, hPa, °C, kg and lb inside it, the way the sim sends
    /// remarks and briefs.</summary>
    public static string Convert(string text, BriefUnits u, bool winds, bool fuel)
    {
        // A text holding "FL" with no space in it is a lone flight level and is left as sent.
        if (string.IsNullOrEmpty(text) || (text.Contains("FL", StringComparison.Ordinal) && !text.Contains(' '))) return text;
        return InText.Replace(text, x =>
        {
            var (v, un) = Value(x.Groups["n"].Value, x.Groups["u"].Value, u, winds, fuel);
            // When the unit is unchanged no conversion applied, so the original match is kept with
            // its spacing and grouping.
            if (un == x.Groups["u"].Value) return x.Value; // nothing to do: keep what the sim sent
            // A degree follows the number directly, other units after a space.
            return v + (un.StartsWith('°') ? "" : " ") + un;
        });
    }

    private static bool TryNumber(string s, out double n, out bool signed)
    {
        n = double.NaN; signed = false;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string t = s.Trim();
        if (t.StartsWith("FL", StringComparison.OrdinalIgnoreCase)) return false;
        // Both the painted minus and an ASCII hyphen mark a negative; only an explicit plus sets
        // signed, so the output repeats a plus the sim showed.
        bool neg = t.StartsWith(Minus) || t.StartsWith('-');
        signed = t.StartsWith('+');
        // Commas are thousands separators here and are stripped before the invariant parse, so
        // "12,500" reads as 12500.
        t = t.TrimStart('+', '-').Replace(Minus, "").Replace(",", "");
        // Float also accepts NaN and infinity, so exclude them explicitly.
        if (!double.TryParse(t, NumberStyles.Float, Inv, out n) || !double.IsFinite(n)) return false;
        if (neg) n = -n;
        return true;
    }

    /// <summary>Rounded to whole units, signed where the sim signs and with thousands grouping.</summary>
    private static string Whole(double v, bool signed)
    {
        // Math.Round rounds halves to even, so 2.5 becomes 2; the sign is added after grouping the
        // absolute value, so -1234.6 reads as "−1,235".
        double r = Math.Round(v);
        string g = Math.Abs(r).ToString("#,0", Inv);
        return (r < 0 ? Minus : signed && r > 0 ? "+" : "") + g;
    }

    /// <summary>Kilometres below ten to a tenth, the way the sim shows short distances.</summary>
    private static string Dist(double km) => km < 9.95 ? km.ToString("0.0", Inv) : Math.Round(km).ToString("#,0", Inv);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Regex InText = new(
        @"(?<n>[−+\-]?\d[\d,]*(?:\.\d+)?)\s?(?<u>ft|nm|kt|hPa|°C|kg/h|lb/h|kg|lb)\b", RegexOptions.CultureInvariant);
}
