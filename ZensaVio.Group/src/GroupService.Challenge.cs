/*
 * Leader-only handlers that set or restart the group challenge. Each one updates the shared
 * challenge fields, calls ChallengeForget, sends a "challenge" message unless in dev mode, logs
 * the outcome and sets fx.Changed. Accepting replaces the legs, series and teams. Restarting keeps
 * the same legs but gives each of them a new id.
 */
namespace ZensaVio.Group;

//  Presence + landings over a tiny WebSocket relay.

public sealed partial class GroupService : IDisposable
{
    private sealed record SoloStrip(string[] Names, double[] Positions, List<RoutePoint> Route, double Total,
        Dictionary<string, AirportFix> Airports, double[] AllPositions, bool[] Named);

    private void ChallengeAccept(Fx fx, ChallengeDef? c, IReadOnlyList<ChallengeDef>? legs, SeriesTag? series,
        Func<ChallengeDef, ChallengeDef>? afterRead)
    {
        if (!_isLeader || _code == "") return;
        if (RefuseOffline(fx, "the challenge")) return;
        // Legs are kept only when c is set and there are two or more legs, or one leg plus a
        // series. At most eight are kept, and each is stamped with CallSign. For example, ten legs
        // give eight, but one leg without a series gives an empty list, so c is used instead.
        _challengeLegs = c != null && legs != null && legs.Count >= 1
            && (legs.Count >= 2 || series != null)
            ? legs.Take(8).Select(l => l with { By = CallSign }).ToList()
            : new List<ChallengeDef>();
        _challenge = _challengeLegs.Count > 0 ? _challengeLegs[0] : c == null ? null : c with { By = CallSign };
        // A series is dropped whenever there is no challenge.
        _challengeSeries = _challenge == null ? null : series;
        _challengeTeams = null;
        ChallengeForget();
        if (!_dev)
        {
            var sr = _challengeSeries is { } s ? new { code = s.Code, id = s.Id, flight = s.Flight } : null;
            // The multi-leg message also carries the legs and the series. The single form sends a
            // null challenge to clear it.
            if (_challengeLegs.Count > 0)
                Send(new
                {
                    type = "challenge",
                    challenge = QuickRally.Wire(_challenge!),
                    legs = _challengeLegs.Select(QuickRally.Wire).ToArray(),
                    series = sr,
                });
            else
                Send(new { type = "challenge", challenge = _challenge == null ? (object?)null : QuickRally.Wire(_challenge) });
        }
        fx.Log("info", _challenge == null ? "No challenge for this flight."
            : _challengeLegs.Count > 0 ? $"Set a challenge for each of {_challengeLegs.Count} legs."
            : $"Set the challenge \"{_challenge!.Name}\" ({_challenge.How}, {_challenge.Rules.Count} rules).");
        fx.Changed = true;
    }

    //  The race restarts: everyone standing down starts fresh.
    private void ChallengeReload(Fx fx)
    {
        // A challenge that belongs to a series can't be restarted.
        if (!_isLeader || _code == "" || _challenge == null || _challengeSeries != null) return;
        if (RefuseOffline(fx, "the restart")) return;
        // Leg order is kept, so the first leg stays the active challenge.
        _challengeLegs = _challengeLegs.Select(l => l with { Id = NewChallengeId() }).ToList();
        _challenge = _challengeLegs.Count > 0
            ? _challengeLegs[0]
            : _challenge with { Id = NewChallengeId() };
        ChallengeForget();
        if (!_dev)
        {
            // Unlike accept, this message sends the teams instead of the series.
            if (_challengeLegs.Count > 0)
                Send(new
                {
                    type = "challenge",
                    challenge = QuickRally.Wire(_challenge),
                    legs = _challengeLegs.Select(QuickRally.Wire).ToArray(),
                    teams = TeamsPayload,
                });
            else
                Send(new { type = "challenge", challenge = QuickRally.Wire(_challenge) });
        }
        fx.Log("info", $"Restarted the challenge \"{_challenge.Name}\": everyone's scores start again.");
        fx.Changed = true;
    }
}
