using System.Collections.Concurrent;
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Group;
using ZensaVio.Sim;
using ZensaVio.Tests.VoiceLink;

namespace ZensaVio.Tests.App.Challenges;

/// <summary>
/// The challenges as the window joins them: a group in dev mode led by this pilot, the module built
/// as StartModules builds it (its posts and log kept), the saved challenges in a settings folder of
/// the test's own (timed legs write their race samples there).
/// </summary>
public abstract class ChallengeRig : VoiceFolder
{
    public static readonly (string Code, double Lat, double Lon)[] Airports = [("EGLL", 51.4706, -0.4619), ("EGHI", 50.9503, -1.3568)];

    protected readonly GroupService Group;
    protected readonly ConcurrentQueue<(string Name, string Json)> Posts = new();
    protected readonly ConcurrentQueue<string> Log = new();
    protected readonly ChallengeStore Store;
    protected ChallengeModule Module = null!;

    /// <summary>With no group given, a dev-mode group this pilot has just made and leads.</summary>
    protected ChallengeRig(GroupService? group = null)
    {
        Store = new ChallengeStore(Dir);
        Group = group ?? new GroupService("", dev: true);
        Group.SetName("Tester");
        if (group is null) Group.Create("ABC", [.. Airports.Select(a => a.Code)], "", [.. Airports.Select(a => new AirportFix(a.Code, a.Lat, a.Lon))]);
    }

    protected void Build(SimService sim) =>
        Module = new ChallengeModule(Group, sim, (n, v) => Posts.Enqueue((n, JsonSerializer.Serialize(v))), (level, text) => Log.Enqueue(level + ": " + text),
            code => Airports.FirstOrDefault(a => a.Code == code) is { Code: not null } a ? (a.Lat, a.Lon) : null, Store);

    protected static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    protected void Handle(string action, string json = "{}") => Module.Handle(action, J(json));

    /// <summary>The last post under a name, read back, or null.</summary>
    protected JsonElement? Last(string name) =>
        Posts.Reverse().FirstOrDefault(p => p.Name == name) is { Json: { } json } ? J(json) : null;

    protected static SimInstruments At(double lat, double lon, bool ground, DateTime t) =>
        new() { Lat = lat, Lon = lon, OnGround = ground, Alt = ground ? 100 : 2500, Agl = ground ? 0 : 2400, Tas = 120, Ias = 110, SimRate = 1, At = t };

    /// <summary>A point along the great circle from one place to another, by the fraction of the way.</summary>
    protected static (double Lat, double Lon) Along((double Lat, double Lon) a, (double Lat, double Lon) b, double f) =>
        (a.Lat + (b.Lat - a.Lat) * f, a.Lon + (b.Lon - a.Lon) * f);

    public override void Dispose()
    {
        Group.Dispose();
        base.Dispose();
    }
}
