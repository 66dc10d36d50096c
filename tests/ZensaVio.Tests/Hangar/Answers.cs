using System.Net;

namespace ZensaVio.Tests.Hangar;

/// <summary>An HttpMessageHandler that answers from the test's own data, by request path, and notes each request.</summary>
internal sealed class Answers(params (string Path, HttpStatusCode Status, string Body)[] answers) : HttpMessageHandler
{
    public readonly List<HttpRequestMessage> Asked = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Asked.Add(request);
        var (_, status, body) = answers.FirstOrDefault(a => a.Path == request.RequestUri!.AbsolutePath);
        return Task.FromResult(body is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
