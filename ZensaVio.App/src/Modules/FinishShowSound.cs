namespace ZensaVio.App.Modules;

using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using static ZensaVio.Shared.LonWrap;

/// <summary>
/// Plays the finish show's recorded audio. Each burst is a recorded clip. It plays at its recorded
/// time after the show starts, from its recorded place relative to the show's origin. Each burst is
/// panned and attenuated by where the listener is.
/// </summary>
public sealed class FinishShowSound : ISampleProvider, IDisposable
{
    /// <summary>
    /// Every clip is played back as if recorded at this rate. A clip at another rate therefore
    /// plays at a changed pitch and speed, unless its speed allows for that.
    /// </summary>
    private const int Rate = 48_000;
    /// <summary>Within this many metres a burst plays at its own level. Beyond that distance the
    /// level falls off.</summary>
    private const double Full = 400;

    /// <summary>Seconds added to every burst's recorded time.</summary>
    public const double Lag = 0.4;

    private readonly Dictionary<string, float[]> _wav = new();
    private readonly List<Voice> _voices = [];
    private long _now;
    private double _lat0, _lon0, _alt0Ft, _hdg0;
    private volatile Listener _ear = new(0, 0, 0, 0);

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

    /// <summary>The first error hit by the playback or the mixer, if any.</summary>
    public string? Fault { get; private set; }

    public static FinishShowSound? Load(string dir)
    {
        var s = new FinishShowSound();
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "show.json")));
        var bursts = doc.RootElement.GetProperty("bursts").EnumerateArray().ToList();
        // Each clip is decoded once, however many bursts or extras use it.
        foreach (var name in bursts.SelectMany(b => b.GetProperty("extra").EnumerateArray()
                                                     .Select(e => e.GetProperty("sound").GetString()!)
                                                     .Append(b.GetProperty("sound").GetString()!)).Distinct())
            s._wav[name] = Mono(Path.Combine(dir, "wav", name + ".wav"));
        foreach (var b in bursts)
        {
            // Extras are timed from their burst's shifted time, so they also carry the lag.
            var at = b.GetProperty("t").GetDouble() + Lag;
            var y = b.GetProperty("y").GetDouble();
            // Without "along" and "right", the place is read from "z" and "x" with the sign turned.
            double along = b.TryGetProperty("along", out var al) ? al.GetDouble() : -b.GetProperty("z").GetDouble();
            double right = b.TryGetProperty("right", out var ri) ? ri.GetDouble() : -b.GetProperty("x").GetDouble();
            s.Add(b.GetProperty("sound").GetString()!, at, b.GetProperty("speed").GetDouble(),
                along, right, y, b.GetProperty("kind").GetString() == "logo" ? 1.2 : 1.0);
            foreach (var e in b.GetProperty("extra").EnumerateArray())
                s.Add(e.GetProperty("sound").GetString()!, at + e.GetProperty("at").GetDouble(),
                    1.0, along, right, y, e.GetProperty("level").GetDouble());
        }
        return s;
    }

    public int Count => _voices.Count;

    private void Add(string name, double atS, double speed, double along, double right, double up, double level)
    {
        _voices.Add(new Voice
        {
            Data = _wav[name],
            Start = (long)(atS * Rate),
            Speed = speed,
            A = (float)(1 - Math.Exp(-2 * Math.PI * 8000 / Rate)),
            Along = along, Right = right, Up = up, Level = level,
        });
    }

    /// <summary>Sets the point and heading from which the bursts' along, right and up are
    /// measured.</summary>
    public void Origin(double lat, double lon, double altFt, double hdgDeg)
    { _lat0 = lat; _lon0 = lon; _alt0Ft = altFt; _hdg0 = hdgDeg; }

    /// <summary>Moves the listener into the show's frame, in metres and radians.</summary>
    public void SetListener(double lat, double lon, double altFt, double hdgDeg)
    {
        // This uses a flat-earth offset, good enough over the show's few kilometres.
        var dn = (lat - _lat0) * 111_320;
        var de = Diff(lon, _lon0) * 111_320 * Math.Cos(_lat0 * Math.PI / 180);
        var hr = _hdg0 * Math.PI / 180;
        // This rotates north and east into along and right by the show heading. A point due east
        // with heading 90 gives a positive along and a zero right.
        _ear = new Listener(dn * Math.Cos(hr) + de * Math.Sin(hr),
            -dn * Math.Sin(hr) + de * Math.Cos(hr), (altFt - _alt0Ft) * 0.3048, (hdgDeg - _hdg0) * Math.PI / 180);
    }

    /// <summary>Turns the voice's place relative to the ear into left and right gains. The pan is
    /// equal-power by direction. The level falls with distance past <see cref="Full"/>, down to a
    /// floor.</summary>
    private static (float L, float R) Place(Voice v, Listener ear)
    {
        var da = v.Along - ear.Along;
        var db = v.Right - ear.Right;
        var dz = v.Up - ear.Up;
        var dist = Math.Sqrt(da * da + db * db + dz * dz);
        // Gain is 1 up to 400 m, is 0.5 at 800 m, and holds at a floor of 0.03 beyond about 13 km.
        var range = Math.Clamp(Full / Math.Max(dist, 1), 0.03, 1.0);
        var azim = Math.Atan2(db, da) - ear.Turn;
        // This maps sin(azimuth) from −1..1 to 0..π/2. Straight ahead gives π/4, so each side gets
        // cos π/4 ≈ 0.707.
        var pan = (Math.Sin(azim) + 1) * Math.PI / 4;
        return ((float)(range * v.Level * Math.Cos(pan)), (float)(range * v.Level * Math.Sin(pan)));
    }

    private sealed class Voice
    {
        public required float[] Data;
        public long Start;
        public double Speed;
        public double Along, Right, Up;
        public double Level;
        public bool Done;
        public float L, R;
        public float A, Y;
    }

    private sealed record Listener(double Along, double Right, double Up, double Turn);

    private static float[] Mono(string path)
    {
        using var file = new WaveFileReader(path);
        var r = file.ToSampleProvider();
        var list = new List<float>();
        var buf = new float[r.WaveFormat.SampleRate * r.WaveFormat.Channels];
        int n, ch = r.WaveFormat.Channels;
        while ((n = r.Read(buf, 0, buf.Length)) > 0)
            for (int i = 0; i + ch <= n; i += ch)
            {
                float s = 0;
                // Channels are averaged into one mono sample per frame. A trailing partial frame
                // is dropped.
                for (int c = 0; c < ch; c++) s += buf[i + c];
                list.Add(s / ch);
            }
        return list.ToArray();
    }

    public void Play(MMDevice? device)
    {
        _out = device is null ? new WasapiOut(AudioClientShareMode.Shared, 80) : new WasapiOut(device, AudioClientShareMode.Shared, true, 80);
        _out.PlaybackStopped += (_, e) => { if (e.Exception is not null && Fault is null) Fault = $"{e.Exception.GetType().Name}: {e.Exception.Message}"; };
        _out.Init(this);
        _out.Play();
    }

    public int Read(float[] buffer, int offset, int count)
    {
        try { return Mix(buffer, offset, count); }
        catch (Exception ex)
        {
            if (Fault is null) Fault = $"{ex.GetType().Name}: {ex.Message}";
            Array.Clear(buffer, offset, count);
            // The clock still advances on a fault, so bursts after the fault keep their schedule.
            _now += count / 2;
            return count;
        }
    }

    private int Mix(float[] buffer, int offset, int count)
    {
        var n = count / 2;
        for (int i = 0; i < count; i++) buffer[offset + i] = 0;
        var ear = _ear;
        lock (_voices)
        {
            foreach (var v in _voices)
            {
                // The gains are refreshed once per buffer, and only for voices that have started.
                if (_now + n > v.Start) (v.L, v.R) = Place(v, ear);
                for (int k = 0; k < n; k++)
                {
                    var u = _now + k - v.Start;
                    if (u < 0) continue;
                    var p = u * v.Speed;
                    var i = (int)p;
                    // The voice ends when interpolation would read past the last sample.
                    if (i + 1 >= v.Data.Length) { v.Done = true; break; }
                    var accurate = (float)(v.Data[i] + (v.Data[i + 1] - v.Data[i]) * (p - i));
                    // A one-pole low-pass at 8 kHz.
                    v.Y += v.A * (accurate - v.Y);
                    buffer[offset + 2 * k] += v.Y * v.L;
                    buffer[offset + 2 * k + 1] += v.Y * v.R;
                }
            }
            _voices.RemoveAll(v => v.Done);
        }
        // Tanh soft-clips the sum, so overlapping bursts saturate and do not wrap or hard-clip.
        for (int i = 0; i < count; i++) buffer[offset + i] = MathF.Tanh(buffer[offset + i]);
        _now += n;
        return count;
    }

    private WasapiOut? _out;
    public void Dispose()
    {
        // Stopping a device that went away can throw; the close path never does.
        try { _out?.Stop(); _out?.Dispose(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        _out = null;
    }
}
