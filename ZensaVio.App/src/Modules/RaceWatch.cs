using System;
using System.Collections.Generic;
using System.Linq;
using ZensaVio.Group;

namespace ZensaVio.App.Modules;

/// <summary>
/// The referee an Air Race is flown by, and nothing else.
/// </summary>
/// <remarks>
/// One gate stands ahead at a time, numbered down the course. Getting through
/// it calls the next, and a plane on the ground is set on the nearest gate
/// ahead to start from.
///
/// A race read over from a reset starts at its first gate, and when that gate
/// is the start arch it counts crossed from either side. A jump of more than
/// <see cref="JumpNm"/> between two reads is not a crossing: the count is set
/// on the first gate ahead of the plane instead.
///
/// Only legs that hold a start or a finish arch are watched.
/// </remarks>
public sealed class RaceWatch
{
    /// <summary>The kinds an Air Race gate can be saved as.</summary>
    public static bool IsRaceGate(MarkerSpot s) =>
        s.Kind is "start" or "towers" or "finish";

    /// <summary>
    /// Fingerprint of the gate list last seen; a change in it resets the count, so an edited or
    /// reloaded course starts over.
    /// </summary>
    private string _sig = "";
    private int _next = -1;
    private int _leg = -1;
    private ValueTuple<double, double>? _last;
    private bool _waitGround;
    private bool _restart;
    private bool _eitherWay = true;
    private bool _anySide;
    private readonly RouteMarkers.Progress _along = new();

    /// <summary>How far apart two reads can be and still be one stretch of flying.</summary>
    public const double JumpNm = 5;

    public sealed record Step(
        MarkerSpot? Gate, string Name, bool NewRace, bool Finished,
        string Passed = "", bool Wide = false, string PassedKey = "");

    /// <param name="restart">
    /// The race is about to be read over, so its first run may be a start
    /// crossed the wrong way. See <see cref="Reset"/>.
    /// </param>
    /// <param name="eitherWay">
    /// Whether the start arch of a race read over counts crossed from either side.
    /// </param>
    public void Reset(bool restart = false, bool eitherWay = true)
    {
        (_sig, _next, _leg, _last, _waitGround, _restart, _eitherWay, _anySide) =
            ("", -1, -1, null, false, restart, eitherWay, false);
        _along.Reset();
    }

    /// <summary>
    /// The gate to call next, swinging through one's every crossing.
    /// </summary>
    /// <remarks>
    /// The gate to call is found by where the plane is, not by a count of
    /// crossings, so a swing off course re-anchors to the nearest gate ahead.
    ///
    /// <para>Racing gates only are counted, and only on legs that hold a start
    /// or a finish arch.</para>
    /// </remarks>
    public Step Next(MarkerCourse? course, double lat, double lon, bool onGround)
    {
        // A leg only counts as raced when it holds a start or a finish arch. Tower gates on any
        // other leg are left out.
        var raceLegs = course?.Spots.Where(s => s.Kind is "start" or "finish").Select(s => s.Leg)
            .ToHashSet() ?? new HashSet<int>();
        var gates = course?.Spots.Where(s => IsRaceGate(s) && raceLegs.Contains(s.Leg))
            .OrderBy(s => s.AlongNm).ToList() ?? new List<MarkerSpot>();
        if (gates.Count == 0 || !double.IsFinite(lat) || !double.IsFinite(lon))
        {
            if (gates.Count == 0)
                (_sig, _next, _leg, _last, _waitGround, _restart, _anySide) = ("", -1, -1, null, false, false, false);
            return new Step(null, "", false, false);
        }

        // Coordinates are rounded to five places, so only a real move of a gate counts as a
        // different course.
        var sig = string.Join(";", gates.Select(g => $"{g.Key}@{g.Lat:0.00000},{g.Lon:0.00000}"));
        var mine = _along.Along(course!, lat, lon, onGround);
        if (sig != _sig)
        {
            _sig = sig;
            _last = null;
            _waitGround = false;
            _leg = -1;
            // A race read over from a reset starts at gate 0 wherever the plane is. Otherwise the
            // count starts on the first gate no more than 0.3 nm behind the plane.
            _next = _restart ? 0 : FirstAhead(gates, mine);
            // The start arch can be taken from either side only on this first run after a reset.
            // The flag clears on the first crossing or on any re-anchor.
            _anySide = _restart && _eitherWay && gates[0].Kind == "start";
            _restart = false;
        }
        // A crossing has to come in one read from roughly where the last did.
        var last = _last is { } p && LandingTargetMath.Nm(p.Item1, p.Item2, lat, lon) > JumpNm;
        var finished = false;
        var wide = false;
        string passed = "", passedKey = "";

        var start = false;
        // Touching down ends the wait that follows a finish, so the next race can be called.
        if (onGround) _waitGround = false;
        if (onGround)
        {
            // A plane down near a gate behind the count puts the count on that
            // gate's own run.
            var here = mine;
            // Allows 0.3 nm behind the plane, the same slack FirstAhead uses. It is used only when
            // the count has run off the end or was never set.
            var mayRestart = gates.FindIndex(g => g.AlongNm >= here - 0.3);
            // Only a gate strictly ahead can pull the count back. The count is never moved forward
            // while on the ground.
            var forBack = gates.FindIndex(g => g.AlongNm > here);
            if (_next < 0 || _next >= gates.Count)
            {
                if (mayRestart >= 0) { _next = mayRestart; _leg = -1; _last = null; _anySide = false; }
            }
            else if (forBack >= 0 && forBack < _next)
            {
                _next = forBack;
                _leg = -1;
                _last = null;
                _anySide = false;
            }
        }
        if (_last is { } prev && _next >= 0 && _next < gates.Count)
        {
            var g = gates[_next];
            var gate = new ChallengeTracker.Gate(g.Kind, g.Lat, g.Lon, g.Hdg, 0, 0, "");
            var fr = ChallengeTracker.GateFrame(gate, prev.Item1, prev.Item2);
            var now = ChallengeTracker.GateFrame(gate, lat, lon);
            var u = fr.Item1;
            var u2 = now.Item1;
            // Where the track meets the line of the gate, found from the two
            // polls: the length across is linear along the track inside a poll,
            // so its zero falls between them.
            var t = u2 - u <= 0 ? 1 : -u / (u2 - u);
            var sideOff = Math.Abs(fr.Item2 + (now.Item2 - fr.Item2) * t);
            // Crossing back from the far side counts only for the first run of
            // a race read over.
            var raised = (u < 0 && u2 >= 0) || (_anySide && u >= 0 && u2 < 0);
            // 1852 m is one nautical mile. A crossing further out along the line than that is not
            // taken as this gate.
            if (raised && sideOff <= 1852)
            {
                passed = NameOf(gates, _next);
                passedKey = g.Key;
                // A crossing outside the gate's half-width plus 10 m still advances the count but
                // is reported as missed. The half-width is 60 m when the kind has no size.
                wide = sideOff > (RouteMarkers.GateSize(g.Kind)?.Item1 ?? 60) + 10;
                _next++;
                start = true;
                _anySide = false;
                // After a finish no gate is called until the plane has been on the ground.
                if (g.Kind == "finish") { finished = true; _waitGround = true; }
            }
        }
        // A jump is ignored when a crossing was counted in the same read.
        if (last && !start)
        {
            // Whatever moved the plane so far between two reads is not a
            // crossing, so the count is set on the first gate ahead of it.
            if (_next < 0 || _next >= gates.Count) _leg = -1;
            // This can be -1 when every gate is behind the plane, which leaves nothing called.
            _next = FirstAhead(gates, mine);
        }
        _last = (lat, lon);
        if (_next < 0 || _next >= gates.Count || _waitGround)
            return new Step(null, "", false, finished, passed, wide, passedKey);

        var cur = gates[_next];
        // NewRace is raised whenever the called gate's leg differs from the last one called,
        // including the first call after any reset of _leg.
        var nr = cur.Leg != _leg;
        _leg = cur.Leg;
        return new Step(cur, NameOf(gates, _next), nr, finished, passed, wide, passedKey);
    }

    /// <summary>The first gate ahead of the plane.</summary>
    private static int FirstAhead(List<MarkerSpot> gates, double mine) =>
        gates.FindIndex(g => g.AlongNm >= mine - 0.3);

    /// <summary>
    /// What gets spoken of a crossing.
    /// </summary>
    /// <remarks>
    /// A missed gate is lowercased into a sentence on its own, and a crossing
    /// says what it cleared and what is up next in one breath.
    /// </remarks>
    public static (string Text, string Tone)? Notice(Step s)
    {
        if (s.Passed.Length > 0)
        {
            var miss = s.Wide ? $"Missed {Lower(s.Passed)}" : s.Finished ? "Through the finish arch" : "";
            var next = s.Gate is not null ? $"{s.Name} next" : "";
            // Missed and next are joined with a middle dot. A plain tower pass with nothing next
            // yields no notice.
            var text = miss.Length > 0 && next.Length > 0 ? $"{miss} · {next}" : miss.Length > 0 ? miss : next;
            return text.Length == 0 ? null : (text, s.Wide ? "bad" : "good");
        }
        return s.NewRace && s.Gate is not null ? ($"{s.Name} next", "good") : null;
    }

    private static string Lower(string name) =>
        name.StartsWith("Gate ", StringComparison.Ordinal) ? $"gate {name[5..]}" : $"the {name.ToLowerInvariant()}";

    public static string NameOf(IReadOnlyList<MarkerSpot> gates, int i)
    {
        var g = gates[i];
        if (g.Kind == "start") return "Start arch";
        if (g.Kind == "finish") return "Finish arch";
        var leg = gates.Where(x => x.Leg == g.Leg && x.Kind == "towers").ToList();
        // Towers are numbered within their own leg in along-course order, for example "Gate 2 of
        // 5".
        return $"Gate {leg.IndexOf(g) + 1} of {leg.Count}";
    }
}
