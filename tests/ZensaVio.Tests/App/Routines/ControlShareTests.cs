using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Hangar;

namespace ZensaVio.Tests.App.Routines;

/// <summary>The cockpit controls pilots share for routines' sim steps, against a server on this
/// machine's loopback that answers from the test's own list.</summary>
public sealed class ControlShareTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-app-controls-").FullName;
    readonly HttpListener _server = new();
    /// <summary>
    /// A concurrent queue, because Serve enqueues on a pool thread while the test reads it.
    /// </summary>
    readonly ConcurrentQueue<(string Method, string Path, string Query, string? Install, string Body)> _asked = new();
    readonly string _base;
    /// <summary>
    /// Volatile, so the serving thread sees the values the test sets between calls, such as the 503
    /// in the second test.
    /// </summary>
    volatile int _status = 200;
    volatile string _list = "[]";

    public ControlShareTests()
    {
        _base = $"http://127.0.0.1:{Loopback.FreePort()}";
        _server.Prefixes.Add(_base + "/");
        _server.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (_server.IsListening)
        {
            HttpListenerContext c;
            // GetContextAsync throws once Dispose closes the listener; returning there ends the
            // loop.
            try { c = await _server.GetContextAsync(); } catch (Exception) { return; }
            using var body = new StreamReader(c.Request.InputStream);
            _asked.Enqueue((c.Request.HttpMethod, c.Request.Url!.AbsolutePath, c.Request.Url.Query,
                c.Request.Headers[Places.InstallIdHeader], await body.ReadToEndAsync()));
            // Every request, GET or POST, gets the same status and the same list body.
            c.Response.StatusCode = _status;
            var bytes = Encoding.UTF8.GetBytes(_list);
            await c.Response.OutputStream.WriteAsync(bytes);
            c.Response.Close();
        }
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The install id is fixed as "install-1" so the header can be matched; the build defaults to
    /// empty.
    /// </summary>
    ControlShare Share(string build = "") => new(_base + "/", _dir, build, () => "install-1", (_, _) => { });

    [Fact]
    public void An_aircrafts_shared_controls_are_asked_for_kept_for_the_next_run_and_a_learnt_one_is_sent()
    {
        _list = """
            [{"action": "landing_on", "input": "LANDING_LIGHT_SWITCH", "value": 1, "pilots": 12},
             {"action": "", "input": "X", "value": 1, "pilots": 1},
             {"action": "taxi_on", "input": "", "value": 1, "pilots": 1}]
            """;
        var share = Share();
        var told = 0;
        // told counts calls of the callback, which runs once when a new list has arrived.
        share.RefreshAsync("c172 key", () => told++).Wait(TimeSpan.FromSeconds(30));
        Assert.Equal(1, told);
        // Only the first of the three entries is kept: the second has an empty action and the
        // third an empty input.
        var kept = Assert.Single(share.Known("c172 key"));
        Assert.Equal(new ControlShare.Control("landing_on", "LANDING_LIGHT_SWITCH", 1, 12), kept);
        var (method, path, query, install, _) = Assert.Single(_asked);
        // The key's space is escaped as %20 in the path, and a GET from an empty build carries no
        // query.
        Assert.Equal(("GET", "/controls/c172%20key", "", "install-1"), (method, path, query, install));

        // The next run starts from what was kept, before the server answers.
        var next = Share("dev-42");
        Assert.Equal([kept], next.Known("c172 key"));
        Assert.Empty(next.Known("other"));

        Assert.True(next.ShareAsync("c172 key", "Cessna 172", "taxi_on", "TAXI_LIGHTS_SWITCH", 1).Result);
        var posted = _asked.Last();
        // With build "dev-42" the POST's query carries dev=1 and the build name.
        Assert.Equal(("POST", "?dev=1&build=dev-42"), (posted.Method, posted.Query));
        var sent = JsonDocument.Parse(posted.Body).RootElement;
        Assert.Equal(("Cessna 172", "taxi_on", "TAXI_LIGHTS_SWITCH", 1.0), (sent.GetProperty("title").GetString(),
            sent.GetProperty("action").GetString(), sent.GetProperty("input").GetString(), sent.GetProperty("value").GetDouble()));
    }

    [Fact]
    public void A_server_that_refuses_leaves_the_list_as_it_was_and_with_no_server_nothing_is_asked()
    {
        _list = """[{"action": "landing_on", "input": "LANDING_LIGHT_SWITCH", "value": 1, "pilots": 3}]""";
        var share = Share();
        share.RefreshAsync("key", () => { }).Wait(TimeSpan.FromSeconds(30));
        _status = 503;
        var told = 0;
        // Under 503 the callback is not called and the list kept from the earlier answer stays.
        share.RefreshAsync("key", () => told++).Wait(TimeSpan.FromSeconds(30));
        Assert.Equal(0, told);
        Assert.Single(share.Known("key"));
        Assert.False(share.ShareAsync("key", "t", "landing_on", "I", 1).Result);

        // An unreadable saved file makes Known empty instead of throwing.
        File.WriteAllText(Path.Combine(_dir, "shared-controls.json"), "{ broken");
        // An empty base means no server, so neither the refresh nor the share reaches the listener
        // and the request count stays as it was.
        var none = new ControlShare("", _dir, "", () => "install-1", (_, _) => { });
        Assert.Empty(none.Known("key"));
        var asked = _asked.Count;
        none.RefreshAsync("key", () => { }).Wait(TimeSpan.FromSeconds(30));
        Assert.False(none.ShareAsync("key", "t", "landing_on", "I", 1).Result);
        Assert.Equal(asked, _asked.Count);
    }
}
