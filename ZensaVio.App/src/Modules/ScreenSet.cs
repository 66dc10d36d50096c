using System;

namespace ZensaVio.App.Modules;

/// <summary>
/// One way of seeing the glass.
/// </summary>
/// <remarks>
/// Warmth is a colour temperature in kelvin, 6500 being plain. Brightness is a
/// percentage, and Contrast and Shadows are held a little way either side of
/// zero. The simulator window's own sliders are carried alongside.
/// </remarks>
public sealed class ScreenSet
{
    public double Warmth { get; set; } = 6500;
    public double Brightness { get; set; } = 100;
    /// <summary>The simulator window's own brightness slider, 0-100 each, -1 where it has not been read.</summary>
    public int OwnBrightness { get; set; } = -1;
    public int OwnContrast { get; set; } = -1;
    public double Contrast { get; set; }
    public double Shadows { get; set; }

    public static ScreenSet Clean(ScreenSet? s)
    {
        if (s is null) return new();
        return new ScreenSet
        {
            Warmth = Math.Clamp(Math.Round(Fin(s.Warmth, 6500) / 100) * 100, 3400, 6500),
            Brightness = Math.Clamp(Math.Round(Fin(s.Brightness, 100)), 50, 100),
            Contrast = Math.Clamp(Math.Round(Fin(s.Contrast)), -20, 20),
            Shadows = Math.Clamp(Math.Round(Fin(s.Shadows)), -20, 20),
            // The window's own sliders stay unknown at -1, otherwise held to 0-100.
            OwnBrightness = s.OwnBrightness < 0 ? -1 : Math.Clamp(s.OwnBrightness, 0, 100),
            OwnContrast = s.OwnContrast < 0 ? -1 : Math.Clamp(s.OwnContrast, 0, 100),
        };
    }

    /// <summary>Anything not finite falls back to the default.</summary>
    private static double Fin(double v, double d = 0) => double.IsFinite(v) ? v : d;

    public static ScreenSet Between(ScreenSet a, ScreenSet b, double t)
    {
        double L(double x, double y, double c) => x + (y - x) * c;
        // One still unknown, -1, is not lerped at all: the known side is taken
        // only once the blend is complete.
        int Li(int x, int y, double d) => x < 0 || y < 0 ? (d < 1 ? x : y) : (int)Math.Round(x + (y - x) * d);
        // t is clamped, so a blend never overshoots either end.
        t = Math.Clamp(t, 0, 1);
        return new ScreenSet
        {
            Warmth = L(a.Warmth, b.Warmth, t),
            Brightness = L(a.Brightness, b.Brightness, t),
            Contrast = L(a.Contrast, b.Contrast, t),
            Shadows = L(a.Shadows, b.Shadows, t),
            OwnBrightness = Li(a.OwnBrightness, b.OwnBrightness, t),
            OwnContrast = Li(a.OwnContrast, b.OwnContrast, t),
        };
    }

    /// <summary>
    /// Plain means no warmth, dimming, contrast or shadow change. The window's own sliders play no
    /// part.
    /// </summary>
    public bool IsPlain => Warmth >= 6500 && Brightness >= 100 && Contrast == 0 && Shadows == 0;
}
