/*
 * Defines the records of this partial class: a public Plan of names, numbers, WPF Geometry values
 * and an array, plus private records of nested number arrays and string-keyed dictionaries.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace ZensaVio.Overlay;

public static partial class AircraftPlans
{
    /// <summary>
    /// Record equality compares the Geometry and array members by reference.
    /// </summary>
    public sealed record Plan(
        string Id,
        string Name,
        double Span,
        double Length,
        double MapSpan,
        Geometry Outline,
        Geometry Body,
        Geometry Engines,
        double[] Rotor);

    private sealed record Raw(
        string n, double s, double l, double m,
        double[][] o, double[][] b, double[][] e, double[] r);

    private sealed record All(
        Dictionary<string, Raw> plans, Dictionary<string, string> types, Dictionary<string, string> kinds);
}
