using System.Collections.Generic;

namespace ZensaVio.Overlay;

/// One live cockpit instrument — plain data pushed down to the overlay
/// and drawn by its own widget code.
///
/// `Kind` decides which controls get built and bound; `Tone` is the
/// shared color cue every dial/button/light uses.
public sealed record WidgetModel
{
    // ── shared core fields — set by every widget, whatever its Kind ──

    public string Id { get; init; } = "";
    public string Label { get; init; } = "";

    /// <summary>
    /// A record that never sets Kind is treated as "text".
    /// </summary>
    public string Kind { get; init; } = "text";

    /// Where the panel docks on screen; empty for no position.
    public string Corner { get; init; } = "";

    public string Value { get; init; } = "";
    public string Unit { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Tone { get; init; } = "";

    /// <summary>
    /// Each record gets its own all-empty WidgetShown rather than null.
    /// </summary>
    public WidgetShown Shown { get; init; } = new("", "", "", "", "", "");

    // ── per-widget-kind payload — each widget Kind picks its own ──

    public IReadOnlyList<WidgetRow> Rows { get; init; } = System.Array.Empty<WidgetRow>();
    public IReadOnlyList<WidgetRank> Ranks { get; init; } = System.Array.Empty<WidgetRank>();
    public IReadOnlyList<WidgetBar> Bars { get; init; } = System.Array.Empty<WidgetBar>();
    public IReadOnlyList<WidgetLamp> Lamps { get; init; } = System.Array.Empty<WidgetLamp>();
    /// <summary>
    /// The only list that defaults to null rather than empty, so a missing list and an empty one
    /// can be told apart; null-check before use.
    /// </summary>
    public IReadOnlyList<WidgetShown>? Choices { get; init; }
    public string SmallDraw { get; init; } = "";

    public IReadOnlyList<double> Levers { get; init; } = System.Array.Empty<double>();
    /// <summary>
    /// Both default to 0, so an unset Stops means no stops.
    /// </summary>
    public int Stop { get; init; }
    public int Stops { get; init; }
    public string Tag { get; init; } = "";
    public double Num { get; init; } = double.NaN;

    public double TapeStep { get; init; } = 10.0;
    public double TapePx { get; init; } = 4.0;

    /// <summary>
    /// NaN marks "no value", so a real zero stays distinct from an unset field; test with
    /// double.IsNaN, since any comparison against NaN is false.
    /// </summary>
    public double Bug { get; init; } = double.NaN;

    public double Min { get; init; }
    /// <summary>
    /// Left unset, Min and Max give a 0..1 range, and Zero sits at 0.
    /// </summary>
    public double Max { get; init; } = 1.0;
    public double Zero { get; init; }
    public IReadOnlyList<WidgetTick> Ticks { get; init; } = System.Array.Empty<WidgetTick>();

    public double WindFrom { get; init; } = double.NaN;

    public double Pitch { get; init; } = double.NaN;
    public double Bank { get; init; } = double.NaN;
    public double Rate { get; init; } = double.NaN;
    public double Ball { get; init; } = double.NaN;

    public double Loc { get; init; } = double.NaN;
    public double Gs { get; init; } = double.NaN;

    public double Pointer { get; init; } = double.NaN;

    public IReadOnlyList<WidgetSeg> Segs { get; init; } = System.Array.Empty<WidgetSeg>();

    public MapPicture? Map { get; init; }
}
