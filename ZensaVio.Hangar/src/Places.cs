using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ZensaVio.Shared;

namespace ZensaVio.Hangar;

/// <summary>
/// The ZENSAVIO server's places list (world updates, airports, points of interest, scenery on sale,
/// handcrafted airports) and the distances the hangar measures with it.
/// </summary>
public static class Places
{
    /// <summary>The header that carries this install's id to the server.</summary>
    public const string InstallIdHeader = "X-ZensaVio-Install";

    /// <summary>The server's host, as the relay address names it.</summary>
    public static string ServerHost { get; set; } = "";

    /// <summary>
    /// Set while the terms are not agreed: every request to <see cref="ServerHost"/> made through a
    /// <see cref="Client"/> is then refused before it leaves this PC.
    /// </summary>
    public static bool ServerShut { get; set; }

    private const double EarthNm = 3440.065;

    /// <summary>An HttpClient for the ZENSAVIO server, which asks nothing of it while it is shut.</summary>
    public static HttpClient Client()
    {
        var http = new HttpClient(new ShutGate(new SocketsHttpHandler())) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZENSAVIO");
        return http;
    }

    /// <summary>Refuses the server's requests while <see cref="ServerShut"/> is set.</summary>
    private sealed class ShutGate(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (ServerShut && ServerHost.Length > 0
                && string.Equals(request.RequestUri?.Host, ServerHost, StringComparison.OrdinalIgnoreCase))
                throw new HttpRequestException("ZENSAVIO is offline until you agree to the terms");
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>The web address of the server the relay runs on: wss://host/path gives https://host.</summary>
    public static string BaseFromRelay(string relayUrl)
    {
        if (!Uri.TryCreate((relayUrl ?? "").Trim(), UriKind.Absolute, out var u)) return "";
        var scheme = u.Scheme is "ws" or "http" ? "http" : "https";
        return scheme + "://" + u.Authority;
    }

    /// <summary>The version of the places list the server has, or null when it does not say.</summary>
    public static async Task<int?> ServerVersionAsync(HttpClient http, string serverBase)
    {
        using var res = await http.GetAsync(serverBase + "/places/version").ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        return doc.RootElement.ValueKind == JsonValueKind.Object
               && doc.RootElement.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : null;
    }

    /// <summary>The server's places list, read, and the bytes it came as (for keeping in places.json).</summary>
    public static async Task<(PlacesData? Data, byte[] Raw)> FetchAsync(HttpClient http, string serverBase)
    {
        using var res = await http.GetAsync(serverBase + "/places").ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        var raw = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        return (Parse(raw), raw);
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads a places list: an object with a version and the lists updates, airports (each
    /// [icao, lat, lon, product]), pois, scenery and handcrafted. Null when it is not one.
    /// </summary>
    public static PlacesData? Parse(byte[] raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("version", out var v) || !v.TryGetInt32(out var version))
                return null;
            List<T> ListOf<T>(string name) =>
                r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array
                    ? el.Deserialize<List<T>>(Json) ?? [] : [];
            var airports = new List<(string Icao, double Lat, double Lon, string Product)>();
            if (r.TryGetProperty("airports", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var x in a.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.Array && x.GetArrayLength() >= 3 && x[0].ValueKind == JsonValueKind.String
                        && x[1].TryGetDouble(out var lat) && x[2].TryGetDouble(out var lon))
                        airports.Add((x[0].GetString()!.Trim().ToUpperInvariant(), lat, lon,
                            x.GetArrayLength() > 3 && x[3].ValueKind == JsonValueKind.String ? x[3].GetString()! : ""));
            return new PlacesData(version, ListOf<WorldUpdate>("updates"), airports, ListOf<PlacePoi>("pois"),
                ListOf<StoreListing>("scenery"), ListOf<HandcraftedAirport>("handcrafted"));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NotSupportedException)
        {
            System.Diagnostics.Trace.TraceWarning($"places: a places list could not be read: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>The great-circle distance between two points, in nautical miles.</summary>
    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = LonWrap.Diff(lon2, lon1) * r;
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthNm * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>
    /// How far a point is from the nearest leg of a route of [lat, lon] points, in nautical miles,
    /// measured flat around the point (good for the corridors the plan uses). A route with no
    /// points is infinitely far.
    /// </summary>
    public static double DistanceToRouteNm(double lat, double lon, List<double[]> route)
    {
        var pts = route.Where(p => p.Length >= 2).ToList();
        if (pts.Count == 1) return DistanceNm(lat, lon, pts[0][0], pts[0][1]);
        var best = double.PositiveInfinity;
        var k = Math.Cos(lat * Math.PI / 180);
        (double X, double Y) Flat(double[] p) => (LonWrap.Diff(p[1], lon) * 60 * k, (p[0] - lat) * 60);
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var (ax, ay) = Flat(pts[i]);
            var (bx, by) = Flat(pts[i + 1]);
            double dx = bx - ax, dy = by - ay, len = dx * dx + dy * dy;
            // The point is the origin: t is where it falls along the leg, held to the leg's ends.
            var t = len == 0 ? 0 : Math.Clamp(-(ax * dx + ay * dy) / len, 0, 1);
            best = Math.Min(best, Math.Sqrt(Math.Pow(ax + t * dx, 2) + Math.Pow(ay + t * dy, 2)));
        }
        return best;
    }

    /// <summary>A name made safe for an id: lower-case letters and digits, words joined by '-'.</summary>
    public static string Slug(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name.ToLowerInvariant())
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        var s = sb.ToString().Trim('-');
        return s.Length == 0 ? "list" : s.Length > 40 ? s[..40].TrimEnd('-') : s;
    }

    /// <summary>
    /// Points of interest from CSV text, one a line: name, latitude, longitude, and optionally a
    /// kind and a radius in nautical miles. A first line that is not a place is taken as the
    /// header. Returns the places, or why there are none.
    /// </summary>
    public static (List<PlacePoi> Pois, string? Error) ReadCsv(string text, string idPrefix)
    {
        var pois = new List<PlacePoi>();
        int line = 0;
        foreach (var raw in text.Split('\n'))
        {
            line++;
            var f = CsvFields(raw.TrimEnd('\r'));
            if (f.Count == 0 || f.All(x => x.Length == 0)) continue;
            double lat = 0, lon = 0;
            bool place = f.Count >= 3 && f[0].Length > 0
                && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lat) && lat is >= -90 and <= 90
                && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out lon) && lon is >= -180 and <= 180;
            if (!place)
            {
                if (line == 1) continue;   // the header
                return ([], $"Line {line} isn't a place: each line needs a name, a latitude and a longitude, like Big Ben,51.5007,-0.1246");
            }
            double radius = f.Count > 4 && double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && r > 0 ? r : 1;
            pois.Add(new PlacePoi($"{idPrefix}-{pois.Count + 1}", idPrefix, f[0], Math.Round(lat, 6), Math.Round(lon, 6),
                f.Count > 3 && f[3].Length > 0 ? f[3] : "poi", radius));
        }
        return pois.Count == 0 ? ([], "That file has no places in it: each line needs a name, a latitude and a longitude.") : (pois, null);
    }

    /// <summary>One CSV line's fields; a field in double quotes may hold commas and "" for a quote.</summary>
    private static List<string> CsvFields(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else sb.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(sb.ToString().Trim()); sb.Clear(); }
            else sb.Append(c);
        }
        fields.Add(sb.ToString().Trim());
        return fields;
    }
}
