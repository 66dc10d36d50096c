/*
 * Connects a Stream Deck plugin module to the window and answers its requests. StartDeck builds
 * the DeckModule with callbacks for speech, routing, topic building and state pushes, and TickDeck
 * drives it on each tick along with cockpit sync and lvar polling. When the plugin asks for a
 * topic, DeckBuild hands it to one builder per topic; each builder reads snapshots from the group,
 * voice, logbook, widget, routine and sound services into an anonymous object. Club codes the deck
 * shows are peeked at most once a minute, and DeckPeeked stores the replies in _deckClubs under a
 * lock for DeckFlight to read.
 */
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Sim;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace ZensaVio.App;

/// <summary>Stream Deck wiring: start the deck module, answer the
/// plugin's topic requests and keep peeking at the clubs it shows.</summary>
public partial class MainWindow
{
    // The last heard phrase, whether it was accepted, and when.
    (string text, bool accepted, DateTime at)? _deckHeard;

    void StartDeck()
    {
        // Enabled starts from the app settings. ValuesWanted turns the deck's requested keys into
        // a SimValues mask through DeckSimValues and registers that mask with the sim under the
        // name "deck".
        _deck = new ZensaVio.App.Modules.DeckModule(
            (level, text) => _voice.Say(level, text), Dispatcher)
        {
            Enabled = _app.DeckOn,
            Build = DeckBuild,
            Route = (type, msg) => Route(type, msg),
            Call = DeckCall,
            ValuesWanted = v => _sim.WantInstruments("deck", DeckSimValues(v)),
            CockpitWanted = DeckCockpitWanted,
            Changed = PushDeck
        };
        StartDeckCockpit();
        // The heard text is kept with its time; DeckVoice shows it for three seconds.
        _voice.Engine.Heard += h => _deckHeard = (h.Text, h.Outcome == "accepted", DateTime.UtcNow);
    }

    /// <summary>
    /// Maps overlay keys to the sim value groups they need. An empty set needs nothing. Any key
    /// that fails to parse, or whose kind has no entry in DeckValueGroups, makes the whole request
    /// fall back to All.
    /// </summary>
    public static SimValues DeckSimValues(IReadOnlyCollection<string> keys)
    {
        if (keys.Count == 0) return SimValues.None;
        // The mask starts with bit 30 set, so any non-empty request carries that flag even when
        // the groups add none. For example, a single key whose kind maps to F yields (1 << 30) |
        // F.
        var need = (SimValues)(1 << 30);
        foreach (var key in keys)
        {
            if (!ZensaVio.App.Modules.OverlayKeys.TryParse(key, out var kind, out _, out _, out _))
                return SimValues.All;
            if (!DeckValueGroups.TryGetValue(kind, out var flags)) return SimValues.All;
            need |= flags;
        }
        return need;
    }

    void TickDeck()
    {
        if (_deck is null) return;
        var now = DateTime.UtcNow;
        // The module gets the current time and whether the Stream Deck application is running.
        _deck.Tick(now, SimService.StreamDeckRunning());
        SyncDeckCockpit(now);
        PollDeckLvars(now);
        // Up to four club codes peeked once a minute; the answers come
        // back through DeckPeeked.
        if (_deck.Connected && _deck.Codes.Count > 0 && now >= _deckPeekAt)
        {
            // The next peek time is set before sending, so the next round waits a full minute
            // whatever the answers do.
            _deckPeekAt = now.AddSeconds(60);
            foreach (var code in _deck.Codes.Take(4))
            {
                // The code goes into _deckPeeking before Peek is called, so a reply that comes
                // back at once still finds its entry.
                _deckPeeking.Add(code);
                _group.Peek(code);
            }
        }
    }

    /// <summary>A club status came back: keep it if the deck asked for it.</summary>
    bool DeckPeeked(ZensaVio.Group.GroupService.GroupPeek pk)
    {
        // Codes the deck never asked for, or that were already answered, return false and are not
        // stored. Removing the code means each request keeps at most one reply.
        if (!_deckPeeking.Remove(pk.Code)) return false;
        // The lock is needed because DeckFlight copies this dictionary. A newer reply for the same
        // code overwrites the old one, with the time it arrived.
        lock (_deckClubs) _deckClubs[pk.Code] = (pk.Found, pk.Flying, pk.Pilots, DateTime.UtcNow);
        return true;
    }

    // MARK: deck feed

    /// <summary>Sends the deck's connection state to the page.</summary>
    void PushDeck()
    {
        if (_deck is null) return;
        // Posts the state under "deck.state"; streamdeck is checked again here rather than taken
        // from the module.
        Post("deck.state", new
        {
            enabled = _deck.Enabled,
            connected = _deck.Connected,
            streamdeck = SimService.StreamDeckRunning(),
            plugin = _deck.PluginVersion,
            old = _deck.PluginOld,
            pluginWanted = "1.0.0",
            keys = _deck.Keys
        });
    }

    // MARK: deck build
    object? DeckBuild(string topic, IReadOnlyCollection<string> values)
    {
        // Topics the switch does not list yield null. Only the "values" topic uses the values
        // collection.
        return topic switch
        {
            "app" => new { version = "ZENSAVIO", cardsVersion = VoiceLink.Engine.Version, inTray = _inTray },
            "flight" => DeckFlight(),
            "overlays" => DeckOverlays(),
            "voice" => DeckVoice(),
            "logbook" => DeckLogbook(),
            "race" => DeckRace(),
            "routines" => DeckRoutines(),
            "plan" => DeckPlan(),
            "sound" => DeckSound(),
            "values" => DeckValues(values),
            "lists" => DeckLists(),
            "cockpit" => DeckCockpit(),
            _ => null
        };
    }

    object DeckFlight()
    {
        var gs = _group.Snapshot();
        // Being in either lobby phase counts as attached, not only being in flight.
        var flying = gs.Phase is "leaderLobby" or "lobby" or "flight";
        var f = _group.OverlayFrame();
        Dictionary<string, object> clubs;
        // The clubs are copied under the lock into a new dictionary, so the payload holds no
        // shared state. A club counts as flying only when it was both found and flying.
        lock (_deckClubs)
            clubs = _deckClubs.ToDictionary(
                kv => kv.Key,
                kv => (object)new { flying = kv.Value.Found && kv.Value.Flying, pilots = kv.Value.Pilots });
        // Follow marks the leader when there is no follow target or the target equals the leader
        // name. The distance is rounded to 0.1 and the angle to a whole number. The altitude
        // difference goes to the nearest hundred, so 1249 becomes 12.49, then 12, then 1200.
        // Spacing is true only on an exact text match, and challenge is empty when there is no
        // challenge.
        return new
        {
            attached = flying,
            phase = gs.Phase,
            code = gs.Code,
            you = gs.IsLeader,
            leader = gs.LeaderName ?? "",
            connection = gs.Conn,
            pilots = gs.Pilots.Count,
            people = gs.Pilots.Where(p => !p.IsYou)
                .Select(p => new { name = p.Name, leader = p.IsLeader, reconnecting = p.Reconnecting }).ToList(),
            follow = new
            {
                name = f.FollowName ?? "",
                leader = gs.FollowTarget is null || string.Equals(gs.FollowTarget, gs.LeaderName, StringComparison.Ordinal),
                aiming = gs.Nav.HasData,
                dist = gs.Nav.HasData ? (double?)Math.Round(gs.Nav.Dist, 1) : null,
                angle = gs.Nav.HasData ? (double?)Math.Round(gs.Nav.ArrowAngle) : null,
                diff = gs.Nav.HasData ? (double?)(Math.Round(gs.Nav.AltDiff / 100) * 100) : null
            },
            spacing = _spacingShown == "YOUR TURN  ·  roll when ready",
            canStart = gs.Phase == "lobby",
            sharing = _app.ShareLandings,
            overlaysOn = _overlay.On,
            overlayStyle = _app.OverlayStyle,
            matchTime = _app.MatchLeaderTime,
            challenge = _challenge.HasChallenge
                ? (_challenge.TakingPart ? "counted" : "off") : "",
            clubs,
            recent = gs.RecentCodes.Take(6).ToList(),
            // An invite link only while in a group that has a code.
            invite = flying && gs.Code.Length > 0 ? _app.SiteBase + "/join/" + gs.Code : "",
        };
    }

    object DeckOverlays()
    {
        var (label, cols, items) = _widgets.SetsForDeck();
        var (model, kts, flying) = _widgets.MapViewForDeck;
        // With no deck the list of shown keys is empty; only keys the widgets report as on are
        // sent.
        var shown = _deck?.OverlayKeys ?? Array.Empty<string>();
        return new
        {
            hidden = _overlay.KeyHidden,
            arranging = _overlay.Arranging || _widgets.Arranging,
            label,
            cols,
            items,
            keys = shown.Where(_widgets.IsOn).ToList(),
            transparency = _widgets.MasterTransparency,
            map = new { model, kts, flying },
            sharing = _app.LandingOthers
        };
    }

    object DeckVoice()
    {
        var st = _voice.Engine.Snapshot();
        // The last heard phrase and whether it was accepted, for three seconds.
        var heard = _deckHeard is { } h && (DateTime.UtcNow - h.at).TotalSeconds < 3
            ? new { text = h.text, accepted = h.accepted } : null;
        // Repeats is true only when a speaker exists and reports a last phrase.
        return new
        {
            armed = st.Armed,
            listening = st.Listening,
            profile = st.Profile ?? "",
            heard,
            speech = _app.SpeechOn,
            // The speech volume, and whether there is a last phrase to repeat.
            volume = _app.SpeechVolume,
            repeats = _speech.Speaker?.HasLast == true,
        };
    }

    object DeckLogbook()
    {
        var rec = _debrief.Recorder.Status();
        // The book's newest landed row that is not a sample, reread at
        // most every five seconds.
        if (DateTime.UtcNow >= _deckBookAt)
        {
            _deckBookAt = DateTime.UtcNow.AddSeconds(5);
            // The first row that is landed and not a sample is taken as the newest one.
            var last = _debrief.Book.Rows().FirstOrDefault(r => r.Landed && !r.Sample);
            // The vertical speed is sent as a rounded absolute value, so -183.6 travels as 184; a
            // missing value travels as null.
            _deckLastLanding = last is null ? null
                : new { id = last.Id, fpm = last.Fpm is { } f ? (double?)Math.Round(Math.Abs(f)) : null, score = last.Score, to = last.To };
        }
        // Recording needs both a stage other than "idle" and a non-empty kind.
        return new
        {
            recording = rec.Stage != "idle" && rec.Kind.Length > 0,
            phase = rec.Stage,
            last = rec.AirS,
            from = rec.From,
            to = rec.To,
            lastLanding = _deckLastLanding
        };
    }

    // The last landing as sent to the deck, refreshed at most every five seconds.
    object? _deckLastLanding;

    object DeckRace()
    {
        var gs = _group.Snapshot();
        // Distance and angle stay null unless a race is on and navigation has data.
        return new
        {
            active = gs.RaceOn,
            gate = gs.RaceGate ?? "",
            leader = gs.IsLeader,
            dist = gs.RaceOn && gs.Nav.HasData ? (double?)Math.Round(gs.Nav.Dist, 1) : null,
            angle = gs.RaceOn && gs.Nav.HasData ? (double?)Math.Round(gs.Nav.ArrowAngle) : null
        };
    }

    object DeckRoutines()
    {
        var running = _triggers.RunningIds;
        var store = _triggers.Store.Snapshot();
        return new
        {
            profile = _launcher.RunningProfile,
            running,
            master = store.Master
        };
    }

    object DeckPlan()
    {
        // The plan counts as loaded when the pilot name is not empty.
        var (pilot, flying, airline, to) = _dispatch.ForDeck();
        return new { loaded = pilot.Length > 0, flying,
            airline, to };
    }

    object DeckSound()
    {
        // The playing name is empty when no sound matches the playing id. The look is empty when
        // looks are off or the manual look is not found.
        var av = _av.Snapshot();
        var sound = _av.PlayingSound;
        return new
        {
            soundOn = av.SoundOn,
            playing = av.Sounds.FirstOrDefault(s => s.Id == sound)?.Name ?? "",
            look = av.LooksOn ? av.Looks.FirstOrDefault(l => l.Id == av.ManualLook)?.Name ?? "" : ""
        };
    }

    object DeckValues(IReadOnlyCollection<string> keys)
    {
        // One widget per value, capped at forty.
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Keys beyond the first forty are dropped. A duplicate key overwrites its own entry. A key
        // with no widget model still appears, with a null value.
        foreach (var key in keys.Take(40))
        {
            var m = _widgets.ModelFor(key);
            dict[key] = m is null ? null : new
            {
                shortTitle = m.Shown.Short,
                label = m.Shown.Label,
                value = m.Shown.Value,
                unit = m.Shown.Unit,
                sub = m.Shown.Sub,
                tone = m.Shown.Tone,
                // A needle angle needs a finite value; anything else travels as null.
                pointer = double.IsFinite(m.Pointer) ? (double?)Math.Round(m.Pointer) : null,
                // The alternatives the value offers, each with its title, value and unit.
                choices = m.Choices?.Select(c => new
                {
                    shortTitle = c.Short,
                    value = c.Value,
                    unit = c.Unit
                }).ToList()
            };
        }
        return dict;
    }

    object DeckLists()
    {
        // The club list here holds up to ten recent codes, while DeckFlight sends six.
        var gs = _group.Snapshot();
        var trigs = _triggers.Store.Snapshot();
        var launch = _launcher.Store.Snapshot();
        var av = _av.Snapshot();
        return new
        {
            tabs = _app.StandingTabs.Select(kv => new { key = kv.Key, on = kv.Value }).ToList(),
            clubs = gs.RecentCodes.Take(10).ToList(),
            overlays = _widgets.SetsForDeck().Names,
            allOverlays = OverlayKeys.All().Select(k => new { key = k, name = OverlayKeys.Name(k) }).ToList(),
            allRoutines = trigs.Triggers.Select(t => new { id = t.Id, name = t.Name }).ToList(),
            allRunIt = launch.Profiles.Select(p => new { id = p.Id, name = p.Name }).ToList(),
            allIntents = _voice.ProfileList().Select(p => new { id = p.Item1, name = p.Item2 }).ToList(),
            allSounds = av.Sounds.Select(s => new { id = s.Id, name = s.Name }).ToList(),
            allLooks = av.Looks.Select(l => new { id = l.Id, name = l.Name }).ToList(),
            allPages = DeckPages.ToList()
        };
    }
}
