namespace ZensaVio.App.Modules;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZensaVio.Group;
using ZensaVio.Sim;

public sealed partial class ChallengeModule {
	/// <summary>
	/// Runs once per tick: folds a solo run into the group state, works out the on-leg, scores it,
	/// pushes answer and score to the trip, and posts the challenge panel only when its serialized
	/// payload changed.
	/// </summary>
	public void Tick(GroupState gs, bool inAircraft, bool pageOpen, DateTime now) {
		var soloRun = Solo;
		var onSolo = false;
		if (soloRun is not null && gs.Code.Length == 0 && gs.Phase == "none") {
			// A solo run past its time is over.
			if (now > soloRun.Until && !soloRun.Done) {
				soloRun.Done = true;
				Solo = null;
				SoloFinished?.Invoke(soloRun, null);
			} else if (!soloRun.Done) {
				onSolo = true;
				gs = gs with {
					Code = soloRun.Code,
					FlightPlan = soloRun.Route,
					Challenge = soloRun.Def,
					ChallengeLegs = soloRun.Legs.Count >= 2 ? soloRun.Legs : [],
					ChallengeScores = [],
					ChallengeMines = [],
				};
				_answers[soloRun.Def.Id] = true;
			}
		}
		// With no group code the challenge is ignored even if the state still carries one; a solo
		// run has already put its own code in place above.
		var d = gs.Code.Length == 0 ? null : gs.Challenge; // a saved challenge in a group with none running is not one
		// A single leg is not treated as a list of legs: fewer than two leaves legs empty and the
		// challenge itself is the on-leg.
		var legs = d is null || gs.ChallengeLegs.Count < 2 ? (IReadOnlyList<ChallengeDef>)Array.Empty<ChallengeDef>() : gs.ChallengeLegs;
		// A QUICK challenge and a HUNT each run their own view; a view whose
		// challenge is gone is closed.
		var qv = _quickView;
		// Computed before the view is cleared below, so QuickHeld sees whether a quick view was
		// just closed on this tick.
		var wasQuick = qv is not null && qv.Def.Id != d?.Id && (d is null || !gs.ChallengeLegs.Any(x => x.Id == qv.Def.Id));
		var qv2 = _quickView;
		if (qv2 is not null && qv2.Def.Id != d?.Id && (d is null || !gs.ChallengeLegs.Any(x => x.Id == qv2.Def.Id))) { _quickView = null; QuickOver(qv2); }
		var hv = _huntView;
		var wasHunt = hv is not null && hv.Def.Id != d?.Id;
		var hv2 = _huntView;
		if (hv2 is not null && hv2.Def.Id != d?.Id) { _huntView = null; HuntOver(hv2); }
		QuickHeld(d, wasQuick, wasHunt);
		var take = _tracker.TakeReading();
		if (take is not null) RaceReading?.Invoke(take.Value);
		if (_tracker.TakeParLine() is { Length: > 0 } line) {
			_log.Invoke("info", line);
			RaceSamples.Note(line);
		}
		if (gs.Code.Length == 0 && !onSolo) ForgetLastRace();

		// A challenge just gone is carried a moment longer.
		if (!onSolo && d is null && _carryUntil > now && _tripId.Length > 0) return;
		// The same trip coming back inside the carry window ends the carry, and answer and score
		// are re-sent.
		if (d is not null && d.Id == _tripId && _carryUntil != DateTime.MinValue) {
			_carryUntil = DateTime.MinValue;
			_sentRev = -1;
			_answerSent = "";
		}
		// A different challenge (or none) clears the tracking state.
		if ((d?.Id ?? "") != _tripId) {
			_tripId = d?.Id ?? "";
			_leg = -1;
			_legDone.Clear();
			_recordView = null;
			_doneViews.Clear();
		}

		// With legs, the on-leg index comes from the relay when the group has teams, else from
		// OnLeg; without legs the challenge itself is tracked.
		var c = legs.Count > 0
			? legs[gs.Teams.Count > 0 ? RelayLeg(gs, legs, now) : OnLeg(gs, legs, now)]
			: d;
		_tracker.Set(c);
		_tracker.HuntClockTick(now);
		if (c is not null && gs.Teams.Count > 0) RelayBaton(gs, legs, c, now);
		// A NEW leg's answer and score go out again.
		if (c is not null && c.Id != _seenId) {
			_seenId = c.Id;
			_seenAt = now;
			_sentRev = -1;
			_answerSent = "";
		}
		// After a reseat the revision and answer markers are reset so both go out again.
		if (_reseated) {
			_reseated = false;
			_sentRev = -1;
			_answerSent = "";
		}

		if (gs.Code != _flightCode) {
			// Moving to the code recorded in _movedTo keeps the aside and hunt state; any other
			// change of flight drops them.
			if (_flightCode.Length > 0 && gs.Code != _movedTo) {
				_aside = null; // it belonged to the one just gone
				_asideOnRelay = false;
				_huntSettled = null;
				_huntStarted = null;
				_huntLiveId = "";
			}
			_flightCode = gs.Code;
			_flightJoinedAt = now;
			_flightOptedOut = false;
			_movedTo = "";
		}
		// The implicit "in" is only set when the pilot hasn't opted out of this flight and
		// JoinCardS seconds have passed since joining it.
		if (d is not null && !onSolo && gs.Code.Length > 0) {
			// One answer a flight, for everything: no answer after the join
			// card's time counts as "in".
			if (Answer(d) is null && !_flightOptedOut
				&& (now - _flightJoinedAt).TotalSeconds >= JoinCardS) {
				_answers[d.Id] = true;
				_log.Invoke("info", $"group: in for \"{d.Name}\" as for everything this flight (one answer a flight)");
			}
		}
		var said = d is null ? null : Answer(d);
		// No answer yet counts as joined; only an explicit false takes a pilot out.
		var joined = d is not null && said is not false;
		var outOfIt = said is false;
		HasChallenge = d is not null && !onSolo;
		TakingPart = HasChallenge && joined;
		if (!HasChallenge) Counted = null;
		// The challenge is announced once per trip.
		if (d is not null && !onSolo && d.Id != _noticedTrip) {
			_noticedTrip = d.Id;
			_countedNoted.Clear();
			// With no author on the challenge, the group leader is taken as its author, so the
			// leader is "mine" even without a matching pilot name.
			var layer = d.By.Length > 0 ? d.By : (gs.LeaderName ?? "the leader");
			var mine = gs.Pilots.Any(p => p.IsYou && string.Equals(p.Name, layer, StringComparison.OrdinalIgnoreCase))
				|| (gs.IsLeader && d.By.Length == 0);
			if (d.Hunt is not null && legs.Count == 0) Notice?.Invoke(HuntOnWords(gs, d.Hunt, d.By));
			else if (d.IsQuick && d.IsRally) Notice?.Invoke(RallyOnNotice(gs, d));
			else if (d.IsQuick && gs.Teams.Count > 0) Notice?.Invoke(RelayOnNotice(gs));
			else if (d.IsQuick) Notice?.Invoke($"RACE ON  ·  {(mine ? "you laid out" : $"{layer} laid out")} a circuit  ·  follow the arrow to the start arch");
			else if (!gs.IsLeader)
				Notice?.Invoke($"CHALLENGE ON  ·  {d.Name}  ·  you're taking part");
		}
		// The on-leg's instruments are polled only in the aircraft and only
		// for a pilot who is not out.
		_sim.WantInstruments("challenge", c is not null && !outOfIt && inAircraft
			? ChallengeTracker.ValuesFor(c) : SimValues.None);
		if (c is null) {
			_view = null;
			RaceClock = null;
			TickerTick(gs, null, false, null, now);
			HuntClock = null;
			// A flight's own result is kept only while the group state still has results.
			if (gs.Results is null) _held = null;
			if (!pageOpen) return;
			if (_held is { } held) {
				var key = "held|" + held.Item2;
				if (_postedKey != key) {
					_postedKey = key;
					_post("group.challenge", held.Item1);
				}
			} else if (_postedKey != "") {
				_postedKey = "";
				_post("group.challenge", new { open = false }); // a stale overlay goes away
			}
			return;
		}
		if (!inAircraft) _tracker.LeftAircraft(now);
		// A leg that was in the air when the app closed carries on once adopted.
		if (gs.ChallengeMines.FirstOrDefault(s => string.Equals(s.Id, c.Id, StringComparison.OrdinalIgnoreCase)) is { } carried
			&& _tracker.Adopt(carried, CarriedLeg, now) && CarriedLeg?.Id == c.Id) {
			CarriedLeg = null;
			if (_tracker.State == "flying")
				_log.Invoke("info", $"group: the challenge leg {c.Start}-{c.Finish} was in the air when ZENSAVIO closed: it carries on");
		}
		// START and FINISH come from the leg, else from the flight plan.
		// A quick challenge carries its own course instead: its arch then its gate.
		var r = c.Start.Length > 0 ? c.Start : gs.FlightPlan.FirstOrDefault() ?? "";
		var u = c.Finish.Length > 0 ? c.Finish : gs.FlightPlan.LastOrDefault() ?? "";
		var from = Fix(r);
		var fin = Fix(u);
		var plan = (gs.Route is { Count: >= 2 } rich ? rich.Select(x => (x.Lat, x.Lon))
			: gs.FlightPlan.Select(Fix).Where(x => x is not null).Select(x => x!.Value)).ToList();
		if (c.IsQuick) {
			// Empty start and finish codes also skip the gate lookup and the wrong-airport check,
			// which needs a finish code.
			r = u = ""; // the course is the arch and the gate
			from = (c.Course[0].Lat, c.Course[0].Lon); fin = (c.Course[^1].Lat, c.Course[^1].Lon);
			plan = [.. c.Course.Select(p => (p.Lat, p.Lon))];
		}
		// A hunt has one point as both start and finish and no route line.
		if (c.Hunt is not null) { r = u = ""; from = fin = (c.Hunt.Lat, c.Hunt.Lon); plan = []; }
		var lead = gs.IsLeader ? null : gs.Traffic.FirstOrDefault(t => t.IsLeader && !t.Stale);
		(double, double)? gap = lead is null ? null : (lead.Lat, lead.Lon);
		// Missing fixes become NaN coordinates rather than a null place.
		_tracker.SetPlaces(new ChallengeTracker.Places(
			from?.Item1 ?? double.NaN, from?.Item2 ?? double.NaN,
			fin?.Item1 ?? double.NaN, fin?.Item2 ?? double.NaN, plan, gap,
			[.. gs.Traffic.Where(t => !t.Stale).Select(t => (t.Lat, t.Lon))], r, u,
			GatesOf?.Invoke(r, u) ?? []));
		var now2 = _tracker.Snapshot(now);
		Counted = !onSolo ? CountedWords(d, c, legs, now2, outOfIt) : null;
		var fresh = _tracker.TakeFresh();
		if (joined && fresh.Count > 0) Popup?.Invoke(fresh[^1]);
		// The answer goes to the trip once the first-send delay has passed.
		var firstSend = now - _seenAt >= FirstSendAfter;
		var answered = outOfIt ? "out" : "in";
		// The sent marker is only updated when the send succeeds, so a failed send is retried on
		// the next tick after the first-send delay.
		if (firstSend && _answerSent != $"{d.Id}|{answered}" && (onSolo || _group.SendChallengeAnswer(d.Id, answered))) _answerSent = $"{d.Id}|{answered}";
		// The wrong-airport check runs at most once per leg, at most every 2 seconds, airborne
		// below 3000 ft AGL and within 12 nm of the finish.
		if (joined && now2 is not null && now2.State == "flying" && fin is not null && _wrongFieldSaid != c.Id
			&& RunwaysOf is not null && u.Length > 0 && (now - _wrongFieldLookAt).TotalSeconds >= 2d
			&& _sim.LastInstruments is { OnGround: false } airb && double.IsFinite(airb.Agl) && airb.Agl < 3000d
			&& Challenges.Nm(airb.Lat, airb.Lon, fin.Value.Item1, fin.Value.Item2) <= 12d) {
			_wrongFieldLookAt = now;
			// The finish field's runway names are looked up only here, low
			// and near the finish.
			var names = AirportCheck?.Invoke(u).Item3 ?? [];
			if (names.Count > 0 && !ChallengeTracker.LinedUp(RunwaysOf(u), airb.Lat, airb.Lon, airb.HdgTrue)
				&& names.FirstOrDefault(n => Challenges.Wrong(n, airb.Lat, airb.Lon)) is { } onWords) {
				_wrongFieldSaid = c.Id;
				_log.Invoke("info", $"group: lined up on {onWords}, not the leg's finish {u}: said over the sim");
				Notice?.Invoke($"CHECK THE AIRPORT  ·  you're lined up on {onWords}, this leg finishes at {u}");
			}
		}
		// HashSet.Add returns false for a leg already announced, so each leg is announced as
		// counted only once per trip.
		if (now2 is not null && joined && !onSolo && now2.State == "final" && _countedNoted.Add(c.Id)) {
			var counted = legs.Count > 0 ? $"LEG {legs.ToList().FindIndex(x => x.Id == c.Id) + 1} COUNTED" : "CHALLENGE COUNTED";
			// the time for a time challenge, the points otherwise
			string figure;
			if (c.How == "time") {
				var ms = ScoreOf("", c.Id, now2, now).Ms ?? Challenges.TimeOf(c, ScoreOf("", c.Id, now2, now));
				// A time of 3600000 ms or more shows hours: 3723456 ms reads "1:02:03.456", 83456
				// ms reads "1:23.456".
				figure = ms is { } lb
					? TimeSpan.FromMilliseconds(lb).ToString(lb >= 3600000 ? @"h\:mm\:ss\.fff" : @"m\:ss\.fff") : "";
			} else {
				// A leading "+" is shown only when points are positive and the challenge has no
				// base score.
				figure = now2.Points is { } pb ? $"{(pb > 0 && c.Base == 0 ? "+" : "")}{pb} {(pb == 1 ? "point" : "points")}" : "";
			}
			LegCounted?.Invoke(figure.Length > 0 ? $"{counted}  ·  {figure}" : counted);
		}
		// Push the newest result to the trip, paced, when it changed (or
		// on the half-minute while airborne).
		if (now2 is not null && joined && firstSend
			&& (_tracker.Rev != _sentRev || (now2.State == "flying" && now - _sentAt > TimeSpan.FromSeconds(30)))
			&& (onSolo ? SoloSend(now2) : _group.SendChallengeScore(ChallengeTracker.Payload(now2))))
		{
			_sentRev = _tracker.Rev;
			_sentAt = now;
		}

		var rows = gs.ChallengeScores.Where(s => s.Id == c.Id).ToList();
		var you = gs.Pilots.FirstOrDefault(p => p.IsYou)?.Name ?? "You";
		if (now2 is not null && joined) rows.Add(ScoreOf(you, c.Id, now2, now));
		// The rows in rank order; unplaced rows last, nearest first.
		var view = Challenges.Rank(c, rows, gs.LeaderName).Select(x => RowOf(x.Place, x.Score, x.Name == you && joined,
			x.Name == you && joined ? now2?.LeftNm : LeftOf(gs, x.Name, fin)))
			.OrderBy(x => x.Place == 0 ? 1 : 0).ThenBy(x => x.Place).ThenBy(x => x.Place == 0 ? (x.LeftNm ?? 9999) : 0).ToList();
		var standing = rows.Where(s => s.State is "watching" or "out").Select(x => RowOf(0, x, x.Name == you && joined, null)).ToList();
		_view = new ChallengeView(c, joined, view, standing, now2, said.HasValue);
		RaceClock = joined ? _tracker.Clock() : null;
		TickerTick(gs, c, joined, now2, now);
		HuntClock = joined ? _tracker.HuntClock() : null;
		QuickWatch(gs, c, view, standing, now);
		HuntWatch(gs, c, view, standing, now);
		var relay = RelayWatch(gs, legs, d, now);
		// The record view follows the on-leg once it is under way; a leg
		// left behind is kept as done.
		if (legs.Count == 0 || (now2 is not null && now2.State is not ("ready" or "pending"))) {
			if (legs.Count > 0 && _recordView is { } before && before.Def.Id != c.Id) _doneViews[before.Def.Id] = before;
			_recordView = _view;
		} else if (_recordView is { } record && record.Def.Id != c.Id) {
			_recordView = DoneLeg(gs, record, you, now);
		}
		foreach (var id in _doneViews.Keys.ToList()) {
			if (_recordView is null || _recordView.Def.Id != id)
				_doneViews[id] = DoneLeg(gs, _doneViews[id], you, now);
		}
		var counts = Counts(gs, joined);
		var payload = new {
			on = true,
			held = false,
			challenge = Challenges.Payload(c),
			words = Challenges.Words(c),
			by = c.By.Length > 0 ? c.By : gs.LeaderName ?? "",
			finish = u,
			start = r,
			answerId = d.Id,
			leg = legs.Count > 0 ? _leg + 1 : 0,
			legs = legs.Count > 0 ? legs.Select((x, i) => (object)new { id = x.Id, name = x.Name, n = i + 1, on = x.Id == c.Id }).ToArray() : null,
			mine = gs.IsLeader,
			answered = said.HasValue,
			joined,
			flight = gs.Phase == "flight",
			relay,
			waiting = _tracker.WaitingFor,
			answers = new { @in = counts.Item1, @out = counts.Item2, none = counts.Item3, all = counts.Item4 },
			me = now2 is null ? null : new {
				state = now2.State, why = now2.Why, points = now2.Points, ms = now2.Ms, offS = now2.OffS, bms = now2.Bms,
				parKt = now2.ParKt, parFrom = now2.ParFrom, flownS = now2.FlownS, addedS = now2.AddedS, arches = now2.Arches,
				lost = now2.Lost.Select(l => new { text = l.Text, cost = l.Cost, at = l.At }),
				breaking = now2.Breaking, found = now2.Found,
			},
			hunt = HuntPagePart(c, joined, now),
			rows = view.Select(Row),
			watching = standing.Select(Row),
		};
		// The held copy keeps the last live panel with held = true and flight = false, so it can
		// still be shown once the challenge is gone while the group state still has results.
		_held = (new {
			payload.on, held = true, payload.challenge, payload.words, payload.by, payload.finish, payload.start,
			payload.answerId, payload.leg, payload.legs, payload.mine, payload.answered, payload.joined, flight = false,
			payload.relay, payload.waiting, payload.answers, payload.me, payload.hunt, payload.rows, payload.watching,
		}, c.Id);
		if (!pageOpen) return;
		var posted = JsonSerializer.Serialize(payload);
		// The serialized payload doubles as the posted key, so an unchanged panel is never posted
		// twice; the held branch uses a "held|" key instead, so switching between the two always
		// reposts.
		if (posted == _postedKey) return;
		_postedKey = posted;
		_post("group.challenge", payload);
	}
}
