using System.Collections.Concurrent;
using System.Text.Json;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Sim;

namespace ZensaVio.Tests.App.Health;

/// <summary>What Sim health posts to the page and writes to its log, and a wait for the post a test looks for.</summary>
sealed class Posts
{
    readonly List<(string Type, object Payload)> _all = [];
    public readonly ConcurrentQueue<string> Log = new();

    public void Add(string type, object payload)
    {
        lock (_all) { _all.Add((type, payload)); Monitor.PulseAll(_all); }
    }

    public void Say(string level, string text) => Log.Enqueue(level + ": " + text);

    /// <summary>The module as MainWindow builds it, with the pilot's consent in its present wording.</summary>
    public SimHealthModule Module(SimService sim, string folder, string server = "", bool compare = true) =>
        new(null!, new AppSettings { HealthAccepted = true, HealthWording = SimHealthModule.Wording, HealthFolder = folder, HealthCompare = compare },
            () => { }, Add, Say, sim, (_, _, _) => null, () => "", () => [], server, "", () => false);

    /// <summary>The first post of the type that passes the check, waited for up to a minute.</summary>
    public T Wait<T>(string type, Func<T, bool>? when = null)
    {
        var until = DateTime.UtcNow.AddMinutes(1);
        lock (_all)
            while (true)
            {
                foreach (var (t, p) in _all)
                    if (t == type && p is T x && (when?.Invoke(x) ?? true)) return x;
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException($"no such {type} post came; the log said:\n" + string.Join("\n", Log));
                Monitor.Wait(_all, left);
            }
    }

    /// <summary>A post whose payload has no type of its own, as the page reads it.</summary>
    public JsonElement WaitJson(string type) => Msg(Wait<object>(type));

    public List<string> Types()
    {
        lock (_all) return _all.Select(p => p.Type).ToList();
    }

    public static JsonElement Msg(object o) => JsonSerializer.SerializeToElement(o, new JsonSerializerOptions(JsonSerializerDefaults.Web));
}
