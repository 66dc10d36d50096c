/*
 * Builds each widget kind from fixed sample readings outside any window, then checks stale
 * readings, conversion to the pilot's units, widget sets surviving a JSON round trip, the starter
 * sets handed to a saved list, and old keys and picks read back onto current widgets. Most checks
 * go through WidgetSamples, which supplies the readings, landing data and times that
 * WidgetCatalog.Build needs, so the expected figures come from those samples. Each test runs under
 * the German culture set in the constructor, and Dispose puts the earlier culture back.
 */
using System.Globalization;
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.App.Config;
using ZensaVio.Dispatch;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using static ZensaVio.App.Modules.WidgetsModule;

namespace ZensaVio.Tests.App.Routines;

/// <summary>The widgets WidgetsModule draws (its window-bound module can't be built here): each
/// kind built from the instruments, in the pilot's units, and the sets it keeps in widgets.json.</summary>
public class WidgetTests : IDisposable
{
    /// <summary>
    /// What a widget shows when it has no reading to show; the stale and unknown-widget checks
    /// below expect it.
    /// </summary>
    const string Dash = "---";
    /// <summary>
    /// Field initialisers run before the constructor body, so this holds the culture from before
    /// the switch to de-DE, for Dispose to restore.
    /// </summary>
    readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test here runs under de-DE, which would
    /// group thousands with a dot; the expected "12,400" and "29.91" show that widget figures keep
    /// a comma for thousands and a point for decimals whatever the culture.
    /// </summary>
    public WidgetTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
    public void Dispose() => CultureInfo.CurrentCulture = _culture;

    [Fact]
    public void Every_kind_of_widget_is_built_from_the_instruments_in_each_of_its_choices()
    {
        // A kind with no choices still gets one build at pick 0, through Math.Max(1, count).
        foreach (var def in WidgetCatalog.All)
        {
            var built = Enumerable.Range(0, Math.Max(1, def.Choices.Count)).Select(pick => WidgetSamples.Build(def.Id, pick, 0)).ToList();
            Assert.All(built, m => Assert.Equal((def.Id, def.Label), (m.Id, m.Label)));
            Assert.All(built, m => Assert.NotEqual(Dash, m.Shown.Value));
            // Each choice shows its own figure.
            Assert.Equal(built.Count, built.Select(m => m.Shown).Distinct().Count());
        }
        // Each widget is built at time offset 0 from the sample readings.
        string Shown(string id, int pick = 0) => WidgetSamples.Build(id, pick, 0).Shown.Value;
        Assert.Equal(["250", "12,400", "−1,250", "262"], new[] { Shown("ias"), Shown("alt"), Shown("vs"), Shown("hdg") });
        // Pounds from the sim read in kilograms; the transponder's BCD as its code.
        Assert.Equal(["4,120", "1,640", "61,400", "7000"], new[] { Shown("fuel"), Shown("fuel", 1), Shown("wb"), Shown("radio", 3) });
        Assert.Equal("280/14", Shown("wind"));
        Assert.Equal(("13", "4 R"), (Shown("wind", 1), Shown("wind", 2)));
        Assert.Equal("15:48", Shown("time"));
    }

    [Fact]
    public void A_reading_older_than_three_seconds_shows_dashes_and_an_unknown_widget_says_so()
    {
        var memory = new WidgetMemory();
        var sim = WidgetSamples.Flying;
        // 2.9 seconds after the reading is still inside the three-second limit, so the figure is
        // shown.
        var fresh = WidgetCatalog.Build("ias", sim, memory, WidgetSamples.Landing, WidgetSamples.Times, 0, sim.At + TimeSpan.FromSeconds(2.9));
        Assert.Equal("250", fresh.Value);
        // Only the groups fed by live instruments are held to the limit; widgets in other groups
        // are not checked here.
        foreach (var def in WidgetCatalog.All.Where(d => d.Group is "Flight" or "Aircraft controls" or "Engines and systems"))
        {
            var stale = WidgetCatalog.Build(def.Id, sim, memory, WidgetSamples.Landing, WidgetSamples.Times, 0, sim.At + TimeSpan.FromSeconds(4));
            // A stale widget may show either dashes or nothing, in its value and in its shown
            // figure alike.
            Assert.True(stale.Value is Dash or "" && stale.Shown.Value is Dash or "", def.Id + ": " + stale.Value);
        }
        // An id the catalog lacks still builds: its label is the id itself and its value the
        // dashes.
        var unknown = WidgetCatalog.Build("nope", sim, memory, WidgetSamples.Landing, WidgetSamples.Times, 0, sim.At);
        Assert.Equal(("nope", Dash), (unknown.Label, unknown.Value));
    }

    [Fact]
    public void The_pilots_units_convert_heights_winds_pressure_and_fuel_but_not_airspeeds_or_flight_levels()
    {
        // Every unit differs from the plain set below except the fuel type and the time zone, so
        // heights, distances, winds, temperature, pressure and fuel are all converted.
        var metric = new BriefUnits("kg", "L", "jet", "m", "km", "ms", "F", "inHg", "utc");
        // No unit choice at all counts as plain, as does the set matching the sim's own units.
        Assert.True(WidgetUnits.IsPlain(null));
        Assert.True(WidgetUnits.IsPlain(new BriefUnits("kg", "weight", "jet", "ft", "nm", "kt", "C", "hPa", "utc")));

        // 12,400 ft × 0.3048 = 3,779.5 m, shown rounded as 3,780, and the tape moves in steps of
        // 50 in the new unit.
        var alt = WidgetUnits.Apply(WidgetSamples.Build("alt", 0, 0), metric);
        Assert.Equal(("3,780", "m"), (alt.Value, alt.Unit));
        Assert.Equal(("29.91", "inHg"), (alt.Choices![1].Value, alt.Choices[1].Unit));
        Assert.Equal(50, alt.TapeStep);
        // The wind's second choice reads 13 kt; 13 × 0.5144 ≈ 6.7, shown as 7 m/s.
        var wind = WidgetUnits.Apply(WidgetSamples.Build("wind", 1, 0), metric);
        Assert.Equal(("7", "m/s"), (wind.Shown.Value, wind.Shown.Unit));
        // Airspeed stays in knots even with metres per second chosen.
        var ias = WidgetUnits.Apply(WidgetSamples.Build("ias", 0, 0), metric);
        Assert.Equal(("250", "kt"), (ias.Value, ias.Unit));
        // 4,120 kg of jet fuel at 0.8 kg/L.
        var fuel = WidgetUnits.Apply(WidgetSamples.Build("fuel", 0, 0), metric);
        Assert.Equal(("5,150", "L"), (fuel.Value, fuel.Unit));
        // −12 °C × 9/5 + 32 = 10.4 °F, shown as 10.
        Assert.Equal(("10", "°F"), WidgetUnits.Value("−12", "°C", metric, false, false));
        Assert.Equal("FL100", WidgetUnits.Convert("FL100", metric, false, false));
        // Convert rewrites each number with its unit inside free text: 12 nm ≈ 22.2 km and 3,281
        // ft ≈ 1,000.05 m, rounded to 22 and 1,000.
        Assert.Equal("Distance 22 km · 1,000 m", WidgetUnits.Convert("Distance 12 nm · 3,281 ft", metric, false, false));
    }

    [Fact]
    public void A_widget_set_is_kept_in_widgets_json_and_its_widgets_and_map_come_back_as_saved()
    {
        // Camel-case names on the way out, read back whatever their case.
        var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
        var mine = new WidgetSet
        {
            Name = "Approach",
            Widgets = [new On { Id = "appr", Size = "m", Pick = 1 }, new On { Id = "map", Size = "l", MapUp = "track", MapZoom = 33 }],
        };
        // A position is stored under a prefix, a bar and the widget's key; the key is size, id and
        // pick, as the readback below shows.
        mine.Positions["any|" + mine.Widgets[0].Key] = new OverlayPos { X = 10, Y = 20 };
        // The starter sets sit beside the pilot's own in the same saved list.
        var saved = new Saved { Sets = [.. StarterSets(), mine], ActiveSet = "Approach" };
        var back = JsonSerializer.Deserialize<Saved>(JsonSerializer.Serialize(saved, json), json)!;

        var set = back.Sets!.Single(s => s.Name == "Approach");
        Assert.Equal(["m:appr:1", "l:map"], set.Widgets.Select(w => w.Key));
        Assert.Equal((10, 20), (set.Positions["any|m:appr:1"].X, set.Positions["any|m:appr:1"].Y));
        // Applying it: the map view follows the set's map widget, its zoom on the nearest range.
        var view = CleanMapView(new MapViewSettings { Up = set.Widgets[1].MapUp, Zoom = set.Widgets[1].MapZoom }, set.Widgets);
        Assert.Equal(("track", 40.0), (view.Up, view.Zoom));
        // An unknown orientation falls back to north, even with no map widget in the set.
        Assert.Equal("north", CleanMapView(new MapViewSettings { Up = "sideways" }, []).Up);
        // The starters hold only widgets the catalog draws, each under a key that reads back.
        Assert.All(StarterSets().SelectMany(s => s.Widgets), w => Assert.Equal(w.Key, OverlayKeys.Clean(w.Key)));
        Assert.Equal(["Ground", "Cruise", "GA", RaceSetName], StarterSets().Select(s => s.Name));
    }

    [Fact]
    public void The_race_set_is_handed_to_a_saved_list_once_and_an_earlier_one_is_brought_up_to_date()
    {
        // A race set from before, with the widgets it used to hold and a position keyed to one of
        // them.
        var old = new WidgetSet { Name = RaceSetName, Widgets = [new On { Id = "formation", Size = "l" }, new On { Id = "race", Size = "l" }] };
        old.Positions["any|l:race"] = new OverlayPos { X = 1, Y = 2 };
        var s = new Saved { Sets = [old], StartersGiven = [RaceSetName], Master = 150 };
        // Already listed as given, the set is still rebuilt, so true comes back; its old positions
        // go with the old widgets and each new widget is set fully opaque.
        Assert.True(GiveNewStarters(s));
        Assert.Equal(["l:markradar", "l:challenge"], s.Sets![0].Widgets.Select(w => w.Key));
        Assert.Empty(s.Sets[0].Positions);
        Assert.All(s.Sets[0].Widgets, w => Assert.Equal(100, w.Transparency));
        // A second call finds nothing to change and returns false.
        Assert.False(GiveNewStarters(s));

        var fresh = new Saved { Sets = [] };
        Assert.True(GiveNewStarters(fresh));
        Assert.Equal(RaceSetName, Assert.Single(fresh.Sets!).Name);
        // A list that is full, or has its own "race", is marked as given and keeps its sets.
        var full = new Saved { Sets = [.. Enumerable.Range(0, MaxSets).Select(i => new WidgetSet { Name = "S" + i })] };
        // True here means the set was marked as given, though no room was left to add it.
        Assert.True(GiveNewStarters(full));
        Assert.Equal(MaxSets, full.Sets!.Count);
        var own = new Saved { Sets = [new WidgetSet { Name = "race" }] };
        GiveNewStarters(own);
        Assert.Equal(["race"], own.Sets!.Select(x => x.Name));
        Assert.Equal([RaceSetName], own.StartersGiven);
    }

    [Fact]
    public void Old_places_flow_picks_and_overlay_keys_are_read_back_onto_the_widgets_there_are()
    {
        // The map has no picks and "x" is not a size the key accepts; RekeyPositions settles both
        // onto the widgets.
        var widgets = new List<On> { new() { Id = "map", Size = "l", Pick = 2 }, new() { Id = "ias", Size = "x" } };
        var places = new Dictionary<string, OverlayPos> { ["2|map"] = new() { X = 5 }, ["1|ias"] = new() { X = 7 } };
        // Each old key keeps its prefix before the bar and takes the widget's current key: "1|ias"
        // becomes "1|m:ias:0" and "2|map" becomes "2|l:map".
        RekeyPositions(widgets, places);
        Assert.Equal(["1|m:ias:0", "2|l:map"], places.Keys.Order());
        Assert.Equal(0, widgets[0].Pick);

        // "m:ias:9" is a pick out of range, "m:nope:0" an unknown widget and the second "m:ias:1"
        // a duplicate, so one overlay is kept; "cruise" matches the set "Cruise" whatever its
        // case, while "Gone" matches nothing.
        var flow = CleanFlow(new FlowPicks { On = true, Overlays = ["m:ias:9", "m:ias:1", "m:nope:0", "m:ias:1"], Sets = ["cruise", "Gone"] },
            [new WidgetSet { Name = "Cruise" }]);
        Assert.Equal(["m:ias:1"], flow.Overlays);
        Assert.Equal(["Cruise"], flow.Sets);

        Assert.True(OverlayKeys.TryParse("l:formation:2", out var id, out var size, out _, out var look));
        Assert.Equal(("formation", "l", 2), (id, size, look));
        // The formation slot has looks 0 to 2, so a look of 3 is refused.
        Assert.False(OverlayKeys.TryParse("l:formation:3", out _, out _, out _, out _));
        Assert.False(OverlayKeys.TryParse("m:map:0", out _, out _, out _));   // the map comes large only
        Assert.Equal("Speed bug", OverlayKeys.Name("s:ias:1"));
        Assert.Equal("Formation slot", OverlayKeys.Name("l:formation:2"));
        // Every key All lists is unique and already in its cleaned form.
        Assert.Equal(OverlayKeys.All().Count(), OverlayKeys.All().Distinct().Count());
        Assert.All(OverlayKeys.All(), k => Assert.Equal(k, OverlayKeys.Clean(k)));

        // Each warning switched on adds the sim values it needs; with none on, nothing is asked of
        // the sim.
        Assert.Equal(SimValues.None, WarningValues(new WarningSwitches()));
        Assert.Equal(SimValues.Flight | SimValues.Fuel | SimValues.Route | SimValues.Slow, WarningValues(new WarningSwitches { Fuel = true }));
        Assert.Equal(SimValues.Flight | SimValues.Gear, WarningValues(new WarningSwitches { Gear = true }));
    }
}
