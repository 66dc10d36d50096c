using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZensaVio.Debrief
{
    /// <summary>How the things you have flown leave the computer, as comma
    /// separated tables: the flights, their group landings and a trip's legs.
    ///
    /// Everything here is a string in and a string out. Times go out in UTC,
    /// as the column names say.</summary>
    public static class LogbookCsv
    {
        /// <summary>The flight columns, in order.</summary>
        public static readonly string[] FlightColumns =
        {
            "date_utc", "from", "from_name", "to", "to_name", "aircraft",
            "type", "reg", "callsign", "sim", "kind", "off_blocks_utc",
            "takeoff_utc", "landed_utc", "on_blocks_utc", "block_min",
            "air_min", "distance_nm", "max_alt_ft", "fuel_off_blocks_lb",
            "fuel_on_blocks_lb", "fuel_used_lb", "landing_fpm", "landing_g",
            "landing_kias", "runway", "bounces", "touch_and_goes",
            "group_code", "sample",
        };

        /// <summary>Every landing of every group, one pilot a row. The day is
        /// repeated on each row rather than split into a second file: a
        /// spreadsheet opens on one table.</summary>
        public static readonly string[] LandingColumns =
        {
            "date_utc", "at_utc", "group", "airport", "pilot", "you", "fpm", "g",
        };
        /// <summary>
        /// The trip columns, in order; one row per group landing, so a leg's number, day, group and
        /// airports repeat on each of its rows.
        /// </summary>
        public static readonly string[] TripColumns =
        {
            "leg", "date_utc", "group", "from", "to", "pilot", "you", "fpm", "score",
        };

        /// <summary>The saved flights a range covers, oldest first, the month
        /// or year read in the given zone (the machine's own by default).
        /// Samples stay out unless asked.</summary>
        public static List<FlightSummary> Pick(IReadOnlyList<FlightSummary> rows,
            bool samples, string range, DateTime now, TimeZoneInfo? zone = null)
        {
            // Null means the machine's own zone, read at call time.
            zone ??= TimeZoneInfo.Local;
            DateTime n = nz(now);
            return rows
                .Where(r => samples || !r.Sample)
                .Where(r => range switch
                {
                    "month" => nz(r.Date).Year == n.Year && nz(r.Date).Month == n.Month,
                    "year" => nz(r.Date).Year == n.Year,
                    _ => true,
                })
                .OrderBy(r => r.Date)
                .ToList();

            // Only a UTC reading is moved into the zone; a local or unspecified one is compared as
            // it stands, so the month or year test reads it unchanged.
            DateTime nz(DateTime d) =>
                d.Kind == DateTimeKind.Utc ? TimeZoneInfo.ConvertTimeFromUtc(d, zone) : d;
        }

        /// <summary>The flights, in the order given, one line each.</summary>
        public static string Flights(IEnumerable<FlightLog> flights)
        {
            var sb = new StringBuilder();
            Line(sb, FlightColumns);
            foreach (FlightLog f in flights)
            {
                // Burn is only meaningful when both fuel readings exist.
                double? burn = f.FuelOffBlocksLb is double a && f.FuelOnBlocksLb is double b && a - b > 0
                    ? a - b : null;
                Line(sb, new[]
                {
                    Date(f.OffBlocks ?? f.Takeoff ?? f.Start), Text(f.From.Icao),
                    Text(f.From.Name), Text(f.To.Icao), Text(f.To.Name), Text(f.AircraftTitle),
                    Text(f.AircraftType), Text(f.Reg), Text(f.Callsign), Text(f.Sim), Text(f.Kind),
                    Time(f.OffBlocks), Time(f.Takeoff), Time(f.Landed), Time(f.OnBlocks),
                    Num(f.BlockS is int bk ? Math.Round(bk / 60d) : null),
                    Num(f.AirS is int ak ? Math.Round(ak / 60d) : null),
                    Num(f.DistanceNm > 0 ? Math.Round(f.DistanceNm) : null),
                    Num(f.MaxAltFt > 0 ? Math.Round(f.MaxAltFt) : null),
                    Num(Round(f.FuelOffBlocksLb)), Num(Round(f.FuelOnBlocksLb)), Num(Round(burn)),
                    Num(f.Landing?.Fpm is double v ? -Math.Round(Math.Abs(v)) : null),
                    Num(f.Landing?.G is double g ? Math.Round(g, 2) : null),
                    Num(f.Landing?.Kias is double k ? Math.Round(k) : null),
                    Text(f.Landing?.Runway ?? ""), Num(f.Landing?.Bounces),
                    Num(f.TouchAndGoes), Text(f.Group?.Code ?? ""),
                    f.Sample ? "yes" : "no",
                });
            }
            return sb.ToString();
        }

        /// <summary>Every landing of every group a flight took part in, one
        /// pilot a row, earliest first - the day repeated on each so the
        /// file opens on one table.</summary>
        public static string GroupLandings(IEnumerable<FlightLog> flights)
        {
            var sb = new StringBuilder();
            Line(sb, LandingColumns);
            foreach (FlightLog f in flights)
            {
                if (f.Group == null) continue;
                // Pilots without a time sort first, as the earliest possible instant.
                foreach (PilotLanding p in f.Group.Pilots.OrderBy(p => p.At ?? DateTime.MinValue))
                {
                    Line(sb, new[]
                    {
                        Date(p.At ?? f.OffBlocks ?? f.Takeoff ?? f.Start),
                        Time(p.At), Text(f.Group.Code), Text(p.Icao), Text(p.Name),
                        p.IsYou ? "yes" : "no",
                        Num(p.Fpm is double v ? -Math.Round(Math.Abs(v)) : null),
                        Num(p.G is double g ? Math.Round(g, 2) : null),
                    });
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whole pounds; null stays null so the cell is left empty.
        /// </summary>
        private static double? Round(double? v) => v is double x ? Math.Round(x) : (double?)null;

        // A local reading goes out as its UTC day and time.
        private static string Date(DateTime d) => Utc(d).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        private static string Time(DateTime? d) => d is { } t ? Utc(t).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : "";

        /// <summary>A local reading converted to UTC; any other kind is taken
        /// as UTC already.</summary>
        private static DateTime Utc(DateTime d) =>
            d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d;

        /// <summary>
        /// At most two decimals and no trailing zeros: 1.50 goes out as 1.5, 3.0 as 3; the
        /// invariant culture keeps a point, never a comma that would split the cell.
        /// </summary>
        private static string Num(double? v) => v is { } n ? n.ToString("0.##", CultureInfo.InvariantCulture) : "";
        private static string Num(int? v) => v is { } n ? n.ToString(CultureInfo.InvariantCulture) : "";

        /// <summary>A string a spreadsheet must not run.
        ///
        /// Excel, LibreOffice and Numbers read a cell whose first character is
        /// =, +, - or @ as a formula, and a leading tab or carriage return can
        /// hide one. So such text gets a leading apostrophe: the spreadsheet's
        /// own mark for "this is text", shown only in the formula bar.</summary>
        public static string Text(string? s)
        {
            s ??= "";
            // Only the first character is looked at; a negative number passed through here also
            // gains the apostrophe, which is why numbers go through Num instead.
            return s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r'
                ? "'" + s
                : s;
        }

        /// <summary>
        /// CRLF ends each row, the line break the CSV convention uses.
        /// </summary>
        private static void Line(StringBuilder sb, IEnumerable<string> cells) =>
            sb.Append(string.Join(",", cells.Select(Quote))).Append("\r\n");

        /// <summary>
        /// A cell is quoted only when it holds a comma, quote or line break, and its quotes are
        /// doubled: a"b becomes "a""b".
        /// </summary>
        private static string Quote(string c) => c.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
            ? c
            : "\"" + c.Replace("\"", "\"\"") + "\"";

        /// <summary>The trip so far, in the order it was flown: one group
        /// landing a row, each row carrying its leg's number, day, group and
        /// airports.</summary>
        public static string Trip(IEnumerable<FlightSummary> legs)
        {
            var sb = new StringBuilder();
            Line(sb, TripColumns);
            int leg = 0;
            // The leg number follows date order, not the order given; a leg with no group landings
            // still takes a number but writes no row.
            foreach (FlightSummary f in legs.OrderBy(r => r.Date))
            {
                leg++;
                foreach (TripLanding l in f.GroupLandings)
                {
                    Line(sb, new[]
                    {
                        leg.ToString(CultureInfo.InvariantCulture),
                        Date(f.Date), Text(f.GroupCode), Text(f.From), Text(f.To),
                        Text(l.Name), l.IsYou ? "yes" : "no",
                        Num(l.Fpm is double v ? -Math.Round(Math.Abs(v)) : null),
                        Num(l.Score),
                    });
                }
            }
            return sb.ToString();
        }

        /// <summary>UTF-8 with the BOM, so Excel reads the text as UTF-8.</summary>
        public static byte[] Bytes(string csv) =>
            new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
    }
}
