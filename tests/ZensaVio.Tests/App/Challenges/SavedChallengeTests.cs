using System.Text.Json;
using ZensaVio.Group;
using ZensaVio.Stubs.Relay;
using ZensaVio.Tests.Group;

namespace ZensaVio.Tests.App.Challenges;

/// <summary>The saved challenges from the Challenges page: saved, picked, deleted and refused.</summary>
[Collection("VoiceLink folder")]
public sealed class SavedChallengeTests : ChallengeRig
{
    /// <summary>
    /// Start and finish are given by id alone, with one waypoint with coordinates between them; the
    /// first test expects the saved definition's Start and Finish to be the first and last ids.
    /// </summary>
    private const string Route = """[{"id":"EGLL"},{"id":"WP1","lat":51.2,"lon":-0.9},{"id":"EGHI"}]""";

    public SavedChallengeTests() => Build(new ZensaVio.Sim.SimService());

    /// <summary>
    /// In a $$ raw string, double braces interpolate and single braces stay literal JSON; each card
    /// is a race with no rules, timed unless another how is given.
    /// </summary>
    private static string Card(string id, string how = "time") => $$"""{"id":"{{id}}","name":"Dash {{id}}","how":"{{how}}","race":true,"rules":[]}""";

    private JsonElement Saved() => Last("group.challenges")!.Value;

    private IEnumerable<string> Ids() => Saved().GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()!);

    [Fact]
    public void A_challenge_is_saved_picked_and_deleted_and_one_that_is_none_is_refused()
    {
        Handle("challengeSave", $$"""{"challenge":{{Card("r1")}},"route":{{Route}}}""");
        Assert.Contains("r1", Ids());
        var kept = Store.Get("r1")!;
        Assert.Equal(("EGLL", "EGHI", true), (kept.Def.Start, kept.Def.Finish, kept.Def.Race));

        Handle("challengePick", """{"id":"r1"}""");
        Assert.Equal("r1", Saved().GetProperty("picked").GetString());

        // A card whose how is "fun" is refused with a reason and never reaches the list.
        Handle("challengeSave", $$"""{"challenge":{{Card("r2", "fun")}}}""");
        Assert.Equal("That isn't a challenge ZENSAVIO can keep.", Last("group.challengeSaveRefused")!.Value.GetProperty("why").GetString());
        Assert.DoesNotContain("r2", Ids());

        Handle("challengeDelete", """{"id":"r1"}""");
        Assert.DoesNotContain("r1", Ids());
        // Deleting the picked card also clears the pick, which then reads as an empty string.
        Assert.Equal("", Saved().GetProperty("picked").GetString());
        // A new store over the same folder shows the delete reached the disk, not just the list in
        // memory.
        Assert.Null(new ChallengeStore(Dir).Get("r1"));
    }

    [Fact]
    public void A_full_list_refuses_a_new_challenge_but_still_takes_a_change_to_one_kept()
    {
        // The loop counts up from whatever is already saved, so the store ends exactly at
        // MaxSaved; each Put has to succeed.
        for (var i = Store.List().Count; i < ChallengeStore.MaxSaved; i++)
            Assert.NotNull(Store.Put(J(Card("f" + i)), null, DateTime.UtcNow));
        Handle("challengeSave", $$"""{"challenge":{{Card("new")}}}""");
        // The refusal text names the count, so this check expects MaxSaved to be 50.
        Assert.StartsWith("You have 50 challenges", Last("group.challengeSaveRefused")!.Value.GetProperty("why").GetString());

        // Clearing the posts first means a null refusal below proves this save was accepted, not
        // that an old post was missed.
        Posts.Clear();
        var last = "f" + (ChallengeStore.MaxSaved - 1);
        // Three dollar signs are needed because the JSON ends in "}}", which two would read as an
        // interpolation.
        Handle("challengeSave", $$$"""{"challenge":{"id":"{{{last}}}","name":"Renamed","how":"time","rules":[]}}""");
        Assert.Null(Last("group.challengeSaveRefused"));
        Assert.Equal("Renamed", Store.Get(last)!.Def.Name);
    }
}

/// <summary>A saved race's number, asked of the group's server through the relay, and a number fetched
/// back as a card of the pilot's own; the relay stand-in files the cards.</summary>
[Collection("VoiceLink folder")]
public sealed class ChallengeNumberTests : ChallengeRig
{
    private readonly Relay _server;

    public ChallengeNumberTests() : this(new Relay()) { }

    /// <summary>
    /// The private constructor lets the relay start first, puts its port into the group's address,
    /// and keeps the relay so Dispose can stop it.
    /// </summary>
    private ChallengeNumberTests(Relay server) : base(new GroupService($"ws://127.0.0.1:{server.Start()}", dev: false))
    {
        _server = server;
        Build(new ZensaVio.Sim.SimService());
    }

    public override void Dispose()
    {
        // The group is disposed before the relay, so the connection closes while its server is
        // still there.
        base.Dispose();
        _server.Dispose();
    }

    private JsonElement Reply(string name) => Last(name)!.Value;

    [Fact]
    public async Task A_race_gets_its_number_and_a_number_fetches_its_card()
    {
        Group.Start();
        // The save only asks for a number over a live connection, so the test waits to be online
        // first.
        await Eventually.Until(() => Group.Snapshot().Conn == "online", "online");
        Handle("challengeSave", """{"challenge":{"id":"r1","name":"Solent Dash","how":"time","race":true,"rules":[]},"route":[{"id":"EGLL"},{"id":"WP1","lat":51.2,"lon":-0.9},{"id":"EGHI"}]}""");
        await Eventually.Until(() => Last("group.challengeNumber") is not null, "the number");
        var made = Reply("group.challengeNumber");
        Assert.Equal(("r1", true), (made.GetProperty("id").GetString(), made.GetProperty("ok").GetBoolean()));
        var number = made.GetProperty("number").GetString()!;
        Assert.Equal(number, new ChallengeStore(Dir).Get("r1")!.Def.Number);

        // The number is sent with a space after its first four digits, to show that a fetch still
        // reads it as the same number.
        Handle("challengeFetch", $$"""{"number":"{{number[..4]}} {{number[4..]}}"}""");
        await Eventually.Until(() => Last("group.challengeShared") is not null, "the fetched card");
        var shared = Reply("group.challengeShared");
        Assert.True(shared.GetProperty("ok").GetBoolean());
        var fetched = Store.Get(shared.GetProperty("id").GetString()!)!;
        Assert.Equal((number, true), (fetched.Def.Number, fetched.Imported));

        // A number that is too short is refused at once, with no wait on the server.
        Handle("challengeFetch", """{"number":"1234"}""");
        Assert.Equal("A challenge number is 8 digits.", Reply("group.challengeShared").GetProperty("why").GetString());
        // Whichever number is asked for, it differs from the one just issued.
        var unknown = number == "11112222" ? "22221111" : "11112222";
        Handle("challengeFetch", $$"""{"number":"{{unknown}}"}""");
        // The length refusal is still the last post of this name, so the test waits for a
        // different reason to replace it.
        await Eventually.Until(() => Reply("group.challengeShared").GetProperty("why").GetString() != "A challenge number is 8 digits.", "the refusal");
        Assert.Equal((false, "No challenge has that number."), (Reply("group.challengeShared").GetProperty("ok").GetBoolean(), Reply("group.challengeShared").GetProperty("why").GetString()));
    }
}
