using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZensaVio.Group
{
    /// <summary>
    /// The leader's tap-to-copy look for the group: one marker id per role
    /// (lb, lbB, banner) plus whether the code is shown. A look with no id
    /// set at all is treated as absent.
    /// </summary>
    public sealed record MarkerLook(string? Lb, string? LbB, string? Banner, bool CodeOn = true)
    {
        private static readonly Regex Id = new("^[0-9a-f]{16}$",
            RegexOptions.CultureInvariant);

        /// <summary>The <see cref="From"/> gate as a single source: the id is
        /// exactly 16 lowercase hex chars, and anything else is treated as
        /// absent rather than rendered as-is.</summary>
        public static string? CleanId(string? id) => id is not null && Id.IsMatch(id) ? id : null;

        public bool Any => Lb is not null || LbB is not null || Banner is not null;
        /// <summary>
        /// Yields the set ids in lb, lbB, banner order and skips the absent ones.
        /// </summary>
        public IEnumerable<string> Ids => new[] { Lb, LbB, Banner }.Where(x => x is not null).Select(x => x!);

        public static MarkerLook? From(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            // A property that is present but not a string is treated like a missing one, and a
            // string that fails CleanId is dropped the same way.
            string? S(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? CleanId(v.GetString()) : null;
            var m = new MarkerLook(
                S("lb"), S("lbB"), S("banner"),
                !e.TryGetProperty("codeOn", out var c) || c.ValueKind != JsonValueKind.False);
            // Returning null here means a payload whose ids all failed the check behaves the same
            // as no look at all.
            return m.Any ? m : null;
        }

        /// <summary>
        /// The property names match what From reads, so Payload output parses back to an equal
        /// look.
        /// </summary>
        public object Payload() => new { lb = Lb, lbB = LbB, banner = Banner, codeOn = CodeOn };
    }

    /// <summary>One race gate: its name, position and altitude in feet.</summary>
    public sealed record RaceGate(string Name, double Lat, double Lon, double AltFt);

    /// <summary>The leader's tap-to-copy markers, sent whole: airports, the
    /// "at" entries and the legs.</summary>
    public sealed record GroupMarkers(IReadOnlyList<string> Airports,
        IReadOnlyList<string> At, IReadOnlyList<string> Legs)
    {
        /// <summary>A single string that changes whenever any of the lists change.</summary>
        public string Key => string.Join(",", Airports) + "|" + string.Join(",", At) + "|" + string.Join(",", Legs);

        public static GroupMarkers? From(JsonElement e)
        {
            // Missing, non-array or non-string entries never throw: a non-string item becomes ""
            // so positions still line up, and a missing list becomes empty.
            static string[] L(JsonElement o, string n, int max) => o.TryGetProperty(n, out var v)
                && v.ValueKind == JsonValueKind.Array
                    ? v.EnumerateArray().Take(max)
                        .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").ToArray()
                    : [];
            if (e.ValueKind != JsonValueKind.Object) return null;
            // airports is required (at least two) and capped whatever the
            // producer sent.
            var apt = L(e, "airports", 20);
            if (apt.Length < 2) return null;
            // Legs are capped one below airports, matching one leg between each pair of up to 20
            // airports; the lists are not checked against each other.
            return new GroupMarkers(apt, L(e, "at", 20), L(e, "legs", 19));
        }

        public object Payload() => new { airports = Airports, at = At, legs = Legs };
    }

    /// <summary>The leader's map pin, rebroadcast to the followers.</summary>
    public sealed record GroupPing(double Lat, double Lon, double AltFt,
        double Hdg, string By, bool Clear, bool Beam = false)
    {
    }

    /// <summary>A wing-mate's series job offer, for our live list.</summary>
    public sealed record SeriesLiveOffer(string From, string Code, string Leader,
        IReadOnlyList<string> Route, int Legs, IReadOnlyList<string> Differs);
}
