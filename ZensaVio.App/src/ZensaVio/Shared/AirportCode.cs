using System;

namespace ZensaVio.Shared;

/// <summary>What counts as an airport or an arena, in one place.</summary>
/// <remarks>
/// A code is three to five letters and digits, so an ICAO code, an IATA code, or a code
/// we made up, and there is no separate test for each.
/// </remarks>
internal static class AirportCode
{
    /// <summary>The shortest code: the three letters of an IATA code.</summary>
    public const int Min = 3;

    /// <summary>The longest code: five letters or digits.</summary>
    public const int Max = 5;

    /// <summary>Whether the value is a code: between 3 and 5 characters, letters or digits.</summary>
    public static bool Is(string s)
    {
        // A null or a length outside 3..5 fails before any character is looked at, so an empty
        // string is never a code.
        if (s is null || s.Length < Min || s.Length > Max) return false;
        foreach (var c in s)
        {
            // Only uppercase ASCII letters count; "ksfo" fails here and needs IsAnyCase.
            var letter = c is >= 'A' and <= 'Z';
            var digit = c is >= '0' and <= '9';
            if (!letter && !digit) return false;
        }

        return true;
    }

    /// <summary>As <see cref="Is"/>, but a lowercase "ksfo" passes.</summary>
    public static bool IsAnyCase(string s) => s is not null && Is(s.ToUpperInvariant());
}
