/*
 * Tests UpdateNotice parsing of the relay's update message and its delivery, once only, through
 * GroupService. It also covers version comparison, Changelog parsing of the shipped file and a
 * small sample, and the Validation hints for names and codes. It shows that Create with a banned
 * name or code sets the hint and leaves the phase at "none".
 */
using System.Text.Json;
using ZensaVio.Group;

namespace ZensaVio.Tests.Group;

/// <summary>The update notice, the changelog the app ships, and what the join form refuses.</summary>
public sealed class NoticeTests
{
    /// <summary>
    /// The change list is out of order. It holds versions older than, equal to and newer than the
    /// offered one, and an item with a newline.
    /// </summary>
    private const string Shout = """
        {"type":"update_available","version":"1.2.0","url":"https://example.org/zv.exe","bytes":1234,"date":"2026-05-01",
         "changes":[{"version":"1.1.0","items":["older fix"]},{"version":"1.2.0","items":["new thing","line\nbreak"]},
                    {"version":"1.0.0","items":["the running one"]},{"version":"1.3.0","items":["not out"]}]}
        """;

    [Fact]
    public void The_relays_update_notice_reaches_the_app_once()
    {
        using var s = new GroupService("", dev: true);
        s.SetAppVersion("1.0.0");
        var heard = new List<UpdateNotice>();
        s.UpdateAvailable += heard.Add;
        s.HandleForTest(Shout);
        // The same message arrives twice, but the handler runs once, and the stored Update is the
        // notice it received.
        s.HandleForTest(Shout);
        var u = Assert.Single(heard);
        Assert.Same(u, s.Update);
        Assert.Equal(("1.2.0", 1234L), (u.Version, u.Bytes));
        // Only changes newer than the running 1.0.0 and no newer than the offered 1.2.0 are kept,
        // newest first.
        Assert.Equal(["1.2.0", "1.1.0"], u.Changes.Select(c => c.Version));
        // The newline inside an item becomes a space.
        Assert.Equal(["new thing", "line break"], u.Changes[0].Items);
    }

    [Fact]
    public void A_notice_that_is_not_newer_or_not_https_is_nothing()
    {
        var m = JsonDocument.Parse(Shout).RootElement;
        Assert.Null(UpdateNotice.Parse(m, "1.2.0"));
        // A prerelease of 1.2.0 ranks below 1.2.0, so the notice still applies.
        Assert.NotNull(UpdateNotice.Parse(m, "1.2.0-beta.1"));
        // The same notice over plain http is refused.
        Assert.Null(UpdateNotice.Parse(JsonDocument.Parse(Shout.Replace("https:", "http:")).RootElement, "1.0.0"));
        // Parts compare as numbers, so 10 beats 9. A version that does not parse gives null.
        Assert.Equal(1, UpdateNotice.Compare("1.10.0", "1.9.9"));
        Assert.Null(UpdateNotice.Compare("one", "1.0.0"));
    }

    [Fact]
    public void The_shipped_changelog_reads()
    {
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "resources", "CHANGELOG.md"));
        var sections = Changelog.Parse(text);
        Assert.NotEmpty(sections);
        // Every section of the shipped changelog has a version above 0.0.1 and at least one item.
        Assert.All(sections, s => Assert.True(UpdateNotice.Compare(s.Version, "0.0.1") > 0 && s.Items.Count > 0));

        // The sample mixes CRLF and LF line endings and reads the date after the heading's dash.
        // Its section with no items is dropped.
        var parsed = Changelog.Parse("# Log\r\n## 2.0.0 - 2026-02-01\r\n- a\r\n- b\r\n## 1.9.0\r\n\r\n## 1.8.0\n- c\n");
        Assert.Equal([("2.0.0", "2026-02-01", 2), ("1.8.0", "", 1)], parsed.Select(p => (p.Version, p.Date, p.Items.Count)));
    }

    [Fact]
    public void A_name_or_code_with_a_banned_word_is_refused()
    {
        Assert.Equal(Validation.NameBanned, Validation.NameHint("Big Fuck"));
        // Spellings with separators and digits are still caught, while a place name that merely
        // contains a banned run of letters passes.
        Assert.Equal(Validation.NameBanned, Validation.NameHint("s.h.1.t"));
        Assert.Equal("", Validation.NameHint("Scunthorpe Flyer"));
        Assert.Equal(Validation.NameEmpty, Validation.NameHint("  "));
        Assert.Equal(Validation.CodeBanned, Validation.CodeHint("kkk", out _));
        Assert.Equal(Validation.CodeLength, Validation.CodeHint("ab1", out var code));
        // Separators are dropped and letters upper-cased; the cleaned code comes back through out.
        Assert.Equal(("", "QZX"), (Validation.CodeHint("q-z x", out code), code));

        using var s = new GroupService("", dev: true);
        s.SetName("Cunt");
        // A banned name stops Create, so the phase stays "none".
        s.Create("QZX", ["EGLL", "EHAM"], "", []);
        Assert.Equal((Validation.NameBanned, "none"), (s.Snapshot().Hints.Name, s.Snapshot().Phase));
        s.SetName("Ann");
        s.Create("SEX", ["EGLL", "EHAM"], "", []);
        Assert.Equal((Validation.CodeBanned, "none"), (s.Snapshot().Hints.Code.Text, s.Snapshot().Phase));
    }
}
