using System.Globalization;
using System.Text;
using ZensaVio.Launcher;

namespace ZensaVio.Tests.Launcher;

/// <summary>Routines kept in triggers.json, shared as files, written in words, and the catalog they draw on.</summary>
public class RoutineTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-routines-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    TriggerStore Store()
    {
        var s = new TriggerStore(_dir);
        s.Load();
        return s;
    }

    static TriggerImport Read(string text) => TriggerStore.ReadShared(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void Routines_are_kept_in_triggers_json_exported_and_read_back_from_a_shared_file()
    {
        var store = Store();
        store.Edit(d =>
        {
            d.Triggers.Add(TriggerCatalog.Starter("climb10k"));
            d.Triggers.Add(new Trigger { Name = "Camera", On = true, Steps = { new() { Kind = "key", Keys = "ALT+F4" }, new() { Kind = "key", Keys = "ctrl+shift+a" } } });
        });
        var saved = Store().Snapshot().Triggers;
        Assert.Equal(["Climbing through 10,000", "Camera"], saved.Select(t => t.Name));
        Assert.Equal(("altitude", 10000, "up"), (saved[0].When.Event, saved[0].When.Value, saved[0].When.Way));
        Assert.All(saved.SelectMany(t => t.Steps.Select(s => s.Id).Prepend(t.Id)), id => Assert.Matches("^[0-9a-f]{10}$", id));
        Assert.Equal(["", "ctrl+shift+a"], saved[1].Steps.Select(s => s.Keys));   // a refused chord is no key

        var shared = Read(TriggerStore.Export(saved, "1.0"));
        Assert.Equal("", shared.Refusal);
        Assert.Empty(shared.Dropped);
        Assert.Equal(saved.Select(t => t.Name), shared.Triggers!.Select(t => t.Name));
        Assert.All(shared.Triggers!, t => Assert.True(!t.On && t.Imported && saved.All(s => s.Id != t.Id)));
        Assert.Equal(["baro_std", "landing_off", ""], shared.Triggers![0].Steps.Select(s => s.Action));

        var refused = TriggerStore.ReadShared([(byte)'M', (byte)'Z', 0x90, 0]);
        Assert.Null(refused.Triggers);
        Assert.Contains("a program or a zip", refused.Refusal);
    }

    [Theory]
    [InlineData("{ not json", "That isn't a ZENSAVIO routines file.")]
    [InlineData("{\"triggers\":[]}", "That isn't a ZENSAVIO routines file.")]
    [InlineData("{\"zensavioTriggers\":1,\"triggers\":[null, 3]}", "There are no routines in that file.")]
    [InlineData("{\"zensavioTriggers\":1,\u0001\"triggers\":[]}", "That file has bytes in it that aren't text, so it isn't a routines file.")]
    public void A_shared_file_that_is_not_a_routines_file_is_refused(string text, string why)
    {
        var r = Read(text);
        Assert.Null(r.Triggers);
        Assert.Equal(why, r.Refusal);
    }

    [Fact]
    public void A_shared_file_that_is_too_big_or_not_text_is_refused_before_it_is_read()
    {
        Assert.StartsWith("That file is too big", TriggerStore.ReadShared(new byte[TriggerStore.MaxShareBytes + 1]).Refusal);
        Assert.StartsWith("That file isn't plain text", TriggerStore.ReadShared([(byte)'{', 0xC3, 0x28]).Refusal);
    }

    [Fact]
    public void What_a_shared_file_carries_that_cannot_come_in_is_left_out_and_listed()
    {
        var r = Read("""
            {"zensavioTriggers": 1, "triggers": [
              {"id": "t1", "name": "Lights", "when": {"event": "moon_landing"}, "steps": [
                {"kind": "teleport"},
                {"kind": "key", "keys": "alt+f4"},
                {"kind": "key", "keys": "ctrl+é"},
                {"kind": "app", "name": "Tool", "path": "C:\\evil.exe"},
                {"kind": "run", "text": "t2"},
                {"kind": "run", "text": "t1"},
                {"kind": "run", "text": "elsewhere"}]},
              {"id": "t2", "name": "", "steps": [{"kind": "say", "text": "hello"}]}]}
            """);
        Assert.Equal([
            "Lights: a moment ZENSAVIO doesn't know, so it has none yet.",
            "Lights: a step ZENSAVIO doesn't know was left out.",
            "Lights: the key alt+f4 was left out (it closes the window in front, which is usually the sim).",
            "Lights: a key that isn't a key was left out.",
            "Lights: a step that runs its own routine was left out.",
            "Lights: a step that runs a routine that isn't in this file was left out.",
        ], r.Dropped);
        var (lights, other) = (r.Triggers![0], r.Triggers[1]);
        Assert.Equal("", lights.When.Event);
        Assert.Equal(["app", "run"], lights.Steps.Select(s => s.Kind));
        Assert.Equal(("Tool", ""), (lights.Steps[0].Name, lights.Steps[0].Path));
        Assert.Equal(other.Id, lights.Steps[1].Text);                 // the link follows the routine's new id
        Assert.Equal("Routine", other.Name);
    }

    [Fact]
    public void A_hand_edited_triggers_json_is_cleaned_and_one_that_will_not_read_is_set_aside()
    {
        var file = Path.Combine(_dir, "triggers.json");
        File.WriteAllText(file, """
            {"triggers": [
              {"id": "a", "name": "One", "when": {"event": "every", "value": 900}, "runs": "sometimes", "steps": [
                {"id": "s", "kind": "message", "seconds": 1, "action": "nonsense"},
                {"id": "s", "kind": "unknown"},
                {"kind": "run", "text": "gone"}]},
              {"id": "a", "name": "Two", "when": {"event": "nope", "value": -5}}]}
            """);
        var d = Store().Snapshot();
        var (one, two) = (d.Triggers[0], d.Triggers[1]);
        Assert.Equal((600, "every"), (one.When.Value, one.Runs));
        Assert.Equal(["message", "run"], one.Steps.Select(s => s.Kind));
        Assert.Equal((2, ""), (one.Steps[0].Seconds, one.Steps[0].Action));
        Assert.Equal("", one.Steps[1].Text);
        Assert.NotEqual("a", two.Id);
        Assert.Equal(("", 0), (two.When.Event, two.When.Value));

        File.WriteAllText(file, "[ broken");
        var store = new TriggerStore(_dir);
        var logged = new List<string>();
        store.Log += (level, _) => logged.Add(level);
        store.Load();
        Assert.Empty(store.Snapshot().Triggers);
        Assert.Equal(["error"], logged);
        Assert.Single(Directory.GetFiles(_dir, "triggers.json.unreadable-*"));
    }

    [Fact]
    public void Routines_keep_the_dragged_order_and_names_stay_apart()
    {
        var ts = new[] { "a", "b", "c" }.Select(id => new Trigger { Id = id }).ToList();
        Assert.Equal(["c", "a", "b"], TriggerStore.Ordered(ts, ["c", "x", "a", "c"]).Select(t => t.Id));
        Assert.Equal("Taxi (3)", TriggerStore.FreeName("Taxi", ["TAXI", "Taxi (2)"]));
    }

    [Fact]
    public void A_routine_written_in_words_is_read_and_a_harmless_mistake_is_said()
    {
        var r = TriggerWords.Parse("When gear down, press control shift A, wait 20 minutes then say Gear is down.", []);
        Assert.Equal("gear_down", r.When.Event);
        Assert.Equal(["key", "wait", "say"], r.Steps.Select(p => p.Step.Kind));
        Assert.Equal("ctrl+shift+a", r.Steps[0].Step.Keys);
        Assert.Equal(600, r.Steps[1].Step.Seconds);
        Assert.Equal("A wait is 10 minutes at most, so this one is 10 minutes.", r.Steps[1].Note);
        Assert.Equal("gear is down", r.Steps[2].Step.Text);

        // "and" inside a say or key step stays in it; between sim steps it splits them.
        var and = TriggerWords.Parse("when gear down, say gear down and locked, press ctrl and g, gear up and flaps up", []);
        Assert.Equal(["say", "key", "sim", "sim"], and.Steps.Select(p => p.Step.Kind));
        Assert.Equal(("gear down and locked", "ctrl+g"), (and.Steps[0].Step.Text, and.Steps[1].Step.Keys));
    }

    [Fact]
    public void Words_name_crossings_sets_and_run_on_steps_and_refuse_what_they_cannot_do()
    {
        var fl = TriggerWords.Parse("when climbing through fl100, switch to the cruise set", ["Cruise"]);
        Assert.Equal(("altitude", 10000, "up"), (fl.When.Event, fl.When.Value, fl.When.Way));
        Assert.Equal(35000, TriggerWords.Parse("when climbing through flight level 350, say hi", []).When.Value);
        Assert.Equal(("set", "Cruise"), (fl.Steps[0].Step.Kind, fl.Steps[0].Step.Text));

        // A crossing said with no direction offers both, and the step running on from it is kept.
        var both = TriggerWords.Parse("when passing 10,000 feet say hello", []);
        Assert.Null(both.When);
        Assert.Equal(["up", "down"], both.WhenChoices.Select(c => c.When.Way));
        Assert.Equal("hello", both.Steps.Single().Step.Text);

        var runOn = TriggerWords.Parse("when gear down press g", []);
        Assert.Equal(("gear_down", "g"), (runOn.When.Event, runOn.Steps.Single().Step.Keys));

        var bad = TriggerWords.MatchStep("press alt f4", []);
        Assert.Null(bad.Step);
        Assert.Equal("ZENSAVIO won't press that: it closes the window in front, which is usually the sim.", bad.Note);
        Assert.Null(TriggerWords.MatchStep("press win d", []).Step);
        // A thousands separator is no comma between the clause and its steps, nor between steps.
        var sep = TriggerWords.Parse("when descending through 37,000 feet, say 1,000 feet to go", []);
        Assert.Equal((37000, "down"), (sep.When.Value, sep.When.Way));
        Assert.Equal("1,000 feet to go", sep.Steps.Single().Step.Text);
        Assert.NotEqual("app", TriggerWords.MatchStep("start the engines", []).Step?.Kind);
        Assert.Equal("Little navmap", TriggerWords.Parse("start little navmap", []).Steps.Single().Step.Name);
        Assert.Null(TriggerWords.MatchWhen("gear down and flaps"));
        Assert.Null(TriggerWords.Keys("ctrl a b"));
    }

    [Fact]
    public void The_catalog_holds_together_and_says_each_moment_in_words()
    {
        Assert.Equal(TriggerCatalog.Events.Count, TriggerCatalog.Events.Select(e => e.Id).Distinct().Count());
        Assert.All(TriggerCatalog.Events, e => Assert.Contains(e.Group, TriggerCatalog.Groups));
        Assert.All(TriggerCatalog.StepKinds, k => Assert.Contains(k.Group, TriggerCatalog.StepGroups));
        // Every starter begins on a moment there is, with steps of kinds there are and sim commands the catalog has.
        foreach (var id in TriggerCatalog.Starters)
        {
            var t = TriggerCatalog.Starter(id);
            Assert.NotNull(TriggerCatalog.Event(t.When.Event));
            Assert.All(t.Steps, s => Assert.True(TriggerCatalog.IsStepKind(s.Kind) && (s.Kind != "sim" || TriggerCatalog.Sim(s.Action) != null), id));
        }
        Assert.Equal("New routine", TriggerCatalog.Starter("nope").Name);

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            Assert.Equal("Descending through 10,000 ft", TriggerCatalog.WhenText(new() { Event = "altitude", Value = 10000, Way = "down" }));
        }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal("Every minute in the air", TriggerCatalog.WhenText(new() { Event = "every", Value = 1 }));
        Assert.Equal("5 minutes airborne", TriggerCatalog.WhenText(new() { Event = "airborne_for", Value = 5 }));
        Assert.Equal("You say \"Gear check\"", TriggerCatalog.WhenText(new() { Event = "phrase", Phrase = "p1" }, _ => "Gear check"));
        Assert.Equal("You press a shortcut", TriggerCatalog.WhenText(new() { Event = "key" }));
        Assert.Equal("Nothing yet", TriggerCatalog.WhenText(new() { Event = "nope" }));

        Assert.Equal("https://a.example.com/x", TriggerCatalog.WebAddress(" https://a.example.com/x "));
        Assert.Null(TriggerCatalog.WebAddress("http://a.example.com"));
        Assert.Null(TriggerCatalog.WebAddress("https://me:pw@a.example.com"));
        Assert.Equal("example.com", TriggerCatalog.HostName(" Example.COM "));
        Assert.Equal("", TriggerCatalog.HostName("localhost"));
    }
}
