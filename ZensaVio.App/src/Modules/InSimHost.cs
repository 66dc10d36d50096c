using ZensaVio.Dispatch;
using ZensaVio.Group;

namespace ZensaVio.App.Modules;

/// <summary>
/// What the sim-side add-on reads, and what it reports back.
/// </summary>
public sealed class InSimHost
{
    /// <summary>The live group, for the brief every sim spawn reads.</summary>
    public Func<GroupState?> Group = null!;

    /// <summary>What the counted event reads off the spawn: its airport and challenge.</summary>
    public Func<(string ident, bool game)?> Counted = () => null;

    /// <summary>The pilot's cone spacing, for the brief; null where there's no counted event.</summary>
    public Func<string?> Spacing = () => null;
    /// <summary>Every guide-blue overlay set the sim can build, by id: the launcher's list, fixed.</summary>
    public Func<IReadOnlyList<string>> Sets = () => Array.Empty<string>();
    /// <summary>The pilot's pick among them: the id, or "" for none.</summary>
    public Func<string> ActiveSet = () => "";
    /// <summary>The guide-blue overlays master: shown by default, so there's always something on screen.</summary>
    public Func<bool> OverlaysShown = () => true;
    /// <summary>Both, one direction at a time, from the panel those keys are on: the launcher's condition
    /// flag only shows the sim what's already on.</summary>
    public Action ToggleOverlays = () => { };
    /// <summary>Turns one set on or off, the same direction-at-a-time way.</summary>
    public Action<string> ToggleSet = _ => { };
    /// <summary>The voice, armed or not: null until the engine has started once, which is the same front
    /// the launcher's toggle shows dimmed.</summary>
    public Func<bool?> VoiceArmed = () => null;
    /// <summary>The voice toggle through its host-side door (the one front, as ever).</summary>
    public Action ToggleMute = () => { };

    /// <summary>
    /// The event flow that's on, set by set, and its selections. UI-only, like overlay selection:
    /// sitting open changes nothing, and the sim reflects it only when something re-resolves.
    /// </summary>
    public Func<IReadOnlyList<int>> FlowOn = () => Array.Empty<int>();
    /// <summary>Which of those sets is the pilot's current one.</summary>
    public Func<int> FlowActiveSet = () => 0;
    /// <summary>One set's overlay, the direction it wasn't.</summary>
    public Action<int> FlowOverlay = _ => { };
    /// <summary>Sets the current set.</summary>
    public Action<int> FlowSet = _ => { };

    /// <summary>"Show route beacons": whether the route finder's lines are in the scene at all; off is
    /// the pilot owning the scene again. Reset to on by the route each time one is computed, exactly
    /// where ActiveSet goes to Standard.</summary>
    public Func<bool> RouteBeacons = () => true;
    /// <summary>
    /// Sets the route beacons on or off as the sim asks, the counterpart of RouteBeacons.
    /// </summary>
    public Action<bool> SetRouteBeacons = _ => { };

    /// <summary>What the route finder computed (null = no fresh one). Read once per resend, from the
    /// message that made it computed; the sim only ever sees the lines, the way it only ever sees the
    /// named overlay sets.</summary>
    public Func<WidgetRoute?> Route = () => null;

    /// <summary>The routes' marker rings and labels, per the pilot (null when none show). A
    /// compensating layer, never part of the mode: it rides along with every start record regardless,
    /// and the sim's reader outlives the run so the current mode's lines survive it.</summary>
    public Func<MarkerPlan?> Markers = () => null;

    // Circuit membership for the shared route: sent once per resend (its own message, the spacing
    // pattern), so the sim never has to ask MSFS for a live aircraft's own records across processes.
    public Func<MarkerPlan?> GroupMarkers = () => null;

    /// <summary>
    /// Every hook below starts as a no-op or empty default, so the add-on side can call any of them
    /// before the app wires it in without a null check.
    /// </summary>
    public Action<double, double, double, double, bool> SharePing = (_, _, _, _, _) => { };
    public Func<string, IReadOnlyList<RunwayEnd>?> Runways = _ => null;
    /// <summary>
    /// Given a group, yields a pair of strings; both empty by default.
    /// </summary>
    public Func<GroupState, (string, string)> LiveryCode = _ => ("", "");
    public Func<string> TestLivery = () => "";
    public Action<RaceGate, bool, bool> SetRace = (_, _, _) => { };
    public Action<RaceGate> SetNextPoint = _ => { };
    /// <summary>
    /// Null by default, meaning no finds to report for that key.
    /// </summary>
    public Func<string, (IReadOnlyList<DateTime?>, bool)?> HuntFinds = _ => null;
    public Action RaceBegun = () => { };
    public Action<string, string> GateNotice = (_, _) => { };
    public Func<string> SoundDevice = () => "";
    /// <summary>
    /// A plain field rather than a hook: set once and read as it stands.
    /// </summary>
    public string Version = "";
    /// <summary>
    /// Defaults report false, so until wired the sim side sees a share or clear as not done.
    /// </summary>
    public Func<LandingTarget, bool> ShareTarget = _ => false;
    public Func<bool> ClearTargetShared = () => false;
    public Action<string, double> SendTargetResult = (_, _) => { };
    public Func<string> PilotName = () => "";
    public Action<string, string> TargetNotice = (_, _) => { };
}
