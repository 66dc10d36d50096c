using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZensaVio.Launcher;

/// <summary>Reads a trigger written in plain words: a "when ..." clause and the steps that follow it.</summary>
public static class TriggerWords
{
    /// <summary>The moments an event can be named by, and the phrases that name each one.</summary>
    private static readonly (string Event, string[] Words)[] Moments =
    [
        ("wheels_up", ["wheels up", "wheels off", "take off", "takeoff", "take-off", "airborne", "lift off", "rotate"]),
        ("touchdown", ["touchdown", "touch down", "touching down", "landing", "land", "landed", "i land"]),
        ("gear_down", ["gear down", "gear is down", "gear goes down"]),
        ("gear_up", ["gear up", "gear is up", "gear goes up"]),
        ("in_cockpit", ["in the cockpit", "cockpit", "in the aircraft", "loaded in", "i load in", "the flight starts", "load in"]),
        ("menus", ["back to the menus", "menus", "main menu", "i quit", "flight ends"]),
        ("paused", ["paused", "pause", "sim paused"]),
        ("unpaused", ["unpaused", "unpause", "resumed"]),
        ("crashed", ["crash", "crashed", "crashes"]),
        ("engines_started", ["engines started", "engines start", "engine start", "engine started", "engines running"]),
        ("engines_stopped", ["engines stopped", "engines stop", "engine off", "engines off", "shut down", "shutdown"]),
        ("brake_released", ["parking brake released", "parking brake off", "brake released", "brakes off"]),
        ("brake_set", ["parking brake set", "parking brake on", "brake set", "brakes on"]),
        ("off_blocks", ["off blocks", "pushback", "push back", "start taxiing", "taxi out"]),
        ("on_blocks", ["on blocks", "at the gate", "at the stand", "parked"]),
        ("flaps_moved", ["flaps moved", "flaps move", "flaps change", "flaps"]),
        ("top_of_climb", ["top of climb", "cruise", "reach cruise", "level off"]),
        ("top_of_descent", ["top of descent", "start descent", "descent starts"]),
        ("bounce", ["bounce", "bounced", "i bounce"]),
        ("taxi_speed", ["taxi speed", "down to taxi speed", "slowed down", "vacate"]),
        ("flight_started", ["leader started the flight", "leader starts", "flight started", "group starts", "the group rolls"]),
        ("pilot_landed", ["a pilot landed", "someone lands", "another pilot lands", "pilot lands", "wingman lands"]),
        ("group_joined", ["joined a group", "join a group", "i join", "group joined"]),
    ];

    /// <summary>A number, with or without thousands separators.</summary>
    private static readonly System.Text.RegularExpressions.Regex NumberRx = new(@"\b(\d{1,3}(?:[,. ]\d{3})+|\d+)\b");

    /// <summary>The verbs a step begins with.</summary>
    private static readonly System.Text.RegularExpressions.Regex StepVerb = new(@"^(press|hit|wait|pause for|say|speak|call out|start|open|launch|run|turn|switch|put|set|push)\b");

    /// <summary>Words that may stand around a number in a height or speed reading.</summary>
    private static readonly System.Collections.Generic.HashSet<string> NumberWords = new(System.StringComparer.Ordinal)
    {
        "passing", "pass", "through", "climbing", "climb", "climbs",
        "descending", "descend", "descends", "reach", "reaching", "reached", "at",
        "above", "below", "ft", "feet", "foot", "altitude", "height",
        "kt", "kts", "knot", "knots", "speed",
        "fl", "flight", "level", "down", "up", "coming", "going", "slowing", "slow", "speeding", "accelerating", "decelerating",
        "i", "we", "the", "my", "to", "indicated",
    };

    /// <summary>Climbing is always up, descending always down — a number can't climb or sink on its own.</summary>
    private static readonly System.Text.RegularExpressions.Regex Up = new(@"\b(climb|climbing|climbs|up|above|speeding|accelerating|faster)\b");
    private static readonly System.Text.RegularExpressions.Regex Down = new(@"\b(descend|descending|descends|down|below|slowing|slow|decelerating|slower)\b");

    /// <summary>A sim control's actions are spoken differently ("request the pushback") — group by what it DOES, not its name.</summary>
    private static readonly (string Action, string[] Words)[] SimSay =
    [
        ("pushback", ["pushback", "push back", "the pushback", "the tug", "tug"]),
        ("doors", ["door", "doors", "the door", "the doors", "main door", "the main door", "cabin door", "the cabin door"]),
        ("jetway", ["jetway", "the jetway", "jet bridge", "the jet bridge", "airbridge", "the airbridge"]),
        ("apu_start", ["apu", "the apu"]),
        ("baro_std", ["baro to std", "baro std", "baro to standard", "baro standard", "std baro", "standard baro", "the baro to std", "the baro to standard", "altimeter to std", "altimeter to standard", "altimeter std", "altimeter standard", "the altimeter to std", "the altimeter to standard", "std", "standard pressure", "baro to 1013", "baro 1013", "1013", "baro to 29 92", "29 92", "qnh std", "qnh to std", "qnh standard"]),
        ("baro_local", ["baro to local", "baro local", "local baro", "the baro to local", "altimeter to local", "altimeter local", "the altimeter to local", "baro to qnh", "altimeter to qnh", "local qnh", "qnh local", "local pressure", "baro to local pressure"]),
    ];

    private static readonly IReadOnlyList<(string, TriggerStep)> None = [];

    /// <summary>Words that carry no meaning when matching names.</summary>
    private static readonly HashSet<string> Filler = new(StringComparer.Ordinal)
    {
        "turn", "switch", "the", "my", "please", "then", "and", "put", "set", "to", "a",
    };
    public static WordsResult Parse(string text, IReadOnlyCollection<string> sets)
    {
        // Case, runs of whitespace and trailing full stops are folded first, so every pattern
        // below can assume lower case, single spaces and no final period; null reads as empty.
        var words = Regex.Replace((text ?? "").Trim().ToLowerInvariant(), @"\s+", " ").Trim('.', ' ');

        TriggerWhen? first = null;
        var firstText = "";
        var choices = new List<(string, TriggerWhen)>();

        var steps = words;
        var clause = Regex.Match(words, @"^(when|whenever|at|on|as|once|after)\s+");
        if (clause.Success)
        {
            var rest = words[clause.Length..];
            // the clause ends at a comma or "then" — a thousands separator ("37,000") must not count as one
            var nextStep = Regex.Match(rest, @",(?!\d{3}\b)|\s+then\s+");
            var says = nextStep.Success ? rest[..nextStep.Index] : rest; // where the clause reading ends

            var next = nextStep.Success ? rest[nextStep.Index..] : "";
            var play = "";

            // the clause may run on into a step with no comma between them — try each split
            first = MatchWhen(says);
            firstText = says.Trim();
            if (first == null)
            {
                var readWords = says.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Splits are tried from the longest clause down, so "when gear down press g" first
                // tries "gear down press" and then "gear down" with "press g" as the step. Only a
                // split whose tail starts with a step verb counts.
                for (int split = readWords.Length - 1; split >= 1 && first == null; split--)
                {
                    var event_ = string.Join(' ', readWords.Take(split));
                    var run = string.Join(' ', readWords.Skip(split));
                    if (!StepVerb.IsMatch(run)) { continue; }
                    var when = MatchWhen(event_);
                    if (when == null) { continue; }
                    first = when; firstText = event_; play = run;
                }

                // nothing matched and no step follows: still split off a step verb that runs on from the clause
                if (first == null && !nextStep.Success)
                {
                    // The lookbehind skips a verb right after "i", "we" or "you", so "when i start
                    // the engines" is not cut before "start".
                    var spoken = Regex.Match(says, @"(?<!\b(?:i|we|you))\s+(press|hit|wait|say|speak|start|open|launch|run|turn|switch|put|set)\b");
                    if (spoken.Success) { firstText = says[..spoken.Index].Trim(); play = says[spoken.Index..].Trim(); }
                }

                // Choices are built only when no event matched at all; firstText may be just the
                // part before a run-on verb here.
                if (first == null) { choices = WhenChoices(firstText); } // offer what the clause could mean
            }

            // A run-on step from the clause goes ahead of any steps after the comma or "then", so
            // the order stays as written.
            steps = play.Length > 0 ? play + next : next;
        }

        // Pieces split on commas, "then" and "and", but a comma before exactly three digits is
        // kept, so "wait 1,000" is not cut in two, and inside a say or key step only an "and"
        // before a step verb splits. A leftover leading "then" or "and" is stripped from each
        // piece.
        var pieces = Regex.Split(steps, @",(?!\d{3}\b)|\s+then\s+|\s+and\s+(?=(?:press|hit|wait|pause for|say|speak|call out|start|open|launch|run|turn|switch|put|set|push)\b)"
            + @"|(?<!(?:^|,|\bthen|\band)\s*(?:say|speak|call out|callout|press|hit|key|push)\s(?:(?!\bthen\b)[^,])*)\s+and\s+|^then\s+")
            .Select(p => Regex.Replace(p.Trim(), @"^(then|and)\s+", "").Trim()).Where(p => p.Length > 0)
            .Select(p => MatchStep(p, sets)).ToList();

        return new WordsResult(first, firstText, choices, pieces);
    }

    /// <summary>An event from its words: a height or speed crossed up or down, an event's name, or one of a moment's phrases.</summary>
    public static TriggerWhen? MatchWhen(string words)
    {
        var w = Clean(words);
        // "gear down and flaps" is refused as a whole rather than read as its first half.
        if (Regex.IsMatch(w, @"\band\b")) { return null; } // two parts can't make one trigger, rather than silently taking only the first
        var amount = Number(w, out var speed, out var numberOnly);

        if (amount != null && numberOnly)
        {
            var up = Up.IsMatch(w);
            var down = Down.IsMatch(w);
            // "passing 10000" with no direction, or "climbing down" with both, gives null;
            // WhenChoices then offers both directions.
            if (up == down) { return null; } // not said as up or down — can't tell which way the crossing goes
            // Speeds clamp to 0..999 and heights to 0..60000, so "climbing through 90,000 ft"
            // becomes 60000.
            return speed
                ? new TriggerWhen { Event = "speed", Value = Math.Clamp(amount.Value, 0, 999), Way = down ? "down" : "up" }
                : new TriggerWhen { Event = "altitude", Value = Math.Clamp(amount.Value, 0, 60000), Way = down ? "down" : "up" };
        }

        // Catalog names are tried before the Moments phrases, so a catalog name wins over a phrase
        // that reads the same.
        foreach (var ev in TriggerCatalog.Events)
        {
            if (w == Clean(ev.Name)) { return new TriggerWhen { Event = ev.Id }; }
        }
        foreach (var (id, phrases) in Moments)
        {
            if (phrases.Any(x => w == Clean(x))) { return new TriggerWhen { Event = id }; }
        }
        return null;
    }

    /// <summary>The number in a reading, whether it is a speed, and whether only number words stand around it.</summary>
    private static int? Number(string w, out bool speed, out bool numberOnly)
    {
        // A unit word marks a speed, but a flight level below always resets it to a height.
        speed = Regex.IsMatch(w, @"\b(knots|kt|kts|knot)\b");
        numberOnly = false;

        int? amount = null;
        var fl = Regex.Match(w, @"\b(?:fl|flight level)\s?(\d{2,3})\b");
        if (fl.Success)
        {
            // Flight levels are hundreds of feet: "fl350" or "fl 350" gives 35000.
            amount = int.Parse(fl.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 100;
            speed = false;
        }
        else if (NumberRx.Match(w) is { Success: true } ma && int.TryParse(Regex.Replace(ma.Groups[1].Value, "[,. ]", ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var amountWord))
        {
            amount = amountWord;
            // A bare number under 500 with no unit, such as "at 5", is refused so that small
            // numbers are not read as heights; "400 feet" or "120 knots" still pass.
            if (!speed && amountWord < 500 && !Regex.IsMatch(w, @"\b(ft|feet|foot|altitude|height)\b"))
            {
                return null; // a small bare number is neither a height nor a speed
            }
        }
        if (amount == null) { return null; }

        // The number is removed and every word left must be in NumberWords. Any other word, like
        // "gear", means the clause names more than a crossing.
        var words = Regex.Replace(w, @"\bfl\s?\d{2,3}\b|\d{1,3}(?:[,. ]\d{3})+|\d+", " ");
        numberOnly = words.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(NumberWords.Contains);
        return amount;
    }

    /// <summary>What a clause could mean when it names nothing exactly: a crossing of its number both ways, or the closest events by their words.</summary>
    private static List<(string, TriggerWhen)> WhenChoices(string words)
    {
        var w = Clean(words);
        if (!Regex.IsMatch(w, @"\band\b") && Number(w, out var speed, out var numberOnly) is { } amount && numberOnly)
        {
            var rise = new TriggerWhen { Event = speed ? "speed" : "altitude", Value = Math.Clamp(amount, 0, speed ? 999 : 60000), Way = "up" };
            var fall = new TriggerWhen { Event = rise.Event, Value = rise.Value, Way = "down" };
            return [(TriggerCatalog.WhenText(rise, null), rise), (TriggerCatalog.WhenText(fall, null), fall)];
        }

        // the whole words named nothing exactly — list the closest events
        var mine = Words(words);
        // Only events with no Value are offered by name; crossings are offered by the number
        // branch above.
        return TriggerCatalog.Events.Where(e => e.Value.Length == 0)
            .Select(e => (Event: e, Score: Math.Max(Score(mine, Words(e.Name)), Moments.Where(m => m.Event == e.Id).SelectMany(m => m.Words).Select(x => Score(mine, Words(x))).DefaultIfEmpty(0).Max())))
            .Where(x => x.Score >= .3).OrderByDescending(x => x.Score).Take(3)
            .Select(x => (x.Event.Name, new TriggerWhen { Event = x.Event.Id })).ToList();
    }

    /// <summary>A sim action said by one of its spoken forms — "open the doors", "std", "local baro".</summary>
    private static SimAction? SimSaid(string p)
    {
        // One leading verb is dropped and the rest must equal a spoken form exactly, so "open the
        // doors" and "request the pushback" match but "open the doors now" does not.
        var inner = Regex.Match(Clean(p), @"^(?:(?:open|close|run|start|call|request|toggle|do|get|ask for|set|put|switch)\s+)?(.+)$").Groups[1].Value.Trim();
        foreach (var (action, sounds) in SimSay)
        {
            if (sounds.Contains(inner, StringComparer.Ordinal)) { return TriggerCatalog.Sim(action); }
        }
        return null;
    }

    /// <summary>A phrase read as ONE of its steps.</summary>
    public static WordsPiece MatchStep(string piece, IReadOnlyCollection<string> sets)
    {
        var p = piece.Trim();
        // Spoken sim forms are checked before every other step pattern, so "start the apu" and
        // "set baro to std" become sim steps, not a program or an overlay set.
        if (SimSaid(p) is { } simAction) { return new WordsPiece(piece, SimStep(simAction), None); }

        // key: press xxx
        var key = Regex.Match(p, @"^(press|hit|key|push)\s+(.+)$");
        if (key.Success)
        {
            var said = Keys(key.Groups[2].Value);
            // A key that reads fine can still be refused by TriggerKeys, and then the piece
            // carries the reason with no step.
            if (said != null && TriggerKeys.Refused(said) is { } refused)
            {
                return new WordsPiece(piece, null, None, "ZENSAVIO won't press that: " + refused + ".");
            }
            return said == null ? new WordsPiece(piece, null, None) : new WordsPiece(piece, new TriggerStep { Id = TriggerStore.NewId(), Kind = "key", Keys = said }, None);
        }

        // wait Ns / N minutes
        var wait = Regex.Match(p, @"^(wait|pause for|hold for|delay)\s+(?:for\s+)?(\d+)\s*(seconds|second|secs|sec|s|minutes|minute|mins|min)?$");
        if (wait.Success)
        {
            // Digits too large for int become int.MaxValue, which the 600 clamp below still holds.
            var raw = int.TryParse(wait.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var asked) ? asked : int.MaxValue;
            var seconds = raw;
            // The overflow guard keeps raw * 60 from wrapping negative; "wait 40 minutes" gives
            // 2400 s and is clamped to 600.
            if (wait.Groups[3].Value.StartsWith("min", StringComparison.Ordinal)) { seconds = raw > int.MaxValue / 60 ? int.MaxValue : raw * 60; }
            // "wait 0" is raised to 1 second, and the note says so.
            var note = seconds > 600 ? "A wait is 10 minutes at most, so this one is 10 minutes." : seconds < 1 ? "A wait is at least a second." : "";
            return new WordsPiece(piece, new TriggerStep { Id = TriggerStore.NewId(), Kind = "wait", Seconds = Math.Clamp(seconds, 1, 600) }, None, note);
        }

        // say "..." — the remainder, with quotes around it dropped
        var say = Regex.Match(p, @"^(say|speak|call out|callout)\s+(.+)$");
        if (say.Success) { return new WordsPiece(piece, new TriggerStep { Id = TriggerStore.NewId(), Kind = "say", Text = say.Groups[2].Value.Trim().Trim('"', '\'', '“', '”') }, None); }

        // start <program> — NOT the engines or the APU: those are sim steps
        var open = Regex.Match(p, @"^(start|open|launch|run)\s+(.+)$");
        // "start the engines" and "start apu" fall through to the sim action matching below rather
        // than becoming a program.
        if (open.Success && !Regex.IsMatch(open.Groups[2].Value, @"^(the\s+)?(engines?|apu)\b"))
        {
            return new WordsPiece(piece, new TriggerStep { Id = TriggerStore.NewId(), Kind = "app", Name = Title(open.Groups[2].Value) }, None);
        }

        // an overlay set — against the sets that exist, so "switch to the bats" finds "BATS"
        var set = Regex.Match(p, @"^(?:switch to|put up|use|show|overlay set|switch overlays to|overlays to)\s+(?:my\s+|the\s+)?(.+?)(?:\s+(?:overlay\s+)?set)?$");
        if (set.Success)
        {
            // Only an exact, case-blind set name makes a step. An unknown name falls through and
            // may be offered as a close match further down.
            if (sets.FirstOrDefault(x => x.Equals(set.Groups[1].Value.Trim(), StringComparison.OrdinalIgnoreCase)) is { } named)
            {
                return new WordsPiece(piece, new TriggerStep { Id = TriggerStore.NewId(), Kind = "set", Text = named }, None);
            }
        }

        // a sim action: an exact name first, then the closest ones
        var mine = Words(p);
        foreach (var action in TriggerCatalog.SimActions)
        {
            // Filler words are dropped from both sides, so "turn on the landing lights" can match
            // a name with no "turn" or "the".
            if (Words(action.Name).SequenceEqual(mine)) { return new WordsPiece(piece, SimStep(action), None); }
        }

        var sim = TriggerCatalog.SimActions.Select(a => (Action: a, Score: Score(mine, Words(a.Name))))
            .Where(x => x.Score >= .34).OrderByDescending(x => x.Score).ThenBy(x => x.Action.Name.Length).Take(2)
            .Select(x => (x.Action.Name, SimStep(x.Action))).ToList();
        // One overlay set is added when all its words appear in the phrase. Without the Count
        // check, an empty phrase would match any set.
        foreach (var s in sets.Where(x => mine.Count > 0 && Words(x).All(mine.Contains)).Take(1)) { sim.Add(("Overlay set " + s, new TriggerStep { Id = TriggerStore.NewId(), Kind = "set", Text = s })); }
        // No step with a choice list means the piece was unclear; an empty list means nothing came
        // close.
        return new WordsPiece(piece, null, sim);
    }

    private static TriggerStep SimStep(SimAction a) => new() { Id = TriggerStore.NewId(), Kind = "sim", Action = a.Id };

    private static List<string> Words(string s) => Clean(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !Filler.Contains(w)).ToList();

    /// <summary>
    /// Digits glued to letters are split apart, so "35000ft" reads "35000 ft". Commas are kept so
    /// that thousands separators survive for Number.
    /// </summary>
    private static string Clean(string s) => Regex.Replace(Regex.Replace(Regex.Replace((s ?? "").ToLowerInvariant(), @"[^a-z0-9, ]", " "), @"(\d)([a-z])", "$1 $2"), @"\s+", " ").Trim();

    private static double Score(List<string> a, List<string> b)
    {
        // A trailing s is cut only from words longer than three letters, so "flaps" matches "flap"
        // but "gas" stays whole.
        static string Stem(string w) => w.Length > 3 && w.EndsWith('s') ? w[..^1] : w;

        var A = a.Select(Stem).ToHashSet();
        var B = b.Select(Stem).ToHashSet();
        // The score is the shared share of the two word sets, from 0 to 1. "gear down" against
        // "gear up" scores 1/3.
        return A.Count == 0 || B.Count == 0 ? 0 : (double)A.Intersect(B).Count() / A.Union(B).Count();
    }
    private static string Title(string s) => (s = s.Trim().Trim('"', '\'')).Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // ------------------ keys ------------------

    private static readonly Dictionary<string, string> KeyWord = new(StringComparer.Ordinal)
    {
        ["ctrl"] = "ctrl", ["control"] = "ctrl", ["shift"] = "shift", ["alt"] = "alt", ["windows"] = "win", ["win"] = "win",
        ["space"] = "space", ["enter"] = "enter", ["return"] = "enter", ["tab"] = "tab", ["escape"] = "esc", ["esc"] = "esc",
        ["backspace"] = "backspace", ["home"] = "home", ["end"] = "end", ["insert"] = "insert", ["ins"] = "insert",
        ["delete"] = "del", ["del"] = "del", ["pageup"] = "pageup", ["pagedown"] = "pagedown", ["up"] = "up", ["down"] = "down",
        ["left"] = "left", ["right"] = "right", ["comma"] = "comma", ["period"] = "period", ["slash"] = "slash",
        ["semicolon"] = "semicolon", ["minus"] = "minus", ["equals"] = "equals",
    };

    /// <summary>A key said aloud: one letter, one digit, a named key, a keypad digit or f1 to f24, with any combination of ctrl/shift/alt/win. Anything else is null, not a guess.</summary>
    public static string? Keys(string words)
    {
        // Both spaces and plus signs separate parts, so "ctrl+shift+a" and "control shift a" read
        // the same way.
        var parts = Regex.Split(words.Trim().ToLowerInvariant(), @"[\s+]+").Where(x => x.Length > 0 && x != "and").ToList();
        var held = new List<string>();
        string? key = null;

        for (int i = 0; i < parts.Count; i++)
        {
            var p = parts[i];

            // pageup / page up — the speech engine's word for a phrase that is one word in text
            if (p == "page" && i + 1 < parts.Count && parts[i + 1] is "up" or "down") { p = "page" + parts[++i]; }

            // "numpad 2" and "num 2" are both the keypad's 2
            if ((p == "num" || p == "numpad") && i + 1 < parts.Count && parts[i + 1].Length == 1 && char.IsDigit(parts[i + 1][0])) { p = "num" + parts[++i]; key = p; continue; }

            if (KeyWord.TryGetValue(p, out var normal))
            {
                // Modifiers may repeat and are kept once each in the order first said, so "shift
                // shift a" gives "shift+a".
                if (normal is "ctrl" or "shift" or "alt" or "win")
                {
                    if (!held.Contains(normal)) { held.Add(normal); }
                    continue;
                }
                // A second non-modifier key makes the whole phrase null; one press is one key plus
                // its modifiers.
                if (key != null) { return null; }
                key = normal;
                continue;
            }
            // Only f1 to f24 are accepted; "f25" and "f0" return null.
            if (Regex.IsMatch(p, @"^[a-z0-9]$") || Regex.IsMatch(p, @"^f([1-9]|1[0-9]|2[0-4])$")) { if (key != null) { return null; } key = p; continue; }
            return null;
        }
        // A phrase of modifiers alone, such as "ctrl", has no key and gives null.
        return key == null ? null : string.Join("+", held.Append(key));
    }
}
