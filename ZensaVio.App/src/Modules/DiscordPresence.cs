using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ZensaVio.App.Modules;

/// Shows, in the user's Discord profile, what ZensaVio is doing right now, the same way a game shows that a
/// friend is playing. The Activity is cleared when ZensaVio closes.
///
/// The talking is over Discord's own named pipe. While Discord is not reachable, ZensaVio tries again at most
/// every 30 seconds.
public sealed class DiscordPresence : IDisposable
{
    /// ZensaVio's Discord application id; empty means there is no Activity to show.
    public const string AppId = "";
    public static bool Available => AppId.Length > 0;

    private readonly Action<string, string> _log;
    private readonly object _gate = new();
    private NamedPipeClientStream? _pipe;
    private string _shown = ""; // what Discord is being shown, so the same words are not sent twice
    private DateTime _nextTry = DateTime.MinValue;
    private DateTime _nextSend = DateTime.MinValue; // updates are sent at most every 15 seconds
    private bool _warned; // so a missing Discord is said about once, not on every retry
    private int _busy; // set while an update is running, so two of them do not stack

    /// <summary>
    /// Fixed at startup, so the elapsed time Discord shows counts from launch, not from each
    /// update.
    /// </summary>
    private readonly DateTime _since = DateTime.UtcNow; // shown to Discord as the start of the Activity

    public DiscordPresence(Action<string, string> log) { _log = log; }

    /// Updates the Activity. Does nothing it can avoid: no pipe means nothing to clear, and the same words as
    /// last time mean Discord does not need to be spoken to at all.
    public void Update(bool on, string details, string state)
    {
        if (!Available) return; // no application to speak as, so there is no Activity to show
        if (!on && _pipe is null) return; // already shown as nothing
        // An update that arrives while another is still running is dropped, not queued. The next
        // call after it finishes carries the latest words.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return; // the last attempt is still talking to Discord

        Task.Run(() =>
        {
            try
            {
                lock (_gate)
                {
                    try
                    {
                        if (on) Send(details, state);
                        else Close(clear: true);
                    }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException
                                                  or InvalidOperationException or TimeoutException)
                    {
                        if (!_warned)
                            _log("info", "Discord status: Discord isn't reachable (" + ex.GetType().Name
                                + "); trying again every 30 s");
                        // This is reset only by a successful send, so the next outage is reported
                        // once again.
                        _warned = true;
                        Drop();
                    }
                }
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    private void Send(string details, string state)
    {
        var now = DateTime.UtcNow;
        var activity = details is null ? "null" : JsonSerializer.Serialize(new
        {
            details, state,
            timestamps = new { start = new DateTimeOffset(_since).ToUnixTimeSeconds() },
            assets = new { large_image = "zensavio", large_text = "ZENSAVIO" },
        });

        var key = activity;
        if (key == _shown || now < _nextSend) return; // nothing new, or too soon after the last update

        if (_pipe is null)
        {
            if (now < _nextTry) return;
            // The next attempt time is set before connecting, so a failed connect waits the full
            // 30 seconds too.
            _nextTry = now.AddSeconds(30);
            if (!Connect()) return;
        }

        // Each request gets a fresh nonce to tell replies apart.
        var request = "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + Environment.ProcessId
                      + ",\"activity\":" + activity + "},\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"}";
        Write(1, request);
        Read();
        // The words count as shown only after Discord's reply is read. A send that throws is tried
        // again on the next update.
        _shown = key;
        _nextSend = now.AddSeconds(15);
        _warned = false;
    }

    /// Finds Discord's pipe, which may be one of ten, and says hello.
    private bool Connect()
    {
        for (var i = 0; i < 10; i++)
        {
            var p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut);
            try
            {
                p.Connect(200);
                _pipe = p;
                // Opcode 0 is the handshake. It must come before any opcode 1 command on a new
                // pipe.
                Write(0, "{\"v\":1,\"client_id\":\"" + AppId + "\"}");
                Read();
                _log("info", "Discord status: connected to Discord");
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                // This pipe was taken or missing, so the loop tries the next number, up to ten of
                // them.
                p.Dispose(); // this pipe was taken or not there; the next one may be
                _pipe = null;
            }
        }
        _pipe = null;
        return false;
    }

    /// Writes one frame: opcode, length, then the JSON body, flushed in one piece.
    private void Write(int op, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // The 8-byte header is two 32-bit integers, the opcode and then the body length. For
        // example, a 20-byte body gives a 28-byte frame.
        var frame = new byte[8 + body.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        _pipe!.Write(frame, 0, frame.Length);
        _pipe.Flush();
    }

    private void Read()
    {
        var head = new byte[8];
        ReadAll(head);
        var op = BitConverter.ToInt32(head, 0);
        var len = BitConverter.ToInt32(head, 4);
        // Rejects a negative or oversized length before allocating, so a damaged header cannot
        // make the buffer huge.
        if (len < 0 || len > 65536) throw new IOException("a frame from Discord was the wrong size");
        var body = new byte[len];
        ReadAll(body);
        // Opcode 2 means Discord is closing the pipe. Throwing sends this to the caller's handler,
        // which drops the pipe.
        if (op == 2) throw new IOException("Discord closed the connection: " + Encoding.UTF8.GetString(body));
        if (Encoding.UTF8.GetString(body).Contains("\"evt\":\"ERROR\"", StringComparison.Ordinal))
            _log("warn", "Discord status: Discord said " + Encoding.UTF8.GetString(body));
    }

    private void ReadAll(byte[] buf)
    {
        var got = 0;
        // The blocking read runs on a task so that the wait below can give up after 3 seconds.
        var read = Task.Run(() =>
        {
            while (got < buf.Length)
            {
                var n = _pipe!.Read(buf, got, buf.Length - got);
                if (n == 0) throw new IOException("Discord closed the connection");
                got += n;
            }
        });
        try { if (!read.Wait(3000)) throw new TimeoutException("Discord did not answer"); }
        catch (AggregateException ex) { throw ex.InnerException ?? ex; }
    }

    private void Close(bool clear)
    {
        // Update already holds this lock when it calls Close. The lock is re-entrant on the same
        // thread, so this does not deadlock.
        lock (_gate)
        {
            if (_pipe is null) return;
            try
            {
                // A null Activity is already what Discord shows, so no clear is written.
                if (clear && _shown != "null")
                    Write(1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + Environment.ProcessId
                             + ",\"activity\":null},\"nonce\":\"x\"}");
            }
            catch (IOException) { }
            Drop();
        }
    }

    private void Drop()
    {
        try { _pipe?.Dispose(); } catch (IOException) { }
        _pipe = null;
        // Clearing this makes the next Send treat any Activity as new, so a fresh connection
        // always gets the current words.
        _shown = "";
    }

    public void Dispose() => Close(clear: true);
}
