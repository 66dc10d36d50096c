using System.Net;

namespace ZensaVio.Tests.Dispatch;

/// <summary>
/// The web as a test's HttpClient sees it: each address the code names answers from the test's own
/// data (the longest registered start of the address wins); anything else is a 404. What was asked is kept.
/// </summary>
sealed class Answers : HttpMessageHandler
{
    readonly Dictionary<string, (HttpStatusCode Code, string Body)> _by = new();
    public List<string> Asked { get; } = [];

    public Answers On(string address, string body, HttpStatusCode code = HttpStatusCode.OK)
    {
        _by[address] = (code, body);
        return this;
    }

    public HttpClient Client() => new(this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var url = request.RequestUri!.OriginalString;
        lock (Asked) Asked.Add(url);
        var hit = _by.Keys.Where(url.StartsWith).OrderByDescending(k => k.Length).FirstOrDefault();
        var (code, body) = hit is null ? (HttpStatusCode.NotFound, "") : _by[hit];
        return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body), RequestMessage = request });
    }
}
