using System.Text.Json;
using System.Windows.Threading;

namespace ZensaVio.App.Modules;

/// <summary>
/// The Stream Deck. Its plugin connects through <see cref="DeckLink"/> and says which keys it
/// shows; this sends each topic those keys show whenever it changes, hands a key's press to the
/// window and sends back the window's answer.
/// </summary>
/// <remarks>
/// From the plugin: <c>hello</c> {plugin: version}; <c>keys</c> {keys, topics, codes, overlays,
/// values, cockpit: [{name, variable}]}; <c>call</c> {id, name, args}, answered by <c>ack</c>
/// {id, ok, why}; and any page message ("ns.name"), which goes the page's route. To the plugin:
/// <c>state</c> {topic, data}.
/// </remarks>
public sealed class DeckModule : IDisposable
{
    /// <summary>The plugin version this build is made for; an older one is told to update.</summary>
    public const string PluginWanted = "1.0.0";

    /// <summary>Builds one topic's state (topic, the value keys the deck shows), on the window's thread.</summary>
    public Func<string, IReadOnlyCollection<string>, object?> Build { get; init; } = (_, _) => null;
    /// <summary>A page message the deck sent, routed as the page's are.</summary>
    public Action<string, JsonElement> Route { get; init; } = (_, _) => { };
    /// <summary>A key's command (name, arguments); the window answers it through <see cref="Ack"/>.</summary>
    public Action<string, JsonElement> Call { get; init; } = (_, _) => { };
    /// <summary>The value keys the deck shows, so the sim sends what they need.</summary>
    public Action<IReadOnlyCollection<string>> ValuesWanted { get; init; } = _ => { };
    /// <summary>The cockpit switches the deck shows: the aircraft's input set and the variable.</summary>
    public Action<IReadOnlyCollection<(string Name, string Variable)>> CockpitWanted { get; init; } = _ => { };
    /// <summary>The connection, the plugin or its keys changed.</summary>
    public Action Changed { get; init; } = () => { };

    /// <summary>Whether the deck is listened for at all (the pilot's setting).</summary>
    public bool Enabled { get; set; }
    public bool Connected => _link.Connected;
    public string PluginVersion { get; private set; } = "";
    public bool PluginOld => Version.TryParse(PluginVersion, out var v) && v < Version.Parse(PluginWanted);
    /// <summary>The keys the deck shows, by their action's name.</summary>
    public IReadOnlyList<string> Keys { get; private set; } = [];
    /// <summary>The group codes the deck's club keys show.</summary>
    public IReadOnlyList<string> Codes { get; private set; } = [];
    /// <summary>The overlays the deck's keys turn on and off.</summary>
    public IReadOnlyList<string> OverlayKeys { get; private set; } = [];

    private readonly Action<string, string> _say;
    private readonly Action<Action> _onUi;
    private readonly DeckLink _link;
    private IReadOnlyList<string> _topics = [], _values = [];
    // Each topic's last state sent, so only a change goes out.
    private readonly Dictionary<string, string> _sent = new(StringComparer.Ordinal);
    // The press being answered while the window runs it.
    private long? _callId;

    public DeckModule(Action<string, string> say, Dispatcher ui) : this(say, a => ui.BeginInvoke(a), DeckLink.Port) { }

    /// <param name="onUi">runs the plugin's messages on the window's thread.</param>
    public DeckModule(Action<string, string> say, Action<Action> onUi, int port)
    {
        _say = say;
        _onUi = onUi;
        _link = new DeckLink(say, port);
        _link.Received += msg => _onUi(() => Take(msg));
        _link.ConnectionChanged += () => _onUi(ConnectionChanged);
    }

    /// <summary>A learnt cockpit name the sim may be given: letters, digits and _ : . - or space, up to 128.</summary>
    public static bool CockpitName(string name) =>
        name.Length is > 0 and <= 128 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or ':' or '.' or '-' or ' ');

    /// <summary>
    /// The window's tick: listens while the deck is on and the Stream Deck software runs (or its
    /// plugin is still connected), and sends each shown topic that changed.
    /// </summary>
    public void Tick(DateTime now, bool streamDeckRunning)
    {
        if (Enabled && (streamDeckRunning || _link.Connected)) _link.Start();
        else _link.Stop();
        if (!_link.Connected) return;
        foreach (var topic in _topics)
        {
            object? data;
            try { data = Build(topic, _values); }
            catch (Exception e) { _say("warn", $"deck: the {topic} keys could not be filled: {e.GetType().Name}: {e.Message}"); continue; }
            string json = JsonSerializer.Serialize(data, DeckLink.Json);
            if (_sent.TryGetValue(topic, out var last) && last == json) continue;
            if (_link.Send(new { type = "state", topic, data })) _sent[topic] = json;
        }
    }

    /// <summary>Answers the press the window is running; a press nobody answers gets no answer.</summary>
    public void Ack(bool ok, string why = "")
    {
        if (_callId is { } id) _link.Send(new { type = "ack", id, ok, why });
    }

    private void ConnectionChanged()
    {
        // A plugin that went takes its keys with it, and the sim stops sending for them.
        if (!_link.Connected)
        {
            PluginVersion = "";
            Keys = Codes = OverlayKeys = _topics = _values = [];
            ValuesWanted(_values);
            CockpitWanted([]);
        }
        _sent.Clear();
        _say("info", _link.Connected ? "deck: the Stream Deck plugin connected" : "deck: the Stream Deck plugin went");
        Changed();
    }

    /// <summary>One message from the plugin, on the window's thread.</summary>
    private void Take(JsonElement msg)
    {
        string type = Text(msg, "type");
        switch (type)
        {
            case "hello":
                PluginVersion = Text(msg, "plugin");
                Changed();
                break;
            case "keys":
                Keys = List(msg, "keys");
                _topics = List(msg, "topics");
                // Club codes are three letters or digits, as a group's are.
                Codes = List(msg, "codes").Select(c => c.ToUpperInvariant()).Where(c => c.Length == 3 && c.All(char.IsAsciiLetterOrDigit)).Distinct().ToList();
                OverlayKeys = List(msg, "overlays");
                _values = List(msg, "values");
                ValuesWanted(_values);
                var cockpit = new List<(string Name, string Variable)>();
                if (msg.TryGetProperty("cockpit", out var c) && c.ValueKind == JsonValueKind.Array)
                    foreach (var s in c.EnumerateArray())
                        if (Text(s, "variable") is { } v && CockpitName(v)) cockpit.Add((Text(s, "name"), v));
                CockpitWanted(cockpit);
                // Every shown topic goes out again, for the keys just put up.
                _sent.Clear();
                Changed();
                break;
            case "call":
                _callId = msg.TryGetProperty("id", out var id) && id.TryGetInt64(out var n) ? n : null;
                try { Call(Text(msg, "name"), msg.TryGetProperty("args", out var a) ? a : default); }
                catch (Exception e)
                {
                    _say("error", $"deck: the {Text(msg, "name")} key failed: {e.GetType().Name}: {e.Message}");
                    Ack(false, "failed");
                }
                finally { _callId = null; }
                break;
            default:
                // A page message: "ns.name", routed as the page's are.
                if (type.IndexOf('.') > 0) Route(type, msg);
                break;
        }
    }

    private static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static IReadOnlyList<string> List(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Where(x => x.Length > 0).Distinct().Take(100).ToList()
            : [];

    public void Dispose() => _link.Dispose();
}
