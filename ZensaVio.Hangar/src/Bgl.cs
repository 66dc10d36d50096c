using System.Text;

namespace ZensaVio.Hangar;

/// <summary>An airport an add-on ships, taken from the file that ships it.</summary>
public sealed record AirportRef(string Icao, double? Lat, double? Lon);

public static class Bgl
{
    // The section every airport file carries: one entry per airport, in the order the airports are in.
    private const uint AirportSection = 0x03;

    /// <summary>The airports one file ships. Reading is the only thing done - nothing is written, and a file that
    /// cannot be read reads as having none.</summary>
    public static List<AirportRef> ReadAirports(string path)
    {
        // Every failure to open, whether missing, locked or denied, is logged and read as no
        // airports, so one bad file never stops a scan.
        try
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096);
            return ReadAirports(fs);
        }
        catch (Exception x)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"hangar: a BGL file could not be opened: {path}: {x.GetType().Name}: {x.Message}");
            return [];
        }
    }

    /// <summary>
    /// Reads from the stream's current content, moving its position freely. Any read past the end
    /// or other fault is logged, and the airports found up to then are still returned.
    /// </summary>
    public static List<AirportRef> ReadAirports(Stream s)
    {
        var found = new List<AirportRef>();
        try
        {
            // The caller's stream is left open; only the reader is closed at the end of each read.
            using var r = new BinaryReader(s, Encoding.ASCII, leaveOpen: true);
            long size = s.Length;
            // The header is 56 bytes and the section table starts right after it. A shorter stream
            // cannot hold even one entry.
            if (size < 56)
            {
                return found;
            }

            s.Position = 20;
            uint sectionCount = r.ReadUInt32();
            if (sectionCount == 0 || sectionCount > 1024) // a garbage header reads as nothing, not as a crash
            {
                return found;
            }

            // The results are capped at 500 airports, so a huge or looping file still ends
            // quickly.
            for (uint i = 0; i < sectionCount && found.Count < 500; i++)
            {
                // Each section entry is 20 bytes: the section, the subsection, the count and the
                // offset. Entry 2, for example, starts at 56 + 2 * 20 = 96.
                long at = 56 + i * 20;
                if (at + 20 > size)
                {
                    break;
                }
                s.Position = at;
                uint section = r.ReadUInt32();
                uint subsection = r.ReadUInt32();
                uint count = r.ReadUInt32();
                uint offset = r.ReadUInt32();
                if (section != AirportSection || count > 100_000)
                {
                    continue;
                }

                // The entry size is stored shifted.
                uint entrySize = (subsection & 0x10000u | 0x40000u) >> 14;
                // The 500 cap is checked here as well, so a single section cannot run past it.
                for (uint n = 0; n < count && found.Count < 500; n++)
                {
                    long record = offset + (long)n * entrySize;
                    // A record is read for 16 bytes, so one that would end past the file stops
                    // this section.
                    if (record + 16 > size)
                    {
                        break;
                    }
                    s.Position = record;
                    r.ReadUInt32();
                    r.ReadUInt32();
                    uint chainAt = r.ReadUInt32();
                    uint chainLength = r.ReadUInt32();

                    // The airports are chained after the table. The chain is capped at the file's end, so a broken
                    // chain cannot read past it.
                    long a = chainAt;
                    long end = Math.Min(size, (long)chainAt + chainLength);
                    // A chained record must hold at least 44 bytes, because the name is read at a
                    // + 40 as four bytes.
                    while (a + 44 <= end)
                    {
                        s.Position = a;
                        ushort type = r.ReadUInt16();
                        uint length = r.ReadUInt32();
                        // A length under 44 would also let the walk stall or step backwards. A
                        // length running past the chain's end means the chain is broken.
                        if (length < 44 || a + length > end)
                        {
                            break;
                        }

                        s.Position = a + 12;
                        uint lonRaw = r.ReadUInt32();
                        uint latRaw = r.ReadUInt32();
                        s.Position = a + 40;
                        string ident = DecodeIdent(r.ReadUInt32());

                        // Longitude spans 360 degrees over 3 * 2^28 steps, latitude 180 degrees over 2^29 steps. The
                        // five decimals make one airport read the same, so a duplicate can be left out.
                        double lon = Math.Round(lonRaw * (360.0 / (3 * 0x10000000)) - 180.0, 5);
                        // For example, a raw longitude of 0 reads as -180 and 3 * 2^28 reads as
                        // 180. A raw latitude of 0 reads as 90 and 2^29 reads as -90.
                        double lat = Math.Round(90.0 - latRaw * (180.0 / (2 * 0x10000000)), 5);
                        // Raw values beyond those spans fall outside the range and are dropped.
                        bool inRange = lat is >= -90 and <= 90 && lon is >= -180 and <= 180;

                        // Keyed on the name where there is one, and on position where there is not, for the record
                        // types that may carry no name.
                        if (IsIcao(ident) && inRange && found.All(f => f.Icao != ident))
                        {
                            found.Add(new AirportRef(ident, lat, lon));
                        }
                        else if (ident.Length == 0 && inRange && found.All(f => f.Lat != lat || f.Lon != lon) &&
                                 type is 0x3c or 0x56 or 0x113)
                        {
                            found.Add(new AirportRef("", lat, lon));
                        }

                        // The records sit back to back, so each record's own length leads to the
                        // next one.
                        a += length;
                    }
                }
            }
        }
        catch (Exception x)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"hangar: a BGL file was cut short or is not one: {(s as FileStream)?.Name}: {x.GetType().Name}: {x.Message}");
        }
        return found;
    }

    // A name is packed in base 38 above five low bits: 0 is a space, 2 to 11 are digits, 12 to 37 are letters.
    public static string DecodeIdent(uint value)
    {
        // The five low bits carry no character, and at most eight characters are taken.
        uint v = value >> 5;
        var s = new StringBuilder();
        while (v > 0 && s.Length < 8)
        {
            uint c = v % 38;
            v /= 38;
            // Characters come out lowest first, so each one is put in front. Codes 1 and anything
            // that does not map read as '?'.
            s.Insert(0, c == 0 ? ' ' : c is >= 2 and <= 11 ? (char)('0' + c - 2) : c is >= 12 and <= 37 ? (char)('A' + c - 12) : '?');
        }
        return s.ToString().Trim();
    }

    /// <summary>
    /// This is the inverse of DecodeIdent. For example, "A1" is 12 * 38 + 3 = 459, and shifted by
    /// five gives 14688.
    /// </summary>
    public static uint EncodeIdent(string ident)
    {
        uint v = 0;
        string u = ident.ToUpperInvariant();
        for (int i = 0; i < u.Length; i++)
        {
            char c = u[i];
            // Characters other than a space, a digit or a letter give codes outside 0 to 37, which
            // DecodeIdent cannot give back.
            uint code = c == ' ' ? 0 : c is >= '0' and <= '9' ? (uint)(c - '0' + 2) : (uint)(c - 'A' + 12);
            v = v * 38 + code;
        }
        return v << 5;
    }

    // An identifier of three to five upper-case letters or digits, at least one of them a letter.
    private static bool IsIcao(string s) =>
        s.Length is >= 3 and <= 5 && s.All(c => char.IsAsciiLetterUpper(c) || c is >= '0' and <= '9') && s.Any(char.IsLetter);
}
