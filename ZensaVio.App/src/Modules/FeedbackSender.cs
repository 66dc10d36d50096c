using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZensaVio.App.Modules;

/// <summary>
/// Sends a pilot's message, and optionally the activity log, to the ZENSAVIO server's
/// feedback endpoint.
/// </summary>
public sealed class FeedbackSender
{
    /// <summary>
    /// Both limits are in characters of the string, not bytes on the wire.
    /// </summary>
    public const int MaxText = 4000;
    public const int MaxReport = 400_000;

    private readonly string? _base;
    private readonly Action<string, string> _log;
    private readonly HttpClient _http = ZensaVio.Hangar.Places.Client();
    private int _sending;

    public FeedbackSender(string? placesBase, Action<string, string> log)
    {
        _base = placesBase;
        _log = log;
    }

    public sealed record Outcome(string? Problem, string? Note = null);

    /// <summary>
    /// The log as the server accepts it. Kept whole while it fits, because the start of the log
    /// says what kind of rig this is; past the limit what stays is the head and the tail, which
    /// is where a crash's exception and the reason it happened both are.
    /// </summary>
    public static string Trim(string report, int max = MaxReport)
    {
        if (report.Length <= max) return report;
        // A fifth of the budget goes to the head and the rest to the tail, less the note. Example:
        // a 500,000-character report trimmed to 400,000 keeps the first 80,000 characters and the
        // last 320,000 minus the note's length, so the result is exactly 400,000.
        int head = max / 5;
        string note = $"\n\n... {report.Length - max:N0} characters of older log left out ...\n\n";
        return report[..head] + note + report[(report.Length - (max - head - note.Length))..];
    }

    /// <summary>
    /// Sends; a message the report would not fit in is sent again without it, so the pilot's
    /// words are never lost for want of attaching the log.
    /// </summary>
    public async Task<Outcome> SendAsync(string text, string pilot, string version, string sender, string? report = null)
    {
        // Checks run in order: empty, too long, no pilot, no server, already sending. The first
        // one that fails is the answer.
        text = (text ?? "").Trim();
        if (text.Length == 0) return new Outcome("Write something first.");
        if (text.Length > MaxText)
            return new Outcome($"That's over {MaxText} characters. Shorten it a little and send again.");
        if (string.IsNullOrWhiteSpace(pilot))
            return new Outcome("Add your pilot name first (Settings, General), so we know who it's from.");
        if (string.IsNullOrEmpty(_base)) return new Outcome("ZENSAVIO has no server to send to.");
        // Only one send runs at a time. The checks above return before the flag is taken, so they
        // never leave it set.
        if (Interlocked.Exchange(ref _sending, 1) == 1)
            return new Outcome("Your last message is still being sent. Give it a moment.");

        try
        {
            if (report != null) report = Trim(report);

            // The report is trimmed first so that the size logged on success is the size that was
            // sent.
            using var res = await Post(text, pilot, version, sender, report);
            if (res.IsSuccessStatusCode)
            {
                _log("info", $"feedback: sent ({text.Length} characters{(report == null ? "" : $", activity log {report.Length / 1024} KB")})");
                return new Outcome(null);
            }

            // Only a 413 triggers the retry without the log. Any other failure, or a failed retry,
            // falls through to the error reported for the first response.
            if (report != null && res.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {
                using var retry = await Post(text, pilot, version, sender, null);
                if (retry.IsSuccessStatusCode)
                {
                    _log("warn", "feedback: sent without the activity log - the server could not take it");
                    return new Outcome(null, "Your message is sent, but the server couldn't take the activity log. Save a report in Settings, Log, if Melroria asks for it.");
                }
            }

            _log("warn", $"feedback: the server did not keep it ({(int)res.StatusCode})");
            return new Outcome(res.StatusCode == HttpStatusCode.TooManyRequests
                ? "That's a lot of messages in an hour. Try again later."
                : "The ZENSAVIO server didn't take it. Try again in a little while.");
        }
        catch (Exception ex)
        {
            _log("info", "feedback: could not reach the server (" + ex.GetType().Name + ")");
            return new Outcome("The ZENSAVIO server couldn't be reached. Check you're online and try again.");
        }
        finally
        {
            // Cleared on every path after the flag was taken, including exceptions, so a failed
            // send never blocks later ones.
            Volatile.Write(ref _sending, 0);
        }
    }

    private Task<HttpResponseMessage> Post(string text, string pilot, string version, string sender, string? report)
    {
        // With no report, the field is left out of the JSON entirely rather than sent as null.
        var body = report == null
            ? JsonSerializer.Serialize(new { text, pilot, version, sender })
            : JsonSerializer.Serialize(new { text, pilot, version, sender, report });
        return _http.PostAsync(_base + "/feedback", new StringContent(body, Encoding.UTF8, "application/json"));
    }
}
