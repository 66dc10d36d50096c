using ZensaVio.App.Config;
using ZensaVio.Group;
using ZensaVio.Overlay;
using VoiceLink;
using VoiceLink.Config;
using VoiceLink.Ptt;

namespace ZensaVio.App.Modules;

// The waypoint overlay: its on/off, the key that brings it back, where it sits, and the key for your own voice.
public sealed class OverlayController : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly Action<string, string> _log;
    private readonly Func<OverlayFrame?> _frame;            // the latest picture of the group
    private readonly System.Windows.Threading.Dispatcher _dispatcher;    // the overlay key is read on a thread that is not the app's

    private readonly PillWindow _pill;
    private readonly LandingCardsWindow _landings;
    private long _landingSeen;
    private long _landingRevSeen;            // each card's own revision, so a later score for one already shown waits its turn
    private readonly List<LandingCardView> _obsCards = [];   // the cards the capture reads, where one is not on screen
    private readonly HashSet<long> _bouncedSeqs = [];        // straight-away bounces already shown, one card each
    private GroupOverlayWindow? _group;
    private KeyboardHook? _hotkey;
    private KeyboardHook? _capture;
    private int _swallowUp;
    private PillState _voiceResting;

    /// <summary>The app asks before a key that types into the app is taken. The answer comes back on AnswerKey, on the app's thread.</summary>
    public Action<object>? KeyCheck;
    private PttKey? _pendingKey;

    /// <summary>Whether OBS is taking this computer's picture right now.</summary>
    public Func<bool>? ObsOn { get; set; }
    public bool ObsSending => ObsOn?.Invoke() ?? false;

    public bool On { get; private set; }
    public bool Available { get; private set; }
    /// <summary>The overlay is available without a group flight.</summary>
    public bool Solo { get; private set; }
    public bool Arranging { get; private set; }
    public bool Visible { get; private set; }

    /// <summary>Where a dragged bar lands, in screen pixels, given the bar and its scale.</summary>
    public Func<DeviceRect, double, (int, int)>? Snap { get; set; }

    /// <summary>A drag of the bar has ended.</summary>
    public Action? SnapEnded { get; set; }

    /// <summary>The transparent window the bar sits on, screen pixels, or nothing when it is not there.</summary>
    public DeviceRect? BarRect() => Visible ? _group?.BarRect() : null;     // null while the overlay is not showing

    /// <summary>The key that brings the whole overlay back: WingLink's bar and the widgets both. Held here,
    /// because both windows are built here and each only asks what the other says.</summary>
    public bool KeyHidden { get; private set; }

    private void SetKeyHidden(bool hidden)
    {
        KeyHidden = hidden;
        if (_settings.OverlayAllHidden != hidden) { _settings.OverlayAllHidden = hidden; _save(); }
    }
    /// <summary>Whether the widgets are on screen, for the overlay key to decide with.</summary>
    public Func<bool>? WidgetsShowing { get; set; }

    /// <summary>Whether overlays are never to come back on by themselves; asked before the overlay turns itself back on.</summary>
    public Func<bool>? NeverByItself { get; set; }

    /// <summary>Hides the whole overlay, unless it is already hidden, without saving that as the key's choice.</summary>
    public void HoldBack()
    {
        // Returns before logging, so repeated calls do not repeat the message.
        if (KeyHidden) return; // it was already down

        KeyHidden = true;
        _log("info", "Never show overlays by themselves is on: overlays stay hidden until you bring them back");
        Changed?.Invoke();
    }

    /// <summary>The overlay key or a menu button changed something; the shell redraws from here</summary>
    public event Action? Changed;

    /// <summary>What the key capture shows while it waits, or nothing.</summary>
    public string Capturing { get; private set; } = "";

    public OverlayController(AppSettings settings, Action save, Action<string, string> log, Func<OverlayFrame?> frame, System.Windows.Threading.Dispatcher dispatcher)
    {
        _settings = settings; _save = save; _log = log; _frame = frame; _dispatcher = dispatcher;
        // Either the saved key choice or the start-hidden option starts it hidden; HoldBack later
        // hides without saving, so the start option never overwrites the key's saved choice.
        KeyHidden = settings.OverlayAllHidden || settings.StartOverlaysHidden;
        _pill = new PillWindow();
        _landings = new LandingCardsWindow();
        // Where the bar of WingLink's overlay is that moment, so a card set to sit under it clears it: the same
        // measurements the bar is drawn from, which are only true the instant they are asked. Nothing when the
        // option is off or the overlay hidden, which is the answer the bar itself would give.
        _landings.KeepClearOf = () => _settings.LandingBelowOverlay && Visible ? _group?.BarRect() : null;
        StartHotkey();
    }

    public int LandingCards => _landings.Count;

    // ---- menu ---------------------------------------------------------------------------------------------------

    public object State() => new
    {
        On,
        style = _settings.OverlayStyle,
        size = _settings.OverlaySize,
        opacity = _settings.OverlayOpacity,
        accent = _settings.OverlayAccent,
        waypoints = _settings.OverlayWaypoints ? "on" : "off",
        arranging = Arranging,
        hidden = KeyHidden,
        key = _settings.OverlayKey.Vk == 0 ? "" : _settings.OverlayKey.Display.ToUpperInvariant(),
        capturing = Capturing,
        available = Available,
        solo = Solo,
        visible = Visible,
        reason = Available ? "" : "Start the sim or join a group flight to use the overlay",
    };

    public void SetOn(bool on)
    {
        if (on && !Available)
        {
            _log("warn", "the overlay needs the sim running, or a group flight");
            Changed?.Invoke();
            return;
        }

        // Turning on clears and saves the key's hidden state before anything else, otherwise Tick
        // would keep the bar hidden.
        if (on) SetKeyHidden(false); // turning the overlay on shows it
        if (_settings.OverlayBarOn != on) { _settings.OverlayBarOn = on; _save(); }
        // Even with no change, Tick runs so a call after a settings change still redraws.
        if (On == on) { Tick(); Changed?.Invoke(); return; }
        On = on;
        if (!on && Arranging) SetArranging(false);
        _log("info", on ? "overlay on" : "overlay off");
        Tick();
        Changed?.Invoke();
    }

    public void Toggle() => SetOn(!On);

    /// <summary>
    /// The keyboard toggle for the whole picture, WingLink's bar and the widgets both: hides everything when
    /// anything is on screen, shows WingLink's bar back when the key hid it, and asks about the widgets only when
    /// the bar is not showing and the key has not hidden them, so one press never means two things
    /// </summary>
    public void ToggleAll()
    {
        // Widgets are asked about only when the key has not hidden them, so a press after hiding
        // always reads as "bring back".
        bool shown = (Visible && !KeyHidden) || (!KeyHidden && (WidgetsShowing?.Invoke() ?? false));
        if (shown)
        {
            SetKeyHidden(true);
            _log("info", "overlay key: WingLink's bar and the widgets hidden");
            Tick();
            Changed?.Invoke();
            return;
        }

        SetKeyHidden(false);
        _log("info", "overlay key: WingLink's bar and the widgets back");
        // Bringing everything back also turns the overlay on when it can be, because a shown but
        // off overlay would leave nothing on screen.
        if (!On && Available) SetOn(true); else { Tick(); Changed?.Invoke(); }
    }

    /// <summary>Puts WingLink's bar and the widgets both one way, from the master switch, not the other switches</summary>
    public void SetAllShown(bool show)
    {
        if (show == !KeyHidden) return; // only a change of the master is a change

        SetKeyHidden(!show);
        _log("info", show ? "All on: WingLink's bar and the widgets back" : "All off: WingLink's bar and the widgets hidden");
        if (show && !On && Available) SetOn(true); else { Tick(); Changed?.Invoke(); }
    }

    /// <summary>Hides WingLink's bar and the widgets, from a routine</summary>
    public void HideAll()
    {
        if (KeyHidden) return;

        SetKeyHidden(true);
        _log("info", "a routine hid WingLink's bar and the widgets");
        Tick();
        Changed?.Invoke();
    }

    /// <summary>Brings them back after a routine's own hiding, when the key did not hide them in the meantime</summary>
    public void Unhide()
    {
        if (!KeyHidden) return;

        SetKeyHidden(false);
        Tick();
        Changed?.Invoke();
    }

    public void SetAvailable(bool available, bool inGroup = true)
    {
        bool solo = available && !inGroup;
        // Nothing changes when both flags are as they were, so repeated reports do not re-enable
        // an overlay the user turned off.
        if (Available == available && Solo == solo) return;
        Available = available;
        Solo = solo;
        // Losing availability turns it off without saving, so OverlayBarOn still brings it back
        // next time.
        if (!available && On) { On = false; if (Arranging) SetArranging(false); }
        // Left on last time, it comes back on with the sim or the group, unless overlays are never to come on by themselves.
        if (available && !On && _settings.OverlayBarOn && NeverByItself?.Invoke() != true)
        { On = true; _log("info", "overlay on, as it was left"); }
        Tick();
        Changed?.Invoke();
    }

    public void SetStyle(string style)
    {
        if (style is not ("full" or "compact" or "combined")) return;
        _settings.OverlayStyle = style;
        // Combined has no small size, so style and size are kept consistent whichever is set
        // first.
        if (style == "combined" && _settings.OverlaySize == "small") _settings.OverlaySize = "medium"; // nothing for the small size to do
        _save();
        Replace();
    }

    public void SetSize(string size)
    {
        if (size is not ("small" or "medium" or "large" or "xlarge")) return;
        if (_settings.OverlayStyle == "combined" && size == "small") size = "medium"; // nothing for the small size to do
        _settings.OverlaySize = size;
        _save();
        Replace();
    }

    public void SetOpacity(int value)
    {
        _settings.OverlayOpacity = Math.Clamp(value, 0, 100);
        _save();
        Tick();
        Changed?.Invoke();
    }

    public void SetAccent(string accent)
    {
        var cleaned = WidgetView.CleanAccent(accent);
        // CleanAccent gives "teal" for unknown values; an unknown value is refused rather than
        // saved as teal, while an explicit "teal" is accepted.
        if (cleaned == "teal" && accent != "teal") return;
        accent = cleaned; _settings.OverlayAccent = accent; _save(); Tick(); Changed?.Invoke();
    }

    public void SetWaypoints(bool on)
    {
        if (_settings.OverlayWaypoints == on) return;
        _settings.OverlayWaypoints = on; _save(); Changed?.Invoke();
    }

    public void SetArranging(bool on)
    {
        // Arranging is a mode of the overlay, never something on its own, so asking for it turns the overlay on first
        // rather than showing arrows over an overlay that is not there or not in a group.
        if (on && !On)
        {
            if (!Available) { _log("warn", "the overlay needs a group flight before it can be arranged"); Changed?.Invoke(); return; }
            On = true;
        }

        Arranging = on;
        Tick();
        _group?.SetArranging(on);
        _log("info", on ? "arranging the overlay - drag it into place, then finish from the tray or the app" : "overlay placed");
        Changed?.Invoke();
    }

    // ---- the settings set ---------------------------------------------------------------------------------------

    public (bool on, Dictionary<string, OverlayPos> places) ForSet() =>
        (_settings.OverlayBarOn, _settings.OverlayPositions.ToDictionary(kv => kv.Key, kv => new OverlayPos { X = kv.Value.X, Y = kv.Value.Y }));

    public void FromSet(bool on, Dictionary<string, OverlayPos>? places)
    {
        if (places is not null)
        {
            _settings.OverlayPositions = places.ToDictionary(kv => kv.Key, kv => new OverlayPos { X = kv.Value.X, Y = kv.Value.Y });
            _save();
            if (Visible) PlaceSaved();
        }

        if (on && !Available)
        {
            // A set can promise the overlay before the group has started. Remember that promise for the
            // next launch and wait for the group rather than throwing it away because nothing is in it yet.
            if (!_settings.OverlayBarOn) { _settings.OverlayBarOn = true; _save(); }
            Changed?.Invoke();
            return;
        }

        SetOn(on);
    }

    public bool DiffersFrom(bool on, Dictionary<string, OverlayPos>? places) =>
        on != _settings.OverlayBarOn || places != null && (places.Count != _settings.OverlayPositions.Count ||
        places.Any(kv => !_settings.OverlayPositions.TryGetValue(kv.Key, out var mine) || mine.X != kv.Value.X || mine.Y != kv.Value.Y));

    // ---- position, for the set and the client --------------------------------------------------------------------

    public void ResetPosition()
    {
        // Every monitor's place for this style, not the one being looked at: the one that comes up later
        // must not still switch back to where it was dragged.
        var prefix = "|" + _settings.OverlayStyle;
        // Keys end with "|style", so both monitor entries and the shared "any|" entry for this
        // style are removed; ToList lets the dictionary be changed while going through it.
        foreach (var key in _settings.OverlayPositions.Keys.Where(k => k.EndsWith(prefix)).ToList())
            _settings.OverlayPositions.Remove(key);
        _save();
        EnsureGroupWindow();
        _group!.CentreOn(GroupOverlayWindow.SimMonitor());
        Changed?.Invoke();
    }

    // ---- the voice it shows on the pill -------------------------------------------------------------------------

    /// <summary>What the pill is when nothing is happening, and whether the quiet dot is to be seen</summary>
    public void SetVoiceResting(PillState resting, bool idleDot = true)
    {
        _voiceResting = resting;
        _pill.ShowIdleDot = idleDot;
        _pill.SetResting(PillResting());
    }

    // While the bar is showing, the pill stays hidden unless it is showing muted.
    private PillState PillResting() => Visible ? (_voiceResting == PillState.Muted ? PillState.Muted : PillState.Hidden) : _voiceResting;

    public void VoiceFlash(PillState state, string text, string keys)
    {
        if (_voiceResting != PillState.Hidden) _pill.Flash(state, text, keys);
    }

    // ---- the overlay itself, every moment, whoever asked ---------------------------------------------------------

    /// <summary>The one block deciding whether the overlay belongs on screen now, and drawing it where it answers yes.</summary>
    public void Tick()
    {
        // While OBS is taking the picture, WingLink's bar stays off unless the option to keep it on the captured
        // screen is set. The key hides the whole overlay, except while it is being arranged.
        bool wanted = On && Available && (!KeyHidden || Arranging) && (_settings.ObsBarScreen || !ObsSending);
        var f = _frame();
        // Cards are handled before the visibility decision, so they still show while the bar is
        // off or hidden.
        ShowLandings(f);          // before the early return below: a card's time is its own, not the overlay's
        if (wanted && f is not null)
        {
            EnsureGroupWindow();
            _group!.Update(Model(f));
            // The saved place is applied only when the bar first appears, so a bar being updated
            // each tick is not pulled back from where it sits.
            if (!Visible) { _group.ShowOverlay(); PlaceSaved(); Visible = true; _pill.SetResting(PillResting()); Changed?.Invoke(); }
        }
        else if (Visible)
        {
            _group?.HideOverlay();
            Visible = false;
            _pill.SetResting(PillResting());
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Any saved value outside the offered choices falls back to ten seconds.
    /// </summary>
    public int CardSeconds => AppSettings.LandingSecondsChoices.Contains(_settings.LandingSeconds) ? _settings.LandingSeconds : 10;

    /// <summary>Raises any new landing cards from the latest picture, once each, and updates the ones already shown
    /// when their score changes.</summary>
    private void ShowLandings(OverlayFrame? f)
    {
        if (f is null) return;
        // The snapshot is taken before the loop so every card in this frame is compared against
        // the revision the viewer held on entry; raising _landingRevSeen inside the loop must not
        // hide a later card of the same frame.
        var asOfRev = _landingRevSeen; // what the viewer already holds; see the rev check below
        foreach (var c in f.Landings)
        {
            // A card counts as a rescore only when its revision is newer and its sequence was
            // already raised; a brand new card with a new revision falls through to the branch
            // below and is raised once.
            if (c.Rev > asOfRev && c.Seq <= _landingSeen) // a score or bounce for one already shown: update that card
            {
                _landingRevSeen = Math.Max(_landingRevSeen, c.Rev);
                // HashSet.Add is true only the first time a sequence is added, so the log says
                // "bounced" once per card and "rescored" for every later update.
                bool firstBounce = c.Bounced && _bouncedSeqs.Add(c.Seq);
                UpdateObsCard(c.Seq, c.Score, c.Bounced);
                if (_landings.Update(c.Seq, c.Score, c.Bounced))
                    _log("info", $"landing card: {(c.IsYou ? "yours" : c.Name)} {(firstBounce ? "bounced" : "rescored after the roll-out")}, score now {c.Score?.ToString() ?? "none"}");
            }
            else if (c.Rev > _landingRevSeen) _landingRevSeen = c.Rev; // a new landing still goes on below
            // Sequences only ever move forward here, so a card whose sequence is at or below the
            // last raised one is never raised twice, even when the frame repeats it.
            if (c.Seq <= _landingSeen) continue;
            // The sequence is marked seen before the filters below, so a card skipped by a setting
            // or as a short hop stays skipped and is not raised later when the setting changes.
            _landingSeen = c.Seq;
            if (c.IsYou ? !_settings.LandingPopup : !_settings.LandingOthers) continue;
            // Another pilot's landing after a flight shorter than the chosen minimum is not shown.
            if (!c.IsYou && ShortHop(c.AirborneS, _settings.LandingOthersMinAir))
            { _log("info", $"landing card: {c.Name}'s not shown, {c.AirborneS} s in the air, under the {_settings.LandingOthersMinAir} minutes chosen"); continue; }
            // The look is read from the settings for every card, so a setting changed mid-card shows on the next one.
            _landings.Place = _settings.LandingPlace; _landings.Transparency = _settings.LandingTransparency;
            _landings.Size = _settings.LandingSize; _landings.ShowScore = _settings.LandingShowScore; _landings.ShowMyName = _settings.LandingShowMyName;
            // With the name option off, your own card carries an empty name rather than "You";
            // other pilots always carry their own name.
            var card = new LandingCardView(c.IsYou ? _settings.LandingShowMyName ? "You" : "" : c.Name, c.IsYou, c.Fpm, c.G, c.Icao,
                DateTime.UtcNow.AddSeconds(CardSeconds), c.Score, c.Bounced, c.Seq);
            // The capture copy is added even when the on-screen card is held back, so the capture
            // and the screen can differ while OBS is sending.
            if (ObsSending) AddObsCard(card); // the capture gets its own copy
            // While OBS is capturing, the on-screen card shows only when the option to keep cards on screen is set.
            if (_settings.ObsCardsScreen || !ObsSending) _landings.Add(card);
            _log("info", $"landing card: {(c.IsYou ? "yours" : c.Name)}, {c.Fpm:0} fpm{(c.Icao.Length > 0 ? " at " + c.Icao : "")}, {_settings.LandingPlace} of {(_landings.MonitorName.Length > 0 ? _landings.MonitorName : "the primary monitor")}");
        }
    }

    /// <summary>Whether a flight was in the air for less than the minimum minutes. A minimum of zero, or an unknown
    /// time, never counts as a short hop.</summary>
    public static bool ShortHop(int? airborneS, int minMinutes) => minMinutes > 0 && airborneS is int s && s < minMinutes * 60;

    /// <summary>The set has changed: put the drawn cards on the new settings now, not on the next one.</summary>
    public void ApplyLandingLook()
    {
        _landings.Transparency = _settings.LandingTransparency; _landings.Size = _settings.LandingSize;
        _landings.ShowScore = _settings.LandingShowScore; _landings.ShowMyName = _settings.LandingShowMyName;
        // A sample showing moves to a newly chosen place straight away.
        if (_landings.Place != _settings.LandingPlace && _landings.SampleShowing)
        {
            _landings.Place = _settings.LandingPlace;
            // A held sample stays held with no time limit; otherwise it is shown again for four
            // seconds.
            _landings.Sample(_landings.SampleHeld ? null : TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>The sample button: shows a sample card with the current look through
    /// <see cref="LandingCardsWindow.Sample"/>; a zero time takes a showing sample away.</summary>
    public void CardSample(TimeSpan? showFor)
    {
        // Null is not a close request; only a zero span takes the sample away.
        static bool Closes(TimeSpan? t) => t is not null && t.Value == TimeSpan.Zero;
        if (!Closes(showFor))
        {
            _landings.Place = _settings.LandingPlace; _landings.Transparency = _settings.LandingTransparency;
            _landings.Size = _settings.LandingSize; _landings.ShowScore = _settings.LandingShowScore; _landings.ShowMyName = _settings.LandingShowMyName;
        }
        else if (!_landings.SampleShowing) return; // nothing showing to finish off

        // One already held on screen stays as it is.
        if (showFor is { } t && t > TimeSpan.Zero && _landings.SampleHeld) return;
        _landings.Sample(showFor);
    }

    /// <summary>Put the overlay's windows back on top after something else has been shown above them</summary>
    public void KeepOnTop()
    {
        if (Visible) _group?.KeepOnTop();
        _landings.KeepOnTop();
        _pill.KeepOnTop();
    }

    // ---- the overlay as a picture, for the wall -------------------------------------------------------------------

    /// <summary>
    /// The bar as its model, for the wall to draw as a window of its own: nothing while the overlay is not
    /// available or there is no picture of the group
    /// </summary>
    public GroupOverlayModel? ObsBar() => Available && _frame() is { } f ? Model(f) : null;

    /// <summary>The landing cards the capture shows right now, with the size, transparency and score setting to draw
    /// them with; cards past their time are dropped at every read.</summary>
    public (IReadOnlyList<LandingCardView>, string, int, bool) ObsCards()
    {
        lock (_obsCards)
        {
            // Expired cards are dropped on read rather than by a timer, so the list shrinks only
            // when the capture asks.
            _obsCards.RemoveAll(c => c.Until <= DateTime.UtcNow);
            return (_obsCards.ToList(), _settings.LandingSize, _settings.LandingTransparency, _settings.LandingShowScore);
        }
    }

    private void AddObsCard(LandingCardView v)
    {
        // At most five capture cards are kept; the oldest is dropped first.
        lock (_obsCards) { _obsCards.Add(v); while (_obsCards.Count > 5) _obsCards.RemoveAt(0); }
    }

    /// <summary>Gives a later score to a card already sent to the capture, and keeps it up at least four more seconds.</summary>
    private void UpdateObsCard(long seq, int? score, bool bounced)
    {
        // Sequences at or below zero, such as the test card's, are never rescored.
        if (seq <= 0) return;
        lock (_obsCards)
        {
            int i = _obsCards.FindIndex(c => c.Seq == seq); if (i < 0) return;
            var c = _obsCards[i];
            // The end time is only ever pushed out: a card with 2 s left gets 4 s from now, one
            // with 9 s left keeps 9 s.
            _obsCards[i] = c with { Score = score, Bounced = bounced, Until = c.Until < DateTime.UtcNow.AddSeconds(4) ? DateTime.UtcNow.AddSeconds(4) : c.Until };
        }
    }

    /// <summary>A sample card for the capture, shown for eight seconds.</summary>
    public void ObsTestCard()
        => AddObsCard(new LandingCardView(_settings.LandingShowMyName ? "You" : "", true, 142, 1.18, "EGLL", DateTime.UtcNow.AddSeconds(8), 88, false, -long.MaxValue));

    /// <summary>
    /// Solo shows a fixed code, one pilot and no one followed, and hides the counted line whatever
    /// the group frame holds.
    /// </summary>
    private GroupOverlayModel Model(OverlayFrame f) => new(_settings.OverlayStyle, _settings.OverlaySize, _settings.OverlayOpacity, _settings.OverlayAccent,
        Solo ? "SOLO" : f.Code, Solo ? 1 : f.PilotCount, Solo ? "Nobody" : f.FollowName,
        new Overlay.NavData(f.Nav.HasData, f.Nav.Dist, f.Nav.Brg, f.Nav.AltDiff, f.Nav.TargetAlt, f.Nav.TargetSpd, f.Nav.ArrowAngle, f.Nav.OwnAlt),
        f.Waypoints.Select(w => new Overlay.RouteWaypoint(w.Name, w.Pos, w.Arriving)).ToList(), f.Dots.Select(StripDot).ToList(),
        new VoiceLine(VoiceState.Off, "", "")) { Pilots = f.Pilots, Counted = Solo ? null : Counted?.Invoke() is { } n ? new CountedLine(n.Text, n.Administering) : null };

    public static Overlay.RouteDot StripDot(Group.RouteDot d) => new(d.Name, d.Pct, d.Role, d.IsLeader, d.IsYou, d.Z, d.Dim, d.AcType, d.Kind, d.IsFollowed);

    /// <summary>The figure for the overlay's counted line, and whether this computer is administering, or nothing
    /// before the first one lands.</summary>
    public Func<(string Text, bool Administering)?>? Counted { get; set; }

    // ---- window creation ------------------------------------------------------------------------------------------

    private void EnsureGroupWindow()
    {
        if (_group is not null) return;
        _group = new GroupOverlayWindow();
        // Without a snap handler the bar stays exactly where it was dropped.
        _group.Snap = (bar, scale) => Snap?.Invoke(bar, scale) ?? (bar.Left, bar.Top);
        _group.Moved += (x, y, monitor) =>
        {
            // The drag is over: whatever hid the key-shown widgets for the snap may put them back now
            SnapEnded?.Invoke();
            // Wherever it ends up is where it's wanted whenever it starts, so both copies of the place
            // carry it; the monitor's own entry carries it once one has been written.
            _settings.OverlayPositions[monitor + "|" + _settings.OverlayStyle] = new OverlayPos { X = x, Y = y };
            // The shared entry is written with every drag so the last drop is also the place used
            // on a monitor with no entry of its own.
            _settings.OverlayPositions["any|" + _settings.OverlayStyle] = new OverlayPos { X = x, Y = y };
            _save();
            Changed?.Invoke();
        };
        _group.ResetRequested += ResetPosition;
    }

    private void PlaceSaved()
    {
        if (_group is null) return;
        // A shared place for this style that is still on a monitor is where the overlay goes.
        if (_settings.OverlayPositions.TryGetValue("any|" + _settings.OverlayStyle, out var shared)
            && GroupOverlayWindow.OnAMonitor(shared.X, shared.Y))
        { _group.PlaceAt(shared.X, shared.Y); return; }

        // Otherwise the default place on the monitor of any shared place still on a monitor, or the monitor it
        // opens on when there is none.
        var nowhere = _settings.OverlayPositions.Where(kv => kv.Key.StartsWith("any|")).Select(kv => kv.Value).FirstOrDefault(o => GroupOverlayWindow.OnAMonitor(o.X, o.Y));
        // The shared place is off every monitor here, so only the monitor is reused; a
        // monitor-specific entry below then overrides the default place.
        if (nowhere is not null) _group.PlaceDefaultOn(GroupOverlayWindow.MonitorAt(nowhere.X, nowhere.Y));
        else _group.PlaceAt(null, null); // the monitor it opens on

        // Applied last so a place saved for this monitor and style wins over the shared or default
        // place.
        if (_settings.OverlayPositions.TryGetValue(_group.MonitorKey + "|" + _settings.OverlayStyle, out var p))
            _group.PlaceAt(p.X, p.Y);
    }

    // Redraw the overlay straight away after its size or style changes.
    private void Replace()
    {
        Tick();
        // Placement is reapplied because the bar's size changes with style and size, and a saved
        // place belongs to one style.
        if (Visible) PlaceSaved();
        _pill.SetResting(PillResting());
        Changed?.Invoke();
    }

    // ---- the hotkey -----------------------------------------------------------------------------------------------

    private void StartHotkey()
    {
        _hotkey?.Dispose();
        _hotkey = null;
        var key = _settings.OverlayKey;
        // A zero key means no key is set, so no hook is started.
        if (key.Vk == 0) return;
        _hotkey = new KeyboardHook();
        var down = false;
        // Without clearing, a dropped release would leave down set and every later press would be
        // taken as repeat.
        _hotkey.OnReset = () => down = false; // the driver may drop stuck keys
        _hotkey.OnKey = ev =>
        {
            if (ev.IsOurs || ev.Vk != key.Vk) return false;
            // A release is swallowed only when its press was swallowed; Exchange clears the flag
            // so exactly one release is taken per owned press.
            if (!ev.Down) { down = false; return Interlocked.Exchange(ref _swallowUp, 0) == 1; }
            // Auto-repeat of a held key is swallowed or passed on to match its first press, and it
            // never toggles again.
            if (down) return _swallowUp == 1; // key repeat of a key we already own
            // Set before the modifier check, so a press rejected for its modifiers is not retried
            // by its own auto-repeat.
            down = true;
            if (!key.Accepts(ModifierState.Held())) return false;
            var here = KeepKeyHere();
            // Recorded on the keyboard thread before the toggle is queued, so the release that
            // follows sees the same answer as the press.
            Interlocked.Exchange(ref _swallowUp, here ? 1 : 0);
            // The keyboard thread only records the press; the toggle itself happens on the app's own thread.
            _dispatcher.BeginInvoke(new Action(ToggleAll));
            // Returning true swallows the key, which happens only while the sim or this app is in
            // front; elsewhere the key also reaches the other program.
            return here;
        };
        try { _hotkey.Start(); }
        catch (Exception e) { _log("error", "could not listen for the overlay key: " + e.Message); }
    }

    /// <summary>Whether the overlay key is swallowed: only when the sim or this app is in the foreground.</summary>
    internal static bool KeepKeyHere()
    {
        var foreground = Engine.ForegroundProcess();
        return foreground.Equals("FlightSimulator2024.exe", StringComparison.OrdinalIgnoreCase)
            || foreground.Equals("FlightSimulator.exe", StringComparison.OrdinalIgnoreCase)
            || foreground.Equals(Engine.SelfName, StringComparison.OrdinalIgnoreCase);
    }

    public void CaptureKey()
    {
        // Any capture already running is ended first, and the overlay key hook is stopped so the
        // key being learned does not toggle the overlay.
        CancelCapture();
        _hotkey?.Dispose();
        _hotkey = null;
        Capturing = "press a key...";
        Changed?.Invoke();
        var learn = new PttCapture();
        _capture = new KeyboardHook();
        _capture.OnKey = ev =>
        {
            // A key already held when recording starts can never be it, so it is left alone and never swallowed
            if (learn.Feed(ev, ModifierState.Held()) is PttCapture.Step.Ignored or PttCapture.Step.Pending)
            {
                // Progress text is pushed to the app's thread since Capturing feeds the shell's
                // redraw.
                if (learn.Progress is { } tally) _dispatcher.BeginInvoke(() => { Capturing = tally; Changed?.Invoke(); });
                return false;
            }

            var key = learn.Result;
            _dispatcher.BeginInvoke(() =>
            {
                _capture?.Dispose();
                _capture = null;
                Capturing = "";
                // A key that raises a single-key warning waits for AnswerKey when the app can ask;
                // with no asker it is used at once.
                if (key is not null && PttKey.SingleKeyWarning(key, "the overlay key") is { } warning && KeyCheck is not null)
                { _pendingKey = key; KeyCheck(new { keys = key.Named, warning }); }
                else if (key is not null) UseKey(key);
                // The hook is restarted in every case, so a pending key is not live until it is
                // kept, and the old key stays live meanwhile.
                StartHotkey();
                Changed?.Invoke();
            });
            return learn.Swallow;
        };
        try { _capture.Start(); }
        catch (Exception e)
        {
            _log("error", "could not listen for a key: " + e.Message);
            Capturing = "";
            // With no capture hook running, the old overlay key is started again so it keeps
            // working.
            StartHotkey();
        }
    }

    private void UseKey(PttKey key)
    {
        _settings.OverlayKey = key;
        _save();
        _log("info", "the overlay key is now " + key.Display);
    }

    public void AnswerKey(string answer)
    {
        var key = _pendingKey;
        // The pending key is taken once: any answer but "keep" discards it.
        _pendingKey = null;
        if (answer == "keep" && key is not null) { UseKey(key); StartHotkey(); Changed?.Invoke(); }
    }

    public void ClearKey()
    {
        CancelCapture();
        _settings.OverlayKey = new PttKey();
        _save();
        StartHotkey();
        _log("info", "overlay key cleared");
        Changed?.Invoke();
    }

    public void CancelCapture()
    {
        if (_capture is null) return;
        _capture.Dispose();
        _capture = null;
        Capturing = "";
        StartHotkey();
    }

    public void Dispose()
    {
        _capture?.Dispose();
        _hotkey?.Dispose();
        _group?.Close();
        _landings.Close();
        _pill.Close();
    }
}
