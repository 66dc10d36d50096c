/*
 * Builds fixed sample flight, group, route, landing, airport, challenge and ATIS data and passes
 * it through WidgetCatalog.Build, so widget faces and UI composites can be rendered without a live
 * sim. Model parses an overlay key and hands off to Build, which picks the sample state for each
 * widget id. Png lays a WidgetView out at its fixed pixel size and encodes it as a PNG at 2×
 * scale. UiPng does the same for bar and landing-card composites, but lays them out at their
 * natural size. Groupwide, Formation, MapGroup and RaceGroup build a new GroupState on every read,
 * while MapSettings is one settable static shared by every map render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZensaVio.Group;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using NavData = ZensaVio.Group.NavData;

namespace ZensaVio.App.Modules;

/// <summary>Sample data and offscreen widget renders. Feeds fixed sample
/// sim/group state through the REAL WidgetCatalog and widget views, so
/// previews work without a sim connected.</summary>
public static class WidgetSamples
{
    /// <summary>
    /// Fixed instant used as the clock for every sample, so relative timestamps (landing, times,
    /// ATIS) and anything derived from them render the same on every run.
    /// </summary>
    public static readonly DateTime Now = new(2026, 9, 22, 15, 48, 0, DateTimeKind.Utc);

    /// <summary>
    /// Base in-flight snapshot; Taxiing and MapFlying are with-copies of it, so an edit here
    /// reaches them unless they override that member. Per-engine arrays have four slots, with NaN
    /// (or false) past Engines = 2. (1 &lt;&lt; 15) - 1 sets the low 15 bits, giving 32767.
    /// </summary>
    public static readonly SimInstruments Flying = new()
    {
        Ias = 250, Gs = 312, Tas = 298, Mach = .52, Vs = -1250,
        Alt = 12400, Agl = 11180, Ground = 1220,
        HdgMag = 262, HdgTrue = 264, Track = 266,
        Pitch = -1.5, Bank = -8, TurnRate = 1.2, Ball = -.15, G = 1.02,
        SpeedBug = 250, VsBug = -1300, AltBug = 7000, HdgBug = 260, Qnh = 1013,
        WindFrom = 280, WindKt = 14, ZuluSec = 56880, LocalSec = 60480, SimRate = 1,
        At = Now, Lat = 50.4, Lon = 7.9,
        WpNext = "RUDUS", WpDist = 18.4, WpEte = 360, WpDtk = 284, WpBrg = 280, GpsPlan = false, GpsEte = double.NaN,
        HasLoc = true, HasGs = true, HasDme = true, Cdi = -.10, Gsi = .05, Dme = 11.2, NavIdent = "ISX",
        Com1 = 121.8, Com2 = 118.5, Nav1 = 110.3, Squawk = 28672,
        Oat = -12, SeaLevelHpa = 1013, VisibilityM = 10000, Precip = 0,
        ControlGroupsSeen = (1 << 15) - 1,
        Engines = 2,
        Throttle = new[] { 72d, 72, double.NaN, double.NaN },
        FlapsIndex = 2, FlapsStops = 5, Spoilers = 0, SpoilersArmed = true,
        ElevTrimDeg = 2.1, ElevTrim = .24, RudderTrim = -.08, AileronTrim = .06,
        FuelLb = 9083, FuelCapacityLb = 29277, FuelFlowPph = 3616, GearRetractable = true,
        Gear = new[] { 0d, 0, 0 }, ParkBrake = false, AutoBrake = 2, Reverser = 0, Pushback = 3,
        ApMaster = true, ApThrottle = true, ApHdg = true, ApAlt = true, ApVs = true, ApApprArmed = false,
        Lights = new[] { false, false, true, true, true, true },
        EngineType = 1, N1 = new[] { 62.4, 62.6, double.NaN, double.NaN },
        Egt = new[] { 612d, 618, double.NaN, double.NaN }, Rpm = new[] { 2400d, 2400, double.NaN, double.NaN },
        OilPsi = 72, OilC = 88, IttC = 640, PropRpm = 2200,
        BusVolts = 28.1, BatteryVolts = 24.6, Apu = 0, Generators = new[] { true, true, false, false },
        CabinAlt = 6200, CabinRate = -300, CabinDiff = 7.9,
        PitotHeat = true, EngineAntiIce = true, WingDeice = false, WindowDeice = true, Ice = 0,
        WeightLb = 135364, MaxWeightLb = 174165, Cg = .27,
        YokeX = -.12, YokeY = .30, Rudder = .05, BrakeLeft = 0, BrakeRight = 0,
        ZuluDay = 22, ZuluMonth = 9, ZuluYear = 2026,
        Running = new[] { true, true, false, false },
    };

    /// <summary>On the ground (else ground-dependent widgets stay <c>—</c>):
    /// crawling, AGL→0, level.</summary>
    public static readonly SimInstruments Taxiing = Flying with
    { OnGround = true, Gs = 14, Agl = 0, Vs = 0, Pushback = 3 };

    /// <summary>The EGLL → EDDF route the flying sample is on, so the map
    /// widget shows progress along it.</summary>
    public static readonly WidgetRoute Route = new("EDDF",
        new[] { (51.47, -0.46), (51.00, 2.00), (50.40, 7.90), (50.03, 8.56) }, 364,
        new[] { "EGLL", "KOK", "RUDUS", "EDDF" });

    /// <summary>
    /// Landing sample timed 20 minutes before Now; it is passed to every widget Build except the
    /// fallback for unparsed keys.
    /// </summary>
    public static readonly WidgetLanding Landing = new(142, 1.12, 131, "EDDF", Now.AddMinutes(-20)) { Score = 89 };

    /// <summary>
    /// Times sample; unlike Landing, it also reaches the fallback Build for keys that fail to
    /// parse.
    /// </summary>
    public static readonly WidgetTimes Times = new("dispatch", Now.AddMinutes(-72), Now.AddMinutes(-58), null, 212);

    /// <summary>
    /// Raw board; the Rank values given here survive only in the unsorted board, because Ranked
    /// renumbers the sorted copies.
    /// </summary>
    private static readonly BoardRow[] Board =
    {
        new(1, "Skyhawk7", false, 86, 1.1, "EDDF", "", 71, null),
        new(2, "You",      true,  142, 1.2, "EDDF", "", 93, null),
        new(3, "Mossie",   false, 210, 1.3, "EDDF", "", 82, null),
        new(4, "Kite",     false, 480, 1.5, "EDDF", "", 55, null),
        new(5, "Ace",      false, 560, 1.6, "EDDF", "", 48, null),
    };

    /// <summary>
    /// One factory for every sample group: only nav, board and traffic vary. The init block fills
    /// the group and airport boards from the same rows, each ranked by rate and by score. A null
    /// traffic argument becomes an empty array, so consumers get a list rather than null.
    /// </summary>
    private static GroupState Group(NavData nav, IReadOnlyList<BoardRow> board,
                                    IReadOnlyList<TrafficPilot>? traffic = null) =>
        new("online", "", "", "flight", "KNZ", false, "Mike",
            new[] { new GroupPilot("Mike", true, false), new GroupPilot("You", false, true),
                    new GroupPilot("Mossie", false, false), new GroupPilot("Kite", false, false) },
            Array.Empty<string>(), new Dictionary<string, double[]>(), Array.Empty<string>(), null!,
            Array.Empty<string>(), "", new GroupHints(new CodeHint("", ""), "", "", false, false, ""),
            null!, null!, nav, board, traffic ?? Array.Empty<TrafficPilot>(), "", null, 0,
            null, 0, "fpm")
        { Airport = "EGPH", AirportByLeader = true, AirportBoard = board,
          BoardByRate = Ranked(board, false), BoardByScore = Ranked(board, true),
          AirportByRate = Ranked(board, false), AirportByScore = Ranked(board, true) };

    /// <summary>
    /// By score, rows sort with the highest first, and a missing score counts as -1 so it sinks to
    /// the bottom; ties go to the lower Fpm. By rate, rows sort by ascending Fpm alone. The
    /// with-copy then sets Rank to position + 1 and leaves the input rows unchanged; for example,
    /// three rows scored 93, 82 and 71 get ranks 1, 2 and 3.
    /// </summary>
    private static BoardRow[] Ranked(IReadOnlyList<BoardRow> board, bool byScore) =>
        (byScore ? board.OrderByDescending(r => r.Score ?? -1).ThenBy(r => r.Fpm) : board.OrderBy(r => r.Fpm))
            .Select((r, i) => r with { Rank = i + 1 }).ToArray();

    /// <summary>getGroup-shaped (the group-wide widgets consume these holders).</summary>
    public static GroupState Groupwide => Group(
        new NavData(true, 12.43, 284.2, 1500, 13900, 305, 20, 12400), Board);

    /// <summary>
    /// Same board as Groupwide, differing only in NavData; its .42 matches the latest distance that
    /// Build notes into memory for the formation widget.
    /// </summary>
    public static GroupState Formation => Group(
        new NavData(true, .42, 232, 150, 12550, 312, -30, 12400), Board);

    /// <summary>A plain group (no race) for the map's course lane + traffic.</summary>
    public static GroupState MapGroup => Group(
        new NavData(true, 20, 155, 0, 11000, 280, 0, 11000), Board,
        new[] { new TrafficPilot("Mike", 54.30, -2.50, 11000, 155, 280, true, false, "airliner", ""),
                new TrafficPilot("Mossie", 54.93, -2.95, 11500, 152, 285, false, false, "bizjet", "") });

    /// <summary>The map demo flight: EGPH → TLA → POL → EGCC, mid-leg
    /// between TLA and POL with Mike ahead.</summary>
    public static readonly SimInstruments MapFlying = Flying with
    { Lat = 54.62, Lon = -2.72, HdgTrue = 155, HdgMag = 156, Track = 156, Gs = 280, Agl = 11180,
      WpNext = "POL", WpDist = 62, GpsPlan = true };

    /// <summary>
    /// Four points with names aligned index by index; MapFlying's latitude of 54.62 places it
    /// between the second point (55.4987) and the third (53.7444).
    /// </summary>
    public static readonly WidgetRoute MapRoute = new("EGCC",
        new[] { (55.95, -3.3725), (55.4987, -3.3524), (53.7444, -2.1033), (53.3537, -2.275) },
        257, new[] { "EGPH", "TLA", "POL", "EGCC" });

    /// <summary>Map widget tuning used by the map sample.</summary>
    public static WidgetMapSettings MapSettings { get; set; } =
        new(false, 20, true, "airliner", "");

    /// <summary>
    /// Groupwide plus race gate data; the markradar case clears RaceGate and RaceNext again, so
    /// that widget sees only NextPoint.
    /// </summary>
    public static GroupState RaceGroup =>
        Groupwide with
        {
            RaceGate = "Gate 3 of 6",
            RaceNext = new RaceGate("Gate 3 of 6", 50.4069, 7.8382, 1800),
            NextPoint = new RaceGate("RUDUS", 50.42, 7.70, double.NaN),
        };

    /// <summary>
    /// Airport layout used only by the airport widget, which Build pairs with the Taxiing sample.
    /// </summary>
    public static readonly AirportView Airport = new(
        "EGKK", new[]
        {
            new WidgetSeg(-420, -150, 420, -150, 45, "08R|26L", true, false),
            new WidgetSeg(-400, -70, 400, -70, 23, "A", false, false),
            new WidgetSeg(-360, -70, -360, -150, 23, "A1", false, false),
            new WidgetSeg(0, -70, 0, -150, 23, "A3", false, false),
            new WidgetSeg(0, -70, 0, 140, 23, "B", false, false),
            new WidgetSeg(260, -70, 260, 90, 23, "C", false, false),
            new WidgetSeg(0, 90, 260, 90, 18, "", false, false),
            new WidgetSeg(60, 125, 60, 125, 20, "B12", false, true),
            new WidgetSeg(130, 125, 130, 125, 20, "B14", false, true),
            new WidgetSeg(200, 125, 200, 125, 20, "B16", false, true),
        }, "B", "08R", 180, false);

    /// <summary>
    /// Rows with a finishing result carry ranks 1–3; the in-flight rows carry rank 0 and a null
    /// result. The challenge widget gets this view as is, and the race widget gets RaceChallenge,
    /// which adds Me.
    /// </summary>
    private static readonly ChallengeView Challenge =
        new(new ChallengeDef("sample0001", "Race to EGPR", "time", "race", "EGPH", "EGPR",
                Array.Empty<ZensaVio.Group.Challenges.Rule>(), "Skyhawk7", 100, null, "", false, false,
                0, null, null, 0, null, false, "", 0),
            true,
            new[]
            {
                new ChallengeRow(1, "Skyhawk7", false, "final", null, 4354500, 4354, null,
                    Array.Empty<ChallengeLost>(), "", null, null, "", null, null, null),
                new ChallengeRow(2, "You", true, "final", null, 4442200, 4382, null,
                    Array.Empty<ChallengeLost>(), "", null, null, "", null, null, null),
                new ChallengeRow(3, "Mossie", false, "landed", null, 4548900, 4488, null,
                    Array.Empty<ChallengeLost>(), "", null, null, "", null, null, null),
                // Flying, mid-leg (elapsed-seeded so the countup + remaining tick).
                new ChallengeRow(0, "Kestrel_88", false, "flying", null, null, 4181, 12.4,
                    Array.Empty<ChallengeLost>(), "", null, null, "", null, null, null),
                new ChallengeRow(0, "Wombat", false, "flying", null, null, 4152, 19.0,
                    Array.Empty<ChallengeLost>(), "", null, null, "", null, null, null),
            },
            Array.Empty<ChallengeRow>(),
            null, true);

    /// <summary>The challenge sample with the pilot's own state in flight,
    /// for the race widget.</summary>
    private static ChallengeView RaceChallenge =>
        Challenge with { Me = new ChallengeTracker.Now("sample0001", "flying", "", null, null, 252.4, 0, Array.Empty<ChallengeLost>(), Array.Empty<string>(), null, false, "", null, null, "", null, "", null, null, null, "") };

    /// <summary>
    /// ATIS body lines are separated by \n; only the atis widget receives this sample.
    /// </summary>
    private static readonly WidgetAtis Atis = new("EGLL", "K",
        "RWY 27L IN USE (INTO WIND)\nWIND 260 14 KT\nQNH 1014\nVIS 10 KM OR MORE\nCLOUD FEW 3000\nTEMP 14 DEW 07",
        "expect ILS 27L", Now.AddMinutes(-12));

    /// <summary>Widget WRAPPER composites tagged with a size ("ui-card-large",
    /// "ui-bar-full", …) rendered through the REAL wrapper — for the
    /// wpf-target gallery (Dock / GroupOverlayWindow / the bar's preview scale).</summary>
    public static byte[]? UiPng(string name)
    {
        // An unrecognised name leaves root null, and the method returns null before any layout or
        // rendering.
        System.Windows.FrameworkElement? root = null;
        if (name is "ui-bar-full" or "ui-bar-compact" or "ui-bar-combined")
        {
            // 820px notched + 1440px full-width split × the real bar compositor.
            var host = new GroupOverlayWindow
            { PreviewMonitorWidth = name == "ui-bar-combined" ? 1440 : 820 };
            // The window's content becomes the render root and is detached from the window, so it
            // can be laid out and rendered on its own; a WPF element can have only one logical
            // parent.
            root = (System.Windows.FrameworkElement)host.Content!;
            host.Content = null;
            ZensaVio.Overlay.RouteWaypoint[] w = { new("EGPH", 0), new("EGEO", 0.46), new("EGPR", 1) };
            ZensaVio.Overlay.RouteDot[] d =
            {
                new("SAM", 12, "far", false, false, 1, false),
                new("MIKE", 39, "leader", true, false, 2, false),
                new("YOU", 30, "self", false, true, 3, false),
            };
            // name[7..] strips "ui-bar-", leaving "full", "compact" or "combined" as the bar mode.
            host.Update(new GroupOverlayModel(
                name[7..], "medium", 0, "teal", "FLY", 3, "MIKE",
                new ZensaVio.Overlay.NavData(true, 41.2, 296, 200, 4700, 140, -64, 4500),
                w, d, new VoiceLine(VoiceState.None)));
        }
        else if (name is "ui-card-small" or "ui-card-medium" or "ui-card-large")
        {
            // name[8..] strips "ui-card-", so "ui-card-large" passes "large".
            root = LandingCardsWindow.Build(
                new LandingCardView("You", true, 142, 1.1, "", DateTime.MaxValue, 89), 15,
                name[8..], false, true);
        }
        else if (name is "ui-card-bar-small" or "ui-card-bar-medium" or "ui-card-bar-large")
        {
            // name[12..] strips the longer "ui-card-bar-" prefix; this call differs from the card
            // case above only in its final flag.
            root = LandingCardsWindow.Build(
                new LandingCardView("You", true, 142, 1.1, "", DateTime.MaxValue, 89), 15,
                name[12..], false, false);
        }
        if (root is null) return null;
        // Lay out at natural size and render at 2× (192 dpi).
        root.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // Arrange at the measured desired size, then force layout so DesiredSize is final before
        // sizing the bitmap.
        root.Arrange(new System.Windows.Rect(root.DesiredSize));
        root.UpdateLayout();
        var size = root.DesiredSize;
        // Pixel size is rounded up after doubling; for example, a width of 300.4 becomes 601
        // pixels at 192 dpi.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2),
            192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(root);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // The stream is disposed at the end of the method, after ToArray has copied the encoded
        // bytes out.
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>A widget face rendered offscreen through the REAL widget
    /// compositor at its true size.</summary>
    public static byte[] Png(string key, int transparency = 0, string accent = "teal")
    {
        // Only the size name is used here; the id and pick are parsed again inside Model.
        OverlayKeys.TryParse(key, out _, out var size, out _);
        var model = Model(key);
        var view = new WidgetView { SizeName = size };
        // Transparency is clamped to 0–100 (150 becomes 100), and the accent goes through
        // CleanAccent before it is applied.
        view.SetLook(Math.Clamp(transparency, 0, 100), WidgetView.CleanAccent(accent));
        view.Set(model);
        var px = WidgetSizes.Of(size);
        view.Measure(px);
        view.Arrange(new System.Windows.Rect(px));
        // Width and height are truncated to int before doubling, unlike UiPng's ceiling; for
        // example, 300.6 gives 600 pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)px.Width * 2, (int)px.Height * 2, 192, 192,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(view);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    public static WidgetModel Model(string key)
    {
        // A key that doesn't parse is passed raw to the catalog with no sim, a fresh memory, no
        // landing or route, pick 0 and the sample times.
        if (!OverlayKeys.TryParse(key, out var id, out var size, out var pick, out var look))
            return WidgetCatalog.Build(key, null, new WidgetMemory(), null, Times, 0, Now, null);
        // The "l" size always uses pick 0; every other size keeps the parsed pick.
        return Build(id, size == "l" ? 0 : pick, look);
    }

    public static WidgetModel Build(string id, int pick, int look)
    {
        // A new memory on each call, so the formation distance notes below don't pile up across
        // repeated renders.
        var memory = new WidgetMemory { MaxG = 1.34 }; // mid-flight G residue
        if (id == "formation")
        {
            // These notes are stamped relative to the real clock, not Now, at 9 and 4.5 seconds
            // before the call, with the oldest note first.
            memory.NoteDistance(.45, DateTime.UtcNow.AddSeconds(-9));
            memory.NoteDistance(.42, DateTime.UtcNow.AddSeconds(-4.5));
        }
        // The map widget always uses MapFlying, pick 0 and look 0, with its own route, group and
        // settings. Taxi and airport get the Taxiing sample and all others get Flying. Only
        // formation gets the Formation group, and the airport, ATIS and challenge samples are
        // attached only to their matching id.
        return id switch
        {
            "map" => WidgetCatalog.Build(id, MapFlying, memory, Landing, Times, 0, Now, MapRoute, group: MapGroup, look: 0, map: MapSettings),
            "markradar" => WidgetCatalog.Build(id, Flying, memory, Landing, Times, pick, Now, Route,
                group: RaceGroup with { RaceGate = null, RaceNext = null }, look: look),
            "race" => WidgetCatalog.Build(id, Flying, memory, Landing, Times, pick, Now, Route,
                group: RaceGroup, look: look, challenge: RaceChallenge),
            _ => WidgetCatalog.Build(id,
                id is "taxi" or "airport" ? Taxiing : Flying, memory, Landing, Times, pick, Now, Route,
                group: id == "formation" ? Formation : Groupwide, look: look,
                airport: id == "airport" ? Airport : null,
                atis: id == "atis" ? Atis : null,
                challenge: id == "challenge" ? Challenge : null),
        };
    }
}
