using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace ZensaVio.Dispatch;

/// <summary>One station on the map's weather layer: where it is, its flight rules category and its wind.</summary>
public sealed record WxStation(string Icao, double Lat, double Lon, string Category, int? WindDir, int WindKt, int? GustKt);

/// <summary>
/// The weather layer: the latest report of every station the aviation weather service holds, from its cache
/// file (CSV, gzipped), read by the columns its header names.
/// </summary>
public static class WeatherLayer
{
    public const string CacheFile = "https://aviationweather.gov/data/cache/metars.cache.csv.gz";

    /// <summary>Every station the file places; empty when the file lacks the columns read here.</summary>
    public static async Task<List<WxStation>> FetchAsync(HttpClient http, CancellationToken ct)
    {
        using var res = await http.GetAsync(CacheFile, ct);
        res.EnsureSuccessStatusCode();
        var bytes = await res.Content.ReadAsByteArrayAsync(ct);
        // The file comes gzipped; one a proxy already unpacked is read as it is.
        Stream s = new MemoryStream(bytes);
        if (bytes.Length > 1 && bytes[0] == 0x1F && bytes[1] == 0x8B) s = new GZipStream(s, CompressionMode.Decompress);
        using var reader = new StreamReader(s);
        return Read(reader);
    }

    static List<WxStation> Read(TextReader reader)
    {
        var list = new List<WxStation>();
        Dictionary<string, int>? col = null;
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            var f = line.Split(',');
            // Notes about the request may come before the header, which is the line naming the station column. A
            // name standing twice (the cloud layers) keeps its first column.
            if (col is null)
            {
                if (Array.IndexOf(f, "station_id") >= 0)
                    col = f.Select((name, i) => (name, i)).GroupBy(x => x.name).ToDictionary(g => g.Key, g => g.First().i);
                continue;
            }
            string Col(string name) => col.TryGetValue(name, out var i) && i < f.Length ? f[i].Trim() : "";
            int? Int(string name) => int.TryParse(Col(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
            var icao = Col("station_id");
            // A station without a place cannot go on the map.
            if (icao.Length == 0
                || !double.TryParse(Col("latitude"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                || !double.TryParse(Col("longitude"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
            var kt = Int("wind_speed_kt") ?? 0;
            // A variable wind ("VRB") and a calm one have no direction.
            list.Add(new WxStation(icao.ToUpperInvariant(), lat, lon, Col("flight_category"), kt == 0 ? null : Int("wind_dir_degrees"), kt, Int("wind_gust_kt")));
        }
        return list;
    }
}
