using System.Runtime.InteropServices;

namespace VoiceLink.Ptt;

/// <summary>
/// Decodes one HID input report into the set of buttons physically held, tracked through the device's Button usage
/// page. The decoder never consults the device's top-level collection; telling a controller apart from a keyboard is
/// the caller's business (see JoystickInput.Describe).
///
/// Every report is decoded as an absolute snapshot (Feed), never as a delta against the previous report: a missed
/// report then cannot leave a button held, because the next report names the whole state again.
/// </summary>
public sealed class HidButtonDecoder : IDisposable
{
    private const int HidP_Input = 0;
    private const ushort ButtonPage = 9;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;

    private static readonly IReadOnlyList<(int Button, bool Down)> NoChange = Array.Empty<(int, bool)>();
    private IntPtr _preparsed;
    private readonly int _reportLength;
    private readonly bool _reportIds;
    private readonly ushort[] _usages;
    private readonly List<(byte ReportId, ushort Start, ushort First, ushort Last)> _caps = new();
    private readonly Dictionary<byte, HashSet<int>> _state = new();
    private readonly Dictionary<byte, ushort[]> _last = new();

    /// <summary>Buttons this decoder is able to track, summed over every input report the device declares;
    /// 0 marks the device as something else entirely.</summary>
    public int Buttons { get; }

    /// <summary>One report's worth of buffer, reused across reads.</summary>
    public byte[] ReportBuffer { get; }

    private HidButtonDecoder(IntPtr preparsed)
    {
        // From here the decoder owns the preparsed block; Dispose frees it, and For frees it
        // instead if this constructor throws.
        _preparsed = preparsed;
        if (HidP_GetCaps(preparsed, out var caps) != HIDP_STATUS_SUCCESS)
            throw new InvalidDataException("unreadable HID descriptor");
        // InputReportByteLength includes the report ID byte, so every buffer here is one whole
        // report.
        _reportLength = caps.InputReportByteLength;
        ReportBuffer = new byte[_reportLength];

        // Button caps across every input report the device declares, not just one report ID.
        ushort count = caps.NumberInputButtonCaps;
        if (count > 0)
        {
            var block = Marshal.AllocHGlobal(count * CAPS_SIZE);
            try
            {
                // count goes in as the room in the block and comes back as the number of caps
                // written.
                if (HidP_GetButtonCaps(HidP_Input, block, ref count, preparsed) == HIDP_STATUS_SUCCESS)
                    for (int i = 0; i < count; i++)
                    {
                        var at = block + i * CAPS_SIZE;
                        // Caps from other usage pages, such as hat switches or consumer controls,
                        // are skipped.
                        if ((ushort)Marshal.ReadInt16(at, OfPage) != ButtonPage) continue;
                        bool range = Marshal.ReadByte(at, OfIsRange) != 0;
                        ushort first = (ushort)Marshal.ReadInt16(at, OfRange);
                        // A cap that is not a range holds its single usage at the same offset as
                        // UsageMin.
                        ushort last = range ? (ushort)Marshal.ReadInt16(at, OfRange + 2) : first;
                        // The second value is the cap's link collection, which ReportPressing
                        // passes to HidP_SetUsages.
                        _caps.Add((Marshal.ReadByte(at, OfReportId), (ushort)Marshal.ReadInt16(at, OfStart), first, last));
                    }
            }
            finally { Marshal.FreeHGlobal(block); }
        }

        // When any cap has a nonzero report ID, the first byte of every report is that ID.
        _reportIds = _caps.Any(c => c.ReportId != 0);
        // Usages are counted once even when caps overlap: caps 1–8 and 5–12 give 12 buttons.
        Buttons = _caps.SelectMany(c => Enumerable.Range(c.First, c.Last - c.First + 1)).Distinct().Count();
        // The usage list always has at least one slot.
        _usages = new ushort[Math.Max(1, (int)HidP_MaxUsageListLength(HidP_Input, ButtonPage, preparsed))];
    }

    /// <summary>A decoder for the HID interface at this device address, or null when the device exposes none.</summary>
    public static HidButtonDecoder? For(IntPtr hDevice)
    {
        uint size = 0;
        // This first call only reports the size of the preparsed data.
        GetRawInputDeviceInfoW(hDevice, RIDI_PREPARSEDDATA, IntPtr.Zero, ref size);
        // A size of 0 means the device has no preparsed data, so there is no decoder.
        if (size == 0) return null;
        var block = Marshal.AllocHGlobal((int)size);
        if (GetRawInputDeviceInfoW(hDevice, RIDI_PREPARSEDDATA, block, ref size) == uint.MaxValue)
        {
            Marshal.FreeHGlobal(block);
            return null;
        }
        try { return new HidButtonDecoder(block); }
        catch { Marshal.FreeHGlobal(block); return null; }
    }

    /// <summary>Every button whose presence differs from the previous report with the same report ID, decoded
    /// against this one. A button absent from the report is up.</summary>
    public IReadOnlyList<(int Button, bool Down)> Feed(byte[] report)
    {
        // Reports shorter than the declared length are ignored rather than parsed.
        if (_caps.Count == 0 || report.Length < _reportLength) return NoChange;
        uint n = (uint)_usages.Length;
        // Link collection 0 takes usages from every collection; n goes in as the array length and
        // comes back as the number found.
        if (HidP_GetUsages(HidP_Input, ButtonPage, 0, _usages, ref n,
                _preparsed, report, (uint)_reportLength) != HIDP_STATUS_SUCCESS) return NoChange;

        // Without report IDs every report shares key 0, so state is kept per report ID.
        byte id = _reportIds ? report[0] : (byte)0;

        // A report whose buttons match the last one with the same ID changes nothing.
        var now = _usages.AsSpan(0, (int)n);
        if (_last.TryGetValue(id, out var previous) && now.SequenceEqual(previous)) return NoChange;
        // A copy is stored because _usages is overwritten by the next call.
        _last[id] = now.ToArray();

        var events = new List<(int, bool)>();
        var current = new HashSet<int>();
        foreach (ushort u in now) current.Add(u);
        // Presses come before releases, each in ascending button order.
        var before = _state.TryGetValue(id, out var s) ? s : new HashSet<int>();
        foreach (int b in current.Where(b => !before.Contains(b)).Order()) events.Add((b, true));
        foreach (int b in before.Where(b => !current.Contains(b)).Order()) events.Add((b, false));
        // The held set is replaced whole, because each report is an absolute snapshot.
        _state[id] = current;
        return events;
    }

    /// <summary>Buttons currently held across every report — for releasing on unplug.</summary>
    public IEnumerable<int> Pressed() => _state.Values.SelectMany(s => s).Distinct().ToList();

    /// <summary>A report with exactly these buttons pressed — the test's way of simulating hardware without a bench.</summary>
    public byte[] ReportPressing(params int[] buttons)
    {
        var buffer = new byte[_reportLength];
        // The report ID is taken from the cap holding the first button, or from the first cap when
        // no button is given.
        var (id, _, _, _) = buttons.Length > 0
            ? _caps.FirstOrDefault(c => c.First <= buttons[0] && buttons[0] <= c.Last)
            : _caps.FirstOrDefault();
        HidP_InitializeReportForID(HidP_Input, id, _preparsed, buffer, (uint)_reportLength);
        foreach (int b in buttons)
        {
            // A button that no cap with this report ID covers gets link collection 0.
            var (_, start, _, _) = _caps.FirstOrDefault(c => c.First <= b && b <= c.Last && c.ReportId == id);
            var list = new[] { (ushort)b };
            uint len = 1;
            HidP_SetUsages(HidP_Input, ButtonPage, start, list, ref len,
                _preparsed, buffer, (uint)_reportLength);
        }
        return buffer;
    }

    public void Dispose()
    {
        // The exchange makes Dispose safe to call twice: the second call sees zero and frees
        // nothing.
        var block = Interlocked.Exchange(ref _preparsed, IntPtr.Zero);
        if (block != IntPtr.Zero) Marshal.FreeHGlobal(block);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HIDP_CAPS
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        /// <summary>
        /// Seventeen reserved ushorts keep the counts that follow at their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps,
            NumberInputDataIndices, NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices,
            NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    // Offsets into HIDP_BUTTON_CAPS: UsagePage at 0, ReportID at 2, LinkCollection at 6, IsRange at 12, and the
    // usage range from 56.
    private const int CAPS_SIZE = 72, OfPage = 0, OfReportId = 2, OfIsRange = 12, OfStart = 6, OfRange = 56;
    private const int HIDP_STATUS_SUCCESS = 0x00110000;

    [DllImport("user32.dll")] private static extern uint GetRawInputDeviceInfoW(IntPtr device, uint command, IntPtr data, ref uint size);
    [DllImport("hid.dll")] private static extern int HidP_GetCaps(IntPtr preparsed, out HIDP_CAPS caps);
    [DllImport("hid.dll")] private static extern int HidP_GetButtonCaps(int type, IntPtr caps, ref ushort length, IntPtr preparsed);
    [DllImport("hid.dll")] private static extern uint HidP_MaxUsageListLength(int type, ushort page, IntPtr preparsed);
    [DllImport("hid.dll")] private static extern int HidP_GetUsages(int type, ushort page, ushort link, [Out] ushort[] usages,
        ref uint length, IntPtr preparsed, byte[] report, uint reportLength);
    [DllImport("hid.dll")] private static extern int HidP_SetUsages(int type, ushort page, ushort link, ushort[] usages,
        ref uint length, IntPtr preparsed, byte[] report, uint reportLength);
    [DllImport("hid.dll")] private static extern int HidP_InitializeReportForID(int type, byte id, IntPtr preparsed,
        byte[] report, uint length);
}
