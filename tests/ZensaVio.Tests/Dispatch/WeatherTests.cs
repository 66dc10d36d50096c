/*
 * Tests the weather code. METARs and TAFs are fetched through Answers, and an airport without its
 * own report falls back to the nearest reporting station. METAR groups are decoded into wind,
 * visibility, cloud, category and plain words, a TAF is split into change periods, and the runway
 * most into the wind is picked from the runway file.
 */
using System.Net;
using ZensaVio.Dispatch;

namespace ZensaVio.Tests.Dispatch;

public class WeatherTests
{
    static readonly string RunwayFile = Path.Combine(AppContext.BaseDirectory, "resources", "runways.txt");

    [Fact]
    public async Task FetchesAndDecodesAMetar()
    {
        // The reply holds two stations and FetchAsync must take the one asked for, hence a
        // distance of 0.
        var web = new Answers().On(AirportWeather.MetarApi + "?ids=EGLL&format=json", """
            [{"icaoId":"EGLC","rawOb":"EGLC 301150Z 25010KT 9999 FEW030 10/05 Q1000","name":"London City","lat":51.505,"lon":0.055,"obsTime":1738237800},
             {"icaoId":"EGLL","rawOb":"EGLL 301150Z 24012G22KT 200V280 6000 -RA BKN008 OVC020 09/08 Q0998","name":"London Heathrow","lat":51.48,"lon":-0.45,"obsTime":1738237800}]
            """);

        var live = await AirportWeather.FetchAsync(web.Client(), "EGLL", 51.48, -0.45);
        var m = Metar.Decode(live!.Raw)!;

        Assert.Equal(("EGLL", 0.0, new DateTime(2025, 1, 30, 11, 50, 0, DateTimeKind.Utc)), (live.Station, live.DistanceNm, live.ObservedUtc));
        Assert.Equal(("EGLL", "301150Z"), (m.Station, m.Time));
        // The 200V280 group gives the variable range.
        Assert.Equal((240, 12, 22, 200, 280), (m.WindDir, m.WindKt, m.GustKt, m.VarFrom, m.VarTo));
        Assert.Equal((6000, "6 km"), (m.VisibilityM, m.Visibility));
        Assert.Equal(["-RA"], m.Weather);
        Assert.Equal([new CloudLayer("BKN", 800, null), new CloudLayer("OVC", 2000, null)], m.Clouds);
        Assert.Equal((9, 8, 998), (m.TempC, m.DewC, m.QnhHpa));
        // BKN008, the lowest broken layer, is the 800 ft ceiling, which gives IFR; -RA reads as
        // light rain.
        Assert.Equal((800, "IFR", "Light rain"), (m.CeilingFt, m.Category, m.Condition));
        Assert.Equal("Wind 240° 12 kt gusting 22, varying 200°-280°, visibility 6 km, light rain, broken 800 ft, overcast 2,000 ft, 9°C, dew point 8°C, QNH 998 - IFR", m.Summary);
    }

    [Fact]
    public async Task WithoutItsOwnReportTheNearestStationWithin30NmAnswers()
    {
        // 204 for the airport's own report leads to a bounding-box search, and the bbox key
        // answers any box; EGKR gets a 502.
        var web = new Answers()
            .On(AirportWeather.MetarApi + "?ids=EGWU&format=json", "", HttpStatusCode.NoContent)
            .On(AirportWeather.MetarApi + "?bbox=", """
                [{"icaoId":"EGBB","rawOb":"EGBB 301150Z 22008KT 9999 FEW040 08/02 Q1001","lat":52.45,"lon":-1.75},
                 {"icaoId":"EGLL","rawOb":"EGLL 301150Z 24012KT 9999 SCT030 10/05 Q1000","name":"London Heathrow","lat":51.4775,"lon":-0.4614},
                 {"icaoId":"EGXX","rawOb":"EGXX 301150Z 24012KT 9999 SCT030 10/05 Q1000"}]
                """)
            .On(AirportWeather.MetarApi + "?ids=EGKR&format=json", "", HttpStatusCode.BadGateway);
        var http = web.Client();

        // From 51.553, -0.418, EGLL is about 4.5 nm north-south and 1.6 nm east-west, near 4.8 nm;
        // EGBB is over 50 nm off, and EGXX, which has no position, is not chosen.
        var near = await AirportWeather.FetchAsync(http, "EGWU", 51.553, -0.418);

        Assert.Equal("EGLL", near!.Station);
        Assert.InRange(near.DistanceNm, 4.5, 5.5);
        // Without a position there is no search, and the result is null.
        Assert.Null(await AirportWeather.FetchAsync(http, "EGWU", null, null));
        // A server error is thrown rather than turned into null.
        await Assert.ThrowsAsync<HttpRequestException>(() => AirportWeather.FetchAsync(http, "EGKR", null, null));
    }

    [Fact]
    public async Task FetchesAndDecodesATafIntoItsPeriods()
    {
        var web = new Answers().On(AirportWeather.TafApi + "?ids=EGLL&format=json", """
            [{"icaoId":"EGLL","name":"London Heathrow","rawTAF":"TAF EGLL 301100Z 3012/3118 24012KT 9999 SCT030 TEMPO 3014/3018 4000 SHRA BKN012CB BECMG 3020/3022 30008KT PROB30 3102/3106 0800 FG VV002 FM311200 VRB03KT CAVOK"}]
            """);
        // The TAF gives day and time only, so now sets the month and year they belong to.
        var now = new DateTime(2025, 1, 30, 11, 30, 0, DateTimeKind.Utc);

        var t = (await AirportWeather.FetchTafAsync(web.Client(), "EGLL", null, null, now))!;

        // Issued 1100 on day 30 is 30 minutes before 11:30; valid from 1200 is 30 minutes after;
        // valid to 1800 on day 31 is 30.5 hours after.
        Assert.Equal(("EGLL", "London Heathrow", now.AddMinutes(-30), now.AddMinutes(30), now.AddHours(30.5)),
            (t.Station, t.StationName, t.IssuedUtc, t.FromUtc, t.ToUtc));
        // The base forecast has an empty change; PROB30 with no TEMPO of its own is listed as
        // TEMPO with ProbPct 30.
        Assert.Equal(["", "TEMPO", "BECMG", "TEMPO", "FM"], t.Periods.Select(p => p.Change));
        // 0800 FG with VV002 gives a 200 ft ceiling, so that period is LIFR.
        Assert.Equal(["VFR", "IFR", "VFR", "LIFR", "VFR"], t.Periods.Select(p => p.Wx.Category));
        var tempo = t.Periods[1];
        Assert.Equal(("Showers of rain", "CB"), (tempo.Wx.Condition, tempo.Wx.Clouds[0].Kind));
        // BECMG restates only the wind; visibility and cloud carry over from the period before it.
        var becmg = t.Periods[2];
        Assert.Equal((300, 10000, 3000), (becmg.Wx.WindDir, becmg.Wx.VisibilityM, becmg.Wx.Clouds[0].BaseFt));
        Assert.Equal((30, 200), (t.Periods[3].ProbPct, t.Periods[3].Wx.CeilingFt));
        // Now plus 26 hours is 13:30 on day 31, after FM311200, so the CAVOK period applies.
        Assert.True(t.At(now.AddHours(26))!.Wx.Cavok);
        // Now plus 16 hours is 03:30 on day 31, inside the 3102/3106 window.
        Assert.Same(t.Periods[3], t.PassingAt(now.AddHours(16)));
        // A validity that starts on no real day reads as no bulletin.
        Assert.Null(Taf.Decode("TAF EGLL 301100Z 3225/3118 24012KT 9999", now));
    }

    [Fact]
    public void FavoursTheRunwayIntoTheWind()
    {
        var egll = AirportWeather.Shared(RunwayFile)["EGLL"];
        var m = Metar.Decode("EGLL 301150Z 24012G22KT 9999 SCT030 10/05 Q1000")!;

        var pick = AirportWeather.IntoWind(m, egll)!;

        // 27L and 27R take the same wind; the longer strip wins.
        Assert.Equal(new RunwayWind("27R", 270, 10, 6, "left", 11), pick.Wind);
        Assert.Equal(("09L", 12802, false), (pick.Opposite, pick.LengthFt, pick.Light));
        // A calm or variable wind picks no runway.
        Assert.Null(AirportWeather.IntoWind(Metar.Decode("EGLL 301150Z 00000KT CAVOK")!, egll));
        Assert.Null(AirportWeather.IntoWind(Metar.Decode("EGLL 301150Z VRB03KT CAVOK")!, egll));
    }

    [Theory]
    [InlineData("EGLL 301200Z 24010KT 9999 SCT035", "VFR")]
    [InlineData("EGLL 301200Z 24010KT 9999 BKN030", "MVFR")]
    [InlineData("EGLL 301200Z 24010KT 8000 FEW040", "MVFR")]
    [InlineData("EGLL 301200Z 24010KT 9999 OVC009", "IFR")]
    [InlineData("KSFO 301200Z 24010KT 2SM BR FEW040", "IFR")]
    [InlineData("EGLL 301200Z 24010KT 9999 BKN004", "LIFR")]
    [InlineData("KSFO 301200Z 24010KT M1/4SM FG", "LIFR")]
    [InlineData("EGLL 301200Z 24010KT", "")]
    public void CategoryFollowsCeilingAndVisibility(string raw, string category) =>
        Assert.Equal(category, Metar.Decode(raw)!.Category);

    [Fact]
    public void ReadsTheGroupsATafBodyCarries()
    {
        var cavok = Metar.Decode("EGLL 301200Z VRB03KT CAVOK")!;
        // VRB leaves the direction null and sets Variable; CAVOK gives 10000 m and no cloud
        // layers.
        Assert.Equal((null, true, 3, true, 10000, "Clear"), (cavok.WindDir, cavok.Variable, cavok.WindKt, cavok.Cavok, cavok.VisibilityM, cavok.Condition));
        Assert.Empty(cavok.Clouds);

        var sm = Metar.Decode("KSFO 301200Z 28015KT 1 1/2SM -SHRA BR VV004")!;
        // 1 1/2 SM is 1.5 × 1609.3 ≈ 2414 m, and VV004 counts as a 400 ft ceiling, making LIFR.
        Assert.Equal((2414, "1 1/2 SM", 400, "LIFR"), (sm.VisibilityM, sm.Visibility, sm.CeilingFt, sm.Category));
        Assert.Equal("Light showers of rain, mist", sm.Condition);

        var nsw = Metar.Decode("EGPF 301200Z 22025G40KT 4000 NSW BKN015CB SCT008TCU")!;
        // NSW leaves no weather, the CB and TCU suffixes become each layer's Kind, and BKN015 is
        // the 1500 ft ceiling.
        Assert.Empty(nsw.Weather);
        Assert.Equal(["CB", "TCU"], nsw.Clouds.Select(c => c.Kind));
        Assert.Equal((1500, "Broken cloud"), (nsw.CeilingFt, nsw.Condition));

        var nsc = Metar.Decode("EGPF 301200Z 36005KT P6SM NSC")!;
        // NSC is kept as a layer with Cover "NSC" but sets no ceiling.
        Assert.Equal((360, "more than 6 SM", "NSC", null, "VFR"), (nsc.WindDir, nsc.Visibility, nsc.Clouds[0].Cover, nsc.CeilingFt, nsc.Category));

        var metric = Metar.Decode("METAR UUEE 301200Z 27005MPS 1200 +TSRA OVC010CB M02/M05 A2992 TEMPO 0500 FG")!;
        // 5 MPS × 1.944 ≈ 9.7, rounded to 10 kt; M marks a negative; A2992 is 29.92 inHg × 33.864
        // ≈ 1013 hPa; the leading METAR word is skipped and the FG after TEMPO is not taken.
        Assert.Equal((10, 1200, -2, -5, 1013), (metric.WindKt, metric.VisibilityM, metric.TempC, metric.DewC, metric.QnhHpa));
        Assert.Equal(["+TSRA"], metric.Weather);
        Assert.Equal("Heavy thunderstorm with rain", metric.Condition);

        // A blank report or one without a station and time gives null.
        Assert.Null(Metar.Decode("  "));
        Assert.Null(Metar.Decode("no report"));
    }

    [Fact]
    public void RunwayWindTurnsTheIdentIntoATrueHeading()
    {
        var m = Metar.Decode("EGLL 301150Z 30020G30KT 9999 FEW030")!;

        // The ident is matched regardless of case: 27 is 270 magnetic, plus −2 variation gives
        // 268; 30 × sin 32° ≈ 16 is the gust crosswind.
        Assert.Equal(new RunwayWind("27L", 268, 17, 11, "right", 16), Metar.OnRunway(m, "27l", -2));
        // Runway 36 is 360, and adding 4 wraps past 360 to 4.
        Assert.Equal(4, Metar.OnRunway(m, "36", 4)!.Heading);
        // A variable wind has no direction, so it gives no components.
        Assert.Equal((0, 0), Metar.OnRunway(Metar.Decode("EGLL 301150Z VRB05KT 9999")!, "27L", 0) is { } v ? (v.Head, v.Cross) : (-1, -1));
        // An empty ident, a number above 36, or no METAR gives null.
        Assert.Null(Metar.OnRunway(m, "", 0));
        Assert.Null(Metar.OnRunway(m, "40", 0));
        Assert.Null(Metar.OnRunway(null, "27L", 0));
    }
}
