using System.Diagnostics;
using NAudio.Dsp;
using NAudio.Wave;

namespace ZensaVio.App.Modules;

/// The final effects chain every heard pax-audio passes through --
/// loudness comp, tone filters, width/balance/blend/mono/swap/volume. One
/// live chain per stream; the engine's tracks hold a stable reference and
/// the effects soundcard flips exactly one of them on, so a preset switch
/// is a pointer swap while the card IS the signal chain.
///
/// V1 shape, deliberately: parameters compiled once per set, coefficients
/// computed on the caller's thread (never the audio path). Everything
/// after is plain stateful DSP -- biquads, an envelope follower, a peak
/// limiter, a one-pole blend filter. It runs on the CPU.
public sealed class SoundChain : ISampleProvider
{
    private readonly ISampleProvider _src;
    /// <summary>
    /// Volatile so the audio thread sees a new Plan as soon as Set publishes it; Set replaces the
    /// whole object and never edits it in place.
    /// </summary>
    private volatile Plan? _plan;
    private volatile bool _bypass;
    private int _ringAt;                  // last emulated-transducer ring: mono mix of what was heard
    private double _env;
    private double _lpL, _lpR;
    /// <summary>
    /// Written by the audio thread and read and zeroed by the UI through TakeGainReduction.
    /// </summary>
    private double _grShown;              // loudest gain reduction since the UI looked; read = take
    /// <summary>
    /// The wrap masks use 4095, so the size must stay a power of two matching that mask.
    /// </summary>
    private readonly float[] _ring = new float[4096];
    private readonly object _ringGate = new();
    private double _lim = 1;
    private readonly float[] _snap = new float[4096];                                  // lock copy then transform outside; poller and reserve share the ring
    private readonly Complex[] _long = new Complex[4096], _short = new Complex[1024];  // FFT input + butterflies, reused per call
    private double[] _levels = Array.Empty<double>();                                  // per-band float state; rebuilt on count change
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _levelsAt;                                                          // last tick's time; each lane keeps its own (poller and reserve both call)

    public SoundChain(ISampleProvider src) => _src = src;
    public WaveFormat WaveFormat => _src.WaveFormat;
    public bool Bypass { get => _bypass; set => _bypass = value; }
    /// The B-of-WEB "gain reduction meter". Peak gain reduction (dB) of the
    /// compressor envelope since the last read, then reset. Updated on every
    /// Process call while the loudness stage is on; it stays where it was
    /// when the chain is bypassed or no preset is compiled.
    public double TakeGainReduction() { double r = _grShown; _grShown = 0; return r; }
    /// Headroom (dB, ≤0) currently applied -- the UI shows it next to Volume
    /// so the user can see "to stay loud-and-clean I've turned you down X".
    public double Preamp => _plan?.PreDb ?? 0;

    public void Set(SoundDef? s)
    {
        int rate = _src.WaveFormat.SampleRate, ch = _src.WaveFormat.Channels;
        // One assignment: the audio thread grabs a whole Plan or nothing, never half a chain.
        _plan = s == null ? null : Build(s, rate, ch);
    }

    private static Plan Build(SoundDef s, int rate, int ch)
    {
        // Bands at or above Nyquist are dropped before the filters are built, so Filters, MaxLift
        // and the curve all see the same list.
        var bands = AvSounds.Playing(s).Concat(AvSounds.Fuller(s.Loud)).Concat(s.Device ?? []).Where(b => b.Freq < rate / 2.0).ToList();
        var p = new Plan
        {
            Loud = s.Loud, Stereo = s.Stereo,
            Filters = Enumerable.Range(0, ch).Select(_ => bands.Select(b => Biquad.Of(b, rate)).ToArray()).ToArray()
        };
        // MaxLift never returns below 0, so PreDb is always 0 or less and Pre is at most 1. For
        // example, a 6 dB worst-case lift gives Pre = 10^(-6/20) ≈ 0.501.
        double lift = MaxLift(bands, rate);              // measured worst-case boost of the whole chain
        p.PreDb = -lift;                                  // prefull fader: park the chain's own return, then break even
        p.Pre = Math.Pow(10, -lift / 20);
        p.Vol = Math.Pow(10, s.Volume / 20);
        p.Thr = s.Loud.Threshold;
        // A ratio of 4 gives a slope of 0.75, so 8 dB over threshold is reduced by 6 dB. Ratios at
        // or below 1 give slope 0, which turns compression off.
        p.Slope = 1 - 1.0 / Math.Max(1, s.Loud.Ratio);                          // gain-reduction slope = 1 - 1/ratio
        // This is a per-sample one-pole coefficient from a time in ms. For example, 10 ms at 48
        // kHz gives 1 - e^(-1/480) ≈ 0.00208. The Max guards against a zero or negative attack.
        p.AttackA = 1 - Math.Exp(-1000.0 / (Math.Max(1, s.Loud.Attack) * rate));
        // Release is floored at 20 ms, so the envelope cannot drop faster than that.
        p.ReleaseA = 1 - Math.Exp(-1000.0 / (Math.Max(20, s.Loud.Release) * rate));
        p.Makeup = Math.Pow(10, s.Loud.Makeup / 20);
        // When the ceiling is off, Ceil is 1, so the final clamp in Process still limits output to
        // ±1.
        p.Ceil = s.Loud.Ceiling ? Math.Pow(10, s.Loud.CeilingDb / 20) : 1;
        p.LimRelease = 1 - Math.Exp(-1000.0 / (50 * rate));                     // ~50 ms release on the ceiling
        p.Blend = s.Stereo.Blend ? s.Stereo.BlendAmount / 100 : 0;              // radio-enveloping wash: each ear hears a lowpass of the other
        p.BlendA = 1 - Math.Exp(-2 * Math.PI * 700 / rate);                     // fixed 700 Hz wash lowpass coefficient
        return p;
    }

    /// Worst boost the chain can produce anywhere, in dB, so the
    /// pre-fader can pull exactly that much down and nothing more --
    /// pre-fader by construction. Sampled across the band, because a
    /// mixed chain doesn't peak at one line's frequency.
    public static double MaxLift(IReadOnlyList<BandDef> bands, int rate = 48000)
    {
        if (bands.Count == 0) return 0;
        var qs = bands.Select(b => Biquad.Of(b, rate)).ToArray();
        double worst = 0;
        for (int k = 0; k <= 160; k++)
        {
            // There are 161 log-spaced points from 20 Hz to 20 kHz. For example, k = 80 gives
            // about 632 Hz. The loop stops at Nyquist.
            double f = 20 * Math.Pow(1000, k / 160.0);
            if (f >= rate / 2.0) break;
            double db = qs.Sum(q => q.Db(f, rate));
            if (db > worst) worst = db;
        }
        // Worst starts at 0, so a chain that only cuts reports no lift. The result is rounded to
        // 0.1 dB.
        return Math.Round(worst, 1);
    }

    /// The chain's clean response at given frequencies (dB), measured the
    /// same way MaxLift is -- the preset card draws this line instead of a
    /// hand-rolled per-preset one, because the drawing and the protection
    /// have to be the same chain or one of them is wrong.
    /// Curve at the supplied frequencies. `rate` defaults to 48 kHz because
    /// every existing caller (SoundPanel's curve overlay) wants the
    /// UI's home rate; the room-sim bed passes the sim's actual rate so
    /// the overlay traces the chain at that rate, not a rate-mismatched
    /// approximation of it.
    public static double[] Curve(IReadOnlyList<BandDef> bands, IReadOnlyList<double> freqs, int rate = 48000)
    {
        var qs = bands.Select(b => Biquad.Of(b, rate)).ToArray();
        // Frequencies at or above Nyquist report 0 dB instead of evaluating the filter there.
        return freqs.Select(f => f >= rate / 2.0 ? 0.0 : Math.Round(qs.Sum(q => q.Db(f, rate)), 2)).ToArray();
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _src.Read(buffer, offset, count);
        var p = _plan; int ch = _src.WaveFormat.Channels;
        // Full processing runs only for stereo sources. Other channel counts with a plan get only
        // a ±1 clamp.
        if (p != null && !_bypass && ch == 2) Process(p, buffer, offset, n);
        else if (p != null && !_bypass)
            for (int i = 0; i < n; i++) buffer[offset + i] = Math.Clamp(buffer[offset + i], -1f, 1f);
        // The transducer, emulated: what this chain sends to the air, mono (the rig is a
        // speaker in a room -- a stereo wash is invisible at the waveform's scale).
        lock (_ringGate)
            for (int i = 0; i + 1 < n; i += ch)
            {
                // Stereo is folded to mono by averaging, so a full-scale identical pair stays at
                // full scale.
                _ring[_ringAt] = ch == 2 ? (buffer[offset + i] + buffer[offset + i + 1]) * 0.5f : buffer[offset + i];
                // _ringAt always points at the oldest sample, which is the next one to be
                // overwritten.
                _ringAt = (_ringAt + 1) & 4095;
            }
        return n;
    }

    private void Process(Plan p, float[] buf, int off, int n)
    {
        var l = p.Filters[0]; var r = p.Filters[1];
        var st = p.Stereo; double width = st.Width / 100.0;
        // Balance only turns down the opposite side. For example, +50 gives left 0.5 and right 1.
        double lg = st.Balance > 0 ? 1 - st.Balance / 100.0 : 1, rg = st.Balance < 0 ? 1 + st.Balance / 100.0 : 1;
        bool doLoud = p.Loud.Even;
        for (int i = 0; i + 1 < n; i += 2)
        {
            double xl = buf[off + i] * p.Pre, xr = buf[off + i + 1] * p.Pre;
            for (int k = 0; k < l.Length; k++) { xl = l[k].Step(xl); xr = r[k].Step(xr); }
            if (doLoud)
            {
                // Compressor on the loudest channel (stereo-linked gain);
                // above threshold the overshoot is knocked down at the ratio.
                double peak = Math.Max(Math.Abs(xl), Math.Abs(xr));
                // The 1e-9 keeps Log10 finite on silence, where it evaluates to about -180 dB.
                double overDb = 20 * Math.Log10(peak + 1e-9) - p.Thr;
                double targetGr = overDb > 0 ? overDb * p.Slope : 0;   // gain-reduction amount, dB, >= 0
                // Attack applies while the needed reduction is rising, and release applies while
                // it is falling.
                _env += (targetGr - _env) * (targetGr > _env ? p.AttackA : p.ReleaseA);
                // B-of-WEB: hold the loudest envelope reduction seen since the
                // last poll; the UI resets it on read (TakeGainReduction).
                if (_env > _grShown) _grShown = _env;
                // For example, 6 dB of envelope gives 10^(-6/20) ≈ 0.501, which is then multiplied
                // by makeup.
                double gain = Math.Pow(10, -_env / 20) * p.Makeup;
                xl *= gain; xr *= gain;
            }
            if (width != 1)
            {
                // Mid/side scaling: width 0 gives mono, 1 leaves the signal unchanged, and 2
                // doubles the side.
                double m = (xl + xr) * 0.5, s = (xl - xr) * 0.5 * width;
                xl = m + s; xr = m - s;
            }
            if (p.Blend > 0)
            {
                // Blend: each ear picks up a lowpassed wash of the OTHER
                // (a fixed 700 Hz one-pole lowpass), kept at unity gain by
                // dividing back down so Blend reads as "how much" rather
                // than "how much AND how loud".
                _lpL += (xl - _lpL) * p.BlendA;
                _lpR += (xr - _lpR) * p.BlendA;
                // For example, Blend = 1 divides by 1.5.
                double wet = 1 / (1 + p.Blend * 0.5);
                double nl = (xl + p.Blend * _lpR) * wet, nr = (xr + p.Blend * _lpL) * wet;
                xl = nl; xr = nr;
            }
            xl *= lg; xr *= rg;
            if (st.Mono) xl = xr = (xl + xr) * 0.5;
            if (st.Swap) (xl, xr) = (xr, xl);
            xl *= p.Vol; xr *= p.Vol;
            if (p.Loud.Ceiling)
            {
                double peak = Math.Max(Math.Abs(xl), Math.Abs(xr));
                double want = peak > p.Ceil ? p.Ceil / peak : 1;
                // The limiter clamps down at once on a peak and then recovers over about 50 ms, so
                // a single loud sample never passes through it.
                if (want < _lim) _lim = want;                 // instant grab
                else _lim += (want - _lim) * p.LimRelease;    // smooth release
                xl *= _lim; xr *= _lim;
            }
            float c = (float)p.Ceil;
            // This final clamp holds output within the ceiling even while _lim is still recovering
            // or when the limiter is off.
            buf[off + i] = (float)Math.Clamp(xl, -c, c);
            buf[off + i + 1] = (float)Math.Clamp(xr, -c, c);
        }
    }

    /// Peak level of the recently-heard stream by frequency, smoothed so the
    /// meter attacks quickly and releases slowly. Caller-driven.
    /// Bands are spaced by octaves, so a logarithmic eye sees energy per
    /// octave; the short transform (blended in above ~300 Hz) buys time
    /// resolution for the sibilance the long window smears. Called from
    /// BOTH the UI poller (rig chain) and the reserve's tick (its own
    /// chain) -- the lock copy is safe for that pair of readers; don't add
    /// a third without checking the ring is still the contract.
    public int[] Levels(int count = 72)
    {
        // Peak bin magnitude over the lane, then the window's coherent gain undone.
        static double Peak(Complex[] f, int N, int rate, double f0, double f1)
        {
            // Bin k sits at k*rate/N. At 48 kHz with N = 4096, bins are about 11.7 Hz apart.
            int lo = (int)Math.Ceiling(f0 * N / rate), hi = (int)Math.Floor(f1 * N / rate) + 1;
            lo = Math.Clamp(lo, 0, N / 2); hi = Math.Clamp(hi, 0, N / 2 + 1);
            // Narrow low lanes can fall between two bins. This forces at least one bin so the lane
            // never reads zero by construction.
            if (hi <= lo) hi = Math.Min(lo + 1, N / 2 + 1);
            double m = 0;
            for (int k = lo; k < hi; k++) m = Math.Max(m, Math.Sqrt(f[k].X * f[k].X + f[k].Y * f[k].Y));
            // The factor 4 undoes the Hann window's 0.5 coherent gain and the one-sided spectrum's
            // 0.5.
            return m * 4;
        }

        // Copy out under the lock, transform OUTSIDE it: two readers share this ring
        // (the poller and the reserve) and the waveform ticker wants the gate too --
        // a 12-level transform is <1 ms but there's no reason to hold anyone up for it.
        lock (_ringGate) for (int i = 0; i < 4096; i++) _snap[i] = _ring[(_ringAt + i) & 4095];
        for (int i = 0; i < 4096; i++) { _long[i].X = _snap[i] * HannLong[i]; _long[i].Y = 0; }
        // The short transform takes the newest 1024 samples, the tail of the snapshot.
        for (int i = 0; i < 1024; i++) { _short[i].X = _snap[3072 + i] * HannShort[i]; _short[i].Y = 0; }
        FastFourierTransform.FFT(true, 12, _long);
        FastFourierTransform.FFT(true, 10, _short);

        int rate = _src.WaveFormat.SampleRate;
        if (_levels.Length != count) _levels = new double[count];
        // Time-constant smoothing: both lanes call this at different rates, so a
        // fixed per-call factor meant each faster than the other.
        // The constants below: attack 0.45^(dt/0.021), release 1.0 level-units/s.
        // Each call covers its own elapsed wall time.
        double now = _clock.Elapsed.TotalSeconds;
        // The first call, or a call after a long gap, is capped at 0.25 s, so the release step is
        // at most 0.25 level units.
        double dt = Math.Clamp(now - _levelsAt, 1e-3, 0.25);
        _levelsAt = now;
        // At dt = 0.021 the attack fraction is 0.55. Calls closer together than 21 ms still use
        // 0.55.
        double atk = 1 - Math.Pow(1 - 0.55, Math.Max(1, dt / 0.021));
        for (int b = 0; b < count; b++)
        {
            // Exact octave edges: the UI's 72 segments draw BarOf(i*12).Angle, so
            // the analyzer and the dial must agree to the digit or lit segments
            // and analyzed bands disagree at the bucket boundaries.
            double f0 = 20 * Math.Pow(1000, (double)b / count);
            double f1 = 20 * Math.Pow(1000, (double)(b + 1) / count);
            // The lane's geometric centre sets t: t is 0 at or below 300 Hz and 1 at or above 700
            // Hz (300 × 7/3). Between them it is log-blended.
            double t = Math.Clamp(Math.Log2(Math.Sqrt(f0 * f1) / 300) / Math.Log2(7.0 / 3.0), 0, 1);
            double mag = Peak(_long, 4096, rate, f0, f1) * (1 - t) + (t > 0 ? Peak(_short, 1024, rate, f0, f1) * t : 0);
            // Level scale: floor at -72 dBFS, plus a tilt that rides the lane's
            // index: 12 dB across the whole span, zero at the lowest lane.
            double dB = 20 * Math.Log10(Math.Max(mag, 1e-9)) + 12.0 * b / Math.Max(1, count - 1);
            // Maps -72 dB to 0 and 0 dB to 1, with values outside clamped.
            double target = Math.Clamp((dB + 72) / 72, 0, 1);
            // Quiet-state tracking scale is the documented release "1.0 level-unit/s".
            _levels[b] = target > _levels[b] ? _levels[b] + (target - _levels[b]) * atk : Math.Max(target, _levels[b] - 1.0 * dt);
        }
        var outv = new int[count];
        for (int b = 0; b < count; b++)
        {
            // A 1-2-1 neighbour smooth is applied, with 0.7/0.3 at the edges. Fewer than three
            // lanes pass through unsmoothed.
            double y = count < 3 ? _levels[b]
                : b == 0 ? .7 * _levels[0] + .3 * _levels[1]
                : b == count - 1 ? .7 * _levels[b] + .3 * _levels[b - 1]
                : .25 * _levels[b - 1] + .5 * _levels[b] + .25 * _levels[b + 1];
            // Output ranges from 0 to 1000.
            outv[b] = (int)Math.Round(y * 1000);
        }
        return outv;
    }

    static readonly float[] HannLong = Hann(4096), HannShort = Hann(1024);
    /// <summary>
    /// The symmetric Hann uses n-1, so both end samples are zero.
    /// </summary>
    static float[] Hann(int n) => Enumerable.Range(0, n).Select(i => (float)(0.5 * (1 - Math.Cos(2 * Math.PI * i / (n - 1))))).ToArray();

    /// 0-100 bar heights, spaced so the octaves read as even steps in the chart's
    /// own log space -- analyzed from the same ring over 4096 points (~85 ms), so
    /// the waveform and the graph agree.
    public int[] Bars(int count = 72)
    {
        int N = 4096;
        var c = new Complex[N];
        lock (_ringGate) for (int i = 0; i < N; i++) { double w = 0.5 * (1 - Math.Cos(2 * Math.PI * i / (N - 1))); c[i].X = (float)(_ring[(_ringAt + i) & (N - 1)] * w); }
        FastFourierTransform.FFT(true, 12, c);
        int rate = _src.WaveFormat.SampleRate;
        var bars = new int[count];
        for (int b = 0; b < count; b++)
        {
            double f0 = 20 * Math.Pow(1000, (double)b / count), f1 = 20 * Math.Pow(1000, (double)(b + 1) / count);
            // The range starts at bin 1 to skip DC. k1 is kept at or above k0 so every bar reads
            // at least one bin.
            int k0 = Math.Max(1, (int)(f0 * N / rate)), k1 = Math.Max(k0, Math.Min(N / 2 - 1, (int)(f1 * N / rate)));
            double mag = 0;
            for (int k = k0; k <= k1; k++) mag = Math.Max(mag, Math.Sqrt(c[k].X * c[k].X + c[k].Y * c[k].Y));
            double dB = 20 * Math.Log10(mag * 4 + 1e-9);
            // Maps -80 dB to 0 and 0 dB to 100.
            bars[b] = (int)Math.Clamp((dB + 80) * 100 / 80, 0, 100);
        }
        return bars;
    }

    private sealed class Plan
    {
        public Biquad[][] Filters = [];        // per output channel
        public double Pre = 1;                 // prefull fader (linear)
        public double PreDb, Thr, Slope, AttackA, ReleaseA, LimRelease, Blend, BlendA;
        public double Vol = 1;
        public LoudDef Loud = new();
        public StereoDef Stereo = new();
        public double Makeup = 1, Ceil = 1;
    }

    public sealed class Biquad
    {
        private double b0, b1, b2, a1, a2, z1, z2;
        /// RBJ cookbook peaking/shelf/low-cut -- the same math the web UI's
        /// Web Audio nodes use, so what the editor draws is what the air gets.
        public static Biquad Of(BandDef b, int rate)
        {
            // Frequency is held between 10 Hz and 0.49 × rate, so w stays below π and sin(w) is
            // non-zero.
            double w = 2 * Math.PI * Math.Clamp(b.Freq, 10, rate * 0.49) / rate;
            double cw = Math.Cos(w), sw = Math.Sin(w);
            // The editor's "Width" is octaves between the band's edges (0.5 oct =
            // a tight peak, 2 = a broad bump); it doubles as the bandwidth for
            // the cut types too.
            double width = Math.Clamp(b.Width, 0.05, 4), alpha = sw * Math.Sinh(Math.Log(2) / 2 * width * w / sw);
            // A uses gain/40, which is the square root of the linear gain, as the peak and shelf
            // formulas expect.
            double A = Math.Pow(10, b.Gain / 40), sArg = 2 * Math.Sqrt(A) * alpha;
            double B0, B1, B2, A0, A1, A2;
            switch (b.Type)
            {
                case "lowcut": B0 = (1 + cw) / 2; B1 = -(1 + cw); B2 = (1 + cw) / 2; A0 = 1 + alpha; A1 = -2 * cw; A2 = 1 - alpha; break;
                case "highcut": B0 = (1 - cw) / 2; B1 = 1 - cw; B2 = (1 - cw) / 2; A0 = 1 + alpha; A1 = -2 * cw; A2 = 1 - alpha; break;
                case "lowshelf": B0 = A * (A + 1 - (A - 1) * cw + sArg); B1 = 2 * A * (A - 1 - (A + 1) * cw); B2 = A * (A + 1 - (A - 1) * cw - sArg); A0 = A + 1 + (A - 1) * cw + sArg; A1 = -2 * (A - 1 + (A + 1) * cw); A2 = A + 1 + (A - 1) * cw - sArg; break;
                case "highshelf": B0 = A * (A + 1 + (A - 1) * cw + sArg); B1 = -2 * A * (A - 1 + (A + 1) * cw); B2 = A * (A + 1 + (A - 1) * cw - sArg); A0 = A + 1 - (A - 1) * cw + sArg; A1 = 2 * (A - 1 - (A + 1) * cw); A2 = A + 1 - (A - 1) * cw - sArg; break;
                // Any unrecognised type falls through to a peaking filter.
                default: B0 = 1 + alpha * A; B1 = -2 * cw; B2 = 1 - alpha * A; A0 = 1 + alpha / A; A1 = -2 * cw; A2 = 1 - alpha / A; break;
            }
            // Every coefficient is divided by A0, so Step and Db assume a0 = 1.
            return new Biquad { b0 = B0 / A0, b1 = B1 / A0, b2 = B2 / A0, a1 = A1 / A0, a2 = A2 / A0 };
        }
        public double Step(double x)
        {
            // Transposed direct form II: z1 and z2 carry the state between samples.
            double y = b0 * x + z1;
            z1 = b1 * x - a1 * y + z2;
            z2 = b2 * x - a2 * y;
            // The audio thread's last line of defense: a single NaN in a delay line
            // latches that channel silent FOREVER (numbers.md -- the sim's engine
            // dies the same way). Clear the state and emit silence rather than
            // letting the garbage walk the card.
            if (!double.IsFinite(y)) { z1 = z2 = 0; return 0; }
            return y;
        }
        /// Magnitude response at one frequency, in dB -- for the curve overlay.
        public double Db(double f, int rate)
        {
            // The negative sines evaluate H at e^(-jw). The magnitude is the same either way.
            double w = 2 * Math.PI * f / rate, cw = Math.Cos(w), sw = -Math.Sin(w);
            double c2 = Math.Cos(2 * w), s2 = -Math.Sin(2 * w);
            double hr = b0 + b1 * cw + b2 * c2, hi = b1 * sw + b2 * s2;
            double dr = 1 + a1 * cw + a2 * c2, di = a1 * sw + a2 * s2;
            double mag = (hr * hr + hi * hi) / (dr * dr + di * di);
            // 1e-30 keeps the log finite at an exact notch, where it floors near -300 dB.
            return 10 * Math.Log10(mag + 1e-30);
        }
    }
}
