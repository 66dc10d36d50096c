using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceLink.Speech
{
    /// <summary>
    /// Re-points saved commands onto this aircraft's control names.
    ///
    /// The phrase is what the pilot means, so that half is kept and the inputs are
    /// recomputed against the aircraft actually loaded.
    ///
    /// Anything that cannot be a confident correspondence is left out rather than
    /// guessed at.
    /// </summary>
    public static class AircraftMatch
    {
        /// <summary>
        /// One way of naming a thing: the words the pilot says, the tokens a control's
        /// name must carry, the extra tokens it may also carry, and whether only the
        /// zero end (or arming) may be asked for.
        /// </summary>
        private sealed record Concept(
            string[] Words,
            string[] Tokens,
            string[] AlsoFine,
            bool ZeroOnly);

        /// <summary>
        /// Concepts are tried in order and the first whose words all appear wins, so two-word names
        /// must stay ahead of one-word names that share a word: "landing lights" before "gear",
        /// which accepts LANDING only as an extra.
        /// </summary>
        private static readonly Concept[] Concepts =
        {
            new(new[] { "landing", "lights" }, new[] { "LANDING", "LIGHT" }, Array.Empty<string>(), true),
            new(new[] { "taxi", "lights" }, new[] { "TAXI", "LIGHT" }, Array.Empty<string>(), true),
            new(new[] { "nav", "lights" }, new[] { "NAV", "LIGHT" }, Array.Empty<string>(), true),
            new(new[] { "logo", "lights" }, new[] { "LOGO", "LIGHT" }, Array.Empty<string>(), true),
            new(new[] { "cabin", "lights" }, new[] { "CABIN", "LIGHT" }, Array.Empty<string>(), true),
            new(new[] { "parking", "brake" }, new[] { "PARKING", "BRAKE" }, new[] { "BRAKES" }, false),
            new(new[] { "probe", "heat" }, new[] { "PITOT" }, new[] { "HEAT", "PROBE", "ANTI", "ICE", "ANTIICE", "DEICE" }, false),
            new(new[] { "yaw", "damper" }, new[] { "YAW", "DAMPER" }, Array.Empty<string>(), false),
            new(new[] { "beacon" }, new[] { "BEACON" }, Array.Empty<string>(), false),
            new(new[] { "strobes" }, new[] { "STROBE" }, Array.Empty<string>(), true),
            new(new[] { "strobe" }, new[] { "STROBE" }, Array.Empty<string>(), true),
            new(new[] { "gear" }, new[] { "GEAR" }, new[] { "LANDING" }, false),
            new(new[] { "flaps" }, new[] { "FLAPS" }, new[] { "FLAP" }, true),
            new(new[] { "spoilers" }, new[] { "SPOILER" }, new[] { "SPEEDBRAKE", "SPEEDBRAKES" }, true),
            new(new[] { "autopilot" }, new[] { "AUTOPILOT" }, new[] { "AP", "ENGAGE" }, false),
            new(new[] { "battery" }, new[] { "BATTERY" }, Array.Empty<string>(), false),
            new(new[] { "avionics" }, new[] { "AVIONICS" }, new[] { "BUS" }, false),
        };

        /// <summary>
        /// Tokens a control may carry that the pilot never said.
        /// </summary>
        private static readonly HashSet<string> Neutral = new(StringComparer.Ordinal)
        {
            "SWITCH", "SW", "LEVER", "HANDLE", "BUTTON", "MASTER",
            "MAIN", "HANDLING", "LIGHTING", "ELECTRICAL", "ELEC",
            "SYSTEM",
        };

        /// <summary>
        /// Each direction word maps to the value written to the control: 0 for the off, up or
        /// retracted end, 1 for the on, down or extended end. "arm" also gives 1 but adds ARM to
        /// the tokens a control must carry.
        /// </summary>
        private static readonly Dictionary<string, double> Direction = new(StringComparer.Ordinal)
        {
            ["up"] = 0, ["off"] = 0, ["retract"] = 0, ["disconnect"] = 0,
            ["down"] = 1, ["on"] = 1, ["extend"] = 1,
            ["arm"] = 1,
        };

        /// <summary>
        /// Returns the commands confidently pointable at <paramref name="controls"/> (an
        /// aircraft's control names).
        /// </summary>
        public static List<Change> Match(IEnumerable<Command> commands,
                                         IReadOnlyCollection<string> controls)
            => Match(commands, controls, out _);

        /// <summary>
        /// keptYours counts commands that matched but carry SimMine; they are left out of the
        /// result instead of being overwritten.
        /// </summary>
        public static List<Change> Match(IEnumerable<Command> commands,
                                         IReadOnlyCollection<string> controls,
                                         out int keptYours)
        {
            // Split each name into the words the pilot actually says.
            var pool = controls.Distinct(StringComparer.Ordinal)
                .Select(n => (Name: n, Parts: Parts(n))).ToList();

            var changes = new List<Change>();
            keptYours = 0;

            foreach (var cmd in commands)
            {
                // Disabled commands and commands with no phrase are skipped and never counted.
                if (!cmd.Enabled || cmd.Phrases.Count == 0)
                    continue;

                // Only the first taught phrase.
                var phrase = cmd.Phrases[0].Trim().ToLowerInvariant();

                var best = One(phrase, pool);
                if (best is { } hit)
                {
                    // The SimMine check runs only after a match, so the count holds only commands
                    // that would otherwise have been changed.
                    if (cmd.SimMine) { keptYours++; continue; }
                    changes.Add(new(cmd.Id, phrase, hit.Input, hit.Value));
                }
            }
            return changes;
        }

        /// <summary>
        /// Binds one phrase to one control, or declines.
        ///
        /// The phrase must hold exactly one direction word and name a known concept;
        /// the control must carry every token of that concept, and every other part of
        /// its name must be an allowed extra, a neutral word or a number. Exactly one
        /// control has to qualify.
        /// </summary>
        private static (string Input, double Value)? One(string phrase,
                                                         List<(string Name, string[] Parts)> names)
        {
            // Splitting on single spaces with empty entries removed lets doubled spaces pass, but
            // punctuation stays joined to a word, so "on." is not a direction.
            var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Exactly one direction word must be spoken.
            var dirs = words.Where(Direction.ContainsKey).ToList();
            // Zero direction words, or two of them such as "up" and "down", are ambiguous and bind
            // nothing.
            if (dirs.Count != 1) return null;
            double value = Direction[dirs[0]];
            bool arming = dirs[0] == "arm";

            // Matching is by whole word, so "strobes" finds only the concept listing "strobes",
            // and "light" does not satisfy "lights".
            var model = Concepts.FirstOrDefault(c => c.Words.All(w => words.Contains(w)));
            if (model == null) return null;

            // A ZeroOnly concept accepts value 1 only through "arm": "flaps off" passes, "flaps
            // on" is declined, "spoilers arm" passes.
            if (model.ZeroOnly && value != 0 && !arming) return null;
            // Flaps must also say "retract" or "full"; together with the ZeroOnly rule, "flaps up"
            // and "flaps down" are both declined.
            if (model.Words[0] == "flaps" && !words.Contains("retract")
                && !words.Contains("full")) return null;

            var need = arming ? model.Tokens.Append("ARM").ToArray() : model.Tokens;

            // Tokens match by prefix, so LIGHT accepts LIGHTS and STROBE accepts STROBES. For
            // example LIGHT_LANDING_2 splits into LIGHT, LANDING and 2, and binds to "landing
            // lights off".
            var hits = names.Where(n =>
                    need.All(tok => n.Parts.Any(p => p.StartsWith(tok, StringComparison.Ordinal)))
                    // Every token of the control must answer to something the pilot said,
                    // be an allowed extra or neutral word, or be an index made of digits.
                    && n.Parts.All(p => need.Any(tok => p.StartsWith(tok, StringComparison.Ordinal))
                                        || model!.AlsoFine.Contains(p) || Neutral.Contains(p)
                                        || p.All(char.IsDigit)))
                .Select(n => n.Name).ToList();
            // Two qualifying controls, such as separate left and right switches, are treated as no
            // match.
            if (hits.Count != 1) return null;
            return (hits[0], value);
        }

        /// <summary>
        /// The composition key: a hash of the aircraft's distinct control names.
        /// </summary>
        public static string KeyOf(IEnumerable<string> controls)
        {
            // Duplicates are removed and names sorted ordinally, so the key depends only on the
            // set of names and not on their order.
            var names = controls.Distinct(StringComparer.Ordinal)
                .OrderBy(n => n, StringComparer.Ordinal);
            var bytes = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(string.Join("\n", names)));
            // Only the first 6 hash bytes are used, giving "in:" followed by 12 lowercase hex
            // characters.
            return "in:" + Convert.ToHexString(bytes, 0, 6).ToLowerInvariant();
        }

        /// <summary>
        /// Splits a control name into upper-cased words at separators, at a change from
        /// lower to upper case and at letter/digit boundaries.
        /// </summary>
        private static string[] Parts(string name)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c is ' ' or '-' or '.' or ':' or '_') { sb.Append(' '); continue; }
                // Only a lower-to-upper change splits, so "LandingLight" gives LANDING and LIGHT,
                // while runs of capitals like "APMaster" stay as one word.
                if (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1])) sb.Append(' ');
                // Digit boundaries: a number joined onto a word is split off.
                else if (i > 0 && char.IsDigit(c) != char.IsDigit(name[i - 1])
                               && char.IsLetterOrDigit(name[i - 1])) sb.Append(' ');
                // Separators are already replaced by a space; every other character is upper-cased
                // and kept.
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public sealed record Change(string Id, string Phrase, string Input, double Value);
    }
}
