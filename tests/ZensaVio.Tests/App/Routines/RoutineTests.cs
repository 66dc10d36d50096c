/*
 * Calls TriggersModule's static helpers directly, with TriggerStore, TriggerCatalog and
 * TriggerWords supplying their data. ValuesFor decides which SimValues groups the routines need,
 * UntilMet and CrossAgrees judge when a wait ends and a crossing counts, the payload methods build
 * page JSON, AddImported merges shared routines, and NumberCheck judges a typed number. The
 * constructor fixes the current culture to en-US so texts such as "10,000 ft" compare exactly, and
 * Dispose puts back the earlier culture and deletes the temp folder.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Launcher;
using ZensaVio.Sim;

namespace ZensaVio.Tests.App.Routines;

/// <summary>The routines as the App's TriggersModule runs them (its window-bound module can't be
/// built here): what it asks the sim for, when a moment fires, what a step sends, and the pages it
/// builds for words and for shared files.</summary>
public class RoutineTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-app-routines-").FullName;
    /// <summary>
    /// Kept so Dispose can restore the culture the run had before the constructor changed it.
    /// </summary>
    readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public RoutineTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A reading stamped with the current time; the optional callback returns a copy changed with a
    /// with-expression.
    /// </summary>
    static SimInstruments Reading(Func<SimInstruments, SimInstruments>? with = null)
    {
        var v = new SimInstruments { At = DateTime.UtcNow };
        return with?.Invoke(v) ?? v;
    }

    /// <summary>
    /// Serializes each payload the way a page receives it, so tests read it by property name.
    /// </summary>
    static JsonElement Json(object payload) => JsonSerializer.SerializeToElement(payload);

    [Fact]
    public void What_the_routines_ask_of_the_sim_follows_the_routines_that_are_on()
    {
        // Local helpers: With wraps triggers in a TriggerData, On builds a switched-on trigger
        // with an event and steps.
        TriggerData With(params Trigger[] ts) => new() { Triggers = [.. ts] };
        Trigger On(string ev, params TriggerStep[] steps) => new() { On = true, When = new() { Event = ev }, Steps = [.. steps] };

        // A routine that is off asks for nothing.
        Assert.Equal(SimValues.None, TriggersModule.ValuesFor(With(new Trigger { When = new() { Event = "gear_down" } }), false));
        // With Master off nothing is asked either, even for a routine that is on.
        Assert.Equal(SimValues.None, TriggersModule.ValuesFor(new TriggerData { Master = false, Triggers = [On("gear_down")] }, false));
        // Each event adds its own group on top of Flight: gear, autopilot, weather.
        Assert.Equal(SimValues.Flight | SimValues.Gear, TriggersModule.ValuesFor(With(On("gear_down")), false));
        Assert.Equal(SimValues.Flight | SimValues.Autopilot, TriggersModule.ValuesFor(With(On("ap_on")), false));
        Assert.Equal(SimValues.Flight | SimValues.Weather, TriggersModule.ValuesFor(With(On("icing_on")), false));
        // An until step adds what its wait reads, here engines running, throttle and gear.
        var until = TriggersModule.ValuesFor(With(On("touchdown", new TriggerStep { Kind = "until", Action = "engines_off" })), false);
        Assert.True(until.HasFlag(SimValues.Running | SimValues.Throttle | SimValues.Gear));
        // A say step with a catalogue tell needs fuel, route and names, while free text in the
        // step (next line) needs no fuel.
        var tell = TriggersModule.ValuesFor(With(On("touchdown", new TriggerStep { Kind = "say", Action = TriggerCatalog.Tells[0].Id })), false);
        Assert.True(tell.HasFlag(SimValues.Fuel | SimValues.Route | SimValues.Names));
        Assert.False(TriggersModule.ValuesFor(With(On("touchdown", new TriggerStep { Kind = "say", Text = "hi" })), false).HasFlag(SimValues.Fuel));
        // A wait in progress needs the wide reading even with every routine off.
        Assert.True(TriggersModule.ValuesFor(new TriggerData(), true).HasFlag(SimValues.Running | SimValues.Fuel));
    }

    [Fact]
    public void A_wait_ends_only_on_what_the_sim_said_and_a_crossing_needs_the_climb_or_descent_it_names()
    {
        // UntilMet answers true when met, false when not, and null when the reading can't tell.
        Assert.True(TriggersModule.UntilMet("ground", 0, Reading(v => v with { OnGround = true })));
        // On the ground it is the ground speed, in the air the airspeed.
        Assert.True(TriggersModule.UntilMet("below_kt", 30, Reading(v => v with { OnGround = true, Gs = 20, Ias = 60 })));
        // In the air the 60 kt airspeed counts, so 20 kt of ground speed does not meet "below 30".
        Assert.False(TriggersModule.UntilMet("below_kt", 30, Reading(v => v with { Gs = 20, Ias = 60 })));
        // A NaN height above ground gives no answer rather than false.
        Assert.Null(TriggersModule.UntilMet("above_agl", 500, Reading(v => v with { Agl = double.NaN })));
        // The gear only once the sim told about it; a fixed gear is always down.
        Assert.Null(TriggersModule.UntilMet("gear_down", 0, Reading(v => v with { GearRetractable = true, Gear = [1, 1, 1] })));
        // One leg at 0.5 means the gear is not yet fully down.
        Assert.False(TriggersModule.UntilMet("gear_down", 0, Reading(v => v with { ControlGroupsSeen = 8, GearRetractable = true, Gear = [1, 0.5, 1] })));
        Assert.True(TriggersModule.UntilMet("gear_down", 0, Reading(v => v with { ControlGroupsSeen = 8, GearRetractable = false })));
        // Engines off counts only the engines the aircraft has.
        var twin = Reading(v => v with { ControlGroupsSeen = 16384, Engines = 2, Running = [false, false, true, true] });
        Assert.True(TriggersModule.UntilMet("engines_off", 0, twin));
        // Without that group seen, the engines' state is unknown.
        Assert.Null(TriggersModule.UntilMet("engines_off", 0, twin with { ControlGroupsSeen = 0 }));
        Assert.Null(TriggersModule.UntilMet("nonsense", 0, twin));

        // A climb needs a positive rate; a descent accepts 50 ft/min upward but not 500, and a NaN
        // rate agrees either way.
        Assert.True(TriggersModule.CrossAgrees(down: false, 1500));
        Assert.False(TriggersModule.CrossAgrees(down: false, -500));
        Assert.True(TriggersModule.CrossAgrees(down: true, 50));
        Assert.False(TriggersModule.CrossAgrees(down: true, 500));
        Assert.True(TriggersModule.CrossAgrees(down: true, double.NaN));
    }

    [Fact]
    public void A_routine_written_in_words_reaches_the_page_with_its_moment_and_each_step_said_back()
    {
        // "fl100" is read as 10,000 ft, and the list of set names lets "cruise" resolve to
        // "Cruise".
        var r = TriggerWords.Parse("when climbing through fl100, press ctrl shift a, wait 20 seconds, switch to the cruise set", ["Cruise"]);
        // The identity function stands in for the page's text lookup, so ids come back unchanged.
        var page = Json(TriggersModule.WordsPayload(r, id => id));
        Assert.Equal("Climbing through 10,000 ft", page.GetProperty("When").GetProperty("Text").GetString());
        Assert.Equal(["ctrl+shift+a", "Wait 20 s", "Overlay set: Cruise"],
            page.GetProperty("Steps").EnumerateArray().Select(p => p.GetProperty("Step").GetProperty("Summary").GetString()));

        // A crossing with no direction is offered both ways and has no moment yet.
        var both = Json(TriggersModule.WordsPayload(TriggerWords.Parse("when passing 10,000 feet say hello", []), id => id));
        // No moment yet; the choices carry one moment for each way.
        Assert.Equal(JsonValueKind.Null, both.GetProperty("When").ValueKind);
        Assert.Equal(["up", "down"], both.GetProperty("WhenChoices").EnumerateArray()
            .Select(c => c.GetProperty("When").GetProperty("Way").GetString()));

        // The routines page states each step the same way, its run step by the routine's name.
        var data = new TriggerData { Triggers = [
            new() { Id = "a", Name = "Lights", When = new() { Event = "phrase", Phrase = "p1" }, Steps = [new() { Kind = "run", Text = "b" }] },
            new() { Id = "b", Name = "Beacon", Steps = [new() { Kind = "number", Action = TriggerCatalog.Numbers[0].Id, Text = "nonsense" }] }] };
        // "b" is in the running set, the phrase list pairs p1 with its words, and the lookup turns
        // p1 into those words.
        var state = Json(TriggersModule.StatePayload(data, new HashSet<string> { "b" }, "", [], [("p1", "lights please")],
            id => id == "p1" ? "lights please" : id));
        var (lights, beacon) = (state.GetProperty("Triggers")[0], state.GetProperty("Triggers")[1]);
        // The run step's text holds "b", shown as that routine's name.
        Assert.Equal("Run Beacon", lights.GetProperty("Steps")[0].GetProperty("Summary").GetString());
        Assert.Contains("lights please", lights.GetProperty("When").GetProperty("Text").GetString());
        // A number the sim can't take is shown with the reason in the summary.
        Assert.Contains("nonsense isn't one", beacon.GetProperty("Steps")[0].GetProperty("Summary").GetString());
        // Running follows the set passed in: only "b" is marked.
        Assert.Equal((false, true), (lights.GetProperty("Running").GetBoolean(), beacon.GetProperty("Running").GetBoolean()));
    }

    [Fact]
    public void Routines_exported_and_imported_come_in_switched_off_under_free_names_with_their_links_kept()
    {
        var store = new TriggerStore(_dir);
        store.Load();
        // A "Lights" already here makes the imported one come in as "Lights (2)".
        store.Edit(d => d.Triggers.Add(new Trigger { Name = "Lights", On = true }));
        var lights = new Trigger { Id = "l", Name = "Lights", On = true, When = new() { Event = "gear_down" },
            Steps = [new() { Kind = "sim", Action = "landing_on" }, new() { Kind = "run", Text = "b" }] };
        var beacon = new Trigger { Id = "b", Name = "Beacon", When = new() { Event = "engines_started" },
            Steps = [new() { Kind = "app", Name = "Tool", Path = @"C:\Tools\tool.exe" }] };
        // Exported and read back as a shared file would be.
        var file = TriggerStore.ReadShared(Encoding.UTF8.GetBytes(TriggerStore.Export([lights, beacon], "1.0")));
        var shared = file.Triggers!;
        // The ids as shared, kept to show below that the import gives new ones.
        var sharedIds = shared.Select(t => t.Id).ToList();

        // What the import page shows: the name taken here, the name it would come in as, each step.
        var page = Json(TriggersModule.ImportPayload("mine.json", shared, file.Dropped,
            store.Snapshot().Triggers.Select(t => t.Name).ToList(), id => id));
        var (l, b) = (page.GetProperty("routines")[0], page.GetProperty("routines")[1]);
        Assert.Equal((true, "Lights (2)"), (l.GetProperty("taken").GetBoolean(), l.GetProperty("keep").GetString()));
        Assert.Equal(["Landing lights on", "Run Beacon"], l.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("text").GetString()));
        // A program step comes without its path: whoever imports picks their own.
        Assert.True(b.GetProperty("steps")[0].GetProperty("wantsAircraft").GetBoolean());

        // importDone with both ticked, into the store.
        int added = 0;
        // Both ids ticked; Edit saves, and AddImported returns how many were added.
        store.Edit(d => added = TriggersModule.AddImported(d, shared, sharedIds));
        Assert.Equal(2, added);
        var now = new TriggerStore(_dir);
        now.Load();
        var all = now.Snapshot().Triggers;
        // The existing routine first, then the imported ones in file order.
        Assert.Equal(["Lights", "Lights (2)", "Beacon"], all.Select(t => t.Name));
        var (inLights, inBeacon) = (all[1], all[2]);
        Assert.All(all.Skip(1), t => Assert.True(!t.On && t.Imported));
        // The run step now points at Beacon's new id, not the shared "b".
        Assert.Equal(inBeacon.Id, inLights.Steps[1].Text);
        Assert.DoesNotContain(inLights.Id, sharedIds);
    }

    [Fact]
    public void An_import_adds_only_what_is_ticked_and_what_fits_and_a_link_to_a_routine_left_out_goes_nowhere()
    {
        var a = new Trigger { Id = "a", Name = "A", Steps = [new() { Id = "s", Kind = "run", Text = "b" }] };
        var b = new Trigger { Id = "b", Name = "B" };
        var d = new TriggerData();
        // "nope" matches no routine, so only "a" is added.
        Assert.Equal(1, TriggersModule.AddImported(d, [a, b], ["a", "nope"]));
        // Its run step linked to "b", which was not imported, so the link is emptied.
        Assert.Equal("", Assert.Single(d.Triggers).Steps[0].Text);

        // One place short of MaxTriggers, so of the two ticked only "c" fits.
        var full = new TriggerData { Triggers = [.. Enumerable.Range(0, TriggerStore.MaxTriggers - 1).Select(i => new Trigger { Name = "R" + i })] };
        var c = new Trigger { Id = "c", Name = "C" };
        var e = new Trigger { Id = "e", Name = "E" };
        Assert.Equal(1, TriggersModule.AddImported(full, [c, e], ["c", "e"]));
        Assert.Equal(TriggerStore.MaxTriggers, full.Triggers.Count);
    }

    [Fact]
    public void A_number_typed_for_a_step_is_checked_against_what_the_sim_takes()
    {
        var kind = TriggerCatalog.Numbers[0];
        // The kind's own example passes its check and is put into words.
        var good = Json(TriggersModule.NumberCheck(kind.Id, kind.Example));
        Assert.True(good.GetProperty("ok").GetBoolean());
        Assert.NotEqual("", good.GetProperty("words").GetString());
        var bad = Json(TriggersModule.NumberCheck(kind.Id, "nonsense"));
        Assert.False(bad.GetProperty("ok").GetBoolean());
        // The refusal names the shape the number should have.
        Assert.Contains(kind.Shape, bad.GetProperty("why").GetString());
        // An unknown kind id is refused with its own message.
        Assert.Equal("Choose which number.", Json(TriggersModule.NumberCheck("nope", "1")).GetProperty("why").GetString());
    }
}
