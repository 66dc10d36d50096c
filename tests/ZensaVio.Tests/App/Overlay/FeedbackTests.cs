using System.Net;
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Hangar;

namespace ZensaVio.Tests.App.Overlay;

/// <summary>Feedback to the server the relay's address names, here a server of the test's own on loopback.</summary>
public sealed class FeedbackTests
{
    [Fact]
    public async Task A_message_the_report_makes_too_large_is_sent_again_without_it()
    {
        var port = Loopback.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        var posts = new List<JsonElement>();
        // The listener handles exactly two requests in this order, so the count of two posts
        // asserted below also shows the sender stopped after the 200.
        var answering = Task.Run(async () =>
        {
            foreach (var status in new[] { 413, 200 })
            {
                var ctx = await server.GetContextAsync();
                // Clone copies the root element out of the JsonDocument, which the using disposes;
                // an element kept without it would no longer be readable.
                using (var doc = await JsonDocument.ParseAsync(ctx.Request.InputStream))
                    posts.Add(doc.RootElement.Clone());
                Assert.Equal("/feedback", ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = status;
                ctx.Response.Close();
            }
        });
        var log = new List<string>();
        // The log callback gets a level and a text; joining them as "level: text" lets the final
        // assert match the warning as one string.
        var sender = new FeedbackSender(Places.BaseFromRelay($"ws://localhost:{port}/relay"), (l, t) => log.Add(l + ": " + t));

        var outcome = await sender.SendAsync("The map froze", "Ann", "1.2", "r1", "the log");
        // The 30 second limit turns a listener left waiting into a timeout instead of a test that
        // never ends.
        await answering.WaitAsync(TimeSpan.FromSeconds(30));

        // No Problem but a Note: the send counts as done, with a remark that the report was left
        // out.
        Assert.Null(outcome.Problem);
        Assert.NotNull(outcome.Note);
        Assert.Equal(2, posts.Count);
        Assert.Equal("the log", posts[0].GetProperty("report").GetString());
        Assert.False(posts[1].TryGetProperty("report", out _));
        Assert.Equal("The map froze", posts[1].GetProperty("text").GetString());
        Assert.Contains("warn: feedback: sent without the activity log - the server could not take it", log);
    }

    [Fact]
    public async Task Without_a_server_nothing_is_sent()
    {
        // A relay address that names no server gives no base.
        var sender = new FeedbackSender(Places.BaseFromRelay(""), (_, _) => { });
        Assert.Equal("ZENSAVIO has no server to send to.", (await sender.SendAsync("Hello", "Ann", "1.2", "r1")).Problem);
    }

    [Fact]
    public void A_log_past_the_limit_keeps_its_head_and_its_tail()
    {
        // 500,008 characters, far past the limit, so Trim has to cut out the middle and add its
        // marker, and the result still comes to exactly MaxReport.
        var report = "HEAD" + new string('.', 500_000) + "TAIL";
        var kept = FeedbackSender.Trim(report);
        Assert.Equal(FeedbackSender.MaxReport, kept.Length);
        Assert.StartsWith("HEAD", kept);
        Assert.EndsWith("TAIL", kept);
        Assert.Contains("characters of older log left out", kept);
    }
}
