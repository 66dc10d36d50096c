/*
 * Makes a routine from the climb10k starter through TriggerStore as the app's handler would, then
 * reloads it from disk to show it was saved switched on. StandInSim then flies a scripted climb
 * from 9,900 ft to 10,100 ft; the readings include one below and one at or above the routine's
 * altitude, in time order, with a climb rate CrossAgrees accepts. Last, each event of the first
 * step's sim command is sent and found in the journal.
 */
using System.Collections.Concurrent;
using ZensaVio.App.Modules;
using ZensaVio.Launcher;
using ZensaVio.Sim;
using ZensaVio.Tests.Sim;

namespace ZensaVio.Tests.App.Routines;

/// <summary>A routine run against the simulator's stand-in, as TriggersModule asks for the sim's
/// values, sees its moment and sends its step.</summary>
[Collection("stand-in sim")]
public sealed class RoutineSimTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-app-routines-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_routine_from_a_starter_is_saved_fires_when_the_sim_climbs_through_its_line_and_sends_its_sim_event()
    {
        // triggers.new with the starter, then its switch: what Handle does with them.
        var store = new TriggerStore(_dir);
        store.Load();
        var made = TriggerCatalog.Starter("climb10k");
        made.Id = TriggerStore.NewId();
        // FreeName gives a name not in the list; with an empty store the starter's name stays as
        // it is.
        made.Name = TriggerStore.FreeName(made.Name, store.Snapshot().Triggers.Select(x => x.Name));
        store.Edit(d => d.Triggers.Add(made));
        store.Edit(d => d.Triggers.Single().On = true);
        // A second store reading the same folder shows that both edits were written to disk.
        var saved = new TriggerStore(_dir);
        saved.Load();
        var data = saved.Snapshot();
        var routine = Assert.Single(data.Triggers);
        Assert.True(routine.On);
        Assert.Equal(SimValues.Flight, TriggersModule.ValuesFor(data, untilWaiting: false));

        // The script starts at 9,900 ft climbing at 1,500 ft/min and jumps to 10,100 ft at mark 3,
        // so the line is crossed during the run.
        using var s = new StandInSim(StandInSim.Flight.Replace("INDICATED ALTITUDE = 1510", "INDICATED ALTITUDE = 9900")
            .Replace("VERTICAL SPEED = -500", "VERTICAL SPEED = 1500") + "at 3\nINDICATED ALTITUDE = 10100\n");
        var readings = new ConcurrentQueue<SimInstruments>();
        // Instruments is raised off the test's thread, hence the concurrent queue.
        s.Sim.Instruments += readings.Enqueue;
        s.Sim.WantInstruments("triggers", TriggersModule.ValuesFor(data, false));
        s.Sim.Start();
        s.Until(() => readings.Any(v => v.Alt >= 10000), "the climb through 10,000 ft");

        var below = readings.Last(v => v.Alt < routine.When.Value);
        var above = readings.First(v => v.Alt >= routine.When.Value);
        Assert.True(below.At < above.At);
        // The starter crosses upward, so the climb of +1,500 must agree.
        Assert.True(TriggersModule.CrossAgrees(routine.When.Way == "down", above.Vs));

        // The first step as Basic sends it: the sim command's own events.
        s.Until(() => s.Sim.InFlight, "in the aircraft");
        var step = routine.Steps[0];
        Assert.Equal("sim", step.Kind);
        foreach (var (ev, value) in TriggerCatalog.Sim(step.Action)!.Sends)
            Assert.True(s.Sim.Send(ev, value is { } n ? [n] : []), s.Sim.SendRefusal);
        s.Until(() => s.Journal.Contains("event KOHLSMAN_SET 16212"), "the second event reaches the sim");
        Assert.Contains("event BAROMETRIC_STD_PRESSURE 0", s.Journal.Split('\n'));
    }
}
