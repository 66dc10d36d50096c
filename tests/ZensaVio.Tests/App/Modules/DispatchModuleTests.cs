using System.IO.Compression;
using System.Net;
using System.Text;
using ZensaVio.App.Modules;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;

namespace ZensaVio.Tests.App.Modules;

/// <summary>
/// Dispatch's jobs through what its handlers call (the module itself takes the window, which doesn't load here):
/// a SimBrief file and a .pln loaded, the weather layer, airports looked up and a random flight.
/// </summary>
public class DispatchModuleTests
{
    static string Resource(string name) => Path.Combine(AppContext.BaseDirectory, "resources", name);

    /// <summary>The airports the App ships, as the hangar's index holds them before the sim's own list is learnt.</summary>
    static AirportIndex Starter()
    {
        var index = new AirportIndex();
        index.LoadStarter(Resource("airports.txt"));
        return index;
    }

    const string Ofp = """
<?xml version="1.0" encoding="UTF-8"?>
<OFP>
  <fetch><status>Success</status></fetch>
  <params><time_generated>1751284800</time_generated><static_id>7</static_id><units>kgs</units></params>
  <general><initial_altitude>24000</initial_altitude></general>
  <origin><icao_code>EGLL</icao_code><name>London Heathrow</name><pos_lat>51.4775</pos_lat><pos_long>-0.4614</pos_long><elevation>83</elevation></origin>
  <destination><icao_code>EHAM</icao_code><name>Amsterdam Schiphol</name><pos_lat>52.3105</pos_lat><pos_long>4.7683</pos_long><elevation>-11</elevation></destination>
  <navlog>
    <fix><ident>DET</ident><type>vor</type><via_airway>L6</via_airway><pos_lat>51.304</pos_lat><pos_long>0.5972</pos_long><altitude_feet>19000</altitude_feet></fix>
    <fix><ident>TOC</ident><type>ltlg</type><pos_lat>51.35</pos_lat><pos_long>1.2</pos_long></fix>
    <fix><ident>REDFA</ident><type>wpt</type><via_airway>DCT</via_airway><pos_lat>51.9</pos_lat><pos_long>3.1</pos_long><altitude_feet>24000</altitude_feet></fix>
    <fix><ident>EHAM</ident><type>apt</type><pos_lat>52.3105</pos_lat><pos_long>4.7683</pos_long></fix>
  </navlog>
</OFP>
""";

    [Fact]
    public void A_SimBrief_file_loads_as_the_briefing_and_goes_to_the_sim_as_a_pln_that_reads_back()
    {
        var (plan, error) = SimBrief.Read(Ofp, "LGWAMS.xml");
        Assert.Null(error);
        // The same plan again is kept as it is; one generated later, or a first one, is taken.
        Assert.False(DispatchModule.SamePlan(null, plan!));
        Assert.True(DispatchModule.SamePlan(plan, SimBrief.Read(Ofp, "again").Plan!));
        Assert.False(DispatchModule.SamePlan(plan, SimBrief.Read(Ofp.Replace("1751284800", "1751288400"), "later").Plan!));
        Assert.False(DispatchModule.SamePlan(plan, SimBrief.Read(Ofp.Replace("<time_generated>1751284800</time_generated>", ""), "").Plan!));

        // Save for the sim, as the briefing's .pln is built: its ends, then the fixes but the marks and the ends.
        var b = plan!;
        var o = new PlnPoint(b.Origin.Icao, "Airport", b.Origin.Lat!.Value, b.Origin.Lon!.Value, b.Origin.ElevationFt ?? 0, "", b.Origin.Name);
        var d = new PlnPoint(b.Destination.Icao, "Airport", b.Destination.Lat!.Value, b.Destination.Lon!.Value, b.Destination.ElevationFt ?? 0, "", b.Destination.Name);
        var mid = b.Fixes.Where(f => f.Ident is not ("TOC" or "TOD") && f.Ident != b.Origin.Icao && f.Ident != b.Destination.Icao)
            .Select(f => new PlnPoint(f.Ident, PlnWriter.TypeOf(f.Type), f.Lat, f.Lon, f.AltFt ?? 0, f.SidStar || f.Via is "" or "DCT" ? "" : f.Via, f.Name))
            .ToList();
        var text = PlnWriter.Write(o, d, mid, b.CruiseFt ?? 0, addTodBoc: true);

        var back = Pln.Parse(text, "EGLL-EHAM.pln");
        Assert.Equal("London Heathrow to Amsterdam Schiphol", back.Title);
        Assert.Equal(24000, back.CruiseFt);
        Assert.Equal(["EGLL", "EHAM"], back.Airports.Select(a => a.Icao));
        // The climb ends 60 nm out and the descent starts 72 nm before the end: both on the leg from DET, in order.
        Assert.Equal(["EGLL", "DET", "BOC", "TOD", "REDFA", "EHAM"], back.Fixes!.Select(f => f.Ident));
        Assert.Equal(["Airport", "VOR", "User", "User", "Intersection", "Airport"], back.Fixes!.Select(f => f.Type));
        Assert.Equal((51.304, 0.5972, 19000d), (back.Fixes![1].Lat, back.Fixes[1].Lon, back.Fixes[1].AltFt));
        Assert.Equal(-11, back.Fixes![^1].AltFt);
        Assert.Contains("<ATCAirway>L6</ATCAirway>", text);
        Assert.DoesNotContain("DCT", text);
        Assert.Contains("<FPType>IFR</FPType>", text);

        // Loaded back into Dispatch, it is the flight plan of the same two airports.
        var (pln, why) = DispatchModule.FromPln(back, "EGLL-EHAM.pln", new DateTime(2025, 7, 1), Starter().TryPlace);
        Assert.Null(why);
        Assert.Equal(["EGLL", "EHAM"], pln!.Codes);
        Assert.Equal(6, pln.Fixes.Count);

        // At start, a kept plan that can't be read (held open elsewhere) leaves the kept settings as they were.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "dispatch.json"), """{"username":"pilot7","planSource":"LGWAMS.xml"}""");
        File.WriteAllText(Path.Combine(dir, "simbrief-types.json"), """{"aircraft":{"A320":{"name":"A320"}}}""");
        File.WriteAllText(Path.Combine(dir, "dispatch-ofp.txt"), Ofp);
        var module = (DispatchModule)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(DispatchModule));
        foreach (var (field, value) in new (string, object)[] { ("_dir", dir), ("_log", (Action<string, string>)((_, _) => { })),
                     ("_gate", new object()), ("_busy", ""), ("_s", new DispatchModule.Saved()), ("_simbriefTypes", new List<TypeRow>()) })
            typeof(DispatchModule).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(module, value);
        using (new FileStream(Path.Combine(dir, "dispatch-ofp.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            module.Start();
        Assert.Equal("pilot7", module.ForDeck().Item1);
    }

    [Fact]
    public void A_pln_is_placed_through_the_airport_index_and_its_unreadable_names_tidied()
    {
        // A user point with no name, one named like a coordinate, an airport the file gives no position for, and
        // a destination with none either.
        const string xml = """
<?xml version="1.0" encoding="UTF-8"?>
<SimBase.Document Type="AceXML" version="1,0"><FlightPlan.FlightPlan>
  <Title>Round the houses</Title><CruisingAlt>4500</CruisingAlt>
  <DepartureID>EGKK</DepartureID><DepartureLLA>N51° 9' 13.32",W0° 11' 25.08",+000202.00</DepartureLLA>
  <DestinationID>EGLC</DestinationID>
  <ATCWaypoint id="EGKK"><ATCWaypointType>Airport</ATCWaypointType><WorldPosition>N51° 9' 13.32",W0° 11' 25.08",+000202.00</WorldPosition></ATCWaypoint>
  <ATCWaypoint id=""><ATCWaypointType>User</ATCWaypointType><WorldPosition>N51° 20' 0.00",W0° 20' 0.00",+002000.00</WorldPosition></ATCWaypoint>
  <ATCWaypoint id="N51W00"><ATCWaypointType>User</ATCWaypointType><WorldPosition>N51° 25' 0.00",W0° 25' 0.00",+002000.00</WorldPosition></ATCWaypoint>
  <ATCWaypoint id="EGLL"><ATCWaypointType>Airport</ATCWaypointType></ATCWaypoint>
  <ATCWaypoint id="WP1"><ATCWaypointType>User</ATCWaypointType><WorldPosition>N51° 30' 0.00",W0° 10' 0.00",+002000.00</WorldPosition></ATCWaypoint>
  <ATCWaypoint id="EGLC"><ATCWaypointType>Airport</ATCWaypointType></ATCWaypoint>
</FlightPlan.FlightPlan></SimBase.Document>
""";
        var (pln, why) = DispatchModule.FromPln(Pln.Parse(xml, "houses.pln"), "houses.pln", new DateTime(2025, 7, 1), Starter().TryPlace);

        Assert.Null(why);
        Assert.Equal(["EGKK", "EGLL", "EGLC"], pln!.Codes);
        Assert.Equal(4500, pln.CruiseFt);
        // The nameless point and the one named with three digits take WP names that no fix of the file has.
        Assert.Equal(["EGKK", "WP2", "WP3", "EGLL", "WP1", "EGLC"], pln.Fixes.Select(f => f.Ident));
        Assert.Equal((51.47, -0.4543), (pln.Fixes[3].Lat, pln.Fixes[3].Lon));
        Assert.Equal((51.5048, 0.0495), (pln.Fixes[^1].Lat, pln.Fixes[^1].Lon));
        // Legs along the plan, stop to stop; stops out of the plan's order give none.
        var legs = DispatchModule.LegsAlong(pln.Fixes, ["EGKK", "EGLL", "EGLC"])!;
        Assert.Equal(DispatchModule.RouteNm(pln.Fixes), legs.Sum(), 6);
        Assert.Equal(2, legs.Count);
        Assert.Null(DispatchModule.LegsAlong(pln.Fixes, ["EGKK", "EGLC", "EGLL"]));

        // Without a lookup the unplaced airports are left out, and a file of one airport is turned away.
        Assert.Equal(4, DispatchModule.FromPln(Pln.Parse(xml, "houses.pln"), "houses.pln", DateTime.UtcNow).Item1!.Fixes.Count);
        var one = xml.Replace("<DestinationID>EGLC</DestinationID>", "").Replace("EGLL", "egkk").Replace("EGLC", "EGKK");
        var (none, whyNot) = DispatchModule.FromPln(Pln.Parse(one, "one.pln"), "one.pln", DateTime.UtcNow);
        Assert.Null(none);
        Assert.Equal("one.pln has no departure and destination airport ZENSAVIO can read.", whyNot);
    }

    [Fact]
    public void A_plan_refitted_to_new_stops_keeps_the_legs_that_stay_and_a_tour_puts_map_points_on_its_route()
    {
        PlnFix F(string id, double lat, double lon, string type = "Waypoint") => new(id, type, lat, lon, 0);
        var a = F("EGKK", 51.15, -0.19, "Airport");
        var b = F("EGLL", 51.47, -0.45, "Airport");
        var c = F("EGLC", 51.50, 0.05, "Airport");
        var fixes = new List<PlnFix> { a, F("OCK", 51.30, -0.45), b, F("BPK", 51.75, -0.11), F("LAM", 51.65, 0.15), c };

        // Heathrow is taken out: its first leg's fix can't stay, so both legs go direct, and nothing of the file is kept.
        Assert.Null(DispatchModule.RestopRoute(["EGKK", "EGLL", "EGLC"], fixes, [a, c]));
        // City added after: the first leg keeps its fix, the new one is direct.
        var d = F("EGSS", 51.88, 0.23, "Airport");
        var (route, kept, direct) = DispatchModule.RestopRoute(["EGKK", "EGLL", "EGLC"], fixes, [a, b, c, d])!.Value;
        Assert.Equal(["EGKK", "OCK", "EGLL", "BPK", "LAM", "EGLC", "EGSS"], route.Select(f => f.Ident));
        Assert.Equal(2, kept);
        Assert.Equal(["EGLC to EGSS"], direct);
        // A file that lacks one of its airports can't be told into legs.
        Assert.Null(DispatchModule.RestopRoute(["EGKK", "EGSS", "EGLC"], fixes, [a, c]));

        // Map points go where they add least to the leg they are on, in the order given.
        var tour = DispatchModule.TourRoute([a, b, c], fixes, [(F("P1", 51.72, -0.05), 1), (F("P0", 51.20, -0.30), 0)]);
        Assert.Equal(["EGKK", "P0", "OCK", "EGLL", "BPK", "P1", "LAM", "EGLC"], tour.Select(f => f.Ident));
        // Without the file the legs are direct.
        Assert.Equal(["EGKK", "P0", "EGLL", "P1", "EGLC"],
            DispatchModule.TourRoute([a, b, c], null, [(F("P1", 51.72, -0.05), 1), (F("P0", 51.20, -0.30), 0)]).Select(f => f.Ident));
        Assert.Equal("ZURICHSUD", DispatchModule.TourIdent("Zürich Süd!", 1));
        Assert.Equal("WP3", DispatchModule.TourIdent("東京", 3));
    }

    /// <summary>A web that answers one address with the given bytes, and says what it was asked.</summary>
    sealed class OneFile(string address, byte[] body, HttpStatusCode code = HttpStatusCode.OK) : HttpMessageHandler
    {
        public readonly List<string> Asked = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!.OriginalString);
            var hit = request.RequestUri!.OriginalString == address;
            return Task.FromResult(new HttpResponseMessage(hit ? code : HttpStatusCode.NotFound) { Content = new ByteArrayContent(hit ? body : []) });
        }
    }

    static byte[] Gzip(string text)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    const string Cache = """
No errors
No warnings
3 ms
data source=metars
4 results
raw_text,station_id,observation_time,latitude,longitude,temp_c,wind_dir_degrees,wind_speed_kt,wind_gust_kt,sky_cover,cloud_base_ft_agl,sky_cover,cloud_base_ft_agl,flight_category
EGLL 301150Z 24015G25KT 9999 BKN012 08/05 Q1002,EGLL,2025-06-30T11:50:00Z,51.48,-0.45,8,240,15,25,BKN,1200,OVC,3000,MVFR
eham 301155Z VRB03KT CAVOK 14/07 Q1015,eham,2025-06-30T11:55:00Z,52.3,4.77,14,VRB,3,,CLR,,,,VFR
LFPG 301200Z 00000KT 0800 FG VV002 10/10 Q1010,LFPG,2025-06-30T12:00:00Z,49.01,2.55,10,0,0,,OVX,200,,,LIFR
XXXX no place,XXXX,2025-06-30T12:00:00Z,,,,,,,,,,,
""";

    [Fact]
    public async Task The_weather_layer_reads_every_station_from_the_services_gzipped_file()
    {
        var web = new OneFile(WeatherLayer.CacheFile, Gzip(Cache));
        var list = await WeatherLayer.FetchAsync(new HttpClient(web), default);

        Assert.Equal([WeatherLayer.CacheFile], web.Asked);
        Assert.Equal([
            new WxStation("EGLL", 51.48, -0.45, "MVFR", 240, 15, 25),
            new WxStation("EHAM", 52.3, 4.77, "VFR", null, 3, null),
            new WxStation("LFPG", 49.01, 2.55, "LIFR", null, 0, null)], list);
        // A file a proxy already unpacked reads the same; one without the columns gives nothing; a refusal throws.
        Assert.Equal(list, await WeatherLayer.FetchAsync(new HttpClient(new OneFile(WeatherLayer.CacheFile, Encoding.UTF8.GetBytes(Cache))), default));
        Assert.Empty(await WeatherLayer.FetchAsync(new HttpClient(new OneFile(WeatherLayer.CacheFile, Gzip("icao,lat,lon\nEGLL,51,0\n"))), default));
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            WeatherLayer.FetchAsync(new HttpClient(new OneFile(WeatherLayer.CacheFile, [], HttpStatusCode.ServiceUnavailable)), default));
    }

    [Fact]
    public void A_kept_report_answers_while_it_is_fresh_and_the_sims_wind_is_read_into_it()
    {
        var now = new DateTime(2025, 6, 30, 12, 0, 0, DateTimeKind.Utc);
        var m = new LiveMetar("EGLL 301150Z 24015KT CAVOK 20/10 Q1015", "EGLL", "London Heathrow", 0, now.AddMinutes(-10));
        Assert.True(DispatchModule.WxStillFresh(now.AddMinutes(-9), m, now, force: false));
        Assert.False(DispatchModule.WxStillFresh(now.AddMinutes(-10), m, now, force: false));
        // A report of 50 minutes or more is likely replaced by now: it answers for two minutes after its fetch.
        var old = m with { ObservedUtc = now.AddMinutes(-55) };
        Assert.True(DispatchModule.WxStillFresh(now.AddMinutes(-1), old, now, force: false));
        Assert.False(DispatchModule.WxStillFresh(now.AddMinutes(-3), old, now, force: false));
        Assert.True(DispatchModule.WxStillFresh(now.AddMinutes(-9), null, now, force: false));
        // Refresh asks again unless the last ask was under half a minute ago.
        Assert.True(DispatchModule.WxStillFresh(now.AddSeconds(-20), m, now, force: true));
        Assert.False(DispatchModule.WxStillFresh(now.AddSeconds(-40), m, now, force: true));

        var wx = Metar.Decode(m.Raw);
        Assert.Equal((360, 12), (DispatchModule.WithWind(wx, 0, 12).WindDir, DispatchModule.WithWind(wx, 0, 12).WindKt));
        Assert.Equal(270, DispatchModule.WithWind(wx, -90, 5).WindDir);
        Assert.Equal(10, DispatchModule.WithWind(wx, 370, 5).WindDir);
        var calm = DispatchModule.WithWind(wx with { GustKt = 30, Variable = true }, 200, 0);
        Assert.Equal((null, 0, null, false), (calm.WindDir, calm.WindKt, calm.GustKt, calm.Variable));
        Assert.Equal(wx.Visibility, calm.Visibility);
    }

    [Fact]
    public void Airports_are_looked_up_through_the_index_the_hangar_gives_dispatch()
    {
        ITerrainIndex index = Starter();
        Assert.True(index.TryPlace("lfpg", out var lat, out var lon));
        Assert.Equal((49.0097, 2.5479, "Paris Charles de Gaulle"), (lat, lon, index.Name("LFPG")));
        Assert.False(index.TryPlace("ZZZZ", out _, out _));
        Assert.Equal("", index.Name("ZZZZ"));
    }

    [Fact]
    public void A_random_flight_on_a_real_route_comes_from_the_shipped_routes_and_keeps_to_its_range()
    {
        var routes = RealRoutes.Load(Resource("routes.txt"));
        var index = Starter();
        for (var seed = 0; seed < 20; seed++)
        {
            var widened = false;
            var (from, to) = index.RandomFlight(new Random(seed), routes.Origins, routes.From, null, ref widened, 150, 400)!.Value;
            Assert.NotEmpty(routes.Flights(from.Icao, to.Icao));
            Assert.InRange(Places.DistanceNm(from.Lat, from.Lon, to.Lat, to.Lon), 150, 400);
            Assert.False(widened);
        }
        // Only Dublin and Heathrow in the pilot's scenery: one of their two routes. None between two airports
        // of the scenery: any route, said to be widened. None in range at all: nothing.
        var mine = new HashSet<string>(["EIDW", "EGLL", "YSSY"], StringComparer.OrdinalIgnoreCase);
        var w = false;
        var pick = index.RandomFlight(new Random(1), routes.Origins, routes.From, mine, ref w, 150, 400)!.Value;
        Assert.Equal(["EGLL", "EIDW"], new[] { pick.From.Icao, pick.To.Icao }.Order());
        Assert.False(w);
        Assert.NotNull(index.RandomFlight(new Random(1), routes.Origins, routes.From, ["YSSY", "KMIA"], ref w, 150, 400));
        Assert.True(w);
        Assert.Null(index.RandomFlight(new Random(1), routes.Origins, routes.From, null, ref w, 20000, 21000));
    }

    [Fact]
    public void Real_routes_are_read_one_a_line_with_their_flights()
    {
        var routes = RealRoutes.Parse("# notes\negll\tlfpg\tBAW304 baw304 X1 AFR1081\r\nEGLL\tLFPG\tBAW308\nEGLL\tEGLL\tBAW1\nEG\tLFPG\tBAW2\nKJFK\n\nLFPG\tEGLL");

        Assert.Equal(["EGLL", "LFPG"], routes.Origins.Order());
        Assert.Equal(["LFPG"], routes.From("egll"));
        Assert.Equal(["EGLL"], routes.To("LFPG"));
        // The flights of a route listed twice come together, each once; codes too short for a callsign are left out.
        Assert.Equal(["BAW304", "AFR1081", "BAW308"], routes.Flights("EGLL", "lfpg"));
        Assert.Empty(routes.Flights("LFPG", "EGLL"));
        Assert.Empty(routes.From("KJFK"));
    }
}
