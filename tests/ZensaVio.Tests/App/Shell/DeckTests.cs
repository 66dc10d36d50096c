/*
 * Drives DeckModule as the Stream Deck plugin does, over a real WebSocket on a free loopback port.
 * The test plays the plugin: it connects, says hello, lists its keys, topics, codes and values,
 * and sends a press, while each Tick lets the module push changed state. The delegates set on the
 * module record what it asks of the app, and the shared counters and lists are polled or read
 * after each step.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Tests.Group;

namespace ZensaVio.Tests.App.Shell;

/// <summary>The Stream Deck plugin's link, driven as the plugin drives it over a loopback WebSocket.</summary>
public class DeckTests
{
    /// <summary>
    /// Each message goes out as one complete text frame.
    /// </summary>
    static Task Send(ClientWebSocket ws, string json) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    static async Task<string> Receive(ClientWebSocket ws)
    {
        // A missing message fails the test after 20 seconds instead of leaving it waiting.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var buf = new byte[16384];
        // One read into a 16 KB buffer takes the whole of each short message sent here.
        var r = await ws.ReceiveAsync(buf, cts.Token);
        return Encoding.UTF8.GetString(buf, 0, r.Count);
    }

    [Fact]
    public async Task The_plugin_says_its_keys_gets_each_changed_topic_once_and_its_press_answered()
    {
        int port = Loopback.FreePort();
        var calls = new List<string>();
        var wanted = new List<IReadOnlyCollection<string>>();
        int group = 1, changed = 0;
        DeckModule? deck = null;
        // The second argument runs each action handed to it at once, on the calling thread.
        deck = new DeckModule((_, _) => { }, a => a(), port)
        {
            Enabled = true,
            Build = (topic, values) => new { topic, group },
            Call = (name, args) => { calls.Add(name + " " + args.GetProperty("on")); deck!.Ack(true); },
            ValuesWanted = wanted.Add,
            Changed = () => changed++,
        };
        using var _ = deck;
        // A Tick that sees Stream Deck running opens the listener the client connects to.
        deck.Tick(DateTime.UtcNow, streamDeckRunning: true);
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None);
        await Eventually.Until(() => deck.Connected, "the plugin connected");

        await Send(ws, """{"type":"hello","plugin":"0.9.0"}""");
        // "ab1" is kept in capitals and "toolong" dropped; the hello's plugin version marks the
        // plugin as old.
        await Send(ws, """{"type":"keys","keys":["arm"],"topics":["group"],"codes":["ab1","toolong"],"values":["alt"]}""");
        // Changed: on connecting, on hello and on the keys.
        await Eventually.Until(() => changed == 3, "change 3");
        Assert.True(deck.PluginOld);
        Assert.Equal(["AB1"], deck.Codes);
        Assert.Equal(["alt"], wanted.Last());

        // The first Tick after the keys sends the state of each topic asked for.
        deck.Tick(DateTime.UtcNow, true);
        Assert.Equal("""{"type":"state","topic":"group","data":{"topic":"group","group":1}}""", await Receive(ws));
        // Unchanged, so nothing goes out; the next message is the press's answer.
        deck.Tick(DateTime.UtcNow, true);
        await Send(ws, """{"type":"call","id":7,"name":"voice.arm","args":{"on":true}}""");
        Assert.Equal("""{"type":"ack","id":7,"ok":true,"why":""}""", await Receive(ws));
        Assert.Equal(["voice.arm True"], calls);
        // A new value makes the next Tick send the topic again.
        group = 2;
        deck.Tick(DateTime.UtcNow, true);
        Assert.Contains("\"group\":2", await Receive(ws));

        // The plugin going takes its keys with it.
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        // Closing the socket counts as one more change and clears the keys and the values wanted.
        await Eventually.Until(() => changed == 4, "change 4");
        Assert.Equal((false, 0), (deck.Connected, deck.Keys.Count));
        Assert.Empty(wanted.Last());
    }
}
