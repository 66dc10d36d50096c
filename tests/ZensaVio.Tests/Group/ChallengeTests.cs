/*
 * Tests challenge cards. Challenges.Read turns card JSON into a ChallengeDef, leaving out rules it
 * does not know and refusing a card without an id, a name or a known way to score, and Payload
 * writes the card back. Words and Fits describe and check rules, while ReadScore, TimeOf and Rank
 * build the board. ChallengeStore keeps cards in a file in a folder made for each test, exports
 * them, and reads shared files back with a refusal message.
 */
using System.Text;
using System.Text.Json;
using ZensaVio.Group;

namespace ZensaVio.Tests.Group;

/// <summary>A challenge card read, paid out and read back; its board; and the saved challenges.</summary>
public sealed class ChallengeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zv-challenges-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;
    /// <summary>
    /// The round trip compares serialized payloads, so Payload must write each field that Read
    /// takes.
    /// </summary>
    private static string Wire(ChallengeDef d) => JsonSerializer.Serialize(Challenges.Payload(d));

    [Fact]
    public void A_card_reads_pays_out_and_reads_back_the_same()
    {
        var def = Challenges.Read(J(ChallengeStore.StarterRaces[0].Json), "Lead")!;
        Assert.Equal(("slmachloop", "Mach Loop", "time", "EGFD", "EGFD", true, "Lead"),
            (def.Id, def.Name, def.How, def.Start, def.Finish, def.Race, def.By));
        Assert.Equal([new("gates", "every", 0, "air", "t30each"), new("alt", "under", 1500, "any", "t30")], def.Rules);
        var again = Challenges.Read(J(Wire(def)), "Lead")!;
        // Reading the card's own payload gives the same payload again.
        Assert.Equal(Wire(def), Wire(again));
        Assert.Equal(["The fastest to land at EGFD wins; every rule broken adds its seconds.", "Fly through every gate: +30 s each time", "Stay under 1500 ft: +30 s"],
            Challenges.Words(def with { Race = false, Balanced = false }));
        Assert.True(Challenges.Fits("time", "gates", "every"));
        // Fits checks a rule against a scoring way: gates/every fits time, ontime/nomore does not.
        Assert.False(Challenges.Fits("time", "ontime", "nomore"));
    }

    [Fact]
    public void A_card_without_a_way_to_score_is_refused_and_unknown_rules_are_left_out()
    {
        // An unknown scoring way, a missing id and a name of spaces are each refused.
        Assert.Null(Challenges.Read(J("""{"id":"a","name":"A","how":"fun"}""")));
        Assert.Null(Challenges.Read(J("""{"name":"A","how":"time"}""")));
        Assert.Null(Challenges.Read(J("""{"id":"a","name":"  ","how":"time"}""")));
        var rules = string.Join(",", Enumerable.Repeat("""{"what":"stall","is":"never","n":0,"when":"any","cost":"t30each"}""", 25));
        // The 27 rules are cut to 20 before the two unknown ones are dropped. The number loses its
        // dash and space and is upper-cased.
        var d = Challenges.Read(J($$"""{"id":"a","name":"A","how":"points","rules":[{"what":"warp","is":"never","when":"any","cost":"t30"},{"what":"stall","is":"never","when":"any","cost":"lots"},{{rules}}],"number":"ab-cd 1234"}"""))!;
        Assert.Equal(18, d.Rules.Count);     // 20 read, two of them not known
        Assert.Equal("ABCD1234", d.Number);
        // A three-letter number cleans to an empty string.
        Assert.Equal("", Challenges.CleanNumber("ABC"));
    }

    /// <summary>
    /// Each cost becomes one broken rule in the score.
    /// </summary>
    private static ChallengeScore Score(string name, string state, long? ms, double? flownS = null, params double[] costs) =>
        new(name, "c1", state, null, ms, flownS, costs.Select(c => new ChallengeLost("rule", c, "")).ToList(), "", DateTime.UtcNow);

    [Fact]
    public void The_board_ranks_results_and_shares_a_place_on_a_tie()
    {
        var card = new ChallengeDef("c1", "Race", "time", "race", "EGLL", "EHAM", [], "Lead");
        var read = Challenges.ReadScore(J("""{"id":"c1","state":"landed","flownS":80,"lost":[{"text":"stall","cost":30,"at":"EHAM"}]}"""), "Bob")!;
        // 80 s flown plus the 30 s penalty gives 110000 ms.
        Assert.Equal(110_000, Challenges.TimeOf(card, read));
        // A score without a state is refused.
        Assert.Null(Challenges.ReadScore(J("""{"id":"c1"}"""), "Bob"));
        var board = Challenges.Rank(card, [Score("Cat", "flying", null), read, Score("Ann", "final", 90_000), Score("Dan", "final", 90_000)], "Lead");
        // Ann and Dan tie at 90000 ms and share first place; Bob at 110000 takes third, with no
        // second; Cat is still flying, has no time, gets place 0 and comes last.
        Assert.Equal([(1, "Ann"), (1, "Dan"), (3, "Bob"), (0, "Cat")], board.Select(p => (p.Place, p.Name)));
        // 3723456 ms is 1 h 2 min 3.456 s with the fraction; 83456 ms without it shows 1:23.
        Assert.Equal("1:02:03.456", Challenges.Clock(3_723_456, true));
        Assert.Equal("1:23", Challenges.Clock(83_456, false));
    }

    [Fact]
    public void Saved_challenges_are_kept_exported_and_imported()
    {
        var store = new ChallengeStore(_dir);
        // A new store already lists the shipped race.
        Assert.Contains(store.List(), s => s.Def.Id == "slmachloop");      // the shipped race
        var card = Challenges.Read(J("""{"id":"mine1","name":"Loop","how":"time","race":true,"rules":[]}"""))!;
        // The route's first and last ids, upper-cased, become start and finish, though the card
        // had none.
        var saved = store.Put(J(Wire(card)), J("""[{"id":"egll"},{"id":"WP1","lat":51.6,"lon":-0.2},{"id":"EHAM"}]"""), DateTime.UtcNow)!;
        Assert.Equal(("EGLL", "EHAM", true), (saved.Def.Start, saved.Def.Finish, saved.Def.Race));

        // A new store on the same folder reads what was saved.
        var reread = new ChallengeStore(_dir).Get("mine1")!;
        Assert.Equal(saved.Route, reread.Route);
        Assert.Equal(saved.NumberKey, reread.NumberKey);

        var file = Encoding.UTF8.GetBytes(ChallengeStore.Export(reread, "1.0.0"));
        // The shared card gets the id passed in, and its name, which clashes with one kept,
        // becomes "Loop (2)".
        var shared = ChallengeStore.ReadShared(file, store.List().Select(s => s.Def.Name).ToList(), "theirs1");
        Assert.Equal("", shared.Refusal);
        Assert.Equal(("theirs1", "Loop (2)"), (shared.Challenge!.Def.Id, shared.Challenge.Def.Name));
        Assert.NotNull(store.Add(shared.Challenge, DateTime.UtcNow));
        // Add refuses an id that is already kept; three cards remain: the shipped race, mine1 and
        // theirs1.
        Assert.Null(store.Add(shared.Challenge, DateTime.UtcNow));          // that id is kept already
        Assert.Equal(3, new ChallengeStore(_dir).List().Count);

        // A file that reads but holds no object is set aside, never saved over.
        File.WriteAllText(Path.Combine(_dir, ChallengeStore.FileName), "[]");
        new ChallengeStore(_dir).List();
        // The unreadable file is renamed with an "unreadable" suffix and keeps its text.
        Assert.Equal("[]", File.ReadAllText(Directory.GetFiles(_dir, ChallengeStore.FileName + ".unreadable-*").Single()));
    }

    [Fact]
    public void A_file_that_is_not_a_challenge_is_refused()
    {
        var names = Array.Empty<string>();
        Assert.Equal("That's a program or a zip, not a challenge. ZENSAVIO only imports plain text.",
            ChallengeStore.ReadShared("MZ\0\0"u8.ToArray(), names, "x").Refusal);
        Assert.Equal("That isn't a ZENSAVIO challenge file.",
            ChallengeStore.ReadShared("""{"challenge":{"id":"a","name":"A","how":"time"}}"""u8.ToArray(), names, "x").Refusal);
        Assert.Equal("That challenge file is damaged, so nothing in it could be kept.",
            ChallengeStore.ReadShared("""{"zensavioChallenge":1,"challenge":{"name":"A","how":"never"}}"""u8.ToArray(), names, "x").Refusal);
        // One byte over MaxShareBytes gives no challenge.
        Assert.Null(ChallengeStore.ReadShared(new byte[ChallengeStore.MaxShareBytes + 1], names, "x").Challenge);
    }
}
