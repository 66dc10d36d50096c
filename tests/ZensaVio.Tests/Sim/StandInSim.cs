using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZensaVio.Sim;

namespace ZensaVio.Tests.Sim;

/// <summary>The tests that run the simulator's stand-in share its process name and environment, so they run alone.</summary>
[CollectionDefinition("stand-in sim", DisableParallelization = true)]
public sealed class StandInSimCollection;

/// <summary>
/// SimService against the simulator's stand-in (stubs/simconnect, built beside the test binaries):
/// a process named as the sim, and the flight the test describes.
/// </summary>
sealed class StandInSim : IDisposable
{
    /// <summary>A twin on final, 4 nm north of KZVA, in the aircraft from the start.</summary>
    public const string Flight = """
        TITLE = Stand-in Twin Test
        ATC ID = N42ZV
        CATEGORY = Airplane
        ENGINE TYPE = 0
        NUMBER OF ENGINES = 2
        MAX GROSS WEIGHT = 5000
        ATC MODEL = ZV99
        CAMERA STATE = 2
        Sim = 1
        PLANE LATITUDE = 47.5
        PLANE LONGITUDE = -122.31
        PLANE ALTITUDE = 1500
        PLANE HEADING DEGREES TRUE = 181.5
        AIRSPEED INDICATED = 95
        PLANE ALT ABOVE GROUND = 1100
        INDICATED ALTITUDE = 1510
        SIM ON GROUND = 0
        VERTICAL SPEED = -500
        GROUND VELOCITY = 90
        FUEL TOTAL QUANTITY WEIGHT = 420
        AMBIENT WIND DIRECTION = 170
        AMBIENT WIND VELOCITY = 8
        TOTAL WEIGHT = 4600

        facility AIRPORT KZVA K1
        LATITUDE = 47.45
        LONGITUDE = -122.31
        ALTITUDE = 120
        facility RUNWAY
        LATITUDE = 47.45
        LONGITUDE = -122.31
        HEADING = 180
        LENGTH = 2000
        SURFACE = 4
        PRIMARY_NUMBER = 18
        PRIMARY_DESIGNATOR = 1
        SECONDARY_NUMBER = 36
        SECONDARY_DESIGNATOR = 2
        facility VOR ZVO K1
        LATITUDE = 47.6
        LONGITUDE = -122.4
        FREQUENCY = 116800000
        HAS_NAV_SIGNAL = 1
        HAS_DME = 1
        facility NDB ZN K1
        LATITUDE = 47.3
        LONGITUDE = -122.2
        FREQUENCY = 362000

        """;

    public readonly SimService Sim = new();
    public readonly string FlightPath, JournalPath;
    public readonly ConcurrentQueue<string> Log = new();
    private readonly string _dir;
    private readonly Process _process;

    /// <summary>Starts the sim's process; the flight is written when given (else the sim refuses the link).</summary>
    public StandInSim(string? flight)
    {
        _dir = Directory.CreateTempSubdirectory("zv-sim-").FullName;
        FlightPath = Path.Combine(_dir, "flight.txt");
        JournalPath = Path.Combine(_dir, "journal.txt");
        if (flight != null) File.WriteAllText(FlightPath, flight);
        // The stand-in reads the native environment, which .NET's own copy does not reach.
        setenv("ZENSAVIO_SIM_FLIGHT", FlightPath, 1);
        setenv("ZENSAVIO_SIM_JOURNAL", JournalPath, 1);
        Sim.Log += (level, text) => Log.Enqueue(level + ": " + text);
        _process = Process.Start(Path.Combine(AppContext.BaseDirectory, "native", "FlightSimulator2024"), "600");
        Wait(() => SimService.RunningSimNow() == "MSFS 2024", "the sim's process is seen");
    }

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    public string Journal => File.Exists(JournalPath) ? File.ReadAllText(JournalPath) : "";

    public void EndProcess()
    {
        if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(); }
    }

    public void Dispose()
    {
        Sim.Dispose();
        EndProcess();
        _process.Dispose();
        // The next test must not see this sim in the link's cached lookup.
        Wait(() => SimService.RunningSimNow() == "", "the sim's process is gone");
        Directory.Delete(_dir, true);
    }

    /// <summary>Waits for the link; what it logged is told when the wait is in vain.</summary>
    public void Until(Func<bool> done, string what, int seconds = 45)
    {
        try { Wait(done, what, seconds); }
        catch (TimeoutException e) { throw new TimeoutException(e.Message + "; the link said:\n" + string.Join("\n", Log), e); }
    }

    private static void Wait(Func<bool> done, string what, int seconds = 45)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("waited in vain until " + what);
            Thread.Sleep(50);
        }
    }
}
