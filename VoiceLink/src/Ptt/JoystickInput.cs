/*
 * Turns controller button reports from Windows Raw Input into Button events. Start creates a
 * message-only window on a background thread and registers it for joystick, game pad and
 * multi-axis input. Each WM_INPUT goes through WindowProc to OnInput. OnInput copies the raw HID
 * reports into the device's HidButtonDecoder and raises its press and release changes. A removal
 * notice reaches OnRemoved, which releases any buttons still held and drops the device. Connected
 * and Describe identify controllers on their own and need no running thread.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VoiceLink.Ptt;

/// <summary>
/// Reads joystick, game pad and multi-axis controller buttons through Windows Raw Input. A message-only window on its
/// own thread is registered with RIDEV_INPUTSINK, so reports keep arriving while another application is in the
/// foreground; nothing is grabbed, the report also reaches the foreground window. Buttons are decoded from each
/// device's HID Button usage page by <see cref="HidButtonDecoder"/>.
/// </summary>
public sealed class JoystickInput
{
    /// <summary>
    /// The only instance, because the constructor is private, so every subscriber shares one window
    /// and one message thread.
    /// </summary>
    public static JoystickInput Shared { get; } = new JoystickInput();

    /// <summary>
    /// Raised on the joystick thread, not the caller's, once per button change.
    /// </summary>
    public event Action<JoyButtonEvent>? Button;

    public long Reports => Interlocked.Read(ref _reports);      // HID reports read from known controllers
    public long Messages => Interlocked.Read(ref _messages);     // WM_INPUT messages received
    public long Unread => Interlocked.Read(ref _unread);         // messages whose data could not be read

    /// <summary>
    /// Set only when the first GetRawInputData call for a message fails, so it keeps its value
    /// until the next failure.
    /// </summary>
    public int LastReadError { get; private set; }               // GetLastError() from the last failed read

    /// <summary>
    /// Zero until the message thread has started and stored its own id.
    /// </summary>
    public uint NativeThreadId => _threadId;

    private long _messages;
    private long _unread;
    private WndProc? _proc;
    private Thread? _thread;
    private IntPtr _hwnd;

    private readonly object _gate = new();
    /// <summary>
    /// Keyed by raw input device handle. A null value records a device that was seen and judged not
    /// to be a controller, so later reports from it are dropped without calling Describe again. It
    /// is read and written only on the joystick thread.
    /// </summary>
    private readonly Dictionary<IntPtr, (JoystickDevice Device, HidButtonDecoder Decoder)?> _devices = new();

    private JoystickInput() { }

    // --- window and message loop ---------------------------------------------------------------

    public void Start()
    {
        lock (_gate)
        {
            // A second Start returns quietly while the first thread is still recorded.
            if (_thread != null) return;
            string? error = null;
            // Lets Start block until the window exists or setup has failed, so a setup error can
            // be thrown to the caller.
            var ready = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                _threadId = GetCurrentThreadId();
                try { CreateWindowAndRegister(); }
                catch (Exception ex) { error = ex.Message; }
                ready.Set();
                // After a setup failure the thread ends without running a message loop.
                if (error != null) return;
                // GetMessageW returns 0 for WM_QUIT and -1 on error, and the loop ends on both.
                while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
                {
                    TranslateMessage(ref msg);
                    DispatchMessageW(ref msg);
                }
            }) { IsBackground = true, Name = "voicelink-joystick" };
            _thread.Start();
            ready.Wait(3000);
            // Clearing _thread lets a later Start try again after a failed one.
            if (error != null) { _thread = null; throw new InvalidOperationException(error); }
        }
    }

    private void CreateWindowAndRegister()
    {
        // The delegate is kept in a field because native code holds only a function pointer to it.
        // If the delegate were collected, that pointer would be left dangling.
        _proc = WindowProc;
        var hInst = GetModuleHandleW(null);
        var cls = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = hInst,
            lpszClassName = "VoiceLinkJoystickInput",
        };
        if (RegisterClassExW(ref cls) == 0)
            throw new InvalidOperationException($"RegisterClassEx failed ({Marshal.GetLastWin32Error()})");

        // Message-only window: it receives input for the whole desktop without ever being foreground itself.
        _hwnd = CreateWindowExW(0, cls.lpszClassName!, "", 0, 0, 0, 0, 0, new IntPtr(-3), IntPtr.Zero, hInst, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero)
            throw new InvalidOperationException($"CreateWindowEx failed ({Marshal.GetLastWin32Error()})");

        // joystick, game pad, multi-axis — RIDEV_INPUTSINK receives while not foreground; RIDEV_DEVNOTIFY adds unplug
        var devices = new[] {4, 5, 8}.Select(u => new RAWINPUTDEVICE
        {
            usUsagePage = 1,
            usUsage = (ushort)u,
            dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY,
            hwndTarget = _hwnd,
        }).ToArray();
        // All three usages share the flags and target window, so one call registers them together.
        if (!RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
            throw new InvalidOperationException($"RegisterRawInputDevices failed ({Marshal.GetLastWin32Error()})");
    }

    /// <summary>
    /// Runs on the joystick thread inside native dispatch, so every exception is caught and traced
    /// here rather than thrown back into user32.
    /// </summary>
    private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (msg == WM_INPUT)
            {
                Interlocked.Increment(ref _messages);
                OnInput(lParam);
            }
            else if (msg == WM_INPUT_DEVICE_CHANGE && wParam == (IntPtr)GIDC_REMOVAL)
            {
                OnRemoved(lParam);
            }
        }
        catch (Exception ex) { Trace.TraceWarning($"voice: a joystick report could not be read: {ex.GetType().Name}: {ex.Message}"); }
        // Every message is passed on to DefWindowProcW, WM_INPUT included, whether or not it was
        // handled above.
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    private const uint WM_INPUT = 0x00FF;
    private const uint WM_INPUT_DEVICE_CHANGE = 0x00FE;
    private const uint RIDEV_INPUTSINK = 0x00000100, RIDEV_DEVNOTIFY = 0x00002000;
    private const uint GIDC_REMOVAL = 2;

    // --- reports -------------------------------------------------------------------------------

    private IntPtr _buffer;
    private uint _bufferSize;
    private long _reports;
    private uint _threadId;

    private void OnInput(IntPtr hRawInput)
    {
        // The header size is passed on every GetRawInputData call as its header-size argument.
        uint size = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        // Allocated on the first message and then reused. It only ever grows, replaced below when
        // a report needs more room.
        if (_buffer == IntPtr.Zero) { _bufferSize = 1024; _buffer = Marshal.AllocHGlobal((int)_bufferSize); }
        uint used = _bufferSize;
        // When the first read fails, ask how much room the report needs and read again into a larger buffer.
        uint got = GetRawInputData(hRawInput, RID_INPUT, _buffer, ref used, size);
        if (got == uint.MaxValue)
        {
            LastReadError = Marshal.GetLastWin32Error();

            used = 0;
            GetRawInputData(hRawInput, RID_INPUT, IntPtr.Zero, ref used, size);
            // If the size query says the data would have fit, the failure was not about room, so
            // the message is counted as unread and not retried.
            if (used <= _bufferSize) { Interlocked.Increment(ref _unread); return; }
            Marshal.FreeHGlobal(_buffer);
            _bufferSize = used;
            _buffer = Marshal.AllocHGlobal((int)used);
            got = GetRawInputData(hRawInput, RID_INPUT, _buffer, ref used, size);
            if (got == uint.MaxValue) { Interlocked.Increment(ref _unread); return; }
        }

        uint headerSize = size;
        // Past the header, the HID part begins with two ints, the size of one report and the
        // report count, so anything shorter has no reports to read.
        if (got < headerSize + 8) return;
        // The header's dwType at offset 0; mouse and keyboard input are ignored.
        if (Marshal.ReadInt32(_buffer, 0) != RIM_TYPEHID) return;

        // hDevice follows the two 32-bit header fields, so it sits at offset 8 on both 32-bit and
        // 64-bit processes.
        IntPtr hDevice = Marshal.ReadIntPtr(_buffer, 8);
        bool first = false;
        // First sighting of a handle: it is described once, and a decoder is made only when
        // Describe reports buttons.
        if (!_devices.TryGetValue(hDevice, out var known))
        {
            var device = Describe(hDevice);
            known = device is { Buttons: > 0 } ? (device, HidButtonDecoder.For(hDevice)) : null;
            _devices[hDevice] = known;
            first = true;
        }
        if (known is not { } entry) return;
        var (joy, decoder) = entry;

        // For example, with a 24-byte header, 8-byte reports and a count of 3, report i starts at
        // 24 + 8 + 8i, that is offsets 32, 40 and 48.
        int bytesEach = Marshal.ReadInt32(_buffer, (int)headerSize);
        int reports = Marshal.ReadInt32(_buffer, (int)headerSize + 4);
        for (int i = 0; i < reports; i++)
        {
            var report = decoder.ReportBuffer;      // reused — Feed consumes it before the next read overwrites it
            Array.Clear(report);
            // Clearing first and copying at most the buffer's length keeps a short report
            // zero-padded and keeps a long one from overrunning the buffer.
            Marshal.Copy(_buffer + (int)headerSize + 8 + i * bytesEach, report, 0, Math.Min(bytesEach, report.Length));
            Interlocked.Increment(ref _reports);

            foreach (var (button, down) in decoder.Feed(report))
            {
                // The first report from a newly seen device carries whatever is held already; it only seeds the
                // decoder's state.
                if (first && i == 0) continue;
                // Only changes that Feed reports as new become events, so a repeated report raises
                // nothing.
                Raise(new JoyButtonEvent(joy, button, down));
            }
        }
    }

    /// <summary>
    /// lParam carries the removed device's handle. Entries cached as non-controllers are removed as
    /// well, and nothing is raised for them.
    /// </summary>
    private void OnRemoved(IntPtr hDevice)
    {
        if (!_devices.Remove(hDevice, out var known) || known is not { } entry) return;
        var (joy, decoder) = entry;
        // Every button the decoder still holds gets a release event, so subscribers do not see a
        // button stuck down after the unplug.
        foreach (int held in decoder.Pressed()) Raise(new JoyButtonEvent(joy, held, false));
        // The decoder is disposed only after its held buttons have been read.
        decoder.Dispose();
    }

    private void Raise(JoyButtonEvent ev)
    {
        // Each handler is called on its own, so one that throws does not stop the others. An empty
        // invocation list raises nothing.
        foreach (var handler in Button?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { ((Action<JoyButtonEvent>)handler)(ev); }
            catch (Exception ex)
            { Trace.TraceWarning($"voice: a joystick button press could not be acted on: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    // --- description ---------------------------------------------------------------------------

    public static List<JoystickDevice> Connected()
    {
        var found = new List<JoystickDevice>();
        uint count = 0, size = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        // The first call passes no buffer and only fills in the device count.
        GetRawInputDeviceList(IntPtr.Zero, ref count, size);
        if (count == 0) return found;
        var list = Marshal.AllocHGlobal((int)(count * size));
        try
        {
            // The second call returns how many entries it wrote, and that count bounds the loop.
            uint n = GetRawInputDeviceList(list, ref count, size);
            if (n == uint.MaxValue) return found;
            for (int i = 0; i < n; i++)
            {
                var entry = Marshal.PtrToStructure<RAWINPUTDEVICELIST>(list + i * (int)size);
                if (entry.dwType != RIM_TYPEHID) continue;
                var device = Describe(entry.hDevice);
                // Describe returns null for non-controllers, so only controllers are added,
                // including ones with zero buttons.
                if (device != null) found.Add(device);
            }
        }
        finally { Marshal.FreeHGlobal(list); }
        return found;
    }

    private const uint RIM_TYPEHID = 2;
    private const uint RID_DEVICEINFO = 0x2000000B, RIDI_DEVICENAME = 0x20000007, RID_INPUT = 0x10000003;

    /// <summary>One device's identity; null for anything that is not a firm controller.</summary>
    public static JoystickDevice? Describe(IntPtr hDevice)
    {
        IntPtr info = Marshal.AllocHGlobal(32);
        try
        {
            // The call reads cbSize from the buffer's first field before filling it in, so the
            // field has to be set first.
            Marshal.WriteInt32(info, 0, 32);
            uint size = 32;
            if (GetRawInputDeviceInfoW(hDevice, RID_DEVICEINFO, info, ref size) == uint.MaxValue) return null;
            // dwType at offset 4. The vendor and product ids follow at offsets 8 and 12, and the
            // usage page and usage at 20 and 22.
            if (Marshal.ReadInt32(info, 4) != (int)RIM_TYPEHID) return null;
            int vendor = Marshal.ReadInt32(info, 8);
            int product = Marshal.ReadInt32(info, 12);
            // Only joystick, game pad and multi-axis controllers on the Generic Desktop page count; keyboards and
            // other HID collections are left out.
            ushort page = (ushort)Marshal.ReadInt16(info, 20), usage = (ushort)Marshal.ReadInt16(info, 22);
            if (page != 1 || usage is not (4 or 5 or 8)) return null;

            uint chars = 0;
            // The size query returns a count of characters, not bytes, so the buffer below
            // allocates two bytes per UTF-16 character.
            GetRawInputDeviceInfoW(hDevice, RIDI_DEVICENAME, IntPtr.Zero, ref chars);
            string path = "";
            if (chars > 0)
            {
                var buf = Marshal.AllocHGlobal((int)chars * 2);
                try
                {
                    if (GetRawInputDeviceInfoW(hDevice, RIDI_DEVICENAME, buf, ref chars) != uint.MaxValue)
                        path = Marshal.PtrToStringUni(buf) ?? "";
                }
                finally { Marshal.FreeHGlobal(buf); }
            }

            int buttons;
            // A decoder is built here only to count buttons and is disposed at once. OnInput
            // creates its own for devices it keeps.
            using (var decoder = HidButtonDecoder.For(hDevice)) buttons = decoder?.Buttons ?? 0;

            // Without a product string the name falls back to hex ids; vendor 0x1234 with product
            // 0xAB gives "Controller 1234:00AB".
            string product_name = ProductName(path);
            return new JoystickDevice(hDevice, path, vendor, product,
                product_name.Length > 0 ? product_name : $"Controller {vendor:X4}:{product:X4}", buttons);
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    private const uint FILE_SHARE_READ_WRITE = 3, OPEN_EXISTING = 3;

    private static string ProductName(string path)
    {
        if (path.Length == 0) return "";
        // Access 0 asks for neither read nor write; the handle is only used to query the product
        // string.
        using var handle = CreateFileW(path, 0, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (handle.IsInvalid) return "";
        // 512 bytes holds up to 256 UTF-16 characters. Trailing NULs left in the unused part of
        // the buffer are trimmed below.
        var buf = new byte[512];
        return HidD_GetProductString(handle, buf, (uint)buf.Length)
            ? System.Text.Encoding.Unicode.GetString(buf).TrimEnd('\0').Trim() : "";
    }

    // --- plumbing ------------------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER { public uint dwType, dwSize; public IntPtr hDevice, wParam; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICELIST { public IntPtr hDevice; public uint dwType; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize, style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string? lpszClassName;
        public IntPtr hIconSm;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE { public ushort usUsagePage, usUsage; public uint dwFlags; public IntPtr hwndTarget; }
    private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)] private static extern ushort RegisterClassExW(ref WNDCLASSEX cls);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowExW(uint exStyle, string cls, string name, uint style,
        int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")] private static extern IntPtr DefWindowProcW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Declared to return int rather than bool so that -1 for an error can be told apart from 0 for
    /// WM_QUIT.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessageW(ref MSG msg);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string? name);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(IntPtr input, uint command, IntPtr data, ref uint size, uint header);
    /// <summary>
    /// Called with a null data pointer to learn the required size, then again with a buffer of that
    /// size.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetRawInputDeviceInfoW(IntPtr device, uint command, IntPtr data, ref uint size);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList(IntPtr list, ref uint count, uint size);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("hid.dll")] private static extern bool HidD_GetProductString(
        Microsoft.Win32.SafeHandles.SafeFileHandle device, byte[] buffer, uint length);
}
