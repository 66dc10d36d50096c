/*
 * Small nested helper classes that keep state in fields and expose methods used while building a
 * challenge's standings. They turn scores into rows, decide whether a pilot's aircraft sits at a
 * leg's start, format row and relay-team times, and compare split times at a gate. Formatting
 * prefers the balanced time when the challenge definition is balanced. The gate comparison
 * measures each other row against the local row, `me`, at the latest gate both have a split for.
 */
namespace ZensaVio.App.Modules;

public sealed partial class ChallengeModule
{
    sealed partial class xg
    {
        /// <summary>
        /// Place comes from the tuple's first item; the row counts as the local pilot only when the
        /// score's name equals `you` and `joined` is set, and that same flag goes to `ghg`.
        /// </summary>
        internal ChallengeRow RankedRow(System.ValueTuple<int, ZensaVio.Group.ChallengeScore> x)
        => ChallengeModule.RowOf(x.Item1, x.Item2, x.Item2.Name == you & joined, ghg(x.Item2.Name, x.Item2.Name == you & joined));
        /// <summary>
        /// Unranked rows get place 0 and a null in place of the value `ghg` supplies for ranked
        /// rows.
        /// </summary>
        internal ChallengeRow UnrankedRow(ZensaVio.Group.ChallengeScore s)
        => ChallengeModule.RowOf(0, s, s.Name == you & joined, default(System.Nullable<double>));
        internal object LegLineAt(ZensaVio.Group.ChallengeDef l, int i)
        => ggx.LegLine(gs, l, i, you, now);
    }
    sealed class LayerMatch
    {
        public string layer;
        /// <summary>
        /// Both checks must hold: the pilot is flagged as local and its name matches `layer`,
        /// ignoring case.
        /// </summary>
        internal bool IsLayer(ZensaVio.Group.GroupPilot p)
        => p.IsYou
        && string.Equals(p.Name, layer, System.StringComparison.OrdinalIgnoreCase);
    }
    sealed class StartCheck
    {
        public bool ground;
        public ZensaVio.Group.GroupState gs;
        public ChallengeModule module;
        public ZensaVio.Sim.SimInstruments v;
        public System.Collections.Generic.IReadOnlyList<ZensaVio.Group.ChallengeDef> legs;
        /// <summary>
        /// Checks run in order: on the ground, a known start position, within 5 by `Challenges.Nm`,
        /// then the airport check unless the leg is forgiving.
        /// </summary>
        internal bool AtStart(ZensaVio.Group.ChallengeDef l)
        {
            if (!ground)
            { return false; }
            // A resolved entry is used only if it holds at least two values (lat, lon); otherwise
            // `_place` is asked, and a null result fails the check.
            var place = gs.Resolved.TryGetValue(l.Start, out var p)
            && p.Length >= 2
            ? (p[0], p[1])
            : (System.ValueTuple<double, double>?)module._place(l.Start);
            if (place is not ((var plat, var plon)))
            { return false; }
            if (ZensaVio.Group.Challenges.Nm(v.Lat, v.Lon, plat, plon) > 5)
            { return false; }
            if (l.Forgive)
            { return true; }
            var at = module.AtAirport;
            // With no `AtAirport` delegate the check passes, and only an explicit false rejects,
            // so a null answer also passes.
            return at == null || at(v.Lat, v.Lon, l.Start) != false;
        }
        internal bool AtLegStart(int i)
        => AtStart(legs[i]);
    }
    sealed class RowFormat
    {
        public ChallengeView v;
        internal string Time(ChallengeRow r)
        {
            // Example: balanced with `Bms` null and `Ms` 61000 falls back to `Clock(61000, true)`;
            // with both null the result is empty.
            var ms = (v.Def.Balanced ? r.Bms : default) ?? r.Ms;
            return ms is long t ? ZensaVio.Group.Challenges.Clock(t, true) : "";
        }
        internal string Line(ChallengeRow r)
        => $"{r.Place} {r.Name} {Time(r)}";
        /// <summary>
        /// Raw `Ms` wins when present; otherwise `Time` decides.
        /// </summary>
        internal string RawLine(ChallengeRow r)
        => $"{r.Place} {r.Name} "
        + (r.Ms != null ? ZensaVio.Group.Challenges.Clock((long)r.Ms, true) : Time(r));
        /// <summary>
        /// Empty unless the challenge is balanced and `Bms` exists.
        /// </summary>
        internal string BalancedTime(ChallengeRow r)
        => v.Def.Balanced && r.Bms != null ? ZensaVio.Group.Challenges.Clock((long)r.Bms, true) : "";
        internal he<int, string, bool, string, string, string, string> Cells(ChallengeRow r)
        => new(
        r.Place,
        r.Name,
        r.IsYou,
        ChallengeModule.dsv(r),
        BalancedTime(r),
        r.State,
        r.Why);
        /// <summary>
        /// Falls back to `Time` only when `dsv` gives an empty string.
        /// </summary>
        internal he<int, string, bool, string, string, string, string> CellsOrTime(ChallengeRow r)
        => new(
        r.Place,
        r.Name,
        r.IsYou,
        (ChallengeModule.dsv(r)).Length > 0
        ? ChallengeModule.dsv(r)
        : Time(r),
        BalancedTime(r),
        r.State,
        r.Why);
    }
    sealed class TeamFormat
    {
        public ChallengeView v;
        public string you;
        internal string Time(ZensaVio.Group.RelayTeams.TeamResult r)
        {
            var ms = (v.Def.Balanced ? r.BalancedMs : default) ?? r.TotalMs;
            return ms is long t ? ZensaVio.Group.Challenges.Clock(t, true) : "";
        }
        /// <summary>
        /// A team includes the local pilot when any pilot name equals `you`, ignoring case.
        /// </summary>
        internal bool HasYou(ZensaVio.Group.RelayTeams.TeamResult r)
        => System.Linq.Enumerable.Any(r.Team.Pilots, p
        => string.Equals(p, you, System.StringComparison.OrdinalIgnoreCase));
        internal string Line(ZensaVio.Group.RelayTeams.TeamResult r)
        => $"{r.Place} {r.Team.Name} {Time(r)}";
        internal string TickerLine(ZensaVio.Group.RelayTeams.TeamResult r)
        => $"{r.Place} {r.Team.Name} {Time(r)}";
    }
    sealed class GateCompare
    {
        public System.Collections.Generic.IReadOnlyList<ZensaVio.Overlay.TickerEntry> board;
        public int gate;
        public ChallengeRow me;
        public bool balanced;
        /// <summary>
        /// Rows already placed, each paired with its board entry and the gate it is compared at.
        /// </summary>
        public System.Collections.Generic.List<(ChallengeRow,
        ZensaVio.Overlay.TickerEntry, int)> at;
        public System.Func<(ChallengeRow,
        ZensaVio.Overlay.TickerEntry, int), double> gapOf;
        internal (ChallengeRow,
        ZensaVio.Overlay.TickerEntry) Pair(ChallengeRow r, int i)
        => (r, board![i]);
        /// <summary>
        /// Walks down from `gate`; example: gate 3, `r` has splits at 1 and 2 and `me` at 1 to 3,
        /// so the result is 2, and 0 if none is shared.
        /// </summary>
        internal int LastSharedGate(ChallengeRow r)
        {
            for (int g = gate; g >= 1; g--)
            {
                if (ChallengeModule.SplitAt(r, g) != null
                && ChallengeModule.SplitAt(me, g) != null)
                { return g; }
            }
            return 0;
        }
        internal (ChallengeRow,
        ZensaVio.Overlay.TickerEntry, int) WithGate((ChallengeRow, ZensaVio.Overlay.TickerEntry) x)
        => (x.Item1, x.Item2, x.Item1.IsYou ? gate : LastSharedGate(x.Item1));
        /// <summary>
        /// Example: split 60000 with `ParKt` 120 while balanced gives 72000.
        /// </summary>
        internal double Scaled(ChallengeRow r, int g)
        => (double)ChallengeModule.SplitAt(r, g) * (balanced ? (double)r.ParKt / 100 : 1);
        /// <summary>
        /// Positive means `r` is behind `me`; example: 72000 against 70000 gives 2.
        /// </summary>
        internal double Gap(ChallengeRow r, int g)
        => r.IsYou ? 0 : (Scaled(r, g) - Scaled(me, g)) / 1000;
        internal double GapOf((ChallengeRow,
        ZensaVio.Overlay.TickerEntry, int) x)
        => Gap(x.Item1, x.Item3);
        /// <summary>
        /// Matching is by reference, so only the same row object already in `at` counts as placed.
        /// </summary>
        internal bool NotPlaced((ChallengeRow,
        ZensaVio.Overlay.TickerEntry) x)
        => !System.Linq.Enumerable.Any(at, (a) => (object)a.Item1 == (object)x.Item1);
    }
}
