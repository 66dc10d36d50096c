using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZensaVio.App.Modules;

/// <summary>
/// Turns each screen's picture choices into a gamma ramp. Warmth is set by channel balance, and
/// brightness, contrast and shadow lift all go into the one channel value. Each channel is kept
/// within ±<see cref="Limit"/> of the straight ramp.
/// Also lists the attached screens and reaches their own brightness and contrast over DDC/CI.
/// </summary>
public static class ScreenLooks
{
    public const double MinWarmth = 3400;     // the warmest a screen may be turned
    public const int    Limit = 120;          // ± a channel may stray from the straight ramp (of 255)

    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint dc, nint clip, MonEnum f, nint d);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(nint m, ref MONITORINFOEX mi);
    [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint f, out uint p, out uint m);
    [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint f, ref uint np, [Out] PATH[] p, ref uint nm, [Out] MODE[] m, nint t);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref ADV r);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref TNAME r);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref SNAME r);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern nint CreateDC(string driver, string device, string output, nint init);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] static extern bool GetDeviceGammaRamp(nint dc, [Out] ushort[] ramp);
    [DllImport("gdi32.dll")] static extern bool SetDeviceGammaRamp(nint dc, ushort[] ramp);
    // the screen's own hardware controls (DDC/CI): brightness and contrast
    [DllImport("dxva2.dll")] static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint m, out uint n);
    [DllImport("dxva2.dll")] static extern bool GetPhysicalMonitorsFromHMONITOR(nint m, uint n, [Out] PHYSICAL_MONITOR[] a);
    [DllImport("dxva2.dll")] static extern bool DestroyPhysicalMonitors(uint n, PHYSICAL_MONITOR[] a);
    [DllImport("dxva2.dll")] static extern bool GetMonitorBrightness(nint h, out uint min, out uint cur, out uint max);
    [DllImport("dxva2.dll")] static extern bool GetMonitorContrast(nint h, out uint min, out uint cur, out uint max);
    [DllImport("dxva2.dll")] static extern bool SetMonitorBrightness(nint h, uint v);
    [DllImport("dxva2.dll")] static extern bool SetMonitorContrast(nint h, uint v);

    /// <summary>Every attached screen, named as Windows does (the model).</summary>
    public static List<Monitor> Monitors()
    {
        var list = new List<Monitor>();
        // a failure here is logged and leaves whatever was found so far
        try
        {
            // the real names, asked of Windows itself: the model, and the target's device path
            var names = new Dictionary<string, (string Name, string Cable, bool Hdr)>(StringComparer.OrdinalIgnoreCase);
            // Flag 2 asks only for the active paths; the sizes fetched here are handed back and
            // rewritten by QueryDisplayConfig, so the loop uses np as it returns.
            if (GetDisplayConfigBufferSizes(2, out uint np, out uint nm) == 0)
            {
                var paths = new PATH[np];
                var modes = new MODE[nm];
                if (QueryDisplayConfig(2, ref np, paths, ref nm, modes, 0) == 0)
                    for (int i = 0; i < (int)np; i++)
                    {
                        // the GDI name first, through the source
                        var s = new SNAME { h = new HEADER { type = 1, size = (uint)Marshal.SizeOf<SNAME>(), a = paths[i].s.a, id = paths[i].s.id } };
                        // Without a GDI name the path cannot be matched to a monitor handle, so it
                        // is skipped.
                        if (DisplayConfigGetDeviceInfo(ref s) != 0) continue;
                        var t = new TNAME { h = new HEADER { type = 2, size = (uint)Marshal.SizeOf<TNAME>(), a = paths[i].t.a, id = paths[i].t.id } };
                        // A failed target query is not checked; the blank name then falls back to
                        // "Screen" and the empty path to the GDI name.
                        DisplayConfigGetDeviceInfo(ref t);
                        // the advanced colour state is asked of the target
                        var adv = new ADV { h = new HEADER { type = 9, size = (uint)Marshal.SizeOf<ADV>(), a = paths[i].t.a, id = paths[i].t.id } };
                        // Bit 0x2 of the advanced colour value marks advanced colour as turned on,
                        // not merely supported.
                        bool hdr = DisplayConfigGetDeviceInfo(ref adv) == 0 && (adv.value & 0x2) != 0;   // advanced colour on
                        names[s.gdi] = (string.IsNullOrWhiteSpace(t.name) ? "Screen" : t.name, t.path ?? "", hdr);
                    }
            }

            EnumDisplayMonitors(0, 0, (nint h, nint dc, ref RECT r, nint d) =>
            {
                var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (!GetMonitorInfo(h, ref mi)) return true;
                // Screens that Windows reports with no matching path take the generic name, no
                // cable path and no HDR.
                var (name, cable, hdr) = names.TryGetValue(mi.szDevice, out var got) ? got : ("Screen", "", false);
                // the target's device path is the id where Windows gives one, else the GDI name
                list.Add(new Monitor(cable.Length > 0 ? cable : mi.szDevice, name, mi.szDevice, hdr, (mi.dwFlags & 1) != 0,
                    mi.rcMonitor.l, mi.rcMonitor.t, mi.rcMonitor.r - mi.rcMonitor.l, mi.rcMonitor.b - mi.rcMonitor.t));
                return true;
            }, 0);
        }
        catch (Exception e) { Trace.TraceWarning($"av: the screens: {e.GetType().Name}: {e.Message}"); }

        // two screens of the same model would otherwise read as two identical rows
        foreach (var group in list.GroupBy(m => m.Name).Where(g => g.Count() > 1))
        {
            var in_order = group.OrderBy(m => m.Left).ToList();
            for (int i = 0; i < in_order.Count; i++)
            {
                // Two of a kind are named left and right by their left edge; three or more are
                // numbered 1, 2, 3 from the left.
                string at = in_order.Count < 3 ? (i == 0 ? "left" : "right") : $"{i + 1}";
                // Records compare by value, so IndexOf finds the entry even though with builds a
                // new copy.
                list[list.IndexOf(in_order[i])] = in_order[i] with { Name = $"{in_order[i].Name}, {at}" };
            }
        }
        return list;
    }

    public sealed record Monitor(string Id, string Name, string Gdi, bool Hdr, bool Primary, int Left, int Top, int Width, int Height);

    /// <summary>the screen's GDI name — "\\.\DISPLAY2" — or "" off it</summary>
    public static string GdiOf(nint hmon)
    {
        if (hmon == 0) return "";
        var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        return GetMonitorInfo(hmon, ref mi) ? mi.szDevice : "";
    }

    /// <summary>
    /// Warmth is set as each channel's black-body colour over that of 6500 K, scaled so the
    /// strongest channel is 1; at 6500 K every channel stays at 1, so warmth alone never dims the
    /// screen.
    /// </summary>
    public static ushort[] Ramp(ScreenSet s, out bool limited)
    {
        var (cr, cg, cb) = Kelvin(s.Warmth);
        var (nr, ng, nb) = Kelvin(6500);
        var g = new[] { cr / nr, cg / ng, cb / nb };
        double big = Math.Max(g[0], Math.Max(g[1], g[2]));
        for (int i = 0; i < 3; i++) g[i] /= big;
        // Brightness 100 leaves the level alone; contrast 40 doubles the slope about mid-grey;
        // shadows 25 give an exponent of 0.5, so input 64 of 255 lifts to about 128.
        double brightness = s.Brightness / 100, contrast = 1 + s.Contrast / 40, lift = Math.Pow(2, -s.Shadows / 25);
        var ramp = new ushort[3 * 256];
        limited = false;
        for (int v = 0; v < 256; v++)
        {
            double lin = v / 255.0;
            // The lift exponent applies before contrast, so it bends the curve about black while
            // the contrast stretch turns about 0.5.
            lin = Math.Pow(lin, lift);
            lin = .5 + (lin - .5) * contrast;
            // Clamping before brightness keeps contrast from pushing values out of 0..1, so
            // brightness scales a range that is already in bounds.
            lin = Math.Clamp(lin, 0, 1) * brightness;
            for (int ch = 0; ch < 3; ch++)
            {
                double value = lin * g[ch] * 255;
                // each channel is held within ±Limit of the straight value
                double lo = v - Limit, hi = v + Limit;
                if (value < lo || value > hi) { limited = true; value = Math.Clamp(value, lo, hi); }
                // Multiplying by 257 maps 255 onto 65535 exactly, the 16-bit scale the gamma ramp
                // uses.
                ramp[ch * 256 + v] = (ushort)Math.Clamp(Math.Round(Math.Clamp(value, 0, 255) * 257), 0, 65535);
            }
        }
        return ramp;
    }

    /// <summary>Black-body colour of a colour temperature — a common curve fit, near enough.</summary>
    public static (double R, double G, double B) Kelvin(double k)
    {
        double temp = k / 100, red, green, blue;
        // Below 6600 K red stays at full; above it red and green both fall off as powers of the
        // distance from 6000 K.
        if (temp <= 66) { red = 255; green = 99.4708025861 * Math.Log(temp) - 161.1195681661; }
        else
        {
            red = 329.698727446 * Math.Pow(temp - 60, -0.1332047592);
            green = 288.1221695283 * Math.Pow(temp - 60, -0.0755148492);
        }
        // Blue is full at 6600 K and up and zero at 1900 K and below; the log fit covers the range
        // between.
        blue = temp >= 66 ? 255 : temp <= 19 ? 0 : 138.5177312231 * Math.Log(temp - 10) - 305.0447927307;
        // Each channel is clamped to 0..255 before dividing, so the fit can never give a ratio
        // below 0 or above 1.
        return (Math.Clamp(red, 0, 255) / 255, Math.Clamp(green, 0, 255) / 255, Math.Clamp(blue, 0, 255) / 255);
    }

    /// <summary>the display's current ramp, or null when it can't be read</summary>
    public static ushort[]? ReadRamp(string gdi)
    {
        // Each call opens and frees its own device context, so no handle outlives the call.
        var dc = CreateDC("DISPLAY", gdi, null, 0);
        if (dc == 0) return null;
        try
        {
            var ramp = new ushort[3 * 256];
            return GetDeviceGammaRamp(dc, ramp) ? ramp : null;
        }
        finally { DeleteDC(dc); }
    }

    public static bool WriteRamp(string gdi, ushort[] ramp)
    {
        var dc = CreateDC("DISPLAY", gdi, null, 0);
        if (dc == 0) return false;
        try { return SetDeviceGammaRamp(dc, ramp); }
        finally { DeleteDC(dc); }
    }

    /// <summary>the straight ramp</summary>
    public static ushort[] Plain()
    {
        var ramp = new ushort[3 * 256];
        // Each channel rises from 0 to 65535 in steps of 257, the identity ramp that leaves the
        // picture unchanged.
        for (int ch = 0; ch < 3; ch++) for (int i = 0; i < 256; i++) ramp[ch * 256 + i] = (ushort)(i * 257);
        return ramp;
    }

    /// <summary>
    /// The screen's own brightness and contrast, as percentages of their maximum.
    /// Null when the display isn't found or its firmware won't answer both.
    /// </summary>
    public static (int Brightness, int Contrast)? ReadOwn(Monitor m)
    {
        (int, int)? got = null;
        WithPhysical(m, h =>
        {
            // The result is set only when both reads succeed; Max(1, …) keeps a reported maximum
            // of 0 from dividing by zero.
            if (GetMonitorBrightness(h, out _, out uint b, out uint bm) && GetMonitorContrast(h, out _, out uint c, out uint cm))
                got = ((int)Math.Round(b * 100.0 / Math.Max(1, bm)), (int)Math.Round(c * 100.0 / Math.Max(1, cm)));
        });
        return got;
    }

    /// <summary>Sets whichever of the two are meant (-1 leaves one alone); false if a write failed or no display was found.</summary>
    public static bool WriteOwn(Monitor m, int brightness, int contrast)
    {
        bool ok = false;
        WithPhysical(m, h =>
        {
            // ok turns true only once a physical monitor is reached, so a screen not found reports
            // false.
            ok = true;
            // the percentage is mapped onto the display's own min–max range
            if (brightness >= 0 && GetMonitorBrightness(h, out uint bmin, out _, out uint bmax))
                ok &= SetMonitorBrightness(h, (uint)Math.Round(bmin + (double)(bmax - bmin) * brightness / 100));
            // When the range cannot be read, that setting is skipped and leaves ok unchanged.
            if (contrast >= 0 && GetMonitorContrast(h, out uint cmin, out _, out uint cmax))
                ok &= SetMonitorContrast(h, (uint)Math.Round(cmin + (double)(cmax - cmin) * contrast / 100));
        });
        return ok;
    }

    /// <summary>
    /// Runs <paramref name="act"/> on the first physical monitor of a screen, destroying the handles after.
    /// </summary>
    static void WithPhysical(Monitor m, Action<nint> act)
    {
        nint found = 0;
        // The handle is found again by GDI name at each call rather than stored, since monitor
        // handles can change between calls.
        EnumDisplayMonitors(0, 0, (nint h, nint dc, ref RECT r, nint d) =>
        {
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(h, ref mi) && mi.szDevice == m.Gdi) found = h;
            return true;
        }, 0);
        if (found == 0 || !GetNumberOfPhysicalMonitorsFromHMONITOR(found, out uint n) || n == 0) return;
        var mons = new PHYSICAL_MONITOR[n];
        if (!GetPhysicalMonitorsFromHMONITOR(found, n, mons)) return;
        // Only the first physical monitor is driven, and the handles are released even when act
        // throws.
        try { act(mons[0].h); }
        finally { DestroyPhysicalMonitors(n, mons); }
    }

    delegate bool MonEnum(nint m, nint dc, ref RECT r, nint d);

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int l, t, r, b; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFOEX { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PHYSICAL_MONITOR { public nint h;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string desc; }
    [StructLayout(LayoutKind.Sequential)] struct LUID { public uint lo; public int hi; }
    [StructLayout(LayoutKind.Sequential)] struct HEADER { public uint type, size; public LUID a; public uint id; }
    [StructLayout(LayoutKind.Sequential)] struct PATH { public PATH_SOURCE s; public PATH_TARGET t; public uint flags; }
    [StructLayout(LayoutKind.Sequential)] struct RATIONAL { public uint n, d; }
    [StructLayout(LayoutKind.Sequential)] struct MODE { public uint type, id; public LUID a;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] info; }
    [StructLayout(LayoutKind.Sequential)] struct PATH_SOURCE { public LUID a; public uint id, mode, flags; }
    [StructLayout(LayoutKind.Sequential)] struct PATH_TARGET { public LUID a; public uint id, mode, tech, rot, scale; public RATIONAL refresh; public uint scan; public int avail; public uint flags; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct SNAME { public HEADER h;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string gdi; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct TNAME { public HEADER h; public uint flags, tech; public ushort man, prod; public uint conn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string path; }
    [StructLayout(LayoutKind.Sequential)] struct ADV { public HEADER h; public uint value, enc, bits; }
}
