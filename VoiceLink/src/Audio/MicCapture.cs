/*
 * Opens a wave-in device at 16 kHz, 16-bit mono and pushes every captured buffer into a
 * BlockingAudioStream that a recogniser reads. Each callback counts the bytes, hands the raw
 * buffer to Samples subscribers, raises the held peak and then feeds the stream. Any stop, whether
 * asked for or caused by an error, finishes the stream, so a blocked reader drains what is left
 * and then gets 0. MicLevel opens the same format on its own, only to drive a decaying level
 * meter.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace VoiceLink.Audio;

/// Captures the microphone continuously and buffers it, so the start of a
/// transmission is still there when recognition starts.
public sealed class MicCapture : IDisposable
{
    public static readonly WaveFormat Format = new(16_000, 16, 1);   // mono, what the models expect

    private readonly WaveInEvent _wave;
    private readonly BlockingAudioStream _stream;     // gated, feeds the recogniser
    private double _peak;
    private long _bytes;

    // Exposed so the pump can watch the stream it actually feeds.
    public BlockingAudioStream Stream => _stream;
    public string DeviceName { get; }
    public int DeviceNumber { get; }
    /// <summary>
    /// Read-and-clear: each call returns the highest level since the previous call, so the caller's
    /// polling rate sets the window.
    /// </summary>
    public double TakePeak { get { double p = _peak; _peak = 0; return p; } }
    public long BytesCaptured => Interlocked.Read(ref _bytes);

    public MicCapture(int deviceNumber, int bufferMs = 50)
    {
        DeviceNumber = deviceNumber;
        // For a number past the end of the device list, ElementAtOrDefault gives a default tuple
        // whose Name is null, so the name falls back to "device N".
        DeviceName = Devices().ElementAtOrDefault(deviceNumber).Name ?? $"device {deviceNumber}";
        _stream = new BlockingAudioStream(Format, bufferSeconds: 10);

        _wave = new WaveInEvent
        {
            DeviceNumber = deviceNumber,
            WaveFormat = Format,
            BufferMilliseconds = bufferMs,
            NumberOfBuffers = 3,
        };
        _wave.DataAvailable += OnData;
        // Finishing here as well as in Stop means a stop caused by an error still releases a
        // reader waiting in Read.
        _wave.RecordingStopped += (_, e) => { if (e.Exception is not null) Failed?.Invoke(e.Exception); _stream.Finish(); };
    }

    /// Raised from NAudio's callback thread when recording stops with an error.
    public event Action<Exception>? Failed;

    public event Action<byte[], int>? Samples;

    private void OnData(object? sender, WaveInEventArgs e)
    {
        Interlocked.Add(ref _bytes, e.BytesRecorded);
        Samples?.Invoke(e.Buffer, e.BytesRecorded);
        // Samples are 16-bit little-endian; stepping by 2 with i + 1 < count skips a trailing odd
        // byte, and -32768 maps to exactly 1.0.
        for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
        {
            double s = Math.Abs((int)BitConverter.ToInt16(e.Buffer, i)) / 32768.0;
            if (s > _peak) _peak = s;
        }
        _stream.Feed(e.Buffer, 0, e.BytesRecorded);
    }

    public void Start() => _wave.StartRecording();
    public void Stop()
    {
        // Errors from StopRecording are swallowed so that Finish still runs.
        try { _wave.StopRecording(); } catch { }
        _stream.Finish();
    }
    public void Dispose() { Stop(); _wave.Dispose(); _stream.Dispose(); }

    public static IEnumerable<(int Number, string Name, int Channels)> Devices()
    {
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            var c = WaveInEvent.GetCapabilities(i);
            yield return (i, c.ProductName, c.Channels);
        }
    }

    public static int Find(string nameFragment)
    {
        // Returns the first device whose name contains the fragment, ignoring case, or -1 when
        // none does.
        foreach (var d in Devices()) if (d.Name.Contains(nameFragment, StringComparison.OrdinalIgnoreCase)) return d.Number;
        return -1;
    }
}

/// A microphone level meter for the setup window.
public sealed class MicLevel : IDisposable
{
    private readonly WaveInEvent _wave;
    private double _level;

    public string DeviceName { get; }
    public double Level => _level;

    public MicLevel(int deviceNumber)
    {
        DeviceName = MicCapture.Devices().ElementAtOrDefault(deviceNumber).Name ?? $"device {deviceNumber}";
        _wave = new WaveInEvent
        {
            DeviceNumber = deviceNumber,
            WaveFormat = MicCapture.Format,
            BufferMilliseconds = 50,
            NumberOfBuffers = 3,
        };
        _wave.DataAvailable += (_, e) =>
        {
            double peak = 0;
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                double s = Math.Abs((int)BitConverter.ToInt16(e.Buffer, i)) / 32768.0;
                if (s > peak) peak = s;
            }
            // After a peak of 1.0, silent buffers give 0.7 and then 0.49, while any louder buffer
            // lifts the meter at once.
            _level = Math.Max(peak, _level * 0.7);   // smooth the meter, do not flicker
        };
        // Recording starts in the constructor, so the meter runs until Dispose.
        _wave.StartRecording();
    }

    public void Dispose()
    {
        try { _wave.StopRecording(); }
        catch (Exception ex) { Trace.TraceWarning("voice: the setup level listen could not stop: " + ex.GetType().Name + ": " + ex.Message); }
        _wave.Dispose();
    }
}
