using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace ZensaVio.Overlay
{
    /// <summary>
    /// Aircraft plan forms on the navigation map, one per plan id, as outline, body and engine geometry,
    /// looked up by ICAO type or by aircraft family.
    /// </summary>
    public static partial class AircraftPlans
    {
        private static readonly Lazy<All> Data = new(() =>
        {
            using var z = new GZipStream(typeof(AircraftPlans).Assembly
                .GetManifestResourceStream("ZensaVio.Overlay.aircraft_plans.json.gz")!,
                CompressionMode.Decompress);
            return JsonSerializer.Deserialize<All>(z)!;
        });
        private static readonly ConcurrentDictionary<string, Plan> Made = new();

        public static IReadOnlyCollection<string> Ids => Data.Value.plans.Keys;
        public static IReadOnlyDictionary<string, string> Types => Data.Value.types;
        public static IReadOnlyDictionary<string, string> Kinds => Data.Value.kinds;

        /// <summary>The drawn form for an aircraft; the exact type first, then its family.</summary>
        public static Plan? For(string type, string kind)
        {
            // Only letters and digits survive, upper-cased, so "b-738" and "B738" find the same
            // type; a null type gives an empty key and falls through to the family.
            var clean = new string((type ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            var data = Data.Value;
            string? id = clean.Length > 0 && data.types.TryGetValue(clean, out var t) ? t
                       : kind is { Length: > 0 } && data.kinds.TryGetValue(kind, out var k) ? k : null;
            // Each id is built once and reused; GetOrAdd may run Make twice under a race, but only
            // one result is kept.
            return id == null ? null : Made.GetOrAdd(id, Make);
        }

        private static Plan Make(string id)
        {
            var p = Data.Value.plans[id];
            return new Plan(id, p.n, p.s, p.l, p.m, Geo(p.o), Geo(p.b), Geo(p.e), p.r ?? []);
        }

        private static Geometry Geo(double[][] polys)
        {
            var g = new PathGeometry { FillRule = FillRule.Nonzero };
            foreach (var poly in polys)
            {
                // A closed figure needs at least three points, six coordinates; shorter entries
                // are skipped, and a trailing odd coordinate is ignored.
                if (poly.Length < 6) continue;
                var f = new PathFigure { StartPoint = new Point(poly[0], poly[1]), IsClosed = true, IsFilled = true };
                for (int i = 2; i + 1 < poly.Length; i += 2) f.Segments.Add(new LineSegment(new Point(poly[i], poly[i + 1]), true));
                g.Figures.Add(f);
            }
            // Frozen geometry is read-only and can be shared across threads and draws.
            g.Freeze();
            return g;
        }

        /// <summary>How far the plan reaches along its length, rotor discs included, back to front.</summary>
        public static (double Back, double Fore) Extent(Plan p)
        {
            // Rotor holds the first hub position, then the disc diameter, then any further hubs;
            // fewer than two values means no rotor.
            if (p.Rotor.Length < 2) return (0, p.Length);
            double r = p.Rotor[1] / 2;
            double lo = 0, hi = p.Length;
            // Discs can reach past the nose or tail, so the extent widens to hub ± radius, e.g.
            // hub -1 with radius 5 gives back -6.
            foreach (var x in Hubs(p)) { lo = Math.Min(lo, x - r); hi = Math.Max(hi, x + r); }
            return (lo, hi);
        }

        /// <summary>Every rotor hub the plan carries: the first entry, then any after the rotor diameter.</summary>
        public static IEnumerable<double> Hubs(Plan p) =>
            p.Rotor.Length < 2 ? [] : new[] { p.Rotor[0] }.Concat(p.Rotor.Skip(2));

        /// <summary>How much of the map one aircraft needs, in pixels.</summary>
        public static double MapPx(Plan p) => Math.Max(28, 16 + 0.53 * p.MapSpan);

        /// <summary>Draws the plan at scale <paramref name="k"/> px/m, centred on its extent, at the current origin and angle.</summary>
        public static void Draw(DrawingContext dc, Plan p, double k, Color colour, Color edge, double edgePx = 2.2)
        {
            var (back, fore) = Extent(p);
            dc.PushTransform(new ScaleTransform(k, k));
            // Shifts the plan so the middle of its extent, rotor discs included, sits on the
            // origin; with extent (-2, 18) the shift is -8.
            dc.PushTransform(new TranslateTransform(0, -(back + fore) / 2));
            // Pen widths are divided by k because the scale transform multiplies them back, so
            // edges stay edgePx wide on screen.
            var pen = new Pen(new SolidColorBrush(edge), edgePx / k) { LineJoin = PenLineJoin.Round };
            dc.DrawGeometry(Brush(Mix(colour, edge, 0.22)), pen, p.Outline);
            dc.DrawGeometry(Brush(colour), null, p.Body);
            dc.DrawGeometry(Brush(Mix(colour, edge, 0.45)), null, p.Engines);
            foreach (var x in Hubs(p))
            {
                double r = p.Rotor[1] / 2;
                dc.DrawEllipse(Brush(Color.FromArgb(34, colour.R, colour.G, colour.B)),
                    new Pen(Brush(Color.FromArgb(119, colour.R, colour.G, colour.B)), 1 / k),
                    new Point(0, x), r, r);
                var spoke = new Pen(Brush(colour), Math.Max(0.15, 1.4 / k));
                // Four blades spaced about π/2 radians apart, offset so none lies on an axis.
                foreach (double c in new[] { 0.35, 1.92, 3.49, 5.06 })
                    dc.DrawLine(spoke, new Point(0, x), new Point(Math.Cos(c) * r, x + Math.Sin(c) * r));
            }
            // One Pop for each of the two pushed transforms, in reverse order.
            dc.Pop();
            dc.Pop();
        }

        private static SolidColorBrush Brush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static Color Mix(Color a, Color b, double t) =>
            Color.FromArgb(a.A,
                (byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
    }
}
