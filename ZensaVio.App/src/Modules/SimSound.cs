/*
 * Captures one process's audio through Windows process loopback on a dedicated pump thread, pushes
 * it into a BufferedWaveProvider, and plays it through a shared-mode WasapiOut whose source is a
 * SoundChain built around GapFade. GapFade bridges the two clocks. It keeps the output silent
 * until a cushion of buffered audio exists, fades over shortfalls, and fades down and discards a
 * backlog that grows too large. Start builds the chain and Stop tears it down. _gate guards the
 * chain and sound settings that the UI side and Start both touch. The pump and the output thread
 * share only the buffer and GapFade's interlocked counters. Static helpers find render endpoints
 * where the process has sessions, and AppOutput reads and sets a per-process default endpoint
 * through raw COM vtable calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dsp;
using NAudio.Wave;

namespace ZensaVio.App.Modules;

// The whole sim's sound, through a parametric equaliser to one output.
//
// Windows will copy another program's sound for us, whole, from inside:
// the program named by its process id, its child processes with it. What
// comes out is the program's own mix, the sound effects and the ATC and the
// music together and nothing else from this PC, captured before anything
// else is added to it, which is what makes it possible to put work of our
// own on the sound: an equaliser with a band for each of its frequencies,
// each moved for itself, and the output kept inside full scale, with a
// figure for how hard the chain is working.
//
// The call answers on a worker's thread; the caller waits up to five
// seconds for that answer.
public sealed partial class SimSound : IDisposable
{
    /// <summary>
    /// Every format built here (the capture's WAVEFORMATEX, the buffer, GapFade's byte arithmetic)
    /// is derived from these two constants and 32-bit float samples, so changing one changes all of
    /// them together.
    /// </summary>
    public const int Rate = 48000;
    public const int Channels = 2;

    /// <summary>
    /// Runs on the output thread between the capture buffer and the rest of the chain. Every Read
    /// returns the full count, so the output never starves: silence while waiting for the cushion,
    /// buffered samples scaled by a ramped gain while playing, and a short fade from the last
    /// sample over any shortfall, after which it waits again.
    /// </summary>
    public sealed class GapFade : ISampleProvider
    {
        /// <summary>
        /// 480 frames is 10 ms at 48 kHz. The fade-in and the fade-down before a trim both step the
        /// gain by 1/480 per frame, and the fade over a shortfall uses at most half of it.
        /// </summary>
        public const int FadeFrames = 480;
        /// <summary>
        /// The cushion is how much buffered audio is required before playing resumes. It starts at
        /// 120 ms and grows after gaps up to 450 ms, and a backlog more than TrimMarginMs past it
        /// is trimmed.
        /// </summary>
        public const int BaseCushionMs = 120;
        public const int MaxCushionMs = 450;
        public const int TrimMarginMs = 200;
        /// <summary>
        /// After ten minutes of output without a shortfall the cushion shrinks by a quarter; gaps
        /// longer than LongGapMs are recorded as the longest but don't grow it.
        /// </summary>
        public const int CalmMinutes = 10;
        public const int LongGapMs = 2000;
        /// <summary>
        /// 48000 × 2 × 4 / 1000 = 384 bytes per millisecond of stereo float.
        /// </summary>
        private const int BytesPerMs = Rate * Channels * 4 / 1000;
        private readonly BufferedWaveProvider _src;
        private readonly ISampleProvider _samples;
        /// <summary>
        /// Starts at 0, so the first audio after the start and after every gap fades in over
        /// FadeFrames.
        /// </summary>
        private float _gain;
        private bool _trimming;
        /// <summary>
        /// True at first so nothing plays until the cushion has filled once; _started then marks
        /// that later shortfalls count as gaps.
        /// </summary>
        private bool _waiting = true;
        private bool _started;
        /// <summary>
        /// _gapOpen and _gapFrames measure a gap from its first short Read until data shows up
        /// again, for NoteGap.
        /// </summary>
        private bool _gapOpen;
        private int _gaps;
        private int _trims;
        private int _longestMs;
        private long _gapFrames;
        private long _calmFrames;
        /// <summary>
        /// The last output sample of each channel, the starting point of the fade over a shortfall.
        /// </summary>
        private readonly float[] _last = new float[Channels];
        /// <summary>
        /// Scratch buffer reused by Drop, grown to the largest discard seen.
        /// </summary>
        private byte[] _drop = Array.Empty<byte>();
        private int _cushionMs = BaseCushionMs;
        public GapFade(BufferedWaveProvider src) { _src = src; _samples = src.ToSampleProvider(); }
        public WaveFormat WaveFormat => _samples.WaveFormat;
        /// <summary>
        /// Written on the output thread but read from the pump thread for logging, hence the
        /// volatile access.
        /// </summary>
        public int CushionMs => Volatile.Read(ref _cushionMs);
        /// <summary>
        /// Returns and zeroes the counts in one step, so each call reports only what happened since
        /// the previous one.
        /// </summary>
        public (int Gaps, int Trims) Take()
        {
            int gaps = Interlocked.Exchange(ref _gaps, 0);
            int trims = Interlocked.Exchange(ref _trims, 0);
            return (gaps, trims);
        }
        public int TakeLongestMs() => Interlocked.Exchange(ref _longestMs, 0);
        public int Read(float[] buffer, int offset, int count)
        {
            // An odd count is cut to whole frames, and the trimmed count is what is returned.
            count -= count % Channels;
            int frames = count / Channels;
            // Read once per call; every decision below uses this snapshot of the buffered time.
            double have = _src.BufferedDuration.TotalMilliseconds;
            if (_waiting)
            {
                // Data arriving again closes the gap, and NoteGap sizes the cushion by how long it
                // lasted.
                if (_gapOpen && have > 0) { _gapOpen = false; NoteGap(); }
                if (_gapOpen) _gapFrames += frames;
                // Zeros of full length keep the output fed while the cushion refills; with a 220
                // ms cushion and 150 ms buffered, this Read is silent.
                if (have < CushionMs) { Array.Clear(buffer, offset, count); return count; }
                _waiting = false; _started = true;
            }
            _calmFrames += frames;
            // 10 × 60 × 48000 = 28,800,000 frames; the count restarts at every shortfall, so only
            // uninterrupted playing shrinks the cushion.
            if (_calmFrames >= (long)CalmMinutes * 60 * Rate)
            {
                _calmFrames = 0;
                if (CushionMs > BaseCushionMs)
                {
                    // A quarter off each time down to the floor: 300 ms becomes 225, then 168,
                    // then 126, then 120.
                    Volatile.Write(ref _cushionMs, Math.Max(BaseCushionMs, CushionMs * 3 / 4));
                    // After shrinking, a backlog 40 ms past the new cushion is faded down and
                    // dropped; this trim is not added to _trims.
                    if (!_trimming && have > CushionMs + 40) _trimming = true;
                }
            }
            // With a 120 ms cushion, 330 ms buffered exceeds 320, so the gain ramps down and the
            // excess is discarded.
            if (!_trimming && have > CushionMs + TrimMarginMs)
            {
                _trimming = true;
                Interlocked.Increment(ref _trims);
            }
            // The buffer is set with ReadFully false, so got falls short of count when it runs
            // dry; that shortfall is how a gap is detected below.
            int got = _samples.Read(buffer, offset, count);
            got -= got % Channels;
            int i;
            for (i = 0; i < got; i += Channels)
            {
                if (_trimming)
                {
                    // While trimming, the gain falls by 1/480 a frame and reaches zero after at
                    // most 480 frames, possibly spread over several Reads; outside a trim it
                    // climbs back to 1 by the same step.
                    _gain -= 1f / FadeFrames;
                    if (_gain <= 0)
                    {
                        _gain = 0;
                        // Once the gain is zero, the rest of this buffer is zeroed and the backlog
                        // is discarded down to the cushion. The frames that follow then fade in
                        // from zero.
                        Array.Clear(buffer, offset + i, got - i);
                        Array.Clear(_last);
                        Drop();
                        _trimming = false;
                        i = got;
                        break;
                    }
                }
                else if (_gain < 1) _gain = Math.Min(1f, _gain + 1f / FadeFrames);
                for (int c = 0; c < Channels; c++)
                {
                    var v = buffer[offset + i + c] * _gain;
                    buffer[offset + i + c] = v;
                    _last[c] = v;
                }
            }
            if (got < count)
            {
                // Only shortfalls after the first start count as gaps; _gapFrames begins with the
                // frames missing from this Read and keeps growing while waiting.
                if (_started) { Interlocked.Increment(ref _gaps); _gapOpen = true; _gapFrames = (count - got) / Channels; }
                // The fade lasts at most 240 frames (5 ms). With 100 missing frames the gains run
                // 0.99, 0.98 … 0. With 1000 missing frames the first 240 fade and the rest are
                // zero.
                int fade = Math.Min(FadeFrames / 2, (count - got) / Channels);
                for (int i2 = 0; i2 < (count - got) / Channels; i2++)
                {
                    var gain = i2 < fade ? 1f - (i2 + 1f) / fade : 0f;
                    for (int c = 0; c < Channels; c++) buffer[offset + got + i2 * Channels + c] = _last[c] * gain;
                }
                // Back to the starting state: gain 0, waiting for the cushion, and the calm count
                // restarted.
                Array.Clear(_last);
                _gain = 0;
                _trimming = false;
                _waiting = true;
                _calmFrames = 0;
            }
            return count;
        }
        private void NoteGap()
        {
            // 3840 frames × 1000 / 48000 = 80 ms; a 120 ms cushion then grows by 80 × 5/4 = 100 to
            // 220 ms.
            int ms = (int)(_gapFrames * 1000 / Rate);
            if (ms > Volatile.Read(ref _longestMs)) Volatile.Write(ref _longestMs, ms);
            // A longer gap is kept as the longest for the log but leaves the cushion as it is.
            if (ms > LongGapMs) return;
            int grown = Math.Min(MaxCushionMs, CushionMs + ms * 5 / 4);
            if (grown > CushionMs) Volatile.Write(ref _cushionMs, grown);
        }
        private void Drop()
        {
            // With a 120 ms cushion, 46,080 bytes are kept; from 100,000 buffered bytes, 53,920 (a
            // whole number of 8-byte frames) are read away and thrown out.
            var keep = CushionMs * BytesPerMs;
            var n = _src.BufferedBytes - keep;
            n -= n % (Channels * 4);
            if (n <= 0) return;
            if (_drop.Length < n) _drop = new byte[n];
            _src.Read(_drop, 0, n);
        }
    }

    /// <summary>
    /// Centre frequencies in Hz. Eq.Set reads one gain per entry in this order, so a gains array
    /// needs at least ten values.
    /// </summary>
    public static readonly int[] Bands = { 31, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
    /// <summary>
    /// With fields excluded, only properties are serialized; Same compares two SoundDef values by
    /// this output.
    /// </summary>
    private static readonly JsonSerializerOptions SameJson = new() { IncludeFields = false };

    // One peaking filter per band and channel, where the band's gain is worth one,
    // then the volume, and the result kept inside full scale.
    public sealed class Eq : ISampleProvider
    {
        private readonly ISampleProvider _src;
        /// <summary>
        /// Set replaces the array whole and Read takes it once per call, so the output thread
        /// always uses one consistent set without a lock. Filter state lives in these objects, so
        /// every Set starts the filters from rest.
        /// </summary>
        private volatile BiQuadFilter[][] _filters = Array.Empty<BiQuadFilter[]>();
        private volatile float _gain = 1f;
        public Eq(ISampleProvider src, float[] gains, float volumeDb) { _src = src; Set(gains, volumeDb); }
        public WaveFormat WaveFormat => _src.WaveFormat;
        public void Set(float[] gains, float volumeDb)
        {
            int channels = _src.WaveFormat.Channels;
            int rate = _src.WaveFormat.SampleRate;
            var filters = new BiQuadFilter[channels][];
            for (int c = 0; c < channels; c++)
            {
                filters[c] = new BiQuadFilter[Bands.Length];
                for (int b = 0; b < Bands.Length; b++)
                {
                    // A band whose gain is under 0.05 dB in magnitude gets no filter and its null
                    // slot is skipped in Read. So does a band at or above the Nyquist frequency;
                    // at 48 kHz all ten lie below 24,000 Hz.
                    if (Math.Abs(gains[b]) >= 0.05f && Bands[b] < rate / 2)
                        filters[c][b] = BiQuadFilter.PeakingEQ(rate, Bands[b], 1.41f, gains[b]);
                }
            }
            _filters = filters;
            // Decibels to amplitude: −6 dB gives 10^(−0.3), about 0.501, and 0 dB gives 1.
            _gain = (float)Math.Pow(10, volumeDb / 20f);
        }
        public int Read(float[] buffer, int offset, int count)
        {
            int got = _src.Read(buffer, offset, count);
            var filters = _filters;
            // Samples are interleaved, so sample i is filtered by the chain of channel i %
            // channels.
            int channels = filters.Length;
            float gain = _gain;
            if (channels == 0) return got;
            for (int i = 0; i < got; i++)
            {
                float v = buffer[offset + i];
                foreach (var f in filters[i % channels])
                    if (f != null) v = f.Transform(v);
                v *= gain;
                // Hard clipping after the volume keeps every sample within ±1.
                buffer[offset + i] = v > 1f ? 1f : v < -1f ? -1f : v;
            }
            return got;
        }
    }

    private readonly Action<string, string> _log;
    /// <summary>
    /// Guards _sound, _bypass and _chain, which settings calls change while Start builds a new
    /// chain.
    /// </summary>
    private readonly object _gate = new();
    private Thread? _thread;
    /// <summary>
    /// Checked by the pump loop on each pass; set by Stop or OnOutputStopped from other threads.
    /// </summary>
    private volatile bool _stop;
    private WasapiOut? _out;
    private SoundChain? _chain;
    private SoundDef? _sound;
    private bool _bypass;
    /// <summary>
    /// The last failure reason; Stop leaves it, and only a successful Start clears it.
    /// </summary>
    public string Why { get; private set; } = "";
    public string OutputId { get; private set; } = "";

    public SimSound(Action<string, string> log) => _log = log;
    /// <summary>
    /// _thread is read into a local once because Stop may set it to null at the same time.
    /// </summary>
    public bool Running { get { var t = _thread; return t is { IsAlive: true } && !_stop; } }
    /// <summary>
    /// Written by the pump thread every 250 ms; read by the UI side.
    /// </summary>
    public float Level { get; private set; }
    public int Pid { get; private set; }

    public void SetSound(SoundDef s)
    {
        lock (_gate)
        {
            // A different object equal in content to the current one is ignored, so an unchanged
            // setting doesn't reach the chain; null is accepted and passed on.
            if (ReferenceEquals(s, _sound) || s != null && _sound != null && Same(s, _sound)) return;
            _sound = s;
            _chain?.Set(s);
        }
    }
    /// <summary>
    /// Device is serialized on its own as well as within the whole value, and both strings must
    /// match.
    /// </summary>
    private static bool Same(SoundDef a, SoundDef b) =>
        JsonSerializer.Serialize(a, SameJson) == JsonSerializer.Serialize(b, SameJson)
        && JsonSerializer.Serialize(a.Device, SameJson) == JsonSerializer.Serialize(b.Device, SameJson);
    /// <summary>
    /// Only the setter takes the lock, storing the flag and handing it to the current chain if one
    /// exists.
    /// </summary>
    public bool Bypass { get => _bypass; set { lock (_gate) { _bypass = value; if (_chain != null) _chain.Bypass = value; } } }
    public int[]? Bars() { lock (_gate) return _chain?.Bars(72); }
    public int[]? Levels() { lock (_gate) return _chain?.Levels(72); }
    public (double Reduction, double Output) Meters()
    {
        // Zeros without a chain; the reduction is taken from the chain, which returns it and
        // starts a new reading.
        lock (_gate) return _chain == null ? (0, 0) : (_chain.TakeGainReduction(), _chain.Preamp);
    }

    public bool Start(int pid, MMDevice output)
    {
        // Closes any previous capture, output and pump thread before opening new ones.
        Stop();
        Capture cap;
        try { cap = Capture.Open(pid); }
        catch (Exception e) { Why = "Windows wouldn't hand ZENSAVIO the sim's sound: " + e.Message; _log("warn", "av: " + Why); return false; }
        // The capture runs on its own clock: the buffer between it and the output
        // is watched by GapFade, which fades over gaps and trims a backlog.
        var buffered = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, Channels))
        { BufferDuration = TimeSpan.FromMilliseconds(1200), DiscardOnBufferOverflow = true, ReadFully = false };
        var fade = new GapFade(buffered);
        SoundChain chain;
        // Built under _gate so a SetSound or Bypass racing with Start either lands in the fields
        // copied here or in the new chain.
        lock (_gate)
        {
            chain = new SoundChain(fade) { Bypass = _bypass };
            chain.Set(_sound);
            _chain = chain;
        }
        try
        {
            // Shared mode, polled rather than event-driven, with 40 ms latency.
            _out = new WasapiOut(output, AudioClientShareMode.Shared, false, 40);
            var o = _out;
            // The handler captures this output instance, so a stop raised by an earlier output
            // fails OnOutputStopped's identity check.
            o.PlaybackStopped += (_, e) => OnOutputStopped(o, e.Exception);
            _out.Init(chain);
            _out.Play();
        }
        catch (Exception e)
        {
            // The capture hasn't yet been handed to the pump, so it is disposed here.
            cap.Dispose();
            _out?.Dispose();
            _out = null;
            Why = output.FriendlyName + " wouldn't play: " + e.Message;
            _log("warn", "av: " + Why);
            return false;
        }
        // From here the pump thread owns the capture and disposes it when it ends.
        _stop = false;
        Pid = pid;
        OutputId = output.ID;
        Why = "";
        _thread = new Thread(() => Pump(cap, buffered, fade)) { IsBackground = true, Name = "SimSound", Priority = ThreadPriority.Highest };
        // The apartment state must be set before the thread starts.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        _log("info", $"av: the sim's sound (process {pid}) through the EQ to {output.FriendlyName}");
        return true;
    }

    // The current output stopping with an error ends the pump and says why.
    public void OnOutputStopped(object? output, Exception? ex)
    {
        // Ignores a stop without an error, a stop after Stop, and a stop from an output that has
        // since been replaced.
        if (ex is null || _stop || !ReferenceEquals(_out, output)) return;
        Why = "The output stopped (" + ex.Message + "). ZENSAVIO will open it again.";
        _log("warn", "av: " + Why);
        // Ends the pump loop so Running turns false; disposing the output is left to Stop.
        _stop = true;
    }
    public void Stop()
    {
        _stop = true;
        var t = _thread;
        _thread = null;
        // Joining is skipped when Stop runs on the pump thread itself, which would wait on itself;
        // after one second Stop goes on regardless.
        if (t != null && t != Thread.CurrentThread) t.Join(1000);
        try { _out?.Stop(); }
        catch (Exception e) { _log("warn", "av: stopping the output: " + e.Message); }
        _out?.Dispose();
        _out = null;
        // From here Bars and Levels return null and Meters returns zeros.
        lock (_gate) _chain = null;
        Level = 0;
        Pid = 0;
        OutputId = "";
    }

    private void Pump(Capture cap, BufferedWaveProvider buffered, GapFade fade)
    {
        // 2 × 4800 × 4 × 2 = 76,800 bytes, 9,600 frames.
        byte[] bytes = new byte[Channels * Rate / 10 * 4 * 2]; // two tenths of a second
        double acc = 0;
        long num = 0;
        var levelClock = Stopwatch.StartNew();
        var trimClock = Stopwatch.StartNew();
        try
        {
            while (!_stop)
            {
                // Bytes read, 0 when nothing is pending, negative when the capture has ended or a
                // call failed.
                var got = cap.Read(bytes, out bool silent);
                if (got < 0) { Why = "The sim's sound stopped (has the sim closed?)"; break; }
                if (got > 0)
                {
                    if (silent) Array.Clear(bytes, 0, got);
                    buffered.AddSamples(bytes, 0, got);
                    // The 16-byte step reads the first channel of every second frame, so the level
                    // is an estimate from those samples.
                    for (int i = 0; i + 4 <= got; i += 4 * Channels * 2)
                    {
                        var s = BitConverter.ToSingle(bytes, i);
                        acc += s * s;
                        num++;
                    }
                }
                if (levelClock.ElapsedMilliseconds >= 250)
                {
                    // Root mean square × 4, capped at 1: an RMS of 0.1 shows as 0.4, and 0.25 or
                    // more shows as 1.
                    Level = num == 0 ? 0 : (float)Math.Min(1, Math.Sqrt(acc / num) * 4);
                    acc = 0;
                    num = 0;
                    levelClock.Restart();
                }
                if (trimClock.ElapsedMilliseconds >= 60000)
                {
                    var (gaps, trims) = fade.Take();
                    int losts = cap.TakeLost();
                    // Logged only when something happened; the longest gap is taken only then.
                    if (gaps + trims + losts > 0)
                        _log("info", $"av: in the last minute the sim's sound ran dry {gaps} time(s), the longest {fade.TakeLongestMs()} ms, a backlog was trimmed {trims} time(s), and Windows reported {losts} break(s) in what the sim sent; the cushion is now {fade.CushionMs} ms");
                    trimClock.Restart();
                }
                // Polling every 5 ms; the capture's half-second buffer and this 0.2 s read buffer
                // absorb the delay.
                Thread.Sleep(5);
            }
        }
        catch (Exception e)
        {
            // The capture is still disposed by the finally below.
            Why = "The sim's sound stopped: " + e.Message;
            _log("warn", "av: " + Why);
        }
        finally { cap.Dispose(); }
    }

    public void Dispose() => Stop();

    // The outputs in use, from the sim's own process: the device(s) where its
    // audio session is active, or failing that, the first where it is idle.
    public static List<(string Id, string Name)> SimOutputs(int pid)
    {
        var active = new List<(string, string)>();
        var idle = new List<(string, string)>();
        // No process means no sessions to look for: an empty list.
        if (pid == 0) return active;
        try
        {
            using var e = new MMDeviceEnumerator();
            foreach (var dev in e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // Sessions are refreshed so ones opened since the last enumeration are seen.
                var sm = dev.AudioSessionManager; sm.RefreshSessions();
                var sessions = sm.Sessions;
                bool hasActive = false, hasIdle = false;
                for (int i = 0; i < sessions.Count; i++)
                {
                    // Sessions of other processes are skipped; an expired session counts as
                    // neither active nor idle.
                    if ((int)sessions[i].GetProcessID != pid) continue;
                    if (sessions[i].State == AudioSessionState.AudioSessionStateActive) hasActive = true;
                    else if (sessions[i].State != AudioSessionState.AudioSessionStateExpired) hasIdle = true;
                }
                if (hasActive) active.Add((dev.ID, dev.FriendlyName));
                else if (hasIdle) idle.Add((dev.ID, dev.FriendlyName));
            }
        }
        catch (Exception e) { Trace.TraceWarning("av: the sim's outputs: " + e.GetType().Name + ": " + e.Message); }
        // Every device with an active session, or else only the first with an idle one; after an
        // exception, whatever was gathered before it.
        return active.Count > 0 ? active : idle.Take(1).ToList();
    }
    // The first device where the sim's session is active, or failing that, the first where it is idle.
    public static (string Id, string Name)? SimOutput(int pid)
    {
        if (pid == 0) return null;
        try
        {
            using var e = new MMDeviceEnumerator();
            (string, string)? idle = null;
            foreach (var dev in e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                var sm = dev.AudioSessionManager; sm.RefreshSessions();
                var sessions = sm.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    if ((int)sessions[i].GetProcessID != pid) continue;
                    // The first active session wins at once; an idle one is remembered only if
                    // none came before.
                    if (sessions[i].State == AudioSessionState.AudioSessionStateActive) return (dev.ID, dev.FriendlyName);
                    if (sessions[i].State != AudioSessionState.AudioSessionStateExpired) idle ??= (dev.ID, dev.FriendlyName);
                }
            }
            // An exception part way discards any idle device found and returns null.
            if (idle.HasValue) return idle;
        }
        catch (Exception e) { Trace.TraceWarning("av: the sim's output: " + e.GetType().Name + ": " + e.Message); }
        return null;
    }

    /// <summary>
    /// Every active render endpoint; on failure, whatever was listed before it.
    /// </summary>
    public static List<(string Id, string Name)> Outputs()
    {
        var r = new List<(string, string)>();
        try
        {
            using var e = new MMDeviceEnumerator();
            foreach (var d in e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                r.Add((d.ID, d.FriendlyName));
        }
        catch (Exception e) { Trace.TraceWarning("av: the outputs: " + e.GetType().Name + ": " + e.Message); }
        return r;
    }
    // Windows' default output for the multimedia role, named the same way SimOutput is;
    // null when there is none.
    public static (string Id, string Name)? DefaultOutput()
    {
        try
        {
            using var e = new MMDeviceEnumerator();
            // Checked first so a missing default returns null without taking the exception path.
            if (!e.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return null;
            using var d = e.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return (d.ID, d.FriendlyName);
        }
        catch (Exception e) { Trace.TraceWarning("av: Windows' default output: " + e.GetType().Name + ": " + e.Message); return null; }
    }
    // The device itself, by its id; null when it can't be found.
    public static MMDevice? Device(string id)
    {
        // GetDevice throws for an unknown id, which lands here as null.
        try { using var e = new MMDeviceEnumerator(); return e.GetDevice(id); }
        catch (Exception e) { Trace.TraceWarning("av: an output: " + e.GetType().Name + ": " + e.Message); return null; }
    }
    // Windows' own mute on an output: what it was before, or null when that couldn't be found.
    public static bool? MuteOutput(string id, bool mute)
    {
        try
        {
            using var e = new MMDeviceEnumerator();
            var d = e.GetDevice(id);
            var was = d.AudioEndpointVolume.Mute;
            // Written only when it differs; the earlier state is returned so the caller can
            // restore it.
            if (was != mute) d.AudioEndpointVolume.Mute = mute;
            return was;
        }
        catch (Exception e) { Trace.TraceWarning("av: muting an output: " + e.GetType().Name + ": " + e.Message); return null; }
    }

    // A program's own default output, moved while it runs. PolicyConfig is the interface
    // Windows' own settings use: the factory is reached through combase and every call made
    // through the method on its virtual table, because no .NET assembly has the declaration.
    // Available is false when that is not there.
    public static class AppOutput
    {
        /// <summary>
        /// Tried in order; the first factory that activates is used.
        /// </summary>
        private static readonly Guid[] Ids = [new Guid("ab3d4648-e242-459f-b02f-541c70306324"), new Guid("2a59116d-6c4f-45e0-a74f-707e3fef9258")];
        private static readonly object Gate = new();
        /// <summary>
        /// Once found, the factory pointer is kept for the life of the process; a failed lookup
        /// isn't stored and is tried again on the next call.
        /// </summary>
        private static IntPtr _factory;
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetFn(IntPtr self, uint pid, int flow, int role, out IntPtr device);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetFn(IntPtr self, uint pid, int flow, int role, IntPtr device);

        [DllImport("combase.dll", ExactSpelling = true)] private static extern int RoGetActivationFactory(IntPtr cls, ref Guid iid, out IntPtr factory);
        [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string s, int len, out IntPtr h);
        [DllImport("combase.dll", ExactSpelling = true)] private static extern int WindowsDeleteString(IntPtr h);
        [DllImport("combase.dll", ExactSpelling = true)] private static extern IntPtr WindowsGetStringRawBuffer(IntPtr h, out uint len);

        private static IntPtr Factory()
        {
            lock (Gate)
            {
                if (_factory != IntPtr.Zero) return _factory;
                const string name = "Windows.Media.Internal.AudioPolicyConfig";
                // The class name has to be passed as an HSTRING, which is deleted in the finally
                // whether activation works or not.
                if (WindowsCreateString(name, name.Length, out var cls) != 0) return IntPtr.Zero;
                try
                {
                    foreach (var id in Ids)
                    {
                        var iid = id;
                        if (RoGetActivationFactory(cls, ref iid, out var f) == 0 && f != IntPtr.Zero) return _factory = f;
                    }
                }
                finally { WindowsDeleteString(cls); }
                return IntPtr.Zero;
            }
        }
        /// <summary>
        /// Reads the object's vtable pointer, then the nth entry in that table, and wraps it as T;
        /// T must match that entry's signature.
        /// </summary>
        private static T Slot<T>(IntPtr f, int n) where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(f), n * IntPtr.Size));
        public static bool Available => Factory() != IntPtr.Zero;

        // Where a process routes its sound by default: the id the endpoint has, or null when there
        // is no rule for it. Used to put everything back exactly as it was.
        public static string? Get(int pid)
        {
            var f = Factory();
            if (f == IntPtr.Zero) throw new InvalidOperationException("Windows has no per-program output setting here");
            // Flow 0 is render and role 1 is multimedia; a returned null string means no rule
            // exists for the process.
            Marshal.ThrowExceptionForHR(Slot<GetFn>(f, 26)(f, (uint)pid, 0, 1, out var dev));
            if (dev == IntPtr.Zero) return null;
            try
            {
                // The raw buffer belongs to the HSTRING, so it is copied to a managed string
                // before the string is deleted.
                var p = WindowsGetStringRawBuffer(dev, out var len);
                var full = Marshal.PtrToStringUni(p, (int)len);
                return Unpack(full);
            }
            finally { WindowsDeleteString(dev); }
        }
        // null puts it back to whatever Windows says; otherwise a multimedia-role and a console-role rule.
        public static void Set(int pid, string? id)
        {
            var f = Factory();
            if (f == IntPtr.Zero) throw new InvalidOperationException("Windows has no per-program output setting here");
            var set = Slot<SetFn>(f, 25);
            IntPtr s = IntPtr.Zero;
            // A null or empty id leaves s zero, passed as a null string.
            if (!string.IsNullOrEmpty(id))
            {
                // An id "X" becomes the prefix, then "X", then the render suffix; Unpack undoes
                // this.
                var full = Prefix + id + Render;
                Marshal.ThrowExceptionForHR(WindowsCreateString(full, full.Length, out s));
            }
            try
            {
                Marshal.ThrowExceptionForHR(set(f, (uint)pid, 0, 1, s));
                // The same rule for role 0 after role 1; if the first call throws, the second
                // isn't made.
                Marshal.ThrowExceptionForHR(set(f, (uint)pid, 0, 0, s));
            }
            finally { if (s != IntPtr.Zero) WindowsDeleteString(s); }
        }
        private const string Prefix = @"\\?\SWD#MMDEVAPI#";
        private const string Render = "#{e6327cad-dcec-4949-ae8a-991e976a79d2}";
        // The bare name as Windows gives and accepts it: the prefix and GUID are the path.
        public static string? Unpack(string raw)
        {
            // The prefix is removed, then everything from the last '#' is dropped: prefix + "X" +
            // Render gives "X". A string whose only '#' is at the start comes back whole.
            if (string.IsNullOrEmpty(raw)) return null;
            if (raw.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) raw = raw[Prefix.Length..];
            var at = raw.LastIndexOf('#');
            return at > 0 ? raw[..at] : raw;
        }
    }

    // ========================================================================== capture

    // The sim's own sound through process loopback: ActivateAudioInterfaceAsync on
    // VAD\Process_Loopback with the sim's process id, then a capture client reading
    // 32-bit float stereo at 48000 Hz.
    private sealed class Capture : IDisposable
    {
        public static Capture Open(int pid)
        {
            // 12 bytes for three ints of activation parameters, 24 for a PROPVARIANT, 18 for a
            // WAVEFORMATEX.
            var prop = Marshal.AllocHGlobal(12);
            var medium = Marshal.AllocHGlobal(24);
            var format = Marshal.AllocHGlobal(18);
            try
            {
                Marshal.WriteInt32(prop, 0, 1); // process loopback
                Marshal.WriteInt32(prop, 4, pid);
                Marshal.WriteInt32(prop, 8, 0); // the sim's process and its children
                // The PROPVARIANT is zeroed, then the BLOB's type goes at 0, its size at 8 and its
                // pointer at 16, the 64-bit layout.
                for (int i = 0; i < 24; i++) Marshal.WriteByte(medium, i, 0);
                Marshal.WriteInt16(medium, 0, (short)65); // VT_BLOB
                Marshal.WriteInt32(medium, 8, 12);
                Marshal.WriteIntPtr(medium, 16, prop);

                var iid = typeof(IAudioClient).GUID;
                var done = new Done();
                ActivateAudioInterfaceAsync("VAD\\Process_Loopback", ref iid, medium, done, out var op);
                if (!done.Event.Wait(5000)) throw new TimeoutException("no answer in 5 seconds");
                // The activation's own result is checked apart from the call, since the call can
                // succeed while activation fails.
                op.GetActivateResult(out int hr, out object raw);
                if (hr != 0) throw new COMException("activate", hr);
                var client = (IAudioClient)raw;
                Marshal.WriteInt16(format, 0, (short)3); // IEEE float
                Marshal.WriteInt16(format, 2, (short)Channels);
                Marshal.WriteInt32(format, 4, Rate);
                // 48000 × 2 × 4 = 384,000 bytes per second.
                Marshal.WriteInt32(format, 8, Rate * Channels * 4);
                Marshal.WriteInt16(format, 12, (short)(Channels * 4)); // block align: frame size
                Marshal.WriteInt16(format, 14, 32);                    // bits per sample
                // cbSize 0: no extra bytes follow the structure.
                Marshal.WriteInt16(format, 16, 0);
                // Loopback, converted by Windows at its default quality; half a second of buffer,
                // in WASAPI's 100-nanosecond units.
                int r = client.Initialize(0, 0x20000u | 0x80000000u | 0x08000000u, 5000000L, 0L, format, IntPtr.Zero);
                if (r != 0) throw new COMException("initialize", r);
                var capGuid = typeof(IAudioCaptureClient).GUID;
                Marshal.ThrowExceptionForHR(client.GetService(ref capGuid, out object svc));
                Marshal.ThrowExceptionForHR(client.Start());
                return new Capture { _client = client, _cap = (IAudioCaptureClient)svc };
            }
            finally
            {
                // Freed on every path, after activation and initialisation have returned or
                // thrown.
                Marshal.FreeHGlobal(prop);
                Marshal.FreeHGlobal(medium);
                Marshal.FreeHGlobal(format);
            }
        }

        private IAudioClient? _client;
        private IAudioCaptureClient? _cap;
        /// <summary>
        /// Counts packets flagged as discontinuous; the pump takes and resets it each minute.
        /// </summary>
        private int _lost;
        public int TakeLost() => Interlocked.Exchange(ref _lost, 0);
        /// <summary>
        /// Drains every pending packet into the buffer in order and returns the total bytes: 0 when
        /// nothing is pending, and −1 when the client is gone or a call fails before any data.
        /// </summary>
        public int Read(byte[] into, out bool silent)
        {
            silent = false;
            if (_cap == null) return -1;
            int n = 0;
            while (true)
            {
                // A failed call after some data returns the data gathered so far.
                if (_cap.GetNextPacketSize(out uint next) != 0) return n > 0 ? n : -1;
                if (next == 0) return n;
                if (_cap.GetBuffer(out var data, out uint frames, out uint flags, out _, out _) != 0) return n > 0 ? n : -1;
                // Each frame is 2 channels × 4 bytes, so frames × 8.
                int bytes = (int)frames * Channels * 4;
                if (n + bytes > into.Length) { _cap.ReleaseBuffer(0); return n; } // keep what was got and ask again next time
                // Flag 1 marks a break in the stream and flag 2 a silent packet, whose bytes are
                // zeroed instead of copied.
                if ((flags & 1) != 0) Interlocked.Increment(ref _lost);
                silent = (flags & 2) != 0;
                if (!silent) Marshal.Copy(data, into, n, bytes);
                else Array.Clear(into, n, bytes);
                silent = false; // already zeroed here
                n += bytes;
                // All frames just read are released so Windows can reuse the packet.
                _cap.ReleaseBuffer(frames);
            }
        }
        public void Dispose()
        {
            // A COM error from stopping is ignored so the objects are still released; Read returns
            // −1 after this.
            try { _client?.Stop(); } catch (COMException) { }
            if (_cap != null) Marshal.ReleaseComObject(_cap);
            if (_client != null) Marshal.ReleaseComObject(_client);
            _cap = null;
            _client = null;
        }
    }

    private sealed class Done : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Set by ActivateCompleted; Open waits on it before reading the result.
        /// </summary>
        public readonly ManualResetEventSlim Event = new();
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op) => Event.Set();
    }
    // The marker a COM object carries to say any thread may call it. NAudio's declaration of it is
    // internal, so it is declared here.
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }
    /// <summary>
    /// With PreserveSig false, a failing HRESULT is thrown as an exception; parms points at the
    /// PROPVARIANT built in Open.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string path, ref Guid iid, nint parms, IActivateAudioInterfaceCompletionHandler handler, out IActivateAudioInterfaceAsyncOperation op);
    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
    }
    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int hr, [MarshalAs(UnmanagedType.IUnknown)] out object iface);
    }
    /// <summary>
    /// The methods are declared in vtable order and are called by position, so none may be removed
    /// or reordered, even those not called. PreserveSig keeps each HRESULT as the return value the
    /// callers check.
    /// </summary>
    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [PreserveSig] int Initialize(int shareMode, uint flags, long bufferDuration, long periodicity, IntPtr format, IntPtr session);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint frames);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, IntPtr closest);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long def, out long min);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr h);
        [PreserveSig] int GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object svc);
    }
    /// <summary>
    /// Also in vtable order; the three methods are called by position, as in IAudioClient.
    /// </summary>
    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong pos, out ulong qpc);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }
}
