namespace ZensaVio.Overlay;

/// <summary>One data bar — Key over Value with a shaded fill; Centred for the altitude cue.</summary>
/// <param name="Key">The bar's label.</param>
/// <param name="Value">The bar's value text.</param>
/// <param name="Fraction">The shaded fill.</param>
/// <param name="Tone">The bar's tone.</param>
/// <param name="Centred">True for the altitude cue.</param>
public sealed record WidgetBar(string Key, string Value, double Fraction, string Tone = "", bool Centred = false);

/// <summary>A mode lamp — a label and its state.</summary>
/// <param name="Key">The lamp's label.</param>
/// <param name="Value">The lamp's state text.</param>
/// <param name="Tone">The lamp's tone.</param>
public sealed record WidgetLamp(string Key, string Value, string Tone);

/// <summary>The widget tick.</summary>
/// <param name="At">The fraction of the sweep to place it.</param>
/// <param name="Text">The label it reads, or null for a bare tick.</param>
public sealed record WidgetTick(double At, string? Text);

/// <summary>One airport segment between its two endpoints.</summary>
/// <param name="X1">One endpoint.</param>
/// <param name="Y1">One endpoint.</param>
/// <param name="X2">The other endpoint.</param>
/// <param name="Y2">The other endpoint.</param>
/// <param name="WidthM">The segment's width.</param>
/// <param name="Name">The segment's own label.</param>
/// <param name="Runway">True for a runway segment.</param>
/// <param name="Parking">True for a parking segment.</param>
public sealed record WidgetSeg(double X1, double Y1, double X2, double Y2,
    double WidthM, string Name, bool Runway = false, bool Parking = false);
