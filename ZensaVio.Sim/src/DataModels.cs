using System;
using System.Collections.Generic;

namespace ZensaVio.Sim;

/// <summary>A ground path segment - a line on the airport map.</summary>
public sealed record TaxiPath(double Lat1, double Lon1, double Lat2, double Lon2, double WidthM, string Name, int Type);

/// <summary>A parking anchor - a gate, stand or pushback spot.</summary>
public sealed record TaxiParking(double Lat, double Lon, double Heading, double RadiusM, int Number, int Kind, int Name = 0)
{
    /// <summary>Short label for a parking bay - "G12", "S4", "P3", "Dock 2", ... ("" when unnamed).</summary>
    public string Label => Short(Name, Number);
    /// <summary>
    /// Maps a name code and number to a short label. Codes 12..37 give a letter plus the number,
    /// e.g. name 14, number 7 gives "C7". Codes 2..9 pick a compass point, e.g. name 4, number 3
    /// gives "E P3".
    /// </summary>
    public static string Short(int name, int number)
    {
        // Invariant culture keeps digits the same on every locale; zero or negative numbers give
        // no digits, so unnamed unnumbered bays end as "".
        string n = number > 0 ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        // Order must match codes 2..9, since the index is name - 2.
        string[] compass = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        return name switch
        {
            >= 12 and <= 37 => (char)('A' + name - 12) + n,   // NAME_A..NAME_Z
            >= 2 and <= 9 => compass[name - 2] + (n.Length > 0 ? " P" + n : ""),   // NAME_COMPASS_*
            10 => n,   // NAME_GATE
            11 => ("Dock " + n).Trim(),   // NAME_DOCK
            1 => n.Length > 0 ? "P" + n : "",   // NAME_PARKING
            _ => n,
        };
    }
}

/// <summary>
/// An airport's ground layout - taxi paths + parking anchors.
/// </summary>
public sealed record AirportLayout(string Icao, double Lat, double Lon,
    IReadOnlyList<TaxiPath> Paths, IReadOnlyList<TaxiParking> Parking, DateTime At);

/// <summary>A navigation aid (VOR/NDB/ILS).</summary>
public sealed record SimNavaid(string Ident, string Kind, double Lat, double Lon,
    double Freq, double Course, double MagVar = double.NaN);   // MagVar: NaN if unknown

/// <summary>Title + livery of an aircraft.</summary>
public sealed record SimObjectTitle(string Title, string Livery);
