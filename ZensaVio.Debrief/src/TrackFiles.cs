using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ZensaVio.Debrief
{
    /// <summary>A flight's position track as the files a map tool already
    /// reads: GPX and KML. Both are XML, written through one writer so
    /// escaping is answered in one place.
    ///
    /// A point's time is the flight's start plus the point's seconds, and is
    /// written as a UTC instant with its Z.</summary>
    public static class TrackFiles
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Feet to metres: GPX and KML elevations are in metres.
        private const double FtToM = 0.3048;

        /// <summary>
        /// Fixed decimals in the invariant culture: six for degrees, one for metres, always with a
        /// point.
        /// </summary>
        private static string N(double v, int dp) => v.ToString("F" + dp, Inv);

        /// <summary>A time taken as UTC, written with its Z.</summary>
        private static string When(DateTime t) =>
            DateTime.SpecifyKind(t, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);

        /// <summary>Every point that may be written: at least time, position
        /// and altitude, with a position that is a number.</summary>
        private static IEnumerable<double[]> Points(FlightLog f)
        {
            // A point shorter than four values or with a NaN latitude or longitude is skipped; a
            // NaN altitude is not checked.
            return f.Track.Where(p => p.Length >= 4 && !double.IsNaN(p[1]) && !double.IsNaN(p[2]));
        }

        private static string Code(Place p) =>
            !string.IsNullOrWhiteSpace(p.Icao) ? p.Icao : "····";

        public static string Title(FlightLog f) => $"{Code(f.From)} to {Code(f.To)}";

        /// <summary>What a map tool shows under the file's name: who flew,
        /// what, in which simulator and when.</summary>
        private static string About(FlightLog f, string pilot)
        {
            // Blank parts are dropped before joining, so no doubled separators appear.
            const string bullet = " · ";
            return string.Join(bullet, new[]
            {
                string.IsNullOrWhiteSpace(pilot) ? "" : $"Flown by {pilot.Trim()}",
                f.AircraftTitle, f.Sim,
                (f.OffBlocks ?? f.Takeoff ?? f.Start).ToString("d MMM yyyy", Inv),
                "Recorded by ZENSAVIO",
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        // One writer shape for both. The declaration is written by hand ahead
        // of it, so the writer itself omits one.
        private static XmlWriter Writer(StringBuilder sb) => XmlWriter.Create(sb,
            new XmlWriterSettings
            {
                Indent = true,
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = true,
            });

        /// <summary>The track as GPX 1.1: the airports as waypoints, the fixes
        /// as one track segment in flown order.</summary>
        public static string Gpx(FlightLog f, string pilot)
        {
            // The declaration is written by hand because the writer targets a StringBuilder, whose
            // own declaration would name UTF-16.
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            const string ns = "http://www.topografix.com/GPX/1/1";
            using (XmlWriter w = Writer(sb))
            {
                w.WriteStartElement("gpx", ns);
                w.WriteAttributeString("version", "1.1");
                w.WriteAttributeString("creator", "ZENSAVIO");

                w.WriteStartElement("metadata", ns);
                w.WriteElementString("name", ns, Title(f));
                w.WriteElementString("desc", ns, About(f, pilot));
                w.WriteElementString("time", ns, When(f.OffBlocks ?? f.Takeoff ?? f.Start));
                w.WriteEndElement();

                // An airport without both coordinates gets no waypoint; the track is still
                // written.
                foreach (Place p in new[] { f.From, f.To })
                {
                    if (p.Lat is not double lat || p.Lon is not double lon) continue;
                    w.WriteStartElement("wpt", ns);
                    w.WriteAttributeString("lat", N(lat, 6));
                    w.WriteAttributeString("lon", N(lon, 6));
                    w.WriteElementString("name", ns, Code(p));
                    if (!string.IsNullOrWhiteSpace(p.Name)) w.WriteElementString("desc", ns, p.Name);
                    w.WriteEndElement();
                }

                w.WriteStartElement("trk", ns);
                w.WriteElementString("name", ns, Title(f));
                w.WriteElementString("type", ns, "flight");
                w.WriteStartElement("trkseg", ns);
                foreach (double[] p in Points(f))
                {
                    w.WriteStartElement("trkpt", ns);
                    w.WriteAttributeString("lat", N(p[1], 6));
                    w.WriteAttributeString("lon", N(p[2], 6));
                    w.WriteElementString("ele", ns, N(p[3] * FtToM, 1));
                    // The fix's first value is seconds after the flight's start.
                    w.WriteElementString("time", ns, When(f.Start.AddSeconds(p[0])));
                    w.WriteEndElement();
                }
                // Closes trkseg, trk and gpx, in that order.
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>The track as KML 2.2: the line, a gx:Track of the dated
        /// positions, the airports as placemarks - KML's own coordinate order
        /// is longitude, latitude.</summary>
        public static string Kml(FlightLog f, string pilot)
        {
            const string kml = "http://www.opengis.net/kml/2.2";
            const string gx = "http://www.google.com/kml/ext/2.2";

            // Materialised once because it is walked three times: for the line, the times and the
            // coordinates.
            var track = Points(f).ToList();
            string Coord(double[] p) =>
                $"{N(p[2], 6)},{N(p[1], 6)},{N(p[3] * FtToM, 1)}";

            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            using (XmlWriter w = Writer(sb))
            {
                w.WriteStartElement("kml", kml);
                // Declares the gx prefix on the root so gx:Track below uses it instead of
                // declaring its own namespace.
                w.WriteAttributeString("xmlns", "gx", null, gx);
                w.WriteStartElement("Document", kml);
                w.WriteElementString("name", kml, Title(f));
                w.WriteElementString("description", kml, About(f, pilot));

                w.WriteStartElement("Style", kml);
                w.WriteAttributeString("id", "flown");
                w.WriteStartElement("LineStyle", kml);
                // KML colours are aabbggrr, alpha first; the polygon fill shares the line's colour
                // at a lower alpha.
                w.WriteElementString("color", kml, "ff40e600");
                w.WriteElementString("width", kml, "3");
                w.WriteEndElement();
                w.WriteStartElement("PolyStyle", kml);
                w.WriteElementString("color", kml, "5540e600");
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteStartElement("Placemark", kml);
                w.WriteElementString("name", kml, "Flown");
                w.WriteElementString("styleUrl", kml, "#flown");
                w.WriteStartElement("LineString", kml);
                w.WriteElementString("extrude", kml, "1");
                w.WriteElementString("tessellate", kml, "1");
                // Altitudes are the recorded ones converted to metres above sea level, not above
                // the ground.
                w.WriteElementString("altitudeMode", kml, "absolute");
                w.WriteElementString("coordinates", kml, string.Join(" ", track.Select(Coord)));
                w.WriteEndElement();
                w.WriteEndElement();

                // The replayable copy: hidden until its box is ticked, then
                // played back with the time slider.
                w.WriteStartElement("Placemark", kml);
                w.WriteElementString("name", kml, "Replay");
                w.WriteElementString("visibility", kml, "0");
                w.WriteElementString("styleUrl", kml, "#flown");
                w.WriteStartElement("Track", gx);
                w.WriteElementString("altitudeMode", kml, "absolute");
                // gx:Track wants all when elements then all coord elements, paired by position, so
                // both loops walk the same list in the same order.
                foreach (double[] p in track)
                    w.WriteElementString("when", kml, When(f.Start.AddSeconds(p[0])));
                foreach (double[] p in track)
                    w.WriteElementString("coord", gx,
                        $"{N(p[2], 6)} {N(p[1], 6)} {N(p[3] * FtToM, 1)}");
                w.WriteEndElement();
                w.WriteEndElement();

                foreach (Place p in new[] { f.From, f.To })
                {
                    if (p.Lat is not double lat || p.Lon is not double lon) continue;
                    w.WriteStartElement("Placemark", kml);
                    w.WriteElementString("name", kml, Code(p));
                    if (!string.IsNullOrWhiteSpace(p.Name)) w.WriteElementString("description", kml, p.Name);
                    w.WriteStartElement("Point", kml);
                    // Airports sit at altitude 0 since no elevation is stored for them.
                    w.WriteElementString("coordinates", kml, $"{N(lon, 6)},{N(lat, 6)},0");
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return sb.ToString();
        }
    }
}
