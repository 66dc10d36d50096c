/*
 * Nested records shape stutter history: a payload lists per-day summary rows and may carry one
 * opened day, whose cards group stutter rows and advice items.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TabControl = System.Windows.Controls.TabControl;

namespace ZensaVio.App.Modules;

/// <summary>
/// Sim Health — is your fly group stuttering, and if so what caused it.
/// </summary>
public sealed partial class SimHealthModule : IDisposable
{
    public sealed partial record StutterDayRow(string Day, int Stutters, bool Stopped);

    /// <summary>
    /// Ms is a long, and At is kept as a string rather than a parsed time.
    /// </summary>
    public sealed record StutterRow(string At, long Ms, bool Freeze, string Why, string Note);

    /// <summary>
    /// EndedWhy and EndedAt are nullable and sit beside the Now flag.
    /// </summary>
    public sealed record StutterCard(string From, string To, List<string> Aircraft,
                              double FlyingS, List<StutterRow> Stutters, bool Now,
                              string? EndedWhy, string? EndedAt);

    public sealed record StutterDay(string Day, List<AdviceItem>? Try, List<StutterCard>? Cards);

    /// <summary>
    /// Open may be null, which leaves only the per-day summaries.
    /// </summary>
    public sealed record StuttersPayload(List<StutterDayRow> Days, StutterDay? Open);

    public sealed record AdviceItem(string Cause, int Count, string Title, string Because, string Try, bool Nothing);

    public sealed partial record HelpedRow(string When, string What, double BeforePerHour, double AfterPerHour,
                                   double BeforeHours, double AfterHours, int BeforeFlights, int AfterFlights);
}
