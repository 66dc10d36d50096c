/*
 * Immutable records hold a decoded METAR report, its cloud layers and its wind resolved against a
 * runway.
 */
namespace ZensaVio.Dispatch;

/// <summary>
/// BaseFt and Kind may be null, so a layer can carry only its cover.
/// </summary>
public sealed record CloudLayer(string Cover, int? BaseFt, string? Kind);

public sealed record MetarReport(
    string  Raw,
    string  Station,
    string  Time,
    int?    WindDir,
    bool    Variable,
    int     WindKt,
    int?    GustKt,
    int?    VarFrom,
    int?    VarTo,
    int?    VisibilityM,
    string  Visibility,
    IReadOnlyList<CloudLayer> Clouds,
    IReadOnlyList<string>     Weather,
    int?    TempC,
    int?    DewC,
    int?    QnhHpa,
    bool    Cavok,
    int?    CeilingFt,
    string  Condition,
    string  Category,
    string  Summary);

/// <summary>
/// Only GustCross is nullable, so every instance has head and cross values.
/// </summary>
public sealed record RunwayWind(
    string  Runway,
    int     Heading,
    int     Head,
    int     Cross,
    string  From,
    int?    GustCross);
