/*
 * Starts LocalApi on its fixed port with a Status delegate and connects ClientWebSocket clients
 * that send a chosen Origin header. A localhost origin gets the serialized status on connecting
 * and again after Tick once the captured value has changed. Any other origin is refused with 403,
 * while GET /health answers with the same status JSON.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using ZensaVio.App.Modules;

namespace ZensaVio.Tests.App.Overlay;

/// <summary>The local API on its own port (LocalApi.Port, as the program starts it), reached on loopback.</summary>
public sealed class LocalApiTests
{
    static readonly Uri Ws = new($"ws://localhost:{LocalApi.Port}/");

    /// <summary>
    /// Reads one frame into an 8 KB buffer and returns it as text; the 30 second token keeps a push
    /// that never comes from hanging the test.
    /// </summary>
    static async Task<string> Next(ClientWebSocket ws)
    {
        var buf = new byte[8192];
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var r = await ws.ReceiveAsync(buf, wait.Token);
        return Encoding.UTF8.GetString(buf, 0, r.Count);
    }

    [Fact]
    public async Task A_page_of_this_machine_gets_the_state_on_connecting_and_again_when_the_sim_goes()
    {
        // The Status lambda captures this local, so assigning it below changes what the next push
        // serializes.
        var sim = "MSFS 2024";
        using var api = new LocalApi { Status = () => new { sim } };
        api.Start();
        Assert.True(api.Running);

        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", "http://localhost");
        await ws.ConnectAsync(Ws, CancellationToken.None);
        Assert.Equal("""{"sim":"MSFS 2024"}""", await Next(ws));

        sim = "";
        api.Tick(false);
        Assert.Equal("""{"sim":""}""", await Next(ws));
    }

    [Fact]
    public async Task A_web_page_elsewhere_is_refused_and_health_answers_with_the_state()
    {
        using var api = new LocalApi { Status = () => new { sim = "MSFS 2024" } };
        api.Start();

        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", "https://pages.example");
        // Without this the handshake's status code is not kept, and HttpStatusCode could not be
        // checked after the refused connect.
        ws.Options.CollectHttpResponseDetails = true;
        await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(Ws, CancellationToken.None));
        Assert.Equal(HttpStatusCode.Forbidden, ws.HttpStatusCode);

        using var http = new HttpClient();
        Assert.Equal("""{"sim":"MSFS 2024"}""", await http.GetStringAsync($"http://localhost:{LocalApi.Port}/health"));
    }
}
