using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVio.Group
{
    /// <summary>Decides which pilots to announce joining/leaving. Pure state, no timers, no I/O.</summary>
    public sealed class GroupArrivals
    {
        /// <summary>After joining a group, its initial members are seeded into the roster
        /// silently (no "joined" sound) for this long — and withheld again on every poll
        /// until it elapses, so a slow/blocked open doesn't null the anchor and let the
        /// members come through as a burst of arrivals.</summary>
        public const double SeedSeconds = 3.0;

        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
        private string _code = "";
        private DateTime _joinedAt = DateTime.MinValue;

        public (List<string> Joined, List<string> Left) Step(string phase, string code,
            IReadOnlyList<GroupPilot> pilots, DateTime now)
        {
            var joined = new List<string>();
            var left = new List<string>();
            // An empty code counts as not in a group, whatever the phase.
            bool inGroup = (phase is "leaderLobby" or "lobby" or "flight") && code.Length > 0;
            var others = inGroup ? pilots.Where(p => !p.IsYou).ToList() : new List<GroupPilot>();
            if (inGroup && code != _code) _joinedAt = now;
            // Code changes reset _joinedAt in the same poll, so with a join at t=0 polls at 1s and
            // 2.9s stay silent and announcements start from the 3s poll.
            bool warmingUp = inGroup && (code != _code || (now - _joinedAt).TotalSeconds < SeedSeconds);

            if (!inGroup || warmingUp)
            {
                // Anchor silently: members already here, this session, make no noise.
                _seen.Clear();
                foreach (var p in others) _seen.Add(p.Name);
            }
            else
            {
                foreach (var p in others)
                    if (_seen.Add(p.Name) && !p.Reconnecting) joined.Add(p.Name);

                // Ordinal matching, as in _seen, so names differing only in case count as
                // different pilots.
                var now2 = others.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
                // Snapshot with ToList, because removing from _seen while enumerating it would
                // throw.
                foreach (var name in _seen.Where(n => !now2.Contains(n)).ToList())
                {
                    _seen.Remove(name);
                    left.Add(name);
                }
            }

            // Clearing the code when out of a group makes rejoining the same code restart the
            // silent warm-up.
            _code = inGroup ? code : "";
            return (joined, left);
        }

        /// <summary>e.g. "Bob joined, Cat left · 3 pilots", or "" if nothing changed.</summary>
        public static string Words(IReadOnlyList<string> joined, IReadOnlyList<string> left, int pilots)
        {
            static string Names(IReadOnlyList<string> n) =>
                n.Count == 1 ? n[0] :
                n.Count == 2 ? $"{n[0]} and {n[1]}" :
                $"{n[0]} and {n.Count - 1} others";

            var parts = new List<string>();
            if (joined.Count > 0) parts.Add(Names(joined) + " joined");
            if (left.Count > 0) parts.Add(Names(left) + " left");
            if (parts.Count == 0) return "";
            return string.Join(", ", parts) + " · " + pilots + (pilots == 1 ? " pilot" : " pilots");
        }
    }
}
