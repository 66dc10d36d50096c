/*
 * Builds and caches top-down aircraft silhouettes as lists of frozen WPF geometries, one list per
 * aircraft kind. Of maps a kind string to a builder in Shapes and falls back to "generic" for
 * null, empty or unlisted kinds. The first request for a kind runs its builder against a fresh X
 * and stores the resulting parts in Made for later calls. Builders combine the primitives tFuse,
 * tPoly, tOval and tBar, which trace outlines through X's canvas-style methods and then call End,
 * so each outline becomes its own part, or two parts when mirrored across x=0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ZensaVio.Overlay;

/// <summary>
/// Top-down glyphs (nose up, in the aircraft's own coordinate
/// space). Each shape is a list of geometry PARTS — fuselage, wing,
/// tail, engines as SEPARATE subpaths — so each part can be styled
/// on its own by the renderer.
///
/// Twins are drawn full-span with the far engine mirrored — symmetric
/// about the fuselage line.
/// </summary>
public static class AircraftShapes
{
    /// <summary>
    /// Holds the built part lists, keyed by the resolved kind rather than the requested one, so
    /// every unlisted kind shares the single "generic" entry. The geometries are frozen by End,
    /// which is what lets one cached list be handed to every caller and thread.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<Geometry>> Made =
        new(StringComparer.Ordinal);
    /// <summary>
    /// A kind is used only when it is non-empty and matches a Shapes key exactly, case included;
    /// "Jumbo" or "" both resolve to "generic". If two threads request a new kind at once, GetOrAdd
    /// may run the factory twice, but only one list is stored and returned to both.
    /// </summary>
    public static IReadOnlyList<Geometry> Of(string? kind)
        => Made.GetOrAdd(kind is { Length: > 0 } k && Shapes.ContainsKey(k) ? k : "generic", key =>
        {
            // A new builder per build keeps parts of different kinds from mixing.
            var x = new X();
            // The lookup cannot miss: key is either a confirmed Shapes key or "generic", which
            // Shapes defines.
            Shapes[key](x);
            // Only outlines sealed by End appear here; a path still open when the builder returns
            // is dropped.
            return x.Parts;
        });
    /// <summary>
    /// Uses the same case-sensitive test as Of, so false means Of would fall back to the generic
    /// outline; it is true for "generic" itself.
    /// </summary>
    public static bool Knows(string? kind) => kind != null && Shapes.ContainsKey(kind);

    /// <summary>
    /// Small path builder with canvas-style verbs: figures collect in the current geometry _g until
    /// End freezes it into Parts. moveTo must come first, because lineTo, bezierCurveTo and ellipse
    /// append to the figure it opens.
    /// </summary>
    private sealed class X
    {
        /// <summary>
        /// Nonzero filling keeps areas where figures of one part overlap filled instead of cutting
        /// holes there.
        /// </summary>
        static PathGeometry New() => new() { FillRule = FillRule.Nonzero };
        public readonly List<Geometry> Parts = new();
        /// <summary>
        /// _g is the part under construction; _f is the current figure and stays null after End
        /// until the next moveTo.
        /// </summary>
        private PathGeometry _g = New();
        private PathFigure? _f;

        /// <summary>
        /// Each call opens a new filled figure inside the current part, so several moveTo calls
        /// before End would share one part.
        /// </summary>
        public void moveTo(double x, double y) { _f = new PathFigure { StartPoint = new(x, y), IsFilled = true }; _g.Figures.Add(_f); }
        public void lineTo(double x, double y) => _f!.Segments.Add(new LineSegment(new(x, y), true));
        public void bezierCurveTo(double a, double b, double c, double d, double e, double f) => _f!.Segments.Add(new BezierSegment(new(a, b), new(c, d), new(e, f), true));
        /// <summary>
        /// Does nothing when no figure is open.
        /// </summary>
        public void closePath() { if (_f != null) _f.IsClosed = true; }
        /// <summary>
        /// Expects the figure to start at the right edge (cx + rx, cy), as tOval arranges. The
        /// first arc sweeps to the left edge and the second returns, each exactly half the ellipse.
        /// For example, the balloon starts at (14, 0), arcs to (-14, 0) and back.
        /// </summary>
        public void ellipse(double cx, double cy, double rx, double ry)
        {
            _f!.Segments.Add(new ArcSegment(new(cx - rx, cy), new(rx, ry), 0, false, SweepDirection.Clockwise, true));
            _f.Segments.Add(new ArcSegment(new(cx + rx, cy), new(rx, ry), 0, false, SweepDirection.Clockwise, true));
            _f.IsClosed = true;
        }
        /// <summary>Seals the current part and starts a fresh one.</summary>
        public void End()
        {
            // A part with no figures is skipped, so calling End twice adds nothing. Freeze makes
            // the geometry read-only, which the shared cache relies on.
            if (_g.Figures.Count > 0) { _g.Freeze(); Parts.Add(_g); }
            // Starts an empty part; the next outline must begin with moveTo.
            _g = New(); _f = null;
        }
    }

    /// <summary>
    /// One builder per kind, drawn nose up with the nose at negative y, the tail at positive y and
    /// the centreline on x=0. Entries such as bizjettri, canarddelta and awacs first run another
    /// entry and then append parts, so their lists begin with the base shape's parts. The nested
    /// lookups run at build time, after this dictionary exists. Of depends on the "generic" key as
    /// its fallback.
    /// </summary>
    private static readonly Dictionary<string, Action<X>> Shapes = new()
    {
        // Jetliners — swept wings, four-engine ones with inboard/outboard pairs.
        ["jumbo"] = x => tJetliner(x, new O { hw = 2.7, nose = -23, tail = 21, span = 23, wy = -4, sweep = 12, tipc = 2.5, rootc = 12, ts = 9, tc = 2, eng = new[] { 8, -4.8, 1.5, 2.8, 15.5, -0.6, 1.5, 2.8 } }),
        ["widebody"] = x => tJetliner(x, new O { hw = 2.5, nose = -22, tail = 20, span = 22, wy = -3, sweep = 11, tipc = 2.5, rootc = 11, ts = 8.5, tc = 2, eng = new[] { 8.5, -3.8, 1.9, 3.2 } }),
        ["airliner"] = x => tJetliner(x, new O { hw = 2.1, nose = -18, tail = 17, span = 17, wy = -2, sweep = 8, tipc = 2, rootc = 8.5, ts = 7, tc = 1.5, eng = new[] { 6.5, -3, 1.6, 2.8 } }),
        ["regional"] = x => { tJetliner(x, new O { hw = 1.8, nose = -16, tail = 16, span = 13, wy = -1, sweep = 5, tipc = 2, rootc = 6.5, ts = 5.5, tc = 1, eng = System.Array.Empty<double>() }); tOval(x, 3.6, 8.5, 1.5, 2.8, true); },
        ["bizjet"] = x => { tJetliner(x, new O { hw = 1.6, nose = -14, tail = 14, span = 11.5, wy = 0, sweep = 4, tipc = 1.6, rootc = 5.5, ts = 5, tc = 1, eng = System.Array.Empty<double>() }); tOval(x, 3.1, 7.5, 1.3, 2.4, true); },
        ["jet"] = x => { tFuse(x, 1.6, -13, 15); tPoly(x, new[] { 1.4, -6, 11, 7, 11, 9, 1.6, 9 }, true); tPoly(x, new[] { 1.2, 10, 5.5, 15, 5.5, 16.5, 1.0, 15 }, true); },
        // Prop liners — straight tapered wings, twin/single piston or turboprops.
        ["propliner"] = x => tPropper(x, new O { hw = 2.0, nose = -17, tail = 17, span = 19, wy = -7, chord = 8, ts = 6.5, eng = new[] { 6.5 } }),
        ["twin"] = x => tPropper(x, new O { hw = 1.5, nose = -13, tail = 13, span = 14.5, wy = -5, chord = 6.5, ts = 5, eng = new[] { 4.8 } }),
        ["single"] = x => tPropper(x, new O { hw = 1.4, nose = -12, tail = 12, span = 13.5, wy = -6, chord = 6, ts = 4.5, eng = System.Array.Empty<double>() }),
        // Rotorcraft
        ["heli"] = x => { tOval(x, 0, -3, 4, 6.5); tPoly(x, new[] { 0.8, 2, 0.8, 16, -0.8, 16, -0.8, 2 }); tBar(x, 0, 15, 5.5, 1, 0); tBar(x, 0, -3, 32, 1.1, Math.PI / 4); tBar(x, 0, -3, 32, 1.1, -Math.PI / 4); },
        // Glider
        ["glider"] = x => { tFuse(x, 1.1, -11, 13); tPoly(x, new[] { 0, -4, 23, -2.8, 23, -1.6, 0, -1 }, true); tPoly(x, new[] { 0, 11, 4.5, 11.6, 4.5, 12.8, 0, 13 }, true); },
        // ── Further types, each with its OWN outline ──
        // Variants of the built-up jetliners: same fuselage + wings + tail,
        // different engine layout (T-tail, rear twin, quad, outsize).
        ["superjumbo"] = x => tJetliner(x, new O { hw = 3.3, nose = -22, tail = 21, span = 24, wy = -5, sweep = 11, tipc = 3, rootc = 14, ts = 9.5, tc = 2.5, eng = new[] { 8.5, -5.2, 1.6, 2.9, 16.0, -1.6, 1.5, 2.7 } }),
        ["quadjet"] = x => tJetliner(x, new O { hw = 2.1, nose = -23, tail = 21, span = 22, wy = -3, sweep = 12, tipc = 2, rootc = 9, ts = 8, tc = 1.5, eng = new[] { 7.5, -3.2, 1.2, 2.4, 14.5, 0.9, 1.2, 2.4 } }),
        ["trijet"] = x => { tJetliner(x, new O { hw = 2.4, nose = -21, tail = 20, span = 20.5, wy = -3, sweep = 10, tipc = 2.3, rootc = 10, ts = 8, tc = 2, eng = new[] { 8, -3.6, 1.8, 3 } }); tOval(x, 0, 13.5, 3.0, 3.6, false); }, // tail engine up top
        ["tailtrijet"] = x => { tJetliner(x, new O { hw = 1.9, nose = -19, tail = 18, span = 15, wy = -2, sweep = 7, tipc = 1.8, rootc = 7.5, ts = 6, tc = 1.2, eng = System.Array.Empty<double>() }); tOval(x, 3.5, 10.5, 1.5, 3, true); tOval(x, 0, 11, 2.6, 3.4, false); },
        ["reartwin"] = x => { tJetliner(x, new O { hw = 1.9, nose = -20, tail = 19, span = 15, wy = -1, sweep = 7, tipc = 1.8, rootc = 7.5, ts = 6, tc = 1.2, eng = System.Array.Empty<double>() }); tOval(x, 3.6, 11, 1.5, 3, true); },
        ["quadregional"] = x => tJetliner(x, new O { hw = 2.0, nose = -16, tail = 16, span = 15, wy = -2, sweep = 2.5, tipc = 2, rootc = 5.5, ts = 6, tc = 1, eng = new[] { 5.0, -3.3, 1.2, 2.2, 9.5, -2.6, 1.2, 2.2 } }),
        ["outsize"] = x => { tJetliner(x, new O { hw = 2.4, nose = -20, tail = 20, span = 21, wy = -2, sweep = 10, tipc = 2.3, rootc = 10, ts = 8, tc = 2, eng = new[] { 8, -2.8, 1.8, 3 } }); tOval(x, 0, -7, 4.3, 13, false); },   // supersize below
        ["concorde"] = x => { tFuse(x, 1.3, -24, 19); tPoly(x, new[] { 4, 9, 7, 9, 7, 19.5, 4, 19.5 }, true); tPoly(x, new[] { 1.2, -10, 4, -2, 8, 6, 10.5, 13, 11, 18, 1.2, 18 }, true); },
        ["bizjetlarge"] = x => { tJetliner(x, new O { hw = 1.9, nose = -18, tail = 18, span = 15.5, wy = -1, sweep = 6.5, tipc = 1.7, rootc = 7, ts = 6, tc = 1.2, eng = System.Array.Empty<double>() }); tOval(x, 3.8, 10, 1.5, 3, true); },
        ["bizjettri"] = x => { Shapes["bizjet"](x); tOval(x, 0, 8.5, 2.3, 2.8, false); },
        ["overwing"] = x => tJetliner(x, new O { hw = 1.5, nose = -14, tail = 14, span = 11.5, wy = 0, sweep = 2, tipc = 1.6, rootc = 4.5, ts = 5, tc = 1, eng = new[] { 4.2, 3.2, 1.3, 2.8 } }),  // engines on the wing
        ["personaljet"] = x => { tFuse(x, 1.5, -12, 12); tPoly(x, new[] { 1.4, -2, 11, 0, 11, 2, 1.4, 3.2 }, true); tPoly(x, new[] { 0.8, 9, 5.5, 12.5, 5.5, 13.8, 0.6, 12 }, true); tOval(x, 0, 6.5, 2.1, 3.2, false); },
        // Light aircraft / specialty
        ["turbosingle"] = x => { tPropper(x, new O { hw = 1.6, nose = -14, tail = 13, span = 14, wy = -4, chord = 6, ts = 5, eng = System.Array.Empty<double>() }); tBar(x, 0, -14.6, 10, 1, 0); },
        ["floatplane"] = x => { tOval(x, 4.2, -2, 1.3, 11, true); tFuse(x, 1.4, -12, 12); tPoly(x, new[] { 0, -6, 13.5, -5.6, 13.5, -0.4, 0, 0 }, true); tPoly(x, new[] { 0, 8.5, 4.5, 9.8, 4.5, 11.8, 0, 11.2 }, true); },  // pontoons under the fuselage
        ["aerobatic"] = x => { tFuse(x, 1.4, -10, 12); tPoly(x, new[] { 0, -5, 11.5, -2, 11.5, 0.5, 0, 2 }, true); tPoly(x, new[] { 0, 8, 5, 9.5, 5, 11.5, 0, 12 }, true); tBar(x, 0, -10.6, 8, 0.9, 0); },   // sharp squared-off wings
        ["biplane"] = x => { tFuse(x, 1.4, -10, 12); tPoly(x, new double[] { 0, -8, 13, -8, 13, -4, 0, -4 }, true); tPoly(x, new[] { 0, -1.5, 12, -1.5, 12, 2, 0, 2 }, true); tPoly(x, new[] { 0, 8.5, 4.5, 9.2, 4.5, 11, 0, 11.5 }, true); tBar(x, 0, -10.6, 8, 0.9, 0); },  // two wing planes
        ["canard"] = x => { tFuse(x, 1.8, -16, 14); tPoly(x, new[] { 0, -11, 4.5, -10.5, 4.5, -9.3, 0, -9 }, true); tPoly(x, new[] { 0, 1, 15, 1.8, 15, 4.4, 0, 5.2 }, true); tPoly(x, new double[] { 4, -1, 6, -1, 6, 8, 4, 8 }, true); tProps(x, new[] { 5.0 }, 8.6, 7); tPoly(x, new[] { 0, 11.5, 5, 12.3, 5, 13.8, 0, 14 }, true); },   // small canards up front
        // Multi-engine / other props
        ["twinboom"] = x => { tFuse(x, 1.6, -10, 4); tPoly(x, new[] { 0, -3, 15, -2.5, 15, 1.5, 0, 2 }, true); tPoly(x, new[] { 4.2, -9, 6, -9, 6, 15, 4.2, 15 }, true); tPoly(x, new[] { 0, 12, 6, 12, 6, 14.5, 0, 14.5 }, true); tProps(x, new[] { 5.1 }, -9.6, 7); },   // nacelles on long tail booms
        ["dakota"] = x => { tFuse(x, 1.9, -15, 16); tPoly(x, new[] { 0, -5, 18, -1.5, 18, 1, 0, 3 }, true); tPoly(x, new[] { 4.4, -9, 6.6, -9, 6.6, 4, 4.4, 4 }, true); tProps(x, new[] { 5.5 }, -9.4, 7); tPoly(x, new[] { 0, 11, 6.5, 12.5, 6.5, 14.5, 0, 15.5 }, true); },   // DC-3 class twin
        ["trimotor"] = x => { tPropper(x, new O { hw = 1.8, nose = -14, tail = 15, span = 17, wy = -5, chord = 7, ts = 5.5, eng = new[] { 6.5 } }); tBar(x, 0, -14.6, 7, 0.9, 0); },   // central engine + wing pair
        ["quadprop"] = x => tPropper(x, new O { hw = 2.2, nose = -18, tail = 18, span = 21, wy = -6, chord = 7, ts = 7, eng = new[] { 5.5, 12.8 } }),    // four-engine prop
        ["flyingboat"] = x => { tFuse(x, 2.2, -14, 15); tPoly(x, new[] { 0, -6, 18, -5.6, 18, -1.4, 0, -1 }, true); tOval(x, 16.3, -3.4, 1, 2.8, true); tPoly(x, new[] { 4.5, -10, 6.5, -10, 6.5, -1, 4.5, -1 }, true); tProps(x, new[] { 5.5 }, -10.4, 7); tPoly(x, new[] { 0, 11, 6, 12, 6, 14, 0, 14.5 }, true); },  // hull under the wing
        ["warbird"] = x => { tFuse(x, 1.6, -14, 12); tPoly(x, new[] { 0, -4, 13, -2.2, 13, 0.4, 0, 2.5 }, true); tPoly(x, new[] { 0, 8.5, 5, 9.4, 5, 11.2, 0, 12 }, true); tBar(x, 0, -14.6, 10, 1.1, 0); },
        ["spitfire"] = x => { tOval(x, 0, -1, 14, 3.6); tFuse(x, 1.5, -14, 12); tOval(x, 0, 10.3, 5, 1.6); tBar(x, 0, -14.6, 10, 1.1, 0); },  // elliptical wing
        ["warbirdtwin"] = x => { tFuse(x, 1.6, -9, 15); tPoly(x, new[] { 0, -4, 16, -2.5, 16, 0.5, 0, 2 }, true); tPoly(x, new double[] { 4, -12, 6, -12, 6, 4, 4, 4 }, true); tProps(x, new[] { 5.0 }, -12.4, 7); tPoly(x, new[] { 0, 11, 6, 12, 6, 14, 0, 14.5 }, true); },   // the P-38's booms
        ["bomberprop"] = x => { tFuse(x, 2.0, -17, 17); tPoly(x, new[] { 0, -5, 22, -2, 22, 0.5, 0, 4 }, true); foreach (var p in new[] { 5.5, 12.0 }) tPoly(x, new[] { p - 1, -8.5, p + 1, -8.5, p + 1, 2, p - 1, 2 }, true); tProps(x, new[] { 5.5, 12.0 }, -8.9, 6); tPoly(x, new[] { 0, 11, 8, 12.5, 8, 15, 0, 16 }, true); },   // tapered wings, four engines
        // Fighters & special types
        ["twintail"] = x => { tFuse(x, 1.9, -15, 15); tPoly(x, new[] { 1.8, -11, 3.2, -4, 1.8, -4 }, true); tPoly(x, new[] { 1.8, -4, 11, 5, 11, 7.5, 1.8, 8 }, true); tPoly(x, new[] { 1.8, 10, 7.5, 14, 7.5, 16, 1.8, 15 }, true); tBar(x, 2.9, 9, 5, 0.9, Math.PI / 2); tBar(x, -2.9, 9, 5, 0.9, Math.PI / 2); },
        ["stealth"] = x => { tFuse(x, 2.2, -15, 13); tPoly(x, new double[] { 2, -6, 12, 5, 11, 7, 2, 8 }, true); tPoly(x, new[] { 2, 9, 7.5, 12.5, 6.5, 15, 2, 14 }, true); tBar(x, 3.4, 8, 5, 0.9, Math.PI / 2 - 0.35); tBar(x, -3.4, 8, 5, 0.9, Math.PI / 2 + 0.35); },
        ["delta"] = x => { tFuse(x, 1.5, -16, 14); tPoly(x, new[] { 1.4, -6, 12.5, 12, 12.5, 13.6, 1.4, 13.6 }, true); },
        ["canarddelta"] = x => { Shapes["delta"](x); tPoly(x, new[] { 1.4, -10, 5.5, -6.5, 5.5, -5.4, 1.4, -7 }, true); },
        ["swingwing"] = x => { tFuse(x, 1.9, -16, 15); tPoly(x, new[] { 1.8, -9, 5, -1, 1.8, 0 }, true); tPoly(x, new[] { 4, -2, 17, 0.5, 17, 2.6, 4, 2.6 }, true); tPoly(x, new[] { 1.8, 9, 8, 13, 8, 15, 1.8, 14 }, true); },
        ["attack"] = x => { tFuse(x, 1.5, -14, 11); tPoly(x, new[] { 0, -3, 17, -2.5, 17, 0.8, 0, 1.5 }, true); tOval(x, 3.4, 5.5, 1.8, 3, true); tPoly(x, new[] { 0, 10.5, 6.5, 10.5, 6.5, 12.8, 0, 12.8 }, true); tBar(x, 6.5, 11.6, 5, 1, Math.PI / 2); tBar(x, -6.5, 11.6, 5, 1, Math.PI / 2); },
        ["trainerjet"] = x => { tFuse(x, 1.5, -13, 13); tPoly(x, new[] { 1.4, -3, 11, 1, 11, 3, 1.4, 4 }, true); tOval(x, 11.3, 1.8, 1, 2.6, true); tPoly(x, new[] { 1, 9, 5, 11.5, 5, 12.8, 0.8, 12 }, true); },
        ["classicjet"] = x => { tFuse(x, 1.6, -13, 13); tPoly(x, new[] { 1.5, -3, 12, 5, 12, 7.5, 1.5, 4 }, true); tPoly(x, new[] { 0.8, 10, 5, 13, 5, 14.5, 0.8, 13 }, true); },
        ["blackbird"] = x => { tFuse(x, 1.2, -24, 22); tPoly(x, new[] { 1.2, -20, 4, -4, 1.2, -4 }, true); tPoly(x, new[] { 1.2, -4, 11, 10, 11, 14, 1.2, 14 }, true); tPoly(x, new[] { 5, -6, 7.3, -6, 7.3, 17, 5, 17 }, true); },
        ["flyingwing"] = x => tPoly(x, new[] { 0, -10, 24, 4, 23, 6.5, 18, 5, 14, 8, 9, 5, 5, 8, 0, 5 }, true),
        ["awacs"] = x => { Shapes["airliner"](x); tOval(x, 0, 6, 6.5, 6.5, false); },
        ["drone"] = x => { tFuse(x, 1.1, -10, 12); tPoly(x, new[] { 0, -2, 22, -1.4, 22, 0, 0, 0.6 }, true); tPoly(x, new double[] { 0, 9, 5, 12, 5, 13, 0, 11 }, true); tBar(x, 0, 12.8, 6, 0.8, 0); },
        // Other rotorcraft
        ["lightheli"] = x => { tOval(x, 0, -3, 3.4, 5.5); tPoly(x, new[] { 0.7, 1.5, 0.7, 15, -0.7, 15, -0.7, 1.5 }); tBar(x, 0, 14, 4.5, 1, 0); tBar(x, 0, -3, 30, 1.2, Math.PI / 5); },
        ["attackheli"] = x => { tOval(x, 0, -3, 2.2, 8); tBar(x, 0, -1, 11, 2, 0); tPoly(x, new[] { 0.6, 3, 0.6, 16, -0.6, 16, -0.6, 3 }); tBar(x, 0, 15, 5, 1, 0); tBar(x, 0, -3, 32, 1.1, Math.PI / 4); tBar(x, 0, -3, 32, 1.1, -Math.PI / 4); },
        ["tandem"] = x => { tOval(x, 0, 0, 3.3, 15); tBar(x, 0, -10, 24, 1.1, Math.PI / 4); tBar(x, 0, -10, 24, 1.1, -Math.PI / 4); tBar(x, 0, 10, 24, 1.1, 0); tBar(x, 0, 10, 24, 1.1, Math.PI / 2); },
        ["tiltrotor"] = x => { tFuse(x, 2.0, -14, 14); tPoly(x, new[] { 0, -3, 10.5, -3, 10.5, 1, 0, 1 }, true); tPoly(x, new[] { 0, 10, 6, 10.5, 6, 12.5, 0, 13 }, true); foreach (var s in new[] { 1.0, -1.0 }) { tOval(x, 11.5 * s, -1, 1.6, 3); foreach (var tw in new[] { 0, Math.PI / 3, -Math.PI / 3 }) tBar(x, 11.5 * s, -4, 20, 1, tw); } },  // rotors at the wing tips
        ["multirotor"] = x => { tOval(x, 0, 0, 4, 5); for (int a = 0; a < 8; a++) { var t = a * (Math.PI / 4); tBar(x, Math.Cos(t) * 8.5, Math.Sin(t) * 8.5, 9, 1, t); tOval(x, Math.Cos(t) * 13, Math.Sin(t) * 13, 3.4, 3.4); } },   // octocopter
        ["balloon"] = x => tOval(x, 0, 0, 14, 14),
        ["airship"] = x => { tOval(x, 0, -1, 5.5, 20); tPoly(x, new[] { 0, 12, 7, 16.5, 7, 18.5, 0, 18 }, true); },
        ["generic"] = x => { x.moveTo(0, -22); x.bezierCurveTo(2.6, -22, 3, -18, 3, -14); x.lineTo(3, -5); x.lineTo(21, 5); x.lineTo(21, 9); x.lineTo(3, 4); x.lineTo(3, 13); x.lineTo(8, 17); x.lineTo(8, 20); x.lineTo(0, 18); x.lineTo(-8, 20); x.lineTo(-8, 17); x.lineTo(-3, 13); x.lineTo(-3, 4); x.lineTo(-21, 9); x.lineTo(-21, 5); x.lineTo(-3, -5); x.lineTo(-3, -14); x.bezierCurveTo(-3, -18, -2.6, -22, 0, -22); x.closePath(); tEnd(x); },
    };

    // ── Shape primitives ──────────────────────────────────────────────
    // Everything lives in the nose-up, centreline-on-x=0 space the file
    // header describes, so each shape is readable as the aircraft itself.
    // Every t* helper seals its own part(s) with End().
    private static void tEnd(X x) => x.End();

    /// <summary>Tube fuselage from the nose bezier back to a squared tail.</summary>
    private static void tFuse(X x, double hw, double nose, double tail)
    {
        // The nose point is followed by a curve that reaches full half-width hw at nose + 3.5·hw.
        // Straight sides run to tail − 2·hw and then taper to ±0.35·hw at the tail. For "jet" (hw
        // 1.6, nose −13, tail 15), the curve ends at y −7.4, the sides run to 11.8, and the tail
        // edge is 1.12 wide at y 15.
        x.moveTo(0, nose);
        x.bezierCurveTo(hw, nose, hw, nose + hw * 2, hw, nose + hw * 3.5);
        x.lineTo(hw, tail - hw * 2);
        x.lineTo(hw * .35, tail);
        x.lineTo(-hw * .35, tail);
        x.lineTo(-hw, tail - hw * 2);
        x.lineTo(-hw, nose + hw * 3.5);
        // Mirrors the opening curve back to the nose point, so the outline closes symmetrically.
        x.bezierCurveTo(-hw, nose + hw * 2, -hw, nose, 0, nose);
        x.closePath();
        // The whole fuselage is one part.
        tEnd(x);
    }

    /// <summary>
    /// A closed polygon from (x, y) pairs, appended as both a right and a
    /// mirrored left part when <paramref name="mirror"/> is set.
    /// </summary>
    private static void tPoly(X x, double[] pts, bool mirror = false)
    {
        // s = −1 negates x only and leaves y unchanged, giving the left side; each side is a
        // separate part.
        foreach (var s in mirror ? new[] { 1.0, -1.0 } : new[] { 1.0 })
        {
            x.moveTo(pts[0] * s, pts[1]);
            // Reads the remaining values as (x, y) pairs, and a trailing odd value is ignored. The
            // "jet" wing {1.4, −6, 11, 7, 11, 9, 1.6, 9} runs from root (1.4, −6) to the tip edge
            // (11, 7)–(11, 9) and back to (1.6, 9); the mirrored side uses the same points with x
            // negated.
            for (int i = 2; i + 1 < pts.Length; i += 2)
                x.lineTo(pts[i] * s, pts[i + 1] * 1);
            x.closePath();
            // Sealing inside the loop is what makes the two sides separate parts.
            tEnd(x);
        }
    }

    /// <summary>
    /// An ellipse, mirrored across the fuselage line (two parts) when it
    /// sits off the centreline. Drawn as two semicircular arcs, since a
    /// single arc back to its own start point draws nothing.
    /// </summary>
    private static void tOval(X x, double cx, double cy, double rx, double ry, bool mirror = false)
    {
        // An oval on the centreline is drawn once even when mirror is set, so the trijet's tail
        // engine at cx 0 gives one part. The regional's (3.6, 8.5) engine with mirror gives ovals
        // at x = ±3.6.
        foreach (var s in mirror && cx != 0 ? new[] { 1.0, -1.0 } : new[] { 1.0 })
        {
            // Starts at the right edge, where ellipse expects the figure to begin.
            x.moveTo(cx * s + rx, cy);
            x.ellipse(cx * s, cy, rx, ry);
            tEnd(x);
        }
    }

    /// <summary>
    /// Draws a rectangle of length len and thickness thick centred on (cx, cy), with its long axis
    /// at angle radians from +x toward +y. It is never mirrored, so callers pass both ±cx
    /// themselves, as twintail and tProps do.
    /// </summary>
    private static void tBar(X x, double cx, double cy, double len, double thick, double angle)
    {
        // (a, b) is the unit direction of the long axis and (b, −a) its perpendicular; the corners
        // are the centre ± hl along the axis ± ht across it. At angle 0, a=1 and b=0, so the
        // corners are (cx ± hl, cy ± ht), a horizontal bar. At π/2 it becomes a vertical strip,
        // and the heli rotor's ±π/4 bars cross at (0, −3).
        double a = Math.Cos(angle), b = Math.Sin(angle), hl = len / 2, ht = thick / 2;
        x.moveTo(cx - a * hl + b * ht, cy - b * hl - a * ht);
        x.lineTo(cx + a * hl + b * ht, cy + b * hl - a * ht);
        x.lineTo(cx + a * hl - b * ht, cy + b * hl + a * ht);
        x.lineTo(cx - a * hl - b * ht, cy - b * hl + a * ht);
        x.closePath();
        tEnd(x);
    }

    /// <summary>
    /// Option bag shared by tPropper and tJetliner, with unset fields left at 0. tPropper reads hw,
    /// nose, tail, span, wy, chord, ts and eng; tJetliner reads hw, nose, tail, span, wy, sweep,
    /// tipc, rootc, ts, tc and eng.
    /// </summary>
    private sealed class O
    {
        public double hw, nose, tail, span, wy, sweep, tipc, rootc, ts, tc, chord;
        /// <summary>
        /// The meaning of eng depends on the reader. tPropper takes one half-span x offset per
        /// engine pair, while tJetliner takes flat groups of four (x, y, rx, ry). When eng is
        /// empty, tPropper adds a nose prop and tJetliner draws no engines.
        /// </summary>
        public double[] eng = Array.Empty<double>();
    }

    /// <summary>
    /// A straight-wing propliner: fuselage, wings from <see cref="O.wy"/>
    /// with engine nacelles and props at each <see cref="O.eng"/> offset,
    /// and a tailplane; a single nose prop when there are no engines.
    /// </summary>
    private static void tPropper(X x, O o)
    {
        // Parts are added in this order: fuselage, wings, tailplane, then nacelles and props.
        tFuse(x, o.hw, o.nose, o.tail);
        // The wing root on the centreline spans y from wy to wy + chord, and the tip is inset 0.4
        // at both edges. For "twin" (span 14.5, wy −5, chord 6.5), the root runs from −5 to 1.5
        // and the tip at x 14.5 from −4.6 to 1.1.
        tPoly(x, new[] { 0, o.wy, o.span, o.wy + .4, o.span, o.wy + o.chord - .4, 0, o.wy + o.chord }, true);   // wings w/ tapered tips
        // For "twin" (tail 13, ts 5), the tailplane root runs from 9.5 to 12.2 and the tip at x 5
        // from 10.8 to 12.8.
        tPoly(x, new[] { 0, o.tail - 3.5, o.ts, o.tail - 2.2, o.ts, o.tail - .2, 0, o.tail - .8 }, true);       // tailplane
        foreach (var n in o.eng)
        {
            // Each nacelle is 2.2 wide around n and reaches 3.5 ahead of the leading edge and 1.5
            // past the trailing edge; tPoly mirrors it. For "twin" with n 4.8, it spans x 3.7–5.9
            // and y −8.5 to 3. Two offsets, as in quadprop, give four nacelles.
            tPoly(x, new[] { n - 1.1, o.wy - 3.5, n + 1.1, o.wy - 3.5, n + 1.1, o.wy + o.chord + 1.5, n - 1.1, o.wy + o.chord + 1.5 }, true);
            // Sits 0.3 ahead of the nacelle front, so the prop line stays clear of the nacelle.
            tBar(x, n, o.wy - 3.8, 7, .9, 0);   // prop disc ahead of the nacelle
            // tBar does not mirror, so the left prop is placed explicitly.
            tBar(x, -n, o.wy - 3.8, 7, .9, 0);
        }
        // Without engines, one prop bar spans x −4 to 4 just ahead of the nose; for "single" (nose
        // −12) it sits at y −12.6.
        if (o.eng.Length == 0) tBar(x, 0, o.nose - .6, 8, .9, 0); // centreline prop at the nose
    }

    /// <summary>A swept-wing airliner: fuselage, swept wings and tailplane, engine ovals mirrored either side.</summary>
    private static void tJetliner(X x, O o)
    {
        // Parts are added in this order: fuselage, wings, tailplane, then any engine ovals.
        tFuse(x, o.hw, o.nose, o.tail);
        // The root starts at the fuselage edge x = hw. The leading edge moves back by sweep at the
        // tip, and the chord narrows from rootc to tipc. For "airliner", the corners are (2.1,
        // −2), (17, 6), (17, 8) and (2.1, 6.5).
        tPoly(x, new[] { o.hw, o.wy, o.span, o.wy + o.sweep, o.span, o.wy + o.sweep + o.tipc, o.hw, o.wy + o.rootc }, true);
        // For "airliner" (hw 2.1, tail 17, tc 1.5, ts 7), the corners are (1.26, 12.5), (7, 16),
        // (7, 17.6) and (0.84, 16).
        tPoly(x, new[] { o.hw * .6, o.tail - o.tc - 3, o.ts, o.tail - 1, o.ts, o.tail + .6, o.hw * .4, o.tail - 1 }, true); // tailplane
        // An incomplete trailing group is ignored. "jumbo" lists eight values, giving ovals at
        // (±8, −4.8) and (±15.5, −0.6), four parts in all. Kinds with empty eng add their
        // rear-mounted ovals after this call.
        for (int i = 0; i + 3 < o.eng.Length; i += 4) // groups of four: (x, y, rx, ry)
            tOval(x, o.eng[i], o.eng[i + 1], o.eng[i + 2], o.eng[i + 3], true);
    }

    /// <summary>Props mirrored at the given half-span offsets.</summary>
    private static void tProps(X x, double[] xs, double y, double len)
    {
        // Each offset yields a bar on both sides at the same y with thickness 0.9; the caller
        // draws the nacelles. For bomberprop, {5.5, 12.0} gives four props at y −8.9.
        foreach (var n in xs) { tBar(x, n, y, len, .9, 0); tBar(x, -n, y, len, .9, 0); }
    }
}
