/*
 * Runs the group relay link and the requests and replies that travel over it. StartLoop launches
 * LoopAsync, which connects a ClientWebSocket, runs it through RunConnectionAsync, and between
 * attempts waits out a jittered backoff that NetworkChanged can cut short. Each connection pairs a
 * send loop, which drains a channel outbox filled by Send, with a receive loop that hands every
 * complete text message to OnMessage. The background loops read and write the service's fields
 * only inside callbacks passed to Run, and events for the host are raised through fx.Later.
 * Timers, a rejoin sequence number and network notices detect dead links and recover membership
 * after a reconnect.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ZensaVio.Group;

public sealed partial class GroupService : IDisposable
{
    /// <summary>
    /// Acts only while a go-live run with a plan exists and the current group code still equals the
    /// run's base code; otherwise a late creation reply is ignored.
    /// </summary>
    private void GoLiveCreated(Fx fx)
    {
        var run = _goLive;
        if (run?.Plan is not { } plan || _code != run.Base) return;
        fx.Later(() => FinishGoLive(plan));
    }

    /// <summary>
    /// Applies the plan's settings before announcing. One fresh leg sets a challenge without a leg
    /// list, two or more pass the whole list, and zero legs set no challenge.
    /// </summary>
    private void FinishGoLive(PlannedFlight plan)
    {
        var legs = plan.FreshLegs(CallSign);
        if (legs.Count == 1)
        {
            SetChallenge(legs[0], null, null);
        }
        else if (legs.Count >= 2)
        {
            SetChallenge(legs[0], legs, null);
        }
        SetSpacing(plan.DepartureMin);
        SetArrivalSpacing(plan.ArrivalNm);
        if (plan.MarkersOn && plan.Markers is { } markers)
        {
            ShareMarkers(markers);
        }
        StartFlight();
        // _goLive is read again here because OnGoLiveDone may already have cleared it; in that
        // case nothing is sent or logged.
        Run(fx =>
        {
            var run = _goLive;
            if (run is null) return;
            Send(new Dictionary<string, object> { ["type"] = "standing_golive", ["code"] = run.Base, ["id"] = run.Id });
            fx.Log("info", "Went live with planned flight " + plan.Name + ": " + string.Join("-", plan.Route) + ".");
            PostGoLive(fx, "live", "");
        });
    }

    /// <summary>
    /// Clearing _goLive after the reply is handled makes any later FinishGoLive callback send
    /// nothing.
    /// </summary>
    private void OnGoLiveDone(Fx fx, JsonElement m)
    {
        OnStandingReply(fx, m);
        _goLive = null;
    }

    private void OnStandingGoLive(Fx fx, JsonElement m)
    {
        OnStandingReply(fx, m);
        var to = Str(m, "to") ?? "";
        // Acts only in live mode, for a three-letter code that matches the group this client is
        // waiting on.
        if (_dev || to.Length != 3 || _waiting is null || _waiting.Code != to) return;
        _waiting = null;
        // The wait is cleared first, so being already in that group ends the handling without a
        // move.
        if (_code == to) return;
        fx.Log("info", "The leader of " + to + " went live: going in.");
        // The current group is left before the move is planned. The scheduling delay depends on
        // whether _code is still non-empty after ClearGroup runs.
        if (_code != "")
        {
            Send(new { type = "leave_group" });
            ClearGroup(fx, false);
        }
        _move = new MovePlan { From = "", To = to, Until = DateTime.UtcNow.AddMinutes(2) };
        fx.Changed = true;
        ScheduleMove(_code != "" ? 400 : 200);
    }

    /// <summary>
    /// Drops the current wait only when the reply concerns it. A reply without a code counts as
    /// matching. An id that is absent, not an integer, zero, or equal to the wait's id clears the
    /// wait; another non-zero id is treated as belonging to a different wait. For example, with a
    /// waiting id of 42, a reply with id 7 keeps the wait and a reply with id 42 clears it.
    /// </summary>
    private void OnStandingUnwaited(Fx fx, JsonElement m)
    {
        OnStandingReply(fx, m);
        var waiting = _waiting;
        if (waiting is null) return;
        if ((Str(m, "code") ?? waiting.Code) != waiting.Code) return;
        if (!m.TryGetProperty("id", out var id) || !id.TryGetInt64(out var n) || n == 0 || n == waiting.Id)
        {
            _waiting = null;
        }
    }

    /// <summary>
    /// Returns whatever the Run callback set, so any failed guard yields false. Example: " abc "
    /// becomes "ABC" and is accepted, while "ab1" fails the letter check. With check set, the relay
    /// is asked only to test the code, and OnCodeChanged ignores replies marked as checks.
    /// </summary>
    public bool ChangeCode(string to, string claimKey = null, bool check = false)
    {
        var sent = false;
        Run(fx =>
        {
            to = (to ?? "").Trim().ToUpperInvariant();
            if (_dev || _code == "" || !_isLeader || to.Length != 3 || !to.All(char.IsAsciiLetterUpper)) return;
            var msg = new Dictionary<string, object> { ["type"] = "change_code", ["to"] = to };
            if (check)
            {
                msg["check"] = true;
            }
            if (!string.IsNullOrWhiteSpace(claimKey))
            {
                msg["claimKey"] = claimKey.Trim();
            }
            sent = Send(msg);
        });
        return sent;
    }

    private void OnCodeChanged(Fx fx, JsonElement m)
    {
        OnStandingReply(fx, m);
        // Only a successful, non-check reply moves the flight. The from value must also equal the
        // current code, so a reply about an older code cannot overwrite a newer one.
        if (!Bool(m, "ok") || Bool(m, "check")) return;
        var from = Str(m, "from") ?? "";
        var to = Str(m, "to") ?? "";
        if (_code == "" || from != _code || to.Length != 3) return;
        _code = to;
        // The leader's resume token is stored under the new code so that a later rejoin can
        // present it.
        if (_isLeader && _resumeToken != "")
        {
            RememberLeaderKey(fx, to, _resumeToken);
        }
        fx.Persist = true;
        fx.Changed = true;
        fx.Log("info", $"The leader moved this flight from {from} to {to}: everything came with it.");
        _toast = "This flight is now " + to;
        fx.Later(() => CodeChanged?.Invoke(from, to));
    }

    /// <summary>
    /// Raised with the reply type and a cloned copy of the reply, after the current Run work
    /// finishes.
    /// </summary>
    public event Action<string, JsonElement> RaceReply;

    /// <summary>
    /// Raised through fx.Later once OnOpen accepts a new connection.
    /// </summary>
    public event Action RelayOpened;

    // --- Group challenge boards (club vs club) ---
    public bool GetBoard(string number, string club = null, bool byClass = false)
    {
        // An empty cleaned number returns false without sending. A club is added, uppercased, only
        // when it is exactly three characters; any other club value requests the board without
        // one.
        number = Challenges.CleanNumber(number);
        if (number.Length == 0) return false;
        var sent = false;
        var view = byClass ? "class" : null;
        Run(fx =>
        {
            sent = club != null && club.Length == 3
                ? Send(new { type = "board_get", number, club = club.ToUpperInvariant(), view })
                : Send(new { type = "board_get", number, view });
        });
        return sent;
    }

    public bool GetClubRaces(string code)
    {
        // Only the length is checked here, not the letters, and the code is uppercased before it
        // is sent.
        if (code.Length != 3) return false;
        var sent = false;
        Run(fx => { sent = Send(new { type = "club_races_get", code = code.ToUpperInvariant() }); });
        return sent;
    }

    public bool ChangeClubRace(string code, string number, bool add)
    {
        // The add flag picks the message type. Both types carry the same uppercased code and
        // cleaned number.
        number = Challenges.CleanNumber(number);
        if (code.Length != 3 || number.Length == 0) return false;
        var sent = false;
        Run(fx =>
        {
            sent = add ? Send(new { type = "club_race_add", code = code.ToUpperInvariant(), number })
                : Send(new { type = "club_race_remove", code = code.ToUpperInvariant(), number });
        });
        return sent;
    }

    private void OnRaceReply(Fx fx, string type, JsonElement m)
    {
        // Cloned off the parsed buffer before the hop: the document is gone once this
        // receive loop turns the page, and the host reads the reply on its own thread.
        var copy = m.Clone();
        fx.Later(() => RaceReply?.Invoke(type, copy));
    }

    /// <summary>
    /// True only for the current connection with a socket in the Open state. CloseSent and
    /// CloseReceived count as closed, so Send refuses while a close is under way.
    /// </summary>
    private bool IsOpen => _connection != null && _connection.Socket.State == WebSocketState.Open;

    /// <summary>
    /// True means the serialized text was queued in the connection's outbox, not that it was
    /// delivered. SendLoopAsync writes it to the socket later.
    /// </summary>
    private bool Send(object msg)
    {
        if (_dev || !IsOpen) return false;
        return _connection.Outbox.Writer.TryWrite(Serialize(msg));
    }

    private void StartLoop()
    {
        try
        {
            // The old token source may already be disposed, which is why that exception is
            // swallowed. The old loop stops once it sees that _loopCts is no longer its own
            // source.
            _loopCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        var loop = new CancellationTokenSource();
        _loopCts = loop;
        // Backoff starts at 1 s inside a group and 3 s outside one. The URL is captured so that
        // later changes to _relayUrl do not affect this loop.
        _backoffMs = _code != "" ? 1000 : 3000;
        var url = _relayUrl;
        Task.Run(() => LoopAsync(url, loop));
    }

    private async Task LoopAsync(string url, CancellationTokenSource loop)
    {
        var ct = loop.Token;
        while (true)
        {
            var live = false;
            Run(fx =>
            {
                // Ownership is rechecked at the top of every attempt, so a replaced or cancelled
                // loop exits before it opens a new socket.
                live = _loopCts == loop && !ct.IsCancellationRequested;
                if (live)
                {
                    SetConn(fx, "connecting", _code != "" ? "Reconnecting..." : "Connecting...");
                }
            });
            if (!live) break;

            var opened = false;
            using (var socket = new ClientWebSocket())
            {
                try
                {
                    // A bad address throws inside the try. It is therefore logged as a connect
                    // failure and retried with backoff like any other failure.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "ws" && uri.Scheme != "wss")
                    {
                        throw new InvalidOperationException("the relay address is not a ws:// or wss:// URL: '" + url + "'");
                    }
                    using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Linking the token gives the connect attempt a 10 s limit while still
                        // letting loop cancellation abort it.
                        connectCts.CancelAfter(10_000);
                        await socket.ConnectAsync(uri, connectCts.Token).ConfigureAwait(false);
                    }
                    opened = true;
                    await RunConnectionAsync(socket, ct).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Only failures before the socket opened are reported, and only once per loop
                    // until OnOpen resets _failLogged. Errors after the link opened end silently
                    // here and lead straight to the backoff.
                    if (!opened && !ct.IsCancellationRequested)
                    {
                        var why = e.InnerException?.Message ?? e.Message;
                        Run(fx =>
                        {
                            if (_loopCts != loop || _failLogged) return;
                            _failLogged = true;
                            fx.Log("warn", "Could not reach the group relay (" + why + "). Retrying.");
                        });
                    }
                }
            }

            var delay = 0;
            CancellationTokenSource wake = null;
            live = false;
            Run(fx =>
            {
                live = _loopCts == loop && !ct.IsCancellationRequested;
                if (!live) return;
                var inGroup = _code != "";
                SetConn(fx, inGroup ? "connecting" : "offline", inGroup ? "Reconnecting..." : "Disconnected");
                if (inGroup)
                {
                    // In a group, the backoff is held between 1 s and 10 s. This pulls down a
                    // larger value built up while out of a group, capped there by BackoffMaxMs.
                    _backoffMs = Math.Clamp(_backoffMs, 1000, 10_000);
                }
                // The jitter scales the delay by a factor from 0.8 up to 1.2. Example: inside a
                // group, a backoff of 1000 gives a wait of 800 to 1199 ms, and the next backoffs
                // are 2000, 4000, 8000 and then 10000.
                delay = (int)(_backoffMs * (0.8 + Random.Shared.NextDouble() * 0.4));
                _backoffMs = Math.Min(_backoffMs * 2, inGroup ? 10_000 : BackoffMaxMs);
                // Publishing the wake source lets NetworkChanged cancel this wait and trigger an
                // immediate retry.
                wake = _wake = new CancellationTokenSource();
            });
            if (!live) break;

            try
            {
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct, wake.Token);
                await Task.Delay(delay, waitCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A wake cancellation falls through to the next attempt at once; only cancellation
                // of the loop token ends the loop.
                if (ct.IsCancellationRequested) break;
            }
            finally
            {
                Run(_ =>
                {
                    // _wake is cleared only when it still holds this source, because a newer loop
                    // started by StartLoop may have installed its own.
                    if (_wake == wake)
                    {
                        _wake = null;
                    }
                });
                wake.Dispose();
            }
        }
    }

    private async Task RunConnectionAsync(ClientWebSocket socket, CancellationToken loopToken)
    {
        // The linked source lets a heartbeat timeout or a send failure end this connection without
        // stopping the loop, while loop cancellation still ends the connection.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(loopToken);
        var conn = new Connection(socket, cts);
        // The sender starts before OnOpen, so the join or rejoin that OnOpen queues is drained
        // right away.
        conn.Sender = Task.Run(() => SendLoopAsync(conn));
        Run(fx => OnOpen(fx, conn));
        try
        {
            await ReceiveLoopAsync(conn).ConfigureAwait(false);
        }
        finally
        {
            // Completing the outbox ends the sender's ReadAllAsync. OnClosed runs before the token
            // is cancelled and the sender is awaited, and the sender's errors are swallowed.
            conn.Outbox.Writer.TryComplete();
            conn.ReceiveDone.TrySetResult();
            Run(fx => OnClosed(fx, conn));
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            try
            {
                await conn.Sender.ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    private void OnOpen(Fx fx, Connection conn)
    {
        // A connection that is already cancelled, or one that opens after the loop was stopped, is
        // never made current.
        if (conn.Cts.IsCancellationRequested || _loopCts == null) return;
        _connection = conn;
        _relayConn = "";
        _backoffMs = _code != "" ? 1000 : 3000;
        _failLogged = false;
        SetConn(fx, "online", "Connected");
        fx.Log("info", "Connected to the group relay.");
        fx.Later(() => RelayOpened?.Invoke());
        // Arms the heartbeat watch and starts an 8 s ping.
        ResetHeartbeat();
        _pinger.Change(8000, 8000);
        // A join that has not been answered yet takes precedence over a rejoin, and only one of
        // the two is sent.
        if (_joinPending && _joinMsg != null)
        {
            Send(_joinMsg);
            fx.Log("info", "Connected: asking to join " + _code + " again.");
            return;
        }
        if (_code != "")
        {
            SendRejoin(fx);
        }
    }

    /// <summary>
    /// The token and pin are included only when they are non-empty. Each call bumps _rejoinSeq, so
    /// only the newest 8 s timer resends. The retries repeat every 8 s while the rejoin is still
    /// pending, the code is unchanged and the link is open.
    /// </summary>
    private void SendRejoin(Fx fx)
    {
        if (_code == "" || !IsOpen) return;
        var code = _code;
        var msg = new Dictionary<string, object> { ["type"] = "rejoin_group", ["code"] = code, ["name"] = CallSign, ["resume"] = true };
        if (_resumeToken != "")
        {
            msg["token"] = _resumeToken;
        }
        if (_pin != "")
        {
            msg["pin"] = _pin;
        }
        Send(msg);
        _rejoinPending = true;
        var seq = ++_rejoinSeq;
        After(8000, f =>
        {
            if (seq != _rejoinSeq || !_rejoinPending || _code != code || !IsOpen) return;
            f.Log("info", "No answer to the rejoin yet - asking again.");
            SendRejoin(f);
        });
    }

    /// <summary>
    /// Bumping the sequence replaces any pending 8 s retry with this delay. If the link is down
    /// when the timer fires, nothing is sent; OnOpen rejoins after the reconnect.
    /// </summary>
    private void RetryRejoin(int ms)
    {
        var seq = ++_rejoinSeq;
        var code = _code;
        After(ms, f =>
        {
            if (seq != _rejoinSeq || !_rejoinPending || _code != code) return;
            if (IsOpen)
            {
                SendRejoin(f);
            }
        });
    }

    private void OnClosed(Fx fx, Connection conn)
    {
        // A connection that is not the current one is ignored, so a stale close cannot clear a
        // newer link.
        if (!ReferenceEquals(_connection, conn)) return;
        _connection = null;
        _heartbeat.Change(Timeout.Infinite, Timeout.Infinite);
        _pinger.Change(Timeout.Infinite, Timeout.Infinite);
        if (_code != "")
        {
            SetConn(fx, "connecting", "Reconnecting...");
            fx.Log("warn", "Lost the connection to the group relay" + ConnSuffix + " - reconnecting to group " + _code + ".");
        }
        else
        {
            SetConn(fx, "offline", "Disconnected");
            fx.Log("warn", "Lost the connection to the group relay" + ConnSuffix + ".");
        }
        // A group creation still waiting for its answer is abandoned. Leadership is dropped, and
        // the hint explains that the code may stay taken for up to 5 minutes.
        if (_createPending)
        {
            _createPending = false;
            _isLeader = false;
            _codeHint = new CodeHint("Connection lost. Try again; if " + (_pendingCode != "" ? _pendingCode : "the code") + " says it is in use, it frees up within 5 minutes, or pick another code", "error");
        }
    }

    private void ResetHeartbeat()
    {
        // One-shot with no period: it fires once after HeartbeatWatchMs unless it is changed again
        // first.
        _heartbeat.Change(HeartbeatWatchMs, Timeout.Infinite);
    }

    private void Ping(Fx fx)
    {
        if (IsOpen)
        {
            Send(new { type = "ping" });
        }
    }

    /// <summary>
    /// Cancelling the connection token ends the receive loop, so the finally block in
    /// RunConnectionAsync runs OnClosed. LoopAsync then backs off and reconnects, because its own
    /// token is untouched.
    /// </summary>
    private void HeartbeatExpired(Fx fx)
    {
        if (!IsOpen) return;
        fx.Log("warn", "No answer from the group relay" + ConnSuffix + " - reconnecting.");
        try
        {
            _connection.Cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void WatchNetwork(bool on)
    {
        var want = on ? 1 : 0;
        // The exchange makes each subscribe or unsubscribe happen once per change of state, so
        // repeated calls with the same value return early.
        if (Interlocked.Exchange(ref _watchingNetwork, want) == want) return;
        try
        {
            if (on)
            {
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            }
            else
            {
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            }
        }
        catch (Exception e)
        {
            // Without these notices, a dead link is still found by the ping and heartbeat timers.
            Trace.TraceInformation("group: Windows' network change notices are not available, so the ping finds a dead link: " + e.GetType().Name + ": " + e.Message);
        }
    }

    public void WokeFromSleep()
    {
        Run(NetworkChanged);
    }

    private void OnNetworkAddressChanged(object sender, EventArgs e)
    {
        Run(NetworkChanged);
    }

    private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
    {
        Run(NetworkChanged);
    }

    /// <summary>
    /// Does nothing in dev mode, before start, or with no loop running. On an open link, a ping
    /// goes out and the heartbeat is cut to 5 s so a dead link shows up quickly. On a closed link,
    /// the backoff is reset when in a group and the loop's wait is woken.
    /// </summary>
    private void NetworkChanged(Fx fx)
    {
        if (_dev || !_started || _loopCts == null) return;
        if (IsOpen)
        {
            Send(new { type = "ping" });
            _heartbeat.Change(5000, Timeout.Infinite);
            return;
        }
        if (_code != "")
        {
            _backoffMs = 1000;
        }
        try
        {
            _wake?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Sends one message at a time and awaits each send, because ClientWebSocket allows only one
    /// send in progress. Any failure cancels the connection token, which also ends the receive
    /// loop.
    /// </summary>
    private static async Task SendLoopAsync(Connection conn)
    {
        try
        {
            await foreach (var text in conn.Outbox.Reader.ReadAllAsync(conn.Cts.Token).ConfigureAwait(false))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                await conn.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, conn.Cts.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            try
            {
                conn.Cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private async Task ReceiveLoopAsync(Connection conn)
    {
        // Reads in 16 KiB pieces and gathers the fragments of one message in the stream.
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        try
        {
            while (conn.Socket.State is WebSocketState.Open or WebSocketState.CloseSent)
            {
                var result = await conn.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), conn.Cts.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // When the server started the close, a close frame is sent back, bounded by
                    // CloseWaitMs and with its errors ignored, before the loop returns.
                    if (conn.Socket.State == WebSocketState.CloseReceived)
                    {
                        try
                        {
                            using var closeCts = new CancellationTokenSource(CloseWaitMs);
                            await conn.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", closeCts.Token).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    // An unfinished message that passes 1,048,576 bytes has its buffered data
                    // emptied, so memory stays bounded.
                    if (message.Length > 1_048_576)
                    {
                        message.SetLength(0);
                    }
                }
                else
                {
                    // Binary messages and empty text messages are dropped. GetBuffer avoids a
                    // copy, so the decode is bounded by Length because the buffer may be larger.
                    if (result.MessageType == WebSocketMessageType.Text && message.Length > 0)
                    {
                        var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        // The connection goes along with the text so the handler can tell which
                        // connection the message came from.
                        Run(fx => OnMessage(fx, conn, text));
                    }
                    message.SetLength(0);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException e)
        {
            Trace.TraceInformation($"group: the relay connection ended: {e.WebSocketErrorCode}: {e.Message}");
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void SetSoloRoute(IReadOnlyList<AirportFix> path, IReadOnlyList<string> airports)
    {
        Run(_ =>
        {
            // The key joins every fix with its coordinates rounded to three decimals, the airport
            // list and the strip setting. An unchanged key skips the rebuild.
            var usable = path != null && path.Count >= 2 && airports != null && airports.Count >= 2;
            var key = usable
                ? string.Join('|', path.Select(p => $"{p.Icao},{p.Lat:F3},{p.Lon:F3}")) + "#" + string.Join(',', airports) + "#" + _stripWaypoints
                : "";
            if (key == _soloKey) return;
            _soloKey = key;
            // Any change clears the saved progress and the strip. Fewer than two points or
            // airports leaves the key empty and no strip.
            _soloLast.Clear();
            _solo = null;
            if (!usable) return;
            if (RouteMath.PathStrip(path, airports, _stripWaypoints) is not { } strip) return;
            var fixes = new Dictionary<string, AirportFix>(StringComparer.Ordinal);
            foreach (var fix in path)
            {
                // Only path fixes named in the airport list are kept, matched case-insensitively.
                // A later duplicate overwrites an earlier one.
                if (airports.Contains(fix.Icao, StringComparer.OrdinalIgnoreCase))
                {
                    fixes[fix.Icao] = fix;
                }
            }
            _solo = new SoloStrip(strip.Item1, strip.Item2, strip.Item3, strip.Item4, fixes, strip.Item6, strip.Item7);
        });
    }

    private void AddUnnamedDots(List<RouteWaypoint> waypoints, double[] positions, bool[] named)
    {
        // Adds one dot for each position whose named flag is false, up to the shorter of the two
        // arrays.
        if (!_stripWaypoints) return;
        for (var i = 0; i < positions.Length && i < named.Length; i++)
        {
            if (!named[i])
            {
                waypoints.Add(new RouteWaypoint("", positions[i], false, true));
            }
        }
    }

    private OverlayFrame SoloFrame(NavData nav)
    {
        // Returns null while in a group or when no solo strip is built.
        if (_code.Length > 0 || _solo is not { } solo) return null;
        var dots = RouteMath.Dots(CallSign, false, _own, Array.Empty<PeerPosition>(), null, solo.Positions, solo.Route, solo.Total, _soloLast, _acType, _kind);
        if (_own.HasValue)
        {
            _soloLast["\u0001own"] = dots[0].Progress;
        }
        // Maps the 0-to-1 progress linearly between the first and last positions. Example: with
        // endpoints 0 and 200, a progress of 0.25 gives 50. With no own position the result is
        // NaN, but no marker is set in that case anyway.
        var ownAt = _own.HasValue
            ? solo.Positions[0] + dots[0].Progress * (solo.Positions[^1] - solo.Positions[0])
            : double.NaN;
        var waypoints = new List<RouteWaypoint>(solo.Names.Length);
        for (var i = 0; i < solo.Names.Length; i++)
        {
            var here = _own is { } own && own.Spd >= ArrivingMinKt
                && solo.Airports.TryGetValue(solo.Names[i], out var fix)
                && RouteMath.Haversine(own.Lat, own.Lon, fix.Lat, fix.Lon) < 2;
            // An airport listed more than once marks only the occurrence closest to ownAt, with
            // ties going to the lower index. Example: names A, B, A at 0, 50 and 100 with ownAt at
            // 90 mark index 2 only.
            for (var k = 0; here && k < solo.Names.Length; k++)
            {
                if (k == i || solo.Names[k] != solo.Names[i]) continue;
                var other = Math.Abs(solo.Positions[k] - ownAt);
                var mine = Math.Abs(solo.Positions[i] - ownAt);
                if (other < mine || other == mine && k < i)
                {
                    here = false;
                }
            }
            waypoints.Add(new RouteWaypoint(solo.Names[i], solo.Positions[i], here, true));
        }
        AddUnnamedDots(waypoints, solo.AllPositions, solo.Named);
        return new OverlayFrame("", 1, "Nobody", nav, waypoints, dots)
        {
            Pilots = Array.Empty<string>(),
            Landings = _landingFeed.ToArray(),
        };
    }

    public SeriesTag ChallengeSeries
    {
        get
        {
            // Reads the field through Run, like the other members.
            SeriesTag series = null;
            Run(fx => { series = _challengeSeries; });
            return series;
        }
    }

    public event Action<string, string> StandingIdle;

    public event Action<IReadOnlyList<(string Code, string Name)>> StandingOwned;

    public event Action<string, string> StandingSeen;

    public event Action<string> StandingReply;

    public event Action<string> UpdateNeeded;

    public static bool IsFamilyCode(string code)
    {
        // A null code returns false instead of reaching the regex.
        return code != null && Family.IsMatch(code);
    }

    /// <summary>
    /// Empty once the open window has passed, even though _standingOpen still holds its value.
    /// </summary>
    private string StandingOpenNow => DateTime.UtcNow < _standingOpenUntil ? _standingOpen : "";

    // Takes the wire dictionary unchanged: the frame is already the dictionary the relay is sent.
    public bool StandingAsk(IReadOnlyDictionary<string, object> msg)
    {
        // A missing or non-string type, or a type outside StandingAsks, returns false without
        // sending. NoteStandingAsk runs only once the message has been queued.
        if (!msg.TryGetValue("type", out var type) || type is not string t || !StandingAsks.Contains(t))
        {
            return false;
        }
        var sent = false;
        Run(fx =>
        {
            sent = !_dev && Send(msg);
            if (sent)
            {
                NoteStandingAsk(msg);
            }
        });
        return sent;
    }

    public bool SendStandingResult(string code, long flight, int? ms, int? points)
    {
        var sent = false;
        Run(fx =>
        {
            if (_dev) return;
            var msg = new Dictionary<string, object>
            {
                ["type"] = "standing_result",
                ["code"] = code,
                ["flight"] = flight,
                ["name"] = CallSign,
            };
            // The time and points are added only when they have values.
            if (ms is { } time)
            {
                msg["ms"] = time;
            }
            if (points is { } score)
            {
                msg["points"] = score;
            }
            sent = Send(msg);
        });
        return sent;
    }

    public bool SendSeriesResult(SeriesTag tag, int leg, string state, int? points, int? fpm, bool crashed, string why = "")
    {
        var sent = false;
        Run(fx =>
        {
            if (_dev) return;
            var msg = new Dictionary<string, object>
            {
                ["type"] = "standing_series_result",
                ["code"] = tag.Code,
                ["id"] = tag.Id,
                ["flight"] = tag.Flight,
                ["leg"] = leg,
                ["state"] = state,
                ["crashed"] = crashed,
                ["name"] = CallSign,
            };
            if (points is { } score)
            {
                msg["points"] = score;
            }
            if (fpm is { } rate)
            {
                msg["fpm"] = rate;
            }
            // A reason is sent only when it is non-empty, and it is cut to 90 characters.
            if (why.Length > 0)
            {
                msg["why"] = why.Length > 90 ? why.Substring(0, 90) : why;
            }
            sent = Send(msg);
        });
        return sent;
    }
}
