/*
 * Tests build a sim crash folder and a Windows error report folder inside a temporary directory,
 * point the health module at both, and replace its HTTP client with a handler that answers from
 * the test's data. Each test sends page messages through Handle and waits on the posts for the
 * typed payloads the module sends back. One test lists reports, shows one in detail and then in
 * full, with the server's compare arriving in a second detail post. The others cover a compare
 * that fails, a consent given to an older wording that blocks all reading, and add-on notes
 * matched to what this PC has.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Sim;
using static ZensaVio.Tests.App.Health.Posts;

namespace ZensaVio.Tests.App.Health;

/// <summary>The Crashes page: the sim's reports in its crash folder, Windows' records of them, and the server's compare.</summary>
public class CrashesTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, and Dispose deletes it along with everything
    /// written there.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("zv-crashes-").FullName;
    readonly Posts _posts = new();
    readonly SimService _sim = new();
    /// <summary>
    /// Each request the fake server receives is recorded as method, address and body; the lock is
    /// there because the handler can run on a thread other than the test's.
    /// </summary>
    readonly List<string> _asked = [];
    string Crashes => Path.Combine(_dir, "crashes");
    string Wer => Path.Combine(_dir, "wer");

    public void Dispose()
    {
        _sim.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A fixed UTC moment, so every report and record can be dated relative to it.
    /// </summary>
    static readonly DateTime At = new(2025, 3, 1, 10, 20, 30, DateTimeKind.Utc);

    /// <summary>
    /// The report carries a build, an access violation code, one Community package and a raw call
    /// stack whose last field is 255; the first test expects that offset to appear as 0xFF in the
    /// signature.
    /// </summary>
    string Report(string name, DateTime at)
    {
        var file = Path.Combine(Directory.CreateDirectory(Crashes).FullName, name);
        File.WriteAllText(file, $"""
            CRASH REPORT
            [Engine]
            BuildVersion=1.4.20.0
            IsMSIXVC=false
            TimeUTC={at:yyyy-MM-dd HH:mm:ss}
            TimeSpentRunningMs=600000
            FrameCount=24000
            [LastKnownDump]
            Code=0xC0000005
            [FlightSimulator]
            UserContainerTitle="Cessna 172"
            IsOnGround=false
            LastStates="BOOT_DONE WORLDMAP_MAIN GAME_PLAY"
            [FlightSimulator_Packages]
            my-livery=[x, Community]
            [RawCallstackWin64]
            0=[KittyHawkx64_ce.exe, a, b, 255]
            """);
        // The file's write time is set to match its TimeUTC.
        File.SetLastWriteTimeUtc(file, at);
        return name;
    }

    /// <summary>Windows' record of the sim's crash at a time, with an overlay hooked into it.</summary>
    void WindowsRecord(DateTime at)
    {
        // Windows writes the record in UTF-16 with its EventTime as a UTC file time; the only
        // loaded module besides the sim is the one the tests expect to be named as a hook.
        var d = Directory.CreateDirectory(Path.Combine(Wer, "AppCrash_FlightSimulator2024_a")).FullName;
        File.WriteAllText(Path.Combine(d, "Report.wer"), $"""
            Version=1
            EventTime={at.ToFileTimeUtc()}
            Sig[0].Name=Application Name
            Sig[0].Value=FlightSimulator2024.exe
            Sig[3].Name=Fault Module Name
            Sig[3].Value=KittyHawkx64_ce.exe
            Sig[6].Name=Exception Code
            Sig[6].Value=C0000005
            Sig[7].Name=Exception Offset
            Sig[7].Value=0x00000000000000ff
            LoadedModule[0]=FlightSimulator2024.exe
            LoadedModule[1]=RTSSHooks64.dll
            OsInfo[0].Key=verbld
            OsInfo[0].Value=26100
            """, Encoding.Unicode);
    }

    /// <summary>The app's server, answering the compare from the test's data.</summary>
    sealed class Server(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The request and its body, read as text or as an empty string when there is none, are
        /// both handed to the test's function.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            answer(r, r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct));
    }

    SimHealthModule Module(HttpStatusCode status, string answer)
    {
        // The base address decides where the compare is posted and the notes are fetched; every
        // request gets the same status and JSON answer.
        var m = _posts.Module(_sim, Crashes, "https://server.test/");
        m.WerRoot = Wer;
        m.Http = new HttpClient(new Server((r, body) =>
        {
            lock (_asked) _asked.Add($"{r.Method} {r.RequestUri} {body}");
            return new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
        }));
        return m;
    }

    [Fact]
    public void The_crashes_are_listed_and_one_is_shown_in_detail_with_the_servers_compare_and_in_full()
    {
        // The two reports are two days apart, and only the newer one has a Windows record, 20
        // seconds after it.
        var older = Report("AsoboReport-Crash-1.txt", At.AddDays(-2));
        var newer = Report("AsoboReport-Crash-2.txt", At);
        WindowsRecord(At.AddSeconds(20));
        using var m = Module(HttpStatusCode.OK, """
            {"pilots":12,"known":{"text":"A known crash of this build","by":"the sim's makers","date":"2025-03-02","link":""},
             "codeText":"","moduleOwner":"","moduleText":"","common":[{"name":"RivaTuner","kind":"hook","with":9,"of":12,"overallWith":3,"overallOf":100}],"commonOf":12}
            """);

        m.Handle("crashes", Msg(new { }));
        var list = _posts.Wait<SimHealthModule.CrashesPayload>("crashes");
        Assert.Equal(Crashes, list.Folder);
        // Crashes are listed newest first.
        Assert.Equal([newer, older], list.Crashes.Select(c => c.Id));
        var row = list.Crashes[0];
        Assert.Equal(("msfs2024|1.4.20.0|steam|KittyHawkx64_ce|0xFF", true, true), (row.Signature, row.Windows, row.InSim));
        // The older report shares the newer one's signature, so it is listed as the same crash.
        Assert.Equal([older], row.SameAs);
        Assert.Equal(["my-livery"], row.Addons);
        Assert.False(list.Crashes[1].Windows);

        m.Handle("detail", Msg(new { id = newer }));
        var local = _posts.Wait<SimHealthModule.CrashDetail>("detail");
        Assert.Equal(newer, local.Crash.Id);
        Assert.True(local.WindowsMatched);
        Assert.Equal(("c0000005", "KittyHawkx64_ce", "MSFS itself", 26100), (local.Code, local.Module, local.ModuleOwner, local.OsBuild));
        Assert.StartsWith("an access violation", local.CodeText);
        Assert.Equal([("RivaTuner", true)], local.Hooks.Select(h => (h.Name, h.Hook)));
        // The first detail post goes out before the server answers; the compare comes in a later
        // detail post, which the predicate waits for.
        Assert.Null(local.Server);
        var compared = _posts.Wait<SimHealthModule.CrashDetail>("detail", d => d.Server is not null);
        Assert.Equal((12, "A known crash of this build", "RivaTuner"), (compared.Server!.Pilots, compared.Server.Known.Text, compared.Server.Common![0].Name));
        var asked = Assert.Single(_asked);
        Assert.StartsWith("POST https://server.test/crashes/compare {", asked);
        var body = JsonDocument.Parse(asked[asked.IndexOf('{')..]).RootElement;
        Assert.Equal(row.Signature, body.GetProperty("signature").GetString());
        // The compare sends the crash's package together with the hook found in the Windows
        // record.
        Assert.Equal(["my-livery", "RivaTuner"], body.GetProperty("addons").EnumerateArray().Select(a => a.GetString()));

        m.Handle("full", Msg(new { id = newer }));
        var full = _posts.WaitJson("full");
        Assert.Equal(newer, full.GetProperty("id").GetString());
        // The full view is the report file's text, unchanged.
        Assert.Equal(File.ReadAllText(Path.Combine(Crashes, newer)), full.GetProperty("text").GetString());
    }

    [Fact]
    public void A_server_that_fails_the_compare_marks_the_detail_unreached()
    {
        var id = Report("AsoboReport-Crash-1.txt", At);
        using var m = Module(HttpStatusCode.ServiceUnavailable, "");
        m.Handle("crashes", Msg(new { }));
        _posts.Wait<SimHealthModule.CrashesPayload>("crashes");

        m.Handle("detail", Msg(new { id }));

        // A failed compare still brings a detail post, marked unreached, and the 503 answer is
        // logged.
        var d = _posts.Wait<SimHealthModule.CrashDetail>("detail", d => d.ServerUnreached);
        Assert.Null(d.Server);
        Assert.False(d.WindowsMatched);
        Assert.Contains("info: health: the crash compare answered 503", _posts.Log);
    }

    [Fact]
    public void A_pilot_who_agreed_to_an_older_wording_is_asked_again_and_nothing_is_read()
    {
        var id = Report("AsoboReport-Crash-1.txt", At);
        // The pilot agreed once, but to a wording one below the current one.
        var app = new ZensaVio.App.Config.AppSettings { HealthAccepted = true, HealthWording = SimHealthModule.Wording - 1, HealthFolder = Crashes };
        // Stub delegates and a null first argument are enough, since no real page or server is
        // reached.
        using var m = new SimHealthModule(null!, app, () => { }, _posts.Add, _posts.Say, _sim, (_, _, _) => null, () => "", () => [], "", "", () => false);

        m.PageReady();
        m.Handle("full", Msg(new { id }));
        m.Handle("stutters", Msg(new { day = "" }));

        var state = Assert.IsType<SimHealthModule.HealthState>(_posts.Wait<object>("state"));
        Assert.True(state.AskAgain);
        // Only the state post appears: the full and stutters requests were answered with nothing.
        Assert.Equal(["state"], _posts.Types());
    }

    [Fact]
    public void The_servers_add_on_notes_are_shown_for_the_add_ons_this_pc_has()
    {
        Report("AsoboReport-Crash-1.txt", At);
        WindowsRecord(At.AddSeconds(20));
        using var m = Module(HttpStatusCode.OK, """
            {"notes":[{"name":"Zed Fly","text":"a","date":"2025-03-01","link":""},{"name":"My Livery","text":"b","date":null,"link":null},
                      {"name":"KittyHawk","text":"c","date":"","link":""},{"name":"Not Here","text":"d","date":"","link":""}]}
            """);
        // The library holds Zed Fly, the crash lists my-livery and the Windows record shows a
        // hook; the test expects "Not Here" to be dropped because it matches none of them.
        m.LibraryNames = () => [("zed-fly", "Zed Fly")];
        m.Handle("crashes", Msg(new { }));
        _posts.Wait<SimHealthModule.CrashesPayload>("crashes");
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture fixes the month name in the expected "d MMMM" text, and the
        // finally block restores the culture even if an assertion fails.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            m.Start();
            var notes = _posts.Wait<List<SimHealthModule.NoteRow>>("notes");
            Assert.Equal([("Zed Fly", "In your library"), ("My Livery", $"In your crash on {At.ToLocalTime():d MMMM}"), ("KittyHawk", "Hooked into your sim")],
                notes.Select(n => (n.Name, n.Where)));
            // Start fetches the notes with a GET and no body; that is the only request made.
            Assert.Equal("GET https://server.test/crashes/notes ", Assert.Single(_asked));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
