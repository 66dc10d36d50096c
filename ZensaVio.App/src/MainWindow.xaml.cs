using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using VoiceLink.Config;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Overlay;
using ZensaVio.Sim;

using System.Text.Json;

namespace ZensaVio.App
{
    public partial class MainWindow : Window
    {
        /// <summary>A deck button pressed on a cockpit control: a sim event, an L-var or one of the aircraft's input events, toggled between its on and off values.</summary>
        private void DeckCockpitPress(JsonElement a, Action<bool, string> done)
        {
            static string S(JsonElement o, string p) =>
                o.ValueKind == JsonValueKind.Object && o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // The endpoints weigh ON / OFF and only on one named control: the actions answer "that endpoint isn't learned".
            static double? N(JsonElement o, string p) =>
                o.ValueKind == JsonValueKind.Object && o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
            var aircraft = S(a, "aircraft");
            var input = S(a, "input");
            double? toggleA = N(a, "on");
            // Without a numeric, finite on value or a recognised cockpit name nothing is sent; a
            // missing off value falls back to 0.
            if (toggleA is not { } onA || !DeckModule.CockpitName(input)) { done(false, "NOT LEARNT"); return; }
            double offA = N(a, "off") ?? 0;
            // The sim checks come after the learned check, so an unlearned button reports that
            // before any connection state.
            if (!_sim.Connected) { done(false, "NO SIM"); return; }
            if (!_sim.InFlight) { done(false, "NOT IN AIRCRAFT"); return; }
            if (CockpitSimEvents.Contains(input))
            {
                // The on value must fit the 32-bit parameter, read as either signed or unsigned;
                // anything outside is refused rather than wrapped.
                if (onA is < int.MinValue or > uint.MaxValue) { done(false, "NOT SENT"); return; }
                var sims = new List<uint>();
                if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("pre", out var pv) && pv.ValueKind == JsonValueKind.Array)
                    foreach (var p in pv.EnumerateArray().Take(2))
                        if (p.ValueKind == JsonValueKind.Number && p.TryGetUInt32(out var d)) sims.Add(d);
                // Rounding first means an on value of 2.6 sends 3; the "pre" parameters, at most
                // two, go ahead of it in the order given.
                var round = (long)Math.Round(onA);
                // A negative on value is sent as the two's-complement bit pattern of its int, so
                // -1 goes out as 4294967295.
                sims.Add(round < 0 ? (uint)(int)round : (uint)round);
                // The first two characters of the input name are dropped before it reaches the sim
                // as the event name.
                if (!_sim.Send(input[2..], [.. sims])) { done(false, "NOT SENT"); return; }
                // The stick's own next report carries the throttle's position; the echo keeps the box from snapping back over it.
                _cockpitLvarAt = DateTime.UtcNow.AddMilliseconds(250);
                done(true, "");
                return;
            }
            if (CockpitLvar(input))
            {
                var batch = new List<string> { input };
                if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("also", out var al) && al.ValueKind == JsonValueKind.Array)
                    foreach (var o in al.EnumerateArray().Take(6))
                        if (o.ValueKind == JsonValueKind.String && o.GetString() is { } extra && DeckModule.CockpitName(extra) && CockpitLvar(extra)) batch.Add(extra);
                if (aircraft != "*")
                {
                    var now = "";
                    lock (_inputsLock)
                        if (_aircraftInputs is { } cur && cur.flown == _flownTitle) now = cur.aircraft;
                    // An unknown current aircraft lets the press through; only a known, different
                    // one refuses it.
                    if (now.Length > 0 && now != aircraft) { done(false, "OTHER AIRCRAFT"); return; }
                }
                // A press toggles: back to off when the last value set is already the on value, else to on.
                double? last;
                lock (_cockpitLock) last = _cockpitValues.TryGetValue(input, out var lv) ? lv : null;
                // Values within 0.001 of the on value count as on, so a float read back as 0.9999
                // still toggles to off.
                var set = last is { } l && Math.Abs(l - onA) < 0.001 ? offA : onA;
                foreach (var code in batch)
                    if (!_sim.Set(code, "number", set)) { done(false, "NOT SENT"); return; }
                // Only the main input's value is held; the extra L-vars follow it and are not
                // tracked.
                lock (_cockpitLock) _cockpitValues[input] = set; // held for the verify read and the echo
                // The 250 ms window is shared with the sim-event path, and a later press moves it
                // on.
                _cockpitLvarAt = DateTime.UtcNow.AddMilliseconds(250);
                _voice.Say("info", $"deck: {string.Join(" + ", batch)} set to {set:0.###}");
                done(true, "");
                return;
            }
            (string flown, string aircraft, Dictionary<string, ulong> events)? known = null;
            lock (_inputsLock)
                if (_aircraftInputs is { } cur && cur.flown == _flownTitle) known = cur;
            if (known is not { } current)
            {
                // The list it sets from has left with the aircraft that wrote it: ask for a fresh one and say so.
                ListAircraftControls((_, _) => { });
                done(false, "ONE MOMENT");
                return;
            }
            // Unlike the L-var path, an aircraft of "*" does not pass this check.
            if (current.aircraft != aircraft) { done(false, "OTHER AIRCRAFT"); return; }
            if (!current.events.TryGetValue(input, out var id)) { done(false, "NOT FOUND"); return; }
            double? held;
            lock (_cockpitLock) held = _cockpitValues.TryGetValue(input, out var hv) ? hv : null;
            var value = held is { } h && Math.Abs(h - onA) < 0.001 ? offA : onA;
            if (!_sim.SetInputEvent(new SimInputEvent(input, id), value)) { done(false, "NOT SENT"); return; }
            // The watch only reports identities it has subscribed, so the value is only held for those.
            lock (_cockpitLock) if (_cockpitWatched.ContainsKey(id)) _cockpitValues[input] = value;
            _voice.Say("info", $"deck: {current.flown}'s {input} set to {value:0.###}");
            done(true, "");
        }

        private void InSimSay(string level, string text) => _voice.Say(level, "insim: " + text);

        /// <summary>Whether route markers are offered. The leader's marker plan goes to the group once per group code and marker key;
        /// `_mkSharedCode` and `_mkSharedKey` hold what was last sent.</summary>
        private static bool MarkersOffered =>
            true;

        private void ShareMarkersTick()
        {
            if (!MarkersOffered) return;
            var gs = _group.Snapshot();
            // Race cleanup runs on every tick, also for members who are not leading.
            DropRaceTick(gs.Phase == "flight");
            // Clearing the shared code makes the plan go out again once this member leads a group.
            if (!gs.IsLeader || gs.Code.Length == 0) { _mkSharedCode = ""; return; }

            var own = MarkerPlan.For(gs.FlightPlan, _app.InSimMarkerPlans, _app.InSimMarkers);
            var gm = own == null ? null : new GroupMarkers(own.Airports, own.At, own.Legs);
            // Sending is skipped while neither the group nor the marker key has changed, so a tick
            // repeats nothing.
            if (_mkSharedCode == gs.Code && _mkSharedKey == (gm?.Key ?? "")) return;
            // A null plan is sent only to retract one already shared in this group.
            if (_mkSharedCode != gs.Code && gm == null) { _mkSharedCode = gs.Code; _mkSharedKey = ""; return; } // this group being led from a cleared slate: nothing to say to the other members
            // A failed share leaves the last-sent values alone, so the next tick tries again.
            if (!_group.ShareMarkers(gm)) return;
            _mkSharedCode = gs.Code;
            _mkSharedKey = gm?.Key ?? "";
            InSimSay("info", gm == null ? "the group's markers: none" : "your markers went to the group: " + string.Join("-", gm.Airports));
        }

        /// <summary>The race marker leaves the plans once its leg has been flown.</summary>
        private void DropRaceTick(bool flying)
        {
            // The first call after start also sweeps race legs from remembered plans, once per
            // run.
            bool landed = _mkWasFlying && !flying, first = !_mkRaceCleaned;
            _mkWasFlying = flying;
            _mkRaceCleaned = true;
            var changed = false;
            if (first && _app.InSimMarkerPlans.Any(p => p.Legs.Contains("race"))) // a race marker saved in a remembered plan
            {
                // Plans left with no markers once the race is gone are dropped entirely.
                _app.InSimMarkerPlans = _app.InSimMarkerPlans.Select(p => p.WithoutRace()).Where(p => p.Any).ToList();
                changed = true;
            }
            if (landed || (first && !flying)) // a start on the ground is treated as a landing
            {
                var own = _app.InSimMarkers;
                if (own != null && own.Legs.Contains("race"))
                {
                    var kept = own.WithoutRace();
                    _app.InSimMarkers = kept.Any ? kept : null;
                    changed = true;
                }
            }
            if (!changed) return;
            SaveApp();
            PushMarkers();
        }

        /// <summary>The app's own route markers: replaces the current plan, says so and sends it again.</summary>
        private void SetMarkerPlan(JsonElement msg)
        {
            var plan = MarkerPlan.Clean(List(msg, "airports"), List(msg, "at"), List(msg, "legs"));
            if (plan == null) return;
            var was = _app.InSimMarkers;
            // The outgoing plan is remembered only if it was flown and no remembered plan has the
            // same legs, which avoids duplicates.
            if (was != null && was.Any && WasFlown(was) && !_app.InSimMarkerPlans.Any(p => p.Legs.SequenceEqual(was.Legs))) MarkerPlan.Remember(_app.InSimMarkerPlans, was.Airports, was);
            // An empty clean plan clears the current markers instead of storing an empty one.
            _app.InSimMarkers = plan is { Any: true } ? plan : null;
            if (plan != null && WasFlown(plan)) MarkerPlan.Remember(_app.InSimMarkerPlans, plan.Airports, plan);
            SaveApp();
            InSimSay("info", plan is not { Any: true } ? "route markers: none set"
                : $"route markers set for {string.Join("-", plan.Airports)}: at the airports {string.Join(",", plan.At.Select(k => k.Length > 0 ? k : "-"))}, along the legs {string.Join(",", plan.Legs.Select(k => k.Length > 0 ? k : "-"))}");
            _inSim?.Tick();
            PushMarkers();
        }

        private void PushMarkers()
        {
            if (_inSim == null) return;
            Post("insim.markers", new
            {
                active = MarkersOffered,
                kinds = RouteMarkers.Kinds.Select(k => new { k.Key, k.Name, k.Note, airport = k.Airport, route = k.Route }).ToArray(),
                mine = _app.InSimMarkers,
                plans = _app.InSimMarkerPlans,
                state = _inSim.MarkersState()
            });
        }

        private void PushPing()
        {
            var p = _inSim?.MapPing;
            // An expired ping posts null, which clears it on the page.
            Post("insim.ping", p is { } x && x.until > DateTime.UtcNow
                ? new { lat = x.lat, lon = x.lon, callsign = x.callsign, canSee = x.canSee, until = new DateTimeOffset(x.until).ToUnixTimeMilliseconds() }
                : null);
        }

        private void PushTarget()
        {
            var t = _inSim?.TargetState();
            Post("insim.target", t is { } x
                ? new { target = true, callsign = x.callsign, vehicle = x.vehicle, distanceNm = x.distanceNm, brgDeg = x.brgDeg, eta = x.eta, gap = x.gap, ahead = x.ahead, behind = x.behind }
                : null);
            var b = _inSim?.TargetBoard();
            Post("insim.targetBoard", b is { } y
                ? new { group = _group.Snapshot().Code, live = y.live, sub = y.sub, bearing = y.bearing, eta = y.eta,
                        my = y.my.Select(x => new { id = x.id, name = x.name, nm = Math.Round(x.nm, 1), code = x.code }).ToArray(),
                        board = y.board.Select(w => new { name = w.name, lost = w.lost }).ToArray() }
                : null);
        }

        /// <summary>The folder holding the sim's livery packages, looked up again after 30 seconds, or null when it can't be read.</summary>
        private string? LiveryPackage(bool fresh = false)
        {
            if (fresh || DateTime.UtcNow - _liveryPackageAt > TimeSpan.FromSeconds(30))
            {
                // Only read and permission failures are caught; any other exception propagates to
                // the caller.
                try { _liveryPackage = LiveryWriter.PackageFolder(_hangar.Service.Installs); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _liveryPackage = null; }
                _liveryPackageAt = DateTime.UtcNow;
                // Cached written checks describe the old folder, so they are dropped whenever the
                // folder is looked up again.
                _liveryWritten.Clear(); // the folder may have moved between those two answers
            }
            return _liveryPackage;
        }

        /// <summary>What Fly puts under the callsign: the group's own look, and the code it has been written under (never a guess).</summary>
        private (string pack, string written) LiveryCodeFor(GroupState gs)
        {
            // A member is handed the shared standing's look under the standing's code, which is not the member's own.
            var scode = gs.Standing?.Code;
            // A standing code wins over the group code; a family group code is looked up by its
            // first three characters.
            var code = scode is { Length: > 0 } ? scode : gs.Code.Length > 3 ? LookCode(gs.Code) : gs.Code; // a family code is named by its first three characters
            if (code.Length == 0 || !_app.GroupLiveries.TryGetValue(code, out var l)) return ("", "");
            // The null-forgiving operator assumes the folder is readable whenever a look is
            // remembered.
            var pkg = LiveryPackage()!; // a remembered look implies the app can see the library
            // Written checks are cached per code until the next folder lookup clears them.
            if (!_liveryWritten.TryGetValue(code, out var isWritten)) _liveryWritten[code] = isWritten = LiveryWriter.IsWritten(pkg, code);
            var written = isWritten ? code.ToUpperInvariant() : "";
            return (LiveSlot(pkg, l, written), written);
        }

        /// <summary>The look slots the app manages, loaded once and saved beside the settings.</summary>
        private LookSlots Slots => _slots ??= LookSlots.Load(SlotsFile);

        private static string SlotsFile => Path.Combine(Settings.Dir, "insim-slots.json");

        /// <summary>The slot carrying the group's look; "" until the sim is running and the slot has been painted in it.</summary>
        private string LiveSlot(string pkg, GroupLivery l, string written)
        {
            var run = SimService.RunningPid2024(); // with no sim running no slot is offered
            if (run == 0 || pkg == null) return "";
            var look = LookSlots.KeyOf(l.Lb, l.LbB, l.BannerPic);
            var code = l.Code.ToUpperInvariant();
            // A look already written for this member, and still current, needs no slot.
            if (written.Length > 0 && WrittenIsCurrent(l, look)) return "";
            if (l.Look is null && written.Length == 0) return ""; // no look, carrying no written look of its own: nothing to fit to
            // The look's pictures must all be cached before a slot is painted from them.
            if (look.Split('|', StringSplitOptions.None).Skip(1).Any(id => id.Length > 0 && Library.Cached(id) == null)) { FetchLookPictures(l.Look, null); return ""; }
            var (slot, paint) = Slots.Pick(code, look, run);
            // A picked slot is saved at once so the choice survives a restart.
            if (slot != null) { Slots.Save(SlotsFile); return slot; }
            // One build at a time; a paint that goes unsent is offered again later.
            if (paint == null || _slotBusy) return "";
            // The flag is cleared only on the dispatcher, so no second paint can start while one
            // is running, even after a fault.
            _slotBusy = true;
            // The bytes are read here, before the painting goes off to its own thread.
            var bg = Library.Bytes(l.Lb);
            var loud = Library.Bytes(l.LbB);
            var stripe = Library.Bytes(l.BannerPic);
            var hangarRes = Path.Combine(AppContext.BaseDirectory, "resources");
            var painting = new GroupLivery { Code = code };
            painting.SetLook(l.Look);
            LiveryWriter.OnSta(() => LiveryWriter.PaintSlot(pkg, paint!, painting, hangarRes, InSimSay, bg, loud, stripe)).ContinueWith(t => Dispatcher.BeginInvoke(() =>
            {
                _slotBusy = false;
                // A faulted task is unwrapped to its first inner exception for the message; the
                // slot is not marked painted.
                if (t.IsFaulted) { var e = t.Exception!.InnerException!; InSimSay("error", $"look slot {paint}: painting {code}'s look failed: {e.GetType().Name}: {e.Message}"); return; }
                if (!t.Result.Ok) { InSimSay("warn", "look slot " + paint + ": " + t.Result.Problem); return; }
                Slots.Painted(paint, code, look);
                Slots.Save(SlotsFile);
                HandBackAfter("painting look slot " + paint);
            }));
            return "";
        }

        /// <summary>Whether the group's written pack was built for THIS look: its stamped signature is compared with one made from
        /// the look's current bytes, and the answer is cached per code and look.</summary>
        private bool WrittenIsCurrent(GroupLivery l, string look)
        {
            // A cached answer is reused only while the look key is unchanged; a new look computes
            // the signature again.
            if (_writtenCurrent.TryGetValue(l.Code, out var c) && c.look == look) return c.current;
            // An empty stored signature always counts as not current, without hashing the bytes.
            var current = l.WrittenSig.Length > 0
                && l.WrittenSig == LiveryWriter.Signature(l, null, Library.Bytes(l.Lb), Library.Bytes(l.LbB), Library.Bytes(l.BannerPic));
            _writtenCurrent[l.Code] = (look, current);
            return current;
        }

        /// <summary>Makes the look slots that are not ready yet, in the background, for the next sim start.</summary>
        private void EnsureLookSlots(string pkg)
        {
            // Saving after a sim close keeps slot state on disk even when no slots need making.
            if (Slots.SimClosed()) Slots.Save(SlotsFile);
            if (LookSlots.Names.All(s => LiveryWriter.SlotReady(pkg, s))) return; // typical start: all ready, no need for background work
            var resources = Path.Combine(AppContext.BaseDirectory, "resources");
            _liveryBusy = true;
            LiveryWriter.OnSta(() => LiveryWriter.EnsureSlots(pkg, resources, InSimSay)).ContinueWith(t => Dispatcher.BeginInvoke(() =>
            {
                _liveryBusy = false;
                if (t.IsFaulted) { InSimSay("error", "look slots couldn't be made: " + t.Exception!.InnerException!.GetType().Name + ": " + t.Exception.InnerException.Message); return; }
                // An empty result means nothing new was made, so the slot state is left unsaved.
                if (t.Result.Count == 0) return;
                Slots.Emptied(t.Result);
                Slots.Save(SlotsFile);
                InSimSay("info", "look slots made for the next sim start: " + string.Join(", ", t.Result));
                HandBackAfter("making look slots");
            }));
        }

        /// <summary>Fly's test button: which written look Fly will select for this member. The group's look when it has one; otherwise
        /// the remembered looks that have been written, the shared standing's first, then the most recently seen.</summary>
        private string TestLiveryCode()
        {
            var own = LiveryCodeFor(_group.Snapshot()).written;
            if (own is { Length: > 0 }) return own;
            var pkg = LiveryPackage()!;
            // Owned standing codes sort first, then the most recently seen; a look never seen
            // sorts last.
            foreach (var code in _app.GroupLiveries
                         .OrderByDescending(kv => OwnsStanding(kv.Key)) // the look the shared standing carries group-wide
                         .ThenByDescending(kv => kv.Value.Seen ?? DateTime.MinValue)
                         .Select(kv => kv.Key))
            {
                if (!_liveryWritten.TryGetValue(code, out var written)) _liveryWritten[code] = written = LiveryWriter.IsWritten(pkg, code);
                // The first written code in that order is returned in upper case.
                if (written) return code.ToUpperInvariant();
            }
            return "";
        }

        /// <summary>A group code of two to six ASCII letters or digits, upper-cased; "" for anything else.</summary>
        private static string CleanCode(string? code)
        {
            var c = (code ?? "").Trim().ToUpperInvariant();
            // Lengths outside two to six, or any non-ASCII or punctuation character, yield "".
            return c.Length is >= 2 and <= 6 && c.All(char.IsAsciiLetterOrDigit) ? c : "";
        }

        private LiveryLibrary Library => _library ??= new LiveryLibrary(Places.BaseFromRelay(_app.RelayUrl), Settings.Dir, InSimSay);

        /// <summary>This member's own menu issued these codes to the shared standing.</summary>
        private void NoteStandingOwned(IEnumerable<string> codes)
        {
            foreach (var c in codes) _standingOwned.Add(c);
        }

        /// <summary>Whether this member owns the shared standing under this code: issued here, or the group state says so.</summary>
        private bool OwnsStanding(string code)
        {
            if (_standingOwned.Contains(code)) return true;
            var st = _group.Snapshot().Standing;
            // Codes match case-insensitively, while codes noted by the menu match exactly.
            return st is { Owner: true } && string.Equals(st.Code, code, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The callsign form of a code: a family code is named by its first three characters.</summary>
        private static string LookCode(string code) =>
            GroupService.IsFamilyCode(code) ? code[..3] : code;
    }
}
