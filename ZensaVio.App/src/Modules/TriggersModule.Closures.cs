/*
 * Holds the small captured-state classes behind trigger editing and cockpit learning, plus the
 * routine that replays a recorded cockpit sequence. KeepShared, KeepLearned, KeepSequence and
 * ForgetControl each find a trigger and then one of its steps by id in a TriggerData, and change
 * that step's controls. LearnScope passes the aircraft's control list to the UI thread, where
 * LearnStart publishes a Learning in _learn under _gate, starts watching inputs and arms a
 * one-shot give-up timer. LearnTimeout's callback returns to the UI thread and stops learning only
 * if that same Learning is still current. RunCockpitSequenceAsync asks the host for the current
 * aircraft's controls, waits up to five seconds, and sets each recorded control by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZensaVio.Launcher;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules {
public sealed partial class TriggersModule {
	private sealed partial class KeepShared {
		
		internal void ShareControl(TriggerData d) {
			
			// The predicate is built once and cached in byTrigger, then reused on later calls; the
			// first trigger whose Id matches exactly wins.
			Trigger m = d.Triggers.FirstOrDefault(byTrigger ?? (byTrigger = new Func<Trigger, bool>(IsTrigger)));
			TriggerStep r;
			
			if (m is null) {
				r = null;
			} else {
				
				r = m.Steps.FirstOrDefault(byStep ?? (byStep = new Func<TriggerStep, bool>(IsStep)));
			}
			
			// Single controls belong only on "sim" steps, so any other kind, or a missing trigger
			// or step, leaves the data untouched.
			if (r is null || r.Kind != "sim") {
				return;
			}
			
			{
				if (r.Controls == null) {
					
          				// The ordinal comparer keeps keys that differ only in case as separate
          				// entries.
          				r.Controls = new Dictionary<string, TriggerControl>(StringComparer.Ordinal);
				}
				// The indexer replaces any control already stored under this key rather than
				// throwing as Add would; g supplies the input name and value.
				r.Controls[key] = new TriggerControl {
					Input = g.Item1,
					Value = g.Item2,
					Title = title,
					Shared = true };
				
			}
		}
		
		internal bool IsTrigger(Trigger t) {
			return t.Id == triggerId;
		}
		
		internal bool IsStep(TriggerStep x) {
			return x.Id == stepId;
		}
	}
	
	/// <summary>
	/// Carries one learn request: which trigger and step to fill, the module, and whether it
	/// records a sequence.
	/// </summary>
	private sealed class LearnScope {
		
		public string triggerId;
		
		public string stepId;
		
		public TriggersModule module;
		
		public bool record;
		
		public LearnScope() {
			
		}
		
		internal bool IsTrigger(Trigger t) {
			return t.Id == triggerId;
		}
		
		internal bool IsStep(TriggerStep x) {
			return x.Id == stepId;
		}
		
		/// <summary>
		/// Receives the aircraft's title, key and control list and queues Begin on the UI thread
		/// with BeginInvoke, so it returns without waiting.
		/// </summary>
		internal void OnAircraftControls(string title, string key, IReadOnlyList<SimInputEvent> list) {
			LearnStart a = new LearnStart {
				
				title = title,
				key = key,
				list = list,
				scope = this };
			
			module._ui.BeginInvoke(new Action(a.Begin));
		}
	}
	
	private sealed class LearnStart {
		
		public IReadOnlyList<SimInputEvent> list;
		
		public string key;
		
		public string title;
		
		public LearnScope scope;
		
		public LearnStart() {
			
		}
		
		internal void Begin() {
			LearnTimeout a = new LearnTimeout();
			a.start = this;
			
			// With no controls or an empty key, nothing is stored or watched and the UI is told
			// learning cannot start.
			if (list == null || list.Count <= 0 || key.Length == 0) {
				scope.module._post("learning", new { triggerId = scope.triggerId, stepId = scope.stepId, state = "cannot", message = "The sim didn't list this aircraft's own controls." });
				return;
			}
			
			a.l = new Learning {
				
				Trigger = scope.triggerId,
				Step = scope.stepId,
				Key = key,
				Title = title,
				Record = scope.record };
			
			// Controls are indexed by Hash; a later entry with the same hash overwrites an earlier
			// one.
			foreach (SimInputEvent d in list) {
				a.l.ByHash[d.Hash] = d;
			}
			// Publishing under _gate lets GiveUp later compare _learn with this exact Learning.
			lock (scope.module._gate) {
				scope.module._learn = a.l;
			}
			
			// If the sim refuses to watch, the session ends here and no timer is created.
			if (!scope.module._sim.WatchInputEvents(list, true)) {
				scope.module.StopLearning("the sim can't watch its controls");
				return;
			}
			
			a.l.Since = DateTime.UtcNow;
			// Recording sessions get the longer limit; the give-up message assumes these are 5
			// minutes and 90 seconds.
			// A one-shot timer: Timeout.Infinite stops it repeating.
			a.l.GiveUp = new Timer(new TimerCallback(a.Elapsed), null, (scope.record ? RecordGiveUpS : LearnGiveUpS) * 1000, Timeout.Infinite);
			scope.module._log("info", $"triggers: {(scope.record ? "recording" : "learning")} from the cockpit: watching {list.Count} of {title}'s own controls");
			scope.module._post("learning", new { triggerId = scope.triggerId, stepId = scope.stepId, state = "watching", record = scope.record, name = title, count = list.Count });
		}
	}
	
	private sealed class LearnTimeout {
		
		public Learning l;
		
		public LearnStart start;
		
		public Action giveUp;
		
		public LearnTimeout() {
			
		}
		
		/// <summary>
		/// Timer callbacks run on a pool thread, so GiveUp is marshalled onto the UI thread; its
		/// delegate is cached in giveUp.
		/// </summary>
		internal void Elapsed(object a) {
			start.scope.module._ui.BeginInvoke((Delegate) (giveUp ?? (giveUp = new Action(GiveUp))), new object[0]);
		}
		
		internal void GiveUp() {
			lock (start.scope.module._gate) {
				// A timer from an earlier session can still fire after a newer session began; this
				// reference check turns that late firing into a no-op.
				if (!object.ReferenceEquals(start.scope.module._learn, l)) {
					return;
				}
				
			}
			// StopLearning is called only after the lock is released.
			start.scope.module.StopLearning($"nothing was kept within {(start.scope.record ? "5 minutes" : "90 seconds")}");
		}
	}
	
	private sealed class KeepLearned {
		
		public Learning l;
		
		/// <summary>
		/// The observed input event and the value it took, which Apply stores.
		/// </summary>
		public ValueTuple<SimInputEvent, double> last;
		
		public Func<Trigger, bool> byTrigger;
		
		public Func<TriggerStep, bool> byStep;
		
		public KeepLearned() {
			
		}
		
		internal void Apply(TriggerData d) {
			
			Trigger m = d.Triggers.FirstOrDefault(byTrigger ?? (byTrigger = new Func<Trigger, bool>(IsTrigger)));
			TriggerStep r;
			
			if (m is null) {
				r = null;
			} else {
				
				r = m.Steps.FirstOrDefault(byStep ?? (byStep = new Func<TriggerStep, bool>(IsStep)));
			}
			
			if (r is null || r.Kind != "sim") {
				return;
			}
			
			{
				if (r.Controls == null) {
					
          				r.Controls = new Dictionary<string, TriggerControl>(StringComparer.Ordinal);
				}
				// Saves the last observed input name and value under the session's key, replacing
				// any earlier control for that key; Shared is not set here.
				r.Controls[l.Key] = new TriggerControl {
					
					Input = last.Item1.Name,
					Value = last.Item2,
					Title = l.Title };
				
			}
		}
		
		internal bool IsTrigger(Trigger t) {
			return t.Id == l.Trigger;
		}
		
		internal bool IsStep(TriggerStep x) {
			return x.Id == l.Step;
		}
		
		/// <summary>
		/// Same tests as IsTrigger and IsStep.
		/// </summary>
		internal bool MatchesTrigger(Trigger t) {
			return t.Id == l.Trigger;
		}
		
		internal bool MatchesStep(TriggerStep x) {
			return x.Id == l.Step;
		}
	}
	
	private sealed class KeepSequence {
		
		public Learning l;
		
		public List<TriggerControl> seq;
		
		public Func<Trigger, bool> byTrigger;
		
		public Func<TriggerStep, bool> byStep;
		
		public KeepSequence() {
			
		}
		
		internal void Apply(TriggerData d) {
			
			Trigger i = d.Triggers.FirstOrDefault(byTrigger ?? (byTrigger = new Func<Trigger, bool>(IsTrigger)));
			TriggerStep p;
			
			if (i is null) {
				p = null;
			} else {
				
				p = i.Steps.FirstOrDefault(byStep ?? (byStep = new Func<TriggerStep, bool>(IsStep)));
			}
			
			// Sequences go on "cockpit" steps, unlike single controls, which go on "sim" steps.
			if (p is null || p.Kind != "cockpit") {
				return;
			}
			// The list is assigned by reference; the key and aircraft title are stored so replay
			// can refuse another aircraft and name the one used.
			p.Sequence = seq;
			p.SequenceKey = l.Key;
			p.SequenceAircraft = l.Title;
		}
		
		internal bool IsTrigger(Trigger t) {
			return t.Id == l.Trigger;
		}
		
		internal bool IsStep(TriggerStep x) {
			return x.Id == l.Step;
		}
	}
	
	private sealed class ForgetControl {
		
		public string triggerId;
		
		public string stepId;
		
		public string key;
		
		public Func<Trigger, bool> byTrigger;
		
		public Func<TriggerStep, bool> byStep;
		
		public ForgetControl() {
			
		}
		
		internal void Apply(TriggerData d) {
			
			Trigger k = d.Triggers.FirstOrDefault(byTrigger ?? (byTrigger = new Func<Trigger, bool>(IsTrigger)));
			TriggerStep p;
			
			if (k is null) {
				p = null;
			} else {
				
				p = k.Steps.FirstOrDefault(byStep ?? (byStep = new Func<TriggerStep, bool>(IsStep)));
			}
			
			// Works on a step of any kind, as long as it has controls.
			if (p is null || p.Controls == null) {
				return;
			}
			
			Dictionary<string, TriggerControl> b = p.Controls;
			
			// Removing an absent key changes nothing; once the last control is gone, Controls goes
			// back to null, the form the other closures treat as none.
			b.Remove(key);
			
			if (b.Count == 0) {
				p.Controls =  null;
			}
		}
		
		internal bool IsTrigger(Trigger t) {
			return t.Id == triggerId;
		}
		
		internal bool IsStep(TriggerStep x) {
			return x.Id == stepId;
		}
	}
	
	private sealed class StepById {
		
		public string sid;
		
		public StepById() {
			
		}
		
		internal bool Matches(TriggerStep s) {
			return s.Id == sid;
		}
	}
	
	private sealed class NewSince {
		
		public HashSet<string> now2;
		
		public Func<string, bool> notInNow;
		
		public NewSince() {
			
		}
		
		/// <summary>
		/// True for names absent from now2, so as a filter it keeps names not in the current set.
		/// </summary>
		internal bool IsMissing(string n) {
			return !now2.Contains(n);
		}
	}
	
	private sealed class FireCollector {
		
		public List<string> fire;
		
		public bool seeding;
		
		public FireCollector() {
			
		}
		
		internal void Add(string ev) {
			
			// While seeding is true, events are discarded instead of collected.
			if (!seeding) {
				fire.Add(ev);
			}
		}
	}
	
	/// <summary>
	/// Returns (problem, success) text; every return path fills exactly one of the two and leaves
	/// the other null.
	/// </summary>
	private async Task<(string, string)> RunCockpitSequenceAsync(TriggerStep s, CancellationToken token) {
		ControlsWaiter waiting = new ControlsWaiter();
		List<TriggerControl> seq = s.Sequence;
		
		if (seq == null || seq.Count <= 0) {
			return ("nothing recorded yet: open the step and press Record", null);
		}
		
		if (!_sim.CanWatchInputs) {
			return ("cockpit controls only work in MSFS 2024", null);
		}
		
		// RunContinuationsAsynchronously stops the host's callback from running the rest of this
		// method inline inside TrySetResult.
		waiting.got = new TaskCompletionSource<(string, string, IReadOnlyList<SimInputEvent>)>(TaskCreationOptions.RunContinuationsAsynchronously);
		_host.AircraftControls(waiting.OnAircraftControls);
		
		// On cancellation the delay task finishes first, and the next line throws
		// OperationCanceledException instead of reporting a timeout.
		Task first = await Task.WhenAny(waiting.got.Task, Task.Delay(5000, token));
		token.ThrowIfCancellationRequested();
		
		if (first != waiting.got.Task) {
			return ("the sim didn't list this aircraft's controls in time", null);
		}
		
		(string aircraft, string key, IReadOnlyList<SimInputEvent> list) = waiting.got.Task.Result;
		
		if (list == null || key.Length == 0) {
			return ("the sim didn't list this aircraft's controls", null);
		}
		
		// Keys are compared ordinally; a sequence recorded in another aircraft is never replayed.
		if (key != s.SequenceKey) {
			return ($"recorded in {s.SequenceAircraft}, so nothing was set in {((aircraft.Length > 0) ? aircraft : "this aircraft")}", null);
		}
		
		int set = 0;
		List<string> missing = new List<string>();
		
		foreach (TriggerControl c in seq) {
			InputByName match = new InputByName();
			match.c = c;
			token.ThrowIfCancellationRequested();
			// Controls absent from this aircraft are noted and skipped, and the loop continues
			// with the rest.
			SimInputEvent ev = Enumerable.FirstOrDefault<SimInputEvent>(list, new Func<SimInputEvent, bool>(match.Matches));
			
			if (ev == null) {
				missing.Add(c.Input);
				continue;
			}
			
			// Pauses 350 ms between sets but not before the first: three found controls give two
			// pauses, 700 ms.
			if (set > 0) {
				await Task.Delay(350, token);
			}
			
			// The first refusal stops the loop; controls already set stay set, for example "no sim
			// link, so 2 of 5 cockpit controls were set".
			if (!_sim.SetInputEvent(ev, c.Value)) {
				string refusal = _sim.SendRefusal;
				string w = (refusal != null && refusal.Length > 0) ? refusal : "no sim link";
				return ($"{w}, so {set} of {seq.Count} cockpit controls were set", null);
			}
			set++;
		}
		
		_log("info", $"triggers: cockpit controls: {set} of {seq.Count} set in {aircraft}" + ((missing.Count > 0) ? $"; not in this aircraft now: {string.Join(", ", missing)}" : ""));
		
		if (missing.Count <= 0) {
			// Gives "1 cockpit control set." or, for three, "3 cockpit controls set."
			return (null, $"{set} cockpit control{((set == 1) ? "" : "s")} set.");
		}
		// A partial result is returned as problem text naming at most three missing controls; the
		// log line above lists them all.
		return ($"{set} of {seq.Count} set; this aircraft has no {string.Join(", ", Enumerable.Take<string>(missing, 3))} now", null);
	}
	
	/// <summary>A cockpit step: the recorded controls set again.</summary>
	private Task<(string, string)> Cockpit(TriggerStep s, CancellationToken token) => RunCockpitSequenceAsync(s, token);
	
	// The other halves of the closures above: what each one captured.
	private sealed partial class KeepShared {
		public Func<Trigger, bool> byTrigger;
		public Func<TriggerStep, bool> byStep;
		public string triggerId, stepId, key, title;
		public ValueTuple<string, double> g;
	}
	
	private sealed class ControlsWaiter {
		public TaskCompletionSource<(string, string, IReadOnlyList<SimInputEvent>)> got;
		
		internal void OnAircraftControls(string title, string key, IReadOnlyList<SimInputEvent> list) {
			// TrySetResult ignores every call after the first, so an answer arriving after the
			// timeout has no effect.
			got.TrySetResult((title, key, list));
		}
	}
	
	private sealed class InputByName {
		public TriggerControl c;
		
		internal bool Matches(SimInputEvent e) {
			return e.Name == c.Input;
		}
	}
}
}
