using System.Text.Json;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>Declarative catalogue entry.</summary>
public sealed record WidgetDef(string Id, string Label, string Group, string Vars,
    IReadOnlyList<string> Choices, IReadOnlyList<string>? Looks = null, bool LargeOnly = false);

/// <summary>Per-widget map options the hub edits: track-up vs north, fixed range vs auto-fit.</summary>
public sealed record WidgetMapSettings(bool TrackUp, double RangeNm, bool Auto,
    string Kind = "", string Type = "");

/// <summary>A widget's view of one airport.</summary>
public sealed record AirportView(string Icao, IReadOnlyList<WidgetSeg> Segs, string Taxiway,
    string IntoWind, double HdgTrue, bool Airborne);

/// <summary>A widget's view of one broadcast.</summary>
public sealed record WidgetAtis(string Icao, string Letter, string Text, string Notes,
    DateTime? At);

/// <summary>A widget's view of the most recent grounded flight.</summary>
public sealed record WidgetLanding(double Fpm, double G, double Kias, string Icao, DateTime At)
{
    /// <summary>
    /// Null when the touchdown carries no score. It is init-only, so a score is set only when the
    /// landing record is created or copied with a with-expression.
    /// </summary>
    public int? Score { get; init; }
}
