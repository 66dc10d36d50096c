namespace ZensaVio.Hangar;

/// <summary>A titled preview of a plan: its mode rows, its pins and its route points.</summary>
public sealed record PlanPreview(
    string Title,
    IReadOnlyList<PreviewRow> Rows,
    IReadOnlyList<PreviewPin> Pins,
    IReadOnlyList<double[]> Route);

/// <summary>One mode row: how many add-ons would be On and Off, with their titles.</summary>
public sealed record PreviewRow(
    string  Mode,
    int     Nm,
    int     On,
    int     Off,
    IReadOnlyList<string> OnTitles,
    IReadOnlyList<string> OffTitles,
    IReadOnlyList<string> Names);

/// <summary>An add-on pin together with its On state in the preview.</summary>
public sealed record PreviewPin(
    string Name,
    string Icao,
    double Lat,
    double Lon,
    bool   On);
