/*
 * Tests update checks. For a package whose maker has a repository, the check asks GitHub for the
 * latest release and compares its tag with the installed version. Answers that are current,
 * refused or unreadable each give their own status. Makers with their own manager, and packages
 * with a store listing, are never asked.
 */
using System.Net;
using ZensaVio.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.Hangar;

public class UpdateCheckTests
{
    /// <summary>
    /// This is the one path Answers serves; any other request gets 404.
    /// </summary>
    const string Latest = "/repos/saltysimulations/salty-747/releases/latest";

    [Fact]
    public async Task An_update_check_asks_GitHub_for_the_makers_latest_release()
    {
        using var w = new HangarWorld();
        // Installed version 0.5.1 against tag v0.6.0 makes the status "newer".
        Addon(w.Library, "salty-747", "Salty 747", "AIRCRAFT", "Salty Simulations", "0.5.1");
        var hangar = w.Start();
        var answers = new Answers((Latest, HttpStatusCode.OK, """{"tag_name":"v0.6.0","html_url":"https://github.com/saltysimulations/salty-747/releases/tag/v0.6.0"}"""));

        var a = await hangar.CheckUpdate("salty-747", new HttpClient(answers));

        Assert.Equal(("newer", "v0.6.0", "https://github.com/saltysimulations/salty-747/releases/tag/v0.6.0"), (a.Status, a.Latest, a.Url));
        var asked = Assert.Single(answers.Asked);
        Assert.Equal("api.github.com", asked.RequestUri!.Host);
        // Each request carries the app's name as its User-Agent.
        Assert.Equal("ZENSAVIO", asked.Headers.UserAgent.ToString());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"tag_name":"0.5.1","html_url":"https://evil.example/x"}""", "current", "https://github.com/saltysimulations/salty-747/releases")]
    [InlineData(HttpStatusCode.Forbidden, "{}", "failed", "https://github.com/saltysimulations/salty-747/releases")]
    [InlineData(HttpStatusCode.OK, "not json", "failed", "https://github.com/saltysimulations/salty-747/releases")]
    public async Task Current_failed_and_untrusted_answers(HttpStatusCode status, string body, string expected, string url)
    {
        var p = new Package { Name = "salty-747", Creator = "Salty Simulations", Version = "0.5.1" };

        // A null listing means the package has no store listing.
        var a = await UpdateCheck.CheckAsync(new HttpClient(new Answers((Latest, status, body))), p, null);

        Assert.Equal((expected, url), (a.Status, a.Url));
        if (status == HttpStatusCode.Forbidden) Assert.Contains("too many checks", a.Text);
    }

    [Fact]
    public async Task Makers_with_a_manager_or_a_store_are_not_asked()
    {
        // With no answers, any request would give 404 and "failed". The statuses below therefore
        // come from the package and the listing alone.
        var http = new HttpClient(new Answers());
        var fbw = await UpdateCheck.CheckAsync(http, new Package { Name = "flybywire-aircraft-a320-neo", Creator = "FlyByWire Simulations" }, null);
        var store = await UpdateCheck.CheckAsync(http, new Package { Name = "acme-egll", Creator = "Acme" },
            new ForSaleListing("Acme Store", "Heathrow", "Acme", "https://store.example/egll", "20", "EUR", "2024"));

        Assert.Equal(("manager", "store", "https://store.example/egll"), (fbw.Status, store.Status, store.Url));
        // Compare ignores a leading "v" and treats missing parts as zero, so v1.2 equals 1.2.0.
        // Parts compare as numbers, so 1.10 beats 1.9.9-beta at the second part.
        Assert.Equal(0, UpdateCheck.Compare("v1.2", "1.2.0"));
        Assert.True(UpdateCheck.Compare("1.10", "1.9.9-beta") > 0);
    }
}
